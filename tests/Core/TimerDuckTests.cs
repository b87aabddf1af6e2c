using Needle.Audio;

namespace Needle.Tests.Core;

public class TimerDuckTests
{
	[Fact]
	public void TheAlarmDucksWhatPlaysAndPutsBackOnlyWhatIsStillOurs()
	{
		AppAudio[] apps =
		[
			new("spotify", "Spotify", null, 0.8, false),
			new("needle", "Needle", null, 1.0, false),
			new("muted", "Muted", null, 0.5, true),
			new("idle", "Idle", null, 0.5, false, null, Active: false),
		];
		// Only Spotify is ducked: Needle's own key, a muted app and an inactive one are skipped.
		// Its target is its volume times Factor.
		var plan = TimerDuck.Plan(apps, "needle", 1.0);
		Assert.Equal([new DuckedApp("spotify", 0.8, 0.8 * TimerDuck.Factor)], plan);

		var at = DateTimeOffset.UnixEpoch;
		// An app no longer listed comes back as gone; one whose volume has moved off its ducked
		// level, 0.21 to 0.9, is neither restored nor gone.
		var (restore, gone) = TimerDuck.Recover(
			[.. plan, new DuckedApp("moved", 0.6, 0.21), new DuckedApp("closed", 0.6, 0.21)], at, at.AddMinutes(1),
			[apps[0] with { Volume = 0.28 }, new("moved", "Moved", null, 0.9, false)]);
		Assert.Equal(["spotify"], restore.Select(d => d.Key));
		Assert.Equal(["closed"], gone.Select(d => d.Key));
	}
}
