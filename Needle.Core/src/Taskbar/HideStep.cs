namespace Needle.Taskbar;

/// <summary>
/// What a taskbar hide pass should do.
/// </summary>
public enum HideStep
{
    /// <summary>Nothing left to do.</summary>
    None,

    /// <summary>A taskbar is expected but not there yet; try again shortly.</summary>
    Wait,

    /// <summary>Record the preference and switch auto-hide on.</summary>
    Hide,

    /// <summary>Put the recorded preference back.</summary>
    PutBack,

    /// <summary>Back to normal handling with nothing recorded — just forget the pending asks.</summary>
    Forget,
}
