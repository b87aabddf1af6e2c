namespace Needle.Desktop;

/// A counter that turns a risky switch off after it has failed a number of times in a row; a healthy run clears it.
public sealed class HackFuse(int limit, Func<int> read, Action<int> write)
{
    public int Limit { get; } = limit;

    /// <summary>
    /// A negative stored value reads as 0.
    /// </summary>
    public int Count => Math.Max(0, read());

    /// <summary>
    /// A limit of 0 or less is blown from the start.
    /// </summary>
    public bool Blown => Count >= Limit;

    /// Counts one attempt before it is known to have gone right.
    public void Arm() => write(Count + 1);

    /// Marks a healthy run.
    public void Held()
    {
        // Writes only when the count is above 0, so a healthy run with a clear count writes
        // nothing.
        if (Count > 0) write(0);
    }

    /// Zeroes the count.
    public void Reset() => write(0);
}
