namespace Needle.Wallpapers;

/// <summary>
/// Which surface a command or action applies to.
/// </summary>
[Flags]
public enum WallpaperTarget
{
    /// <summary>The desktop.</summary>
    Desktop = 1,

    /// <summary>The lock screen.</summary>
    Lock = 2,

    /// <summary>Both.</summary>
    Both = Desktop | Lock,
}
