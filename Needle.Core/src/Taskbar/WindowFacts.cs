/*
 * Carries the per-window facts that ShellSurfaces reads to classify shell surfaces and decide
 * which windows count.
 */
namespace Needle.Taskbar;

/// <summary>
/// CoversMonitor lets a window count as maximised even when Maximized is false.
/// </summary>
public readonly record struct WindowFacts(string ClassName, string Exe, bool Visible, bool Cloaked,
    bool Minimized, bool Maximized, bool ToolWindow, bool NoActivate, bool OwnProcess,
    int Width, int Height, bool CoversMonitor);
