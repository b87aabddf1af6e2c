/*
 * Scales the lock-screen player from LockLayout.Fit. Room is the largest scale that fits both the
 * width and the space between the clock top and a 22-unit bottom gap, never below 0.1. Sized
 * applies the user's size multiplier to that base.
 */
namespace Needle.Lock;

public static class LockPlayerFit
{
    public const double BottomGap = 22;

    public static double Room(double width, double height, double clockSize = 1)
    {
        var (_, clockTop) = LockLayout.Fit(width, height, clockSize);
        return Math.Max(0.1, Math.Min(width / LockLayout.Window.Width,
            (height - clockTop - BottomGap) / LockLayout.Window.Height));
    }

    public static (double Scale, double ClockTop) Sized(double width, double height, double size,
        double clockSize = 1)
    {
        var (scale, clockTop) = LockLayout.Fit(width, height, clockSize);
        var mult = Needle.Settings.Looks.Size(size);
        // Shrinking goes as low as 0.1, while growing stops at the larger of the base scale and
        // Room.
        return mult == 1 ? (scale, clockTop)
            : (Math.Max(0.1, Math.Min(scale * mult, Math.Max(scale, Room(width, height, clockSize)))), clockTop);
    }
}
