using Needle.Audio;

namespace Needle.App;

/// <summary>
/// The demo's <see cref="IBrightness"/>: a level that holds wherever the page put it,
/// for a display that answers leaving it where it was. 60 % to start, so the demo's
/// slider opens somewhere and steps make a visible difference in both directions.
/// </summary>
internal sealed class DemoBrightness : IBrightness
{
    public bool Available => true;
    public double Level { get; private set; } = 0.6;
    /// <summary>
    /// The level only ever changes through Set, so there is nothing to announce and handlers are
    /// dropped.
    /// </summary>
    public event Action<double, bool>? Changed { add { } remove { } }
    public void Set(double level) => Level = Math.Clamp(level, 0, 1);
    public void Dispose() { }
}
