namespace Needle.Media;

/// <summary>Display formatting for durations.</summary>
public static class Formats
{
    /// <summary>"3:45" under an hour, "1:02:30" at and above.</summary>
    public static string Time(double seconds)
    {
        // Fractions are cut, not rounded, and negative input shows as "0:00".
        var total = Math.Max(0, (int)seconds);
        // 3725 seconds: 3725 / 3600 = 1 hour, 3725 / 60 % 60 = 2 minutes, 5 seconds, giving
        // "1:02:05".
        return total < 3600 ? $"{total / 60}:{total % 60:00}" : $"{total / 3600}:{total / 60 % 60:00}:{total % 60:00}";
    }

    /// <summary>
    /// The width a progress bar's elapsed and remaining labels need for a track this long: "3:45" runs
    /// narrower than "13:45", and that narrower than "1:03:45".
    /// </summary>
    public static double TimeWidth(double duration, double baseWidth)
        => duration >= 3600 ? baseWidth + 16 : duration >= 600 ? baseWidth + 6 : baseWidth;

    /// <summary>"30s", "5m", "1h 30m", "2h 5m": the units that are not zero, largest first.</summary>
    public static string TimerLength(double seconds)
    {
        // Rounded, so 89.6 seconds reads as "1m 30s".
        var total = (int)Math.Round(seconds);
        // 3660 seconds gives 1 hour, 1 minute, 0 seconds; the zero is dropped, leaving "1h 1m".
        var parts = new[] { (Value: total / 3600, Unit: "h"), (Value: total / 60 % 60, Unit: "m"), (Value: total % 60, Unit: "s") }
            .Where(p => p.Value > 0).ToList();
        // Zero or negative input leaves no part, so "0s" stands in.
        return parts.Count > 0 ? string.Join(" ", parts.Select(p => $"{p.Value}{p.Unit}")) : "0s";
    }
}
