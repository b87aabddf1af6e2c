/*
 * Reads the player look settings from NeedleSettings and brings them into range. Opacities, blur
 * and parallax are clamped to 0..1, and each has its own fallback for non-finite values. Sizes are
 * clamped to 0.6..1.6. Background and place keys map to enums and back, and unknown or missing
 * keys fall back to Cover and UnderClock.
 */
using System;
namespace Needle.Settings;
/// <summary>
/// 播放器的三处外观：
///
///  1. <b>大小</b>（<see cref="Looks.Size"/>）：滑块的值钳在 0.6…1.6。
///  2. <b>背景</b>（<see cref="Needle.Settings.LockBackgroundKind"/>）：封面 / 桌面 /
///     一张图 / 会动的。
///  3. <b>位置</b>（<see cref="Needle.Settings.DesktopPlayerPlace"/>）：墙纸上那行
///     播放器放在哪。
/// </summary>
public static class Looks
{
    public const double SizeMin = 0.6;
    public const double SizeMax = 1.6;

    /// <summary>墙纸上次摆放位置的设置键。</summary>
    public const string SpanBeforeKey = "wallpaperSpanBefore";

    /// <summary>非有限给 fallback，否则钳进 0..1。</summary>
    public static double Unit(double v, double fallback)
        => double.IsFinite(v) ? Math.Clamp(v, 0, 1) : fallback;

    /// <summary>大小滑块的值 → UI / 下层用的比例（非有限或越界一律钳住）。</summary>
    public static double Size(double v)
        => double.IsFinite(v) ? Math.Clamp(v, SizeMin, SizeMax) : 1.0;

    public static LockBackgroundKind Background(NeedleSettings s) => ParseBackground(s.LockBackground);
    /// <summary>
    /// A NaN or infinite stored value gives full blur 1.0; 1.7 clamps to 1 and -0.2 to 0.
    /// </summary>
    public static double LockBlur(NeedleSettings s) => Unit(s.LockBlur, 1.0);
    /// <summary>
    /// Same rule as blur: a non-finite value means fully opaque, unlike the desktop player, which
    /// falls back to 0.
    /// </summary>
    public static double LockPlayerOpacity(NeedleSettings s) => Unit(s.LockPlayerOpacity, 1.0);
    public static double LockPlayerSize(NeedleSettings s) => Size(s.LockPlayerSize);

    // 非有限时按 0 算
    public static double DesktopPlayerOpacity(NeedleSettings s) => Unit(s.DesktopPlayerOpacity, 0.0);
    /// <summary>
    /// Shares the 0.6..1.6 range with the lock-screen player, so a stored 2 becomes 1.6.
    /// </summary>
    public static double DesktopPlayerSize(NeedleSettings s) => Size(s.DesktopPlayerSize);
    public static DesktopPlayerPlace PlayerPlace(NeedleSettings s) => ParsePlace(s.DesktopPlayerPosition);

    /// <summary>墙纸视差幅度：0..1（非有限按半幅 0.5）。</summary>
    public static double ParallaxAmount(NeedleSettings s) => Unit(s.WallpaperParallaxAmount, 0.5);

    public static LockBackgroundKind ParseBackground(string? key) => key switch
    {
        "desktop" => LockBackgroundKind.Desktop,
        "picture" => LockBackgroundKind.Picture,
        "live" => LockBackgroundKind.Live,
        _ => LockBackgroundKind.Cover   // "" / "cover" / 没写过：还是封面
    };

    /// <summary>
    /// Reverses ParseBackground for the four named kinds, so a stored key makes a round trip
    /// unchanged; any unknown stored key is written back as cover.
    /// </summary>
    public static string Key(LockBackgroundKind kind) => kind switch
    {
        LockBackgroundKind.Desktop => "desktop",
        LockBackgroundKind.Picture => "picture",
        LockBackgroundKind.Live => "live",
        _ => "cover"
    };

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "Top" or "TOP" fall through to UnderClock.
    /// </summary>
    public static DesktopPlayerPlace ParsePlace(string? key) => key switch
    {
        "top" => DesktopPlayerPlace.Top,
        "center" => DesktopPlayerPlace.Center,
        "bottom" => DesktopPlayerPlace.Bottom,
        _ => DesktopPlayerPlace.UnderClock   // 没写过：贴在时间底下
    };

    /// <summary>
    /// UnderClock, and any value outside the four named members, is written as "underClock", so an
    /// out-of-range enum cast is saved as the default place.
    /// </summary>
    public static string Key(DesktopPlayerPlace place) => place switch
    {
        DesktopPlayerPlace.Top => "top",
        DesktopPlayerPlace.Center => "center",
        DesktopPlayerPlace.Bottom => "bottom",
        _ => "underClock"
    };
}
