namespace Needle.Ipc;

/// A helper's unsent messages, kept through a pipe that drops.
///
/// From Soft on, earlier lines carrying the same key go so the newer one takes their place. At Hard a new
/// line is refused instead, so a helper that never gets read cannot grow forever. Refusing keeps what was
/// queued.
public sealed class Outbox
{
    /// <summary>
    /// Soft: from 16 lines on, a new replaceable line pushes out older ones with its key. Hard: at
    /// 256 lines nothing more is taken.
    /// </summary>
    public const int Soft = 16, Hard = 256;

    public readonly record struct Line(string Text, string? Replaceable);

    private readonly LinkedList<Line> lines = new();

    public int Count => lines.Count;

    /// Lines thrown away since last asked (TakeDropped).
    public int Dropped { get; private set; }

    public bool Add(Line line)
    {
        // Below Soft, lines with the same key pile up; the replacing only starts once the box has
        // filled to Soft.
        if (lines.Count >= Soft && line.Replaceable is { } key)
            for (var node = lines.First; node != null;)
            {
                var next = node.Next;
                if (node.Value.Replaceable == key) { lines.Remove(node); Dropped++; }
                node = next;
            }

        // The replacing above may have brought Count back under Hard, so it is checked after it.
        if (lines.Count >= Hard)
        {
            Dropped++;
            return false;
        }

        lines.AddLast(line);
        return true;
    }

    public bool TryTake(out Line line)
    {
        var first = lines.First;
        if (first == null) { line = default; return false; }

        lines.RemoveFirst();
        line = first.Value;
        return true;
    }

    /// How many lines were thrown away since last asked.
    public int TakeDropped() { var n = Dropped; Dropped = 0; return n; }

    public void Clear() { lines.Clear(); Dropped = 0; }
}
