using Needle.Desktop;
using Needle.Settings;

namespace Needle.App.Desktop;

public sealed partial class DesktopPlayerController
{
    /// <summary>Where the card sits on a monitor of this size and work area (points), and the unit it is drawn at: joined
    /// to the clock's block when the settings put it under the clock, otherwise at its own place.</summary>
    public static (double X, double Y, double Unit) Place(NeedleSettings s, double width, double height, SceneRect work, ClockBlock? clock)
        => DesktopPlayerLayout.Place(width, height, work, DesktopPlaces.PlayerUnderClock(s), DesktopPlaces.Player(s), clock,
            Looks.DesktopPlayerSize(s));
}
