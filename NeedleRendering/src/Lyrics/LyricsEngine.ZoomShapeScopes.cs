/*
 * Turns a lyric line into a zoom shape and gathers the small geometry, timing and drawing helpers
 * used by the engine's lyric styles. ZoomAnalyse lays the text out, renders its coverage into a
 * padded bitmap, and reduces it to ink bounds plus a grid of 2×2 cells. Each cell records its
 * distances to ink, a kind code, and a summed count of inked blocks. The metro helpers build
 * candidate route placements, measure how much room they take, and time a train between stations.
 * Most helpers take their layout as small scope structs passed by ref, so they can read the
 * caller's state and add to its shared output and try lists without copying.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using Needle.Lyrics;

namespace Needle.Rendering.Lyrics;

public sealed partial class LyricsEngine : IDisposable
{
    /// <summary>
    /// Everything it returns is in units of ZoomShapeSize, measured from the centre of the laid-out
    /// text.
    /// </summary>
    ZoomShape ZoomAnalyse(string text)
    {
        float padX;
        float padY;
        // The layout must stay alive until Coverage has drawn it, so both the measuring and the
        // drawing happen inside this using block.
        using (IDWriteTextLayout layout = Layout(text, ZoomShapeSize, Face.W700))
        {
            Vector2 size = Measure(layout);
            // For a size of 100 and a measured box of 300×120, padX is 70 and padY is 12, which
            // gives a 440×144 bitmap.
            padX = MathF.Ceiling(ZoomShapeSize * 0.7f);
            padY = MathF.Ceiling(ZoomShapeSize * 0.12f);
            int width = (int)(MathF.Ceiling(size.X) + padX * 2f);
            int height = (int)(MathF.Ceiling(size.Y) + padY * 2f);
            // The centre of the text box in bitmap pixels; in that example it is (220, 72).
            float centreX = padX + size.X / 2f;
            float centreY = padY + size.Y / 2f;
            // This fallback box comes from the measured layout; it is returned unchanged when the
            // bitmap is out of range or holds no ink.
            var shape = new ZoomShape
            {
                Left = -size.X / 2f / ZoomShapeSize,
                Right = size.X / 2f / ZoomShapeSize,
                Top = -size.Y / 2f / ZoomShapeSize,
                Bottom = size.Y / 2f / ZoomShapeSize,
                HalfWidth = size.X / 2f / ZoomShapeSize,
            };
            // The size check comes before Coverage is called, so an early return here has rented
            // nothing and leaves Across, Down, Kind and Inked unset.
            if (width < 4 || height < 4 || width >= 8192 || height >= 8192)
                return shape;

            // The text is drawn at the pad offset, so pixel coordinates line up with centreX and
            // centreY; the returned buffer goes back to the byte pool in the finally block.
            byte[] cover = Coverage(width, height, ctx =>
            {
                using ID2D1SolidColorBrush white = ctx.CreateSolidColorBrush(new Color4(1f, 1f, 1f, 1f));
                ctx.DrawTextLayout(new Vector2(padX, padY), layout, white, DrawTextOptions.None);
            });

            int count = width * height;
            // Rented arrays can be longer than count and hold stale contents, so outside is
            // cleared before the flood fill and only the first count entries are used.
            bool[] outside = ArrayPool<bool>.Shared.Rent(count);
            // A queue of count entries is always enough, because ZoomSeed marks a pixel before
            // enqueuing it and never enqueues a marked one.
            int[] queue = ArrayPool<int>.Shared.Rent(count);
            try
            {
                // Ink bounds.
                int minX = width, minY = height, maxX = -1, maxY = -1;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // Ink bounds use coverage 64, while the fill and the distance scans below
                        // use 128.
                        if (cover[y * width + x] < 64)
                            continue;
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }
                if (maxX < 0)
                    return shape;
                // Using the example, minX 75 gives Left = (75 − 220) / 100 = −1.45; the +1 on the
                // max side includes the far edge of the last pixel.
                shape.Left = (minX - centreX) / ZoomShapeSize;
                shape.Right = (maxX + 1 - centreX) / ZoomShapeSize;
                shape.Top = (minY - centreY) / ZoomShapeSize;
                shape.Bottom = (maxY + 1 - centreY) / ZoomShapeSize;

                // Flood the background in from the border.
                Array.Clear(outside, 0, count);
                int head = 0, tail = 0;
                // Every border pixel under 128 seeds the fill; the side loops below skip the
                // corners, which the top and bottom rows already seeded.
                for (int x = 0; x < width; x++)
                {
                    tail = ZoomSeed(cover, outside, queue, tail, x, 128);
                    tail = ZoomSeed(cover, outside, queue, tail, (height - 1) * width + x, 128);
                }
                for (int y = 1; y < height - 1; y++)
                {
                    tail = ZoomSeed(cover, outside, queue, tail, y * width, 128);
                    tail = ZoomSeed(cover, outside, queue, tail, y * width + width - 1, 128);
                }
                // A breadth-first fill over four neighbours marks all background reachable from
                // the border; counters enclosed by ink, such as the inside of an "o", stay
                // unmarked.
                while (head < tail)
                {
                    int at = queue[head++];
                    // The x checks stop a step from wrapping onto the next or previous row; the at
                    // checks keep it inside the bitmap.
                    int x = at % width;
                    if (x > 0) tail = ZoomSeed(cover, outside, queue, tail, at - 1, 128);
                    if (x < width - 1) tail = ZoomSeed(cover, outside, queue, tail, at + 1, 128);
                    if (at >= width) tail = ZoomSeed(cover, outside, queue, tail, at - width, 128);
                    if (at < count - width) tail = ZoomSeed(cover, outside, queue, tail, at + width, 128);
                }

                // A cell is a 2×2 pixel block, so an odd last row or column is dropped; the
                // 440×144 example gives 220 columns and 72 rows.
                int columns = width / 2, rows = height / 2;
                float[] across = new float[columns * rows];
                float[] down = new float[columns * rows];
                byte[] sides = new byte[columns * rows];

                for (int row = 0; row < rows; row++)
                {
                    // Each cell samples its lower-right pixel (2·column+1, 2·row+1), so the scans
                    // run over odd rows and odd columns only.
                    int line = (2 * row + 1) * width;
                    int lastInk = -1;
                    for (int x = 0; x < width; x++)
                    {
                        if (cover[line + x] >= 128)
                            lastInk = x;
                        else if ((x & 1) == 1 && x >> 1 < columns)
                        {
                            int cell = row * columns + (x >> 1);
                            // With ink last seen at x = 10, the sample at x = 15 gets 15 − 10 −
                            // 0.5 = 4.5, the gap from that pixel's centre to the ink pixel's edge;
                            // with no ink to the left, it gets the distance to the bitmap edge.
                            across[cell] = lastInk < 0 ? x + 0.5f : x - lastInk - 0.5f;
                            if (lastInk >= 0) sides[cell]++;
                        }
                    }
                    // The right-to-left pass uses width as its no-ink sentinel, and keeps the
                    // smaller of its distance and the left pass's distance.
                    lastInk = width;
                    for (int x = width - 1; x >= 0; x--)
                    {
                        if (cover[line + x] >= 128)
                            lastInk = x;
                        else if ((x & 1) == 1 && x >> 1 < columns)
                        {
                            int cell = row * columns + (x >> 1);
                            across[cell] = MathF.Min(across[cell], lastInk >= width ? width - x - 0.5f : lastInk - x - 0.5f);
                            if (lastInk < width) sides[cell]++;
                        }
                    }
                }

                // The same two-pass scan runs down each sampled column to fill down, and sides
                // ends up counting how many of the four directions meet ink (0 to 4).
                for (int column = 0; column < columns; column++)
                {
                    int x = 2 * column + 1;
                    int lastInk = -1;
                    for (int y = 0; y < height; y++)
                    {
                        if (cover[y * width + x] >= 128)
                            lastInk = y;
                        else if ((y & 1) == 1 && y >> 1 < rows)
                        {
                            int cell = (y >> 1) * columns + column;
                            down[cell] = lastInk < 0 ? y + 0.5f : y - lastInk - 0.5f;
                            if (lastInk >= 0) sides[cell]++;
                        }
                    }
                    lastInk = height;
                    for (int y = height - 1; y >= 0; y--)
                    {
                        if (cover[y * width + x] >= 128)
                            lastInk = y;
                        else if ((y & 1) == 1 && y >> 1 < rows)
                        {
                            int cell = (y >> 1) * columns + column;
                            down[cell] = MathF.Min(down[cell], lastInk >= height ? height - y - 0.5f : lastInk - y - 0.5f);
                            if (lastInk < height) sides[cell]++;
                        }
                    }
                }

                byte[] kind = new byte[columns * rows];
                int[] inked = new int[(columns + 1) * (rows + 1)];
                for (int row = 0; row < rows; row++)
                {
                    int run = 0;
                    for (int column = 0; column < columns; column++)
                    {
                        int cell = row * columns + column;
                        int centre = (2 * row + 1) * width + 2 * column + 1;
                        // Kind 0 is an inked sample, 6 is an enclosed hole, and 1–5 is outside
                        // background (1 plus sides), so the codes never overlap. Ink cells keep
                        // across and down at 0, since they are never written.
                        kind[cell] = cover[centre] >= 128 ? (byte)0 : !outside[centre] ? (byte)6 : (byte)(1 + sides[cell]);
                        across[cell] /= ZoomShapeSize;
                        down[cell] /= ZoomShapeSize;
                        int corner = 2 * row * width + 2 * column;
                        // A block counts as inked if any of its four pixels reaches the
                        // 48 level, a different threshold from the 128 used for kind.
                        if (cover[corner] >= 48 || cover[corner + 1] >= 48
                            || cover[corner + width] >= 48 || cover[corner + width + 1] >= 48)
                            run++;
                        // Inked is a summed-area table with a zero first row and column: entry (r,
                        // c) counts inked blocks in rows < r and columns < c, so any rectangle's
                        // count takes four lookups.
                        inked[(row + 1) * (columns + 1) + column + 1] = inked[row * (columns + 1) + column + 1] + run;
                    }
                }

                shape.Columns = columns;
                shape.Rows = rows;
                // X0 and Y0 locate the middle of the first 2×2 block (pixel boundary 1); in the
                // example X0 = (1 − 220) / 100 = −2.19, and cells then step 2 pixels apart.
                shape.X0 = (1f - centreX) / ZoomShapeSize;
                shape.Y0 = (1f - centreY) / ZoomShapeSize;
                shape.Step = 2f / ZoomShapeSize;
                shape.Across = across;
                shape.Down = down;
                shape.Kind = kind;
                shape.Inked = inked;
                return shape;
            }
            finally
            {
                // The finally block hands back all three pooled buffers on both exits, the
                // empty-ink return and the full result.
                ArrayPool<byte>.Shared.Return(cover, false);
                ArrayPool<bool>.Shared.Return(outside, false);
                ArrayPool<int>.Shared.Return(queue, false);
            }
        }
    }

    /// <summary>
    /// Marks pixel i as background and appends it at tail when it is under inkLevel and not yet
    /// marked; it returns the new tail, or the same tail when nothing was added.
    /// </summary>
    static int ZoomSeed(byte[] cover, bool[] outside, int[] queue, int tail, int i, byte inkLevel)
    {
        if (outside[i] || cover[i] >= inkLevel)
            return tail;
        outside[i] = true;
        queue[tail] = i;
        return tail + 1;
    }

    static readonly float[] TextBuckets = { 96, 192, 384, 640 };
    static readonly float[] SymbolBuckets = { 96, 192, 384 };
    /// <summary>
    /// Stopwatch ticks in 1.5 ms (3 / 2000 of a second).
    /// </summary>
    static readonly long MakeFixedTicks = Stopwatch.Frequency * 3 / 2000;
    static readonly double[] Moments = { 0.02, 0.05, 0.1, 0.3 };
    static readonly CollageVoice[] CollageVoices =
    {
        new(FontDesign.Default, Weight.Black, false, CollageCase.Upper, -0.02f, 99, true, 1.0f),
        new(FontDesign.Serif, Weight.Semibold, true, CollageCase.Lower, 0f, 99, false, 1.04f),
        new(FontDesign.Compressed, Weight.Heavy, false, CollageCase.Upper, 0f, 99, true, 1.06f),
        new(FontDesign.Rounded, Weight.Black, false, CollageCase.Lower, -0.01f, 99, false, 1.0f),
        new(FontDesign.Default, Weight.Semibold, false, CollageCase.Upper, 0.14f, 7, false, 0.82f),
        new(FontDesign.Monospaced, Weight.Bold, false, CollageCase.Upper, 0.02f, 8, false, 0.78f),
        new(FontDesign.Serif, Weight.Black, false, CollageCase.Lower, -0.015f, 99, true, 1.02f),
        new(FontDesign.CompressedAlt, Weight.Bold, false, CollageCase.Upper, 0.01f, 99, true, 1.04f),
    };
    /// <summary>
    /// The ordinal comparer makes lookups case-sensitive, so these lowercase entries match
    /// lowercase words only.
    /// </summary>
    static readonly HashSet<string> CollageSmallWords = new(StringComparer.Ordinal)
    {
        "a","an","the","to","of","in","on","at","by","for","and","or","but","with","from","into","as","so","if","nor",
        "de","la","le","el","les","los","las","y","et","und","der","die","das","du","il","lo","en",
    };
    static readonly HashSet<string> CollagePhraseStarts = new(StringComparer.Ordinal)
    {
        "and","but","or","so","until","till","'til","when","while","because","'cause","cause","then","if","where",
        "now","oh","yeah","et","mais","y","pero","und","aber",
    };
    static readonly float[] LinesBuckets =
        { 20f, 24f, 28f, 32f, 40f, 48f, 56f, 64f, 80f, 96f, 112f, 128f,
          160f, 192f, 224f, 256f, 320f, 384f, 512f, 640f };
    static readonly Func<Glyph> LinesKept = () => null;
    static readonly List<Draw> NoDraws = new();
    static readonly HashSet<string> PosterSmallWords = new(StringComparer.Ordinal)
    {
        "a","an","the","to","of","in","on","at","by","for","and","or","but","with",
        "from","into","onto","as","so","if","than","til","till","'til","nor","de",
        "la","le","el","les","los","las","y","et","und","der","die","das","du","il","lo","en",
    };
    static readonly float[] RevealStops = { 500, 600, 700 };
    /// <summary>
    /// A set of whatever WordTiming.Characters yields for this string of Latin and Cyrillic vowels.
    /// </summary>
    static readonly HashSet<string> RevealVowels =
        WordTiming.Characters("aeiouyàáâäãåèéêëìíîïòóôöõùúûüýÿæœаеёиоуыэюяіїє").ToHashSet();
    /// <summary>
    /// Wd is W0 times √0.8236 (about 0.9075), which is roughly 29.65.
    /// </summary>
    static readonly double SlotSpringW0 = 32.67256359733385,
        SlotSpringWd = SlotSpringW0 * Math.Sqrt(0.8236);
    /// <summary>
    /// 3π / Wd is one and a half periods of the Wd oscillation, about 0.318 s.
    /// </summary>
    static readonly double SlotSettled = Math.PI * 3.0 / SlotSpringWd;
    static readonly float SlotRim = MathF.Acos(0.2f);
    /// <summary>
    /// acos(0.2) is about 1.369 rad; its sine, 0.98, scaled by 4/4.8 gives about 0.816.
    /// </summary>
    static readonly float SlotRimY = MathF.Sin(SlotRim) * 4f / 4.8f;
    static readonly float[] WallBuckets = { 24, 32, 48, 64, 96, 128, 192, 256, 384 };
    static readonly Vector3 WaveK = new(1.31f, 2.63f, 6.10f);

    /// <summary>
    /// Places a jittered point inside cell c of an 8×3 grid and normalises it to the unit square;
    /// each axis moves by (Seeded − 0.5)·0.62 from the cell centre.
    /// </summary>
    static Vector2 CellPoint((int, int) c, int salt, int i)
    {
        Vector2 d = new(Seeded(i, salt), Seeded(i, salt + 1));
        Vector2 off = d - new Vector2(0.5f);
        // Cell (3, 1) with both draws at 0.5 lands at (3.5/8, 1.5/3) = (0.4375, 0.5).
        return (new Vector2(c.Item1, c.Item2) + new Vector2(0.5f) + off * 0.62f) / new Vector2(8f, 3f);
    }
    /// <summary>Node distance on the 8×3 map, a row counting 1.4 times a column.</summary>
    internal static float CellDistance((int, int) a, (int, int) b)
    {
        // From (0, 0) to (1, 1) this gives √(1 + 1.96) ≈ 1.72.
        Vector2 d = new((float)(a.Item1 - b.Item1), (a.Item2 - b.Item2) * 1.4f);
        return MathF.Sqrt(d.X * d.X + d.Y * d.Y);
    }
    /// <summary>
    /// Map point (0.5, 0.5) lands at the screen's horizontal middle and at the scene's Centre
    /// fraction of its height; areaW and areaH scale the offsets from there.
    /// </summary>
    Vector2 NodeOnScreen(int i, ref MetroMapScope a)
        => new(a.width / 2f + (a.map.Point[i].X - 0.5f) * a.areaW,
            a.height * (float)a.scene.Centre + (a.map.Point[i].Y - 0.5f) * a.areaH);
    void AddLine(Vector2 from, Vector2 to, Vector3 ink, float alpha, float half, float glow, bool taper, ref MetroMapScope a)
    {
        Vector2 d = to - from;
        float length = d.Length();
        // Segments under half a pixel long, or at alpha 0.003 or less, add nothing.
        if (length > 0.5f && alpha > 0.003f)
        {
            // The glyph is stretched to half the segment length along its angle, and across it to
            // the half stroke plus the glow's reach plus 2.
            a.output.Add(new Draw
            {
                Glyph = lineGlyph,
                Center = (from + to) / 2f,
                Size = 1f,
                Ink = ink,
                BarInk = ink,
                BarText = ink,
                Alpha = alpha,
                Angle = MathF.Atan2(d.Y, d.X),
                Stretch = new Vector2(length / 2f, half + glow * PtReach + 2f),
                Glow = glow,
                Shape = Shape.Line,
                Stroke = half,
                Taper = taper,
            });
        }
    }
    /// <summary>
    /// Draws only the first reach fraction of the link (0.5 stops halfway), with a.unit as half
    /// stroke and 3.2 units of glow.
    /// </summary>
    void AddLink(Vector2 from, Vector2 to, ref MetroMapScope a, ref LinkScope b)
        => AddLine(from, from + (to - from) * b.reach, b.ink, b.bright * a.fading, a.unit, a.unit * 3.2f, false, ref a);
    void AddWord(List<Draw> output, LyricWord word, float textX, float y, float size, float tilt, float swing, float bar,
        Vector3 ink, Vector3 barInk, Vector3 barText, float alpha, float shadow, bool italicFace, float amount)
    {
        // Words below 0.002 of their presence are skipped, as are texts for which TextGlyph
        // returns null.
        if (amount > 0.002f)
        {
            Glyph g = TextGlyph(word.Text, italicFace ? Face.WordItalic : Face.Word, size);
            if (g != null)
                output.Add(new Draw
                {
                    Glyph = g,
                    Center = new Vector2(textX, y),
                    Size = size,
                    Ink = ink,
                    BarInk = barInk,
                    BarText = barText,
                    Bar = bar,
                    Shadow = shadow,
                    Alpha = alpha * amount,
                    Angle = tilt + swing,
                });
        }
    }
    void DrawCover(CoverTexture cover, float alpha, LyricsScene scene, float w, float h, int backMode, bool plainBack)
    {
        // Without a cover, back mode 4 becomes 5, plain backs keep their mode, and anything else
        // falls to 2; with a cover, the mode passes through as given.
        int mode = cover == null ? backMode == 4 ? 5 : plainBack ? backMode : 2 : backMode;
        var uniforms = new BackUniforms
        {
            Aspect = w / h,
            Time = (float)scene.Time,
            Mode = mode,
            Alpha = alpha,
            Width = w,
            Height = h,
        };
        Set(backBuffer, in uniforms);
        // The blank texture fills both slots when there is no cover, so the shader always has
        // something bound.
        context.PSSetShaderResource(0, cover?.Picture ?? blank);
        context.PSSetShaderResource(1, cover?.Soft ?? blank);
        context.Draw(3, 0);
    }
    /// <summary>
    /// √(12σ²/3 + 1) = √(4σ² + 1), rounded, at least 1, and forced odd by | 1; for σ = 2, √17
    /// rounds to 4, which becomes 5.
    /// </summary>
    internal static int BoxWidth(float sigma)
        => Math.Max(1, (int)MathF.Round(MathF.Sqrt(12f * sigma * sigma / 3f + 1f))) | 1;
    internal static float Radians(float d) => d * MathF.PI / 180f;
    static double WaveStart(int start, ref WaveScope a) => a.words[start].Start;
    /// <summary>
    /// A wave opens at the first word, or at a word starting more than 1.8 s after the previous one
    /// ended.
    /// </summary>
    static bool OpensWave(int start, ref WaveScope a)
        => start == 0 || a.words[start].Start - a.words[start - 1].End > 1.8;
    static float WaveRise(int start, ref WaveScope a)
    {
        // Only an opening word fades in; later words in a wave are fully present.
        if (!OpensWave(start, ref a))
            return 1f;
        // The rise starts one second before the opening word and takes 0.4 seconds to reach full.
        return HoloClamp((float)((a.pos - (WaveStart(start, ref a) - 1d)) / 0.4));
    }
    /// <summary>
    /// The caller must pass end ≥ 1 because end − 1 is read; the wave stays up unless end is past
    /// the last word or the next word follows a gap over 1.8 s.
    /// </summary>
    static float WaveFall(int end, ref WaveScope a)
    {
        if (end < a.words.Count && !(a.words[end].Start - a.words[end - 1].End > 1.8))
            return 1f;
        // The fall starts 0.7 s after the last word ends and lasts 0.35 seconds.
        return 1f - HoloClamp((float)((a.pos - a.words[end - 1].End - 0.7) / 0.35));
    }
    static void AddWaveLine((int, int) l, float slot, float presence, ref WaveScope a)
        => a.lines.Add((l, slot, presence, l.Item1, l.Item2));
    /// <summary>
    /// Depth 0.5 keeps 0.1 of the camera offset; beyond 1/1.8 (about 0.556) the offset flips sign.
    /// </summary>
    static Vector2 WaveCamera(float depth, ref WaveScope a) => a.camera * (1f - 1.8f * depth);
    LinesSet LinesFor(int line, ref LinesScope a)
        => LinesLaidOut(a.song, line, a.room / a.font, a.column, a.bucket);
    /// <summary>
    /// Bold names are measured 1.16 times larger than regular ones, matching the 1.16 size Reach
    /// uses for name boxes.
    /// </summary>
    static float BoldWidth(int i, ref MetroRouteScope a) => a.route.Bold[i] * 1.16f * a.route.Scale[i];
    static float RegularWidth(int i, ref MetroRouteScope a) => a.route.Regular[i] * a.route.Scale[i];
    /// <summary>
    /// Builds one horizontal candidate (side 0) from a.start and appends it to a.tries; how matters
    /// only when the previous route was also a bar.
    /// </summary>
    static void TryBar(int how, ref MetroRouteScope a)
    {
        var attempt = new MetroTry { Shape = MetroShape.Bar, Side = 0 };
        attempt.Corners.Add(a.start);
        float x, y;
        // No previous route means the line runs straight right by MetroLead before its first stop.
        if (a.prevSide < 0)
        {
            x = a.start.X + MetroLead;
            y = a.start.Y;
        }
        else if (a.prevSide == 0 && how == 0)
        {
            // The climb is up-right at 45° and grows with depth below y = 3, by up to 3 more;
            // start.Y 5 with a seed of 0.5 gives 2 + 0.65 + 2 = 4.65.
            float rise = 2f + 1.3f * Seeded(a.line, 17) + MathF.Min(MathF.Max(a.start.Y - 3f, 0f), 3f);
            Vector2 corner = a.start + new Vector2(rise, -rise);
            attempt.Corners.Add(corner);
            x = corner.X + MathF.Max(a.tangent45 + 0.85f, BoldWidth(0, ref a) / 2f + 0.1f);
            y = corner.Y;
        }
        else if (a.prevSide == 0)
        {
            // The other bar-after-bar case runs right past the previous name, then drops
            // down-right by 2 to 3.3 before the stops begin.
            float drop = 2f + 1.3f * Seeded(a.line, 18);
            Vector2 bend = a.start + new Vector2(MathF.Max(a.before / 2f + 0.45f, a.tangent45 + 0.9f), 0f);
            Vector2 corner = bend + new Vector2(drop, drop);
            attempt.Corners.Add(bend);
            attempt.Corners.Add(corner);
            x = corner.X + a.tangent45 + 0.85f;
            y = corner.Y;
        }
        else
        {
            // After a side route, the line drops 1.55 straight down and turns right.
            Vector2 corner = a.start + new Vector2(0f, 1.55f);
            attempt.Corners.Add(corner);
            x = corner.X + MathF.Max(2f, BoldWidth(0, ref a) / 2f - 0.2f);
            y = corner.Y;
        }
        attempt.At = new Vector2[a.n];
        float along = x;
        for (int i = 0; i < a.n; i++)
        {
            // Stops are spaced so that either of two neighbours can be the bold one without their
            // names touching, with at least 1.9 between them.
            if (i > 0)
                along += MathF.Max(MathF.Max(BoldWidth(i - 1, ref a) + RegularWidth(i, ref a),
                    RegularWidth(i - 1, ref a) + BoldWidth(i, ref a)) / 2f + 0.6f, 1.9f);
            attempt.At[i] = new Vector2(along, y);
        }
        // The last stop closes the corner list, so the route must have at least one stop (a.n ≥
        // 1).
        attempt.Corners.Add(attempt.At[^1]);
        a.tries.Add(attempt);
    }
    /// <summary>
    /// Builds a side candidate (side 1) that runs diagonally down-right for Slope and straight down
    /// otherwise, with stops MetroStep apart along dir.
    /// </summary>
    static void TrySide(MetroShape shape, ref MetroRouteScope a)
    {
        var attempt = new MetroTry { Shape = shape, Side = 1 };
        Vector2 dir = shape == MetroShape.Slope ? new Vector2(1f, 1f) : new Vector2(0f, 1f);
        attempt.Corners.Add(a.start);
        Vector2 first;
        // Dividing by √2 makes a diagonal lead cover the same distance as a straight MetroLead.
        if (a.prevSide < 0)
            first = a.start + dir * (shape == MetroShape.Slope ? MetroLead / MathF.Sqrt(2f) : MetroLead);
        else if (a.prevSide == 0)
        {
            // After a bar, the track runs right past the previous name and clears the turn radius
            // before bending onto dir.
            float radius = shape == MetroShape.Slope ? a.tangent45 : MetroBendRadius;
            Vector2 bend = a.start + new Vector2(MathF.Max(a.before / 2f + (shape == MetroShape.Slope ? 0.4f : 0.75f), radius + 0.5f), 0f);
            attempt.Corners.Add(bend);
            first = bend + dir * (shape == MetroShape.Slope ? 0.95f : 2.05f);
        }
        else if (shape == MetroShape.Slope)
        {
            Vector2 bend = a.start + new Vector2(0f, 0.9f);
            attempt.Corners.Add(bend);
            // Max(0.95, 0.72) is always 0.95.
            first = bend + dir * MathF.Max(0.95f, 0.72f);
        }
        else
            first = a.start + dir * MetroStep;
        attempt.At = new Vector2[a.n];
        for (int i = 0; i < a.n; i++)
            attempt.At[i] = first + dir * (i * MetroStep);
        attempt.Corners.Add(attempt.At[^1]);
        a.tries.Add(attempt);
    }
    static void Grow(Vector2 min, Vector2 max, ref BoundsScope a)
    {
        a.min = Vector2.Min(a.min, min);
        a.max = Vector2.Max(a.max, max);
    }
    static (Vector2 min, Vector2 max) Reach(int from, int through, ref MetroRouteScope a)
    {
        // Starts as an inverted box, so an empty range with from > 0 comes back still inverted.
        Vector2 min = new(float.MaxValue), max = new(float.MinValue);
        // The first stop also reserves 0.4 around the route start so the junction stays in
        // the fit.
        if (from == 0)
        {
            min = Vector2.Min(min, a.start - new Vector2(0.4f));
            max = Vector2.Max(max, a.start + new Vector2(0.4f));
        }
        // Each stop adds its name box and a 0.5 margin around its dot; this uses a.route, not a
        // candidate in a.tries.
        for (int i = from; i <= through; i++)
        {
            (Vector2 low, Vector2 high) = MetroNameBox(a.route.At[i], a.route.Side, BoldWidth(i, ref a), 1.16f * a.route.Scale[i]);
            min = Vector2.Min(min, Vector2.Min(low, a.route.At[i] - new Vector2(0.5f)));
            max = Vector2.Max(max, Vector2.Max(high, a.route.At[i] + new Vector2(0.5f)));
        }
        return (min, max);
    }
    static bool FitsInLand(int from, int through, ref MetroRouteScope a, ref FitScope b)
    {
        (Vector2 min, Vector2 max) = Reach(from, through, ref a);
        // True when both spans fit inside fw by fh.
        return max.X - min.X <= b.fw && max.Y - min.Y <= b.fh;
    }
    /// <summary>
    /// Flip multiplies per axis and plan.F·reach scales route units into pixels around the screen
    /// middle.
    /// </summary>
    Vector2 ToScreen((Vector2 at, float reach) cam, Vector2 p, ref MetroViewScope a)
        => a.middle + (p - cam.at) * a.flip * (a.plan.F * cam.reach);
    Vector2 ToView(Vector2 p, ref MetroViewScope a)
        => a.middle + (p - a.cam) * a.flip * a.unit;
    /// <summary>
    /// A box of half-size reach counts as visible if it overlaps the screen extended by 4 pixels on
    /// each side.
    /// </summary>
    bool Reaches(Vector2 centre, float reach, ref MetroViewScope a)
        => centre.X + reach > -4f && centre.X - reach < a.w + 4f
            && centre.Y + reach > -4f && centre.Y - reach < a.h + 4f;
    /// <summary>
    /// Returns how far along its route the train is at time at, and which route it is on.
    /// </summary>
    double DistanceAt(double at, out int onRoute, ref MetroViewScope a)
    {
        WordClock clock = new(a.words, at);
        int i = clock.Index;
        // Once the next word's departure time has passed, the train is between stops; it starts
        // from 0 when the next word opens a new route.
        if (i + 1 < a.count && at >= MetroDepart(a.plan, i + 1))
        {
            int next = i + 1;
            MetroRoute route = a.plan.Routes[a.plan.LineOf[next]];
            int k = next - route.First;
            float from = k == 0 ? 0f : route.S[k - 1],
                until = route.S[k];
            double take = MetroTravel(a.plan, next);
            // If the next word starts at 10 s with 0.4 s of travel, at 9.8 s ahead is 0.5 and
            // MetroEase gives 0.5, so the train is halfway.
            float ahead = (float)((at - (a.words[next].Start - take)) / take);
            onRoute = a.plan.LineOf[next];
            return from + (until - from) * MetroEase(ahead);
        }
        // Before the first word the train waits at distance 0 on route 0.
        if (i < 0)
        {
            onRoute = 0;
            return 0.0;
        }
        MetroRoute current = a.plan.Routes[a.plan.LineOf[i]];
        onRoute = a.plan.LineOf[i];
        return current.S[i - current.First];
    }
    void AddStationName(Face face, float width, float size, float amount, ref MetroViewScope a, ref MetroStopScope b, ref MetroNameScope c)
    {
        if (amount > 0.002f)
        {
            // The slide offset is applied in full at named 0 and is gone once MetroOut reaches 1.
            Vector2 centre = ToView(MetroNameAt(c.route.At[b.i], c.route.Side, width, size) + c.slide * (1f - MetroOut(b.named)), ref a);
            float reach = width * size * a.unit;
            // The cull uses half the name's pixel width plus one text size as its reach.
            if (Reaches(centre, reach / 2f + size * a.unit, ref a))
            {
                Glyph g = TextGlyph(c.route.Text[b.i], face, c.px);
                if (g != null)
                    a.output.Add(Plain(g, centre, size * a.unit, c.ink, c.alpha * amount, 0f, a.shadow, 0f));
            }
        }
    }
    static Vector2 CloudSpot(ref PrimitiveArgs a, ref WordArgs b, ref GoldenArgs c, ref CloudArgs d)
    {
        // Distance lies between 0.2 and 1.2 spreads, drawn toward the inner 0.2 by the power 1.5
        // (a draw of 0.5 gives about 0.55, not 0.7); half the glyphs turn one way and half the other.
        float distance = (0.2f + 1f * MathF.Pow(PtRandom(b.word.Id, c.i, 3), 1.5f)) * a.spread;
        // With the turn at 0, a draw giving angle 0 puts the glyph 1.3·distance·scale to the right
        // of home.
        float angle = PtRandom(b.word.Id, c.i, 4) * MathF.PI * 2f + (PtRandom(b.word.Id, c.i, 6) < 0.5f ? a.time.Turn : -a.time.Turn);
        // The breath multiplier is 1 plus the integer part of twice draw 7, and the size sways
        // between 0.86 and 1.14.
        float scale = 1f + 0.14f * MathF.Sin(a.time.Breath * (1 + (int)(PtRandom(b.word.Id, c.i, 7) * 2f)) + PtRandom(b.word.Id, c.i, 8) * MathF.PI * 2f);
        // The vertical offset is flattened by 0.7 relative to the horizontal 1.3 scale.
        return d.home + new Vector2(MathF.Cos(angle) * distance * 1.3f, MathF.Sin(angle) * distance * 0.7f) * scale;
    }

    // What the map, caption, wave, lines, metro and poster helpers above read of their layout.
    struct WaveScope
    {
        public IReadOnlyList<LyricWord> words;
        public double pos;
        public Vector2 camera;
        /// <summary>
        /// Each entry holds a line, its slot, its presence, and the line's two ends repeated as
        /// Start and End.
        /// </summary>
        public List<((int, int) Line, float Slot, float Presence, int Start, int End)> lines;
    }

    struct LinesScope
    {
        public LinesKaraoke song;
        /// <summary>
        /// LinesFor passes room / font to LinesLaidOut.
        /// </summary>
        public float room, font, bucket;
        public bool column;
    }

    struct MetroMapScope
    {
        public LyricsScene scene;
        public StarMap map;
        public List<Draw> output;
        /// <summary>
        /// Fading multiplies every link's brightness in AddLink.
        /// </summary>
        public float width, height, areaW, areaH, unit, fading;
    }

    struct LinkScope
    {
        public Vector3 ink;
        public float bright, reach;
    }

    struct MetroRouteScope
    {
        public MetroRoute route;
        public List<MetroTry> tries;
        public Vector2 start;
        public float before, tangent45;
        /// <summary>
        /// prevSide below 0 means no previous route; 0 means a bar and above 0 means a side route.
        /// </summary>
        public int line, n, prevSide;
    }

    struct BoundsScope { public Vector2 min, max; }

    struct FitScope { public float fw, fh; }

    struct MetroViewScope
    {
        public IReadOnlyList<LyricWord> words;
        public MetroPlan plan;
        public List<Draw> output;
        public Vector2 cam, middle, flip;
        public float w, h, unit, shadow;
        public int count;
    }

    struct MetroStopScope
    {
        public int i;
        public float named;
    }

    struct MetroNameScope
    {
        public MetroRoute route;
        public Vector3 ink;
        public Vector2 slide;
        public float px, alpha;
    }

    /// <summary>Where a station's name stands, its width taken at size 1: under its dot on a bar (side 0), beside it
    /// on a slope or a drop (side 1), whose track runs on below the dot; either way clear of the line.</summary>
    static Vector2 MetroNameAt(Vector2 at, int side, float width, float size) =>
        at + (side == 0 ? new Vector2(0f, MetroBelow + size / 2f) : new Vector2(MetroGap + width * size / 2f, 0f));

    /// <summary>The box a station's name takes, its width as drawn and its size in route units (Reach hands in
    /// BoldWidth, already at the size).</summary>
    static (Vector2 Low, Vector2 High) MetroNameBox(Vector2 at, int side, float width, float size)
    {
        // MetroNameAt multiplies width by size, so width / size is passed in; width 3 at size 1.16
        // still centres a side name 1.5 from its dot.
        Vector2 centre = MetroNameAt(at, side, width / size, size), half = new(width / 2f, size / 2f);
        return (centre - half, centre + half);
    }

    /// <summary>How long the train takes to reach word i: most of the time since the word before
    /// started, kept between 0.12 s and 0.5 s; the first word, and one after a long pause, take 0.5 s.</summary>
    static double MetroTravel(MetroPlan plan, int i) =>
        i == 0 || plan.Words[i].Start - plan.Words[i - 1].End > MetroLongPause ? 0.5
            : Math.Clamp((plan.Words[i].Start - plan.Words[i - 1].Start) * 0.6, 0.12, 0.5);

    /// <summary>When the train leaves for word i, so it pulls in as the word is sung.</summary>
    static double MetroDepart(MetroPlan plan, int i) => plan.Words[i].Start - MetroTravel(plan, i);

    /// <summary>The train's run between stations: it pulls away and brakes in.</summary>
    static float MetroEase(float x)
    {
        x = Math.Clamp(x, 0f, 1f);
        // Smoothstep: 0.25 gives 0.15625 and 0.5 gives 0.5, with zero slope at both ends.
        return x * x * (3f - 2f * x);
    }

    /// <summary>A name's slide into place as it is named: quick at first, settling.</summary>
    static float MetroOut(float x)
    {
        x = Math.Clamp(x, 0f, 1f);
        // Cubic ease-out: 0.5 already gives 0.875.
        return 1f - (1f - x) * (1f - x) * (1f - x);
    }
}
