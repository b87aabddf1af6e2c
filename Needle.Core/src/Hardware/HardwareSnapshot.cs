namespace Needle.Hardware;

/// <summary>
/// What the machine was doing at one instant. Every value is either the
/// number Task Manager shows or <c>null</c> — "we don't have one" and
/// "zero" are different things, and the readout (and UC-394) only ever
/// use a figure when it <i>has</i> one.
///
/// Fractions are 0–100 (percent), rates are bytes per second averaged over
/// the last poll, memory is bytes.
/// </summary>
public sealed record HardwareSnapshot
{
    /// <summary>What the machine is doing right now, in percent.</summary>
    public double? Cpu { get; init; }

    /// <summary>How busy the 3D engine is, in percent — the figure Task Manager's GPU tab shows.</summary>
    public double? Gpu { get; init; }

    /// <summary>How full the memory is, in percent.</summary>
    public double? Ram { get; init; }

    /// <summary>How busy the disk is reading and writing, in percent — 100 is the drive at its limit.</summary>
    public double? Disk { get; init; }

    /// <summary>How hot the graphics card is, in °C — the one hardware reading that means heat rather than load.</summary>
    public double? GpuTemperature { get; init; }

    /// <summary>How much memory is in use, in bytes.</summary>
    public ulong RamUsed { get; init; }

    /// <summary>How much memory there is in all, in bytes — shown as <c>X / Y GB</c>.</summary>
    public ulong RamTotal { get; init; }

    /// <summary>How fast the network is receiving, in bytes per second.</summary>
    public double? Down { get; init; }

    /// <summary>How fast the network is sending, in bytes per second.</summary>
    public double? Up { get; init; }

    /// <summary>Whether this snapshot has the figure <paramref name="r"/> shows.</summary>
    public bool Has(HardwareReadout r) => r switch
    {
        HardwareReadout.Cpu => Cpu != null,
        HardwareReadout.Gpu => Gpu != null,
        HardwareReadout.Ram => Ram != null,
        HardwareReadout.Disk => Disk != null,
        _ => Down != null && Up != null
    };
}
