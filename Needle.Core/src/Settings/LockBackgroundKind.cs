namespace Needle.Settings;

/// <summary>
/// What stands behind the logon art.
/// </summary>
public enum LockBackgroundKind
{
    /// <summary>The album sleeve.</summary>
    Cover,

    /// <summary>The screen as was.</summary>
    Desktop,

    /// <summary>A still picture.</summary>
    Picture,

    /// <summary>A Visualiser that waits for the keyboard.</summary>
    Live,
}
