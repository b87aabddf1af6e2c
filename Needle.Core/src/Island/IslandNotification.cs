namespace Needle.Island;

/// <summary>One toast: sender as the title, the message as the text, the source app as the eyebrow.</summary>
public sealed record IslandNotification(string AppId, string AppName, string Sender, string Text, uint Id = 0);

/// <summary>The notch's mailbox: one shown at a time, the rest wait. A thread keeps updating in place.</summary>
public sealed class NotificationQueue
{
    public const int MaxWaiting = 3;
    public static readonly TimeSpan ShownFor = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan HoverHold = TimeSpan.FromSeconds(1.5);

    public IslandNotification? Current { get; private set; }
    public int Waiting => waiting.Count;
    readonly List<IslandNotification> waiting = [];

    /// <summary>
    /// App ids match case-insensitively but senders must match exactly, so "Maya" and "maya" are
    /// separate threads.
    /// </summary>
    static bool SameThread(IslandNotification a, IslandNotification b) =>
        string.Equals(a.AppId, b.AppId, StringComparison.OrdinalIgnoreCase) && a.Sender == b.Sender;

    /// <summary>Offer one: if it continues what's already up, replace that (or its queued version). Returns whether to morph or swap.</summary>
    public bool Add(IslandNotification n)
    {
        // An empty slot or an update to the thread on screen replaces Current directly, and true
        // tells the caller to morph in place rather than swap.
        if (Current is null || SameThread(Current, n))
        {
            Current = n;
            return true;
        }
        // A newer message for a queued thread takes that thread's place in line instead of joining
        // the back, so one thread never waits twice.
        var i = waiting.FindIndex(w => SameThread(w, n));
        if (i >= 0) waiting[i] = n; else waiting.Add(n);
        while (waiting.Count > MaxWaiting) waiting.RemoveAt(0);
        return false;
    }

    /// <summary>Take down the one on screen and bring up the next (null when none remain).</summary>
    public IslandNotification? Next()
    {
        // Null when nothing waits, which leaves the queue empty until the next Add.
        Current = waiting.Count > 0 ? waiting[0] : null;
        if (waiting.Count > 0) waiting.RemoveAt(0);
        return Current;
    }

    public void Clear() { waiting.Clear(); Current = null; }
}
