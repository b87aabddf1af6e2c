namespace Needle.App.Lock;

/// <summary>When the idle lock next looks at the input's idle time.</summary>
internal static class IdleSchedule
{
    /// <summary>
    /// The wait until <paramref name="idle"/> reaches <paramref name="limit"/>; null when it
    /// already has, so the caller checks again at once.
    /// </summary>
    public static TimeSpan? Next(TimeSpan idle, TimeSpan limit) => idle < limit ? limit - idle : null;
}
