namespace Needle.Lock;

/// <summary>
/// A lyric line of the current song. <paramref name="Time"/> is in seconds.
/// </summary>
public sealed record LockLyricLine(int Id, double Time, string Text);

/// <summary>
/// The lyrics of the current song and the display options the lock shows them with.
/// </summary>
public interface ILockLyrics
{
    LockLyricsStatus Status { get; }
    IReadOnlyList<LockLyricLine> Lines { get; }
    /// <summary>
    /// Each of these options is read by the lock when it draws; Changed tells it to read them
    /// again.
    /// </summary>
    bool WordStyle { get; }
    bool WhiteBackdrop { get; }
    bool OpenOnLock { get; }
    bool KeepScreenOn { get; }
    event Action Changed;

    /// <summary>
    /// Tells whether the lyrics are being seen by <paramref name="who"/>. Does nothing by default.
    /// </summary>
    void WordsSeen(object who, bool seen) { }
}
