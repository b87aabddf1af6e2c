namespace Needle.Launch;

/// <summary>The mini window's rules, apart from the window: its title row, its size and place, and what a click on the tray does to it.</summary>
public static class MiniAppWindow
{
    /// <summary>The mini's client size, and the least it may be made, in layout units.</summary>
    const int Width = 620, Height = 540, LeastWidth = 460, LeastHeight = 400;

    /// <summary>The title row's least height in layout units.</summary>
    const double Row = 32;

    /// <summary>A deactivation this recent was the tray click itself, so the window counts as still in front.</summary>
    const long ClickGrace = 400;

    /// <summary>The title row in pixels: its height, at least a row's, and the width the caption buttons keep on the right.</summary>
    public static (int Top, int View) TitleRow(int height, int rightInset, double scale) =>
        (Math.Max(height, (int)Math.Round(Row * scale)), Math.Max(0, rightInset));

    /// <summary>The parts of the title row that the player keeps for itself (layout units in, pixels out), clipped to the row left of the caption buttons.</summary>
    public static List<(int X, int Y, int Width, int Height)> KeptRects(int clientWidth, int top, int view, IReadOnlyList<(double X, double Y, double W, double H)> kept, double scale)
    {
        var rects = new List<(int, int, int, int)>();
        foreach (var (x, y, w, h) in kept)
        {
            int left = Math.Max(0, (int)Math.Floor(x * scale)), up = Math.Max(0, (int)Math.Floor(y * scale));
            int right = Math.Min(clientWidth - view, (int)Math.Ceiling((x + w) * scale)), down = Math.Min(top, (int)Math.Ceiling((y + h) * scale));
            if (right > left && down > up) rects.Add((left, up, right - left, down - up));
        }
        return rects;
    }

    /// <summary>The least client size in pixels, never more than the work area.</summary>
    public static (int Width, int Height) MinimumClient(int left, int top, int right, int bottom, double scale) =>
        (Math.Min(right - left, (int)Math.Round(LeastWidth * scale)), Math.Min(bottom - top, (int)Math.Round(LeastHeight * scale)));

    /// <summary>Whether bringing the mini back should open the licence code instead: the free days are over.</summary>
    public static bool CodeOnRestore(string? status) => status == "trialOver";

    /// <summary>Where the mini stands now.</summary>
    public static MiniWindowState StateOf(bool shown, bool minimised, bool active, long msSinceDeactivated) =>
        !shown ? MiniWindowState.Closed
        : minimised ? MiniWindowState.Minimised
        : active || msSinceDeactivated < ClickGrace ? MiniWindowState.InFront
        : MiniWindowState.Behind;

    /// <summary>What a click (a toggle) or an open does to the mini in that state.</summary>
    public static MiniOpenStep Decide(MiniWindowState state, bool toggle, bool code) => state switch
    {
        MiniWindowState.Minimised => code ? MiniOpenStep.Code : MiniOpenStep.Restore,
        MiniWindowState.Behind => MiniOpenStep.Front,
        MiniWindowState.InFront => toggle ? MiniOpenStep.Close : MiniOpenStep.Front,
        _ => MiniOpenStep.Show,
    };

    /// <summary>The mini's client rectangle in pixels, centred in the work area and kept a margin inside it.</summary>
    public static (int X, int Y, int Width, int Height) Centred(int left, int top, int right, int bottom, double scale, int margin)
    {
        int room = (int)Math.Round(margin * scale);
        int width = Math.Min((int)Math.Round(Width * scale), right - left - 2 * room);
        int height = Math.Min((int)Math.Round(Height * scale), bottom - top - 2 * room);
        return (left + (right - left - width) / 2, top + (bottom - top - height) / 2, width, height);
    }

    /// <summary>The window's rectangle that gives the client rectangle, with the frame around it.</summary>
    public static (int X, int Y, int Width, int Height) Framed((int X, int Y, int Width, int Height) client, int left, int top, int right, int bottom) =>
        (client.X - left, client.Y - top, client.Width + left + right, client.Height + top + bottom);
}
