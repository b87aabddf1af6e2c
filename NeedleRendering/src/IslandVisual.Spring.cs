using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.System;
using Windows.UI.Composition;
using Windows.UI.Composition.Interactions;
using Needle.Animation;
using Needle.Island;

namespace Needle.Rendering;

// The part of IslandVisual covering Set/Animate and its work loop.
public sealed partial class IslandVisual
{
    /// Jump the named numbers to `targets`, dropping any movement queued or
    /// running for them.
    public void Set(IReadOnlyDictionary<string, double> targets)
    {
        // Each name is declared first, so a name never seen before starts at its target and needs
        // no separate Define call.
        foreach (var (name, target) in targets)
        {
            Define(name, target);
            // This drops any queued movement, so a Flush already on the dispatcher cannot restart
            // a spring this call just jumped past.
            pending.Remove(name);
            values[name].Set(target);

            // The running keyframe animation is stopped before the value is written. Otherwise the
            // animation would keep driving the property and the new value would not show.
            p.StopAnimation(name);
            p.InsertScalar(name, (float)target);
        }
        Publish();
    }

    /// Ease the named numbers to `targets` with `spring`. The movement is queued
    /// on the dispatcher and started there; the settle time is returned at once.
    public double Animate(IReadOnlyDictionary<string, double> targets, Spring spring, double now)
    {
        if (queue is null)
        {
            // no dispatcher on this thread: start at once
            return Start(targets.Select(t => (t.Key, t.Value, spring)).ToList(), now);
        }

        long askedAt = Stopwatch.GetTimestamp();
        double settle = 0;
        foreach (var (name, target) in targets)
        {
            Define(name, target);
            var value = values[name];
            // The test is written as `!(Remaining <= 0)` rather than `Remaining > 0`, so a NaN
            // remaining time still counts as moving. A name already pending is re-queued even at
            // its target, so the latest request wins.
            if (value.Target != target || !(value.Remaining(now) <= 0) || pending.ContainsKey(name))
            {
                pending[name] = (target, spring);
                double gap = value.Value(now) - target;
                double speed = value.Velocity(now);
                // The returned estimate uses where the value is at `now`. Flush later starts from
                // a slightly later time, so this is an estimate and not the exact settle time.
                settle = Math.Max(settle, gap == 0 && speed == 0 ? 0 : spring.SettleTime(gap, speed));
            }
        }
        // Only one Flush is queued at a time. Further calls before it runs just overwrite entries
        // in `pending`.
        if (pending.Count > 0 && !flushQueued)
        {
            flushQueued = true;
            // `askedNow` and `askedAt` are kept from the first request in a batch. Flush adds the
            // elapsed Stopwatch time to them, so the springs start from when they were asked for,
            // not from when the dispatcher got round to them.
            askedNow = now;
            this.askedAt = askedAt;
            // a dispatcher that's already gone away is the same as one that never ran it
            if (!queue!.TryEnqueue(
                    DispatcherQueuePriority.High,
                    Flush))
            {
                Flush();
            }
        }
        return settle;
    }

    // The movements asked for since the last queued one ran, as one Start,
    // timed from when they were asked for.
    private void Flush()
    {
        flushQueued = false;
        if (pending.Count == 0)
        {
            return;
        }
        // Example: asked at now = 10.000 s and run 4 ms later gives psecs = 10.004.
        double psecs = askedNow + (double)(Stopwatch.GetTimestamp() - askedAt) / Stopwatch.Frequency;
        var springs = pending.Select(kv => (kv.Key, kv.Value.target, kv.Value.spring)).ToList();
        pending.Clear();
        try
        {
            Start(springs, psecs);
        }
        // The island may have been disposed while this was queued.
        catch (Exception e) when (e is ObjectDisposedException or System.Runtime.InteropServices.COMException)
        {
            Diagnostics.Log.Warn("island: a spring started after the island went: " + e.Message);
        }
    }

    private double Start(List<(string name, double target, Spring spring)> springs, double now)
    {
        LastStart = now;

        double settle = 0;
        foreach (var (name, target, spring) in springs)
        {
            Define(name, target);

            var value = values[name];
            // A value already at rest on its target gets no new animation, so repeated identical
            // requests leave the compositor alone.
            if (value.Target == target && value.Remaining(now) <= 0)
            {
                continue;
            }

            value.Retarget(target, spring, now);
            double dur = value.Remaining(now);

            settle = Math.Max(settle, dur);
            // A zero-length spring can't become a keyframe animation with zero duration, so the
            // target is written directly.
            if (dur <= 0)
            {
                p.StopAnimation(name);
                p.InsertScalar(name, (float)target);
                continue;
            }

            // This samples the spring at 120 per second between linear keyframes, with at least 2
            // and at most 480. Example: a 0.5 s settle gives 60 keyframes. Anything longer than 4
            // s is stretched over 480 keyframes.
            int n  = Math.Clamp((int)Math.Ceiling(dur * 120), 2, 480);
            var km = c.CreateScalarKeyFrameAnimation();
            var ef = c.CreateLinearEasingFunction();
            for (int i = 0; i <= n; i++)
            {
                km.InsertKeyFrame(
                    i / (float)n,
                    (float)value.Value(now + dur * i / n),
                    ef);
            }
            km.Duration = TimeSpan.FromSeconds(dur);

            p.StartAnimation(name, km);
        }

        // One clock for the whole batch.
        clock = now - (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
        Publish();
        return settle;
    }
}
