namespace Needle.Lyrics;

/// <summary>
/// Where playback stands among the timed words: the current word, the
/// scroll position towards it, and how visible each word is around pauses.
/// </summary>
public sealed class WordClock
{
    // A gap between words longer than this fades the words around it.
    private const double LongPause = 1.8;
    // The longest time the scroll takes to land on a word.
    private const double Move = 0.2;

    public IReadOnlyList<LyricWord> Words { get; }
    public double Position { get; }
    public int Index { get; }
    public double Scroll { get; }

    // Eases from 0 to 1, overshooting slightly before it settles.
    private static double Landing(double t)
    {
        double u = t - 1;
        return 1 + 2 * u * u * u + u * u;
    }

    /// <summary>
    /// Words must be sorted by Start for the binary search to hold.
    /// </summary>
    public WordClock(IReadOnlyList<LyricWord> words, double position)
    {
        Words = words;
        Position = position;
        int lo = 0;
        int hi = words.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            // Finds the first word starting after the position, so Index is the last word started;
            // ties go to the later word.
            if (words[mid].Start <= position) lo = mid + 1;
            else hi = mid;
        }
        Index = lo - 1;
        if (Index < 0)
        {
            // Before the first word the scroll sits one place before word 0.
            Scroll = -1;
            return;
        }
        var word = words[Index];
        // The scroll lands within 0.2 s, or within the word's own length when shorter, but never
        // faster than 50 ms.
        double t = Math.Min((position - word.Start) / Math.Min(Move, Math.Max(word.End - word.Start, 0.05)), 1);
        // Landing gives 0 at t = 0 and 1 at t = 1, so the scroll moves from the previous word to
        // this one.
        Scroll = Index - 1 + Landing(t);
    }

    private double PauseBefore(int j) => j <= 0 ? double.PositiveInfinity : Words[j].Start - Words[j - 1].End;

    private static double Clamp(double x) => Math.Min(Math.Max(x, 0), 1);

    /// How visible word <paramref name="j"/> is, from 0 to 1.
    public double Shown(int j)
    {
        if (j < 0 || j >= Words.Count) return 0;
        if (j == Index)
        {
            bool pauseAfter = j + 1 == Words.Count || PauseBefore(j + 1) > LongPause;
            if (!pauseAfter) return 1;
            // Before a long pause the current word starts fading 0.7 s after it ends and is gone
            // 0.35 s later.
            return 1 - Clamp((Position - Words[j].End - 0.7) / 0.35);
        }
        if (j > Index)
        {
            if (!(PauseBefore(j) > LongPause)) return 1;
            // A word after a long pause fades in over 0.3 s, starting 0.45 s before it begins.
            return Clamp((Position - Words[j].Start + 0.45) / 0.3);
        }
        // Once a word after a long pause is current, the word before it stays hidden.
        return Index < Words.Count && PauseBefore(Index) > LongPause && j == Index - 1 ? 0 : 1;
    }

    /// The time since the current word began, 0 before the first.
    public double SinceStart => Index < 0 ? 0 : Position - Words[Index].Start;

    /// The range of words, end exclusive, on the same line as word <paramref name="i"/>.
    public (int, int) LineOf(int i)
    {
        int start = i;
        int end = i + 1;
        while (start > 0 && Words[start - 1].Line == Words[i].Line) start--;
        while (end < Words.Count && Words[end].Line == Words[i].Line) end++;
        return (start, end);
    }
}
