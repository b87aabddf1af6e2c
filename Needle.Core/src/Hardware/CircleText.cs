using System.Globalization;
using Needle.Localization;
using Needle.Mirror;

namespace Needle.Hardware;

// The words the ring says, kept apart from the drawing so a screen reader gets them too.
public static class CircleText
{
    public static string Name(HardwareReadout r) => Strings.Get("Hw." + r);

    // The big figure, the readout's name, and an optional line under it, in the given culture.
    public static (string big, string name, string? sub) Centre(
        HardwareReadout shown, HardwareSnapshot? s, CultureInfo? culture = null)
    {
        var name = Name(shown);
        // The dash is returned only when no reading exists for the readout; Has is expected to
        // mean the nullable used below has a value.
        if (s == null || !s.Has(shown)) return ("–", name, null);
        return shown switch
        {
            HardwareReadout.Cpu => (HardwareUnits.Percent(s.Cpu!.Value, culture), name, null),
            HardwareReadout.Gpu => (HardwareUnits.Percent(s.Gpu!.Value, culture), name,
                HardwareUnits.Celsius(s.GpuTemperature, culture)),
            HardwareReadout.Ram => (HardwareUnits.Percent(s.Ram!.Value, culture), name,
                s.RamTotal > 0 ? Strings.Format("Hw.Memory", HardwareUnits.Gigabytes(s.RamUsed, culture),
                    HardwareUnits.Gigabytes(s.RamTotal, culture)) : null),
            HardwareReadout.Disk => (HardwareUnits.Percent(s.Disk!.Value, culture), name, null),
            _ => ("", name, null),
        };
    }

    // The down and up rates, or a dash for each when either is unknown.
    public static (string down, string up) NetworkLines(HardwareSnapshot? s, CultureInfo? culture = null) =>
        s is { Down: { } d, Up: { } u }
            ? (Strings.Format("Hw.Down", Rate(d, culture)),
               Strings.Format("Hw.Up", Rate(u, culture)))
            : (Strings.Format("Hw.Down", "–"), Strings.Format("Hw.Up", "–"));

    public static string Rate(double bytesPerSecond, CultureInfo? culture = null)
    {
        var (number, unit) = HardwareUnits.Rate(bytesPerSecond, culture);
        return number + " " + Strings.Get("Hw." + unit);
    }

    // What the screen reader says over the ring: the readout and its reading.
    public static string Accessible(CircleFace face, HardwareReadout shown, HardwareSnapshot? s,
        CultureInfo? culture = null, MirrorLook mirror = MirrorLook.Off)
    {
        // The mirror face shows the mirror, so it announces the mirror state instead of a reading.
        if (face == CircleFace.Mirror)
            return Strings.Get(mirror == MirrorLook.NoAccess ? "M9.Big.NoAccess" : "M9.Big.Mirror");
        // Network reads both rates in one sentence; the others join the big figure and the sub
        // line with a comma.
        var reading = shown == HardwareReadout.Network
            ? (s is { Down: { } d, Up: { } u }
                ? Strings.Format("Hw.NetworkSpoken", Rate(d, culture), Rate(u, culture))
                : "–")
            : Centre(shown, s, culture) is var (b, _, sub) ? sub != null ? $"{b}, {sub}" : b : "";
        return Strings.Format("Hw.Accessible", Name(shown), reading);
    }

    // The spoken text plus a hint: why the mirror is unavailable, or how to flip the ring.
    public static string Tip(CircleFace face, HardwareReadout shown, HardwareSnapshot? s,
        MirrorLook mirror, MirrorTrouble? trouble, CultureInfo? culture = null)
    {
        // Names the cause only on the back face with no access; all other cases fall back to the
        // flip hint.
        var flip = face == CircleFace.Mirror && mirror == MirrorLook.NoAccess
            ? trouble switch
            {
                MirrorTrouble.Denied => Strings.Get("M9.Big.MirrorDenied"),
                MirrorTrouble.NoCamera => Strings.Get("M9.Big.MirrorNoCamera"),
                MirrorTrouble.Busy => Strings.Get("M9.Big.MirrorBusy"),
                _ => Strings.Get("Hw.Flip"),
            }
            : Strings.Get("Hw.Flip");
        return Accessible(face, shown, s, culture, mirror) + "\n" + flip;
    }
}
