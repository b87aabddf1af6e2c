using Needle.Lyrics;
using Needle.Rendering.Lyrics;

namespace Needle.Tests.Rendering.Lyrics;

// The engine's timing rules that need no device: whether a style's words are still on the move,
// which keeps the stage at the words' frame rate, and the repeat of a frame that needs no paint.
public class LyricsEngineTests
{
	static WordClock At(double position, params (double Start, double End)[] times) =>
		new(times.Select((t, i) => new LyricWord(i, 0, "w" + i, t.Start, t.End)).ToList(), position);

	[Fact]
	public void TheWaveMovesWhileAWordRisesAndGlidesAndRestsOnceItHasRisen()
	{
		(double, double)[] song = [(1.0, 1.3), (1.5, 1.8)];
		// rising: 0.16 s into the second word's 0.4 s rise; gliding: 0.43 s in, inside its 0.46 s glide
		Assert.True(LyricsEngine.WaveformMoving(At(1.6, song)));
		Assert.True(LyricsEngine.WaveformMoving(At(1.87, song)));
		Assert.False(LyricsEngine.WaveformMoving(At(3.0, song)));
	}

	[Fact]
	public void AWaveWordIsHalfRisenHalfwayThroughItsRise()
	{
		// the rise starts 0.06 s ahead of the word and takes 0.4 s: 1.14 s is its midpoint
		Assert.Equal(0.5f, LyricsEngine.WaveRise(At(0, (1.0, 1.3)).Words, 0, 1.14), 3);
	}

	[Fact]
	public void TheZoomGlidesForTheGapToTheNextWordAtMost065()
	{
		(double, double)[] song = [(1.0, 1.3), (3.0, 3.3)];
		Assert.True(LyricsEngine.ZoomMoving(At(1.5, song)));
		Assert.False(LyricsEngine.ZoomMoving(At(2.0, song)));
	}

	[Fact]
	public void TheWallMovesOnlyWhileItsLastWordDropsBackToRest()
	{
		// the last word rests 0.6 s after it ends, at 1.9 s, and takes a second to drop
		(double, double)[] song = [(1.0, 1.3)];
		Assert.False(LyricsEngine.WallMoving(At(1.5, song)));
		Assert.True(LyricsEngine.WallMoving(At(2.2, song)));
		Assert.False(LyricsEngine.WallMoving(At(3.5, song)));
	}

	[Fact]
	public void AFrameIsReusedOnlyWhenItsDrawsAndItsSettingsRepeat()
	{
		var last = new LyricsLastFrame();
		var key = new LyricsLastFrame.Key(800, 600, LyricsStyle.Glow, LyricsBackdrop.Black, null, 0.5f, 0.5, false, false, 0f);
		List<LyricsEngine.Draw> Frame(float alpha) => [new LyricsEngine.Draw { Size = 40, Alpha = alpha }];
		Assert.False(last.Same(Frame(1), key));
		Assert.True(last.Same(Frame(1), key));
		Assert.False(last.Same(Frame(0.5f), key));
		Assert.False(last.Same(Frame(0.5f), key with { Width = 801 }));
		last.Forget();
		Assert.False(last.Same(Frame(0.5f), key with { Width = 801 }));
	}
}
