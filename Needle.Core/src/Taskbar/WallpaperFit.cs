namespace Needle.Taskbar;

/// <summary>
/// How a wallpaper is placed on the desktop.
/// </summary>
public enum WallpaperFit
{
    /// <summary>Filled, cut to fit.</summary>
    Fill,

    /// <summary>Fitted inside.</summary>
    Fit,

    /// <summary>Stretched whole.</summary>
    Stretch,

    /// <summary>Kept at its own size, centred.</summary>
    Center,

    /// <summary>Repeated.</summary>
    Tile,

    /// <summary>One picture across every monitor.</summary>
    Span,
}
