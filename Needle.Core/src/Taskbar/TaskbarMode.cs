namespace Needle.Taskbar;

/// <summary>
/// The look Needle paints the taskbar with.
/// </summary>
public enum TaskbarMode
{
    /// <summary>The system's own.</summary>
    Normal,

    /// <summary>A solid colour.</summary>
    Opaque,

    /// <summary>Clear.</summary>
    Clear,

    /// <summary>Blur.</summary>
    Blur,

    /// <summary>Acrylic.</summary>
    Acrylic,

    /// <summary>Following the album.</summary>
    Album,

    /// <summary>Taking the beat.</summary>
    Beat,
}
