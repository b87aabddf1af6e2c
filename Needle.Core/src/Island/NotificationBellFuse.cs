/*
 * Counts failures in a row and empty reads within a sliding minute, under one lock; either limit
 * blows the fuse, which then stays blown because nothing here clears it.
 */
namespace Needle.Island;

public sealed class NotificationBellFuse
{
	public const int Limit = 3;

    public const int StormEmpty = 20;

	public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(5);

	static readonly TimeSpan StormWindow = TimeSpan.FromMinutes(1);

	readonly object gate = new();
    readonly Queue<TimeSpan> empty = [];

    int inRow;
    bool blown;

    public bool Blown { get { lock (gate) return blown; } }

    public bool Failed()
    {
        lock (gate)
        {
            // Returns true only on the call that blows it, which is the third failure in a row.
            return !blown && (blown = ++inRow >= Limit);
        }
    }

    public void Worked()
    {
        lock (gate)
        {
            inRow = 0;
        }
    }

    // An empty read; too many of them within a minute blow the fuse.
    public bool Empty(TimeSpan now)
    {
        lock (gate)
        {
            if (blown) return false;

            empty.Enqueue(now);
            while (empty.Count > 0 && now - empty.Peek() > StormWindow)
            {
                empty.Dequeue();
            }
			// The fuse blows at the 21st empty read within one minute.
			return blown = empty.Count > StormEmpty;
        }
    }
}
