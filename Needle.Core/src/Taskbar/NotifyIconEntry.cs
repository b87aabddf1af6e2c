namespace Needle.Taskbar;

/// <summary>A notify-icon entry: its key, the executable path if known, and the promotion flag if known.</summary>
public sealed record NotifyIconEntry(string Key, string? ExecutablePath, int? IsPromoted);
