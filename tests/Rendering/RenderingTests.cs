using System.Diagnostics;
using Needle.Live;
using Needle.Rendering;
using Needle.Rendering.Live;
using Needle.Weather;

namespace Needle.Tests.Rendering;

public class ArtworkCutTests
{
	// 4 x 2 BGRA pixels, each byte its own index, so a copied window shows where it came from
	static Artwork Strip() => new() { Key = "strip", Width = 4, Height = 2, Pixels = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray() };

	[Fact]
	public void TheCutKeepsTheWindowsPixelsRowByRow()
	{
		// Window at x 1, y 0, 2 by 2: each 16-byte row gives 8 bytes from byte 4, so 4 to 11, then
		// 20 to 27. The key records the window.
		var cut = ArtworkCut.Cut(Strip(), 1, 0, 2, 2)!;
		Assert.Equal((2, 2, "strip#1,0,2x2"), (cut.Width, cut.Height, cut.Key));
		Assert.Equal([4, 5, 6, 7, 8, 9, 10, 11, 20, 21, 22, 23, 24, 25, 26, 27], cut.Pixels.Select(b => (int)b));
		// A window off the art is nothing and the whole art is itself.
		var art = Strip();
		Assert.Null(ArtworkCut.Cut(art, 5, 0, 3, 2));
		// A window wholly off the art gives null. One covering all of it returns the same
		// instance.
		Assert.Same(art, ArtworkCut.Cut(art, -2, -1, 10, 10));
	}
}

public class RefreshTests
{
	[Fact]
	public void TheNextVblankIsTheFirstStrictlyAfter()
	{
		// A vblank every 100 ticks from tick 1000: 1250 gives 1300, 1300 gives 1400, strictly
		// after, and 950 gives the first, 1000.
		var r = new DisplayClock.Refresh(100.0 / Stopwatch.Frequency, 60, 1000);
		Assert.Equal([1300L, 1400L, 1000L], new[] { r.NextAfter(1250), r.NextAfter(1300), r.NextAfter(950) });
	}
}

public class WeatherParticleTests
{
	[Fact]
	public void RainOnOneScreenIsTheSameDropsEveryTimeAndLoopsWhole()
	{
		var rain = new Precip(PrecipKind.Rain, 0.7, false);
		var drops = WeatherParticles.Make(rain, 1920, 1080);
		// The same precipitation and screen give the same drops. Each rate times Loop is whole, so
		// the loop closes without a jump.
		Assert.Equal(133, drops.Count);
		Assert.All(drops, p => Assert.False(p.Flake));
		Assert.Equal(drops, WeatherParticles.Make(rain, 1920, 1080));
		Assert.All(drops, p => Assert.Equal(Math.Round(p.Rate * WeatherParticles.Loop), p.Rate * WeatherParticles.Loop, 6));
	}
}

public class LiveSceneChoiceTests
{
	[Fact]
	public void EveryKindHasItsSceneAndAnUnknownOneFallsBack()
	{
		Assert.All(Enum.GetValues<LiveSceneKind>(), kind => Assert.True(LiveScenes.IsPorted(kind), kind.ToString()));
		// A value outside the enum has no scene.
		Assert.False(LiveScenes.IsPorted((LiveSceneKind)99));
	}
}
