namespace Needle.Taskbar;

/// <summary>Mirrors one tray icon: tells callers whether to add it, modify it or do nothing for the wanted size and
/// theme, records what was drawn, and forgets it when the icon is lost.</summary>
public sealed class TrayIconSlot
{
    public bool In { get; private set; }
    public (int Size, bool Light)? Drawn { get; private set; }

    /// <summary>
    /// Add when absent; Modify when the drawn size or theme differs or nothing is recorded; else
    /// Nothing.
    /// </summary>
    public TrayStep Want(int size, bool light) => In
        ? Drawn is { } d && d.Size == size && d.Light == light ? TrayStep.Nothing : TrayStep.Modify
        : TrayStep.Add;

    public void Put(int size, bool light) { In = true; Drawn = (size, light); }
    /// <summary>
    /// Clearing Drawn makes the next Want return Add again.
    /// </summary>
    public void Lost() { In = false; Drawn = null; }
}
