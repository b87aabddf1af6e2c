using Windows.Graphics.Imaging;
using Windows.Storage;

namespace Needle.Platform.Taskbar;

/// <summary>How light the wallpaper is where the taskbar sits on a monitor.</summary>
public static class TaskbarWallpaper
{
	const uint Side = 64;

	/// <summary>The mean luma (0–1) of the picture's strip under the bar; null when it can't be read.</summary>
	public static async Task<double?> LumaUnderBarAsync(MonitorInfo monitor)
	{
		var path = DesktopWallpaper.Path(monitor.Bounds);
		if (path.Length == 0 || !File.Exists(path)) return null;
		try
		{
			var file = await StorageFile.GetFileFromPathAsync(path);
			using var stream = await file.OpenReadAsync();
			var decoder = await BitmapDecoder.CreateAsync(stream);
			var scaled = new BitmapTransform { ScaledWidth = Side, ScaledHeight = Side, InterpolationMode = BitmapInterpolationMode.Linear };
			var data = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, scaled,
				ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
			var px = data.DetachPixelData();
			// The bar's share of the monitor's height, from the work area's missing strip.
			var bounds = monitor.Bounds;
			double share = Math.Clamp(1 - (double)(monitor.Work.Bottom - bounds.Top) / Math.Max(1, bounds.Bottom - bounds.Top), 0.03, 0.2);
			int from = (int)(Side * (1 - share));
			double sum = 0;
			int n = 0;
			for (int y = from; y < Side; y++)
				for (int x = 0; x < Side; x++, n++)
				{
					int i = (int)((y * Side + x) * 4);
					sum += (0.0722 * px[i] + 0.7152 * px[i + 1] + 0.2126 * px[i + 2]) / 255;
				}
			return n == 0 ? null : sum / n;
		}
		catch (Exception) { return null; }
	}
}
