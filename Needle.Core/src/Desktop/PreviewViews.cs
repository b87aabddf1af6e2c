namespace Needle.Desktop;

/// <summary>The drawings that stand in for the screens in the settings window.</summary>
public static class PreviewViews
{
    /// <summary>What to ask from the screen captures for a display, as a bitmap size.</summary>
    public static (int Width, int Height) DecodeFrame(int side, double aspect)
    {
        // Rounds the request up to one of three sizes, so small changes in size reuse the same
        // frame.
        var max = side <= 640 ? 640 : side <= 1280 ? 1280 : 1920;
        if (!(aspect > 0) || !double.IsFinite(aspect)) aspect = 16.0 / 9;
        // The long side takes the chosen size; for 1920 at 16:9 that is 1920 by 1080.
        return aspect >= 1 ? (max, Math.Max(1, (int)Math.Round(max / aspect))) : (Math.Max(1, (int)Math.Round(max * aspect)), max);
    }

    /// <summary>The smallest window of the drawing's own proportions that covers the part, kept inside the display.</summary>
    public static SceneRect Fit(SceneRect part, double aspect, SceneRect screen)
    {
        if (!(aspect > 0) || !double.IsFinite(aspect)) aspect = screen.Width / Math.Max(1, screen.Height);
        var width = Math.Max(1, part.Width);
        var height = Math.Max(1, part.Height);
        // Widens whichever side is short so the window has the requested aspect and still covers
        // the part.
        if (width / height < aspect) width = height * aspect; else height = width / aspect;
        // Shrinks the window, never enlarges it, until it fits on the display in both directions.
        var zoom = Math.Min(1, Math.Min(screen.Width / width, screen.Height / height));
        width *= zoom;
        height *= zoom;
        // Centres on the part, then moves it back inside the display edges.
        var x = Math.Clamp(part.MidX - width / 2, screen.X, Math.Max(screen.X, screen.X + screen.Width - width));
        var y = Math.Clamp(part.MidY - height / 2, screen.Y, Math.Max(screen.Y, screen.Y + screen.Height - height));
        return new(x, y, width, height);
    }

    /// <summary>Where a named part of Needle Lock lies, in the look's own units.</summary>
    public static SceneRect LockPart(string part, double width, double height, double playerSize, double clockSize, bool record)
    {
        var whole = new SceneRect(0, 0, width, height);
        switch (part)
        {
            case "background": return new(width * 0.2, 0, width * 0.6, height * 0.6);
            case "clock":
            {
                var grown = ClockRoom(width, 1.5);
                var place = Needle.Lock.LockFace.At(1.5);
                var pad = place.DateSize;
                // Pads by the date size, twice as much sideways, so the date beside the clock is
                // also shown.
                return new(grown.X - pad * 2, grown.Y - pad, grown.Width + pad * 4, grown.Height + pad * 2);
            }
            case "player":
            {
                var place = Needle.Lock.LockLayout.Place(Needle.Lock.LockMode.Normal, record, false, false);
                var (zoom, top) = Needle.Lock.LockPlayerFit.Sized(width, height, 1.6, clockSize);
                var left = (width - Needle.Lock.LockLayout.Window.Width * zoom) / 2;
                var cardWidth = place.CardWidth * zoom;
                var box = new SceneRect(left + place.CardCenterX * zoom - cardWidth / 2, top + place.CardTop * zoom, cardWidth, place.CardHeight * zoom);
                var (little, littleTop) = Needle.Lock.LockPlayerFit.Sized(width, height, 0.6, clockSize);
                // Starts from the top of the record or card at the smaller 0.6 size, so the crop
                // also holds the player when it is drawn small.
                var around = record ? littleTop + (place.VinylCenter.Y - 60) * little : littleTop + place.CardTop * little;
                around = Math.Min(around, box.Y);
                return Grow(new SceneRect(box.X, around, box.Width, box.Y + box.Height - around), 0.12);
            }
        }
        return whole;
    }

    /// <summary>The clock's own room on a lock screen of a width, time cap to weekday cap.</summary>
    public static SceneRect ClockRoom(double width, double size)
    {
        var place = Needle.Lock.LockFace.At(size);
        var room = Math.Max(Needle.Lock.LockFace.LongestDay * Needle.Lock.LockFace.Weekday(width, size).Cap, 3 * place.TimeSize);
        // The room runs from a fixed cap line at 96.206 down to the time baseline, centred on the
        // width.
        return new(width / 2 - room / 2, 96.206, room, place.TimeBaseline - 96.206);
    }

    /// <summary>Where the desktop player sits on a display, with room around it.</summary>
    public static SceneRect DesktopPlayerPart(double left, double top, double unit, double size)
    {
        var (width, height) = DesktopPlayerLayout.CardSize(unit);
        // Scales the card around its centre from the chosen size to the largest size of 1.6.
        var scale = 1.6 / Needle.Settings.Looks.Size(size);
        double w = width * scale, h = height * scale;
        return Grow(new(left + width / 2 - w / 2, top + height / 2 - h / 2, w, h), 0.3);
    }

    static SceneRect Grow(SceneRect r, double by)
    {
        // Padding comes from the shorter side, so it is equal on all four edges.
        var pad = Math.Min(r.Width, r.Height) * by;
        return new(r.X - pad, r.Y - pad, r.Width + 2 * pad, r.Height + 2 * pad);
    }
}
