namespace Needle.Platform;

/// <summary>One banner toast the operating system still lists, trimmed to what a shell's notification view wants.</summary>
public sealed record WindowsNotification(uint Id, string AppId, string AppName, IReadOnlyList<string> Lines);
