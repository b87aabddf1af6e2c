using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using UiColor = Windows.UI.Color;

namespace Needle.Ui.Glow;

/// <summary>
/// The glow pictures' XAML pieces on the Interface side: an ink at a strength, a linear fade of
/// the ink to nothing, and the clip of one corner glow. Needle.Core's GlowColors keeps the inks themselves.
/// </summary>
public static class GlowBrushes
{
    /// <summary>The ink with its alpha scaled by <paramref name="a"/> (0..1).</summary>
    public static UiColor At(UiColor ink, double a) =>
        UiColor.FromArgb((byte)Math.Round(ink.A * Math.Clamp(a, 0, 1)), ink.R, ink.G, ink.B);

    /// <summary>A fade from the full ink at (x0, y0) to none at (x1, y1), in relative units.</summary>
    public static Brush Fade(UiColor ink, double x0, double y0, double x1, double y1) => new LinearGradientBrush
    {
        StartPoint = new Point(x0, y0),
        EndPoint = new Point(x1, y1),
        GradientStops =
        {
            new GradientStop { Color = ink, Offset = 0 },
            new GradientStop { Color = At(ink, 0), Offset = 1 },
        },
    };

    /// <summary>
    /// The quarter of a w×h picture that holds the corner at (xs, ys), each 0 (left, top) or 1
    /// (right, bottom).
    /// </summary>
    public static RectangleGeometry CornerPath(double w, double h, double xs, double ys) =>
        new() { Rect = new Rect(xs * w / 2, ys * h / 2, w / 2, h / 2) };
}
