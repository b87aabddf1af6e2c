using Needle.Lock;
using Needle.Settings;

namespace Needle.Desktop;

/// Where the desktop player sits, and how big, as one whole.
public static class DesktopPlayerLayout
{
    /// The gap between the clock and the card, as a multiple of the clock's cap height.
    public const double ClockGap = 1.2;

    /// The factor the unit is scaled by.
    public const double PhotoScale = 1.5;

    /// The least share of its size the card will shrink to when it goes under the clock.
    public const double LeastScale = 0.4;

    /// The unit, in picture pixels, with the Size option folded in.
    public static double Unit(double width, double height, double size)
    {
        // Fit works on the zoomed-down picture and the result is scaled back up by zoom.
        double zoom = LockLayout.Zoom(width, height);
        return LockLayout.Fit(width / zoom, height / zoom, 1).Item1 * zoom * PhotoScale * Looks.Size(size);
    }

    /// The card's box, in picture pixels: LockLayout.BareCardSize times the unit.
    public static (double Width, double Height) CardSize(double u) => (LockLayout.BareCardSize.Width * u, LockLayout.BareCardSize.Height * u);

    /// Where the card sits and how big it is: below the clock's block when the setting points there and the block is measured, otherwise its own place rule.
    public static (double X, double Y, double Size) Place(double width, double height, SceneRect work, DesktopPlayerPlace place, ClockBlock? clock, double size) =>
        Place(width, height, work, place == DesktopPlayerPlace.UnderClock, DesktopPlaces.OfPosition(place), clock, size);

    public static (double X, double Y, double Size) Place(double width, double height, SceneRect work, bool underClock, ClockPlace own, ClockBlock? clock, double size)
    {
        double u = Unit(width, height, size);
        (double cw, double ch) = CardSize(u);
        // First try: joined to the clock at no less than LeastScale, 0.4 of full size.
        if (underClock && clock is { } c && Under(width, height, work, c, cw, ch, LeastScale) is { } below) return (below.X, below.Y, u * below.Size);
        // Under the clock could not be kept at the least size: try the bottom, then the top, then under it at any size, and only then the card's own place.
        if (underClock && clock is { } cb)
        {
            foreach (var side in new[] { ClockPosition.Bottom, ClockPosition.Top })
            {
                var (nx, ny, nb) = ClockLayout.Place(width, height, work, ClockPositions.Place(side), cw, ch);
                // A side is taken only if the card's scaled box lies wholly above or wholly below
                // the clock block.
                if (ny + ch * nb <= cb.Top || ny >= cb.Bottom) return (nx, ny, u * nb);
            }
            // Least of 0 lets the card shrink as far as needed, but Under still refuses a size of
            // 0 or less.
            if (Under(width, height, work, cb, cw, ch, 0) is { } low) return (low.X, low.Y, u * low.Size);
        }
        var (left, top, shrink) = ClockLayout.Place(width, height, work, own, cw, ch);
        return (left, top, u * shrink);
    }

    /// The share of the picture the card's middle sits at.
    public static ClockPlace Middle(double width, double height, double left, double top, double unit)
    {
        (double cw, double ch) = CardSize(unit);
        return ArrangeRules.Share(width, height, left + cw / 2, top + ch / 2);
    }

    /// The card as it goes with the block: centred on its middle, underneath first, above otherwise; shrunk only when neither side has the room, and not under the least the card will give up.
    /// Null when it cannot join at all.
    static (double X, double Y, double Size)? Under(double width, double height, SceneRect work, ClockBlock c, double cw, double ch, double least)
    {
        // The margin is 4% of the shorter side, 43.2px on a 1920x1080 picture.
        double margin = 0.04 * Math.Min(width, height);
        double gap = ClockGap * c.Cap;
        double pt = work.Y + margin;
        double pb = work.Y + work.Height - margin;
        double bottom = c.Bottom + gap;        // Where the card starts if it goes underneath.
        double sideRoom = pb - bottom;
        double top = c.Top - gap;              // Where it ends if it goes above.
        double overRoom = top - pt;
        // Width alone shrinks the card first, never above 1; Math.Max guards a zero card width.
        double s = Math.Min(1, (work.Width - 2 * margin) / Math.Max(1, cw));
        bool below;
        if (ch * s <= sideRoom) below = true;
        else if (ch * s <= overRoom) below = false;
        else
        {
            // Neither side fits: the roomier side wins, and the card shrinks to fill it.
            below = sideRoom >= overRoom;
            s = Math.Min(s, Math.Max(sideRoom, overRoom) / ch);
            if (s < least || s <= 0) return null;
        }
        double w = cw * s, h = ch * s;
        // Centred on the clock, then held inside the margins; the upper bound never drops below
        // the lower, so a card wider than the room sits at the left margin.
        double x = Math.Clamp((c.Left + c.Right) / 2 - w / 2, work.X + margin, Math.Max(work.X + margin, work.X + work.Width - margin - w));
        return (x, below ? bottom : top - h, s);
    }
}
