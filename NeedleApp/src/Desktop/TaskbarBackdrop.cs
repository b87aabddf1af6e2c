using Needle.Desktop;
using Needle.Live;
using Needle.Lyrics;

namespace Needle.App.Desktop;

/// <summary>What the taskbar sits over when a desktop scene is up: how bright the scene's bottom is (0 black, 1 white),
/// which picks the bar's light or dark look.</summary>
internal static class TaskbarBackdrop
{
    /// <summary>The still scenes' backdrop at the bottom: the cover blurred under a 52% black veil, or the plain dark
    /// base without one.</summary>
    private const double StillLuma = 0.1;

    /// <summary>The bottom's brightness for the style, the live picture being drawn and the words' backdrop; null while a
    /// live style draws nothing yet, so the wallpaper's own reading stands.</summary>
    public static double? Scene(DesktopStyle style, LiveSceneKind? drawing, LyricsBackdrop words) => style switch
    {
        DesktopStyle.Live => drawing is { } kind ? LiveCatalog.BottomLuma(kind) : null,
        // The words stand on their own backdrop: plain white or black (a live one with no live picture is painted black), the cover's and the aura's under the veil.
        DesktopStyle.Words => words switch { LyricsBackdrop.White => 1, LyricsBackdrop.Black or LyricsBackdrop.Live => 0, _ => StillLuma },
        _ => StillLuma,
    };
}
