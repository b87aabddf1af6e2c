using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Needle.Diagnostics;
using Needle.Lyrics;
using Needle.Media;
using Needle.Rendering.Lyrics;
using Needle.Settings;
using Windows.System;

namespace Needle.App;

/// Lasts one track's lyrics, and says when they change.
sealed class LyricsHost
	{
	public event Action? Changed;

	/// What the last song's answer said, exactly as the feed had it.
	public sealed record Snapshot(IReadOnlyList<LyricLine> Lines, IReadOnlyList<LyricWord> Words, LyricsStatus Status, string Key = "");

	private readonly LyricsFeed feed;

	/// The finder for the mirror and app id the settings last named; a
	/// change in either makes a new one.
	private LyricsLookup? lookup;
	private (string? Mirror, string? AppId) lookupFor;

	private const int ATTACH_PARENT_PROCESS = -1;

	[DllImport("kernel32.dll")]
	private static extern bool AttachConsole(int processId);

	public static System.Nullable<int> Check(string[] args)
		{
		// Tells what a song's lyrics make of it, exit code and all:
		//   --lyrics "<title>" "<artist>" <seconds>
		int at = Array.IndexOf(args, "--lyrics");
		// Null means a normal start; any number is the exit code of the check mode.
		if (at < 0) return null;
		// Output goes to the console the command was typed in, unless it is already redirected.
		if (!Console.IsOutputRedirected) AttachConsole(ATTACH_PARENT_PROCESS);
		Log.ConsoleOnly = true;

		// Title, artist and seconds must all follow the flag; seconds parse with a dot whatever
		// the locale, so "215.5" is read the same everywhere.
		if (at + 3 >= args.Length || !double.TryParse(args[at + 3], CultureInfo.InvariantCulture, out var seconds))
			{
			Console.Error.WriteLine("usage: Needle.exe --lyrics \"<title>\" \"<artist>\" <seconds>");
			return 2;
			}

		var title = args[at + 1];
		var artist = args[at + 2];

		var store = new LyricsCache(LyricsCache.DefaultFolder);
		var held = store.Load(title, artist);
		// Only a missing or not-found kept answer is looked up, so lyrics once found never touch
		// the network here.
		var found = held is null || held.Status is LyricsStatus.NotFound
			? new LyricsLookup(http, NeedleIdentity.UserAgent, "https://lyrics-mirror.example/lrclib")
				.FindAsync(title, artist, seconds).GetAwaiter().GetResult()
			: null;
		// Remembers what was new, never over what was there.
		var use = held ?? found!;
		if (held is null)
			{
			// On the two counts a player asks with, so a reboot is spared
			// the searching again.
			store.Save(use, title, artist);
			}
		Console.WriteLine($"{title} | cleaned: {LyricsLookup.CleanTitle(title)} / {LyricsLookup.MainArtist(artist)} | {use.Status} | {use.Lines.Count} lines | {use.Step}");
		// Both set means a kept not-found answer was asked for again; TakesOver decides whether
		// the new answer replaces it.
		if (held is not null && found is not null)
			{
			// Kept lyrics that were not found are looked up again: this says
			// what the second asking brought and whether it takes over.
			var take = LyricsFeed.TakesOver(held, found);
			if (take) store.Save(found, title, artist);
			Console.WriteLine($"  looked up again: {found.Status} | {found.Lines.Count} lines | {found.Step} | {(take ? "kept in their place" : "the kept lyrics stay")}");
			}
		return 0;
		}

	private static readonly HttpClient http = LyricsHttp.Create();

	private sealed class Stop(Windows.System.DispatcherQueueTimer timer) : IDisposable
		{
		public void Dispose() => timer.Stop();
		}

	/// The lyrics as the feed last had them.
	public Snapshot Current => current;

	/// <summary>
	/// Volatile because the feed's handler replaces it while other threads may read Current.
	/// </summary>
	private volatile Snapshot current = new([], [], LyricsStatus.None);

	public LyricsHost(DispatcherQueue queue, Func<NeedleSettings> settings, bool demo)
		{
		Needle.Lyrics.LyricsFeed.Finder finder = demo
			? static (t, a, d, c) => DemoFind(t, a, d)
			: (title, artist, duration, cancel) =>
				{
				// The site and the id as the settings say. A changed one
				// makes a new finder.
				var s = settings();
				var mirror = Text(s, "lyricsMirror") ?? "https://lyrics-mirror.example/lrclib";
				var appId = Text(s, "lrclibAppID") ?? "YOUR_LRCLIB_APP_ID";
				// Reuses the finder until the mirror or app id in the settings changes.
				if (lookup is null || lookupFor != (mirror, appId))
					{
					lookup = new LyricsLookup(http, NeedleIdentity.UserAgent, mirror, appId);
					lookupFor = (mirror, appId);
					}
				return lookup.FindAsync(title, artist, duration, cancel);
				};

		feed = new LyricsFeed(finder, demo ? null : new LyricsCache(LyricsCache.DefaultFolder),
			(wait, run) =>
				{
				var timer = queue.CreateTimer();
				timer.Interval = wait;
				timer.IsRepeating = false;
				timer.Tick += (_, _) =>
					{
					// Stopped first so a one-shot timer can never tick twice; Guard keeps a
					// failing run from escaping the tick.
					timer.Stop(); Guard.Run("lyrics timer", run);
					};
				timer.Start();
				return new Stop(timer);
				});
		feed.Changed += () =>
			{
			current = new(feed.Lines, feed.Words, feed.Status, feed.Key);
			// Searching states are not logged, so each lookup logs once, when it ends.
			if (feed.Status is not LyricsStatus.Loading)
				{
				Log.Info($"lyrics: {feed.Status}, {feed.Lines.Count} lines"
				         + (feed.Step.Length > 0 ? $" ({feed.Step})" : ""));
				}

			Changed?.Invoke();
			};
		}

	public void Follow(Track? t, bool lengthKnown = true)
		=> feed.Follow(t, lengthKnown);

	private static string? Text(NeedleSettings s, string key)
		=> s.Other?.TryGetValue(key, out var v) is true && v.ValueKind is JsonValueKind.String ? v.GetString() : null;

	private static Task<LyricsLookup.Result> DemoFind(string title, string artist, double duration,
		CancellationToken cancel = default)
		{
		var lines = new List<LyricLine>();
		// Repeats the demo block every 14 seconds across the track; a length under 14 still gives
		// one block, so 30 seconds gives blocks at 0 and 14.
		for (double start = 0; start + 14 <= Math.Max(duration, 14); start += 14)
			foreach (var l in WordDemo.Lines)
				lines.Add(new(lines.Count, start + l.Time, l.Text));
		return Task.FromResult(new LyricsLookup.Result(lines, LyricsStatus.Synced, "demo"));
		}
	}
