using Needle.Desktop;
using Needle.Media;

namespace Needle.Lock;

/// <summary>
/// The card's transport as hit-testing needs it: whether the device list is open, how many outputs
/// there are and the first one shown, whether shuffle and the output button are on it, and the
/// song's length.
/// </summary>
public readonly record struct CardState(bool ShowDevices, int Outputs, int DeviceTop, bool Shuffle, bool Output, double Duration);

/// <summary>
/// The music card's geometry in card units (x from the left edge, y from the top) and the regions a
/// tap lands in, as CardPainter lays them out: cover at the top left, the scrub strip below it, the
/// controls along the chin; the device list and volume row in their place when open.
/// </summary>
public sealed record CardShape(LockSize Base, double Zoom, LockInsets Pad, double Corner, double ListHeight,
    double ScrubY, double ControlsY, double Gap, bool Roomy, SceneRect Cover)
{
    /// <summary>The card under the clock.</summary>
    public static readonly CardShape Normal = new(LockLayout.CardBase, LockLayout.CardZoom, LockLayout.CardPadding,
        LockLayout.CardCorner / LockLayout.CardZoom, 49.5, 52, 72, 36, false,
        new SceneRect(LockLayout.CardPadding.Leading, LockLayout.CardPadding.Top, LockLayout.CoverBase, LockLayout.CoverBase));

    /// <summary>The taller card without the vinyl, with room for shuffle.</summary>
    public static readonly CardShape Bare = new(LockLayout.BareCardBase, LockLayout.CardZoom * LockLayout.BareCardScale, LockLayout.BarePadding,
        LockLayout.BareCardCorner / (LockLayout.CardZoom * LockLayout.BareCardScale), 54, 60, 80, 41, true,
        new SceneRect(LockLayout.BarePadding.Leading, LockLayout.BarePadding.Top, LockLayout.BareCoverBase, LockLayout.BareCoverBase));

    /// <summary>Rows of the device list are this far apart.</summary>
    public const double Row = 16.5;

    /// <summary>The half side of a button's target; the press disc is 26 units across.</summary>
    private const double Half = 13, Strip = 7;

    /// <summary>The width between the paddings.</summary>
    public double Inner => Base.Width - Pad.Leading - Pad.Trailing;

    private double Middle => Pad.Leading + Inner / 2;
    private double OutputX => Pad.Leading + Inner - 10;
    private double VolumeY => Pad.Top + ListHeight + 14;

    /// <summary>The centre of a button, or null when the card has none for it.</summary>
    public (double X, double Y)? Centre(CardHit hit) => hit switch
    {
        CardHit.Previous => (Middle - Gap, ControlsY),
        CardHit.PlayPause => (Middle, ControlsY),
        CardHit.Next => (Middle + Gap, ControlsY),
        CardHit.Shuffle when Roomy => (Pad.Leading + 10, ControlsY),
        CardHit.Output => (OutputX, ControlsY),
        _ => null,
    };

    /// <summary>The box a hit answers in, or null when the card has none for it.</summary>
    public SceneRect? Area(CardHit hit)
    {
        if (hit == CardHit.Scrub) return new SceneRect(Pad.Leading, ScrubY - Strip, Inner, 2 * Strip);
        if (hit == CardHit.Volume) return new SceneRect(Pad.Leading, VolumeY - 8, Inner - 20, 16);
        if (hit == CardHit.Device) return new SceneRect(Pad.Leading, Pad.Top, Inner, ListHeight);
        return Centre(hit) is var (x, y) ? new SceneRect(x - Half, y - Half, 2 * Half, 2 * Half) : null;
    }

    /// <summary>What a point in card units hits, with the output's index for a device row.</summary>
    public (CardHit Hit, int Ordinal) HitTest(double kx, double ky, CardState state)
    {
        if (kx < 0 || ky < 0 || kx > Base.Width || ky > Base.Height) return (CardHit.None, 0);
        if (state.ShowDevices)
        {
            if (ky >= Pad.Top && ky < Pad.Top + ListHeight)
            {
                var index = state.DeviceTop + (int)((ky - Pad.Top) / Row);
                return index < state.Outputs ? (CardHit.Device, index) : (CardHit.None, 0);
            }
            if (Math.Abs(ky - VolumeY) <= 8)
                return kx >= OutputX - 10 ? (CardHit.Output, 0) : (CardHit.Volume, 0);
            return (CardHit.None, 0);
        }
        if (state.Duration > 0 && Math.Abs(ky - ScrubY) <= Strip && kx >= Pad.Leading && kx <= Pad.Leading + Inner)
            return (CardHit.Scrub, 0);
        if (Math.Abs(ky - ControlsY) > Half) return (CardHit.None, 0);
        if (state.Shuffle && Roomy && Math.Abs(kx - (Pad.Leading + 10)) <= 10) return (CardHit.Shuffle, 0);
        if (state.Output && Math.Abs(kx - OutputX) <= 10) return (CardHit.Output, 0);
        if (Math.Abs(kx - Middle) <= Half) return (CardHit.PlayPause, 0);
        return (kx < Middle ? CardHit.Previous : CardHit.Next, 0);
    }

    /// <summary>Where the scrub line starts and ends, between the two time labels.</summary>
    public (double Left, double Right) ScrubEnds(double duration)
    {
        var (left, right) = Roomy ? (17.0, 21.0) : (22.0, 24.0);
        duration = Math.Max(duration, 1);
        return (Pad.Leading + Formats.TimeWidth(duration, left) + 4, Pad.Leading + Inner - Formats.TimeWidth(duration, right) - 4);
    }
}
