using Needle.Desktop;

namespace Needle.App.Preview;

/// <summary>
/// The monitor a still preview is sized to.
/// </summary>
internal sealed record PreviewMonitor(double Width, double Height, SceneRect Work);
