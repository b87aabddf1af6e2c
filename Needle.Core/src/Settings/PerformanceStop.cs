namespace Needle.Settings;

/// <summary>
/// When away from the keyboard, what stops as a step.
/// </summary>
public enum PerformanceStop
{
    /// <summary>Everything, even the smooth pass.</summary>
    Best,

    /// <summary>The smooth pass and Visualiser motion.</summary>
    Balanced,

    /// <summary>Visualiser motion only.</summary>
    Light,
}
