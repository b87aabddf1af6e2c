namespace Needle.Taskbar;

/// <summary>
/// What the desktop is doing, as far as the taskbar is concerned.
/// </summary>
public enum TaskbarState
{
    /// <summary>Just the desktop.</summary>
    Desktop,

    /// <summary>A window is in the way.</summary>
    VisibleWindow,

    /// <summary>A window is maximised.</summary>
    MaximisedWindow,

    /// <summary>Start.</summary>
    Start,

    /// <summary>Search.</summary>
    Search,

    /// <summary>Task View.</summary>
    TaskView,
}
