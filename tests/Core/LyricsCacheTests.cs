using Needle.Lyrics;

namespace Needle.Tests.Core;

public class LyricsCacheTests : IDisposable
{
	private readonly string folder = Directory.CreateTempSubdirectory("needle-lyrics-").FullName;

	public void Dispose() => Directory.Delete(folder, true);

	[Fact]
	public void KeepsLyricsPerTrackIgnoringCase()
	{
		var cache = new LyricsCache(folder);
		cache.Save(new LyricsLookup.Result([new(0, 1.5, "la la")], LyricsStatus.Synced), "Song", "Artist");
		// The lookup matches title and artist regardless of case.
		var kept = cache.Load("song", "ARTIST");
		Assert.NotNull(kept);
		Assert.Equal(LyricsStatus.Synced, kept.Status);
		Assert.Equal("la la", Assert.Single(kept.Lines).Text);
		Assert.Equal(LyricsCache.KeptStep, kept.Step);
	}

	[Fact]
	public void ANotFoundMarkExpiresAfterAWeek()
	{
		var cache = new LyricsCache(folder);
		var at = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
		cache.Save(new LyricsLookup.Result([], LyricsStatus.NotFound), "Song", "Artist", at);
		// Six days after being saved the mark is still kept; after eight days it has expired.
		Assert.Equal(LyricsStatus.NotFound, cache.Load("Song", "Artist", at.AddDays(6))!.Status);
		Assert.Null(cache.Load("Song", "Artist", at.AddDays(8)));
	}

	[Fact]
	public void FailuresAndBrokenFilesAreNotKept()
	{
		var cache = new LyricsCache(folder);
		// An Unavailable result is never written, so the next load finds nothing.
		cache.Save(new LyricsLookup.Result([], LyricsStatus.Unavailable), "Song", "Artist");
		Assert.Null(cache.Load("Song", "Artist"));
		File.WriteAllText(Path.Combine(folder, LyricsCache.FileName("Other", "One")), "{ broken");
		// A file that is not valid JSON loads as null rather than throwing.
		Assert.Null(cache.Load("Other", "One"));
	}
}
