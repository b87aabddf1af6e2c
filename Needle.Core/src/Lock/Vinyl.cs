using System;
using System.Linq;
using Needle.Desktop;
using Needle.Settings;

namespace Needle.Lock;

public static class LockFace
{
    /// The lock screen's date baseline, in scene points.
    public const double DateBaseline = 116.5;

    /// The time line's baseline on the lock screen, in scene points.
    public const double TimeBaseline = 234.0;

    public const double DateSize = 27.8;
    public const double TimeSize = 138.0;

    public const double Below = 252d;
    public const double Top = 96.206;
    public const double TimeEms = 3d;
    public const double WeekdayWidth = 0.35;

    public static LockClockPlace At(double size)
    {
        // Sizes are scaled by the factor itself, while baselines are scaled about Top, so the
        // layout shrinks toward the top edge.
        var s = LockClockLook.Size(size);
        return new LockClockPlace(Size: s, DateBaseline: Scaled(DateBaseline, s),
            TimeBaseline: Scaled(TimeBaseline, s), DateSize: DateSize * s, TimeSize: TimeSize * s,
            Below: Scaled(Below, s));
    }

    /// Scales a position about the top edge; at factor 1 it stays where it is.
    private static double Scaled(double y, double k) => k == 1 ? y : Top + (y - Top) * k;

    /// The weekday band's cap before the width limits it.
    public static double WeekdayBandCap => 137.794 / Needle.Desktop.ClockLayout.Stack(true, true).Item3;
    /// <summary>
    /// The cap is the smaller of the fixed band cap and the size at which the longest weekday fills
    /// 0.35 of the width, but never below 1. Widths under 1 count as 1.
    /// </summary>
    public static double WeekdayCap(double width) => Math.Max(1, Math.Min(WeekdayBandCap, WeekdayWidth * Math.Max(1, width) / LongestDay));

    public static WeekdayLines Weekday(double width, double size = 1)
    {
        var k = LockClockLook.Size(size);
        var cap = WeekdayCap(width);
        var (date, time, tc) = Needle.Desktop.ClockLayout.Stack(true, true);
        // The band's top is set so that the time line keeps the fixed time baseline at factor 1.
        var top = TimeBaseline - tc * cap;
        // Cap scales every line in the band, so a narrower screen shrinks the day, date and time
        // lines together. The date cap is 0.32 and the time cap 0.26 of the day cap, and each
        // baseline sits that far below its stack offset from the band's top.
        return new WeekdayLines(Cap: cap * k, DayBaseline: Scaled(top + cap, k),
            DateCap: 0.32 * cap * k, DateBaseline: Scaled(top + (date.Value + 0.32) * cap, k),
            TimeCap: 0.26 * cap * k, TimeBaseline: Scaled(top + (time.Value + 0.26) * cap, k));
    }

    /// The widest weekday name's Mond width, measured over one full week.
    public static double LongestDay { get; } = Enumerable.Range(0, 7).Max(i =>
        ClockFace.Mond.Width(ClockText.Day(new DateTime(2026, 11, 16).AddDays(i)), _ => 0.86));
}

/// The resolved lock-screen clock geometry for a size factor.
public readonly record struct LockClockPlace(double Size, double DateBaseline, double TimeBaseline, double DateSize, double TimeSize, double Below);

/// The resolved weekday band: the day line, the date line and the time line with their caps and baselines.
public readonly record struct WeekdayLines(double Cap, double DayBaseline, double DateCap, double DateBaseline, double TimeCap, double TimeBaseline);
