namespace Needle.Updates;

/// <summary>
/// When a notice update may be shown.
/// </summary>
public enum OfferMoment
{
    /// <summary>Quietly, at start.</summary>
    Start,

    /// <summary>Quietly, on a timer while running.</summary>
    Tick,

    /// <summary>From an explicit, user-initiated check.</summary>
    Asked,

    /// <summary>Through a running process's update protocol.</summary>
    Ready,
}
