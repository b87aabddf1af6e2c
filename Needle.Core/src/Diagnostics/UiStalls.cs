using System.Collections.Concurrent;
using System.Diagnostics;

namespace Needle.Diagnostics;

/// <summary>
/// Logs steps on the watched UI thread that take longer than <see cref="LimitMs"/>.  A step is
/// measured in wall time, minus what the thread spent in modal loops waiting for the user.
/// </summary>
public static class UiStalls
{
    public const double LimitMs = 100;

    private static int watched;
    [ThreadStatic] private static int depth;
    [ThreadStatic] private static (string Name, double Ms)? slowest;

    // What this thread had waited in modal loops when each step began, so a step around a modal
    // loop is measured without the time the user took.
    [ThreadStatic] private static long waited;
    [ThreadStatic] private static long[]? waitedAt;

    /// <summary>
    /// Makes the calling thread the one that is measured.
    /// </summary>
    public static void WatchThisThread() => watched = Environment.CurrentManagedThreadId;

    /// <returns>The start, or 0 where this thread is not watched.</returns>
    public static long Begin()
    {
        // Only the one thread set by WatchThisThread is measured; a start of 0 tells End to do
        // nothing for any other.
        if (watched == 0 || Environment.CurrentManagedThreadId != watched) return 0;

        waitedAt ??= new long[16];
        // The stack of modal totals doubles when steps nest deeper than it holds, so nesting has
        // no fixed limit.
        if (depth == waitedAt.Length) Array.Resize(ref waitedAt, depth * 2);
        // Each Begin pushes the modal total so far; End pops it, so every nonzero Begin needs
        // exactly one End.
        waitedAt[depth++] = waited;
        return Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Runs a loop that waits for the user; on the watched thread, the time it takes is left out
    /// of the steps around it.
    /// </summary>
    public static T Modal<T>(Func<T> loop)
    {
        var start = Stopwatch.GetTimestamp();
        try { return loop(); }
        finally
        {
            // Modal time only counts on the watched thread, where the steps around it are
            // measured.
            if (watched != 0 && Environment.CurrentManagedThreadId == watched)
                waited += Stopwatch.GetTimestamp() - start;
        }
    }

    public static void End(long start, string what) => End(start, static w => w, what);

    /// <param name="describe">Run only for a slow step, so nothing on the fast path formats a string first.</param>
    public static void End<T>(long start, Func<T, string> describe, T arg)
    {
        // A start of 0 came from an unwatched thread and pushed nothing, so the stack must not be
        // popped.
        if (start == 0) return;

        depth--;

        // The wall time of this step, minus the time spent in modal loops inside it
        var through = waited - waitedAt![depth];
        // Moving the end back by the modal time drops it from the step; 300 ms with 250 ms in a
        // dialog gives 50 ms.
        var ms = Stopwatch.GetElapsedTime(start, Stopwatch.GetTimestamp() - through).TotalMilliseconds;

        if (ms < LimitMs)
        {
            // A fast outermost step clears any slow inner step kept for it, so it is not blamed on
            // a later step.
            if (depth == 0) slowest = null;
            return;
        }

        string name;
        // A failing describe must not throw out of End, so the step is logged as "?".
        try { name = describe(arg); } catch (Exception) { name = "?"; }

        // Inside an outer step, the first slow inner step is kept so the outer one can name it
        if (depth > 0)
        {
            slowest ??= (name, ms);
            return;
        }

        var wake = slowest;
        slowest = null;

        // The inner step is blamed only when it differs by name; an outer step of the same name is
        // logged as itself.
        if (wake != null && wake.Value.Name != name)
        {
            // Names the inner slow step, with the total where the outer step took noticeably longer
            Say(wake.Value.Name, wake.Value.Ms, ms - wake.Value.Ms >= 20 ? $" ({ms:F0} ms in all, in {name})" : "");
            return;
        }

        Say(name, ms, "");
    }

    // After the first SaidInFull notes for a name, only every ThenEvery-th one is logged
    private const int SaidInFull = 5;
    private const int ThenEvery = 50;

    private static readonly Dictionary<string, int> said = new(StringComparer.Ordinal);

    private static void Say(string name, double ms, string extra)
    {
        // Counts per name never reset, so with 5 in full and then every 50th, notes 1 to 5, 50,
        // 100 and so on are logged.
        var times = said.GetValueOrDefault(name) + 1;
        said[name] = times;

        if (times > SaidInFull && times % ThenEvery != 0) return;

        Log.Warn($"slow: {name} {ms:F0} ms{extra}{(times > SaidInFull ? $" ({times} times now)" : "")}");
    }

    public static string StepName(object? state)
    {
        if (state is not Delegate d) return "an awaited step";

        // For a generic closure type, its last type argument is taken as the type it belongs to
        var owner = d.Target?.GetType();
        // When the target is a generic type, its last type argument names the step instead.
        var host = owner is { IsGenericType: true } o ? o.GetGenericArguments()[^1] : owner;
        var name = host?.Name ?? d.Method.Name;

        var start = name.IndexOf('<');
        var end = name.IndexOf('>');
        // Keeps only the text between the first '<' and '>', as in "<Load>d__3" giving "Load"; an
        // empty pair leaves the name whole.
        if (start >= 0 && end > start + 1) name = name[(start + 1)..end];

        return $"an awaited step in {(host?.DeclaringType?.Name is { } h ? $"{h}." : "")}{name}";
    }
}
