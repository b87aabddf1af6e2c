namespace Needle.Audio;

/// <summary>The screen's brightness, where the display lets it be read and set.</summary>
public interface IBrightness : IDisposable
{
    /// <summary>
    /// When false, Level and Set are not meant to be relied on.
    /// </summary>
    bool Available { get; }
    double Level { get; }

    event Action<double, bool>? Changed;

    void Set(double level);
}
