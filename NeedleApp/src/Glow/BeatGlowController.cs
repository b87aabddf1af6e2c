using System.Runtime.InteropServices;
using Needle.Glow;
using Needle.Desktop;
using Needle.Diagnostics;
using Needle.Island;
using Needle.Lock;
using Needle.Rendering;
using Needle.Rendering.Glow;
using Needle.Live;
using Needle.Platform;
using Needle.Platform.Audio;
using Needle.Settings;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Composition;
using Windows.UI.Composition.Desktop;

namespace Needle.App.Glow;

/// <summary>Plays the beat glow: one glow window with a composition visual and surface per chosen monitor, drawn on a
/// dedicated frame thread paced by the performance budget, fed by the audio beat listener and coloured from the settings or
/// the artwork. Each window is seated just below its monitor's island, or topmost when there is none or Needle Lock is up.
/// Hidden, the glow fades out and parks its windows; settled or dark, the frame thread sleeps until there is work. A lost
/// graphics device is made again, and two failures inside ten seconds fuse the glow off until Needle starts again.</summary>
internal sealed class BeatGlowController : IDisposable, ILockBeatGlow
{
    private readonly Compositor compositor;
    private readonly DispatcherQueue queue;
    private readonly Func<string, nint> islandOn;
    private readonly Func<IReadOnlyList<string>> islandMonitors;
    private readonly Func<string, Func<IslandBody>> islandBody;
    private GlowDevice device;
    private readonly BeatListener listener = new();
    private readonly DispatcherQueueTimer hideLater, previewEnd, rebuildLater;
    private volatile bool shown, overLock;
    // what a settled frame thread sleeps on: a wake or a lost device, whichever comes first
    private readonly WaitHandle[] sleepOn;
    private volatile GlowScreen[] screens = Array.Empty<GlowScreen>();
    private readonly System.Threading.Lock presenting = new();
    private Thread frames;
    private volatile bool quitting, lost;   // lost: true while a rebuild is queued
    private volatile Needle.Settings.NeedleSettings settings = new();
    private Rgb first = GlowColors.Fallback, second = GlowColors.Neighbour(GlowColors.Fallback);
    private readonly AutoResetEvent wake = new(false), deviceLost = new(false);
    private readonly System.Threading.Lock gate = new();
    private readonly List<double> beats = new();
    private bool fused;                     // a device that keeps failing; the setting stays on, this session does not
    private int rebuildFailures;
    private long rebuiltAt = long.MinValue / 2;
    private bool active, listening;
    private volatile bool previewing;
    private string aumid, app;
    private Rgb? average;
    private bool playing;
    private bool allowed;
    private volatile string licenceStatus;
    private bool away;                      // the machine is locked or the display is off: the glow sleeps outright
    private IReadOnlyList<nint> lockWindows = Array.Empty<nint>();  // Needle Lock's topmost windows; while it is up the glow drops below them

    private const uint SwpNoSize = 0x0001, SwpNoMove = 0x0002, SwpNoActivate = 0x0010, SwpShowWindow = 0x0040;
    private const int SwHide = 0;

    public LiveLevels Levels => listener.Levels;

    public bool Deaf { get; private set; }

    /// <summary>Raised on the dispatcher when <see cref="Deaf"/> changes.</summary>
    public event Action DeafChanged;

    public BeatGlowController(Compositor compositor, DispatcherQueue queue,
                              Func<string, nint> islandOn, Func<IReadOnlyList<string>> islandMonitors,
                              Func<string, Func<IslandBody>> islandBody)
    {
        this.compositor = compositor;
        this.queue = queue;
        this.islandOn = islandOn;
        this.islandMonitors = islandMonitors;
        this.islandBody = islandBody;
        sleepOn = new WaitHandle[] { wake, deviceLost };
        // an island body that moved wakes the frame thread; an island window raised re-seats the glow under it
        IslandVisual.BodyMoved += IslandMoved;
        IslandWindow.Raised += IslandRaised;
        listener.Beat += strength =>
        {
            BeatSignal.Raise(strength, BeatSignal.Now);
            // The beat signal is always passed on; only the glow's own queue skips beats while
            // hidden or previewing.
            if (!shown || previewing) return;   // a preview plays its own beats
            lock (gate) beats.Add(strength);
            wake.Set();
        };
        listener.DeafChanged += deaf => queue.TryEnqueue(() => Safely("deaf", () => { Deaf = deaf; DeafChanged?.Invoke(); }));
        BeatSignal.WantsChanged += () => queue.TryEnqueue(() => Safely("listening", Listen));
        hideLater = queue.CreateTimer();
        hideLater.IsRepeating = false;
        hideLater.Interval = TimeSpan.FromSeconds(0.45);
        // Parks only if no show came in between.
        hideLater.Tick += (_, _) => { hideLater.Stop(); Safely("hiding", () => { if (!shown) Park(); }); };   // moved away once the fade has run
        previewEnd = queue.CreateTimer();
        previewEnd.IsRepeating = false;
        previewEnd.Interval = TimeSpan.FromSeconds(2.2);
        // When the preview ends, Apply works out again from the settings whether the glow stays.
        previewEnd.Tick += (_, _) => { previewEnd.Stop(); previewing = false; Safely("preview", Apply); };
        rebuildLater = queue.CreateTimer();
        rebuildLater.IsRepeating = false;
        rebuildLater.Interval = TimeSpan.FromSeconds(1);
        rebuildLater.Tick += (_, _) => { rebuildLater.Stop(); Safely("rebuilding", Rebuild); };
    }

    /// <summary>Runs a dispatcher entry point, logging what it throws instead of letting it escape to the dispatcher.</summary>
    private static void Safely(string what, System.Action action) => Guard.Run($"beat glow: {what}", action);

    public void Update(Needle.Settings.NeedleSettings s, bool isPlaying, bool licenceAllowed, string sessionId, string player, string licence = null)
    {
        Safely("update", () => Apply(s, isPlaying, licenceAllowed, sessionId, player, licence));
    }

    private void Apply(Needle.Settings.NeedleSettings s, bool isPlaying, bool licenceAllowed, string sessionId, string player, string licence)
    {
        licenceStatus = licence;
        settings = s;
        playing = isPlaying;
        allowed = licenceAllowed;
        // A new session or player stops the listener so Listen below starts it on the new source.
        if (sessionId != aumid || player != app)
        {
            aumid = sessionId;
            app = player;
            if (listening) { listener.Stop(); listening = false; }
        }
        Colours();
        Apply();
    }

    public void SetArtwork(Artwork art)
    {
        Safely("artwork", () => { average = art is null ? null : new Rgb(art.Average.R / 255.0, art.Average.G / 255.0, art.Average.B / 255.0); Colours(); });
    }

    /// <summary>The glow colours for the current settings and artwork, swapped in under the lock the frame thread reads them
    /// under, so a frame never pairs one colour of a two-colour glow with the other's old one.</summary>
    private void Colours()
    {
        var (a, b) = GlowColors.Pick(settings.GlowOwnColors, settings.GlowFirst, settings.GlowSecond, average);
        // Swapped together under gate, the lock the frame thread reads them under.
        lock (gate) { first = a; second = b; }
        wake.Set();
    }

    /// <summary>Shows the glow for a moment, whatever the settings say, with three made-up beats of different strengths.</summary>
    public void Preview()
    {
        Safely("preview", () =>
        {
            previewing = true;
            previewEnd.Stop();
            previewEnd.Start();
            Apply();
            // Beats land at 0.12 s, 0.62 s and 1.12 s, all inside the 2.2 s preview.
            foreach (var (i, strength) in new[] { 1.0, 0.55, 0.85 }.Index())
            {
                DispatcherQueueTimer t = queue.CreateTimer();
                t.IsRepeating = false;
                t.Interval = TimeSpan.FromSeconds(0.12 + i * 0.5);
                t.Tick += (_, _) =>
                {
                    t.Stop();
                    Safely("preview beat", () => { lock (gate) beats.Add(strength); wake.Set(); });
                };
                t.Start();
            }
        });
    }

    public void NeedleLock(IReadOnlyList<nint> windows)
    {
        Safely("Needle Lock", () =>
        {
            lockWindows = windows;
            overLock = windows.Count > 0;
            Apply();
            wake.Set();
            if (!active) return;
            foreach (var sc in screens)
            {
                // Under Needle Lock every glow window goes topmost; otherwise it sits just below
                // its monitor's island, or topmost where there is none.
                nint island = windows.Count > 0 ? 0 : islandOn(sc.Monitor.Device);
                nint over = island == 0 ? Native.HWND_TOPMOST : island;
                Native.SetWindowPos(sc.Window.Handle, over, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
            }
        });
    }

    /// <summary>The island body moved: wake the frame thread so the glow follows it.</summary>
    private void IslandMoved()
    {
        if (shown) wake.Set();
    }

    /// <summary>Sleep while the machine is locked or the display is off: a frame behind the lock screen or over a dark
    /// display is work with nothing to see.</summary>
    public void Away(bool on)
    {
        Safely("away", () =>
        {
            if (away == on) return;
            away = on;
            Apply();
        });
    }

    private void Apply()
    {
        // A preview shows even when the settings, playback or licence would not, but never while
        // fused or away.
        bool want = !fused && !away && ((settings.BeatGlow && playing && allowed && (lockWindows.Count == 0 || settings.GlowOnLock)) || previewing);
        if (want != active)
        {
            active = want;
            if (want) Show(); else Hide();
        }
        Listen();
    }

    private void Listen()
    {
        // The listener also runs for other BeatSignal users even when the glow does not need
        // beats, but only while something is playing.
        bool want = playing && ((active && settings.BeatGlow && GlowStyles.ParseMotion(settings.GlowMotion) == GlowMotion.Music) || BeatSignal.Wanted);
        if (want == listening) return;
        listening = want;
        if (want) listener.Start(aumid, app); else listener.Stop();
    }

    /// <summary>The monitors the settings ask for.</summary>
    private IReadOnlyList<MonitorInfo> Wanted() => Monitors.Resolve(settings.GlowMonitor, islandMonitors());

    private void Show()
    {
        try
        {
            // Stops a pending park from a fade that is being undone.
            hideLater.Stop();      // a hide mid-fade must not park the screens while they are showing
            Arrange(Wanted());
            foreach (var sc in screens)
            {
                MonitorInfo m = sc.Monitor;
                nint island = lockWindows.Count > 0 ? 0 : islandOn(m.Device);
                nint over = island == 0 ? Native.HWND_TOPMOST : island;
                Native.SetWindowPos(sc.Window.Handle, over, m.Bounds.Left, m.Bounds.Top,
                                    m.Bounds.Width, m.Bounds.Height, SwpNoActivate | SwpShowWindow);
                // Cancels a hide fade still running, or the opacity would keep falling after the
                // show.
                sc.Root.StopAnimation("Opacity");
                sc.Root.Opacity = 1;
            }
            // Beats that came while hidden are not played as a burst on showing.
            lock (gate) beats.Clear();
            shown = true;
            if (frames is null)
            {
                frames = new Thread(FrameLoop) { IsBackground = true, Name = "Needle glow frames" };
                frames.Start();
            }
            wake.Set();
        }
        catch (Exception e)
        {
            Log.Error("beat glow: showing", e);
        }
    }

    /// <summary>Reconcile the screens to the wanted monitor set: keep a screen (and its surface) for a monitor we already
    /// have, add one made fresh for a new monitor, retire one whose monitor is no longer wanted, and refresh the rest's
    /// island, scale and size.</summary>
    private void Arrange(IReadOnlyList<MonitorInfo> want)
    {
        bool shapes = settings.Island && settings.IslandShape != "floating";
        IReadOnlyList<string> mine = islandMonitors();
        GlowDevice lost = device;
        // A device lost while hidden went unnoticed by the sleeping frame thread; it is dropped
        // here so the surfaces below are made on a new one.
        if (lost is { Removed: true })
        {
            Log.Warn("beat glow: the graphics device was lost while the glow was hidden; making it again");
            DropSurfaces();
        }
        var kept = new List<GlowScreen>();
        foreach (MonitorInfo m in want)
        {
            try
            {
                // Duplicate monitor entries each get their own screen: a screen already kept is
                // not matched twice.
                GlowScreen sc = screens.FirstOrDefault(x => Same(x.Monitor.Device, m.Device) && !kept.Contains(x)) ?? Make(m);
                kept.Add(sc);
                bool holds = shapes && mine.Any(d => Same(d, m.Device));
                sc.Island = holds ? islandBody(m.Device) : null;
                sc.IslandWindow = holds ? islandOn(m.Device) : 0;
                sc.Scale = m.Scale;
                bool resized = sc.Monitor.Bounds.Width != m.Bounds.Width || sc.Monitor.Bounds.Height != m.Bounds.Height;
                sc.Monitor = m;
                // A screen whose surface was dropped gets a new one, and the device with it if
                // needed.
                if (sc.Surface is null) Resurface(sc);
                else if (resized)
                {
                    lock (presenting) sc.Surface.Resize(m.Bounds.Width, m.Bounds.Height);
                }
            }
            catch (Exception e)
            {
                Log.Error($"beat glow: on {m.Device}", e);
            }
        }
        // Screens are published before any are retired, so the frame thread either has the old
        // array, whose retired screens it skips, or the new one.
        var dropped = screens.Where(x => !kept.Contains(x)).ToList();
        screens = kept.ToArray();
        foreach (var sc in dropped) Retire(sc);
    }

    /// <summary>Make (or make again) a monitor's surface, making the device first if there is none, and point its sprite at
    /// it, all under the present lock.</summary>
    private void Resurface(GlowScreen sc)
    {
        lock (presenting)
        {
            device ??= new GlowDevice(deviceLost);
            sc.Surface = new GlowSurface(compositor, device, sc.Monitor.Bounds.Width, sc.Monitor.Bounds.Height);
            sc.Sprite.Brush = sc.Surface.Brush;
        }
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private GlowScreen Make(MonitorInfo m)
    {
        GlowWindow window = null;
        ContainerVisual root = null;
        DesktopWindowTarget target = null;
        SpriteVisual sprite = null;
        try
        {
            window = new GlowWindow();
            root = compositor.CreateContainerVisual();
            target = CompositionHost.Attach(compositor, window.Handle, root);
            sprite = compositor.CreateSpriteVisual();
            var sc = new GlowScreen { Window = window, Root = root, Target = target, Sprite = sprite, Monitor = m };
            Resurface(sc);
            sprite.RelativeSizeAdjustment = System.Numerics.Vector2.One;
            root.RelativeSizeAdjustment = System.Numerics.Vector2.One;
            root.Children.InsertAtTop(sprite);
            Log.Info($"beat glow: on {m.Device} ({m.Bounds.Width}x{m.Bounds.Height})");
            return sc;
        }
        catch
        {
            // Failures while undoing a half-made screen are swallowed so the first error is the
            // one rethrown.
            try { sprite?.Dispose(); root?.Dispose(); target?.Dispose(); } catch (Exception) { }
            window?.Dispose();
            throw;
        }
    }

    /// <summary>Take a monitor out for good: once its surface is released under the present lock it presents nothing
    /// ever again, and the window goes last of all.</summary>
    private void Retire(GlowScreen sc)
    {
        lock (presenting)
        {
            // Marked retired under the lock, so a frame thread still holding the old array skips
            // this screen from now on.
            sc.Retired = true;
            GlowSurface doomed = sc.Surface;
            sc.Surface = null;
            try { doomed?.Dispose(); } catch (Exception) { }
        }
        try
        {
            sc.Sprite.Brush = null;
            sc.Sprite.Dispose();
            sc.Root.Dispose();
            sc.Target.Dispose();
        }
        catch (Exception e)
        {
            Log.Warn($"beat glow: letting go of {sc.Monitor.Device}'s visuals: {e.Message}");
        }
        // The window goes last, after the visuals drawn into it.
        sc.Window.Dispose();
        Log.Info($"beat glow: let go of {sc.Monitor.Device}");
    }

    private void Hide()
    {
        // Cleared before the fade so the frame thread clears the surfaces and sleeps.
        shown = false;
        wake.Set();
        if (screens.Length == 0) return;
        foreach (var sc in screens)
        {
            var fade = compositor.CreateScalarKeyFrameAnimation();
            fade.InsertKeyFrame(1, 0);
            fade.Duration = TimeSpan.FromSeconds(0.4);
            sc.Root.StartAnimation("Opacity", fade);
        }
        // Parks the windows after the 0.4 s fade; the timer's 0.45 s leaves it room to finish.
        hideLater.Start();
    }

    private void Park()
    {
        foreach (var sc in screens) Native.ShowWindow(sc.Window.Handle, SwHide);
    }

    public void DisplayChanged()
        => Safely("display change", () =>
        {
            // Shown: a full reconcile picks up the new monitors and bounds.
            if (active && shown) { Show(); return; }   // re-arrange while it is up
            // hidden: retire only the screens whose monitor left or changed its bounds
            var ms = Needle.Platform.Monitors.All();
            // A monitor that is still there but with other bounds is retired too, and made fresh
            // on the next show.
            var gone = screens.Where(x => !ms.Any(m => Same(m.Device, x.Monitor.Device) && m.Bounds.Equals(x.Monitor.Bounds))).ToList();
            if (gone.Count == 0) return;
            screens = screens.Where(x => !gone.Contains(x)).ToArray();
            foreach (var sc in gone) Retire(sc);
        });

    /// <summary>The island went up or down: re-arrange while the glow is showing so it follows the island.</summary>
    public void Rearrange()
        => Safely("rearranging", () => { if (active && shown) Show(); });

    /// <summary>Make the graphics device again and the surfaces on it, on the dispatcher rather than the frame thread that
    /// noticed the loss. Two failures inside ten seconds fuse the glow off for the run; a single failure tries again a
    /// second later.</summary>
    private void Rebuild()
    {
        if (quitting || fused) return;
        long now = Environment.TickCount64;
        // A loss within ten seconds of the last rebuild counts towards the fuse; a loss after a
        // longer quiet spell starts the count again. With no device yet, the count is left as it
        // stands.
        if (device is not null && now - rebuiltAt < 10_000) rebuildFailures++;
        else if (device is not null) rebuildFailures = 0;
        // A second quick loss fuses instead of rebuilding again, so a device failing in a loop is
        // not made over and over.
        if (rebuildFailures >= 2) { Fuse(); return; }
        GlowDevice made = null;
        try
        {
            made = new GlowDevice(deviceLost);
            // every screen gets a surface on the new device, swapped under the present lock so no frame overlaps the swap
            lock (presenting)
            {
                foreach (var sc in screens)
                {
                    GlowSurface doomed = sc.Surface;
                    // The new surface is made before the old one is disposed, so the sprite always
                    // points at a live brush.
                    sc.Surface = new GlowSurface(compositor, made, sc.Monitor.Bounds.Width, sc.Monitor.Bounds.Height);
                    sc.Sprite.Brush = sc.Surface.Brush;
                    try { doomed?.Dispose(); } catch (Exception) { }
                }
                try { device?.Dispose(); } catch (Exception) { }
                device = made;
                // Cleared so the catch below does not dispose the device that is now in use.
                made = null;
            }
            rebuiltAt = now;
            Log.Info("beat glow: the graphics device was made again");
            lost = false;
            wake.Set();
        }
        catch (Exception e)
        {
            Log.Error("beat glow: making the graphics device again", e);
            DropSurfaces();
            try { made?.Dispose(); } catch (Exception) { }
            // A failed attempt counts too: two in a row fuse, a single one tries again after the
            // one-second rebuildLater timer.
            if (++rebuildFailures >= 2) Fuse();
            else rebuildLater.Start();
        }
    }

    /// <summary>Throw away every surface and the device they sat on, under the present lock so no frame presents to a
    /// surface mid-dispose.</summary>
    private void DropSurfaces()
    {
        lock (presenting)
        {
            foreach (var sc in screens)
            {
                GlowSurface surface = sc.Surface;
                sc.Surface = null;
                sc.Sprite.Brush = null;
                try { surface?.Dispose(); } catch (Exception) { }
            }
            try { device?.Dispose(); } catch (Exception) { }
            device = null;
        }
    }

    /// <summary>The device keeps failing: say so, drop the surfaces and keep the glow off for the run.</summary>
    private void Fuse()
    {
        Log.Warn("beat glow: the graphics device keeps failing; the glow stays off until Needle starts again");
        fused = true;
        DropSurfaces();
        lost = false;
        wake.Set();
        Apply();
    }

    private void FrameLoop()
    {
        var dynamics = new GlowDynamics();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var pacer = new FramePacer();
        double stepped = 0, frameStart = 0;   // animation time stepped to, and when this frame began
        bool cleared = false;
        GlowFrame? onScreen = null;           // what is displayed now, for the same-frame skip
        GlowScreen[] onScreenOf = null;       // the screen set that frame was presented to
        bool onScreenSettled = false;         // whether that frame was settled
        try
        {
            while (!quitting)
            {
                try
                {
                    // paced by the performance budget, read afresh every frame
                    Needle.Settings.NeedleSettings s = settings;
                    var bud = Performance.For(s);
                    // The time already spent on this frame is taken off the budget, so frames
                    // start at the budget's rate and not at the budget plus the work.
                    double pause = bud.GlowFrameSeconds - (clock.Elapsed.TotalSeconds - frameStart);
                    if (pause > 0.0005) pacer.Sleep(pause);
                    frameStart = clock.Elapsed.TotalSeconds;
                    // Runs once per hide: the surfaces are cleared black while the window fades
                    // and is parked.
                    if (!shown && !cleared)
                    {
                        ClearAll();             // behind the final parking fade the glow is black, not frozen mid-frame
                        cleared = true;
                        // Hidden, the intensity starts again from zero, so the next show does not
                        // open on the old glow.
                        dynamics.Intensity = 0;
                        onScreen = null;        // the cleared surface no longer shows the last frame
                    }
                    GlowStyle style = GlowStyles.Drawn(GlowStyles.Parse(s.BeatGlowStyle), licenceStatus);
                    // hidden, or dark while it only moves on beats: sleep until woken, unless beats wait while it shows
                    bool sleeping = !shown || dynamics.Dark(style) && GlowStyles.ParseMotion(s.GlowMotion) == GlowMotion.Music;
                    // Waiting beats keep a shown glow awake even when it is dark, so a beat is
                    // never lost to the sleep; hidden, it sleeps whatever is queued.
                    lock (gate) if (beats.Count > 0) sleeping = !shown;
                    if (sleeping)
                    {
                        if (shown && !cleared) { ClearAll(); cleared = true; onScreen = null; }
                        wake.WaitOne();
                        // The time spent asleep is not stepped, so waking does not replay the
                        // whole sleep as animation.
                        stepped = clock.Elapsed.TotalSeconds;  // the wait-out is not a long gap to be stepped as one event
                        continue;
                    }
                    cleared = false;
                    lock (gate)
                    {
                        foreach (double b in beats) dynamics.Beat(b);
                        beats.Clear();
                    }
                    double now = clock.Elapsed.TotalSeconds;
                    // Frames are stepped at a fixed 60 per second so the dynamics move at the same
                    // speed whatever the pacing: a 50 ms gap rounds to 3 steps, and any gap is
                    // clamped to 1..6, so a stall never runs more than a tenth of a second of
                    // animation in one frame.
                    int steps = Math.Clamp((int)Math.Round((now - stepped) * 60), 1, 6);
                    stepped = now;
                    Rgb firstColour, secondColour;
                    lock (gate) { firstColour = first; secondColour = second; }
                    GlowMotion motion = GlowStyles.ParseMotion(s.GlowMotion);
                    GlowFrame frame = default;
                    for (int i = 0; i < steps; i++)
                        frame = dynamics.Tick(style, motion, s.GlowThickness, s.GlowBrightness, firstColour, secondColour, 0, 0, 0);
                    GlowScreen[] on = screens;
                    // With no surface anywhere, after a drop, fuse or failed arrange, there is
                    // nothing to present; sleep until woken instead of spinning.
                    if (!AnySurface(on)) { wake.WaitOne(); continue; }
                    bool settled = dynamics.Settled(motion);
                    // a notch that moved always presents, whatever the same-frame skip says
                    bool moved = style == GlowStyle.Rim && Notches(on);
                    // Comparing against the last frame only counts when it went to this same
                    // screen array; after a reconcile the new screens have never shown it.
                    GlowFrameStep step = GlowSameFrame.Next(bud.SkipSameFrames, on == onScreenOf ? onScreen : null,
                                                            onScreenSettled, ref frame, settled);
                    switch (moved ? GlowFrameStep.Present : step)
                    {
                        case GlowFrameStep.LeaveOut:
                            continue;
                        case GlowFrameStep.Sleep:
                            // Waking to a removed device goes the same way as a loss found while
                            // presenting.
                            if (SleepSettled()) Catch("the graphics device was lost while the settled glow slept");
                            stepped = clock.Elapsed.TotalSeconds;
                            continue;
                    }
                    try
                    {
                        foreach (var sc in on)
                        {
                            lock (presenting)
                            {
                                // Checked under the present lock, which Retire, DropSurfaces and
                                // Rebuild also hold while they swap or release a surface, so a
                                // surface is never presented mid-dispose.
                                if (sc.Retired || sc.Surface is not { } surface) continue;   // retired, or lost with its device
                                GlowFrame f = frame;
                                // Each screen dips the shared rim with its own notch; the copy
                                // keeps one screen's notch off the next.
                                f = f with { Rim = frame.Rim.Dipping(in sc.Notch) };
                                surface.Present(f, sc.Scale);
                                // Records the notch this screen now shows, so Notches can tell a
                                // later move.
                                sc.Shown = sc.Notch;
                            }
                        }
                        onScreen = frame;
                        onScreenOf = on;
                        onScreenSettled = settled;
                    }
                    catch (GlowDeviceLostException e)
                    {
                        Catch(e.Message);
                    }
                    catch (Exception e)
                    {
                        Log.Warn($"beat glow: frame: {e.Message}");
                        Thread.Sleep(500);
                    }

                    void Catch(string why)
                    {
                        // ask the dispatcher for a new device and sleep until it is there
                        Log.Warn($"beat glow: {why}; making it again");
                        lost = true;
                        onScreen = null;
                        // If the dispatcher will not take the rebuild, nothing would ever clear
                        // lost, so it is cleared here and the loop carries on rather than waiting
                        // forever.
                        if (!queue.TryEnqueue(() => Safely("rebuilding", Rebuild))) lost = false;
                        // Rebuild and Fuse both clear lost and set wake; Dispose sets quitting and
                        // wake, so this wait always has a way out.
                        while (lost && !quitting)
                            wake.WaitOne();
                        // The time spent waiting for the new device is not stepped as animation.
                        stepped = clock.Elapsed.TotalSeconds;
                    }
                }
                catch (Exception e)
                {
                    Log.Error("beat glow: frame thread", e);
                    Thread.Sleep(500);    // a throw between checks must not spin the thread
                }
            }
        }
        finally
        {
            pacer.Dispose();
        }
    }

    /// <summary>Sleep out a settled glow until it is woken or the device reports a loss (at most five seconds when the device
    /// is not watched), and say whether the device has been removed.</summary>
    private bool SleepSettled()
    {
        bool watched;
        // Read under the present lock, since Rebuild and DropSurfaces swap the device under it.
        lock (presenting) watched = device is { Watched: true };
        // An unwatched device cannot signal a loss, so it is checked every five seconds.
        WaitHandle.WaitAny(sleepOn, watched ? Timeout.Infinite : 5000);
        lock (presenting) return device is { Removed: true };
    }

    private static bool AnySurface(GlowScreen[] on)
    {
        foreach (var sc in on)
            if (sc.Surface is not null) return true;
        return false;
    }

    /// <summary>Work out each screen's notch around its island for this frame, and say whether any notch differs from the one
    /// last presented there. Only a classic island whose window is showing makes a notch, and none while Needle Lock is up.</summary>
    private bool Notches(GlowScreen[] on)
    {
        static GlowNotch Round(IslandBody body, long now)
        {
            (double cx, double cy, double w, double h) = body.At(now);
            return GlowNotch.Island(cx, cy, w, h, body.Top);
        }
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        bool moved = false;
        // Under Needle Lock every notch is empty, so a notch shown before still counts as moved
        // once.
        bool islands = !overLock;   // no notches under Needle Lock
        foreach (var sc in on)
        {
            var w = sc.IslandWindow;
            IslandBody body;
            sc.Notch = islands && w != 0 && (body = sc.Island?.Invoke()) is { Classic: true } && GlowWindow.Showing(w)
                ? Round(body, now) : default;
            if (!sc.Notch.LooksSame(ref sc.Shown)) moved = true;
        }
        return moved;
    }

    /// <summary>Clear every surface still in use, a failing clear ignored.</summary>
    private void ClearAll()
    {
        // under the present lock so a clear never overlaps a present to the same surface, and never touches a retired one
        foreach (var sc in screens)
        {
            lock (presenting)
            {
                // A retired screen's surface is already disposed.
                if (sc.Retired) continue;
                try { sc.Surface?.Clear(); } catch (Exception) { }
            }
        }
    }

    /// <summary>An island window was raised: while the glow shows and Needle Lock is not up, seat each glow window on that
    /// island's monitor directly below it.</summary>
    private void IslandRaised(nint island)
        => Safely("island raised", () =>
        {
            if (!shown || lockWindows.Count > 0) return;
            foreach (var sc in screens)
                if (islandOn(sc.Monitor.Device) == island)
                    Native.SetWindowPos(sc.Window.Handle, island, 0, 0, 0, 0,
                        SwpNoMove | SwpNoSize | SwpNoActivate);
        });

    /// <summary>Stop the frame thread (waiting up to a second for a frame in flight), the listener and the timers, then retire
    /// every screen and let go of the device under the present lock.</summary>
    public void Dispose()
    {
        IslandVisual.BodyMoved -= IslandMoved;
        IslandWindow.Raised -= IslandRaised;
        quitting = true;
        shown = false;
        wake.Set();
        Thread thread = frames;
        // After a second the frame thread may still be presenting; the present lock in Retire and
        // below keeps the dispose from overlapping it.
        if (thread is not null && !thread.Join(1000))
            Log.Warn("beat glow: the frame thread is still in a frame after a second (the graphics chip stuck?); its surfaces and device go under the frame lock");
        listener.Dispose();
        hideLater.Stop();
        previewEnd.Stop();
        rebuildLater.Stop();
        var on = screens;
        // Emptied before retiring so a thread still running sees no screens.
        screens = Array.Empty<GlowScreen>();
        foreach (var sc in on) Retire(sc);
        lock (presenting)
        {
            try { device?.Dispose(); } catch (Exception) { }
            device = null;
        }
    }

    /// <summary>The notch an island body cuts at the given moment.</summary>
    internal static GlowNotch LiftNotch(IslandBody body, long now)
    {
        (double cx, double cy, double w, double h) = body.At(now);
        return GlowNotch.Island(cx, cy, w, h, body.Top);
    }

    private sealed class GlowScreen
    {
        public required GlowWindow Window;
        public required ContainerVisual Root;
        public required DesktopWindowTarget Target;
        public required SpriteVisual Sprite;
        public volatile GlowSurface Surface;
        public required MonitorInfo Monitor;
        public volatile bool Retired;
        public volatile Func<IslandBody> Island;
        public volatile nint IslandWindow;
        public GlowNotch Notch;
        public GlowNotch Shown;
        public double Scale = 1;
    }

    /// <summary>A high-resolution waitable timer pacing the frame thread, falling back to Thread.Sleep.</summary>
    internal sealed class FramePacer : IDisposable
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr CreateWaitableTimerExW(IntPtr attributes, string name, uint flags, uint access);
        [DllImport("kernel32.dll")] private static extern bool SetWaitableTimer(IntPtr timer, ref long due, int period, IntPtr routine, IntPtr arg, bool resume);
        [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(IntPtr handle, uint ms);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
        private readonly IntPtr timer = CreateWaitableTimerExW(0, null, 2u/*CREATE_WAITABLE_TIMER_HIGH_RESOLUTION*/, 0x001F0003u);
        public void Sleep(double seconds)
        {
            if (timer != 0)
            {
                // A negative due time is relative, in 100 ns units: 0.016 s gives -160000.
                long due = -(long)(seconds * 1e7);
                // The wait is capped at a second so a timer that never fires cannot stall the
                // frame thread.
                if (SetWaitableTimer(timer, ref due, 0, 0, 0, false)) { WaitForSingleObject(timer, 1000); return; }
            }
            // Without the timer, sleeps are rounded to whole milliseconds and are at least one.
            Thread.Sleep(Math.Max(1, (int)Math.Round(seconds * 1000)));
        }
        public void Dispose()
        {
            if (timer != 0) CloseHandle(timer);
        }
    }
}
