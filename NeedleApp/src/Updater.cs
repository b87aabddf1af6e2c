namespace Needle.App;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Windows.System;
using Needle.Diagnostics;
using Needle.Ipc;
using Needle.Licensing;
using Needle.Localization;
using Needle.Platform;
using Needle.Updates;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

/// <summary>The app looks for an update itself: checks on a timer (or when asked), downloads with progress, refuses a package
/// whose code isn't signed as it should be, and puts the update in via Velopack's own restart once the user says Install.</summary>
internal sealed class Updater
{
	/// <summary>Where a release looks for updates; the updatesFeed setting overrides it only in a dev build (see <see cref="FeedNow"/>).</summary>
	public const string Feed = "https://updates.example/download/windows/";

	private readonly Func<string, string>      setting;
	private readonly Action<string, string>    keep;
	private readonly DispatcherQueue           queue;
	private readonly DispatcherQueueTimer      timer;
	private readonly UpdateDownloader          downloader = new();
	private readonly UpdateOffer               offer      = new();
	private          NeedleUpdateManager?      manager;
	private          UpdateInfo?               info;
	private          CancellationTokenSource?  download;
	private          bool                      started;
	private          bool                      retryInstall;
	private          bool                      unreachable;
	/// <summary>A download that was checked and is waiting to go in (see <see cref="GoIn"/>).</summary>
	private          UpdateInfo?               ready;
	public           Action<OfferMoment>?      Offer;
	public           Action?                   Changed;
	private          bool                      toldFeedIgnored;
	private          bool                      soon;
	private          bool                      toldNoFeed;

	public UpdateState State { get; private set; }

	public Updater(DispatcherQueue queue, Func<string, string> setting, Action<string, string> keep)
	{
		this.setting = setting;
		this.keep    = keep;
		this.queue   = queue;

		State = new UpdateState("idle", Current, null, 0, 0, null, LastChecked?.ToUnixTimeMilliseconds(), AutoCheck);

		// Settings keys no longer used are removed.
		foreach (string key in UpdateOffer.Retired)
		{
			// Settings keys that are no longer used are removed on every start.
			if (setting(key) is not null) keep(key, null);
		}

		// An update found before and not installed yet is still on offer.
		if (Remembered() is { } found)
		{
			State = State with { Phase = "available", Release = found };
			Log.Info($"update: {found.Version} found before is still on offer");
		}
		else Forget();

		VelopackLog.Add();

		timer            = queue.CreateTimer();
		timer.IsRepeating = false;
		timer.Tick       += (_, _) => Guard.RunAsync("update: timed check", async () =>
		{
			timer.Stop();
			// The first tick counts as launch, and every later one as the user returning.
			var moment = started ? OfferMoment.Tick : OfferMoment.Start;
			started    = true;
			// The next look is scheduled whatever happens below.
			var next = UpdateOffer.Every;
			// Next keeps the default pause if Due throws, so the timer is always rearmed in the
			// finally below.
			try                    { next = await Due(moment); }
			finally                { Schedule(next); }
		});
	}

	/// <summary>The installed version, read from this assembly: a prerelease informational version (without the part after
	/// the <c>+</c>) when there is one, else the assembly version's first three parts.</summary>
	public static string Current
	{
		get
		{
			var asm      = typeof(Updater).Assembly;
			var informal = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
			if (informal is { Length: > 0 })
			{
				var plus = informal.IndexOf('+');
				var said = plus < 0 ? informal : informal[..plus];
				// Only a prerelease informational version is used. "1.2.3-beta.1+abc" gives
				// "1.2.3-beta.1", while "1.2.3+abc" falls through to the assembly version.
				if (said.Contains('-')) return said;
			}
			var v = asm.GetName().Version;
			// With no assembly version, "0" is returned, so any found version counts as newer.
			return v is null ? "0" : $"{v.Major}.{v.Minor}.{v.Build}";
		}
	}

	public bool AutoCheck
	{
		// A missing setting, or anything but "false", means automatic checks are on.
		get => setting("updatesAutoCheck") != "false";
		// Turning checks on starts a look 5 seconds later instead of waiting for the old interval.
		set { keep("updatesAutoCheck", value ? "true" : "false"); Set(State with { AutoCheck = value }); if (value) Schedule(TimeSpan.FromSeconds(5)); }
	}

	/// <summary>The last time a check got an answer, kept across starts.</summary>
	private DateTimeOffset? LastChecked
	{
		get => long.TryParse(setting("updatesLastChecked"), out var seconds) ? DateTimeOffset.FromUnixTimeMilliseconds(seconds) : null;
	}

	/// <summary>Where updates are looked for now: the updatesFeed key only in a dev build
	/// (<see cref="CodeSigning.Policy"/>), <see cref="Feed"/> otherwise.</summary>
	private string FeedNow
	{
		get
		{
			var key  = setting("updatesFeed");
			// DevOnly yields null in a release, so the key is ignored there.
			var site = string.IsNullOrWhiteSpace(key) ? null : CodeSigning.Policy.DevOnly(key!);
			// The warning is logged once per run, not on every read.
			if (site is null && !string.IsNullOrWhiteSpace(key) && !toldFeedIgnored)
			{
				toldFeedIgnored = true;
				Log.Warn("update: updatesFeed is ignored in a release");
			}
			return site ?? Feed;
		}
	}

	private NeedleUpdateManager Manager()
	{
		// The manager is built once, so a changed feed takes effect only after a restart.
		if (manager is { } made) return made;
		var feed   = FeedNow;
		// An http(s) feed is read as a web source; anything else as a folder on disk.
		IUpdateSource source = Uri.TryCreate(feed, UriKind.Absolute, out var web) && web.Scheme is "http" or "https"
			? new SimpleWebSource(web, downloader, 30) : new SimpleFileSource(new DirectoryInfo(feed));
		return manager = new NeedleUpdateManager(source, new UpdateOptions { MaximumDeltasBeforeFallback = 20 });
	}

	// ――――― Checking / installing ――――――――――――――――――――――――――――――――――――――――

	/// <summary>A check, download or install is running.</summary>
	private bool Busy => State.Phase is "checking" or "downloading" or "installing";

	/// <summary>Bytes arriving, or already arrived and applied.</summary>
	private bool Installing => State.Phase is "downloading" or "installing";

	/// <summary>Starts looking, for the first time <see cref="UpdateOffer.StartDelay"/> from now.</summary>
	public void Start() => Schedule(UpdateOffer.StartDelay);

	/// <summary>Another timed look <paramref name="after"/> from now.</summary>
	private void Schedule(TimeSpan after)
	{
		timer.Stop();
		timer.Interval = after;
		timer.Start();
	}

	/// <summary>The timed look: asks, forgets or retries what is due, offers the update when it should be shown by itself;
	/// returns the pause until the next look.</summary>
	private async Task<TimeSpan> Due(OfferMoment moment)
	{
		// A running check, download or install is never interrupted. The next look is simply put
		// off.
		if (Busy) return UpdateOffer.Every;
		if (AutoCheck) await Check(asked: false);
		// The check may itself have started something that is still running.
		if (Busy) return UpdateOffer.Every;
		// An update the site hasn't answered about for too long is forgotten.
		if (State.Release is { } stuck
			&& UpdateOffer.Forgotten(unreachable, LastChecked, DateTimeOffset.Now))
		{
			Log.Info($"update: {stuck.Version} forgotten — updates.example hasn't answered for {UpdateOffer.Stale.TotalDays:0} days");
			info = null;
			retryInstall = false;
			Forget();
			Set(State with { Phase = "failed", Release = null, Received = 0,
				Problem = Strings.Get("Update.Unreachable")! });
		}
		// A download that stopped is tried again by itself once the site answers.
		else if (retryInstall && State.Phase == "failed" && State.Release is not null && !unreachable)
		{
			Log.Info($"update: trying {State.Release.Version}'s download again by itself");
			await Install(byItself: true);
			if (Busy) return UpdateOffer.Every;
		}

		if (ShowsByItself(moment)) Offer?.Invoke(moment);
		else if (unreachable && State.Release is { } have && UpdateOffer.Offered(State.Phase))
			Log.Info($"update: no window for {have.Version} — updates.example can't be reached now (still in the tray's menu)");

		// The log line is written only when the short retry interval starts, not on every tick
		// while it lasts.
		var wasSoon = soon;
		(var next, soon) = UpdateOffer.Next(unreachable && AutoCheck, State.Release is not null, soon);
		if (soon && !wasSoon) Log.Info($"update: asked again in {next.TotalMinutes:0} min");
		return next;
	}

	/// <summary>Whether the window should be shown at <paramref name="moment"/>, from this updater's own state now.</summary>
	public bool ShowsByItself(OfferMoment moment) => offer.ShowsByItself(moment, DateTimeOffset.Now, State.Phase, State.Release is not null, LastChecked, unreachable);

	/// <summary>A check answered: kept across starts.</summary>
	private void Answered(DateTimeOffset now)
	{
		// Stored as Unix milliseconds, which is what LastChecked reads back.
		keep("updatesLastChecked", now.ToUnixTimeMilliseconds().ToString());
		unreachable = false;
	}

	/// <summary>Asks about an update; <paramref name="asked"/> says the user pressed Check (a state that says so vs a quiet timed check).</summary>
	public async Task Check(bool asked)
	{
		if (Busy) return;
		var before = State.Phase;
		if (asked) Set(State with { Phase = "checking", Problem = null });

		try
		{
			var mgr = Manager();
			if (!mgr.IsInstalled)
			{
				// A quiet timed check settles back as it was; one the user asked gets said why.
				Set(State with { Phase = asked ? "failed" : before == "checking" ? "idle" : before,
					Problem = asked ? Strings.Get("Update.NotInstalled") : State.Problem });
				return;
			}

			var found = await mgr.CheckForUpdatesAsync();
			var now   = DateTimeOffset.Now;
			Answered(now);
			// A download may have started while this check was waiting on the site. Its phase must
			// not be overwritten by the check's result.
			if (Installing) return;
			toldNoFeed = false;
			if (found is null)
			{
				UpToDate(now, problem: null);
				return;
			}

			var release = await Describe(found);
			// This is the same guard again, because Describe awaits a network or file read.
			if (Installing) return;
			// A version that doesn't run on this system isn't offered.
			if (!release.RunsOn(Environment.OSVersion.Version))
			{
				Log.Info($"update: {release.Version} needs Windows {release.MinimumSystem}");
				UpToDate(now, problem: null);
				return;
			}
			info = found;
			Remember(release);

			// A timed check that finds the same release after a failure keeps the failure shown.
			var triedOut = !asked && before == "failed" && State.Release?.Version == release.Version;
			Set(State with { Phase = triedOut ? "failed" : "available", Release = release,
				LastCheckedMs = now.ToUnixTimeMilliseconds(), Problem = triedOut ? State.Problem : null });
			Log.Info($"update: {release.Version} is out");
		}
		catch (Exception ex) when (UpdateFailure.NoFeed(ex))
		{
			// No feed yet: nothing to install (not an error); said once until a check finds one.
			if (!toldNoFeed) Log.Info($"update: updates.example has no update feed for Windows yet ({ex.Message}): nothing to install (not said again until a check finds one)");
			toldNoFeed = true;
			var now    = DateTimeOffset.Now;
			Answered(now);
			if (Installing) return;
			UpToDate(now, problem: Strings.Get("Update.NoFeed"));
		}
		catch (Exception ex)
		{
			Log.Warn($"update: check failed" + (asked || State.Release is null ? "" : $" ({State.Release.Version} stays known, no window by itself until updates.example answers)") + $": {UpdateDownloader.Say(ex)}");
			unreachable = true;
			if (Installing) return;
			var (settled, failed) = UpdateOffer.AfterFailedCheck(before, asked);
			Set(State with { Phase = settled, Problem = failed ? Strings.Get("Update.Unreachable") : asked ? null : State.Problem });
		}
	}

	/// <summary>"Up to date": the offer is dropped, the last check's time kept.</summary>
	private void UpToDate(DateTimeOffset now, string? problem)
	{
		info = null;
		retryInstall = false;
		Forget();
		Set(State with { Phase = "upToDate", Release = null, LastCheckedMs = now.ToUnixTimeMilliseconds(), Problem = problem });
	}

	private void Remember(NeedleRelease release)
	{
		var kept = release.ToJson();
		// Settings are written only when they change, so the store isn't rewritten on every check.
		if (setting("updatesFoundVersion") != release.Version) keep("updatesFoundVersion", release.Version);
		if (setting("updatesFoundRelease") != kept) keep("updatesFoundRelease", kept);
	}

	private void Forget()
	{
		if (setting("updatesFoundVersion") is not null) keep("updatesFoundVersion", null);
		if (setting("updatesFoundRelease") is not null) keep("updatesFoundRelease", null);
	}

	/// <summary>An update found by an earlier run and still newer than this one: its stored description when that carries
	/// the same version, else just the version.</summary>
	private NeedleRelease? Remembered()
	{
		var version = UpdateOffer.Known(setting("updatesFoundVersion"), Current);
		if (version is null) return null;
		var kept = setting("updatesFoundRelease") is { } raw ? NeedleRelease.Parse(raw) : null;
		// A stored description for another version is ignored, and only the version is offered.
		return kept?.Version == version ? kept : new NeedleRelease { Version = version };
	}

	/// <summary>The release notes to show: update.json beside the feed when it describes this version, else the package's
	/// own notes, one entry per non-empty line.</summary>
	private async Task<NeedleRelease> Describe(UpdateInfo found)
	{
		var version  = found.TargetFullRelease.Version.ToString();
		var feed     = FeedNow;
		try
		{
			var json = Uri.TryCreate(feed, UriKind.Absolute, out var from) && from.Scheme is "http" or "https"
				? await http.GetStringAsync(new Uri(from, "update.json"))
				: await File.ReadAllTextAsync(Path.Combine(feed, "update.json"));
			if (NeedleRelease.Parse(json) is { } described && described.Version == version)
				return described with { Size = found.TargetFullRelease.Size };
		}
		catch (Exception ex) { Log.Warn($"update: no update.json: {ex.Message}"); }
		// For example, notes "- Fixed crash\n\n* New icon" become ["Fixed crash", "New icon"].
		var notes = (found.TargetFullRelease.NotesMarkdown ?? "").Split('\n').Select(l => l.Trim().TrimStart('-', '*', ' ')).Where(l => l.Length > 0).ToList();
		return new NeedleRelease { Version = version, Added = notes, Size = found.TargetFullRelease.Size };
	}

	public void Later(string how)
	{
		if (State.Release is not { } rel) return;
		offer.Later(DateTimeOffset.Now);
		Log.Info($"update: later ({how}): {rel.Version} is offered again at the next start or in {UpdateOffer.Every.TotalHours:0} h");
		// The timer is left alone while busy, because Due reschedules when it finishes.
		if (!Busy) Schedule(UpdateOffer.Every);
	}

	/// <summary>Download, check, then offer the going in; with <paramref name="byItself"/> the checked download is left
	/// to the next press of Install.</summary>
	public async Task Install(bool byItself = false)
	{
		// Nothing to download without a release on offer, and never two runs at once.
		if (Busy || State.Release is null) return;
		retryInstall = false;
		// Any earlier checked download stops counting once a new run begins.
		ready = null;

		var cts = new CancellationTokenSource();
		try
		{
			download = cts;
			downloader.Reset();
			// Falls back to the size of the remembered release, then to 0 when neither is known.
			var expected = info?.TargetFullRelease.Size ?? State.Release!.Size ?? 0;
			Set(State with { Phase = "downloading", Received = 0, Total = expected, Problem = null });
			// Whether the site answered one of the asks below.
			var reached = false;

			try
			{
				var mgr   = Manager();
				if (!mgr.IsInstalled) { Set(State with { Phase = "failed", Problem = Strings.Get("Update.NotInstalled") }); return; }

				// The release checked before has to be the one on offer now; otherwise it is looked for again.
				if (info is null || info.TargetFullRelease.Version.ToString() != State.Release.Version)
				{
					var still = await mgr.CheckForUpdatesAsync();
					reached = true;
					Answered(DateTimeOffset.Now);
					// The check above takes no token, so a Cancel pressed during it is honoured
					// only here, after it returns.
					cts.Token.ThrowIfCancellationRequested();
					if (still is null)
					{
						Log.Info($"update: {State.Release.Version} is no longer offered");
						UpToDate(DateTimeOffset.Now, null);
						return;
					}
					var fresh = await Describe(still);
					cts.Token.ThrowIfCancellationRequested();
					if (!fresh.RunsOn(Environment.OSVersion.Version)) { UpToDate(DateTimeOffset.Now, null); return; }
					info = still;
					Remember(fresh);
					Set(State with { Release = fresh, Total = still.TargetFullRelease.Size });
				}
				// From here on, any failure happened after the site answered. It must not be read
				// as "no feed" by the handler below.
				reached = true;

				var size = info!.TargetFullRelease.Size;
				if (Updater.NoRoom(size) is { } room)
				{
					// Not enough room for the file and the unpack: refused before the download; tried again later.
					retryInstall = true;
					Set(State with { Phase = "failed", Problem = room });
					// A retry made by itself fails quietly; the window is only shown when the user
					// pressed Install.
					if (!byItself) Offer?.Invoke(OfferMoment.Asked);
					return;
				}
				Log.Info($"update: downloading {State.Release.Version} ({UpdateDownloader.Mb(size)} in full; {info!.DeltasToTarget.Length} delta package(s) from {info.BaseRelease?.Version.ToString() ?? "no base"})");
				// The progress callback can arrive off the UI thread, so each report is queued to
				// the dispatcher before it touches State.
				await mgr.DownloadUpdatesAsync(info!, percent => queue.TryEnqueue(() => Guard.Run("update: progress", () =>
				{
					// Reports are dropped unless this run's own source is still current and the
					// phase is still downloading. A late report from a cancelled or earlier run
					// can then never overwrite a newer state. For example, with size 50,000,000
					// and percent 40, Received becomes 20,000,000.
					if (!cts.IsCancellationRequested && download == cts && State.Phase == "downloading")
						Set(State with { Received = size * percent / 100, Total = size });
				})), cts.Token);
				cts.Token.ThrowIfCancellationRequested();
				// The package's code has to be signed as it should be before anything runs from it.
				if (!await Updater.PackageTrusted(info!.TargetFullRelease))
				{
					Set(State with { Phase = "failed", Problem = Strings.Get("Update.Failed") });
					return;
				}

				// A download made by itself is left to go in at the next press of Install.
				if (byItself)
				{
					Log.Info($"update: {State.Release.Version} downloaded and checked by itself; it goes in when Install is pressed");
					// Back to "available" with no progress shown, so the next Install press
					// downloads again and checks again.
					Set(State with { Phase = "available", Received = 0, Problem = null });
					return;
				}

				Set(State with { Phase = "installing" });
				// GoIn applies exactly this checked asset, not whatever info holds later.
				ready = info; // what was checked and signed: what goes in
				Log.Info($"update: {State.Release.Version} is ready to go in");
				Offer?.Invoke(OfferMoment.Ready);
			}
			catch (Exception) when (cts.IsCancellationRequested)
			{
				// Cancelled: what the user asked for.
				Log.Info($"update: download cancelled after {UpdateDownloader.Mb(downloader.Received)}; the offer stays");
				Set(State with { Phase = "available", Received = 0, Problem = null });
			}
			catch (Exception ex) when (!reached && UpdateFailure.NoFeed(ex))
			{
				// No feed at the site or folder: nothing to install.
				Log.Info($"update: updates.example has no update feed for Windows ({ex.Message}): nothing to install");
				var checkedAt = DateTimeOffset.Now;
				Answered(checkedAt);
				UpToDate(checkedAt, Strings.Get("Update.NoFeed"));
			}
			catch (Exception ex)
			{
				// This local hides the field of the same name. The field is only ever set to true
				// here and never cleared.
				var unreachable = UpdateOffer.NotReached(reached, downloader.Received, ex);
				if (unreachable) this.unreachable = true;
				Log.Error($"update: {(unreachable ? "updates.example not reached" : "download failed")} after {UpdateDownloader.Mb(downloader.Received)} received of {UpdateDownloader.Mb(expected)}: {UpdateDownloader.Say(ex)} ({Log.Where(ex)}); tried again by itself at the next check that gets through", null);
				retryInstall = true;
				Set(State with { Phase = "failed", Problem = Strings.Get(unreachable ? "Update.Unreachable" : "Update.DownloadStopped") });
				if (!byItself) Offer?.Invoke(OfferMoment.Asked);
			}
			finally { if (download == cts) download = null; }
		}
		finally { cts.Dispose(); }
	}

	/// <summary>Applies an update already downloaded and checked: hands over to Velopack, which waits for this app to
	/// exit, applies the update and restarts with <c>--updated</c>.</summary>
	public void GoIn()
	{
		if (ready is not { } checkedIn || State.Phase != "installing" || State.Release is not { } release) return;
		// Cleared before handing over, so a second press cannot apply the same package twice.
		ready = null;
		Log.Info($"update: installing {release.Version}");
		try
		{
			Manager().WaitExitThenApplyUpdates(checkedIn.TargetFullRelease, silent: false, restart: true, restartArgs: new[] { "--updated" });
			// Velopack waits for this process to exit before applying, so the app must quit right
			// after the hand-over.
			Quitting.Now($"update to {release.Version}");
		}
		catch (Exception ex)
		{
			Log.Error($"update: {release.Version} couldn't be put in place: {UpdateDownloader.Say(ex)} ({Log.Where(ex)})", null);
			Set(State with { Phase = "failed", Problem = Strings.Get("Update.Failed") });
			Offer?.Invoke(OfferMoment.Asked);
		}
	}

	/// <summary>Whether a downloaded update is ready to put in now, when the user presses Install again.</summary>
	public bool Ready => ready is not null && State.Phase == "installing";

	/// <summary>Not enough free space on the packages drive for an update of <paramref name="size"/> bytes: the text to show;
	/// null when there is room or the drive can't be read.</summary>
	private static string? NoRoom(long size)
	{
		try
		{
			var packages = VelopackLocator.Current.PackagesDir;
			// When the packages drive can't be found, no limit is put on the download; null means
			// "go ahead".
			if (packages is not { Length: > 0 } || Path.GetPathRoot(packages) is not { Length: > 0 } root) return null;
			var free   = new DriveInfo(root).AvailableFreeSpace;
			var needed = UpdateOffer.SpaceNeeded(size);
			if (free >= needed) return null;
			var drive = root.TrimEnd('\\', '/');
			Log.Warn($"update: {UpdateDownloader.Mb(free)} free on {drive}, about {UpdateDownloader.Mb(needed)} needed: not downloaded");
			return Strings.Format("Update.NoSpace", UpdateOffer.Size(needed), drive);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
		{
			return null;
		}
	}

	// ――――― Trust ――――――――――――――――――――――――――――――――――――――――――――――――――
	/// <summary>Whether every file in the downloaded <paramref name="asset"/> that can run code is signed as the signing
	/// policy requires; a refused package is deleted from the packages folder.</summary>
	private static async Task<bool> PackageTrusted(VelopackAsset asset)
	{
		// Unzipping and signature checks run off the dispatcher thread.
		return await Task.Run(() =>
		{
			var sign  = CodeSigning.Policy;
			// Dev builds and a policy that isn't enforced accept every package without opening it.
			if (sign.DevBuild) return true;
			if (!sign.Enforced) return true;

			string? inPackages = null;
			var scratch = Path.Combine(Path.GetTempPath(), $"Needle-update-{Guid.NewGuid():N}");
			var trusted = false;
			try
			{
				var packages = VelopackLocator.Current.PackagesDir;
				if (packages is null) { Log.Warn("update: no packages folder: refused"); return false; }
				// Only the file name of the asset is kept, so any folders in it are dropped and
				// the path stays inside the packages folder.
				inPackages = Path.Combine(packages, Path.GetFileName(asset.FileName));
				Directory.CreateDirectory(scratch);

				var applies = new List<(string File, SignatureCheck Check)>();
				using (var zip = ZipFile.OpenRead(inPackages))
				{
					foreach (var entry in zip.Entries)
					{
						// Only files under lib/app/ are checked. The rest of the package isn't
						// looked at.
						if (!entry.FullName.StartsWith("lib/app/", StringComparison.OrdinalIgnoreCase)) continue;
						if (!SignedBuild.CanRunCode(entry.Name)) continue; // data only: carries no code
						// The temporary name is a counter plus the extension, so two entries with
						// the same name in different folders never collide.
						var temp = Path.Combine(scratch, $"{applies.Count}{Path.GetExtension(entry.Name)}");
						entry.ExtractToFile(temp, overwrite: true);
						// The file is recorded by its path relative to lib/app/, which is what the
						// policy matches against, such as "Needle.exe".
						applies.Add((entry.FullName["lib/app/".Length..], CodeSigning.Check(temp)));
						// Each extracted file is deleted as soon as it is checked, so scratch
						// holds at most one file at a time.
						File.Delete(temp);
					}
				}

				trusted = sign.UpdateAllowed(applies, "Needle.exe");
				if (!trusted)
				{
					var (minimum, wrong) = sign.Sort(applies);
					Log.Warn($"update: refused — not signed by this Needle's publisher or Microsoft: {(minimum.Concat(wrong).Take(8) is var sample && string.Join(", ", sample) is { Length: > 0 } shown ? shown : "no Needle.exe in the package")}");
				}
				else Log.Info($"update: the package's {applies.Count} files are signed as they should be");
				return trusted;
			}
			catch (Exception ex)
			{
				Log.Warn($"update: the package couldn't be checked ({ex.GetType().Name}: {ex.Message}): refused");
				return false;
			}
			finally
			{
				try { Directory.Delete(scratch, recursive: true); }
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
				// A refused or unreadable package is deleted from the packages folder so that
				// nothing can apply it later.
				if (!trusted && inPackages is not null) { try { File.Delete(inPackages); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
			}
		});
	}

	/// <summary>Pressed while downloading: the download is stopped where it is.</summary>
	public void Cancel()
	{
		// Cancel only acts during the download. Once the signature check or install has begun, it
		// is ignored.
		if (State.Phase != "downloading") return;
		download?.Cancel();
	}

	private void Set(UpdateState s)
	{
		State = s;
		Changed?.Invoke();
	}

	/// <summary>
	/// One client is shared by all update.json reads, and a stalled read gives up after 20 seconds.
	/// </summary>
	private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
}
