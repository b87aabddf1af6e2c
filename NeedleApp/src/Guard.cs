using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Needle.Diagnostics;

namespace Needle.App;

/// <summary>
/// Keeps a failure in guarded work from unwinding into the message pump.
/// The first few failures of each kind are logged in full; after that, it counts.
/// </summary>
internal static class Guard
{
    static readonly Dictionary<string, int> failures = new();
    const int SaidInFull = 3, ThenEvery = 100;

    /// <summary>Returns whether the work ran.</summary>
    public static bool Run(string what, Action action)
    {
        // The time the work took is reported to the stall watch.
        var began = UiStalls.Begin();
        try { action(); return true; }
        catch (Exception e) { Failed(what, e); return false; }
        finally { UiStalls.End(began, what); }
    }

    /// <summary>
    /// Contained around awaited work too: a failure while starting the work and
    /// one arriving later through the await are both logged and swallowed.
    /// </summary>
    public static Task RunAsync(string what, Func<Task> work)
    {
        var began = UiStalls.Begin();
        // work() runs inside the try, so an exception thrown before its first await is caught
        // here. A failure that comes later goes through Awaited.
        try { return Awaited(what, work()); }
        catch (Exception e) { Failed(what, e); return Task.CompletedTask; }
        finally { UiStalls.End(began, what); }
    }

    static async Task Awaited(string what, Task task)
    {
        try { await task; }
        catch (Exception e) { Failed(what, e); }
    }

    static void Failed(string what, Exception e)
    {
        // Keyed by the place, the exception type and the first stack frame, so the
        // same break in the same place is counted together.
        var key = $"{what}|{e.GetType().Name}|{e.StackTrace?.Split('\n').FirstOrDefault()}";
        int n;
        // The count is written under the lock and copied into n while the lock is held, so a check
        // made later cannot see a count from another thread.
        lock (failures) failures[key] = n = failures.GetValueOrDefault(key) + 1;
        // The first three failures are logged, then every hundredth one. Failures 4 to 99 are only
        // counted, 100 is logged, then 200, and so on.
        if (n > SaidInFull && n % ThenEvery != 0) return;
        Log.Error(what + " (carried on" + (n > SaidInFull ? $", {n} times now" : "") + ")", e);
        if (e.StackTrace != null)
            Log.Info(string.Join(" | ", e.StackTrace.Split('\n').Take(4).Select(l => l.Trim())));
    }

}
