namespace Needle.Lock;

/// <summary>
/// The three reading modes the lock screen cycles through: which mode follows
/// from a click and which modes are offered.
/// </summary>
public static class LockModes
{
    /// <summary>
    /// One click through the cover:
    /// Normal -> Cover (Enlarged) -> Lyrics -> Normal.
    /// </summary>
    public static LockMode AfterCoverClick(LockMode mode) => mode switch
    {
        LockMode.Normal => LockMode.Enlarged,
        LockMode.Enlarged => LockMode.Lyrics,
        _ => LockMode.Normal,
    };

    /// <summary>
    /// The mode the keyboard moves to from <paramref name="mode"/> given what
    /// can be shown: the next mode in the cycle whose stage has anything on
    /// it, <c>null</c> when there is no other.
    /// </summary>
    public static LockMode? NextView(LockMode mode, bool hasCover, bool hasWords)
    {
        // The order is the cycle; lookups wrap around with the modulo.
        IEnumerable<LockMode> order = [LockMode.Normal, LockMode.Enlarged, LockMode.Lyrics];
        var modes = order.ToArray();
        // A mode outside the order gives -1, so the search starts from Normal.
        int at = Array.IndexOf(modes, mode);
        for (int step = 1; step < modes.Length; step++)
        {
            var next = modes[(at + step) % modes.Length];
            // Normal needs nothing, so from Enlarged or Lyrics a next mode is always found; null
            // comes only from Normal with neither cover nor words.
            bool has = next switch { LockMode.Enlarged => hasCover, LockMode.Lyrics => hasWords, _ => true };
            if (has) return next;
        }
        return null;
    }

    /// <summary>
    /// Whether the Lyrics mode can be offered: there are lines to show, or
    /// they are still being looked for.
    /// </summary>
    public static bool HasWords(LockLyricsStatus status, int lines)
        => status == LockLyricsStatus.Loading
           || status is LockLyricsStatus.Synced or LockLyricsStatus.Plain && lines > 0;

    /// <summary>
    /// The one-time hint to show for this mode, if not seen yet: the normal
    /// mode names the cover's shortcut, the enlarged cover the words'.
    /// </summary>
    public static string? Hint(LockMode mode, bool coverHintSeen, bool lyricsHintSeen) => mode switch
    {
        LockMode.Normal when !coverHintSeen => "Lock.HintCover",
        LockMode.Enlarged when !lyricsHintSeen => "Lock.HintLyrics",
        _ => null,
    };
}
