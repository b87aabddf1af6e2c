using System.Numerics;
using Needle.Lyrics;

namespace Needle.Rendering.Lyrics;

public sealed partial class LyricsEngine
{
    // Lays out one line for the globe: on a single row at the largest size that fits,
    // or wrapped, shrinking toward a floor until it takes no more than three rows
    // (four on a tall frame), then wrapped as narrow as that row count allows.
    private GlowSet GlowSetLine(LyricsScene scene, int start, int end, float w, float h)
    {
        var words = scene.Words;
        var count = Math.Max(end - start, 0);
        var widths = new float[count];
        for (var i = 0; i < count; i++)
            widths[i] = UnitWidth(words[start + i].Text, Face.W700);
        // The width of one space is the difference between "a a" and "aa", so any kerning in "aa"
        // is included. It never goes below 0.2 units, so words stay apart.
        var space = MathF.Max(UnitWidth("a a", Face.W700) - UnitWidth("aa", Face.W700), 0.2f);
        var ceiling = MathF.Min(h * 0.108f, w * 0.078f);
        var limit = w * 0.84f;
        var floor = MathF.Max(h * 0.04f, 10f);
        var tallest = h > w * 1.1f ? 4 : 3;
        var most = count > 0 ? widths.Max() : 0f;
        var size = MathF.Min(ceiling, limit / MathF.Max(most, .01f));
        var total = widths.Sum() + space * Math.Max(count - 1, 0);
        List<List<int>> rows;
        // A single row is kept when it would fit at 80% of the current size, and it is then shrunk
        // to fit exactly. For example, at size 50, 20 units wide, with a limit of 900: 20 × 50 ×
        // .8 = 800 fits, so the size becomes min(50, 45) = 45.
        if (total * size * .8f <= limit)
        {
            size = MathF.Min(size, limit / MathF.Max(total, .01f));
            rows = [[.. Enumerable.Range(0, count)]];
        }
        else
        {
            rows = GlowWrap(widths, space, limit / size);
            // Shrinking stops at the floor even if there are still more rows than the tallest
            // allowed; from there the rows simply grow in number.
            while (rows.Count > tallest && size > floor)
            {
                size = MathF.Max(size * .9f, floor);
                rows = GlowWrap(widths, space, limit / size);
            }
            // Narrow the wrap width as far as it goes without adding rows.
            var lo = most;
            var hi = limit / size;
            for (var step = 0; step < 14 && hi - lo > .01f; step++)
            {
                var mid = (lo + hi) / 2;
                if (GlowWrap(widths, space, mid).Count <= rows.Count)
                    hi = mid;
                else
                    lo = mid;
            }
            // The rows are wrapped again at hi, because hi always gives no more rows than the
            // count found above.
            rows = GlowWrap(widths, space, hi);
        }
        // FirstRow is the number of words on the top row. It is zero only when the line has no
        // words.
        var set = new GlowSet { Start = start, End = start + count, FirstRow = rows.Count > 0 ? rows[0].Count : 0, Size = size };
        var line = size * 1.16f;
        set.Height = rows.Count * line;
        for (var r = 0; r < rows.Count; r++)
        {
            var row = rows[r];
            // Each row starts half its own width left of zero, so every row is centred on its own.
            var at = -(row.Sum(i => widths[i]) * size + space * size * Math.Max(row.Count - 1, 0)) / 2;
            // The block of rows is centred vertically. For example, three rows sit at -1, 0 and +1
            // line heights.
            var y = (r - (rows.Count - 1) / 2f) * line;
            foreach (var i in row)
            {
                // The x stored for each word is its centre, not its left edge.
                set.Words.Add((start + i, r, at + widths[i] * size / 2, y));
                at += (widths[i] + space) * size;
            }
        }
        return set;
    }

    // Greedy word wrap: word indexes per row, each row filled left to right up to the
    // limit; a word wider than the limit takes a row of its own.
    private static List<List<int>> GlowWrap(float[] widths, float space, float limit)
    {
        var rows = new List<List<int>>();
        List<int>? row = null;
        var a = 0f;
        for (var i = 0; i < widths.Length; i++)
        {
            // The first word always opens a row. The 1e-4 tolerance keeps float rounding from
            // pushing a word that exactly fits onto a new row.
            if (row is not null && a + space + widths[i] <= limit + 1e-4f)
            {
                row.Add(i);
                a += space + widths[i];
            }
            else
            {
                row = [i];
                rows.Add(row);
                a = widths[i];
            }
        }
        return rows;
    }

    // One frame's glow look: palette, animation phases, and the backdrop's levels.
    private GlowLook GlowLookOf(LyricsScene scene)
    {
        float Phase(double seconds) => (float)(scene.Time / seconds % 1 * GlowTau);
        var (mass, cool, warm) = GlowPalette(scene);
        var picture = !PlainBackdrop(scene.Backdrop);
        return new(mass, cool, warm, Phase(41), Phase(59), Phase(4.5),
            WordShadow(scene.Backdrop), scene.Backdrop == LyricsBackdrop.Cover,
            picture ? .5f : .38f, picture ? .9f : .82f);
    }

    // The glow's three colours, cached on what they derive from: the inks, the
    // backdrop and the artwork.
    private (Vector3 Mass, Vector3 Cool, Vector3 Warm) GlowPalette(LyricsScene scene)
    {
        // A missing artwork uses a null key, so the palette is still cached per ink and backdrop.
        var key = (scene.Inks.Now, scene.Inks.Past, scene.Backdrop, scene.Artwork?.Key);
        // Only the most recent palette is held; any change in the key recomputes it.
        if (glowPalette is (var k, var value) && k == key) return value;
        var palette = GlowPaletteOf(scene);
        glowPalette = (key, palette);
        return palette;
    }

    // A grey ink takes fixed tones, with hues from the cover or defaults. A coloured
    // ink keeps its hue at a lightness and chroma suited to the backdrop, with two
    // companion hues taken from the cover where it offers them, else turned around
    // the wheel.
    private (Vector3 Mass, Vector3 Cool, Vector3 Warm) GlowPaletteOf(LyricsScene scene)
    {
        var tunnel = scene.Backdrop == LyricsBackdrop.Cover;
        var pale = scene.Backdrop is LyricsBackdrop.White;
        var now = GlowOkLab(scene.Inks.Now);
        var chroma = MathF.Sqrt(now.Y * now.Y + now.Z * now.Z);
        var hue = float.Atan2(now.Z, now.Y);
        var covers = GlowCoverHues(scene.Artwork);
        // An ink with chroma under .035 counts as grey, and its own hue is ignored.
        if (chroma < .035f)
        {
            (var cool, var warm) = covers.Length switch
            {
                0 => (Radians(250), Radians(75)),
                1 => (covers[0], covers[0] + Radians(45)),
                _ => (covers[0], covers[1]),
            };
            return tunnel
                ? (GlowOkFit(.2f, 0, 0), GlowOkFit(.38f, .085f, cool), GlowOkFit(.3f, .07f, warm))
                : (GlowOkFit(.99f, 0, 0), GlowOkFit(.86f, .075f, cool), GlowOkFit(.9f, .06f, warm));
        }
        // The allowed lightness range depends on the backdrop: dark under a photo, lighter on pale
        // backdrops.
        var floor = tunnel ? .38f : pale ? .8f : .73f;
        var ceiling = tunnel ? .56f : .94f;
        var most = pale ? .15f : .17f;
        Vector3 Fit(float lightness, float c, float at) =>
            GlowOkFit(Math.Clamp(lightness, floor, ceiling), MathF.Min(c, most), at);
        var b = Math.Clamp(chroma, .07f, most);
        // The base lightness is kept .03 above the floor and .06 below the ceiling, so the
        // companion offsets of +.07 and −.05 mostly stay in range. Fit clamps them in any case.
        var l = Math.Clamp(now.X, floor + .03f, ceiling - .06f);
        var chosen = Fit(l, b, hue);
        // An ink that does not change keeps the companions close to its own hue;
        // otherwise they take other cover hues, or turn further around the wheel.
        var one = scene.Inks.Now == scene.Inks.Past;
        // IEEERemainder wraps the hue difference into −π..π. Cover hues within .34 rad of the ink
        // on either side are passed over as too close.
        var others = one ? [] : covers.Where(c => MathF.Abs(MathF.IEEERemainder(c - hue, 2 * MathF.PI)) > .34f).Take(2).ToArray();
        var most2 = one ? 22 : 40;
        var mass = others.Length > 0 ? Fit(l + .05f, b, others[0])
            : Fit(l + .07f, b * .9f, hue + Radians(most2));
        var warmth = others.Length > 1 ? Fit(l - .03f, b, others[1])
            : Fit(l - .05f, b, hue - Radians(most2 + 2));
        return (chosen, mass, warmth);
    }

    // The cover's strongest hues, from a 40 x 40 sample weighted into 18 hue bins: in
    // weight order, at least 30° apart, at most three, none weaker than 8% of the
    // strongest. Cached per artwork: an image's hues never change.
    private float[] GlowCoverHues(Artwork? art)
    {
        // The buffer must hold four bytes for every pixel; otherwise the cover offers no hues.
        if (art is null || art.Width <= 0 || art.Height <= 0 || art.Pixels.Length < art.Width * art.Height * 4) return [];
        // Only the hues of the most recent artwork are kept.
        if (glowHues is (var key, var cached) && key == art.Key) return cached;
        const int g = 40;
        var weight = new float[18];
        var x = new float[18];
        var y = new float[18];
        var px = art.Pixels;
        for (var gy = 0; gy < g; gy++)
        for (var gx = 0; gx < g; gx++)
        {
            // Each sample is taken at the centre of its grid cell, clamped so small images stay
            // inside their bounds.
            var sx = Math.Min((int)((gx + .5) * art.Width / 40.0), art.Width - 1);
            var sy = Math.Min((int)((gy + .5) * art.Height / 40.0), art.Height - 1);
            var p = (sy * art.Width + sx) * 4;
            var alpha = px[p + 3];
            // Nearly transparent pixels are skipped, which also avoids dividing by a tiny alpha.
            if (alpha < 16) continue;
            // The bytes are read in blue, green, red, alpha order, and each colour byte is divided
            // by alpha.
            var lab = GlowOkLab(new Ink(px[p + 2] / (double)alpha, px[p + 1] / (double)alpha, px[p] / (double)alpha));
            var c = MathF.Sqrt(lab.Y * lab.Y + lab.Z * lab.Z);
            // Greys and near-black or near-white pixels add no weight.
            if (c < .035f || lab.X < .12f || lab.X > .97f) continue;
            // The weight grows as chroma to the power 1.5. It is eased in over lightness .12 to
            // .37, so dark pixels count less.
            var v = c * MathF.Sqrt(c) * GlowEase(GlowClamp((lab.X - .12f) / .25f));
            // Adding 1 turns the atan2 turn fraction from −0.5..0.5 into a positive value; % 18
            // folds the top edge back into bin 0.
            var h = ((int)MathF.Floor((MathF.Atan2(lab.Z, lab.Y) / (2 * MathF.PI) + 1) * 18)) % 18;
            weight[h] += v;
            x[h] += lab.Y * v;
            y[h] += lab.Z * v;
        }
        var order = Enumerable.Range(0, 18).OrderByDescending(h => weight[h]).ToArray();
        var clusters = new List<float>();
        var top = weight[order[0]];
        // A cover whose strongest bin weighs no more than .6 yields no hues.
        if (top > .6f)
            foreach (var h in order)
            {
                if (weight[h] < top * .08f || clusters.Count == 3) break;
                // The hue comes from the weighted mean of the two colour axes in the bin, not from
                // the bin's centre.
                var hue = float.Atan2(y[h], x[h]);
                // .5235988 rad is 30°. Bins closer than that to a chosen hue are skipped but do
                // not stop the search.
                if (!clusters.Any(c => MathF.Abs(MathF.IEEERemainder(hue - c, 2 * MathF.PI)) < .5235988f))
                    clusters.Add(hue);
            }
        var result = clusters.ToArray();
        glowHues = (art.Key, result);
        return result;
    }

    /// <summary>
    /// This is the sRGB transfer curve. Only the power branch clamps its input to 0..1.
    /// </summary>
    private static float GlowLinear(double c) =>
        (float)(c <= .04045 ? c / 12.92 : Math.Pow((Math.Clamp(c, 0.0, 1.0) + .055) / 1.055, 2.4));

    // The sRGB ink in Oklab: lightness, then the two colour axes.
    public static Vector3 GlowOkLab(Ink ink)
    {
        var (r, g, b) = (GlowLinear(ink.R), GlowLinear(ink.G), GlowLinear(ink.B));
        var l = MathF.Cbrt(.4122214708f * r + .5363325363f * g + .0514459929f * b);
        var m = MathF.Cbrt(.2119034982f * r + .6806995451f * g + .1073969566f * b);
        var s = MathF.Cbrt(.0883024619f * r + .2817188376f * g + .6299787005f * b);
        return new(.2104542553f * l + .7936177850f * m - .0040720468f * s,
            1.9779984951f * l - 2.4285922050f * m + .4505937099f * s,
            .0259040371f * l + .7827717662f * m - .8086757660f * s);
    }

    public static Vector3 GlowOkLinear(Vector3 lab)
    {
        float l1 = lab.X + .3963377774f * lab.Y + .2158037573f * lab.Z,
              m1 = lab.X - .1055613458f * lab.Y - .0638541728f * lab.Z,
              s1 = lab.X - .0894841775f * lab.Y - 1.2914855480f * lab.Z;
        var (l, m, s) = (l1 * l1 * l1, m1 * m1 * m1, s1 * s1 * s1);
        return new(4.0767416621f * l - 3.3077115913f * m + .2309699292f * s,
            -1.2684380046f * l + 2.6097574011f * m - .3413193965f * s,
            -.0041960863f * l - .7034186147f * m + 1.7076147010f * s);
    }

    // An ink at the given lightness and chroma falls outside sRGB around most hues —
    // drawn as-is its channels clip one at a time, and the hue slides with them. So
    // it is pulled toward grey until every channel fits, and is no more muted than
    // it has to be. Twelve bisections find the edge.
    private static Vector3 GlowOkFit(float lightness, float chroma, float hue)
    {
        Vector3 At(float f) => new(lightness, f * float.Cos(hue), f * float.Sin(hue));
        static bool Inside(Vector3 v) =>
            v.X >= -1e-3f && v.Y >= -1e-3f && v.Z >= -1e-3f && v.X <= 1.001f && v.Y <= 1.001f && v.Z <= 1.001f;
        // A colour already inside sRGB is returned with its chroma untouched.
        if (Inside(GlowOkLinear(At(chroma)))) return At(chroma);
        float inside = 0, outside = chroma;
        // Zero chroma is grey at the same lightness, so the search starts from a point treated as
        // inside.
        for (var step = 0; step < 12; step++)
        {
            var mid = (inside + outside) / 2;
            if (Inside(GlowOkLinear(At(mid)))) inside = mid; else outside = mid;
        }
        return At(inside);
    }

    /// <summary>
    /// Comparisons with NaN are false, so NaN reaches the last test and maps to 0.
    /// </summary>
    private static float GlowClamp(float x) => x < 0 ? 0 : x > 1 ? 1 : float.IsNaN(x) ? 0 : x;

    // Smootherstep: flat at both ends.
    private static float GlowEase(float u) => u * u * u * (u * (u * 6 - 15) + 10);

    // The rise curve, normalised to reach 1 at u = 1.
    private static float GlowRiseAt(float u)
    {
        var z = 6.5f;
        // Dividing by d makes the curve run from 0 at u = 0 to exactly 1 at u = 1.
        var d = 1 - (1 + z) * MathF.Exp(-z);
        return (1 - (1 + z * u) * MathF.Exp(-z * u)) / d;
    }

    // The style budget: each distinct styled glyph (face, size bucket, text) or picture
    // (name, size bucket) that a window would ask of the rasteriser counts once, and
    // what is already spent counts for nothing. A trial is taken only when the total
    // stays within the limit.
    private void StyleBudgetStart()
    {
        styleBudgetSpent.Clear();
        styleBudgetTrying.Clear();
    }

    private void StyleBudgetCount(string text, Face face, float pixels)
    {
        var glyph = (face, Bucket(TextBuckets, pixels), text);
        // A glyph already spent adds nothing. One counted twice in a trial is held once.
        if (!styleBudgetSpent.Contains(glyph)) styleBudgetTrying.Add(glyph);
    }

    private void StyleBudgetCountSymbol(string name, float pixels)
    {
        // Face −1 keeps pictures apart from text glyphs that share the same name and bucket.
        var picture = ((Face)(-1), Bucket(SymbolBuckets, pixels), name);
        if (!styleBudgetSpent.Contains(picture)) styleBudgetTrying.Add(picture);
    }

    private bool StyleBudgetTake(int within)
    {
        // A trial that does not fit is discarded whole, and nothing from it is spent.
        var fits = styleBudgetSpent.Count + styleBudgetTrying.Count <= within;
        if (fits) foreach (var glyph in styleBudgetTrying) styleBudgetSpent.Add(glyph);
        styleBudgetTrying.Clear();
        return fits;
    }

    // Grows the window around its anchor word, a word forwards then a word back, while
    // each stays inside the budget; a side that refuses stops growing, the other may
    // still go.
    private (int First, int End) StyleBudgetWindow(int first, int end, int at, Action<int> count)
    {
        // This requires end > first; the anchor is clamped into the line.
        var i = Math.Clamp(at, first, end - 1);
        var e = i + 1;
        count(i);
        StyleBudgetTake(int.MaxValue); // the anchor word always stands
        var e0 = true;
        var n = true;
        // The non-short-circuit | keeps the loop running until both sides have stopped.
        while (e0 | n)
        {
            e0 = e0 && e < end;
            if (e0)
            {
                count(e);
                e0 = StyleBudgetTake(64);
                if (e0) e++;
            }
            n = n && i > first;
            if (n)
            {
                count(i - 1);
                n = StyleBudgetTake(64);
                if (n) i--;
            }
        }
        return (i, e);
    }

    // The widest run from one end of the line that the style budget affords.
    private (int First, int End) StyleBudgetFit(int first, int end, bool fromEnd, Action<int> count)
    {
        // If the very first word fails, the result is an empty range.
        var i = fromEnd ? end : first;
        var e = i;
        if (fromEnd)
        {
            for (; i > first; i--)
            {
                count(i - 1);
                if (!StyleBudgetTake(64)) break;
            }
            return (i, e);
        }
        for (; e < end; e++)
        {
            count(e);
            if (!StyleBudgetTake(64)) break;
        }
        return (i, e);
    }

    // The span of words that share word i's line.
    private static (int Start, int End) HoloLine(IReadOnlyList<LyricWord> words, int i)
    {
        var first = i;
        while (first > 0 && words[first - 1].Line == words[i].Line) first--;
        var end = i + 1;
        while (end < words.Count && words[end].Line == words[i].Line) end++;
        return (first, end);
    }

    // Layouts cached per line start, dropped when the words, the frame size or the
    // picture setting change, and when sixteen are held.
    private HoloSet HoloSetOf(LyricsScene scene, int start, int end, float w, float h)
    {
        // The words are compared by reference, so a new list clears the cache even if its contents
        // are equal.
        if (!ReferenceEquals(holoSetsFor.Item1, scene.Words) || holoSetsFor.Item2 != w ||
            holoSetsFor.Item3 != h || holoSetsFor.Item4 != scene.Pictures) { holoSets.Clear(); holoSetsFor = (scene.Words, w, h, scene.Pictures); }
        if (holoSets.TryGetValue(start, out var set)) return set;
        // When full, the whole cache is cleared rather than one entry evicted.
        if (holoSets.Count >= 16) holoSets.Clear();
        return holoSets[start] = HoloLayout(scene, start, end, w, h);
    }

    // Lays a line out in one to three rows (five on a tall frame), picking the row
    // count that gives the largest size, lightly penalised for each extra row; a word
    // with a picture gets extra advance for it.
    private HoloSet HoloLayout(LyricsScene scene, int start, int end, float w, float h)
    {
        var words = scene.Words;
        var count = end - start;
        var space = UnitWidth(" ", Face.W700);
        var unit = new float[count];
        var symbols = new string?[count];
        for (var i = 0; i < count; i++)
        {
            var text = words[start + i].Text;
            var symbol = scene.Pictures ? WordPictures.Symbol(text) : null;
            if (symbol is not null && !HasPicture(symbol)) symbol = null;
            symbols[i] = symbol;
            unit[i] = UnitWidth(text, Face.W700) + (symbol is not null ? 0.92f : 0f);
        }
        var ceiling = MathF.Min(h * 0.108f, w * 0.1f);
        var limit = w * 0.86f;
        var best = (Rows: 1, Size: 0f);
        var score = -1f;
        int[]? bestBreaks = null;
        var tallest = h > w * 1.2f ? 5 : 3;
        // There are never more rows than words, because HoloBalance needs at least one word per
        // row.
        for (var rows = 1; rows <= Math.Min(tallest, count); rows++)
        {
            var (most, breaks) = HoloBalance(unit, space, rows);
            // The size is also bounded by height: all rows at 1.2 lines each must fit within .34
            // of the frame height.
            var size = Math.Min(Math.Min(ceiling, limit / MathF.Max(most, .01f)), h * 0.34f / (rows * 1.2f));
            // Each extra row costs 13%. For example, two rows win only if their size beats one row
            // by more than 1/.87, about 1.15 times.
            var value = size * (1 - .13f * (rows - 1));
            if (value > score) (best, score, bestBreaks) = ((rows, size), value, breaks);
        }
        var pos = new Vector2[count];
        var symbolAt = new Vector2[count];
        var advance = best.Size * 1.2f;
        var halfWidth = 0f;
        for (var row = 0; row < best.Rows; row++)
        {
            var from = row == 0 ? 0 : bestBreaks![row - 1];
            var to = row == best.Rows - 1 ? count : bestBreaks![row];
            var wide = 0f;
            for (var c = from; c < to; c++) wide += unit[c] + (c > from ? space : 0);
            wide *= best.Size;
            halfWidth = MathF.Max(halfWidth, wide / 2);
            var x = -wide / 2;
            var y = (row - (best.Rows - 1) / 2f) * advance;
            for (var c = from; c < to; c++)
            {
                var letters = UnitWidth(words[start + c].Text, Face.W700) * best.Size;
                pos[c] = new Vector2(x + letters / 2, y);
                // The picture sits just after the letters, inside the extra advance added for it
                // above.
                symbolAt[c] = new Vector2(x + letters + .61f * best.Size, y);
                x += unit[c] * best.Size + space * best.Size;
            }
        }
        return new HoloSet { Size = best.Size, HalfWidth = halfWidth, HalfHeight = best.Rows * advance / 2, At = pos, Symbols = symbols, SymbolAt = symbolAt };
    }

    // Splits the words, in order, into the given number of rows so that the widest
    // row is as narrow as possible; returns that width and where each row after the
    // first begins.
    private static (float Wide, int[] Breaks) HoloBalance(float[] unit, float space, int rows)
    {
        var n = unit.Length;
        var sum = new float[n + 1];
        for (var i = 0; i < n; i++) sum[i + 1] = sum[i] + unit[i];
        // A row's width includes one space between each pair of adjacent words.
        float Row(int from, int to) => sum[to] - sum[from] + space * (to - from - 1);
        var best = new float[rows, n + 1];
        var breaks = new int[rows, n + 1];
        for (var i = 1; i <= n; i++) best[0, i] = Row(0, i);
        for (var k = 1; k < rows; k++)
            for (var i = k + 1; i <= n; i++)
            {
                best[k, i] = float.MaxValue;
                for (var j = k; j < i; j++)
                {
                    var wide = MathF.Max(best[k - 1, j], Row(j, i));
                    if (wide < best[k, i]) (best[k, i], breaks[k, i]) = (wide, j);
                }
            }
        var cut = new int[rows - 1];
        // Walks back from the last row to recover where each row begins.
        for (int k = rows - 1, i = n; k >= 1; k--)
        {
            cut[k - 1] = breaks[k, i];
            i = breaks[k, i];
        }
        return (best[rows - 1, n], cut);
    }

    // The tint for an ink: a grey ink gets a fixed tone, on white the ink is
    // darkened, elsewhere it is brightened and lifted.
    private static Vector3 HoloInk(Ink ink, bool onWhite)
    {
        var (hue, sat, value) = ink.Hsv;
        if (sat < .18)                              // no hue left in it
            return onWhite ? new(0, .3f, .42f) : new(.46f, .9f, 1f);
        if (onWhite) return Rgb(ink.Lowered(0.32));
        return Rgb(Ink.FromHsv(hue, Math.Min(sat, .78), Math.Max(value, .96)).Lifted(.58));
    }

    // Position within a cycle of the given period, and a sine over it.
    private static float HoloPhase(double t, double period) => (float)((t / period % 1 + 1) % 1);
    private static float HoloWave(double t, double period, float offset = 0) =>
        MathF.Sin((HoloPhase(t, period) + offset) * (float)(2 * Math.PI));

    // Whole time slots, so an effect holds steady through its slot.
    private static int HoloSlot(double t, double slot) =>
        (int)(Math.Floor(Math.Max(t, 0) / slot) % 1000003);

    // Rare dips in brightness, plus a slow shimmer.
    static float HoloFlicker(double t)
    {
        var slot = HoloSlot(t, .06);
        var wander = Seeded(slot, 801);
        // About 0.5% of slots dip deeply and another 1.2% drop to .9; a dip lasts one 60 ms slot.
        var level = wander < .005f ? 0.72f + .14f * Seeded(slot, 802)
            : wander < .017f ? .9f : 1f;
        var breath = 1 + .025f * HoloWave(t, .23) * HoloWave(t, .71, .3f);
        return level * breath;
    }

    // Occasionally a band shifted sideways: its offset, position and height; zero
    // most of the time.
    static (float Band, float At, float Reach) HoloTear(double t)
    {
        var slot = HoloSlot(t, .1);
        // Most slots return the zero tuple, meaning no tear.
        if (Seeded(slot, 811) > .012f) return default;
        var band = (Seeded(slot, 812) < .5f ? -1 : 1) * (.05f + .07f * Seeded(slot, 813));
        var at = Seeded(slot, 814);
        var reach = .06f + .1f * Seeded(slot, 815);
        return (band, at, reach);
    }
}
