/*
 * Tests whether a taskbar lies across a monitor's top edge: it must overlap horizontally, be wider
 * than tall, straddle the top and cover at most half the height.
 */
namespace Needle.Displays;

/// <summary>タスクバーが表示器の天に並んでいるかどうか</summary>
public static class TopTaskbar
{
    /// <summary>高く天寄りに横たわっているか</summary>
    public static bool AlongTop((int Left, int Top, int Right, int Bottom) bar, (int Left, int Top, int Right, int Bottom) monitor, bool topOnAnother)
    {
        // 横にまたがっていなければ天に並んでいるとは言えない
        if (bar.Left >= monitor.Right || bar.Right <= monitor.Left) return false;
        // 横に長い帯だけが天へ並ぶ。
        if (bar.Right - bar.Left <= bar.Bottom - bar.Top) return false;
        // 置き先の表示器の中にあるのではなく、天や上のほうから差し込んで区分を割る道筋だけを認める。
        if (bar.Top > monitor.Top || bar.Bottom <= monitor.Top) return false;
        // 帯が画面のおおよそになるものも外す。
        if ((bar.Bottom - monitor.Top) > (monitor.Bottom - monitor.Top) / 2) return false;
        if (bar.Top == monitor.Top || !topOnAnother) return true;
        // A bar also on another monitor that starts above this one counts only if more lies above
        // this top than below, e.g. 30 above and 10 below.
        var draw = monitor.Top - bar.Top;
        return draw > bar.Bottom - monitor.Top;
    }
}
