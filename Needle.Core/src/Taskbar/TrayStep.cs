namespace Needle.Taskbar;

/// <summary>
/// What a tray pass should do with the icon.
/// </summary>
public enum TrayStep
{
    /// <summary>Nothing.</summary>
    Nothing,

    /// <summary>Put the icon on the taskbar.</summary>
    Add,

    /// <summary>Change the icon already on the taskbar.</summary>
    Modify,
}
