using System;
using Windows.System;

namespace Needle.App.Lock;

/// <summary>
/// One reusable one-shot timer on a <see cref="DispatcherQueue"/>: each tick stops it and runs the
/// action last handed to <see cref="Once"/>.
/// </summary>
internal sealed class DispatcherQueueTimerHolder {
    private readonly DispatcherQueueTimer timer;
    private Action? next;

    public DispatcherQueueTimerHolder(DispatcherQueue queue) {
        timer = queue.CreateTimer();
        timer.IsRepeating = false;
        // Stopped before anything else so a non-repeating timer can be started again, and next is
        // cleared before the run so an action that calls Once again is kept, not wiped.
        timer.Tick += (_, _) => {
            timer.Stop();
            Action? run = next;
            next = null;
            Guard.Run("needle lock: later", () => { run?.Invoke(); });
        };
    }

    /// <summary>Runs <paramref name="action"/> once, <paramref name="after"/> from now, in place of
    /// any action still waiting.</summary>
    public void Once(TimeSpan after, Action action) {
        // Setting next replaces any waiting action, so only the latest one runs.
        next = action;
        timer.Stop();
        timer.Interval = after;
        timer.Start();
    }

    public void Stop() {
        timer.Stop();
        next = null;
    }
}
