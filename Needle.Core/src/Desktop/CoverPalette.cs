using System;
using System.Linq;

namespace Needle.Desktop;

/// <summary>
/// A colour: red, green and blue, each from 0 to 1.
/// </summary>
public readonly record struct Rgb(double R, double G, double B)
{
    /// <summary>Hue round the wheel, saturation and value, each 0 to 1.</summary>
    public (double H, double S, double V) Hsv()
    {
        // Value is the largest channel and saturation is the spread over it, so a pure grey has d
        // of 0 and keeps hue 0.
        var max = Math.Max(R, Math.Max(G, B));
        var min = Math.Min(R, Math.Min(G, B));
        var d = max - min;

        double h = 0;
        if (d > 0)
        {
            // The red branch can come out negative, so it is folded back into 0 to 1 after
            // dividing by six.
            h = max == R ? (G - B) / d % 6 : max == G ? (B - R) / d + 2 : (R - G) / d + 4;
            h /= 6;
            if (h < 0)
            {
                h++;
            }
        }

        return (h, max == 0 ? 0 : d / max, max);
    }

    public static Rgb FromHsv(double h, double s, double v)
    {
        // Wraps any hue, negative or above 1, into 0 to 1 before scaling to six sectors; -0.25
        // becomes 0.75, then 4.5.
        h = ((h % 1) + 1) % 1 * 6;
        var c = v * s;
        var x = c * (1 - Math.Abs(h % 2 - 1));
        var m = v - c;

        var (r, g, b) = h switch
        {
            < 1 => (c, x, 0.0),
            < 2 => (x, c, 0.0),
            < 3 => (0.0, c, x),
            < 4 => (0.0, x, c),
            < 5 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };

        // m lifts every channel so the largest equals v; with s of 0 all three come out as v.
        return new Rgb(r + m, g + m, b + m);
    }

    public Rgb Blend(Rgb other, double fraction)
    {
        return new Rgb(
            R + (other.R - R) * fraction,
            G + (other.G - G) * fraction,
            B + (other.B - B) * fraction);
    }

    /// <summary>A colour from its grey level, 0 black, 1 white.</summary>
    public static Rgb Gray(double w) => new(w, w, w);

    public static Rgb White => new(1, 1, 1);
}

/// <summary>
/// What a cover's pixels come to: an accent colour, a deep one, and whether the cover had a hue in it.
/// </summary>
public sealed record CoverPalette(Rgb Accent, Rgb Deep, bool Colourful)
{
    /// <summary>The colours used when there is no cover, or the image would not decode.</summary>
    public static readonly CoverPalette Plain = new(Rgb.FromHsv(0.62, 0.45, 0.88), Rgb.FromHsv(0.62, 0.45, 0.14), Colourful: false);

    /// <summary>How many cells down each side a cover is shrunk to.</summary>
    public const int Side = 24;

    /// <summary>
    /// The colour of the record: dark, and of the accent's hue when the cover has one.
    /// </summary>
    public Rgb Vinyl => Colourful
        ? Accent.Hsv() is var (h, s, _) ? Rgb.FromHsv(h, Math.Min(1, s * 1.05), 0.36) : default
        : Rgb.Gray(0.04);

    /// <summary>
    /// A cover's palette from its pixels, or the plain one when there is no picture.
    /// </summary>
    public static CoverPalette Of(byte[] bgra, int width, int height)
        => bgra is null || width <= 0 || height <= 0 ? Plain : From(Shrink(bgra, width, height));

    /// <summary>
    /// Boils a cover's picture down to 24x24, one averaged colour per cell.
    /// The pixels are B G R A, four bytes each.
    /// </summary>
    public static Rgb[] Shrink(byte[] bgra, int width, int height)
    {
        var pixels = new Rgb[Side * Side];
        for (var j = 0; j < Side; j++)
        {
            for (var i = 0; i < Side; i++)
            {
                // Integer division spreads the cells over the picture; for a 100 pixel side, cell
                // 3 covers 12 to 15.
                var x0 = i * width / Side;
                // Keeps each cell at least one pixel wide when the picture is narrower than 24, so
                // n is never zero and cells repeat pixels.
                var x1 = Math.Max(x0 + 1, (i + 1) * width / Side);
                var y0 = j * height / Side;
                var y1 = Math.Max(y0 + 1, (j + 1) * height / Side);

                double r = 0, g = 0, b = 0;
                var n = 0;
                for (var y = y0; y < y1; y++)
                {
                    for (var x = x0; x < x1; x++)
                    {
                        // Assumes rows are packed with no padding, width times 4 bytes each.
                        var p = (y * width + x) * 4;
                        b += bgra[p];
                        g += bgra[p + 1];
                        r += bgra[p + 2];
                        n++;
                    }
                }
                pixels[(j * Side) + i] = new Rgb(r / n / 255.0, g / n / 255.0, b / n / 255.0);
            }
        }
        return pixels;
    }

    public static CoverPalette From(Rgb[] pixels)
    {
        // Twelve hue buckets, each weighted by saturation squared times value, of every pixel bright
        // and coloured enough to be doing anything.
        var weight = new double[12];
        var (r, g, b) = (new double[12], new double[12], new double[12]);

        foreach (var p in pixels)
        {
            var max = Math.Max(p.R, Math.Max(p.G, p.B));
            var min = Math.Min(p.R, Math.Min(p.G, p.B));
            var sat = max == 0 ? 0 : (max - min) / max;
            // Near-greys and near-blacks are left out, so dark or washed covers add nothing to any
            // bucket.
            if (sat <= 0.18 || max <= 0.18)
            {
                continue;
            }

            // Squaring saturation favours vivid pixels; s 0.5 at v 0.8 weighs 0.2, s 1 at v 0.8
            // weighs 0.8.
            var w = sat * sat * max;
            // A hue of exactly 1 would give bucket 12, so it is held at 11.
            var bucket = Math.Min(11, (int)(p.Hsv().H * 12));
            weight[bucket] += w;
            r[bucket] += p.R * w;
            g[bucket] += p.G * w;
            b[bucket] += p.B * w;
        }

        // The tints, and whether the cover had a hue in it at all.
        var largest = 0;
        for (var i = 1; i < 12; i++)
        {
            if (weight[i] > weight[largest])
            {
                largest = i;
            }
        }
        // The winning bucket must weigh more than 1.2% of the pixel count, about 6.9 for 576
        // cells, to count as a real hue.
        var colourful = weight[largest] > pixels.Length * 0.012;
        var tint = colourful
            ? new Rgb(r[largest] / weight[largest], g[largest] / weight[largest], b[largest] / weight[largest])
            : new Rgb(pixels.Average(p => p.R), pixels.Average(p => p.G), pixels.Average(p => p.B));

        // The accent keeps the tint's hue but is brightened to a value of 0.82 to 0.96, and a
        // colourful one gets a saturation of at least 0.54.
        var (h, s, v) = tint.Hsv();
        var accent = Rgb.FromHsv(
            h,
            colourful ? Math.Min(0.95, Math.Max(s, 0.50) * 1.08) : s * 0.5,
            Math.Min(0.96, Math.Max(v, 0.82)));

        // Deep from the darkest quarter of the cover.
        var dark = pixels.OrderBy(p => Math.Max(p.R, Math.Max(p.G, p.B))).Take(pixels.Length / 4).ToList();
        // Fallback deep shade, used when the dark quarter is too grey to lend its own hue.
        var deepIn = Rgb.FromHsv(tint.Hsv().H, colourful ? 0.35 : 0.08, 0.13);

        // Average throws on an empty list, so pixels must number at least four; Shrink always
        // gives 576.
        var mean = new Rgb(dark.Average(p => p.R), dark.Average(p => p.G), dark.Average(p => p.B));
        var (mh, ms, mv) = mean.Hsv();
        // A coloured dark quarter keeps its hue, with value held between 0.1 and 0.17.
        var deep = ms > 0.2
            ? Rgb.FromHsv(mh, Math.Min(0.8, ms * 1.1), Math.Min(0.17, Math.Max(mv, 0.1)))
            : deepIn;

        return new CoverPalette(accent, deep, colourful);
    }
}
