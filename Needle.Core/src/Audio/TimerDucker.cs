namespace Needle.Audio;

/// Owns the timer-ring dip from the moment the ring starts until every 
/// session of ours is back — change 07.
/// 
/// Held here, in the core, because this holds nothing about Windows: it talks to 
/// `IAppMixer` and a `DuckFile`, and a test drives the whole arc with a fake clock.
public sealed class TimerDucker
{
    /// <summary>
    /// About one step per frame at 60 Hz; Step returns this while a fade is still short of its end.
    /// </summary>
    public static readonly TimeSpan StepEvery = TimeSpan.FromMilliseconds(16);

    /// <summary>
    /// Idle means no dip is active; Down and Up are fades, Held waits for holdEnd between them.
    /// </summary>
    private enum Phase { Idle, Down, Held, Up }

    private sealed class Entry(DuckedApp app)
    {
        public readonly DuckedApp App = app;
        /// <summary>
        /// FadeFrom is reset to LastSet whenever a fade starts, so a reversal begins where the
        /// level actually is.
        /// </summary>
        public double FadeFrom = app.Before;   // change 09 — composed, so the fade starts at what the app is, not what it was
        public double LastSet = app.Before;
        /// <summary>
        /// The band of levels this class has written; a read outside it means someone else moved
        /// the session.
        /// </summary>
        public double Lo = app.Before, Hi = app.Before;
        public bool Theirs;                    // changed meanwhile — it's not ours to put back
        public bool Seen = true;               // the session was still there on the last step
    }

    private readonly IAppMixer mixer;
    private readonly DuckFile file;
    private readonly Func<DateTimeOffset> clock;

    private Phase phase = Phase.Idle;
    private List<Entry> entries = [];
    private IReadOnlyList<DuckedApp> carried = [];
    private DateTimeOffset fadeStart, holdEnd;

    public TimerDucker(IAppMixer mixer, DuckFile file, Func<DateTimeOffset> now)
    {
        this.mixer = mixer;
        this.file = file;
        clock = now;
    }

    public bool Ducking => phase != Phase.Idle;

    /// <summary>The ring has sounded. If we're already ducking this is a repeat within the
    /// hold — push the putting-back out. Otherwise note what's playing and then dip.
    /// Returns when to step next, or null when there's nothing to dip.</summary>
    public TimeSpan? Ring(string ownKey, double alarmVolume, TimeSpan hold)
    {
        var t = clock();
        // A repeat ring only extends the hold; an Up fade turns back to Down from the current
        // levels.
        if (phase != Phase.Idle)
        {
            holdEnd = t + hold;
            if (phase == Phase.Up) StartFade(Phase.Down, t);
            return Step();
        }

        // Runs first so any dip left by a crash is put back, and its original level taken, before
        // a new plan.
        var (restored, carry) = RecoverList();
        var plan = TimerDuck.Plan(mixer.Apps, ownKey, alarmVolume).Select(a =>
        {
            var r = restored.FirstOrDefault(r => r.Key == a.Key);
            // A session still dipped from before keeps its saved Before, so the restore goes to
            // the pre-crash level; the dip is 35% of that.
            return r is null ? a : new DuckedApp(a.Key, r.Before, r.Before * 0.35);
        }).ToList();
        if (plan.Count == 0) return null;

        // For a recovered session Lo starts at its dipped level, so reading that level is not
        // mistaken for someone else's change.
        entries = plan.Select(a => new Entry(a) { Lo = restored.Any(r => r.Key == a.Key) ? a.Ducked : a.Before }).ToList();
        carried = carry;
        // Written before any volume moves, so a crash mid-fade can still restore these sessions
        // and the carried ones.
        file.Write([.. carry, .. plan], t);
        holdEnd = t + hold;
        StartFade(Phase.Down, t);
        return Step();
    }

    /// <summary>A ring in another process let go. Sessions that start making sound afterwards
    /// join this fade; ours restore only after every ring that knows about them has
    /// let go too.</summary>
    public TimeSpan? Release()
    {
        if (phase is Phase.Down or Phase.Held) StartFade(Phase.Up, clock());
        return phase != Phase.Idle ? Step() : null;
    }

    /// <summary>One step of the fade. Sessions that changed under us since the last one
    /// are marked theirs and left alone (an app that turns its own sounds down must win);
    /// sessions that went away are simply not written. When the fade completes, either
    /// hold (Down done) or put back and clean the file (Up done).</summary>
    public TimeSpan? Step()
    {
        var t = clock();
        switch (phase)
        {
            case Phase.Idle:
                return null;
            case Phase.Held:
                if (t < holdEnd) return holdEnd - t;
                StartFade(Phase.Up, t);
                break;
        }

        // Fraction of the fade elapsed; it can pass 1, e.g. 1.2 on a late step.
        var p = (t - fadeStart) / TimerDuck.Fade;
        var now = Levels();
        foreach (var e in entries.Where(e => !e.Theirs))
        {
            // A session missing now is skipped but stays ours; Finish keeps unseen ones in the
            // file for later.
            e.Seen = now.TryGetValue(e.App.Key, out var cur);
            if (!e.Seen) continue;
            // Once marked theirs, a session is never written or restored again during this duck.
            if (!TimerDuck.StillOurs(cur!, e.Lo, e.Hi)) { e.Theirs = true; continue; }
            e.LastSet = TimerDuck.Level(e.FadeFrom, phase == Phase.Down ? e.App.Ducked : e.App.Before, p);
            e.Lo = Math.Min(e.Lo, e.LastSet);
            e.Hi = Math.Max(e.Hi, e.LastSet);
            mixer.SetVolume(e.App.Key, e.LastSet);
        }

        // Below 1 the fade continues on the next frame; at 1 or more the phase ends.
        if (p < 1) return StepEvery;
        if (phase == Phase.Down)
        {
            phase = Phase.Held;
            // If the hold already elapsed during the fade, zero asks for an immediate step into
            // Up.
            return holdEnd > t ? holdEnd - t : TimeSpan.Zero;
        }
        Finish();
        return null;
    }

    /// <summary>Shutting down: restore every session of ours right away, whether or not
    /// the fade had finished. Sessions that changed under us are left alone.</summary>
    public void PutBackNow()
    {
        // Nothing is dipped while Idle, so there is nothing to restore or rewrite.
        if (phase == Phase.Idle) return;
        var now = Levels();
        foreach (var e in entries.Where(e => !e.Theirs))
        {
            e.Seen = now.TryGetValue(e.App.Key, out var cur);
            if (e.Seen && TimerDuck.StillOurs(cur!, e.Lo, e.Hi)) mixer.SetVolume(e.App.Key, e.App.Before);
        }
        Finish();
    }

    /// <summary>Bring back after a crash: the file's targets, minus anything the person
    /// may have changed since, then tidy it down to what still needs watching. Also
    /// called when a mixer rebuild fails, so the targets survive.</summary>
    public void Recover() { if (phase == Phase.Idle) RecoverList(); }

    private (IReadOnlyList<DuckedApp> Restored, IReadOnlyList<DuckedApp> Waiting) RecoverList()
    {
        var (list, savedAt) = file.Read();
        // Cleared up front so an empty file leaves Waiting false.
        Waiting = false;
        if (list.Count == 0) return ([], []);
        var (restored, waiting) = TimerDuck.Recover(list, savedAt, clock(), mixer.Apps);
        Waiting = waiting.Count > 0;
        foreach (var a in restored) mixer.SetVolume(a.Key, a.Before);
        // Rewritten only when the list shrank, keeping the original save time for the remaining
        // entries.
        if (restored.Count > 0 || waiting.Count != list.Count) file.Write(waiting, savedAt);
        return (restored, waiting);
    }
    public bool Waiting { get; private set; }

    private void StartFade(Phase to, DateTimeOffset t)
    {
        phase = to;
        fadeStart = t;
        // Every entry is reset, including ones marked theirs, which Step skips anyway.
        foreach (var e in entries) e.FadeFrom = e.LastSet;
    }

    private void Finish()
    {
        phase = Phase.Idle;
        // Keeps the carried entries plus ours that were absent on the last step, so they can be
        // restored when they reappear.
        var keep = carried.Concat(entries.Where(e => !e.Theirs && !e.Seen).Select(e => e.App)).ToList();
        file.Write(keep, clock());
        entries = [];
        carried = [];
        Waiting = keep.Count > 0;
        if (Waiting) RecoverList();   // the mixer may not have seen them yet
    }

    private Dictionary<string, double> Levels()
    {
        // Keys compare by exact ordinal value.
        var levels = new Dictionary<string, double>(StringComparer.Ordinal);
        // A repeated key keeps the last volume listed.
        foreach (var a in mixer.Apps) levels[a.Key] = a.Volume;
        return levels;
    }
}
