using System.Numerics;
using Needle.Animation;
using Needle.Displays;
using Needle.Settings;

namespace Needle.Desktop;

public static class ClockMonitors
{
    /// <summary>
    /// Screen ids are compared without regard to case, so a saved id still matches if the system
    /// reports it in other casing.
    /// </summary>
    static bool Same(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>The saved choice: a screen, several of them, or “primary”.</summary>
    public static string Choice(NeedleSettings s) =>
        s.DesktopClockMonitor is { Length: > 0 } clock ? clock
        : s.DesktopMonitor is { Length: > 0 } player ? player
        : "primary";

    /// <summary>Every screen the clock is on, given what is attached.</summary>
    public static IReadOnlyList<string> Resolve(NeedleSettings s, IReadOnlyList<DisplayInfo> displays) =>
        DisplayChoice.Resolve(Choice(s), displays);

    /// <summary>The first screen the clock is shown on.</summary>
    public static DisplayInfo? Shown(NeedleSettings s, IReadOnlyList<DisplayInfo> displays)
    {
        // Null and empty resolutions both mean no screen; only the first resolved id is looked up,
        // matched case-insensitively.
        var ids = Resolve(s, displays);
        return ids == null || ids.Count == 0 ? null : displays.FirstOrDefault(d => Same(d.Id, ids[0]));
    }
}

/// <summary>
/// The clock/date stack in one screen's work areas. Sizes are fractions of a
/// token's cap height; the date comes first, then the time.
/// </summary>
public static class ClockLayout
{
    public const double Cap = 0.07;
    public const double DateCap = 0.32;
    public const double DateGap = 0.55;
    public const double TimeCap = 0.26;
    public const double TimeGap = 0.75;
    public const double Edge = 0.04;

    /// <summary>A token's cap height at the given size.</summary>
    public static double DayCap(double height, double size) => Cap * height * size;

    /// <summary>Stack offsets (date, time) and the stack's total span.</summary>
    public static (double? Date, double? Time, double Span) Stack(bool date, bool time)
    {
        // Offsets are in cap heights from the top, with the first unit as headroom; with both
        // shown the span is 1 + 0.55 + 0.32 + 0.75 + 0.26 = 2.88.
        double y = 1;
        double? outDate = null, outTime = null;
        if (date) { y += DateGap; outDate = y; y += DateCap; }
        // Time alone takes the date's gap, so a lone line sits where the date would have.
        if (time) { y += date ? TimeGap : DateGap; outTime = y; y += TimeCap; }
        return (outDate, outTime, y);
    }

    /// <summary>The stack's top-left and scale: the saved place as a share of the
    /// screen, scaled down (never up) so the stack is wholly inside the work area,
    /// clear of its edges.</summary>
    public static (double X, double Y, double Scale) Place(
        double width, double height, SceneRect work, ClockPlace place, double blockW, double blockH)
    {
        // Clamping first keeps a saved share from pushing the center outside the screen before the
        // work-area limits apply.
        place = place.Clamped;
        var edge = Edge * Math.Min(width, height);
        var areaW = Math.Max(1, work.Width - 2 * edge);
        var areaH = Math.Max(1, work.Height - 2 * edge);
        // The scale caps at 1 so a small stack is never enlarged; block sizes are floored at 1 to
        // avoid dividing by zero.
        var scale = Math.Min(1, Math.Min(areaW / Math.Max(1, blockW),
            areaH / Math.Max(1, blockH)));
        var w = blockW * scale;
        var h = blockH * scale;
        var cx = Within(place.X * width, work.X + edge + w / 2, work.X + work.Width - edge - w / 2);
        var cy = Within(place.Y * height, work.Y + edge + h / 2, work.Y + work.Height - edge - h / 2);
        return (cx - w / 2, cy - h / 2, scale);
    }

    /// <summary>
    /// When the stack is wider than the room, lo exceeds hi and Math.Clamp would throw, so the
    /// midpoint is used instead.
    /// </summary>
    static double Within(double v, double lo, double hi) =>
        lo <= hi ? Math.Clamp(v, lo, hi) : (lo + hi) / 2;

    /// <summary>The clock's offset below a band at the top of the scene: only when
    /// the band fits in the height and reaches over the middle, else zero.</summary>
    public static double SceneTop(
        double width, double height, double left, double right, double top, double bottom, double cap) =>
        top + bottom <= height && OverTheMiddle(width, left, right)
            ? bottom + 0.35 * cap
            : 0;

    /// <summary>The clock's bottom above the band: used only when the top offset is zero
    /// and the band reaches over the middle, else zero.</summary>
    public static double SceneBottom(
        double width, double height, double left, double right, double top, double bottom, double cap) =>
        SceneTop(width, height, left, right, top, bottom, cap) == 0 && OverTheMiddle(width, left, right)
            ? Math.Max(0, top - 0.35 * cap)
            : 0;

    /// <summary>
    /// The band counts only if it reaches past 20% from the left and starts before 80%, meaning it
    /// spans some of the middle three-fifths.
    /// </summary>
    static bool OverTheMiddle(double width, double left, double right) =>
        right > 0.2 * width && left < 0.8 * width;
}
