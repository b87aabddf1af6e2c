/*
 * Runs the app's whole lifetime. Run wires the tray icon, UI host, taskbar controller, hotkey,
 * licence checks and startup sheets, blocks in the native message loop, then stops timers and
 * disposes the parts once the loop returns. While it runs, UI messages arrive in UiRequest, which
 * applies incoming settings or dispatches commands, and StateMessage builds each state snapshot
 * the host sends back. Media changes flow through MusicChanged and LoadArtwork into the island,
 * desktop, lock and taskbar, and UpdateVisibility recomputes whether music counts as present and
 * pushes that to every surface. The fields artworkKey, artworkBytesKey and sentArtworkKey tie the
 * background cover decode to what the UI has already received.
 */
using System.Drawing;
using System.Text.Json;
using Needle.Audio;
using Needle.Diagnostics;
using Needle.Displays;
using Needle.Ipc;
using Needle.Island;
using Needle.Launch;
using Needle.Licensing;
using Needle.Localization;
using Needle.Media;
using static Needle.Platform.Native;
using Needle.Platform;
using Needle.Platform.Lock;
using Needle.Rendering;
using Needle.Settings;
using Needle.Taskbar;
using Needle.Updates;
using Needle.Desktop;
using Needle.Lock;
using Needle.Wallpapers;
using Windows.UI;

namespace Needle.App;

internal sealed partial class App
{
    /// <summary>The word the activation backs show, this moment.</summary>
    private string LicenceStatusNow() =>
        integrityFailed ? "trialOver" : licence.Status switch
        {
            LicenceStatus.Trial => "trial",
            LicenceStatus.TrialOver => "trialOver",
            LicenceStatus.Activated => "activated",
            _ => "free"
        };

    /// <summary>What the mini app's activation page shows, this moment.</summary>
    private LicenceState LicenceNow() => new(LicenceStatusNow(),
        licence.DaysLeft, (licence.Code ?? licence.PendingCode) is { } code ? LicenceCode.Pretty(code) : null,
        licence.Problem?.ToString(), licence.Working, licence.TrialEnds?.ToUnixTimeMilliseconds(),
        integrityFailed ? null : grantForUi);

    /// <summary>
    /// Builds everything, then blocks in NativeWindow.RunLoop until the loop ends, then tears down.
    /// The finally disposes the local tray even when setup throws part way.
    /// </summary>
    public void Run()
    {
        // The tray and its callbacks are made before the try, so the finally always has an icon to
        // dispose. An Explorer restart is queued onto the dispatcher queue rather than handled in
        // the callback itself.
        var tray = new TrayIcon
        {
            DisplayChanged = () => Guard.Run("monitors changed", DisplaysChanged),
            WallpaperChanged = WallpaperChanged,
            ExplorerRestarted = () => queue.TryEnqueue(() => Guard.Run("explorer restarted: the desktop", desktop.ExplorerRestarted)),
            ClockChanged = () =>
            {
                // A clock change reaches three parts in turn: the desktop, the sale, then the
                // sale's switch. Each runs in its own Guard.Run under its own label.
                Guard.Run("clock changed", desktop.ClockChanged);
                Guard.Run("clock changed: the sale", SaleChanged);
                Guard.Run("clock changed: the sale's switch", SaleWoke);
            },
            BuildMenu = Menu
        };
        try
        {
            // The field is set inside the try and cleared again near the end of the run, before
            // the desktop and island are disposed.
            this.tray = tray;
            // UiHost gets StateMessage as the builder for the states it sends.
            ui = new UiHost(queue, StateMessage);
            ui.Request += UiRequest;
            ui.Showing += SheetShown;
            // On disconnect, peak watching stops, the island drops the sheet and any sheet-hidden
            // state, visibility is recomputed and previews rest. This mirrors the "hello"
            // handling, so a lost sheet does not leave the island held up.
            ui.Disconnected += () =>
            {
                WatchPeaks(false);
                island.SheetUp = false;
                IslandHiddenBySheet(false);
                UpdateVisibility();
                previews?.Rest();
            };
            tray.MiddleClick = OpenMixer;
            SetUpTrayIcons(tray);
            boot.Lap("tray");
            needleLock.Fused = () => tray.Notify(Strings.Get("Lock.FuseTitle"), Strings.Get("Lock.FuseText"), true);
            StartScreenSaver(tray);
            licence.Refresh();
            // When the taskbar fuse trips, the feature is switched off and a taskbarFuse flag is
            // stored, then the user is told. The "settings" case later reads that flag through
            // TaskbarFuse.KeepOff.
            taskbar = new TaskbarController(queue, settings.Taskbar, new TaskbarHideMemory(this),
                fuseTripped: () =>
                {
                    settings.Taskbar.Enabled = false;
                    SetFlag("taskbarFuse", true);
                    WantBeat();
                    tray.Notify(Strings.Get("Taskbar.FuseTitle"), Strings.Get("Taskbar.FuseText"), true);
                },
                hideSwitchedOff: () =>
                {
                    // When the controller switches hiding off, the change is written into settings
                    // and stored, then published, so the UI shows the switch off.
                    settings.Taskbar.Hide = false;
                    store.Replace(settings, true);
                    ui?.Publish();
                    WantBeat();
                }, allowed: EffectiveAllowed);
            // Whatever SessionEnding handler the tray already has runs first, then the taskbar is
            // told whether Open at Login is on. If that can't be read, a warning is logged and
            // login counts as off.
            var saversOwn = tray.SessionEnding;
            tray.SessionEnding = () =>
            {
                saversOwn?.Invoke();
                Guard.Run("taskbar: the session ends", () =>
                {
                    bool login = false;
                    try { login = LoginItem.IsOn(); }
                    catch (Exception e) { Log.Warn("taskbar: Open at Login not read (" + e.Message + ")"); }
                    taskbar?.SessionEnding(login);
                });
            };
            // Seeds the taskbar with the desktop's current scene luma before anything changes it.
            taskbar.SetScene(desktop.MainSceneLuma);
            taskbar.TrayTheme = dark => tray.TaskbarDark = dark;
            taskbar.CantChange = cant =>
            {
                // The stored flag counts as set only when its JSON value is literally true. It is
                // written only when the reported value differs, so repeated reports don't rewrite
                // settings.
                bool was = settings.Other?.TryGetValue("taskbarCantChange", out JsonElement flag) == true
                    && flag.ValueKind == JsonValueKind.True;
                if (was == cant) return;
                SetFlag("taskbarCantChange", cant);
            };
            try
            {
                hotkey = new Hotkey
                {
                    Pressed = OpenMixer,
                    Changed = HotkeyChanged
                };
                // If the saved mixer hotkey can't be set and it is one of the defaults,
                // FirstOrDefault(hotkey.Set) tries the other defaults in order, skipping
                // Ctrl+Alt+M, and stops at the first that registers. That one is persisted. If
                // none registers, the original is set again. A custom hotkey that fails is left as
                // it is.
                if (!hotkey.Set(settings.MixerHotkey) && NeedleSettings.MixerHotkeyDefaults.Contains(settings.MixerHotkey))
                {
                    // A non-null Typing means the combination produces text on a layout here;
                    // otherwise the log calls it taken.
                    var explained = hotkey.Typing is { } typing ? $"types \"{typing}\" on a keyboard layout here" : "is taken";
                    var was = settings.MixerHotkey;
                    if (NeedleSettings.MixerHotkeyDefaults.Where(h => h != was && h != "Ctrl+Alt+M").FirstOrDefault(hotkey.Set) is { } other)
                    {
                        Log.Info($"hotkey: the mixer's {was} {explained}, {other} instead");
                        settings.MixerHotkey = other;
                        Persist();
                    }
                    else hotkey.Set(settings.MixerHotkey);
                }
            }
            catch (Exception e) { Log.Error("hotkey", e); }
            boot.Lap("taskbar, hotkeys");
            StartSpan();
            WatchNotificationsExplorer();
            WantBeat();
            // A left click refreshes the licence first, so the choice is current. When allowed,
            // the mini sheet opens at the tray icon's rectangle; otherwise the activation code
            // sheet opens at the island's anchor.
            tray.LeftClick = () =>
            {
                licence.Refresh();
                ui.Show(EffectiveAllowed ? "mini" : "code",
                    EffectiveAllowed ? tray.IconRect(1) : island.SheetAnchor());
            };
            // Hovering lets the UI host start early, for the sheet that allowance decides.
            tray.Hover = () => ui.Prestart(EffectiveAllowed);
            tray.WokenUp = ShowForOpening;
            tray.WeatherDemo = desktop.WeatherDemo;
            tray.NotificationDemo = NotificationDemo;
            tray.SaleDemo = () => Guard.Run("sale demo", SaleDemo);
            licence.Refresh();
            // Rebinding and the trial request run in order off the startup path. ScheduleLicence
            // runs again once they finish, as well as once synchronously below.
            Guard.RunAsync("licence: the free days, from the helper", async () =>
            {
                await licence.RebindIfDueAsync();
                await licence.AskTrialIfDueAsync();
                ScheduleLicence();
            });
            CheckOwnFiles();
            CheckIntegrity();
            WarmLyricsShaders();
            ScheduleLicence();
            StartTrialNotices();
            StartSale();
            // The updater never starts in demo mode.
            if (!demo) updater.Start();
            // Welcomed is read before anything below writes settings, so first run and upgrade are
            // told apart from stored state.
            bool stored = Welcomed;
            var installed = typeof(Program).Assembly.GetName().Version;
            string version = installed is not null ? $"{installed.Major}.{installed.Minor}.{installed.Build}" : "0";
            // The last run version counts only when stored as a JSON string; anything else reads
            // as null.
            string last = settings.Other?.TryGetValue("lastRunVersion", out JsonElement l) == true && l.ValueKind == JsonValueKind.String ? l.GetString() : null;
            // The new version is stored at once, but `last` still holds the earlier value, so
            // ShowsWhatsNew still compares old against new. Demo mode never writes it.
            if (last != version && !demo)
            {
                settings.Other ??= new();
                settings.Other["lastRunVersion"] = JsonSerializer.SerializeToElement(version);
                store.Replace(settings, true);
            }
            // What's new is considered only for someone already welcomed, outside demo, and while
            // allowed.
            bool whatsNew = stored && !demo && EffectiveAllowed && Needle.Updates.NeedleRelease.ShowsWhatsNew(last, version, stored, Needle.Updates.NeedleRelease.Bundled());
            // The delayed sheet checks EffectiveAllowed again when the 1.5 seconds are up, not
            // only at scheduling.
            if (whatsNew)
                After(TimeSpan.FromSeconds(1.5), "what's new", () =>
                {
                    if (EffectiveAllowed) ui.Show("whatsnew", island.SheetAnchor());
                });
            // A first run gets the welcome. Otherwise, if neither sheet shows and the start kind
            // opens one, ShowForOpening runs after StartKinds.OpenAfter.
            if (!stored && EffectiveAllowed && !demo)
                After(TimeSpan.FromSeconds(1.5), "welcome", () =>
                {
                    if (EffectiveAllowed) ui.Show("welcome", island.SheetAnchor());
                });
            else if (!whatsNew && !demo && StartKinds.Opens(Start))
                After(StartKinds.OpenAfter, "opening", ShowForOpening);
            // Demo mode puts a fixed track and a generated cover on every surface and returns
            // without starting the media source. Otherwise the media sessions start, and a failure
            // there is logged without ending the run.
            queue.TryEnqueue(() => Guard.RunAsync("music: starting", async () =>
            {
                if (demo)
                {
                    Log.Info("demo: Golden Hour by Nova Lane plays");
                    model.Apply(Track.Demo, DateTimeOffset.Now);
                    island.SetTrack(model.Track);
                    lyrics.Follow(model.Track, true);
                    lockLyrics.Song = Needle.Lyrics.LyricsFeed.KeyOf(model.Track);
                    var cover = DemoCover.Make(graphics, fonts);
                    island.SetArtwork(cover);
                    desktop.SetArtwork(cover);
                    needleLock.SetArtwork(cover);
                    artworkKey = Track.Demo.ArtworkKey;
                    artTint = cover.Tint;
                    taskbar?.SetCover(cover.Average);
                    // The PNG bytes and their key are set together after encoding. Until then
                    // StateMessage sends neither artwork nor tint for this key.
                    var bytes = await cover.EncodePngAsync();
                    artworkBytes = bytes;
                    artworkBytesKey = Track.Demo.ArtworkKey;
                    UpdateVisibility();
                    ui?.Publish();
                    return;
                }
                try { await source.StartAsync(); }
                catch (Exception e) { Log.Error("media sessions", e); }
            }));
            boot.Lap("licence, updates");
            StartM9();
            boot.Lap("m9");
            Log.Info("startup: " + boot.Summary());
            NativeWindow.RunLoop();
            StopM9();
            // A save still waiting on saveSoon is flushed now, so settings changed just before
            // quitting are written.
            if (saveSoon.IsRunning) { saveSoon.Stop(); store.Save(); }
            peaksTimer.Stop();
            mixerSoon.Stop();
            hudEnd.Stop();
            hudClear.Stop();
            ui.Dispose();
            Guard.Run("preview: clearing", () => previews?.Clear());
            taskbar?.Dispose();
            systemVolume.Dispose();
            notifications?.Stop();
            hotkey?.Dispose();
            needleLock.Dispose();
            StopScreenSaver();
            StopSpan();
            mixer.Dispose();
            outputs.Dispose();
            brightness.Dispose();
            // The field is cleared before the last parts go; the local icon itself is disposed in
            // the finally.
            this.tray = null;
            desktop.Dispose();
            island.Dispose();
        }
        finally
        {
            tray?.Dispose();
        }
    }

    private void WallpaperChanged()
    {
        // wallpaperChanges goes out as Wallpaper in each state, so every change gives the UI a new
        // number to react to.
        Guard.Run("wallpaper: the UI", () => { wallpaperChanges++; ui.Publish(); });
        Guard.Run("wallpaper: the desktop", desktop.WallpaperChanged);
        Guard.Run("wallpaper: needle lock", needleLock.WallpaperChanged);
    }

    /// <summary>
    /// Builds one state snapshot. The track position is computed for the same instant whose Unix
    /// milliseconds go with it, so the UI can advance it from there.
    /// </summary>
    private UiMessage StateMessage()
    {
        var now = DateTimeOffset.Now;
        var key = model.Track?.ArtworkKey ?? "";
        // Tint is packed as ARGB only when the bytes for the current key are loaded, e.g. A=255,
        // R=16, G=32, B=48 gives 0xFF102030.
        var message = new UiMessage
        {
            Type = "state",
            Settings = settings,
            Track = model.Track is { } t ? new TrackState(t, model.PositionAt(now), now.ToUnixTimeMilliseconds(), key) : null,
            IslandMusic = state.HasMusic && model.Track is not { NotMusic: true },
            Licence = LicenceNow(),
            SaleEndsMs = SaleEnds()?.ToUnixTimeMilliseconds(),
            Login = LoginItem.IsOn(),
            Seq = settingsSeq,
            Update = updater.State,
            Tint = artTint is { } tint && key.Length > 0 && key == artworkBytesKey
                ? (uint)(tint.A << 24 | tint.R << 16 | tint.G << 8 | tint.B)
                : null,
            Mixer = MixerNow(),
            GlowDeaf = desktop.Glow.Deaf,
            Notifications = notificationProbed ? notificationAccess.ToString().ToLowerInvariant() : null,
            NotificationsBanners = notificationBannersOnly && notificationAccess == NotificationListener.Access.Allowed ? true : null,
            HotkeysTaken = HotkeysTaken(),
            HotkeysTyping = HotkeysTyping(),
            Weather = WeatherNow(),
            Displays = displays,
            ScreenSaverBlocked = saver?.Blocked,
            LiveTrouble = desktop.LiveTrouble,
            Wallpaper = wallpaperChanges,
            WallpaperSet = ownWallpaperSet,
        };
        // Artwork goes out once per key. It is sent when the key differs from what was last sent
        // and either there is no key (null clears it) or the bytes for it are ready. While a
        // decode is pending, sentArtworkKey stays unchanged, so a later state carries the bytes.
        if (key != sentArtworkKey && (key.Length == 0 || key == artworkBytesKey))
        {
            message.Artwork = key.Length > 0 ? artworkBytes : null;
            sentArtworkKey = key;
        }
        return message;
    }

    /// <summary>
    /// Handles one UI message by its Type: "hello", "settings" with a payload, or "command" with a
    /// Name. Any other type is ignored.
    /// </summary>
    private void UiRequest(UiMessage m)
    {
        switch (m.Type)
        {
        // A new UI connection: clearing sentArtworkKey makes the next state carry the artwork
        // again, and settingsSeq starts over from zero.
        case "hello":
            sentArtworkKey = "";
            WatchPeaks(false);
            island.SheetUp = false;
            UpdateVisibility();
            settingsSeq = 0;
            RetryHotkeys();
            ApplyScreenSaver();
            break;
        case "settings" when m.Settings is { } incoming:
        {
            // Keeps the highest sequence seen; a missing Seq counts as 0. It is echoed back as Seq
            // in each state.
            settingsSeq = Math.Max(settingsSeq, m.Seq ?? 0);
            try
            {
                // TaskbarFuse.KeepOff weighs the incoming and current taskbar switch together with
                // whether each copy carries the fuse flag. When it says so, the taskbar stays off
                // whatever the UI sent.
                if (TaskbarFuse.KeepOff(incoming.Taskbar.Enabled, incoming.Other?.ContainsKey("taskbarFuse") == true,
                        settings.Taskbar.Enabled, settings.Other?.ContainsKey("taskbarFuse") == true))
                    incoming.Taskbar.Enabled = false;
                ScreenSaverIncoming(incoming);
                bool span = SpanIncoming(incoming);
                LetPlayerGo(incoming);
                // Other comes from the current settings, not from the UI. Flags the app writes
                // itself, such as taskbarFuse, welcomed and lastRunVersion, are therefore not
                // replaced by the incoming copy.
                incoming.Other = settings.Other;
                taskbar?.Update(incoming.Taskbar, incoming.Other);
                WantBeat();
                // These comparisons, like surface and scaled below, must run before settings is
                // replaced, because they read the old values.
                bool place = incoming.IslandShape != settings.IslandShape
                    || incoming.IslandMonitor != settings.IslandMonitor;
                bool rearrange = place
                    || incoming.GlowMonitor != settings.GlowMonitor
                    || incoming.Island != settings.Island;
                if (incoming.MixerHotkey != settings.MixerHotkey) hotkey?.Set(incoming.MixerHotkey);
                RetryHotkeys();
                systemVolume.Enabled = incoming.HideSystemVolume && EffectiveAllowed;
                // Stopping and starting saveSoon restarts its countdown, so a burst of changes
                // ends in one save.
                store.Replace(incoming, false);
                saveSoon.Stop();
                saveSoon.Start();
                bool surface = incoming.IslandLook != settings.IslandLook || incoming.GlassTint != settings.GlassTint;
                bool scaled = incoming.IslandScaleClamped != settings.IslandScaleClamped;
                settings = incoming;
                ApplyDiscord();
                ApplyNotifications();
                ApplyScreenSaver();
                ApplySpan(span);
                if (surface) island.SetLook(incoming.IslandLook == "glass", incoming.GlassTint);
                ApplyM9Settings();
                if (scaled) PreviewScale();
                island.HideInFullScreen = settings.HideInFullScreen;
                island.Refresh();
                needleLock.Apply();
                if (place)
                {
                    island.Shape = settings.IslandShape == "floating" ? IslandShapeChoice.Floating : IslandShapeChoice.Classic;
                    island.MonitorChoice = settings.IslandMonitor;
                    island.Place();
                }
                UpdateVisibility();
                CheckTrialNotice();
                if (rearrange) desktop.Glow.Rearrange();
            }
            finally { ui?.Publish(); }
            break;
        }
        case "command":
        {
            switch (m.Name)
            {
            case "playpause": PlayPause(); break;
            case "next": Skip(true); break;
            case "previous": Skip(false); break;
            case "seek" when m.Arg is { } p: Seek(p); break;
            // A missing Arg compares as false here, so it counts as off.
            case "mixer.watch": WatchPeaks(m.Arg > 0); break;
            case "island.sheet": island.SheetUp = m.Arg > 0; UpdateVisibility(); break;
            case "island.hidden": IslandHiddenBySheet(m.Arg > 0); break;
            case "island.tour":
                if (m.Arg > 0) island.OpenForTour();
                else island.CloseForTour();
                break;
            case "mixer.default" when m.Text is { } tag: outputs.SetDefault(tag); break;
            // Volumes are clamped to 0..1, e.g. 1.3 becomes 1 and -0.2 becomes 0.
            case "mixer.volume" when m.Arg is { } v: outputs.SetVolume(Math.Clamp(v, 0, 1)); break;
            case "mixer.mute" when m.Arg is { } mu: outputs.SetMuted(mu > 0); break;
            case "mixer.app.volume" when m.Text is { } id && m.Arg is { } av: mixer.SetVolume(id, Math.Clamp(av, 0, 1)); break;
            case "mixer.app.mute" when m.Text is { } mid && m.Arg is { } mm: mixer.SetMuted(mid, mm > 0); break;
            case "mixer.app.output" when m.Text is { } cid: mixer.SetOutput(cid, m.Target); break;
            case "brightness" when m.Arg is { } b: brightness.Set(Math.Clamp(b, 0, 1)); MixerChanged(); break;
            case "quit": Quitting.Now("the mini app's Quit"); break;
            case "wallpaper.set":
            {
                // When the route names an own wallpaper, it is kept both for WallpaperSet in the
                // state and on DesktopWallpaper. The wallpaper handlers run only if the desktop
                // picture changed.
                var set = WallpaperTargets.Route(m);
                Log.Info("wallpaper: set from the gallery for " + WallpaperTargets.Key(set.Target));
                if (set.Own is { } own)
                {
                    ownWallpaperSet = own;
                    DesktopWallpaper.OwnSet = own;
                }
                if (set.DesktopChanged) WallpaperChanged();
                break;
            }
            case "glow.preview": desktop.PreviewGlow(); break;
            case "island.preview": PreviewLook(); break;
            case "lock.sound" when m.Arg is { } on: MemorySound.Play(on > 0 ? LockSounds.LockWav : LockSounds.UnlockWav); break;
            case "login" when m.Arg is { } on:
                // A failure is logged, and the state is published either way, so the UI shows what
                // LoginItem.IsOn reads.
                try { LoginItem.Set(on > 0, LoginItem.StartPath()); }
                catch (Exception e) { Log.Error("login item", e); }
                ui?.Publish();
                break;
            case "activate" when m.Text is { } code: Activate(code); break;
            case "deactivate": Deactivate(); break;
            case "buy": OpenStore("Buy"); break;
            case "sale": OpenSale("the card's Get 50% Off"); break;
            case "update.check": updater.Check(true); break;
            case "update.install":
                Log.Info($"update: install pressed ({updater.State.Release?.Version ?? "no version"}, {updater.State.Phase})");
                updater.Install(false);
                break;
            case "update.cancel":
                Log.Info("update: cancel pressed");
                updater.Cancel();
                break;
            case "update.later":
                updater.Later(m.Text ?? "Later");
                UpdateLater();
                break;
            case "update.hidden":
                Log.Info("update: the window hidden; the download goes on");
                break;
            case "update.auto" when m.Arg is { } on:
                updater.AutoCheck = on > 0;
                break;
            case "open":
                if (m.Text == "update") ShowUpdate("General › Updates");
                else if (m.Text == "whatsnew") ui?.Show("whatsnew", island.SheetAnchor());
                else if (m.Text == "welcome") ui?.Show("welcome", island.SheetAnchor());
                else if (m.Text == "code") ui?.Show("code", island.SheetAnchor());
                else if (m.Text == "wallpapers") OpenWallpapers();
                else Log.Info("ui asks to open " + m.Text + " (not there)");
                break;
            case "welcomed":
                SetFlag("welcomed", true);
                break;
            // Only the miniTourSeen flag is accepted here; other flag names reach the default
            // case.
            case "flag" when m.Text == "miniTourSeen":
            {
                string name = m.Text;
                SetFlag(name, m.Arg is { } on && on > 0);
                break;
            }
            // The whole message goes to AskedForPreview.
            case "preview":
                AskedForPreview(m);
                return;
            // Command names not matched above go to M9Command.
            default:
                M9Command(m);
                break;
            }
            break;
        }
        }
    }

    /// <summary>
    /// Applies the current source track to the model and every surface, resets artwork when its key
    /// changes, then recomputes visibility and publishes.
    /// </summary>
    private void MusicChanged()
    {
        var now = DateTimeOffset.Now;
        var track = source.Current?.Track;
        if (model.Apply(track, now))
        {
            island.SetTrack(model.Track);
            // The app icon is looked up only for video tracks, keyed by the playing app, and
            // loaded again only when that key changes.
            var k = model.Track is { Video: true } playing ? playing.App : "";
            if (k != iconFor)
            {
                iconFor = k;
                var icon = k.Length > 0 ? AppIcons.ForBrowser(k, 64) : null;
                island.SetAppIcon(icon is null ? null : new Artwork
                {
                    Key = "icon:" + k,
                    Width = icon.Size, Height = icon.Size, Pixels = icon.Pixels
                });
            }
        }
        else island.Refresh();
        discord?.Follow(model.Track);
        lyrics.Follow(model.Track, model.LengthKnown);
        // The lock takes word frames only for the song it shows.
        lockLyrics.Song = Needle.Lyrics.LyricsFeed.KeyOf(model.Track);
        string key = track?.ArtworkKey ?? "";
        // On a new key, the old bytes, tint and preview cover are dropped at once, so nothing
        // stale is sent. Bytes already in hand start a decode that is not awaited. With no track
        // or no key, every surface is cleared. A keyed track without bytes leaves the surfaces as
        // they are.
        if (key != artworkKey)
        {
            artworkKey = key;
            artworkBytes = null;
            previewCover = null;
            artTint = null;
            artworkBytesKey = "";
            if (source.Artwork is { } bytes && key.Length > 0) _ = LoadArtwork(bytes, key);
            else if (track is null || key.Length == 0)
            {
                island.SetArtwork(null);
                taskbar?.SetCover(null);
                desktop.SetArtwork(null);
                needleLock.SetArtwork(null);
            }
        }
        UpdateVisibility();
        ui?.Publish();
    }

    private void ApplyDiscord() => discord?.Enable(settings.DiscordStatus && EffectiveAllowed);

    /// <summary>
    /// Decodes the cover, then checks after each await that the key is still current, so a track
    /// that changed mid-decode discards the result. The island, taskbar and UI get the cover after
    /// the decode; the desktop and lock get it only after art.Prepared and a second check.
    /// </summary>
    private async Task LoadArtwork(byte[] bytes, string key)
    {
        var art = await Artwork.DecodeCoverAsync(bytes, key);
        if (key != artworkKey) return;
        artworkBytes = bytes;
        artworkBytesKey = key;
        artTint = art?.Tint;
        taskbar?.SetCover(art?.Average);
        island.SetArtwork(art);
        previewCover = art;
        ui?.Publish();
        if (art is not null) await art.Prepared;
        if (key != artworkKey) return;
        desktop.SetArtwork(art);
        needleLock.SetArtwork(art);
    }

    /// <summary>
    /// A failed read logs a warning and yields an empty list.
    /// </summary>
    private static List<DisplayInfo> ReadDisplays()
    {
        try { return Monitors.Displays(); }
        catch (Exception e) { Log.Warn("monitors: " + e.Message); return new(); }
    }

    /// <summary>
    /// Every surface is re-placed on each change. The stored list and the UI change only when
    /// DisplayChoice.SameList finds a difference. The log shows each display as e.g. "1 2560x1440
    /// main".
    /// </summary>
    private void DisplaysChanged()
    {
        island.Place();
        needleLock.DisplayChanged();
        desktop.DisplayChanged();
        taskbar?.SetScene(desktop.MainSceneLuma);
        var monitors = ReadDisplays();
        if (DisplayChoice.SameList(monitors, displays)) return;
        displays = monitors;
        Log.Info("monitors: " + string.Join(", ", monitors.Select(d => $"{d.Id} {d.Width}x{d.Height}{(d.Main ? " main" : "")}")));
        ui?.Publish();
    }

    private void UpdateVisibility()
    {
        // Music counts when allowed and the model has music now, or when the sheet is up and a
        // track exists, so an open sheet keeps the island. The island and UI hear of it only when
        // that value changes.
        var music = EffectiveAllowed && (model.HasMusic(DateTimeOffset.Now) || (island.SheetUp && model.Track is not null));
        if (state.HasMusic != music)
        {
            state.HasMusic = music;
            Guard.Run("island: the music came or went", () => island.HasMusic = music);
            Guard.Run("ui: the island's music", () => ui?.Publish());
        }
        // The long pause's end is timed while a track is paused, so the island goes when the pause
        // grows long.
        Guard.Run("island: the long pause's timer", () =>
        {
            pauseEnd.Stop();
            if (model.LongPauseIn(DateTimeOffset.Now) is { } wait) { pauseEnd.Interval = wait; pauseEnd.Start(); }
        });
        // Whether the island stays wanted without a leaving hud: EndLevel reads it. The island
        // shows by the same rule (a trial notice shows even when not allowed).
        lastWanted = IslandWanted(music);
        Guard.Run("island: shown or hidden", () => island.SetVisible(lastWanted));
        Guard.Run("desktop: the music", () => desktop.Update(settings, model.Track, model.PositionAt, music, EffectiveAllowed, source?.Current?.Aumid, LicenceStatusNow()));
        Guard.Run("taskbar: the scene under it", () => taskbar?.SetScene(desktop.MainSceneLuma));
        Guard.Run("needle lock: the music", () => needleLock.SetTrack(model.Track, music));
    }

    /// <summary>
    /// The model is updated before the source is asked, so the island shows the change at once;
    /// demo mode changes only the model.
    /// </summary>
    private void PlayPause()
    {
        Log.Info("command: play/pause (" + model.Track?.App + ")");
        model.BeginPlayPause(DateTimeOffset.Now);
        island.SetTrack(model.Track);
        if (!demo) source.PlayPause();
        UpdateVisibility();
    }

    private void Skip(bool forward)
    {
        Log.Info($"command: {(forward ? "next" : "previous")} ({model.Track?.App})");
        // For video, next and previous become a seek to the position VideoJump gives, instead of
        // changing track.
        if (model.Track?.Video == true)
        {
            source.Seek(model.VideoJump(forward, DateTimeOffset.Now));
            island.Refresh();
            return;
        }
        if (demo) return;
        if (forward)
            source.Next();
        else
            source.Previous();
    }

    /// <summary>
    /// The model holds the new position first, using source.SeekHold except in demo mode, where no
    /// hold is passed and the source is not asked to seek.
    /// </summary>
    private void Seek(double seconds)
    {
        model.BeginSeek(seconds, DateTimeOffset.Now, demo ? null : source.SeekHold);
        if (!demo) source.Seek(seconds);
        island.Refresh();
        UpdateVisibility();
        ui?.Publish();
    }
}
