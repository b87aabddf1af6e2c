/*
 * Derives card shadows from the card's opacity. Clamp turns NaN or an infinity into 1 (fully
 * shown) and limits other values to 0..1. As the card fades, the soft shadow rises toward 0.5
 * opacity, and the cover shadow's blur grows from 3 to 8 while its opacity grows from 0.25 to
 * 0.45.
 */
namespace Needle.Lock;

public static class CardLook
{
    public const double Gone = 0.005;
    public const double SoftGone = 0.001;

    public static double Clamp(double opacity) =>
        double.IsFinite(opacity) ? Math.Clamp(opacity, 0, 1) : 1;

    public static bool HasCard(double opacity) => Clamp(opacity) > Gone;

    public static double CardShadow(double opacity) => 0.16 * Clamp(opacity);

    public static (double Blur, double Lift, double Opacity) Soft(double opacity)
    {
        var fade = 1 - Clamp(opacity);
        return (7, 1, 0.5 * fade);
    }

    public static double LiftRoom(double opacity)
    {
        var (blur, lift, a) = Soft(opacity);
        // While the soft shadow is visible, this gives max(3.5, 3×7/2 + 1) = 11.5; otherwise it
        // gives 3.5.
        return a <= SoftGone ? 3.5 : Math.Max(3.5, 3 * blur / 2 + lift);
    }

    public static (double Blur, double Opacity) CoverShadow(double opacity)
    {
        var fade = 1 - Clamp(opacity);
        return (3 + 5 * fade, 0.25 + 0.2 * fade);
    }
}
