using Needle.Diagnostics;
using Needle.Live;
using Needle.Rendering.Live.Scenes;

namespace Needle.Rendering.Live;

/// <summary>
/// Which live scenes exist. Anything else - any scene that hasn't been brought over yet - gets the
/// dark backdrop instead.
/// </summary>
public static class LiveScenes
{
    // The scenes, one per catalogue slot. A scene that hasn't been ported yet keeps its place: the
    // factory is all that says what is implemented, and anything it doesn't name is a dark backdrop.
    private static Func<LiveGpu, LiveScene>? Factory(LiveSceneKind kind) => kind switch
    {
        LiveSceneKind.Wall            => gpu => new LightWall(gpu),
        LiveSceneKind.Orb             => gpu => new OrbScene(gpu),
        LiveSceneKind.Sea             => gpu => new WireSea(gpu),
        LiveSceneKind.Dream           => gpu => new Daydream(gpu),
        LiveSceneKind.Fall            => gpu => new Freefall(gpu),
        LiveSceneKind.Silk            => gpu => new Silk(gpu),
        LiveSceneKind.Aurora          => gpu => new AuroraField(gpu),
        LiveSceneKind.Shoal           => gpu => new Shoal(gpu),
        LiveSceneKind.Veil            => gpu => new Veil(gpu),
        LiveSceneKind.Lane            => gpu => new Hyperlane(gpu),
        LiveSceneKind.Tide            => gpu => new Tide(gpu),
        LiveSceneKind.City            => gpu => new NeonCity(gpu),
        LiveSceneKind.MoonSea         => gpu => new MoonlitSea(gpu),
        LiveSceneKind.BlackHole       => gpu => new BlackHole(gpu),
        LiveSceneKind.Manhattan       => gpu => new NightManhattan(gpu),
        LiveSceneKind.Meadow          => gpu => new Meadow(gpu),
        LiveSceneKind.GlassHand       => gpu => new GlassHand(gpu),
        LiveSceneKind.Eclipse         => gpu => new Eclipse(gpu),
        LiveSceneKind.Rain            => RainOnGlass.Make,
        LiveSceneKind.Fireflies       => Fireflies.Make,
        LiveSceneKind.NeonAlley       => NeonAlley.Make,
        LiveSceneKind.Sakura          => SakuraNight.Make,
        LiveSceneKind.InkBloom        => InkBloom.Make,
        LiveSceneKind.Snow            => SnowNight.Make,
        LiveSceneKind.Koi             => KoiPond.Make,
        LiveSceneKind.Storm           => Thunderstorm.Make,
        LiveSceneKind.Vinyl           => VinylRoom.Make,
        LiveSceneKind.Orbit           => Orbit.Make,
        LiveSceneKind.Desert          => DesertNight.Make,
        LiveSceneKind.Kaleidoscope    => Kaleidoscope.Make,
        _                             => null,
    };

    /// <summary>Whether this kind has a scene behind it.</summary>
    public static bool IsPorted(LiveSceneKind kind) => Factory(kind) != null;

    /// <summary>
    /// The scene to draw, never null: a scene that doesn't exist is a dark backdrop, and one that
    /// threw while being made is too. Worth saying, once - silence here is the whole debugging story.
    /// </summary>
    public static LiveScene Make(LiveSceneKind kind, LiveGpu gpu)
    {
        // The try covers both the lookup and the constructor, so a scene that fails while
        // allocating its GPU resources ends up in the same fallback as an unknown kind.
        try
        {
            // Factory returns null for every kind it doesn't name, so adding a scene means adding
            // its line there; IsPorted follows automatically.
            var factory = Factory(kind);
            if (factory != null) return factory(gpu);
            Tell(kind, "isn't ported yet: a dark backdrop instead");
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A factory that throws is reported by its message alone, and the caller still gets a
            // drawable scene rather than the exception.
            Tell(kind, "couldn't be made (" + e.Message + "): a dark backdrop instead");
        }

        // Reached both when no factory exists and when one threw; the backdrop needs only the gpu,
        // so a scene that failed leaves the caller something to draw.
        return new LiveBackdrop(gpu);
    }

    /// <summary>
    /// Kinds already warned about.
    /// </summary>
    private static readonly HashSet<LiveSceneKind> told = new();

    private static void Tell(LiveSceneKind kind, string what)
    {
        // One warning per kind for the life of the process, whichever of the two reasons came
        // first; the lock guards the set against concurrent Make calls.
        lock (told) if (!told.Add(kind)) return;
        Log.Warn("live wallpaper: " + LiveCatalog.Raw(kind) + " " + what);
    }
}
