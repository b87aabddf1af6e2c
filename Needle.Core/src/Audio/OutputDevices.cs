namespace Needle.Audio;

/// <summary>
/// Bluetooth is kept apart from Headphones so the page can tell wired from wireless.
/// </summary>
public enum OutputKind { Speakers, Headphones, Bluetooth, Hdmi, DisplayPort, Usb, Other }

/// <summary>What the island's device page needs, and nothing more. Headphones are
/// wired or Bluetooth — HDMI and DisplayPort are a TV or a monitor, and the badge has
/// to say that, because half the time "no headphones" is precisely what you want.</summary>
public interface IAudioOutputs : IDisposable
{
    IReadOnlyList<OutputDevice> Outputs { get; }
    string DefaultId { get; }
    double Volume { get; }
    bool Muted { get; }

    /// Raised on the library's thread — someone changed the device, unplugged one, or
    /// moved the volume with the keyboard or the taskbar.
    event Action? OutputsChanged;
    /// <summary>
    /// Events arrive on the library's thread; handlers have to marshal to the UI themselves.
    /// </summary>
    event Action<double, bool, bool>? VolumeChanged;

    void SetDefault(string id);
    void SetVolume(double level);
    void SetMuted(bool muted);
}
