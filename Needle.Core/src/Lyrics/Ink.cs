using System;

namespace Needle.Lyrics;

/// <summary>A colour as plain doubles, each channel 0–1.</summary>
public readonly record struct Ink(double R, double G, double B)
{
    public static readonly Ink White = new(1, 1, 1);
    public static readonly Ink Black = new(0, 0, 0);
    public static Ink Grey(double w) => new(w, w, w);

    /// <summary>Rec. 709 luma: how light the colour looks, 0 (black) to 1 (white).</summary>
    public double Lightness => 0.2126 * R + 0.7152 * G + 0.0722 * B;

    /// <summary>Blends toward <paramref name="other"/> by <paramref name="amount"/> (0 keeps this colour, 1 gives the other).</summary>
    public Ink Mix(Ink other, double amount) => new(
        R + (other.R - R) * amount,
        G + (other.G - G) * amount,
        B + (other.B - B) * amount);

    /// <summary>Blended toward black until its <see cref="Lightness"/> is at most <paramref name="lightness"/>
    /// (hue-preserving; already-dark colours come back as-is).</summary>
    public Ink Lowered(double lightness)
    {
        if (Lightness <= lightness) return this;
        // Scaling every channel by lightness / Lightness scales luma by the same factor, so the
        // result lands exactly on the target; Lightness is above the target here, so the division
        // never sees zero.
        return Mix(Black, 1 - lightness / Lightness);
    }

    /// <summary>Blended toward white until its <see cref="Lightness"/> is at least
    /// <paramref name="lightness"/> (hue-preserving; already-light colours come back as-is).</summary>
    public Ink Lifted(double lightness)
    {
        if (Lightness >= lightness) return this;
        // Mixing toward white by t gives luma L + (1 - L) * t, so this t hits the target exactly,
        // e.g. L 0.4 to 0.62 uses t = 0.22 / 0.6 ≈ 0.367; L is below the target, so 1 - L is never
        // zero.
        return Mix(White, (lightness - Lightness) / (1 - Lightness));
    }

    /// <summary>Hue 0–1, saturation 0–1, value 0–1.</summary>
    public (double Hue, double Saturation, double Value) Hsv
    {
        get
        {
            var value = Math.Max(R, Math.Max(G, B));
            var low = Math.Min(R, Math.Min(G, B));
            var chroma = value - low;

            var hue = 0d;
            if (chroma > 0)
            {
                // C# % keeps the sign of the dividend, so a negative sector here is wrapped into
                // 0–1 below.
                if (value == R) hue = ((G - B) / chroma) % 6;
                else if (value == G) hue = (B - R) / chroma + 2;
                else hue = (R - G) / chroma + 4;
                hue /= 6;
                if (hue < 0) hue += 1;
            }

            return (hue, value == 0 ? 0 : chroma / value, value);
        }
    }

    public static Ink FromHsv(double h, double s, double v)
    {
        // Wraps any hue, negative ones included, into 0–1 before scaling to six sectors, e.g.
        // -0.25 becomes 0.75, sector 4.5.
        h = (h % 1 + 1) % 1 * 6;
        var chroma = v * s;
        var x = chroma * (1 - Math.Abs(h % 2 - 1));
        var match = v - chroma;

        var (r, g, b) = h switch
        {
            < 1 => (chroma, x, 0d),
            < 2 => (x, chroma, 0d),
            < 3 => (0d, chroma, x),
            < 4 => (0d, x, chroma),
            < 5 => (x, 0d, chroma),
            _ => (chroma, 0d, x),
        };
        return new Ink(r + match, g + match, b + match);
    }
}
