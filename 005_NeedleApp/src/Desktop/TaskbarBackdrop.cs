using Needle.Desktop;
using Needle.Live;

namespace Needle.App.Desktop;

/// <summary>What the taskbar sits over when a desktop scene is up: how bright the scene's bottom is (0 black, 1 white),
/// which picks the bar's light or dark look.</summary>
internal static class TaskbarBackdrop
{
    /// <summary>The still scenes' backdrop at the bottom: the cover blurred under a 52% black veil, or the plain dark
    /// base without one.</summary>
    private const double StillLuma = 0.1;

    /// <summary>The bottom's brightness for the style and the live picture being drawn; null while a live style draws
    /// nothing yet, so the wallpaper's own reading stands.</summary>
    public static double? Scene(DesktopStyle style, LiveSceneKind? drawing) => style switch
    {
        DesktopStyle.Live => drawing is { } kind ? LiveCatalog.BottomLuma(kind) : null,
        _ => StillLuma,
    };
}
