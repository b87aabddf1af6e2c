namespace Needle.Wallpapers;

/// <summary>
/// Where wallpaper pictures come from. Platform bindings implement it.
/// </summary>
public interface IWallpaperFiles
{
    /// <summary>
    /// What is on disk, ordered.
    /// </summary>
    Task<WallpaperCatalog> CatalogAsync(CancellationToken cancel = default);

    /// <summary>
    /// The file for one entry, fetched when something still outside has to become a picture.
    /// </summary>
    Task<string> FileAsync(string kind, string id, CancellationToken cancel = default);

    /// <summary>
    /// The library, for the Open library action.
    /// </summary>
    string Library { get; }
}
