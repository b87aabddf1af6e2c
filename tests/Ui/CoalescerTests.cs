using Needle.Ipc;

namespace Needle.Tests.Ui;

public class CoalescerTests
{
	[Fact]
	public void ABurstOfSettingsReachesNeedleAsItsFirstAndLastChange()
	{
		var latest = new Coalescer<string>();
		Assert.Equal(["s1"], latest.Offer("settings", "s1", 1000));
		Assert.Empty(latest.Offer("settings", "s2", 1010));
		Assert.Empty(latest.Offer("settings", "s3", 1020));
		// Not due yet at 1020; at the next tick the settings' turn is up and only the newest goes.
		Assert.Empty(latest.Due(1020));
		Assert.Equal(["s3"], latest.Due(1000 + Coalescer<string>.IntervalMs));
		Assert.False(latest.Holding);
	}

	[Fact]
	public void APlainSendGoesOutAfterWhatIsHeld()
	{
		var latest = new Coalescer<string>();
		latest.Offer("settings", "s1", 0);
		latest.Offer("settings", "s2", 5);
		// App.Send flushes what is held before its own message.
		Assert.Equal(["s2"], latest.Flush(6));
		Assert.Empty(latest.Offer("settings", "s3", 10));
	}
}
