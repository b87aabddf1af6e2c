namespace Needle.Weather;

/// <summary>
/// Where the weather is.
/// </summary>
public enum WeatherStatus
{
    /// <summary>Not started, or the visual is not Weather.</summary>
    Idle,

    /// <summary>Finding where we are.</summary>
    Locating,

    /// <summary>Needs a location.</summary>
    NoLocation,

    /// <summary>Asking Open-Meteo.</summary>
    Loading,

    /// <summary>Has data.</summary>
    Ready,

    /// <summary>Could not get data.</summary>
    Failed,
}
