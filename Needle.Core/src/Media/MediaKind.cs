using System.Text.RegularExpressions;

namespace Needle.Media;

/// <summary>
/// What a repeat has decided about what is playing. Pure arithmetic over what the player reported: no
/// adapter, OS object or clock is inside.
/// </summary>
public static partial class MediaKind
{
    /// <summary>
    /// Matched as substrings of the lowercased AUMID, so every entry must be lowercase.
    /// </summary>
    private static readonly string[] musicApps = ["spotify", "applemusic", "itunes", "amazonmusic", "amazon music", "tidal", "deezer", "pandora", "soundcloud", "zunemusic", "foobar2000", "musicbee", "aimp", "winamp", "dopamine", "mediamonkey", "yandex.music", "yandexmusic", "vkmusic", "vk music", "vk.music", "youtube-music", "youtubemusic", "ytmdesktop", "ytmusic", "qobuz", "plexamp", "cider", "audirvana"];
    private static readonly string[] messageTitles = ["Voice message", "Video message", "Голосовое сообщение", "Видеосообщение"];

    /// <summary>A dedicated music player, recognised by its AUMID.</summary>
    public static bool IsMusicApp(string aumid)
    {
        // Lowercased invariantly so the result does not change with the machine's culture.
        var id = aumid.ToLowerInvariant();
        return musicApps.Any(m => id.Contains(m, StringComparison.Ordinal));
    }

    /// <summary>
    /// A repeat's verdict: the one before stays while the player says nothing and does not call what it plays
    /// a video; otherwise the verdict is made afresh.
    /// </summary>
    public static string? Decide(string? before, string aumid, string title, string artist, string album, bool video, PlaybackKind type = PlaybackKind.Unknown)
        => SaysNothing(title, artist) && type is not (PlaybackKind.Video or PlaybackKind.Image)
            ? before
            : NotMusic(aumid, title, artist, album, video, type);

    /// <summary>No title and no artist: nothing to judge by.</summary>
    public static bool SaysNothing(string title, string artist)
        => string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(artist);

    /// <summary>
    /// Whether a song's details are there: a title or an artist, plus an album when the player is a browser.
    /// </summary>
    public static bool Settled(bool browser, string title, string artist, string album)
        => !SaysNothing(title, artist) && (!browser || !string.IsNullOrWhiteSpace(album));

    /// <summary>
    /// Whether a browser's card counts as a video: it has a not-music verdict, or it says nothing and was one before.
    /// </summary>
    public static bool IsVideo(bool browser, string? notMusic, string title, string artist, bool before)
        => browser && (notMusic != null || (SaysNothing(title, artist) && before));

    /// <summary>
    /// Why what is playing is not music, or null when it is: the player's own word that it is a video, with no
    /// album, first; then a music app, which needs only an artist or a title that names one; then the details
    /// gate: an artist, and a title that is neither a message stamp nor a file's name; last, a video with no
    /// album.
    /// </summary>
    public static string? NotMusic(string aumid, string title, string artist, string album, bool video, PlaybackKind type = PlaybackKind.Unknown)
    {
        var hasAlbum = !string.IsNullOrWhiteSpace(album);
        var hasArtist = !string.IsNullOrWhiteSpace(artist);
        // This check comes before the music-app one, so a video from a music app with no album is
        // still not music.
        if (type is PlaybackKind.Video or PlaybackKind.Image && !hasAlbum) return "the player says it's a video";
        if (IsMusicApp(aumid))
        {
            // a music app whose own answer is no artist may still name the artist in the title
            // ("Michael Jackson - Beat It (Official Video)"): that one is not an unknown-tags case.
            return hasArtist || ArtistInTitle().IsMatch(title) ? null : "no artist";
        }
        // Outside music apps an artist is always required, whatever the title looks like.
        if (!hasArtist) return "no artist";
        if (IsMessageStamp(title)) return "a voice or video message";
        if (IsFileName(title)) return "a file's name, not a song's";
        // An album settles it as music once the message and file-name checks have passed.
        if (hasAlbum) return null;
        return video ? "a video in a browser, no album" : null;
    }

    /// <summary>
    /// A message stamp: a short name with a letter in it followed by a clock time, twelve or twenty-four
    /// hour, or one of the plain voice or video message titles.
    /// </summary>
    public static bool IsMessageStamp(string title)
        => Stamp().IsMatch(title.Trim()) || messageTitles.Contains(title.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A file's name played as its title: a media extension at the end.
    /// </summary>
    public static bool IsFileName(string title)
        => FileName().IsMatch(title.Trim());

    /// <summary>
    /// A letter is required, so a bare "12:30" is not a stamp; each side of it allows at most forty
    /// characters.
    /// </summary>
    [GeneratedRegex(@"^[\p{L}\p{N} .,'’-]{0,40}\p{L}[\p{L}\p{N} .,'’-]{0,40}\s\d{1,2}:\d{2}(\s?([AaPp]\.?[Mm]\.?))?$")]
    private static partial Regex Stamp();

    /// <summary>
    /// Audio extensions count too, since a file's name is no song title either way.
    /// </summary>
    [GeneratedRegex(@"\.(mp4|m4v|mov|mkv|webm|avi|wmv|flv|3gp|mpg|mpeg|ts|gif|mp3|m4a|ogg|oga|opus|wav|flac|aac|wma)$", RegexOptions.IgnoreCase)]
    private static partial Regex FileName();

    /// <summary>
    /// A title that names its artist: a dash with a space on either side between the two, as in
    /// "Michael Jackson - Beat It (Official Video)".
    /// </summary>
    [GeneratedRegex(@"\S\s[-–—]\s\S")]
    private static partial Regex ArtistInTitle();
}
