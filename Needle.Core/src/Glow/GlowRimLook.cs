using Needle.Desktop;

namespace Needle.Glow;

/// <summary>
/// The colours and motion the screen edge is drawn with — the two colours
/// (<see cref="Primary"/> and <see cref="Secondary"/>), the hairline stroke,
/// how far and how hard the glow reaches, where its pulse is, and the notch
/// the top edge dips around.
/// </summary>
public readonly record struct GlowRimLook(
    Rgb Primary,
    Rgb Secondary,
    double Stroke,
    double Reach,
    double Power,
    double Phase,
    double Arc,
    double Time,
    double Corner,
    double NotchWidth,
    double NotchHeight)
{
    /// <summary>How much rounding to pad with at each corner of the top strip — how far round the corner itself is kept off the glow (<c>0</c> fills it flush into the rectangle).</summary>
    public double Corner { get; init; } = Corner;

    /// <summary>Where the frame loses its top edge and the menu bar comes down over it — zero is no notch (the full-height port has nowhere for one).</summary>
    public double NotchWidth { get; init; } = NotchWidth;

    /// <summary>How far down the notch's shelf comes — see <see cref="NotchWidth"/>.</summary>
    public double NotchHeight { get; init; } = NotchHeight;

    /// <summary>The notch's corner rounding — until <see cref="Dipping"/> sets it from the notch.</summary>
    public double NotchRound { get; init; } = 9;

    /// <summary>The blend's width at each notch corner — until <see cref="Dipping"/> sets it from the notch.</summary>
    public double NotchJoin { get; init; } = 9 * 1.3;

    /// <summary>A copy of this that's read around the given notch — its width, height and corner rounding (UC-382, UC-1122).</summary>
    public GlowRimLook Dipping(in GlowNotch notch) => this with
    {
        NotchWidth = notch.Width,
        NotchHeight = notch.Height,
        NotchRound = notch.Round,
        NotchJoin = notch.Join,
    };
}
