using System;
using System.Collections.Generic;
using System.Linq;

namespace Needle.Desktop;

/// <summary>One lyric line; Time is seconds into the song.</summary>
public sealed record SceneLyricLine(int Id, double Time, string Text);

/// <summary>The lyric sheet behind the Aura lyrics scene look.</summary>
/// <param name="Status">What the words are.</param>
/// <param name="Lines">The sheet, in order.</param>
public sealed record SceneLyrics(SceneLyricsStatus Status, IReadOnlyList<SceneLyricLine> Lines)
{
    /// <summary>No sheet.</summary>
    public static readonly SceneLyrics None = new(SceneLyricsStatus.None, Array.Empty<SceneLyricLine>());

    /// <summary>Sixteen fixed lines, four seconds apart, around <paramref name="now"/>.</summary>
    public static SceneLyrics Placeholder(double now) => new(SceneLyricsStatus.Synced,
        Enumerable.Range(0, 16).Select(i => new SceneLyricLine(i, now + (i - 4) * 4, $"Placeholder lyric line {i + 1}")).ToList());

    /// <summary>Message key for the words this sheet means, if any.</summary>
    public string? MessageKey => Status switch
    {
        SceneLyricsStatus.Instrumental => "Lyrics.Instrumental",
        SceneLyricsStatus.None or SceneLyricsStatus.NotFound => "Lyrics.NoLyrics",
        SceneLyricsStatus.Unavailable => "Lyrics.Unavailable",
        _ => null,
    };

    /// <summary>The line showing at a playhead: the last line due, else a share by position; -1 for none.</summary>
    public int Current(double position, double duration) =>
        Lines.Count == 0 ? -1
        : Status == SceneLyricsStatus.Synced
            ? Lines.Select((line, i) => (line, i)).LastOrDefault(x => x.line.Time <= position + 0.15, (line: default(SceneLyricLine)!, i: -1)).i
            : Math.Min(Lines.Count - 1, (int)(position / Math.Max(duration, 1) * Lines.Count));
}

/// <summary>How the Aura lyrics scene looks, given the distance from the lit line.</summary>
public static class AuraLyricsLook
{
    /// <summary>The lit line's scale, opacity and blur for a line that far away.</summary>
    public static double Scale(int distance) => distance == 0 ? 1 : 0.94;
    /// <summary>
    /// Lines behind the lit one (negative distance) fade further than lines ahead, though neither
    /// kind is blurred.
    /// </summary>
    public static double Opacity(int distance) => distance == 0 ? 1 : distance > 0 ? 0.45 : 0.28;
    /// <summary>Where a line stands against the lit one: Seated lines are ahead of it, Sung ones behind.</summary>
    public enum State { Seated = 1, Sung = -1 }
    public static double Scale(State state) => Scale((int)state);
    public static double Opacity(State state) => Opacity((int)state);
    /// <summary>
    /// Blur grows 0.7 per line ahead and stops at three lines, so 2.1 is the most any line gets.
    /// </summary>
    public static double Blur(int distance) => distance <= 0 ? 0 : Math.Min(distance, 3) * 0.7;

    /// <summary>The feed's vertical offset: its line stands on the focus line, the line index floored at zero.</summary>
    public static double Offset(double height, int current, double k) =>
        height * 0.42 - (Math.Max(current, 0) + 0.5) * Row * k;

    /// <summary>The stage mask stops: clear at the edges of the feed, opaque between.</summary>
    public static readonly (double, double)[] Mask = { (0, 0), (0.16, 1), (0.8, 1), (1, 0) };

    /// <summary>One scroll row, in pixels at the feed's own scale.</summary>
    public const double Row = 58;

    /// <summary>The lyric line size, in pixels at the feed's own scale.</summary>
    public const double FontSize = 30;
}
