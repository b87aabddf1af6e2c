using Needle.Ipc;
using Needle.Licensing;
using Needle.Settings;

namespace Needle.Tests.Ui;

public class MiniShellTests
{
	[Fact]
	public void SidebarSearchFindsARowOnItsPage()
	{
		// The shell opens a hit's Place as its page and reveals the row by its label key.
		Assert.Contains(new SettingsSearch.Hit("Island", "Mini.Island.Weather"), SettingsSearch.Find("weather"));
		Assert.Contains(new SettingsSearch.Hit("LockScreen", "Mini.Lock.Idle"), SettingsSearch.Find("idle"));
		Assert.Empty(SettingsSearch.Find("zzqx"));
	}

	[Fact]
	public void TrialBannerFollowsTheLicence()
	{
		var now = DateTimeOffset.FromUnixTimeMilliseconds(1_000_000);
		// A trial ending one millisecond after now still shows Trial; one ending exactly at now
		// already counts as Over.
		Assert.Equal(TrialBannerKind.Trial, TrialBanner.Which(new LicenceState("trial", 2, TrialEndsMs: 1_000_001), now));
		Assert.Equal(TrialBannerKind.Over, TrialBanner.Which(new LicenceState("trial", 0, TrialEndsMs: 1_000_000), now));
		Assert.Equal(TrialBannerKind.Over, TrialBanner.Which(new LicenceState("trialOver", 0), now));
		// An activated licence and a missing state (null) both show no banner.
		Assert.Equal(TrialBannerKind.None, TrialBanner.Which(new LicenceState("activated", 0), now));
		Assert.Equal(TrialBannerKind.None, TrialBanner.Which(null, now));
	}
}
