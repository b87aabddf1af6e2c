/*
 * Lays out and animates two lyric views: a wall of text rows that scrolls and lifts the word being
 * sung, and a strip where the words ride a moving wave. LayoutWall fills a per-frame WallFrame
 * from the scene and the plan from WallPlanFor, then walks the visible rows, wrapping them by the
 * plan's period. It draws each row as pieces cut from a slab texture that WallSlabMake and
 * WallMake build, then draws enlarged copies of recently lifted words, each with a drop shadow,
 * over the rows. The timing curves (WallGlide, WallSpring, WallSettleAt) drive both the lift and
 * the scroll, and WallMoving and WaveformMoving tell the caller whether either view is still
 * animating. On the wave side, WaveMusic blends heard levels with a word-timed estimate, WaveFocus
 * gives a fractional word index that glides between words, and WavePlace spreads the focus's run
 * along a WaveCurve, using a WaveSong cached per word list.
 */
using System.Buffers;
using System.Numerics;
using Needle.Lyrics;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Needle.Rendering.Lyrics;

public sealed partial class LyricsEngine : IDisposable
{
    /// <summary>The per-frame state the wall's row, offset, look and lift helpers read.</summary>
    private struct WallFrame
    {
        public IReadOnlyList<LyricWord> Words;
        public WallPlan Plan;
        public int Count;
        /// <summary>
        /// Song position in seconds, copied from the scene; every timing helper compares word
        /// starts and ends against it.
        /// </summary>
        public double Pos;
        public float Font;
        public float Pitch;
        public Vector3 Past;
        public Vector3 Next;
        /// <summary>
        /// Coming, Sung, Ahead and Lit are alpha levels that LayoutWall picks per backdrop; Coming
        /// and Lit also bound the range that scales a part's shadow.
        /// </summary>
        public float Coming;
        public float Sung;
        public float Ahead;
        public float Lit;
        /// <summary>
        /// Scroll comes from WallScroll, BoxPx is the plan's Box times the font size, and YTop is
        /// the rounded pixel where a box centred on the screen's centre line starts.
        /// </summary>
        public float Scroll;
        public float BoxPx;
        public float YTop;
    }

    /// <summary>The song set out as wall rows at one font size, with where each word sits.</summary>
    private sealed class WallPlan
    {
        public required IReadOnlyList<LyricWord> Words;
        public required float W, H, Font, Pitch, Box, Left, Column, Slash;
        public required WallRow[] Rows;
        /// <summary>
        /// Index of the copy whose words get live looks; items of every other copy are drawn in
        /// Next ink at the Coming alpha.
        /// </summary>
        public required int Real;
        public required bool Rtl;
        /// <summary>
        /// RowOf and ItemOf map a word index to the row and item that hold it, which is how the
        /// lifted-word pass finds the word's text and position.
        /// </summary>
        public required int[] RowOf, ItemOf, LineFirst, LineNext, LinePrev;
        /// <summary>
        /// Indexed by word: Target is the scroll value WallScroll glides toward, Lift the size
        /// factor of the lifted copy, and Open the extra pixels a lifted word widens the visible
        /// row range by.
        /// </summary>
        public required float[] Target, Lift, Open;
        public required string[] SlabKeys, SlabHaloKeys;

        /// <summary>Rows before the wall repeats: every copy of the song with its end rows.</summary>
        public int Period => Rows.Length;
    }

    /// <summary>One wall row: its words (item m is word Word[m] of copy Copy[m]) and the parts along it.</summary>
    private sealed class WallRow
    {
        public required string Key;
        public required float Width, Free;
        /// <summary>
        /// Word and Copy are per item; PartItem maps each part to its item and ItemPart maps back,
        /// so a lifted item can read the sideways offset of its part.
        /// </summary>
        public required int[] Word, Copy, PartItem, ItemPart;
        public required string[] Text;
        /// <summary>
        /// X0 and X1 bound each item; Sep is where the slash after an item goes, NaN when there is
        /// none; PartX0 and PartX1 bound each part.
        /// </summary>
        public required float[] X0, X1, Sep, PartX0, PartX1;
        public required bool[] PartSlash;
    }

    /// <summary>How a wall word looks now: its colour, its light and its sideways shift.</summary>
    private record struct WallLook(Vector3 Ink, float Alpha, float Dx);

    /// <summary>One slab's glyph: up to three rows of the plan drawn into a single texture.</summary>
    private Glyph? WallSlabMake(WallPlan plan, int slab, bool halo, string key)
    {
        float font = plan.Font;
        float pitch = plan.Pitch;
        // Slab n covers rows n*Rows onward, and the last slab may be short: with 7 plan rows and a
        // Rows of 3, slab 2 starts at row 6 and holds one row.
        int first = slab * Rows;
        int count = Math.Min(Rows, plan.Rows.Length - first);
        // A slab index past the end yields null, and LayoutWall skips that row.
        if (count <= 0)
        {
            return null;
        }

        // The texture is as wide as the widest row in the slab, so shorter rows leave empty space
        // on the right.
        float width = 0;
        for (int r = first; r < first + count; r++)
        {
            width = MathF.Max(width, plan.Rows[r].Width);
        }

        // Height is one pitch per row after the first plus one box height for the last row; the
        // key passed to Cached must tell slabs and their halo variants apart.
        return Cached(key, () => WallMake(new Vector2(width, (count - 1) * pitch + plan.Box * font), font, halo, (ctx, at, brush) =>
        {
            for (int row = 0; row < count; row++)
            {
                WallRow line = plan.Rows[first + row];
                for (int item = 0; item < line.Text.Length; item++)
                {
                    using (IDWriteTextLayout layout = WallTextLayout(line.Text[item], font))
                    {
                        // Rows stack one pitch apart, and each item sits at its X0 measured from
                        // the padded origin.
                        ctx.DrawTextLayout(at + new Vector2(line.X0[item], row * pitch), layout, brush, DrawTextOptions.None);
                    }

                    // A NaN separator means no slash follows this item.
                    if (!float.IsNaN(line.Sep[item]))
                    {
                        using IDWriteTextLayout slash = WallTextLayout("/", font);
                        ctx.DrawTextLayout(at + new Vector2(line.Sep[item], row * pitch), slash, brush, DrawTextOptions.None);
                    }
                }
            }
        }));
    }

    /// <summary>
    /// Rasterises a drawing into a mip-mapped texture: coverage in the red channel and, with a halo,
    /// coverage spread by a downsampled triple box blur in the green one.
    /// </summary>
    private Glyph? WallMake(Vector2 size, float fontSize, bool halo, Action<ID2D1DeviceContext, Vector2, ID2D1Brush> draw)
    {
        // Padding of about a quarter of the font size on every side leaves room for the halo: a
        // font of 40 gives pad 10, so a 300×80 drawing becomes 320×100.
        float pad = MathF.Ceiling(fontSize * 0.24f);
        int width = (int)(MathF.Ceiling(size.X) + pad * 2);
        int height = (int)(MathF.Ceiling(size.Y) + pad * 2);
        // Oversized or empty sizes return null before any buffer is rented or drawn.
        if (width >= 8192 || height >= 8192 || width <= 0 || height <= 0)
        {
            return null;
        }

        int pixels = width * height;
        // The coverage buffer is handed back to the shared byte pool in the finally block below,
        // alongside the rented buffers.
        byte[] coverage = Coverage(width, height, ctx =>
        {
            using ID2D1SolidColorBrush brush = ctx.CreateSolidColorBrush(new Color4(1, 1, 1, 1));
            draw(ctx, new Vector2(pad, pad), brush);
        });
        // A rented array may be longer than asked; only the first pixels*4 bytes are written and
        // uploaded.
        byte[] rgba = ArrayPool<byte>.Shared.Rent(pixels * 4);
        float[]? blur = null;
        int[]? left = null;
        int[]? right = null;
        float[]? frac = null;
        ID3D11Texture2D texture;
        try
        {
            // The halo works on a downsampled grid: a font of 40 gives sigma 3.2 and step 2, so
            // the blur grid is about half the size each way; step stays between 1 and 4.
            float sigma = fontSize * 0.16f / 2;
            int step = Math.Clamp((int)(sigma / 1.5f), 1, 4);
            int blurWidth = (width + step - 1) / step;
            int blurHeight = (height + step - 1) / step;
            if (halo)
            {
                // Pooled arrays can hold old data, so the cells that are summed into are cleared
                // first.
                blur = ArrayPool<float>.Shared.Rent(blurWidth * blurHeight);
                Array.Clear(blur, 0, blurWidth * blurHeight);
                // Each step×step block of coverage is summed into one cell; at a ragged right or
                // bottom edge a cell gets fewer samples and so reads darker.
                for (int y = 0; y < height; y++)
                {
                    int to = y / step * blurWidth;
                    int from = y * width;
                    for (int x = 0; x < width; x++)
                    {
                        blur[to + x / step] += coverage[from + x];
                    }
                }

                // Dividing by step² and 255 turns each sum into an average coverage between 0 and
                // 1.
                float scale = 1f / (step * step * 255f);
                for (int k = 0; k < blurWidth * blurHeight; k++)
                {
                    blur[k] *= scale;
                }

                float s = sigma / step;
                // Box width for three passes to approach a Gaussian of sigma s: with s 1.6 the
                // root of 11.24 rounds to 3, and box|1 keeps the width odd so the box stays
                // centred.
                int box = Math.Max(1, (int)MathF.Round(MathF.Sqrt(12f * s * s / 3f + 1f)));
                for (int pass = 0; pass < 3; pass++)
                {
                    BoxBlur(blur, blurWidth, blurHeight, box | 1);
                }

                // Column sample positions for the bilinear upsample are worked out once and shared
                // by every output row.
                left = ArrayPool<int>.Shared.Rent(width);
                right = ArrayPool<int>.Shared.Rent(width);
                frac = ArrayPool<float>.Shared.Rent(width);
                for (int x = 0; x < width; x++)
                {
                    // Maps a pixel centre to blur-grid coordinates, clamped to the grid; with step
                    // 2, pixel 5 samples at 2.25, between cells 2 and 3 with fraction 0.25.
                    float at = Math.Clamp((x + 0.5f) / step - 0.5f, 0f, blurWidth - 1);
                    left[x] = (int)at;
                    right[x] = Math.Min(left[x] + 1, blurWidth - 1);
                    frac[x] = at - left[x];
                }
            }

            for (int y = 0; y < height; y++)
            {
                int line = y * width;
                // Without a halo the green channel repeats the coverage; blue and alpha are always
                // 255.
                if (blur is null || left is null || right is null || frac is null)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int o = (line + x) * 4;
                        byte ink = coverage[line + x];
                        rgba[o] = ink;
                        rgba[o + 1] = ink;
                        rgba[o + 2] = 255;
                        rgba[o + 3] = 255;
                    }
                }
                else
                {
                    // The row's vertical sample position and weight, worked out the same way as
                    // the columns.
                    float at = Math.Clamp((y + 0.5f) / step - 0.5f, 0f, blurHeight - 1);
                    int top = (int)at * blurWidth;
                    int bottom = Math.Min((int)at + 1, blurHeight - 1) * blurWidth;
                    float down = at - (int)at;
                    for (int x = 0; x < width; x++)
                    {
                        int o = (line + x) * 4;
                        byte ink = coverage[line + x];
                        float upper = blur[top + left[x]] + (blur[top + right[x]] - blur[top + left[x]]) * frac[x];
                        float lower = blur[bottom + left[x]] + (blur[bottom + right[x]] - blur[bottom + left[x]]) * frac[x];
                        float glow = upper + (lower - upper) * down;
                        float solid = ink / 255f;
                        rgba[o] = ink;
                        // Green is the ink laid over the glow, so it never falls below the ink:
                        // solid 0.5 and glow 0.4 give 0.7, stored as 179.
                        rgba[o + 1] = (byte)Math.Clamp((int)((solid + glow * (1f - solid)) * 255f + 0.5f), 0, 255);
                        rgba[o + 2] = 255;
                        rgba[o + 3] = 255;
                    }
                }
            }

            // The texture allows render-target use and mip generation, but only level 0 is written
            // here; the view goes into needsMips below.
            Texture2DDescription description = new(Format.R8G8B8A8_UNorm, (uint)width, (uint)height, 1, 0,
                BindFlags.ShaderResource | BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None, 1, 0,
                ResourceOptionFlags.GenerateMips);
            texture = device.CreateTexture2D(description);
            // The row pitch is four bytes per pixel with no padding, which matches how rgba was
            // filled.
            context.UpdateSubresource(rgba, texture, 0, (uint)(width * 4), 0);
        }
        finally
        {
            // The finally block returns every rented buffer even if texture creation throws; the
            // null checks cover the buffers that are only rented with a halo.
            ArrayPool<byte>.Shared.Return(coverage);
            ArrayPool<byte>.Shared.Return(rgba);
            if (blur is not null)
            {
                ArrayPool<float>.Shared.Return(blur);
            }

            if (left is not null)
            {
                ArrayPool<int>.Shared.Return(left);
            }

            if (right is not null)
            {
                ArrayPool<int>.Shared.Return(right);
            }

            if (frac is not null)
            {
                ArrayPool<float>.Shared.Return(frac);
            }
        }

        ID3D11ShaderResourceView view = device.CreateShaderResourceView(texture);
        needsMips.Add(view);
        float w = width;
        float h = height;
        // Half is half the texture size in font units; the rectangle gives pad and drawing size as
        // fractions of the texture, and LayoutWall reads its X to recover the pad in pixels.
        return new Glyph(texture, view, new Vector2(w / fontSize / 2, h / fontSize / 2),
            new Vector4(pad / w, pad / h, size.X / w, size.Y / h));
    }

    /// <summary>A single word of the wall at a bucketed pixel size, for the lifted copy.</summary>
    private Glyph? WallWordGlyph(string text, float pixels)
    {
        // Snapping the pixel size to WallBuckets lets nearby sizes share one cached glyph under
        // the bucket-and-text key.
        float bucket = Bucket(WallBuckets, pixels);
        return Cached($"wallw{bucket}|{text}", () =>
        {
            using IDWriteTextLayout layout = WallTextLayout(text, bucket);
            return MakeGlyph(Measure(layout), bucket, (ctx, at, brush) => ctx.DrawTextLayout(at, layout, brush, DrawTextOptions.None));
        });
    }

    /// <summary>A critically damped approach from 0 to 1.</summary>
    private static float WallGlide(float t, float rate)
    {
        // The negated test also sends NaN to 0, not only times at or before zero.
        if (!(t > 0))
        {
            return 0;
        }

        float a = rate * t;
        // 1-(1+a)e^-a rises smoothly from 0 with zero slope: a=1 gives about 0.264 and a=3 about
        // 0.801; past a=8 (about 0.997) it returns exactly 1.
        return a > 8 ? 1 : 1 - (1 + a) * MathF.Exp(-a);
    }

    /// <summary>An underdamped spring from 0 to 1 that overshoots once and rests after 0.62 s.</summary>
    private static float WallSpring(float t)
    {
        // NaN and non-positive times give 0, so the spring starts from rest.
        if (!(t > 0))
        {
            return 0;
        }

        // After 0.62 s the result is exactly 1, so a settled word holds still.
        if (t > 0.62f)
        {
            return 1;
        }

        float root = MathF.Sqrt(0.6156f);
        float omega = 19f * root;
        // At t=0 the bracket equals 1, so the value starts at 0; in between it passes above 1
        // before the cut-off.
        return 1 - MathF.Exp(-11.78f * t) * (MathF.Cos(omega * t) + 0.62f / root * MathF.Sin(omega * t));
    }

    /// <summary>When word <paramref name="j" />'s lift starts to settle, and whether it rests before a pause.</summary>
    private static double WallSettleAt(IReadOnlyList<LyricWord> words, int j, out bool resting)
    {
        LyricWord word = words[j];
        // A word is held lifted at least 0.3 s after its start, plus 0.6 s, so very short
        // words still show.
        double done = Math.Max(word.End, word.Start + 0.3) + 0.6;
        // A word rests if it is the last word or the next word starts more than 1.8 s after it
        // ends.
        resting = j + 1 >= words.Count || words[j + 1].Start - word.End > 1.8;
        if (!resting)
        {
            // Without a rest, the lift settles as the next word starts, handing the lift on to it.
            return words[j + 1].Start;
        }

        // Example: a word from 10.0 to 10.1 with the next at 12.5 gives done = 10.3+0.6 = 10.9, a
        // gap of 2.4 s, so it rests and settles at 10.9.
        return j + 1 >= words.Count ? done : Math.Min(done, words[j + 1].Start);
    }

    private static float WallLiftOf(IReadOnlyList<LyricWord> words, int j, double pos)
    {
        // Lift is the spring counted from the word's start, times one minus a glide counted from
        // the settle time; before the settle time the glide is 0, so the full spring applies.
        double since = pos - words[j].Start;
        if (!(since > 0))
        {
            return 0;
        }

        double settle = WallSettleAt(words, j, out bool resting);
        // A word that rests sinks at rate 8; a word handing on to the next sinks at
        // WallSettleRate.
        return WallSpring((float)since) * (1 - WallGlide((float)(pos - settle), resting ? 8 : WallSettleRate));
    }

    /// <summary>The wall's scroll: each recent word's step glides in from where the last one left it.</summary>
    private static float WallScroll(WallPlan plan, IReadOnlyList<LyricWord> words, double pos, int index)
    {
        // Before the first word the wall sits at the first word's target.
        if (index < 0)
        {
            return plan.Target[0];
        }

        int from = index;
        // Steps back to the newest word that started at least 1.3 s ago (or word 0), whose step is
        // treated as finished; if the current word is that old, the scroll is simply its target.
        while (from > 0 && pos - words[from].Start < 1.3)
        {
            from--;
        }

        float scroll = plan.Target[from];
        for (int j = from + 1; j <= index; j++)
        {
            // Each later word adds its step scaled by a glide at rate 10; a word that started 0.1
            // s ago contributes about 26% of its step.
            scroll += (plan.Target[j] - plan.Target[j - 1]) * WallGlide((float)(pos - words[j].Start), 10);
        }

        return scroll;
    }

    private static float WallEase(double t, float span)
    {
        // Smoothstep of t/span clamped to 0..1, flat at both ends.
        float a = Math.Clamp((float)(t / span), 0f, 1f);
        return a * a * (3 - 2 * a);
    }

    /// <summary>Rounds to the pixel once within 0.02 of it, so a resting row stays sharp.</summary>
    private static float WallSnap(float v)
    {
        float round = MathF.Round(v);
        // 12.015 snaps to 12, while 12.03 is left alone so a moving row keeps its sub-pixel
        // motion.
        return MathF.Abs(v - round) < 0.02f ? round : v;
    }

    /// <summary>Whether the wall is still settling from a lift within the last second.</summary>
    internal static bool WallMoving(WordClock clock)
    {
        IReadOnlyList<LyricWord> words = clock.Words;
        int index = clock.Index;
        if (index < 0)
        {
            return false;
        }

        double pos = clock.Position;
        // Only the current word and the one before are checked; the wall counts as moving while a
        // resting word is less than 1 s past its settle time.
        for (int j = index; j >= Math.Max(index - 1, 0); j--)
        {
            double settle = WallSettleAt(words, j, out bool resting);
            if (resting && pos >= settle && pos - settle < 1)
            {
                return true;
            }
        }

        return false;
    }

    private List<Draw> LayoutWall(LyricsScene scene, float w, float h, int samples)
    {
        // The frame is filled step by step below, and the row, offset, look and lift helpers read
        // it by reference.
        WallFrame frame = default;
        List<Draw> draws = [];
        frame.Words = scene.Words;
        // No words, or a size under 8 pixels (NaN included), gives an empty list.
        if (frame.Words.Count == 0 || !(w >= 8) || !(h >= 8))
        {
            return draws;
        }

        frame.Plan = WallPlanFor(frame.Words, w, h);
        frame.Count = frame.Words.Count;
        frame.Pos = scene.Position;
        // The index is negative before the first word, which WallScroll answers with the first
        // target.
        int index = new WordClock(frame.Words, frame.Pos).Index;
        frame.Font = frame.Plan.Font;
        frame.Pitch = frame.Plan.Pitch;
        LyricsBackdrop backdrop = scene.Backdrop;
        bool light = backdrop == LyricsBackdrop.White;
        Vector3 now = Rgb(scene.Inks.Now);
        frame.Past = Rgb(scene.Inks.Past);
        frame.Next = Rgb(scene.Inks.Next);
        // Alpha levels differ slightly between the white backdrop and the others.
        frame.Coming = light ? 0.13f : 0.14f;
        frame.Sung = light ? 0.26f : 0.27f;
        frame.Ahead = light ? 0.4f : 0.42f;
        frame.Lit = light ? 0.9f : 0.95f;
        float shadow = WordShadow(backdrop);
        float liftShadow = backdrop switch
        {
            LyricsBackdrop.Black => 0.85f,
            LyricsBackdrop.White => 0.2f,
            _ => 0.6f,
        };

        // wallLifted is reused across frames; only the current word and up to four before it can
        // be lifted, and near-zero lifts are dropped.
        wallLifted.Clear();
        for (int j = Math.Max(index - 4, 0); j <= index; j++)
        {
            float lift = WallLiftOf(frame.Words, j, frame.Pos);
            if (lift > 0.0005f)
            {
                wallLifted.Add((j, lift));
            }
        }

        // Ascending lift order draws the strongest lift last, on top, in the final loop.
        wallLifted.Sort((a, b) => a.Item2.CompareTo(b.Item2));
        float centre = MathF.Round(h * (float)scene.Centre);
        frame.Scroll = WallScroll(frame.Plan, frame.Words, frame.Pos, index);
        float open = 0;
        foreach ((int word, float lift) in wallLifted)
        {
            // Each lifted word widens the range by at least its full Open, and by more while its
            // spring overshoots past 1.
            open += frame.Plan.Open[word] * MathF.Max(lift, 1);
        }

        frame.BoxPx = frame.Plan.Box * frame.Font;
        frame.YTop = MathF.Round(centre - frame.BoxPx / 2);
        float fade = h * 0.16f;
        // Visible rows in wall coordinates, padded by open, one pitch and one extra row each way:
        // scroll 500, centre 300, pitch 50, open 0 and height 600 give rows 2 to 18.
        int firstRow = (int)MathF.Floor((frame.Scroll - centre - open - frame.Pitch) / frame.Pitch) - 1;
        int lastRow = (int)MathF.Ceiling((frame.Scroll + h - centre + open + frame.Pitch) / frame.Pitch) + 1;
        int period = frame.Plan.Period;
        for (int y = firstRow; y <= lastRow; y++)
        {
            // Positive modulo: with period 20, row -1 becomes row 19 on lap -1; every lap except 0
            // is a repeat drawn in the coming look.
            int z = (y % period + period) % period;
            int lap = (int)MathF.Floor((float)y / period);
            WallRow row = frame.Plan.Rows[z];
            if (row.PartX0.Length == 0)
            {
                continue;
            }

            // Rows more than two pitches off screen are skipped after WallRowY places them.
            float at = WallRowY(y, ref frame);
            if (at < -frame.Pitch * 2 || at > h + frame.Pitch * 2)
            {
                continue;
            }

            int slab = z / Rows;
            int inSlab = z % Rows;
            // The halo variant of the slab is requested only when the backdrop gives the words a
            // shadow.
            Glyph? glyph = WallSlabGlyph(frame.Plan, slab, shadow > 0);
            if (glyph is null)
            {
                continue;
            }

            int rows = Math.Min(Rows, frame.Plan.Rows.Length - slab * Rows);
            float glyphWidth = MathF.Round(glyph.Half.X * 2 * frame.Font);
            float glyphHeight = MathF.Round(glyph.Half.Y * 2 * frame.Font);
            // Pad in whole pixels, read back from the glyph's text rectangle.
            float padPx = MathF.Round(glyph.TextRect.X * glyphWidth);
            // Screen y of the slab texture's top: the snapped row top, less the pad and the rows
            // above this one in the slab.
            float top = WallSnap(at - frame.BoxPx / 2) - padPx - inSlab * frame.Pitch;
            float mid = padPx + inSlab * frame.Pitch + frame.BoxPx / 2;
            // The row is cut half a pitch either side of its middle, but the first row reaches the
            // texture's top and the last its bottom, so pad and halo are not clipped.
            float v0 = inSlab == 0 ? 0 : mid - frame.Pitch / 2;
            float v1 = inSlab == rows - 1 ? glyphHeight : mid + frame.Pitch / 2;
            float cy = top + (v0 + v1) / 2;
            // Rows fade to 30% at the top and bottom edges, reaching full strength 16% of the
            // height in.
            float edge = 0.3f + 0.7f * WallEase(at / fade, 1) * WallEase((h - at) / fade, 1);
            // Sideways offsets apply only to the rows of the real lap.
            float[]? offsets = lap == 0 ? WallOffsets(z, out _, ref frame) : null;
            wallParts.Clear();
            for (int p = 0; p < row.PartX0.Length; p++)
            {
                int item = row.PartItem[p];
                int word = row.Word[item];
                float dx = offsets is null ? 0 : WallSnap(offsets[p]);
                WallLook look;
                // Repeats and other copies get the coming look; slashes get the look with its
                // second argument false and no lift fade.
                if (lap != 0 || row.Copy[item] != frame.Plan.Real)
                {
                    look = new WallLook(frame.Next, frame.Coming, dx);
                }
                else if (row.PartSlash[p])
                {
                    look = WallLookFor(word, false, ref frame);
                    look.Dx = dx;
                }
                else
                {
                    look = WallLookFor(word, true, ref frame);
                    look.Dx = dx;
                    float lifted = WallLiftFade(word, ref frame);
                    if (lifted > 0)
                    {
                        // The flat word fades out as its lifted copy fades in, so the word is not
                        // seen twice.
                        look.Alpha *= 1 - lifted;
                    }
                }

                wallParts.Add((row.PartX0[p], row.PartX1[p], look));
            }

            // Neighbouring parts with equal looks, compared on ink, alpha and shift, merge into
            // one draw cut at the midpoints between parts; the first and last pieces reach into
            // the pad.
            int start = 0;
            while (start < wallParts.Count)
            {
                int end = start;
                while (end + 1 < wallParts.Count && wallParts[end + 1].Item3 == wallParts[start].Item3)
                {
                    end++;
                }

                WallLook look = wallParts[start].Item3;
                float x0 = start == 0 ? -padPx : (wallParts[start - 1].Item2 + wallParts[start].Item1) / 2;
                float x1 = end == wallParts.Count - 1 ? row.Width + padPx : (wallParts[end].Item2 + wallParts[end + 1].Item1) / 2;
                float alpha = look.Alpha * edge;
                if (alpha > 0.002f && x1 > x0)
                {
                    // lit runs from 0 at the Coming alpha to 1 at the Lit alpha and raises the
                    // shadow by up to 60%, capped at 0.85.
                    float lit = Math.Clamp((look.Alpha - frame.Coming) / (frame.Lit - frame.Coming), 0f, 1f);
                    draws.Add(new Draw
                    {
                        Glyph = glyph,
                        Center = new Vector2(frame.Plan.Left + look.Dx + (x0 + x1) / 2, cy),
                        Size = frame.Font,
                        Ink = look.Ink,
                        BarInk = look.Ink,
                        BarText = look.Ink,
                        Alpha = alpha,
                        Shadow = MathF.Min(shadow * (1 + 0.6f * lit), 0.85f),
                        Stretch = new Vector2((x1 - x0) / 2, (v1 - v0) / 2),
                        Piece = new Vector4((x0 + padPx) / glyphWidth, v0 / glyphHeight, (x1 + padPx) / glyphWidth, v1 / glyphHeight),
                    });
                }

                start = end + 1;
            }
        }

        foreach ((int word, float lift) in wallLifted)
        {
            // The lifted pass draws each lifted word again, in ascending lift order, as its own
            // glyph over the rows.
            int rowIndex = frame.Plan.RowOf[word];
            int item = frame.Plan.ItemOf[word];
            WallRow row = frame.Plan.Rows[rowIndex];
            // Words whose lifted copy has not faded in yet are skipped.
            float fadeIn = WallLiftFade(word, ref frame);
            if (!(fadeIn > 0.002f))
            {
                continue;
            }

            float scale = frame.Plan.Lift[word];
            Glyph? glyph = WallWordGlyph(row.Text[item], frame.Font * scale);
            if (glyph is null)
            {
                continue;
            }

            float[]? offsets = WallOffsets(rowIndex, out float weight, ref frame);
            // Growth scales with lift and the row's weight: a Lift of 1.5, lift 1 and weight 1
            // draw the word at 1.5 times the font.
            float grow = 1 + (scale - 1) * lift * weight;
            float size = frame.Font * grow;
            float mid = (row.X0[item] + row.X1[item]) / 2;
            Vector2 half = glyph.Half * size;
            // The copy sits over the middle of its item, shifted by the same offset as the part
            // that holds it.
            float x = frame.Plan.Left + mid + (offsets is null ? 0 : offsets[row.ItemPart[item]]);
            float rise = MathF.Max(lift, 0);
            // The copy rises 0.04 font sizes per unit of lift; negative spring values are treated
            // as no rise.
            Vector2 spot = new(x, WallRowY(rowIndex, ref frame) - 0.04f * frame.Font * rise);
            WallLook look = WallLookFor(word, true, ref frame);
            // Brightness reaches full at a rise of about 0.71, moving the ink toward the Now
            // colour and the alpha toward 1.
            float bright = MathF.Min(rise * 1.4f, 1);
            Vector3 ink = Mix(look.Ink, now, bright);
            float alpha = (look.Alpha + (1 - look.Alpha) * bright) * fadeIn;
            // Capping at 1.1 keeps an overshooting spring from growing the shadow much further.
            float t = Math.Clamp(rise, 0f, 1.1f);
            Vector2 drop = new Vector2(0.05f, 0.2f) * frame.Font * t;
            float softness = frame.Font * (0.06f + 0.26f * t);
            // Spill is the margin, as a fraction of the glyph size, that the soft shadow needs
            // around the glyph; Piece reaches past 0..1 by it so the blur is not clipped.
            Vector2 spill = (new Vector2(softness * 1.25f) + new Vector2(MathF.Abs(drop.X), MathF.Abs(drop.Y))) / (half * 2);
            // The shadow reaches full strength at t of about 0.45 and is scaled by the fade-in.
            float dark = liftShadow * MathF.Min(t * 2.2f, 1) * fadeIn;
            if (dark > 0.002f)
            {
                draws.Add(new Draw
                {
                    Glyph = glyph,
                    Center = spot + drop,
                    Size = size,
                    Ink = Vector3.Zero,
                    BarInk = Vector3.Zero,
                    BarText = Vector3.Zero,
                    Alpha = dark,
                    Stretch = half * (Vector2.One + spill * 2),
                    Piece = new Vector4(-spill.X, -spill.Y, 1 + spill.X, 1 + spill.Y),
                    Effect = 17,
                    Fx = new Vector4(1, softness, 1, 0),
                });
            }

            // The lifted word itself, glowing only when the backdrop is not white.
            draws.Add(new Draw
            {
                Glyph = glyph,
                Center = spot,
                Size = size,
                Ink = ink,
                BarInk = ink,
                BarText = ink,
                Alpha = alpha,
                Shadow = MathF.Min(shadow * 1.6f, 0.85f),
                Glow = light ? 0 : 0.22f * bright,
            });
        }

        return draws;
    }

    /// <summary>
    /// The smaller of the width and 1.9 times the height.
    /// </summary>
    private static float WaveUnit(float w, float h) => MathF.Min(w, h * 1.9f);

    private static float WavePhase(double time, double run)
    {
        // The remainder can be negative for negative time, so it is shifted up into 0..GlowTau.
        double phase = time * run % GlowTau;
        return (float)(phase < 0 ? phase + GlowTau : phase);
    }

    /// <summary>The bands the waveform follows: the heard levels, blended in over the word-timed stand-in.</summary>
    private static (float, float, float, float) WaveMusic(LyricsScene scene)
    {
        LyricsLevels levels = scene.Levels;
        (float, float, float, float) standIn = WaveStandIn(scene.Words, scene.Position);
        float heard = Math.Clamp(levels.Heard, 0f, 1f);
        return (standIn.Item1 + (levels.Bass - standIn.Item1) * heard,
            standIn.Item2 + (levels.Mid - standIn.Item2) * heard,
            standIn.Item3 + (levels.Treble - standIn.Item3) * heard,
            standIn.Item4 + (levels.Kick - standIn.Item4) * heard);
    }

    private static (float, float, float, float) WaveStandIn(IReadOnlyList<LyricWord> words, double pos)
    {
        float body = 0;
        float hit = 0;
        // Scans back from the last word started by pos+0.1, at most 32 words, and stops at the
        // first that ended more than 1.6 s ago.
        int last = WaveLastStarted(words, pos + 0.1);
        for (int j = last; j >= 0 && j > last - 32; j--)
        {
            LyricWord word = words[j];
            // Every word counts as lasting at least 0.12 s.
            double end = Math.Max(word.End, word.Start + 0.12);
            if (pos - end > 1.6)
            {
                break;
            }

            float since = (float)(pos - word.Start);
            float onset = WaveSmooth(-0.04f, 0.09f, since);
            float after = (float)(pos - end);
            float tail = after <= 0 ? 1 : MathF.Exp(-after / 0.26f);
            float weight = 0.62f + 0.38f * Seeded(word.Id, 91);
            // Body holds through the word and decays 0.26 s after it; hit decays 0.17 s after the
            // start; both take the strongest word, not a sum.
            body = MathF.Max(body, onset * tail * weight);
            hit = MathF.Max(hit, onset * MathF.Exp(-MathF.Max(since, 0) / 0.17f) * weight);
        }

        // A slow breath keeps the bands moving between words.
        float breath = 0.5f + 0.5f * MathF.Sin(WavePhase(pos, 1.4612058853906016));
        // The tuple is bass, mid, treble and kick, in the same order as the heard levels blended
        // in WaveMusic.
        return (0.18f + 0.1f * breath + 0.62f * body + 0.35f * hit,
            0.16f + 0.08f * breath + 0.8f * body,
            0.15f + 0.35f * body + 0.6f * hit,
            hit);
    }

    /// <summary>The last word starting at or before <paramref name="t" />, or -1.</summary>
    private static int WaveLastStarted(IReadOnlyList<LyricWord> words, double t)
    {
        // Upper-bound binary search over starts that must be in ascending order: starts 0, 1, 2
        // and t 1.5 give 1, and t before the first start gives -1.
        int low = 0;
        int high = words.Count;
        while (low < high)
        {
            int mid = (low + high) / 2;
            if (words[mid].Start <= t)
            {
                low = mid + 1;
            }
            else
            {
                high = mid;
            }
        }

        return low - 1;
    }

    internal static bool WaveformMoving(WordClock clock)
    {
        IReadOnlyList<LyricWord> words = clock.Words;
        double pos = clock.Position;
        int last = WaveLastStarted(words, pos + 0.06);
        // Time is counted from 0.06 s before each start, and at most 24 words back; the scan stops
        // at the first word older than both the rise time and 0.5 s.
        for (int j = last; j >= 0 && j > last - 24; j--)
        {
            double since = pos - (words[j].Start - 0.06);
            if (since >= Math.Max(WaveRiseTime, 0.5))
            {
                break;
            }

            if (since < WaveRiseTime)
            {
                return true;
            }

            // A word following the previous one within 1.8 s is still moving while its focus glide
            // runs.
            if (j > 0 && words[j].Start - words[j - 1].End <= 1.8 && since < WaveGlideOf(words, j).Length)
            {
                return true;
            }
        }

        return false;
    }

    private static double WaveEase(double u, double length)
    {
        double a = Math.Clamp(u / length, 0d, 1d);
        double b = 1 - a;
        // 1-(1-a)^4(1+4a) has zero slope at both ends: a=0.5 gives 0.8125.
        return 1 - b * b * b * b * (1 + 4 * a);
    }

    /// <summary>When the focus starts gliding onto word <paramref name="m" />, and for how long.</summary>
    private static (double Start, double Length) WaveGlideOf(IReadOnlyList<LyricWord> words, int m)
    {
        LyricWord word = words[m];
        // Needs m ≥ 1. After a pause over 1.8 s the glide starts 1.1 s after the previous word and
        // ends 0.5 s before this one: ending at 10 and starting at 14 gives a start of 11.1 and a
        // length clamped to 0.46.
        if (word.Start - words[m - 1].End > 1.8)
        {
            double start = Math.Max(words[m - 1].End, words[m - 1].Start) + 1.1;
            return (start, Math.Clamp(word.Start - 0.5 - start, 0.05, 0.46));
        }

        // Otherwise it starts 0.06 s before the word and takes 0.5 s onto a new line or 0.46 s
        // within one.
        return (word.Start - 0.06, word.Line != words[m - 1].Line ? 0.5 : 0.46);
    }

    private static double WaveFocus(IReadOnlyList<LyricWord> words, double t)
    {
        int count = words.Count;
        int index = WaveLastStarted(words, t + 0.06);
        // Moves to the next word early if its glide after a pause has already begun; index+1 > 0
        // keeps WaveGlideOf away from word 0.
        if (index + 1 < count && index + 1 > 0 && WaveGlideOf(words, index + 1).Start <= t)
        {
            index++;
        }

        if (index <= 0)
        {
            return 0;
        }

        double focus = index;
        for (int j = index; j >= 1 && j > index - 24; j--)
        {
            (double start, double length) = WaveGlideOf(words, j);
            if (t - start > 0.55)
            {
                break;
            }

            // Each glide not yet done pulls the focus back: a glide begun 0.23 s ago with length
            // 0.46 leaves 0.1875, so focus 5 becomes 4.8125.
            focus -= 1 - WaveEase(t - start, length);
        }

        return focus;
    }

    internal static float WaveRise(IReadOnlyList<LyricWord> words, int j, double t)
    {
        double since = t - (words[j].Start - 0.06);
        if (since <= 0)
        {
            return 0;
        }

        // b runs from -1 to 0, and 1-2b³-3b² is smoothstep: 0 at the start, 0.5 at half the rise
        // time, 1 when done.
        double b = Math.Min(since / WaveRiseTime, 1d) - 1;
        float rise = (float)(1 - 2 * b * b * b - 3 * b * b);
        if (j + 1 < words.Count)
        {
            double next = t - (words[j + 1].Start - 0.06);
            if (next > 0)
            {
                float e = (float)Math.Min(next / WaveSettleTime, 1d);
                // As the next word arrives the rise falls back to 0 along a smootherstep over
                // WaveSettleTime.
                rise *= 1 - e * e * e * (e * (e * 6 - 15) + 10);
            }
        }

        return rise;
    }

    private static float WavePresence(WaveSong song, int j, double t)
    {
        IReadOnlyList<LyricWord> words = song.Words;
        LyricWord first = words[song.RunFirst[j]];
        LyricWord last = words[song.RunLast[j]];
        // The run fades in over 0.3 s from 0.45 s before its first word, and fades out over 0.35 s
        // from 0.7 s after its last word ends, that end being at least 0.05 s after its start.
        float enter = (float)Math.Clamp((t - (first.Start - 0.45)) / 0.3, 0d, 1d);
        float leave = 1 - (float)Math.Clamp((t - Math.Max(last.End, last.Start + 0.05) - 0.7) / 0.35, 0d, 1d);
        return enter * leave;
    }

    /// <summary>
    /// The song as the waveform reads it: its words, their natural widths (NaN until measured) and
    /// the run each word belongs to, a run being the words between pauses of more than 1.8 s.
    /// </summary>
    private sealed class WaveSong
    {
        public readonly IReadOnlyList<LyricWord> Words;
        public readonly float[] Natural;
        public readonly int[] RunFirst, RunLast;

        public WaveSong(IReadOnlyList<LyricWord> words)
        {
            Words = words;
            int n = words.Count;
            Natural = new float[n];
            // NaN marks widths not measured yet; WaveNatural fills them on first use.
            Array.Fill(Natural, float.NaN);
            RunFirst = new int[n];
            RunLast = new int[n];
            for (int start = 0; start < n;)
            {
                int end = start + 1;
                while (end < n && !(words[end].Start - words[end - 1].End > 1.8)) end++;
                for (int j = start; j < end; j++) { RunFirst[j] = start; RunLast[j] = end - 1; }
                start = end;
            }
        }
    }

    /// <summary>
    /// The bright wave the words ride, the curve the waveform shader draws (wform_offset with
    /// WFORM_MAIN): three sines across the width under an envelope that is tallest in the middle.
    /// </summary>
    private readonly struct WaveCurve(float w, float unit, float rest, Vector3 amp, Vector3 phase)
    {
        public readonly float W = w, Unit = unit, Rest = rest;
        public readonly Vector3 Amp = amp, Phase = phase;

        public float Offset(float x)
        {
            // sx is the distance from the middle in units; the envelope is 1 there and falls
            // toward 0.22 far out.
            float sx = (x - W * 0.5f) / Unit;
            float envelope = 0.22f + 0.78f * MathF.Exp(-7f * sx * sx);
            Vector3 a = MathF.Tau * sx * WaveK + Phase;
            // Three sines with wave numbers WaveK and the given phases, the third weighted 0.35,
            // summed under the envelope.
            return envelope * Vector3.Dot(new Vector3(1f, 1f, 0.35f) * Amp, new Vector3(MathF.Sin(a.X), MathF.Sin(a.Y), MathF.Sin(a.Z)));
        }

        public float Y(float x) => Rest + Offset(x);
    }

    /// <summary>
    /// The words of the focus's run as the wave carries them at time t: side by side along the
    /// wave, the focus at the middle of the width; a word grows from WaveSmall to WaveBig of the
    /// span as it rises, lifts by WaveLift and rides the wave less the higher it rises.
    /// </summary>
    private void WavePlace(LyricsScene scene, in WaveCurve curve, double t, float w, float span, List<WaveWord> into)
    {
        // The list is cleared and refilled on every call.
        into.Clear();
        IReadOnlyList<LyricWord> words = scene.Words;
        WaveSong song = WaveSongOf(words);
        double focus = WaveFocus(words, t);
        int at = Math.Clamp((int)Math.Floor(focus), 0, words.Count - 1);
        float frac = (float)Math.Clamp(focus - at, 0d, 1d);
        // Words started by t+WaveLead count as sung; later ones get Next ink and 60% alpha.
        int sung = WaveLastStarted(words, t + WaveLead);
        float small = span * WaveSmall, big = span * WaveBig, gap = small * 0.3f;
        float baseline = WaveBaseline();
        bool onWhite = scene.Backdrop == LyricsBackdrop.White;
        Vector3 now = Rgb(scene.Inks.Now), past = Rgb(scene.Inks.Past), next = Rgb(scene.Inks.Next);
        int first = song.RunFirst[at], last = song.RunLast[at];
        WaveCurve wave = curve;

        float Size(int j) => small + (big - small) * WaveRise(words, j, t);
        // Centre-to-centre distance from word j to j+1: the mean of their widths plus the gap;
        // callers stay inside the run, so j+1 never passes last.
        float Step(int j) => (WaveNatural(song, j) * Size(j) + WaveNatural(song, j + 1) * Size(j + 1)) / 2f + gap;

        void Add(int j, float x)
        {
            float rise = WaveRise(words, j, t);
            float size = small + (big - small) * rise;
            float tracked = WaveTracked(rise);
            // Slope by central difference over ±1 px; angle and wave-following shrink together as
            // tracked falls.
            float slope = (wave.Offset(x + 1f) - wave.Offset(x - 1f)) / 2f;
            // The baseline term sets the text's baseline on the wave, and rise lifts the word
            // above it.
            float y = wave.Rest + wave.Offset(x) * tracked - baseline * size - WaveLift * span * rise;
            float half = WaveNatural(song, j) * size / 2f;
            // Words fade out over the last 6% of the width at either side.
            float edge = WaveSmooth(-half, w * 0.06f, x) * WaveSmooth(-half, w * 0.06f, w - x);
            float alpha = WavePresence(song, j, t) * edge * (j > sung ? 0.6f : 1f);
            if (alpha <= 0.002f) return;
            into.Add(new WaveWord
            {
                J = j, Center = new Vector2(x, y), Bx = x, Angle = MathF.Atan(slope) * tracked, Bend = tracked,
                Size = size, Big = big, Natural = WaveNatural(song, j), Alpha = alpha, Rise = rise,
                Glow = onWhite ? 0f : 0.25f * rise,
                Ink = j <= sung ? Mix(past, now, rise) : next,
            });
        }

        // The focus word sits at the middle, shifted left by its fraction of the step, so moving
        // focus from at to at+1 slides the row one step; the run's last word has no next step.
        float centre = w / 2f - (at < last ? frac * Step(at) : 0f);
        Add(at, centre);
        float x = centre;
        // Words are added right to 1.25 widths and left to -0.25 widths, staying within the run.
        for (int j = at + 1; j <= last && x < w * 1.25f; j++) { x += Step(j - 1); Add(j, x); }
        x = centre;
        for (int j = at - 1; j >= first && x > -w * 0.25f; j--) { x -= Step(j); Add(j, x); }
    }

    private static float WaveSmooth(float a, float b, float x)
    {
        // Smoothstep from a to b, clamped.
        float c = Math.Clamp((x - a) / (b - a), 0f, 1f);
        return c * c * (3 - 2 * c);
    }

    private WaveSong WaveSongOf(IReadOnlyList<LyricWord> words)
    {
        WaveSong? song = waveSong;
        // The cache is kept only for the same list instance with the same count; a new list
        // rebuilds it and loses the measured widths.
        if (song is not null && ReferenceEquals(song.Words, words) && song.Natural.Length == words.Count)
        {
            return song;
        }

        return waveSong = new WaveSong(words);
    }

    private float WaveNatural(WaveSong song, int j)
    {
        float natural = song.Natural[j];
        if (!float.IsNaN(natural))
        {
            return natural;
        }

        // Measured once at weight 700 and kept at least 0.01, so sizes and steps never reach zero.
        return song.Natural[j] = MathF.Max(UnitWidth(song.Words[j].Text, Face.W700), 0.01f);
    }

    /// <summary>The strip's baseline below the text's middle, as a fraction of the font size; probed once.</summary>
    private float WaveBaseline()
    {
        // NaN marks the baseline as not yet probed.
        if (!float.IsNaN(waveBaseline))
        {
            return waveBaseline;
        }

        using IDWriteTextLayout layout = Layout("Hxg", 100, Face.W700);
        LineMetrics[] lines = new LineMetrics[2];
        layout.GetLineMetrics(lines, out _);
        // The first line's baseline below the layout's half height, per unit of size at size 100.
        float baseline = (lines[0].Baseline - layout.Metrics.Height / 2) / 100;
        // A non-finite result falls back to 0.25; otherwise it is kept between 0 and 0.6.
        return waveBaseline = float.IsFinite(baseline) ? Math.Clamp(baseline, 0f, 0.6f) : 0.25f;
    }
}
