/*
 * Turns a lyrics scene into GPU draw lists for three styles: glass slabs in a row, words inlaid on
 * a turning globe, and glowing centred lines. LayoutGlass puts a parameter quad first and then one
 * quad per word of the incoming and outgoing lines; its textures come from GlassWidth, GlassGlyph
 * and MakeGlassGlyph, which bake coverage, blur and slope into one RGBA texture. LayoutGlobe asks
 * GlobeMapOf, which grows the cached globeMap through GlobeExtend, for word positions up to a
 * little past the live word. It then eases the view with GlobeTurn, projects each word through
 * GlobeWordDraw and sorts the results by depth in globePlaced. LayoutGlow picks the current,
 * previous and following lines and their poses, charges their words against the style budget in
 * order of visibility, and emits them through GlowLine. Several caches are reused across frames:
 * glassWidths, globeMap/globeMapFor, glowSets/glowSetsFor, globeOutline, globePlaced and
 * needsMips.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Needle.Lyrics;
using Vortice.Direct2D1;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Needle.Rendering.Lyrics;

public sealed partial class LyricsEngine : IDisposable
{
    /// <summary>
    /// Glass: the live line as slabs of glass in one row at the middle, a sung word's glass lit. The
    /// next line comes up GlassLead before its first word, the old one rising away over GlassTurn.
    /// The first quad fills the layer's pixels (0..3, 0) with what the glass front pass reads there:
    /// the two inks, the backdrop's code and the Glass slider, and the light's sweep in two bytes.
    /// </summary>
    List<Draw> LayoutGlass(LyricsScene scene, float w, float h, int samples)
    {
        var words = scene.Words;
        // The fractional part of the time divided by GlassSweepPeriod gives the sweep phase in
        // [0,1). high is that phase floored to a multiple of 1/255. (phase - high)·255 is the
        // remainder, also in [0,1), so the two bytes together carry the phase at about 1/65025
        // resolution; for example phase 0.5 gives high 127/255 and remainder 0.5.
        double round = scene.Time / GlassSweepPeriod;
        float phase = (float)(round - Math.Floor(round)), high = MathF.Floor(phase * 255f) / 255f;
        Vector3 now = Rgb(scene.Inks.Now), next = Rgb(scene.Inks.Next);
        var output = new List<Draw>
        {
            // The front pass reads the backdrop's code in LyricsBackdrop's order (Black 0 … Live 4).
            new()
            {
                // Centred at (2, 0.5) with half extents (2, 0.5), the quad covers pixels x 0..3 on
                // row 0. BarText.X divides the backdrop code by 4, so the codes 0…4 arrive as 0…1.
                Glyph = lineGlyph, Center = new Vector2(2f, 0.5f), Size = 1f, Stretch = new Vector2(2f, 0.5f),
                Ink = now, BarInk = next, BarText = new Vector3((int)scene.Backdrop / 4f, scene.Bulge, 0f),
                Alpha = 1f, Stroke = 1f, Effect = LyricsFx.GlassFx,
                Fx = new Vector4(high, (phase - high) * 255f, 0.5f, 1f),
            },
        };
        // With no words only the parameter quad goes out, so the front pass still gets its inks
        // and sweep.
        if (words.Count == 0) return output;
        var clock = new WordClock(words, scene.Position);
        // A second clock GlassLead seconds ahead picks the line to show, so the next line takes
        // over GlassLead before its first word is reached. Max(…, 0) falls back to the first line
        // while nothing has started yet.
        var ahead = new WordClock(words, scene.Position + GlassLead);
        var (from, to) = ahead.LineOf(Math.Max(ahead.Index, 0));
        // turn runs from 0 to 1 over GlassTurn seconds, starting GlassLead before the line's first
        // word; halfway through GlassTurn it is 0.5.
        float turn = Math.Clamp((float)(scene.Position + GlassLead - words[from].Start) / GlassTurn, 0f, 1f);
        float shadow = WordShadow(scene.Backdrop);
        // Caps a slab's size both by the height fraction GlassSize and by the width fraction
        // GlassSizeOfWidth.
        float room = MathF.Min(h * GlassSize, w * GlassSizeOfWidth);

        // A line's row, lifted by lift of its size; before a long pause it fades with its live word.
        void Row(int first, int end, float alpha, float lift)
        {
            // Only the row holding the live word of the real clock (not the ahead clock) takes
            // that word's Shown fade, so a line dims before a long pause.
            if (clock.Index >= first && clock.Index < end) alpha *= (float)clock.Shown(clock.Index);
            if (alpha <= 0.003f) return;
            // Starting at -GlassSpace means n words add n widths and only n - 1 gaps, all at size
            // 1.
            float across = -GlassSpace;
            for (int j = first; j < end; j++) across += GlassWidth(words[j].Text) + GlassSpace;
            // Shrinks the row to fit 90% of the width: a row 10 units long on a 1000-pixel screen
            // gets at most size 90, and never more than room. Max guards against dividing by zero.
            float size = MathF.Min(room, w * 0.9f / MathF.Max(across, 0.01f));
            // The row is centred horizontally. A positive lift moves it up by that many slab
            // sizes, because screen y grows downward.
            float x = w / 2f - across * size / 2f, y = h * (float)scene.Centre - lift * size;
            for (int j = first; j < end; j++)
            {
                float width = GlassWidth(words[j].Text);
                var glyph = GlassGlyph(words[j].Text, size);
                // Lit is judged against the real clock: an incoming line stays unlit until its
                // words start, and an outgoing line is all lit.
                bool lit = j <= clock.Index;
                // A null glyph draws nothing, but x still advances below so the remaining words
                // keep their places.
                if (glyph != null)
                    output.Add(new Draw
                    {
                        Glyph = glyph, Center = new Vector2(x + width * size / 2f, y), Size = size,
                        Ink = lit ? now : next, BarInk = now, BarText = now, Alpha = alpha, Effect = LyricsFx.GlassFx,
                        // The shadow falls the dome's width below the slab.
                        Fx = new Vector4(1f, shadow, GlassDome / (2f * glyph.Half.Y), lit ? 1f : 0f),
                    });
                x += (width + GlassSpace) * size;
            }
        }

        // The outgoing line exists only when there is a line before this one and the turn is still
        // running. It fades as 1 - turn and rises by up to 0.6 of its size.
        if (from > 0 && turn < 1f)
        {
            var (pastFrom, pastTo) = clock.LineOf(from - 1);
            Row(pastFrom, pastTo, 1f - turn, 0.6f * turn);
        }
        // The incoming row fades in as turn and starts 0.6 of a size below the middle. At turn 0.5
        // both rows sit at alpha 0.5, offset 0.3 size above and below.
        Row(from, to, turn, -0.6f * (1f - turn));
        return output;
    }

    /// <summary>
    /// The width of a glass text run at size 1, measured once at 100 pixels and cached by its text.
    /// </summary>
    float GlassWidth(string text)
    {
        // Widths are cached by text alone, which holds because the measurement is made at a fixed
        // size.
        if (glassWidths.TryGetValue(text, out var width))
            return width;
        // Past 400 entries the whole cache is dropped rather than evicted piecemeal, keeping
        // memory bounded.
        if (glassWidths.Count > 400)
            glassWidths.Clear();
        using (var layout = GlassText(text, 100f))
        {
            // Dividing by 100 gives the width per pixel of size; a run 250 pixels wide at size 100
            // gives 2.5. This is only linear because GlassText's tracking scales with size too.
            width = Measure(layout).X / 100f;
            glassWidths[text] = width;
            return width;
        }
    }

    /// The glass style's text: the word face, tracked open by GlassTracking of its size.
    IDWriteTextLayout GlassText(string text, float size)
    {
        // The caller owns and disposes the returned layout. Only the IDWriteTextLayout1 view
        // queried here is released locally.
        var layout = Layout(text, size, Face.Word);
        using var spaced = layout.QueryInterface<IDWriteTextLayout1>();
        // Adds trailing spacing of size·GlassTracking after every UTF-16 unit of the text, so the
        // spacing stays proportional to the size.
        spaced.SetCharacterSpacing(0, size * GlassTracking, 0, new TextRange(0, (uint)text.Length));
        return layout;
    }

    Glyph GlassGlyph(string text, float pixels)
    {
        // Sizes are snapped to a bucket so nearby sizes share one texture. The text is rendered at
        // the bucket size, not at pixels, and a Draw's Size scales it from there.
        var bucket = Bucket(TextBuckets, pixels);
        return Cached($"glass{bucket}|{text}", () =>
        {
            using (var layout = GlassText(text, bucket))
            {
                return MakeGlassGlyph(Measure(layout), bucket, (ctx, at, brush) => ctx.DrawTextLayout(at, layout, brush, DrawTextOptions.None));
            }
        });
    }

    /// <summary>
    /// Renders the text's coverage, blurs it and packs coverage, blurred coverage and the blur's
    /// horizontal and vertical slope into one RGBA texture with mips. Too large or empty gives null.
    /// </summary>
    Glyph MakeGlassGlyph(Vector2 size, float fontSize, Action<ID2D1DeviceContext, Vector2, ID2D1Brush> draw)
    {
        // Pads each side by 30% of the font size so the blur and its slopes are not cut off. At
        // font size 100, a 200×120 run becomes a 260×180 texture.
        var pad = MathF.Ceiling(fontSize * 0.3f);
        var width = (int)(MathF.Ceiling(size.X) + pad * 2f);
        var height = (int)(MathF.Ceiling(size.Y) + pad * 2f);
        // Empty runs, and runs reaching 8192 pixels on a side, give no glyph.
        if (width >= 8192 || height >= 8192 || width <= 0 || height <= 0)
            return null;
        var count = width * height;
        var coverage = Coverage(width, height, ctx =>
        {
            using (var white = ctx.CreateSolidColorBrush(new Color4(1f, 1f, 1f, 1f)))
            {
                draw(ctx, new Vector2(pad, pad), white);
            }
        });
        // Rented arrays can be longer than count; only the first count (or count·4) entries are
        // used. All three buffers, including coverage, go back to their pools in finally, even if
        // texture creation throws.
        var blurred = ArrayPool<float>.Shared.Rent(count);
        var pixels = ArrayPool<byte>.Shared.Rent(count * 4);
        ID3D11Texture2D texture;
        try
        {
            for (var i = 0; i < count; i++)
                blurred[i] = coverage[i] / 255f;
            // The blur radius is 4.5% of the font size. sqrt(4r²+1) turns it into a box width: at
            // size 100, r = 4.5 and the box is 9. box|1 keeps the width odd so each box stays
            // centred. Three box passes approximate a Gaussian.
            var radius = fontSize * 0.045f;
            var box = Math.Max(1, (int)MathF.Round(MathF.Sqrt(4f * radius * radius + 1f)));
            for (var pass = 0; pass < 3; pass++)
                BoxBlur(blurred, width, height, box | 1);
            // A central difference spans two pixels, so 0.5 turns it into a per-pixel slope.
            // Multiplying by 2.5·radius offsets the way a wider blur flattens the edge, keeping
            // slopes comparable across font sizes.
            var slope = radius * 2.5f * 0.5f;
            for (var y = 0; y < height; y++)
            {
                // Rows and columns at the border repeat their edge pixel, so slopes there are
                // one-sided rather than reading outside the image.
                var above = Math.Max(y - 1, 0) * width;
                var below = Math.Min(y + 1, height - 1) * width;
                var row = y * width;
                for (var x = 0; x < width; x++)
                {
                    var at = row + x;
                    var dx = (blurred[row + Math.Min(x + 1, width - 1)] - blurred[row + Math.Max(x - 1, 0)]) * slope;
                    var dy = (blurred[below + x] - blurred[above + x]) * slope;
                    // Channel layout: R is sharp coverage, G is blurred coverage, and B and A are
                    // the x and y slopes mapped from -1..1 onto 0..255. A flat area (slope 0)
                    // rounds to 128, and steeper slopes clip at 0 or 255.
                    pixels[at * 4] = coverage[at];
                    pixels[at * 4 + 1] = (byte)Math.Clamp(MathF.Round(blurred[at] * 255f), 0f, 255f);
                    pixels[at * 4 + 2] = (byte)Math.Clamp(MathF.Round((0.5f + 0.5f * dx) * 255f), 0f, 255f);
                    pixels[at * 4 + 3] = (byte)Math.Clamp(MathF.Round((0.5f + 0.5f * dy) * 255f), 0f, 255f);
                }
            }
            // Zero mip levels asks for the full chain. GenerateMips needs both the ShaderResource
            // and RenderTarget bind flags.
            var description = new Texture2DDescription(Format.R8G8B8A8_UNorm, (uint)width, (uint)height, 1, 0, BindFlags.ShaderResource | BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None, 1, 0, ResourceOptionFlags.GenerateMips);
            texture = device.CreateTexture2D(ref description);
            // Only mip level 0 is uploaded, with a row pitch of four bytes per pixel.
            context.UpdateSubresource<byte>(pixels, texture, 0, (uint)(width * 4), 0, null);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(coverage, false);
            ArrayPool<float>.Shared.Return(blurred, false);
            ArrayPool<byte>.Shared.Return(pixels, false);
        }
        var view = device.CreateShaderResourceView(texture, null);
        // The view is recorded in needsMips, since every level below 0 is still empty at this
        // point.
        needsMips.Add(view);
        float fullWidth = width;
        float fullHeight = height;
        // Half is the texture's half extent at size 1, padding included: 260/100/2 = 1.3 for the
        // example above. The Vector4 gives the padding and the text's own size as fractions of the
        // texture.
        return new Glyph(texture, view, new Vector2(fullWidth / fontSize / 2f, fullHeight / fontSize / 2f), new Vector4(pad / fullWidth, pad / fullHeight, size.X / fullWidth, size.Y / fullHeight));
    }

    /// <summary>
    /// The globe layout for the scene's words, rebuilt when the words, the scatter or the pictures
    /// change, and extended up to the given word.
    /// </summary>
    GlobeMap GlobeMapOf(LyricsScene scene, int upTo)
    {
        // The map is rebuilt when the word list instance, the scatter value or the pictures flag
        // differs from the last build. Otherwise it is reused and only grown.
        if (globeMap == null || !ReferenceEquals(globeMapFor.Item1, scene.Words) || globeMapFor.Item2 != scene.Scatter || globeMapFor.Item3 != scene.Pictures)
        {
            // Band spacing widens with scatter: 1.8 em at scatter 0.
            globeMap = new GlobeMap(scene.Words.Count, (1.8 + GlobeBandScatter * scene.Scatter) * GlobeEm);
            globeMapFor = (scene.Words, scene.Scatter, scene.Pictures);
        }
        // Words are placed only up to the requested index, clamped to the word count, so the
        // layout grows incrementally as playback advances.
        GlobeExtend(globeMap, scene, Math.Min(upTo, scene.Words.Count));
        return globeMap;
    }

    /// <summary>
    /// Places the words not yet placed along bands of latitude, wrapping to the next band when a
    /// row is full, and records each word's segment, line, symbol and the yaw that faces it.
    /// </summary>
    void GlobeExtend(GlobeMap map, LyricsScene scene, int upTo)
    {
        var words = scene.Words;
        var count = words.Count;
        // Bands sit at 1.5, 0.5, -0.5 and -1.5 band spacings, so every row gets the capacity of
        // the outermost band, cos(1.5·Band).
        var rowArc = GlobeRowArc * Math.Cos(1.5 * map.Band);
        for (var i = map.Built; i < upTo; i++)
        {
            // On reaching the end of the previous line, scans forward while words share the same
            // Line value to find where this line ends.
            if (i >= map.LineTo)
            {
                map.LineFrom = i;
                map.LineTo = i + 1;
                while (map.LineTo < count && words[map.LineTo].Line == words[i].Line)
                    map.LineTo++;
            }
            // A new segment begins at the first word and wherever the silence since the previous
            // word's end exceeds 1.8 s. A word ending at 10.0 followed by one starting at 12.0
            // opens a segment.
            if (i == 0 || words[i].Start - words[i - 1].End > 1.8)
            {
                map.Seg++;
                map.SegmentFirst.Add(i);
            }
            map.Segment[i] = map.Seg;
            map.LineStart[i] = map.LineFrom;
            map.LineNext[i] = map.LineTo;
            // A symbol is kept only when pictures are on and a picture actually exists for it.
            var symbol = scene.Pictures ? WordPictures.Symbol(words[i].Text) : null;
            if (symbol != null && !HasPicture(symbol))
                symbol = null;
            map.Symbols[i] = symbol;
            map.Text[i] = UnitWidth(words[i].Text, Face.Word);
            map.Unit[i] = map.Text[i] + (symbol != null ? 0.92f : 0f);
            // Shrinks the em so a wide word's arc does not exceed GlobeWordArc: a word twice that
            // wide at GlobeEm gets GlobeEm/2. The 1e-06 floor avoids dividing by zero on empty
            // text.
            map.Em[i] = (float)(GlobeEm * Math.Min(1d, GlobeWordArc / Math.Max(map.Unit[i] * GlobeEm, 1e-06)));
            double arc = map.Unit[i] * map.Em[i];
            // The gap before a word is none for the first word, GlobeLineGap at a line's start,
            // 0.1 em between two short CJK words, and 0.6 em otherwise.
            var gap = i == 0 ? 0d : (i == map.LineFrom ? GlobeLineGap : (GlobeClose(words[i - 1].Text) && GlobeClose(words[i].Text) ? 0.1 : 0.6)) * GlobeEm;
            if (i == 0)
            {
                map.RowFirst.Add(0);
            }
            else if (map.Used + gap + arc > rowArc)
            {
                map.Rows++;
                map.RowFirst.Add(i);
                map.Used = 0d;
                // Rows cycle through the four bands: rows 0, 1, 2, 3 and 4 sit at 1.5, 0.5, -0.5,
                // -1.5 and again 1.5 band spacings.
                map.BandLat = (1.5 - map.Rows % 4) * map.Band;
            }
            var stretch = 1d / Math.Cos(map.BandLat);
            map.Cursor += gap * stretch;
            // A fresh row does not charge the gap to its capacity, though the cursor still moves
            // by it.
            if (map.Used > 0d)
                map.Used += gap;
            map.Row[i] = map.Rows;
            // A seeded per-word offset scaled by GlobeWander and scatter; with scatter 0 every
            // word sits exactly on its band.
            map.Lat[i] = map.BandLat + (Seeded(words[i].Id, 61) - 0.5) * 2d * GlobeWander * scene.Scatter * GlobeEm;
            map.Lon[i] = map.Cursor + arc / 2d * stretch;
            map.Cursor += arc * stretch;
            map.Used += arc;
            // GlobeTurn subtracts GlobeCreep·t from this yaw, so the word's longitude plus the
            // view yaw reaches 0 (facing the viewer) exactly 0.8 s after its start while the globe
            // keeps creeping.
            map.Yaw[i] = -map.Lon[i] + GlobeCreep * (words[i].Start + 0.8);
        }
        // Built never moves backwards, so a smaller upTo on a later frame leaves earlier work
        // intact.
        map.Built = Math.Max(map.Built, upTo);
    }

    /// <summary>
    /// A word of one or two CJK characters, which sits close to a neighbour of the same kind.
    /// </summary>
    static bool GlobeClose(string text)
    {
        // Length counts UTF-16 units. The ranges cover CJK symbols and kana, CJK ideographs
        // (including Extension A), compatibility ideographs, and halfwidth/fullwidth forms.
        var length = text.Length;
        if (length > 0 && length <= 2)
        {
            return text.All(c => (c >= '\u3000' && c <= '\u30FF')
                || (c >= '\u3400' && c <= '\u9FFF')
                || (c >= '\uF900' && c <= '\uFAFF')
                || (c >= '\uFF00' && c <= '\uFFEF'));
        }
        return false;
    }

    static double GlobeEase(double u)
    {
        // Eases over 0.5 s: a is the clamped progress, and 1 - (1-a)³(1+3a) runs from 0 to 1 with
        // a flat start and end. At u = 0.25 it gives 0.6875; negative u gives 0.
        var a = Math.Clamp(u / 0.5, 0d, 1d);
        var b = 1d - a;
        return 1d - b * b * b * (1d + 3d * a);
    }

    internal static bool GlobeMoving(WordClock clock)
    {
        // True during the first 0.5 s of the live word, the same window GlobeEase turns over.
        return clock.Index >= 0 && clock.Position - clock.Words[clock.Index].Start < 0.5;
    }

    static float GlobeSmooth(float a, float b, float x)
    {
        // A smoothstep between a and b; x halfway between them gives 0.5.
        var c = Math.Clamp((x - a) / (b - a), 0f, 1f);
        return c * c * (3f - 2f * c);
    }

    /// <summary>
    /// The globe's yaw and latitude at a time: facing the last started word, still easing from the
    /// words before it that have not finished turning.
    /// </summary>
    static (double, float) GlobeTurn(GlobeMap map, IReadOnlyList<LyricWord> words, double t)
    {
        // A binary search for the number of words that have started by t, which relies on starts
        // being in ascending order.
        var low = 0;
        var high = words.Count;
        while (low < high)
        {
            var middle = (low + high) / 2;
            if (words[middle].Start <= t)
                low = middle + 1;
            else
                high = middle;
        }
        var current = low - 1;
        double yaw;
        double lat;
        if (current < 0)
        {
            // Before the first word, the view stands 0.5 rad of yaw short of the first word.
            yaw = map.Yaw[0] + 0.5;
            lat = map.Lat[0];
        }
        else
        {
            yaw = map.Yaw[current];
            lat = map.Lat[current];
            // Walks back over at most 48 words. Each one still within its 0.5 s turn takes back
            // its unfinished share of the step from its predecessor. Because earlier words started
            // earlier, the first finished one means all older ones are finished too. For example,
            // a word 0.25 s in sits 0.3125 of its step short.
            for (var i = current; i >= 0 && i > current - 48; i--)
            {
                var eased = GlobeEase(t - words[i].Start);
                if (eased >= 1d)
                    break;
                var fromYaw = i > 0 ? map.Yaw[i - 1] : map.Yaw[0] + 0.5;
                var fromLat = i > 0 ? map.Lat[i - 1] : map.Lat[0];
                yaw -= (map.Yaw[i] - fromYaw) * (1d - eased);
                lat -= (map.Lat[i] - fromLat) * (1d - eased);
            }
        }
        // Subtracting GlobeCreep·t keeps the globe drifting slowly even between words.
        return (yaw - GlobeCreep * t, (float)lat);
    }

    static Vector3 GlobePoint(double lat, double lon, float pitch, float roll)
    {
        // A point on the unit sphere: latitude along +Y and longitude 0 along +Z. Wrapping
        // longitude into ±π keeps sin and cos accurate as longitudes grow large.
        var ring = (float)Math.Cos(lat);
        var wrapped = Math.IEEERemainder(lon, Math.Tau);
        return GlobeTip(new Vector3(ring * (float)Math.Sin(wrapped), (float)Math.Sin(lat), ring * (float)Math.Cos(wrapped)), pitch, roll);
    }

    static Vector3 GlobeTip(Vector3 v, float pitch, float roll)
    {
        // Pitch rotates about the X axis first, then roll about the Z axis.
        var cosPitch = MathF.Cos(pitch);
        var sinPitch = MathF.Sin(pitch);
        v = new Vector3(v.X, v.Y * cosPitch - v.Z * sinPitch, v.Y * sinPitch + v.Z * cosPitch);
        var cosRoll = MathF.Cos(roll);
        var sinRoll = MathF.Sin(roll);
        return new Vector3(v.X * cosRoll - v.Y * sinRoll, v.X * sinRoll + v.Y * cosRoll, v.Z);
    }

    /// <summary>
    /// How much of a segment shows: the current one fades after its last word, the next one fades in
    /// just before its first word.
    /// </summary>
    static float GlobeShown(GlobeMap map, IReadOnlyList<LyricWord> words, WordClock clock, int seg)
    {
        var index = clock.Index;
        var current = index >= 0 ? map.Segment[index] : -1;
        var t = clock.Position;
        if (seg == current)
        {
            // The current segment stays fully shown unless the live word is its last. It then
            // fades over 0.35 s starting 0.7 s after that word ends: 0.875 s after the end it is
            // at 0.5.
            var ends = index + 1 == words.Count || words[index + 1].Start - words[index].End > 1.8;
            if (!ends)
                return 1f;
            return 1f - Math.Clamp((float)((t - words[index].End - 0.7) / 0.35), 0f, 1f);
        }
        // The next segment fades in over 0.3 s from 0.45 s before its first word. With no live
        // word, current is -1, so segment 0 is the one fading in.
        if (seg == current + 1)
            return Math.Clamp((float)((t - words[map.SegmentFirst[seg]].Start + 0.45) / 0.3), 0f, 1f);
        return 0f;
    }

    /// <summary>
    /// A word on the globe as a screen quad around its projected outline, with its depth; none when it
    /// lies beyond the horizon or its quad is too small.
    /// </summary>
    (Draw, float)? GlobeWordDraw(Glyph glyph, double lat, double lon, float em, float pitch, float roll, Vector3 up, Vector2 mid, float focal, float rs, float horizon)
    {
        var centre = GlobePoint(lat, lon, pitch, roll);
        var ring = (float)Math.Cos(lat);
        // The longitude half-width widens by 1/cos(latitude) to match the band stretch, with a
        // floor at 0.2 so it stays bounded near the poles.
        var halfLon = glyph.Half.X * em / MathF.Max(ring, 0.2f);
        var halfLat = glyph.Half.Y * em;
        var reach = MathF.Max(glyph.Half.X * em, halfLat);
        // Culls words whose centre lies further from the view axis than the horizon plus the
        // word's own angular reach.
        if (MathF.Acos(Math.Clamp(centre.Z, -1f, 1f)) > horizon + reach)
            return null;
        var minX = float.MaxValue;
        var minY = float.MaxValue;
        var maxX = float.MinValue;
        var maxY = float.MinValue;
        var facing = 0;
        var outline = globeOutline;
        var n = 0;
        // Samples a 3×7 grid (21 points into globeOutline), with rows at -1, 0 and +1 half-heights
        // and columns at thirds from -1 to +1 half-widths.
        for (var row = 0; row < 3; row++)
        {
            for (var col = 0; col < 7; col++)
            {
                var q = GlobePoint(lat + (row - 1) * halfLat, lon + (col / 3f - 1f) * halfLon, pitch, roll);
                Vector2 point;
                // With the eye at 3.4 radii, points with z above 1/3.4 face the viewer and get a
                // perspective projection. Points past the horizon are pushed out to the rim at
                // radius rs along their direction.
                if (q.Z > 0.29411763f)
                {
                    point = mid + new Vector2(q.X, -q.Y) * (focal / (3.4f - q.Z));
                    facing++;
                }
                else
                {
                    var flat = new Vector2(q.X, -q.Y);
                    point = mid + (flat.LengthSquared() > 1e-08f ? Vector2.Normalize(flat) : Vector2.UnitX) * rs;
                }
                outline[n++] = point;
            }
        }
        // A word is dropped only when no sample faces the viewer and its centre's z is a quarter
        // below the horizon value.
        if (facing == 0 && centre.Z < 0.04411763f)
            return null;
        foreach (var v in outline)
        {
            minX = MathF.Min(minX, v.X);
            minY = MathF.Min(minY, v.Y);
            maxX = MathF.Max(maxX, v.X);
            maxY = MathF.Max(maxY, v.Y);
        }
        // Pads the box by 3 pixels plus 2% of the radius, then clamps it to the globe's disc
        // bounds plus 2 pixels.
        var margin = 3f + rs * 0.02f;
        minX = MathF.Max(minX - margin, mid.X - rs - 2f);
        minY = MathF.Max(minY - margin, mid.Y - rs - 2f);
        maxX = MathF.Min(maxX + margin, mid.X + rs + 2f);
        maxY = MathF.Min(maxY + margin, mid.Y + rs + 2f);
        // The negated comparisons also reject NaN bounds, as well as boxes half a pixel or
        // smaller.
        if (!(maxX > minX + 0.5f) || !(maxY > minY + 0.5f))
            return null;
        return (new Draw
        {
            Glyph = glyph,
            Center = new Vector2((minX + maxX) / 2f, (minY + maxY) / 2f),
            Size = 1f,
            Stretch = new Vector2((maxX - minX) / 2f, (maxY - minY) / 2f),
            Piece = new Vector4((minX - mid.X) / focal, (minY - mid.Y) / focal, (maxX - mid.X) / focal, (maxY - mid.Y) / focal),
            Effect = 13f,
            Fx = new Vector4(centre, 0f),
            BarInk = up,
            BarText = new Vector3(ring / (em * 2f * glyph.Half.X), 1f / (em * 2f * glyph.Half.Y), 3.4f),
            Stroke = (float)lat,
        }, centre.Z);
    }

    /// <summary>
    /// The globe style: the words inlaid along bands of a turning globe, the live word turned to
    /// face the viewer, the words of its stretch and of the next one shown, nearest drawn last,
    /// over the globe's rim light.
    /// </summary>
    List<Draw> LayoutGlobe(LyricsScene scene, float w, float h, int samples)
    {
        var draws = new List<Draw>();
        var words = scene.Words;
        if (words.Count == 0) return draws;
        var clock = new WordClock(words, scene.Position);
        int index = clock.Index;
        // Places words GlobeAhead past the live word so the upcoming stretch already has
        // positions.
        var map = GlobeMapOf(scene, Math.Max(index, 0) + GlobeAhead);
        var (yaw, lat) = GlobeTurn(map, words, scene.Position);
        bool onWhite = scene.Backdrop == LyricsBackdrop.White;
        float shadow = WordShadow(scene.Backdrop);
        Vector3 now = Rgb(scene.Inks.Now), past = Rgb(scene.Inks.Past), next = Rgb(scene.Inks.Next);
        var mid = new Vector2(w / 2f, h * (float)scene.Centre);
        // The globe's outline radius on screen; the eye stands GlobeEye radii from its middle.
        float rs = MathF.Min(w, h) * (h > w ? GlobeRadiusNarrow : GlobeRadius);
        // Seen from GlobeEye radii, the rim subtends an angle whose tangent is 1/sqrt(E²-1).
        // Choosing this focal length puts the rim at exactly rs pixels from the middle.
        float focal = rs * MathF.Sqrt(GlobeEye * GlobeEye - 1f);
        // Points more than acos(1/E) from the view axis lie behind the visible rim.
        float horizon = MathF.Acos(1f / GlobeEye);
        // Pitching by the eased latitude brings the live word's band to the centre.
        float pitch = lat, roll = 0f;
        Vector3 up = GlobeTip(Vector3.UnitY, pitch, roll);

        // The rim-light quad reaches 12% beyond the globe's outline.
        float reach = rs * 1.12f;
        draws.Add(new Draw
        {
            Glyph = lineGlyph, Center = mid, Size = 1f, Stretch = new Vector2(reach),
            Piece = new Vector4(-reach / focal, -reach / focal, reach / focal, reach / focal),
            Ink = onWhite ? new Vector3(0.55f) : Mix(now, Vector3.One, 0.5f), Alpha = 1f, Effect = 13f,
            BarText = new Vector3(0f, 0f, GlobeEye), Fx = new Vector4(onWhite ? 0f : 0.35f, 1f / rs, onWhite ? 1f : 0f, 1f),
        });

        globePlaced.Clear();
        // Only words within GlobeMostWords of the live word, and already placed, are considered.
        int from = Math.Max(index - GlobeMostWords, 0), to = Math.Min(Math.Max(index, 0) + GlobeMostWords, map.Built);
        for (int i = from; i < to; i++)
        {
            float shown = GlobeShown(map, words, clock, map.Segment[i]);
            if (shown <= 0.003f) continue;
            float since = (float)(scene.Position - words[i].Start);
            // The live word swells a little as it is sung.
            float swell = i == index ? GlobeSwell * MathF.Sin(MathF.PI * Math.Clamp(since / GlobeSwellTime, 0f, 1f)) : 0f;
            float em = map.Em[i] * (1f + swell);
            Vector3 ink = i < index ? past : i == index ? now : next;
            float alpha = shown * (i < index ? GlobePastAlpha : i == index ? 1f : GlobeNextAlpha);
            double lon = map.Lon[i] + yaw;
            // The stretch is floored at 0.2 like halfLon in GlobeWordDraw, so picture offsets
            // match the word's footprint.
            double stretch = 1d / Math.Max(Math.Cos(map.Lat[i]), 0.2);
            string? symbol = map.Symbols[i];
            // A word with a picture: the text takes the start of its arc and the picture its end.
            double textLon = symbol != null ? lon - 0.46 * em * stretch : lon;
            // Rasterises at the em's pixel size on the nearest point of the globe, which is
            // GlobeEye - 1 radii from the eye.
            float pixels = em * focal / (GlobeEye - 1f);
            Place(TextGlyph(words[i].Text, GlobeFace, pixels), textLon);
            if (symbol != null)
                Place(SymbolGlyph(symbol, pixels * GlobeIcon), lon + (map.Text[i] / 2 + 0.15) * em * stretch, GlobeIcon);

            void Place(Glyph? glyph, double at, float scale = 1f)
            {
                if (glyph == null) return;
                if (GlobeWordDraw(glyph, map.Lat[i], at, em * scale, pitch, roll, up, mid, focal, rs, horizon) is not { } placed) return;
                var (draw, depth) = placed;
                draw.Ink = ink; draw.Alpha = alpha; draw.Shadow = shadow;
                // Glow follows swell/GlobeSwell, running 0 to 1 and back over the swell; on white
                // there is none.
                draw.Glow = onWhite ? 0f : GlobeLight * swell / GlobeSwell;
                globePlaced.Add((depth, i, draw));
            }
        }
        // Ascending depth: a larger z is nearer the viewer and is drawn later. Ties fall back to
        // word index so the order stays steady between frames.
        globePlaced.Sort((a, b) => a.sort != b.sort ? a.sort.CompareTo(b.sort) : a.id.CompareTo(b.id));
        foreach (var (_, _, draw) in globePlaced) draws.Add(draw);
        globePlaced.Clear();
        return draws;
    }

    /// <summary>
    /// The glow style: the current line centred, the previous one rising away as the current arrives
    /// after a short gap, the next one waiting below, each kept to the style's budget.
    /// </summary>
    List<Draw> LayoutGlow(LyricsScene scene, float w, float h, int samples)
    {
        var draws = new List<Draw>();
        var words = scene.Words;
        if (words.Count == 0 || !(w > 0f) || !(h > 0f))
            return draws;
        var p = scene.Position;
        var clock = new WordClock(words, p);
        var current = clock.Index;
        var next = clock.Index + 1;
        // When the next word opens a new line, or nothing has been sung yet, the display moves to
        // that line early: 0.75 s before it after a break of over 1.8 s, or GlowAhead before it
        // otherwise.
        if (next < words.Count && (current < 0 || words[next].Line != words[current].Line))
        {
            var afterBreak = current < 0 || words[next].Start - words[current].End > 1.8;
            if (p >= words[next].Start - (afterBreak ? 0.75 : GlowAhead))
                current = next;
        }
        if (current < 0)
            return draws;
        var (start, end) = clock.LineOf(current);
        // A line opens or closes a stretch when it borders the lyrics' ends or a silence of over
        // 1.8 s.
        var opens = start == 0 || words[start].Start - words[start - 1].End > 1.8;
        var closes = end >= words.Count || words[end].Start - words[end - 1].End > 1.8;
        // A closing line fades over 0.35 s, starting 0.7 s after its last word ends.
        var fade = closes ? 1f - GlowClamp((float)((p - words[end - 1].End - 0.7) / 0.35)) : 1f;
        if (!(fade > 0.002f))
            return draws;
        var look = GlowLookOf(scene);
        var centre = h * (float)scene.Centre;
        var gap = h * 0.05f;
        var set = GlowSetOf(scene, start, end, w, h);
        var rest = new GlowPose(centre, 1f, 1f, 0f, 1f);
        GlowPose pose;
        float rise;
        GlowSet previous = null;
        GlowSet following = null;
        var previousPose = default(GlowPose);
        var followingPose = default(GlowPose);
        if (opens)
        {
            // An opening line eases into its rest pose over 0.55 s, starting 0.75 s before its
            // first word, from slightly lower and smaller.
            var eased = GlowEase(GlowClamp((float)((p - (words[start].Start - 0.75)) / 0.55)));
            pose = GlowPose.Lerp(new GlowPose(centre + h * 0.02f, 0.97f, 0f, 1f, 1f), rest, eased);
            rise = eased;
        }
        else
        {
            // Otherwise the line rises from its waiting place below the previous line while the
            // previous one moves above. The previous line's alpha falls as (1-risen)^1.7, about
            // 0.31 at risen 0.5.
            var risen = GlowRiseAt(GlowClamp((float)((p - (words[start].Start - GlowAhead)) / 0.55)));
            var (previousStart, previousEnd) = clock.LineOf(start - 1);
            previous = GlowSetOf(scene, previousStart, previousEnd, w, h);
            pose = GlowPose.Lerp(new GlowPose(centre + previous.Height / 2f + gap + set.Height * 0.5f / 2f, 0.5f, look.Hint, 0.3f, 0f), rest, risen);
            var above = new GlowPose(centre - set.Height / 2f - gap - previous.Height * 0.62f / 2f, 0.62f, 0f, 1f, 1f);
            previousPose = GlowPose.Lerp(rest, above, risen);
            previousPose = previousPose with { Alpha = MathF.Pow(1f - risen, 1.7f) };
            rise = risen;
        }
        if (!closes)
        {
            var (nextStart, nextEnd) = clock.LineOf(end);
            following = GlowSetOf(scene, nextStart, nextEnd, w, h);
            var waiting = new GlowPose(centre + set.Height / 2f + gap + following.Height * 0.5f / 2f, 0.5f, look.Hint, 0.3f, 0f);
            var hidden = waiting with { Y = waiting.Y + h * 0.04f, Scale = 0.46f, Alpha = 0f, Defocus = 1f };
            // The following line comes into its waiting place as rise², so it trails the main
            // rise.
            followingPose = GlowPose.Lerp(hidden, waiting, rise * rise);
        }
        // The closing fade both lowers alpha and raises defocus.
        pose = pose with { Alpha = pose.Alpha * fade, Defocus = MathF.Max(pose.Defocus, 1f - fade) };

        StyleBudgetStart();
        var showPrevious = previous != null && previousPose.Alpha > 0.002f;
        // When the previous line is brighter than the current line's later rows, only row 0 of the
        // current line is charged first, so the brighter previous line gets budget before those
        // dimmer rows.
        var rowLimit = showPrevious && pose.Alpha * pose.Rows < previousPose.Alpha ? 1 : int.MaxValue;
        GlowCount(scene, set, pose, 0, rowLimit);
        (int From, int To) range = StyleBudgetTake(64) ? (start, end) : GlowWindow(scene, set, pose, start, end, clock.Index, rowLimit);
        (int From, int To) previousRange = (0, 0);
        (int From, int To) followingRange = (0, 0);
        // Index of the first word past row 0 (set.Start + set.FirstRow), but not before the
        // window's start.
        var laterRows = Math.Max(set.Start + set.FirstRow, range.From);
        var resumed = laterRows;
        if (rowLimit == 1 && laterRows < range.To)
        {
            // Charges the share of later-row words that matches their brightness against the
            // previous line's. At 0.3 against 0.6, half of them are charged before the previous
            // line.
            var share = GlowClamp(pose.Alpha * pose.Rows / previousPose.Alpha);
            var upTo = laterRows + (int)MathF.Ceiling(share * (range.To - laterRows));
            for (var i = laterRows; i < upTo; i++)
                GlowCountWord(scene, set, pose, i - set.Start, 0, int.MaxValue);
            resumed = StyleBudgetTake(64) ? upTo : GlowFit(scene, set, pose, laterRows, upTo, false).Item2;
        }
        if (showPrevious)
        {
            GlowCount(scene, previous, previousPose, 0, int.MaxValue);
            previousRange = StyleBudgetTake(64) ? (previous.Start, previous.End) : GlowFit(scene, previous, previousPose, previous.Start, previous.End, true);
        }
        // Remaining later-row words are charged only after the previous line, and are cut if the
        // budget runs out.
        if (rowLimit == 1 && resumed < range.To)
        {
            for (var i = resumed; i < range.To; i++)
                GlowCountWord(scene, set, pose, i - set.Start, 0, int.MaxValue);
            if (!StyleBudgetTake(64))
                range.To = GlowFit(scene, set, pose, resumed, range.To, false).Item2;
        }
        if (following != null && followingPose.Alpha > 0.002f)
        {
            GlowCount(scene, following, followingPose, 0, int.MaxValue);
            followingRange = StyleBudgetTake(64) ? (following.Start, following.End) : GlowFit(scene, following, followingPose, following.Start, following.End, false);
        }
        // The previous and following lines are drawn first and the current line last, so it lands
        // on top.
        if (previousRange.To > previousRange.From)
            GlowLine(draws, scene, look, previous, previousPose, w, p, previousRange.From, previousRange.To);
        if (followingRange.To > followingRange.From)
            GlowLine(draws, scene, look, following, followingPose, w, p, followingRange.From, followingRange.To);
        GlowLine(draws, scene, look, set, pose, w, p, range.From, range.To);
        return draws;
    }

    void GlowCount(LyricsScene scene, GlowSet set, GlowPose pose, int fromRow = 0, int toRow = int.MaxValue)
    {
        for (var i = 0; i < set.Words.Count; i++)
            GlowCountWord(scene, set, pose, i, fromRow, toRow);
    }

    /// <summary>
    /// Counts a word of the set against the style budget when its row is in range and it shows.
    /// </summary>
    void GlowCountWord(LyricsScene scene, GlowSet set, GlowPose pose, int k, int fromRow, int toRow)
    {
        var (word, row, _, _) = set.Words[k];
        if (row >= fromRow && row < toRow)
        {
            // Row 0 uses the pose's alpha alone; other rows are scaled by pose.Rows. Invisible
            // words cost nothing.
            if (pose.Alpha * (row == 0 ? 1f : pose.Rows) > 0.002f)
                StyleBudgetCount(scene.Words[word].Text, Face.W700, set.Size);
        }
    }

    (int, int) GlowWindow(LyricsScene scene, GlowSet set, GlowPose pose, int start, int end, int at, int toRow)
    {
        // Converts a word index into the set's own index by subtracting start, the set's first
        // word here.
        return StyleBudgetWindow(start, end, at, j => GlowCountWord(scene, set, pose, j - start, 0, toRow));
    }

    (int, int) GlowFit(LyricsScene scene, GlowSet set, GlowPose pose, int first, int end, bool before)
    {
        return StyleBudgetFit(first, end, before, j => GlowCountWord(scene, set, pose, j - set.Start, 0, int.MaxValue));
    }

    /// <summary>
    /// The laid-out line starting at a word, cached per line while the words and the size stay the same.
    /// </summary>
    GlowSet GlowSetOf(LyricsScene scene, int start, int end, float w, float h)
    {
        // The cache is keyed by first word. Any change of the word list instance or the screen
        // size clears it, and at 16 entries it is cleared whole.
        if (!ReferenceEquals(glowSetsFor.Item1, scene.Words) || glowSetsFor.Item2 != w || glowSetsFor.Item3 != h)
        {
            glowSets.Clear();
            glowSetsFor = (scene.Words, w, h);
        }
        if (glowSets.TryGetValue(start, out var set))
            return set;
        if (glowSets.Count >= 16)
            glowSets.Clear();
        return glowSets[start] = GlowSetLine(scene, start, end, w, h);
    }

    /// <summary>
    /// The words of a set within the range, each fading in at its onset and lit while it is sung.
    /// </summary>
    void GlowLine(List<Draw> output, LyricsScene scene, GlowLook look, GlowSet set, GlowPose pose, float w, double p, int from, int to)
    {
        var words = scene.Words;
        foreach (var (index, row, x, y) in set.Words)
        {
            if (index >= from && index < to)
            {
                var word = words[index];
                // A word fades in over 0.16 s, starting 0.05 s before its onset.
                var arrive = GlowEase(GlowClamp((float)((p - word.Start + 0.05) / 0.16)));
                // A word stays lit until the next word of its line starts (at least 0.12 s after
                // its own start). The last word of a line stays lit until 0.25 s past max(end,
                // start + 0.3).
                var leave = index + 1 >= words.Count || words[index + 1].Line != word.Line
                    ? Math.Max(word.End, word.Start + 0.3) + 0.25
                    : Math.Max(words[index + 1].Start, word.Start + 0.12);
                // Lighting rises over 0.12 s and falls over 0.6 s after leave. With starts at 5.0
                // and 5.4, the word is fully lit from 5.12 to 5.4 and dark by 6.0.
                var lit = GlowEase(GlowClamp((float)((p - word.Start) / 0.12))) * (1f - GlowEase(GlowClamp((float)((p - leave) / 0.6))));
                // look.Waiting is the floor for words not yet arrived; rows after the first also
                // take pose.Rows.
                var alpha = pose.Alpha * (look.Waiting + (1f - look.Waiting) * arrive) * (row == 0 ? 1f : pose.Rows);
                if (alpha > 0.002f)
                {
                    var size = set.Size * pose.Scale;
                    // The glyph is rasterised at the set's size, and pose.Scale applies through
                    // Size.
                    var glyph = TextGlyph(word.Text, Face.W700, set.Size);
                    if (glyph != null)
                    {
                        // Stroke runs from 0.1 up to 1 as the word arrives and lights. A null
                        // OnWhite counts as white for Glow.
                        output.Add(new Draw
                        {
                            Glyph = glyph,
                            Center = new Vector2(w / 2f + x * pose.Scale, pose.Y + y * pose.Scale),
                            Size = size,
                            Ink = look.A,
                            BarInk = look.B,
                            BarText = look.C,
                            Alpha = alpha,
                            Shadow = look.Shadow,
                            Effect = 10f,
                            Fx = new Vector4(lit, look.Slow1, look.Slow2, look.Stir),
                            Bar = GlowClamp(pose.Defocus),
                            Stroke = 0.1f + 0.16f * arrive + 0.74f * lit,
                            Glow = look.OnWhite != false ? 1 : 0,
                        });
                    }
                }
            }
        }
    }
}
