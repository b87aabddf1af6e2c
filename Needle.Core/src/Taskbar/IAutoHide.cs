namespace Needle.Taskbar;

/// <summary>
/// The taskbar's auto-hide preference. Platform bindings implement it.
/// </summary>
public interface IAutoHide
{
    /// <summary>
    /// The stored preference, or <see langword="null"/> when there is no taskbar to ask.
    /// </summary>
    int? State { get; }

    /// <summary>
    /// Write a preference. Returns <see langword="true"/> when the system took it.
    /// </summary>
    bool Set(int state);
}
