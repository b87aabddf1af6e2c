using System.Numerics;
using Needle.Lyrics;
using Windows.Foundation;
using Windows.UI;

#pragma warning disable CA1416

namespace Needle.Rendering.Lyrics;

public sealed partial class LyricsEngine : IDisposable
{
    readonly partial record struct GlowPose
    {
        /// <summary>
        /// Blends every field linearly, so t = 0 gives a and t = 1 gives b; t is not clamped, so
        /// values outside 0 to 1 extrapolate.
        /// </summary>
        public static GlowPose Lerp(GlowPose a, GlowPose b, float t) => new(
            a.Y + (b.Y - a.Y) * t,
            a.Scale + (b.Scale - a.Scale) * t,
            a.Alpha + (b.Alpha - a.Alpha) * t,
            a.Defocus + (b.Defocus - a.Defocus) * t,
            a.Rows + (b.Rows - a.Rows) * t);
    }

    sealed class GlowSet
    {
        public int Start, End, FirstRow;
        public float Size, Height;
        public readonly List<(int Word, int Row, float X, float Y)> Words = [];
    }

    sealed class LinesSet
    {
        public required LinesKaraoke.LineSet Line { get; init; }
        public required Vector2[] At { get; init; }
        public required string[] Keys { get; init; }
        public float Height;
        public float Fit => Line.Fit;
        public float[] Width => Line.Width;
        public int[] Row => Line.Row;
    }

    sealed class HoloSet
    {
        public required float Size, HalfWidth, HalfHeight;
        public required Vector2[] At;
        public required string[] Symbols;
        public required Vector2[] SymbolAt;
    }

    // ---- Metro view -----------------------------------------------------------------
    readonly record struct MetroShot(double At, Vector2 Centre, float Zoom);

    /// <summary>One stretch of a route — a straight run or a bend as an arc.</summary>
    sealed class MetroPiece
    {
        public bool Arc;
        public Vector2 A, B, C;                  // line: A→B.  arc: around C at R from A0 over Sweep
        public float R, A0, Sweep;
        public float S0, Len;                    // start along the line; length of this piece
        /// <summary>
        /// Position at a distance along this piece, where along runs from 0 to Len; a straight run
        /// interpolates A to B, and an arc turns from angle A0 by the matching share of Sweep. Len
        /// must be non-zero or the division yields NaN.
        /// </summary>
        public Vector2 Point(float along) =>
            !Arc ? A + (B - A) * (along / Len)
                 : C + R * new Vector2(MathF.Cos(A0 + Sweep * along / Len),
                                       MathF.Sin(A0 + Sweep * along / Len));
        public Vector2 Tangent(float along)
        {
            // A straight run has the same direction everywhere, so along is ignored; a piece with
            // A equal to B normalises a zero vector and yields NaN.
            if (!Arc) return Vector2.Normalize(B - A);
            float a = A0 + Sweep * along / Len;
            var t = new Vector2(-MathF.Sin(a), MathF.Cos(a));   // d/dθ of (cos θ, sin θ)
            // A negative Sweep walks the circle clockwise, so the tangent is flipped to keep it
            // pointing in the direction of travel.
            return Sweep >= 0 ? t : -t;
        }
    }

    sealed class MetroRoute
    {
        public int First, End;
        public MetroShape Shape;
        public int Side;
        public float Length;
        public Vector2 Min, Max;
        public readonly List<MetroPiece> Pieces = [];
        public int LastShot;
        public Vector2 LastMin, LastMax;
        /// <summary>
        /// Kept in step with At and Text, with one entry per word of the route.
        /// </summary>
        public float[] S = [];                   // arc-length position along the route
        public Vector2[] At = [];                // world position of each note's dot
        public string[] Text = [];
        public float[] Regular = [], Bold = [];
        public float[] Scale = [];
    }

    sealed class MetroPlan
    {
        public required IReadOnlyList<LyricWord> Words;
        public required float W, H, F;
        public required double Centre;
        public float FrameW, FrameH;
        public bool Mirror;
        public readonly List<(int, int)> Lines = [];
        public int[] LineOf = [];
        public readonly List<MetroRoute> Routes = [];
        public readonly List<MetroShot> Shots = [];
    }

    sealed class MetroTry
    {
        public MetroShape Shape;
        public int Side;
        public Vector2 Min, Max;
        public float Zoom, Score;
        public readonly List<Vector2> Corners = [];
        public Vector2[] At = [];
    }

    readonly record struct MetroInks(
        Vector3 Now, Vector3 Next, Vector3 Past, Vector3 Hollow, Vector3 Lit, Vector3 Hub, Vector3 HubPast,
        float Glow, float Shadow, bool OnWhite, float Hue, float Sat)
    {
        static readonly float[] Turns = [0f, 0.4f, 0.73f];

        public Vector3 Route(int r)
        {
            // Routes share one base hue and are spaced by fixed turns; the fourth route (r = 3)
            // wraps back to the first turn and repeats its colour.
            double hue = Hue + Turns[r % Turns.Length];
            if (!OnWhite)
            {
                var ink = Ink.FromHsv(hue, Math.Clamp((double)Sat, 0.5, 0.8), 0.95).Lowered(0.5);
                return Rgb(ink.Lifted(0.3));
            }
            return Rgb(Ink.FromHsv(hue, Math.Clamp(Sat * 1.05, 0.62, 0.9), 0.74).Lowered(0.36));
        }

        /// <summary>
        /// A passed route keeps a trace of its own colour but is mostly pulled toward a neutral
        /// grey: 62% toward light grey on white, 78% toward a dark tone otherwise.
        /// </summary>
        public Vector3 Passed(int r) => OnWhite
            ? Mix(Route(r), new Vector3(0.83f, 0.83f, 0.85f), 0.62f)
            : Mix(Route(r), new Vector3(0.25f, 0.25f, 0.27f), 0.78f);
    }

    // ---- particle wall ---------------------------------------------------------------
    sealed class ParticleGrid(int cols, int rows, short[] col, short[] row, float[] cover)
    {
        public readonly int Cols = cols;
        public readonly int Rows = rows;
        public readonly short[] Col = col;
        public readonly short[] Row = row;
        public readonly float[] Cover = cover;
        public int Count => Col.Length;
    }

    readonly struct ParticleClock
    {
        public readonly float Twinkle, Turn, Breath, Travel;

        public ParticleClock(double time)
        {
            Twinkle = (float)(Wrap(time, 6) * GlowTau);
            Turn = (float)(Wrap(time, 48) * GlowTau);
            Breath = (float)(Wrap(time, 12) * GlowTau);
            Travel = (float)Wrap(time, 96);

            // C# % keeps the sign of the dividend, so adding the period and taking % again maps
            // negative times into [0, period) too; dividing by period gives a fraction in [0, 1).
            // For example, t = -1 and period 6 gives 5/6.
            static double Wrap(double t, double period) => (t % period + period) % period / period;
        }
    }

    sealed class ParticleLaidOut
    {
        public IReadOnlyList<LyricWord> Words = null!;
        public int End;
        public float W, H;
        public float Centre, Size, Left, Right;
        public int Cells;
        /// <summary>
        /// Starts with room for 16 entries in each of these arrays.
        /// </summary>
        public System.Numerics.Vector2[] Middles = new System.Numerics.Vector2[16];
        public float[] Lefts = new float[16];
        /// <summary>
        /// -1 marks that no layout has been made yet.
        /// </summary>
        public int Start = -1;
    }

    // ---- Poster view ----------------------------------------------------------------
    sealed class PosterPlate
    {
        public Vector2 Center, Half;
        public PosterTint Tint;
        public float Corner;
        public int Grow, Word;
        public float Delay, In;
        public float Angle, Out = (float)PosterExit;

        /// <summary>Where the plate grows from: its inner edge on the side it opens from (Grow 1
        /// opens to the right, 0 to the left), else its centre.</summary>
        public Vector2 Source => Grow == 1 ? Center - new Vector2(Half.X, 0f)
            : Grow == 0 ? Center + new Vector2(Half.X, 0f) : Center;
    }

    sealed class PosterPlan
    {
        public IReadOnlyList<LyricWord> Words = null!;
        public int First, End;
        public float W, H;
        public double Centre;
        public List<PosterPlate> Plates = [];
        public List<PosterItem> Items = [];
        /// <summary>
        /// -1 while no split is set.
        /// </summary>
        public int Split = -1;
        // The stack before it is fitted: the box it must fit, the largest cap size, the units set
        // in rows, the head, the tag and the sideways strip, and the cap band of each row.
        public float BoxH, CapPx, TagPadX, TagPadY;
        public List<PosterUnit> RowUnits = [];
        public int M, Hero = -1, Tag = -1;
        public bool Alone;
        public PosterUnit? Strip;
        public List<(float Top, float Bottom)> Bands = [];
        // The fit: one scale for the whole stack and where its top left lands.
        public float Fit = 1f;
        public Vector2 Origin;
        /// <summary>The ink width of a little word at size 1, set in the serif.</summary>
        public Func<int, float> InkOfWord = _ => 0f;

        /// <summary>The word as the heavy face sets it.</summary>
        public string Text(int word) => PosterText(Words[word].Text, true);

        /// <summary>A point of the stack on the canvas.</summary>
        public Vector2 Act(Vector2 p) => Origin + p * Fit;
    }

    /// <summary>The inks of a poster line: the text, the pop colour, the plate, the text on the pop
    /// colour, the best plain ink on it, the key, the words' shadow, and whether the pop colour
    /// can carry words itself.</summary>
    readonly record struct PosterInks(Vector3 Text, Vector3 Pop, Vector3 Plate, Vector3 OnPop, Vector3 Best,
        float Key, float Shadow, bool PopText);

    readonly record struct PosterMeasure(
        float Advance, float InkLeft, float InkRight, float Baseline, float Height)
    {
        public float Ink => InkRight - InkLeft;
    }

    sealed class PosterItem
    {
        public int Word;
        public string Text = "";
        public PosterFace Face;
        public LyricsEngine.PosterRole Role;
        public float Size;
        public Vector2 Center;
        public float Angle;
        public float MaskTop;
        public float MaskBottom;
        public Vector2 PlateHalf, GlyphOffset;
        public float Corner, Travel;
        public int PlateWord;
        public float PlateDelay;
        public bool Accent;
        public float InkShift;
        public float Delay;
    }

    sealed partial class PosterUnit
    {
        public string Text = "";
        // The small words gathered before and after the main word.
        public readonly List<int> Before = [], After = [];
        public int Main;
        public bool Piece, Close;
        public PosterMeasure M;
        public float BeforeInk, AfterInk;

        /// <summary>
        /// The side text shrinks more as more words gather beside the main word; one, two and three
        /// or more words each get their own scale.
        /// </summary>
        public static float Scale(int n) => n <= 1 ? 0.4f : n == 2 ? 0.33f : 0.25f;

        /// <summary>
        /// An empty side takes no width; otherwise the scaled ink width is padded by a fixed 0.07.
        /// </summary>
        public float BeforeW => Before.Count == 0 ? 0f : BeforeInk * Scale(Before.Count) + 0.07f;
        public float AfterW => After.Count == 0 ? 0f : AfterInk * Scale(After.Count) + 0.07f;
    }
}
