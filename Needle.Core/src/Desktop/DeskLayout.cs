namespace Needle.Desktop;

/// <summary>The displays on a drawing of the desk.</summary>
/// <param name="Scale">The drawing units per display point.</param>
/// <param name="Width">The drawing's width.</param>
/// <param name="Height">The drawing's height.</param>
/// <param name="Places">Each display's rectangle, in drawing coordinates.</param>
public sealed record DeskFit(double Scale, double Width, double Height, IReadOnlyList<SceneRect> Places);

/// <summary>Lays out the displays for a drawing of the desk.</summary>
public static class DeskLayout
{
    /// <summary>Your displays scaled as one to fit a drawing of the given size.</summary>
    public static DeskFit Fit(IReadOnlyList<SceneRect> screens, double roomW, double roomH)
    {
        // No displays gives a zero scale and an empty drawing.
        if (screens.Count == 0) return new DeskFit(0, 0, 0, []);
        var left = screens.Min(d => d.X);
        var top = screens.Min(d => d.Y);
        var right = screens.Max(d => d.X + d.Width);
        var bottom = screens.Max(d => d.Y + d.Height);
        // Both spans are floored at 1 so a zero-size arrangement cannot divide by zero; the
        // smaller ratio keeps the whole desk inside the room. For a 3840 by 1080 desk in a 384 by
        // 216 room, the scale is min(0.1, 0.2) = 0.1.
        var fit = Math.Min(roomW / Math.Max(1, right - left), roomH / Math.Max(1, bottom - top));
        // A negative or non-finite room size gives a zero scale rather than a flipped or broken
        // drawing.
        if (!double.IsFinite(fit) || fit < 0) fit = 0;
        // Offsets by the desk's top-left so the drawing starts at 0,0 even when displays have
        // negative coordinates.
        var places = screens.Select(d => new SceneRect((d.X - left) * fit, (d.Y - top) * fit, d.Width * fit, d.Height * fit)).ToList();
        return new DeskFit(fit, (right - left) * fit, (bottom - top) * fit, places);
    }

    /// <summary>The displays as plain rectangles, positions from Needle.Displays.</summary>
    public static IReadOnlyList<SceneRect> Rects(IEnumerable<Needle.Displays.DisplayInfo> displays)
        => displays.Select(d => new SceneRect(d.Left, d.Top, d.Width, d.Height)).ToList();

    /// <summary>The width-to-height ratio of the displays seen as one, or sixteen to nine with none.</summary>
    public static double Aspect(IReadOnlyList<SceneRect> screens)
    {
        if (screens.Count == 0) return 16.0 / 9;
        var width = screens.Max(d => d.X + d.Width) - screens.Min(d => d.X);
        var height = screens.Max(d => d.Y + d.Height) - screens.Min(d => d.Y);
        return width > 0 && height > 0 ? width / height : 16.0 / 9;
    }
}
