namespace Needle.Audio;

/// The part of a mixer that doesn't depend on Windows, so it can run in a test — 
/// everything above it, and the fake device that stands in for Core Audio.
public interface IAppMixer : IDisposable
{
    /// <summary>
    /// Apps and ReadPeaks use the same keys; TimerDucker matches sessions by these keys with
    /// ordinal comparison.
    /// </summary>
    IReadOnlyList<AppAudio> Apps { get; }
    /// Whether each program can be sent to its own device, as the whole thing supports.
    bool PerAppOutputSupported { get; }
    /// Raised on the mixer's own thread when the set of programs making sound changes.
    event Action? AppsChanged;

    /// Try, not Set — the program may have closed since it was read.
    void SetVolume(string key, double level);
    /// <summary>
    /// Like SetVolume, this targets a key that may already be gone.
    /// </summary>
    void SetMuted(string key, bool muted);
    /// Move one program to another device. An empty device takes it off its override.
    void SetOutput(string key, string outputId);

    /// One session, and one endpoint's. The whole reason this is per-app (AppAudio).
    string KeyForProcess(int processId);

    /// What each running program is putting out right now, keyed like Apps (change 09).
    /// Peaks belong in the mixer — they're read from the same session list the levels
    /// are, a second go at it a tenth of a second later would have to reconcile two
    /// answers about what's playing.
    ///
    /// The COMPOSED level, never a raw one: a program whose windows have finished
    /// playing keeps its raw peak alive, which read as "still playing" for minutes
    /// (change 09's testing). And never a stored set by us — before this, stepping a
    /// static track away and back left a quiet piece behind it in the column. A program
    /// mid-fade shows its mid-fade level; one that's gone shows nothing at all.
    IReadOnlyDictionary<string, double> ReadPeaks();

    /// The whole device's output level — the one column an interface whose session
    /// comes and goes has (change 09: per-session peaks are empty between tracks, the
    /// device peak never is while something is playing).
    double ReadMasterPeak();
}
