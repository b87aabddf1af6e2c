namespace Needle.Hardware;

/// <summary>
/// CPU-time snapshot - global times since boot, GetSystemTimes layout: idle,
/// kernel (which includes idle), user, in 100 ns ticks.
/// </summary>
public readonly record struct CpuTimes(ulong Idle, ulong Kernel, ulong User);

/// <summary>Load aggregation between two snapshots (the OS reading).</summary>
public static class CpuLoad
{
    /// <summary>
    /// CPU load in percent: busy = (kernel + user) - idle, over the period
    /// (kernel includes idle, User is disjoint). Wrap/zero periods as unknown.
    /// </summary>
    public static double? Percent(CpuTimes before, CpuTimes after)
    {
        // Any counter that went backwards makes the period meaningless, and checking first also
        // keeps the unsigned subtractions below from wrapping.
        if (after.Idle < before.Idle || after.Kernel < before.Kernel ||
            after.User < before.User)
            return null;
        ulong di = after.Idle - before.Idle;
        ulong period = (after.Kernel - before.Kernel) +
                       (after.User - before.User);
        if (period == 0)
            return null;
        // Idle is capped at the period so busy cannot go negative. Example: kernel 600 and user
        // 400 give period 1000, idle 250 gives 75%.
        return Math.Clamp(100.0 * (period - Math.Min(di, period)) / period,
            0.0, 100.0);
    }
}
