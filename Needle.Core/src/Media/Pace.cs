namespace Needle.Media;

/// <summary> Asks nothing of something more than <see cref="count"/> times in <see cref="per"/>. </summary>
public sealed class Pace(int count, TimeSpan per) {

    /// <summary> What is asked of, most times ever. </summary>
    int count = count;

    /// <summary> What <see cref="count"/> is asked of, in. </summary>
    TimeSpan per = per;

    /// <summary> When the Asks still to answer for were made. </summary>
    readonly Queue<DateTimeOffset> asked = new();

    /// <summary> Marks a time the thing being asked of is being asked of. </summary>
    /// <returns> How much longer there's to wait before it — nothing at all, when there's nothing to wait for. </returns>
    public TimeSpan Take(DateTimeOffset now) {
        lock (asked) {
            // Drops every Ask a full per old, so the queue only holds ones still counting against
            // the limit.
            while (asked.Count > 0 && now - asked.Peek() >= per)
                asked.Dequeue(); // long enough ago for a window of its own to no longer reach it

            // A granted Ask is recorded; a refused one never is, so waiting callers must call
            // again.
            if (asked.Count < count) {
                asked.Enqueue(now);
                return TimeSpan.Zero;
            }

            // A full window's wait is measured from the oldest Ask kept; with count 3 and per 10s,
            // Asks at 0s, 2s, 5s and now at 4s give 0+10-4 = 6s.
            TimeSpan wait = asked.Peek() + per - now; // the instant the window of the longest-ago Ask reaches
            return wait > TimeSpan.Zero ? wait : TimeSpan.FromMilliseconds(1); // never zero
        }
    }
}
