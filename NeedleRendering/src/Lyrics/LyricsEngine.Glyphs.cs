using System.Buffers;
using System.Diagnostics;
using System.Numerics;
using Needle.Lyrics;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using Weight = Vortice.DirectWrite.FontWeight;

namespace Needle.Rendering.Lyrics;

/// <summary>
/// The lyric face drawn into the scene: Direct2D draws each glyph, whose coverage and blurred halo go into a mipmapped texture.
/// </summary>
public sealed partial class LyricsEngine : IDisposable
{
    /// Looks a glyph up by key and marks it used in this pass; a miss is built while the pass may still make pictures, and its time is learned.
    Glyph Cached(string key, Func<Glyph> make)
    {
        // A hit is moved to the end of `glyphOrder`, so the list runs from least to most recently
        // used; the end check skips the removal when it is already last.
        if (glyphs.TryGetValue(key, out var found)) { found.Pass = glyphPass; if (glyphOrder[^1] != key) { glyphOrder.Remove(key); glyphOrder.Add(key); } return found; }
        // When this pass has no bakes left, a miss gives null and the caller draws nothing for
        // now.
        if (makeLeft <= 0) return null;
        // `coverageBy` hands the deadline to the next `Coverage` call only, and `finally` clears
        // it even when the bake throws, so a later bake outside a pass is never held.
        var start = Stopwatch.GetTimestamp(); makingPixels = 0; coverageBy = makeBy; Glyph glyph; try { glyph = make(); }
        catch (GlyphHeldException held) { if (!held.Skipped) makeHeld = true; return null; }
        finally { coverageBy = long.MaxValue; }
        if (glyph == null) return null;
        // Only bakes that really ran are learned and counted against `makeLeft`; a held or null
        // bake leaves both alone.
        Learn(Stopwatch.GetTimestamp() - start, makingPixels); makeLeft--;
        glyph.Pass = glyphPass; glyphs[key] = glyph; glyphOrder.Add(key); glyphBytes += glyph.Bytes; return glyph;
    }

    Glyph MakeGlyph(Vector2 size, float fontSize, Action<ID2D1DeviceContext, Vector2, ID2D1Brush> draw, float round = 0f)
    {
        // The pad is kept at a whole pixel so the UV inset (pad / width) lands on a texel edge; at
        // fontSize 50 it is 12 pixels a side.
        float pad = MathF.Ceiling(fontSize * 0.24f); // Headroom for the blurred halo.
        int width = (int)(MathF.Ceiling(size.X) + pad * 2), height = (int)(MathF.Ceiling(size.Y) + pad * 2);
        // A size that is empty or too large for a texture is not drawn.
        if (width >= 8192 || height >= 8192 || width <= 0 || height <= 0) return null;
        var coverage = Coverage(width, height, target =>
        {
            using var ink = target.CreateSolidColorBrush(new(1f, 1f, 1f, 1f));
            draw(target, new Vector2(pad, pad), ink);
        });
        var offset = ArrayPool<float>.Shared.Rent(width * height); var bytes = ArrayPool<byte>.Shared.Rent(width * height * 4);
        Vortice.Direct3D11.ID3D11Texture2D texture;
        try
        {
            for (int i = 0; i < width * height; i++) offset[i] = coverage[i];
            float sigma = fontSize * 0.16f / 2f;
            // Three box passes of odd width w approximate a Gaussian with variance 3·(w²−1)/12, so
            // w = √(12σ²/3 + 1); `radius | 1` forces it odd. Example: fontSize 50 gives σ = 4, w =
            // √65 ≈ 8, made 9.
            int radius = Math.Max(1, (int)MathF.Round(MathF.Sqrt(12 * sigma * sigma / 3 + 1)));
            for (int pass = 0; pass < 3; pass++) BoxBlur(offset, width, height, radius | 1);
            // A chrome word's height: its coverage blurred by `round` of the size (at least 4
            // texels), kept in blue and alpha as 16 bits (blue + alpha / 255).
            float[]? tube = round > 0 ? ArrayPool<float>.Shared.Rent(width * height) : null;
            if (tube != null)
            {
                for (int i = 0; i < width * height; i++) tube[i] = coverage[i];
                int box = Math.Max(4, (int)MathF.Round(fontSize * round)) | 1;
                for (int pass = 0; pass < 3; pass++) BoxBlur(tube, width, height, box);
            }
            for (int i = 0; i < width * height; i++)
            {
                float c = coverage[i] / 255f, lit = offset[i] / 255f;
                // Red holds the sharp coverage and green the halo laid under it as "over" (c +
                // lit·(1 − c)), so green is never below red; blue and alpha stay full.
                bytes[i * 4] = coverage[i]; bytes[i * 4 + 1] = (byte)Math.Clamp(MathF.Round((c + lit * (1 - c)) * 255), 0, 255); bytes[i * 4 + 2] = 255; bytes[i * 4 + 3] = 255;
                if (tube == null) continue;
                float high = Math.Clamp(tube[i], 0f, 255f);
                bytes[i * 4 + 2] = (byte)MathF.Floor(high); bytes[i * 4 + 3] = (byte)MathF.Round((high - MathF.Floor(high)) * 255f);
            }
            if (tube != null) ArrayPool<float>.Shared.Return(tube);
            // mipLevels 0 asks for the full chain, and GenerateMips needs the RenderTarget bind;
            // the mips are built later from `needsMips`, so a glyph stays listed there until then.
            texture = device.CreateTexture2D(new Texture2DDescription(Format.R8G8B8A8_UNorm, (uint)width, (uint)height, arraySize: 1, mipLevels: 0, bindFlags: BindFlags.ShaderResource | BindFlags.RenderTarget, miscFlags: ResourceOptionFlags.GenerateMips));
            context.UpdateSubresource<byte>(bytes, texture, 0, (uint)(width * 4), 0);
        }
        finally { ArrayPool<byte>.Shared.Return(coverage); ArrayPool<float>.Shared.Return(offset); ArrayPool<byte>.Shared.Return(bytes); }
        var view = device.CreateShaderResourceView(texture); needsMips.Add(view);
        // The quad size is half the texture measured in font sizes, and the rectangle gives where
        // the ink sits inside the padded texture, as fractions.
        return new Glyph(texture, view, new(width / fontSize / 2, height / fontSize / 2), new(pad / width, pad / height, size.X / width, size.Y / height));
    }

    /// The glyph's coverage, the alpha of what Direct2D draws, in a rented array the caller returns. A pass with a deadline holds the bake back when its estimate would run past it.
    unsafe byte[] Coverage(int width, int height, Action<ID2D1DeviceContext> draw)
    {
        // Only the first coverage in a bake sets the pixel count, so what is learned matches the
        // size that was estimated.
        if (makingPixels == 0) makingPixels = width * height;
        if (coverageBy != long.MaxValue)
        {
            // The deadline is read and cleared at once, so a glyph that draws several coverages is
            // checked just once.
            long deadline = coverageBy, estimate = MakeEstimate(width * height); coverageBy = long.MaxValue;
            if (estimate < makeFloor) throw new GlyphHeldException(true);
            // The held totals start again with the first hold after a pass that held none, so they
            // cover only the current streak.
            if (Stopwatch.GetTimestamp() + estimate > deadline) { if (!makeHeld) HeldTicks = HeldDearest = heldLeast = 0; HeldTicks += estimate; HeldDearest = Math.Max(HeldDearest, estimate); heldLeast = heldLeast == 0 ? estimate : Math.Min(heldLeast, estimate); throw new GlyphHeldException(false); }
        }
        var premultiplied = new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied);
        // Direct2D cannot map a target bitmap for reading, so it is drawn there and copied into a
        // CPU-readable one.
        using var bitmap = dc.CreateBitmap(new SizeI(width, height), IntPtr.Zero, 0, new(premultiplied, 96, 96, BitmapOptions.Target | BitmapOptions.CannotDraw));
        using var staging = dc.CreateBitmap(new SizeI(width, height), IntPtr.Zero, 0, new(premultiplied, 96, 96, BitmapOptions.CpuRead | BitmapOptions.CannotDraw));
        dc.Target = bitmap;
        dc.BeginDraw(); dc.Clear(new Color4(0, 0, 0, 0)); draw(dc); dc.EndDraw();
        dc.Target = null;
        staging.CopyFromBitmap(bitmap);
        var mapped = staging.Map(MapOptions.Read);
        var coverage = ArrayPool<byte>.Shared.Rent(width * height);
        for (int row = 0; row < height; row++)
        {
            // Rows are stepped by the mapped pitch, which may be wider than width·4.
            var source = (byte*)(mapped.Bits + row * (nint)mapped.Pitch);
            // Byte 3 of a premultiplied BGRA pixel is its alpha, which is the coverage.
            for (int col = 0; col < width; col++) coverage[row * width + col] = source[col * 4 + 3];
        }
        staging.Unmap();
        return coverage;
    }

    /// The estimated ticks of the pictures held back since the engine last held none, and the dearest of them.
    internal long HeldTicks { get; private set; }
    internal long HeldDearest { get; private set; }
    internal int HeldWord { get; private set; }

    /// The expected ticks of a bake: a fixed cost and the learned time per pixel.
    long MakeEstimate(int pixels) => MakeFixedTicks + (long)(pixelTicks * pixels);
    void Learn(long took, int pixels)
    {
        if (pixels <= 0) return;
        // The first bake's time is thrown away and the estimate is left as it stands.
        if (!learned) { learned = true; return; } // The first bake's time includes the GPU warming up, so it is not learned.
        // With the clamp, one slow outlier can at most double the estimate toward its sample.
        var time = (double)Math.Max(took - MakeFixedTicks, 0) / pixels; time = Math.Min(time, pixelTicks * 2); // The time per pixel beyond the fixed cost, at most twice the estimate.
        var weight = Math.Min(1.0, (double)pixels / WeighedPixels) * (time > pixelTicks ? 1.0 : 0.5); // Small pictures, and bakes faster than the estimate, weigh less.
        pixelTicks += (time - pixelTicks) * weight;
    }

    static byte[] Shrink(byte[] src, int sw, int sh, int dw, int dh)
    {
        // This is bilinear sampling, whose weights do not add up across source pixels the way area
        // averaging does.
        if (dw > sw || dh > sh) return Resample(src, sw, sh, dw, dh); // A target larger than the source averages nothing, just resamples.
        var (sx, wx) = Spans(sw, dw); var (sy, wy) = Spans(sh, dh);
        float[] rows = new float[dw * sh * 4];
        for (int row = 0; row < sh; row++)
        {
            for (int col = 0; col < dw; col++)
            {
                var weights = wx[col];
                int at = (row * sw + sx[col]) * 4, to = (row * dw + col) * 4;
                for (int k = 0; k < weights.Length; k++, at += 4)
                    for (int c = 0; c < 4; c++) rows[to + c] += src[at + c] * weights[k];
            }
        }
        byte[] dst = new byte[dw * dh * 4];
        for (int row = 0; row < dh; row++)
        {
            var weights = wy[row];
            for (int col = 0; col < dw; col++)
            {
                int to = (row * dw + col) * 4;
                for (int c = 0; c < 4; c++)
                {
                    float sum = 0;
                    for (int k = 0; k < weights.Length; k++) sum += rows[((sy[row] + k) * dw + col) * 4 + c] * weights[k];
                    dst[to + c] = (byte)Math.Clamp(MathF.Round(sum), 0f, 255f);
                }
            }
        }
        return dst;
    }

    // For each target pixel the first source pixel it covers and the normalised area weight of each source pixel it covers. Exact at an integer ratio.
    static (int[] First, float[][] Weights) Spans(int s, int d)
    {
        double ratio = (double)s / d;
        int[] first = new int[d];
        float[][] weights = new float[d][];
        for (int i = 0; i < d; i++)
        {
            // a and b bound the target pixel in source units; the first and last source pixels get
            // partial weights. Example: s 5, d 2, ratio 2.5 gives pixel 0 the weights 0.4, 0.4,
            // 0.2.
            double a = i * ratio, b = Math.Min(s, (i + 1) * ratio);
            int c = Math.Min((int)a, s - 1), last = Math.Clamp((int)Math.Ceiling(b) - 1, c, s - 1);
            first[i] = c; weights[i] = new float[last - c + 1];
            for (int k = c; k <= last; k++) weights[i][k - c] = (float)(Math.Max(0, Math.Min(b, k + 1) - Math.Max(a, k)) / ratio);
        }
        return (first, weights);
    }

    static byte[] Resample(byte[] src, int sw, int sh, int dw, int dh)
    {
        byte[] dst = new byte[dw * dh * 4];
        for (int row = 0; row < dh; row++)
        {
            // Pixel centres are matched as (row + 0.5)·sh/dh − 0.5 and clamped, so the edges
            // repeat rather than read outside the array.
            double y = Math.Clamp((row + 0.5) * sh / dh - 0.5, 0, sh - 1);
            int y0 = (int)y, y1 = Math.Min(y0 + 1, sh - 1); double yf = y - y0;
            for (int col = 0; col < dw; col++)
            {
                double x = Math.Clamp((col + 0.5) * sw / dw - 0.5, 0, sw - 1);
                int x0 = (int)x, x1 = Math.Min(x0 + 1, sw - 1); double xf = x - x0;
                for (int i = 0; i < 4; i++)
                {
                    double top = src[(y0 * sw + x0) * 4 + i] * (1 - xf) + src[(y0 * sw + x1) * 4 + i] * xf;
                    double bottom = src[(y1 * sw + x0) * 4 + i] * (1 - xf) + src[(y1 * sw + x1) * 4 + i] * xf;
                    dst[(row * dw + col) * 4 + i] = (byte)Math.Round(top * (1 - yf) + bottom * yf);
                }
            }
        }
        return dst;
    }

    /// A box blur of `size` over the rows, then over the columns, in place.
    static void BoxBlur(float[] pixels, int width, int height, int size)
    {
        // `size` is odd, so the radius covers the window exactly: 9 gives 4 each side.
        int radius = size / 2;
        float[] line = new float[width], blurred = new float[width];
        for (int row = 0; row < height; row++)
        {
            Array.Copy(pixels, row * width, line, 0, width);
            BlurLine(line, 0, blurred, 0, width, radius);
            Array.Copy(blurred, 0, pixels, row * width, width);
        }
        // The columns go through a transposed strip of 16 at a time, so each is blurred as one contiguous line.
        float[] strip = new float[16 * height], stripBlurred = new float[16 * height];
        for (int col = 0; col < width; col += 16)
        {
            int count = Math.Min(16, width - col);
            for (int row = 0; row < height; row++)
                for (int k = 0; k < count; k++) strip[k * height + row] = pixels[row * width + col + k];
            for (int k = 0; k < count; k++) BlurLine(strip, k * height, stripBlurred, k * height, height, radius);
            for (int row = 0; row < height; row++)
                for (int k = 0; k < count; k++) pixels[row * width + col + k] = stripBlurred[k * height + row];
        }
    }

    /// A running box average of radius `r` over `n` values, the edges repeated.
    static void BlurLine(float[] line, int from, float[] output, int to, int n, int r)
    {
        int last = n - 1;
        float sum = 0;
        // The first window reads indices clamped to the line, so the edge value is counted several
        // times.
        for (int k = -r; k <= r; k++) sum += line[from + (k < 0 ? 0 : k > last ? last : k)];
        float scale = 1f / (2 * r + 1);
        for (int k = 0; k < n; k++)
        {
            output[to + k] = sum * scale;
            int enter = k + r + 1, leave = k - r;
            // The sum slides by adding the value entering and taking away the one leaving, with
            // both clamped, which keeps each step O(1) whatever the radius.
            sum += line[from + (enter > last ? last : enter)] - line[from + (leave < 0 ? 0 : leave)];
        }
    }

    /// The smallest bucket that is at least `pixels`, or the biggest.
    static float Bucket(float[] buckets, float pixels) { foreach (float bucket in buckets) if (bucket >= pixels) return bucket; return buckets[^1]; }

    /// The face for a CSS-style font weight, 100 to 900.
    internal static Face Weighted(float weight) => (Face)(5 + Math.Clamp((int)MathF.Round(weight / 100f) - 1, 0, 8));

    IDWriteTextLayout Layout(string text, float size, Face face)
    {
        var (weight, design, italic) = face switch
        {
            Face.WordItalic => (Weight.Heavy, FontDesign.Default, true),
            Face.Mono => (Weight.Bold, FontDesign.Monospaced, false),
            Face.Lines => (Weight.Bold, FontDesign.Default, false),
            Face.Message => (Weight.Semibold, FontDesign.Default, false),
            _ when (int)face >= 5 => ((Weight)(((int)face - 5 + 1) * 100), FontDesign.Default, false),
            _ => (Weight.Heavy, FontDesign.Default, false),
        };
        using var format = fonts.Format(size, weight, design, italic);
        format.WordWrapping = WordWrapping.NoWrap;
        // NoWrap and a very wide box keep the text on one line, so its measured width is its
        // natural width.
        var layout = fonts.Layout(text, format, 100000, size * 4);
        // Words and weighted faces are set slightly tighter.
        if (face is Face.Word or Face.WordItalic || (int)face >= 5)
        {
            using var spaced = layout.QueryInterface<IDWriteTextLayout1>();
            // The tracking scales with size, so at size 1 `UnitWidth` measures the same
            // tightening.
            spaced.SetCharacterSpacing(0, -size * WallTracking, 0, new TextRange(0, (uint)text.Length));
        }
        return layout;
    }

    static Vector2 Measure(IDWriteTextLayout layout)
    {
        var metrics = layout.Metrics;
        return new Vector2(metrics.WidthIncludingTrailingWhitespace, metrics.Height);
    }

    /// The width of the text at size 1, laid out once per face and text.
    internal float UnitWidth(string text, Face face = Face.Word)
    {
        string key = (int)face + "|" + text; if (widths.TryGetValue(key, out var known)) return known;
        // The whole cache is cleared rather than trimmed once it holds more than 400 entries.
        if (widths.Count > 400) widths.Clear();
        using var layout = Layout(text, 100, face);
        var width = Measure(layout).X / 100; widths[key] = width; return width;
    }

    internal Glyph TextGlyph(string text, Face face, float pixels)
    {
        // Sizes snap to buckets, so nearby pixel sizes share one cached glyph; the texture's mips
        // scale it down.
        var size = Bucket(TextBuckets, pixels);
        return Cached($"{(int)face}{size}|{text}", () =>
        {
            using var layout = Layout(text, size, face);
            return MakeGlyph(Measure(layout), size, (ctx, at, brush) => ctx.DrawTextLayout(at, layout, brush));
        });
    }

    /// <summary>A chrome word: the text glyph with its rounded height for the chrome effect.</summary>
    Glyph ChromeGlyph(string text, float pixels)
    {
        var size = Bucket(TextBuckets, pixels);
        Face face = Weighted((float)ChromeWeight);
        return Cached($"c{(int)face}{size}|{text}", () =>
        {
            using var layout = Layout(text, size, face);
            return MakeGlyph(Measure(layout), size, (ctx, at, brush) => ctx.DrawTextLayout(at, layout, brush), ChromeRound);
        });
    }

    internal Glyph SymbolGlyph(string name, float pixels)
    {
        var size = Bucket(SymbolBuckets, pixels);
        return Cached("s" + size + "|" + name, () =>
        {
            if (name == "sparkle") return Sparkle(size);
            if (!WordPictureGlyphs.Map.TryGetValue(name, out var wanted)) return null;
            using var format = fonts.IconFormat(size * 0.8f * 1.15f, wanted.Filled);
            using var layout = fonts.Layout(wanted.Text, format, 100000, size * 4);
            return MakeGlyph(Measure(layout), size, (ctx, at, brush) => ctx.DrawTextLayout(at, layout, brush));
        });
    }

    Glyph Sparkle(float size)
    {
        // The lyric face's four-pointed star: one quadratic arc per side, pinched toward the centre.
        float side = size * 0.8f * 1.05f, centre = side / 2;
        return MakeGlyph(new(side, side), size, (ctx, at, brush) =>
        {
            var end = at + new Vector2(centre, centre);
            float outer = centre, pinch = outer * 0.13f;
            using var geometry = d2dFactory.CreatePathGeometry();
            using (var sink = geometry.Open())
            {
                Vector2[] points = [new(0, -outer), new(outer, 0), new(0, outer), new(-outer, 0)];
                sink.BeginFigure(end + points[0], Vortice.Direct2D1.FigureBegin.Filled);
                for (int i = 0; i < 4; i++)
                {
                    var to = points[i]; var next = points[(i + 1) % 4];
                    // Each control point sits on the diagonal between two tips at 13% of the
                    // radius, which pulls the sides in toward the centre.
                    var control = Vector2.Normalize(to + next) * pinch;
                    sink.AddQuadraticBezier(new() { Point1 = end + control, Point2 = end + next });
                }
                sink.EndFigure(Vortice.Direct2D1.FigureEnd.Closed);
                sink.Close();
            }
            ctx.FillGeometry(geometry, brush);
        });
    }

    /// Drops the least recently used glyphs until the memo holds at most 64 and fits `GlyphBudget`; a glyph used at or after `keepFrom` stops the trim, and `false` says so.
    bool TrimGlyphs(long keepFrom)
    {
        while (glyphOrder.Count > 64 || glyphBytes > GlyphBudget)
        {
            var old = glyphOrder[0];
            if (glyphs.TryGetValue(old, out var found))
            {
                // Glyphs from the protected passes are still in use, so the trim stops rather than
                // drop them; they stay oldest-first behind it.
                if (found.Pass >= keepFrom) return false;
                glyphs.Remove(old); glyphBytes -= found.Bytes; needsMips.Remove(found.View); found.Dispose();
            }
            // A key with no glyph is still taken off the order list, which keeps the loop moving.
            glyphOrder.RemoveAt(0);
        }
        return true;
    }

    static Draw Plain(Glyph glyph, Vector2 center, float size, Vector3 ink, float alpha, float angle = 0f, float shadow = 0f, float glow = 0f)
        => new() { Glyph = glyph, Center = center, Size = size, Ink = ink, BarInk = ink, BarText = ink, Alpha = alpha, Angle = angle, Shadow = shadow, Glow = glow };

    static float WordShadow(LyricsBackdrop backdrop) => backdrop switch
    {
        LyricsBackdrop.Black or LyricsBackdrop.White => 0f,
        _ => 0.5f,
    };

    static bool PlainBackdrop(LyricsBackdrop backdrop) => backdrop switch
    {
        LyricsBackdrop.Black or LyricsBackdrop.White => true,
        _ => false,
    };

    static Vector3 Mix(Vector3 a, Vector3 b, float t) => a + (b - a) * t;

    static Vector3 Rgb(Ink c) => new((float)c.R, (float)c.G, (float)c.B);

    /// An ease-out that overshoots its end before settling.
    static double Overshoot(double t)
    {
        double s = 2.2, u = t - 1;
        // This is the back-out cubic: it is 0 at t = 0, 1 at t = 1, and passes above 1 for a
        // positive s.
        return 1 + (s + 1) * u * u * u + s * u * u;
    }

    /// A stable pseudo-random number in [0, 1) for a word and a salt.
    internal static float Seeded(int id, int salt)
    {
        // The multiply is done in long and then cut to 32 bits, so the hash wraps the same on
        // every run.
        uint hash = (uint)(id * 2654435761L + salt * 40503L + 7L);
        uint mixed = (hash ^ hash >> 13) * 1597334677u;
        // Taking the value mod 10000 gives steps of 0.0001 within [0, 1).
        return (float)((mixed ^ mixed >> 15) % 10000u) / 10000f;
    }

    /// Lays the words out as stars on an 8x3 grid, in groups that start at a page-filling new line, a pause or a full group; each word takes a free cell about two cells from the previous one and may link to a near earlier star. Memoized for the same words.
    StarMap Stars(IReadOnlyList<LyricWord> words)
    {
        // The memo key is only the first word's start and the word count, so a list whose words
        // change but whose two keys stay the same returns the old map.
        if (starMap is { } memo && memo.Item2 == words.Count && memo.Item1 == words[0].Start) return memo.Item3;
        var map = new StarMap();
        List<int> group = [];
        List<(int X, int Y)> cells = [];
        for (int i = 0; i < words.Count; i++)
        {
            var word = words[i];
            bool newLine = i == 0 || word.Line != words[i - 1].Line;
            bool pause = i > 0 && word.Start - words[i - 1].End > 1.8;
            // A new line starts a group only once the group holds 12 words; a pause
            // over 1.8 s or 20 words always starts one.
            if ((i == 0 || newLine && group.Count >= 12) || pause || group.Count >= 20) { map.GroupStart.Add(i); group.Clear(); }
            map.Group.Add(map.GroupStart.Count - 1);
            map.Big.Add((i + 1 == words.Count || words[i + 1].Line != word.Line) && CodeLine.Length(word.Text) >= 3);
            (int X, int Y) cell = (4, 1);
            var point = new Vector2(0.5f, 0.5f);
            if (group.Count > 0)
            {
                int last = group[^1];
                float best = float.NegativeInfinity;
                for (int y = 0; y < 3; y++)
                {
                    for (int x = 0; x < 8; x++)
                    {
                        if (group.Any(k => cells[k] == (x, y))) continue;
                        (int X, int Y) candidate = (x, y);
                        // Cells about 1.9 away from the previous word score best; a seeded jitter
                        // and a bonus for changing row spread the stars.
                        float score = -MathF.Abs(CellDistance(candidate, cells[last]) - 1.9f) + Seeded(i, 30 + x * 16 + y) * 0.9f + (y != cells[last].Y ? 0.7f : 0f);
                        if (score > best) { best = score; cell = candidate; }
                    }
                }
                point = CellPoint(cell, 20, i);
            }
            cells.Add(cell);
            int? extra = null;
            if (group.Count >= 2 && Seeded(i, 7) < 0.55f)
            {
                int nearest = -1;
                for (int w = 0; w < group.Count - 1; w++)
                    if (nearest < 0 || CellDistance(cell, cells[group[w]]) < CellDistance(cell, cells[nearest])) nearest = group[w];
                if (nearest >= 0 && CellDistance(cell, cells[nearest]) < 2.7f) extra = nearest;
            }
            map.Point.Add(point);
            map.Extra.Add(extra);
            group.Add(i);
        }
        starMap = (words[0].Start, words.Count, map);
        return map;
    }
}
