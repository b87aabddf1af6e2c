/*
 * Gathers everything one lyrics frame needs into an immutable record, with no drawing code. From
 * resolves the style and backdrop from the settings and picks word inks from the artwork's
 * palette. It also narrows the scatter, tilt and bulge settings to floats. Palette falls back to a
 * plain palette when there is no artwork.
 */
using System.Collections.Generic;
using Needle.Lyrics;
using Needle.Settings;

namespace Needle.Rendering.Lyrics {
    /// <summary>One complete look, no drawing code.</summary>
    public sealed record LyricsScene(
        IReadOnlyList<LyricWord>? Words, double Position, double Centre,
        LyricsStyle Style, WordInks Inks, bool Pictures, LyricsBackdrop Backdrop, Artwork? Artwork,
        double Time, float Scatter, float Tilt, float Bulge, bool CoverInWords) {

        /// <summary>Playback state of the page.</summary>
        public LyricsStatus Status { get; init; } = LyricsStatus.None;

        /// <summary>Image share for one width.</summary>
        public float LiveFilm { get; init; } = 0.32f;

        public bool LinesColumn { get; init; }
        /// <summary>The tune level for this frame.</summary>
        public LyricsLevels Levels { get; init; } = LyricsLevels.Silence;

        /// <summary>One scene for the settings and the playback state.</summary>
        public static LyricsScene From(NeedleSettings s, IReadOnlyList<LyricWord>? words, double position,
            Artwork? art, double time, double centre = 0.5, LyricsStyle? style = null, LyricsStatus status = LyricsStatus.None) {
            // A style passed in overrides the style named in the settings.
            LyricsStyle look = style ?? LyricsLook.Style(s.LyricsStyle);
            // The settings backdrop goes through Effective together with the chosen style. That
            // one result feeds both the inks and the scene's Backdrop.
            LyricsBackdrop canvas = LyricsLook.Effective(look, LyricsLook.Backdrop(s.LyricsBackdrop));
            // From sets only Status among the init properties, so LiveFilm, LinesColumn and Levels
            // keep their defaults.
            return new LyricsScene(words, position, centre, look, WordInks.Current(Palette(art), s.LyricsInk, canvas),
                s.LyricsPictures, canvas, art, time, (float)s.LyricsScatter, (float)s.LyricsTilt, (float)s.LyricsBulge, s.LyricsCoverInWords) { Status = status };
        }

        public static CoverPalette Palette(Artwork? art) => art != null ? art.LyricsPalette : CoverPalette.Plain;
    }
}
