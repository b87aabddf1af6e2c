using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Needle.App;

/// <summary>The start clock: the time from the process start to the message loop, with named laps.</summary>
internal sealed class StartupClock
{
    private readonly long start = Stopwatch.GetTimestamp();
    private long last;
    /// <summary>
    /// Clamped at zero so a process start time later than now can't make the total smaller.
    /// </summary>
    private readonly double before;   // the milliseconds between the process start and this clock's start
    private readonly List<string> laps = [];
    public StartupClock()
    {
        last = start;
        // When the process start time can't be read, only the time since this clock started is
        // counted.
        try { before = Math.Max(0, (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds); }
        catch (Exception) { before = 0; }
    }

    /// <summary>Records a lap: the time since the previous one.</summary>
    public void Lap(string what)
    {
        long now = Stopwatch.GetTimestamp();
        // Each lap is the milliseconds since the previous lap, or since the clock started for the
        // first one, rounded to whole numbers.
        laps.Add($"{what} {Stopwatch.GetElapsedTime(last, now).TotalMilliseconds:F0}");
        last = now;
    }

    /// <summary>The milliseconds since the process start at this instant.</summary>
    public double SinceProcessStart => before + Stopwatch.GetElapsedTime(start).TotalMilliseconds;
    public string Summary() => $"{SinceProcessStart:F0} ms to the message loop (before App {before:F0}, {string.Join(", ", laps)})";
}
