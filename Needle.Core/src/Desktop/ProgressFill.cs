namespace Needle.Desktop;

/// <summary>How far the seek bar is filled, and whether it is racing on towards its end.</summary>
public readonly record struct ProgressFill(double From, double Seconds, bool Running)
{
    /// <summary>The fill of the track now, for its time and duration.</summary>
    public static ProgressFill Plan(double position, double? duration, bool playing)
    {
        // The length is floored at 1 second, so a missing or zero duration cannot divide by zero.
        var length = Math.Max(duration ?? 0, 1);
        var at = Math.Clamp(position, 0, length);
        // Only runs with a real duration and before the end, so an unknown duration stays still.
        var running = playing && duration is > 0 && at < length;
        // Seconds is the time left to the end, when the bar will be full.
        return new(at / length, running ? length - at : 0, running);
    }

    /// <summary>The fill that many seconds after the plan was made.</summary>
    public double At(double elapsed) => Running && Seconds > 0
        ? Math.Min(1, From + (1 - From) * Math.Clamp(elapsed / Seconds, 0, 1)) : From;

    /// <summary>Whether a bar still bound to its transition is still on its way to now.</summary>
    public bool Continues(ProgressFill now, double elapsed, double width)
        => Running == now.Running && Math.Abs(At(elapsed) - now.From) * width < 0.25
            && (!Running || Math.Abs(Seconds - elapsed - now.Seconds) < 0.25);
}
