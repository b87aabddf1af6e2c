using System.Globalization;

namespace Needle.Licensing;

/// <summary>
/// The trial banner's state and countdown text.
/// </summary>
public static class TrialBanner
{
    // Added to every sleep so a wake lands just past the boundary it waited for.
    private static readonly TimeSpan Hair = TimeSpan.FromMilliseconds(15);

    /// <summary>
    /// A "trial" status whose end has passed shows Over before the status itself turns to
    /// "trialOver".
    /// </summary>
    public static TrialBannerKind Which(Needle.Ipc.LicenceState? licence, DateTimeOffset now) =>
        licence?.Status switch
        {
            "trial" => licence.TrialEndsMs is { } ms && now.ToUnixTimeMilliseconds() >= ms
                ? TrialBannerKind.Over : TrialBannerKind.Trial,
            "trialOver" => TrialBannerKind.Over,
            _ => TrialBannerKind.None,
        };

    /// <summary>
    /// Clamped at zero, so a past end gives zero rather than a negative span; null when no end is
    /// known.
    /// </summary>
    public static TimeSpan? Left(Needle.Ipc.LicenceState? licence, DateTimeOffset now) =>
        licence?.TrialEndsMs is { } ms
            ? TimeSpan.FromMilliseconds(Math.Max(0, ms - now.ToUnixTimeMilliseconds()))
            : null;

    /// <summary>
    /// 02:04:56 under a day, then the localized day text with the clock. Rounded
    /// up to the second, and never negative.
    /// </summary>
    public static string Countdown(TimeSpan left, CultureInfo? culture = null)
    {
        // The small epsilon keeps exact seconds from rounding up: 5.0000000001 s shows as 6, 5.0 s
        // as 5.
        var all = Math.Max(0, (long)Math.Ceiling(left.TotalSeconds - 1e-9));
        var days = all / 86_400;
        var (h, m, s) = (all % 86_400 / 3600, all % 3600 / 60, all % 60);
        // The clock is always invariant digits; only the day wording is localized, e.g. 90061 s
        // gives one day with "01:01:01".
        var clock = string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", h, m, s);
        if (days == 0) return clock;
        var c = culture ?? CultureInfo.CurrentUICulture;
        return days == 1
            ? string.Format(c, Localization.Strings.Get("Mini.Trial.Day", c), clock)
            : string.Format(c, Localization.Strings.Get("Mini.Trial.Days", c), days, clock);
    }

    /// <summary>
    /// How long until the countdown shows its next value, plus the hair. Zero or
    /// past: just the hair.
    /// </summary>
    public static TimeSpan UntilNextTick(TimeSpan left)
    {
        var s = left.TotalSeconds;
        if (s <= 0) return Hair;
        // Sleeps until the rounded value drops by one: at 5.3 s left it waits 0.3 s plus the hair,
        // at 5.0 s a full second.
        return TimeSpan.FromSeconds(s - (Math.Ceiling(s - 1e-9) - 1)) + Hair;
    }
}
