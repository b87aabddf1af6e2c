using Needle.Lyrics;
using Needle.Rendering.Lyrics;
using Needle.Settings;

namespace Needle.Tests.Rendering.Lyrics;

public class LyricsSceneTests
{
	[Fact]
	public void TakesTheSettingsLookAndLetsAnAskedStyleWin()
	{
		var settings = new NeedleSettings { LyricsStyle = "wall", LyricsBackdrop = "white", LyricsInk = 1 };
		// Style and backdrop come from the settings strings. With no lyrics the status is None and
		// the levels are silence.
		var scene = LyricsScene.From(settings, [], 2.0, null, 5.0);
		Assert.Equal(LyricsStyle.Wall, scene.Style);
		Assert.Equal(LyricsBackdrop.White, scene.Backdrop);
		Assert.Equal(LyricsStatus.None, scene.Status);
		Assert.Equal(LyricsLevels.Silence, scene.Levels);
		// A style asked for outright overrides the settings.
		Assert.Equal(LyricsStyle.Globe, LyricsScene.From(settings, [], 2.0, null, 5.0, style: LyricsStyle.Globe).Style);
	}
}
