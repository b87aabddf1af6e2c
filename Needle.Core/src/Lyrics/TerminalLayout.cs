namespace Needle.Lyrics;

/// <summary>
/// Code rendering of a lyric line. Its words become lower-case tokens that form a comment,
/// a call, or a member chain.
/// Pure and I/O free: the terminal views and the simulator draw from [Rows].
/// </summary>
public sealed class CodeLine
{
    public IReadOnlyList<string> Tokens { get; }
    public string Plain { get; }
    public IReadOnlyList<(string Text, Kind Style)> Code { get; }

    public CodeLine(IEnumerable<LyricWord> words, int number)
    {
        var tokens = words.Select(word =>
        {
            var lower = word.Text.ToLowerInvariant();
            var core = lower.Trim(',', '.', '!', '?', ';', ':', '"', '…', '-');
            // A word made only of punctuation (e.g. "…") would trim to empty, so the lowered text
            // is kept instead to avoid an empty token.
            return core.Length == 0 ? lower : core;
        }).ToList();
        Tokens = tokens;
        Plain = string.Join(' ', tokens);

        // Every fifth line, starting at number 3 (3, 8, 13...), renders as a comment, but only
        // with three or more tokens; shorter lines fall through to the call forms.
        if (number % 5 == 3 && tokens.Count > 2)
        {
            Code = new[] { ("// " + Plain, Kind.Comment) };
        }
        else if (tokens.Count == 1)
        {
            Code = new[] { (tokens[0] + "();", Kind.Plain) };
        }
        else if (tokens.Count == 2)
        {
            Code = new[] { (tokens[0] + "(" + tokens[1] + ");", Kind.Plain) };
        }
        else if (Length(tokens[0]) <= 2)
        {
            Code = new[]
            {
                (tokens[0], Kind.Keyword),
                ("." + string.Join('.', tokens.Skip(1)), Kind.Plain)
            };
        }
        else
        {
            Code = new[] { (string.Join('.', tokens), Kind.Plain) };
        }
    }

    /// Width of the displayed text, letters counted whole.
    public static int Length(string s) => WordTiming.Characters(s).Count();

    public enum Kind { Keyword, Plain, Comment }
}

/// <summary>
/// Maps the current timed word to rows: the active line types in on the bottom row and
/// earlier lines continue upward.
/// </summary>
public static class TerminalLayout
{
    public sealed record Row(int Id, CodeLine Line, int Typed, bool Finished, bool Block, double Slot);

    /// [id] is the line number of the row's first word; [slot] counts down from the active
    /// row. Up to four rows are returned, and each row's slot eases down by one as a new line
    /// types in.
    public static List<Row> Rows(WordClock clock)
    {
        var rows = new List<Row>();
        if (clock.Index < 0) return rows;
        var words = clock.Words;
        (int From, int To) cursor = clock.LineOf(clock.Index);
        // Entry animation runs over 0.16 s from the active line's first word, clamped at 1. Cubic
        // ease-out: at entry 0.5, eased = 1 - 0.125 = 0.875.
        var entry = Math.Min((clock.Position - words[cursor.From].Start) / 0.16, 1);
        var eased = 1 - Math.Pow(1 - entry, 3);
        var range = cursor;
        for (var slot = 0; slot <= 3; slot++)
        {
            var line = new CodeLine(Slice(words, range), words[range.From].Line);
            if (slot == 0)
            {
                var (typed, writing) = Progress(clock, line, range);
                var done = typed >= CodeLine.Length(line.Plain);
                // While a word is typing the block cursor shows steadily; between words it blinks
                // at 3.8 ticks per second (period about 0.53 s). It never shows once the line is
                // done.
                var block = !done && (writing || Math.Floor(clock.Position * 3.8) % 2 == 0);
                rows.Add(new Row(words[range.From].Line, line, typed, done, block, 1 - eased));
            }
            else
            {
                // Older rows sit at slot -slot + 1 - eased, so during entry each row moves from
                // one slot above toward its final -slot.
                rows.Add(new Row(words[range.From].Line, line, CodeLine.Length(line.Plain), true,
                    false, -slot + 1 - eased));
            }
            // Stops at the song's first line even when fewer than four rows exist.
            if (range.From <= 0) break;
            range = clock.LineOf(range.From - 1);
        }
        return rows;
    }

    static IEnumerable<LyricWord> Slice(IReadOnlyList<LyricWord> words, (int From, int To) r)
    {
        for (var i = r.From; i < r.To; i++) yield return words[i];
    }

    /// <summary>
    /// Letters typed so far: each word types within its own short duration, and a finished
    /// word adds the space that follows it, except after the last word.
    /// </summary>
    internal static (int Typed, bool Writing) Progress(WordClock clock, CodeLine line,
        (int From, int To) range)
    {
        var total = 0;
        var count = range.To - range.From;
        for (var offset = 0; offset < count; offset++)
        {
            var word = clock.Words[range.From + offset];
            if (clock.Position < word.Start) return (total, false);
            var length = CodeLine.Length(line.Tokens[offset]);
            // Typing time is 45 ms per letter plus 30 ms, but never longer than the word's own
            // span (at least 50 ms). A 4-letter word spanning 1 s types in 0.21 s.
            var duration = Math.Min(0.045 * length + 0.03, Math.Max(word.End - word.Start, 0.05));
            var fraction = Math.Min((clock.Position - word.Start) / duration, 1);
            // Ceiling shows a letter as soon as its share starts, so any elapsed time past Start
            // shows at least one letter.
            total += (int)Math.Ceiling(length * fraction);
            if (fraction < 1) return (total, true);
            // The separating space counts only once the word has fully typed, matching the single
            // spaces in Plain.
            if (offset + 1 < count) total++;
        }
        return (total, false);
    }

    /// Values at a (fractional) slot, interpolated between keyframes; outside them the last
    /// keyframe holds.
    public static (double Scale, double Offset, double Opacity) Look(double slot)
    {
        var keys = new[]
        {
            (1.0, 1.00, 0.08, 0.0),
            (0.0, 1.00, 0.00, 1.0),
            (-1.0, 0.74, -0.086, 0.86),
            (-2.0, 0.62, -0.155, 0.46),
            (-3.0, 0.54, -0.21, 0.0)
        };
        for (var i = 0; i + 1 < keys.Length; i++)
        {
            var hi = keys[i];
            var lo = keys[i + 1];
            // Keys run from slot 1 down to -3; the first pair containing slot wins, so an exact
            // keyframe slot uses the upper pair.
            if (slot <= hi.Item1 && slot >= lo.Item1)
            {
                var between = (hi.Item1 - slot) / (hi.Item1 - lo.Item1);
                return (hi.Item2 + (lo.Item2 - hi.Item2) * between,
                    hi.Item3 + (lo.Item3 - hi.Item3) * between,
                    hi.Item4 + (lo.Item4 - hi.Item4) * between);
            }
        }
        // Outside the range, including slot above 1, the last keyframe's values apply, not the
        // nearest one.
        return keys[^1].Item2 is var scale ? (scale, keys[^1].Item3, keys[^1].Item4) : default;
    }
}
