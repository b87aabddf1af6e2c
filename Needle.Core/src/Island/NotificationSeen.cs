namespace Needle.Island;

// Remembers which notifications have already been seen.
public sealed class NotificationSeen
{
	public static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(30);

    HashSet<uint>? seen;

    public bool Noted => seen is not null;

    // The recent identifiers not seen before, remembering all of them from now on.
    public IReadOnlyList<uint> Fresh(IReadOnlyCollection<(uint Id, DateTimeOffset Shown)> center, DateTimeOffset now)
    {
        var before = seen;
        // Replaces the memory with exactly what the center holds now, so removed ids are
        // forgotten.
        seen = center.Select(new Func<(uint Id, DateTimeOffset Shown), uint>(n => n.Id)).ToHashSet();

        // The first call only learns the current set and reports nothing.
        return before is null
            ? []
            : [.. center.Where(n => !before.Contains(n.Id) && now - n.Shown <= MaxAge).Select(new Func<(uint Id, DateTimeOffset Shown), uint>(n => n.Id))];
    }
}
