using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text;

namespace Needle.Lyrics;

/// <summary>
/// The motion and layout of a line-by-line lyric card: when each line turns over, how the scroll
/// eases onto it, how a word lights up as it is sung, and how a line is broken into rows.
/// </summary>
public sealed class LinesKaraoke
{
    readonly double[] turns;
    readonly int[] lineOfWord;

    /// <summary>A silence longer than this is judged a held moment, like a chorus or a drop.</summary>
    public const double LongGap = 3;
    /// <summary>How far ahead of a held line it turns over (seconds).</summary>
    public const double EarlyTurn = 1.1;
    /// <summary>How far ahead of any other line it turns over, at most (seconds).</summary>
    public const double Anticipation = 0.2;
    public const double Response = 0.62;
    /// <summary>The scroll spring's damping ratio: the higher, the less it overshoots; 1 has none.</summary>
    public const double Damping = 0.78;
    /// <summary>How much later a line below the scroll sees it, in seconds per line.</summary>
    public const double Follow = 0.045;
    public const double GlideSeconds = 0.9;

    /// <summary>How long a word takes to come alive (seconds).</summary>
    public const double Attack = 0.16;
    /// <summary>How long a word takes to go dead (seconds).</summary>
    public const double Release = 0.5;

    public const float Swell = 0.055f;
    /// <summary>How far off the baseline a lit word rides (a fraction of its height).</summary>
    public const float Rise = 0.045f;

    /// <summary>A word held longer than this reads as sustained.</summary>
    public const double LongNote = 0.6;
    /// <summary>Extra swell for an extended word (same unit scale as <see cref="Swell"/>).</summary>
    public const float LongSwell = 0.035f;

    static int keptNext;
    static readonly LinesKaraoke[] kept = new LinesKaraoke[3];

    /// <summary>The karaoke for a word list; the last three lists asked for are kept, so each frame reuses its own.</summary>
    public static LinesKaraoke Of(IReadOnlyList<LyricWord> words)
    {
        lock (kept)
        {
            foreach (var k in kept)
                if (k is not null && ReferenceEquals(k.Words, words)) return k;
            var made = new LinesKaraoke(words);
            kept[keptNext] = made;
            keptNext = (keptNext + 1) % kept.Length;
            return made;
        }
    }

    /// <summary>The line a word belongs to; 0 for a word out of range.</summary>
    public int LineOf(int word) =>
        word < 0 || word >= lineOfWord.Length ? 0 : lineOfWord[word];

    /// <summary>When a line turns over, for a line index clamped to the lines there are.</summary>
    public double TurnOf(int k) => turns[Math.Clamp(k, 0, turns.Length - 1)];

    /// <summary>The last line to have turned over at this position.</summary>
    public int Target(double position)
    {
        var lo = 0;
        var hi = turns.Length;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (turns[mid] <= position) lo = mid + 1;
            else hi = mid;
        }
        // lo counts the turns at or before the position. Because turns[0] is negative infinity, lo
        // is at least 1 whenever there are lines; the Max only matters when there are none.
        return Math.Max(lo - 1, 0);
    }

    /// <summary>
    /// How many lines the page has scrolled by at this position: each turn adds one, eased in by
    /// <see cref="Step"/>. Only the last few turns are summed; the ones before have settled.
    /// </summary>
    public double Scroll(double position)
    {
        // With one line or none there is nothing to scroll to, and turns may be empty.
        if (turns.Length <= 1) return 0;

        var target = Target(position);
        // Only the last eight turns are summed. Every turn before them counts as a full line,
        // which is why the sum starts at score - 1. Line 0 is never summed, since its turn is
        // negative infinity. For target 10: score is 3, the sum starts at 2 for turns 1 and 2,
        // then adds Step for turns 3 to 10.
        var score = Math.Max(1, target - 7);
        var scrolled = (double)(score - 1);
        for (var k = score; k <= target; k++)
            scrolled += Step(position - turns[k]);
        return scrolled;
    }

    /// <summary>
    /// The scroll as a given line feels it: a line below the scroll sees it a little late,
    /// <see cref="Follow"/> seconds for each line it stands below, up to three.
    /// </summary>
    public double ScrollFor(int line, double position)
    {
        var scrolled = Scroll(position);
        var below = Math.Clamp(line - scrolled, 0, 3);
        // A line at or above the scroll feels it at once. One further down lags by at most three
        // lines, which is 0.135 s.
        return below <= 0 ? scrolled : Scroll(position - Follow * below);
    }

    /// <summary>A damped spring's step response: how far one turn has carried the scroll, t seconds after it.</summary>
    public static double Step(double t)
    {
        // Written as !(t > 0) so that NaN and negative infinity also give 0. The first line's turn
        // makes the latter arise.
        if (!(t > 0)) return 0;
        var omega = 10.134169850289656;
        var decay = Damping * omega;
        var ring = omega * Math.Sqrt(1 - Damping * Damping);
        // Past this point the envelope is below e^-40, so the step is returned as exactly 1 and
        // the oscillating tail is skipped.
        if (decay * t > 40) return 1;
        // This is the underdamped form; it holds because Damping is below 1, which keeps the
        // square root real.
        return 1 - Math.Exp(-decay * t) * (Math.Cos(ring * t) + decay / ring * Math.Sin(ring * t));
    }

    public IReadOnlyList<LyricWord> Words { get; }
    public IReadOnlyList<(int Start, int End)> Lines { get; }

    LinesKaraoke(IReadOnlyList<LyricWord> words)
    {
        Words = words;
        var lines = new List<(int Start, int End)>();
        lineOfWord = new int[words.Count];
        // A line is a run of consecutive words sharing a Line value. The same value appearing
        // again after a different one starts a new line.
        for (var start = 0; start < words.Count;)
        {
            var end = start + 1;
            while (end < words.Count && words[end].Line == words[start].Line)
                end++;
            for (var k = start; k < end; k++)
                lineOfWord[k] = lines.Count;
            lines.Add((start, end));
            start = end;
        }
        Lines = lines;

        // each line turns over a little before its first word — by half the silence before it,
        // up to the anticipation, or by the early turn after a long silence — and always after
        // the line ahead of it has turned
        turns = new double[lines.Count];
        for (var k = 0; k < lines.Count; k++)
        {
            var onset = words[lines[k].Start].Start;
            if (k == 0)
            {
                // The first line counts as turned from the very start, so Target never reports a
                // line before it.
                turns[k] = double.NegativeInfinity;
                continue;
            }
            var previous = words[lines[k - 1].End - 1].End;
            var gap = onset - previous;
            // With a 0.3 s gap the line turns 0.15 s before its onset. With a 1 s gap the lead is
            // capped at 0.2 s, and with a 3 s gap or more it is 1.1 s. A negative gap (overlapping
            // words) clamps to a lead of zero.
            var lead = gap >= LongGap ? onset - EarlyTurn : onset - Math.Clamp(gap * 0.5, 0, Anticipation);
            // Each turn comes at least 0.05 s after the one before, so turns strictly increase;
            // Target's binary search depends on that.
            turns[k] = Math.Max(lead, turns[k - 1] + 0.05);
        }
    }

    /// <summary>How a word grows as it is sung over.</summary>
    public static double Fill(LyricWord w, double position) =>
        Math.Clamp((position - w.Start) / Math.Max(w.End - w.Start, 0.08), 0, 1);

    /// <summary>
    /// What a word is doing under the voice, as its scale and how far off the baseline it rides:
    /// a quick attack that overshoots a little, held while the word sounds, then eased out. A
    /// long-held word also rises as it is sung, the more the longer it lasts.
    /// </summary>
    public static (double scale, double rise) Lift(LyricWord w, double position)
    {
        var since = position - w.Start;
        if (since <= 0) return (0, 0);

        const double releaseDuration = 0.5;
        var duration = Math.Max(w.End - w.Start, 0.08);
        var attack = Math.Clamp(since / Attack, 0, 1);
        // Reaches exactly 1 when the attack completes. The sine term lifts it above 1 partway
        // through, for example about 1.07 at attack 0.7.
        var swell = 1 - Math.Pow(1 - attack, 3) + 0.12 * Math.Sin(attack * Math.PI);
        // The release begins at the word's end or when its attack completes, whichever is later,
        // so a very short word still finishes its attack.
        var released = Math.Clamp((position - Math.Max(w.End, w.Start + Attack)) / releaseDuration, 0, 1);
        // Smoothstep, so the fade starts and ends with zero slope.
        released = released * released * (3 - 2 * released);
        var scale = swell * (1 - released);

        var rise = 0.0;
        if (duration > LongNote)
        {
            var held = Math.Clamp(since / duration, 0, 1);
            // Ramps from 0 at LongNote to 1 for a word of 1.4 s or longer. A 1 s word gets 0.5.
            var settle = Math.Clamp((duration - LongNote) / 0.8, 0, 1);
            rise = (1 - (1 - held) * (1 - held)) * settle * (1 - released);
        }
        return (scale, rise);
    }

    /// <summary>
    /// Whether the card is still in motion at this position: a turn still gliding, or one of the
    /// last two words begun still sounding or fading out.
    /// </summary>
    public bool Moving(double position)
    {
        if (Words.Count == 0) return false;
        var target = Target(position);
        if (target > 0 && position - turns[target] < 1.035) return true;
        var lo = 0;
        var hi = Words.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (Words[mid].Start <= position) lo = mid + 1;
            else hi = mid;
        }
        var up = lo - 1;
        // Only the last two words to have begun are checked; up is -1 when no word has begun, and
        // the loop then runs no times.
        for (var k = up; k >= Math.Max(up - 1, 0); k--)
            if (position < Math.Max(Words[k].End, Words[k].Start + Attack) + 0.5)
                return true;
        return false;
    }

    /// <summary>How a row looks at this distance from the line being sung.</summary>
    public static Look Stage(double slot) => Between(StageStops, slot);

    /// <summary>The column counterpart to <see cref="Stage"/>.</summary>
    public static Look Column(double slot) => Between(ColumnStops, slot);

    // the stop walk, interpolated
    static Look Between((double, Look)[] stops, double slot)
    {
        // Stops must be in ascending order of slot. A slot outside their range takes the nearest
        // end stop unchanged.
        if (slot <= stops[0].Item1)
            return stops[0].Item2;
        for (var i = 0; i + 1 < stops.Length; i++)
        {
            var (a, at) = stops[i];
            var (b, bt) = stops[i + 1];
            if (slot <= b)
            {
                var f = (float)((slot - a) / (b - a));
                return new Look(
                    at.Scale + (bt.Scale - at.Scale) * f,
                    at.Lit + (bt.Lit - at.Lit) * f,
                    at.Dim + (bt.Dim - at.Dim) * f,
                    at.Past + (bt.Past - at.Past) * f);
            }
        }
        return stops[stops.Length - 1].Item2;
    }

    /// <summary>This line broken into rows, with a place and a way of reading for each word.</summary>
    /// <remarks>
    /// <para>
    /// Words are set in order, wrapping to the row below when the next one would not fit; the
    /// measure is then narrowed as far as it goes without adding a row, so the rows come out even.
    /// Each row is laid out in reading order, centred, or from the left for a column.
    /// </para>
    /// <para>
    /// <paramref name="room"/> is the width one row is allowed. A word wider than that widens the
    /// measure to it, and <see cref="LineSet.Fit"/> gives the scale that brings it back to the room.
    /// </para>
    /// </remarks>
    public static LineSet SetLine(IReadOnlyList<string> words, IReadOnlyList<float> widths,
        float space, float room, bool column)
    {
        var widest = 0f;
        var width = new float[words.Count];
        var close = new bool[words.Count];
        var way = new Way[words.Count];
        for (var k = 0; k < words.Count; k++)
        {
            width[k] = widths[k];
            widest = MathF.Max(widest, width[k]);
            close[k] = Close(words[k]);
            way[k] = WayOf(words[k]);
        }
        // a word wider than the room widens the measure to it, and the line is scaled to fit
        var within = widest > room ? room / widest : 1f;
        // When the widest word overruns the room, the measure becomes that word's width. For room
        // 300 and widest 400: within is 0.75 and limit is 400.
        var limit = room / within;
        var rows = Wrap(limit, null);
        if (rows > 1)
        {
            // the narrowest measure, no narrower than the widest word, that keeps the same rows
            var a = widest;
            var b = limit;
            // Fourteen halvings narrow the range to 1/16384 of its start. b always stays a width
            // that keeps the row count.
            for (var k = 0; k < 14; k++)
            {
                var mid = (a + b) / 2;
                if (Wrap(mid, null) <= rows) b = mid;
                else a = mid;
            }
            limit = b;
        }
        var row = new int[words.Count];
        // Wrapped again at the chosen measure to record each word's row.
        rows = Wrap(limit, row);
        var level = Levels(way);
        var placed = new float[words.Count];
        var sittings = new int[words.Count];
        for (var start = 0; start < words.Count;)
        {
            var end = start + 1;
            while (end < words.Count && row[end] == row[start])
                end++;
            // sittings[start..end) receives this row's word indices in visual order, left to
            // right.
            ReadingOrder(level, start, end, sittings);
            var total = 0f;
            for (var j = start; j < end; j++)
                total += width[sittings[j]] + (j > start ? Spacing(sittings[j - 1], sittings[j]) : 0f);
            // a column starts each row at its left bound; otherwise the row is centred
            var origin = column ? 0 : -total / 2;
            for (var j = start; j < end; j++)
            {
                var i = sittings[j];
                if (j > start) origin += Spacing(sittings[j - 1], i);
                // placed holds each word's centre, indexed by the word's own position, not its
                // visual slot.
                placed[i] = origin + width[i] / 2;
                origin += width[i];
            }
            start = end;
        }
        // a right-to-left word runs backward; a word at an odd level is marked where the line,
        // or the neighbour on that side, runs right to left
        var backward = new bool[words.Count];
        for (var i = 0; i < words.Count; i++)
            backward[i] = way[i] == Way.Right;
        var right = LineWay(way) == Way.Right;
        var marked = new string[words.Count];
        for (var i = 0; i < words.Count; i++)
        {
            // below and above tell Marked whether the side before or after the word reads right to
            // left.
            var below = right || (i > 0 && level[i - 1] % 2 == 1);
            var above = right || (i < words.Count - 1 && level[i + 1] % 2 == 1);
            marked[i] = Marked(words[i], level[i], below, above);
        }
        return new LineSet(placed, width, row, rows, within, backward, marked);

        // two close words sit CloseGap apart; any other pair a space
        float Spacing(int a, int b) => close[a] && close[b] ? CloseGap : space;

        int Wrap(float within, int[] into)
        {
            var rows = 0;
            var bound = 0;
            var at = 0f;
            for (var k = 0; k < words.Count; k++)
            {
                // each word after the first on a row adds its gap and width; one that would
                // overrun the measure starts a new row
                var next = k == bound ? width[k] : at + Spacing(k - 1, k) + width[k];
                // The 0.001 slack stops rounding at exactly the measure from forcing a wrap. The
                // first word on a row is never moved down, even if it alone overruns.
                if (k > bound && next > within + 0.001f) { rows++; bound = k; at = width[k]; }
                else at = next;
                if (into != null) into[k] = rows;
            }
            return rows + 1;
        }
    }

    /// <summary>
    /// Where the words of each row move when they grow by <paramref name="grow"/> (a fraction of
    /// their width). In a centred row each word is pushed aside by half of what every other word
    /// gains. In a column the growth is held within <paramref name="limit"/>, each word is pushed
    /// on by what grows before it, and the gaps close up where the row would still overrun.
    /// </summary>
    public static void Part(LineSet set, Span<float> grow, bool column, float limit, Span<float> shift)
    {
        var items = set.X;
        var on = set.Width;
        var n = items.Length;
        for (int start = 0, end; start < n; start = end)
        {
            end = start + 1;
            while (end < n && set.Row[end] == set.Row[start])
                end++;

            if (!column)
            {
                // a centred row: every other word's growth pushes this one away by half of it
                for (var i = start; i < end; i++)
                {
                    var handed = 0f;
                    for (var j = start; j < end; j++)
                    {
                        var grown = grow[j] * on[j];
                        if (j != i && grown != 0)
                            handed += items[j] < items[i] ? grown / 2 : -grown / 2;
                    }
                    shift[i] = handed;
                }
                continue;
            }

            var oldest = float.PositiveInfinity;
            var newest = float.NegativeInfinity;
            var text = 0f;
            var claim = 0f;
            for (var i = start; i < end; i++)
            {
                oldest = MathF.Min(oldest, items[i] - on[i] / 2);
                newest = MathF.Max(newest, items[i] + on[i] / 2);
                text += on[i];
                claim += grow[i] * on[i];
            }
            var gaps = MathF.Max(newest - oldest - text, 0);
            // Room for growth is the space right of the row up to the limit, plus up to half the
            // gaps between words.
            var free = MathF.Max(limit - newest, 0) + gaps / 2;
            if (claim > free)
            {
                // When the growth wanted exceeds the room, every word's growth is scaled down by
                // the same factor. This writes through into grow.
                var fit = free / claim;
                for (var i = start; i < end; i++)
                    grow[i] *= fit;
                claim = free;
            }
            var over = newest + claim - limit;
            // The fraction of the gaps to close so the grown row ends at the limit, never more
            // than half.
            var span = over > 0 && gaps > 0 ? MathF.Min(over / gaps, 0.5f) : 0f;
            for (var i = start; i < end; i++)
            {
                var before = 0f;
                var slack = 0f;
                for (var j = start; j < end; j++)
                    if (items[j] < items[i])
                    {
                        before += grow[j] * on[j];
                        slack += on[j];
                    }
                // The gap space lying before this word; closing the span fraction of it pulls the
                // word back.
                var weight = MathF.Max(items[i] - on[i] / 2 - oldest - slack, 0);
                shift[i] = before + grow[i] * on[i] / 2 - span * weight;
            }
        }
    }

    /// <summary>
    /// Whether text is one or two CJK characters — kana, ideographs or full-width forms — which
    /// are set without a space between them.
    /// </summary>
    public static bool Close(string text)
    {
        if (text.Length == 0) return false;
        var symbols = 0;
        foreach (var r in text.EnumerateRunes())
        {
            // Three or more runes are never close, whatever they are.
            if (++symbols > 2) return false;
            var v = r.Value;
            // Ranges for CJK punctuation and kana, unified ideographs with extension A,
            // compatibility ideographs, full-width forms, and the supplementary ideograph planes.
            var joined = v is >= 0x3000 and <= 0x30FF or >= 0x3400 and <= 0x9FFF or >= 0xF900 and <= 0xFAFF
                or >= 0xFF00 and <= 0xFFEF or >= 0x20000 and <= 0x323AF;
            if (!joined) return false;
        }
        return true;
    }

    /// <summary>A word's direction, from its first strong letter; a word with digits and no letters is a number.</summary>
    static Way WayOf(string text)
    {
        var number = false;
        foreach (var r in text.EnumerateRunes())
        {
            // Checked before RightToLeft because these code points lie inside its range, yet must
            // not make the word strong.
            if (WeakArabic(r.Value))
                number |= Rune.IsDigit(r);
            else if (RightToLeft(r.Value))
                return Way.Right;
            else if (Rune.IsLetter(r))
                return Way.Left;
            else
                number |= Rune.IsDigit(r);
        }
        return number ? Way.Number : Way.None;
    }

    static bool RightToLeft(int v) =>
        v is >= 0x0590 and <= 0x08FF or >= 0xFB1D and <= 0xFDFF or >= 0xFE70 and <= 0xFEFF
            or >= 0x10800 and <= 0x10FFF or >= 0x1E800 and <= 0x1EFFF;

    /// <summary>Arabic digits and the number signs and separators that go with them, which take no direction of their own.</summary>
    static bool WeakArabic(int v) =>
        v is >= 0x0600 and <= 0x0605 or 0x060C or >= 0x0660 and <= 0x066C or 0x06DD
            or >= 0x06F0 and <= 0x06F9 or 0x08E2;

    /// <summary>
    /// A word at an odd (right-to-left) level, with a right-to-left mark beside a leading or
    /// trailing sign on a side that runs right to left, so the sign stays on its side.
    /// </summary>
    static string Marked(string word, int level, bool before, bool after)
    {
        static bool Sign(Rune r) => Rune.IsPunctuation(r) || Rune.IsSymbol(r);
        if (level % 2 == 0 || word.Length == 0)
            return word;
        var prefix = before && Rune.DecodeFromUtf16(word.AsSpan(), out var first, out _) == OperationStatus.Done && Sign(first);
        var suffix = after && Rune.DecodeLastFromUtf16(word.AsSpan(), out var last, out _) == OperationStatus.Done && Sign(last);
        // a word that starts with a digit and ends with a sign is marked at both ends
        if (suffix && !prefix && Rune.DecodeFromUtf16(word.AsSpan(), out var head, out _) == OperationStatus.Done
            && Rune.IsDigit(head))
            prefix = true;
        return (prefix ? RightToLeftMark : "") + word + (suffix ? RightToLeftMark : "");
    }

    const string RightToLeftMark = "\u200f";

    /// <summary>
    /// A simplified reading level for each word: a number takes the direction of the strong word
    /// before it, a neutral word that of its neighbours when both agree and otherwise the line's.
    /// Right-to-left words are at level 1; left-to-right words at 0 in a left-to-right line and
    /// 2 in a right-to-left one.
    /// </summary>
    static int[] Levels(Way[] way)
    {
        var n = way.Length;
        var line = LineWay(way);
        var resolved = new Way[n];
        var last = line;
        for (var i = 0; i < n; i++)
        {
            if (way[i] is Way.Left or Way.Right)
                last = way[i];
            // A number takes the last strong direction before it, or the line's direction if none
            // comes before it.
            resolved[i] = way[i] == Way.None ? Way.None : way[i] == Way.Number ? last : way[i];
        }
        for (var i = 0; i < n; i++)
        {
            if (resolved[i] != Way.None) continue;
            var first = line;
            var second = line;
            for (var j = i - 1; j >= 0; j--)
                if (resolved[j] != Way.None) { first = resolved[j]; break; }
            for (var j = i + 1; j < n; j++)
                if (resolved[j] != Way.None) { second = resolved[j]; break; }
            // A neutral word with no strong word on one side compares against the line's direction
            // for that side.
            resolved[i] = first == second ? first : line;
        }
        var level = new int[n];
        for (var i = 0; i < n; i++)
            level[i] = line == Way.Left
                ? resolved[i] == Way.Right ? 1 : 0
                : resolved[i] == Way.Right ? 1 : 2;
        return level;
    }

    static Way LineWay(Way[] way)
    {
        foreach (var w in way)
            if (w is Way.Left or Way.Right)
                return w;
        // A line without any strong word is treated as left to right.
        return Way.Left;
    }

    /// <summary>
    /// A row's words in reading order: from the highest level down, every maximal run at or above
    /// that level is reversed.
    /// </summary>
    static void ReadingOrder(int[] level, int from, int to, int[] order)
    {
        var top = 0;
        for (var i = from; i < to; i++)
        {
            order[i] = i;
            top = Math.Max(top, level[i]);
        }
        // Runs are reversed from the highest level down to 1. A run at level 2 is therefore
        // flipped twice, and level-1 runs once.
        for (var wanted = top; wanted >= 1; wanted--)
        {
            var at = from;
            while (at < to)
            {
                if (level[order[at]] < wanted)
                {
                    at++;
                    continue;
                }
                var end = at;
                while (end < to && level[order[end]] >= wanted) end++;
                Array.Reverse(order, at, end - at);
                at = end;
            }
        }
    }

    /// <summary>A word's writing direction.</summary>
    enum Way : byte { None, Left, Right, Number }

    /// <summary>How a row is drawn at a distance from the active line: its scale, how bright its lit and unlit words are, and how far it reads as past.</summary>
    public readonly record struct Look(float Scale, float Lit, float Dim, float Past);

    /// <summary>
    /// A line as <see cref="SetLine"/> set it: each word's centre, width and row, how many rows
    /// there are, the scale that fits the widest word to the room, which words run backward, and
    /// each word's text with its marks.
    /// </summary>
    public sealed record LineSet(float[] X, float[] Width, int[] Row, int Rows, float Fit,
        bool[] Backward, string[] Text);

    /// <summary>The gap between two adjacent close words, in place of a space.</summary>
    public const float CloseGap = 0.04f;

    /// <summary>
    /// These match the first and last slots of StageStops; a slot beyond them looks the same as the
    /// end stop.
    /// </summary>
    public const double StageFirst = -3,
        StageLast = 4;

    /// <summary>
    /// These match the first and last slots of ColumnStops.
    /// </summary>
    public const double ColumnFirst = -5,
        ColumnLast = 6;

    static readonly (double, Look)[] StageStops =
    {
        (-3, new Look(0.80f, 0.00f, 0.00f, 1)),
        (-2, new Look(0.80f, 0.10f, 0.10f, 1)),
        (-1, new Look(0.84f, 0.28f, 0.28f, 1)),
        (0, new Look(1.00f, 1.00f, 0.40f, 0)),
        (1, new Look(0.86f, 0.42f, 0.42f, 0)),
        (2, new Look(0.84f, 0.25f, 0.25f, 0)),
        (3, new Look(0.82f, 0.10f, 0.10f, 0)),
        (4, new Look(0.80f, 0.00f, 0.00f, 0)),
    };

    static readonly (double, Look)[] ColumnStops =
    {
        (-5, new Look(0.92f, 0.30f, 0.30f, 1)),
        (-1, new Look(0.92f, 0.30f, 0.30f, 1)),
        (0, new Look(1.00f, 1.00f, 0.50f, 0)),
        (1, new Look(0.92f, 0.50f, 0.50f, 0)),
        (6, new Look(0.92f, 0.50f, 0.50f, 0)),
    };
}
