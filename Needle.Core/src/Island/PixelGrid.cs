using System.Numerics;

namespace Needle.Island;

// Pixel-aligned placement: snaps sizes and positions to the physical pixel grid
// for a given scale, and builds expressions that do the same.
public static class PixelGrid
{
    // The scale variable the expressions use.
    public const string Scale = "p.s";

    // The window width variable.
    public const string Window = "p.win";

    // The element width variable.
    public const string Width = "p.w";

    // The snapped left edge of an element centered in the window.
    public static readonly string Left = SnapExpression("(p.win - p.w) / 2");

    // The snapped right edge of an element centered in the window.
    public static readonly string Right = SnapExpression("(p.win + p.w) / 2");

    /// <summary>
    /// With scale 1.5, 10.2 DIPs becomes 15 pixels and returns 10; a non-positive scale leaves the
    /// value as is.
    /// </summary>
    public static double Snap(double dips, double scale) =>
        scale > 0 ? Math.Round(dips * scale, MidpointRounding.AwayFromZero) / scale : dips;

    // How many pixels a DIP size occupies, at least one.
    public static int SurfacePixels(double dips, double scale) =>
        (int)Math.Max(1, Math.Ceiling(dips * scale - 1e-4));

    // A DIP size rounded up to whole pixels.
    public static double SpriteDips(double dips, double scale) =>
        scale > 0 ? SurfacePixels(dips, scale) / scale : dips;

    // A position whose anchored origin lands on the nearest physical pixel.
    public static Vector2 SnapOrigin(Vector2 position, Vector2 anchor, double size, double scale)
    {
        // Snaps the top-left corner rather than the anchor point, then adds the anchor offset
        // back.
        double originX = anchor.X * size;
        double originY = anchor.Y * size;
        return new((float)(Snap(position.X - originX, scale) + originX),
                   (float)(Snap(position.Y - originY, scale) + originY));
    }

    // Wraps an expression in DIPs so that it is rounded to whole pixels.
    public static string SnapExpression(string dips) => $"(Round(({dips}) * {Scale}) / {Scale})";
}
