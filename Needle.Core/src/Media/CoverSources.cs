using System.Text.Json;
using System.Text.RegularExpressions;

namespace Needle.Media;

/// <summary>
/// The catalogues a cover answer can come from, all reached without an account: the search addresses and the
/// reading of their answers. Every image address handed on is one of the allowed catalogue hosts, on https.
/// </summary>
public static partial class CoverSources
{
    /// <summary>
    /// The home address named in the user agent, the way a catalogue can tell who is asking.
    /// </summary>
    public const string Site = "https://turntable.example";

    public static string UserAgent(string version) => $"Needle/{version} ( {Site} )";

    /// <summary>
    /// A two-letter store code, lowercased, United States when there is nothing better: the store is one more way
    /// to tell versions apart next to the artist, a copy from the wrong store being the same album under another name.
    /// </summary>
    public static string Store(string region)
    {
        // Null, blanks and case fold to one form first, so " GB " and "gb" give the same store.
        var store = (region ?? "").Trim().ToLowerInvariant();
        // Only two plain ASCII letters pass; "usa", "u1" or an empty region all give "us".
        return store.Length == 2 && store.All(c => c is >= 'a' and <= 'z') ? store : "us";
    }

    /// <summary>Where a candidate may come from: the catalogue image hosts, on https, nothing else.</summary>
    public static bool Allowed(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps &&
            (u.Host.EndsWith(".mzstatic.com", StringComparison.OrdinalIgnoreCase)
            || u.Host.EndsWith(".dzcdn.net", StringComparison.OrdinalIgnoreCase)
            || u.Host.Equals("coverartarchive.org", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The search words are escaped whole, so an ampersand or a plus in a title cannot start a new
    /// query field.
    /// </summary>
    public static string DeezerUrl(string words) => "https://api.deezer.com/search?limit=15&q=" + Uri.EscapeDataString(words);

    /// <summary>
    /// Deezer's search answer: songs, each with its album's image. Null when the answer is not the list one
    /// (an error, a rate limit); an empty list when it is and nothing matched.
    /// </summary>
    public static List<CoverCandidate>? ParseDeezer(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // An answer with an error member is not read, even when it also carries data.
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                doc.RootElement.TryGetProperty("error", out _) ||
                !doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                return null;

            var list = new List<CoverCandidate>();
            var seen = new HashSet<string>();
            foreach (var song in data.EnumerateArray())
            {
                if (song.ValueKind != JsonValueKind.Object || !song.TryGetProperty("album", out var album) || album.ValueKind != JsonValueKind.Object)
                    continue;
                // The medium image is the candidate's key: without an allowed one the song is
                // dropped, whatever its larger images.
                var medium = Text(album, "cover_medium");
                var xl = Text(album, "cover_xl");
                var big = Text(album, "cover_big");
                // Songs off the same album share its image, so the set keeps one candidate per
                // album cover.
                if (!Allowed(medium) || !seen.Add(medium)) continue;
                // the largest image there is, else nothing.
                var large = Allowed(xl) ? xl : Allowed(big) ? big : null;
                // An artist that is missing or not an object gives an empty name rather than
                // dropping the song.
                list.Add(new CoverCandidate(song.TryGetProperty("artist", out var artist) && artist.ValueKind == JsonValueKind.Object ? Text(artist, "name") : "", Text(song, "title"), Text(album, "title"), "", medium)
                {
                    Source = CoverSource.Deezer,
                    BigUrl = large,
                    BigSide = large == null ? 0 : large == xl ? 1000 : 500,
                });
            }
            // Empty when every song was skipped, which callers can tell apart from a null
            // non-answer.
            return list;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>iTunes Search: one track at a time when there is a track to look for, else whole albums.</summary>
    public static string AppleUrl(string words, string store, bool albums = false)
        => "https://itunes.apple.com/search?media=music&entity=" + (albums ? "album" : "song") + "&limit=15&country=" + Store(store) + "&term=" + Uri.EscapeDataString(words);

    /// <summary>
    /// Null when the answer has no results list or is not JSON; otherwise a list, possibly empty.
    /// </summary>
    public static List<CoverCandidate>? ParseApple(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array)
                return null;
            var list = new List<CoverCandidate>();
            foreach (var r in results.EnumerateArray())
            {
                if (r.ValueKind != JsonValueKind.Object) continue;
                var small = Text(r, "artworkUrl100");
                // The 100-pixel artwork address is rewritten to 1600, so a result whose address
                // cannot be resized is skipped.
                var big = Sized(small, 1600);
                if (big == null) continue;    // an image there is none of to read: it does not count for it
                list.Add(new CoverCandidate(Text(r, "artistName"), Text(r, "trackName"), Text(r, "collectionName"), Text(r, "collectionArtistName"), small)
                {
                    Source = CoverSource.Apple, BigUrl = big, BigSide = 1600,
                    Various = Text(r, "collectionType") == "Compilation",
                });
            }
            return list;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The same artwork at another square size, where the image host's address names its size; else null.</summary>
    public static string? Sized(string url, int size)
    {
        // Only a query-free https address on the iTunes image host is rewritten; any other host
        // gives null.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps || !u.Host.EndsWith(".mzstatic.com", StringComparison.OrdinalIgnoreCase) || u.Query.Length > 0)
            return null;
        // The regex reads the last path segment, such as "/100x100bb.jpg".
        var m = SizePart().Match(url);
        // Everything before that segment is kept: ".../100x100bb.jpg" at 1600 becomes
        // ".../1600x1600bb.jpg".
        return m.Success ? url[..m.Index] + "/" + size + "x" + size + "bb.jpg" : null;
    }

    /// <summary>
    /// A MusicBrainz recording search: the bare title as a phrase, and the main artist as one when there is one.
    /// </summary>
    public static string MusicBrainzUrl(string artist, string title)
    {
        // escaped and phrased: user text stays inside its quotes.
        static string Phrase(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        // A backslash is doubled before quotes are escaped; the other way round, the added
        // backslashes would be doubled again.
        var q = "recording:\"" + Phrase(CoverMatch.Bare(title)) + "\"";
        var by = CoverMatch.MainArtist(artist);
        // With no main artist the query searches the title alone.
        if (by.Length > 0) q += " AND artist:\"" + Phrase(by) + "\"";
        // The finished Lucene query is escaped as one value, so its quotes and spaces survive the
        // address.
        return "https://musicbrainz.org/ws/2/recording/?fmt=json&limit=10&query=" + Uri.EscapeDataString(q);
    }

    /// <summary>
    /// MusicBrainz's recording search: one recording per hit, with the name it is credited under and the releases
    /// it is on; each release group gives one candidate, its cover read off the Cover Art Archive. A recording with
    /// no release group has nothing to show and counts for nothing.
    /// </summary>
    public static List<CoverCandidate>? ParseMusicBrainz(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("recordings", out var recordings) || recordings.ValueKind != JsonValueKind.Array)
                return null;
            var list = new List<CoverCandidate>();
            var seen = new HashSet<string>();
            foreach (var recording in recordings.EnumerateArray())
            {
                if (recording.ValueKind != JsonValueKind.Object || !recording.TryGetProperty("releases", out var releases) || releases.ValueKind != JsonValueKind.Array)
                    continue;
                // One credit per recording, shared by each of its releases.
                var credit = ArtistCredit(recording);
                var name = Text(recording, "title");
                foreach (var release in releases.EnumerateArray())
                {
                    if (release.ValueKind != JsonValueKind.Object || !release.TryGetProperty("release-group", out var group) || group.ValueKind != JsonValueKind.Object)
                        continue;
                    var id = Text(group, "id");
                    // Anything not a GUID is refused before it goes into a Cover Art Archive
                    // address.
                    if (!Guid.TryParse(id, out _) || !seen.Add(id)) continue;   // and a cover for it not shown twice
                    // A release group counts as a compilation only when one of its secondary types
                    // is that exact string.
                    var several = group.TryGetProperty("secondary-types", out var kinds) && kinds.ValueKind == JsonValueKind.Array
                        && kinds.EnumerateArray().Any(t => t.ValueKind == JsonValueKind.String && t.GetString() == "Compilation");
                    list.Add(new CoverCandidate(credit, name, Text(release, "title"), ArtistCredit(release), "https://coverartarchive.org/release-group/" + id + "/front-250")
                    {
                        Source = CoverSource.MusicBrainz,
                        BigUrl = "https://coverartarchive.org/release-group/" + id + "/front-1200", BigSide = 1200,
                        Various = several,
                    });
                }
            }
            return list;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A missing, null or non-string member reads as empty, never as null.
    /// </summary>
    private static string Text(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Anchored at the end, so only a final size segment with an image extension is matched.
    /// </summary>
    [GeneratedRegex(@"/\d+x\d+[a-z]*\.(jpg|jpeg|png|webp)$", RegexOptions.IgnoreCase)]
    private static partial Regex SizePart();

    /// <summary>A MusicBrainz credit: the names joined with what joined them, however many are on it.</summary>
    internal static string ArtistCredit(JsonElement e)
        => e.TryGetProperty("artist-credit", out var c) && c.ValueKind == JsonValueKind.Array
            ? string.Concat(c.EnumerateArray().Where(a => a.ValueKind == JsonValueKind.Object).Select(a => Text(a, "name") + Text(a, "joinphrase"))).Trim()
            : "";
}
