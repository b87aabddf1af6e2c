using System.Runtime.InteropServices.WindowsRuntime;
using Needle.Diagnostics;
using Needle.Media;
using Windows.Media.Control;
using Windows.Storage.Streams;
using Windows.System;
using Session = Windows.Media.Control.GlobalSystemMediaTransportControlsSession;

namespace Needle.Platform;

/// <summary>
/// The system's media sessions (GlobalSystemMediaTransportControlsSessionManager): each one read into a
/// <see cref="MediaSession"/> (Players names it, MediaKind says whether it is music), the one to show
/// chosen by SessionPicker, its cover read, and the transport buttons sent to it.
/// </summary>
public sealed class MediaSessionSource : IDisposable
{
	readonly DispatcherQueue queue;
	readonly bool artwork;
	readonly AppleMusicScrubber? scrubber;
	readonly Dictionary<string, (Session Session, MediaSession? Read, string? NotMusic)> sessions = [];
	readonly Dictionary<string, DateTimeOffset> lastPlayed = [];
	readonly Dictionary<string, WholeSecondClock> clocks = [];
	readonly SessionHold hold = new();
	readonly SessionLooks looks = new();
	GlobalSystemMediaTransportControlsSessionManager? manager;
	Session? current;
	string artworkKey = "";
	Task? coverRead;    // the cover being read; its key is announced once it is done

	/// <param name="artwork">Read the chosen session's cover into <see cref="Artwork"/>.</param>
	/// <param name="scrub">Seek Apple Music through its own scrubber, which answers where the system's seek doesn't.</param>
	public MediaSessionSource(DispatcherQueue queue, bool artwork, bool scrub)
	{
		this.queue = queue;
		this.artwork = artwork;
		if (scrub) scrubber = new AppleMusicScrubber();
	}

	public event Action? Changed;

	/// <summary>The session shown, or null when nothing passes the picker.</summary>
	public MediaSession? Current { get; private set; }

	/// <summary>The current track's cover as encoded bytes, once read.</summary>
	public byte[]? Artwork { get; private set; }

	/// <summary>How long a seek waits for the player to agree: Apple Music's scrubber is slow to say.</summary>
	public TimeSpan? SeekHold => scrubber is not null && Current is { } c && AppleMusicSeek.IsAppleMusic(c.Aumid) ? AppleMusicSeek.Hold : null;

	public async Task StartAsync()
	{
		manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
		manager.SessionsChanged += (_, _) => queue.TryEnqueue(Resync);
		queue.TryEnqueue(Resync);
	}

	/// <summary>Reads every session again and chooses anew.</summary>
	public void Resync()
	{
		try { Rebuild(); }
		catch (Exception e) { Log.Error("music: sessions", e); }
	}

	void Rebuild()
	{
		if (manager is null) return;
		var listing = SessionListing.Read(() => manager.GetSessions(), s => s.SourceAppUserModelId);
		if (listing.Failure is { } failure) Log.Warn("music: a session couldn't be read (" + failure.Message + ")");
		// An incomplete listing drops nobody the first time: the next look decides.
		bool drop = looks.MayDrop(listing.Complete);
		looks.Done(listing.Complete);
		var now = DateTimeOffset.Now;
		foreach (var gone in sessions.Keys.Where(k => !listing.Sessions.ContainsKey(k)).ToList())
		{
			if (!drop) continue;
			if (Current?.Aumid == gone) hold.Gone(Current, now, now);
			sessions.Remove(gone);
		}
		foreach (var (aumid, session) in listing.Sessions)
		{
			hold.Back(aumid);
			if (!sessions.ContainsKey(aumid))
			{
				sessions[aumid] = (session, null, null);
				session.MediaPropertiesChanged += (_, _) => Soon(aumid, properties: true);
				session.PlaybackInfoChanged += (_, _) => Soon(aumid, properties: false);
				session.TimelinePropertiesChanged += (_, _) => Soon(aumid, properties: false);
				_ = ReadAsync(aumid, properties: true);
			}
			else Read(aumid, sessions[aumid].NotMusic);
		}
		Choose();
	}

	void Soon(string aumid, bool properties) => queue.TryEnqueue(() =>
	{
		if (!sessions.ContainsKey(aumid)) return;
		if (properties) _ = ReadAsync(aumid, true);
		else { Read(aumid, sessions[aumid].NotMusic); Choose(); }
		if (aumid == Current?.Aumid) scrubber?.Changed();
	});

	async Task ReadAsync(string aumid, bool properties)
	{
		try
		{
			var props = await sessions[aumid].Session.TryGetMediaPropertiesAsync();
			if (!sessions.TryGetValue(aumid, out var entry)) return;
			var before = entry.NotMusic;
			var type = props.PlaybackType switch
			{
				Windows.Media.MediaPlaybackType.Music => PlaybackKind.Music,
				Windows.Media.MediaPlaybackType.Video => PlaybackKind.Video,
				Windows.Media.MediaPlaybackType.Image => PlaybackKind.Image,
				_ => PlaybackKind.Unknown,
			};
			var browser = Players.Classify(aumid).Kind == PlayerKind.Browser;
			var notMusic = MediaKind.Decide(before, aumid, props.Title ?? "", props.Artist ?? "", props.AlbumTitle ?? "", browser, type);
			sessions[aumid] = entry with { NotMusic = notMusic };
			Read(aumid, notMusic, props);
			Choose();
		}
		catch (Exception e) { Log.Warn($"music: {aumid} not read ({e.Message})"); }
	}

	/// <summary>The session's playback and timeline into a MediaSession, keeping the last-read properties.</summary>
	void Read(string aumid, string? notMusic, GlobalSystemMediaTransportControlsSessionMediaProperties? props = null)
	{
		var (session, read, _) = sessions[aumid];
		var info = session.GetPlaybackInfo();
		var line = session.GetTimelineProperties();
		var now = DateTimeOffset.Now;
		var (name, kind, priority) = Players.Classify(aumid);
		bool playing = info.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
		string title = props?.Title ?? read?.Track.Title ?? "", artist = props?.Artist ?? read?.Track.Artist ?? "";
		string album = props?.AlbumTitle ?? read?.Track.Album ?? "", albumArtist = props?.AlbumArtist ?? read?.Track.AlbumArtist ?? "";
		double length = (line.EndTime - line.StartTime).TotalSeconds;
		if (!clocks.TryGetValue(aumid, out var clock)) clocks[aumid] = clock = WholeSecondClock.For(aumid);
		double position = clock.Position(title + "\n" + artist, (line.Position - line.StartTime).TotalSeconds, line.LastUpdatedTime, playing,
			info.PlaybackRate ?? 1, now);
		if (playing) lastPlayed[aumid] = now;
		bool video = MediaKind.IsVideo(kind == PlayerKind.Browser, notMusic, title, artist, read?.Track.Video ?? false);
		var track = new Track(name, title, artist, playing, position, Math.Max(0, length),
			$"{aumid}|{title}|{artist}|{album}", album, albumArtist, video, "",
			info.Controls.IsPlayPauseToggleEnabled || info.Controls.IsPlayEnabled || info.Controls.IsPauseEnabled,
			info.IsShuffleActive, notMusic is not null);
		sessions[aumid] = (session, new MediaSession(aumid, name, kind, priority, track, lastPlayed.GetValueOrDefault(aumid)), notMusic);
	}

	/// <summary>The session to show among these live ones and those held a moment after they went.</summary>
	internal static MediaSession? Choose(IEnumerable<MediaSession> live, SessionHold held, DateTimeOffset now) =>
		SessionPicker.Pick(live.Where(s => !held.Holds(s.Aumid, now)).Concat(held.At(now)), now);

	void Choose()
	{
		var picked = Choose(sessions.Values.Select(s => s.Read).OfType<MediaSession>(), hold, DateTimeOffset.Now);
		if (artwork && picked is not null && picked.Track.ArtworkKey != artworkKey) coverRead = CoverAsync(picked);
		// The callers read Artwork when a key first shows, so a new key waits for its cover: until the
		// read is done (it chooses again then), the rest is announced under the key shown before.
		if (coverRead is { IsCompleted: false } && picked is not null)
			picked = picked with { Track = picked.Track with { ArtworkKey = Current?.Track.ArtworkKey ?? "" } };
		current = picked is not null && sessions.TryGetValue(picked.Aumid, out var s) ? s.Session : null;
		Current = picked;
		Changed?.Invoke();
	}

	async Task CoverAsync(MediaSession picked)
	{
		artworkKey = picked.Track.ArtworkKey;
		Artwork = null;
		try
		{
			if (!sessions.TryGetValue(picked.Aumid, out var entry)) return;
			var props = await entry.Session.TryGetMediaPropertiesAsync();
			if (props.Thumbnail is null || artworkKey != picked.Track.ArtworkKey) return;
			using var stream = await props.Thumbnail.OpenReadAsync();
			var bytes = new byte[stream.Size];
			await stream.ReadAsync(bytes.AsBuffer(), (uint)stream.Size, InputStreamOptions.None);
			if (SpotifyThumbnail.From(picked.Aumid) && await SpotifyThumbnail.CoverAsync(bytes) is { } square) bytes = square;
			if (artworkKey != picked.Track.ArtworkKey) return;
			Artwork = bytes;
		}
		catch (Exception e) { Log.Warn("music: the cover not read (" + e.Message + ")"); }
		// Queued, so this read counts as done when the track it held back is announced.
		finally { queue.TryEnqueue(Choose); }
	}

	public void PlayPause() => _ = current?.TryTogglePlayPauseAsync();

	public void Next() => _ = current?.TrySkipNextAsync();

	public void Previous() => _ = current?.TrySkipPreviousAsync();

	public void SetShuffle(bool on) => _ = current?.TryChangeShuffleActiveAsync(on);

	/// <summary>To <paramref name="seconds"/> into the track; Apple Music through its scrubber, with the system's seek as the fallback.</summary>
	public void Seek(double seconds)
	{
		if (current is not { } session || Current is not { } shown) return;
		void Plain() => _ = session.TryChangePlaybackPositionAsync(TimeSpan.FromSeconds(seconds).Ticks);
		if (scrubber is null || !AppleMusicSeek.IsAppleMusic(shown.Aumid)) { Plain(); return; }
		scrubber.Seek(new AppleMusicScrubber.Request(seconds, shown.Track.Duration, () =>
		{
			var line = session.GetTimelineProperties();
			bool playing = session.GetPlaybackInfo().PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
			return new AppleMusicScrubber.Reading((line.Position - line.StartTime).TotalSeconds, line.LastUpdatedTime, playing, (line.EndTime - line.StartTime).TotalSeconds);
		}, Plain));
	}

	public void Dispose() => scrubber?.Dispose();
}
