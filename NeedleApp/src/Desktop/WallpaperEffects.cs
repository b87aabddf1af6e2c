using System.Numerics;
using Needle.Desktop;
using Needle.Diagnostics;
using Needle.Platform;
using Needle.Platform.Desktop;
using DesktopLayer = Needle.Platform.Desktop.DesktopLayer;
using Needle.Platform.Input;
using Needle.Platform.Taskbar;
using Needle.Rendering;
using Needle.Rendering.WallpaperFx;
using Needle.Settings;
using Needle.Weather;
using Windows.System;
using Windows.UI.Composition;
using Windows.UI.Composition.Desktop;
using static Needle.Platform.Native;

namespace Needle.App.Desktop;

/// <summary>
/// The wallpaper effects: the wallpaper's own picture drawn on the desktop layer and turned by the pointer (parallax),
/// and rain or snow drifting down over it when it is wet outside. Each chosen monitor gets a window of its own on the desktop layer;
/// the windows carry no input.
///
/// A monitor that live's own moving layer takes over (see <see cref="LiveOver"/>) gets no picture and no turn from here.
/// </summary>
internal sealed class WallpaperEffects : IDisposable
{
    private readonly Graphics g;
    private readonly Compositor c;
    private readonly DispatcherQueue queue;
    private readonly HackFuse fuse;
    private readonly LiveSupport live;

    private readonly List<View> views = [];
    private readonly List<LockField> lockFields = [];
    private readonly CoveredMonitors covered;
    private readonly DispatcherQueueTimer comeBack;
    private readonly DispatcherQueueTimer nextHour;
    private readonly DispatcherQueueTimer demoNext;
    private ParallaxPointer pointer;

    /// <summary>
    /// The pictures, kept as prepared surfaces under the keys <c>UpdatePictures</c> knows them by (the wallpaper file's path and the monitor's frame):
    /// every monitor whose key is the same draws the same surface.
    /// </summary>
    private readonly Dictionary<string, CompositionDrawingSurface> surfaces = [];

    /// <summary>Keys a decode is on its way for (<see cref="Load"/>), so the same picture isn't decoded twice at once.</summary>
    private readonly HashSet<string> decoding = [];

    private ImplicitAnimationCollection slide;
    private bool parallaxOn, weatherOn, spanOn, allowed = true, underLock, unavailable, disposed;
    private double amount = .5;
    private Forecast forecast;
    private Precip precip = Precip.Dry, demo;
    private WallpaperLayout layout;
    private string monitorChoice = "all";
    private (int X, int Y)? pointerAt;
    private int leaving, generation, explorerTries, demoPart;
    private FxRect desk;

    /// <summary>
    /// How long explorer gets to settle before the desktop layer is taken again.
    /// </summary>
    private static readonly TimeSpan ComeBackAfter = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long each part of the weather demo runs: fifteen seconds of rain, then fifteen seconds of snow, and then the real weather again.
    /// </summary>
    private static readonly TimeSpan DemoPart = TimeSpan.FromSeconds(15);

    /// <summary>Explorer gets this many tries at handing over its new desktop window.</summary>
    private const int ExplorerTries = 3;

    public WallpaperEffects(Graphics g, DispatcherQueue queue, HackFuse fuse, LiveSupport live)
    {
        this.g = g;
        c = g.Compositor;
        this.queue = queue;
        this.fuse = fuse;
        this.live = live;

        covered = new CoveredMonitors(queue)
        {
            Changed = () => Guard.Run("wallpaper effects: covered", UpdateRunning)
        };

        comeBack = queue.CreateTimer();
        comeBack.IsRepeating = false;
        comeBack.Interval = ComeBackAfter;
        comeBack.Tick += (_, _) => { comeBack.Stop(); Guard.Run("wallpaper effects: back", Refresh); };

        nextHour = queue.CreateTimer();
        nextHour.IsRepeating = false;
        nextHour.Tick += (_, _) => { nextHour.Stop(); Guard.Run("wallpaper effects: the next hour", Weigh); };

        demoNext = queue.CreateTimer();
        demoNext.IsRepeating = false;
        demoNext.Interval = DemoPart;
        demoNext.Tick += (_, _) => { demoNext.Stop(); Guard.Run("wallpaper effects: the weather demo", DemoOn); };
    }

    /// <summary>Raised when the pictures may have taken a new aim.</summary>
    public event Action ParallaxMoved;

    /// <summary>
    /// Takes the settings and what the licence allows, and brings up or takes down what they ask for.
    /// </summary>
    public void Update(NeedleSettings s, bool licenceAllows)
    {
        bool wasParallax = parallaxOn, wasWeather = weatherOn, wasSpan = spanOn, wasAllowed = allowed;
        double wasAmount = amount;
        parallaxOn = s.WallpaperParallax;
        weatherOn = s.WallpaperWeather;
        spanOn = s.WallpaperSpan;
        amount = Looks.ParallaxAmount(s);
        allowed = licenceAllows;

        // switched either effect back on from off: whatever wasn't available before gets one fresh attempt.
        if (parallaxOn && !wasParallax || weatherOn && !wasWeather)
        {
            unavailable = false;
        }

        if (parallaxOn != wasParallax)
        {
            Log.Info("wallpaper effects: parallax " + (parallaxOn ? "on" : "off"));
        }
        if (weatherOn != wasWeather)
        {
            Log.Info("wallpaper effects: weather " + (weatherOn ? "on" : "off"));
        }
        if (spanOn != wasSpan)
        {
            // Turning the span on or off changes how the picture is cut, so the wallpaper's layout
            // is read again.
            layout = null; // the wallpaper's own layout is re-read, so the picture is cut the way the desktop is now
        }
        if (weatherOn != wasWeather)
        {
            // Weighed without refreshing, because the Refresh further down covers it.
            Weigh(false); // Refresh below follows it
        }

        string choice = FxMonitors.Choice(s);
        if (choice != monitorChoice)
        {
            Log.Info("wallpaper effects: shown on " + (choice is "all" or "primary" ? choice : "one monitor"));
            monitorChoice = choice;
            if (views.Count > 0)
            {
                DropViews(); // Refresh below puts them up on the monitors now asked for
            }
        }

        Refresh();

        // The pictures are aimed again when the amount, the parallax switch or the licence
        // changes, and listeners are told so.
        if (amount != wasAmount || parallaxOn != wasParallax || allowed != wasAllowed)
        {
            AimAll();
            ParallaxMoved?.Invoke();
        }
    }

    /// <summary>
    /// Takes the latest forecast and weighs it.
    /// </summary>
    public void SetForecast(Forecast f)
    {
        // The same forecast instance is taken as no change; a new instance is always weighed, even
        // if its values match.
        if (ReferenceEquals(f, forecast))
        {
            return;
        }

        forecast = f;
        Weigh();
    }

    /// <summary>The lock screen is up (or off again).</summary>
    public void NeedleLock(bool up)
    {
        underLock = up;
        UpdateRunning();
    }

    /// <summary>What can be seen on screen has changed; the windows may stop or run again accordingly.</summary>
    public void ScreenChanged() => UpdateRunning();

    /// <summary>Whether live's own moving layer takes over the monitor with the given device name.</summary>
    public Func<string, bool> LiveOver { get; set; }

    /// <summary>Live's own moving layer has begun or gone off a monitor.</summary>
    public void LiveChanged() => Refresh();

    private bool UnderLive(View v) => LiveOver?.Invoke(v.Monitor.Device) ?? false;

    /// <summary>
    /// Screens or the taskbar moved: the windows are put up over the screens again and the picture re-cut.
    /// </summary>
    public void DisplayChanged()
    {
        if (views.Count == 0)
        {
            return; // not up; the next time there's something, the displays are read then
        }

        DropViews();
        layout = null;
        Refresh();
    }

    /// <summary>
    /// The shell changed the wallpaper: the windows step out of explorer's way and come back in a moment.
    /// Returns the bounds of the monitors whose windows were on the desktop layer.
    /// </summary>
    public List<RECT> WallpaperChanged()
    {
        layout = null; // the new file's own layout, which the picture is cut by

        DropSurfaces();

        List<RECT> left = [];
        if (!views.Any(v => v.Window is not null))
        {
            return left; // nothing of ours is up
        }

        Log.Info("wallpaper effects: the wallpaper changed — out of explorer's way, back in a moment");
        foreach (View v in views)
        {
            if (v.Window is not null)
            {
                bool onLayer = v.OnLayer;
                DropWindow(v);
                if (onLayer)
                {
                    left.Add(v.Monitor.Bounds);
                }
            }
        }
        comeBack.Stop();
        comeBack.Start();
        return left;
    }

    /// <summary>Explorer restarted: windows it left orphaned are let go and put back on its new desktop in a moment.</summary>
    public void ExplorerRestarted()
    {
        unavailable = false; // a fresh attempt at whatever couldn't be had the last time there was an explorer

        bool any = false;
        foreach (View v in views)
        {
            // Only windows that were on the layer and that explorer's new desktop no longer holds
            // are given up; abandoning them lets them go without disposing them.
            if (v.Window is not null && v.OnLayer && DesktopLayerHost.Orphaned(v.Window.Handle, v.Layer))
            {
                any = true;
                FxWindow letGo = v.Window;
                Lost(v);
                letGo.Abandon();
            }
        }

        if (any)
        {
            Log.Info("wallpaper effects: explorer restarted — back on its new desktop in a moment");
        }
        else if (Wanted && views.Count == 0)
        {
            // A single try: if the new desktop isn't ready, one retry follows through the
            // come-back timer, and then the effects are marked unavailable.
            explorerTries = 1;
            Refresh();
        }
    }

    /// <summary>
    /// The demo of the weather: a run of rain, and then a run of snow, each for fifteen seconds, and then the real weather again. Not shown while the licence doesn't allow the effects.
    /// </summary>
    public void WeatherDemo()
    {
        if (disposed)
        {
            return;
        }

        demoPart = 0;
        unavailable = false; // asking again: having given up before is no reason for the demo not to be onscreen
        Log.Info($"wallpaper effects: the weather demo — rain for {DemoPart.TotalSeconds:0} s, then snow for {DemoPart.TotalSeconds:0} s{(allowed ? "" : " (not shown: the licence doesn't allow the effects)")}");
        DemoOn();
    }

    private void DemoOn()
    {
        if (disposed)
        {
            return;
        }

        demoNext.Stop();
        demoPart++;
        demo = demoPart switch
        {
            1 => new Precip(PrecipKind.Rain, .7, false),
            2 => new Precip(PrecipKind.Snow, .7, false),
            _ => null // both parts run: back to the real weather
        };

        if (demo is not null)
        {
            demoNext.Start();
        }
        else
        {
            demoPart = 0;
            Log.Info("wallpaper effects: the weather demo is over — back to the real weather (" + (Falls ? $"{precip.Kind}" : "nothing falls") + ")");
        }

        Refresh();
    }

    /// <summary>
    /// Gives the weather a place of its own on the lock screen, in that screen's composition: the caller owns the returned thing and must let it go
    /// before the lock screen's own composition is.
    /// </summary>
    public IDisposable LockLayer(ContainerVisual host, Vector2 size)
    {
        if (disposed)
        {
            return null;
        }

        LockField field = new(this, host, size);
        lockFields.Add(field);
        Guard.Run("wallpaper effects: needle lock", field.Update);
        return field;
    }

    private bool Falls => allowed && (demo is not null || weatherOn && precip.Falling);
    private Precip Falling => demo ?? precip;
    /// <summary>
    /// With neither the parallax nor any falling weather asked for, the windows stay wanted only
    /// while a weather field is still leaving, so rain or snow can finish on screen before the
    /// windows come down.
    /// </summary>
    private bool Wanted => !disposed && !unavailable && (((!allowed || !parallaxOn) && !Falls) ? leaving > 0 : true);

    private void Weigh() => Weigh(true);

    private void Weigh(bool refresh)
    {
        DateTimeOffset now = DateTimeOffset.Now;
        Precip p = weatherOn ? Precipitation.Now(forecast, now) : Precip.Dry;

        nextHour.Stop();
        if (weatherOn && Precipitation.NextLook(forecast, now) is { } by)
        {
            // For example, a next look due in thirty minutes gives a wait of thirty minutes and
            // two seconds; any wait is kept between one minute and three hours.
            TimeSpan wait = by - now + TimeSpan.FromSeconds(2); // a beat past the hour so it has rolled over
            nextHour.Interval = wait < TimeSpan.FromMinutes(1) ? TimeSpan.FromMinutes(1) : wait > TimeSpan.FromHours(3) ? TimeSpan.FromHours(3) : wait;
            nextHour.Start();
        }

        // The log and the refresh happen only when the weather has changed, but the next-hour
        // timer above is set again either way.
        if (p == precip)
        {
            return;
        }

        Log.Info("wallpaper effects: the weather now " + (p.Falling ? $"{p.Kind} {p.Intensity:0.##}{(p.Thunder ? " with thunder" : "")}" : "dry"));
        precip = p;
        if (refresh)
        {
            Refresh();
        }
    }

    /// <summary>
    /// Puts the windows up for the monitors the effects are asked to be on, over the desktop layer, or takes them down when nothing is wanted;
    /// then brings the pictures, the weather and the running state up to date.
    /// </summary>
    private void Refresh()
    {
        if (disposed)
        {
            return;
        }

        // Not wanted: fields that are still up are told to leave first, and the windows come down
        // only once nothing is leaving any more.
        if (!Wanted)
        {
            // the weather leaves on its own time; once it has, Leave asks again
            if (!unavailable)
            {
                foreach (View v in views)
                {
                    if (v.Weather is not null)
                    {
                        Leave(v.Weather);
                        v.Weather = null;
                    }
                }
            }

            // Wanted is read again because the Leave calls above may have raised the leaving
            // count, which keeps the windows up until the last field is gone.
            if (!Wanted)
            {
                DropViews();
                foreach (LockField f in lockFields.ToList())
                {
                    f.Update();
                }

                return;
            }
        }

        if (views.Count == 0)
        {
            IReadOnlyList<MonitorInfo> monitors = Monitors.All();
            desk = FxRect.Around(monitors.Select(m => new FxRect(m.Bounds.Left, m.Bounds.Top, m.Bounds.Width, m.Bounds.Height)));

            IReadOnlyList<MonitorInfo> chosen = Monitors.Resolve(monitorChoice, null);
            foreach (MonitorInfo monitor in chosen)
            {
                views.Add(new View(monitor));
            }

            Log.Info($"wallpaper effects: on {string.Join(", ", views.Select(v => $"{v.Monitor.Device} at {v.Monitor.Bounds.Left},{v.Monitor.Bounds.Top}"))} (of {monitors.Count})");
        }

        // While the come-back timer runs, no windows are put up: explorer is still settling, and
        // the timer's tick calls Refresh again.
        if (!comeBack.IsRunning)
        {
            foreach (View v in views.ToList())
            {
                if (v.Window is null)
                {
                    Appear(v);
                }

                // Appear sets unavailable once the tries are used up; then no window is kept at
                // all, and the effects stay off until a switch is turned on again or explorer
                // restarts.
                if (unavailable)
                {
                    DropViews();
                    return;
                }

                // explorer wasn't ready: the rest waits for the next try too
                if (comeBack.IsRunning)
                {
                    break;
                }
            }
        }

        UpdatePictures();
        UpdateWeather();
        UpdateRunning();
    }

    private void Appear(View v)
    {
        FxWindow window = new();
        // Lost is raised from elsewhere, so the work is queued onto the dispatcher; by the time it
        // runs, the view may already hold a newer window.
        window.Lost = () => queue.TryEnqueue(new DispatcherQueueHandler(() => Guard.Run("wallpaper effects: window lost", () =>
        {
            // A window that has already been replaced or dropped is not lost a second time.
            if (ReferenceEquals(v.Window, window)) // not already gone
            {
                Lost(v);
            }
        })));
        v.Window = window;
        v.Root = c.CreateContainerVisual();
        v.Root.Size = new((float)v.Bounds.Width, (float)v.Bounds.Height);
        v.Target = CompositionHost.Attach(c, window.Handle, v.Root);

        // the monitor's own bounds, rather than the work area
        v.Layer = DesktopLayerHost.Attach(window.Handle, v.Monitor.Bounds, fuse, false);
        // DesktopLayer.None means the window couldn't be put on the desktop layer; the window is
        // taken down straight away.
        if (v.Layer == DesktopLayer.None)
        {
            // the shell may not be carrying its new desktop window quite yet: tried again in a moment while there are tries left
            DesktopLayerHost.Detach(window.Handle, v.Layer);
            DropWindow(v);
            // Each failed attempt spends one try; with the tries used up or the fuse blown, the
            // effects are marked unavailable.
            if (explorerTries > 0 && !fuse.Blown)
            {
                explorerTries--;
                Log.Info("wallpaper effects: explorer's new desktop isn't ready yet — tried again in a moment");
                comeBack.Stop();
                comeBack.Start();
                return;
            }
            Log.Warn("wallpaper effects: the desktop layer can't be had here — not shown (until a switch is turned on again or explorer restarts)");
            explorerTries = 0;
            unavailable = true;
            return;
        }

        // A successful attach resets the tries, so a later failure starts counting from what Lost
        // or ExplorerRestarted gives it.
        explorerTries = 0;
        DesktopLayerHost.Lowest(window.Handle, v.Layer);
        v.OnLayer = true;

        // Only monitors whose window is actually on the layer are watched for being covered.
        covered.Watch(views.Where(x => x.OnLayer).Select(x => x.Monitor.Handle));
    }

    private void DropWindow(View v)
    {
        v.Weather?.Dispose();
        v.Weather = null;
        DropPicture(v);
        if (v.Window is not null && v.OnLayer)
        {
            DesktopLayerHost.Detach(v.Window.Handle, v.Layer);
        }

        v.OnLayer = false;
        v.Running = false;

        try { v.Target?.Dispose(); } catch { }
        v.Target = null;
        try { v.Root?.Dispose(); } catch (ObjectDisposedException) { }
        v.Root = v.WeatherHost = null;

        FxWindow window = v.Window;
        v.Window = null;
        try { window?.Dispose(); } catch (Exception ex) { Log.Warn("wallpaper effects: letting go of a window (" + ex.Message + ")"); }
    }

    /// <summary>The window is gone from its parent: let go of what's left of it, and try the desktop layer again in a moment.</summary>
    private void Lost(View v)
    {
        // Cleared before DropWindow so it doesn't detach from a layer the window is no longer on,
        // or dispose a window that is gone.
        v.Window = null;
        v.OnLayer = false;
        DropWindow(v); // the weather and the composition are still to let go of

        // A lost window gets the full number of tries to come back on the desktop layer.
        explorerTries = ExplorerTries;
        comeBack.Stop();
        comeBack.Start();
    }

    private void DropViews()
    {
        comeBack.Stop();
        explorerTries = 0;
        foreach (View v in views)
        {
            DropWindow(v);
        }

        views.Clear();
        DropSurfaces();
        covered.Watch([]);
        if (pointer is not null)
        {
            pointer.On = false;
        }
    }

    /// <summary>
    /// Brings each monitor's picture up or down to what the settings and the wallpaper want. The same file and frame is decoded only once
    /// and shared between monitors (see <see cref="Load"/>). A monitor live's own layer takes over gets no picture.
    /// </summary>
    private void UpdatePictures()
    {
        if (!parallaxOn || !allowed)
        {
            foreach (View v in views)
            {
                DropPicture(v);
            }
            DropSurfaces();

            return;
        }

        // The layout is read once and kept until something clears it; when it can't be read, the
        // pictures are left as they are until the next refresh.
        layout ??= DesktopWallpaper.Layout();
        if (layout is null)
        {
            return; // not read this time around
        }

        // The wallpaper is treated as spanned when the setting asks for it or the wallpaper's own
        // layout is spanned.
        bool span = spanOn || layout.Span;
        FxRect desk = this.desk;
        foreach (View v in views)
        {
            if (!v.OnLayer || v.Root is null)
            {
                continue; // no window on the layer to show it in
            }

            string file = PathFor(v, layout, span);
            // A monitor already showing a picture keeps it even after live's own layer takes over;
            // only a monitor without one is kept from getting it.
            if (file.Length == 0 || (v.Picture is null && UnderLive(v)))
            {
                DropPicture(v);
                continue; // no file (a solid colour, or no monitor of ours to use it for), or live's own layer is there instead
            }

            FxRect frame = Parallax.Frame(span, v.Bounds, desk);
            // The key joins the file path and the frame, so monitors with the same file and the
            // same frame share one decoded surface.
            string key = $"{file}|{frame.X},{frame.Y},{frame.Width},{frame.Height}";
            // An unchanged key keeps the picture as it is, with no fade and no new decode.
            if (v.PictureKey == key)
            {
                continue;
            }

            DropPicture(v);
            v.PictureKey = key;
            v.PictureFrame = frame;

            if (surfaces.TryGetValue(key, out CompositionDrawingSurface baked))
            {
                ShowPicture(v, baked);
                continue;
            }

            Load(file, frame, key);
        }

        // surfaces no monitor shows anymore
        foreach (string k in surfaces.Keys.Where(k => !views.Any(v => v.PictureKey == k)).ToList())
        {
            try { surfaces[k].Dispose(); } catch (ObjectDisposedException) { }
            surfaces.Remove(k);
        }
    }

    /// <summary>Which file a monitor's picture is drawn from: the one at the top left corner for a spanned wallpaper, the monitor's own one otherwise.</summary>
    private static string PathFor(View v, WallpaperLayout layout, bool span)
    {
        if (span)
        {
            // For a spanned wallpaper, the first non-empty path of the monitor whose top left
            // corner is at 0,0 is used, then any non-empty path, and an empty string when there is
            // none.
            return layout.Monitors.Where(m => m.Monitor.Left == 0 && m.Monitor.Top == 0).Select(m => m.Path).FirstOrDefault(p => p.Length > 0)
                ?? layout.Monitors.Select(m => m.Path).FirstOrDefault(p => p.Length > 0) ?? "";
        }

        foreach ((RECT monitor, string path) in layout.Monitors)
        {
            // A monitor matches only when all four edges are equal to the layout entry's.
            if (monitor.Left == v.Monitor.Bounds.Left && monitor.Top == v.Monitor.Bounds.Top && monitor.Right == v.Monitor.Bounds.Right && monitor.Bottom == v.Monitor.Bounds.Bottom)
            {
                return path;
            }
        }

        // With a single entry in the layout, that path serves a monitor whose bounds match no
        // entry exactly.
        return layout.Monitors.Count == 1 ? layout.Monitors[0].Path : "";
    }

    /// <param name="frame">The frame the picture is cut for, which decides the size it is decoded at.</param>
    private void Load(string path, FxRect frame, string key)
    {
        // A key that is already decoding is not started again; every monitor waiting on it is
        // served when that one decode finishes.
        if (!decoding.Add(key))
        {
            return; // the same picture is already on its way
        }

        (int w, int h) = Parallax.Surface(frame.Width, frame.Height);
        // The generation at the start of the decode; DropSurfaces raises it, so a result that
        // comes back after a drop is ignored.
        int mine = generation;
        WallpaperPicture.DecodeFillSizedAsync(path, w, h).ContinueWith(t => queue.TryEnqueue(new DispatcherQueueHandler(() => Guard.Run("wallpaper effects: the picture", () =>
        {
            decoding.Remove(key);

            // gone, a newer set of surfaces since, or nobody asking for this one anymore: the result is of no use to anyone
            (Artwork, int, int)? decoded = t.IsCompletedSuccessfully ? t.Result : null;
            // The decode is thrown away when the effects are disposed, the surfaces were dropped
            // since it began (which bumps generation), the decode failed, or no monitor still asks
            // for this key.
            if (disposed || mine != generation || decoded is not { } got || !views.Any(v => v.PictureKey == key))
            {
                return;
            }

            (Artwork art, int width, int height) = got;
            CompositionDrawingSurface surface = WallpaperPicture.Surface(g, art, w, h);
            surfaces[key] = surface;
            Log.Info($"wallpaper effects: the picture ({width}×{height}, decoded at {art.Width}×{art.Height}) drawn at {w}×{h} for {frame.X:0},{frame.Y:0} {frame.Width:0}×{frame.Height:0}");
            // Only monitors still on this key and still without a picture are given it, so a
            // monitor that already shows a surface keeps that one.
            foreach (View view in views.Where(view => view.PictureKey == key && view.Picture is null))
            {
                ShowPicture(view, surface);
            }
            UpdateRunning();
        }))), TaskScheduler.Default);
        // a bad picture (or one that can't be decoded at all) is simply none: this monitor keeps the plain desktop behind its windows
    }

    private void ShowPicture(View v, CompositionDrawingSurface surface)
    {
        if (v.Root is null)
        {
            return; // the window went while the picture was loading
        }

        // The brush fills the sprite, so the surface is stretched to whatever offset and size the
        // aim gives.
        v.PictureBrush = c.CreateSurfaceBrush(surface);
        v.PictureBrush.Stretch = CompositionStretch.Fill;
        SpriteVisual sprite = c.CreateSpriteVisual();
        sprite.Brush = v.PictureBrush;
        v.Picture = sprite;
        v.Aimed = Target(v);
        sprite.Offset = new((float)v.Aimed.X, (float)v.Aimed.Y, 0);
        sprite.Size = new((float)v.Aimed.Width, (float)v.Aimed.Height);
        // The implicit animations ease every later change of offset and size; the first values set
        // above come before they are attached, so the picture doesn't slide in from nothing.
        sprite.ImplicitAnimations = Slide();
        // Put at the bottom so the weather host, which goes at the top, stays above the picture.
        v.Root.Children.InsertAtBottom(sprite);

        // fades in rather than popping up
        sprite.Opacity = 0;
        using ScalarKeyFrameAnimation arrives = c.CreateScalarKeyFrameAnimation();
        arrives.InsertKeyFrame(1, 1);
        arrives.Duration = TimeSpan.FromSeconds(.4);
        sprite.StartAnimation("Opacity", arrives);
    }

    /// <summary>Takes the picture a window is showing down, if it's showing one: the weather stays where it is.</summary>
    private void DropPicture(View v)
    {
        v.PictureKey = null;
        if (v.Picture is null)
        {
            return;
        }

        // Removing or disposing may meet objects the composition already let go of; those failures
        // are ignored because the visuals are being dropped anyway.
        try { v.Root?.Children.Remove(v.Picture); } catch (Exception ex) when (ex is ObjectDisposedException or ArgumentException) { }
        try { v.Picture.Dispose(); } catch (ObjectDisposedException) { }
        try { v.PictureBrush?.Dispose(); } catch (ObjectDisposedException) { }
        v.Picture = null;
        v.PictureBrush = null;
    }

    /// <summary>Lets the shared drawing surfaces go, and makes whatever is still decoding irrelevant.</summary>
    private void DropSurfaces()
    {
        // Bumping the generation makes any decode still under way drop its result when it comes
        // back.
        generation++;
        // Clearing the in-flight keys lets the next UpdatePictures start a fresh decode for a key
        // that was on its way.
        decoding.Clear();
        foreach (CompositionDrawingSurface surface in surfaces.Values)
        {
            try { surface.Dispose(); } catch (ObjectDisposedException) { }
        }
        surfaces.Clear();
        foreach (View v in views)
        {
            DropPicture(v);
        }
    }

    /// <summary>The eased move a picture's offset and size get whenever they are changed.</summary>
    private ImplicitAnimationCollection Slide()
    {
        // One collection is built and shared by every picture.
        if (slide is not null)
        {
            return slide;
        }

        slide = c.CreateImplicitAnimationCollection();
        var (x1, y1, x2, y2) = Parallax.Curve;
        CubicBezierEasingFunction ease = c.CreateCubicBezierEasingFunction(new(x1, y1), new(x2, y2));

        Vector3KeyFrameAnimation onto = c.CreateVector3KeyFrameAnimation();
        onto.Target = "Offset";
        onto.InsertExpressionKeyFrame(1f, "this.FinalValue", ease);
        onto.Duration = Parallax.Ease;
        slide["Offset"] = onto;

        Vector2KeyFrameAnimation onSize = c.CreateVector2KeyFrameAnimation();
        onSize.Target = "Size";
        onSize.InsertExpressionKeyFrame(1f, "this.FinalValue", ease);
        onSize.Duration = Parallax.Ease;
        slide["Size"] = onSize;

        return slide;
    }

    /// <summary>Where a monitor's picture goes: aimed at the pointer once it has been seen, at the picture frame's centre before that.</summary>
    private FxRect Target(View v)
    {
        (int x, int y) = pointerAt ?? ((int)(v.PictureFrame.X + v.PictureFrame.Width / 2), (int)(v.PictureFrame.Y + v.PictureFrame.Height / 2));
        return Parallax.Aim(v.PictureFrame, v.Bounds, amount, x, y);
    }

    private void Aim(View v)
    {
        if (v.Picture is null || !v.Running || UnderLive(v))
        {
            return; // nothing here to pan
        }

        FxRect target = Target(v);
        // Parallax.Moved filters out small changes, so a pointer that barely moves doesn't re-aim
        // the picture.
        if (!Parallax.Moved(v.Aimed, target))
        {
            return; // too small a change to re-aim for
        }

        v.Aimed = target;
        v.Picture.Offset = new((float)target.X, (float)target.Y, 0);
        v.Picture.Size = new((float)target.Width, (float)target.Height);
    }

    private void AimAll()
    {
        foreach (View v in views)
        {
            Aim(v);
        }
    }

    /// <summary>Where the pointer is: every picture turns toward it.</summary>
    private void PointerMoved(int x, int y)
    {
        if (disposed || !parallaxOn)
        {
            return;
        }

        pointerAt = (x, y);
        AimAll();
        ParallaxMoved?.Invoke();
    }

    /// <summary>
    /// The turn for live's own moving picture on a monitor: the shift in units of the monitor's width and height, and the zoom
    /// (<see cref="Parallax.Zoom"/>) the picture needs. No shift and no zoom while the parallax is off or not allowed, the monitor isn't
    /// one of ours or isn't running, or the pointer hasn't been seen yet.
    /// </summary>
    public (Vector2 shift, float zoom) LiveShift(string device)
    {
        View v = views.FirstOrDefault(x => string.Equals(x.Monitor.Device, device, StringComparison.OrdinalIgnoreCase));

        // A monitor with zero width or height gets no shift, so the division below never divides
        // by zero.
        if (!parallaxOn || !allowed || v is null || !v.Running || pointerAt is not (int px, int py) || v.Bounds.Width <= 0 || v.Bounds.Height <= 0)
        {
            return (Vector2.Zero, 1f);
        }

        // The shift is given as a share of the monitor: 96 pixels on a 1920-pixel-wide monitor
        // gives 0.05.
        var (dx, dy) = Parallax.Offset(v.Bounds, amount, Parallax.Pointer(v.Bounds, px, py));
        return (new((float)(dx / v.Bounds.Width), (float)(dy / v.Bounds.Height)), (float)Parallax.Zoom(amount));
    }

    /// <summary>Rain or snow, one field on each monitor with a window: let go when nothing falls, and made anew when what falls changes.</summary>
    private void UpdateWeather()
    {
        bool falls = Falls;
        foreach (View v in views)
        {
            if (!v.OnLayer || v.Root is null)
            {
                continue;
            }

            if (falls)
            {
                // A field is made anew when the kind or strength of what falls changes; the old
                // one is told to leave rather than disposed, so it can fade out.
                if (v.Weather is null || v.Weather.Precip != Falling)
                {
                    Leave(v.Weather);
                    v.WeatherHost ??= WeatherHost(v);
                    // The field works in the monitor's pixels divided by its scale: 3840 by 2160
                    // at a scale of 2 gives 1920 by 1080.
                    Vector2 size = new((float)(v.Bounds.Width / v.Monitor.Scale), (float)(v.Bounds.Height / v.Monitor.Scale));
                    v.Weather = new WeatherField(g, v.WeatherHost, size, Falling, false, 0, 1);
                }
            }
            else if (v.Weather is { } gone)
            {
                Leave(gone);
                v.Weather = null;
            }
        }

        foreach (LockField field in lockFields.ToList())
        {
            field.Update();
        }
    }

    /// <summary>
    /// Sized in the monitor's pixels scaled down by its scale, and scaled back up; above the picture.
    /// </summary>
    private ContainerVisual WeatherHost(View v)
    {
        ContainerVisual host = c.CreateContainerVisual();
        host.Size = new((float)(v.Bounds.Width / v.Monitor.Scale), (float)(v.Bounds.Height / v.Monitor.Scale));
        host.Scale = new((float)v.Monitor.Scale, (float)v.Monitor.Scale, 1);
        v.Root.Children.InsertAtTop(host);
        return host;
    }

    /// <summary>
    /// Tells a field to leave, and counts it as leaving (see Wanted) until it's gone.
    /// </summary>
    private void Leave(WeatherField field)
    {
        // A missing field or one already leaving is not counted twice, so leaving goes back to
        // zero exactly once for each field.
        if (field is null || field.Leaving)
        {
            return;
        }

        leaving++;
        field.Leave(() => queue.TryEnqueue(new DispatcherQueueHandler(() => Guard.Run("wallpaper effects: the weather gone", () =>
        {
            leaving--;
            // The last field gone while nothing is wanted: Refresh runs again so the windows can
            // come down now.
            if (leaving == 0 && !Wanted)
            {
                Refresh();
            }
        }))));
    }

    /// <summary>Runs each window while it can be seen and stops it otherwise, and listens to the pointer only while some picture turns with it.</summary>
    private void UpdateRunning()
    {
        if (disposed)
        {
            return;
        }

        // The screen-seen state is read once so every monitor is gated on the same value.
        bool screenSeen = live.ScreenSeen; // one read for all of them
        POINT at = default;
        foreach (View v in views)
        {
            bool run = v.OnLayer && FxGate.Runs(true, allowed, screenSeen, false, underLock, covered.Covered(v.Monitor.Handle));
            bool startedRunning = run && !v.Running;
            // Under live's own layer, the weather here is stopped while the window itself may keep
            // running.
            bool underLive = UnderLive(v); // live's own layer takes over this monitor
            v.Running = run;
            v.Weather?.Run(run && !underLive);

            // just started running: aimed at where the pointer is now
            if (startedRunning && (v.Picture is not null || underLive) && GetCursorPos(ref at))
            {
                pointerAt = (at.X, at.Y);
                Aim(v);
            }
        }

        foreach (LockField field in lockFields.ToList())
        {
            field.Update();
        }
        AimAll();

        // The pointer is followed only while a running monitor has a picture to turn or is under
        // live's layer, which takes its shift from LiveShift.
        bool listening = parallaxOn && allowed && views.Any(v => v.Running && (v.Picture is not null || UnderLive(v)));
        if (listening && pointer is null)
        {
            pointer = new ParallaxPointer((x, y) => queue.TryEnqueue(new DispatcherQueueHandler(() => Guard.Run("wallpaper effects: the pointer", () => PointerMoved(x, y)))));
        }
        if (pointer is not null)
        {
            pointer.LowPower = live.LowPower;
            pointer.On = listening;
        }

        ParallaxMoved?.Invoke();
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        // The lock fields are let go first, while their WeatherFields can still be disposed; each
        // removes itself from lockFields, hence the copy.
        foreach (LockField field in lockFields.ToList())
        {
            field.Dispose();
        }

        DropViews();
        // Set after DropViews, because DropViews and what it calls still run with the effects
        // alive.
        disposed = true;
        comeBack.Stop();
        nextHour.Stop();
        demoNext.Stop();
        demo = null;
        pointer?.Dispose();
        pointer = null;
        covered.Dispose();
        slide?.Dispose();
    }

    /// <summary>What's up on a monitor right now: its window and weather, the picture once decoded, and where it's aimed.</summary>
    private sealed class View(MonitorInfo monitor)
    {
        public MonitorInfo Monitor { get; } = monitor;
        public FxWindow Window;
        public DesktopWindowTarget Target;
        public ContainerVisual Root, WeatherHost;
        public SpriteVisual Picture;                // the wallpaper's own picture, turned by the pointer
        public CompositionSurfaceBrush PictureBrush;
        public string PictureKey;                   // what Picture was drawn from: the path and the monitor's frame
        public FxRect PictureFrame, Aimed;          // the picture's own frame, and where it's being shown
        public FxRect Bounds { get; } = new(monitor.Bounds.Left, monitor.Bounds.Top, monitor.Bounds.Width, monitor.Bounds.Height);
        public WeatherField Weather;
        public DesktopLayer Layer;
        public bool OnLayer, Running;
    }

    /// <summary>
    /// A weather field on the lock screen's own composition (see <see cref="LockLayer"/>): it follows <see cref="WallpaperEffects.Falling"/> as a monitor's
    /// own one does, and is taken down from the side handing it in, through <see cref="IDisposable"/>.
    /// </summary>
    private sealed class LockField(WallpaperEffects fx, ContainerVisual host, Vector2 size) : IDisposable
    {
        private WallpaperEffects fx = fx;
        private ContainerVisual host = host;
        private Vector2 size = size;
        private WeatherField field;
        private bool gone;

        public void Update()
        {
            if (gone)
            {
                return;
            }

            if (fx.Falls)
            {
                if (field is null || field.Precip != fx.Falling)
                {
                    // A replaced or finished lock field is told to leave with no callback; it is
                    // not counted in leaving, so it never keeps the monitor windows up.
                    field?.Leave(null);
                    field = new(fx.g, host, size, fx.Falling, false, 0, 1);
                }
            }
            else
            {
                field?.Leave(null);
                field = null;
            }

            field?.Run(fx.live.ScreenSeen);
        }

        public void Dispose()
        {
            if (gone)
            {
                return;
            }
            gone = true;
            field?.Dispose();
            field = null;
            // The lock field leaves the list itself, so later updates don't touch it.
            fx.lockFields.Remove(this);
        }
    }

    /// <summary>
    /// Follows the pointer through the shared <see cref="RawMouse.Listener"/>: a move is looked at right away, and once more after the pointer has rested
    /// (<see cref="Parallax.Rest"/>, or <see cref="Parallax.LowPowerRest"/> on low power). Reports a position only when it counts as moved.
    /// </summary>
    private sealed class ParallaxPointer : IDisposable
    {
        private readonly RawMouse.Listener listener;
        private readonly Action<int, int> moved;
        private readonly PointerPacing pacing = new();
        private readonly object gate = new();
        private volatile bool lowPower;

        public ParallaxPointer(Action<int, int> moved)
        {
            this.moved = moved;
            listener = RawMouse.Shared.Listen(Report, () =>
            { lock (gate) return pacing.Listening; });
        }

        public bool On
        {
            set
            {
                lock (gate)
                {
                    // Setting the same state again changes nothing and doesn't make the listener
                    // sync.
                    if (pacing.On == value)
                    {
                        return;
                    }

                    pacing.Set(value);
                }
                // The listener syncs outside the lock, because its listening callback takes the
                // same lock.
                listener.Sync();
            }
        }

        public bool LowPower { set => lowPower = value; }

        private void Report()
        {
            lock (gate)
            {
                // A report while a look is still pending is dropped; the rest check that follows
                // picks up the latest position.
                if (!pacing.Report())
                {
                    return; // already being looked at
                }
            }
            Look(first: true);
        }

        private void Look(bool first)
        {
            POINT p = default;
            // With no cursor position to read, the rest ends now, so the next move starts a fresh
            // look.
            if (!GetCursorPos(ref p))
            {
                lock (gate)
                {
                    pacing.EndRest();
                }
                listener.Sync();
                return;
            }

            bool moved;
            bool resting;
            lock (gate)
            {
                moved = first ? pacing.Looked(p.X, p.Y) : pacing.Rested(p.X, p.Y);
                resting = pacing.Resting;
            }
            if (moved)
            {
                this.moved(p.X, p.Y);
            }
            if (resting)
            {
                // looked at again once the rest is over
                if (!listener.After(lowPower ? Parallax.LowPowerRest : Parallax.Rest, () => Look(first: false)))
                {
                    lock (gate)
                    {
                        pacing.Rested(p.X, p.Y);
                    }
                }
            }

            listener.Sync();
        }

        public void Dispose() => listener.Dispose();
    }

    /// <summary>
    /// Which of the watched monitors are covered (their taskbar reads as hidden while the desktop isn't in front), tracked through a
    /// <see cref="TaskbarScan"/> while any monitor is watched.
    /// </summary>
    private sealed class CoveredMonitors : IDisposable
    {
        private readonly TaskbarScan scan = new();
        private HashSet<nint> watched = [];         // the monitors to track; none means nothing is being tracked
        private HashSet<nint> now = [];
        private readonly DispatcherQueueTimer settle;

        public CoveredMonitors(DispatcherQueue queue)
        {
            // a beat for the shell to finish what it's doing before it's asked
            settle = queue.CreateTimer();
            settle.Interval = TimeSpan.FromMilliseconds(30);
            settle.IsRepeating = false;
            settle.Tick += (_, _) => { settle.Stop(); Guard.Run("wallpaper effects: covered", Look); };

            scan.Changed += () =>
            {
                // Changes from the taskbar are gathered into one look, 30 milliseconds later, and
                // only while some monitor is watched.
                if (watched.Count > 0 && !settle.IsRunning)
                {
                    settle.Start();
                }
            };
        }

        public Action Changed { get; set; }

        /// <summary>Whether the monitor read as covered the last time it was looked at.</summary>
        public bool Covered(nint monitor) => now.Contains(monitor);

        /// <summary>The monitors to watch; an empty set stops watching.</summary>
        public void Watch(IEnumerable<nint> monitors)
        {
            // Zero handles are left out, so an empty set means nothing is tracked at all.
            HashSet<nint> want = monitors.Where(m => m != 0).ToHashSet();
            if (want.SetEquals(watched))
            {
                return; // the same ones: nothing to do
            }

            bool wasWatching = watched.Count > 0;
            watched = want;

            if (want.Count == 0)
            {
                settle.Stop();
                scan.Watch(false, false);
                now = [];
                return;
            }

            // The scan is started only on going from no monitors watched to some; changing which
            // monitors are watched keeps the running scan.
            if (!wasWatching)
            {
                scan.Watch(true, true);
            }

            Look();
        }

        /// <summary>
        /// Reads which watched monitors are covered now, and says so when that changed.
        /// </summary>
        private void Look()
        {
            if (watched.Count == 0)
            {
                return;
            }

            HashSet<nint> hypothesis = [];
            // With the desktop in front, no monitor counts as covered, whatever its taskbar reads.
            if (!TaskbarScan.DesktopInFront())
            {
                TaskbarSnapshot snapshot = scan.Look();
                foreach (nint m in watched)
                {
                    if (snapshot.Monitors.TryGetValue(m, out (bool on, bool hidden) state) && state.hidden)
                    {
                        hypothesis.Add(m);
                    }
                }
            }

            // Changed is raised only when the set of covered monitors really changes.
            if (hypothesis.SetEquals(now))
            {
                return;
            }

            now = hypothesis;
            Changed?.Invoke();
        }

        public void Dispose()
        {
            settle.Stop();
            scan.Dispose();
        }
    }
}
