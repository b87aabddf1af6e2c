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
		// App.Send flushes what is held before its own message; a flushed key counts as just sent.
		latest.Offer("settings", "s4", 1040);
		Assert.Equal(["s4"], latest.Flush(1041));
		Assert.Empty(latest.Offer("settings", "s5", 1070));
	}
}
