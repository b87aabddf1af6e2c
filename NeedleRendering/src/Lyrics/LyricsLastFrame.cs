/*
 * Decides whether the last frame's picture can be reused by keeping that frame's key and a copy of
 * its draw list. Same compares the incoming key and list entry by entry. On any difference it
 * stores the new pair and returns false, so the caller must paint again. Forget empties the store,
 * so the next Same call returns false.
 */
using System.Collections.Generic;
using Needle.Lyrics;

namespace Needle.Rendering.Lyrics {
    /// <summary>Repeated letters and solid backdrops do not need another paint.</summary>
    internal sealed class LyricsLastFrame {
        internal readonly record struct Key(
            int Width, int Height, LyricsStyle Style, LyricsBackdrop Backdrop, object? Cover,
            float Bulge, double Centre, bool CoverInWords, bool Moving, float Film);
        private readonly List<LyricsEngine.Draw> draws = [];
        private Key? key;

        /// <summary>True when this exact picture can be reused.</summary>
        public bool Same(List<LyricsEngine.Draw> all, Key now) {
            // A first call, or one right after Forget, fails here because key is still null.
            if (key == now && all.Count == draws.Count) {
                bool same = true;
                for (int i = 0; i < all.Count && same; i++) same = Equal(all[i], draws[i]);
                if (same) return true;
            }
            // Only a mismatch refreshes the store; a match keeps the earlier copy in place.
            key = now;
            draws.Clear();
            draws.AddRange(all);
            return false;
        }

        /// <summary>Clear the picture when the page or graphics changes.</summary>
        public void Forget() { key = null; draws.Clear(); }

        /// <summary>
        /// Glyph is matched by reference, so an equal but separate glyph object counts as a change.
        /// </summary>
        private static bool Equal(in LyricsEngine.Draw a, in LyricsEngine.Draw b) =>
            ReferenceEquals(a.Glyph, b.Glyph) && a.Center == b.Center && a.Size == b.Size &&
            a.Ink == b.Ink && a.BarInk == b.BarInk && a.BarText == b.BarText && a.Bar == b.Bar &&
            a.Shadow == b.Shadow && a.Alpha == b.Alpha && a.Angle == b.Angle && a.Stretch == b.Stretch &&
            a.Glow == b.Glow && a.Shape == b.Shape && a.Stroke == b.Stroke && a.Taper == b.Taper &&
            a.Radius == b.Radius && a.Piece == b.Piece && a.Effect == b.Effect && a.Fx == b.Fx;
    }
}
