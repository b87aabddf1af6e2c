namespace Needle.Island;

// Waits for a quiet gap after the last ring, at most the longest wait after the first,
// and keeps a minimum gap after the previous firing.
public sealed class NotificationBellDebounce
{
	public static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(400);
	public static readonly TimeSpan Longest = TimeSpan.FromSeconds(1.5);
	public static readonly TimeSpan Gap = TimeSpan.FromSeconds(2);
	public static readonly TimeSpan Slack = TimeSpan.FromMilliseconds(20);

	TimeSpan? first, last, fired;

    public TimeSpan? Due
    {
        get
        {
            if (first is not { } began || last is not { } at) return null;
            // Whichever comes first: 400 ms after the last ring or 1.5 s after the first.
            var settled = at + Settle < began + Longest ? at + Settle : began + Longest;
            // Never sooner than 2 s after the previous firing.
            return fired is { } previous && previous + Gap > settled ? previous + Gap : settled;
        }
    }

    // A notification rang; returns when it is due to fire.
    public TimeSpan Rang(TimeSpan now)
    {
        first ??= now;
        last = now;
        // Never null here, since first and last were just set.
        return Due!.Value;
    }

    // Fires once due, clearing whatever was waiting.
    public bool Fire(TimeSpan now)
    {
        // Slack lets a timer that wakes 20 ms early still fire.
        if (Due is not { } due || now + Slack < due)
        {
            return false;
        }
        last = first = null;
        fired = now;
		return true;
    }
}
