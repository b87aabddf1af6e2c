using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Needle.Audio;
using Needle.Diagnostics;
using Needle.Island;
using Needle.Live;
using Needle.Lyrics;
using Needle.App.Glow;
using Needle.App.Lock;
using Needle.Desktop;
using Needle.Licensing;
using Needle.Media;
using Needle.Platform;
using Needle.Platform.Audio;
using Needle.Platform.Lock;
using Needle.Rendering;
using Needle.ScreenSaver;
using Needle.Settings;
using Windows.System;
using Windows.UI.Composition;

namespace Needle.App;

// Needle.exe's screen saver host, started for Needle.scr: shows Needle Lock with the media sessions,
// the lyrics and the glow, and ends when Needle.scr ends.
internal sealed partial class ScreenSaverHost
{
    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll")]
    private static extern bool TerminateProcess(nint process, uint code);

    /// <summary>
    /// Runs on the thread that becomes the host's dispatcher and returns only after the message
    /// loop ends or start-up fails; a scrPid of zero or less means it was started by hand, with no
    /// Needle.scr to watch.
    /// </summary>
    public static void Run(int scrPid)
    {
        Log.FileName = "needle-screensaver";
        string thisDesktop = ScreenSaverLink.ThisDesktop() ?? "?";
        Log.Info($"screen saver host: Needle {typeof(Program).Assembly.GetName().Version} for Needle.scr {scrPid}, on the \"{thisDesktop}\" desktop");
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Error("screen saver host: unhandled", e.ExceptionObject as Exception);
        // When Needle.scr has already gone before the host starts, nothing is built or shown and
        // no message is sent back.
        if (scrPid > 0 && !ScreenSaverSignals.Alive(scrPid))
        {
            Log.Info($"screen saver host: Needle.scr {scrPid} has already ended — nothing to show");
            return;
        }
        ScreenSaverHost? host = null;
        // The flag says whether this is the screen saver's own desktop; only there can Windows
        // lock after the screen saver.
        try { host = new ScreenSaverHost(scrPid, ScreenSaverProtocol.IsScreenSaverDesktop(thisDesktop)); host.Live(); }
        catch (Exception ex)
        {
            Log.Error("screen saver host: failed", ex);
            // With a host, End sends the failure once and quits; without one, the signals and the
            // abnormal message still have to go out so Needle.scr isn't left waiting.
            if (host != null) host.End(failed: true, "it failed");
            else
            {
                using var signals = new ScreenSaverSignals();
                signals.Gone(); ScreenSaverLink.Tell(ScreenSaverMessage.Abnormal);
            }
        }
        finally { host?.TearDown(); }
        // Gives a sound that's still playing up to a second to finish before the process ends.
        MemorySound.LetFinish(TimeSpan.FromSeconds(1));
        Log.Info("screen saver host: ends");
    }

    private readonly int scrPid;
    private readonly NeedleSettings settings;
    private readonly NeedleParts parts;
    private readonly Licence licence;
    private readonly IGrantVault licenceVault;
    private readonly DeviceIds licenceIds;
    private readonly DispatcherQueue queue;
    private readonly Graphics graphics;
    private readonly Needle.Rendering.Fonts fonts;
    private readonly LyricsHost lyrics;
    private readonly LockLyricsFeed lockLyrics;
    private readonly MediaSessionSource source;
    private readonly IAudioOutputs? outputs;
    private readonly BeatGlowController? glow;
    private readonly LockController needleLock;
    private readonly DispatcherQueueTimer pauseEnd; // the long pause's end
    private readonly DisplayWatch displays;
    private readonly bool windowsLocksAfter;
    private readonly long locksFrom;
    private Process? scr;
    private bool ended;

    private ScreenSaverHost(int scrPid, bool onScreenSaverDesktop)
    {
        this.scrPid = scrPid;
        settings = new SettingsStore(path: SettingsStore.DefaultPath, readOnly: true).Load();
        parts = NeedleRun.ScreenSaverHost(settings.BeatGlow, settings.GlowOnLock);
        // Windows locks after the screen saver only on the screen saver desktop and only when the
        // system says the screen saver is secure.
        windowsLocksAfter = onScreenSaverDesktop && new ScreenSaverSystem().Live().Secure;
        long scrStart = ScrStartedAt(scrPid);
        TimeSpan settle = ScreenSaverProtocol.LockHold(windowsLocksAfter ? ScreenSaverLink.GracePeriod() : null);
        // Locking counts from Needle.scr's start, not from the host's: with a start 3,000 ms ago
        // and a 5 s hold, ScreenSaverLocks turns true 2,000 ms from now.
        locksFrom = scrStart + (long)settle.TotalMilliseconds;
        var licenceReadPlaces = LicenceReadOnly.Places(LicenceStores.Places());
        licenceIds = LicenceStores.Ids(licenceReadPlaces);
        licenceVault = new CredentialGrantVault();
        licence = App.MakeLicence(settings, readOnly: true, licenceReadPlaces, licenceIds, licenceVault);
        licence.Refresh();
        // The entitlement has to be known before the Lock, the lyrics feeds and the glow first ask
        // for it.
        RecomputeEntitlement();
        // The dispatcher queue has to exist on this thread before the compositor, the timers and
        // every callback that enqueues onto it.
        CompositionHost.EnsureDispatcherQueue();
        queue = DispatcherQueue.GetForCurrentThread();
        // Continuations after an await in StartAsync and LoadArtwork return to this dispatcher, so
        // the Lock and the model are only touched from one thread.
        SynchronizationContext.SetSynchronizationContext(new Needle.Rendering.VisualCapture.QueueContext(queue));
        Needle.Diagnostics.UiStalls.WatchThisThread();
        lyrics = new LyricsHost(queue, () => settings, false);
        var compositor = new Compositor();
        graphics = new Graphics(compositor);
        fonts = new Needle.Rendering.Fonts(graphics.DWrite);
        if (NeedleRun.Has(parts, NeedleParts.Outputs)) outputs = new CoreAudioOutputs();
        needleLock = new LockController(graphics, fonts, queue, () => settings, parts)
        {
            Position = () => model.PositionAt(DateTimeOffset.Now),
            PlayPause = PlayPause,
            Next = () => Skip(forward: true),
            Previous = () => Skip(forward: false),
            Seek = Seek,
            ToggleShuffle = ToggleShuffle,
            PickOutput = id => outputs?.SetDefault(id),
            SetVolume = level => outputs?.SetVolume(level),
            SettingsChanged = () => Log.Info("screen saver host: a setting changed on Needle Lock — kept for this time only"),
            Allowed = () => HostAllowed,
            ScreenSaverOn = () => true,
            ScreenSaverLocks = () => windowsLocksAfter && Environment.TickCount64 >= locksFrom,
            ScreenSaverGone = failed => End(failed, failed ? "Needle Lock went after a failure" : "Needle Lock went"),
        };
        needleLock.Licence = () => LicenceStatusNow();
        DesktopWords.Factory = surface =>
            new DesktopLyricsWords((Needle.Rendering.Graphics)surface, fonts, lyrics, () => settings, LicenceStatusNow, () => glow?.Levels ?? LiveLevels.Silent);
        lockLyrics = new LockLyricsFeed(lyrics, queue, () => settings, LicenceStatusNow, () => glow?.Levels ?? LiveLevels.Silent);
        lockLyrics.Changed += needleLock.LyricsChanged;
        needleLock.Lyrics = lockLyrics;
        needleLock.WordFrame = lockLyrics.Frame;
        if (NeedleRun.Has(parts, NeedleParts.BeatGlow))
        {
            // Gives the glow no window, no names and no key lookup.
            glow = new BeatGlowController(compositor, queue, hwnd => 0, () => Array.Empty<string>(), key => null);
            needleLock.Glow = glow;
        }
        if (outputs != null)
        {
            outputs.OutputsChanged += () => OnUi(Audio);
            outputs.VolumeChanged += (_, _, _) => OnUi(Audio);
            // Reads the outputs once now, since the events only report later changes.
            Audio();
        }
        pauseEnd = queue.CreateTimer();
        pauseEnd.IsRepeating = false;
        // One-shot: stopped on its own tick so UpdateMusic can set the next interval and start it
        // again.
        pauseEnd.Tick += (_, _) => { pauseEnd.Stop(); Guard.Run("screen saver host: the long pause", UpdateMusic); };

        // Created after the timer and the Lock, since its Changed handler reaches both.
        source = new MediaSessionSource(queue, true, false);
        source.Changed += () => Guard.Run("screen saver host: music", MusicChanged);
        displays = new DisplayWatch { Changed = () => Guard.Run("screen saver host: monitors changed", needleLock.DisplayChanged) };
        Log.Info($"screen saver host: ready ({parts}){(windowsLocksAfter ? ", Windows locks after it" : "")}");
    }

    /// <summary>Needle.scr's start on the <see cref="Environment.TickCount64"/> clock — from its process
    /// start when that was within the last minute, else now.</summary>
    private static long ScrStartedAt(int pid)
    {
        long now = Environment.TickCount64;
        if (pid <= 0) return now;
        try
        {
            using var scrProcess = Process.GetProcessById(pid);
            // A start more than a minute back, or in the future, counts as now, so a stale or odd
            // start time can't make the lock arrive early.
            double sinceScrStart = (DateTime.Now - scrProcess.StartTime).TotalMilliseconds;
            return sinceScrStart >= 0 && sinceScrStart < 60_000 ? now - (long)sinceScrStart : now;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException) { return now; }
    }

    private void Live()
    {
        WatchScr();
        // Queued so the start runs once RunLoop is pumping; RunLoop blocks until Quitting ends the
        // loop.
        queue.TryEnqueue(() => Guard.RunAsync("screen saver host: starting", StartAsync));
        NativeWindow.RunLoop();
    }

    private async Task StartAsync()
    {
        try
        {
            // The fault is only logged; a failed read still lets the Lock come, without a song.
            var sessions = source.StartAsync();
            sessions.ContinueWith(t => Log.Error("screen saver host: media sessions", t.Exception?.GetBaseException()),
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
            // The Lock comes at the media sessions or their wait, whichever comes first.
            if (await Task.WhenAny(sessions, Task.Delay(ScreenSaverProtocol.MusicWait)) != sessions)
                Log.Info($"screen saver host: the media sessions not read in {ScreenSaverProtocol.MusicWait.TotalSeconds:F0} s — Needle Lock comes, the song joins later");
            Show();
        }
        catch (Exception ex)
        {
            Log.Error("screen saver host: starting Needle Lock", ex);
            End(failed: true, why: "Needle Lock couldn't start");
        }
    }

    private void Show()
    {
        // Skipped when Needle.scr ended or the start failed while the media sessions were awaited.
        if (ended) return;
        UpdateMusic();
        LockController.SaverStart result = needleLock.ShowAsScreenSaver();
        Log.Info($"screen saver host: Needle Lock — {result}");
        // Needle.scr hears of the Lock only once it's actually up; any other result ends the host.
        if (result == LockController.SaverStart.Shown) { signals.Shown(); ScreenSaverLink.Tell(ScreenSaverMessage.NeedleLockUp); }
        else End(failed: result == LockController.SaverStart.Failed, why: $"Needle Lock didn't come ({result})");
    }

    private void End(bool failed, string why)
    {
        // End can come from Needle.scr's exit, the Lock going and a failed start; only the first
        // one signals and quits.
        if (ended) return;
        ended = true;
        signals.Gone();
        ScreenSaverLink.Tell(failed ? ScreenSaverMessage.Abnormal : ScreenSaverMessage.Gone);
        Quitting.Now($"screen saver host: {why}");
    }

    // Needle.scr gone ends the host; if the host hasn't ended after the wait, the process is terminated.
    private void WatchScr()
    {
        if (scrPid <= 0)
        {
            Log.Info("screen saver host: no Needle.scr to watch (started by hand) — it ends with its Needle Lock");
            return;
        }
        try
        {
            scr = Process.GetProcessById(scrPid);
            // Exited is raised on a background thread, so End is queued onto the dispatcher rather
            // than called here.
            scr.Exited += (_, _) =>
            {
                queue.TryEnqueue(() => Guard.Run("screen saver host: Needle.scr ended", () => End(failed: false, why: "Needle.scr ended")));
                // This blocks only the event's thread; when the dispatcher hasn't ended the
                // process within the wait, it's terminated with exit code 0.
                Thread.Sleep(ScreenSaverProtocol.HostEndWait);
                Log.Warn("screen saver host: Needle.scr ended and this host didn't follow — ended");
                TerminateProcess(GetCurrentProcess(), 0);
            };
            // Set after the handler is attached; if the process has already exited this throws,
            // and the catch ends the host instead.
            scr.EnableRaisingEvents = true;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception)
        {
            Log.Info($"screen saver host: Needle.scr {scrPid} is gone ({e.GetType().Name})");
            queue.TryEnqueue(() => Guard.Run("screen saver host: Needle.scr gone", () => End(failed: false, why: "Needle.scr is gone")));
        }
    }

    /// <summary>An active licence is held only with a valid grant in the vault; a failed read is kept allowed.</summary>
    private void RecomputeEntitlement()
    {
        // Only an Active licence needs the grant check; every other status is left to
        // licence.Allowed.
        if (licence.Status != LicenceStatus.Activated) { hostEntitled = true; return; }
        try
        {
            byte[]? b64 = licenceVault.Load();
            hostEntitled = GrantGate.HasValidGrant(b64, App.HelperPublicKey, licenceIds.Device, licenceIds.Old, Licence.OldDeviceUntil);
        }
        catch (Exception e)
        {
            Log.Warn($"screen saver host: the grant re-read didn't answer ({e.Message}); kept allowed");
            hostEntitled = true;
        }
    }

    private bool hostEntitled = true;
    private readonly NowPlayingModel model = new();
    private readonly ScreenSaverSignals signals = new();
    private bool HostAllowed => licence.Allowed && hostEntitled;

    private string LicenceStatusNow() => licence.Status switch
    {
        LicenceStatus.Trial => "trial",
        LicenceStatus.Activated => hostEntitled ? "activated" : "trialOver",
        LicenceStatus.TrialOver => "trialOver",
        _ => "free",
    };

    // --- Needle ---

    private void MusicChanged()
    {
        var track = source.Current?.Track;
        model.Apply(track, DateTimeOffset.Now);
        lyrics.Follow(model.Track, model.LengthKnown);
        string key = track?.ArtworkKey ?? "";
        // The cover is loaded once per artwork key, not on every position or state change.
        if (key != artworkKey)
        {
            artworkKey = key;
            byte[]? bytes = source.Artwork;
            if (bytes != null && key.Length > 0) Guard.RunAsync("screen saver host: the cover", () => LoadArtwork(bytes, key));
            else if (track == null || key.Length == 0) { needleLock.SetArtwork(null); glow?.SetArtwork(null); }
        }
        UpdateMusic();
    }

    private string artworkKey = "";

    private async Task LoadArtwork(byte[] bytes, string key)
    {
        var art = await Artwork.DecodeCoverAsync(bytes, key);
        // Checked both after decoding and after preparing, since the song can change during either
        // await.
        if (key != artworkKey) return; // a later song's already asked
        // The glow gets the cover before it's prepared; the Lock waits until it's ready.
        glow?.SetArtwork(art);
        if (art != null) await art.Prepared;
        if (key != artworkKey) return;
        needleLock.SetArtwork(art);
    }

    /// <summary>The Needle Lock's music, this instant: the track, the play state, and the long pause's end timer.</summary>
    private void UpdateMusic()
    {
        DateTimeOffset now = DateTimeOffset.Now;
        // Without permission, the Lock shows no track even while music plays.
        bool hasTrack = HostAllowed && model.HasMusic(now);
        // Stopped first so a pause timer from an earlier state never fires after the music has
        // changed.
        pauseEnd.Stop();
        if (hasTrack && model.LongPauseIn(now) is { } wait) { pauseEnd.Interval = wait; pauseEnd.Start(); }
        needleLock.SetTrack(model.Track, hasTrack);
        lockLyrics.Song = LyricsFeed.KeyOf(model.Track);
        glow?.Update(settings, model.Track?.Playing == true, HostAllowed, source.Current?.Aumid, model.Track?.App, null);
    }

    /// <summary>The default playback output's name and level.</summary>
    private void Audio()
    {
        if (outputs != null) needleLock.SetAudio(outputs.Outputs.ToList(), outputs.DefaultId, outputs.Volume);
    }

    /// <summary>From a background thread (events) onto the host's dispatcher.</summary>
    private void OnUi(Action a)
    {
        if (queue.HasThreadAccess) { Guard.Run("screen saver host", a); return; }
        queue.TryEnqueue(() => Guard.Run("screen saver host", a));
    }

    private void PlayPause()
    {
        Log.Info($"screen saver host: play/pause ({model.Track?.App})");
        model.BeginPlayPause(DateTimeOffset.Now);
        source.PlayPause();
        UpdateMusic();
    }

    /// <summary>A video jumps within itself; any other player skips in its playlist.</summary>
    private void Skip(bool forward)
    {
        // A video's skip is a seek relative to the position now, not a playlist step.
        if (model.Track?.Video == true) source.Seek(model.VideoJump(forward, DateTimeOffset.Now));
        else if (forward) source.Next(); else source.Previous();
    }

    /// <summary>The seek bar's drop: the position is held where it's dropped, then the player seeks.</summary>
    private void Seek(double seconds)
    {
        // The model holds the dropped position for the source's SeekHold, so the bar doesn't jump
        // back before the player reports the new place.
        model.BeginSeek(seconds, DateTimeOffset.Now, source.SeekHold);
        source.Seek(seconds);
        UpdateMusic();
    }

    private void ToggleShuffle()
    {
        if (model.Track?.Shuffle is not { } current) return; // this player reads none
        model.BeginShuffle(DateTimeOffset.Now);
        source.SetShuffle(!current);
        UpdateMusic();
    }

    // --- teardown ---

    internal static void LetGo(string what, Action a)
    {
        try { a(); }
        catch (Exception e) { Log.Error($"screen saver host: letting go ({what})", e); }
    }

    /// <summary>Lets go of everything the host built, each step even when another fails, before the process ends.</summary>
    private void TearDown()
    {
        LetGo("Needle.scr watch", DetachWatcher);
        LetGo("long pause", pauseEnd.Stop);
        LetGo("Needle Lock", needleLock.Dispose);
        if (glow != null) LetGo("glow", glow.Dispose);
        LetGo("display watch", displays.Dispose);
        if (outputs != null) LetGo("outputs", outputs.Dispose);
        LetGo("signals", Close);
    }

    private void DetachWatcher()
    {
        if (scr != null) { scr.EnableRaisingEvents = false; scr.Dispose(); }
    }

    private void Close()
    {
        signals.Gone(); signals.Dispose();
    }

    private sealed class DisplayWatch : NativeWindow
    {
        public Action? Changed { get; init; }
        /// <summary>
        /// A zero-size window that exists only to receive the display and DPI change messages.
        /// </summary>
        public DisplayWatch() { Create("Needle.ScreenSaverHost", 0, 0, 0, 0, 0, 0, "Needle screen saver"); }
        protected override nint? OnMessage(uint msg, nint wParam, nint lParam)
        {
            if (msg is 0x7E or 0x2E0) Changed?.Invoke(); // WM_DISPLAYCHANGE / WM_DPICHANGED
            // Null leaves every message to default handling.
            return null;
        }
    }
}
