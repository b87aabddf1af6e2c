/*
 * Runs a lock overlay across every display and keeps Windows' lock-screen picture in step with it.
 * Show passes a series of gates (session, settings, fuse, licence, input hook), then Build makes
 * one window per monitor; the primary window hosts the interactive scene and the others get
 * painted or live backgrounds. Guard, window and timer callbacks are posted to the dispatcher
 * queue and run through Safely, so any exception takes the lock down and counts toward the
 * two-failure fuse kept in Leave. Separately, UpdateBackground renders a picture for Windows' lock
 * screen, keyed by backgroundKey so a stale render drops itself, and RestoreBackgroundNow puts the
 * original back on exit or session end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.System;
using Needle.App.Desktop;
using Needle.Audio;
using Needle.Desktop;
using Needle.Diagnostics;
using Needle.Lock;
using Needle.Live;
using Needle.Lyrics;
using Needle.Media;
using Needle.Platform;
using Needle.Platform.Lock;
using Needle.Rendering;
using Needle.Rendering.Lyrics;
using Needle.ScreenSaver;
using Needle.Settings;
using Needle.Storage;

namespace Needle.App.Lock;

/// <summary>
/// Needle's own lock screen: a window per display, the keyboard and mouse held by a
/// guard until the owner lets himself in, a clock, the playing song with its lyrics
/// and backgrounds, and Windows' lock-screen picture kept in step. Two failures in
/// one run turn it off until Needle starts again.
/// </summary>
internal sealed class LockController : IDisposable
{
    /// <summary>
    /// Win32 system-metric indices for the width and height of the double-click box; NewTaps reads
    /// them at the primary display's DPI so a second tap only counts when it lands within that box.
    /// </summary>
    private const int SM_CXDOUBLECLK = 36;
    private const int SM_CYDOUBLECLK = 37;
    /// <summary>
    /// Side in pixels of the square cover that SendTile sends to the sign-in tile.
    /// </summary>
    private const int TileCoverSide = 192;

    private readonly Needle.Rendering.Graphics graphics;
    private readonly LockPainter painter;
    private readonly DispatcherQueue queue;
    private readonly Func<NeedleSettings> settings;
    /// <summary>
    /// minuteTimer, lineTimer, idleTimer and tapTimer are one-shots made by OneShot and re-armed by
    /// their Schedule methods; scrubTimer alone repeats, every half second, while a song plays.
    /// </summary>
    private readonly DispatcherQueueTimer minuteTimer;
    private readonly DispatcherQueueTimer scrubTimer;
    private readonly DispatcherQueueTimer lineTimer;
    private readonly DispatcherQueueTimer idleTimer;
    private readonly DispatcherQueueTimer tapTimer;

    /// <summary>
    /// The main window's scene; null whenever the lock is down, which is why so many handlers check
    /// it first, since queued callbacks can still arrive after Leave.
    /// </summary>
    private LockScene? scene;
    private Hotkey? hotkey;
    private readonly SessionWatch session = new SessionWatch();
    private readonly InputGuard guard = new InputGuard();
    private readonly ScreenKeeper keeper = new ScreenKeeper();
    private readonly LockSoundRule sounds = new LockSoundRule();
    private readonly LockScreenBackground background = new LockScreenBackground();
    /// <summary>
    /// Set by the session's Locked event and cleared by Unlocked; Show and ScheduleIdle also clear
    /// it when LockNative reports the session is not locked, so a stale true can't block the lock
    /// forever.
    /// </summary>
    private bool sessionLocked;
    /// <summary>
    /// A 500 ms, 4 by 4 pixel gesture used until Show replaces it with one built from the system
    /// double-click settings.
    /// </summary>
    private LockGesture taps = new LockGesture(500, 4, 4);
    private readonly List<LockWindow> windows = new List<LockWindow>();
    /// <summary>
    /// lastMode and lastScene are saved from a non-quiet scene by Leave and DoRebuild, so the next
    /// Build reopens the same mode and desktop view.
    /// </summary>
    private LockMode lastMode;
    private DesktopStyle? lastScene;
    private Needle.App.Desktop.DesktopSceneController? desktopViews;
    private MonitorInfo? mainMonitor;
    private Track? track;
    /// <summary>
    /// Together with track this decides "quiet": a show with no music or no track has no player,
    /// only a background.
    /// </summary>
    private bool hasMusic;
    private Artwork? art;
    private IReadOnlyList<OutputDevice> outputs = Array.Empty<OutputDevice>();
    private string? currentOutput;
    private double volume;
    private LockPipeServer? pipe;
    private readonly NeedleParts parts;
    /// <summary>
    /// failedThisTime is set by Safely or by any failing Step; Leave folds it into failedTimes, and
    /// on the second failed show fused stops Show for the rest of the run.
    /// </summary>
    private bool failedThisTime;
    private bool idleSawLocked;
    private int failedTimes;
    private bool fused;
    /// <summary>
    /// True while the lock stands in as the screen saver; it lets Show go ahead with the Lock
    /// Screen setting off, and ScreenSaverEnded reports its end.
    /// </summary>
    private bool asScreenSaver;
    /// <summary>
    /// Tick count from which idle time is counted; IdleNow takes the smaller of this and the system
    /// idle time, so resetting it after an unlock or a leave restarts the idle clock from zero.
    /// </summary>
    private long activeSince = Environment.TickCount64;
    /// <summary>
    /// Key of the picture last handed to, or being rendered for, Windows' lock screen; empty means
    /// the original stands. The async render compares it after each await and gives up when it has
    /// changed.
    /// </summary>
    private string backgroundKey = "";
    /// <summary>
    /// Key of artwork that arrived while a non-music track played; UpdateBackground won't treat a
    /// picture with this key as a cover.
    /// </summary>
    private string iconKey = "";

    public Action? PlayPause;
    public Action? Next;
    public Action? Previous;
    public Action? ToggleShuffle;
    public Action<double>? Seek;
    public Action<double>? SetVolume;
    public Action<string>? PickOutput;
    public Action? SettingsChanged;
    public Action? HotkeyChanged;

    private Action? liveConditions;
    private LockBackdrop? mainLive;
    /// <summary>
    /// Both holders are made on first use and reused; coveredLater delays the covered check after
    /// an animated desktop view, windowsPictureLater delays the Windows picture by a second.
    /// </summary>
    private DispatcherQueueTimerHolder? coveredLater;
    private Needle.App.Desktop.DesktopSceneController? wordLive;
    private DispatcherQueueTimerHolder? windowsPictureLater;

    /// <summary>
    /// One live background controller per window. A controller is switched off rather than removed
    /// when its window stops wanting a live scene; only DropLives and DoRebuild empty the map.
    /// </summary>
    private readonly Dictionary<LockWindow, Needle.App.Desktop.DesktopSceneController> lives
        = new Dictionary<LockWindow, Needle.App.Desktop.DesktopSceneController>();
    /// <summary>What each side window was last painted with, so a repeat of the same is skipped.</summary>
    private readonly Dictionary<LockWindow, (LockBackdrop Backdrop, Artwork? Art, bool Quiet, double Blur)> sides
        = new Dictionary<LockWindow, (LockBackdrop Backdrop, Artwork? Art, bool Quiet, double Blur)>();
    /// <summary>
    /// -1 when no live scene shows under the words, otherwise the LiveSceneKind value shown there;
    /// WordFrameNow reads it once into a local.
    /// </summary>
    private volatile int wordLiveUnder = -1;
    /// <summary>Decoded wallpaper and cover pictures, keyed by side and path.</summary>
    private readonly Dictionary<string, Artwork> pictures = new Dictionary<string, Artwork>();
    /// <summary>
    /// The longer side pictures are decoded at, recomputed by PictureSize; it starts each pictures
    /// key, so a change of side misses the old entries and decodes again.
    /// </summary>
    private int pictureSide = 2048;
    /// <summary>
    /// spanBox holds the bounding box of all displays while one wallpaper spans them; BackdropFor
    /// then gives every display spanWallpaper, the primary's path, and LoadPicture cuts each
    /// display's part out of it.
    /// </summary>
    private Needle.Desktop.FxRect? spanBox;
    private string? spanWallpaper;
    /// <summary>What each display's wallpaper read to.</summary>
    private readonly Dictionary<string, string> wallpaperOn = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Picture keys that failed to decode, so a slow file's three-second wait isn't paid again;
    /// TrimPictures clears it on each Leave, so the next show retries.
    /// </summary>
    private readonly HashSet<string> unreadable = new HashSet<string>();
    /// <summary>
    /// The primary display's wallpaper path, read lazily by WindowsWallpaper; windowsWallpaperRead
    /// is reset by WallpaperChanged, Apply and DisplayChanged.
    /// </summary>
    private string? windowsWallpaper;
    private bool windowsWallpaperRead;
    /// <summary>
    /// Cover key last sent to the tile, "" where none was; SendTile only sends pixels when this
    /// changes.
    /// </summary>
    private string tileCoverKey = "";

    /// <summary>
    /// Wires timers, guard callbacks and session events, and maps the lock-screen background's
    /// stored state onto GetText and SetText keys. Apply runs at the end, before the caller can
    /// assign any property, so that first pass sees the default delegates (Allowed true, GetText
    /// null and so on).
    /// </summary>
    public LockController(Needle.Rendering.Graphics graphics, Needle.Rendering.Fonts fonts, DispatcherQueue queue,
        Func<NeedleSettings> settings, NeedleParts parts = NeedleRun.App)
    {
        this.parts = parts;
        this.graphics = graphics;
        painter = new LockPainter(graphics, fonts);
        this.queue = queue;
        this.settings = settings;
        minuteTimer = OneShot(Minute);
        scrubTimer = queue.CreateTimer();
        scrubTimer.Interval = TimeSpan.FromSeconds(0.5);
        scrubTimer.IsRepeating = true;
        scrubTimer.Tick += (_, _) => Safely(() => scene?.UpdateScrub());
        lineTimer = OneShot(NextLine);
        idleTimer = OneShot(IdleCheck);
        tapTimer = OneShot(TapWaitOver);
        // The guard's callbacks are posted to the dispatcher queue, so Touched, Tap and Wheel run
        // there and through Safely, like the rest of the lock's handlers.
        guard.Touched = () => queue.TryEnqueue(() => Safely(Touched));
        guard.Tapped = at => queue.TryEnqueue(() => Safely(() => Tap(LockTapKind.Space, at)));
        guard.Wheel = (window, x, y, delta) => queue.TryEnqueue(() => Safely(() => Wheel(window, x, y, delta)));
        session.Locked = SessionLocked;
        session.Unlocked = SessionUnlocked;
        session.Ending = SessionEnding;
        // The stored original is only returned when NeedleData.Locate finds the file still exists.
        background.GetOriginal = () => NeedleData.Locate(GetText("lockScreenOriginal"), File.Exists, null, null);
        background.SetOriginal = path => SetText("lockScreenOriginal", path);
        background.GetChanged = () => GetText("lockScreenChanged") == "1";
        background.SetChanged = on => SetText("lockScreenChanged", on ? "1" : null);
        background.GetRefused = () => GetText("lockScreenPictureRefused");
        background.SetRefused = where => SetText("lockScreenPictureRefused", where);
        // A refusal is posted to the queue and surfaces as SettingsChanged, so whatever listens to
        // settings can show it.
        background.Refused = () => queue.TryEnqueue(() => SettingsChanged?.Invoke());
        background.GetTook = () => GetText("lockScreenPictureTook");
        background.SetTook = where => SetText("lockScreenPictureTook", where);
        Apply();
    }

    public Needle.App.Desktop.LiveSupport? Live { get; set; }

    private bool LiveCan => Live is { CanMake: true };

    /// <summary>
    /// Returns the label passed on as proLabel to the backdrop, glass and live-scene choices; null
    /// by default.
    /// </summary>
    public Func<string?> Licence { get; set; } = () => null;

    public Func<double> Position { get; set; } = () => 0;

    /// <summary>
    /// Gates Show, the sounds and what the live controllers may draw; true by default.
    /// </summary>
    public Func<bool> Allowed { get; set; } = () => true;

    /// <summary>
    /// GetText and SetText store keyed strings; the lock-screen background keeps its original path,
    /// changed flag, refusal and take in them, with null clearing a value.
    /// </summary>
    public Func<string, string?> GetText { get; set; } = _ => null;

    public Action<string, string?> SetText { get; set; } = (_, _) => { };

    public Func<bool> ScreenSaverOn { get; set; } = () => false;

    public Func<bool> ScreenSaverLocks { get; set; } = () => false;

    public Action? Fused { get; set; }

    public ILockBeatGlow? Glow { get; set; }

    public Action<bool>? CoversDesktop { get; set; }

    public ILockLyrics? Lyrics { get; set; }

    public Func<double, bool, Artwork?, LyricsFrame?>? WordFrame { get; set; }

    public Action<bool>? ScreenSaverGone { get; set; }

    /// <summary>Whether the lock screen is up now.</summary>
    public bool Up => scene is not null || windows.Count > 0 || guard.Active;

    private bool Has(NeedleParts part) => NeedleRun.Has(parts, part);

    /// <summary>
    /// Each tick stops the timer before running the action, so an action that starts it again
    /// (ScheduleMinute, ScheduleLine) isn't undone; the action runs through Safely, so a failing
    /// tick takes the lock down.
    /// </summary>
    private DispatcherQueueTimer OneShot(Action tick)
    {
        DispatcherQueueTimer t = queue.CreateTimer();
        t.IsRepeating = false;
        t.Tick += (_, _) =>
        {
            t.Stop();
            Safely(tick);
        };
        return t;
    }

    /// <summary>
    /// Where Guard.Run reports failure (false) while the lock is up, this show is marked failed and
    /// the lock leaves quietly with ownerLetIn false; a failure while down, or a success, changes
    /// nothing here.
    /// </summary>
    private void Safely(Action a)
    {
        if (Guard.Run("needle lock", a) || !Up) return;
        failedThisTime = true;
        Guard.Run("needle lock: leaving after a failure", () => Leave(false, true));
    }

    /// <summary>
    /// Example: the system reports 10 minutes idle but the lock left 2 minutes ago, so activeSince
    /// is 2 minutes old and IdleNow is 2 minutes.
    /// </summary>
    private TimeSpan IdleNow()
        => TimeSpan.FromMilliseconds(Math.Min(LockNative.IdleTime().TotalMilliseconds, Environment.TickCount64 - activeSince));

    /// <summary>
    /// Picks one display's backdrop from the settings. The display's wallpaper path is recorded in
    /// wallpaperOn for LoadPicture, and a desktop live scene is only offered on the display
    /// DesktopMonitor names, or on all when it is "all"; quiet is passed negated as "playing".
    /// </summary>
    private LockBackdrop BackdropFor(NeedleSettings s, MonitorInfo m, bool quiet)
    {
        string? proLabel = Licence();
        string desktop = spanBox is null ? Needle.Platform.DesktopWallpaper.Path(m.Bounds) : spanWallpaper!;
        wallpaperOn[m.Device] = desktop;
        string chosen = s.LockWallpaper;
        LockBackgroundKind kind = Looks.Background(s);
        // Passing LoadPicture decodes the chosen file here, so a true answer also leaves it in the
        // pictures cache.
        bool chosenReads = ChosenReads(kind, chosen, LoadPicture);
        LiveSceneKind? liveScene = s.DesktopMonitor == "all" || Monitors.Pick(s.DesktopMonitor).Device == m.Device
            ? LockBackdrops.DesktopLive(s, !quiet, Allowed(), proLabel) : null;
        return LockBackdrops.For(kind, !quiet, desktop, chosen, chosenReads, liveScene, LockBackdrops.LockScene(s, proLabel), LiveCan);
    }

    /// <summary>Draws <paramref name="backdrop"/> on the main window's scene, and returns the
    /// picture's artwork where a Default background still has one — else null.</summary>
    private Artwork? MainBackdrop(LockScene on, LockBackdrop backdrop, double blur, bool draw)
    {
        // With a Cover background the scene draws the cover itself; the backdrop's picture, when
        // it isn't a cover, is returned for the scene to show when the music stops.
        if (Looks.Background(settings()) == LockBackgroundKind.Cover)
        {
            on.SetBackdrop(LockBackdropKind.Cover, null, blur, true, draw);
            return backdrop.Kind != LockBackdropKind.Cover ? LoadPicture(backdrop.Picture, mainMonitor) : null;
        }
        on.SetBackdrop(backdrop.Kind, LoadPicture(backdrop.Picture, mainMonitor), blur, true, draw);
        return null;
    }

    /// <summary>Paints a side window, unless it already shows the same.</summary>
    private void PaintSide(LockWindow window, LockBackdrop backdrop, bool quiet, double blur,
        bool force = false)
    {
        // A cover backdrop uses the current artwork; any other loads its picture, cut to this
        // display where a spanned wallpaper applies.
        Artwork? art = backdrop.Kind == LockBackdropKind.Cover ? this.art : LoadPicture(backdrop.Picture, window.Monitor);
        var fingerprint = (backdrop, art, quiet, blur);
        // Build passes force so a fresh window always paints even if a fingerprint for it exists.
        if (!force && sides.TryGetValue(window, out var last) && last.Equals(fingerprint)) return;
        sides[window] = fingerprint;
        window.Paint(painter, backdrop.Kind, art, quiet, blur);
    }

    private void LiveFor(LockWindow window, Windows.UI.Composition.ContainerVisual? host, MonitorInfo m,
        LockBackdrop backdrop)
    {
        // The main window's backdrop is remembered in mainLive, which WordsOnBackground and
        // MainCoveredChanged read.
        if (window.Main) mainLive = backdrop;
        if (backdrop.Kind != LockBackdropKind.Live)
        {
            // A controller left from an earlier live backdrop is switched off and updated, not
            // disposed, so a later live backdrop reuses it.
            if (lives.TryGetValue(window, out var off)) { off.HostOn = false; off.Update(settings(), track, p => Position(), true, Allowed(), Licence()); }
            return;
        }
        var support = Live;
        // Without live support or a host visual nothing is made, and the window keeps its painted
        // background.
        if (support is null || host is null) return;
        if (!lives.TryGetValue(window, out var controller))
        {
            controller = new Needle.App.Desktop.DesktopSceneController(graphics, painter.Fonts, queue, host, m, false, support)
            {
                HostStyle = DesktopStyle.Live,
            };
            controller.SetArtwork(art, track);
            controller.BackdropChanged = () => Safely(WordLiveShown);
            lives[window] = controller;
            Log.Info($"needle lock: a live background on {m.Device} ({LiveCatalog.Raw(backdrop.Scene)})");
        }
        WatchLiveConditions(support);
        controller.HostLiveScene = LiveCatalog.Raw(backdrop.Scene);
        // The main window's live scene is held off while the scene covers it; side windows are
        // always on.
        controller.HostOn = !window.Main || !MainCovered;
        controller.Update(settings(), track, p => Position(), true, Allowed(), Licence());
    }

    /// <summary>Passes a change of the live conditions on to every live background, once subscribed.</summary>
    private void WatchLiveConditions(Needle.App.Desktop.LiveSupport support)
    {
        if (liveConditions is not null) return;
        liveConditions = () => Safely(delegate
        {
            foreach (var live in lives.Values) live.LiveConditionsChanged();
            wordLive?.LiveConditionsChanged();
        });
        support.Changed += liveConditions;
    }

    /// <summary>Runs every window's background again.</summary>
    private void RefreshBackdrops(bool quiet)
    {
        // Called when quiet flips or settings change; it recomputes picture size first, since
        // backdrops load pictures at pictureSide.
        if (scene is null || mainMonitor is null) return;
        NeedleSettings s = settings();
        double blur = Looks.LockBlur(s);
        PictureSize(s);
        foreach (LockWindow w in windows)
        {
            MonitorInfo m = w.Monitor;
            LockBackdrop side = BackdropFor(s, m, quiet);
            if (w.Main)
            {
                // When quiet is unchanged the backdrop draws now; when it flips, draw is false and
                // SetQuiet below switches the scene with the new cover.
                Artwork? cover = MainBackdrop(scene, side, blur, quiet == scene.Quiet);
                if (quiet != scene.Quiet) scene.SetQuiet(quiet, track, cover);
                LiveFor(w, scene.LiveLayer, m, side);
                continue;
            }
            PaintSide(w, side, quiet, blur);
            LiveFor(w, w.LiveHost, m, side);
        }
        // The words' live scene is re-checked last, after every window's live background is
        // settled.
        WordLiveFor();
    }

    /// <summary>
    /// True when the main live background sits hidden behind the scene; LiveFor then keeps the main
    /// controller switched off.
    /// </summary>
    private bool MainCovered => scene is not null
        && LockBackdrops.Covered(scene.BackgroundCovered && !WordsOnBackground, scene.SceneView, scene.Quiet);

    /// <summary>
    /// True when the lyrics' live scene can be the main window's own live background, so no
    /// separate scene under the words is needed.
    /// </summary>
    private bool WordsOnBackground
    {
        get
        {
            if (scene is null) return false;
            NeedleSettings s = settings();
            string? proLabel = Licence();
            return LockBackdrops.WordsOnBackground(
                LyricsSeams.LiveBehind(s, LyricsSeams.Drawn(s, proLabel)), mainLive,
                LiveCatalog.Drawn(LiveCatalog.Parse(s.LyricsLiveScene), proLabel), Looks.LockBlur(s));
        }
    }

    /// <summary>The main window's live background controller, if there is one.</summary>
    private Needle.App.Desktop.DesktopSceneController? MainLive
        => windows.FirstOrDefault(w => w.Main) is { } m && lives.TryGetValue(m, out var c) ? c : null;

    /// <summary>
    /// Any pending delayed check is cancelled first. An animated arrival waits 0.7 s before
    /// recomputing the covered state, so the live background stays on through the fade; anything
    /// else recomputes at once.
    /// </summary>
    private void DesktopViewCameOrWent(bool came, bool faded)
    {
        coveredLater?.Stop();
        if (came && faded)
        {
            coveredLater ??= new DispatcherQueueTimerHolder(queue);
            coveredLater.Once(TimeSpan.FromSeconds(0.7), () => Safely(MainCoveredChanged));
        }
        else
        {
            MainCoveredChanged();
        }
    }

    private void MainCoveredChanged()
    {
        if (scene is null || mainMonitor is null) return;
        // Only a main window whose backdrop is live needs its controller's HostOn reset to the new
        // covered state.
        if (mainLive is { Kind: LockBackdropKind.Live } back && windows.FirstOrDefault(w => w.Main) is { } main)
            LiveFor(main, scene.LiveLayer, mainMonitor, back);
        WordLiveFor();
    }

    /// <summary>
    /// Keeps a live scene running under the words where one is wanted and the main live
    /// background doesn't already serve, and turns it off where it isn't.
    /// </summary>
    private void WordLiveFor()
    {
        // With no scene the words can't be backed; WordLiveShown then records -1.
        if (scene is null || mainMonitor is null) { WordLiveShown(); return; }
        NeedleSettings s = settings();
        bool want = scene.BackgroundCovered
            && LyricsSeams.LiveBehind(s, LyricsSeams.Drawn(s, Licence()))
            && !WordsOnBackground;
        // The controller is made lazily, only when live support can make one; once made it is kept
        // and toggled through HostOn until DropLives or DoRebuild disposes it.
        if (want && wordLive is null)
        {
            if (Live is { CanMake: true } support)
            {
                wordLive = new Needle.App.Desktop.DesktopSceneController(graphics, painter.Fonts, queue, scene.WordLiveLayer, mainMonitor, false, support)
                {
                    HostStyle = DesktopStyle.Live,
                };
                wordLive.SetArtwork(art, track);
                wordLive.BackdropChanged = () => Safely(WordLiveShown);
                WatchLiveConditions(support);
                Log.Info("needle lock: a live scene under the words ("
                    + LiveCatalog.Raw(LiveCatalog.Parse(s.LyricsLiveScene)) + ")");
            }
        }
        if (wordLive is not null)
        {
            wordLive.HostLiveScene = LiveCatalog.Raw(LiveCatalog.Drawn(LiveCatalog.Parse(s.LyricsLiveScene), Licence()));
            wordLive.HostOn = want;
            wordLive.Update(s, track, p => Position(), true, Allowed(), Licence());
        }
        WordLiveShown();
    }

    /// <summary>Repaints the words when the live scene under them changes.</summary>
    private void WordLiveShown()
    {
        // Whichever controller actually shows under the words is read: the main live background
        // when the words sit on it, else the separate one.
        Needle.App.Desktop.DesktopSceneController? shown = WordsOnBackground ? MainLive : wordLive;
        int under = scene is not null && shown is { HostOn: true } && shown.LivePicture is { } p ? (int)p : -1;
        // The words redraw only when the scene under them changes, for example from -1 to a scene
        // kind or from one kind to another.
        if (under == wordLiveUnder) return;
        wordLiveUnder = under;
        scene?.RedrawWords();
    }

    /// <summary>
    /// Wraps WordFrame so each frame's scene is backed by the live scene currently under the words,
    /// read from wordLiveUnder.
    /// </summary>
    private LyricsFrame? WordFrameNow(double position, bool playing, Artwork? cover)
    {
        var frame = WordFrame?.Invoke(position, playing, cover);
        if (frame is not { } f) return frame;
        int under = wordLiveUnder;
        return f with { Scene = LyricsSeams.Backed(f.Scene, settings(), under >= 0 ? (LiveSceneKind)under : null) };
    }

    /// <summary>
    /// The maps and fields are emptied before any controller is disposed, and the disposal runs
    /// over a copy, so nothing reaches a controller through lives or wordLive once disposal starts.
    /// </summary>
    private void DropLives()
    {
        coveredLater?.Stop();
        mainLive = null;
        var doomed = lives.Values.ToList();
        lives.Clear();
        sides.Clear();
        if (liveConditions is not null && Live is not null) Live.Changed -= liveConditions;
        liveConditions = null;
        var under = wordLive;
        wordLive = null;
        wordLiveUnder = -1;
        foreach (var live in doomed) live.Dispose();
        under?.Dispose();
    }

    /// <summary>
    /// The longer side a displayed picture is kept at, from every display's blur need,
    /// and the span box where one wallpaper spans the displays.
    /// </summary>
    private void PictureSize(NeedleSettings s)
    {
        double blur = LockBackdrops.BlurRadius(Looks.LockBlur(s));
        int side = 2048;
        var all = Monitors.All();
        int minDivisor = 4;
        foreach (MonitorInfo m in all)
        {
            float w = (float)(m.Bounds.Width / m.Scale), h = (float)(m.Bounds.Height / m.Scale);
            // The blur a display needs, in its own pixels: half the blur radius, times the layout
            // zoom for its size in DIPs, times its scale.
            double needed = blur / 2 * LockLayout.Zoom(w, h) * m.Scale;
            minDivisor = Math.Min(minDivisor, LockBackdrops.Divisor(needed));
            side = Math.Max(side, LockBackdrops.PictureSide(LockBackdrops.Divisor(needed), Math.Max(m.Bounds.Width, m.Bounds.Height)));
        }
        spanBox = all.Count > 1 && Needle.Platform.DesktopWallpaper.Spanned()
            ? Needle.Desktop.FxRect.Around(all.Select(m => new Needle.Desktop.FxRect(m.Bounds.Left, m.Bounds.Top, m.Bounds.Width, m.Bounds.Height)))
            : null;
        // A spanned wallpaper covers all displays, so its side comes from the span box's longer
        // side at the smallest divisor found.
        if (spanBox is { } span) side = Math.Max(side, LockBackdrops.PictureSide(minDivisor, (int)Math.Max(span.Width, span.Height)));
        spanWallpaper = spanBox is null ? null : Needle.Platform.DesktopWallpaper.Path(Monitors.Primary().Bounds);
        pictureSide = side;
    }

    /// <summary>
    /// A picture for a window's background; a spanned wallpaper is cut to this display's
    /// own part, and where no part can be cut the whole picture is used.
    /// </summary>
    private Artwork? LoadPicture(string? path, MonitorInfo? on)
    {
        // The whole picture is returned uncut unless a span is on, a display is given, and this
        // path is that display's recorded wallpaper.
        var whole = LoadPicture(path);
        if (whole is null || on is null || spanBox is not { } box
            || path is null || !wallpaperOn.TryGetValue(on.Device, out var mapped)
            || !string.Equals(mapped, path, StringComparison.OrdinalIgnoreCase))
            return whole;
        var cut = Needle.Desktop.SpanSlice.Pixels(whole.Width, whole.Height, box,
            new Needle.Desktop.FxRect(on.Bounds.Left, on.Bounds.Top, on.Bounds.Width, on.Bounds.Height));
        if (cut is not { } part) return whole;
        var (sx, sy, sw, sh) = part;
        // The key holds side, path and cut rectangle, so each display's part is decoded and cut
        // once per side.
        string key = $"{pictureSide}|{path}|{sx},{sy},{sw}x{sh}";
        if (pictures.TryGetValue(key, out var cached)) return cached;
        // Where the cut yields nothing the whole picture is cached under this display's key
        // instead.
        var sliced = Needle.Rendering.ArtworkCut.Cut(whole, sx, sy, sw, sh) ?? whole;
        pictures[key] = sliced;
        return sliced;
    }

    /// <summary>
    /// A picture's decoded artwork at <see cref="pictureSide"/>; null if the file can't be
    /// read, isn't a picture, or doesn't decode within three seconds.
    /// </summary>
    private Artwork? LoadPicture(string? path)
    {
        if (path is null) return null;
        string key = $"{pictureSide}|{path}";
        if (pictures.TryGetValue(key, out var cached)) return cached;
        // A key marked unreadable returns null at once rather than paying the three-second wait
        // again.
        if (unreadable.Contains(key)) return null;
        if (Decode(path, pictureSide) is { } decoded)
        {
            pictures[key] = decoded;
            return decoded;
        }
        unreadable.Add(key);
        return null;
    }

    /// <summary>Whether the lock reads its chosen picture: a Picture background whose file is there and decodes.</summary>
    internal static bool ChosenReads(LockBackgroundKind kind, string chosen, Func<string, Artwork?> load)
        => kind == LockBackgroundKind.Picture && !string.IsNullOrWhiteSpace(chosen) && File.Exists(chosen) && load(chosen) is not null;

    /// <summary>A picture's decoded artwork at <paramref name="side"/>, read as the lock reads it;
    /// null if the file can't be read, isn't a picture, or doesn't decode within three seconds.</summary>
    internal static Artwork? Decode(string path, int side)
    {
        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            // The decode runs on the thread pool and is waited on for at most three seconds: a
            // slow or broken file then costs at most three seconds on the UI thread (LoadPicture
            // marks it unreadable so it is never tried again in this show).
            var decode = Task.Run(() => Artwork.DecodeAsync(bytes, "wallpaper:" + path, side));
            // If the decode throws, Wait throws an AggregateException, which the catch below turns
            // into a warning and null.
            if (decode.Wait(TimeSpan.FromSeconds(3)) && decode.Result is { } decoded)
                return decoded;
            Log.Warn("needle lock: a picture for the background couldn't be read in time, or isn't one");
        }
        catch (Exception e) { Log.Warn("needle lock: a picture for the background (" + e.Message + ")"); }
        return null;
    }

    /// <summary>
    /// Keeps only the pictures at the base side, three at most, and forgets the
    /// unreadable marks.
    /// </summary>
    private void TrimPictures()
    {
        unreadable.Clear();
        foreach (string key in pictures.Keys.Where(k => !k.StartsWith("2048|", StringComparison.Ordinal)).ToList())
            pictures.Remove(key);
        while (pictures.Count > 3) pictures.Remove(pictures.Keys.First());
    }

    /// <summary>What Windows' lock screen should hold right now.</summary>
    private LockBackdrop? WindowsPictureNow(NeedleSettings s, bool coverWanted)
    {
        // A Cover background needs no picture path; WindowsPicture decides from coverWanted and
        // the lock scene.
        LockBackgroundKind background = Looks.Background(s);
        if (background == LockBackgroundKind.Cover)
            return LockBackdrops.WindowsPicture(background, coverWanted, null, null, false, LockBackdrops.LockScene(s, Licence()));
        string chosen = s.LockWallpaper;
        var reads = !string.IsNullOrWhiteSpace(chosen) && File.Exists(chosen);
        // The desktop wallpaper is only read when the chosen picture can't serve, a Picture
        // background whose file is missing or blank.
        var wallpaper = background == LockBackgroundKind.Picture && reads
            ? null : WindowsWallpaper();
        return LockBackdrops.WindowsPicture(background, coverWanted, wallpaper, chosen, reads,
            LockBackdrops.LockScene(s, Licence()));
    }

    /// <summary>
    /// The Windows desktop wallpaper's own path, read once and kept until a wallpaper,
    /// settings or display change.
    /// </summary>
    private string? WindowsWallpaper()
    {
        if (!windowsWallpaperRead)
        {
            windowsWallpaper = Needle.Platform.DesktopWallpaper.Path(Monitors.Primary().Bounds);
            windowsWallpaperRead = true;
        }
        return windowsWallpaper;
    }

    public void WallpaperChanged()
    {
        windowsWallpaperRead = false;
        UpdateBackground();
    }

    /// <summary>A file's write time in ticks; 0 where there's no file.</summary>
    private static long Stamp(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return 0;
        try { return File.GetLastWriteTimeUtc(path).Ticks; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return 0; }
    }

    /// <summary>Makes Windows' lock-screen picture a second from now.</summary>
    private void WindowsPictureSoon(LockBackdrop picture, string key, double blur, int pw, int ph)
    {
        windowsPictureLater ??= new DispatcherQueueTimerHolder(queue);
        windowsPictureLater.Once(TimeSpan.FromSeconds(1), () => Guard.RunAsync("lock screen picture: the background",
            () => WindowsPicture(picture, key, blur, pw, ph)));
    }

    /// <summary>
    /// Renders the picked background — a still of the live scene, the chosen picture, or
    /// the wallpaper — blurred and darkened, and hands it to Windows' lock screen, unless
    /// the pick changed meanwhile.
    /// </summary>
    private async Task WindowsPicture(LockBackdrop want, string key, double blur, int pw, int ph)
    {
        if (backgroundKey != key) return;
        Artwork? art = null;
        if (want.Kind == LockBackdropKind.Live && LiveCan)
        {
            LiveSceneKind scene = want.Scene;
            // The still is rendered on the thread pool at the output size pw by ph.
            art = await Task.Run(() => LockLiveStill.Picture(scene, pw, ph, Needle.Live.LivePalette.Plain, null));
        }
        art ??= await Read(want.Picture, Math.Max(pw, ph))
            ?? await Read(Needle.Platform.DesktopWallpaper.Path(Monitors.Primary().Bounds), Math.Max(pw, ph));
        if (backgroundKey != key) return;
        if (art is null)
        {
            Log.Warn("lock screen picture: nothing to show for the background picked — Windows' own stays");
            return;
        }
        using var blurred = painter.Backdrop(art, pw, ph, 1f, LockBackdrops.BlurRadius(blur), 1.0, 0.16, false);
        byte[] pixels = painter.Snapshot(pw, ph, ctx => LockPainter.DrawBackdrop(ctx, blurred, pw, ph, LockBackdrops.Darken(true), null));
        var file = new Artwork { Key = key, Width = pw, Height = ph, Pixels = pixels };
        byte[] png = await file.EncodePngAsync();
        if (backgroundKey != key) return;
        await background.Show(png, key);
    }

    /// <summary>
    /// Decodes at the given side; read failures of the three listed kinds give null, other
    /// exceptions go to the caller's Guard.RunAsync.
    /// </summary>
    private static async Task<Artwork?> Read(string? path, int side)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try { return await Artwork.DecodeAsync(await File.ReadAllBytesAsync(path), "lock-picture:" + path, side); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Log.Warn("lock screen picture: a picture couldn't be read (" + e.Message + ")");
            return null;
        }
    }

    /// <summary>The shortcut couldn't be taken — another program holds it.</summary>
    public bool HotkeyTaken => hotkey?.Taken ?? false;

    public Needle.Platform.Hotkey? Shortcut => hotkey;

    public string? HotkeyTyping => hotkey?.Typing;

    /// <summary>Asks again for the shortcut. Never throws out.</summary>
    public void RetryHotkey()
    {
        try { hotkey?.Recheck(); }
        catch (Exception e) { Log.Error("needle lock: shortcut", e); }
    }

    /// <summary>Takes the settings in: the shortcut, the idle timer, the lock tile, the
    /// lock-screen picture, and the open scene's clock, backgrounds and card.</summary>
    public void Apply()
    {
        NeedleSettings s = settings();
        try
        {
            if (Has(NeedleParts.Hotkeys))
            {
                hotkey ??= new Hotkey
                {
                    Pressed = () => Show("shortcut"),
                    Changed = () => HotkeyChanged?.Invoke(),
                };
                // The shortcut is set to an empty string whenever Lock Screen is off.
                hotkey.Set(s.LockScreen ? s.NeedleLockHotkey : "");
            }
        }
        catch (Exception e) { Log.Error("needle lock: shortcut", e); }
        ScheduleIdle();
        // The pipe is made once. If its constructor throws, pipe stays null and the next Apply
        // tries again.
        if (pipe is null && Has(NeedleParts.SignInTile) && LockPipeServer.Installed())
        {
            try
            {
                pipe = new LockPipeServer
                {
                    Command = c => queue.TryEnqueue(() => Safely(() => TileCommand(c))),
                };
                SendTile();
            }
            catch (Exception e) { Log.Error("lock tile pipe", e); }
        }
        // The wallpaper is re-read on every Apply, so a settings change always picks up the
        // current desktop wallpaper.
        windowsWallpaperRead = false;
        UpdateBackground();
        if (scene is not null && (scene.ClockSize != LockClockLook.ClockSize(s) || scene.PlayerSize != Looks.LockPlayerSize(s)))
        {
            Log.Info($"needle lock: the clock at {LockClockLook.ClockSize(s):0.##}, the player at {Looks.LockPlayerSize(s):0.##} — made again");
            Rebuild();
            return;
        }
        scene?.SetClock(LockClockFonts.Parse(s.LockClockFont), s.LockClockGlass);
        if (scene is not null) Safely(() => RefreshBackdrops(scene.Quiet));
        scene?.SetCardOpacity(Looks.LockPlayerOpacity(s));
    }

    /// <summary>
    /// The track is stored even while the lock is down, so the next Show starts with it; the tile
    /// and Windows' picture follow either way.
    /// </summary>
    public void SetTrack(Track? song, bool music)
    {
        track = song;
        hasMusic = music;
        if (scene is not null)
        {
            Safely(() =>
            {
                bool quiet = !music || song is null;
                // A flip between music and none repaints every backdrop first, then the player is
                // filled.
                if (quiet != scene.Quiet) MusicCameOrWent(quiet);
                if (scene is null) return;
                // The scrub timer restarts only for a song that plays, so a pause stops the
                // half-second updates.
                scrubTimer.Stop();
                if (!quiet)
                {
                    scene.SetTrack(song!);
                    if (song!.Playing) scrubTimer.Start();
                }
                if (scene.LyricsShowing) scene.UpdateLyrics(true, false);
                ScheduleLine();
                Keep();
                UpdateDesktopViews();
            });
        }
        SendTile();
        UpdateBackground();
    }

    private void MusicCameOrWent(bool quiet)
    {
        if (scene is null) return;
        Log.Info(quiet ? "needle lock: nothing plays now — the wallpaper" : "needle lock: music again — the player");
        RefreshBackdrops(quiet);
    }

    /// <summary>
    /// Stores the picture even while down. A picture that comes with non-music is remembered in
    /// iconKey so UpdateBackground doesn't show it as a cover.
    /// </summary>
    public void SetArtwork(Artwork? picture)
    {
        art = picture;
        if (track?.NotMusic == true && picture is not null) iconKey = picture.Key;
        if (scene is not null)
        {
            Safely(() =>
            {
                scene.SetArtwork(picture);
                desktopViews?.SetArtwork(picture);
                foreach (var live in lives.Values) live.SetArtwork(picture, track);
                wordLive?.SetArtwork(picture, track);
                if (!scene.Quiet)
                {
                    // Only side windows last painted with a cover repaint, keeping the blur they
                    // were painted with.
                    foreach (LockWindow side in windows.Where(w => !w.Main && sides.TryGetValue(w, out var last) && last.Backdrop.Kind == LockBackdropKind.Cover))
                        PaintSide(side, LockBackdrop.Cover, false, sides[side].Blur);
                }
            });
        }
        SendTile();
        UpdateBackground();
    }

    public void SetAudio(IReadOnlyList<OutputDevice> list, string? current, double level)
    {
        outputs = list;
        currentOutput = current;
        volume = level;
        if (scene is not null)
            Safely(() => scene.SetOutputs(list, current, level, Needle.Platform.Native.HasBattery()));
    }

    public void LyricsChanged()
    {
        if (scene is null) return;
        Safely(() =>
        {
            scene.LyricsChanged();
            desktopViews?.SetLyrics(SceneLyricsOf(Lyrics));
            ScheduleLine();
            Keep();
        });
    }

    /// <summary>
    /// The gates run in order: already up or Windows locked, Windows' screen saver showing, setting
    /// off (unless as screen saver), fused, not allowed. The input hook comes before any window,
    /// and a failed build counts toward the fuse like any other failure.
    /// </summary>
    public void Show(string why)
    {
        session.Register();
        // A locked flag the session no longer confirms is dropped before it can refuse the show.
        if (sessionLocked && LockNative.SessionIsLocked() == false) sessionLocked = false;
        if (Up || sessionLocked)
        {
            Log.Info($"needle lock ({why}): not now ({(Up ? "already up" : "Windows is locked")})");
            return;
        }
        if (ShownElsewhere)
        {
            Log.Info("needle lock (" + why + "): not now (Windows' screen saver shows it)");
            return;
        }
        NeedleSettings s = settings();
        if (!s.LockScreen && !asScreenSaver)
        {
            Log.Info("needle lock (" + why + "): Lock Screen is off in the mini app");
            return;
        }
        if (fused)
        {
            Log.Info("needle lock (" + why + "): off after its failures until Needle starts again");
            return;
        }
        // Reset here so only failures of this show reach the fuse in Leave.
        failedThisTime = false;
        if (!Allowed())
        {
            Log.Info("needle lock (" + why + "): the free days are over — not shown");
            return;
        }
        bool quiet = !hasMusic || track is null;
        Log.Info("needle lock comes (" + why + (quiet ? ", nothing plays" : "") + ")");
        tapTimer.Stop();
        // Fresh double-click settings are read each show, so changes to them apply without a
        // restart.
        taps = NewTaps();
        guard.Start();
        if (!guard.Hooked)
        {
            Log.Warn("needle lock: the keyboard and mouse can't be heard — not shown");
            guard.Stop();
            return;
        }
        try { Build(quiet); }
        catch (Exception e)
        {
            Log.Error("needle lock: drawing", e);
            failedThisTime = true;
            Leave(false, quiet: true);
            return;
        }
        // The guard learns the windows only after Build has made them all.
        guard.SetWindows(windows.Select(w => w.Handle));
        ScheduleMinute();
        if (track is { Playing: true } && !quiet) scrubTimer.Start();
        ScheduleLine();
        Keep();
        // The sound rule is asked first and always, so its bookkeeping advances even when the
        // setting or licence mutes the sound.
        if (sounds.NeedleLockShown(DateTimeOffset.Now) && s.LockSounds && Allowed())
            MemorySound.Play(LockSounds.LockWav);
        try { Glow?.NeedleLock(windows.Select(w => w.Handle).ToList()); }
        catch (Exception e) { Log.Error("needle lock: glow", e); }
        try { CoversDesktop?.Invoke(true); }
        catch (Exception e) { Log.Error("needle lock: the desktop scene", e); }
    }

    /// <summary>A window per display; the primary one holds the scene, the others a painted background.</summary>
    private void Build(bool quiet, bool rebuilt = false)
    {
        NeedleSettings s = settings();
        MonitorInfo primary = Monitors.Primary();
        double blur = Looks.LockBlur(s);
        PictureSize(s);
        foreach (MonitorInfo m in Monitors.All())
        {
            bool main = m.Device == primary.Device;
            var window = new LockWindow(this, main, m);
            windows.Add(window);
            LockBackdrop backdrop = BackdropFor(s, m, quiet);
            if (!main)
            {
                PaintSide(window, backdrop, quiet, blur, force: true);
                LiveFor(window, window.LiveHost, m, backdrop);
                continue;
            }
            mainMonitor = m;
            // Scene size is in DIPs: pixels over scale, e.g. 3840x2160 at scale 1.5 gives
            // 2560x1440.
            float width = (float)(m.Bounds.Width / m.Scale), height = (float)(m.Bounds.Height / m.Scale);
            scene = new LockScene(painter, width, height, (float)m.Scale, false, Looks.LockPlayerSize(s),
                Looks.LockPlayerOpacity(s), LockClockLook.ClockSize(s))
            {
                Position = Position,
                WordFrame = WordFrame is null ? null : new Func<double, bool, Artwork?, LyricsFrame?>(WordFrameNow),
            };
            scene.BackgroundCoveredChanged = () => Safely(MainCoveredChanged);
            Artwork? cover = MainBackdrop(scene, backdrop, blur, false);
            Log.Info($"needle lock: {m.Device} {m.Bounds.Width}x{m.Bounds.Height} x{m.Scale:0.##} zoom {scene.Zoom:0.##}");
            window.PixelsPerPoint = scene.RootScale;
            // Writes the hint flags back and raises SettingsChanged only when one of them changed.
            scene.HintsSeen = (coverSeen, lyricsSeen) =>
            {
                NeedleSettings now = settings();
                if (now.LockCoverHintSeen == coverSeen && now.LockLyricsHintSeen == lyricsSeen) return;
                now.LockCoverHintSeen = coverSeen;
                now.LockLyricsHintSeen = lyricsSeen;
                SettingsChanged?.Invoke();
            };
            scene.SetOutputs(outputs, currentOutput, volume, Needle.Platform.Native.HasBattery());
            scene.Set(quiet ? null : track, art, LockClockFonts.Parse(s.LockClockFont), s.LockClockGlass, s.LockRecord,
                LockGlasses.Drawn(s.LockGlass, Licence()), s.LockCoverHintSeen, s.LockLyricsHintSeen, Lyrics, cover);
            if (!quiet && track is not null) scene.SetTrack(track);
            scene.Root.Scale = new Vector3(scene.RootScale, scene.RootScale, 1f);
            window.Attach(graphics.Compositor, scene.Root);
            // The last non-normal mode is reopened without animation, on a show with music only.
            if (!quiet && lastMode != LockMode.Normal) scene.Go(lastMode, false);
            // Lyrics open by themselves only on a fresh show with synced lyrics, never on a
            // rebuild.
            bool openLyrics = !quiet && !rebuilt && Lyrics is { OpenOnLock: true, Status: LockLyricsStatus.Synced };
            if (openLyrics && scene.Mode != LockMode.Lyrics) scene.Go(LockMode.Lyrics, false);
            if (!quiet && !openLyrics && lastScene is { } style) ShowDesktopView(style, false);
            LiveFor(window, scene.LiveLayer, m, backdrop);
        }
        // Ordering by Main puts false first, so side windows show before the main one.
        foreach (LockWindow shown in windows.OrderBy(w => w.Main)) shown.Show();
    }

    private void Touched()
    {
        if (!Up) return;
        Log.Info("needle lock: a touch");
        Leave(true);
    }

    /// <summary>
    /// DPI is scale times 96, e.g. 1.25 gives 120; any failure falls back to 500 ms and a 4 by 4
    /// box.
    /// </summary>
    private static LockGesture NewTaps()
    {
        try
        {
            uint dpi = (uint)Math.Round(Monitors.Primary().Scale * 96);
            return new LockGesture(LockNative.GetDoubleClickTime(),
                Needle.Platform.Native.GetSystemMetricsForDpi(SM_CXDOUBLECLK, dpi),
                Needle.Platform.Native.GetSystemMetricsForDpi(SM_CYDOUBLECLK, dpi));
        }
        catch (Exception e)
        {
            Log.Warn("needle lock: the double-click settings (" + e.Message + ")");
            return new LockGesture(500, 4, 4);
        }
    }

    /// <summary>A Space or a click: one switches the view, two let the owner in.</summary>
    private void Tap(LockTapKind kind, long at, int x = 0, int y = 0, bool acted = false)
    {
        if (!Up) return;
        LockGestureResult result = taps.Tap(kind, at, x, y, acted);
        if (result == LockGestureResult.Leave)
        {
            Log.Info("needle lock: double (" + (kind == LockTapKind.Space ? "Space" : "a click") + ")");
            tapTimer.Stop();
            Leave(true);
            return;
        }
        if (result == LockGestureResult.Switch)
        {
            SwitchView();
            if (!Up) return;
        }
        WaitForTap();
    }

    private void WaitForTap()
    {
        tapTimer.Stop();
        if (taps.Due is not { } due) return;
        // A due time already passed still arms the timer, for 1 ms.
        tapTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, due - Environment.TickCount64));
        tapTimer.Start();
    }

    private void TapWaitOver()
    {
        if (!Up) return;
        // A lone tap that ran out of time becomes a switch; if the lock is still up, the next wait
        // is armed.
        if (taps.Elapsed(Environment.TickCount64) == LockGestureResult.Switch) SwitchView();
        if (Up) WaitForTap();
    }

    /// <summary>
    /// A quiet scene, or a view with nowhere left to go, makes the switch leave instead. Leaving a
    /// desktop view jumps the mode without animation while the view fades out; other moves animate.
    /// </summary>
    private void SwitchView()
    {
        LockView now = scene is not null ? new LockView(scene.Mode, scene.SceneView) : new LockView(LockMode.Normal, null);
        LockView? next = scene is { Quiet: false }
            ? LockViews.Next(now, DesktopStyles.Parse(settings().DesktopStyle), art is not null,
                LockModes.HasWords(Lyrics?.Status ?? LockLyricsStatus.None, Lyrics?.Lines.Count ?? 0), WordStage)
            : null;
        if (scene is null || next is not { } to)
        {
            Log.Info("needle lock: switch — nothing to switch to, it goes");
            Leave(true);
            return;
        }
        Log.Info($"needle lock: switch ({now} → {to})");
        if (to.Scene is { } style) ShowDesktopView(style, true);
        else if (scene.SceneView is not null)
        {
            scene.Go(to.Mode, false);
            HideDesktopView();
        }
        else scene.Go(to.Mode, true);
        ScheduleLine();
        Keep();
    }

    /// <summary>
    /// The word stage counts as a view only with a word-frame source and synced lyrics in word
    /// style.
    /// </summary>
    private bool WordStage => WordFrame is not null && Lyrics is { WordStyle: true, Status: LockLyricsStatus.Synced };

    private void ShowDesktopView(DesktopStyle style, bool animated = true)
    {
        if (scene is null || mainMonitor is null) return;
        desktopViews ??= MakeDesktopViews(scene, mainMonitor);
        desktopViews.HostStyle = style;
        desktopViews.HostOn = true;
        UpdateDesktopViews();
        scene.ShowScene(style, animated);
        DesktopViewCameOrWent(true, animated);
    }

    private void HideDesktopView()
    {
        if (desktopViews is not null)
        {
            desktopViews.HostOn = false;
            UpdateDesktopViews();
        }
        scene?.ShowScene(null, true);
        DesktopViewCameOrWent(false, true);
    }

    /// <summary>
    /// The views sit below the clock: the face's bottom for this clock size times the scene's zoom.
    /// </summary>
    private Needle.App.Desktop.DesktopSceneController MakeDesktopViews(LockScene on, MonitorInfo monitor)
    {
        var views = new Needle.App.Desktop.DesktopSceneController(graphics, painter.Fonts, queue, on.SceneLayer, monitor,
            DesktopFeature.AuraLyrics(settings()), null)
        {
            HostTop = LockFace.At(on.ClockSize).Below * on.Zoom,
        };
        views.SetArtwork(art);
        views.SetLyrics(SceneLyricsOf(Lyrics));
        return views;
    }

    private void UpdateDesktopViews()
    {
        if (desktopViews is null) return;
        desktopViews.Update(settings(), track, p => Position(), hasMusic && track is not null, Allowed(), null);
    }

    /// <summary>
    /// Status crosses by member name, so SceneLyricsStatus must have every LockLyricsStatus name;
    /// Enum.Parse throws on one it lacks.
    /// </summary>
    private static SceneLyrics SceneLyricsOf(ILockLyrics? lyrics)
        => lyrics is null
            ? SceneLyrics.None
            : new SceneLyrics(Enum.Parse<SceneLyricsStatus>(lyrics.Status.ToString()),
                lyrics.Lines.Select(x => new SceneLyricLine(x.Id, x.Time, x.Text)).ToList());

    private void DropDesktopViews()
    {
        var views = desktopViews;
        desktopViews = null;
        views?.Dispose();
    }

    /// <summary>
    /// A click on the cover or vinyl counts as an acted tap; true means the tap took the lock down,
    /// so the caller stops.
    /// </summary>
    private bool CoverTap(long at, int x, int y)
    {
        Tap(LockTapKind.Click, at, x, y, true);
        return scene is null;
    }

    /// <summary>Takes the lock screen down; every step runs even when another fails.</summary>
    public void Leave(bool ownerLetIn, bool quiet = false)
    {
        bool wasUp = Up || windows.Count > 0;
        Step("timers", () =>
        {
            minuteTimer.Stop();
            scrubTimer.Stop();
            lineTimer.Stop();
            tapTimer.Stop();
            taps.Reset();
        });
        Step("input", guard.Stop);
        Step("screen keeper", () => keeper.Set(false));
        LockScene? oldScene = scene;
        scene = null;
        Step("mode", () =>
        {
            if (oldScene is { Quiet: false })
            {
                lastMode = oldScene.Mode;
                lastScene = oldScene.SceneView;
            }
        });
        Step("desktop views", DropDesktopViews);
        Step("live backgrounds", DropLives);
        Step("pictures", TrimPictures);
        Step("scene", () => oldScene?.Dispose());
        var oldWindows = windows.ToList();
        windows.Clear();
        foreach (LockWindow w in oldWindows) Step("window", w.Dispose);
        Step("glow", () => Glow?.NeedleLock(Array.Empty<nint>()));
        Step("desktop scene", () => CoversDesktop?.Invoke(false));
        activeSince = Environment.TickCount64;
        if (wasUp)
        {
            Log.Info(ownerLetIn ? "needle lock goes: the owner" : "needle lock goes");
            Step("sound", () =>
            {
                // The rule is asked first; the unlock sound is also skipped when the screen saver
                // will lock Windows straight after.
                if (sounds.NeedleLockGone(ownerLetIn, DateTimeOffset.Now) && !quiet && settings().UnlockSound
                    && Allowed() && !ScreenSaverLocksAfter())
                    MemorySound.Play(LockSounds.UnlockWav);
            });
            Step("idle", ScheduleIdle);
        }
        // Runs even when the lock wasn't up, so a screen-saver show that never appeared is still
        // reported.
        Step("screen saver", ScreenSaverEnded);
        if (failedThisTime)
        {
            failedThisTime = false;
            // failedTimes counts failed shows over the run: the first leaves it at 1 with nothing
            // more, the second sets fused and raises Fused once.
            if (++failedTimes >= 2 && !fused)
            {
                fused = true;
                Log.Warn("needle lock: failed twice — off until Needle starts again");
                Step("fuse", () => Fused?.Invoke());
            }
        }
    }

    /// <summary>
    /// A failing step is logged and marks this show failed, then the next step runs.
    /// </summary>
    private void Step(string what, Action a)
    {
        try { a(); }
        catch (Exception e)
        {
            failedThisTime = true;
            Log.Error("needle lock: leaving (" + what + ")", e);
        }
    }

    /// <summary>
    /// Windows' own lock takes over: this one leaves quietly, and idle scheduling stops until the
    /// unlock.
    /// </summary>
    private void SessionLocked()
    {
        sessionLocked = true;
        if (Up) Leave(false, quiet: true);
        if (sounds.SessionLocked(DateTimeOffset.Now) && settings().LockSounds && Allowed() && Has(NeedleParts.SessionSounds))
            MemorySound.Play(LockSounds.LockWav);
        idleTimer.Stop();
    }

    /// <summary>
    /// The idle clock restarts from the unlock, then scheduling resumes.
    /// </summary>
    private void SessionUnlocked()
    {
        sessionLocked = false;
        activeSince = Environment.TickCount64;
        if (Up) Leave(false, quiet: true);
        if (LockSoundRule.SessionUnlocked() && settings().UnlockSound && Allowed() && Has(NeedleParts.SessionSounds))
            MemorySound.Play(LockSounds.UnlockWav);
        ScheduleIdle();
    }

    /// <summary>A press on a window; true where the press is held (a button, the scrub bar, the volume).</summary>
    internal bool Click(LockWindow window, double x, double y, int screenX, int screenY)
    {
        long at = Environment.TickCount64;
        if (scene is null || !window.Main)
        {
            Safely(() => Tap(LockTapKind.Click, at, screenX, screenY));
            return false;
        }
        bool hold = false;
        Safely(() =>
        {
            var (hit, index) = scene.HitTest(x, y);
            hold = hit is LockHit.Previous or LockHit.PlayPause or LockHit.Next or LockHit.Scrub or LockHit.Volume;
            switch (hit)
            {
                case LockHit.Cover:
                    if (CoverTap(at, screenX, screenY)) return;
                    scene.Go(LockModes.AfterCoverClick(scene.Mode), true);
                    ScheduleLine();
                    Keep();
                    return;
                case LockHit.Vinyl:
                    if (CoverTap(at, screenX, screenY)) return;
                    scene.Go(LockMode.Normal, true);
                    Keep();
                    return;
                case LockHit.PlayPause:
                    PlayPause?.Invoke();
                    return;
                case LockHit.Next:
                    Next?.Invoke();
                    return;
                case LockHit.Previous:
                    Previous?.Invoke();
                    return;
                case LockHit.Shuffle:
                    ToggleShuffle?.Invoke();
                    return;
                case LockHit.Output:
                    scene.ToggleDevices(null);
                    return;
                case LockHit.Device when index < outputs.Count:
                    PickOutput?.Invoke(outputs[index].Id);
                    // A fresh one-shot closes the device list 0.35 s after the pick.
                    DispatcherQueueTimer close = OneShot(() => scene?.ToggleDevices(false));
                    close.Interval = TimeSpan.FromSeconds(0.35);
                    close.Start();
                    return;
                case LockHit.Volume:
                    scene.HoldVolume(true);
                    // Scrub and volume positions come in thousandths: index 640 gives 0.64.
                    SetVolume?.Invoke(index / 1000d);
                    return;
                case LockHit.Scrub when track is not null:
                    scene.HoldScrub(index / 1000d);
                    return;
                case LockHit.FontButton:
                    scene.ToggleFonts(null);
                    return;
                case LockHit.FontTile:
                    settings().LockClockFont = LockClockFonts.Key(LockClockFonts.All[index]);
                    SettingsChanged?.Invoke();
                    scene.SetClock(LockClockFonts.All[index], settings().LockClockGlass);
                    return;
                case LockHit.ClockGlass:
                    settings().LockClockGlass = !settings().LockClockGlass;
                    SettingsChanged?.Invoke();
                    scene.SetClock(LockClockFonts.Parse(settings().LockClockFont), settings().LockClockGlass);
                    return;
                case LockHit.Inert:
                    return;
            }
            // Reached by hits with no case, and by the guarded cases whose condition fails: a
            // device past the list, or the scrub bar with no track.
            Tap(LockTapKind.Click, at, screenX, screenY);
        });
        return hold;
    }

    /// <summary>
    /// While the scrub bar or the volume is held, pointer moves drag it; other moves do nothing.
    /// </summary>
    internal void Moved(LockWindow window, double? x, double? y)
    {
        if (scene is null || !window.Main) return;
        Safely(() =>
        {
            if (x is { } px && y is { } py)
            {
                if (scene.ScrubHeld)
                {
                    scene.HoldScrub(scene.ScrubFractionAt(px, py));
                    return;
                }
                if (scene.VolumeHeld)
                {
                    SetVolume?.Invoke(scene.VolumeFractionAt(px, py));
                    return;
                }
            }
        });
    }

    /// <summary>
    /// A release with a position seeks to the fraction times the duration, at least 1: 0.5 of a 240
    /// s song seeks to 120. A release without a position only lets go.
    /// </summary>
    internal void Released(LockWindow window, double? x, double? y)
    {
        if (scene is null || !window.Main) return;
        Safely(() =>
        {
            if (x is { } px && y is { } py && scene.ScrubHeld) scene.HoldScrub(scene.ScrubFractionAt(px, py));
            if (scene.ReleaseScrub() is { } fraction && x.HasValue && track is not null)
                Seek?.Invoke(fraction * Math.Max(track.Duration, 1));
            scene.HoldVolume(false);
        });
    }

    /// <summary>
    /// Only wheel turns over the main window reach the scene, with screen pixels turned into DIPs.
    /// </summary>
    private void Wheel(nint window, int x, int y, int delta)
    {
        if (scene is null || windows.FirstOrDefault(w => w.Main) is not { } main || main.Handle != window) return;
        var (px, py) = main.ToDips(x, y);
        scene.Wheel(px, py, delta);
    }

    /// <summary>
    /// Aimed at the next minute boundary each time, so the clock doesn't drift from the wall clock.
    /// </summary>
    private void ScheduleMinute()
    {
        minuteTimer.Stop();
        minuteTimer.Interval = LockText.UntilNextMinute(DateTime.Now);
        minuteTimer.Start();
    }

    private void Minute()
    {
        if (scene is null) return;
        scene.Minute();
        ScheduleMinute();
    }

    private void ScheduleLine()
    {
        lineTimer.Stop();
        // With no lyrics showing, or no next line, the timer stays stopped.
        if (scene is { LyricsShowing: true } && scene.UntilNextLine() is { } wait) lineTimer.Interval = wait;
        else return;
        lineTimer.Start();
    }

    private void NextLine()
    {
        scene?.UpdateLyrics(true, false);
        ScheduleLine();
    }

    /// <summary>Keeps the screen on while lyrics show to a playing song, where the lyrics ask for it.</summary>
    private void Keep()
        => keeper.Set(scene is { LyricsShowing: true } or { SceneView: DesktopStyle.Aura }
            && track?.Playing == true && Lyrics is { KeepScreenOn: true, Status: LockLyricsStatus.Synced or LockLyricsStatus.Loading });

    /// <summary>
    /// Nothing is scheduled without the IdleLock part, with Lock Screen or the idle limit off,
    /// while up, while Windows is locked or while a screen saver is on.
    /// </summary>
    private void ScheduleIdle()
    {
        idleTimer.Stop();
        if (!Has(NeedleParts.IdleLock)) return;
        NeedleSettings s = settings();
        session.Register();
        if (sessionLocked && LockNative.SessionIsLocked() is false) sessionLocked = false;
        if (!s.LockScreen || s.NeedleLockIdle <= 0 || Up || sessionLocked || ScreenSaverOn()) return;
        var wait = IdleSchedule.Next(IdleNow(), TimeSpan.FromMinutes(s.NeedleLockIdle));
        // Where IdleSchedule gives no wait, the check polls again after a second.
        idleTimer.Interval = wait ?? TimeSpan.FromSeconds(1);
        idleTimer.Start();
    }

    /// <summary>Checks again at the limit, and shows the lock screen when the input has
    /// really been idle for the whole limit.</summary>
    private void IdleCheck()
    {
        NeedleSettings s = settings();
        if (s.NeedleLockIdle <= 0 || Up || ScreenSaverOn()) return;
        var limit = TimeSpan.FromMinutes(s.NeedleLockIdle);
        session.Register();
        var locked = LockNative.SessionIsLocked();
        if (locked is false) sessionLocked = false;
        if (sessionLocked || locked == true)
        {
            // Windows' own is up; the lock screen waits until that's gone.
            idleSawLocked = true;
            idleTimer.Interval = limit; idleTimer.Start();
            return;
        }
        if (idleSawLocked)
        {
            // Windows' was just unlocked: the clock starts from zero.
            idleSawLocked = false; activeSince = Environment.TickCount64;
        }
        if (IdleNow() < limit) { ScheduleIdle(); return; }
        // A full-screen program in front puts the check off by a whole limit.
        if (Monitors.FullScreenInFront()) { idleTimer.Interval = limit; idleTimer.Start(); return; }
        Show("idle");
        // A show that didn't happen, such as a failed hook, is retried after another limit.
        if (!Up) { idleTimer.Interval = limit; idleTimer.Start(); }
    }

    /// <summary>Acts on a lock-screen tile's command.</summary>
    private void TileCommand(string command)
    {
        Log.Info("lock tile: " + command);
        switch (command)
        {
            case "playpause": PlayPause?.Invoke(); break;
            case "next": Next?.Invoke(); break;
            case "previous": Previous?.Invoke(); break;
        }
    }

    /// <summary>Sends the tile what plays now, and the cover only when it changed.</summary>
    private void SendTile()
    {
        if (pipe is null) return;
        // Title and artist go out blank when nothing plays, so the tile shows no song.
        pipe.Song(track?.Playing == true, hasMusic ? track?.Title : "", hasMusic ? track?.Artist : "");
        string key = hasMusic ? art?.Key ?? "" : "";
        if (key == tileCoverKey) return;
        tileCoverKey = key;
        if (key.Length == 0 || art is null) { pipe.Cover(TileCoverSide, null); return; }
        pipe.Cover(TileCoverSide, LockPipe.Square(art.Pixels, art.Width, art.Height, TileCoverSide));
    }

    /// <summary>
    /// Sets or restores Windows' lock-screen picture — only where the settings ask for
    /// Needle's own picture there.
    /// </summary>
    private async Task UpdateBackground()
    {
        if (!Has(NeedleParts.LockScreenPicture)) return;
        try
        {
            NeedleSettings s = settings();
            // A cover is wanted only for music with artwork that isn't the non-music picture
            // remembered in iconKey.
            bool coverWanted = hasMusic && track?.NotMusic != true && art is not null
                && (iconKey.Length == 0 || art.Key != iconKey);
            LockBackdrop? want = s.LockScreen && s.LockScreenCover && background.Supported
                ? WindowsPictureNow(s, coverWanted) : null;
            if (want is not { } wanted)
            {
                windowsPictureLater?.Stop();
                if (backgroundKey.Length > 0 || background.Pending) { backgroundKey = ""; await background.Restore(); }
                return;
            }
            MonitorInfo m = Monitors.Primary();
            // Output is at most 2560 wide, keeping the display's aspect: 3840x2160 gives
            // 2560x1440, 1920x1200 stays 1920x1200.
            int pw = Math.Min(m.Bounds.Width, 2560), ph = (int)Math.Round(pw * (double)m.Bounds.Height / m.Bounds.Width);
            if (wanted.Kind != LockBackdropKind.Cover)
            {
                double blur = Looks.LockBlur(s);
                string key = LockBackdrops.Key(wanted, null, blur, pw, ph,
                    wanted.Kind == LockBackdropKind.Picture ? Stamp(wanted.Picture) : 0);
                // An unchanged key means that picture is already shown or on its way.
                if (key == backgroundKey) return;
                backgroundKey = key;
                WindowsPictureSoon(wanted, key, blur, pw, ph);
            }
            else
            {
                windowsPictureLater?.Stop();
                if (art!.Key == backgroundKey) return;
                backgroundKey = art.Key;
                Artwork picture = art;
                // The cover is blurred at a fixed radius of 70 and darkened by 0.2, independent of
                // the lock's blur setting.
                var blurred = painter.Backdrop(picture, pw, ph, 1f, 70, 1.25, 0.16, false);
                try
                {
                    byte[] pixels = painter.Snapshot(pw, ph, ctx => LockPainter.DrawBackdrop(ctx, blurred, pw, ph, 0.2, null));
                    var file = new Artwork { Key = picture.Key, Width = pw, Height = ph, Pixels = pixels };
                    byte[] png = await file.EncodePngAsync();
                    if (backgroundKey != picture.Key) return;   // a picture changed while it was being made
                    await background.Show(png, picture.Key);
                }
                finally { blurred?.Dispose(); }
            }
        }
        catch (Exception e) { Log.Error("lock screen picture", e); }
    }

    /// <summary>A change of displays: the picture again, and while up, the windows too.</summary>
    public void DisplayChanged()
    {
        windowsWallpaperRead = false;
        UpdateBackground();
        if (!Up) return;
        Rebuild();
    }

    private void Rebuild() => Safely(DoRebuild);

    /// <summary>The windows and their scenes again; where the new ones fail, the old ones stay.</summary>
    private void DoRebuild()
    {
        if (scene is { Quiet: false })
        {
            lastMode = scene.Mode; lastScene = scene.SceneView;
        }
        bool quiet = !hasMusic || track is null;
        var oldViews = desktopViews;
        desktopViews = null;
        var oldLives = lives.ToList();
        var oldSides = sides.ToList();
        lives.Clear();
        sides.Clear();
        var oldWordLive = wordLive;
        wordLive = null;
        wordLiveUnder = -1;
        var oldScene = scene;
        var firstWindows = windows.ToList();
        scene = null;
        windows.Clear();
        try { Build(quiet, rebuilt: true); }
        catch
        {
            // What the failed build made goes, and the old ones are back in their places.
            foreach (var w in windows) Step("new window", w.Dispose);
            windows.Clear(); windows.AddRange(firstWindows);
            scene = oldScene;
            DropDesktopViews(); desktopViews = oldViews;
            foreach (var v in lives.Values) Step("new live background", v.Dispose);
            lives.Clear(); sides.Clear();
            foreach (var (w, v) in oldLives) lives[w] = v;
            foreach (var (w, v) in oldSides) sides[w] = v;
            Step("new live under the words", () => wordLive?.Dispose());
            wordLive = oldWordLive; WordLiveShown();
            throw;
        }
        // The guard moves to the new handles before the old windows are disposed.
        guard.SetWindows(windows.Select(w => w.Handle));
        Step("old desktop views", () => oldViews?.Dispose());
        foreach (var (_, v) in oldLives) Step("old live background", v.Dispose);
        Step("old live under the words", () => oldWordLive?.Dispose());
        Step("old scene", () => oldScene?.Dispose());
        foreach (var w in firstWindows) Step("old window", w.Dispose);
        try { Glow?.NeedleLock(windows.Select(w => w.Handle).ToList()); }
        catch (Exception e) { Log.Error("needle lock: glow", e); }
    }

    /// <summary>Puts Windows' lock-screen picture back now, waiting up to 4 s.</summary>
    private void RestoreBackgroundNow()
    {
        if (!Has(NeedleParts.LockScreenPicture)) return;
        if (backgroundKey.Length == 0 && !background.Pending) return;
        backgroundKey = "";
        try
        {
            if (!Task.Run(() => background.RestoreForExit()).Wait(TimeSpan.FromSeconds(4)))
                Log.Warn("lock screen picture: the restore didn't finish in 4 s");
        }
        catch (Exception e) { Log.Error("lock screen picture: restore", e); }
    }

    private void SessionEnding()
    {
        Log.Info("session ends: Windows' lock-screen picture as it was");
        RestoreBackgroundNow();
    }

    /// <summary>
    /// Leave runs first, since it stops the guard and disposes scenes drawn with the painter; the
    /// picture is restored before the guard, session watch and painter go.
    /// </summary>
    public void Dispose()
    {
        if (Up) Leave(false, quiet: true);
        idleTimer.Stop();
        windowsPictureLater?.Stop();
        hotkey?.Dispose();
        pipe?.Dispose();
        RestoreBackgroundNow();
        guard.Dispose();
        session.Dispose();
        painter.Dispose();
    }

    /// <summary>Puts the lock up as the screen saver.</summary>
    public SaverStart ShowAsScreenSaver()
    {
        if (Up) { asScreenSaver = true; Log.Info("needle lock: already up — it's the screen saver now"); return SaverStart.Shown; }
        asScreenSaver = true;
        Show("screen saver");
        if (Up) return SaverStart.Shown;
        asScreenSaver = false;
        return !sessionLocked && Allowed()
            ? SaverStart.Failed
            : SaverStart.NotNow;
    }

    /// <summary>
    /// True only for a screen-saver show set to lock Windows afterwards; Leave then skips the
    /// unlock sound.
    /// </summary>
    private bool ScreenSaverLocksAfter() => asScreenSaver && ScreenSaverLocks();

    /// <summary>
    /// Reports whether this show failed, and clears the flag so the next normal show isn't treated
    /// as a screen saver.
    /// </summary>
    private void ScreenSaverEnded()
    {
        if (!asScreenSaver) return;
        asScreenSaver = false;
        Log.Info(failedThisTime
            ? "needle lock: the screen saver ends with it (after a failure)"
            : "needle lock: the screen saver ends with it");
        ScreenSaverGone?.Invoke(failedThisTime);
    }

    /// <summary>Whether Windows' own screen saver is on the desktop.</summary>
    private bool ShownElsewhere { get; set; }

    /// <summary>
    /// Tells the lock screen Windows' own screen saver is now on the desktop, or gone.
    /// While it's on, this lock screen leaves and doesn't come by idle.
    /// </summary>
    public void ScreenSaverElsewhere(bool up)
    {
        if (up == ShownElsewhere) return;
        ShownElsewhere = up;
        var now = DateTimeOffset.Now;
        if (up)
        {
            if (Up) { Log.Info("needle lock: Windows' screen saver shows its own — this one goes"); Leave(false, quiet: true); }
            sounds.NeedleLockShown(now);
            idleTimer.Stop();                      // no idle re-start on top of Windows' own
        }
        else
        {
            sounds.NeedleLockGone(false, now);
            activeSince = Environment.TickCount64; // the check's input clock from zero
            ScheduleIdle();
        }
        try { CoversDesktop?.Invoke(up); }
        catch (Exception e) { Log.Error("needle lock: the desktop scene", e); }
    }

    /// <summary>
    /// Returned by ShowAsScreenSaver.
    /// </summary>
    public enum SaverStart
    {
        Shown = 0,
        NotNow = 1,
        Failed = 2,
    }
}
