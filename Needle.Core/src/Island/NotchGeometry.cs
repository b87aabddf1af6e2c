/*
 * Places the island's core rectangle centered on a monitor of the given width, either as a classic
 * notch flush with the top inset or as a smaller floating core one gap below it; Top repeats the
 * rectangle's y.
 */
namespace Needle.Island;

public readonly record struct NotchGeometry
{
    public static readonly Size ClassicNotch = new(185, 32);

    public static readonly Size FloatingCore = new(64, 28);

    public const double FloatGap = 6;
    public NotchGeometry(Rect Notch, bool HasNotch, double Top)
    {
        this.Notch = Notch;
        this.HasNotch = HasNotch;
        this.Top = Top;
    }

    public Rect Notch { get; init; }

    public bool HasNotch { get; init; }

    public double Top { get; init; }

    public static NotchGeometry For(double monitorWidth, IslandShapeChoice shape, double topInset = 0)
    {
        if (shape == IslandShapeChoice.Floating)
        {
            // The floating core sits a small gap below the top inset and has no notch.
            var y = topInset + FloatGap;
            return new(new Rect(monitorWidth / 2 - FloatingCore.Width / 2, y,
                FloatingCore.Width, FloatingCore.Height), false, y);
        }
        // On a monitor 1920 wide, the classic notch's left edge is 960 - 92.5 = 867.5.
        return new(new Rect(monitorWidth / 2 - ClassicNotch.Width / 2, topInset,
            ClassicNotch.Width, ClassicNotch.Height), true, topInset);
    }

    public Size NotchSize => new(Notch.Width, Notch.Height);
}
