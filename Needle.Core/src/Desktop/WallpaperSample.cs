namespace Needle.Desktop;

/// <summary>
/// A static wallpaper frame.
/// </summary>
/// <param name="Bgra">Rows of blue, green, red and alpha bytes.</param>
/// <param name="Width">In pixels.</param>
/// <param name="Height">In pixels.</param>
public sealed record WallpaperSample(byte[] Bgra, int Width, int Height)
{
    /// <summary>Whether there is a frame to show.</summary>
    public bool Valid => Width > 0 && Height > 0 && Bgra.Length >= Width * Height * 4;
}
