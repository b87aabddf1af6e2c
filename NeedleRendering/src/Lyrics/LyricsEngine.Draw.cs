/*
 * Holds the state types for the globe and glow views. GlobeMap keeps one slot per entry across
 * parallel arrays that are sized when it is built, plus counters that track how far the layout has
 * run. GlowLook and GlowPose are immutable bundles of colours, settings and a line's placement.
 */
using System.Numerics;
using Needle.Lyrics;
using Vortice.Direct2D1;
namespace Needle.Rendering.Lyrics;
public sealed partial class LyricsEngine
{
    /// <summary>
    /// Index i in every array describes the same entry, so all the arrays share length n. RowFirst
    /// and SegmentFirst start empty and hold starting indices.
    /// </summary>
    private sealed class GlobeMap
    {
        public readonly double[] Lat;
        public readonly double[] Lon;
        public readonly double[] Yaw;
        public readonly float[] Em;
        public readonly float[] Text;
        public readonly float[] Unit;
        public readonly string[] Symbols;
        public readonly int[] Row;
        public readonly int[] Segment;
        public readonly int[] LineStart;
        public readonly int[] LineNext;
        public readonly List<int> RowFirst;
        public readonly List<int> SegmentFirst;
        public int Built;                 // how far the layout has been run
        public readonly double Band;      // radians of bearing one inlaid line spans
        public double Cursor;             // the chain's advance, in bearing from 0
        public double Used;               // total bearing the layout has taken
        public double BandLat;            // the vertical extent of one line, in radians
        public int Rows;                  // lines the layout has reached
        public int Seg;                   // the atlas line it is inside, or -1
        public int LineFrom, LineTo;      // that line's span in atlas characters

        public GlobeMap(int n, double band)
        {
            Lat = new double[n]; Lon = new double[n]; Yaw = new double[n];
            Em = new float[n]; Text = new float[n]; Unit = new float[n];
            Symbols = new string[n];
            Row = new int[n]; Segment = new int[n];
            LineStart = new int[n]; LineNext = new int[n];
            RowFirst = new List<int>(); SegmentFirst = new List<int>();
            // BandLat starts at one and a half bands. Seg starts at -1, so no atlas line is
            // entered yet. Built, Cursor, Used and Rows start at zero.
            Band = band; BandLat = 1.5 * band; Seg = -1;
        }

        /// <summary>
        /// Rows are contiguous index ranges: a row ends where the next row starts, and the last row
        /// ends at Built. With RowFirst = [0, 5, 9] and Built = 12, RowEnd(0) is 5 and RowEnd(2) is
        /// 12.
        /// </summary>
        public int RowEnd(int r) => r + 1 < RowFirst.Count ? RowFirst[r + 1] : Built;
    }

    /// <summary>
    /// Value equality compares all ten members, so two looks with matching colours and settings are
    /// equal.
    /// </summary>
    private readonly record struct GlowLook : System.IEquatable<GlowLook>
    {
        public GlowLook(Vector3 A, Vector3 B, Vector3 C, float Slow1, float Slow2, float Stir,
                        float Shadow, bool OnWhite, float Waiting, float Hint)
        { this.A = A; this.B = B; this.C = C; this.Slow1 = Slow1; this.Slow2 = Slow2;
          this.Stir = Stir; this.Shadow = Shadow; this.OnWhite = OnWhite; this.Waiting = Waiting; this.Hint = Hint; }
        public Vector3 A { get; init; }
        public Vector3 B { get; init; }
        public Vector3 C { get; init; }
        public float Slow1 { get; init; }
        public float Slow2 { get; init; }
        public float Stir { get; init; }
        public float Shadow { get; init; }
        public bool OnWhite { get; init; }
        public float Waiting { get; init; }
        public float Hint { get; init; }

        /// <summary>
        /// Lets a look be unpacked positionally into ten variables, in constructor order.
        /// </summary>
        public void Deconstruct(out Vector3 A, out Vector3 B, out Vector3 C, out float Slow1, out float Slow2,
                                out float Stir, out float Shadow, out bool OnWhite, out float Waiting, out float Hint)
        { A = this.A; B = this.B; C = this.C; Slow1 = this.Slow1; Slow2 = this.Slow2;
          Stir = this.Stir; Shadow = this.Shadow; OnWhite = this.OnWhite; Waiting = this.Waiting; Hint = this.Hint; }
    }

    /// <summary>
    /// Where the line is sitting, and how far the frame is leaning against it.
    /// </summary>
    private readonly partial record struct GlowPose
    {
        /// <summary>
        /// Rows defaults to 1, so callers may pass only the first four values.
        /// </summary>
        public GlowPose(float Y, float Scale, float Alpha, float Defocus, float Rows = 1f)
        { this.Y = Y; this.Scale = Scale; this.Alpha = Alpha; this.Defocus = Defocus; this.Rows = Rows; }
        public float Y { get; init; }
        public float Scale { get; init; }
        public float Alpha { get; init; }
        public float Defocus { get; init; }
        public float Rows { get; init; }
    }
}
