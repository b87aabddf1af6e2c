namespace Needle.Lyrics;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// A lyric: seconds from the start of the track and the words sung then.
/// <para/>
/// A <c>record</c>: value equality, and printed as what it is
/// (<c>LyricLine { Id = 3, Time = 12.5, Text = ... }</c>) rather than by type name.
/// </summary>
public sealed record LyricLine(int Id, double Time, string Text);

/// <summary>A single word with its own timestamps, for karaoke rendering.</summary>
public sealed record LyricWord(int Id, int Line, string Text, double Start, double End);

/// <summary>Parsing of LRC lyrics (synced and plain).</summary>
public static partial class Lrc {
    /// <summary>
    /// The placeholder for an interlude: the text given to a timed line that has no words.
    /// </summary>
    public const string Gap = "♪";

    /// <summary>
    /// Parse LRC-formatted lyrics. Multi-timestamp lines (<c>[00:10.00][01:20.00]text</c>) expand to one
    /// <see cref="LyricLine"/> per tag, all sharing <see cref="LyricLine.Text"/>.
    /// </summary>
    public static List<LyricLine> Parse(string source) {
        // Each entry is one timestamp and its text. A line with three time tags adds three
        // entries, and a line with no valid tag adds none, so metadata such as [ar:Name] is
        // dropped.
        var pairs = new List<(double, string)>();
        foreach (string raw in SplitLines(source)) {
            ReadOnlySpan<char> rem = raw.AsSpan();
            var times = new List<double>();
            while (rem.Length > 0 && rem[0] == '[') {
                int end = rem.IndexOf(']');
                // An unclosed bracket ends the tag scan, so the rest of the line, bracket
                // included, is kept as text.
                if (end <= 0) break;
                string[] comps = rem.Slice(1, end - 1).ToString().Split(':', StringSplitOptions.RemoveEmptyEntries);
                // Only "m:s" with exactly two numeric parts counts; "1:02:03" or a tag with spaces
                // inside is skipped but still consumed. [01:20.5] gives 1*60+20.5 = 80.5 seconds.
                if (comps.Length == 2 && SwiftDouble(comps[0]) is { } m && SwiftDouble(comps[1]) is { } s)
                    times.Add(m * 60 + s);
                rem = rem.Slice(end + 1);
            }
            string text = WithoutWordTags(rem.ToString().Trim(' ', '\t'));
            // A timed line with no words becomes an interlude mark so the gap still shows on
            // screen.
            foreach (double t in times) pairs.Add((t, text.Length == 0 ? Gap : text));
        }
        // OrderBy is stable, so lines sharing a timestamp keep their order in the file. Ids are
        // given after sorting and follow time order.
        pairs = [.. pairs.OrderBy(p => p.Item1)];
        var result = new List<LyricLine>(pairs.Count);
        for (int i = 0; i < pairs.Count; i++) result.Add(new LyricLine(i, pairs[i].Item1, pairs[i].Item2));
        return result;
    }

    /// <summary>
    /// Remove inline word-timing tags (<c>&lt;00:10.50&gt;</c>) and enhanced-LRC word tags (<c>[00:10.50]</c>).
    /// Returns the original string unchanged when no tags are present.
    /// </summary>
    public static string WithoutWordTags(string text) {
        // Quick exit: without either bracket character, no tag can match and the regex is skipped.
        if (text.IndexOf('<') < 0 && text.IndexOf('[') < 0) return text;
        string stripped = WordTag().Replace(text, "");
        // Same length means nothing was removed. The original is returned so its inner spacing is
        // not collapsed.
        if (stripped.Length == text.Length) return text;
        // The tag and the space already around it are two spaces in the middle of a plain line.
        return Spaces().Replace(stripped, " ").Trim(' ', '\t');
    }

    [GeneratedRegex(@"<[0-9]{1,3}:[0-9]{1,2}(?:[.:][0-9]{1,3})?>|\[[0-9]{1,3}:[0-9]{1,2}(?:[.:][0-9]{1,3})?\]", RegexOptions.CultureInvariant)]
    private static partial Regex WordTag();

    [GeneratedRegex(@"[ \t]{2,}", RegexOptions.CultureInvariant)]
    private static partial Regex Spaces();

    /// <summary>
    /// Blank lines are removed here, and "\r\n" does not leave an empty line between the two
    /// characters.
    /// </summary>
    internal static IEnumerable<string> SplitLines(string s)
        => s.Split(['\n', '\r', '\v', '\f', '\u0085', '\u2028', '\u2029'], StringSplitOptions.RemoveEmptyEntries);

    // Swift's `Double(_ description: String)`: the text must be *entirely* a number. Any whitespace in it
    // rejects it, so `[0: 30]` is not read as a time.
    private static double? SwiftDouble(string s) {
        // The empty check comes first because TryParse would reject it anyway, and the whitespace
        // check catches what AllowLeadingSign etc. would not.
        if (s.Length == 0 || s.Any(char.IsWhiteSpace)) return null;
        return double.TryParse(s, System.Globalization.NumberStyles.AllowLeadingSign
            | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowExponent,
            System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : null;
    }
}
