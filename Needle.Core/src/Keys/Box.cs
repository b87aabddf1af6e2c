/*
 * A rectangle stored as its four edges, with width and height derived from them.
 */
namespace Needle.Keys;

/// <summary>A rectangle given by its edges.</summary>
public readonly record struct Box(double Left, double Top, double Right, double Bottom)
{
	public double Width => Right - Left;
	public double Height => Bottom - Top;

	/// <summary>
	/// Strict comparisons mean boxes that only share an edge do not intersect.
	/// </summary>
	public bool Intersects(Box o) => Left < o.Right && o.Left < Right && Top < o.Bottom && o.Top < Bottom;
}
