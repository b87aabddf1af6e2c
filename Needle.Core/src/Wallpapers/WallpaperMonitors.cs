namespace Needle.Wallpapers;

/// One display, for laying wallpapers out over - given as a plain record rather than read
/// off the screens here, so which monitor gets which picture is a rule a test can run
/// against a layout.
public readonly record struct WallpaperMonitor (string Id, int Left, int Top, int Width, int Height)
{
	/// <summary>
	/// The main display is the one at the origin of the desktop.
	/// </summary>
	public bool Main => Left == 0 && Top == 0 && Width > 0 && Height > 0;
}

public static class WallpaperMonitors
{
	/// The main display first, wherever it sits, and the rest in the order given.
	public static IReadOnlyList<WallpaperMonitor> MainFirst (IReadOnlyList<WallpaperMonitor> monitors)
	{
		// No main display gives index 0 from the default tuple, and so, like a main display
		// already first, returns the list unchanged.
		var main = monitors.Select ((m, i) => (m, i)).FirstOrDefault (x => x.m.Main).i;
		// For example [B, A(main), C] becomes [A, B, C].
		return main <= 0 ? monitors : [monitors [main], ..monitors.Where ((_, i) => i != main)];
	}

	/// Left to right, then top to bottom, then by id. A display that reports two monitors
	/// on one rectangle keeps the first of them as given.
	public static IReadOnlyList<WallpaperMonitor> Ordered (IEnumerable<WallpaperMonitor> monitors)
		=> monitors
		  .Where (m => m.Width > 0 && m.Height > 0)
		  .GroupBy (m => (m.Left, m.Top, m.Width, m.Height)).Select (g => g.First ())
		  .OrderBy (m => m.Left).ThenBy (m => m.Top).ThenBy (m => m.Id, StringComparer.OrdinalIgnoreCase)
		  .ToList ();
}
