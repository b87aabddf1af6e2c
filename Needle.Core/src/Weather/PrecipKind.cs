namespace Needle.Weather;

/// <summary>
/// What is falling, as far as the desktop player cares.
/// </summary>
public enum PrecipKind
{
    /// <summary>Nothing.</summary>
    None,

    /// <summary>Rain.</summary>
    Rain,

    /// <summary>Snow.</summary>
    Snow,

    /// <summary>Sleet or hail.</summary>
    Sleet,
}
