using Needle.App.Desktop;
using Needle.Desktop;
using Needle.Glow;
using Needle.Rendering.Glow;
using Needle.Settings;

namespace Needle.Tests.App;

public class DesktopTests
{
	private static readonly Rgb Red = new(1, 0, 0), Blue = new(0, 0, 1);
	private static readonly SceneRect Work = new(0, 0, 1920, 1032);

	/// <summary>
	/// Tick is called once per frame, so 180 ticks give the glow time to fade after the beats and
	/// come to rest.
	/// </summary>
	[Fact]
	public void ABeatLightsTheGlowWhichFallsDarkAndSettlesBetweenBeats()
	{
		var glow = new GlowDynamics();
		Assert.True(glow.Dark(GlowStyle.Rim));
		glow.Beat(0.9);
		glow.Beat(0.3);   // a weaker beat right after does not take the light down
		GlowFrame lit = glow.Tick(GlowStyle.Rim, GlowMotion.Music, 0.35, 0.6, Red, Blue, 0, 0, 0);
		Assert.False(glow.Dark(GlowStyle.Rim));
		// The strength stays near the 0.9 beat, well above the weaker 0.3 beat that followed it.
		Assert.InRange(lit.Strength, 0.8, 0.9);
		Assert.True(lit.Rim.Power > 0);

		GlowFrame last = lit;
		for (int i = 0; i < 180; i++) last = glow.Tick(GlowStyle.Rim, GlowMotion.Music, 0.35, 0.6, Red, Blue, 0, 0, 0);
		Assert.True(glow.Dark(GlowStyle.Rim));
		Assert.True(glow.Settled(GlowMotion.Music));
		Assert.Equal(0, last.Rim.Power);
	}

	[Fact]
	public void ASettledFrameTheSameAsTheOneShowingSleepsWhenSameFramesAreSkipped()
	{
		var glow = new GlowDynamics();
		GlowFrame frame = default;
		for (int i = 0; i < 600; i++) frame = glow.Tick(GlowStyle.Edges, GlowMotion.Steady, 0.35, 0.6, Red, Blue, 0, 0, 0);
		Assert.True(glow.Settled(GlowMotion.Steady));
		GlowFrame next = glow.Tick(GlowStyle.Edges, GlowMotion.Steady, 0.35, 0.6, Red, Blue, 0, 0, 0);
		// A settled frame equal to the one showing sleeps. With the third argument false it is
		// left out instead. With the first argument false, or with no earlier frame, it is
		// presented.
		Assert.Equal(GlowFrameStep.Sleep, GlowSameFrame.Next(true, frame, true, ref next, true));
		Assert.Equal(GlowFrameStep.LeaveOut, GlowSameFrame.Next(true, frame, false, ref next, true));
		Assert.Equal(GlowFrameStep.Present, GlowSameFrame.Next(false, frame, true, ref next, true));
		Assert.Equal(GlowFrameStep.Present, GlowSameFrame.Next(true, null, true, ref next, true));
	}

	[Fact]
	public void ADragNearTheMiddleSnapsToItAndShowsTheGuideWhileOneFurtherOffMovesFreely()
	{
		// At 955 the drag is 5 px from the 960 middle of a 1920-wide screen and snaps to it. At
		// 900 it is 60 px off and stays where it is.
		ArrangeSnap near = ArrangeRules.Snap(1920, 1080, Work, 400, 200, 955, 700);
		Assert.Equal(960, near.X);
		Assert.True(near.Vertical);

		ArrangeSnap off = ArrangeRules.Snap(1920, 1080, Work, 400, 200, 900, 700);
		Assert.Equal(900, off.X, 6);
		Assert.False(off.Vertical);
	}

	[Fact]
	public void WithBothDesktopShapesProgmanIsChosenOnlyFromBuild26100()
	{
		var both = new DesktopWindows(1, true, 2, 3, 4);
		// Both shapes are given, so only the build number decides: 22631 takes the classic tree's
		// 4, and 26100 takes the raised one's 1.
		Assert.Equal((DesktopLayer.Classic, 4L), DesktopTreeChoice.Choose(both, 22631, false));
		Assert.Equal((DesktopLayer.Raised, 1L), DesktopTreeChoice.Choose(both, 26100, false));
	}

	[Fact]
	public void ThePlayerGoesUnderTheClockCentredOnItOrToItsOwnPlace()
	{
		var s = new NeedleSettings();
		var clock = new ClockBlock(760, 200, 1160, 320, 40);
		var (x, y, unit) = DesktopPlayerController.Place(s, 1920, 1080, Work, clock);
		var (w, _) = DesktopPlayerLayout.CardSize(unit);
		Assert.True(y >= clock.Bottom + DesktopPlayerLayout.ClockGap * clock.Cap - 0.01);
		// Centred means the card's middle, x + w / 2, lands on the screen's middle at 960.
		Assert.Equal(960, x + w / 2, 1);

		DesktopPlaces.SetPlayerUnderClock(s, false);
		s.DesktopPlayerX = 0.8;
		s.DesktopPlayerY = 0.8;
		var (ox, oy, ounit) = DesktopPlayerController.Place(s, 1920, 1080, Work, clock);
		var (ow, oh) = DesktopPlayerLayout.CardSize(ounit);
		Assert.True(oy > clock.Bottom);
		Assert.True(ox + ow / 2 > 960);
	}

	[Fact]
	public void AWidePreviewOfATallScreenIsShrunkToFitItWithoutThrowing()
	{
		var screen = new SceneRect(0, 0, 800, 1280);
		// A 21:9 view (about 2.33 wide per unit high) cannot fit the 800-wide screen, so it is
		// shrunk to the full 800 width.
		var view = PreviewViews.Fit(screen, 21 / 9.0, screen);
		Assert.Equal(0, view.X);
		Assert.Equal(800, view.Width, 6);
	}
}
