namespace Needle.Taskbar;

/// <summary>Flyout math: the flyout rests in the work-area corner by the taskbar edge, inset by the gap, slides in
/// from that edge and is clamped into the work area. Builds from 22000 on use a 12 px gap, older ones none.</summary>
public static class TrayFlyout
{
    public const double Slide = 10;
    public static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(170);

    /// <summary>
    /// Older builds get no gap, so the flyout sits flush against the work area.
    /// </summary>
    public static double Gap(int windowsBuild) => windowsBuild >= 22000 ? 12 : 0;

    public static (int X, int Y, int TargetX, int TargetY) Place(
        TrayScreen screen, int[]? anchor, int w, int h, int gap, int slide)
    {
        var edge = TrayAnchor.Edge(screen);
        // With no cut edge, an anchor centre above the monitor midline places the flyout at the
        // top, otherwise at the bottom.
        if (edge == ' ')
            edge = (anchor is { Length: 4 } a ? a[1] + a[3] / 2 : screen.Bottom) < (screen.Top + screen.Bottom) / 2 ? 't' : 'b';
        var (minX, maxX) = (screen.WorkLeft + gap, screen.WorkRight - w - gap);
        var (minY, maxY) = (screen.WorkTop + gap, screen.WorkBottom - h - gap);
        // With no cut edge, keep the flyout on the anchor's side of the icon.
        if (TrayAnchor.Edge(screen) == ' ' && anchor is { Length: 4 })
        {
            // Caps the flyout so it ends a gap above the icon, or starts a gap below it.
            if (edge == 'b') maxY = Math.Min(maxY, anchor[1] - h - gap);
            else minY = Math.Max(minY, anchor[1] + anchor[3] + gap);
        }
        // The start is offset from the target by slide toward the edge, so the flyout moves in
        // from the taskbar.
        var (x, y, tx, ty) = edge switch
        {
            'l' => (minX, maxY, -slide, 0),
            'r' => (maxX, maxY, slide, 0),
            'b' => (maxX, maxY, 0, slide),
            _ => (maxX, minY, 0, -slide),
        };
        // Clamps into the work area; a flyout wider than the area is pinned to its left edge.
        x = Math.Clamp(x, screen.WorkLeft, Math.Max(screen.WorkLeft, screen.WorkRight - w));
        y = Math.Clamp(y, screen.WorkTop, Math.Max(screen.WorkTop, screen.WorkBottom - h));
        return (x + tx, y + ty, x, y);
    }

    /// <summary>Cubic ease-out over the clamped progress.</summary>
    public static double Ease(double t)
    {
        var c = Math.Clamp(t, 0d, 1d);
        // Starts fast and settles: 0.5 gives 0.875.
        return 1 - Math.Pow(1 - c, 3);
    }
}
