namespace Needle.Media;

/// <summary>
/// How a player identifies itself: its AUMID, reduced to a display name, a kind (a music app or a browser)
/// and a priority. An AUMID nothing matches is taken for a music app of unknown priority.
/// </summary>
public static class Players
{
    /// <summary>
    /// Larger than every named priority, so an unknown player ranks last.
    /// </summary>
    public const int UnknownPriority = 5;

    /// <summary>Named players in order of priority: which one to show when several are playing. Matched against the AUMID lowercased.</summary>
    private static readonly (string Match, string Name, PlayerKind Kind, int Priority)[] known =
    [
        ("spotify", "Spotify", PlayerKind.Music, 0),
        ("applemusic", "Apple Music", PlayerKind.Music, 1),
        ("itunes", "iTunes", PlayerKind.Music, 1),
        ("amazonmusic", "Amazon Music", PlayerKind.Music, 2),
        ("tidal", "TIDAL", PlayerKind.Music, 2),
        ("deezer", "Deezer", PlayerKind.Music, 2),
        ("pandora", "Pandora", PlayerKind.Music, 2),
        ("soundcloud", "SoundCloud", PlayerKind.Music, 2),
        ("zunemusic", "Media Player", PlayerKind.Music, 3), // The legacy namespace of what is now Media Player.
        ("foobar2000", "foobar2000", PlayerKind.Music, 3),
        ("musicbee", "MusicBee", PlayerKind.Music, 3),
        ("aimp", "AIMP", PlayerKind.Music, 3),
        ("vlc", "VLC", PlayerKind.Music, 4), // Also plays video.
        ("msedge", "Edge", PlayerKind.Browser, 0),
        ("chrome", "Chrome", PlayerKind.Browser, 0),
        ("firefox", "Firefox", PlayerKind.Browser, 0),
        ("brave", "Brave", PlayerKind.Browser, 0),
        ("opera", "Opera", PlayerKind.Browser, 0),
        ("vivaldi", "Vivaldi", PlayerKind.Browser, 0),
        ("thebrowsercompany", "Arc", PlayerKind.Browser, 0),
        // Arc's packaged AUMID need not carry the product name, and a name nothing matched falls to "treat unknown as music".
        ("arc.exe", "Arc", PlayerKind.Browser, 0),
        ("yandex", "Yandex", PlayerKind.Browser, 0),
    ];

    public static (string Name, PlayerKind Kind, int Priority) Classify(string aumid)
    {
        var id = aumid.ToLowerInvariant();
        // The first match wins, so list order decides overlaps, such as an AUMID that holds two
        // names.
        foreach (var (match, name, kind, priority) in known)
            if (id.Contains(match, StringComparison.Ordinal)) return (name, kind, priority);

        // A 16-character hex string is Firefox's per-launch profile hash, not a client identifier.
        if (aumid.Length == 16 && aumid.All(char.IsAsciiHexDigit)) return ("Firefox", PlayerKind.Browser, 0);

        // "Vendor.App_8wekyb3d8bbwe!App" gives the stem "Vendor.App", shown as "App".
        var stem = aumid.Split('!')[0];
        // "C:\Tools\player.exe" loses ".exe"; a path whose folder has a dot still yields its last
        // dotted piece.
        if (stem.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) stem = stem[..^4];
        var us = stem.IndexOf('_');
        if (us > 0) stem = stem[..us];
        // An AUMID with no dot at all is shown whole as the name.
        return (stem.Split('.').Last(), PlayerKind.Music, UnknownPriority);
    }
}
