/*
 * Maps between screen coordinates and card units for a placed lock card. CenterX is the card's
 * horizontal center on screen, Top is its top edge, and Unit is the number of screen pixels per
 * card unit. Card x starts at the left edge of Shape.Base.
 */
namespace Needle.Lock;

public readonly record struct CardFrame(CardShape Shape, double CenterX, double Top, double Unit)
{
    public static CardFrame Of(LockPlacement place, double left, double top, double u)
    {
        var shape = place.Bare ? CardShape.Bare : CardShape.Normal;
        return new CardFrame(shape, left + place.CardCenterX * u, top + place.CardTop * u,
            u * place.CardScale * shape.Zoom);
    }

    public (double X, double Y) ToCard(double x, double y)
    {
        // For example, with CenterX 500, Unit 2 and a base width of 100, screen x 500 maps to card
        // x 50. ToScreen maps card x 0 back to 400.
        return ((x - CenterX) / Unit + Shape.Base.Width / 2, (y - Top) / Unit);
    }

    public (double X, double Y) ToScreen(double kx, double ky)
    {
        return (CenterX + (kx - Shape.Base.Width / 2) * Unit, Top + ky * Unit);
    }

    public Needle.Desktop.SceneRect Bounds => new(CenterX - Shape.Base.Width / 2 * Unit, Top,
        Shape.Base.Width * Unit, Shape.Base.Height * Unit);

    public Needle.Desktop.SceneRect? Area(CardHit hit)
    {
        if (Shape.Area(hit) is not { } r) return null;
        var (left, top) = ToScreen(r.X, r.Y);
        return new Needle.Desktop.SceneRect(left, top, r.Width * Unit, r.Height * Unit);
    }

    public (CardHit Hit, int Ordinal) HitTest(double x, double y, CardState state)
    {
        var (kx, ky) = ToCard(x, y);
        return Shape.HitTest(kx, ky, state);
    }

    public double ScrubFraction(double x, double duration)
    {
        var cardX = ToCard(x, 0).X;
        var (left, right) = Shape.ScrubEnds(duration);
        // The 1e-6 floor avoids dividing by zero when the scrub ends meet, and the clamp keeps
        // drags past either end within 0 to 1.
        return Math.Clamp((cardX - left) / Math.Max(1e-6, right - left), 0, 1);
    }
}
