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
		Assert.Equal(0, LockLayout.Place(LockMode.Lyrics, true, true, false).LyricsOpacity);
	}

	[Fact]
	public void TheOpenDeviceListGivesTheRowTapped()
	{
		var frame = CardFrame.Of(LockLayout.Place(LockMode.Normal, true, false, false), 0, 0, 1);
		var shape = frame.Shape;
		var state = new CardState(true, 5, 2, false, true, 200);
		var (x, y) = frame.ToScreen(shape.Base.Width / 2, shape.Pad.Top + CardShape.Row * 1.5);
		Assert.Equal((CardHit.Device, 3), frame.HitTest(x, y, state));
		// Past the last output there is no row.
		var few = state with { Outputs = 3 };
		Assert.Equal(CardHit.None, frame.HitTest(x, y, few).Hit);
	}

	[Fact]
	public void ScrubFractionRunsAlongTheLine()
	{
		var frame = CardFrame.Of(LockLayout.Place(LockMode.Normal, true, false, false), 0, 0, 1);
		var (left, right) = frame.Shape.ScrubEnds(200);
		Assert.Equal(0, frame.ScrubFraction(frame.ToScreen(left - 5, 0).X, 200));
		Assert.Equal(0.5, frame.ScrubFraction(frame.ToScreen((left + right) / 2, 0).X, 200), 6);
		Assert.Equal(1, frame.ScrubFraction(frame.ToScreen(right + 5, 0).X, 200));
	}

	[Fact]
	public void ADoubleClickLeavesAndASingleSwitchesOnceDue()
	{
		var taps = new LockGesture(500);
		Assert.Equal(LockGestureResult.Wait, taps.Tap(LockTapKind.Click, 0, 10, 10));
		Assert.Equal(LockGestureResult.Leave, taps.Tap(LockTapKind.Click, 200, 11, 11));
		Assert.Equal(LockGestureResult.Wait, taps.Tap(LockTapKind.Space, 1000));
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
