namespace Needle.Ipc;

/// Lets the app get one appearance's preview without piling up asks for it. It asks only while the
/// preview is seen, and only once a newly wanted size has stayed wanted for a quiet while.
public sealed class PreviewAsker(string kind, string? part)
{
    /// <summary>
    /// Shared by every asker, so no two asks from this process get the same number; Interlocked
    /// keeps that true across threads.
    /// </summary>
    private static long counter;
    private string? wanted;
    private string? asked;
    private long changedAt;
    private bool seen;

    public string Kind { get; } = kind;

    public string? Part { get; } = part;

    /// 0 while nothing is in flight, which is what lets an answer that comes later be told from one that was asked for.
    public long Waiting { get; private set; }

    public void Seen(bool on) => seen = on;

    public bool IsSeen => seen;

    /// Note that a size is still wanted, restarting the quiet wait only when that size changes.
    public void Want(string signature, long now)
    {
        if (signature == wanted) return;
        wanted = signature;
        changedAt = now;
    }

    /// How long until this should ask, or null when it has nothing it wants asked.
    public long? DueIn(long now) => seen && wanted != null && wanted != asked ? Math.Max(0, changedAt + Previews.QuietMs - now) : null;

    /// What to send when its turn is up, or null when it has nothing to ask yet.
    public UiMessage? Ask(long now, int width, int height)
    {
        // DueIn is 0 only once the quiet wait is over; null, when not seen or nothing new is
        // wanted, also returns here.
        if (DueIn(now) != 0) return null;
        // Marks this size asked, so DueIn turns null until another size is wanted or Forget is
        // called.
        asked = wanted;
        Waiting = Interlocked.Increment(ref counter);
        return Previews.Ask(Waiting, Kind, Part, width, height);
    }

    /// Whether this arrived from the latest asking and should be put where this one's bytes are.
    public bool Take(PreviewMessage answer)
    {
        // Kind and Part are checked too, so an answer meant for another asker with the same number
        // is not taken.
        if (Waiting == 0 || answer.Number != Waiting || answer.Kind != Kind || answer.Part != Part) return false;
        Waiting = 0;
        return true;
    }

    /// Drop what was asked, so a part that is drawn again at its old size is asked for again.
    public void Forget() { asked = null; Waiting = 0; }
}
