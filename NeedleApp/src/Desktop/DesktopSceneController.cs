/*
 * Runs a desktop scene as composition visuals, either in a window of its own attached to a desktop
 * layer on a picked monitor, or inside a container visual a host supplies. Update feeds it
 * settings, track and position; Apply decides the style and whether the scene shows. SetShown then
 * drives Appear, BuildStyle and Layout, or a fade-out that ends in Park. Layout turns the
 * ScenePieces of the current state into sprites keyed by piece name, redraws a sprite only when
 * its picture key changes, and animates pose changes with springs. The Words and Live styles hand
 * their drawing to other objects. Dispatcher-queue timers drive the one-second refresh, settling,
 * parking, reattaching and the next lyric line, and every public entry and timer runs through
 * Safely.
 */
using System.Diagnostics;
using System.Numerics;
using Needle.Animation;
using Needle.Desktop;
using Needle.Diagnostics;
using Needle.Live;
using Needle.Localization;
using Needle.Lyrics;
using Needle.Media;
using Needle.Platform;
using Needle.Platform.Desktop;
using DesktopLayer = Needle.Platform.Desktop.DesktopLayer;
using static Needle.Platform.Native;
using Needle.Rendering;
using Needle.Rendering.Desktop;
using Needle.Island;
using Needle.Settings;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using Windows.System;
using Windows.UI.Composition;
using Color = Windows.UI.Color;
using Size = Vortice.Mathematics.Size;
using Windows.UI.Composition.Desktop;
using Needle.Taskbar;

namespace Needle.App.Desktop;

/// <summary>
/// The desktop mode: the scene's pieces drawn as composition visuals, either in a window
/// of their own on the desktop layer or inside a host's visual tree.
/// </summary>
internal sealed class DesktopSceneController : IDisposable
{
    /// <summary>
    /// Makes the surfaces for every picture and is handed to the words factory; its compositor is
    /// the one all visuals here come from.
    /// </summary>
    private readonly Graphics g;
    private readonly Fonts fonts;
    /// <summary>
    /// The UI thread's queue: every timer is made on it, and deferred work such as a lost window or
    /// the end of a landing is posted to it.
    /// </summary>
    private DispatcherQueue queue;
    private Compositor c;
    private ScenePaint paint;
    /// <summary>
    /// Passed to each desktop-layer attach; once it reports Blown, neither an Explorer restart nor
    /// AfterExplorer schedules another reattach.
    /// </summary>
    private HackFuse fuse;
    private Action<bool> rememberLyrics;
    /// <summary>
    /// Null for a hosted scene and after WindowLost; a window's Lost callback only acts while this
    /// field still refers to that same window.
    /// </summary>
    private SceneWindow? window;
    /// <summary>
    /// Made lazily by PlaceCatcher for the Aura style only; it sits over the cover, toggles the
    /// lyrics on click and reports hover.
    /// </summary>
    private CoverCatcher? catcher;
    /// <summary>
    /// The root of the window's composition target; it holds root at the bottom and the guest on
    /// top.
    /// </summary>
    private ContainerVisual? frame;
    /// <summary>
    /// In a window it is scaled by the monitor scale, so everything under it is laid in DIPs; in a
    /// host it is inserted into the host's children.
    /// </summary>
    private ContainerVisual? root;
    /// <summary>
    /// Replaced on every BuildStyle; the previous one fades out while the new one fades in, and all
    /// piece sprites and the live picture live in it.
    /// </summary>
    private ContainerVisual? styleLayer;
    private Visual? guest;
    private DesktopLive? live;
    private readonly LiveSupport? liveSupport;
    /// <summary>
    /// True from a windowed Appear until Detach or WindowLost; it counts towards LiveSeen and
    /// HoldsLive.
    /// </summary>
    private bool onLayer;
    private NeedleSettings? settingsNow;
    private string? licenceStatus;
    private DesktopWindowTarget? target;
    /// <summary>
    /// What the last attach returned; Detach needs it, and PlaceCatcher picks the catcher's parent
    /// window from it.
    /// </summary>
    private DesktopLayer layer;
    private MonitorInfo? monitor;
    /// <summary>
    /// One property set shared by every drifting piece, made on the first Drift; pausing its "t"
    /// animation freezes all drift at once.
    /// </summary>
    private CompositionPropertySet? clock;
    private readonly SceneState state = new();
    /// <summary>
    /// Keyed by piece name. Key is the picture the sprite was drawn for, so a different key means a
    /// redraw; Pose is the last pose laid, and the next move animates from it.
    /// </summary>
    private readonly Dictionary<string, (SpriteVisual Sprite, string Key, PiecePose Pose)> visuals = new();
    /// <summary>
    /// Present only in the Words style; while it exists Layout does nothing, because the words
    /// object draws the scene itself.
    /// </summary>
    private IDesktopWords? words;
    /// <summary>
    /// Arms running a creep animation towards the song's end; Arm returns early for these when
    /// nothing new is asked, so the one-second refresh doesn't restart the creep.
    /// </summary>
    private readonly HashSet<Visual> creepingArms = [];
    /// <summary>
    /// Sprites running the endless spin; Move never writes their angle, so the spin keeps its
    /// phase, and Spinning pauses or resumes them.
    /// </summary>
    private readonly HashSet<Visual> spinners = [];
    /// <summary>
    /// Gives the track position for a moment in time; it returns 0 until the first Update replaces
    /// it.
    /// </summary>
    private Func<DateTimeOffset, double> positionAt = _ => 0;
    /// <summary>
    /// Reports whether the watched monitor is covered; its Changed callback re-shows the words and
    /// updates the live picture.
    /// </summary>
    private readonly DesktopCovered covered;
    private readonly DispatcherQueueTimer tick, settle, hideDone, reattach, nextLine, lyricsRest;
    /// <summary>
    /// shown is the scene's wanted visibility; isOn, hasMusic and allowed come from the last
    /// Update; playChanged holds only during one Apply.
    /// </summary>
    private bool shown, isOn, hasMusic, allowed, playChanged;
    /// <summary>
    /// Set after a piece fails to draw and cleared by the next success, so each run of failures is
    /// logged only once.
    /// </summary>
    private bool drawFailing;
    private AuraLyricsColumn? auraLyrics;
    private const int ExplorerTries = 3;
    // How many more times this window may put itself on the desktop layer after
    // Explorer restarts — Explorer takes a moment to come back with a desktop, and
    // the first attach there can land behind the wallpaper. Only ever set after a restart.
    private int explorerTries;
    /// <summary>
    /// True only while ToggleLyrics lays out a hide; during that layout the cover and caption wait
    /// for the lyrics to leave.
    /// </summary>
    private bool lyricsGoing;
    /// <summary>
    /// The Aura draw scale used by the last Layout; when it changes, the cover and caption
    /// crossfade to the sharper surface.
    /// </summary>
    private double laidDensity = 1;
    private bool lyricsFailing;
    private readonly ContainerVisual? host;
    private readonly MonitorInfo? hostMonitor;
    /// <summary>
    /// The progress bar and shadow drawn over each caption sprite, so later layouts can resize or
    /// re-time them.
    /// </summary>
    private readonly Dictionary<SpriteVisual, FillLine> fills = [];
    /// <summary>
    /// Crossfades still running, per sprite; EndFade finishes one and releases the brush it
    /// replaced.
    /// </summary>
    private readonly Dictionary<SpriteVisual, Fading> fading = new();
    /// <summary>
    /// The band a desktop clock occupies; pieces are pushed below it and the Aura cover shrinks to
    /// fit. Changes are set through SetClockBand.
    /// </summary>
    private double clockTop, clockBottom;
    /// <summary>
    /// The last parallax asked for; it is kept so a live picture made later starts at the same
    /// shift.
    /// </summary>
    private (Vector2 Fraction, float Growth) liveShift = (Vector2.Zero, 1);
    /// <summary>
    /// underLock mirrors the lock screen; coverFade asks the next Layout to crossfade changed art;
    /// stale marks art that changed while locked, which is then laid without a crossfade.
    /// </summary>
    private bool underLock, coverFade, stale;
    /// <summary>
    /// Read by each windowed Appear to pick the monitor; a hosted scene uses the host's monitor
    /// instead.
    /// </summary>
    public string MonitorChoice { get; set; } = "primary";

    /// <summary>
    /// Tracks the current song so that new art can be told apart as belonging to the same song or a
    /// new one.
    /// </summary>
    private readonly LiveCoverSong coverSong = new();
    /// <summary>
    /// The art key the last Layout drew with; it is compared with the current key to decide on a
    /// cover crossfade.
    /// </summary>
    private string laidArt = "";

    public bool Showing => shown;

    /// <summary>Whether nothing is still coming in: hidden, or shown and settled.</summary>
    public bool Settled => !shown || state.Settled;

    /// <summary>
    /// True only while shown on the monitor marked Primary; false when hidden or when no monitor
    /// has been picked.
    /// </summary>
    public bool ShowingOnMain => shown && (monitor?.Primary ?? false);

    /// <summary>How bright the bottom of the scene is, or null if it isn't shown.</summary>
    public double? BottomLuma
    {
        get
        {
            if (!shown) return null;
            // Words over a live picture: the picture's bottom luma is dimmed by the lyrics film,
            // e.g. a luma of 0.6 under a film of 0.25 gives 0.6 × 0.75 = 0.45.
            if (state.Style == DesktopStyle.Words && LivePicture is { } kind)
                return LiveCatalog.BottomLuma(kind) * (1 - LiveCatalog.LyricsFilmBottom(kind));
            // Every other case asks the taskbar backdrop helper, using the style, the live picture
            // being drawn (if any) and the lyrics backdrop setting.
            return TaskbarBackdrop.Scene(state.Style, live?.Drawing, LyricsLook.Backdrop(settingsNow?.LyricsBackdrop));
        }
    }

    public LiveSceneKind? LivePicture => live?.Pictured;

    internal AuraLyricsColumn? AuraColumn => auraLyrics;

    /// <summary>
    /// Sets up the shared services and creates all six timers on the queue, stopped. Nothing is
    /// shown until Update decides the scene should show.
    /// </summary>
    public DesktopSceneController(Graphics graphics, Fonts fonts, DispatcherQueue queue,
        HackFuse fuse, bool lyricsShown, Action<bool> rememberLyrics, LiveSupport? liveSupport = null)
    {
        g = graphics;
        this.fonts = fonts;
        this.queue = queue;
        c = graphics.Compositor;
        paint = new ScenePaint(graphics, fonts);
        this.fuse = fuse;
        this.rememberLyrics = rememberLyrics;
        this.liveSupport = liveSupport;
        state.LyricsShown = lyricsShown;

        // Repeats every second while Ticking allows it, re-laying the scene so that time-based
        // poses keep up with the track.
        tick = Timer(TimeSpan.FromSeconds(1), Refresh, repeating: true);
        // Skipped if the scene was hidden in the meantime; otherwise the scene is marked settled
        // and slides into its settled layout.
        settle = Timer(DesktopLayout.SettleDelay, () =>
        {
            if (!shown) return;
            state.Settled = true;
            Layout(DesktopLayout.Settle);
        });
        // Fires once the fade-out has run its length; Park then does the real detaching.
        hideDone = Timer(DesktopLayout.FadeOut, Park);
        // Shown: the window leaves its layer and goes through Appear again. shown is cleared first
        // because SetShown ignores a value that hasn't changed. Hidden: only listeners are told.
        reattach = Timer(TimeSpan.FromSeconds(2), () =>
        {
            if (shown)
            {
                Detach();
                shown = false;
                SetShown(true);
            }
            else LayerChanged?.Invoke();
        });
        // Its interval is set by PlanNextLine before each start; when it fires, the next lyric
        // line glides in.
        nextLine = Timer(TimeSpan.FromSeconds(1), () => Layout(DesktopLayout.LyricsGlide));
        // Waits for the lyrics toggle motion plus the fade-in delay; it then marks the lyrics
        // resting, and Aura re-lays at the resting density.
        lyricsRest = Timer(TimeSpan.FromSeconds(AuraLyricsMotion.Duration(DesktopLayout.LyricsToggle)) + AuraLyricsMotion.InDelay,
            () =>
            {
                state.LyricsResting = true;
                if (shown && state.Style == DesktopStyle.Aura && state.LyricsShown) Layout();
            });
        state.LiveFill = true;
        // Covering is watched on the queue; while shown, the words' visibility follows Seen, and
        // the live picture is always re-evaluated.
        covered = new(queue) { Changed = _ => Safely("covered", () =>
        {
            if (shown) words?.SetShown(Seen);
            UpdateLive();
        }) };
    }

    /// <summary>
    /// The live picture runs only when it has a stage, the scene is shown on a layer or in a
    /// live-capable host, the monitor is neither covered nor locked, and support reports the screen
    /// as seen.
    /// </summary>
    private bool LiveSeen => live is { HasStage: true } && shown && (onLayer || HostedLive) && Seen
                             && liveSupport is { ScreenSeen: true };

    private bool HostedLive => host is not null && liveSupport is not null;

    /// <summary>
    /// Pushes visibility and low-power mode to the live picture and reports this scene's visibility
    /// to the shared support; it does nothing without support. It is called after almost every
    /// state change.
    /// </summary>
    private void UpdateLive()
    {
        if (liveSupport is null) return;
        var seen = LiveSeen;
        live?.SetShown(seen);
        live?.SetLowPower(liveSupport.LowPower);
        liveSupport.Seen(this, seen);
    }

    public void LiveConditionsChanged() => Safely("live conditions", UpdateLive);

    /// <summary>Parallax for the scene's own live picture; a hosted scene leaves it alone.</summary>
    public void ShiftLive((Vector2 Fraction, float Growth) shift) => Safely("live parallax", () =>
    {
        liveShift = shift;
        if (host is null) live?.Shift(shift.Fraction, shift.Growth);
    });

    /// <summary>
    /// Key choice: Words uses the lyrics live scene; other styles use the host's scene when set,
    /// else the settings' scene. The picture actually drawn also depends on the licence status.
    /// </summary>
    private void ApplyLive()
    {
        if (live is null || settingsNow is not { } s) return;
        var key = state.Style == DesktopStyle.Words ? s.LyricsLiveScene : HostLiveScene ?? s.LiveScene;
        var asked = LiveCatalog.Parse(key);
        var drawn = LiveCatalog.Drawn(asked, licenceStatus);
        live.Apply(drawn,
            LiveCatalog.Reaction(s.LiveReaction), LiveCatalog.Speed(s.LiveSpeed));
        if (liveSupport is not null) live.SetPalette(liveSupport.PaletteOf(state.Art));
        // sameSong is false here, so a reapplied picture takes the cover as a fresh one.
        live.SetCover(state.Art, sameSong: false);
        TellWordsLive();
    }

    /// <summary>
    /// A windowed live scene still counts as held while the reattach timer runs, so the short gap
    /// between leaving and rejoining the layer is bridged.
    /// </summary>
    public bool HoldsLive => host is null && liveSupport is not null
        && state.Style == DesktopStyle.Live && (onLayer || reattach.IsRunning);

    public bool LiveDrawn => HoldsLive && onLayer && shown && live?.Drawing is not null;

    public Action? LayerChanged { get; set; }

    /// <summary>A visual shown on top of the scene's frame.</summary>
    public Visual? Guest
    {
        get => guest;
        set
        {
            // Removal errors from a disposed frame or a visual no longer parented are ignored.
            // With no frame yet the guest is only stored; Appear adds it once the frame exists.
            if (ReferenceEquals(value, guest)) return;
            if (guest is not null && frame is not null)
                try { frame.Children.Remove(guest); } catch (Exception ex) when (ex is ObjectDisposedException or ArgumentException) { }
            guest = value;
            if (guest is not null && frame is not null) frame.Children.InsertAtTop(guest);
        }
    }

    // A scene drawn inside a host's own visual tree, on the monitor the host gives.
    public DesktopSceneController(Graphics graphics, Fonts fonts, DispatcherQueue queue,
        ContainerVisual host, MonitorInfo monitor, bool lyricsShown, LiveSupport? liveSupport = null)
        : this(graphics, fonts, queue, new HackFuse(1, () => 0, _ => { }), lyricsShown, _ => { }, liveSupport)
    {
        // Set after the chained constructor; Appear then reuses this monitor instead of picking
        // one, and most window-only paths return early when host is set.
        this.host = host;
        this.hostMonitor = monitor;
    }

    /// <summary>
    /// Read by Apply only for a hosted scene; it takes the place of the settings' style.
    /// </summary>
    public DesktopStyle HostStyle { get; set; }
    public bool HostOn { get; set; }
    public string? HostLiveScene { get; set; }

    /// <summary>
    /// For a hosted scene this stands in for the clock band's top, and the band's bottom is taken
    /// as 0.
    /// </summary>
    public double HostTop { get; set; }

    public void SetClockBand(double top, double bottom) => Safely("clock band", () =>
    {
        if (host is not null) return;
        // Moves of less than half a unit on both edges are ignored, so jitter in the reported band
        // doesn't trigger a relayout.
        if (Math.Abs(top - clockTop) < 0.5 && Math.Abs(bottom - clockBottom) < 0.5) return;
        clockTop = top; clockBottom = bottom;
        if (!shown) return;
        Layout(DesktopLayout.Settle);
        // The catcher's rectangle depends on the band through ScenePieces.Room, so it is placed
        // again.
        PlaceCatcher();
    });

    public nint WindowHandle => window?.Handle ?? 0;
    public bool HasWindow => window is not null;

    public Action? Attached { get; set; }

    private void WatchCovered()
    {
        // Handle 0 stops the watch. Only a shown, windowed scene with words or a live picture on a
        // known monitor is watched.
        var handle = host is not null || !shown || (words is null && live is null) || monitor is null
            ? 0 : monitor.Handle;
        covered.Watch(handle);
    }

    /// <summary>
    /// Covered by another window or behind the lock screen; either one hides the words and pauses
    /// the live picture.
    /// </summary>
    private bool Seen => !covered.Covered && !underLock;

    /// <summary>
    /// The lock screen is up: the motion pauses and the words hide.
    /// </summary>
    public void UnderLock(bool up) => Safely("under needle lock", () =>
    {
        // Hosted scenes ignore the lock, and repeated reports of the same state do nothing.
        if (host is not null || up == underLock) return;
        underLock = up;
        if (shown) words?.SetShown(Seen);
        UpdateLive();
        if (up)
        {
            // No lyric turns and no arm keeps creeping while locked; the layout catches
            // up when the lock goes.
            nextLine.Stop();
            foreach (var a in creepingArms) a.StopAnimation("RotationAngleInDegrees");
            creepingArms.Clear();
            StopFills();
        }
        else if (shown) Layout();
        Ticking();
        Spinning();
    });

    /// <summary>
    /// One-shot timers stop themselves before running the action, so an action may start its own
    /// timer again; PlanNextLine does this inside a nextLine tick.
    /// </summary>
    private DispatcherQueueTimer Timer(TimeSpan interval, Action action, bool repeating = false)
    {
        var t = queue.CreateTimer();
        t.Interval = interval;
        t.IsRepeating = repeating;
        t.Tick += (_, _) =>
        {
            if (!repeating) t.Stop();
            Safely("timer", action);
        };
        return t;
    }

    // Nothing in here reaches a DispatcherQueue tick uncaught — an unhandled exception
    // there would end the process. All of this runs on the UI thread.
    private static void Safely(string what, Action action) => Guard.Run($"desktop scene: {what}", action);

    public DesktopStyle Style => state.Style;

    /// <summary>The device this scene is shown on, or empty if it isn't shown.</summary>
    public string Device => monitor?.Device ?? "";

    /// <summary>Whether the given screen point lies on the monitor this scene is shown on.</summary>
    public bool Shows(POINT point)
    {
        var m = monitor;
        return shown && m is not null && point.X >= m.Bounds.Left && point.X < m.Bounds.Right
            && point.Y >= m.Bounds.Top && point.Y < m.Bounds.Bottom;
    }

    public void ShowLyrics(bool on) => Safely("lyrics shown", () =>
    {
        // The state changes even while hidden, so the next Appear lays the lyrics as asked; only a
        // shown scene animates the toggle.
        if (state.LyricsShown == on) return;
        state.LyricsShown = on;
        if (!shown) return;
        ToggleLyrics();
        PlaceCatcher();
    });

    public void Update(NeedleSettings s, Track? track, Func<DateTimeOffset, double> position, bool music, bool licenceAllowed,
        string? licence = null)
        => Safely("update", () => Apply(s, track, position, music, licenceAllowed, licence));

    /// <summary>
    /// Everything about the track is compared with the previous track before state.Track is
    /// replaced, so the order of these steps matters.
    /// </summary>
    private void Apply(NeedleSettings s, Track? track, Func<DateTimeOffset, double> position, bool music, bool licenceAllowed,
        string? licence)
    {
        settingsNow = s;
        licenceStatus = licence;
        positionAt = position;
        // A host chooses the style itself; otherwise the settings do.
        var style = host is not null ? HostStyle : DesktopStyles.Parse(s.DesktopStyle);
        var restyle = style != state.Style;
        // A change of title, play state or duration re-lays the scene with the arm-lift spring.
        var relaid = track?.Title != state.Track?.Title
                     || track?.Playing != state.Track?.Playing
                     || track?.Duration != state.Track?.Duration;
        // Same song, play state flipped: Layout reads this to pick the Play/Pause spring for each
        // piece, and it is cleared again at the end of Apply.
        playChanged = track?.Title == state.Track?.Title && track?.Playing != state.Track?.Playing;

        // The lyric line showing before this update.
        var lyricsAtWas = state.Lyrics.Current(state.Position, state.Track?.Duration ?? 0);

        state.Track = track;
        coverSong.Song(track);
        // Sampled once here; Layout samples again itself, so the two can differ by the time in
        // between.
        state.Position = position(DateTimeOffset.Now);
        words?.SetTrack(track, position);
        isOn = host is not null ? HostOn : s.DesktopTurntable;
        hasMusic = music;
        allowed = licenceAllowed;
        // Showing ignores the "live always" setting for a hosted scene.
        var show = DesktopScenes.Shows(isOn, style, host is null && s.LiveAlways, hasMusic, allowed);

        if (restyle)
        {
            // The new style is stored before SetShown, so a scene that is just appearing builds it
            // directly; ChangeStyle rebuilds only a scene that was shown and stays shown.
            state.Style = style;
            if (shown && show) ChangeStyle();
        }
        SetShown(show);
        if (shown && !restyle && relaid)
            Layout(DesktopLayout.ArmLift);
        else if (shown && !restyle && state.Style == DesktopStyle.Aura && state.LyricsShown)
        {
            if (state.Lyrics.Current(state.Position, track?.Duration ?? 0) != lyricsAtWas)
                Layout(DesktopLayout.LyricsGlide);
            else PlanNextLine();
        }

        playChanged = false;
        // The tick, the words' live picture and the live picture's scene are brought in line after
        // every update, whether or not anything was laid.
        Ticking();
        WordsLive();
        ApplyLive();
    }

    /// <summary>
    /// Words with a live picture behind them: only when support can make pictures and the settings,
    /// for the words style the licence allows, want the picture behind.
    /// </summary>
    private bool WordsOverLive => state.Style == DesktopStyle.Words && liveSupport is { CanMake: true }
                                  && settingsNow is { } s
                                  && LyricsSeams.LiveBehind(s, DesktopLyricsWords.DesktopStyle(LyricsSeams.Drawn(s, licenceStatus)));

    private void WordsLive()
    {
        // Returns without side effects when the live picture already matches what is wanted; only
        // an actual make or drop re-watches covering and tells listeners the backdrop changed.
        if (!shown || styleLayer is null || words is null) return;
        var want = WordsOverLive;
        if (want && live is null) MakeLive();
        else if (!want && live is not null) DropLive();
        else return;
        WatchCovered();
        UpdateLive();
        TellWordsLive();
        BackdropChanged?.Invoke();
    }

    private void TellWordsLive()
    {
        if (words is DesktopLyricsWords w)
            w.LiveUnder = state.Style == DesktopStyle.Words ? LivePicture : null;
    }

    private void MakeLive()
    {
        // Needs a style layer, support and a monitor; the name given for a hosted scene carries a
        // different prefix than a windowed one.
        if (styleLayer is null || liveSupport is null || monitor is null) return;
        live = new DesktopLive(c, queue, liveSupport,
            host is null ? monitor.Device : $"needle lock, {monitor.Device}") { StageChanged = () =>
        {
            // The stage may change later, off this call; the handler is wrapped so an exception
            // there can't escape.
            Safely("live stage", () => { UpdateLive(); TellWordsLive(); BackdropChanged?.Invoke(); });
        } };
        // Behind the words.
        styleLayer.Children.InsertAtBottom(live.Root);
        ApplyLive();
        // The size is given twice: in DIPs from state, and in the monitor's pixels.
        live.Resize(state.Width, state.Height, monitor.Bounds.Width, monitor.Bounds.Height);
        // Only a windowed scene applies the remembered parallax.
        if (host is null) live.Shift(liveShift.Fraction, liveShift.Growth);
    }

    public Action? BackdropChanged { get; set; }

    public void SetArtwork(Artwork? art) => SetArtwork(art, state.Track);

    public void SetArtwork(Artwork? art, Track? song) => Safely("artwork", () =>
    {
        // Reference equality: handing in the same artwork object again does nothing.
        if (ReferenceEquals(art, state.Art)) return;
        // Asked before state.Art changes, so the song helper can compare against what was showing.
        var cover = coverSong.Cover(art != null, song);
        state.Art = art;
        words?.SetArtwork(art);
        if (live is not null && liveSupport is not null)
        {
            live.SetPalette(liveSupport.PaletteOf(art));
            live.SetCover(art, cover);
        }
        if (!shown) return;
        // The next Layout crossfades the pieces whose picture key carries the old or new art key.
        coverFade = true;
        // Behind the lock the change is laid when the lock lifts.
        if (!underLock) Layout(); else stale = true;
    });

    /// <summary>The full words, or empty when there aren't any.</summary>
    public void SetLyrics(SceneLyrics lyrics) => Safely("lyrics", () =>
    {
        state.Lyrics = lyrics;
        // Lyrics are stored even while hidden and are laid when the scene next shows.
        if (shown) Layout();
    });

    /// <summary>
    /// Where the cursor is, in absolute screen coordinates: laid out towards it once, then
    /// released again on the next turn of the queue.
    /// </summary>
    public void Landed(POINT point) => Safely("landing", () =>
    {
        // Only a windowed, shown scene on a known monitor reacts.
        if (window is null || monitor is null || !shown) return;
        var m = monitor;
        // Screen pixels become DIPs relative to the monitor: left 1920, scale 1.5 and x = 2220
        // give (2220 − 1920) / 1.5 = 200.
        state.Landing = new Vector2((float)((point.X - m.Bounds.Left) / m.Scale),
                                    (float)((point.Y - m.Bounds.Top) / m.Scale));
        Layout();
        // The landing is held for exactly one layout, then cleared on the next queue turn and laid
        // again with the landing spring.
        queue.TryEnqueue(() => Safely("landing", () =>
        {
            state.Landing = null;
            Layout(DesktopLayout.Landing);
        }));
    });

    private void SetShown(bool show)
    {
        // Repeated requests for the same visibility do nothing, which is why callers clear shown
        // when they need Appear to run again.
        if (show == shown) return;
        shown = show;
        if (show)
        {
            hideDone.Stop();
            try { Appear(); }
            catch (Exception ex)
            {
                Log.Error("desktop scene: showing", ex);
                // A failed Appear leaves the scene hidden, so a later show request tries again
                // from scratch.
                shown = false;
            }
        }
        else if (root is not null)
        {
            settle.Stop();
            nextLine.Stop();
            catcher?.Park();
            // Hiding only fades the root; the window leaves its layer when hideDone fires Park. A
            // new show before then stops hideDone and the fade is reversed.
            Fade(root, 0, DesktopLayout.FadeOut);
            hideDone.Start();
        }
        Ticking();
        Spinning();
        UpdateLive();
    }

    // A display came or went. Rebuild for it — the settings are already there, so a new
    // window comes out the way a fresh start would draw it.
    public void DisplayChanged() => Safely("display change", () =>
    {
        // A hidden or hosted scene waits for its next show to pick a monitor.
        if (!shown || window is null) return;
        Detach();
        // Cleared so SetShown runs Appear, which picks the monitor again and re-attaches the same
        // window to it.
        shown = false;
        SetShown(true);
    });

    // The wallpaper changed under the window: the window is let go and made again.
    // Returns the bounds of the monitor the scene was on.
    public RECT? WallpaperChanged()
    {
        RECT? stepped = null;
        Safely("wallpaper change", () =>
        {
            // Without a window it returns null and nothing changes.
            if (window is null) return;
            Log.Info("desktop scene: the wallpaper changed — out of explorer's way, back in a moment");
            var bounds = monitor?.Bounds;
            Detach();
            var gone = window;
            // WindowLost clears the window field first, so the Lost callback posted when the old
            // window goes finds another window and does nothing.
            WindowLost();
            try { gone.Dispose(); }
            catch (Exception ex) { Log.Warn($"desktop scene: letting go of the window ({ex.Message})"); }
            // Only set when the whole step succeeded; a caller gets null if something threw on the
            // way.
            stepped = bounds;
        });
        return stepped;
    }

    // Explorer restarted: a window left on the old desktop is made again, and one that
    // landed behind the wallpaper tries the desktop layer again a moment later.
    // Returns whether the scene will move.
    public bool ExplorerRestarted()
    {
        var moves = false;
        Safely("explorer restarted", () =>
        {
            // Only a windowed scene currently on a layer is concerned.
            if (host is not null || window is null || !onLayer) return;
            if (DesktopLayerHost.Orphaned(window.Handle, layer))
            {
                Log.Info($"desktop scene: explorer restarted and the window stayed on its old desktop ({layer}) — back on the new one in a moment");
                moves = true;
                var gone = window;
                WindowLost();
                // Up to three further reattaches may follow if the new desktop isn't ready and the
                // window lands behind the wallpaper.
                explorerTries = ExplorerTries;
                // WindowLost has already started the reattach timer; when it fires, the scene is
                // still shown and Appear builds a fresh window.
                gone.Abandon();
            }
            else if (layer == DesktopLayer.WallpaperBehind && !fuse.Blown && !reattach.IsRunning)
            {
                Log.Info("desktop scene: explorer is back — the desktop layer tried again in a moment");
                moves = true;
                // One try only: the reattach happens now and is not repeated by AfterExplorer
                // unless a restart sets more.
                explorerTries = 1;
                reattach.Start();
            }
        });
        return moves;
    }

    /// <summary>After a restart, a window that landed behind the wallpaper tries again while
    /// tries are left.</summary>
    private void AfterExplorer()
    {
        if (explorerTries <= 0) return;
        if (layer == DesktopLayer.WallpaperBehind && !fuse.Blown)
        {
            explorerTries--;
            Log.Info("desktop scene: explorer's new desktop isn't ready yet — at the bottom for now, tried again in a moment");
            reattach.Start();
        }
        else explorerTries = 0;
    }

    /// <summary>
    /// The window is gone: everything drawn into it is let go, and the scene is attached
    /// again a moment later.
    /// </summary>
    private void WindowLost()
    {
        window = null;
        onLayer = false;
        catcher?.Park();
        words?.Dispose();
        words = null;
        DropLive();
        // Watching stops until WatchCovered runs again after the next build.
        covered.Watch(0);
        if (guest is not null && frame is not null)
            try { frame.Children.Remove(guest); } catch (Exception ex) when (ex is ObjectDisposedException or ArgumentException) { }
        try { target?.Dispose(); } catch (Exception) { }  // the compositor is being dismantled from under it
        target = null; frame = null; root = null; styleLayer = null;
        visuals.Clear();
        // This scene owns the Aura lyrics column, so it is disposed here, not just dropped.
        TakeColumn()?.Dispose();
        fading.Clear();
        fills.Clear();
        spinners.Clear();
        creepingArms.Clear();
        reattach.Start();
    }

    private void Appear()
    {
        // The monitor is picked afresh on every windowed Appear, so a changed MonitorChoice or
        // display takes effect here.
        var m = hostMonitor ?? Monitors.Pick(MonitorChoice);
        monitor = m;
        // The scene is laid in DIPs: a 3840 × 2160 monitor at scale 2 gives a 1920 × 1080 scene.
        state.Width = m.Bounds.Width / m.Scale;
        state.Height = m.Bounds.Height / m.Scale;
        state.Settled = false;
        state.Landing = null;

        if (host is not null)
        {
            // A hosted root is made once and kept across hides, reused on each appearance.
            if (root is null)
            {
                root = c.CreateContainerVisual();
                host.Children.InsertAtTop(root);
            }
            root.Size = new Vector2((float)state.Width, (float)state.Height);
            root.Opacity = 0;
            // A hosted scene skips the settle wait and lays its settled poses straight away.
            state.Settled = true;
            BuildStyle();
            Fade(root, 1, DesktopLayout.FadeIn);
            // The host takes care of the rest.
            return;
        }

        if (window is null)
        {
            // The window and its visual tree are made only once and reused across detaches and
            // reattaches; they are rebuilt only after WindowLost.
            var made = new SceneWindow();
            // Loss is handled on the queue and only if this window is still the current one, so a
            // replaced window's late report is ignored.
            made.Lost = () => queue.TryEnqueue(() => Safely("window lost", () =>
            {
                if (ReferenceEquals(window, made)) WindowLost();
            }));
            window = made;
            frame = c.CreateContainerVisual();
            root = c.CreateContainerVisual();
            frame.Children.InsertAtBottom(root);
            if (guest is not null) frame.Children.InsertAtTop(guest);
            target = CompositionHost.Attach(c, window.Handle, frame);
        }
        // Attached on every appearance, to the picked monitor's bounds; the layer it lands on is
        // kept for Detach and the catcher.
        layer = DesktopLayerHost.Attach(window.Handle, m.Bounds, fuse, false);
        window.Bottom = layer == DesktopLayer.WallpaperBehind;
        onLayer = true;
        AfterExplorer();

        // The frame is sized in monitor pixels while the root is scaled by the monitor scale, so
        // children laid in DIPs fill it exactly.
        frame!.Size = new Vector2(m.Bounds.Width, m.Bounds.Height);
        root!.Size = new Vector2(m.Bounds.Width, m.Bounds.Height);
        root.Scale = new Vector3((float)m.Scale, (float)m.Scale, 1);
        root.Opacity = 0;

        BuildStyle();

        Fade(root, 1, DesktopLayout.FadeIn);
        // Reset each time because ChangeStyle may have left a different settle interval on this
        // timer.
        settle.Interval = DesktopLayout.SettleDelay;
        settle.Start();
        PlaceCatcher();
        Attached?.Invoke();
        UpdateLive();
        LayerChanged?.Invoke();
    }

    /// <summary>The scene has faded out: the window leaves the desktop layer and the motion
    /// stops.</summary>
    private void Park()
    {
        // Shown again while fading: Park must leave the window where it is.
        if (shown) return;
        Detach();
        // A parked scene no longer needs Explorer retries, and the next Appear starts unsettled.
        explorerTries = 0;
        state.Settled = false;
        foreach (var a in creepingArms) a.StopAnimation("RotationAngleInDegrees");
        creepingArms.Clear();
        StopFills();
        DropLive();
        LayerChanged?.Invoke();
    }

    private void DropLive()
    {
        if (live is null) return;
        // Removal errors from a disposed or already-removed visual are ignored so the live picture
        // is still disposed.
        try { styleLayer?.Children.Remove(live.Root); }
        catch (Exception ex) when (ex is ObjectDisposedException or ArgumentException) { }
        live.Dispose();
        live = null;
        UpdateLive();
        // Support is told explicitly, since UpdateLive has nothing left to report once the live
        // picture is gone.
        liveSupport?.Seen(this, false);
        TellWordsLive();
    }

    /// <summary>
    /// Takes the window off its desktop layer and stops the words, catcher and cover watch; the
    /// window and its visuals are kept for the next attach.
    /// </summary>
    private void Detach()
    {
        catcher?.Park();
        if (window is not null) DesktopLayerHost.Detach(window.Handle, layer);
        onLayer = false;
        words?.SetShown(false);
        UpdateLive();
        covered.Watch(0);
    }

    /// <summary>
    /// A new scene in the same window: the old one's pictures fade out while the new ones
    /// build.
    /// </summary>
    private void BuildStyle()
    {
        // The old style layer stays in the tree while the new one is built above it.
        if (root is null) return;
        var old = styleLayer;
        styleLayer = c.CreateContainerVisual();
        root.Children.InsertAtTop(styleLayer);
        // Clearing the map makes the next Layout build fresh sprites in the new layer; the old
        // ones stay in the old layer until it is released.
        visuals.Clear();
        // Taken now but disposed only after the old layer has faded, so the old lyrics stay
        // visible during the crossfade.
        var oldLyrics = TakeColumn();
        fading.Clear();
        fills.Clear();
        // A style change settles the lyrics rather than gliding them.
        state.LyricsResting = true;
        lyricsRest.Stop();
        spinners.Clear();
        creepingArms.Clear();
        words?.Dispose();
        words = null;

        // The live picture isn't crossfaded: it is removed from the old layer and disposed, and a
        // new one is made if the style needs one.
        if (live is not null)
        {
            try { old?.Children.Remove(live.Root); }
            catch (Exception ex) when (ex is ObjectDisposedException or ArgumentException) { }
            live.Dispose();
            live = null;
        }
        if (state.Style == DesktopStyle.Words && DesktopWords.Factory is { } factory)
        {
            // The live picture is made first and goes to the bottom of the layer, so the words
            // added next sit above it.
            if (WordsOverLive) MakeLive();
            words = factory(g);
            words.Resize(state.Width, state.Height);
            words.SetArtwork(state.Art);
            words.SetTrack(state.Track, positionAt);
            if (words.Root is Visual v) styleLayer.Children.InsertAtTop(v);
            TellWordsLive();
        }
        else if (state.Style == DesktopStyle.Live && liveSupport is not null
                 && (host is null || HostedLive))
        {
            MakeLive();
        }
        else if (state.Style != DesktopStyle.Live)
            Layout();

        // Covering, the words' visibility and live visibility are re-evaluated for whatever the
        // new style made.
        WatchCovered();
        words?.SetShown(Seen);
        UpdateLive();

        if (old is not null)
        {
            Fade(old, 0, DesktopLayout.StyleFade);
            // A one-shot timer removes and releases the old layer once its fade has run.
            Timer(DesktopLayout.StyleFade, () =>
            {
                oldLyrics?.Dispose();
                root?.Children.Remove(old);
                Release(old);
            }).Start();
            // The new layer starts transparent and fades in over the same time, so the two styles
            // crossfade.
            styleLayer.Opacity = 0;
            Fade(styleLayer, 1, DesktopLayout.StyleFade);
        }
        else oldLyrics?.Dispose();
        PlaceCatcher();
    }

    /// <summary>The settings say a different style: the scene is rebuilt in the same window.
    /// A hosted scene is settled at once; a windowed one settles after a wait.</summary>
    private void ChangeStyle()
    {
        // A windowed scene is unsettled again and settles after the longer after-style delay; a
        // hosted one stays settled.
        state.Settled = host is not null;
        BuildStyle();
        settle.Stop();
        if (host is null)
        {
            settle.Interval = DesktopLayout.SettleAfterStyle;
            settle.Start();
        }
        LayerChanged?.Invoke();
    }

    /// <summary>
    /// Syncs the sprites to the pieces of the current state; spring chooses how changes move, and
    /// with no spring they jump.
    /// </summary>
    private void Layout(Spring? spring = null)
    {
        // Nothing is laid before a style layer and monitor exist, while a words object draws the
        // scene, or in the Live style.
        if (styleLayer is null || monitor is null || words is not null || state.Style == DesktopStyle.Live) return;
        state.Position = positionAt(DateTimeOffset.Now);

        // A change laid while the lock was up is laid without a crossfade.
        var stale = this.stale;
        // The flag is consumed here: only the first layout after the lock skips the crossfade.
        this.stale = false;
        var artNow = state.Art?.Key ?? "";
        var artWas = this.laidArt;
        // A cover crossfade needs a pending art change, no lock in between, and an art key that
        // really differs from the last one laid.
        var coverFade = this.coverFade && !stale && artNow != artWas;
        this.coverFade = false;
        this.laidArt = artNow;

        // Only Aura varies the draw density, with lyrics shown and resting; every other style
        // draws at 1.
        var density = state.Style == DesktopStyle.Aura
            ? DesktopLayout.AuraDrawScale(state.LyricsShown, state.LyricsResting) : 1.0;
        var mipChanged = density != laidDensity;
        laidDensity = density;

        var pieces = ScenePieces.For(state, paint, key => Strings.Get(key, null));
        var seen = new HashSet<string>();
        // The sprite of the previous piece; a new sprite is inserted just above it, so the z-order
        // follows the order of the pieces.
        Visual? front = null;
        foreach (var piece in pieces)
        {
            seen.Add(piece.Name);
            // The piece's pose for this state is pushed below the clock band (the host's top for a
            // hosted scene) and then snapped to the monitor's pixels.
            var pose = ScenePieces.Snapped(piece,
                ScenePieces.Below(piece, ScenePieces.Pose(piece, state), state,
                    host is not null ? HostTop : clockTop,
                    host is not null ? 0 : clockBottom), monitor.Scale);

            var lyrics = piece.Name == "lyrics" && state.Style == DesktopStyle.Aura;
            // The Aura lyrics' key carries only its size, so the column is rebuilt when the size
            // changes, not when the words change.
            var key = lyrics ? $"aura-lyrics|{piece.Width:F2}|{piece.Height:F2}" : piece.Key;

            var drew = false;
            // A missing sprite or a changed key means a new picture; an existing sprite is kept
            // and only its brush is replaced.
            if (!visuals.TryGetValue(piece.Name, out var built) || built.Key != key)
            {
                // For a name not in the map, built is the default tuple, so Sprite is null and a
                // new sprite is made.
                var node = built.Sprite ?? c.CreateSpriteVisual();

                try
                {
                    if (lyrics)
                        NewColumn(node, piece);
                    // The art changed since this piece was drawn: a short crossfade.
                    else if (coverFade && built.Sprite is not null
                             && ((artWas.Length > 0 && built.Key.Contains(artWas, StringComparison.Ordinal))
                                 || (artNow.Length > 0 && key.Contains(artNow, StringComparison.Ordinal))))
                        DrawFading(node, piece, DesktopLayout.CoverFade);
                    // A density change: the cover and captions crossfade to the sharper surface.
                    else if (mipChanged && built.Sprite is not null
                             && (piece.Name is "cover" or "caption"))
                        DrawFading(node, piece, DesktopLayout.SharpenFade);
                    else Draw(node, piece);
                    drawFailing = false;
                }
                // One piece couldn't be drawn: the scene keeps what it has. Logged once per
                // run of failures.
                catch (Exception e)
                {
                    if (!drawFailing) Log.Error($"desktop scene: drawing {piece.Name}", e);
                    drawFailing = true;
                }

                if (built.Sprite is null)
                {
                    // The first new sprite goes to the bottom of the layer, each later one just
                    // above the previous piece.
                    if (front is null) styleLayer.Children.InsertAtBottom(node);
                    else styleLayer.Children.InsertAbove(node, front);
                    // New sprites take their pose directly; only the lyrics, given a spring, glide
                    // in.
                    Set(node, pose);
                    if (piece.Spins)
                    {
                        Spin(node);
                        spinners.Add(node);
                    }
                    // A negative Drift index means the piece doesn't drift; drifting pieces have
                    // their offset driven by an expression and are never moved.
                    if (piece.Drift >= 0) Drift(node, piece.Drift);
                    if (piece.Name == "lyrics" && spring is not null)
                    {
                        LyricsIn(node, pose, spring.Value);
                        drew = true;
                    }
                }

                // A new sprite records its final pose; an existing one keeps its old pose so the
                // move below animates from it.
                visuals[piece.Name] = (node, key, built.Sprite is null ? pose : built.Pose);
                built = visuals[piece.Name];
            }

            if (!built.Pose.Equals(pose))
            {
                // On a Play/Pause change, pieces with their own spring use it and all others fall
                // back to the spring asked for.
                var play = playChanged ? PlaySpring(piece.Name) : null;
                var chosen = play ?? spring;
                if (piece.Name is "arm" or "arm-shadow")
                    Arm(built.Sprite, built.Pose, pose, chosen);
                else if (piece.Drift < 0)
                    // While the lyrics are leaving, the cover and caption wait for them.
                    Move(built.Sprite, built.Pose, pose, chosen,
                        piece.Name, lyricsGoing && piece.Name is "cover" or "caption"
                            ? AuraLyricsMotion.CoverAfterOut : TimeSpan.Zero);
                visuals[piece.Name] = (built.Sprite, built.Key, pose);
            }
            else if (piece.Name is "arm" or "arm-shadow" && spring is not null)
                Arm(built.Sprite, pose, pose);

            // The caption's progress fill is checked on every layout, even when nothing else about
            // the caption changed.
            if (piece.Name == "caption") Fill(built.Sprite, piece);

            if (lyrics)
            {
                try
                {
                    // The column is told the current line and whether to animate; drew says the
                    // sprite has just glided in, so the column needn't animate again.
                    auraLyrics?.Show(state.Lyrics, state.Lyrics.Current(state.Position, state.Track?.Duration ?? 0),
                        spring is not null, drew);
                    lyricsFailing = false;
                }
                catch (Exception e)
                {
                    if (!lyricsFailing) Log.Error("desktop scene: the aura's lyrics", e);
                    lyricsFailing = true;
                }
            }

            front = built.Sprite;
        }

        // Pieces not present this time leave: the lyrics slide out with a spring, everything else
        // fades for 0.35 s.
        foreach (var gone in visuals.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            var (sprite, _, pose) = visuals[gone];
            var fade = TimeSpan.FromSeconds(0.35);
            if (gone == "lyrics" && spring is not null) fade = LyricsOut(sprite, pose, spring.Value);
            else Fade(sprite, 0, fade);
            // The lyrics' column leaves with its sprite.
            var column = gone == "lyrics" ? TakeColumn() : null;
            // Removed and released 0.05 s after its fade ends; the maps forget it at once, so a
            // piece of the same name returning meanwhile is built fresh.
            Timer(fade + TimeSpan.FromSeconds(0.05), () =>
            {
                column?.Dispose();
                styleLayer?.Children.Remove(sprite);
                Release(sprite);
            }).Start();
            fading.Remove(sprite);
            fills.Remove(sprite);
            visuals.Remove(gone);
        }

        // New spinners start in the right paused or running state, and the next lyric line is
        // planned from the fresh position.
        Spinning();
        PlanNextLine();
    }

    /// <summary>The spring that moves a piece into its new place on Play/Pause.</summary>
    private static Spring? PlaySpring(string piece) => piece switch
    {
        "arm" or "arm-shadow" => DesktopLayout.ArmLift,
        "disc" or "disc-label" or "disc-dot" => DesktopLayout.RecordSlide,
        "cover" => DesktopLayout.CoverPause,
        _ => null,
    };

    /// <summary>A new song's lyrics: the incoming paragraph glides in from the side and
    /// fades in after a short delay.</summary>
    private void LyricsIn(Visual v, PiecePose pose, Spring spring)
    {
        // The start is 60 × K units to the right and transparent; K comes from the scene state.
        var from = pose with { Position = pose.Position + new Vector2((float)(60 * state.K), 0), Opacity = 0 };
        Set(v, from);
        // Moved with opacity 0 at both ends, so Move itself starts no fade; FadeFrom below runs
        // the opacity with its own curve and delay.
        Move(v, from, pose with { Opacity = 0 }, spring, "lyrics", AuraLyricsMotion.InDelay);
        FadeFrom(v, 0, (float)pose.Opacity, AuraLyricsMotion.InFade,
            c.CreateCubicBezierEasingFunction(new Vector2(0, 0), new Vector2(0.58f, 1)),
            AuraLyricsMotion.InDelay);
    }

    private TimeSpan LyricsOut(Visual w, PiecePose pose, Spring spring)
    {
        // Slides 60 × K units to the right while fading out from its current opacity.
        var target = pose with { Position = pose.Position + new Vector2((float)(60 * state.K), 0) };
        Move(w, pose, target, spring, "lyrics");
        FadeFrom(w, null, 0, AuraLyricsMotion.OutFade,
            c.CreateCubicBezierEasingFunction(new Vector2(0.42f, 0), new Vector2(1, 1)),
            TimeSpan.Zero);
        // The fade length is returned so the caller removes the sprite only after it.
        return AuraLyricsMotion.OutFade;
    }

    /// <summary>One column per lyrics sprite while it's shown, laid for the column's width.</summary>
    private void NewColumn(SpriteVisual v, ScenePiece piece)
    {
        // At most one column exists: the previous one is disposed before its replacement is made.
        TakeColumn()?.Dispose();
        var fit = DesktopLayout.AuraLyrics(state.Width, state.Height);
        // The column is centred in the piece: a 500-unit piece with a 440-unit fit gets an offset
        // of 30.
        auraLyrics = new AuraLyricsColumn(c, queue, paint, Picture, key => Strings.Get(key, null), v, state.K,
            fit.Width, fit.Height, (piece.Width - fit.Width) / 2, monitor!.Scale);
    }

    /// <summary>Ownership of the column passes here (null if there is none): whoever takes
    /// it disposes it.</summary>
    private AuraLyricsColumn? TakeColumn()
    {
        var column = auraLyrics;
        auraLyrics = null;
        return column;
    }

    /// <summary>Asks for the next lyric line to glide in shortly before its time, while the
    /// track plays.</summary>
    private void PlanNextLine()
    {
        nextLine.Stop();
        if (!shown || underLock || state.Style != DesktopStyle.Aura || !state.LyricsShown
            || !state.Playing || state.Lyrics.Status != SceneLyricsStatus.Synced) return;
        var at = positionAt(DateTimeOffset.Now);
        var current = state.Lyrics.Current(at, state.Track?.Duration ?? 0);
        // On the last line there is nothing to plan.
        if (current + 1 >= state.Lyrics.Lines.Count) return;
        var cue = state.Lyrics.Lines[current + 1].Time;
        // Fires 0.15 s before the next line's time: at 10.0 s with the next line at 12.0 s, the
        // wait is 1.85 s and the interval 1.86 s.
        var wait = cue - 0.15 - at;
        // A line already due gives a negative wait and fires after 0.02 s; very long gaps are
        // capped at an hour.
        nextLine.Interval = TimeSpan.FromSeconds(Math.Clamp(wait + 0.01, 0.02, 3600));
        nextLine.Start();
    }

    /// <summary>Gives the sprite a fresh picture; the old brush is released once replaced.</summary>
    private void Draw(SpriteVisual v, ScenePiece piece)
    {
        // Any running crossfade is finished first, so its completion can't later put an older
        // picture back.
        EndFade(v);
        var brush = Picture(piece);
        var old = v.Brush;
        v.Brush = brush;
        Release(old);
        Place(v, piece);
        v.CenterPoint = Vector3.Zero;
    }

    /// <summary>Size and anchor from the piece's own rules, laid on the pixel grid unless the
    /// piece caps its pixels.</summary>
    private void Place(SpriteVisual v, ScenePiece piece)
    {
        // Pieces with a pixel cap keep their exact size; others are rounded to whole device pixels
        // at their density.
        var density = Density(piece);
        var size = piece.MaxPixels is not null
            ? new Vector2((float)piece.Width, (float)piece.Height)
            : new Vector2((float)PixelGrid.SpriteDips(piece.Width, density),
                (float)PixelGrid.SpriteDips(piece.Height, density));
        v.Size = size;
        // The anchor is normalised: a 200 × 100 sprite anchored at (100, 50) gets (0.5, 0.5).
        v.AnchorPoint = new Vector2(piece.Anchor.X / size.X, piece.Anchor.Y / size.Y);
    }

    /// <summary>When the new picture is the same size as what's laid, the old one crossfades
    /// into it; otherwise it is an ordinary change.</summary>
    private void DrawFading(SpriteVisual v, ScenePiece piece, TimeSpan duration)
    {
        // A size change of more than 1.5 device pixels can't crossfade cleanly, so the picture is
        // simply replaced.
        if (v.Brush is null
            || Math.Abs(v.Size.X - piece.Width) * monitor!.Scale > 1.5
            || Math.Abs(v.Size.Y - piece.Height) * monitor.Scale > 1.5) { Draw(v, piece); return; }
        var btm = Picture(piece);
        EndFade(v);
        Place(v, piece);
        var batch = c.CreateScopedBatch(CompositionBatchTypes.Animation);
        var fadeValues = c.CreateScalarKeyFrameAnimation();
        fadeValues.InsertKeyFrame(0, 0);
        fadeValues.InsertKeyFrame(1, 1, c.CreateCubicBezierEasingFunction(new Vector2(0.42f, 0), new Vector2(0.58f, 1)));
        fadeValues.Duration = duration;

        // A cross-fade effect blends the two surfaces where available; otherwise the new
        // picture fades in on a child sprite over the old one.
        var factory = CrossFadeEffect.Factory(c);
        // Effect path: the sprite's brush becomes a blend of the old and new surfaces whose weight
        // runs from 0 to 1.
        if (factory is not null && v.Brush is CompositionSurfaceBrush old)
        {
            var effect = factory.CreateBrush();
            effect.SetSourceParameter("a", old);
            effect.SetSourceParameter("b", btm);
            effect.Properties.InsertScalar("Fade.Weight", 0);
            v.Brush = effect;
            effect.StartAnimation("Fade.Weight", fadeValues);
            fading[v] = new() { Picture = btm, Blend = effect, Old = old };
        }
        else
        {
            // Fallback: a child sprite fills the parent and fades the new picture in over the old
            // brush.
            var over = c.CreateSpriteVisual();
            over.RelativeSizeAdjustment = Vector2.One;
            over.Brush = btm;
            over.Opacity = 0;
            v.Children.InsertAtBottom(over);
            over.StartAnimation("Opacity", fadeValues);
            fading[v] = new() { Picture = btm, Top = over };
        }
        batch.End();
        // Only the fade this batch started is ended here.
        batch.Completed += (_, _) => Safely("cover fade", () =>
        {
            // A later fade on the same sprite records a different picture, so this completion only
            // ends its own fade.
            if (fading.TryGetValue(v, out var front) && ReferenceEquals(front.Picture, btm)) EndFade(v);
        });
    }

    /// <summary>
    /// Finishes a crossfade at once: the new picture becomes the sprite's brush, the blend or
    /// overlay is removed, and the replaced brush is released.
    /// </summary>
    private void EndFade(SpriteVisual v)
    {
        if (!fading.Remove(v, out var f)) return;
        // On the effect path the old surface brush is kept in the record; on the overlay path it
        // is still the sprite's brush.
        var old = f.Old ?? v.Brush;
        v.Brush = f.Picture;
        if (f.Top is not null)
        {
            f.Top.Brush = null;
            f.Top.StopAnimation("Opacity");
            v.Children.Remove(f.Top);
            f.Top.Dispose();
        }
        if (f.Blend is not null)
        {
            f.Blend.StopAnimation("Fade.Weight");
            f.Blend.Dispose();
        }
        Release(old);
    }

    /// <summary>The monitor's scale times the piece's density, capped by the piece's
    /// maximum pixel count.</summary>
    private double Density(ScenePiece piece)
    {
        var density = monitor!.Scale * piece.Density;
        if (piece.MaxPixels is { } cap)
            density = Math.Min(density, cap / Math.Max(piece.Width, piece.Height));
        return density;
    }

    /// <summary>One picture at a piece's size, as a surface brush drawn at the piece's
    /// density with grayscale text antialiasing.</summary>
    private CompositionSurfaceBrush Picture(ScenePiece piece)
    {
        var density = Density(piece);
        var size = new Vector2(PixelGrid.SurfacePixels(piece.Width, density),
            PixelGrid.SurfacePixels(piece.Height, density));
        var surface = g.Surface(size, ctx =>
        {
            // The context's translation is divided by the density so that, once the DPI is raised
            // to 96 × density, the same offset still lands on the same pixels.
            var origin = ctx.Transform.Translation / (float)density;
            ctx.Dpi = new Size((float)(96 * density), (float)(96 * density));
            ctx.Transform = Matrix3x2.CreateTranslation(origin);
            var t = ctx.TextAntialiasMode;
            ctx.TextAntialiasMode = TextAntialiasMode.Grayscale;
            // The previous antialias mode is restored even if painting throws.
            try { piece.Paint(ctx); }
            finally { ctx.TextAntialiasMode = t; }
        }, nameof(DesktopSceneController));
        var brush = c.CreateSurfaceBrush(surface);
        brush.Stretch = CompositionStretch.Fill;
        return brush;
    }

    /// <summary>Lets go of a surface and anything built around it: a brush's surface, both
    /// sources of a crossfade, and a visual's children and brush.</summary>
    internal static void Release(CompositionObject? o)
    {
        try
        {
            switch (o)
            {
                case CompositionSurfaceBrush brush:
                    (brush.Surface as IDisposable)?.Dispose();
                    brush.Dispose();
                    break;
                case CompositionEffectBrush effect:
                    Release(effect.GetSourceParameter("a"));
                    Release(effect.GetSourceParameter("b"));
                    effect.Dispose();
                    break;
                case SpriteVisual sprite:
                    foreach (var child in sprite.Children.ToList()) Release(child);
                    Release(sprite.Brush);
                    sprite.Dispose();
                    break;
                case ContainerVisual container:
                    foreach (var child in container.Children.ToList()) Release(child);
                    container.Dispose();
                    break;
            }
        }
        catch (Exception e) { Log.Warn($"desktop scene: letting a picture go: {e.Message}"); }
    }

    /// <summary>
    /// Applies a pose at once, with no animation: position, rotation, uniform scale and opacity.
    /// </summary>
    private static void Set(Visual v, PiecePose p)
    {
        v.Offset = new Vector3(p.Position, 0);
        v.RotationAngleInDegrees = (float)p.Rotation;
        v.Scale = new Vector3((float)p.Scale, (float)p.Scale, 1);
        v.Opacity = (float)p.Opacity;
    }

    /// <summary>Drawn from a spring: key frames sampled across the settle time, capped at
    /// three seconds.</summary>
    private void Move(Visual v, PiecePose from, PiecePose to, Spring? spring, string name,
        TimeSpan delay = default)
    {
        if (spring is null)
        {
            // A spinning record keeps its phase: its angle isn't set.
            if (!spinners.Contains(v)) { Set(v, to); return; }
            v.Offset = new Vector3(to.Position, 0);
            v.Scale = new Vector3((float)to.Scale, (float)to.Scale, 1);
            v.Opacity = (float)to.Opacity;
            return;
        }

        var curve = spring.Value;
        // Settle time is capped at 3 s, so a soft spring can't leave a piece moving for long.
        var duration = Math.Min(curve.SettleTime(1, 0), 3);
        var linear = c.CreateLinearEasingFunction();

        var offset = c.CreateVector3KeyFrameAnimation();
        var rotation = c.CreateScalarKeyFrameAnimation();
        var scale = c.CreateVector3KeyFrameAnimation();
        const int steps = 60;
        for (var i = 0; i <= steps; i++)
        {
            var t = duration * i / steps;
            var p = (float)(1 + curve.At(t, -1, 0).Item1);   // 0 → 1, overshooting a little
            var frame = i / (float)steps;
            offset.InsertKeyFrame(frame, new Vector3(Vector2.Lerp(from.Position, to.Position, p), 0), linear);
            rotation.InsertKeyFrame(frame, (float)(from.Rotation + (to.Rotation - from.Rotation) * p), linear);
            var s = (float)(from.Scale + (to.Scale - from.Scale) * p);
            scale.InsertKeyFrame(frame, new Vector3(s, s, 1), linear);
        }
        foreach (var a in new KeyFrameAnimation[] { offset, rotation, scale })
        {
            a.Duration = TimeSpan.FromSeconds(duration);
            a.DelayTime = delay;
            // The start value holds during the delay, so a delayed piece doesn't jump to its
            // target early.
            a.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
        }

        v.StartAnimation("Offset", offset);
        // A spinning record keeps its phase across a change.
        if (from.Rotation != to.Rotation && !spinners.Contains(v)) v.StartAnimation("RotationAngleInDegrees", rotation);
        v.StartAnimation("Scale", scale);
        // Opacity changes get a plain fade, longer for the caption, rather than the spring curve.
        if (from.Opacity != to.Opacity)
            Fade(v, to.Opacity, name == "caption" ? DesktopLayout.CaptionFade : TimeSpan.FromSeconds(0.3));

        // The targets are also written directly so reads of these properties give the end pose.
        v.Offset = new Vector3(to.Position, 0);
        v.Scale = new Vector3((float)to.Scale, (float)to.Scale, 1);
        if (!spinners.Contains(v)) v.RotationAngleInDegrees = (float)to.Rotation;
    }

    /// <summary>The arm creeps along its groove while the track plays: an optional spring
    /// into place, then linearly on to the song's end angle over the remaining time. When
    /// nothing plays and there is no spring, the arm sits where its pose says.</summary>
    private void Arm(Visual v, PiecePose from, PiecePose to, Spring? spring = null)
    {
        v.Offset = new Vector3(to.Position, 0);

        // Creeping only while playing, settled, on a track with a known duration, and not locked.
        var creeping = state.Playing && state.Settled && state.Track is { Duration: > 0 } && !underLock;

        var duration = spring?.SettleTime(1, 0) is { } s ? Math.Min(s, 3) : 0;
        // An arm already creeping with no new spring keeps its animation, so the one-second
        // refresh doesn't restart it.
        if (creeping && duration == 0 && creepingArms.Contains(v)) return;

        if (creeping) creepingArms.Add(v); else creepingArms.Remove(v);

        // Nothing to animate — the arm sits at its pose.
        if (!creeping && duration == 0)
        {
            v.StopAnimation("RotationAngleInDegrees");
            v.RotationAngleInDegrees = (float)to.Rotation;
            return;
        }

        // Position is clamped so a position past the end gives no negative remainder.
        var remaining = creeping ? Math.Max(0, state.Track!.Duration - state.Position) : 0;
        var settled = creeping ? DesktopLayout.TonearmAngle(true, true, 1) : to.Rotation;
        var total = duration + remaining;
        // Nothing left to play and no spring: the arm is placed at its pose.
        if (total <= 0) { v.RotationAngleInDegrees = (float)to.Rotation; return; }

        var rotation = c.CreateScalarKeyFrameAnimation();
        var linear = c.CreateLinearEasingFunction();
        // With a spring the animation starts from the old angle, otherwise from the new one.
        rotation.InsertKeyFrame(0, (float)(duration > 0 ? from.Rotation : to.Rotation), linear);
        if (duration > 0)
        {
            const int steps = 40;
            for (var i = 1; i <= steps; i++)
            {
                var t = duration * i / steps;
                var p = 1 + spring!.Value.At(t, -1, 0).Item1;
                rotation.InsertKeyFrame((float)(t / total), (float)(from.Rotation + (to.Rotation - from.Rotation) * p), linear);
            }
        }
        // The final frame exists only when creeping; without it the spring frames already end at
        // 1.
        if (remaining > 0) rotation.InsertKeyFrame(1, (float)settled, linear);
        rotation.Duration = TimeSpan.FromSeconds(Math.Max(total, 0.01));
        v.StartAnimation("RotationAngleInDegrees", rotation);
    }

    /// <summary>
    /// A caption line's progress fill: a rounded bar with a soft shadow over the line's
    /// rectangle, growing with the track's position while it plays.
    /// </summary>
    private void Fill(SpriteVisual v, ScenePiece piece)
    {
        if (piece.Fill is not { } line)
        {
            if (fills.Remove(v, out var gone))
                foreach (var node in new Visual[] { gone.Caster, gone.Shape })
                {
                    try { v.Children.Remove(node); } catch (Exception ex) when (ex is ObjectDisposedException or ArgumentException) { }
                    Release(node);
                }
            return;
        }
        if (!fills.TryGetValue(v, out var fill))
        {
            var geometry = c.CreateRoundedRectangleGeometry();
            var shape = c.CreateSpriteShape(geometry);
            // The bar is white at 85% alpha, 0.85 × 255 rounded to 217.
            shape.FillBrush = c.CreateColorBrush(Color.FromArgb((byte)Math.Round(0.85 * 255), 255, 255, 255));
            var bar = c.CreateShapeVisual();
            bar.Shapes.Add(shape);
            var caster = c.CreateSpriteVisual();
            caster.Brush = c.CreateColorBrush(Color.FromArgb(0, 0, 0, 0));
            var shadow = c.CreateDropShadow();
            shadow.Color = Color.FromArgb(255, 0, 0, 0);
            shadow.Opacity = 0.2125f;
            shadow.Offset = Vector3.Zero;
            caster.Shadow = shadow;
            // The transparent caster's size follows the bar's geometry, so its shadow grows along
            // with the fill.
            var size = c.CreateExpressionAnimation("bar.Size");
            size.SetReferenceParameter("bar", geometry);
            caster.StartAnimation("Size", size);
            v.Children.InsertAtTop(caster);
            v.Children.InsertAtTop(bar);
            fills[v] = fill = new FillLine
            {
                Caster = caster, Shape = bar, Bar = geometry,
                Line = default, Plan = new ProgressFill(-1, 0, false),
            };
        }
        // A new line moves the bar and shadow, sets the blur to 10/3 of the line's height (12
        // gives 40) and rounds the corners by half the height.
        if (fill.Line != line)
        {
            fill.Line = line;
            fill.Caster.Offset = fill.Shape.Offset = new Vector3((float)line.X, (float)line.Y, 0);
            fill.Shape.Size = new Vector2((float)line.Width, (float)line.Height);
            if (fill.Caster.Shadow is DropShadow fillShadow)
                fillShadow.BlurRadius = (float)(10 * line.Height / 3);
            fill.Bar.CornerRadius = new Vector2((float)(line.Height / 2), (float)(line.Height / 2));
            fill.Plan = new ProgressFill(-1, 0, false);
        }
        var plan = ProgressFill.Plan(positionAt(DateTimeOffset.Now), state.Track?.Duration, state.Playing && !underLock);
        var elapsed = Stopwatch.GetElapsedTime(fill.Started).TotalSeconds;
        // A running animation that still matches the new plan is left alone if it started less
        // than 0.9 s ago.
        if (fill.Plan.Continues(plan, elapsed, line.Width) && elapsed < 0.9) return;
        fill.Plan = plan;
        fill.Started = Stopwatch.GetTimestamp();
        // The bar starts at the played fraction of the line's width; a paused plan just sits
        // there.
        var start = new Vector2((float)(line.Width * plan.From), (float)line.Height);
        if (!plan.Running)
        {
            fill.Bar.StopAnimation("Size");
            fill.Bar.Size = start;
            return;
        }
        var values = c.CreateVector2KeyFrameAnimation();
        var easing = c.CreateLinearEasingFunction();
        values.InsertKeyFrame(0, start, easing);
        values.InsertKeyFrame(1, new Vector2((float)line.Width, (float)line.Height), easing);
        // Grows linearly to the full width over the plan's seconds, at least 0.01 s.
        values.Duration = TimeSpan.FromSeconds(Math.Max(plan.Seconds, 0.01));
        fill.Bar.Size = start;
        fill.Bar.StartAnimation("Size", values);
    }

    /// <summary>Stops every fill and makes each start over fresh the next time.</summary>
    private void StopFills()
    {
        foreach (var fill in fills.Values)
        {
            fill.Bar.StopAnimation("Size");
            fill.Plan = new ProgressFill(-1, 0, false);
        }
    }

    /// <summary>
    /// With no start value the fade begins at the current opacity; the final value is written so
    /// reads give it.
    /// </summary>
    private void FadeFrom(Visual v, float? from, float to, TimeSpan duration,
        CompositionEasingFunction ease, TimeSpan delay)
    {
        var values = c.CreateScalarKeyFrameAnimation();
        if (from is { } start) values.InsertKeyFrame(0, start);
        values.InsertKeyFrame(1, to, ease);
        values.Duration = duration;
        values.DelayTime = delay;
        values.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
        v.StartAnimation("Opacity", values);
        v.Opacity = to;
    }

    /// <summary>
    /// Eases in and out to the target opacity and writes the target straight away.
    /// </summary>
    private void Fade(Visual v, double to, TimeSpan duration)
    {
        var values = c.CreateScalarKeyFrameAnimation();
        values.InsertKeyFrame(1, (float)to, c.CreateCubicBezierEasingFunction(new Vector2(0.42f, 0), new Vector2(0.58f, 1)));
        values.Duration = duration;
        v.StartAnimation("Opacity", values);
        v.Opacity = (float)to;
    }

    /// <summary>One full turn every 1.8 seconds, repeated forever.</summary>
    private void Spin(Visual v)
    {
        var spin = c.CreateScalarKeyFrameAnimation();
        spin.InsertKeyFrame(0, 0, c.CreateLinearEasingFunction());
        spin.InsertKeyFrame(1, 360, c.CreateLinearEasingFunction());
        spin.Duration = TimeSpan.FromSeconds(1.8);
        spin.IterationBehavior = AnimationIterationBehavior.Forever;
        v.StartAnimation("RotationAngleInDegrees", spin);
    }

    /// <summary>
    /// Drift through a slow Lissajous path: a sine across and a cosine down, with each
    /// piece's own amplitudes, periods and phase from <see cref="ScenePieces.Drifts"/>, all
    /// driven by one shared clock that counts seconds over a day. The angle turns steadily
    /// from its own start.
    /// </summary>
    private void Drift(Visual v, int i)
    {
        // "R" and the invariant culture keep the numbers written as dotted decimals the expression
        // can read in any locale.
        static string F(double x) => x.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        // The clock counts 0 → 86400 over a day and repeats, so "t" is seconds into the current
        // cycle.
        if (clock is null)
        {
            clock = c.CreatePropertySet();
            clock.InsertScalar("t", 0);
            var turn = c.CreateScalarKeyFrameAnimation();
            turn.InsertKeyFrame(0, 0, c.CreateLinearEasingFunction());
            turn.InsertKeyFrame(1, 86400, c.CreateLinearEasingFunction());
            turn.Duration = TimeSpan.FromDays(1);
            turn.IterationBehavior = AnimationIterationBehavior.Forever;
            clock.StartAnimation("t", turn);
        }
        var (ampX, ampY, periodX, periodY, phase, turnRate, turnStart) = ScenePieces.Drifts[i];
        var w = state.Width.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var h = state.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // With ampX 0.1 on a 1920-wide scene, x swings between 1920 × 0.4 = 768 and 1920 × 0.6 =
        // 1152; the vertical phase is 1.7 times the horizontal one.
        var path = c.CreateExpressionAnimation(
            $"Vector3({w} * (0.5 + {F(ampX)} * Sin(6.283185307 * clock.t / {F(periodX)} + {F(phase)})), " +
            $"{h} * (0.5 + {F(ampY)} * Cos(6.283185307 * clock.t / {F(periodY)} + {F(phase * 1.7)})), 0)");
        path.SetReferenceParameter("clock", clock);
        v.StartAnimation("Offset", path);
        var angle = c.CreateExpressionAnimation($"{F(turnRate)} * clock.t + {F(turnStart)}");
        angle.SetReferenceParameter("clock", clock);
        v.StartAnimation("RotationAngleInDegrees", angle);
    }

    /// <summary>
    /// Spinners and the shared drift clock run only while playing, shown and unlocked; otherwise
    /// they pause and keep their phase.
    /// </summary>
    private void Spinning()
    {
        var running = state.Playing && shown && !underLock;
        foreach (var v in spinners)
            if (v.TryGetAnimationController("RotationAngleInDegrees") is { } a)
                if (running) a.Resume(); else a.Pause();
        if (clock?.TryGetAnimationController("t") is { } t)
            if (running) t.Resume(); else t.Pause();
    }

    /// <summary>
    /// The per-second refresh runs only for a shown, playing scene drawn by Layout itself, not for
    /// words, the Live style or under the lock.
    /// </summary>
    private void Ticking()
    {
        var should = shown && state.Playing && words is null
            && state.Style != DesktopStyle.Live && !underLock;
        if (should && !tick.IsRunning) tick.Start();
        else if (!should && tick.IsRunning) tick.Stop();
    }

    private void Refresh()
    {
        Layout();
    }

    // Shows or hides the lyrics and lays the scene out again for it.
    private void ToggleLyrics()
    {
        lyricsGoing = !state.LyricsShown;
        state.LyricsResting = false;
        lyricsRest.Stop();
        // Only showing the lyrics waits for them to rest; hiding settles with the next layout.
        if (state.LyricsShown) lyricsRest.Start();
        try { Layout(DesktopLayout.LyricsToggle); }
        finally { lyricsGoing = false; }
    }

    private void PlaceCatcher()
    {
        // Only a windowed Aura scene has a catcher; elsewhere it is parked, and a lingering hover
        // is cleared and laid out.
        if (!shown || state.Style != DesktopStyle.Aura || monitor is null || window is null)
        {
            catcher?.Park();
            if (state.CoverHovered) { state.CoverHovered = false; Layout(DesktopLayout.Hover); }
            return;
        }
        if (catcher is null)
        {
            catcher = new CoverCatcher();
            // A click flips the lyrics, has the choice remembered through the callback, animates
            // the toggle and moves the catcher to the new cover.
            catcher.Clicked = () =>
            {
                state.LyricsShown = !state.LyricsShown;
                rememberLyrics(state.LyricsShown);
                ToggleLyrics();
                PlaceCatcher();
            };
            catcher.Hover = inside =>
            {
                state.CoverHovered = inside;
                Layout(DesktopLayout.Hover);
            };
        }
        var m = monitor;
        var cover = DesktopLayout.AuraCover(state.Width, state.Height, state.LyricsShown);
        var (anchor, ride) = ScenePieces.Room(state.Width, state.Height, clockTop, clockBottom);
        // With anchor (100, 100), cover X 300 and ride 0.5, X becomes 200 and the width is halved.
        if (ride < 1)
        {
            // The cover shrinks towards its anchor when the clock leaves less room.
            var ax = (double)anchor.X;
            var ay = (double)anchor.Y;
            cover = new SceneRect(ax + (cover.X - ax) * ride, ay + (cover.Y - ay) * ride,
                cover.Width * ride, cover.Height * ride);
        }
        // The DIP rectangle becomes screen pixels on the monitor, each edge truncated.
        var bounds = new RECT
        {
            Left = m.Bounds.Left + (int)(cover.X * m.Scale),
            Top = m.Bounds.Top + (int)(cover.Y * m.Scale),
            Right = m.Bounds.Left + (int)((cover.X + cover.Width) * m.Scale),
            Bottom = m.Bounds.Top + (int)((cover.Y + cover.Height) * m.Scale)
        };
        var look = DesktopLayerHost.Look();
        // The catcher is parented to the desktop window the scene was attached to, or to the
        // scene's own window for any other layer.
        var parent = layer switch
        {
            DesktopLayer.Icon => (nint)look.IconsWorkerW,
            DesktopLayer.Progman => (nint)look.Progman,
            _ => window.Handle
        };
        catcher.Place(bounds, parent);
    }

    /// <summary>
    /// One crossfade in progress: Picture is the incoming brush; Blend and Old belong to the effect
    /// path, Top to the overlay path.
    /// </summary>
    private sealed class Fading
    {
        public required CompositionSurfaceBrush Picture;
        public CompositionEffectBrush? Blend;
        public CompositionBrush? Old;
        public SpriteVisual? Top;
    }

    /// <summary>
    /// A caption's fill: the shadow caster, the bar's shape visual and geometry, the line it was
    /// laid for, and the plan with the time it started.
    /// </summary>
    private sealed class FillLine
    {
        public required SpriteVisual Caster;
        public required ShapeVisual Shape;
        public required CompositionRoundedRectangleGeometry Bar;
        public SceneRect Line;
        public ProgressFill Plan;
        public long Started;
    }

    public void Dispose()
    {
        // Timers are stopped first so none fires into a scene being torn down.
        foreach (var t in new[] { tick, settle, hideDone, reattach, nextLine, lyricsRest })
            t.Stop();
        Detach();
        words?.Dispose();
        DropLive();
        Guest = null;
        covered.Dispose();
        catcher?.Dispose();
        target?.Dispose();
        window?.Dispose();
        // A hosted scene removes its root from the host and releases the whole tree; the shared
        // drift clock is disposed here too.
        if (host is not null && root is not null)
        {
            try { host.Children.Remove(root); }
            catch (ObjectDisposedException) { }
            Release(root);
            root = styleLayer = null;
            visuals.Clear();
            TakeColumn()?.Dispose();
            fading.Clear();
            fills.Clear();
            spinners.Clear();
            creepingArms.Clear();
            try { clock?.Dispose(); }
            catch (ObjectDisposedException) { }
            clock = null;
        }
    }
}
