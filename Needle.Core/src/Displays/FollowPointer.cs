/*
 * Decides, on each check, whether a window set to follow the mouse should move to the display
 * under the pointer. Decide returns Stay when following does not apply or the pointer is on the
 * island's display, and Wait while the window is in use. It returns Move when the pointer's
 * display equals dwellDevice, and Again otherwise.
 */
namespace Needle.Displays;

// 動かかりが留まるのを待つ手際

public readonly record struct FollowUse(bool Open = false, bool Hovered = false, bool Dragging = false, bool Typing = false, bool Sheet = false)
{
    public bool InUse => Open || Hovered || Dragging || Typing || Sheet;
}

public static class FollowPointer
{
    public static readonly TimeSpan Dwell = TimeSpan.FromSeconds(0.3);

    public static readonly TimeSpan Rest = TimeSpan.FromMilliseconds(150);

    public static bool Watch(string choice, int monitors, bool shown) => string.Equals(choice, DisplayChoice.Mouse, StringComparison.Ordinal) && monitors >= 2 && shown;

    /// <summary>動かかりが乗っていない表示器を指す</summary>
    public static bool Outside((int Left, int Top, int Right, int Bottom) monitor, int x, int y) => x < monitor.Left || x >= monitor.Right || y < monitor.Top || y >= monitor.Bottom;

    public static FollowStep Decide(string choice, int monitors, bool shown, string islandDevice, string dwellDevice, string pointerDevice, FollowUse use)
    {
        if (!Watch(choice, monitors, shown) || string.IsNullOrEmpty(pointerDevice)) return FollowStep.Stay;
        // 残り続けた表示器がいま動かかりを指していても、泊めるところはそこへ動かない
        if (Same(islandDevice, pointerDevice)) return FollowStep.Stay;
        // 作業中は動かかりに置く窓を動かさない
        if (use.InUse) return FollowStep.Wait;
        return Same(dwellDevice, pointerDevice) ? FollowStep.Move : FollowStep.Again;
    }

    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
