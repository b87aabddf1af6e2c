using Needle.App;
using Needle.Media;

namespace Needle.Tests.App;

/// <summary>The parts of Needle.exe's render command line that run here: the cover check's report.</summary>
public class RenderCliTests
{
	private static RenderCli.CheckRow Row(string group, int n, bool confirmed = false, double closest = 1, double flatness = 0,
		(CoverSource, int, int)? big = null, CoverSource[]? tops = null, CoverSource[]? silent = null)
	{
		// By default Closest is 1 and Flatness is 0. A row counts as confirmed only when a
		// Reference is set.
		var row = new RenderCli.CheckRow { Song = new RenderCli.CheckSong(group, "Artist " + n, "Title " + n, ""), Closest = closest, Flatness = flatness, Big = big };
		if (confirmed) row.Reference = (new CoverCandidate("Artist " + n, "Title " + n, null, null, null), new CoverFinder.Picture(100, 100, []));
		foreach (var source in tops ?? []) row.Tops[source] = [];
		foreach (var source in silent ?? []) row.Silent.Add(source);
		return row;
	}

	[Fact]
	public void CheckReportCountsConfirmedCoversPerGroupAndInAll()
	{
		CoverSource[] two = [CoverSource.Deezer, CoverSource.Apple];
		var text = RenderCli.CheckReport(
		[
			Row("rock", 1, confirmed: true, closest: 0.01, flatness: 0.03, big: (CoverSource.Apple, 1200, 800), tops: two),
			Row("rock", 2, confirmed: true, closest: 0.05, flatness: 0.06, tops: two),
			Row("rock", 3, tops: [CoverSource.Deezer]),
			Row("jazz", 4, silent: [CoverSource.Apple]),
		], "gb", TimeSpan.FromMinutes(12));

		// Each song asks the given storefront and also `us`.
		Assert.Contains("songs, Apple storefront `gb` (and `us`), 12 min.", text);
		// Rock has three songs and two of them are confirmed: 2/3 rounds to 67 %.
		Assert.Contains("| rock | 3 | 2 (67 %, 2/3) | 1 | 1 (33 %, 1/3) |", text);
		Assert.Contains("| jazz | 1 | 0 (0 %, 0/1) | 0 | 0 (0 %, 0/1) |", text);
		// Across both groups, 2 of the 4 songs are confirmed, which is 50 %.
		Assert.Contains("| all | 4 | 2 (50 %, 2/4) | 1 | 1 (25 %, 1/4) |", text);
		// Only rows 1 and 2 were found by two sources, and both of them are confirmed.
		Assert.Contains("Found by two sources or more: 2 of 4; of them confirmed 2 (100 %, 2/2).", text);
		// Only the jazz song has a silent source, Apple.
		Assert.Contains("Asks that got no answer (error, limit, timeout): 1 — Deezer: 0, Apple: 1, MusicBrainz: 0", text);
		Assert.Contains("| 0.000–0.060 | 1 | 1 |\n| 0.060–0.120 | 1 | 0 |\n| 0.120–0.180 | 0 | 0 |\n| 0.180–0.250 | 0 | 0 |\n| 0.250–1.000 | 0 | 0 |", text.ReplaceLineEndings("\n"));
		Assert.Contains("| all | 4 | 75 %, 3/4 | 50 %, 2/4 | 0 %, 0/4 | 75 %, 3/4 |", text);
		Assert.Contains("- [rock] Artist 3 — Title 3: only Deezer", text);
		Assert.Contains("- [jazz] Artist 4 — Title 4: no source; no answer from Apple", text);
		Assert.Contains("- [rock] Artist 2 — Title 2 (none)", text);
	}
}
