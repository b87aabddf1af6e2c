using System;

namespace Needle.Island;

public sealed class IslandTimer
{
    readonly Func<DateTimeOffset> now;

    public IslandTimer(Func<DateTimeOffset> now)
    {
        this.now = now;
        // The ring's starting value: five minutes.
        Duration = 300;
    }

    public double Duration { get; private set; }
    public DateTimeOffset? EndsAt { get; private set; }
    public double? PausedWith { get; private set; }
    public bool Finished { get; private set; }
    public bool Running => EndsAt is { };

    // Running or paused.
    public bool Started => EndsAt is not null || PausedWith is not null;
    public event Action? Changed;

    public double Remaining(DateTimeOffset at) =>
        EndsAt is { } end ? Math.Max(0, (end - at).TotalSeconds)
        : PausedWith is { } left ? left
        : Duration;

    // A timer persisted from a previous run comes back as its duration, capped at 86,399 seconds.
    public void Restore(double seconds)
    {
        if (seconds > 0)
        {
            Duration = Math.Min(seconds, 86399);
        }
    }

    // Sets a new duration, clearing any countdown.
    public void Set(double seconds)
    {
        Reset(notify: false);
        Duration = Math.Clamp(seconds, 0, 86399);
        Changed?.Invoke();
    }

    // Starts or resumes; nothing under a second starts.
    public void Start()
    {
        // Resumes from the paused remainder when there is one, otherwise from the full duration.
        if ((PausedWith ?? Duration) < 1)
        {
            return;
        }

        Finished = false;
        EndsAt = now().AddSeconds(PausedWith ?? Duration);
        PausedWith = null;
        Changed?.Invoke();
    }

    public void Pause()
    {
        // Keeps the remainder so Start resumes from it rather than the full duration.
        PausedWith = Remaining(now());
        EndsAt = null;
        Changed?.Invoke();
    }

    public void Reset(bool notify = true)
    {
        EndsAt = null;
        PausedWith = null;
        Finished = false;
        if (notify)
        {
            Changed?.Invoke();
        }
    }

    public bool CheckFinished()
    {
        // Only a running timer whose end has passed finishes; the change fires once.
        if (EndsAt is not { } end || end > now())
        {
            return false;
        }
        EndsAt = null;
        PausedWith = null;
        Finished = true;
        Changed?.Invoke();
        return true;
    }

    // Turns one unit of the reading (e.g. minutes) by some steps, wrapping within its range.
    public void Turn(int unitSeconds, int range, int steps)
    {
        // Turning is refused while counting down.
        if (Running || steps == 0)
        {
            return;
        }
        // Rounded up so 59.2 seconds left reads as 60.
        var seconds = (int)Math.Ceiling(Remaining(now()));
        // The digit of this unit: with 60-second units and range 60, 3725 seconds gives 2.
        var at = seconds / unitSeconds % range;
        var moved = ((at + steps) % range + range) % range; // floored modulo: stepping back wraps around
        // Only that unit changes: minutes 2 stepped back 3 give 59, so 3725 becomes 7265.
        Set(seconds + (moved - at) * unitSeconds);
    }
}
