using System.Globalization;
using System.Linq;

namespace Needle.Hardware;

/// <summary>GPU adapter (LUID halves + physical number index within the LUID).</summary>
public readonly record struct GpuAdapter(uint LuidHigh, uint LuidLow,
    int Phys);

/// <summary>
/// Pdh GPU engine instance (pid_4732_luid_0x00000000_0x00003A02_phys_0_eng_0_engtype_3D).
/// </summary>
public readonly record struct GpuEngine(int Pid, GpuAdapter Adapter,
    int Engine, string Type);

/// <summary>Parsing of engine instance names.</summary>
public static class GpuEngines
{
    /// <summary>Parse a GPU engine instance name.</summary>
    public static bool TryParse(string instance, out GpuEngine engine)
    {
        engine = default;
        // engtype value may contain "_" (Video_Decode) - fork after integer
        // tokens, rejoin the rest.
        var parts = instance.Split('_');
        // Eleven parts is the minimum: ten fixed tokens plus at least one engtype part. The
        // literal keys are matched by ordinal, case-sensitive comparison.
        if (parts.Length < 11 || parts[0] != "pid" || parts[2] != "luid" ||
            parts[5] != "phys" || parts[7] != "eng" || parts[9] != "engtype")
            return false;
        if (!int.TryParse(parts[1],
                NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var pid))
            return false;
        // Both LUID halves must carry the 0x prefix, otherwise the name is rejected.
        if (!Hex(parts[3], out var hi) || !Hex(parts[4], out var lo))
            return false;
        if (!int.TryParse(parts[6],
                NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var phys))
            return false;
        if (!int.TryParse(parts[8],
                NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var eng))
            return false;
        // Rejoins everything after engtype, so "Video_Decode" stays whole.
        var type = string.Join('_', parts[10..]);
        engine = new GpuEngine(
            pid,
            new GpuAdapter(hi, lo, phys),
            eng,
            type);
        return true;
    }

    /// <summary>
    /// Engine classes counted into the GPU number: 3D, any compute class
    /// (ComputeN by queue - compute instances COUNT), any Graphics class
    /// (GraphicsN per queue), Cuda. Excluded: Copy, VideoDecode,
    /// VideoEncode, Security, Media, VR, Reset - copy is saturated by
    /// backing-store traffic, not rendering; video classes ride their own
    /// ASICs and saturate without meaning load, and their DISTINCT
    /// enumeration across one physical adapter reads as double counting.
    /// </summary>
    public static bool Counts(string type) =>
        type.Equals("3D", StringComparison.OrdinalIgnoreCase) ||
        type.StartsWith("Compute", StringComparison.OrdinalIgnoreCase) ||
        type.StartsWith("Graphics", StringComparison.OrdinalIgnoreCase) ||
        type.Equals("Cuda", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// GPU number = the BUSIEST physical adapter, not a sum over all of
    /// them: several live instances of one engine are reported at once,
    /// so instances accumulate per engine (adapter -> eng), capped at 100;
    /// the max over an adapter's engines is its load, counted classes only.
    /// Ties go to the lowest LUID, then phys.
    /// </summary>
    public static (GpuAdapter Adapter, double Load)?
        Busiest(IEnumerable<(string Instance, double Value)> samples)
    {
        // Keyed by adapter and engine index, so instances from different processes on the same
        // engine add up.
        var acc = new Dictionary<(GpuAdapter, int), double>();
        foreach (var (instance, value) in samples)
            if (TryParse(instance, out var engine) && Counts(engine.Type) &&
                double.IsFinite(value))
            {
                acc.TryGetValue((engine.Adapter, engine.Engine), out var cur);
                // Negative samples add zero. Non-finite samples were already skipped, so one bad
                // value cannot poison the engine's total.
                acc[(engine.Adapter, engine.Engine)] = cur + Math.Max(0, value);
            }
        // Returns null when no counted engine survived parsing, including when the input is empty.
        if (acc.Count == 0)
            return null;
        // Capping happens per engine before the max is taken. Example: two processes at 70 and 50
        // on one engine give 120, capped to 100.
        var worst = acc
            .GroupBy(kv => kv.Key.Item1,
                kv => Math.Min(100.0, kv.Value))
            .Select(g => (Adapter: g.Key, Load: g.Max()))
            .OrderByDescending(a => a.Load)
            .ThenBy(a => a.Adapter.LuidHigh)
            .ThenBy(a => a.Adapter.LuidLow)
            .ThenBy(a => a.Adapter.Phys)
            .First();
        return worst;
    }

    /// <summary>Parse a "0x"-prefixed hexadecimal LUID half.</summary>
    internal static bool Hex(string s, out uint v)
    {
        v = 0;
        // The 0x check comes first because HexNumber parsing does not accept a prefix.
        return s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
               uint.TryParse(s.AsSpan(2), NumberStyles.HexNumber,
                   CultureInfo.InvariantCulture, out v);
    }
}
