using Needle.Settings;

namespace Needle.Desktop;

/// <summary>Where the clock and the player card sit on the desktop, as one answer
/// to one question. A saved position is a place; the item being placed decides
/// what that place does.</summary>
public static class DesktopPlaces
{
    /// <summary>Where the clock is, as a share of either side of the screen:
    /// the saved position, or the place its saved corner stands for.</summary>
    public static ClockPlace Clock(NeedleSettings s) =>
        Read(s.DesktopClockX, s.DesktopClockY) ?? ClockPositions.Place(ClockPositions.Of(s));

    /// <summary>
    /// With no saved coordinates, the card's place follows its named position; any value other than
    /// Top or Bottom means center.
    /// </summary>
    public static ClockPlace Player(NeedleSettings s) =>
        Read(s.DesktopPlayerX, s.DesktopPlayerY) ?? OfPosition(Looks.PlayerPlace(s));

    /// <summary>
    /// Once the card has its own coordinates, the explicit flag decides; otherwise the named
    /// position does.
    /// </summary>
    public static bool PlayerUnderClock(NeedleSettings s) =>
        Read(s.DesktopPlayerX, s.DesktopPlayerY).HasValue
            ? s.DesktopPlayerUnderClock
            : Looks.PlayerPlace(s) == DesktopPlayerPlace.UnderClock;

    public static DeskPlaces Of(NeedleSettings s) =>
        new(Clock(s), PlayerUnderClock(s), Player(s));

    /// <summary>Decide the relationship explicitly.
    ///
    /// A card without a saved position gets its current point written down first,
    /// so changing the relationship never changes where the card is.</summary>
    public static void SetPlayerUnderClock(NeedleSettings s, bool on)
    {
        // Writes the derived place first so the card stays put when the relationship flips.
        if (!Read(s.DesktopPlayerX, s.DesktopPlayerY).HasValue)
            (s.DesktopPlayerX, s.DesktopPlayerY) = Keep(Player(s));
        s.DesktopPlayerUnderClock = on;
    }

    /// <summary>Whether a card without its own position just stopped sharing the clock's.</summary>
    public static bool LetGo(NeedleSettings before, NeedleSettings after) =>
        PlayerUnderClock(before) && !PlayerUnderClock(after) && !HasOwnPlace(before);

    public static bool HasOwnPlace(NeedleSettings s) =>
        Read(s.DesktopPlayerX, s.DesktopPlayerY).HasValue;

    public static ClockPlace OfPosition(DesktopPlayerPlace position) => position switch
    {
        DesktopPlayerPlace.Top => ClockPositions.Place(ClockPosition.Top),
        DesktopPlayerPlace.Bottom => ClockPositions.Place(ClockPosition.Bottom),
        _ => ClockPositions.Place(ClockPosition.Center),
    };

    /// <summary>
    /// Both coordinates must be present and finite; NaN or infinity reads as unsaved rather than
    /// being clamped.
    /// </summary>
    static ClockPlace? Read(double? x, double? y) =>
        x is { } px && y is { } py && double.IsFinite(px) && double.IsFinite(py)
            ? new ClockPlace(px, py).Clamped
            : null;

    /// <summary>A place as it is saved: clamped and rounded to four decimals.</summary>
    public static (double X, double Y) Keep(ClockPlace place)
    {
        var kept = place.Clamped;
        // Rounding to four decimals keeps saved values short while staying well under a pixel on
        // typical screens.
        return (Math.Round(kept.X, 4), Math.Round(kept.Y, 4));
    }
}

/// <summary>The two movable things in the desktop view's one screen space: the clock
/// and the player card.</summary>
public readonly record struct DeskPlaces(ClockPlace Clock, bool PlayerUnderClock, ClockPlace Player);

/// <summary>Where a dragged control should end up.</summary>
public readonly record struct ArrangeSnap(
    double X, double Y, bool Vertical, double? Horizontal);
