using Needle.Updates;

namespace Needle.Tests.Core;

public class ReleaseTests
{
	[Fact]
	public void ReadsTheReleaseFeed()
	{
		var r = NeedleRelease.Parse("""{ "version": "1.2.0", "build": 7, "date": "2026-01-01", "url": "https://x/n.zip", "added": ["A"], "fixed": ["B"], "minimumSystem": "10.0.22000" }""");
		Assert.NotNull(r);
		// Added lines are offered as written, then fixed ones with a "Fixed: " prefix.
		Assert.Equal(["A", "Fixed: B"], r.OfferLines);
		// minimumSystem compares as a Version: 10.0.22631 meets 10.0.22000, 10.0.19045 falls
		// short.
		Assert.True(r.RunsOn(new Version(10, 0, 22631)));
		Assert.False(r.RunsOn(new Version(10, 0, 19045)));
		// Text that does not parse gives null rather than an exception.
		Assert.Null(NeedleRelease.Parse("{ broken"));
	}

	[Fact]
	public void WhatsNewShowsOnlyJustAfterAnUpdateWithAdditions()
	{
		var adds = NeedleRelease.Parse("""{ "version": "1.0.17", "added": ["New"] }""");
		var fixes = NeedleRelease.Parse("""{ "version": "1.0.17", "fixed": ["Bug"] }""");
		// Only a step onto this very release with added items qualifies; fixes alone do not. No
		// previous version counts as a step.
		Assert.True(NeedleRelease.ShowsWhatsNew("1.0.16", "1.0.17", true, adds));
		Assert.False(NeedleRelease.ShowsWhatsNew("1.0.16", "1.0.17", true, fixes));
		Assert.False(NeedleRelease.ShowsWhatsNew("1.0.17", "1.0.17", true, adds));
		Assert.False(NeedleRelease.ShowsWhatsNew("1.0.16", "1.0.18", true, adds));
		Assert.True(NeedleRelease.ShowsWhatsNew(null, "1.0.17", true, adds));
	}

	[Fact]
	public void TheBundledReleaseIsShippedBesideTheApp()
	{
		var bundled = NeedleRelease.Bundled();
		Assert.NotNull(bundled);
		Assert.NotEmpty(bundled.OfferLines);
	}
}
