using System.Collections.Concurrent;
using System.Numerics;
using Needle.Engines.Audio;
using Needle.Lyrics;
using Vortice.Direct2D1;
namespace Needle.Rendering.Lyrics;
public sealed partial class LyricsEngine
{
    private readonly partial struct CollageVoice : System.IEquatable<CollageVoice>
    {
        /// <summary>
        /// Fields are folded in the same order Equals compares them, so any two voices that compare
        /// equal always hash alike; adding a field means adding it to both.
        /// </summary>
        public override int GetHashCode()
        {
            // EqualityComparer defaults keep float fields consistent with Equals: NaN hashes and
            // compares equal to itself, unlike the == operator.
            int hash = EqualityComparer<FontDesign>.Default.GetHashCode(aaa);
            // The multiplier spreads each field before the next is added; overflow just wraps,
            // since the project default is unchecked arithmetic.
            hash = hash * -1521134295 + EqualityComparer<Weight>.Default.GetHashCode(aab);
            hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(aac);
            hash = hash * -1521134295 + EqualityComparer<CollageCase>.Default.GetHashCode(aad);
            hash = hash * -1521134295 + EqualityComparer<float>.Default.GetHashCode(aae);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(aaf);
            hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(aag);
            hash = hash * -1521134295 + EqualityComparer<float>.Default.GetHashCode(aah);
            return hash;
        }

        /// <summary>
        /// Boxed comparisons route to the typed Equals, so a voice of another type or null is never
        /// equal.
        /// </summary>
        public override bool Equals(object? obj) => obj is CollageVoice other && Equals(other);

        public bool Equals(CollageVoice other)
            => EqualityComparer<FontDesign>.Default.Equals(aaa, other.aaa)
            && EqualityComparer<Weight>.Default.Equals(aab, other.aab)
            && EqualityComparer<bool>.Default.Equals(aac, other.aac)
            && EqualityComparer<CollageCase>.Default.Equals(aad, other.aad)
            && EqualityComparer<float>.Default.Equals(aae, other.aae)
            && EqualityComparer<int>.Default.Equals(aaf, other.aaf)
            && EqualityComparer<bool>.Default.Equals(aag, other.aag)
            && EqualityComparer<float>.Default.Equals(aah, other.aah);

        /// <summary>
        /// Deconstruct reads the named properties rather than the hashed fields, so positional
        /// patterns see the same eight values in the same order.
        /// </summary>
        public void Deconstruct(out FontDesign Design, out Weight Weight, out bool Italic, out CollageCase Case,
            out float Tracking, out int MaxLetters, out bool Big, out float Scale)
        {
            Design = this.Design;
            Weight = this.Weight;
            Italic = this.Italic;
            Case = this.Case;
            Tracking = this.Tracking;
            MaxLetters = this.MaxLetters;
            Big = this.Big;
            Scale = this.Scale;
        }
    }

    /// <summary>
    /// Advance and ink bounds are kept apart so a piece can be cut to its visible ink while spacing
    /// still follows the font advance.
    /// </summary>
    private readonly record struct CollageMeasure(float Advance, float InkLeft, float InkRight,
        float InkTop, float InkBottom, float Baseline);

    /// <summary>
    /// A class rather than a struct, so a plan's list hands out pieces that can be updated in place
    /// while drawing.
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
        /// <summary>
        /// Plate also signals progress: any negative value other than -2 means the piece still
        /// needs a decision.
        /// </summary>
        public int Plate = -1;   // -1 until decided, -2 painted ourselves, >=0 against that plate
    }

    /// <summary>
    /// First and End bound a range within Words; Pieces is readonly so the list is reused and only
    /// its contents change.
    /// </summary>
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
        public readonly List<CollagePiece> Pieces = new();
    }

    private readonly record struct CollageInks(
        Vector3 Text, Vector3 Accent, bool AccentReads,
        Vector3 Paper0, Vector3 Paper1, Vector3 Paper2,
        Vector3 On0, Vector3 On1, Vector3 On2,
        float Cast, float Halo);
}
