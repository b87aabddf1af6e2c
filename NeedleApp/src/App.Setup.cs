/*
 * Builds and connects the app's parts in a fixed order: settings, licence, the dispatcher queue
 * and graphics, the island, audio, the level timers, Needle Lock, the media source, the desktop,
 * the updater and the licence timer. Later steps rely on fields set by earlier ones. Audio,
 * brightness, updater and licence events are routed onto the UI queue and fan out to the island,
 * Needle Lock, taskbar and ui. The level picture is shown by ShowLevel and removed in two timed
 * stages, hudEnd then hudClear. MakeLicence builds the licence, ignoring test switches outside dev
 * builds, and ScheduleLicence arms one timer for the soonest licence deadline.
 */
using System.Diagnostics;
using Windows.Devices.Geolocation;
using Windows.System;
using Windows.UI.Composition;
using Windows.UI.Notifications;
using Microsoft.Win32;
using Needle;
using Needle.App.Desktop;
using Needle.Audio;
using Needle.Desktop;
using Needle.Diagnostics;
using Needle.Ipc;
using Needle.Island;
using Needle.Keys;
using Needle.Licensing;
using Needle.Lyrics;
using Needle.Media;
using Needle.Platform;
using Needle.Platform.Audio;
using Needle.Platform.Display;
using Needle.Rendering;
using Needle.Rendering.Lyrics;
using Needle.ScreenSaver;
using Needle.Settings;

namespace Needle.App;

internal sealed partial class App
{
	private readonly Stopwatch keyClock = Stopwatch.StartNew();
	private readonly NotificationQueue notificationQueue = new();
	private readonly Dictionary<string, Artwork> notificationIcons = new(StringComparer.OrdinalIgnoreCase);
	private bool saleSwitchedOn = true;
	private int saleHeld = -1;
	private int saleHeldForSheet = -1;
	private int saleShowing = -1;
	private readonly TrialNotices trialNotices = new();
	private int offerShowing = -1;
	private bool hostEntitled = true;
	private IReadOnlyList<KeySet> keySets = KeySet.MadeSets;
	/// <summary>
	/// Starts at the first made set, so MadeSets must not be empty.
	/// </summary>
	private KeySet keySet = KeySet.MadeSets[0];

	private readonly TypingSpeedModel speed = new();
	private readonly StartupClock boot = new();

	private readonly SettingsStore store = new(SettingsStore.DefaultPath, false);
	public Launch.StartKind Start { get; init; }
	private bool Welcomed
	{
		// True only when "welcomed" holds a JSON true; a string "true" or a 1 does not count, and
		// a null Other gives false.
		get => settings.Other?.TryGetValue("welcomed", out var v) == true && v.ValueKind == System.Text.Json.JsonValueKind.True;
	}
	private readonly NowPlayingModel model = new();
	private string artworkKey = "";
	private string sentArtworkKey = "";  // the artwork the other processes were last sent
	private string artworkBytesKey = "";
	private string iconFor = "";              // the player whose icon the window borrows
	private List<Needle.Displays.DisplayInfo> displays = new List<Needle.Displays.DisplayInfo>();
	private readonly SystemVolumeHider systemVolume = new();

	public App(bool demo = false)
	{
		this.demo = demo;
		// Settings load first because nearly every later step reads them.
		settings = store.Load();
		if (!demo)
		{
			// A failure to follow the login item is logged and does not stop startup; demo runs
			// skip it.
			try
			{
				string? moved = LoginItem.Follow(LoginItem.StartPath());
				if (moved != null)
				{
					Log.Info($"login item: was {moved}, now this Needle");
				}
			}
			catch (Exception ex)
			{
				Log.Error("login item: follow", ex);
			}
		}
		boot.Lap("settings");

		var places = LicenceStores.Places();
		licenceIds = LicenceStores.Ids(places);
		licenceVault = new CredentialGrantVault();
		licence = MakeLicence(settings, readOnly: false, places, licenceIds, licenceVault);
		boot.Lap("licence");

		// The dispatcher queue must exist before GetForCurrentThread can return it. The
		// synchronization context is then built on that queue for async work on this thread.
		Needle.Rendering.CompositionHost.EnsureDispatcherQueue();
		queue = DispatcherQueue.GetForCurrentThread();
		SynchronizationContext.SetSynchronizationContext(new Needle.Rendering.VisualCapture.QueueContext(queue));
		Diagnostics.UiStalls.WatchThisThread();   // the thread the window runs on is the one that freezes
		lyrics = new LyricsHost(queue, () => settings, demo);    // after the queue, which it needs
		var compositor = new Compositor();
		graphics = new Graphics(compositor);
		fonts = new Needle.Rendering.Fonts(graphics.DWrite);

		boot.Lap("graphics");

		state = new IslandState
		{
			BigStyle = settings.IslandBig,
			Scale = settings.IslandScaleClamped,
			TimerPageOn = settings.TimerPage,
			NotesPageOn = settings.NotesPage,
		};
		island = new Islands(graphics, fonts, state)
		{
			Shape = settings.IslandShape == "floating" ? IslandShapeChoice.Floating : IslandShapeChoice.Classic,
			MonitorChoice = settings.IslandMonitor,
			HideInFullScreen = settings.HideInFullScreen,
			PositionAt = _ => model.PositionAt(DateTimeOffset.Now),
		};
		island.SetLook(settings.IslandLook == "glass", settings.GlassTint);
		island.OnPlayPause = PlayPause;
		island.OnNext = () => Skip(true);
		island.OnPrevious = () => Skip(false);
		island.OnSeek = Seek;
		// Any visibility change re-runs visibility, the full-screen handling and the trial notice
		// check, in that order.
		island.VisibilityChanged = () =>
		{
			UpdateVisibility();
			M9FullScreenChanged();
			CheckTrialNotice();
		};
		// Before the ui exists, the message is dropped.
		island.Seen = what => ui?.Tell(new UiMessage { Type = "island", Name = what });
		island.OnCoverDropped = CoverDropped;     // throw a capture onto the island's artwork
		island.Place();
		boot.Lap("island");

		outputs = demo ? new DemoOutputs() : new CoreAudioOutputs();
		mixer = demo ? new DemoMixer() : new CoreAudioMixer();
		state.Portable = Native.HasBattery();
		island.OnPickOutput = id => outputs.SetDefault(id);
		island.OnSetVolume = level => outputs.SetVolume(level);
		island.OnSetAppVolume = (key, level) => mixer.SetVolume(key, level);
		// needleLock does not exist yet, so only the island gets audio here; the call after Needle
		// Lock is built reaches both.
		IslandAudio();
		boot.Lap("audio");

		brightness = demo ? new DemoBrightness() : new SystemBrightness();
		// Hidden only when the setting is on and use is allowed; licence.Changed recomputes this.
		systemVolume.Enabled = settings.HideSystemVolume && EffectiveAllowed;
		hudEnd = queue.CreateTimer();
		hudEnd.IsRepeating = false;
		hudEnd.Tick += (_, _) => Guard.Run("island: the level going", EndLevel);

		hudClear = queue.CreateTimer();
		hudClear.IsRepeating = false;
		hudClear.Tick += (_, _) => Guard.Run("island: the level gone", () =>
		{
			hudClear.Stop();
			// If ShowLevel ran after EndLevel, hudLeaving is false again and the picture is kept.
			if (!hudLeaving) { return; }   // a new step came before the picture died
			state.Hud = null;
			hudLeaving = false;
			island.Apply(Needle.Island.Island.Close);
		});
		peaksTimer = queue.CreateTimer();
		peaksTimer.IsRepeating = true;
		// About 30 peak readings a second while the mixer watches.
		peaksTimer.Interval = TimeSpan.FromMilliseconds(33);
		peaksTimer.Tick += (_, _) => Guard.Run("mixer: peaks", SendPeaks);
		mixerSoon = queue.CreateTimer();
		mixerSoon.IsRepeating = false;
		mixerSoon.Interval = TimeSpan.FromMilliseconds(40);
		// One-shot: MixerChanged starts it only when idle, so a burst of changes within 40 ms
		// gives one Publish.
		mixerSoon.Tick += (_, _) => { mixerSoon.Stop(); Guard.Run("mixer: to the ui", () => ui?.Publish()); };

		WireLevels();
		boot.Lap("levels");

		needleLock = new Needle.App.Lock.LockController(
			graphics, fonts, queue, () => settings, NeedleRun.App)
		{
			Position = () => model.PositionAt(DateTimeOffset.Now),
			PlayPause = PlayPause,
			Next = () => Skip(forward: true),
			Previous = () => Skip(forward: false),
			Seek = Seek,
			ToggleShuffle = () =>
			{
				// Nothing happens when the track reports no shuffle value.
				if (model.Track?.Shuffle is { } shuffled)
				{
					model.BeginShuffle(DateTimeOffset.Now);     // at once, not at the source's next event
					if (!demo) { source?.SetShuffle(!shuffled); }
					island.SetTrack(model.Track);
					UpdateVisibility();
				}
			},
			PickOutput = id => outputs.SetDefault(id),
			SetVolume = level => outputs.SetVolume(level),
			SettingsChanged = () => { store.Save(); ui?.Publish(); },
			HotkeyChanged = HotkeyChanged,
			Allowed = () => EffectiveAllowed,
			GetText = key => Text(key),
			SetText = (key, value) => SetText(key, value),
		};
		// Now that needleLock exists, this call reaches it too.
		IslandAudio();
		boot.Lap("needle lock");

		source = new MediaSessionSource(queue, true, true);
		source.Changed += MusicChanged;
		if (!demo) { discord = new DiscordStatus(queue); }
		ApplyDiscord();
		ApplyNotifications();

		// --- the desktop: hole cut, glow, video, shortcuts ---
		desktop = new DesktopFeature(graphics, fonts, queue, store,
			command => island.HandleOn(command),
			() => island.Monitors,
			name => island.BodyOn(name));
		// The desktop's shuffle goes through needleLock.ToggleShuffle, so both share one shuffle
		// path.
		desktop.PlayerCommands = new PlayerCommands(PlayPause, () => Skip(true), () => Skip(false),
			() => needleLock.ToggleShuffle?.Invoke(), Seek);
		desktop.Glow.DeafChanged += () =>
		{
			if (ui == null) { return; }
			ui.Publish();
		};
		desktop.LiveTroubleChanged += () => ui?.Publish();
		desktop.MainSceneChanged += () => taskbar?.SetScene(desktop.MainSceneLuma);
		desktop.ScreenChanged += CheckTrialNotice;
		boot.Lap("desktop");
		// The glow is laid out again whenever the island's monitors change.
		island.MonitorsChanged += desktop.Glow.Rearrange;
		displays = ReadDisplays();

		pauseEnd = queue.CreateTimer();
		pauseEnd.IsRepeating = false;
		pauseEnd.Tick += (_, _) => { pauseEnd.Stop(); Guard.Run("island: the long pause", UpdateVisibility); };

		saveSoon = queue.CreateTimer();
		saveSoon.IsRepeating = false;
		saveSoon.Interval = TimeSpan.FromSeconds(0.4);
		saveSoon.Tick += (_, _) => { saveSoon.Stop(); Guard.Run("settings: saving", () => store.Save()); };

		// Runs after the desktop and Needle Lock exist, because it wires lyrics into both.
		WireSeams();
		boot.Lap("lyrics");

		updater = new Updater(queue, Text, SetText);
		// Updater events are posted to the queue before they touch the ui.
		updater.Changed += () => queue.TryEnqueue(() => Guard.Run("update: to the ui", () => ui?.Publish()));
		updater.Offer += moment => queue.TryEnqueue(() =>
			Guard.Run("update: offered", () => OfferUpdate(moment)));
		WatchGraphics();

		// The free days and the renewal clock run from here and never pause: a tick checks on the
		// licence's own clocks and reschedules for whichever comes first.
		licenceTimer = queue.CreateTimer();
		licenceTimer.IsRepeating = false;
		// The tick stops itself, refreshes and checks the licence, runs the due checks in order,
		// then re-arms through ScheduleLicence.
		licenceTimer.Tick += (_, _) => Guard.RunAsync("licence timer", async () =>
		{
			licenceTimer.Stop();
			licence.Refresh();
			CheckTrialNotice();
			await licence.CheckAgainIfDueAsync();
			await licence.RebindIfDueAsync();
			await licence.AskTrialIfDueAsync();
			ScheduleLicence();
		});
		// Everything that depends on EffectiveAllowed is recomputed here, ending with the trial
		// notice.
		licence.Changed += () =>
		{
			RecomputeHostEntitlement();
			UpdateVisibility();
			taskbar?.SetAllowed(EffectiveAllowed);
			systemVolume.Enabled = settings.HideSystemVolume && EffectiveAllowed;
			ApplyDiscord();
			ApplyNotifications();
			WantBeat();
			lockLyrics?.Retell();
			ui?.Publish();
			CheckTrialNotice();
		};
		licence.TrialOver += () =>
		{
			Log.Info("licence: the free days are over");
			UpdateVisibility();
			TrialTurnedOver();
		};

		island.OnCaptionClicked = CaptionClicked;
	}

	private void WireLevels()
	{
		// byNeedle changes skip the level picture, because Needle made them itself.
		outputs.VolumeChanged += (level, muted, byNeedle) => OnUi(() =>
		{
			systemVolume.VolumeChanged();
			if (!byNeedle) { ShowLevel(LevelKind.Volume, level, muted); }
			IslandAudio();
			MixerChanged();
		});
		outputs.OutputsChanged += () => OnUi(() => { IslandAudio(); MixerChanged(); });
		// A change in the app list also resyncs the media source and the ducking.
		mixer.AppsChanged += () => OnUi(() => { IslandAudio(); MixerChanged(); source?.Resync(); DuckAppsChanged(); });
		brightness.Changed += (level, byUser) => OnUi(() =>
		{
			if (byUser) { ShowLevel(LevelKind.Brightness, level, false); }
			MixerChanged();
		});
	}
	/// <summary>
	/// Runs at once on the UI thread and otherwise posts to the queue; either way Guard.Run wraps
	/// it.
	/// </summary>
	private void OnUi(Action action)
	{
		if (queue.HasThreadAccess) { Guard.Run("ui", action); }
		else { queue.TryEnqueue(() => Guard.Run("ui", action)); }
	}

	private void WireSeams()
	{
		// The factory casts its argument to Graphics.
		Needle.Desktop.DesktopWords.Factory = g => new DesktopLyricsWords((Graphics)g, fonts, lyrics, () => settings,
			LicenceStatusNow, () => desktop.Glow.Levels);
		lyrics.Changed += () => LyricsSeams.OnUi(queue, "desktop scene: lyrics",
			() => desktop.SetLyrics(LyricsSeams.Scene(lyrics.Current)));
		lockLyrics = new LockLyricsFeed(lyrics, queue, () => settings, LicenceStatusNow, () => desktop.Glow.Levels);
		lockLyrics.Changed += needleLock.LyricsChanged;
		needleLock.Lyrics = lockLyrics;
		needleLock.WordFrame = lockLyrics.Frame;
		needleLock.Glow = desktop.Glow;
		needleLock.Live = desktop.LiveSupport;
		needleLock.Licence = () => LicenceNow().Status;
		// Covering the desktop turns off the island mirror and tells the ui; uncovering quiets the
		// lock lyrics. The trial check is posted after either change, and the update wait and
		// graphics follow-ups are posted only when the lock goes.
		needleLock.CoversDesktop = up =>
		{
			desktop.NeedleLock(up);
			if (up)
			{
				island.MirrorOff("Needle Lock");
				ui?.Tell(new UiMessage { Type = "island", Name = "needleLock" });
			}
			else { lockLyrics?.Quiet(); }
			queue.TryEnqueue(() => Guard.Run("trial notice: needle lock", CheckTrialNotice));
			if (!up)
			{
				queue.TryEnqueue(() => Guard.Run("update: needle lock gone", UpdateWaitOver));
				queue.TryEnqueue(() => Guard.Run("graphics: needle lock gone", GraphicsLockGone));
			}
		};
		Needle.Glow.BeatSignal.Beat += _ => queue.TryEnqueue(() =>
			Guard.Run("taskbar: beat", () => taskbar?.FeedBeat(Needle.Glow.BeatSignal.LevelNow)));
	}

	private void WantBeat() => Needle.Glow.BeatSignal.Want("taskbar", taskbar?.WantsBeat ?? false);

	/// <summary>
	/// The island gets only active apps; Needle Lock gets outputs and volume but no apps.
	/// </summary>
	private void IslandAudio()
	{
		island.SetAudio(outputs.Outputs.ToList(), outputs.DefaultId, outputs.Volume,
			mixer.Apps.Where(a => a.Active).ToList());
		needleLock?.SetAudio(outputs.Outputs.ToList(), outputs.DefaultId, outputs.Volume);
	}
	private void MixerChanged()
	{
		if (mixerSoon.IsRunning) { return; }
		mixerSoon.Start();
	}

	// ---- the picture in the island ----

	private void ShowLevel(LevelKind kind, double level, bool muted)
	{
		// Nothing is shown when the island or levels are off, or when the state does not want this
		// kind, for example while dragging.
		if (!settings.Island || !settings.Levels || !state.LevelWanted(kind, island.Dragging)) { return; }
		// For example, 1.2 becomes 1 and -0.1 becomes 0.
		level = Math.Clamp(level, 0, 1);
		// A new picture opens when none is up or one is sliding away. If it opens or the mode
		// changed, Open is applied; otherwise LevelStep is applied and the hud is updated in
		// place.
		bool open = state.Hud == null || hudLeaving;
		IslandMode was = state.Mode;
		hudLeaving = false;
		hudClear.Stop();
		state.Hud = new LevelHud(kind, level, muted, LevelPanel.Symbol(kind, level, muted), state.Open);
		bool swap = open || state.Mode != was;
		island.Apply(swap ? Needle.Island.Island.Open : Needle.Island.Island.LevelStep);
		if (!swap) { island.UpdateHud(); }
		UpdateVisibility();      // the picture window appears with the step
		hudEnd.Stop();
		hudEnd.Interval = Needle.Island.Island.HudSeconds;
		hudEnd.Start();   // restarted by the next press — a held key is one way to restart it
	}

	private void EndLevel()
	{
		// Marks the picture as leaving, so visibility can drop the window before the slide
		// finishes.
		hudEnd.Stop();
		hudLeaving = true;
		UpdateVisibility();      // the picture window goes with the picture
		// When lastWanted is set, the picture is cleared at once and the island returns to open or
		// closed without waiting for the fade.
		if (lastWanted) { hudLeaving = false; state.Hud = null; island.Apply(state.Open ? Needle.Island.Island.Open : Needle.Island.Island.Close); return; }
		// Long enough for the slide away to finish first; a newer step inside it cancels in ShowLevel.
		hudClear.Stop();
		// The fade plus 0.05 s, so hudClear fires just after the slide ends.
		hudClear.Interval = Needle.Island.Island.FadeDuration + TimeSpan.FromSeconds(0.05);
		hudClear.Start();
	}

	// ---- the mixer window ----

	private MixerState MixerNow() => new(outputs.Outputs, outputs.DefaultId, outputs.Volume, outputs.Muted,
		mixer.Apps, mixer.PerAppOutputSupported, brightness.Available ? brightness.Level : null);

	// The mixer works only on a registered PC: otherwise the activation code window opens instead.
	private void OpenMixer()
	{
		licence.Refresh();
		// The licence is refreshed first, so a code entered moments before counts.
		if (!EffectiveAllowed) { ui.Show("code", island.SheetAnchor()); return; }
		ui.Show("mixer", tray?.IconRect(1u));
	}
	private void WatchPeaks(bool on)
	{
		if (on) { if (!peaksTimer.IsRunning) { peaksTimer.Start(); } return; }
		if (peaksTimer.IsRunning) { peaksTimer.Stop(); }
	}

	private void SendPeaks()
	{
		// With no ui, the timer stops itself.
		if (ui == null) { WatchPeaks(false); return; }
		// The master peak goes under the empty key beside the per-app peaks, and it overwrites any
		// app reported under that key.
		var peaks = new Dictionary<string, double>(mixer.ReadPeaks()) { [""] = mixer.ReadMasterPeak() };
		ui.Tell(new UiMessage { Type = "peaks", Peaks = peaks });
	}

	internal static Licence MakeLicence(NeedleSettings s, bool readOnly = false)
	{
		// The read-only form wraps the stores; the vault is wrapped in the other overload.
		var places = readOnly ? LicenceReadOnly.Places(LicenceStores.Places()) : LicenceStores.Places();
		var ids = LicenceStores.Ids(places);
		return MakeLicence(s, readOnly, places, ids, new CredentialGrantVault());
	}

	internal static Licence MakeLicence(NeedleSettings s, bool readOnly,
		IReadOnlyList<Licensing.IKeptNumbers> places, DeviceIds ids, IGrantVault vault)
	{
		// Test switches and the server override take effect only in dev builds.
		bool dev = Needle.Platform.CodeSigning.Policy.DevBuild;
		var serverText = readOnly ? null : OtherString("licenseServer", s);
		// Reported when set somewhere a release ignores.
		var trimmed = string.IsNullOrWhiteSpace(serverText) ? null : Needle.Platform.CodeSigning.Policy.DevOnly(serverText!);
		// In a release, DevOnly gives null, so a set server is warned about and dropped.
		if (trimmed == null && !string.IsNullOrWhiteSpace(serverText)) { Log.Warn("licence: licenseServer is ignored in a release"); }
		// A missing or non-absolute address falls back to HelperServer.Default.
		var url = Uri.TryCreate(trimmed, UriKind.Absolute, out var parsed) ? parsed : HelperServer.Default;
		LicenceOptions options;
		// A release uses fixed options, whatever the settings hold.
		if (!dev) { options = new LicenceOptions(true, false, null, false, false); }
		else
		{
			var selling = OtherFlag("licenseSelling", s);
			// Accepted only from 0 to 365: 30 gives 30, while 400 or -1 gives null.
			var tryDays = OtherInt("licenseTrialDays", s) is int days and >= 0 and <= 365 ? days : (int?)null;
			var tryOver = OtherFlag("licenseTestTrialOver", s);
			options = new LicenceOptions(true, selling, tryDays, tryOver,
				OtherFlag("licenseTestTrial", s));
		}
		if (!dev)
		{
			// Warns once if any test switch is set in a release.
			if (OtherFlag("licenseSelling", s) || OtherInt("licenseTrialDays", s) is >= 0 and <= 365
				|| OtherFlag("licenseTestTrialOver", s) || OtherFlag("licenseTestTrial", s))
			{ Log.Warn("licence: the licenseSelling/licenseTrialDays/licenseTestTrialOver/licenseTestTrial switches are ignored in a release"); }
		}
		if (dev && OtherFlag("licenseTestTrial", s))
		{ Log.Info("licence: licenseTestTrial — the free days as someone new has them, the code kept aside"); }
		if (!readOnly)
		{
			Log.Info($"licence: this PC's id from its {ids.Source}");                // which source supplied it, not its value
		}
		// The seal key comes from this PC's device id.
		var seal = SealKey(ids.Device);
		if (!readOnly)
		{
			// Writable licences talk to the server; read-only ones get a wrapped vault and no
			// server.
			return new Licence(ids.Device, places, vault, new HelperServer(url, http), options,
				null, null, null, ids.Old, seal);
		}
		return new Licence(ids.Device, places, LicenceReadOnly.Vault(vault),
			LicenceReadOnly.NoServer, options, null, null, null, ids.Old, seal);
	}
	/// <summary>
	/// SHA-256 of a fixed UTF-8 text ending in the device id, so each device gets its own 32-byte
	/// key.
	/// </summary>
	private static byte[] SealKey(string device) =>
		System.Security.Cryptography.SHA256.HashData(
			System.Text.Encoding.UTF8.GetBytes($"needle-seal:21.11.2026:SEAL_SECRET_PLACEHOLDER:{device}"));

	// A words-table entry from the options, for the channels the options hold as they come; null when absent.
	private string? Text(string key) =>
		settings.Other?.TryGetValue(key, out var v) == true
			? v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : v.ToString()
			: null;

	/// <summary>
	/// Storing null removes the key. Non-null values are stored as JSON strings and saved at once.
	/// Unlike SetFlag, this does not publish to the ui.
	/// </summary>
	private void SetText(string key, string? value)
	{
		settings.Other ??= new Dictionary<string, System.Text.Json.JsonElement>();
		if (value == null) { settings.Other.Remove(key); } else { settings.Other[key] = System.Text.Json.JsonSerializer.SerializeToElement(value); }
		store.Replace(settings, save: true);
	}

	private void CheckForUpdates()
	{
		updater.Check(asked: true);
		// The check is marked as asked, then the update window is shown.
		ShowUpdate("Check for Updates");
	}
	private void SetFlag(string key, bool on)
	{
		settings.Other ??= new Dictionary<string, System.Text.Json.JsonElement>();
		// Stores a JSON boolean, the form that checks such as Welcomed expect.
		settings.Other[key] = System.Text.Json.JsonSerializer.SerializeToElement(on);
		store.Replace(settings, save: true);
		ui?.Publish();
	}

	private void ShowForOpening()
	{
		licence.Refresh();   // one disk read for the two questions that follow
		var mode = Launch.StartKinds.Opening(EffectiveAllowed, Welcomed);
		// "mini.show" anchors to the tray icon; other modes anchor to the island sheet.
		ui.Show(mode, mode == "mini.show" ? tray?.IconRect(1u) : island.SheetAnchor());
	}

	private void WarmLyricsShaders()
	{
		// Shaders are warmed only when the lock screen or the turntable desktop style could use
		// them.
		if (!(settings.LockScreen || (settings.DesktopTurntable
			&& Needle.Desktop.DesktopStyles.Parse(settings.DesktopStyle) == Needle.Desktop.DesktopStyle.Turntable))) { return; }
		After(LyricsShadersAfter, "lyrics: the shaders ahead", Needle.Rendering.Lyrics.LyricsEngine.WarmShaders);
	}
	/// <summary>
	/// Each call makes its own one-shot timer, which stops itself before running the action.
	/// </summary>
	private void After(TimeSpan wait, string what, Action action)
	{
		var timer = queue.CreateTimer();
		timer.Interval = wait;
		timer.IsRepeating = false;
		timer.Tick += (_, _) => { timer.Stop(); Guard.Run(what, action); };
		timer.Start();
	}
	// Act on the licence and put it where its clocks can see: the timer is the one other place a
	// re-schedule happens.
	private async Task Activate(string code) { await licence.ActivateAsync(code); ScheduleLicence(); }
	private async Task Deactivate() { await licence.DeactivateAsync(); ScheduleLicence(); }

	private void ScheduleLicence()
	{
		// Collects every licence deadline and the next trial offer, dropping those that are null.
		List<TimeSpan> waits = new TimeSpan?[] { licence.NextChange(), licence.CheckDueIn(), licence.TrialAskDueIn(),
			licence.RebindDueIn(),
			Needle.Licensing.TrialNotices.UntilNextOffer(licence.Status, licence.TrialEnds, DateTimeOffset.UtcNow, OffersShown()) }
			.Where(w => w != null).Select(w => w!.Value).ToList();
		// With no deadline, no timer is armed.
		if (waits.Count == 0) { return; }
		var wait = waits.Min();
		// The soonest wait is clamped to between 1 second and 1 day: 0.2 s becomes 1 s, 3 days
		// becomes 1 day, and 2 hours stays 2 hours.
		licenceTimer.Interval = wait < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1)
			: wait > TimeSpan.FromDays(1) ? TimeSpan.FromDays(1) : wait;
		licenceTimer.Start();
	}
}
