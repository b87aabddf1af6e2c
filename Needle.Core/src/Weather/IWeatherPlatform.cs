namespace Needle.Weather;

/// <summary>
/// Platform location and fetch.
/// </summary>
public interface IWeatherPlatform
{
    /// <summary>
    /// Locate the machine. <see langword="null"/> when the OS will not say.
    /// </summary>
    Task<Place> LocateAsync(CancellationToken cancel);

    /// <summary>
    /// A place by name. <see langword="null"/> when it matches nothing.
    /// </summary>
    Task<Place> GeocodeAsync(string city, CancellationToken cancel);

    /// <summary>
    /// Fetch a URL as text, returning null on failure.
    /// </summary>
    Task<string> GetAsync(Uri url, string userAgent, CancellationToken cancel);
}
