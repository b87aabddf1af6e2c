namespace Needle.App.Lock;

/// <summary>
/// Whether a lock or unlock sound may play: one sound for one lock. A Windows lock that comes
/// while Needle Lock (or Windows' screen saver standing in for it) is up, or just as it goes,
/// already had its sound when that lock came.
/// </summary>
internal sealed class LockSoundRule
{
    /// <summary>How soon after Needle Lock went a Windows lock still counts as the same lock.</summary>
    private static readonly TimeSpan SameLock = TimeSpan.FromSeconds(3);

    private bool up;
    private DateTimeOffset goneAt = DateTimeOffset.MinValue;

    /// <summary>Needle Lock came; true where this is a new lock and so gets its sound.</summary>
    public bool NeedleLockShown(DateTimeOffset now)
    {
        if (up) return false;
        up = true;
        return true;
    }

    /// <summary>Needle Lock went; true where the owner let himself in after a lock that was up.</summary>
    public bool NeedleLockGone(bool ownerLetIn, DateTimeOffset now)
    {
        bool was = up;
        up = false;
        goneAt = now;
        return was && ownerLetIn;
    }

    /// <summary>Windows locked; true unless Needle Lock is up or just went for this lock.</summary>
    public bool SessionLocked(DateTimeOffset now) => !up && now - goneAt > SameLock;

    /// <summary>Windows unlocked: the owner let himself in, which always gets its sound.</summary>
    public static bool SessionUnlocked() => true;
}
