/*
 * Names every live scene, turns each kind into a lowercase identifier and back, and builds the
 * localization keys from that identifier. It also holds the per-scene tuning numbers, clamps the
 * reaction and speed slider values, and decides which scenes a licence status unlocks. Raw and
 * Parse round-trip only through All, so a kind must appear there to be parsed back. Drawn combines
 * Free and AllOpen so that anything locked falls back to Wall.
 */
namespace Needle.Live;

public static class LiveCatalog
{
    // in the order the settings page lays the tiles out
    public static readonly LiveSceneKind[] All =
    [
        LiveSceneKind.Wall, LiveSceneKind.Orb, LiveSceneKind.Sea, LiveSceneKind.Dream, LiveSceneKind.Fall,
        LiveSceneKind.Silk, LiveSceneKind.Aurora, LiveSceneKind.Shoal, LiveSceneKind.Veil, LiveSceneKind.Lane,
        LiveSceneKind.Tide, LiveSceneKind.City, LiveSceneKind.MoonSea, LiveSceneKind.BlackHole,
        LiveSceneKind.Manhattan, LiveSceneKind.Meadow, LiveSceneKind.GlassHand, LiveSceneKind.Eclipse,
        LiveSceneKind.Rain, LiveSceneKind.Fireflies, LiveSceneKind.NeonAlley, LiveSceneKind.Sakura,
        LiveSceneKind.InkBloom, LiveSceneKind.Snow, LiveSceneKind.Koi, LiveSceneKind.Storm,
        LiveSceneKind.Vinyl, LiveSceneKind.Orbit, LiveSceneKind.Desert, LiveSceneKind.Kaleidoscope,
    ];

    /// <summary>
    /// Reaction clamps into this range, so a stored 2.0 comes back as 1.6 and 0.1 as 0.4.
    /// </summary>
    public const double ReactionMin = 0.4;
    public const double ReactionMax = 1.6;
    /// <summary>
    /// Speed clamps into this range the same way Reaction does.
    /// </summary>
    public const double SpeedMin = 0.5;
    public const double SpeedMax = 1.6;

    // how far the lyrics row has to sit over the scene: 0 banks on the arrangement holding the top quiet for
    // its own reasons, 1 floods the whole scene alike and dims the drawing away
    public const double LyricsFilmPlain = 0.32;
    public const double LyricsFilmEdge = 0.24;

    /// <summary>
    /// Wall has no arm of its own and takes the default "wall", as does any kind without a case
    /// here.
    /// </summary>
    public static string Raw(LiveSceneKind kind) => kind switch
    {
        LiveSceneKind.Orb => "orb",
        LiveSceneKind.Sea => "sea",
        LiveSceneKind.Dream => "dream",
        LiveSceneKind.Fall => "fall",
        LiveSceneKind.Silk => "silk",
        LiveSceneKind.Aurora => "aurora",
        LiveSceneKind.Shoal => "shoal",
        LiveSceneKind.Veil => "veil",
        LiveSceneKind.Lane => "lane",
        LiveSceneKind.Tide => "tide",
        LiveSceneKind.City => "city",
        LiveSceneKind.MoonSea => "moonsea",
        LiveSceneKind.BlackHole => "blackhole",
        LiveSceneKind.Manhattan => "manhattan",
        LiveSceneKind.Meadow => "meadow",
        LiveSceneKind.GlassHand => "glasshand",
        LiveSceneKind.Eclipse => "eclipse",
        LiveSceneKind.Rain => "rain",
        LiveSceneKind.Fireflies => "fireflies",
        LiveSceneKind.NeonAlley => "neonalley",
        LiveSceneKind.Sakura => "sakura",
        LiveSceneKind.InkBloom => "inkbloom",
        LiveSceneKind.Snow => "snow",
        LiveSceneKind.Koi => "koi",
        LiveSceneKind.Storm => "storm",
        LiveSceneKind.Vinyl => "vinyl",
        LiveSceneKind.Orbit => "orbit",
        LiveSceneKind.Desert => "desert",
        LiveSceneKind.Kaleidoscope => "kaleidoscope",
        _ => "wall",
    };

    /// <summary>
    /// A null, differently cased or unknown string matches nothing and yields Wall, so "Orb" or "
    /// orb" both parse as Wall.
    /// </summary>
    public static LiveSceneKind Parse(string? raw)
    {
        // Ordinal comparison is case-sensitive, and the scan runs linearly over the 30 entries in
        // All, returning the first match.
        foreach (var k in All) if (string.Equals(Raw(k), raw, StringComparison.Ordinal)) return k;
        return LiveSceneKind.Wall;
    }

    /// <summary>
    /// For example, MoonSea gives "Live.Name.moonsea" and HintKey gives "Live.Hint.moonsea".
    /// </summary>
    public static string NameKey(LiveSceneKind kind) => $"Live.Name.{Raw(kind)}";
    public static string HintKey(LiveSceneKind kind) => $"Live.Hint.{Raw(kind)}";

    // how much the drawing up top may still say once the caption takes the bottom,
    // judged against what the scene holds at the same height
    public static double BottomLuma(LiveSceneKind kind) => kind switch
    {
        LiveSceneKind.Dream => 0.70,
        LiveSceneKind.Aurora => 0.38,
        LiveSceneKind.Lane => 0.30,
        LiveSceneKind.Meadow => 0.20,
        LiveSceneKind.Veil => 0.19,
        LiveSceneKind.Wall => 0.15,
        LiveSceneKind.City => 0.15,
        LiveSceneKind.MoonSea => 0.12,
        LiveSceneKind.Shoal => 0.14,
        LiveSceneKind.Silk => 0.10,
        LiveSceneKind.Manhattan => 0.035,
        LiveSceneKind.Sea => 0.030,
        LiveSceneKind.Fall => 0.020,
        LiveSceneKind.Tide => 0.0,
        LiveSceneKind.Orb => 0.0,
        LiveSceneKind.BlackHole => 0.0,
        LiveSceneKind.Rain => 0.056,
        LiveSceneKind.Fireflies => 0.060,
        LiveSceneKind.NeonAlley => 0.13,
        LiveSceneKind.GlassHand => 0.090,
        LiveSceneKind.Eclipse => 0.060,
        LiveSceneKind.Sakura => 0.16,
        LiveSceneKind.InkBloom => 0.0,
        LiveSceneKind.Koi => 0.21,
        LiveSceneKind.Vinyl => 0.12,
        LiveSceneKind.Orbit => 0.12,
        LiveSceneKind.Desert => 0.21,
        LiveSceneKind.Snow => 0.33,
        LiveSceneKind.Storm => 0.27,
        LiveSceneKind.Kaleidoscope => 0.12,
        _ => 0.12,
    };

    /// <summary>
    /// Only these four scenes get a thicker film; every other kind takes LyricsFilmPlain, 0.32.
    /// </summary>
    public static double LyricsFilm(LiveSceneKind kind) => kind switch
    {
        LiveSceneKind.Dream => 0.62,
        LiveSceneKind.Lane => 0.41,
        LiveSceneKind.Meadow => 0.38,
        LiveSceneKind.Kaleidoscope => 0.40,
        _ => LyricsFilmPlain,
    };

    /// <summary>
    /// Adds a fixed 0.1344 (0.12 × 1.12), so the plain film becomes 0.4544 and Dream's 0.62 becomes
    /// 0.7544. With the values above, the cap at 1 is never reached.
    /// </summary>
    public static double LyricsFilmBottom(LiveSceneKind kind) => Math.Min(1, LyricsFilm(kind) + 0.12 * 1.12);

    // all the off-the-table numbers — a NaN or Infinity from elsewhere lands in the middle, not at an edge
    public static double Reaction(double value) =>
        double.IsFinite(value) ? Math.Clamp(value, ReactionMin, ReactionMax) : 1;

    /// <summary>
    /// NaN or an infinity gives 1, 2.0 gives 1.6 and 0.1 gives 0.5.
    /// </summary>
    public static double Speed(double value) =>
        double.IsFinite(value) ? Math.Clamp(value, SpeedMin, SpeedMax) : 1;

    /// <summary>
    /// Exactly three scenes are free. Wall is among them, so the fallback in Drawn is always
    /// allowed.
    /// </summary>
    public static bool Free(LiveSceneKind kind) => kind is LiveSceneKind.Wall or LiveSceneKind.Orb
        or LiveSceneKind.Tide;

    /// <summary>
    /// A null status counts as fully open, as do exactly "activated" and "free". The match is
    /// case-sensitive, so any other string, including "Activated", leaves only the free scenes.
    /// </summary>
    public static bool AllOpen(string? licenceStatus) =>
        licenceStatus is null or "activated" or "free";

    public static bool Allowed(LiveSceneKind kind, string? licenceStatus) =>
        Free(kind) || AllOpen(licenceStatus);

    public static bool Locked(LiveSceneKind kind, string? licenceStatus) =>
        !Allowed(kind, licenceStatus);

    // what gets drawn: a passed-in kind more generous than arming allows is the way into the original free look
    public static LiveSceneKind Drawn(LiveSceneKind picked, string? licenceStatus) =>
        Allowed(picked, licenceStatus) ? picked : LiveSceneKind.Wall;
}
