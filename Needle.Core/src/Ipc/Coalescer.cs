namespace Needle.Ipc;

/// Turns a burst of changes into one pass per interval, keeping only the latest message per key. Held
/// messages go out in the order their keys were first held. A key arriving again before its turn keeps
/// its place and takes the newer value.
public sealed class Coalescer<T>
{
    /// <summary>
    /// About 33 ms, integer division, so roughly 30 passes a second per key.
    /// </summary>
    public const int IntervalMs = 1000 / 30;

    private readonly Dictionary<string, long> sentAt = [];
    private readonly List<(string Key, T Item)> held = [];

    public bool Holding => held.Count > 0;

    /// The messages to do now: this one if its turn is due, and with it anything that came before.
    public IReadOnlyList<T> Offer(string key, T item, long nowMs)
    {
        var waiting = held.FindIndex(h => h.Key == key);
        // Already held: replace in place, so the key keeps its spot in the send order.
        if (waiting >= 0) { held[waiting] = (key, item); return []; }
        if (sentAt.TryGetValue(key, out var last) && nowMs - last < IntervalMs) { held.Add((key, item)); return []; }

        // Anything held goes out before this item, so sending it now does not overtake earlier
        // keys.
        var ahead = Flush(nowMs);
        sentAt[key] = nowMs;
        return [.. ahead, item];
    }

    /// Everything held, in order.
    public IReadOnlyList<T> Flush(long nowMs)
    {
        if (held.Count == 0) return [];
        var all = held.Select(h => h.Item).ToList();
        // Flushed keys count as just sent, so each starts a fresh interval.
        foreach (var h in held) sentAt[h.Key] = nowMs;
        held.Clear();
        return all;
    }

    /// The keys whose turn is up, in order, with their latest values.
    public IReadOnlyList<T> Due(long nowMs)
    {
        if (held.Count == 0) return [];

        List<T> due = [];
        var i = 0;
        while (i < held.Count)
        {
            var (key, item) = held[i];
            // A key with no send time is always due.
            if (!sentAt.TryGetValue(key, out var last) || nowMs - last >= IntervalMs)
            {
                due.Add(item);
                sentAt[key] = nowMs;
                held.RemoveAt(i);
            }
            else i++;
        }
        return due;
    }
}
