namespace Needle.Platform.Display;

public sealed partial class SystemBrightness
{
    /// <summary>The first DDC/CI monitor's level (the primary's when it has one) as 0..1; null when no monitor answers.</summary>
    static double? ReadDdc() => DdcMonitors() is [var (min, current, max), ..]
        ? Math.Clamp((double)(current - min) / (max - min), 0, 1)
        : null;
}
