using System.Diagnostics;
using System.Numerics;
using System.Reflection.PortableExecutable;
using Windows.System;
using Windows.UI.Composition;
using Needle.App.Desktop;
using Needle.Desktop;
using Needle.Glow;
using Needle.Hardware;
using Needle.Island;
using Needle.Keys;
using Needle.Lyrics;
using Needle.Mirror;
using Needle.Media;
using Needle.Platform;
using Needle.Platform.Shell;
using Needle.Rendering;
using Needle.Rendering.Glow;
using Needle.Settings;
using Needle.Rendering.M9;
using Needle.Rendering.Lyrics;
using Vortice.Mathematics;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using static Needle.Platform.Native;
using RectangleF = System.Drawing.RectangleF;

namespace Needle.App;

/// <summary>Paints scenes off-screen and writes PNGs to a folder.</summary>
public static partial class RenderCli
{
    static Artwork LeyStill(string path)
    {
        // Entries are kept whether or not the picture loaded, so a path that failed is not read
        // again.
        if (leyStills.TryGetValue(path, out var have)) return have;
        var (w, h, px) = ShellFiles.Picture(path, 160, false) ?? default;
        var made = px is null ? null : new Artwork { Key = "ley:" + path, Width = w, Height = h, Pixels = px };
        return leyStills[path] = made!;
    }


    /// <summary>An island with music on and the timer and notes pages shown.</summary>
    static IslandState NewState() => new() { HasMusic = true, TimerPageOn = true, NotesPageOn = true, OutputVolume = 0.375 };

    static async Task Speed(Graphics g, string folder)
    {
        using var fonts = new Fonts(g.DWrite);
        var sketch = new Sketch(g, fonts) { Scale = 2 };
        var size = BuddyPainter.Size;
        int cols = Moods.Length, rows = KeycapColor.All.Count;
        // Eight points of margin on each side around the grid.
        float w = 16 + cols * size.X, h = 16 + rows * size.Y;
        foreach (var (so, from, to) in new[] { ("dark", new Color4(.12f, .14f, .22f, 1), new Color4(.32f, .18f, .30f, 1)), ("light", new Color4(.86f, .90f, .95f, 1), new Color4(.96f, .88f, .82f, 1)) })
        {
            // The buffer is twice the point size to match the scale of 2 applied inside.
            var px = M9Art.Offscreen(g, (int)(w * 2), (int)(h * 2), ctx =>
            {
                ctx.Transform = Matrix3x2.CreateScale(2f);
                ctx.DrawRectangle(new RectangleF(0, 0, w, h), ColorBrush(ctx, new Color4(.93f, .94f, .96f, 1)));
                for (int c = 0; c < cols; c++)
                    for (int r = 0; r < rows; r++)
                    {
                        float cx = 8 + c * size.X + size.X / 2, cy = 8 + r * size.Y + size.Y / 2;
                        // With a single row, the span stays 1 so that r / span never divides by
                        // zero.
                        float span = Math.Max(1, rows - 1);
                        ctx.FillRectangle(new RectangleF(cx - size.X / 2, cy - size.Y / 2, size.X, size.Y),
                            ColorBrush(ctx, Easings.OKLerp(from, to, r / span)));
                        var model = new TypingSpeedModel { ColorId = KeycapColor.All[r].Id };
                        Moods[c](model);
                        var keep = ctx.Transform;
                        ctx.Transform = Matrix3x2.CreateTranslation(cx - size.X / 2, cy - size.Y / 2) * keep;
                        BuddyPainter.Draw(ctx, sketch, model, StillClock, default, BuddyPainter.Layers.All, false);
                        ctx.Transform = keep;
                    }
            });
            var path = Path.Combine(folder, $"speed-{so}.png");
            await VisualCapture.WritePngAsync(px, (int)(w * 2), (int)(h * 2), path);
            Console.WriteLine("wrote " + path);
        }
    }

    /// <summary>Garnono alone, at eight times the size: one frame a mood.</summary>
    static async Task Garnono(Graphics g, string folder)
    {
        using var fonts = new Fonts(g.DWrite);
        var sketch = new Sketch(g, fonts) { Scale = 8 };
        // The buddy as the app draws it, cropped to the drawn pixels.
        var names = new[] { "resting", "typing", "fast", "record", "new-best", "sleepy", "music", "lifted" };
        for (int i = 0; i < names.Length; i++)
        {
            var model = new TypingSpeedModel { ColorId = "graphite" };
            Moods[i](model);
            var (px, dim) = Trim(M9Art.Offscreen(g, 896, 800, ctx =>
            {
                ctx.Transform = Matrix3x2.CreateScale(8);
                BuddyPainter.Draw(ctx, sketch, model, StillClock, default(BuddyPainter.Frame), BuddyPainter.Layers.All, false);
            }), 896, 800, 48);
            var path = Path.Combine(folder, $"garnono-{names[i]}.png");
            await VisualCapture.WritePngAsync(px, dim, dim, path);
            Console.WriteLine("wrote " + path);
        }
        Console.WriteLine("not made: garnono-*.mp4 and garnono-reel.mp4 (the Mac's films)");
    }

    static (byte[] px, int dim) Trim(byte[] px, int w, int h, int margin)
    {
        int x0 = w, y0 = h, x1 = -1, y1 = -1;
        // A pixel counts as drawn only when its alpha is above 6, so faint antialiasing fringes do
        // not widen the crop.
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        if (px[(y * w + x) * 4 + 3] > 6) { x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y); }
        // When nothing passes the alpha test, x1 stays -1, and the uncropped buffer comes back.
        if (x1 < x0) return (px, Math.Min(w, h));
        // The crop becomes a square around the longer side, plus the margin. For example, a 300 by
        // 200 buddy with a margin of 48 gives n = 348.
        int cw = x1 - x0 + 1, ch = y1 - y0 + 1, n = Math.Max(cw, ch) + margin;
        var o = new byte[n * n * 4];
        // Centres the crop in the square. With the numbers above, ox = 24 and oy = 74.
        int ox = (n - cw) / 2, oy = (n - ch) / 2;
        // Copies one row at a time, since a source row is w pixels wide but the destination row is
        // n pixels wide.
        for (int y = 0; y < ch; y++) Buffer.BlockCopy(px, ((y0 + y) * w + x0) * 4, o, ((oy + y) * n + ox) * 4, cw * 4);
        return (o, n);
    }

    /// <summary>
    /// The big panel's mirror widget, off, mirroring and without access, each plain and over
    /// glass: one PNG a case.
    /// </summary>
    static async Task NotchMirror(Graphics g, Fonts fonts, string folder, Track? song, Artwork? cover)
    {
        (string name, MirrorLook look, bool focused)[] cases =
        {
            ("big-mirror-off", MirrorLook.Off, false), ("big-mirror-on", MirrorLook.On, false), ("big-mirror-noaccess", MirrorLook.NoAccess, false),
            ("big-mirror-off-glass", MirrorLook.Off, true), ("big-mirror-on-glass", MirrorLook.On, true), ("big-mirror-noaccess-glass", MirrorLook.NoAccess, true),
        };
        // The pictures made for the mirroring cases, kept until every shot is saved.
        var pictures = new List<MirrorPicture>();
        foreach (var (name, look, glass) in cases)
        {
            var state = NewState();
            state.BigStyle = true; state.Hovered = true;
            state.Open = true; state.Widget = BigWidget.Calendar;
            state.CalendarDay = new DateTime(2026, 11, 12); state.FixedToday = state.CalendarDay;
            state.Face = CircleFace.Mirror;
            state.Mirror = look; if (look == MirrorLook.NoAccess) state.MirrorTrouble = MirrorTrouble.Denied;
            state.Timer ??= new IslandTimer(() => DateTimeOffset.Now);
            var v = Scene(g, fonts, 780, 250, NotchGeometry.For(780, IslandShapeChoice.Classic), state, song, cover, 0, glass,
                v =>
                {
                    // Only the mirroring case gets a picture, and only once the panel has reported
                    // the size it wants.
                    if (look != MirrorLook.On || v.MirrorSize is not var (w, h)) return;
                    var p = new MirrorPicture(g);
                    pictures.Add(p);
                    p.Resize(w, h); TestFrame(p);                    // the size the panel asks for
                    v.MirrorShown(p);
                }, 0.3, false, null);
            await Save(g, v, 780, 250, Path.Combine(folder, $"notch-{name}.png"));
        }
        // Pictures are disposed only after every shot is saved, since a scene may still be drawing
        // them until then.
        foreach (var p in pictures) p.Dispose();
    }

    /// <summary>A stand-in camera frame: colour bars with a white square and a dark L, so a shot
    /// shows a picture in the mirror and not a black rectangle.</summary>
    static unsafe void TestFrame(MirrorPicture p)
    {
        int w = 320, h = 240;
        var c = new uint[]
        {
            0xFFC0C0C0u, 0xFFC0C000u, 0xFF00C0C0u, 0xFF00C000u, 0xFFC000C0u, 0xFFC00000u, 0xFF0000C0u
        };
        var px = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // A white square above a dark L, so a flipped picture reads as flipped.
                uint v = c[x * c.Length / w];
                if (x >= 70 && x < 110 && y >= 50 && y < 90) v = 0xFFFFFFFFu;
                if ((x >= 70 && x < 80 && y >= 140 && y < 200) || (x >= 70 && x < 110 && y >= 190 && y < 200)) v = 0xFF101010u;
                int i = (y * w + x) * 4;
                // Each packed value is written low byte first, so the top byte lands in the
                // fourth, alpha, slot of each pixel.
                px[i] = (byte)v; px[i + 1] = (byte)(v >> 8); px[i + 2] = (byte)(v >> 16); px[i + 3] = (byte)(v >> 24);
            }
        // The array stays pinned only for the duration of this call.
        fixed (byte* data = px) p.Frame((IntPtr)data, w, h, w * 4);
    }

    /// <summary>Whether this assembly was compiled ahead of time (ReadyToRun).</summary>
    static bool IsReadyToRun()
    {
        try
        {
            using var pe = new PEReader(File.OpenRead(typeof(RenderCli).Assembly.Location));
            // A ReadyToRun image carries a non-empty managed native header. An assembly without it
            // reports a size of 0.
            return pe.PEHeaders.CorHeader?.ManagedNativeHeaderDirectory.Size > 0;
        }
        catch (Exception)
        {
            // Any failure to open or read the file counts as not ReadyToRun.
            return false;
        }
    }

    /// <summary>A square test cover of the given size: gradients with a little fixed noise.</summary>
    static Artwork BigCover(int px)
    {
        var pixels = new byte[px * px * 4];
        // A fixed seed gives the same noise on every run, so timings compare cover for cover.
        var noise = new Random(7);
        for (int y = 0; y < px; y++)
            for (int x = 0; x < px; x++)
            {
                int i = (y * px + x) * 4;
                // Multiplication and division bind tighter than ^, so the noise only flips the low
                // five bits of the horizontal ramp.
                pixels[i] = (byte)(x * 255 / px ^ noise.Next(32));
                pixels[i + 1] = (byte)((x + y) * 127 / px);
                pixels[i + 2] = (byte)(y * 255 / px);
                pixels[i + 3] = 255;
            }
        return new Artwork { Key = $"perf-{px}", Width = px, Height = px, Pixels = pixels };
    }

    /// <summary>Runs the work with its continuations timed on this thread: the whole time in
    /// milliseconds and the part of it the thread was busy.</summary>
    static async Task<(double all, double busy)> OnThisThread(Func<Task> work)
    {
        var outer = SynchronizationContext.Current;
        var timing = new TimingContext(outer);
        SynchronizationContext.SetSynchronizationContext(timing);
        long start = Stopwatch.GetTimestamp();
        Task task;
        try
        {
            task = work();
        }
        finally
        {
            // Restored in a finally so that a work() that throws before returning its task never
            // leaves the timing context installed on this thread.
            SynchronizationContext.SetSynchronizationContext(outer);
        }
        // The synchronous part of work() ran before any continuation reached the timing context,
        // so it is added to the busy total by hand.
        timing.Add(Stopwatch.GetElapsedTime(start).TotalMilliseconds);
        await task;
        // The task is awaited only after the caller's context is back in place, so the caller's
        // own continuation is not counted as busy time.
        double all = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        // Stopped only after the whole task has finished, so every continuation of the work is
        // inside the busy figure.
        timing.Stop();
        // Yields once more so that whatever follows runs after the timing context has been
        // stopped.
        await Task.Yield();
        return (all, timing.Busy);
    }

    /// <summary>What a new cover costs the desktop scene, on the UI thread and with the GPU done,
    /// at two monitor sizes and for each style; then whether the old covers' bitmaps are let go.</summary>
    static void PerfCovers(Graphics g, Fonts fonts, Action<string, double, string?> say)
    {
        var queue = DispatcherQueue.GetForCurrentThread();
        var covers = new List<Artwork>();
        for (int k = 0; k < 6; k++)
        {
            var art = BigCover(k % 2 == 0 ? 300 : 1200);
            // Each copy shares the same pixels but carries its own key, so every swap below
            // presents a cover with a different identity.
            covers.Add(new Artwork { Key = $"perf-cover-{k}", Width = art.Width, Height = art.Height, Pixels = art.Pixels });
        }
        foreach (var cover in covers) cover.Prepare();
        var song = Track.Demo;
        var settings = new NeedleSettings();
        foreach (var (w, h, scale) in new[] { (PerfW, PerfH, 1d), (3840, 2160, 2d) })
        {
            var rect = new RECT { Left = 0, Top = 0, Right = w, Bottom = h };
            var monitor = new MonitorInfo(IntPtr.Zero, "perf", rect, rect, scale, true, 0);
            foreach (var style in new[] { DesktopStyle.Sleeve, DesktopStyle.Words, DesktopStyle.Aura })
            {
                var root = g.Compositor.CreateContainerVisual();
                var scene = new DesktopSceneController(g, fonts, queue, root, monitor, false, null) { HostStyle = style, HostOn = true };
                // Starts on the last cover, so that the first swap in the loop, to covers[0], is a
                // real change.
                scene.SetArtwork(covers[^1]);
                scene.Update(settings, song, _ => 42, true, true, null);
                GpuDone(g);
                double ui = 0, withGpu = 0, first = 0;
                int uploads = 0;
                for (int i = 0; i < covers.Count; i++)
                {
                    int before = CoverBitmaps.Uploads;
                    long t = Stopwatch.GetTimestamp();
                    scene.SetArtwork(covers[i]);
                    double set = Stopwatch.GetElapsedTime(t).TotalMilliseconds;
                    GpuDone(g);
                    double done = Stopwatch.GetElapsedTime(t).TotalMilliseconds;
                    // The warm-up swap is left out of the averages, so n below is the other five
                    // swaps.
                    if (i == 0) first = done;   // the first swap warms up and is reported apart
                    else
                    {
                        // Only uploads counted during the averaged swaps, so the per-cover figure
                        // divides by the same n.
                        uploads += CoverBitmaps.Uploads - before;
                        ui += set;
                        withGpu += done;
                    }
                }
                int n = covers.Count - 1;
                string name = style.ToString().ToLowerInvariant();
                say($"desktop scene {name}: a new cover, {w}x{h} at {scale:0.##}x, UI thread", ui / n, null);
                say($"desktop scene {name}: a new cover, {w}x{h} at {scale:0.##}x, with the GPU", withGpu / n,
                    $"first {first:F1} ms, {(double)uploads / n:0.#} upload(s) of the cover");
                scene.Dispose();
                root.Dispose();
            }
        }
        // The count is taken before the covers list is cleared, so the report shows how many
        // bitmaps the old covers had.
        int kept = CoverBitmaps.Count;
        covers.Clear();
        // Collects, runs finalizers, then collects again, so that objects released by finalizers
        // are gone before the count after is read.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        var fresh = BigCover(300);
        var next = new Artwork { Key = "perf-cover-next", Width = fresh.Width, Height = fresh.Height, Pixels = fresh.Pixels };
        long t0 = Stopwatch.GetTimestamp();
        using (g.Surface(new Vector2(8, 8), ctx => CoverBitmaps.For(ctx, next), "perf"))
        {
        }
        double ms = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        // Keeps the new cover alive until its bitmap has been made and timed.
        GC.KeepAlive(next);
        say("the next cover, the old ones let go", ms, $"cover bitmaps kept: {kept} before, {CoverBitmaps.Count} after");
    }

    /// <summary>Waits until the GPU has finished everything queued so far.</summary>
    static void GpuDone(Graphics g)
    {
        var context = g.D3D.ImmediateContext;
        // An Event query signals only when the GPU has reached this point, which means all work
        // queued before it is complete.
        using var query = g.D3D.CreateQuery(new QueryDescription(QueryType.Event, QueryFlags.None));
        context.End(query);
        // Without the flush, the query's End can sit unsubmitted in the command buffer and the
        // wait below may spin for a long time.
        context.Flush();
        while (!context.IsDataAvailable(query)) Thread.Sleep(0);
    }

    /// <summary>Every performance stop measured in turn: the glow and the lyrics engines,
    /// each for the same run.</summary>
    static void PerfStops(Graphics g, Action<string> say)
    {
        // Kept for GlowRun, whose surface needs the compositor from this thread.
        perfCompositor = g.Compositor;
        say("");
        say("General -> Performance: frames a second presented / left out as the same, processor ms a second");
        using (var armed = new System.Threading.AutoResetEvent(false))   // never set
        using (var device = new GlowDevice(armed))
            say("glow device: Direct3D's device-removed event " + (device.Watched ? "registered" : "not available (a look every 5 s while asleep)"));

        // A warm-up at the best stop first, its lines kept out of the report.
        var idle = new List<string>();
        // Runs at the best stop, and its lines go into a list that is never printed.
        Measure(Performance.Best, PerfWarm, idle.Add);
        foreach (var stop in Performance.Stops)
        {
            say($"-- {stop}");
            Measure(Performance.For(stop), PerfRun, say);
        }
        // Clears the stop that LyricsRun installed, so later work does not run under the last
        // measured budget.
        Performance.Use(null);
    }

    static void Measure(PerformanceBudget budget, TimeSpan run, Action<string> say)
    {
        foreach (var (name, style, motion) in new[]
        {
            ("glow: rim, following the music (a beat each 0.5 s)", GlowStyle.Rim, GlowMotion.Music),
            ("glow: edges, steady", GlowStyle.Edges, GlowMotion.Steady),
        })
            try { say(Line(name, GlowRun(budget, style, motion, run))); }
            catch (Exception ex) { say(name + ": " + ex.Message); }
        foreach (var (name, style, backdrop) in new[]
        {
            ("lyrics: Big Words on black (desktop / Needle Lock)", LyricsStyle.BigWords, LyricsBackdrop.Black),
            ("lyrics: Big Words on Aura", LyricsStyle.BigWords, LyricsBackdrop.Aura),
            ("lyrics: Lines (the cover, soft)", LyricsStyle.Lines, LyricsBackdrop.Cover),
        })
            try { say(Line(name, LyricsRun(budget, style, backdrop, run))); }
            catch (Exception ex) { say(name + ": " + ex.Message); }
    }

    /// <summary>
    /// The name is left-aligned in 58 columns and the numbers are right-aligned, so the report
    /// lines up in columns.
    /// </summary>
    static string Line(string name, (double fps, double saved, double ms) r, string? more = null)
        => $"{name,-58} {r.fps,5:F1} fps  {r.saved,5:F1} same  {r.ms,6:F1} ms/s{(more is null ? "" : "  " + more)}";

    static string Line(string name, (double fps, double saved, double ms, string extra) r)
        => Line(name, (r.fps, r.saved, r.ms), r.extra);

    /// <summary>
    /// One glow at one stop: the rim following a beat every half second, or the edges steady.
    /// Gives the frames presented and left out a second, the processor ms a second and, for
    /// the steady glow, where it comes to rest.
    /// </summary>
    static (double fps, double saved, double ms, string extra) GlowRun(PerformanceBudget budget, GlowStyle style,
        GlowMotion motion, TimeSpan run)
    {
        using var device = new GlowDevice(null);
        using var surface = new GlowSurface(perfCompositor!, device, PerfW, PerfH);   // needs a compositor: a thread with a DispatcherQueue
        using var pace = new Glow.BeatGlowController.FramePacer();
        var dynamics = new GlowDynamics();
        var primary = GlowColors.Fallback;
        var neighbour = GlowColors.Neighbour(GlowColors.Fallback);
        var clock = Stopwatch.StartNew();
        double last = 0, lastFrame = 0, nextBeat = 0, asleep = double.NaN;
        long painted = 0, saved = 0;
        GlowFrame? prior = null;
        bool priorRest = false;
        var cpu0 = Process.GetCurrentProcess().TotalProcessorTime;
        while (clock.Elapsed < run)
        {
            // The stop's frame interval, slept out on the pacer from the last frame.
            double gap = budget.GlowFrameSeconds - (clock.Elapsed.TotalSeconds - lastFrame);
            // Gaps of half a millisecond or less are not slept, since sleeping that briefly is
            // below what the pacer can time.
            if (gap > 0.0005) pace.Sleep(gap);
            lastFrame = clock.Elapsed.TotalSeconds;
            double now = clock.Elapsed.TotalSeconds;
            if (motion == GlowMotion.Music && now >= nextBeat) { dynamics.Beat(0.8); nextBeat = now + 0.5; }
            // A dark following glow paints nothing, but last still moves on, so the next lit frame
            // does not take a large catch-up.
            if (dynamics.Dark(style) && motion == GlowMotion.Music) { last = now; continue; }
            // Steps are counted at 60 a second from the elapsed time and clamped to 1 through 6.
            // For example, 0.05 s since the last tick gives 3 steps, and a long stall gives no
            // more than 6.
            int count = Math.Clamp((int)Math.Round((now - last) * 60), 1, 6); last = now;
            GlowFrame frame = default;
            for (int i = 0; i < count; i++)                                               // a catch-up is the same number of steps
                frame = dynamics.Tick(style, motion, 0.35, 0.6, primary, neighbour, 0, 0, 0);
            bool settled = dynamics.Settled(motion);
            var skip = GlowSameFrame.Next(budget.SkipSameFrames, prior, priorRest, ref frame, settled);
            if (skip != GlowFrameStep.Present) saved++;
            // Once the glow asks to stop, the run ends there, and asleep records the moment for
            // the report.
            if (skip == GlowFrameStep.Sleep) { asleep = now; break; }
            if (skip == GlowFrameStep.LeaveOut) continue;   // the clock has advanced; the next frame catches up
            surface.Present(frame, 1);
            // The previous frame and its rest state are what GlowSameFrame compares the next frame
            // with.
            prior = frame; priorRest = settled; painted++;
        }
        var cpu1 = Process.GetCurrentProcess().TotalProcessorTime - cpu0;
        string keep = motion == GlowMotion.Steady && prior is { } f
            ? $"rests at level {f.Strength:F6}, wash {f.Wash:F6}, reach {f.Reach:F3} pt, {(double.IsNaN(asleep) ? "never asleep" : $"asleep at {asleep:F2} s")}"
            : null!;
        return (painted / run.TotalSeconds, saved / run.TotalSeconds, cpu1.TotalMilliseconds / run.TotalSeconds, keep);
    }

    /// <summary>
    /// The lyrics engine at one stop: the measured budget active, the engine painting demo words
    /// over a test cover, the frames it presented and painted a second
    /// (<see cref="LyricsStage.Frames"/>) and the processor ms a second.
    /// </summary>
    static (double fps, double saved, double ms) LyricsRun(PerformanceBudget budget, LyricsStyle style,
        LyricsBackdrop backdrop, TimeSpan run)
    {
        var words = WordDemo.Words;
        var art = BigCover(640);
        var effective = LyricsLook.Effective(style, backdrop);
        var ink = WordInks.Current(LyricsScene.Palette(art), -1, effective);
        var clock = Stopwatch.StartNew();
        double from = words[3].Start;
        // The stage reads the stop from the settings; the run's numbers are that stop's.
        Performance.Use(new NeedleSettings { Performance = Performance.Raw(budget.Stop) });
        using var stage = LyricsStage.TryCreate(
            () => new LyricsFrame(new LyricsScene(words, from + clock.Elapsed.TotalSeconds, 0.56, style, ink, true, effective, art, clock.Elapsed.TotalSeconds, 0.35f, 0.15f, 0.55f, false), true),
            PerfW, PerfH) ?? throw new InvalidOperationException("no lyrics engine");
        // Frame counts and processor time start only after this warm-up, so start-up cost stays
        // out of the rates.
        Thread.Sleep(400);        // a few frames in before measuring
        var (present0, paint0) = stage.Frames;
        var cpu0 = Process.GetCurrentProcess().TotalProcessorTime;
        var t0 = Stopwatch.StartNew();
        Thread.Sleep(run);        // the engine keeps painting the whole time
        var cpu1 = Process.GetCurrentProcess().TotalProcessorTime - cpu0;
        var (present1, paint1) = stage.Frames;
        double seconds = t0.Elapsed.TotalSeconds;
        // Rates divide by the measured time rather than by run, since the sleep can run over.
        return ((present1 - present0) / seconds, (paint1 - paint0) / seconds, cpu1.TotalMilliseconds / seconds);
    }
}
