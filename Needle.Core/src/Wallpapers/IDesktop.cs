namespace Needle.Wallpapers;

/// <summary>
/// The desktop's wallpaper services. Platform bindings implement it.
/// </summary>
public interface IDesktop
{
    /// <summary>
    /// Current monitors in the order the service lists them. Empty when there is no service.
    /// </summary>
    IReadOnlyList<string> Monitors { get; }

    /// <summary>
    /// Current wallpaper for one monitor, empty when there is no service.
    /// </summary>
    string Wallpaper(string monitor = null);

    /// <summary>
    /// Ask the service to show <paramref name="file"/> on <paramref name="monitor"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException">When the service reports failure.</exception>
    void Set(string file, string monitor = null);

    /// <summary>
    /// The last file recorded.
    /// </summary>
    string Recorded { get; }
}
