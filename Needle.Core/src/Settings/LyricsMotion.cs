namespace Needle.Settings;

/// <summary>
/// How the lyrics show themselves.
/// </summary>
public enum LyricsMotion
{
    /// <summary>Word by word in time.</summary>
    Words,

    /// <summary>Standing still with the sleeve behind them.</summary>
    Backdrop,

    /// <summary>Standing still over the sleeve.</summary>
    Standing,
}
