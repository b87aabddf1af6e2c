namespace Needle.Desktop;

/// Where a dragging clock settles. It moves freely until it comes near the middle or one of the watched heights; then it holds there until the mouse moves 8px further away.
public static class ArrangeRules
{
    /// The distance that releases a snap, and the one that makes it.
    public const double SnapDistance = 8;

    /// The heights it will hold at, as shares of the picture: the middle first, then the others. Only while the block still fits there.
    public static readonly double[] Heights = [0.5, 0.25, 0.473, 0.8];

    /// <summary>
    /// Snaps the block's middle to the centre line and to the nearest watched height within
    /// SnapDistance, each only where the block would be held exactly there.
    /// </summary>
    public static ArrangeSnap Snap(double width, double height, SceneRect work, double blockW, double blockH, double x, double y)
    {
        (var px, var py) = Held(width, height, work, blockW, blockH, x, y);
        // Center and middle tell the caller which guide lines to show; middle stays null when no
        // height caught.
        bool center = false;
        double? middle = null;

        double mid = width / 2;
        // The centre is tested against the held point, so a block pushed in from an edge can still
        // snap once it fits.
        if (Math.Abs(px - mid) <= SnapDistance && Fits(width, height, work, blockW, blockH, mid, py))
        {
            px = mid;
            center = true;
        }
        // The nearest watched height wins, not the first one that is inside.
        double bestStep = SnapDistance;
        foreach (double fraction in Heights)
        {
            double wanted = fraction * height;
            double step = Math.Abs(py - wanted);
            // Fits is checked at the already settled x, so the height snap follows the centre
            // snap.
            if (step <= bestStep && Fits(width, height, work, blockW, blockH, px, wanted))
            {
                bestStep = step;
                middle = wanted;
            }
        }
        if (middle is double settled) py = settled;

        return new ArrangeSnap(px, py, center, middle);
    }

    /// Where the block's middle stops, for a point that has not stopped yet: the mouse resting at that point would be held exactly there.
    public static (double X, double Y) Held(double width, double height, SceneRect work, double blockW, double blockH, double x, double y)
    {
        // The point goes through the same clamped share and ClockLayout.Place as a saved position,
        // so drag and saved placement agree.
        var (left, top, scale) = ClockLayout.Place(width, height, work, Share(width, height, x, y), blockW, blockH);
        return (left + blockW * scale / 2, top + blockH * scale / 2);
    }

    /// The point as it is kept: where its middle sits, as a share.
    public static ClockPlace Share(double width, double height, double x, double y) =>
        new ClockPlace(x / Math.Max(1, width), y / Math.Max(1, height)).Clamped;

    static bool Fits(double width, double height, SceneRect work, double blockW, double blockH, double x, double y)
    {
        // A target counts as fitting only if placing there moves the middle by less than 0.01px; a
        // shrunk or pushed block does not snap.
        var (px, py) = Held(width, height, work, blockW, blockH, x, y);
        return Math.Abs(px - x) < 0.01 && Math.Abs(py - y) < 0.01;
    }

    /// What an arrow key does: a step of 1, or of 10 with Shift.
    public static double Nudge(bool shift) => shift ? 10 : 1;
}
