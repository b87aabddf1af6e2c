namespace Needle.Media;

/// <summary>
/// One player's standing on this computer: its AUMID, display name, kind and priority, its track, and when it
/// last played.
/// </summary>
public sealed record MediaSession(string Aumid, string App, PlayerKind Kind, int Priority, Track Track, DateTimeOffset LastPlayed);
