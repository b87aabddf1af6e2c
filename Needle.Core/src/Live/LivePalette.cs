using System.Numerics;

namespace Needle.Live;

/// <summary>
/// The wallpaper's colour story, worked out in <see cref="System.Numerics"/>.
/// A <see cref="Of">palette</see> is computed from one desktop frame and then
/// <see cref="Ease">eased</see> toward the next one, so the scene follows the
/// screen's colour as it changes.
/// </summary>
public readonly record struct LivePalette(
    Vector3 Deep, Vector3 Base, Vector3 Second, Vector3 Light, Vector3 Sky)
{
    /// <summary>
    /// The default palette, built around a blue and a violet hue. <see cref="Of"/>
    /// returns it when it is given no usable frame.
    /// </summary>
    public static readonly LivePalette Plain = Make([(0.58, 0.55), (0.78, 0.45)], 0.62, true);

    /// <summary>A palette from its chosen hues and the deep's hue, by whether it carries colour at all. The colourful one builds its slots from the first hue and, if given, the second (else the first shifted by 0.09); the greyscale one is a fixed set of greys.</summary>
    private static LivePalette Make((double H, double S)[] hues, double deepHue, bool colourful)
    {
        // A greyscale palette ignores the hues it is given.
        if (!colourful) return new(new(.05f, .05f, .06f), new(.62f, .64f, .68f), new(.42f, .43f, .47f),
            new(1.05f, 1.05f, 1.08f), new(.03f, .03f, .035f));
        var (h0, s0) = hues[0];
        // Without a second hue, the first is shifted by 0.09 of a turn and its saturation is cut
        // to 90%. For example, (0.95, 0.6) becomes (0.04, 0.54).
        var (h1, s1) = hues.Length > 1 ? hues[1] : ((h0 + .09) % 1, s0 * .9);
        return new(
            Rgb(deepHue, .6, .1),
            Rgb(h0, Math.Min(1, Math.Max(.5, s0)), .78),
            Rgb(h1, Math.Min(1, Math.Max(.45, s1)), .8),
            Rgb(h0, Math.Max(.3, s0 * .55), 1) * 1.15f,
            Rgb(deepHue, .55, .06));
    }

    /// <summary>HSV to RGB, with h, s and v in 0..1.</summary>
    public static Vector3 Rgb(double h, double s, double v)
    {
        // Wraps any hue, negative ones included, into 0..1 and scales it to six sectors. For
        // example, h = -0.25 becomes 0.75, then 4.5, which is sector 4 with f = 0.5.
        h = (h % 1 + 1) % 1 * 6;
        // The modulo keeps the sector index in 0..5, so the switch below only ever sees those
        // cases.
        var i = (int)Math.Floor(h) % 6;
        var f = h - Math.Floor(h);
        var p = v * (1 - s); var q = v * (1 - s * f); var t = v * (1 - s * (1 - f));
        var (r, g, b) = i switch
        {
            0 => (v, t, p), 1 => (q, v, p), 2 => (p, v, t),
            3 => (p, q, v), 4 => (t, p, v), _ => (v, p, q),
        };
        return new((float)r, (float)g, (float)b);
    }

    /// <summary>RGB (0..1) to (h, s, v) with h in 0..1.</summary>
    public static (double H, double S, double V) Hsv(double r, double g, double b)
    {
        var mx = Math.Max(r, Math.Max(g, b));
        var mn = Math.Min(r, Math.Min(g, b));
        var d = mx - mn;
        // When red is the maximum, the result is wrapped into 0..6. Magenta (1, 0, 1) gives -1,
        // which becomes 5, so the hue is 5/6.
        var h = d == 0 ? 0.0
            : mx == r ? (((g - b) / d) % 6 + 6) % 6
            : mx == g ? (b - r) / d + 2 : (r - g) / d + 4;
        // Black has no saturation, which avoids dividing by a zero maximum.
        return (h / 6, mx == 0 ? 0 : d / mx, mx);
    }

    /// <summary>
    /// Builds a palette from a BGRA frame. The frame is divided into a 32x32 grid
    /// of tiles, every pixel of a tile's range <c>[y*h/32, (y+1)*h/32)</c> is
    /// averaged, and each tile that is both saturated and bright enough votes for
    /// its hue in a twelve-bin histogram, weighted by its saturation and
    /// brightness. The dominant bin's circular mean hue becomes the main colour;
    /// a second bin joins it when its weight is large enough. When no colour
    /// carries enough weight the greyscale palette is returned; an unusable frame
    /// gives <see cref="Plain"/>.
    /// </summary>
    public static LivePalette Of(byte[] bgra, int width, int height)
    {
        if (bgra is null || width <= 0 || height <= 0 || bgra.Length < width * height * 4) return Plain;

        // A hue histogram: per bin the summed weight, the weighted saturation,
        // and the hue as a weighted unit vector.
        const int bins = 12; // hue, a bin per 30°
        var weight = new double[bins];
        var sat = new double[bins];
        var hueX = new double[bins];
        var hueY = new double[bins];
        // Mapped by tile range: every pixel of a tile's
        // [y*h/32, (y+1)*h/32) is visited.
        for (var ty = 0; ty < 32; ty++)
        for (var tx = 0; tx < 32; tx++)
        {
            var x0 = tx * width / 32;
            // Forces each tile to be at least one pixel wide. With width 10, tile 0 covers x 0..1
            // rather than nothing, so narrow frames revisit the same pixels across several tiles.
            var x1 = Math.Max(x0 + 1, (tx + 1) * width / 32);
            var y0 = ty * height / 32;
            // Same rule for rows, for frames shorter than 32 pixels.
            var y1 = Math.Max(y0 + 1, (ty + 1) * height / 32);
            double r = 0, g = 0, b = 0;
            var n = 0;
            for (var y = y0; y < y1 && y < height; y++)
            for (var x = x0; x < x1 && x < width; x++)
            {
                var o = (y * width + x) * 4;
                b += bgra[o]; g += bgra[o + 1]; r += bgra[o + 2]; n++;
            }
            // A tile with no pixels casts no vote.
            if (n == 0) continue;
            // The tile mean is rounded to whole byte channels before it is measured.
            r = Math.Round(r / n) / 255.0;
            g = Math.Round(g / n) / 255.0;
            b = Math.Round(b / n) / 255.0;
            var (h, s, v) = Hsv(r, g, b);
            // Saturated, and bright enough to cast: dark or grey tiles do not vote.
            if (s <= 0.2 || v <= 0.2) continue;
            // Clamps the bin to 11 so a hue of exactly 1 cannot index past the histogram.
            var bin = Math.Min(bins - 1, (int)(h * bins));
            // Weighted by s²·v: a tile counts in proportion to how saturated
            // and how bright it is.
            var w = s * s * v;
            weight[bin] += w;
            sat[bin] += s * w;
            // Hue is summed as a vector so that votes near 0 and near 1 average to red, not to
            // cyan.
            hueX[bin] += Math.Cos(h * 2 * Math.PI) * w;
            hueY[bin] += Math.Sin(h * 2 * Math.PI) * w;
        }

        // Keep the dominant hue always, and add the strongest other hue only if
        // its weight is more than 15% of the first.
        var order = Enumerable.Range(0, bins).OrderByDescending(k => weight[k]).ToArray();
        int best = order[0];
        // 10.24 is an average weight of 0.01 spread over all 1024 tiles. The dominant bin must
        // beat it.
        if (weight[best] <= 10.24)
            return Make([(0, 0)], 0.0, false); // No wallpaper colour worth believing: the greyscale palette.
        // A bin's hue is the weighted circular mean of its own votes, and its
        // saturation the weighted mean saturation.
        (double H, double S) Dna(int k)
        {
            // The bin's weight is above zero here, so the vector is not empty. Atan2 gives
            // -0.5..0.5 turns, and the next line lifts that into 0..1.
            var h = Math.Atan2(hueY[k], hueX[k]) / (2 * Math.PI);
            if (h < 0) h++;
            return (h, sat[k] / weight[k]);
        }

        var hueDna = new List<(double H, double S)> { Dna(best) };
        foreach (var k in order.Skip(1))
        {
            // The circular distance between bins, which must be at least one bin.
            var d = Math.Abs(k - best);
            var distance = Math.Min(d, bins - d);
            // Only the first bin that passes is taken, since bins are visited in falling weight.
            if (distance >= 1 && weight[k] > weight[best] * 0.15) {
                hueDna.Add(Dna(k));
                break;
            }
        }
        // The deep and sky slots take the dominant hue.
        return Make(hueDna.ToArray(), hueDna[0].H, true);
    }

    /// <summary>Each colour eased toward <paramref name="other"/>'s by k in 0..1.</summary>
    public LivePalette Ease(LivePalette other, float k) => new(
        Deep + (other.Deep - Deep) * k,
        Base + (other.Base - Base) * k,
        Second + (other.Second - Second) * k,
        Light + (other.Light - Light) * k,
        Sky + (other.Sky - Sky) * k);
}
