using System.Globalization;

namespace Needle.Lock;

/// <summary>
/// The lock screen's date and time strings: windowless and deterministic, so
/// they can be read and tested on any machine.
/// </summary>
public static class LockText
{
    /// <summary>
    /// The date under the clock with English day and month names: "Fri 9 May"
    /// or "Fri May 9" by the region's short date order (<c>M</c> before
    /// <c>d</c>).
    /// </summary>
    public static string Date(DateTime when, CultureInfo? region = null)
    {
        region ??= CultureInfo.CurrentCulture;
        // Day and month names are always English, whatever the region.
        var en = CultureInfo.GetCultureInfo("en-US");
        var day = en.DateTimeFormat.GetAbbreviatedDayName(when.DayOfWeek);
        var month = en.DateTimeFormat.GetAbbreviatedMonthName(when.Month);
        // 9 May 2025 gives "Fri May 9" for a month-first region and "Fri 9 May" otherwise.
        return MonthFirst(region) ? $"{day} {month} {when.Day}" : $"{day} {when.Day} {month}";
    }

    /// <summary>
    /// One time as hours, a colon and the minutes, with no seconds. The
    /// region's short time pattern decides the spelling: a 12-hour pattern
    /// writes a 12-hour clock, a pattern with <c>HH</c> pads the hour with a
    /// zero, and one bare hour gets no zero.
    /// </summary>
    public static string Time(DateTime when, CultureInfo? region = null)
    {
        region ??= CultureInfo.CurrentCulture;
        var hm = region.DateTimeFormat.ShortTimePattern;
        // Only a pattern with h and no H counts as 12-hour; hour 0 and hour 12 both show as 12,
        // and no AM or PM is written.
        if (hm.Contains('h') && !hm.Contains('H'))
        {
            var h = when.Hour % 12;
            return $"{(h == 0 ? 12 : h)}:{when.Minute:00}";
        }
        // "HH" writes 09:05; a single H writes 9:05.
        return hm.Contains("HH") ? $"{when.Hour:00}:{when.Minute:00}" : $"{when.Hour}:{when.Minute:00}";
    }

    /// <summary>
    /// Whether the region's short date wants the month before the day -
    /// <c>M</c> before <c>d</c> in <see cref="DateTimeFormatInfo.ShortDatePattern"/>.
    /// </summary>
    public static bool MonthFirst(CultureInfo region)
    {
        var pattern = region.DateTimeFormat.ShortDatePattern;
        var m = pattern.IndexOf('M');
        var d = pattern.IndexOf('d');
        // A pattern lacking either letter counts as day first.
        return m >= 0 && d >= 0 && m < d;
    }

    /// <summary>How long until the next whole minute, and twenty milliseconds more.</summary>
    public static TimeSpan UntilNextMinute(DateTime now)
        => TimeSpan.FromTicks(TimeSpan.TicksPerMinute - now.Ticks % TimeSpan.TicksPerMinute)
           + TimeSpan.FromMilliseconds(20);
}
