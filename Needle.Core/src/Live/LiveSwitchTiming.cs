using System.Globalization;

namespace Needle.Live;

/// <summary>
/// Where the live wallpaper's switch stood, as timer stamps, so a report can say
/// how long it took and not merely that it happened. <see cref="Asked"/> is when
/// the switch began; <see cref="Began"/> is when the scene's making began;
/// <see cref="Made"/> is when it was made; <see cref="Shaders"/> is how long the
/// shader work cost. A stamp of <c>0</c> means it did not happen, and
/// <see cref="Ms"/> then reports 0 rather than a wild delta.
/// </summary>
public readonly record struct LiveSwitchTiming(
    string Scene, string Stage, bool First,
    long Asked, long Began, long Made, long Shaders)
{
    /// <summary>The settled switch, and the moment its first frame was presented.</summary>
    public string Line(long presented, long frequency, bool lost = false) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{MadeIn(frequency)}, its first frame presented at +" +
            $"{Ms(Asked, presented, frequency)} ms after {Since}" +
            $"{(lost ? " (the device was lost at it)" : "")}");

    /// <summary>
    /// The device was lost after the scene was made, before its first frame was
    /// presented: the line says how long after the switch that happened.
    /// </summary>
    public string LostLine(long lost, long frequency) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{MadeIn(frequency)}, the device was lost at +{Ms(Asked, lost, frequency)} ms " +
            $"after {Since}, before its first frame was presented");

    /// <summary>
    /// This is the shared opening of the settled and lost-after-making lines. Each interval in it
    /// falls to 0 independently when its stamps are missing.
    /// </summary>
    private string MadeIn(long frequency) =>
        string.Create(CultureInfo.InvariantCulture,
            $"live wallpaper timing: {Scene}{(Stage is { Length: > 0 } ? $" on {Stage}" : "")}" +
            $" made in {Ms(Began, Made, frequency)} ms " +
            $"(shaders {Ms(0, Shaders, frequency)} ms) from +{Ms(Asked, Began, frequency)} ms");

    /// <summary>What the switch is measured from: the stage's start or the switch itself.</summary>
    private string Since => First ? "the stage started" : "the switch";

    /// <summary>The line for a device lost while the scene was still being made.</summary>
    public static string LostMaking(string scene, string stage, bool first,
        long asked, long lost, long frequency) =>
        string.Create(CultureInfo.InvariantCulture,
            $"live wallpaper timing: {scene}{(stage is { Length: > 0 } ? $" on {stage}" : "")}" +
            $", the device was lost at +{Ms(asked, lost, frequency)} ms " +
            $"after {(first ? "the stage started" : "the switch")}, while the scene was being made");

    /// <summary>The interval in milliseconds, rounded off the timer's own clock; 0 when a stamp never happened.</summary>
    public static long Ms(long from, long to, long frequency) =>
        frequency > 0 && to > from
            ? (long)Math.Round((to - from) * 1000.0 / frequency)
            : 0;
}
