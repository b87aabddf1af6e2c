using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Needle.Diagnostics;
using Needle.Glow;
using Needle.Platform;
using Needle.Platform.Taskbar;
using Needle.Taskbar;
using Windows.System;
using static Needle.Platform.Native;

namespace Needle.App;
/// <summary>
/// Restyles the taskbar: watches the visible and maximised windows and the desktop behind the bar, follows the
/// music's cover colour and beat, and puts Windows' own look back when it's turned off, isn't allowed any more, or
/// explorer keeps crashing with it on.
/// </summary>
public sealed class TaskbarController : IDisposable
{
    public const string FuseKey = "taskbarFuse";
    public const string CantChangeKey = "taskbarCantChange";
    /// <summary>
    /// Told, a few seconds after the XAML part is loaded, whether it failed to take hold in explorer.
    /// </summary>
    public Action<bool>? CantChange;
    Action<bool?>? trayThemeChanged;
    bool? trayTheme;
    /// <summary>
    /// Setting the callback reports the current tray theme to it at once, so a late subscriber
    /// isn't left waiting for the next change.
    /// </summary>
    public Action<bool?>? TrayTheme { get => trayThemeChanged; set { trayThemeChanged = value; value?.Invoke(trayTheme); } }
    /// <summary>
    /// Only a change is passed on; null means the tray icon no longer follows the bar.
    /// </summary>
    void TellTrayTheme(bool? dark) { if (dark == trayTheme) return; trayTheme = dark; TrayTheme?.Invoke(dark); }
    readonly DispatcherQueue queue;
    Needle.Taskbar.TaskbarSettings settings;
    readonly Action fuseTripped;
    readonly ShellWindow window;
    readonly DispatcherQueueTimer settle, frames, reload;
    ITaskbarEngine? engine;
    /// <summary>Whether the XAML part took hold in explorer — checked a few seconds after it's loaded.</summary>
    bool xamlWorks = true;
    TaskbarSnapshot? snapshot;
    Process? explorer;
    readonly TaskbarFuse fuse = new();
    readonly TaskbarScan scan = new();
    readonly int build = Environment.OSVersion.Version.Build;
    readonly TaskbarHideKeeper hider;
    readonly IAutoHideMemory hideMemory;
    bool guardStarted;
    readonly Action hideSwitchedOff;
    IReadOnlyList<string> conflicts = [];
    bool? hideApplied;
    bool hiding;
    readonly TaskbarVanish vanish = new();
    uint? cover;
    uint coverFrom;
    double beat;
    double? sceneLuma;
    double? wallpaperLuma;
    int wallpaperReads;
    bool allowed;
    long easeStart = -1;
    double lastBeat = -1;
    bool HideWish => engine != null && settings.Hide;
    public TaskbarEngine Engine => TaskbarSupport.EngineFor(build);
    /// <param name="allowed">False once the free days are over: nothing is restyled, though the setting is kept.</param>
    public TaskbarController(DispatcherQueue queue, Needle.Taskbar.TaskbarSettings settings,
        Needle.Taskbar.IAutoHideMemory hideMemory, Action fuseTripped, Action hideSwitchedOff, bool allowed = true)
    {
        this.queue = queue;
        this.settings = settings;
        this.fuseTripped = fuseTripped;
        this.hideSwitchedOff = hideSwitchedOff;
        this.allowed = allowed;
        this.hideMemory = hideMemory;
        this.hider = new TaskbarHideKeeper(new TaskbarAutoHide(), hideMemory);
        settle = OneShot(TimeSpan.FromMilliseconds(30), () => { snapshot = null; Apply(); });
        reload = OneShot(TimeSpan.FromSeconds(2), ExplorerBack);
        frames = queue.CreateTimer(); frames.Interval = TimeSpan.FromMilliseconds(33); frames.IsRepeating = true;
        frames.Tick += (_, _) => Guard.Run("taskbar: frame", Frame);
        scan.Changed += Soon;
        window = new ShellWindow(this);
        Log.Info($"taskbar: Windows build {build}, engine {Engine}" +
            (Engine == TaskbarEngine.Xaml && !XamlTaskbar.DllPresent ? " (Needle.TaskbarXaml.dll missing)" : ""));
        if (Engine == TaskbarEngine.Xaml) _ = Task.Run(() => XamlTaskbar.CleanCopies(false));
        // Windows a run before left hidden are shown again, unless this run hid them itself.
        bool? hidden = hideMemory.Vanished;
        Update(settings, null);
        if (hidden == true && !vanish.Hidden)
        {
            TaskbarVanish.ShowAll(true, false);
            hideMemory.Vanished = false;
            Log.Info("taskbar hide: the taskbar's windows a run before left hidden shown again");
        }
    }
    DispatcherQueueTimer OneShot(TimeSpan after, Action action)
    {
        var t = queue.CreateTimer(); t.Interval = after; t.IsRepeating = false;
        t.Tick += (_, _) => { t.Stop(); Guard.Run("taskbar timer", action); };
        return t;
    }
    public void Update(Needle.Taskbar.TaskbarSettings next, Dictionary<string, JsonElement>? other)
    {
        bool turnedOn = next.Enabled && !settings.Enabled;
        settings = next;
        if (turnedOn) { fuse.Reset(); other?.Remove(FuseKey); }
        // Other taskbar mods are looked for when it starts or is turned on; with any running it stays off unless allowed.
        bool run = allowed && next.Enabled && Engine != TaskbarEngine.None && (Engine != TaskbarEngine.Xaml || XamlTaskbar.DllPresent);
        if (run && (engine == null || turnedOn))
        {
            conflicts = TaskbarConflicts.Find();
            if (conflicts.Count > 0)
                Log.Info("taskbar: found " + string.Join(", ", conflicts) + (next.AllowWithMods
                    ? " — on anyway, as allowed" : " — not turning on"));
        }
        if (run && conflicts.Count > 0 && !next.AllowWithMods) run = false;
        if (!run) { Stop(); return; }
        if (engine == null) Start();
        snapshot = null;
        // A change of the hide switch shows in the look at once, before Windows answers it.
        var hideWish = HideWish;
        if (hideWish != hideApplied) hiding = hideWish;
        Watch();
        Apply();
        ApplyHide(hideWish);
    }
    /// <summary>
    /// The visible and maximised windows are only watched while a look follows them, and not while the bar hides.
    /// </summary>
    void Watch()
        => scan.Watch(true, !hiding && (settings.VisibleWindow.Enabled || settings.MaximisedWindow.Enabled));

    /// <summary>Turns Windows' auto-hide on or off to match the switch; where Windows refuses, the bar stays shown.</summary>
    void ApplyHide(bool wish)
    {
        // hideApplied is null when the last attempt couldn't reach Windows' auto-hide at all, so a
        // later call always tries again.
        if (wish == hideApplied) return;
        bool refusedBefore = hider.Refused;
        HideOutcome how;
        try { how = hider.Apply(wish); }
        catch (Exception ex) { Log.Error("taskbar: hide", ex); how = HideOutcome.ApisMissing; }
        // Where the auto-hide calls are missing, the applied state stays unknown (null) rather
        // than matching the wish.
        hideApplied = how != HideOutcome.ApisMissing ? wish : null;
        // Auto-hide turned off in Windows meanwhile: the switch follows it.
        if (how == HideOutcome.TurnedOff && settings.Hide && !refusedBefore) { HideTurnedOffInWindows(); return; }
        window.Listen(hideApplied == true);
        SetHiding(hideApplied == true && !hider.Refused);
        Vanish(hideApplied == true && !hider.Refused);
    }
    /// <summary>Hides the taskbar's windows, or shows them again — a guard process is started first, which shows
    /// them if this run ends without doing so.</summary>
    void Vanish(bool hidden)
    {
        // Only a change does anything.
        if (hidden == vanish.Hidden) return;
        try
        {
            if (hidden && !guardStarted)
            {
                // The guard is given this run's id and start time.
                using var self = Process.GetCurrentProcess();
                using var start = Process.Start(new ProcessStartInfo(Environment.ProcessPath!,
                    $"--taskbar-guard {Environment.ProcessId} {self.StartTime.ToFileTimeUtc()}")
                    { UseShellExecute = false, CreateNoWindow = true });
                // Without a guard, nothing would show the windows if this run died, so they're
                // left as they are.
                if (start == null) { Log.Info("taskbar hide: the guard didn't start — the windows stay"); return; }
                guardStarted = true;
            }
            // Remembered before hiding, so a run that ends without showing them lets the next one do it.
            if (hidden) hideMemory.Vanished = true;
            vanish.Set(hidden, TaskbarScan.ExplorerPid());
            // Cleared only after they're shown, for the same reason.
            if (!hidden) hideMemory.Vanished = false;
            Log.Info(hidden ? "taskbar hide: the taskbar's windows hidden" : "taskbar hide: the taskbar's windows shown again");
        }
        catch (Exception ex) { Log.Error("taskbar hide: the windows", ex); }
    }
    /// <summary>Whether the bar is hiding: what's watched and how it's painted follow it.</summary>
    void SetHiding(bool now)
    {
        if (now == hiding) return;
        hiding = now;
        if (engine == null) return;
        snapshot = null;
        Watch();
        Apply();
    }
    /// <summary>
    /// Asked whenever Windows says the bar's state may have changed: auto-hide turned off in Windows turns the
    /// switch off too.
    /// </summary>
    void HideMaybeTouched()
    {
        if (hideApplied != true) return;
        var now = hider.Noticed();
        if (now == null) return;
        if (now == true) { SetHiding(true); if (HideWish) Vanish(true); }
        else HideTurnedOffInWindows();
    }

    /// <summary>
    /// Auto-hide was turned off in Windows — the person's choice, so the switch goes off as well.
    /// </summary>
    void HideTurnedOffInWindows()
    {
        Log.Info("taskbar hide: auto-hide is off in Windows — the person's choice, the switch is off");
        settings.Hide = false;
        hideApplied = false;
        window.Listen(false);
        SetHiding(false);
        Vanish(false);
        hideSwitchedOff();
    }
    /// <summary>The session ends: unless this run starts again at login, auto-hide is put back and the taskbar's
    /// windows shown again.</summary>
    public void SessionEnding(bool startsAtLogin)
    {
        if (settings.Hide && hideApplied == true) HideMaybeTouched();
        if (startsAtLogin || hideApplied == false) return;
        try { Log.Info($"taskbar hide: the session ends — {hider.Apply(false)}"); } catch (Exception ex) { Log.Error("taskbar hide: the session ends", ex); }
        hideApplied = null;
        Vanish(false);
    }

    /// <summary>The free days ran out, or a code came in, while this run is open: the taskbar stops or starts again
    /// at once rather than at the next start.</summary>
    public void SetAllowed(bool now)
    {
        if (now == allowed) return;
        allowed = now;
        Log.Info(now ? "taskbar: allowed again (a code is in)" : "taskbar: stops: the free days are over");
        Update(settings, null);
    }

    void Start()
    {
        try
        {
            engine = Engine != TaskbarEngine.Xaml
                ? new AccentTaskbar() : new XamlTaskbar();
            Log.Info($"taskbar: on ({Engine})");
            WatchExplorer();
            // The XAML part is loaded into the running explorer.
            if (engine is XamlTaskbar) _ = Load();
            ReadWallpaper();
        }
        catch (Exception ex) { Log.Error("taskbar: start", ex); engine = null; }
    }
    void Stop()
    {
        scan.Watch(false, false);
        frames.Stop(); settle.Stop(); reload.Stop();
        TellTrayTheme(null);
        // Bumping the counter makes any wallpaper read still running drop its result when it
        // finishes.
        wallpaperLuma = null; wallpaperReads++;     // a backdrop in flight says it's out of date
        if (engine != null)
        {
            // Dispose puts Windows' own look back itself.
            try { engine.Dispose(); } catch (Exception ex) { Log.Error("taskbar: restore", ex); }
            engine = null;
            explorer?.Dispose(); explorer = null;
            Log.Info("taskbar: off, Windows' own look back");
        }
        // Checked before auto-hide is turned off, so a change the person made in Windows turns the
        // switch off first.
        if (settings.Hide && hideApplied == true) HideMaybeTouched();
        // Off means the bar doesn't hide either.
        ApplyHide(false);
    }
    async Task Load(int attempt = 0)
    {
        if (engine is not XamlTaskbar xaml) return;
        int pid = TaskbarScan.ExplorerPid();
        if (pid == 0) return;
        int hr = await xaml.LoadInto(pid);
        if (hr < 0) Log.Warn($"taskbar: the XAML part couldn't be loaded into explorer (0x{hr:X8})");
        Apply();
        // Whether it took hold is checked a few seconds later; with no background part found yet it's loaded
        // again, up to five more times, while it's the same explorer.
        OneShot(TimeSpan.FromSeconds(5), () =>
        {
            // The check only counts for the same XAML engine that did this load; a restart or a
            // stop in the meantime makes it stale.
            if (engine is not XamlTaskbar x || !ReferenceEquals(x, xaml)) return;
            Log.Info($"taskbar: XAML part status {x.Status}, {x.FoundCount} background part(s) found");
            // Six loads at most in all (attempt 0 to 5), five seconds apart, and only while
            // explorer's pid hasn't changed.
            if (x.FoundCount == 0 && attempt < 5 && TaskbarScan.ExplorerPid() == pid) { _ = Load(attempt + 1); return; }
            // It only counts as working if the load returned success and a background part was
            // found.
            xamlWorks = hr >= 0 && x.FoundCount > 0;
            CantChange?.Invoke(!xamlWorks);
            Apply();
        }).Start();
    }
    /// <summary>The shade of the player's scene near the taskbar, or null; it's preferred over the wallpaper's.</summary>
    public void SetScene(double? luma) { if (luma != sceneLuma) { sceneLuma = luma; Apply(); } }

    /// <returns>The shade behind the bar: the scene's, else the wallpaper's, or null if neither is known.</returns>
    double? Behind {
        get {
            return sceneLuma ?? wallpaperLuma;
        }
    }

    void ReadWallpaper()
    {
        // Only the XAML part asks for it; it's read in the background.
        if (engine is not XamlTaskbar) return;
        // Each read takes a number; only the newest read may store its result.
        var read = ++wallpaperReads;
        var main = Monitors.Primary();
        Guard.RunAsync("taskbar: the wallpaper's shade", async () =>
        {
            double? luma = await TaskbarWallpaper.LumaUnderBarAsync(main);
            // A result from an older read, or one arriving after the engine changed, is dropped.
            if (read != wallpaperReads || engine is not XamlTaskbar) return;    // a newer read, or the engine changed
            if (luma != wallpaperLuma) Log.Info("taskbar: the wallpaper under the bar is " + (luma == null ? "unknown" : $"{(luma < 0.5 ? "dark" : "light")} ({luma.Value:F2})"));
            wallpaperLuma = luma;
            Apply();
        });
    }

    /// <summary>
    /// The music's cover colour, eased to from the one showing while a look in use takes the album colour.
    /// </summary>
    /// <param name="average">The music's cover, or null to take the album colour out.</param>
    public void SetCover(Windows.UI.Color? average)
    {
        var to = average is { } a ? TaskbarColor.From(255, a.R, a.G, a.B) : (uint?)null;
        if (to == cover) return;
        // With nothing showing yet, the ease starts from the target itself, so the first cover
        // appears without a fade. Only null to null returns early above, so "to" is never null
        // when nothing shows.
        coverFrom = CoverNow() ?? to!.Value;
        cover = to;
        // The ease only runs while a look in use takes the album colour; otherwise the new colour
        // applies at once (easeStart -1).
        easeStart = cover != null && UsesMode(TaskbarMode.Album) ? Environment.TickCount64 : -1;
        // The timer is still running while one ease is, so leaving it running for the next ease is right.
        if (easeStart >= 0 && !frames.IsRunning) frames.Start();
        Apply();
    }
    /// <summary>The music's beat level, kept between 0 and 1.</summary>
    public void FeedBeat(double level)
    {
        // NaN or infinity count as silence (0); other levels are clamped to 0 to 1.
        beat = double.IsFinite(level) ? Math.Clamp(level, 0, 1) : 0;
        // Frames only run while a look in use follows the beat.
        if (engine == null || !UsesMode(TaskbarMode.Beat)) return;
        if (!frames.IsRunning) frames.Start();
    }
    public bool WantsBeat => engine != null && UsesMode(TaskbarMode.Beat);
    /// <summary>Repaints while the cover colour eases or the beat moves, and stops the timer once neither does.</summary>
    void Frame()
    {
        // With AlbumEase of, say, 400 ms, an ease started 250 ms ago is still running; at 400 ms
        // or later it's over and easeStart goes back to -1.
        bool easing = easeStart >= 0 && Environment.TickCount64 - easeStart < TaskbarLooks.AlbumEase.TotalMilliseconds;
        if (easeStart >= 0 && !easing) easeStart = -1;
        if (UsesMode(TaskbarMode.Beat)) beat = Math.Clamp(BeatSignal.LevelNow, 0, 1);
        // Beat moves under 0.004 aren't worth a repaint; lastBeat starts at -1, so the first frame
        // always counts as a change.
        bool changed = UsesMode(TaskbarMode.Beat) && Math.Abs(beat - lastBeat) > 0.004;
        // The last Apply after stopping paints the final state, with the ease finished.
        if (!easing && !changed) { frames.Stop(); Apply(); return; }
        lastBeat = beat;
        Apply();
    }
    /// <summary>The cover colour as far as it's eased, or null with no cover.</summary>
    uint? CoverNow() => cover is not uint to ? null
        : easeStart < 0 ? to
        : TaskbarLooks.Mix(coverFrom, to, TaskbarLooks.EaseInOut((Environment.TickCount64 - easeStart)
            / TaskbarLooks.AlbumEase.TotalMilliseconds));
    /// <summary>Whether a look in use — the bar's own, or an enabled state's other than one cleared while hiding —
    /// is in this mode.</summary>
    bool UsesMode(TaskbarMode mode)
        => (!hiding && TaskbarModes.Parse(settings.Mode) == mode)
            || settings.States.Any(s => s.Item2.Enabled && !(hiding && TaskbarLooks.ClearWhileHidden(s.Item1))
                && TaskbarModes.Parse(s.Item2.Mode) == mode);
    /// <summary>
    /// Repaints from a fresh look once things have settled.
    /// </summary>
    void Soon()
    {
        if (engine == null) return;
        // Changes that come in a burst restart nothing: one repaint follows 30 ms after the first,
        // with a fresh snapshot.
        if (!settle.IsRunning) settle.Start();
    }
    void Apply()
    {
        if (engine == null) return;
        try
        {
            snapshot ??= scan.Look();

            var accent = CoverNow();
            var rows = new List<(TaskbarBar, TaskbarAppearance)>();
            TaskbarAppearance? primary = null;
            foreach (var bar in snapshot.Bars)
            {
                // The XAML part paints every bar from the primary one's scene.
                var scene = engine is XamlTaskbar ? snapshot.PrimaryScene() : snapshot.SceneFor(bar);
                var (state, mode, color) = TaskbarLooks.Pick(settings, scene, hiding);
                rows.Add((bar, TaskbarLooks.Resolve(mode, color, accent, beat)));
                // The primary bar's look is taken without the beat, so the tray theme doesn't
                // flicker with the music.
                if (bar.Primary) primary = TaskbarLooks.Resolve(mode, color, accent, 0);
            }
            bool? dark = primary is { } look ? TaskbarLooks.DarkFor(look, Behind) : null;
            // The line is only hidden on builds that can hide it, whether the setting asks or the
            // bar is hiding.
            engine.Apply(rows, (settings.HideLine || hiding) && TaskbarSupport.CanHideLine(build), dark);
            // The tray icon only follows a XAML part that took hold.
            TellTrayTheme(engine is XamlTaskbar && xamlWorks ? dark : null);
        }
        catch (Exception ex) { Log.Error("taskbar: apply", ex); }
    }
    /// <summary>Watches explorer, so its ends with the look on can be counted.</summary>
    void WatchExplorer()
    {
        var pid = TaskbarScan.ExplorerPid();
        // Already watching this explorer: nothing to do. The old Process is disposed before a new
        // one is watched.
        if (pid == 0 || explorer?.Id == pid) return;
        explorer?.Dispose();
        try
        {
            var p = Process.GetProcessById(pid);
            p.EnableRaisingEvents = true;
            p.Exited += (_, _) => queue.TryEnqueue(() => Guard.Run("taskbar: explorer ended", () => ExplorerExited(p)));
            explorer = p;
        }
        catch (Exception ex) { Log.Warn("taskbar: can't watch explorer: " + ex.Message); }
    }

    void ExplorerExited(Process p)
    {
        // ExitCode throws if the exit code isn't available; 0 is logged instead.
        int code = 0; try { code = p.ExitCode; } catch (InvalidOperationException) { }
        bool withLook = engine?.Applied ?? false;
        Log.Info($"taskbar: explorer ended (0x{code:X8}){(withLook ? " with Needle's look on" : "")}");
        // Too many crashes with the look on turn the taskbar off.
        if (fuse.ExplorerExited(code, withLook))
        {
            Log.Warn($"taskbar: explorer crashed {2} times with Needle's look on — turning the taskbar off");
            settings.Enabled = false;
            Stop();
            fuseTripped();
        }
    }
    void ExplorerBack()
    {
        // A fresh explorer knows nothing of this run's auto-hide or app bar: both are set again.
        if (hideApplied == null) ApplyHide(HideWish);
        window.Listen(hideApplied == true);
        try { vanish.ExplorerBack(TaskbarScan.ExplorerPid()); } catch (Exception ex) { Log.Error("taskbar hide: explorer back", ex); }
        if (engine == null) return;
        WatchExplorer();
        snapshot = null;
        // The XAML part is loaded into the new explorer.
        if (engine is XamlTaskbar) _ = Load();
        else Apply();
    }
    /// <summary>Something the look depends on changed.</summary>
    /// <param name="explorerBack">Explorer restarted: the hidden windows are dealt with again, and the look and
    /// auto-hide are set again a moment later.</param>
    /// <param name="backdrop">The wallpaper may have changed, so its shade is read again.</param>
    void Changed(bool explorerBack, bool backdrop = false)
    {
        // The hidden windows are handled at once, not after the settle delay, so the new
        // explorer's windows don't show in between.
        if (explorerBack && vanish.Hidden) try { vanish.ExplorerBack(TaskbarScan.ExplorerPid()); } catch (Exception ex) { Log.Error("taskbar hide: explorer back", ex); }
        // The new explorer is given a moment to settle first.
        if (explorerBack && (engine != null || hideApplied == null)) { reload.Stop(); reload.Start(); }
        if (engine == null) return;
        if (backdrop) ReadWallpaper();
        Soon();
    }
    public void Dispose()
    {
        Stop();
        // The taskbar's windows are shown again.
        Vanish(false);
        vanish.Dispose();
        scan.Dispose();
        window.Dispose();
    }
    /// <summary>
    /// A hidden window for the shell's messages: the app bar notice of auto-hide changes, explorer's restart, and
    /// setting, display and colour changes.
    /// </summary>
    sealed class ShellWindow : NativeWindow
    {
        const uint AbmNew = 0, AbmRemove = 1;
        const uint AbnStateChange = 0;
        static readonly uint TaskbarCreated = RegisterWindowMessage("TaskbarCreated");
        static readonly uint AppBarMessage = RegisterWindowMessage("Needle.TaskbarAppBar");
        readonly TaskbarController owner;
        bool appBar;
        public ShellWindow(TaskbarController owner)
        {
            this.owner = owner;
            Create("Needle.Taskbar", 0, 0, 0, 0, 0, 0, "Needle taskbar");
        }
        public void Listen(bool on)
        {
            if (on == appBar) return;
            var abd = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>(), hWnd = Handle, uCallbackMessage = AppBarMessage };
            // Registration counts only if the shell accepts it; removal always marks it gone.
            if (on) appBar = SHAppBarMessage(AbmNew, ref abd) > 0;
            else { SHAppBarMessage(AbmRemove, ref abd); appBar = false; }
        }
        public override void Dispose() { Listen(false); base.Dispose(); }
        protected override nint? OnMessage(uint msg, nint wParam, nint lParam)
        {
            if (msg == AppBarMessage)
            {
                // ABN_STATECHANGE: auto-hide may have been switched.
                if ((uint)wParam == AbnStateChange)
                    owner.queue.TryEnqueue(() => Guard.Run("taskbar: hide changed?", owner.HideMaybeTouched));
                return 0;
            }
            if (msg == TaskbarCreated)
            {
                // Cleared so Listen(true) registers again with the new shell instead of returning
                // early.
                appBar = false;         // The new shell has never heard of this window's registration.
                owner.Changed(explorerBack: true);
                return 0;
            }
            switch (msg)
            {
                // wParam 20 is SPI_SETDESKWALLPAPER; this case has to come before the plain 0x001A
                // case to catch it.
                case 0x001A when wParam == 20:      // WM_SETTINGCHANGE for the desktop wallpaper,
                case 0x0015:                        // WM_SYSCOLORCHANGE,
                case 0x007E:                        // WM_DISPLAYCHANGE.
                    owner.Changed(explorerBack: false, backdrop: true);
                    break;
                case 0x001A:                        // Any other WM_SETTINGCHANGE may be auto-hide's.
                    owner.queue.TryEnqueue(() => Guard.Run("taskbar: hide changed?", owner.HideMaybeTouched));
                    owner.Changed(explorerBack: false);
                    break;
                case 0x02E0: case 0x031A: case 0x0320:      // WM_DPICHANGED and the theme and colour broadcasts.
                    owner.Changed(explorerBack: false);
                    break;
                default:
                    break;
            }
            return null;            // Default handling.
        }
    }
}
