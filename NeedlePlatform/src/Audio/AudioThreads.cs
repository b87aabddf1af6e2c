using System.Runtime.InteropServices;
using Windows.System;

namespace Needle.Platform.Audio;

/// <summary>
/// Moves audio work onto the right thread: <see cref="Post"/> onto the DispatcherQueue it was given,
/// <see cref="Mta"/> onto an MTA thread and waits for it, <see cref="Later"/> onto the thread pool, and
/// <see cref="InTurn"/> after whatever was already asked. The COM errors of an audio object that has gone
/// away are logged, not thrown.
/// </summary>
internal sealed class AudioThreads {
    private static readonly object inTurnGate = new();
    /// <summary>
    /// Each InTurn call chains onto this task, so work runs strictly in the order it was asked.
    /// </summary>
    private static Task inTurnTail = Task.CompletedTask;
    private DispatcherQueue? queue;

    public AudioThreads(DispatcherQueue? queue) {
        this.queue = queue;
    }

    public static AudioThreads ForCurrentThread() {
        DispatcherQueue? queue = null;
        try {
            queue = DispatcherQueue.GetForCurrentThread();
        } catch (Exception) {

        }

        return new(queue);
    }

    /// <summary>Runs on the queue's thread; at once when there is no queue or this already is its thread.</summary>
    public void Post(System.Action action) {
        // HasThreadAccess avoids queueing work that can run at once; a full or shut-down queue
        // drops the action silently, since TryEnqueue's result is ignored.
        if (queue is null || queue.HasThreadAccess) {
            Safe(action);
        } else {
            queue.TryEnqueue(() => Safe(action));
        }
    }

    public static T Mta<T>(System.Func<T> work) {
        // Core Audio objects are used from MTA threads; an STA caller is sent to the thread pool,
        // which is MTA, and blocks until done.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.MTA) {
            return work();
        }

        // GetResult rethrows the original exception rather than an AggregateException.
        return Task.Run(work).GetAwaiter().GetResult();
    }

    public static void Mta(System.Action work) => Mta(() => {
        work();
        return 0;
    });

    public static void Later(System.Action work) {
        Task.Run(() => Safe(work));
    }

    /// <summary>After whatever was already asked, one at a time, on the thread pool.</summary>
    public static void InTurn(System.Action work) {
        lock (inTurnGate) {
            inTurnTail = inTurnTail.ContinueWith(
                _ => {
                    try {
                        Safe(work);
                    } catch (Exception e) {
                        Needle.Diagnostics.Log.Error("audio: a change", e);
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default
            );
        }
    }

    private static void Safe(System.Action action) {
        try {
            action();
        } catch (Exception e) when (e is COMException or InvalidCastException or
                                        InvalidComObjectException or ArgumentException) {
            Needle.Diagnostics.Log.Info("audio: " + e.GetType().Name + " " + e.Message);
        }
    }
}
