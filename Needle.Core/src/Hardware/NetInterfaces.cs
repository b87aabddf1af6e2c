namespace Needle.Hardware;

/// <summary>One row of the OS interface table - the caller fills it from
/// FreeMibTable(GetIfTable2Ex(MibIfTableRaw)) - in/out are octets.</summary>
public readonly record struct NetRow(ulong Luid, uint Type, bool Up,
    bool Hardware, bool Filter, ulong In, ulong Out);

/// <summary>What the network number counts - selection and geometry
/// (network is octets per second over up, non-filter interfaces).</summary>
public static class NetInterfaces
{
    public const uint SoftwareLoopback = 24;
    public const uint Tunnel = 131;

    /// <summary>
    /// Which interfaces count: up, not a filter driver, not software
    /// loopback - and if real hardware exists, only that (the physical
    /// NIC); otherwise everything except virtual tunnels.
    /// </summary>
    public static IEnumerable<NetRow> Counted(IEnumerable<NetRow> rows)
    {
        // Materialised once so the hardware test and the chosen filter both read the same list.
        var pool = rows.Where(r =>
            r.Up && !r.Filter && r.Type != SoftwareLoopback).ToList();
        // If any hardware row is up, tunnels and other virtual rows are dropped entirely. They are
        // not added on top.
        return pool.Any(r => r.Hardware)
            ? pool.Where(r => r.Hardware)
            : pool.Where(r => r.Type != Tunnel);
    }

    /// <summary>
    /// In/out octet counters modulo 2^32 (IF_MIB 32-bit overflow): the step
    /// up to a low-wrapped u32 is defined (the wrap escape truncates to
    /// u32), but due to a high wrap - the row reports u32 and the old
    /// accumulated counter was high - the delta is undefined (null).
    /// </summary>
    public static ulong? Delta(ulong before, ulong after)
    {
        // A counter that moved forward, or stayed equal, is a plain difference.
        if (after >= before)
            return after - before;
        // A wrap is only accepted when the old value sat in the upper half of the 32-bit range.
        // Example: before 0xFFFFFF00 and after 0x10 give 0x110.
        if (before <= 0xFFFFFFFF && before > 0x7FFFFFFF)
            return 0xFFFFFFFF - before + after + 1;
        // Any other backwards step yields null, which the meter then counts as zero octets for
        // that interface.
        return null;
    }
}

/// <summary>Network count aggregation between two samples (the caller's
/// concern - core only does counts and their difference).</summary>
public sealed class NetMeter
{
    Dictionary<ulong, (ulong In, ulong Out)> last = new();
    /// <summary>
    /// -1 marks "no sample yet", so the first call only primes the state.
    /// </summary>
    long lastAt = -1;

    /// <summary>
    /// Sample normalized by elapsed time: in/out octets per second over
    /// Counted rows. First call and zero time: unknown.
    /// </summary>
    public (double In, double Out)? Sample(IEnumerable<NetRow> rows,
        long nowMs)
    {
        var now = new Dictionary<ulong, (ulong I, ulong O)>();
        foreach (var r in NetInterfaces.Counted(rows))
            now[r.Luid] = (r.In, r.Out);
        (double, double)? outcome = null;
        // A clock that did not advance skips the rate and still replaces the stored state, so a
        // stall costs one interval.
        if (lastAt >= 0 && nowMs > lastAt)
        {
            double i = 0, o = 0;
            double s = (nowMs - lastAt) / 1000.0;
            // Interfaces new since the last sample contribute nothing until their second
            // appearance. Interfaces that vanished are simply forgotten.
            foreach (var (id, c) in now)
                if (last.TryGetValue(id, out var p))
                {
                    i += NetInterfaces.Delta(p.In, c.I) ?? 0;
                    o += NetInterfaces.Delta(p.Out, c.O) ?? 0;
                }
            // Example: 5,000,000 octets over 2000 ms gives 2,500,000 per second.
            outcome = (i / s, o / s);
        }
        last = now;
        lastAt = nowMs;
        return outcome;
    }
}
