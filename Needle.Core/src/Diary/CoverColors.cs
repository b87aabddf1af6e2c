/*
 * Derives a cover colour from BGRA pixels by averaging them, weighting colour by alpha. It then
 * raises saturation and enforces a minimum brightness in HSV. Fallback picks a hue from a string's
 * characters, and Hsv and FromHsv convert between 0–1 RGB and hue in degrees.
 */
namespace Needle.Diary;

public static class CoverColors
{
    public static Rgb Average(ReadOnlySpan<byte> bgra)
    {
        double blue = 0, green = 0, red = 0, alpha = 0;

        for (var at = 0; at + 3 < bgra.Length; at += 4)
        {
            blue += bgra[at + 0];
            green += bgra[at + 1];
            red += bgra[at + 2];
            alpha += bgra[at + 3];
        }

        if (alpha == 0) return new Rgb(1, 1, 1);

        // Dividing channel sums by the alpha sum gives 0–1 values, e.g. one pixel with bytes
        // 0,0,255,255 gives red 1.
        var (h, s, v) = Hsv(red / alpha, green / alpha, blue / alpha);

        // 一つの色で塗り裁すだけは暗い——暗い地で白い文章と並べられる程だけ明るくする
        return FromHsv(h, Math.Min(1, s * 1.35), Math.Max(.22, v));
    }

    public static Rgb Fallback(string key)
    {
        var hash = 0;

        // The hue is the sum of the code points modulo 360, so "AB" (65+66) gives 131.
        foreach (var rune in key.EnumerateRunes()) hash = (hash + rune.Value) % 360;

        return FromHsv(hash, .45, .55);
    }

    public static (double H, double S, double V) Hsv(double r, double g, double b)
    {
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        var d = max - min;
        var hue = (d == 0 ? 0 : max == r ? (g - b) / d % 6 : max == g ? (b - r) / d + 2 : (r - g) / d + 4) * 60;

        return (((hue + 360) % 360), max == 0 ? 0 : d / max, max);
    }

    public static Rgb FromHsv(double h, double s, double v)
    {
        h = ((h % 360) + 360) % 360;
        var c = v * s;
        var x = c * (1 - Math.Abs(h / 60 % 2 - 1));
        var m = v - c;
        var (r, g, b) = h < 60 ? (c, x, 0.0) : h < 120 ? (x, c, 0.0) : h < 180 ? (0, c, x) : h < 240 ? (0, x, c) : h < 300 ? (x, 0, c) : (c, 0, x);

        return new Rgb(r + m, g + m, b + m);
    }
}
