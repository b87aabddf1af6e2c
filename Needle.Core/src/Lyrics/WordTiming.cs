using System.Text;

namespace Needle.Lyrics;

/// <summary>
/// Lines with a negative time are left out, and each kept line's words fill the time up to the next
/// kept line.
/// </summary>
public static class WordTiming
{
    // The assumed tempo: word entrances are spread over the time between the
    // line timestamps at this many seconds per unit of weight.
    private const double SecondsPerBeat = 0.62;

    /// Every word of the timed lines, spread over its line's time by weight.
    public static List<LyricWord> Words(IReadOnlyList<LyricLine> lines)
    {
        // Only lines with a time of zero or more take part; untimed lines get no words and do not
        // split their neighbours' spans.
        var timed = lines.Where(l => l.Time >= 0).ToList();
        var result = new List<LyricWord>();
        for (int i = 0; i < timed.Count; i++)
        {
            var line = timed[i];
            var parts = Tokens(line.Text);
            // A line that yields no tokens adds nothing, but its time still ends the span of the
            // line before it.
            if (parts.Count == 0) continue;
            var weights = parts.Select((p, j) => Weight(p, j == parts.Count - 1)).ToList();
            double total = weights.Sum();
            // The last line has no next timestamp, so it takes the tempo's length: weights of 3.0
            // give 3.0 * 0.62 = 1.86 seconds.
            double span = i + 1 < timed.Count ? timed[i + 1].Time - line.Time : total * SecondsPerBeat;
            // Lines 50 ms or less apart, or out of order, are skipped so that no word gets a zero
            // or negative length.
            if (span <= 0.05) continue;
            // Words fill at most 94% of the gap and never run slower than the tempo: a 10 s gap
            // with weight 4 lasts 4 * 0.62 = 2.48 s.
            double bars = Math.Min(span * 0.94, total * SecondsPerBeat);
            double at = line.Time;
            for (int j = 0; j < parts.Count; j++)
            {
                double len = bars * weights[j] / total;
                // The word's number is its place in the whole result, so numbers stay dense across
                // skipped lines.
                result.Add(new LyricWord(result.Count, line.Id, parts[j], at, at + len));
                at += len;
            }
        }
        return result;
    }

    // Brackets are stripped from every token; symbol-only tokens are dropped.
    public static List<string> Tokens(string text)
    {
        var tokens = new List<string>();
        foreach (var word in SplitWhitespace(text))
        {
            // Brackets are removed per text element, so a combining mark is never split from its
            // base.
            string stripped = string.Concat(Characters(word).Where(c => !"()[]{}".Contains(c)));
            // Without letters or digits the token is lone symbols.
            bool symbolOnly = !Characters(stripped).Any(c => IsLetter(c) || IsNumber(c));
            if (symbolOnly)
            {
                if (stripped == "&") tokens.Add("&"); // too common to drop
                continue;
            }
            // Words in an unspaced script are cut per character; symbols join
            // the piece before them.
            if (!stripped.EnumerateRunes().Any(IsUnspaced))
            {
                // A token with no kana or ideograph stays whole, punctuation included.
                tokens.Add(stripped);
                continue;
            }
            // Letters and digits start a new token; any other mark is appended to the last token,
            // or starts one when the list is empty.
            foreach (var c in Characters(stripped))
                if (IsLetter(c) || IsNumber(c) || tokens.Count == 0) tokens.Add(c);
                else tokens[^1] += c;
        }
        return tokens;
    }

    /// <summary>
    /// Japanese kana and Chinese ideographs take no spaces, so a word holding
    /// them is cut per character.
    /// </summary>
    private static bool IsUnspaced(Rune r) => IsIdeographic(r.Value) || r.Value is >= 0x3040 and <= 0x30FF;

    // The ideographic blocks: CJK and compatibility ideographs, the
    // ideographic marks and numbers, and the supplementary-plane ideographs.
    private static bool IsIdeographic(int v) => v is 0x3006 or 0x3007
        || (v >= 0x3021 && v <= 0x3029)
        || (v >= 0x3038 && v <= 0x303A)
        || (v >= 0x3400 && v <= 0x4DBF)
        || (v >= 0x4E00 && v <= 0x9FFF)
        || (v >= 0xF900 && v <= 0xFAFF)
        || v == 0x16FE4
        || (v >= 0x17000 && v <= 0x18CD5)
        || (v >= 0x18D00 && v <= 0x18D08)
        || (v >= 0x1B170 && v <= 0x1B2FB)
        || (v >= 0x20000 && v <= 0x2FA1F)
        || (v >= 0x30000 && v <= 0x323AF);

    // Light words shorten a little relative to their syllables; other words
    // scale by 1.
    private static readonly HashSet<string> Light = new()
    { "a", "an", "the", "of", "to", "in", "on", "at", "and", "or", "but", "for", "is", "it", "i", "im", "my", "me", "we", "you", "your", "youre" };

    // A word's length: its syllables, a little shrunk for Light words, plus
    // 0.35, clause punctuation and the end of a line.
    internal static double Weight(string word, bool last)
    {
        string letters = Letters(Lower(word));
        double relStrength = Syllables(word) * (Light.Contains(letters) ? 0.6 : 1.0);
        string? lastElement = Characters(word).LastOrDefault();
        // Only the token's final text element counts as clause punctuation.
        double punct = lastElement != null && ",;:.!?…".Contains(lastElement) ? 0.5 : 0;
        return relStrength + 0.35 + punct + (last ? 0.6 : 0);
    }

    // Counts the vowel runs of the letters; a word without vowels counts each
    // character in ideographic scripts and one per three letters otherwise;
    // ending in silent `e` costs one, never below one.
    public static int Syllables(string word)
    {
        string w = Letters(Lower(word));
        var chars = Characters(w).ToList();
        // A token with no letters at all, such as "42", counts as two syllables.
        if (chars.Count == 0) return 2;
        if (!chars.Any(Vowels.Contains))
            return w.EnumerateRunes().Any(r => r.Value > 0x2E80) ? chars.Count : Math.Max(1, chars.Count / 3);
        int syllables = 0;
        bool inVowel = false;
        foreach (var c in chars)
        {
            bool isVowel = Vowels.Contains(c);
            if (isVowel && !inVowel) syllables++;
            inVowel = isVowel;
        }
        // A final "e" drops a syllable ("make" 2 -> 1), but not after "l" ("table" stays 2) nor
        // when it is the only one.
        if (w.EndsWith('e') && !w.EndsWith("le", StringComparison.Ordinal) && syllables > 1) syllables--;
        return Math.Max(syllables, 1);
    }

    public static IEnumerable<string> Characters(string s)
    {
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        while (e.MoveNext()) yield return (string)e.Current;
    }

    internal static bool IsLetter(string character) => Rune.TryGetRuneAt(character, 0, out var r) && Rune.IsLetter(r);
    internal static bool IsNumber(string character) => Rune.TryGetRuneAt(character, 0, out var r) && Rune.IsNumber(r);
    internal static string Letters(string s) => string.Concat(Characters(s).Where(IsLetter));
    // Case is folded with the invariant culture before counting.
    internal static string Lower(string s) => s.ToLowerInvariant();

    // The set holds whole text elements, so membership is never decided unit
    // by unit.
    private static readonly HashSet<string> Vowels = new(Characters("aeiouyàáâäãåèéêëìíîïòóôöõùúûüýÿæœаеёиоуыэюяіїє"));

    // Tokens are grapheme clusters; whitespace is Unicode White_Space.
    private static IEnumerable<string> SplitWhitespace(string s)
    {
        var word = new StringBuilder();
        foreach (var c in Characters(s))
        {
            // A text element counts as whitespace by its first rune alone.
            if (Rune.TryGetRuneAt(c, 0, out var r) && Rune.IsWhiteSpace(r))
            {
                if (word.Length > 0) { yield return word.ToString(); word.Clear(); }
            }
            else word.Append(c);
        }
        if (word.Length > 0) yield return word.ToString();
    }
}
