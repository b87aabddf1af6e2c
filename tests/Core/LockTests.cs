using Needle.Lock;

namespace Needle.Tests.Core;

public class LockTests
{
	[Fact]
	public void TheBareCardShowsOnlyWithoutARecord()
	{
		Assert.True(LockLayout.Place(LockMode.Normal, false, false, false).Bare);
		Assert.False(LockLayout.Place(LockMode.Normal, true, false, false).Bare);
		var lyrics = LockLayout.Place(LockMode.Lyrics, true, false, false);
		Assert.Equal(LockLayout.LyricsCardScale, lyrics.CardScale);
		Assert.Equal(1, lyrics.LyricsOpacity);
		// With the third flag set, the lyrics are hidden even in lyrics mode.
		Assert.Equal(0, LockLayout.Place(LockMode.Lyrics, true, true, false).LyricsOpacity);
	}

	[Fact]
	public void ADoubleClickLeavesAndASingleSwitchesOnceDue()
	{
		// Two taps count as a double click only within 500 ms of each other.
		var taps = new LockGesture(500);
		Assert.Equal(LockGestureResult.Wait, taps.Tap(LockTapKind.Click, 0, 10, 10));
		// The second click comes 200 ms after the first, inside the 500 ms window, so it leaves.
		Assert.Equal(LockGestureResult.Leave, taps.Tap(LockTapKind.Click, 200, 11, 11));
		Assert.Equal(LockGestureResult.Wait, taps.Tap(LockTapKind.Space, 1000));
		// At 1400 only 400 ms have passed since the Space tap. At 1500 the full 500 ms are up, so
		// the view switches.
		Assert.Equal(LockGestureResult.Wait, taps.Elapsed(1400));
		Assert.Equal(LockGestureResult.Switch, taps.Elapsed(1500));
	}

	[Fact]
	public void LyricsViewIsOfferedWhileWordsAreThereOrComing()
	{
		Assert.True(LockModes.HasWords(LockLyricsStatus.Synced, 3));
		Assert.True(LockModes.HasWords(LockLyricsStatus.Loading, 0));
		Assert.False(LockModes.HasWords(LockLyricsStatus.Plain, 0));
		Assert.False(LockModes.HasWords(LockLyricsStatus.NotFound, 0));
	}
}
