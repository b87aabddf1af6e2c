using Needle.Audio;

namespace Needle.App;

/// <summary>
/// The audio outputs under <c>--demo</c>: a volume, a mute and a default output held
/// in memory, with no device behind them.
/// </summary>
internal sealed class DemoOutputs : IAudioOutputs
{
    private readonly List<OutputDevice> outputs = [];
    public IReadOnlyList<OutputDevice> Outputs => outputs;
    public string? DefaultId { get; private set; }
    public double Volume { get; private set; }
    public bool Muted { get; private set; }

    public event Action? OutputsChanged;
    public event Action<double, bool, bool>? VolumeChanged;

    public void SetDefault(string? id)
    {
        DefaultId = id;
        OutputsChanged?.Invoke();
    }

    public void SetVolume(double level)
    {
        Volume = Math.Clamp(level, 0, 1);
        // The volume is clamped to 0 to 1 before it is stored and reported.
        VolumeChanged?.Invoke(Volume, Muted, true);
    }

    public void SetMuted(bool muted)
    {
        Muted = muted;
        VolumeChanged?.Invoke(Volume, Muted, true);
    }

    public void Dispose() { }
}
