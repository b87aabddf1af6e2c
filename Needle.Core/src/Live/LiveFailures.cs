namespace Needle.Live;

// A scene that rebuilds its graph away to nothing (a DXGI drop the device retry cannot save) comes back after a
// moment, rebuilt. Three rebuilds inside the window is not a flicker — it reads straight through the card, which
// is the whole surface — so from then on the scene board stays, until something deliberately starts it again.
public sealed class LiveFailures
{
    public static readonly TimeSpan Window = TimeSpan.FromHours(1);
    public static readonly TimeSpan Same = TimeSpan.FromSeconds(2);

    public const int Rebuilds = 3;

    private readonly Queue<long> times = new();

    public bool Failed(long nowMs)
    {
        // Once blown, every later failure answers false until a new instance is used.
        if (Blown) return false;
        // one device loss answers from every panel at once; a second callback inside the window is the same
        // failure, not another one
        if (times.Count > 0 && nowMs - times.Last() < Same.TotalMilliseconds) return true;
        times.Enqueue(nowMs);
        while (times.Count > 0 && nowMs - times.Peek() > Window.TotalMilliseconds) times.Dequeue();
        // Up to Rebuilds failures inside the window still rebuild; the fourth blows.
        if (times.Count <= Rebuilds) return true;
        Blown = true;
        return false;
    }

    public bool Blown { get; private set; }
    public int Count => times.Count;
}
