namespace Needle.Taskbar;

/// <summary>
/// What the taskbar hide pass did to the system's preference.
/// </summary>
public enum HideOutcome
{
    /// <summary>Nothing needed doing.</summary>
    Nothing,

    /// <summary>The preference was recorded and auto-hide switched on.</summary>
    Hidden,

    /// <summary>The system would not take the setting.</summary>
    Refused,

    /// <summary>The preference that was recorded was restored.</summary>
    Restored,

    /// <summary>It was already on and we never switched it, so nothing to undo.</summary>
    LeftAsIs,

    /// <summary>A taskbar is expected but not there yet.</summary>
    NotYet,

    /// <summary>Auto-hide was turned off in Windows since we switched it on; the record is dropped.</summary>
    TurnedOff,

    /// <summary>The auto-hide calls could not be reached at all.</summary>
    ApisMissing,
}
