namespace Needle.Settings;

/// <summary>
/// How the settings handle waiting in the background.
/// </summary>
public enum UiTrim
{
    /// <summary>Leave it running.</summary>
    Skip,

    /// <summary>Back a while, then away.</summary>
    Heap,

    /// <summary>Away as soon as hidden.</summary>
    Full,
}
