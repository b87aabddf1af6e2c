namespace Needle.App.Desktop;

using System.Numerics;
using Needle.App.Glow;
using Needle.App.Lock;
using Needle.Desktop;
using Needle.Diagnostics;
using Needle.Live;
using Needle.Media;
using Needle.Platform;
using static Needle.Platform.Native;
using Needle.Rendering;
using Needle.Settings;
using Needle.Weather;

/// <summary>
/// Where it lives — <see cref="DesktopSceneController"/> knows one monitor;
/// this runs one per choice — and the beat glow on top of them.
/// </summary>
internal sealed partial class DesktopFeature : IDisposable
{
    private ArrangeLayer? arrange;

    private readonly Graphics graphics;
    private readonly Fonts fonts;
    private readonly Windows.System.DispatcherQueue queue;
    private readonly SettingsStore store;

    private readonly List<DesktopSceneController> scenes = [];
    private readonly List<DesktopClockController> clocks = [];
    private readonly Dictionary<DesktopClockController, DesktopSceneController> sceneOf = [];
    private readonly List<DesktopPlayerController> players = [];
    private readonly BeatGlowController glow;

    /// <summary>True while the wallpaper layer is to exist at all.</summary>
    private bool wasOn;

    /// <summary>One fuse for the desktop's layer as a whole — every monitor's scene, clock and player feed it.</summary>
    private readonly HackFuse fuse;

    /// <summary>Every window on every monitor beneath the desktop's layer — see <see cref="LiveSupport"/>.</summary>
    private readonly LiveSupport live;

    /// <summary>The movement and the weather — see <see cref="WallpaperEffects"/>.</summary>
    private readonly WallpaperEffects effects;

    private Artwork? art;
    private SceneLyrics? lyrics;
    private bool underLock;

    public DesktopFeature(Graphics graphics, Fonts fonts, Windows.System.DispatcherQueue queue, SettingsStore store,
        Func<string, nint> islandOn, Func<IReadOnlyList<string>> islandMonitors, Func<string, Func<Island.IslandBody>> islandBody)
    {
        this.graphics = graphics;
        this.fonts = fonts;
        this.queue = queue;
        this.store = store;

        // The failure count lives in the settings' loose values, so a crash loop is still counted
        // across restarts; three failures trip the fuse for the whole layer.
        fuse = new HackFuse(3, () => Int("desktopLayerFailures"), v => Put("desktopLayerFailures", v));
        glow = new BeatGlowController(graphics.Compositor, queue, islandOn, islandMonitors, islandBody);
        live = new LiveSupport(queue, () => glow.Levels);
        live.Changed += () => { foreach (var s in scenes) s.LiveConditionsChanged(); };
        live.Changed += () => { foreach (var p in players) p.ScreenSeen(live.ScreenSeen); };
        effects = new WallpaperEffects(graphics, queue, fuse, live);
        live.Changed += () => Guard.Run("wallpaper effects: the screen", effects.ScreenChanged);
        effects.ParallaxMoved += () => { foreach (var s in scenes) s.ShiftLive(effects.LiveShift(s.Device)); };
        effects.LiveOver = device => scenes.Any(s => s.LiveDrawn && Same(s.Device, device));
        LockScene.WeatherHook = effects.LockLayer;

        // At least one scene always exists from the start, so Landed can fall back to scenes[0]
        // and the clocks have a scene to pair with.
        scenes.Add(Make("primary")); // before UpdateClocks — the clock paints last and wants to know if it is showing
        wasOn = UsesLayer(store.Current);
        // With the layer off at launch, an old failure count is cleared so switching it on later
        // starts from zero.
        if (!wasOn) fuse.Reset();
    }

    private DesktopClockController MakeClock(string monitor)
    {
        var clock = new DesktopClockController(graphics, fonts, queue, fuse) { MonitorChoice = monitor };
        clock.BlockChanged = () => Guard.Run("desktop clock: its block moved", () =>
        {
            if (sceneOf.TryGetValue(clock, out var scene)) scene.SetClockBand(clock.SceneTop, clock.SceneBottom);
            UpdatePlayers(); // it comes from under the clock, or goes back to where it would be on its own
        });
        if (art is not null) clock.SetArtwork(art);
        if (underLock) clock.UnderLock(true);
        return clock;
    }

    /// <summary>
    /// Which scene each clock is stacked above — each on its own monitor.
    /// </summary>
    private void Pair()
    {
        sceneOf.Clear();
        var byDevice = new Dictionary<string, DesktopSceneController>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first scene for a device, so two choices resolving to the same monitor
        // give one pairing, not two.
        foreach (var s in scenes) { s.Attached = null; byDevice.TryAdd(Monitors.Pick(s.MonitorChoice).Device, s); }
        foreach (var clock in clocks)
        {
            // Remove, not lookup: each scene takes at most one clock, and the scenes left
            // afterwards are the ones without a clock.
            if (byDevice.Remove(Monitors.Pick(clock.MonitorChoice).Device, out var scene))
            {
                sceneOf[clock] = scene;
                clock.SceneWindow = () => scene.WindowHandle;
                // The scene calls this whenever it is re-attached, so the clock is raised above
                // the scene's window again and not only once here.
                scene.Attached = () => clock.RaiseAbove(scene.WindowHandle);
                clock.RaiseAbove(scene.WindowHandle);
            }
            else
            {
                // No scene to draw under — say so, or a clock left attached to one that is gone goes on painting a hole in it.
                clock.SceneWindow = null;
            }
        }
        // Scenes with no clock give up their band, or the area reserved for an old clock would
        // stay blank.
        foreach (var scene in byDevice.Values) scene.SetClockBand(0, 0);
    }

    /// <summary>The nearest hours for the wallpaper's rain and its image — see <see cref="WallpaperEffects.SetForecast"/>.</summary>
    public void SetForecast(Forecast? forecast)
        => Guard.Run("wallpaper effects: the forecast", () => effects.SetForecast(forecast));

    /// <summary>Five minutes of fake weather on every monitor — see <see cref="WallpaperEffects.WeatherDemo"/>.</summary>
    public void WeatherDemo() => Guard.Run("wallpaper effects: the weather demo", effects.WeatherDemo);

    public BeatGlowController Glow => glow;

    public LiveSupport LiveSupport => live;

    public string? LiveTrouble => live.Trouble;

    /// <summary>There is trouble now, or there was before — see <see cref="LiveSupport.TroubleChanged"/>.</summary>
    public event Action? LiveTroubleChanged { add => live.TroubleChanged += value; remove => live.TroubleChanged -= value; }

    /// <summary>The picture on the monitor the menu bar is on — see <see cref="DesktopSceneController.ShowingOnMain"/>.</summary>
    public double? MainSceneLuma => scenes.Where(s => s.ShowingOnMain).Select(s => s.BottomLuma).FirstOrDefault(l => l is not null);

    /// <summary>The picture changed, or which monitor is showing it.</summary>
    public event Action? MainSceneChanged;

    /// <summary>Every window here is at the back now — see <see cref="LiveSupport.ScreenSeen"/>.</summary>
    public bool ScreenSeen => live.ScreenSeen;

    /// <summary>A window there is full screen, or an app pointed at this desktop closed — see <see cref="LiveSupport.Changed"/>.</summary>
    public event Action ScreenChanged { add => live.Changed += value; remove => live.Changed -= value; }

    private DesktopSceneController Make(string monitor)
    {
        // The lyrics switch is read from the stored settings once, when the scene is built; later
        // changes arrive through Remember.
        var scene = new DesktopSceneController(graphics, fonts, queue, fuse, Bool("auraLyrics"), Remember, live) { MonitorChoice = monitor };
        scene.BackdropChanged = () => { MainSceneChanged?.Invoke(); Guard.Run("wallpaper effects: a live scene", effects.LiveChanged); };
        scene.LayerChanged = () => Guard.Run("desktop clock: the scene's layer", () => { UpdateClocks(); UpdatePlayers(); effects.LiveChanged(); });
        if (art is not null) scene.SetArtwork(art);
        if (lyrics is not null) scene.SetLyrics(lyrics);
        if (underLock) scene.UnderLock(true);
        // A scene made after the first update is brought up to date at once instead of waiting for
        // the next Update call.
        if (last is { } l) scene.Update(l.Settings, l.Track, l.PositionAt, l.HasMusic, l.Allowed, l.LicenceId);
        return scene;
    }

    private string? clocksFor;
    private bool clockMonitorsChanged;

    /// <summary>
    /// Re-matches <see cref="clocks"/> to <c>clockMonitors</c> — its own list and monitors,
    /// the scene's stay as they are. Says whether anything changed.
    /// </summary>
    private bool ArrangeClocks(string choice)
    {
        // An empty choice counts as "primary", so "" and "primary" never look like a change to
        // each other.
        if (string.IsNullOrEmpty(choice)) choice = "primary";
        // Nothing is rebuilt unless the choice changed or DisplayChanged marked the monitor list
        // stale.
        if (choice == clocksFor && !clockMonitorsChanged) return false;
        clocksFor = choice;
        clockMonitorsChanged = false;
        var want = choice == "all"
            ? Monitors.Resolve("all", null).Select(m => m.Device).ToList()
            : [choice];
        var kept = new List<DesktopClockController>();
        foreach (var monitor in want)
        {
            // An existing clock on the same monitor is reused first; only after that is a clock
            // whose monitor is no longer wanted moved over, so no window is rebuilt needlessly.
            var clock = clocks.FirstOrDefault(x => !kept.Contains(x) && Same(x.MonitorChoice, monitor));
            // A clock whose monitor is still wanted elsewhere is never taken here, or it would be
            // pulled off the monitor it belongs to.
            clock ??= clocks.FirstOrDefault(x => !kept.Contains(x) && !want.Any(w => Same(w, x.MonitorChoice)));
            if (clock is null) clock = MakeClock(monitor);
            else if (!Same(clock.MonitorChoice, monitor)) { clock.MonitorChoice = monitor; clock.DisplayChanged(); }
            kept.Add(clock);
        }
        // ToList takes a copy before disposing, since clocks is cleared and refilled straight
        // afterwards.
        foreach (var dead in clocks.Where(x => !kept.Contains(x)).ToList())
        {
            Log.Info("desktop clock: let go of a monitor's clock");
            dead.Dispose();
        }
        clocks.Clear();
        clocks.AddRange(kept);
        // No Pair() here — that is decided against the scenes, which this list says nothing about.
        return true;
    }

    private (NeedleSettings Settings, Track? Track, Func<DateTimeOffset, double> PositionAt, bool HasMusic, bool Allowed, string? LicenceId)? last;

    /// <summary>
    /// Where the player sits under the clock on its monitor. Null before the first update,
    /// or when the player is not under a clock.
    /// </summary>
    public ClockPlace? PlayerUnderClockNow()
    {
        if (last is not { } l) return null;
        if (!l.Settings.DesktopClock || !DesktopPlaces.PlayerUnderClock(l.Settings)) return null;
        var monitor = PlayerMonitor(l.Settings);
        // Matching is done on the resolved device, not the choice string, so "primary" and the
        // primary's device name find the same clock.
        if (clocks.FirstOrDefault(x => Same(Monitors.Pick(x.MonitorChoice).Device, monitor.Device))?.Block is not { } block) return null;
        var (width, height, work) = Geometry(monitor);
        var (px, py, gap) = DesktopPlayerLayout.Place(width, height, work, true, DesktopPlaces.Player(l.Settings),
            block, Looks.DesktopPlayerSize(l.Settings));
        return DesktopPlayerLayout.Middle(width, height, px, py, gap);
    }

    private void UpdateClocks()
    {
        if (last is not { } l) return;
        var look = ClockLook.From(l.Settings);
        var place = DesktopPlaces.Clock(l.Settings);
        foreach (var clock in clocks)
        {
            var showing = sceneOf.TryGetValue(clock, out var scene) && scene.Showing;
            // The scene may have no wallpaper of its own to speak of — but there IS a layer, and
            // the real one has to be independent at every switch.
            var drawIn = scene is { HoldsLive: true } ? scene : null;
            // A clock being arranged on this monitor is held off, so the arrange layer's copy is
            // the only one painted there.
            var live = l.Allowed && (!showing || drawIn is not null) && !Arranging(ArrangeKind.Clock, Monitors.Pick(clock.MonitorChoice).Device);
            // The width measures — and with it the scene's band and, on a one-line clock, the
            // player's place — from the same typeface the wallpaper is in, or a foreign font
            // moves all of them.
            if (!live) clock.Update(look, art, false, place);
            // Under the scene's own picture when there is one; over the desktop's picture — the glass the
            // scene's fade left — when there is not. The real model either way.
            clock.DrawIn(drawIn);
            if (live) clock.Update(look, art, true, place);
            // The band is set after the clock updates, so the scene reserves the clock's final top
            // and bottom.
            scene?.SetClockBand(clock.SceneTop, clock.SceneBottom);
        }
    }

    private PlayerCommands? commands;

    /// <summary>The four and a route switch — and who has one when the rest are refused. <see cref="PlayerCommands"/>.</summary>
    public PlayerCommands? PlayerCommands
    {
        get => commands;
        // Setting the commands reaches existing players as well; new players take them in
        // MakePlayer.
        set { commands = value; foreach (var player in players) player.Commands = value; }
    }

    private string? playersFor;
    private bool playerMonitorsChanged;

    private DesktopPlayerController MakePlayer(string monitor)
    {
        var player = new DesktopPlayerController(graphics, fonts, queue, fuse) { MonitorChoice = monitor, Commands = commands };
        player.ScreenSeen(live.ScreenSeen);
        if (art is not null) player.SetArtwork(art);
        if (underLock) player.UnderLock(true);
        return player;
    }

    /// <summary>
    /// Keeps the players where they should be — a second that appears between switching on and
    /// the first update, and a monitor that has been let go of, which takes its player with it.
    /// </summary>
    private void ArrangePlayers(NeedleSettings s)
    {
        // While the setting is off but players still exist, the code carries on so they are taken
        // down.
        if (!s.DesktopPlayer && players.Count == 0) return; // never switched on, and none left — nothing to build

        var choice = DesktopPlayerRules.Choice(s);
        if (choice == playersFor && !playerMonitorsChanged) return;
        playersFor = choice;
        playerMonitorsChanged = false;

        List<string> want = choice == "all"
            ? Monitors.Resolve("all", null).Select(m => m.Device).ToList()
            : [choice];
        var kept = new List<DesktopPlayerController>();
        foreach (var monitor in want)
        {
            var player = players.FirstOrDefault(x => !kept.Contains(x) && Same(x.MonitorChoice, monitor));
            player ??= players.FirstOrDefault(x => !kept.Contains(x) && !want.Any(w => Same(w, x.MonitorChoice)));
            if (player is null) player = MakePlayer(monitor);
            else if (!Same(player.MonitorChoice, monitor)) { player.MonitorChoice = monitor; player.DisplayChanged(); }
            kept.Add(player);
        }
        foreach (var dead in players.Where(x => !kept.Contains(x)).ToList())
        {
            Log.Info("desktop player: let go of a monitor's player");
            dead.Dispose();
        }
        players.Clear();
        players.AddRange(kept);
    }

    private void UpdatePlayers()
    {
        if (last is not { } l || players.Count == 0) return;
        var s = l.Settings;
        var under = scenes.Select(x => (x, Monitors.Pick(x.MonitorChoice).Device)).ToList();
        var clockOf = s.DesktopClock ? clocks.Select(x => (x, Monitors.Pick(x.MonitorChoice).Device)).ToList() : [];
        foreach (var player in players)
        {
            var device = player.Device;
            var clock = clockOf.FirstOrDefault(x => Same(x.Item2, device)).x;
            var scene = under.FirstOrDefault(x => Same(x.Item2, device)).x;
            // A scene that holds the live layer does not count as a scene behind the player.
            var withScene = scene is { Showing: true, HoldsLive: false };
            var held = Arranging(ArrangeKind.Player, device)
                || (Arranging(ArrangeKind.Clock, device) && DesktopPlaces.PlayerUnderClock(s));
            player.Update(s, l.Track, l.PositionAt, l.HasMusic, l.Allowed && !held, clock?.Block, withScene);
        }
    }

    /// <summary>Remembered, so the next launch knows without Settings being opened.</summary>
    private void Remember(bool on) { Put("auraLyrics", on); foreach (var s in scenes) s.ShowLyrics(on); }

    /// <summary>The one jacket everywhere, and which monitor the feature is on.</summary>
    public void Update(NeedleSettings s, Track? track, Func<DateTimeOffset, double> positionAt, bool hasMusic, bool allowed, string? sessionId, string? licence = null)
    {
        var on = UsesLayer(s);
        // Switched back on: the count left over from before is old news — the last restart the user asked for.
        if (on && !wasOn && fuse.Count > 0) fuse.Reset();
        wasOn = on;
        last = (s, track, positionAt, hasMusic, allowed, licence);

        // The single | is deliberate: both Arrange and ArrangeClocks must run, and
        // short-circuiting would skip the clocks when the scenes changed.
        var moved = Arrange(s.DesktopMonitor) | ArrangeClocks(ClockMonitors.Choice(s));
        if (moved) Pair();
        // Scenes update before the clocks, because UpdateClocks reads each scene's Showing and
        // HoldsLive.
        foreach (var scene in scenes) scene.Update(s, track, positionAt, hasMusic, allowed, licence);
        UpdateClocks();
        ArrangePlayers(s);
        UpdatePlayers(); // after the clocks, which say what the player must not cover
        glow.Update(s, track?.Playing == true, allowed, sessionId, track?.App, licence);
        Guard.Run("wallpaper effects", () => effects.Update(s, allowed && !WallpaperFxLock.Locked(licence)));
    }

    /// <summary>
    /// Whether the feature should exist at all. Every part of it is off until the user turns it
    /// on — most people never will, and no monitor hosts a window that does nothing.
    /// </summary>
    private static bool UsesLayer(NeedleSettings s) => s.DesktopTurntable || s.DesktopClock || s.DesktopPlayer || s.WallpaperParallax || s.WallpaperWeather;

    private string? arrangedFor;
    private bool monitorsChanged;

    /// <summary>Rebuilds the windows when the setting or the list of monitors changes; says whether it did.</summary>
    private bool Arrange(string choice)
    {
        if (string.IsNullOrEmpty(choice)) choice = "primary";
        // Same rule as the clocks: rebuilt only when the choice changes or the monitors are marked
        // stale.
        if (choice == arrangedFor && !monitorsChanged) return false;
        arrangedFor = choice;
        monitorsChanged = false;

        var want = choice == "all"
            ? Monitors.Resolve("all", null).Select(m => m.Device).ToList()
            : [choice];
        var kept = new List<DesktopSceneController>();

        foreach (var monitor in want)
        {
            var scene = scenes.FirstOrDefault(x => !kept.Contains(x) && Same(x.MonitorChoice, monitor));
            scene ??= scenes.FirstOrDefault(x => !kept.Contains(x) && !want.Any(w => Same(w, x.MonitorChoice)));
            if (scene is null) scene = Make(monitor);
            else if (!Same(scene.MonitorChoice, monitor)) { scene.MonitorChoice = monitor; scene.DisplayChanged(); }
            kept.Add(scene);
        }
        foreach (var dead in scenes.Where(x => !kept.Contains(x)).ToList())
        {
            // Device can be empty for a scene that never found its monitor, so the choice is
            // logged in its place.
            Log.Info("desktop scene: let go of " + (dead.Device.Length > 0 ? dead.Device : dead.MonitorChoice));
            dead.Dispose();
        }
        scenes.Clear();
        scenes.AddRange(kept);
        return true;
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    // ----- events from the shell window -----------------------------------------------------

    public void DisplayChanged()
    {
        // An arrange layer open on the old layout is cancelled without saving, as its geometry no
        // longer fits.
        EndArrange();
        // The count came from a layout that no longer exists — clocks.Count would re-split into
        // nothing but the primary, which is not what anyone asked for.
        monitorsChanged = clockMonitorsChanged = playerMonitorsChanged = true;
        if (last is { } l)
        {
            Arrange(l.Settings.DesktopMonitor);
            ArrangeClocks(ClockMonitors.Choice(l.Settings));
            // Pair runs here unconditionally, because the devices behind the same choice may have
            // changed even though the lists did not.
            Pair();
            ArrangePlayers(l.Settings);
        }
        foreach (var scene in scenes) scene.DisplayChanged();
        foreach (var clock in clocks) clock.DisplayChanged();
        foreach (var player in players) player.DisplayChanged();
        // Clocks are done before players, since the players read the clock blocks.
        UpdateClocks();
        UpdatePlayers();
        glow.DisplayChanged();
        Guard.Run("wallpaper effects: the monitors", effects.DisplayChanged);
    }

    /// <summary>The desktop's wallpaper changed. Shell both off first, or Explorer
    /// flashes the set-up wallpaper before coming back with the wrong one.</summary>
    public void WallpaperChanged()
    {
        // The change is ours coming back: nothing to hide, and repainting again would start the echo over (see RepaintEcho).
        if (DesktopWallpaper.RepaintEcho()) { Log.Info("desktop: the wallpaper change is Needle's own repaint coming back — left alone"); return; }
        // Only when something actually stepped aside is a repaint started, so an empty list never
        // starts a repaint echo.
        var stepped = StepAside();
        // ...and this process put a different picture up again — the next change is then the echo of that, and is left alone.
        if (stepped.Count > 0) Guard.Run("wallpaper: repaint", () => DesktopWallpaper.Repaint(stepped));
    }

    /// <summary>
    /// Shells both off and removes every window from Explorer's z-order — the part of
    /// a repaint that can run while an own window holds keyboard focus, where the
    /// notification is not delivered. Returns the bands the wallpaper alone can show, for
    /// <see cref="DesktopWallpaper.Repaint"/>, which retakes the desktop every one of those windows leaves behind.
    /// </summary>
    public List<RECT> StepAside()
    {
        // The wallpaper's own repaint first, knowing what it left behind (see WallpaperEffects.WallpaperChanged).
        var stepped = new List<RECT>();
        Guard.Run("wallpaper effects: the wallpaper", () => stepped.AddRange(effects.WallpaperChanged()));
        foreach (var clock in clocks) if (clock.WallpaperChanged() is { } band) stepped.Add(band);
        foreach (var scene in scenes) if (scene.WallpaperChanged() is { } band) stepped.Add(band);
        return stepped;
    }

    /// <summary>
    /// Explorer's tray buttons came back, and Explorer forgot the desktop's windows — below Needle's
    /// own, above the desktop's wallpaper. Whatever still holds them is re-asserted now; the
    /// count says on the log whether there was anything to re-assert.
    /// </summary>
    public void ExplorerRestarted()
    {
        int changed = 0;
        foreach (var clock in clocks) if (clock.ExplorerRestarted()) changed++;
        foreach (var scene in scenes) if (scene.ExplorerRestarted()) changed++;
        Guard.Run("wallpaper effects: explorer", () => effects.ExplorerRestarted());
        foreach (var player in players) if (player.ExplorerRestarted()) changed++;
        if (changed == 0) Log.Info("desktop: explorer's tray came back, and the desktop's windows are where they were");
    }

    /// <summary>
    /// The time, the time zone or the regional settings changed — the cached ones are dropped
    /// and every clock is told.
    /// </summary>
    public void ClockChanged()
    {
        // The culture and time zone caches are cleared before the clocks are told, so their next
        // format picks up the new settings.
        System.Globalization.CultureInfo.CurrentCulture.ClearCachedData();
        TimeZoneInfo.ClearCachedData();
        foreach (var clock in clocks) clock.TimeChanged();
    }

    public void SetLyrics(SceneLyrics? l)
    {
        lyrics = l;
        foreach (var s in scenes) s.SetLyrics(l);
    }

    /// <summary>
    /// A point on no scene goes to the first scene, which the constructor guarantees exists.
    /// </summary>
    public void Landed(POINT point) => (scenes.FirstOrDefault(x => x.Shows(point)) ?? scenes[0]).Landed(point);

    public void SetArtwork(Artwork a)
    {
        art = a;
        foreach (var s in scenes) s.SetArtwork(a);
        foreach (var c in clocks) c.SetArtwork(a);
        foreach (var p in players) p.SetArtwork(a);
        glow.SetArtwork(a);
    }

    private sealed class Owned(PlayerView? view, LockPainter painter) : IDisposable
    {
        private PlayerView? view = view;

        private LockPainter painter = painter;

        public void Dispose()
        {
            view?.Dispose();
            painter.Dispose();
        }
    }

    public void PreviewGlow() => glow.Preview();

    public void NeedleLock(bool up)
    {
        // Only going under the lock ends arranging; coming back out leaves arrange closed.
        if (up) EndArrange();
        underLock = up;
        foreach (var scene in scenes)
        {
            scene.UnderLock(up);
        }
        foreach (var clock in clocks)
        {
            clock.UnderLock(up);
        }
        // The windows and their fade went away with the lock's window — only what the wallpaper gives them is left here,
        // and the scene repaints from its own idle, which nothing waits on at the lock's window (see DesktopSceneController.UnderLock).
        Guard.Run("wallpaper effects: needle lock", () => effects.NeedleLock(up));
        foreach (var player in players) player.UnderLock(up);
    }

    public static bool AuraLyrics(NeedleSettings s)
        => s.Other?.TryGetValue("auraLyrics", out var v) == true && v.ValueKind == System.Text.Json.JsonValueKind.True;

    /// <summary>
    /// A missing or non-integer value reads as 0.
    /// </summary>
    private int Int(string key)
        => store.Current.Other?.TryGetValue(key, out var v) == true && v.TryGetInt32(out var x) ? x : 0;

    private bool Bool(string key)
        => store.Current.Other?.TryGetValue(key, out var v) == true && v.ValueKind == System.Text.Json.JsonValueKind.True;

    /// <summary>
    /// Stores a value under a key of <see cref="NeedleSettings.Other"/> and saves the settings.
    /// </summary>
    private void Put<T>(string key, T value)
    {
        // Other is created when it is absent, so the first saved value does not fail on null.
        var o = store.Current.Other ??= [];
        o[key] = System.Text.Json.JsonSerializer.SerializeToElement(value);
        // A failed save is only logged; the value stays in memory and is written with the next
        // save that succeeds.
        try { store.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("settings: " + ex.Message);
        }
    }

    public void Dispose()
    {
        // The arrange layer is disposed first, so its close callbacks do not find the controllers
        // already disposed.
        arrange?.Dispose();
        arrange = null;
        foreach (var player in players) player.Dispose();
        players.Clear();
        foreach (var clock in clocks) clock.Dispose();
        clocks.Clear();
        sceneOf.Clear();
        glow.Dispose();
        foreach (var scene in scenes) scene.Dispose();
        scenes.Clear();
        // The static hook is cleared before the effects go, so the lock scene never calls into a
        // disposed object.
        LockScene.WeatherHook = null;
        effects.Dispose();
        live.Dispose();
    }
}
