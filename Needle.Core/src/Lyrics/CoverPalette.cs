using System;
using System.Linq;

namespace Needle.Lyrics;

/// <summary>Two colours taken from an album cover for the word highlight - a saturated <see cref="Accent"/>
/// for the sung word (see <see cref="WordInks"/>) and a <see cref="Deep"/> tint - so each song paints its own.
/// <see cref="Shrink"/> and <see cref="From"/> are the pure pixel work.</summary>
public readonly record struct CoverPalette(Ink Accent, Ink Deep, bool Colourful)
{
    /// <summary>A neutral stand-in used until a cover has actually been judged.</summary>
    public static readonly CoverPalette Plain = new(
        Accent: Ink.FromHsv(0.62, 0.45, 0.88),
        Deep: Ink.FromHsv(0.62, 0.45, 0.14),
        Colourful: false);

    /// <summary>Cover thumbnails are this size (24x24).</summary>
    public const int Side = 24;

    /// <summary><paramref name="px"/> is a <see cref="Side"/>-square RGBA bitmap (4 bytes per pixel);
    /// <paramref name="bgra"/> says the blue channel comes first. Vivid pixels vote into twelve hue
    /// buckets, each weighted by saturation squared times brightness; the heaviest bucket's average
    /// colour is the accent. If no bucket carries enough weight, the average colour of the whole picture
    /// is used instead and the palette is not colourful.</summary>
    public static CoverPalette From(ReadOnlySpan<byte> px, bool bgra)
    {
        Span<double> weight = stackalloc double[12];
        Span<double> red = stackalloc double[12];
        Span<double> green = stackalloc double[12];
        Span<double> blue = stackalloc double[12];
        // Per pixel: its brightness and its (0–1) red, green and blue - the channels the average
        // fallback below is built from.
        var pixels = new System.Collections.Generic.List<(double Brightness, double R, double G, double B)>(Side * Side);

        for (var i = 0; i < Side * Side; i++)
        {
            // Red and blue swap places for BGRA input; green and alpha sit at the same offsets in
            // both orders.
            var r = px[i * 4 + (bgra ? 2 : 0)] / 255.0;
            var g = px[i * 4 + 1] / 255.0;
            var b = px[i * 4 + (bgra ? 0 : 2)] / 255.0;
            var brightness = Math.Max(r, Math.Max(g, b));
            var pixelSaturation = brightness == 0 ? 0 : (brightness - Math.Min(r, Math.Min(g, b))) / brightness;
            pixels.Add((brightness, r, g, b));
            // Greyish or near-black pixels still count toward the average fallback and the dark
            // tint, but cast no hue vote.
            if (pixelSaturation <= 0.18 || brightness <= 0.18) continue;

            // Only vivid pixels vote, weighted by saturation squared times brightness.
            var pixelHue = new Ink(r, g, b).Hsv.Hue;
            var score = pixelSaturation * pixelSaturation * brightness;
            // Hue is below 1, so the Min only guards rounding at the top; bucket k spans hue k/12
            // to (k+1)/12.
            var bucket = Math.Min(11, (int)(pixelHue * 12));
            weight[bucket] += score;
            red[bucket] += r * score;
            green[bucket] += g * score;
            blue[bucket] += b * score;
        }

        var vivid = 0;
        // Ties keep the lower bucket, and with no votes at all bucket 0 stays chosen with weight
        // 0.
        for (var b = 1; b < 12; b++) if (weight[b] > weight[vivid]) vivid = b;
        // The bar is 576 * 0.012 ≈ 6.9 in score, e.g. about 7 fully saturated, full-brightness
        // pixels of one hue.
        var colourful = weight[vivid] > Side * Side * 0.012;

        var hueLevel = colourful
            ? new Ink(red[vivid] / weight[vivid], green[vivid] / weight[vivid], blue[vivid] / weight[vivid])
            // A cover with nothing in it for an accent takes the average colour of the picture instead.
            : new Ink(
                pixels.Sum(p => p.R) / pixels.Count,
                pixels.Sum(p => p.G) / pixels.Count,
                pixels.Sum(p => p.B) / pixels.Count);

        // Clamp the accent to a light, readable colour while keeping its hue.
        var (hue, saturation, value) = hueLevel.Hsv;
        var accent = Ink.FromHsv(hue,
            colourful ? Math.Min(0.95, Math.Max(saturation, 0.5) * 1.08) : saturation * 0.5,
            Math.Min(0.96, Math.Max(value, 0.82)));

        // The darkest 144 pixels averaged; if they carry colour, the deep tint keeps their hue,
        // otherwise it is the accent's hue kept very dark.
        var darkest = pixels.OrderBy(p => p.Brightness).Take(144).ToList();
        var n = darkest.Count;
        var (darkHue, darkSat, darkValue) = new Ink(darkest.Sum(p => p.R) / n, darkest.Sum(p => p.G) / n, darkest.Sum(p => p.B) / n).Hsv;
        var deep = darkSat > 0.2
            ? Ink.FromHsv(darkHue, Math.Min(0.8, darkSat * 1.1), Math.Min(0.17, Math.Max(darkValue, 0.1)))
            : Ink.FromHsv(hue, colourful ? 0.35 : 0.08, 0.13);

        return new CoverPalette(accent, deep, colourful);
    }

    /// <summary>Box-averages a <paramref name="width"/> x <paramref name="height"/> RGBA bitmap
    /// down to <see cref="Side"/> x <see cref="Side"/> - each output pixel averaged from a source block.</summary>
    public static byte[] Shrink(ReadOnlySpan<byte> px, int width, int height)
    {
        var small = new byte[Side * Side * 4];
        for (var y = 0; y < Side; y++)
        for (var x = 0; x < Side; x++)
        {
            // Each output pixel averages a source block of at least one pixel.
            var x0 = x * width / Side;
            // For sources narrower than Side, the integer division would give empty blocks;
            // forcing one pixel repeats source pixels instead.
            var x1 = Math.Max(x0 + 1, (x + 1) * width / Side);
            var y0 = y * height / Side;
            var y1 = Math.Max(y0 + 1, (y + 1) * height / Side);
            long r = 0, gr = 0, b = 0, a = 0;
            var n = 0;
            // The Min bound keeps a forced one-pixel block inside the source when the source is
            // smaller than Side.
            for (var yy = y0; yy < Math.Min(y1, height); yy++)
            for (var xx = x0; xx < Math.Min(x1, width); xx++)
            {
                var s = (yy * width + xx) * 4;
                r += px[s];
                gr += px[s + 1];
                b += px[s + 2];
                a += px[s + 3];
                n++;
            }
            var d = (y * Side + x) * 4;
            // Blocks with no pixels stay transparent black; that needs a zero width or height.
            if (n != 0)
            {
                small[d] = (byte)Math.Round((double)r / n);
                small[d + 1] = (byte)Math.Round((double)gr / n);
                small[d + 2] = (byte)Math.Round((double)b / n);
                small[d + 3] = (byte)Math.Round((double)a / n);
            }
        }
        return small;
    }
}
