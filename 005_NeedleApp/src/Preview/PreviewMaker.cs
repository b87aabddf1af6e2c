using System.Globalization;
using Needle.App.Lock;
using Needle.Desktop;
using Needle.Ipc;
using Needle.Lock;
using Needle.Platform;
using Needle.Rendering;
using Needle.Settings;
using Needle.Storage;
using Needle.Weather;

namespace Needle.App.Preview;

/// <summary>
/// Answers the settings window's <c>preview</c> asks: draws the asked appearance with
/// <see cref="PreviewPainter"/> over the world as it is now, writes it to a PNG under
/// <see cref="NeedleData.PreviewsFolder"/> and tells the window where it is.
/// </summary>
internal sealed class PreviewMaker(Graphics g, Fonts fonts, Func<PreviewWorld> world, Action<UiMessage> tell)
{
	// Made on the first lock or desktop ask and let go when the window leaves.
	LockPainter? painter;

	public async void Ask(PreviewMessage asked)
	{
		try
		{
			var now = world();
			var s = now.Settings ?? new NeedleSettings();
			var main = Monitors.Displays().FirstOrDefault(d => d.Main);
			double width = main?.Width ?? 1920, height = main?.Height ?? 1080;
			double scale = main?.Scale is > 0 ? main.Scale : 1;
			byte[] bgra = asked.Kind switch
			{
				Previews.Lock => PreviewPainter.LockScreen(g, painter ??= new LockPainter(g, fonts),
					LockLook.From(s, LockBackdropKind.Cover, now.Art, now.Track, now.Art, DateTime.Now, now.Licence),
					(float)width, (float)height, asked.Part, asked.Width, asked.Height),
				Previews.Desktop => PreviewPainter.DesktopScreen(g, painter ??= new LockPainter(g, fonts),
					new DeskLook(null, ClockLook.From(s), DesktopPlaces.Clock(s), s.DesktopClock, asked.Part == Previews.Player,
						s.DesktopPlayer, asked.Part == Previews.Clock, DesktopPlaces.PlayerUnderClock(s), DesktopPlaces.Player(s),
						Looks.DesktopPlayerSize(s), Looks.DesktopPlayerOpacity(s), now.Track, now.Art, DateTime.Now, CultureInfo.CurrentCulture),
					new PreviewMonitor(width / scale, height / scale, new SceneRect(0, 0, width / scale, height / scale)),
					asked.Part, asked.Width, asked.Height),
				_ => PreviewPainter.WallpaperFx(g,
					new FxLook([.. Monitors.Displays().Select(d => new FxMonitor(new FxRect(d.Left, d.Top, d.Width, d.Height), d.Scale, d.Main, null))],
						null, s.WallpaperSpan, s.WallpaperParallax, Looks.ParallaxAmount(s), Precipitation.Now(now.Forecast, DateTimeOffset.Now)),
					asked.Width, asked.Height),
			};
			Directory.CreateDirectory(NeedleData.PreviewsFolder);
			string path = Path.Combine(NeedleData.PreviewsFolder, Previews.FileName(asked));
			await VisualCapture.WritePngAsync(bgra, asked.Width, asked.Height, path);
			tell(Previews.Answer(asked, path, asked.Width, asked.Height));
		}
		catch (Exception e)
		{
			Needle.Diagnostics.Log.Warn($"preview: {asked.Kind}/{asked.Part} failed", e);
			tell(Previews.Failed(asked, e.Message));
		}
	}

	/// <summary>Lets the painter's resources go while no window asks.</summary>
	public void Rest()
	{
		painter?.Dispose();
		painter = null;
	}

	/// <summary>Rests and deletes the pictures written so far.</summary>
	public void Clear()
	{
		Rest();
		if (Directory.Exists(NeedleData.PreviewsFolder)) Directory.Delete(NeedleData.PreviewsFolder, true);
	}
}
