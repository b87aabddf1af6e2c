using System.Globalization;

namespace Needle.Hardware;

/// <summary>
/// How the hardware readout writes the numbers down.
///
/// In plain text on purpose — <c>68%</c>, <c>612 KB/s</c>, <c>9.7 / 15.8 GB</c>
/// — so the face itself can put the unit next to the number, the unit
/// rendering in the small face (UC-392). A unit baked into the figure would
/// come out as body type in the display face.
/// </summary>
public static class HardwareUnits
{
    /// <summary>A fraction the way Task Manager words one — rounded, clamped, with its percent sign.</summary>
    public static string Percent(double p, CultureInfo? culture = null)
    {
        // Clamping comes before rounding, so 100.4 and 250 both print 100% and any negative prints
        // 0%.
        double clamped = Math.Round(Math.Clamp(p, 0, 100));
        return clamped.ToString("0", culture ?? CultureInfo.CurrentCulture) + "%";
    }

    /// <summary>
    /// A byte rate, in whole numbers (<c>612</c>) and one decimal where the
    /// figure is under ten in its scale — one rule keeps the figure from
    /// jittering digit-for-digit when it hovers near the top of a range (UC-392).
    ///
    /// The second part is the scale it reads in — KB/s, MB/s, or GB/s, the
    /// same switch Task Manager makes (UC-395).
    /// </summary>
    public static (string Value, RateUnit Unit) Rate(double bytesPerSecond, CultureInfo? culture = null)
    {
        CultureInfo c = culture ?? CultureInfo.CurrentCulture;
        // NaN, infinity and negative rates all read as 0 KB/s instead of throwing or printing a
        // sign.
        double kb = Math.Max(0, double.IsFinite(bytesPerSecond) ? bytesPerSecond : 0) / 1024;
        // The cut sits at 999.5 so a value that would round to 1000 KB moves up to MB rather than
        // printing four digits.
        if (kb < 999.5)
        {
            return (Math.Round(kb).ToString("0", c), RateUnit.KBs);
        }

        double mb = kb / 1024;
        // Under 9.95 MB the figure keeps one decimal, so 9.94 prints 9.9 and 9.95 moves on to
        // print 10 whole.
        if (mb < 9.95)
        {
            return (mb.ToString("0.0", c), RateUnit.MBs);
        }
        if (mb < 999.5)
        {
            return (Math.Round(mb).ToString("0", c), RateUnit.MBs);
        }

        double gb = mb / 1024;
        // GB has no scale above it, so any rate past 9.95 GB/s stays whole GB however large.
        return (gb < 9.95 ? gb.ToString("0.0", c) : Math.Round(gb).ToString("0", c), RateUnit.GBs);
    }

    /// <summary>Bytes as the gigabytes Task Manager's memory tab reads in — one decimal under a hundred, whole from there up (UC-392).</summary>
    public static string Gigabytes(ulong bytes, CultureInfo? culture = null)
    {
        // Binary gigabytes, as Task Manager uses: 17179869184 bytes reads 16.0.
        double gb = bytes / (1024.0 * 1024 * 1024);
        // The 99.95 cut keeps 99.96 from printing as 100.0; it prints 100 instead.
        return gb < 99.95
            ? gb.ToString("0.0", culture ?? CultureInfo.CurrentCulture)
            : Math.Round(gb).ToString("0", culture ?? CultureInfo.CurrentCulture);
    }

    /// <summary>A temperature with its <c>°C</c>, rounded like every other figure, <c>null</c> when the sensor reads nothing worth the name (UC-392).</summary>
    public static string? Celsius(double? c, CultureInfo? culture = null)
        => c is > 0 and < 150
            ? Math.Round(c.Value).ToString("0", culture ?? CultureInfo.CurrentCulture) + "°C"
            : null;
}
