using System;

namespace Needle.Keys;

/// <summary>
/// Where the typing buddy sits and where it may go.  A window, not an island
/// tab.
/// </summary>
public static class BuddyPlace
{
	/// <summary>The window's size at a 100% scale.</summary>
	public const double Width = 112, Height = 118;

	/// <summary>The margins around the buddy at a 100% scale.</summary>
	public const double MarginTop = 24, MarginLeft = 14, MarginBottom = 22, MarginRight = 14;

	/// <summary>The default top-left, in the bottom right corner of the work area.</summary>
	public static (double X, double Y) Corner(Box work, double scale)
		=> (work.Right - (Width - 6) * scale, work.Bottom - (Height - 16) * scale);

	/// <summary>A dragged top-left back inside, so the buddy can never
	/// be lost off a screen.</summary>
	public static (double X, double Y) Clamp(double x, double y, Box work, double scale)
		=> (Math.Min(Math.Max(x, work.Left - 14 * scale), work.Right - 98 * scale),
			Math.Min(Math.Max(y, work.Top - MarginTop * scale), work.Bottom - 96 * scale));

	/// <summary>Whether a position keeps the window on the work area, give or
	/// take 30 pixels at the scale.</summary>
	public static bool Fits(double x, double y, Box work, double scale)
		=> x >= work.Left - 30 * scale && y >= work.Top - 30 * scale
		&& x + Width * scale <= work.Right + 30 * scale
		&& y + Height * scale <= work.Bottom + 30 * scale;
}
