namespace Needle.Taskbar;

/// <summary>A monitor's bounds, work area, scale and whether it is the primary monitor.</summary>
public readonly record struct TrayScreen(int Left, int Top, int Right, int Bottom,
                                         int WorkLeft, int WorkTop, int WorkRight, int WorkBottom,
                                         double Scale, bool Primary);

public static class TrayAnchor
{
    /// <summary>
    /// Returns the given rect when its centre lies on a taskbar strip of some monitor, else a small
    /// rect at the fallback monitor's taskbar corner.
    /// </summary>
    public static int[] Check(int[]? rect, IReadOnlyList<TrayScreen> screens)
    {
        // With no monitors there is nothing to test against, so any four-element rect is kept as
        // is.
        if (screens.Count == 0) return rect is { Length: 4 } ? rect : [0, 0, 1, 1];
        if (rect is { Length: 4 } r && r[2] > 0 && r[3] > 0)
        {
            // Centre of [x, y, w, h]; for [100, 1040, 24, 40] it is (112, 1060).
            var (cx, cy) = (r[0] + r[2] / 2, r[1] + r[3] / 2);
            foreach (var s in screens)
                if (cx >= s.Left && cx < s.Right && cy >= s.Top && cy < s.Bottom && OnTaskbar(s, cx, cy))
                    return r;
        }
        // FirstOrDefault yields a default TrayScreen when none is primary; Contains rejects it and
        // the first monitor is used instead.
        var fallback = screens.FirstOrDefault(s => s.Primary);
        if (!screens.Contains(fallback)) fallback = screens[0];
        return Corner(fallback);
    }

    /// <summary>The taskbar edge a monitor's work area cuts: 't'/'l'/'r'/'b', or ' ' when none is cut.</summary>
    public static char Edge(TrayScreen s) => s.WorkBottom < s.Bottom ? 'b' : s.WorkTop > s.Top ? 't'
                                           : s.WorkLeft > s.Left ? 'l' : s.WorkRight < s.Right ? 'r' : ' ';

    // Outside the work area when an edge is cut; otherwise within the strip depth of any monitor edge.
    private static bool OnTaskbar(TrayScreen s, int x, int y)
    {
        var visible = x >= s.WorkLeft && x < s.WorkRight && y >= s.WorkTop && y < s.WorkBottom;
        if (Edge(s) != ' ') return !visible;
        // Strip depth scales with the monitor but never goes below 64 px; at 1.5 it is 96.
        var depth = (int)Math.Round(64 * Math.Max(1, s.Scale));
        return s.Bottom - y <= depth || y - s.Top <= depth || x - s.Left <= depth || s.Right - x <= depth;
    }

    /// <summary>
    /// A rect at least 2 px each way, sitting in the taskbar band next to the work-area corner.
    /// </summary>
    private static int[] Corner(TrayScreen s) => Edge(s) switch
    {
        't' => [s.WorkRight - 2, s.Top, 2, Math.Max(2, s.WorkTop - s.Top)],
        'l' => [s.Left, s.WorkBottom - 2, Math.Max(2, s.WorkLeft - s.Left), 2],
        'r' => [s.WorkRight, s.WorkBottom - 2, Math.Max(2, s.Right - s.WorkRight), 2],
        'b' => [s.WorkRight - 2, s.WorkBottom, 2, Math.Max(2, s.Bottom - s.WorkBottom)],
        _ => [s.WorkRight - 2, s.Bottom - 2, 2, 2],
    };
}
