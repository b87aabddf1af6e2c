using Needle.Desktop;

namespace Needle.Glow;

/// <summary>The glow's colours: the ink swatches a person can pick, and the pair drawn from a cover when they pick none.</summary>
public static class GlowColors
{
    /// <summary>The swatches the settings offer, round the colour wheel; the settings keep an index into these.</summary>
    public static readonly Rgb[] Inks = [.. Enumerable.Range(0, 12).Select(i => Rgb.FromHsv(i / 12.0, 0.75, 1))];

    /// <summary>The colour with no cover to take one from.</summary>
    public static Rgb Fallback => Inks[6];

    /// <summary>A cover's colour as the glow shows it: its hue, made vivid and bright.</summary>
    public static Rgb Of(Rgb cover)
    {
        var (h, s, _) = cover.Hsv();
        return Rgb.FromHsv(h, Math.Max(s, 0.6), 1);
    }

    /// <summary>The second colour beside <paramref name="first"/>: its hue a twelfth of the wheel on.</summary>
    public static Rgb Neighbour(Rgb first)
    {
        var (h, s, v) = first.Hsv();
        return Rgb.FromHsv(h + 1 / 12.0, s, v);
    }

    /// <summary>The two colours to draw: the picked inks, or the cover's colour and its neighbour, or the fallback pair.</summary>
    public static (Rgb First, Rgb Second) Pick(bool own, int first, int second, Rgb? average)
    {
        if (own) return (Inks[Math.Clamp(first, 0, Inks.Length - 1)], Inks[Math.Clamp(second, 0, Inks.Length - 1)]);
        var a = average is { } c ? Of(c) : Fallback;
        return (a, Neighbour(a));
    }
}
