namespace Needle.Wallpapers;

/// <summary>
/// Where the span state is kept between runs. Platform bindings implement it.
/// </summary>
public interface ISpanMemory
{
    /// <summary>
    /// The position that was in use before the first span, or <see langword="null"/>.
    /// </summary>
    WallpaperPosition? Before { get; set; }

    /// <summary>
    /// The pictures placed per monitor, with the digest each one was set to.
    /// </summary>
    SpanPictures Pictures { get; set; }
}
