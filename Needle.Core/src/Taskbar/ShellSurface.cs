namespace Needle.Taskbar;

/// <summary>
/// A system surface that should claim the taskbar.
/// </summary>
public enum ShellSurface
{
    /// <summary>Nothing open.</summary>
    None,

    /// <summary>The Start menu.</summary>
    Start,

    /// <summary>Search.</summary>
    Search,

    /// <summary>Task View.</summary>
    TaskView,
}
