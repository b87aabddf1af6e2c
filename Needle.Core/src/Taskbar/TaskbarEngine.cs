namespace Needle.Taskbar;

/// <summary>
/// Which engine is doing the painting.
/// </summary>
public enum TaskbarEngine
{
    /// <summary>Nothing permitted, or the stock taskbar showing.</summary>
    None,

    /// <summary>The accent engine under Explorer.</summary>
    Accent,

    /// <summary>XAML painted over the bar.</summary>
    Xaml,
}
