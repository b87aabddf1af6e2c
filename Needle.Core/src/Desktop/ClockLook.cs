using System;
using Needle.Settings;

namespace Needle.Desktop;

/// <summary>
/// How the desktop clock looks, read from the settings.
/// </summary>
public readonly record struct ClockLook(
    bool On,
    bool Date,
    bool Time,
    ClockInk Ink,
    Rgb Custom,
    double Size,
    bool Glow,
    bool Transparent)
{
    /// <summary>How opaque the clock is when set transparent.</summary>
    public const double TransparentOpacity = 0.55;

    /// <summary>How small and how large the clock is allowed to be.</summary>
    public const double SizeMin = 0.15;
    /// <summary>
    /// Sizes outside this range, read from settings, are clamped to it.
    /// </summary>
    public const double SizeMax = 1.6;

    /// <summary>
    /// CustomDefault matches the CustomDefaultHex pink.
    /// </summary>
    public static readonly ClockLook Default = new(On: true, Date: true, Time: true, ClockInk.White, ClockInks.CustomDefault, 1, Glow: true, Transparent: false);

    /// <summary>
    /// One read of the settings.
    /// </summary>
    public static ClockLook From(NeedleSettings s)
    {
        return new ClockLook(
            On: s.DesktopClock,
            Date: s.DesktopClockDate,
            Time: s.DesktopClockTime,
            Ink: ClockInks.Parse(s.DesktopClockColor),
            Custom: ClockInks.Hex(s.DesktopClockCustomColor) ?? ClockInks.CustomDefault,
            Size: double.IsFinite(s.DesktopClockSize) ? Math.Clamp(s.DesktopClockSize, SizeMin, SizeMax) : 1,
            Glow: s.DesktopClockGlow,
            Transparent: s.DesktopClockTransparent);
    }

    /// <summary>
    /// How opaque the clock is.
    /// </summary>
    public double Opacity => Transparent ? TransparentOpacity : 1;
}

/// <summary>
/// The clock's inks, their keys and their colours.
/// </summary>
public static class ClockInks
{
    /// <summary>The pink of the custom ink before one is chosen.</summary>
    public const string CustomDefaultHex = "#FF8FB0";

    /// <summary>
    /// Order of the inks as offered in a list.
    /// </summary>
    public static readonly ClockInk[] All = [ClockInk.White, ClockInk.Black, ClockInk.Cover, ClockInk.Custom, ClockInk.Wallpaper];

    public static readonly Rgb CustomDefault = new(1, 0.56, 0.69);

    /// <summary>
    /// Key and Parse are inverses; anything unknown reads as White, so bad settings never fail.
    /// </summary>
    public static string Key(ClockInk ink) => ink switch
    {
        ClockInk.Black => "black",
        ClockInk.Cover => "cover",
        ClockInk.Custom => "custom",
        ClockInk.Wallpaper => "wallpaper",
        _ => "white",
    };

    public static ClockInk Parse(string? key) => key switch
    {
        "black" => ClockInk.Black,
        "cover" => ClockInk.Cover,
        "custom" => ClockInk.Custom,
        "wallpaper" => ClockInk.Wallpaper,
        _ => ClockInk.White,
    };

    /// <summary>#RRGGBB, with or without the hash.</summary>
    public static Rgb? Hex(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }
        s = s.Trim().TrimStart('#');
        // Exactly six digits after trimming spaces and leading hashes; shorter forms such as #FFF
        // give null.
        if (s.Length != 6
            || !int.TryParse(s, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var n))
        {
            return null;
        }
        // Channels come from the top, middle and bottom byte; "FF8FB0" gives 1, 0.56, 0.69.
        return new Rgb((n >> 16 & 255) / 255.0, (n >> 8 & 255) / 255.0, (n & 255) / 255.0);
    }

    public static string Hex(Rgb c)
    {
        // Values outside 0 to 1 are clamped before rounding, so each part always prints as two hex
        // digits.
        static int B(double x) => (int)Math.Round(Math.Clamp(x, 0, 1) * 255);
        return $"#{B(c.R):X2}{B(c.G):X2}{B(c.B):X2}";
    }

    /// <summary>
    /// Which colour this ink is, now.
    /// </summary>
    /// <param name="average">The cover's colour, when there is one.</param>
    /// <param name="wallpaper">The wallpaper's tone, when it is known.</param>
    public static Rgb Of(ClockLook look, Rgb? average, Rgb? wallpaper = null) => look.Ink switch
    {
        ClockInk.White => Rgb.White,
        ClockInk.Black => Black,
        ClockInk.Custom => look.Custom,
        ClockInk.Cover when average is { } c => Glow.GlowColors.Of(c).Blend(Rgb.White, 0.25),
        ClockInk.Wallpaper when wallpaper is { } w => w,
        // No cover and no wallpaper known yet: plain white.
        _ => Rgb.White,
    };

    /// <summary>Not quite black.</summary>
    public static readonly Rgb Black = new(0.04, 0.04, 0.05);
}

/// <summary>
/// What the clock says, as words.
/// </summary>
public static class ClockText
{
    /// <summary>
    /// 12-hour when the region's short time pattern is written in 12 hours.
    /// </summary>
    public static bool TwelveHour(System.Globalization.CultureInfo region)
    {
        var pattern = region.DateTimeFormat.ShortTimePattern;
        // Only a pattern with h and no H counts as 12-hour; a pattern with both reads as 24-hour.
        return pattern.Contains('h') && !pattern.Contains('H');
    }

    /// <summary>
    /// The time the way the region writes one: 12-hour `h:mm` without a leading nought, else 24-hour.
    /// </summary>
    public static string Time(DateTime when, System.Globalization.CultureInfo region)
    {
        if (TwelveHour(region))
        {
            // Noon and midnight give 0 here and are shown as 12.
            var h = when.Hour % 12;
            return $"{(h == 0 ? 12 : h)}:{when.Minute:00}";
        }
        // A leading nought on the hour only when the region's own pattern asks for one with HH.
        var hh = region.DateTimeFormat.ShortTimePattern.Contains("HH") ? $"{when.Hour:00}" : $"{when.Hour}";
        return $"{hh}:{when.Minute:00}";
    }

    /// <summary>
    /// Day and month names always come in English capitals, whatever the region.
    /// </summary>
    public static string Day(DateTime when) => System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat
        .GetDayName(when.DayOfWeek).ToUpperInvariant();

    /// <summary>The day, its month and its year, with a full stop: "17 SEPTEMBER, 2019.".</summary>
    public static string Date(DateTime when) =>
        $"{when.Day} {System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(when.Month).ToUpperInvariant()}, {when.Year}.";

    /// <summary>The time with a dash each side.</summary>
    public static string TimeLine(DateTime when, System.Globalization.CultureInfo region) => $"- {Time(when, region)} -";
}

/// <summary>
/// When the clock next needs redrawing.
/// </summary>
public static class ClockTiming
{
    /// <summary>
    /// A little past the moment, so the redraw lands after the change.
    /// </summary>
    public static readonly TimeSpan Lead = TimeSpan.FromMilliseconds(20);

    /// <summary>
    /// The longest wait between redraws.
    /// </summary>
    public static readonly TimeSpan Longest = TimeSpan.FromHours(1);

    /// <param name="utcNow">What the clock reads.</param>
    /// <param name="localNow">`DateTime.Now`, for the date.</param>
    /// <param name="time">Whether the time is shown.</param>
    /// <returns>How long to wait.</returns>
    public static TimeSpan Wait(DateTime utcNow, DateTime localNow, bool time)
    {
        if (time)
        {
            // With the time shown, wake just past each minute; at 10:15:40 that is 20 seconds plus
            // 20 ms.
            return NextMinute(utcNow) - utcNow + Lead;
        }

        // The date needs saying once when it changes, so sleep to the coming midnight, at least a
        // minute and at most Longest.
        var toMidnight = localNow.Date.AddDays(1) - localNow;
        // Guards against a zero or negative span, so the wait is never shorter than a minute plus
        // Lead.
        if (toMidnight <= TimeSpan.Zero)
        {
            toMidnight = TimeSpan.FromMinutes(1);
        }
        // Capped at an hour, so a clock change or a drifting timer is caught within Longest.
        return (toMidnight < Longest ? toMidnight : Longest) + Lead;
    }

    /// <summary>The next whole minute strictly after this moment.</summary>
    public static DateTime NextMinute(DateTime utcNow)
        => new(((utcNow.Ticks / TimeSpan.TicksPerMinute) + 1) * TimeSpan.TicksPerMinute, DateTimeKind.Utc);
}

/// <summary>
/// Where the clock sits on the wallpaper, each axis out of 1.
/// </summary>
public readonly record struct ClockPlace(double X, double Y)
{
    /// <summary>
    /// Same height as ClockPositions.CenterY.
    /// </summary>
    public static readonly ClockPlace Default = new(0.5, 0.473);

    /// <summary>Both axes held within 0 to 1, with the default for a value that is not a number.</summary>
    public ClockPlace Clamped => new(
        double.IsFinite(X) ? Math.Clamp(X, 0, 1) : 0.5,
        double.IsFinite(Y) ? Math.Clamp(Y, 0, 1) : Default.Y);

    /// <summary>
    /// Written out by hand so both numbers print in the current culture's format.
    /// </summary>
    public override string ToString() => $"ClockPlace {{ X = {X}, Y = {Y} }}";
}

/// <summary>
/// The three heights the clock can sit at: 25%, 47.3% and 80% down.
/// </summary>
public static class ClockPositions
{
    public const double TopY = 0.25;
    public const double CenterY = 0.473;
    public const double BottomY = 0.80;

    public static readonly ClockPosition[] All = [ClockPosition.Top, ClockPosition.Center, ClockPosition.Bottom];

    public static double Y(ClockPosition position) => position switch
    {
        ClockPosition.Top => TopY,
        ClockPosition.Bottom => BottomY,
        _ => CenterY,
    };

    public static ClockPlace Place(ClockPosition position) => new(0.5, Y(position));

    public static string Key(ClockPosition position) => position switch
    {
        ClockPosition.Top => "top",
        ClockPosition.Bottom => "bottom",
        _ => "center",
    };

    public static ClockPosition Parse(string? key) => key switch
    {
        "top" => ClockPosition.Top,
        "bottom" => ClockPosition.Bottom,
        _ => ClockPosition.Center,
    };

    /// <summary>The position the settings hold.</summary>
    public static ClockPosition Of(NeedleSettings s) => Parse(s.DesktopClockPosition);

    /// <summary>
    /// The position nearest to a height.
    /// </summary>
    public static ClockPosition Nearest(double y)
    {
        // A value that is not a number would never compare as nearer, so Center is returned
        // outright.
        if (!double.IsFinite(y)) return ClockPosition.Center;
        var best = ClockPosition.Center;
        // Ties keep the earlier best, so a height midway between two positions stays with Center
        // or the upper one.
        foreach (var position in All)
            if (Math.Abs(Y(position) - y) < Math.Abs(Y(best) - y)) best = position;
        return best;
    }
}
