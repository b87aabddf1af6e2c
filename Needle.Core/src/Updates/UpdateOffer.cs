namespace Needle.Updates;

/// <summary>
/// When updates are looked for and when one found is offered by itself: a day between looks, a
/// quarter hour while the site can't be reached, and "later" holds the offer back until the next
/// start or a day.
/// </summary>
public sealed class UpdateOffer
{
    /// <summary>The first look after start.</summary>
    public static readonly TimeSpan StartDelay = TimeSpan.FromMinutes(1);

    /// <summary>Between looks, and how long "later" holds the offer back.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromHours(24);

    /// <summary>Between looks while the site can't be reached.</summary>
    public static readonly TimeSpan Soon = TimeSpan.FromMinutes(15);

    /// <summary>An update the site hasn't answered about for this long is forgotten.</summary>
    public static readonly TimeSpan Stale = TimeSpan.FromDays(14);

    /// <summary>Settings keys no longer used, removed at start.</summary>
    public static readonly IReadOnlyList<string> Retired = [];

    private DateTimeOffset? later;

    /// <summary>The phases in which a release is on offer.</summary>
    public static bool Offered(string phase) => phase is "available" or "failed" or "downloading" or "installing";

    public static bool Forgotten(bool unreachable, DateTimeOffset? lastChecked, DateTimeOffset now) =>
        unreachable && lastChecked is { } at && now - at >= Stale;

    /// <summary>The pause to the next look, and whether it is the short one.</summary>
    public static (TimeSpan Next, bool Soon) Next(bool unreachable, bool known, bool soon) =>
        unreachable ? (Soon, true) : (Every, false);

    /// <summary>The phase a failed check settles in, and whether the failure is shown: only a check the user asked for says it.</summary>
    public static (string Settled, bool Failed) AfterFailedCheck(string before, bool asked) =>
        asked ? ("failed", true) : (before == "checking" ? "idle" : before, false);

    /// <summary>The version found by an earlier run when it is still newer than this one.</summary>
    public static string? Known(string? found, string current) =>
        !string.IsNullOrWhiteSpace(found) && NeedleRelease.Compare(found, current) > 0 ? found : null;

    /// <summary>Whether a failed download never reached the site: nothing answered and nothing came.</summary>
    public static bool NotReached(bool reached, long received, Exception error) =>
        !reached && received == 0 && error is HttpRequestException or IOException or TimeoutException or OperationCanceledException;

    /// <summary>Room for the package and its unpacked copy, with some to spare.</summary>
    public static long SpaceNeeded(long size) => 2 * Math.Max(size, 0) + (200L << 20);

    public static string Size(long bytes) => $"{Math.Ceiling(bytes / 1048576.0):0} MB";

    /// <summary>A found release shows by itself when it is on offer, the site answered lately, and "later" isn't holding it.</summary>
    public bool ShowsByItself(OfferMoment moment, DateTimeOffset now, string phase, bool known, DateTimeOffset? lastChecked, bool unreachable) =>
        known && phase == "available" && !unreachable
        && lastChecked is { } at && now - at < Stale
        && (moment is OfferMoment.Asked or OfferMoment.Ready || later is not { } put || now - put >= Every);

    /// <summary>The offer was put off.</summary>
    public void Later(DateTimeOffset now) => later = now;
}
