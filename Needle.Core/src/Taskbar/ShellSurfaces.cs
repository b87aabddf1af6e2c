using System.Collections.Frozen;

namespace Needle.Taskbar;

/// <summary>Classifies already-enumerated windows. Windows.UI.Core.CoreWindow is shared by several shell surfaces,
/// hence the gate on the owning executable.</summary>
public static class ShellSurfaces
{
    /// <summary>
    /// This class is also in NotWindows, so a Start or Search surface never counts as a window.
    /// </summary>
    private const string CoreWindow = "Windows.UI.Core.CoreWindow";

    /// <summary>
    /// Task View only counts for explorer.exe; the same class names from another process give None.
    /// </summary>
    public static ShellSurface Classify(in WindowFacts w)
    {
        // Hidden or cloaked windows are never a shell surface, whatever their class or executable.
        if (!w.Visible || w.Cloaked) return ShellSurface.None;
        // Executable names are compared lower-case, so "SearchHost.exe" and "searchhost.exe" match
        // alike.
        var exe = w.Exe.ToLowerInvariant();
        // A CoreWindow only maps to a surface through its executable; any other host yields None.
        return w.ClassName == CoreWindow
            ? exe switch { "startmenuexperiencehost.exe" => ShellSurface.Start,
                           "searchhost.exe" or "searchapp.exe" or "searchui.exe" => ShellSurface.Search,
                           _ => ShellSurface.None }
            : exe == "explorer.exe" && w.ClassName is "MultitaskingViewFrame" or "XamlExplorerHostIslandWindow"
                ? ShellSurface.TaskView
                : ShellSurface.None;
    }

    /// <summary>A window counts when it is visible, uncloaked, not minimised, not a tool or no-activate window,
    /// not of this process, larger than 1 pixel each way, and not of a shell class.</summary>
    public static bool CountsAsWindow(in WindowFacts w) =>
        w.Visible && !w.Cloaked && !w.Minimized && !w.ToolWindow && !w.NoActivate && !w.OwnProcess
        && w.Width > 1 && w.Height > 1 && !NotWindows.Contains(w.ClassName);

    /// <summary>A counted window that is maximised or covers its monitor.</summary>
    public static bool CountsAsMaximised(in WindowFacts w) => CountsAsWindow(w) && (w.Maximized || w.CoversMonitor);

    // Shell and host window classes that never count as windows: desktop, tray, CoreWindow host, flyouts, input windows.
    private static readonly FrozenSet<string> NotWindows = new[]
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
        "Windows.UI.Core.CoreWindow", "MultitaskingViewFrame", "XamlExplorerHostIslandWindow",
        "Windows.UI.Composition.DesktopWindowContentBridge", "TopLevelWindowForOverflowXamlIsland",
        "NotifyIconOverflowWindow", "ApplicationManager_ImmersiveShellWindow",
        "EdgeUiInputTopWndClass", "Shell_InputSwitchTopLevelWindow",
    }.ToFrozenSet(StringComparer.Ordinal);
}
