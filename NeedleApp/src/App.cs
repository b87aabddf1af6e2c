/*
 * Runs the app's live side as one part of a partial class: the island, the tray menu, the desktop
 * scene, the M9 island features, weather, and the licence gate. EffectiveAllowed joins the
 * licence, the host grant and the integrity check. IslandWanted, Menu, HostTampered and the other
 * apply methods read it to decide what shows. Most work runs on the app's DispatcherQueue through
 * the Timer helper and the Guard wrappers, which log failures and keep the app running. StartM9
 * wires timers, audio outputs, power and weather once; ApplyM9Settings runs again on each reload;
 * StopM9 undoes it at exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.System;
using Needle.Audio;
using Needle.Desktop;
using Needle.App.Desktop;
using Needle.App.Lock;
using Needle.App.Preview;
using Needle.Diagnostics;
using Needle.Hardware;
using Needle.Ipc;
using Needle.Island;
using Needle.Licensing;
using Needle.Localization;
using Needle.Media;
using Needle.Platform;
using Needle.Platform.Display;
using Needle.Platform.Input;
using Needle.Platform.M9;
using static Needle.Platform.Native;
using Needle.Rendering;
using Needle.Rendering.M9;
using Needle.ScreenSaver;
using Needle.Settings;
using Needle.Storage;
using Needle.Updates;
using Needle.Wallpapers;
using Needle.Weather;

namespace Needle.App;

// The running app: media, island, tray and desktop scene.
sealed partial class App
{
    /// <summary>
    /// Set when a graphics restart is due while Needle Lock is up; GraphicsLockGone sees it and
    /// tries the restart again.
    /// </summary>
    bool graphicsRestartWaits;
    /// <summary>
    /// Base64 of the host grant, set only when the grant is valid and not empty; null in every
    /// other case.
    /// </summary>
    string grantForUi;
    /// <summary>
    /// Set only by HostTampered and never cleared in this file, so once set it keeps
    /// EffectiveAllowed false for the rest of the run.
    /// </summary>
    bool integrityFailed;
    /// <summary>
    /// Makes sure only the first failed vault read is logged; later failures stay silent.
    /// </summary>
    bool toldVaultError;
    /// <summary>
    /// While set, IslandWanted returns false before any other check, even over a trial notice.
    /// </summary>
    bool islandHiddenBySheet;
    DispatcherQueueTimer lookPreviewEnd;
    /// <summary>
    /// True for the hold time of PreviewLook; it makes IslandWanted return true so the island shows
    /// its new look.
    /// </summary>
    bool lookPreview;
    WeatherModel weather;
    DispatcherQueueTimer weatherTimer;
    DispatcherQueueTimer timerEnd;
    DispatcherQueueTimer timerTick;
    DispatcherQueueTimer headphonesEnd;
    DispatcherQueueTimer burstEnd;
    DispatcherQueueTimer dozeOff;
    DispatcherQueueTimer celebrateEnd;
    DispatcherQueueTimer pressUp;
    DispatcherQueueTimer batteryTimer;
    IslandTimer islandTimer;
    KeyboardHook keyHook;
    KeySoundPlayer keyPlayer;
    BuddyWindow buddy;
    PowerWatcher power;
    HashSet<string> knownOutputs;
    /// <summary>
    /// The last weather name given to the UI; WeatherChanged publishes only when the new name
    /// differs from it.
    /// </summary>
    string publishedWeather;
    DispatcherQueueTimer taskSweep;
    DispatcherQueueTimer timerNoticeEnd;
    TimerDucker ducker;
    DispatcherQueueTimer duckStep;
    DispatcherQueueTimer headphonesClear;
    /// <summary>
    /// While true, the headphones card stops counting toward keeping the island wanted.
    /// </summary>
    bool headphonesLeaving;
    NotificationListener notifications;
    DispatcherQueueTimer notificationEnd;
    DateTimeOffset notificationShown;
    NotificationListener.Access notificationAccess;
    bool notificationProbed;
    bool notificationBannersOnly;
    PreviewMaker previews;
    Needle.Rendering.Artwork previewCover;
    bool saleAsking;
    DateTimeOffset saleAskedAt;
    int saleAskMisses;
    bool saleAskMissTold;
    DateTimeOffset? saleDemoUntil;
    DateTimeOffset? saleDemoEnds;
    bool saleDemoNotice;
    DispatcherQueueTimer saleTimer;
    DispatcherQueueTimer saleClock;
    DispatcherQueueTimer saleSwitchTimer;
    DispatcherQueueTimer saleRetry;
    IDisposable saleFullScreen;
    ScreenSaverKeeper saver;
    bool scrThere;
    System.Diagnostics.Process saverHost;
    const string MixerIconHiddenKey = "mixerTrayIconHidden";
    const string TrayTipKey = "trayIconsTipShown";
    DispatcherQueueTimer trayLook;
    int trayLooks;
    DispatcherQueueTimer trialNoticeEnd;
    bool trialNoticesReady;
    OfferMoment? updateWaiting;
    IDisposable updateWait;
    WallpaperSpanKeeper span;
    bool? spanApplied;
    bool shownOnce;
    NeedleSettings settings;
    /// <summary>
    /// The UI dispatcher; every timer made by Timer ticks on it, and the graphics restart is queued
    /// onto it.
    /// </summary>
    readonly DispatcherQueue queue;
    readonly IslandState state;
    readonly Islands island;
    readonly MediaSessionSource source;
    DiscordStatus discord;
    readonly LyricsHost lyrics;
    LockLyricsFeed lockLyrics;
    readonly Needle.Rendering.Graphics graphics;
    readonly Needle.Rendering.Fonts fonts;
    readonly DispatcherQueueTimer pauseEnd;
    readonly DispatcherQueueTimer saveSoon;
    readonly bool demo;
    UiHost ui;
    byte[] artworkBytes;
    Windows.UI.Color? artTint;
    bool lastWanted;
    readonly IAudioOutputs outputs;
    readonly IAppMixer mixer;
    readonly IBrightness brightness;
    Hotkey hotkey;
    TrayIcon tray;
    TaskbarController taskbar;
    readonly LockController needleLock;
    readonly DispatcherQueueTimer hudEnd;
    readonly DispatcherQueueTimer hudClear;
    bool hudLeaving;
    readonly DispatcherQueueTimer peaksTimer;
    readonly DispatcherQueueTimer mixerSoon;
    readonly Licence licence;
    readonly IGrantVault licenceVault;
    readonly DeviceIds licenceIds;
    readonly Updater updater;
    readonly DesktopFeature desktop;
    readonly DispatcherQueueTimer licenceTimer;
    long settingsSeq;
    long wallpaperChanges;
    OwnWallpaperSet ownWallpaperSet;

    /// <summary>
    /// Set only just before the graphics restart quits; while true, RestartForGraphics returns at
    /// once, so one exit never asks for two restarts.
    /// </summary>
    internal static bool RestartAfterQuit { get; private set; }

    void Arrange(string what)
    {
        // The save hook is attached the first time only. Each change it gets is applied to the
        // live settings, then persisted, then followed by a visibility update. A null what is
        // passed on as an empty string.
        if (desktop.SaveSettings == null)
        {
            desktop.SaveSettings = change => Guard.Run("arrange: keeping the place", () =>
            {
                change(settings);
                Persist();
                UpdateVisibility();
            });
        }
        desktop.OpenArrange(what ?? "");
    }

    // The clock turned off under the desktop player: the player stays where it stood.
    void LetPlayerGo(NeedleSettings incoming)
    {
        Guard.Run("desktop player: under the clock turned off", () =>
        {
            // Nothing changes unless DesktopPlaces.LetGo allows it and the player sits under the
            // clock now. Otherwise the kept spot is written into the incoming settings, so the
            // reload that follows leaves the player where it stood.
            if (!DesktopPlaces.LetGo(settings, incoming) || desktop.PlayerUnderClockNow() is not { } place) { return; }
            (double x, double y) = DesktopPlaces.Keep(place);
            incoming.DesktopPlayerX = x;
            incoming.DesktopPlayerY = y;
            Log.Info($"desktop player: off the clock, kept where it stood ({place.X:0.###}, {place.Y:0.###})");
        });
    }

    // Windows may cut the process off the graphics chip: ask again after a while
    // and restart once to get it back.
    void WatchGraphics()
    {
        // After the delay the device is asked again. If asking throws, nothing more happens. If
        // the chip is back, GpuBlock is cleared. Only if drawing is still in software is a restart
        // queued.
        GpuBlock.Suspected += adapter => Guard.RunAsync("graphics: cut off?", async () =>
        {
            Log.Warn($"graphics: a device on {adapter} after ones on the graphics chip — Windows may have cut Needle off it; asked again in {GraphicsRestart.AskAgainAfter.TotalSeconds:F0} s");
            await Task.Delay(GraphicsRestart.AskAgainAfter);
            bool software;
            try { software = GpuBlock.StillSoftware(); }
            catch (Exception e)
            {
                Log.Warn("graphics: no device to ask with (" + e.Message + "); left as it is");
                return;
            }
            if (!software)
            {
                Log.Info("graphics: the chip is back (a driver update, most likely)");
                GpuBlock.Clear();
                return;
            }
            // The restart is sent back onto the app's dispatcher queue, because it reads Needle
            // Lock and quits the process.
            queue.TryEnqueue(() => Guard.Run("graphics: restart", RestartForGraphics));
        });
    }

    void RestartForGraphics()
    {
        // Demo runs never restart, and neither does a run whose restart is already under way.
        if (demo || RestartAfterQuit) { return; }
        // The note keeps the time of the last graphics restart. GraphicsRestart.May weighs it
        // against now, so Needle cannot restart again and again while the chip stays blocked.
        string note = Path.Combine(NeedleData.Root, "graphics-restart.txt");
        DateTimeOffset? last = null;
        try
        {
            if (File.Exists(note)) { last = GraphicsRestart.Read(File.ReadAllText(note)); }
        }
        catch (Exception e) { Log.Warn("graphics: the last restart's time couldn't be read (" + e.Message + ")"); }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (!GraphicsRestart.May(now, last))
        {
            Log.Warn($"graphics: still drawn by the processor, but Needle restarted for it {(now - last.Value).TotalMinutes:F0} min ago — it stays so until Needle is started again");
            return;
        }
        // With Needle Lock up the restart waits. GraphicsLockGone calls this method again once the
        // lock goes.
        if (needleLock.Up)
        {
            if (!graphicsRestartWaits) { Log.Info("graphics: the restart waits for Needle Lock to go"); }
            graphicsRestartWaits = true;
            return;
        }
        graphicsRestartWaits = false;
        // The note is written before quitting. If writing fails there is no restart, so a restart
        // never happens without the time that May will check next run.
        try { File.WriteAllText(note, GraphicsRestart.Write(now)); }
        catch (Exception e)
        {
            Log.Warn("graphics: the restart's note couldn't be written (" + e.Message + "); no restart");
            return;
        }
        RestartAfterQuit = true;
        Quitting.Now("graphics: Windows cut Needle off the graphics chip; starting again to get it back");
    }

    void GraphicsLockGone()
    {
        // Runs only when a graphics restart was held back by the lock; otherwise the lock going
        // does nothing here.
        if (graphicsRestartWaits) { RestartForGraphics(); }
    }

    // The shipped files against their manifest: a failure is asked twice before it counts.
    void CheckIntegrity()
    {
        // The check waits OwnFilesAfter, then runs through Slowly. A result that is in order ends
        // it. An unreadable file is logged but never counts. Any other failure is checked again
        // after OwnFilesAgain, and only a second failed result that is not Unreadable calls
        // HostTampered.
        After(OwnFilesAfter, "licence: the integrity manifest", () =>
            Guard.RunAsync("licence: the integrity manifest", async () =>
            {
                IntegrityVerdict verdict = await Slowly<IntegrityVerdict>(Integrity.Check);
                if (ManifestInOrder(verdict)) { return; }
                if (verdict.Result == IntegrityResult.Unreadable)
                {
                    Log.Warn("licence: a file in the integrity manifest couldn't be read (" + verdict.File + "): not counted against the code");
                }
                await Task.Delay(OwnFilesAgain);
                verdict = await Slowly<IntegrityVerdict>(Integrity.Check);
                if (ManifestInOrder(verdict) || verdict.Result == IntegrityResult.Unreadable) { return; }
                string file = verdict.File;
                Log.Warn($"licence: the integrity manifest says {verdict.Result}{(file != null ? " (" + file + ")" : "")} — a shipped assembly is not as it was signed, or the manifest a release always ships is gone; the code doesn't count this run");
                HostTampered();
            }));
    }

    /// <summary>
    /// Ok always passes. A missing manifest passes only when the code-signing policy marks a dev
    /// build.
    /// </summary>
    static bool ManifestInOrder(IntegrityVerdict verdict) =>
        verdict.Result == IntegrityResult.Ok
        || (verdict.Result == IntegrityResult.NoManifest && CodeSigning.Policy.DevBuild);

    /// <summary>
    /// All three must hold. For example, a licence that is allowed and a host grant that is valid
    /// still give false once integrityFailed is set.
    /// </summary>
    bool EffectiveAllowed => licence.Allowed && hostEntitled && !integrityFailed;

    void RecomputeHostEntitlement()
    {
        // Outside Activated there is no host grant to check. The entitlement isn't what holds those
        // statuses back, because licence.Allowed in EffectiveAllowed still applies.
        if (licence.Status != LicenceStatus.Activated)
        {
            hostEntitled = true;
            grantForUi = null;
            return;
        }
        // If the vault throws, the method returns early, so hostEntitled and grantForUi keep their
        // values from the last good read.
        byte[] grant;
        try { grant = licenceVault.Load(); }
        catch (Exception e)
        {
            if (!toldVaultError)
            {
                toldVaultError = true;
                Log.Warn("licence: the host's grant re-read didn't answer (" + e.Message + "); the previous entitlement kept");
            }
            return;
        }
        // The grant is checked against the helper's public key, both device ids and
        // Licence.OldDeviceUntil. A null or empty grant can only give grantForUi null.
        hostEntitled = GrantGate.HasValidGrant(grant, HelperPublicKey, licenceIds.Device, licenceIds.Old, Licence.OldDeviceUntil);
        grantForUi = hostEntitled && grant != null && grant.Length > 0 ? Convert.ToBase64String(grant) : null;
    }

    void HostTampered()
    {
        // Runs once: the flag makes every later call return at once.
        if (integrityFailed) { return; }
        integrityFailed = true;
        // Grants are distrusted first. Each gated feature below is then applied again, so it reads
        // EffectiveAllowed as false.
        licence.DistrustGrants();
        UpdateVisibility();
        taskbar?.SetAllowed(EffectiveAllowed);
        systemVolume.Enabled = settings.HideSystemVolume && EffectiveAllowed;
        ApplyDiscord();
        ApplyNotifications();
        WantBeat();
        ui?.Publish();
        ScheduleLicence();
    }

    bool IslandWanted(bool music, HeadphonesInfo without = null)
    {
        // The checks run in order and the first match wins. The setting and the sheet hide the
        // island. A trial notice shows it even when the licence doesn't allow the island. Without
        // the licence it is hidden. Then come the content checks. Passing without asks as if that
        // headphones info had already gone.
        if (!settings.Island) { return false; }
        if (islandHiddenBySheet) { return false; }
        if (state.TrialNotice != TrialNoticeKind.None) { return true; }
        if (!EffectiveAllowed) { return false; }
        bool headphones = state.Headphones != null && !headphonesLeaving && !ReferenceEquals(state.Headphones, without);
        bool shown = music
            || (state.Hud != null && !hudLeaving)
            || state.TimerNotice.HasValue
            || state.Lock != LockIndicator.None;
        if (shown || headphones || state.HeadphonesFirst || state.WeatherFirst || state.Notification != null) { return true; }
        // With big style on but IslandBig off and nothing to show, the island is wanted only
        // during a look preview. Outside big style it is always wanted.
        if (state.BigStyle && settings.IslandBig) { return true; }
        if (lookPreview) { return true; }
        return !state.BigStyle;
    }

    // A short look at the island after a setting changed its looks.
    void PreviewLook()
    {
        // No preview when the island is off or not allowed, or while a lock indicator or Needle
        // Lock is up.
        if (!settings.Island || !EffectiveAllowed || state.Lock != LockIndicator.None || needleLock.Up) { return; }
        TimeSpan hold = TimeSpan.FromSeconds(2.5);
        // Home if music plays or the big island is shown. Otherwise Weather when a forecast
        // exists, and Home when none does.
        IslandPage page = state.HasMusic || state.BigShown ? IslandPage.Home
            : state.Weather != null ? IslandPage.Weather
            : IslandPage.Home;
        lookPreview = true;
        UpdateVisibility();
        island.HoldOpenOn(page, hold);
        // The end timer is made once and restarted on every call. Quick changes in a row keep the
        // preview up until 2.5 s after the last one.
        lookPreviewEnd ??= Timer(hold, false, () =>
        {
            lookPreview = false;
            UpdateVisibility();
        });
        lookPreviewEnd.Stop();
        lookPreviewEnd.Start();
    }

    void PreviewScale()
    {
        // The new scale reaches the island even when the preview below is skipped.
        state.Scale = settings.IslandScaleClamped;
        island.Rescaled();
        if (!settings.Island || !EffectiveAllowed || state.Lock != LockIndicator.None || needleLock.Up) { return; }
        state.CompactPreview = true;
        PreviewLook();
    }

    IReadOnlyList<MenuItem> Menu()
    {
        // Without permission the menu holds only updates, the code entry, the update check and
        // quit.
        if (!EffectiveAllowed)
        {
            return
            [
                .. UpdateMenu(),
                new MenuItem(Strings.Get("Menu.EnterCode"), () => ui?.Show("code", island.SheetAnchor(), null), false, false),
                new MenuItem(Strings.Get("Menu.CheckForUpdates"), CheckForUpdates, false, false),
                new MenuItem(Strings.Get("Menu.Quit"), () => Quitting.Now("tray menu"), false, false),
            ];
        }
        Track track = model.Track;
        // Code entry is offered during a trial and after it ends, and not for other statuses.
        bool askCode = licence.Status is LicenceStatus.Trial or LicenceStatus.TrialOver;
        return
        [
            .. UpdateMenu(),
            new MenuItem(track != null
                ? Strings.Format("Menu.NowPlaying", track.Title, track.Artist, track.App)
                : Strings.Get("Menu.NotPlaying"), null, false, false),
            MenuItem.Separator,
            new MenuItem(Strings.Get("Menu.Wallpapers"), OpenWallpapers, false, false),
            new MenuItem(Strings.Get("Menu.DesktopScene"), ToggleDesktopScene, settings.DesktopTurntable, false),
            new MenuItem(Strings.Get("Menu.BigIsland"), ToggleBigIsland, state.BigStyle, false),
            new MenuItem(Strings.Get("Menu.Mixer") + Shortcut(hotkey), OpenMixer, false, false),
            .. (MixerIconHidden
                ? new[] { new MenuItem(Strings.Get("Menu.ShowMixerIcon"), () => ShowMixerIcon(true), false, false) }
                : []),
            .. (settings.LockScreen
                ? new[] { new MenuItem(Strings.Get("Menu.LockWithNeedle") + Shortcut(needleLock.Shortcut), () => needleLock.Show("tray"), false, false) }
                : []),
            .. HeadphonesMenu(),
            MenuItem.Separator,
            .. (askCode
                ? new[] { new MenuItem(Strings.Get("Menu.EnterCode"), () => ui?.Show("code", island.SheetAnchor(), null), false, false) }
                : []),
            new MenuItem(Strings.Get("Menu.CheckForUpdates"), CheckForUpdates, false, false),
            new MenuItem(Strings.Get("Menu.HowToUse"), () => ui?.Show("welcome", island.SheetAnchor(), null), false, false),
            new MenuItem(Strings.Get("Menu.Quit"), () => Quitting.Now("tray menu"), false, false),
        ];
    }

    static string Shortcut(Hotkey key)
    {
        // A tab puts the key text after the item's label. The text is added only for a registered
        // hotkey with text; otherwise nothing is added.
        if (key != null && key.Registered && key.Current is { Length: > 0 } current) { return "\t" + current; }
        return "";
    }

    void ToggleDesktopScene()
    {
        settings.DesktopTurntable = !settings.DesktopTurntable;
        Persist();
        UpdateVisibility();
    }

    void CoverDropped(POINT at)
    {
        Log.Info("the cover was let go over the desktop: the desktop scene comes on there");
        // The scene is turned on, and saved, only if it was off. Visibility is updated before
        // Landed, so the scene exists when it is told where the cover landed.
        if (!settings.DesktopTurntable)
        {
            settings.DesktopTurntable = true;
            Persist();
        }
        UpdateVisibility();
        desktop.Landed(at);
        ui?.Tell(new UiMessage { Type = "island", Name = "drop" });
    }

    void ToggleBigIsland()
    {
        // Hover, open and the devices list are reset so the other style starts closed. RefreshBig
        // runs before the island is updated, so the big style draws with fresh data.
        settings.IslandBig = !settings.IslandBig;
        state.BigStyle = settings.IslandBig;
        state.Open = false;
        state.Hovered = false;
        state.ShowDevices = false;
        Persist();
        if (state.BigStyle) { RefreshBig(); }
        island.Update();
        UpdateVisibility();
    }

    /// <summary>
    /// Wraps an action so its errors go through Guard.Run under the given name.
    /// </summary>
    static Action Guarded(string what, Action a) => () => Guard.Run(what, a);

    // DispatcherQueue timers: every tick's error lands in the log.
    DispatcherQueueTimer Timer(TimeSpan every, bool repeat, Action tick)
    {
        // A one-shot timer stops itself before its tick runs, so the tick may Start it again.
        // timerEnd does this through ArmTimer.
        var t = queue.CreateTimer();
        t.Interval = every;
        t.IsRepeating = repeat;
        t.Tick += (_, _) =>
        {
            if (!repeat) { t.Stop(); }
            Guard.Run("m9 timer", tick);
        };
        return t;
    }

    void StartM9()
    {
        island.OnCommand = IslandCommand;
        islandTimer = new IslandTimer(() => DateTimeOffset.Now);
        // The saved countdown is restored before the Changed handler is attached.
        islandTimer.Restore(settings.IslandTimer);
        islandTimer.Changed += ArmTimer;
        state.Timer = islandTimer;
        // Only alarm sounds whose file exists are offered. Pick then chooses the saved sound from
        // that list.
        state.AlarmSoundsHere = AlarmSounds.Available(n => File.Exists(TimerAlarm.FileOf(n)));
        state.AlarmSound = AlarmSounds.Pick(settings.TimerSound, state.AlarmSoundsHere);
        // The saved volume is kept in 0 to 1: 1.4 becomes 1, and -0.2 becomes 0.
        state.AlarmVolume = Math.Clamp(settings.TimerVolume, 0, 1);
        ducker = new TimerDucker(mixer, new DuckFile(DuckFile.DefaultFile), () => DateTimeOffset.Now);
        // A 16 ms one-shot step. Each tick hands ducker.Step() to DuckNext, which decides whether
        // to go on.
        duckStep = Timer(TimeSpan.FromMilliseconds(16), false, () => Guard.Run("timer: duck", () => DuckNext(ducker.Step())));
        ducker.Recover();
        // Checks once per second: a finished timer calls TimerFinished, and a running one is armed
        // again.
        timerEnd = Timer(TimeSpan.FromSeconds(1), false, () =>
        {
            if (islandTimer.CheckFinished()) { TimerFinished(); } else { ArmTimer(); }
        });
        // Runs beside timerEnd while the timer counts down: the pages that show it are drawn
        // again each second.
        timerTick = Timer(TimeSpan.FromSeconds(1), true, island.UpdateTimerTick);
        state.Shelf = new LeyShelf(LeyShelf.DefaultFile, null);
        state.Shelf.Changed += () =>
        {
            LeyPictures.Want(state.LeyFiles, queue, island.LeyChanged);
            island.LeyChanged();
        };
        LeyPictures.Want(state.LeyFiles, queue, island.LeyChanged);   // covers already on the shelf
        state.Notes = settings.IslandNotes;
        // Tasks ticked in an earlier run go now; the file is written at once.
        if (TaskTicks.Ticked(settings.IslandTasks).Count > 0)
        {
            settings.IslandTasks = TaskTicks.Unticked(settings.IslandTasks);
            Persist();
        }
        state.Tasks = settings.IslandTasks;
        AirPodsSheet.LoadAsync();

        // Any failure logs and leaves the island running.
        try
        {
            // The plug callback comes from PowerWatcher and is sent to the UI queue before
            // ShowCharging runs.
            power = new PowerWatcher { Plugged = level => OnUi(Guarded("charging", () => ShowCharging(level))) };
        }
        catch (Exception e) { Log.Error("power", e); }
        outputs.OutputsChanged += () => OnUi(Guarded("headphones", HeadphonesChanged));
        // Called once by hand so the headphones present at start show before any change event.
        HeadphonesChanged();
        // A change of the default output resets the key sounds' player.
        string soundOutput = outputs.DefaultId;
        outputs.OutputsChanged += () => OnUi(Guarded("keys: output", () =>
        {
            if (outputs.DefaultId == soundOutput) { return; }
            soundOutput = outputs.DefaultId;
            keyPlayer?.Reset();
        }));
        source.Changed += Guarded("michael: music", BuddyMusic);
        licence.Changed += Guarded("keys: licence", ApplyKeys);
        // The timer is made here but started only by ApplyM9Settings when weather is on.
        weatherTimer = Timer(WeatherModel.Every, true, () => weather?.Refresh());
        ApplyM9Settings();
    }

    void StopM9()
    {
        // Stops every M9 timer made by StartM9 and the later helpers; a null one is skipped.
        foreach (var t in new[] { weatherTimer, timerEnd, timerTick, headphonesEnd, batteryTimer, burstEnd, dozeOff, celebrateEnd, pressUp, duckStep })
        { t?.Stop(); }
        TimerAlarm.Stop();    // a sound still ringing does not outlive the process
        ducker?.PutBackNow(); // the music put back to its own level — never left ducked
        taskSweep?.Stop();
        // Ticked tasks are removed at exit as well as at start, so a ticked task doesn't outlive
        // the run.
        if (TaskTicks.Ticked(settings.IslandTasks).Count > 0)
        {
            settings.IslandTasks = TaskTicks.Unticked(settings.IslandTasks);
            Persist();
        }
        keyHook?.Dispose(); keyHook = null;
        keyPlayer?.Dispose();
        buddy?.Dispose();
        power?.Dispose();
    }

    // Rerun on every settings reload.
    void ApplyM9Settings()
    {
        // Parses the saved choices into the island state. The old BigStyle is read before it is
        // overwritten, so island.Update runs only when the style flipped.
        state.TimerPageOn = settings.TimerPage;
        state.NotesPageOn = settings.NotesPage;
        state.IdleWeather = settings.IdleWeather;
        state.Widget = BigWidgets.Parse(settings.IslandWidget);
        state.Face = Readouts.ParseFace(settings.IslandCircle);
        state.Readout = Readouts.Parse(settings.IslandReadout);
        bool big = settings.IslandBig;
        bool styleChanged = state.BigStyle != big;
        state.BigStyle = big;
        if (settings.Weather)
        {
            // The model is built once: the cached forecast is restored, the city is set and a
            // fetch starts. Later reloads only pass a new city on.
            if (weather == null)
            {
                weather = new WeatherModel(new WeatherPlatform(http), () => DateTimeOffset.Now)
                {
                    UserAgent = $"Needle/{NeedleRelease()} (Windows; contact@mail.example)",
                    Save = WeatherPlatform.SaveCache,
                };
                weather.Changed += () => OnUi(Guarded("weather", WeatherChanged));
                // a forecast saved by an earlier run shows until this run's own fetch lands
                weather.Restore(WeatherPlatform.LoadCache());
                weather.City = settings.WeatherCity;
                weather.Refresh();
            }
            else if (weather.City != settings.WeatherCity)
            {
                weather.CityChanged(settings.WeatherCity);
            }
            // Started only when it isn't already running, so a reload doesn't restart the wait for
            // the next refresh.
            if (weatherTimer is { IsRunning: false }) { weatherTimer.Start(); }
        }
        else
        {
            // Turning weather off drops the model. Turning it on again builds a new one, which
            // restores from the cache again.
            weatherTimer?.Stop();
            weather = null;
        }
        // Runs in both cases, so turning weather off also clears state.Weather and the desktop
        // forecast.
        WeatherChanged();
        ApplyKeys();
        if (styleChanged) { island.Update(); }
        UpdateVisibility();
    }

    static string NeedleRelease()
    {
        Version version = typeof(Program).Assembly.GetName().Version;
        if (version == null) { return "1.0.0"; }
        return $"{version.Major}.{version.Minor}.{version.Build}";
    }

    void WeatherChanged()
    {
        // The UI is published only when the weather name changes, not on every model change.
        string now = WeatherNow();
        if (now != publishedWeather)
        {
            publishedWeather = now;
            ui?.Publish();
        }
        Forecast forecast = settings.Weather ? weather?.Forecast : null;
        desktop.SetForecast(forecast);
        WeatherStatus? status = settings.Weather ? weather?.Status : null;
        // The forecast is compared by reference, so a new Forecast object with the same data still
        // counts as a change.
        if (ReferenceEquals(forecast, state.Weather) && status == state.WeatherState) { return; }
        // The mode is read before the state changes. If it is unchanged afterwards, the layer is
        // redrawn in place.
        var mode = state.Mode;
        state.Weather = forecast;
        state.WeatherState = status;
        // In the same mode its layer is drawn again on every copy; a new mode builds its own as the shape steps.
        if (state.Mode == mode) { island.RedrawLayer(); }
        island.Update();
        UpdateVisibility();
    }

    string WeatherNow()
    {
        // Null when weather is off or has no model yet; a null here is also compared against
        // publishedWeather.
        if (!settings.Weather || weather == null) { return null; }
        return WeatherNames.Of(weather.Status);
    }

    void M9FullScreenChanged()
    {
        // Key sounds are paused while a full-screen window is in front. With no hook installed,
        // nothing happens.
        if (keyHook != null) { keyHook.Paused = Monitors.FullScreenInFront(); }
    }
}
