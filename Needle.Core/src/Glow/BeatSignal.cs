using System.Diagnostics;

namespace Needle.Glow;

/// <summary>
/// The beats the listener hears, for every part that follows them (the glow, the taskbar, live wallpapers,
/// lyrics). Parts say whether they want beats with <see cref="Want"/>; the listener runs while anyone does.
/// </summary>
public static class BeatSignal
{
    /// <summary>Seconds for a beat's level to fall to about a third.</summary>
    const double Fall = 0.2;

    static readonly object gate = new();
    static readonly HashSet<string> wanting = [];
    static double strength;
    static long at;

    /// <summary>A beat, with its strength 0 to 1.</summary>
    public static event Action<double>? Beat;

    /// <summary>Someone started or stopped wanting beats.</summary>
    public static event Action? WantsChanged;

    /// <summary>The clock beats are timed on (Stopwatch ticks).</summary>
    public static long Now => Stopwatch.GetTimestamp();

    /// <summary>Whether any part wants beats.</summary>
    public static bool Wanted { get { lock (gate) return wanting.Count > 0; } }

    /// <summary>The last beat's strength, falling away since it came.</summary>
    public static double LevelNow
    {
        get
        {
            lock (gate)
                return at == 0 ? 0 : strength * Math.Exp(-(double)(Now - at) / Stopwatch.Frequency / Fall);
        }
    }

    /// <summary>Tells of a beat heard at <paramref name="when"/>.</summary>
    public static void Raise(double beat, long when)
    {
        lock (gate) { strength = beat; at = when; }
        Beat?.Invoke(beat);
    }

    /// <summary>Says whether the part named <paramref name="key"/> wants beats.</summary>
    public static void Want(string key, bool on)
    {
        bool changed;
        lock (gate) changed = on ? wanting.Add(key) : wanting.Remove(key);
        if (changed) WantsChanged?.Invoke();
    }
}
