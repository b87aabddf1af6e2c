using Needle.Settings;

namespace Needle.Island;

/// What ticking tasks does: each fades out after a few seconds, then goes. The tick time lives on the
/// task itself.
public static class TaskTicks
{
    /// How long a ticked task stays once ticked.
    public static readonly TimeSpan Linger = TimeSpan.FromSeconds(3);

    /// The ids that are ticked at the moment, for handing to the island.
    public static IReadOnlySet<string> Ticked(IEnumerable<IslandTaskItem> tasks)
    {
        // Set, so the island can ask for one id at a time; the ids are taken to be unique, a
        // second task with the same id adds nothing.
        return tasks.Where(t => t.Ticked != null).Select(t => t.Id).ToHashSet();
    }

    /// The list with this task ticked — or, ticked already, back off and no fading.
    public static List<IslandTaskItem> Toggle(IEnumerable<IslandTaskItem> tasks, string id, DateTimeOffset now)
    {
        // Only the matching item is rebuilt with the flipped tick; the others are passed through
        // as the same objects. An id that matches nothing gives back an equal list.
        return tasks.Select(t => t.Id == id ? new IslandTaskItem { Id = t.Id, Title = t.Title, Ticked = t.Ticked == null ? now : null } : t).ToList();
    }

    /// What is due to go: a tick is due `Linger` after it was set. A clock that ran backwards
    /// counts as due too — better a line gone early than one stuck for as long as the clock stays back.
    public static IReadOnlyList<string> Due(IEnumerable<IslandTaskItem> tasks, DateTimeOffset now)
    {
        return tasks.Where(t => t.Ticked is { } at && (now >= at + Linger || now < at)).Select(t => t.Id).ToList();
    }

    /// How long until the next fading tick goes — the shortest wait, so when it comes round the line
    /// leaves on time while another is still fading. Null when nothing is ticked.
    public static TimeSpan? Wait(IEnumerable<IslandTaskItem> tasks, DateTimeOffset now)
    {
        TimeSpan? wait = default;
        foreach (var t in tasks)
        {
            if (t.Ticked is not { } at) continue;
            // A tick stamped in the future counts as due now, the same rule Due uses, so the wait
            // never outlasts what Due would say.
            var left = now < at ? TimeSpan.Zero : at + Linger - now;
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            if (wait == null || left < wait.Value) wait = left;
        }
        return wait;
    }

    /// The list without the ticked lines named in ids.
    public static List<IslandTaskItem> Without(IEnumerable<IslandTaskItem> tasks, IReadOnlyCollection<string> ids)
    {
        // Only ticked lines are taken out; an unticked line whose id is listed stays, so a line
        // unticked during its fade is kept.
        return tasks.Where(t => t.Ticked == null || !ids.Contains(t.Id)).ToList();
    }

    /// The list with every ticked line left out.
    public static List<IslandTaskItem> Unticked(IEnumerable<IslandTaskItem> tasks) => tasks.Where(t => t.Ticked == null).ToList();
}
