namespace Needle.Lyrics;

/// <summary>
/// Built-in synthetic song used by the standalone simulator.
/// The clock repeats forever so every screenshot is reproducible.
/// </summary>
public static class WordDemo
{
    public const double Length = 14;

    /// <summary>
    /// Seconds since a fixed UTC instant, wrapped into [0, Length). Times before that instant give
    /// a negative remainder, since % keeps the sign of the dividend.
    /// </summary>
    public static double Position(DateTimeOffset date) =>
        (date - new DateTimeOffset(2001, 1, 1, 0, 0, 0, TimeSpan.Zero)).TotalSeconds % Length;

    public static readonly IReadOnlyList<LyricLine> Lines = new[]
    {
        new LyricLine(0, 0.4, "Turn the lights down low"),
        new LyricLine(1, 3.7, "Let the needle find the song"),
        new LyricLine(2, 7.1, "Every word arrives on time"),
        new LyricLine(3, 10.5, "Stay until the morning")
    };

    /// <summary>
    /// Must stay after Lines: static fields initialize in textual order, so moving this above would
    /// pass null to WordTiming.Words.
    /// </summary>
    public static readonly IReadOnlyList<LyricWord> Words = WordTiming.Words(Lines);
}
