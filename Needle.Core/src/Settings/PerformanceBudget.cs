/*
 * Maps the stored performance setting to one of three fixed budgets: Best, Balanced or Light. A
 * budget holds frame rates, UI start and exit timings, acrylic choices and live-wallpaper decode
 * limits. Parse reads the setting string, For picks the shared budget instance, and Use swaps it
 * in with a volatile write that Current reads back. Live decode sizes are first capped to a pixel
 * budget, then scaled by the budget and by the look scale.
 */
using System;
using System.Threading;
namespace Needle.Settings;
/// <summary>
/// 设置里的「性能」档：最佳 / 平衡 / 极省。每档对应一份 <see cref="PerformanceBudget"/>。
/// </summary>
public enum PerformanceStop { Best, Balanced, Light }

/// <summary>
/// Fields with 0 for a lyrics rate mean no cap. GlowFps is divided into 1.0 with no zero check, and
/// every shown budget sets it to 30 or 60.
/// </summary>
public sealed record PerformanceBudget(
    PerformanceStop Stop,
    int GlowFps,
    bool SkipSameFrames,
    int LyricsWordsFps,          // 0 = 不限帧
    int LyricsBackdropFps,       // 0 = 不限帧
    int LyricsStandingFps,       // 0 = 不限帧
    bool StartUiAhead,
    TimeSpan UiPrestartExit,
    TimeSpan UiIdleExit,
    TimeSpan UiTrimAfter,
    bool AcrylicOnlyWhereSeen,
    bool MicaForGlass,
    int LiveFps = 60,            // 桌面视频（Live）的解码帧率上限（用电池时再 ≤ 30）
    double LiveScale = 1,        // 桌面视频解码输出的缩放比
    int LiveSamples = 4)         // 桌面视频帧管线的池深
{
    /// <summary>用电池时帧率不超过 30。</summary>
    public int LiveFrameRate(bool onBattery) => onBattery ? Math.Min(LiveFps, 30) : LiveFps;

    /// <summary>
    /// Live 解码输出目标尺寸：先按 <see cref="Performance.LiveMaxPixels"/> 封顶，再乘本档的
    /// 缩放比与外观缩放（钳在 0.5..1），每边至少 16。
    /// </summary>
    public (int Width, int Height) LiveDrawSize(int width, int height, double lookScale)
    {
        (width, height) = Performance.LiveCapped(width, height);
        // Example: Balanced (0.75) with lookScale 2 clamps the look scale to 1, so a 1920x1080
        // source becomes 1440x810; a NaN look scale counts as 1.
        double scale = LiveScale * Math.Clamp(double.IsFinite(lookScale) ? lookScale : 1, 0.5, 1);
        // The result is rounded, not floored, and each side is then held at 16 or more, so a 10x10
        // source still gives 16x16.
        return (Math.Max(16, (int)Math.Round(width * scale)), Math.Max(16, (int)Math.Round(height * scale)));
    }

    /// <summary>逐词与节拍：每帧的秒数（帧率为 0 时返回 0）。</summary>
    public double LyricsFrameSeconds(LyricsMotion motion)
    {
        // Any motion other than Words and Backdrop uses the standing rate.
        int fps = motion switch
        {
            LyricsMotion.Words => LyricsWordsFps,
            LyricsMotion.Backdrop => LyricsBackdropFps,
            _ => LyricsStandingFps,
        };
        // A rate of 0 stays 0 so the "no cap" meaning carries through; 30 fps gives about 0.0333
        // s.
        return fps > 0 ? 1.0 / fps : 0;
    }
    public double GlowFrameSeconds => 1.0 / GlowFps;
    /// <summary>
    /// The glass mini theme depends only on MicaForGlass; every other theme, null included, depends
    /// on AcrylicOnlyWhereSeen. Light returns false for both, Best returns true for both.
    /// </summary>
    public bool Acrylic(string? miniTheme) => miniTheme == "glass" ? !MicaForGlass : !AcrylicOnlyWhereSeen;
};

public static class Performance
{
    public const int LiveMaxPixels = 3_686_400;   // 2560 x 1440

    public static (int Width, int Height) LiveCapped(int width, int height)
    {
        // Sizes of zero or below become 1, so the area and the square root below stay defined.
        width = Math.Max(1, width);
        height = Math.Max(1, height);

        // Multiplying as double keeps large dimensions from overflowing int.
        double pixels = (double)width * height;
        if (pixels <= LiveMaxPixels) return (width, height);

        // Scaling both sides by the square root of the area ratio keeps the aspect ratio. For
        // example, 3840x2160 (8,294,400 px) gives a scale of 2/3, about 2560x1440. Flooring keeps
        // the result at or under the cap.
        double scale = Math.Sqrt(LiveMaxPixels / pixels);
        return (
            Math.Max(1, (int)Math.Floor(width * scale)),
            Math.Max(1, (int)Math.Floor(height * scale)));
    }

    /// <summary>
    /// Matching is case-sensitive; null, empty or any unknown text gives Best.
    /// </summary>
    public static PerformanceStop Parse(string? raw) => raw switch
    {
        "balanced" => PerformanceStop.Balanced,
        "light" => PerformanceStop.Light,
        _ => PerformanceStop.Best     // "" / "best" / 没写过：还是最佳
    };

    public static string Raw(PerformanceStop stop) => stop switch
    {
        PerformanceStop.Balanced => "balanced",
        PerformanceStop.Light => "light",
        _ => "best"
    };

    /// <summary>
    /// Returns the shared static instances, so a given stop always yields the same object.
    /// </summary>
    public static PerformanceBudget For(PerformanceStop stop)
        => stop switch
        {
            PerformanceStop.Balanced => Balanced,
            PerformanceStop.Light => Light,
            _ => Best,
        };

    /// <summary>
    /// A null settings object parses as null and also yields Best.
    /// </summary>
    public static PerformanceBudget For(NeedleSettings? s) => For(Parse(s?.Performance));

    /// <summary>档 → 滑块位置（0..1）。顺序就是档号。</summary>
    public static double Position(PerformanceStop stop) => (int)stop / 2.0;

    /// <summary>滑块位置 → 档（夹进 0..1，到最近的刻度）。</summary>
    public static PerformanceStop Nearest(double position)
        => (PerformanceStop)Math.Clamp((int)Math.Round(Math.Clamp(position, 0, 1) * 2), 0, 2);

    /// <summary>当前生效的那一档。</summary>
    public static PerformanceBudget Current => Volatile.Read(ref current);

    /// <summary>按设置换上对应的档。</summary>
    public static void Use(NeedleSettings? s) => Volatile.Write(ref current, For(s));

    /// <summary>
    /// Listed in the 0, 1, 2 enum order that Position maps to 0, 0.5 and 1.
    /// </summary>
    public static readonly PerformanceStop[] Stops = [PerformanceStop.Best, PerformanceStop.Balanced, PerformanceStop.Light];

    /// <summary>
    /// Going from Best to Light lowers glow, lyric and live frame rates, shortens UI idle and trim
    /// timings, narrows acrylic use, and shrinks the live decode scale and pool depth.
    /// </summary>
    public static readonly PerformanceBudget
        Best = new(PerformanceStop.Best, GlowFps: 60, SkipSameFrames: false,
            LyricsWordsFps: 0, LyricsBackdropFps: 60, LyricsStandingFps: 30,
            StartUiAhead: true,
            UiPrestartExit: TimeSpan.FromSeconds(30), UiIdleExit: TimeSpan.FromMinutes(2), UiTrimAfter: TimeSpan.FromSeconds(5),
            AcrylicOnlyWhereSeen: false, MicaForGlass: false,
            LiveFps: 60, LiveScale: 1.0, LiveSamples: 4),
        Balanced = new(PerformanceStop.Balanced, GlowFps: 60, SkipSameFrames: true,
            LyricsWordsFps: 60, LyricsBackdropFps: 30, LyricsStandingFps: 30,
            StartUiAhead: true,
            UiPrestartExit: TimeSpan.FromSeconds(10), UiIdleExit: TimeSpan.FromMinutes(1), UiTrimAfter: TimeSpan.FromSeconds(2),
            AcrylicOnlyWhereSeen: true, MicaForGlass: false,
            LiveFps: 60, LiveScale: 0.75, LiveSamples: 2),
        Light = new(PerformanceStop.Light, GlowFps: 30, SkipSameFrames: true,
            LyricsWordsFps: 30, LyricsBackdropFps: 20, LyricsStandingFps: 20,
            StartUiAhead: false,
            UiPrestartExit: TimeSpan.FromSeconds(10), UiIdleExit: TimeSpan.FromSeconds(30), UiTrimAfter: TimeSpan.FromSeconds(1),
            AcrylicOnlyWhereSeen: true, MicaForGlass: true,
            LiveFps: 30, LiveScale: 0.6, LiveSamples: 1);

    // 软件解码：在「极省」之上再压帧率与尺寸
    public static readonly PerformanceBudget LiveSoftware = Light with
    {
        LiveFps = 15, LiveScale = 0.5, LiveSamples = 1
    };

    /// <summary>
    /// Holds Best until Use is first called.
    /// </summary>
    static PerformanceBudget current = Best;
}
