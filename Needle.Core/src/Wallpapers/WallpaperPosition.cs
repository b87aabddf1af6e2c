namespace Needle.Wallpapers;

/// <summary>
/// The desktop's picture position.
/// </summary>
public enum WallpaperPosition
{
    /// <summary>Centred.</summary>
    Center = 0,

    /// <summary>Repeated.</summary>
    Tile = 1,

    /// <summary>Stretched to fill.</summary>
    Stretch = 2,

    /// <summary>Fitted inside.</summary>
    Fit = 3,

    /// <summary>Filled, cut to fit.</summary>
    Fill = 4,

    /// <summary>Spanning monitors.</summary>
    Span = 5,
}
