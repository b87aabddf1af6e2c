namespace Needle.Settings;

/// <summary>
/// Where the desktop player sits on the screen.
/// </summary>
public enum DesktopPlayerPlace
{
    /// <summary>Right above the clock.</summary>
    UnderClock,

    /// <summary>Near the top edge.</summary>
    Top,

    /// <summary>In the middle.</summary>
    Center,

    /// <summary>Near the bottom edge.</summary>
    Bottom,
}
