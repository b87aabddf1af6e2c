using Needle.Displays;
using Needle.Settings;

namespace Needle.Desktop;

/// The desktop player's own rules: whether it shows, when it ticks, and which display it is drawn on.
public static class DesktopPlayerRules
{
    /// Whether the card is on the desktop: switched on and allowed, music on with a track, not locked, not covered, and no scene showing.
    public static bool Shows(bool on, bool allowed, bool music, bool hasTrack, bool underLock, bool covered, bool sceneShows) =>
        on && allowed && music && hasTrack && !underLock && !covered && !sceneShows;

    /// Whether the card's second is counted: only while it is shown, playing and seen.
    public static bool Ticks(bool shown, bool playing, bool seen = true) => shown && playing && seen;

    /// The time until the next second boundary plus 20ms, at least 50ms.
    public static TimeSpan UntilNextSecond(double position)
    {
        // NaN, infinite or negative positions count as 0, giving 1.02s.
        if (!double.IsFinite(position) || position < 0) position = 0;
        // For a position of 3.7 the next boundary is 4, and the wait is 0.32s.
        double next = Math.Floor(position) + 1;
        // The 20ms lands the tick just past the boundary; the 50ms floor keeps ticks from piling
        // up.
        return TimeSpan.FromSeconds(Math.Max(0.05, next - position + 0.02));
    }

    /// The monitor the setting chose, or "primary" when none is set.
    public static string Choice(NeedleSettings s) => string.IsNullOrEmpty(s.DesktopPlayerMonitor) ? "primary" : s.DesktopPlayerMonitor;

    /// The display the card is drawn on, or null when the choice resolves to none.
    public static DisplayInfo Shown(NeedleSettings s, IReadOnlyList<DisplayInfo> displays)
    {
        // Only the first resolved id is used; the id match ignores case.
        var ids = DisplayChoice.Resolve(Choice(s), displays, null, null);
        return ids is { Count: > 0 } ? displays.FirstOrDefault(d => string.Equals(d.Id, ids[0], StringComparison.OrdinalIgnoreCase)) : null;
    }
}
