namespace Needle.Island;

/// <summary>A rectangle in device-independent pixels; hit areas are set and widened in place.</summary>
public struct Rect(double x, double y, double width, double height)
{
    public double X { get; set; } = x;
    public double Y { get; set; } = y;
    public double Width { get; set; } = width;
    public double Height { get; set; } = height;

    public readonly double Right => X + Width;
    public readonly double Bottom => Y + Height;

    /// <summary>This rectangle grown by <paramref name="by"/> on every side.</summary>
    public readonly Rect Inflate(double by) => new(X - by, Y - by, Width + 2 * by, Height + 2 * by);

    /// <summary>Whether the point lies inside; the left and top edges count, the right and bottom do not.</summary>
    public readonly bool Contains(double x, double y) => x >= X && x < Right && y >= Y && y < Bottom;
}
