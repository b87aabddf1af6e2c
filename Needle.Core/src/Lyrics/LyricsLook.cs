using Needle.Live;

namespace Needle.Lyrics;

/// <summary>
/// The lyrics settings' strings ("bigWords", "black") as the enums, and the user's ink colours.
/// </summary>
public static class LyricsLook
{
    /// <summary>The colours the words can be given: 0 is the dark one, 1 white.</summary>
    public static readonly Ink[] Inks =
    [
        new(0.08, 0.08, 0.08), Ink.White, new(1, 0.42, 0.42), new(1, 0.78, 0.30),
        new(0.45, 0.90, 0.55), new(0.40, 0.70, 1), new(0.85, 0.55, 1),
    ];

    /// <summary>An unknown or missing name gives the default, BigWords.</summary>
    public static LyricsStyle Style(string? key) =>
        Enum.TryParse<LyricsStyle>(key, true, out var style) && Enum.IsDefined(style) && !int.TryParse(key, out _) ? style : LyricsStyle.BigWords;

    /// <summary>An unknown or missing name gives the default, Black.</summary>
    public static LyricsBackdrop Backdrop(string? key) =>
        Enum.TryParse<LyricsBackdrop>(key, true, out var backdrop) && Enum.IsDefined(backdrop) && !int.TryParse(key, out _) ? backdrop : LyricsBackdrop.Black;

    public static string Key(LyricsStyle style) => Camel(style.ToString());

    public static string Key(LyricsBackdrop backdrop) => Camel(backdrop.ToString());

    /// <summary>The backdrop drawn under the style: every style draws over the chosen one.</summary>
    public static LyricsBackdrop Effective(LyricsStyle style, LyricsBackdrop backdrop) => backdrop;

    /// <summary>The style drawn: the paid ones fall back to the default unless the licence opens them all.</summary>
    public static LyricsStyle Drawn(LyricsStyle picked, string? licenceStatus) =>
        picked is LyricsStyle.Lines or LyricsStyle.BigWords || LiveCatalog.AllOpen(licenceStatus) ? picked : LyricsStyle.BigWords;

    /// <summary>Whether the word engine draws the style's words itself; Lines are the karaoke lines.</summary>
    public static bool UsesEngine(LyricsStyle style) => style is not LyricsStyle.Lines;

    /// <summary>The styles whose words keep moving with the clock while the song stands still.</summary>
    public static bool Ambient(LyricsStyle style) =>
        style is LyricsStyle.Stars or LyricsStyle.Chrome or LyricsStyle.Glow or LyricsStyle.Hologram or LyricsStyle.Particles
            or LyricsStyle.Waveform;

    private static string Camel(string name) => char.ToLowerInvariant(name[0]) + name[1..];
}
