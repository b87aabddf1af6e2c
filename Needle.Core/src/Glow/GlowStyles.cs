using Needle.Live;

namespace Needle.Glow;

/// <summary>What each <see cref="GlowStyle"/> is called in the files and the channel — the direct set-this commands answer in these words, so nobody remembers anything that isn't already on the page.</summary>
public static class GlowStyles
{
    /// <summary>The raw word a style is <i>written</i> as — <c>@live glow.style --set …</c>, the debug panel's toggle and the settings file must all agree, or a toggle sets what the menu then shows wrong.</summary>
    public static string Raw(GlowStyle s) => s switch
    {
        GlowStyle.Edges => "edges",
        GlowStyle.Corners => "corners",
        GlowStyle.Sides => "sides",
        _ => "rim",
    };

    /// <summary>The style the direct command or a settings file asked for under <paramref name="raw"/> — rim when the word is none of them, and the older settings file's <c>stage</c> as edges.</summary>
    public static GlowStyle Parse(string raw) => raw switch
    {
        "edges" or "stage" => GlowStyle.Edges,
        "corners" => GlowStyle.Corners,
        "sides" => GlowStyle.Sides,
        _ => GlowStyle.Rim,
    };

    /// <summary>The motion a command or a settings file asked for — music when the word is anything that isn't <c>steady</c>.</summary>
    public static GlowMotion ParseMotion(string raw) => raw == "steady" ? GlowMotion.Steady : GlowMotion.Music;

    /// <summary>
    /// Rim comes first as the free style; Drawn falls back to it whenever a style is locked.
    /// </summary>
    public static readonly GlowStyle[] All = [GlowStyle.Rim, GlowStyle.Edges, GlowStyle.Corners, GlowStyle.Sides];

    /// <summary>True for the style the free apps are born on — the one that's drawn however the licence stands.</summary>
    public static bool Free(GlowStyle s) => s == GlowStyle.Rim;

    /// <summary>True when the stored <paramref name="s"/> isn't the one drawn under <paramref name="licenceStatus"/>.</summary>
    public static bool Locked(GlowStyle s, string? licenceStatus) => !Free(s) && !LiveCatalog.AllOpen(licenceStatus);

    /// <summary>The style drawn and offered under <paramref name="licenceStatus"/> — <paramref name="s"/> itself when in force, the free one while locked.</summary>
    public static GlowStyle Drawn(GlowStyle s, string? licenceStatus) => Locked(s, licenceStatus) ? GlowStyle.Rim : s;
}
