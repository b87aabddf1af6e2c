using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Needle.Media;

/// <summary>
/// Whether a catalogue's cover is the player's one: names folded so spellings compare, how well a
/// candidate's names agree with the song's, and likeness of two pictures' prints (values 0..1 of
/// the same small grid).
/// </summary>
public static partial class CoverMatch
{
    /// <summary>Up to this far from a plain field a print counts as plain.</summary>
    public const double PlainUpTo = 0.18;

    /// <summary>A title or album without its bracketed or dashed tags ("(Remastered 2011)", "- Live", "feat. …").</summary>
    public static string Bare(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var bare = Brackets().Replace(text, " ");
        bare = DashTag().Replace(bare, "");
        bare = Featuring().Replace(bare, "");
        return Spaces().Replace(bare, " ").Trim();
    }

    /// <summary>The first artist of a list ("A feat. B", "A & B", "A, B").</summary>
    public static string MainArtist(string? artist)
    {
        if (string.IsNullOrWhiteSpace(artist)) return "";
        return Others().Split(artist, 2)[0].Trim();
    }

    /// <summary>Lowercase letters and digits without accents, single spaces between words.</summary>
    public static string Fold(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var plain = new StringBuilder(text.Length);
        foreach (var c in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            plain.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        }
        return Spaces().Replace(plain.ToString(), " ").Trim();
    }

    /// <summary>A title or album folded without its tags.</summary>
    public static string Loose(string? text) => Fold(Bare(text));

    /// <summary>The search words for a song: its main artist and bare title.</summary>
    public static string Words(string? artist, string? title) => $"{MainArtist(artist)} {Bare(title)}".Trim();

    /// <summary>Title 2 when it is the same, 1 when one holds the other; artist and album 1 when they agree.</summary>
    public static NameAgreement Agree(string? artist, string? title, string? album, CoverCandidate c)
    {
        var mine = Loose(title);
        var theirs = Loose(c.Title);
        var t = mine.Length == 0 || theirs.Length == 0 ? 0 : mine == theirs ? 2 : mine.Contains(theirs) || theirs.Contains(mine) ? 1 : 0;
        var main = Fold(MainArtist(artist));
        var a = main.Length > 0 && (main == Fold(MainArtist(c.Artist)) || main == Fold(MainArtist(c.AlbumArtist))) ? 1 : 0;
        var own = Loose(album);
        var b = own.Length > 0 && own == Loose(c.Album) ? 1 : 0;
        return new NameAgreement(t, a, b);
    }

    /// <summary>The likeness tolerance a candidate earns: looser as its names agree more.</summary>
    public static double Limit(NameAgreement agreement) =>
        agreement.Strong ? 0.12 : agreement.Nominated ? 0.09 : 0.06;

    /// <summary>The candidates with a picture whose names answer to the song, best agreement first; only strong ones for a plain picture.</summary>
    public static List<CoverCandidate> Nominate(string? artist, string? title, string? album, IEnumerable<CoverCandidate> candidates, bool plain) =>
        candidates.Where(c => c.ArtworkUrl is { Length: > 0 })
            .Select(c => (c, agree: Agree(artist, title, album, c)))
            .Where(x => plain ? x.agree.Strong : x.agree.Nominated)
            .OrderByDescending(x => x.agree.Title + x.agree.Artist + x.agree.Album)
            .Select(x => x.c)
            .ToList();

    /// <summary>Whether two prints differ by no more than <paramref name="tolerance"/> on average.</summary>
    public static bool LooksAlike(float[] a, float[] b, double tolerance)
    {
        if (a.Length == 0 || a.Length != b.Length) return false;
        double sum = 0;
        for (var i = 0; i < a.Length; i++) sum += Math.Abs(a[i] - b[i]);
        return sum / a.Length <= tolerance;
    }

    /// <summary>Sort key: a compilation's cover after the artist's own.</summary>
    public static int Compilation(CoverCandidate c) => c.Various ? 1 : 0;

    /// <summary>How far a print is from a plain field of its own average.</summary>
    public static double Flatness(float[] print)
    {
        if (print.Length == 0) return 0;
        var mean = print.Average();
        return print.Average(v => Math.Abs(v - mean));
    }

    /// <summary>Whether the picture is too plain for its looks to tell covers apart.</summary>
    public static bool Plain(float[] print) => Flatness(print) <= PlainUpTo;

    [GeneratedRegex(@"[\(\[\{][^\)\]\}]*[\)\]\}]")]
    private static partial Regex Brackets();

    [GeneratedRegex(@"\s+[-–—]\s+.*$")]
    private static partial Regex DashTag();

    [GeneratedRegex(@"\s+(feat\.?|ft\.?|featuring)\s+.*$", RegexOptions.IgnoreCase)]
    private static partial Regex Featuring();

    [GeneratedRegex(@"\s*(?:,|&|\+|;|/|\s(?:feat\.?|ft\.?|featuring|with|x|and|vs\.?)\s)\s*", RegexOptions.IgnoreCase)]
    private static partial Regex Others();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
