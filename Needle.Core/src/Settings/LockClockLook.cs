/*
 * Turns the stored lock-clock scale into a drawing factor: 2.0 becomes 1.5, 0.2 becomes 0.5, and
 * NaN or infinity becomes 1.
 */
using System;
namespace Needle.Settings;
/// <summary>
/// 锁屏时钟的大小：只认一只比例键（1 = 原来的大小），别的一律不读；
/// 0.5…1.5 钳住，非有限值按 1 算。
/// </summary>
public static class LockClockLook
{
    public const double SizeMin = 0.5;
    public const double SizeMax = 1.5;

    /// <summary>比例键 → 缩放比（非有限或越界一律钳住）。</summary>
    public static double Size(double v)
        => double.IsFinite(v) ? Math.Clamp(v, SizeMin, SizeMax) : 1.0;

    /// <summary>当前值的缩放比。</summary>
    public static double ClockSize(NeedleSettings s) => Size(s.LockClockSize);
}
