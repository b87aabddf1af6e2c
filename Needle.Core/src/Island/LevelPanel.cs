using System.Linq;
using Needle.Audio;

namespace Needle.Island;

/// <summary>
/// What the volume panel shows, and where: next to the island while it's open, or
/// over a closed one. Kept from the drawing so the decision is one that can be
/// tested and seen, since it's the panel going to the wrong place that the two
/// cases are designed apart for.
/// </summary>
public static class LevelPanel
{
    /// <summary>Whether the kind of level has a panel: volume and brightness, out of what's watched.</summary>
    public static bool Shows(LevelKind kind) => kind is LevelKind.Volume or LevelKind.Brightness;
    /// <summary>What the panel draws. Muted is the slashed symbol at any level.
    /// Brightness is the smaller sun below half, the larger one above.</summary>
    public static string Symbol(LevelKind kind, double level, bool muted) => kind switch
    {
        LevelKind.Brightness => level < 0.5 ? "sun.min.fill" : "sun.max.fill",
        _ when muted || level < 0.005 => "speaker.slash.fill",
        _ when level < 1.0 / 3 => "speaker.fill",
        _ when level < 2.0 / 3 => "speaker.wave.1.fill",
        _ => "speaker.wave.2.fill",
    };

    /// <summary>
    /// Whether the level panel is what's drawn, rather than what that mode showed on
    /// its own: always over a closed island, and over an open one only when the
    /// level asks for it, except the volume over the player's open picker. Never
    /// while something is being dragged.
    /// </summary>
    public static bool Covers(IslandMode under, LevelHud hud, bool pickerOpen, bool fileDrag) =>
        Shows(hud.Kind) && !fileDrag
        && (!IsOpen(under) || hud.OverOpen && (!(under == IslandMode.Player && pickerOpen)
            || hud.Kind != LevelKind.Volume));

    /// <summary>
    /// Only the paged open modes count; Big, Notice and the closed modes all take the level panel
    /// whenever it Shows.
    /// </summary>
    private static bool IsOpen(IslandMode mode) => mode
        is IslandMode.Player or IslandMode.HeadphonesOpen
           or IslandMode.WeatherOpen or IslandMode.TimerOpen or IslandMode.NotesOpen;
}
