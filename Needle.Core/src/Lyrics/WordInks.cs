using System;

namespace Needle.Lyrics;

/// <summary>The brushes the word being sung is drawn with: its sweep start (<see cref="Now"/>),
/// finished core (<see cref="Past"/>), glow halo (<see cref="Next"/>) and the sweep edge's glow
/// (<see cref="Cursor"/>) - from the user's chosen colour, or the song's album-cover palette.</summary>
public readonly record struct WordInks(Ink Now, Ink Past, Ink Next, Ink Cursor)
{
    /// <summary>The current word's brushes. An <paramref name="ink"/> inside <see cref="LyricsLook.Inks"/>
    /// picks that colour (0 turns black on a white backdrop, 1 turns white on a black or live one);
    /// anything else follows the song's <paramref name="palette"/>. <paramref name="effectiveBackdrop"/>
    /// is the backdrop actually on, and decides whether the brushes are kept dark or light.</summary>
    public static WordInks Current(CoverPalette palette, int ink, LyricsBackdrop effectiveBackdrop)
    {
        // Only a white backdrop counts as light; every other backdrop takes the light brushes.
        var onWhite = effectiveBackdrop == LyricsBackdrop.White;
        var red = new Ink(1, 0.30, 0.30);
        if (ink >= 0 && ink < LyricsLook.Inks.Length)
        {
            var chosen = LyricsLook.Inks[ink];
            // These swaps keep the chosen colour from vanishing into a backdrop of the same shade.
            if (onWhite && ink == 0) chosen = Ink.Black;
            else if (effectiveBackdrop is LyricsBackdrop.Black or LyricsBackdrop.Live && ink == 1) chosen = Ink.White;
            // Now and Past are the same chosen colour.
            return new WordInks(chosen, chosen, onWhite ? Ink.Black : Ink.White, red);
        }

        // A cover judged not colourful gets plain greys rather than a tint from its averaged
        // colour.
        if (!palette.Colourful)
            return onWhite
                ? new WordInks(Ink.Black, Ink.Grey(0.30), Ink.Black, red)
                : new WordInks(Ink.White, Ink.Grey(0.80), Ink.White, red);

        var (hue, saturation, value) = palette.Accent.Hsv;
        // A reddish accent would clash with the red cursor glow, so the cursor takes the
        // backdrop's opposite instead.
        var ringClash = hue is < 0.07 or > 0.92;

        if (onWhite)
        {
            // On white the accent is kept saturated and pushed dark enough to read.
            var now = Ink.FromHsv(hue, Math.Max(saturation, 0.7), 0.6).Lowered(0.30);
            // Past is a little less saturated and a little lighter than Now.
            var past = Ink.FromHsv(hue, Math.Max(saturation * 0.8, 0.4), 0.55).Lowered(0.40);
            return new WordInks(now, past, Ink.Black, ringClash ? Ink.Black : red);
        }

        // On dark backdrops the accent is softened and lifted to a pale tint; Past is the dimmer,
        // less saturated one.
        var lighter = Ink.FromHsv(hue, Math.Min(saturation, 0.68), Math.Max(value, 0.98))
            .Lifted(0.62);
        var dimmer = Ink.FromHsv(hue, Math.Min(saturation, 0.50), 0.92).Lifted(0.72);
        return new WordInks(lighter, dimmer, Ink.White, ringClash ? Ink.White : red);
    }
}
