namespace Needle.Glow;

/// <summary>The notch an island cuts into the glow's top edge: its width, how far down it comes, its corner
/// rounding and the blend at its corners. The default is no notch.</summary>
public struct GlowNotch
{
    public double Width, Height, Round, Join;

    /// <summary>The notch around an island body of the given width, height, flare and corner, sitting
    /// <paramref name="top"/> below the screen's top edge.</summary>
    public static GlowNotch Island(double width, double height, double flare, double corner, double top)
        => new() { Width = width, Height = top + height, Round = corner, Join = flare };

    /// <summary>Whether <paramref name="shown"/> would look the same on screen: no part differs by half a pixel or more.</summary>
    public readonly bool LooksSame(ref GlowNotch shown)
        => Math.Abs(Width - shown.Width) < 0.5 && Math.Abs(Height - shown.Height) < 0.5
        && Math.Abs(Round - shown.Round) < 0.5 && Math.Abs(Join - shown.Join) < 0.5;
}
