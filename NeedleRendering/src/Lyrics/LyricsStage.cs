using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Needle.Diagnostics;
using Needle.Lyrics;
using Needle.Settings;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.System;
using Windows.UI.Composition;
using WinRT;
using IDXGIFactory2 = Vortice.DXGI.IDXGIFactory2;

namespace Needle.Rendering.Lyrics;

/// <summary>
/// The lyrics' own drawing surface: a composition swap chain that the app puts behind its content.
/// </summary>
/// <remarks>
/// It has its own swap chain and its own paint thread, so its frames do not wait on the rest of the
/// window's. The paint thread decides how often a frame is needed: while words are moving, while a
/// backdrop moves, or now and then while the text stands still.
/// </remarks>
public sealed partial class LyricsStage : IDisposable
{
    private const SwapChainFlags Flags = SwapChainFlags.FrameLatencyWaitableObject;

    /// <summary>
    /// How long the frame-latency signal is waited for, once a frame, before drawing without it.
    /// </summary>
    private const int ReadyTimeoutMs = 100;

    /// <summary>
    /// How long, in seconds of song, a word still counts as just started when deciding how often
    /// frames are drawn.
    /// </summary>
    private const double WordsWindow = 0.4;

    /// <summary>
    /// How far into the live word, in seconds, a frame may be held back for the next word.
    /// </summary>
    private const double Landed = 0.26;

    private readonly Func<LyricsFrame?> frame;
    private readonly LyricsEngine engine;
    private readonly IDXGISwapChain1 swapChain;
    private readonly nint frameReady;  // the swap chain's frame-latency signal, 0 without one
    private readonly LyricsViewState state = new();
    private readonly Thread thread;
    private readonly AutoResetEvent poke = new(false);
    private int presented, skipped;
    private readonly FrameTimer timer = new();
    /// <summary>
    /// Guards the sizes, the scale, the visibility and the closing flags between the caller and the
    /// paint thread.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// The size the surface has been made for.
    /// </summary>
    private int width, height;
    /// <summary>
    /// The size the control asked for.
    /// </summary>
    private int wantedWidth, wantedHeight;
    /// <summary>
    /// Whether the stage is drawing.
    /// </summary>
    private bool visible = true;

    /// <summary>
    /// True once Dispose has been called, so the paint thread finishes its current frame.
    /// </summary>
    private bool closing, gone;

    /// <summary>
    /// True once Dispose has stopped waiting for a paint thread still in a frame.
    /// </summary>
    private bool gaveUp;
    private float wantedScale = 1;  // the scale the control asked for
    private float scale = 1;        // the scale the surface has been made for
    private double time;            // the animations' own seconds, counting only frames drawn
    private bool lost;              // the device is gone; the control's stage is remade
    /// <summary>
    /// Stops a log line for every frame while frames keep failing.
    /// </summary>
    private bool failing;

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(nint handle, int ms);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Raised, on the paint thread, when the graphics device has gone; the control's stage is remade
    /// with another device.
    /// </summary>
    /// <remarks>
    /// Without this a removed device leaves the lyrics blank for good, as every frame on it fails.
    /// A reset is treated the same.
    /// </remarks>
    public event Action? DeviceLost;

    /// <summary>
    /// How long Dispose waits for the thread to finish its last frame before it goes on; a frame that
    /// has not finished by then is left running.
    /// </summary>
    private const int JoinMs = 2000;

    /// <summary>
    /// Makes a stage.
    /// </summary>
    /// <param name="frame">What the stage has to draw, or no frame for a blank.</param>
    /// <param name="width">The drawing surface's width.</param>
    /// <param name="height">Its height.</param>
    /// <param name="fonts">A font family and weight the engine asks for.</param>
    /// <param name="visible">Whether the stage is drawing from the start.</param>
    /// <returns>The made stage, or <see langword="null"/> if the engine or the swap chain cannot be made.</returns>
    public static LyricsStage? TryCreate(Func<LyricsFrame?> frame, int width, int height,
                                         Fonts? fonts = null, bool visible = true)
    {
        LyricsEngine? engine = LyricsEngine.TryCreate(fonts);
        if (engine is null)
        {
            return null;
        }
        try
        {
            return new LyricsStage(engine, frame, width, height, visible);
        }
        catch (Exception e)
        {
            Log.Error("lyrics stage", e);
            // The engine is disposed only when the stage could not be made. Otherwise the stage
            // owns it.
            engine.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Makes a stage off the caller's thread. <paramref name="made"/> runs on
    /// <paramref name="queue"/>; a stage whose queue is gone is let go on the worker thread.
    /// </summary>
    /// <param name="queue">The control's queue.</param>
    /// <param name="frame">What the stage has to draw.</param>
    /// <param name="width">The drawing surface's width.</param>
    /// <param name="height">Its height.</param>
    /// <param name="fonts">A font family and weight the engine asks for.</param>
    /// <param name="visible">Whether the stage is visible.</param>
    /// <param name="made">Gets the stage, or <see langword="null"/> if it cannot be made.</param>
    public static void CreateOn(DispatcherQueue queue, Func<LyricsFrame?> frame,
                                int width, int height, Fonts? fonts, bool visible,
                                Action<LyricsStage?> made)
        => _ = Task.Run(() =>
        {
            LyricsStage? stage = TryCreate(frame, width, height, fonts, visible);
            // If the queue no longer takes work, the made stage is disposed here, so its paint
            // thread and device are not left running.
            if (!queue.TryEnqueue(() =>
            {
                try
                {
                    made(stage);
                }
                catch (Exception e)
                {
                    Log.Error("lyrics stage: made", e);
                }
            }))
            {
                stage?.Dispose();  // the queue is gone: the surface with it
            }
        });

    /// <summary>
    /// Lets a stage go on a worker thread, so the caller does not wait for its paint thread.
    /// </summary>
    /// <param name="stage">The stage to let go.</param>
    public static void Release(LyricsStage stage)
        => _ = Task.Run(() =>
        {
            try
            {
                stage.Dispose();
            }
            catch (Exception e)
            {
                Log.Warn("lyrics stage: let go (" + e.Message + ")");
            }
        });

    /// <summary>
    /// Makes the swap chain on the engine's device and starts the paint thread.
    /// </summary>
    /// <param name="engine">The drawing engine.</param>
    /// <param name="frame">What the stage has to draw.</param>
    /// <param name="width">The drawing surface's width.</param>
    /// <param name="height">Its height.</param>
    /// <param name="visible">Whether the stage's drawing is on.</param>
    private LyricsStage(LyricsEngine engine, Func<LyricsFrame?> frame, int width, int height, bool visible)
    {
        this.engine = engine;
        this.frame = frame;
        this.visible = visible;
        // Sizes are kept at least 1, because a swap chain cannot be made or resized at zero.
        this.width = wantedWidth = Math.Max(width, 1);
        this.height = wantedHeight = Math.Max(height, 1);
        using var dxgi = engine.Device.QueryInterface<IDXGIDevice>();
        using var adapter = dxgi.GetAdapter();
        using var factory = adapter.GetParent<IDXGIFactory2>();
        var swapDesc = new SwapChainDescription1((uint)this.width, (uint)this.height,
                                                   Format.B8G8R8A8_UNorm, false,
                                                   Vortice.DXGI.Usage.RenderTargetOutput, 2,
                                                   Scaling.Stretch, SwapEffect.FlipSequential,
                                                   AlphaMode.Premultiplied, Flags);
        swapChain = factory.CreateSwapChainForComposition(engine.Device, swapDesc);
        using (var chain2 = swapChain.QueryInterfaceOrNull<IDXGISwapChain2>())
        {
            if (chain2 is not null)
            {
                // A frame latency of one keeps at most one frame queued. Each frame is then drawn
                // close to when it is shown, and its signal paces the loop.
                chain2.MaximumFrameLatency = 1;
                frameReady = chain2.FrameLatencyWaitableObject;
            }
        }
        thread = new Thread(Run) { IsBackground = true, Name = "Needle lyrics" };
        thread.Start();
    }

    /// <summary>
    /// The swap chain's address, for a composition surface of its own to show it.
    /// </summary>
    public nint SwapChain => swapChain.NativePointer;

    /// <summary>
    /// A brush that shows the swap chain, stretched to fill what it paints.
    /// </summary>
    public CompositionSurfaceBrush Brush(Compositor compositor)
    {
        // The composition surface holds its own reference. The one returned here is released after
        // it is wrapped.
        WinRT.CastExtensions.As<ICompositorInterop>(compositor).CreateCompositionSurfaceForSwapChain(swapChain.NativePointer, out nint abi);
        ICompositionSurface surface = MarshalInterface<ICompositionSurface>.FromAbi(abi);
        Marshal.Release(abi);
        CompositionSurfaceBrush brush = compositor.CreateSurfaceBrush(surface);
        brush.Stretch = CompositionStretch.Fill;
        return brush;
    }

    /// <summary>
    /// Sets the scale the surface is shown at, applied on the paint thread.
    /// </summary>
    /// <param name="scale">Its new value; a non-positive one is ignored.</param>
    public void SetScale(float scale)
    {
        // Written as not-greater-than-zero so that NaN is ignored as well.
        if (!(scale > 0))
        {
            return;
        }
        lock (gate)
        {
            wantedScale = scale;
            Wake();
        }
    }

    /// <summary>
    /// Keeps the drawing surface at the control's size.
    /// </summary>
    /// <param name="w">The new width</param>
    /// <param name="h">The new height</param>
    /// <remarks>
    /// Applying it means waiting for the drawing of a frame still using the old buffers to finish,
    /// so the resize is left to the paint thread.
    /// </remarks>
    public void Resize(int w, int h)
    {
        lock (gate)
        {
            wantedWidth = Math.Max(w, 1);
            wantedHeight = Math.Max(h, 1);
            Wake();
        }
    }

    /// <summary>
    /// Whether the stage is drawing; false pauses it.
    /// </summary>
    /// <remarks>
    /// The last frame stays on its swap chain while hidden. Turning back on wakes the paint thread.
    /// </remarks>
    public bool Visible
    {
        get { lock (gate) return visible; }
        set
        {
            lock (gate)
            {
                visible = value;
                if (value)
                {
                    Wake();
                }
            }
        }
    }

    /// <summary>
    /// Wakes the paint thread when something that cannot change on its own has changed.
    /// </summary>
    /// <remarks>
    /// The clock and the drawing model are put in through a function that asks for a frame, set once
    /// at construction; everything else goes through here.
    /// </remarks>
    public void Poke()
    {
        lock (gate)
        {
            Wake();
        }
    }

    /// <summary>
    /// Wakes the thread; its caller holds the gate.
    /// </summary>
    private void Wake()
    {
        // After the thread has let go, the event is no longer set.
        if (!gone)
        {
            poke.Set();
        }
    }

    internal sealed class FrameTimer : IDisposable
    {
        private sealed class Handle : WaitHandle
        {
            public Handle(nint h)
            {
                SafeWaitHandle = new(h, true);
            }
        }
        private readonly Handle? handle;

        public FrameTimer()
        {
            // the high resolution flag, where the kernel has it; the plain timer otherwise
            nint h = CreateWaitableTimerExW(0, null, 0x2, 0x1F0003);
            if (h == 0)
            {
                h = CreateWaitableTimerExW(0, null, 0, 0x1F0003);
            }
            if (h != 0)
            {
                handle = new(h);
            }
        }

        /// <summary>
        /// Until <paramref name="until"/>, woken early by the poke event.
        /// </summary>
        public void Wait(long until, WaitHandle poke)
        {
            long ticks = until - Stopwatch.GetTimestamp();
            if (ticks <= 0)
            {
                return;
            }
            // The timer takes 100 ns units, negative for a relative time, and never less than one
            // unit. For example, 1 ms is -10 000.
            long due = -Math.Max(1, ticks * 10_000_000 / Stopwatch.Frequency);  // 100 ns, negative = relative
            if (handle is not null && SetWaitableTimer(handle.SafeWaitHandle, ref due, 0, 0, 0, false))
            {
                _ = WaitHandle.WaitAny([ poke, handle ]);
                return;
            }
            // Without the waitable timer, the wait falls back to the poke event's timeout, which
            // is coarser.
            _ = poke.WaitOne(TimeSpan.FromTicks(-due));
        }

        public void Dispose() => handle?.Dispose();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern nint CreateWaitableTimerExW(nint attrs, string? name, uint flags,
                                                            uint access);
        [DllImport("kernel32.dll")]
        private static extern bool SetWaitableTimer(SafeHandle timer, ref long due, int period,
                                                      nint routine, nint arg, bool resume);
    }

    /// <summary>
    /// Where each frame's timings are recorded, or <see langword="null"/> for none.
    /// </summary>
    public FrameTimes? Timing { get; set; }

    /// <summary>
    /// How many frames went to the screen, and how many were skipped as unchanged.
    /// </summary>
    public (int presented, int skipped) Frames
        => (Volatile.Read(ref presented), Volatile.Read(ref skipped));

    /// <summary>
    /// Stops the paint thread.
    /// </summary>
    /// <remarks>
    /// Waits up to <see cref="JoinMs"/> for the thread to finish its frame; a thread still in a frame
    /// after that lets go of the device itself once out.
    /// </remarks>
    public void Dispose()
    {
        bool first, unclean;
        lock (gate)
        {
            first = !closing;
            closing = true;
            Wake();
        }
        // Dispose returns at once in three cases: when called on the paint thread itself, which
        // cannot join itself; when the thread has finished; or when this is not the first call.
        // Only the first caller reports a thread still in a frame.
        if (Environment.CurrentManagedThreadId == thread.ManagedThreadId || thread.Join(JoinMs) || !first)
        {
            return;
        }
        lock (gate)
        {
            // gaveUp tells a paint thread that is still out that it lets go of the device itself
            // once it leaves its frame.
            unclean = gaveUp = !gone;
        }
        if (unclean)
        {
            Log.Warn($"lyrics stage: its thread is still in a frame after {JoinMs/1000} s (the graphics chip stuck?); it lets go of its device itself once out");
        }
    }

    /// <summary>
    /// Runs a clean-up step, logging a failure instead of throwing it.
    /// </summary>
    /// <param name="release">The step to run.</param>
    private static void Quietly(Action release)
    {
        try
        {
            release();
        }
        catch (Exception e)
        {
            Log.Warn("lyrics stage: letting go: " + e.Message);
        }
    }

    /// <summary>
    /// Closes the frame-latency signal, if there is one.
    /// </summary>
    private void CloseFrameReady()
    {
        if (frameReady != 0)
        {
            CloseHandle(frameReady);
        }
    }

    /// <summary>
    /// The paint thread's last step: nothing wakes it after this, and it lets go of the swap chain,
    /// the frame-latency signal, the view, the timer and the engine with its device, in that order.
    /// </summary>
    private void LetGo()
    {
        lock (gate)
        {
            gone = true;
        }
        Quietly(swapChain.Dispose);
        Quietly(CloseFrameReady);
        Quietly(state.Dispose);
        Quietly(timer.Dispose);
        Quietly(engine.Dispose);
        Quietly(poke.Dispose);
    }

    /// <summary>
    /// The seconds until the next frame by what is moving, or -1 when no frame is wanted until a poke.
    /// </summary>
    private double FrameSeconds(LyricsScene scene, WordClock clock, bool running, PerformanceBudget budget, out LyricsMotion motion)
    {
        double Rate(LyricsMotion level, out LyricsMotion kind)
        {
            kind = level;
            return budget.LyricsFrameSeconds(level);
        }

        motion = LyricsMotion.Standing;
        bool fading = state.Previous is not null || state.LiveFading;
        if (!running)
        {
            if (fading)
            {
                return Rate(LyricsMotion.Words, out motion);
            }
            // When paused, only untimed lyrics keep a slow rate. Everything else sleeps until a
            // poke.
            return scene.Status is LyricsStatus.Plain ? Rate(LyricsMotion.Standing, out motion) : -1;
        }
        if (fading)
        {
            return Rate(LyricsMotion.Words, out motion);
        }
        // the backdrops that never stop
        bool backdropMoving = scene.Backdrop switch
        {
            LyricsBackdrop.Cover => scene.Style is not LyricsStyle.Lines,
            LyricsBackdrop.Aura => scene.Style is not LyricsStyle.Lines || !scene.LinesColumn,
            _ => false,
        };
        if (scene.Status is not LyricsStatus.Synced)
        {
            if (backdropMoving)
            {
                return Rate(LyricsMotion.Backdrop, out motion);
            }
            return scene.Status is LyricsStatus.Plain ? Rate(LyricsMotion.Standing, out motion) : -1;
        }
        // Words count as moving in two cases: in the last second before the first word is sung, or
        // within WordsWindow (0.4 s) after the live word started. Either way the transition rate
        // is used.
        if (clock.Index < 0 && scene.Words.Count > 0 && scene.Words[0].Start - scene.Position < 1
            || clock.Index >= 0 && clock.SinceStart < WordsWindow)
        {
            return Rate(LyricsMotion.Words, out motion);
        }
        if (engine.StillMoving(scene, clock, width, height))
        {
            return Rate(LyricsMotion.Words, out motion);
        }
        return Rate(backdropMoving || state.AmbientMoving ? LyricsMotion.Backdrop : LyricsMotion.Standing, out motion);
    }

    /// <summary>
    /// Whether the word after the live one starts within half a second of it.
    /// </summary>
    private static bool NextSoon(IReadOnlyList<LyricWord> words, WordClock clock)
        => clock.Index >= 0 && clock.Index + 1 < words.Count
           && words[clock.Index + 1].Start - words[clock.Index].Start < 0.5;

    private void Run()
    {
        try
        {
            RunFrames();
        }
        catch (Exception e)
        {
            Log.Error("lyrics stage: the thread stopped", e);
        }
        finally
        {
            LetGo();
        }
    }

    private void RunFrames()
    {
        var frequency = Stopwatch.Frequency;
        var margin = frequency * 2 / 1000;  // 2 ms, against jitter
        DisplayClock.Refresh? refresh = null;
        var reading = 0L;
        var read = false;
        var armed = false;  // the frame-latency signal has been taken for the next present
        var lastShown = 0L;
        // when a frame was last held back for a later refresh
        var held = 0L;
        // the last frame's work for the next one was done ahead of time
        var prepared = false;
        var beatWord = -1;
        object? beatBook = null;
        long? due = 0;  // null: nothing is due until a poke
        while (true)
        {
            // A null due means nothing moves, so the thread sleeps until a poke instead of on a
            // timer.
            if (due is null)
            {
                poke.WaitOne();
            }
            else if (due > Stopwatch.GetTimestamp())
            {
                timer.Wait(due.Value, poke);
            }
            bool show;
            int want, wantHeight;
            float wantScale;
            // Sizes, scale and visibility are copied under the gate once per frame. The rest of
            // the frame then uses one consistent set while the caller may keep changing them.
            lock (gate)
            {
                if (closing)
                {
                    break;
                }
                show = visible;
                want = wantedWidth;
                wantHeight = wantedHeight;
                wantScale = wantedScale;
            }
            // nothing is drawn while hidden or while the device is lost
            if (!show || lost)
            {
                due = null;
                continue;
            }
            // one rate read a second, not a frame
            if (!read || Stopwatch.GetTimestamp() - reading > frequency)
            {
                refresh = DisplayClock.Read();
                reading = Stopwatch.GetTimestamp();
                read = true;
            }
            // When no rate can be read, a 60 Hz period is assumed.
            double period = refresh?.Period ?? 1d / 60;
            var frame = (long)Math.Round(period * frequency);
            try
            {
                if (want != width || wantHeight != height)
                {
                    // The state holds what was drawn for the old buffers. It must be let go before
                    // ResizeBuffers, because the resize fails while references to the buffers
                    // remain.
                    state.Dispose();  // drawn for the old size
                    var r = swapChain.ResizeBuffers(2, (uint)want, (uint)wantHeight, Format.B8G8R8A8_UNorm, Flags);
                    r.CheckError();
                    width = want;
                    height = wantHeight;
                }
                if (wantScale != scale)
                {
                    using (var chain2 = swapChain.QueryInterfaceOrNull<IDXGISwapChain2>())
                    {
                        // The swap chain is scaled down by the inverse of the display scale, so a
                        // surface sized in pixels shows at the control's size.
                        chain2?.MatrixTransform = System.Numerics.Matrix3x2.CreateScale(1 / wantScale);
                    }
                    scale = wantScale;
                }
                // The frame-latency signal is taken once per present and remembered in armed.
                // Waiting again after a skipped frame would block on a signal already used. The
                // wait gives up after ReadyTimeoutMs and draws anyway.
                if (frameReady != 0 && !armed)
                {
                    armed = WaitForSingleObject(frameReady, ReadyTimeoutMs) == 0;  // else go on without
                }
                // the time the frame will be on the screen: the display's next refresh where it is known
                var start = Stopwatch.GetTimestamp();
                long shown = refresh is { } rate ? rate.NextAfter(start) : start;
                // The step is the seconds between the screen times of two frames, capped at 0.1 s.
                // A long pause, such as while hidden, does not jump the animations. The first
                // frame steps 0.
                var step = lastShown == 0 ? 0f : (float)Math.Min((shown - lastShown) / (double)frequency, 0.1);
                lastShown = shown;
                var f = this.frame();  // what to draw, or none for the blank
                if (f is null)
                {
                    due = null;
                    continue;
                }
                if (f.Value.Running)
                {
                    // The animation time grows only while the song runs, so a paused scene does
                    // not keep animating.
                    time += step;
                }
                // While playing, the song position moves forward by the wait until the frame is
                // actually on screen, so the words match what is heard then. When paused it stays
                // put.
                double position = f.Value.Running ? (double)(shown - start) / frequency : 0;  // of the wait
                var scene = f.Value.Scene with { Time = f.Value.Scene.Time + time,
                                                 Position = f.Value.Scene.Position + position };
                var budget = Performance.Current;
                state.SkipSame = budget.SkipSameFrames;
                using (var target = swapChain.GetBuffer<ID3D11Texture2D>(0))
                using (var rtv = engine.Device.CreateRenderTargetView(target))
                {
                    engine.Render(scene, state, rtv, width, height, step);
                }
                if (state.Skipped)
                {
                    Interlocked.Increment(ref skipped);
                }
                else
                {
                    var pr = swapChain.Present(1, 0);  // block for the screen's vblank
                    // Presenting uses up the taken signal, so the next frame must wait for it
                    // again.
                    armed = false;
                    if (Lost(pr))
                    {
                        due = null;
                        continue;
                    }
                    Interlocked.Increment(ref presented);
                }
                failing = false;
                // the next frame's time
                var clock = new WordClock(scene.Words, scene.Position);
                var motion = FrameSeconds(scene, clock, f.Value.Running, budget, out var level);
                var done = Stopwatch.GetTimestamp();
                var workMs = (done - start) * 1000d / frequency;
                if (motion < 0)
                {
                    Timing?.Add(done, workMs, step, -1, state.Skipped);
                    due = null;
                    prepared = false;
                    continue;
                }
                // This turns the wanted seconds into whole refreshes, never fewer than one. For
                // example, 0.05 s at 60 Hz is round(0.05 × 60) = 3 refreshes. A motion of 0 means
                // the very next refresh.
                int frames = motion == 0 ? 1 : Math.Max(1, (int)Math.Round(motion * frequency / frame));
                var since = clock.Index < 0 ? -1 : clock.SinceStart;
                var landing = since >= 0 && since < WordsWindow;  // a word just started
                // Due(k) aims the present at the refresh k frames after the shown one, an eighth
                // of a refresh in. With no refresh rate known it aims half a millisecond early.
                // For example, at 60 Hz with frames = 2, it is one period after shown plus about
                // 2.1 ms.
                var transition = level == LyricsMotion.Words;
                var idleEvery = (long)(budget.LyricsFrameSeconds(LyricsMotion.Standing) * frequency);
                var most = Math.Max(1, (int)Math.Round((double)idleEvery / frame));
                long Due(int taken) => refresh is null
                    ? start + taken * frame - frequency / 2000    // frequency / 2000 is the half millisecond kept before the due time
                    : shown + (taken - 1) * frame + frame / 8;    // aimed an eighth of a refresh in, on the screen's own tick

                // the first later frame that still leaves the given time before it is due
                int Later(long ticks)
                {
                    // The search runs from just past the normal frame count up to most, the idle
                    // interval in refreshes. A hold never waits longer than a still frame would.
                    for (int k = frames + 1; k <= most; k++)
                    {
                        // A later frame counts only if its due time, less the 2 ms margin, still
                        // leaves the needed ticks plus half a millisecond after this frame's end.
                        if (Due(k) - margin - done >= ticks + frequency / 2000)
                        {
                            return k;
                        }
                    }
                    return 0;
                }
                // The steady hold applies only when three things are true: the last frame's work
                // was prepared ahead, the frame is a one-refresh transition for a slowly moving
                // style, and the last hold is at least one idle interval ago. The hold then skips
                // extra refreshes, so a slow style is not drawn at full rate all the time.
                bool holdSteady = prepared && transition && frames == 1 && !landing
                                  && LyricsEngine.MovesSlowly(scene.Style) && shown - held >= idleEvery;
                // The late hold keeps the frame back for the next word, but only under all of
                // these conditions. The live word is past Landed (0.26 s) but still inside
                // WordsWindow. The next word starts within half a second. The engine holds exactly
                // that next word. This word and this word list have not already been held once.
                // The beatWord and beatBook check keeps one word from being held twice.
                bool holdLate = prepared && transition && landing && since >= Landed
                                && NextSoon(scene.Words, clock) && engine.HeldWord == clock.Index + 1
                                && (clock.Index != beatWord || !ReferenceEquals(scene.Words, beatBook));
                bool wasHeld = false;
                if (holdSteady || holdLate)
                {
                    // The hold first looks for a later refresh that leaves HeldTicks of work time.
                    // Only then does it fall back to HeldDearest. If neither fits before the idle
                    // limit, frames stays as it was.
                    int longer = Later(engine.HeldTicks);
                    if (longer == 0)
                    {
                        longer = Later(engine.HeldDearest);
                    }
                    if (longer > 0)
                    {
                        frames = longer;
                        wasHeld = true;
                        held = shown;
                        if (holdLate)
                        {
                            beatWord = clock.Index;
                            beatBook = scene.Words;
                        }
                    }
                }
                Timing?.Add(done, workMs, step,
                            wasHeld ? frames * frame * 1000d / frequency : motion * 1000d,
                            state.Skipped);
                due = Due(frames);
                var wait = due.Value - done;
                // the next frame's work is done in the wait, where there is time for it
                prepared = false;
                // Outside transitions, the next frame is prepared in full when there are more than
                // 8 ms to spare, finishing 3 ms before it is due. During transitions it is
                // prepared only if the wait is past the margin, and not just after a word lands
                // unless a late hold is possible.
                if (!transition && wait > frequency * 8 / 1000)
                {
                    prepared = engine.Prepare(scene, clock, width, height, due.Value - frequency * 3 / 1000, true, false);
                }
                else if (wait > margin)
                {
                    if (!landing || since >= Landed && NextSoon(scene.Words, clock))
                    {
                        prepared = engine.Prepare(scene, clock, width, height, due.Value - margin, false, wasHeld);
                    }
                }
            }
            catch (Exception e)
            {
                due = null;
                // A lost device stops drawing without a log line per frame. Any other failure is
                // logged once until a frame succeeds again, and then waits for a poke.
                if (Lost(e is SharpGenException se ? se.ResultCode : default))
                {
                    continue;
                }
                if (!failing)
                {
                    Log.Error("lyrics frame", e);
                }
                failing = true;
            }
        }
    }

    /// <summary>
    /// Sees whether the graphics device is gone — removed or reset: then the control's stage is thrown
    /// away and made again with another device; nothing retries on this one.
    /// </summary>
    /// <param name="hr">The result the drawing or the present returned.</param>
    /// <returns>True when the device is lost.</returns>
    private bool Lost(Result hr)
    {
        // Once lost, the device stays lost. DeviceLost is raised only once, and every later frame
        // stops at the top of the loop.
        if (lost)
        {
            return true;
        }
        var reason = engine.Device.DeviceRemovedReason;
        // The removed reason is checked as well as the result, because a failure on a removed
        // device need not report DeviceRemoved itself.
        if (hr != Vortice.DXGI.ResultCode.DeviceRemoved && hr != Vortice.DXGI.ResultCode.DeviceReset && !reason.Failure)
        {
            return false;
        }
        lost = true;
        Log.Warn($"lyrics stage: the graphics device was lost (0x{hr.Code:X8}, reason 0x{reason.Code:X8}); the stage is made again");
        try
        {
            DeviceLost?.Invoke();
        }
        catch (Exception e)
        {
            Log.Error("lyrics stage: device lost", e);
        }
        return true;
    }

    /// <summary>
    /// Frame timings, collected on the paint thread and taken by whoever looks.
    /// </summary>
    public sealed class FrameTimes
    {
        private readonly object gate = new();
        private readonly List<(long at, double workMs, double step, double targetMs, bool skipped)> frames = [];

        public void Add(long at, double workMs, double step, double targetMs, bool skipped)
        {
            lock (gate)
            {
                frames.Add((at, workMs, step, targetMs, skipped));
            }
        }

        public (long at, double workMs, double step, double targetMs, bool skipped)[] Take()
        {
            lock (gate)
            {
                var taken = frames.ToArray();
                frames.Clear();
                return taken;
            }
        }
    }
}
