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
	// The side pictures are decoded at, the lock's own.
	const int PictureSide = 2048;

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
			// Each picture is read once per ask, as the lock reads it.
			var pictures = new Dictionary<string, Artwork?>();
			Artwork? Picture(string? path) => string.IsNullOrEmpty(path) ? null
				: pictures.TryGetValue(path, out var known) ? known : pictures[path] = LockController.Decode(path, PictureSide);
			string wallpaper = DesktopWallpaper.Path(Monitors.Primary().Bounds);
			// Read before drawing starts, so a window leaving meanwhile (Rest) can't take the painter from under it.
			WallpaperSample? sample = asked.Kind == Previews.Desktop && ClockLook.From(s).Ink == ClockInk.Wallpaper
				? await Desktop.WallpaperSamples.For(Monitors.Primary().Bounds, DesktopWallpaper.OwnSet) : null;
			byte[] bgra = asked.Kind switch
			{
				Previews.Lock => PreviewPainter.LockScreen(g, painter ??= new LockPainter(g, fonts),
					LockPreview(s, now, wallpaper, Picture), (float)width, (float)height, asked.Part, asked.Width, asked.Height),
				Previews.Desktop => PreviewPainter.DesktopScreen(g, painter ??= new LockPainter(g, fonts),
					new DeskLook(Picture(wallpaper), ClockLook.From(s), DesktopPlaces.Clock(s), s.DesktopClock, asked.Part == Previews.Player,
						s.DesktopPlayer, asked.Part == Previews.Clock, DesktopPlaces.PlayerUnderClock(s), DesktopPlaces.Player(s),
						Looks.DesktopPlayerSize(s), Looks.DesktopPlayerOpacity(s), now.Track, now.Art, DateTime.Now, CultureInfo.CurrentCulture)
						{ Sample = sample },
					new PreviewMonitor(width / scale, height / scale, new SceneRect(0, 0, width / scale, height / scale)),
					asked.Part, asked.Width, asked.Height),
				// A spanned wallpaper is the one at the main display's top left, as the effects take it.
				_ => PreviewPainter.WallpaperFx(g,
					new FxLook([.. Monitors.All().Select(m => new FxMonitor(new FxRect(m.Bounds.Left, m.Bounds.Top, m.Bounds.Width, m.Bounds.Height),
							m.Scale, m.Primary, Picture(DesktopWallpaper.Path(m.Bounds))))],
						s.WallpaperSpan ? Picture(wallpaper) : null, s.WallpaperSpan, s.WallpaperParallax, Looks.ParallaxAmount(s), Precipitation.Now(now.Forecast, DateTimeOffset.Now)),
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

	/// <summary>
	/// The lock's look over the backdrop the lock would choose (LockController.BackdropFor): no
	/// moving scene is drawn here, so the desktop's live scene isn't asked for, and a live backdrop
	/// shows the picture under it.
	/// </summary>
	static LockLook LockPreview(NeedleSettings s, PreviewWorld now, string wallpaper, Func<string?, Artwork?> picture)
	{
		string chosen = s.LockWallpaper;
		LockBackgroundKind kind = Looks.Background(s);
		bool chosenReads = LockController.ChosenReads(kind, chosen, picture);
		var backdrop = LockBackdrops.For(kind, now.Track is not null, wallpaper, chosen, chosenReads, null,
			LockBackdrops.LockScene(s, now.Licence), now.LiveCan);
		var under = backdrop.Kind == LockBackdropKind.Cover ? now.Art : picture(backdrop.Picture);
		return LockLook.From(s, backdrop.Kind, under, now.Track, now.Art, DateTime.Now, now.Licence);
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
