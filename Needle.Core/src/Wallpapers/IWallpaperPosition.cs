namespace Needle.Wallpapers;

/// <summary>
/// Where we read and write the desktop's picture position. Platform bindings implement it.
/// </summary>
public interface IWallpaperPosition
{
    /// <summary>
    /// The position, defaulting to <see cref="WallpaperPosition.Fill"/> when unreadable.
    /// </summary>
    WallpaperPosition Position { get; set; }

    /// <summary>
    /// Whether the desktop is currently showing a picture Windows can place.
    /// </summary>
    bool PlainPicture { get; }
}
