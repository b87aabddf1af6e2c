/*
 * Declares the private data shapes used by the collage layout: a text run's advance, ink bounds
 * and baseline; one placed piece per word; a plan holding a word range, a page size and its
 * pieces; and a set of colours.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Needle.Lyrics;
using Vortice.Direct2D1;
namespace Needle.Rendering.Lyrics;
public sealed partial class LyricsEngine
{
    private readonly record struct CollageMeasure(float Advance, float InkLeft, float InkRight,
        float InkTop, float InkBottom, float Baseline);

    /// <summary>
    /// This is a class rather than a struct, so a piece already held in a plan's Pieces list can be
    /// changed in place.
    /// </summary>
    private sealed class CollagePiece
    {
        public int Word;
        public int Voice;
        public bool Accent;
        public float Size;
        public float Angle;
        public Vector2 Center;
        public Vector2 Half;
        public Vector2 Origin;
        public float Cut;
        public float Spin;
        public Vector2 Drift;
        public string Text = "";
        public int Plate = -1;   // -1 until decided, -2 painted ourselves, >=0 against that plate
    }

    private sealed class CollagePlan
    {
        public IReadOnlyList<LyricWord>? Words;
        public int First;
        public int End;
        public float W, H;
        public float Scatter, Tilt;
        public double Centre;
        public float Unit;
        public Vector2 Focus;
        /// <summary>
        /// The list is created once with the plan and is never replaced; only its contents change.
        /// </summary>
        public readonly List<CollagePiece> Pieces = new();
    }

    private readonly record struct CollageInks(
        Vector3 Text, Vector3 Accent, bool AccentReads,
        Vector3 Paper0, Vector3 Paper1, Vector3 Paper2,
        Vector3 On0, Vector3 On1, Vector3 On2,
        float Cast, float Halo);
}
