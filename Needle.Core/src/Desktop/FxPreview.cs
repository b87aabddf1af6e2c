namespace Needle.Desktop;

/// <summary>Where the set appears to sit, by the effect that moves it.</summary>
public static class FxPreview
{
    /// <summary>The pointer spot the preview is drawn with.</summary>
    public static readonly (double X, double Y) Pointer = (0.75, 0.5);

    /// <summary>Where the effect puts each display, for the pointer at the given spot.</summary>
    public static IReadOnlyList<FxRect> Slices(IReadOnlyList<FxRect> monitors, bool span, bool parallax, double amount, (double X, double Y) pointer)
    {
        var full = FxRect.Around(monitors);
        var placed = new List<FxRect>(monitors.Count);
        foreach (var display in monitors)
        {
            var frame = Parallax.Frame(span, display, full);
            // The pointer is clamped to -1..1 and mapped across the frame: -1 is the left edge, 0
            // the centre, 1 the right edge.
            var px = frame.X + frame.Width / 2 * (1 + Math.Clamp(pointer.X, -1, 1));
            var py = frame.Y + frame.Height / 2 * (1 + Math.Clamp(pointer.Y, -1, 1));
            // Without parallax each display is placed with no shift, so the pointer has no effect.
            placed.Add(parallax ? Parallax.Aim(frame, display, amount, px, py) : Parallax.Placed(frame, display, 0, (0, 0)));
        }
        return placed;
    }
}
