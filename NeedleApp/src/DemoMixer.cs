using Needle.Audio;

namespace Needle.App;

/// <summary>
/// The Apps page's <see cref="IAppMixer"/> under <c>--demo</c>: a fixed set of apps held
/// in memory, whose volume, mute and output the page can change.
/// </summary>
internal sealed class DemoMixer : IAppMixer
{
    /// <summary>
    /// Discord alone starts routed to a demo output; the rest follow the default.
    /// </summary>
    private readonly List<AppAudio> apps =
    [
        new("demo:spotify", "Spotify", null, 0.80, false, null, true),
        new("demo:chrome", "Google Chrome", null, 0.55, false, null, true),
        new("demo:discord", "Discord", null, 0.70, false, "demo:headphones", false),
        new("demo:system", "System Sounds", null, 1.0, false, null, false),
    ];
    public IReadOnlyList<AppAudio> Apps => apps;
    public event Action? AppsChanged;
    public bool PerAppOutputSupported => true;

    private void Edit(string key, Func<AppAudio, AppAudio> change)
    {
        var i = apps.FindIndex(a => a.Key == key);
        if (i < 0)
            return;
        apps[i] = change(apps[i]);
        AppsChanged?.Invoke();
    }

    public void SetVolume(string key, double level) =>
        Edit(key, a => a with { Volume = Math.Clamp(level, 0, 1) });

    public void SetMuted(string key, bool muted) =>
        Edit(key, a => a with { Muted = muted });

    public void SetOutput(string key, string? outputId) =>
        Edit(key, a => a with { OutputId = outputId });

    /// <summary>
    /// Every process maps to the same demo app, whatever id is asked for.
    /// </summary>
    public string? KeyForProcess(int processId) => "demo:chrome";

    // The demo's meters move: each app's meter follows its own frequency so the bars
    // never answer together.
    private int beat;

    public IReadOnlyDictionary<string, double> ReadPeaks()
    {
        // Each read moves the beat one step; the master meter reuses the beat without moving it.
        beat++;
        return new Dictionary<string, double>
        {
            ["demo:spotify"] = 0.35 + 0.3 * Math.Abs(Math.Sin(beat * 0.31)),
            ["demo:chrome"] = 0.20 + 0.15 * Math.Abs(Math.Sin(beat * 0.47)),
        };
    }

    public double ReadMasterPeak() => 0.4 + 0.25 * Math.Abs(Math.Sin(beat * 0.31));

    public void Dispose() { }
}
