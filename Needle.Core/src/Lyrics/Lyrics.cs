namespace Needle.Lyrics;

/// <summary>
/// Timed lyrics — the one quiet overlay on the desktop (change 12). Synced lyrics
/// move; anything else is just where the player is, so this IS the visible difference
/// between a line that means something and a line that merely exists.
/// </summary>
public enum LyricsStatus { None, Loading, Synced, Plain, Instrumental, NotFound, Unavailable }

/// <summary>What sits behind the words.</summary>
public enum LyricsBackdrop { Black, White, Cover, Aura, Live }

/// <summary>How the lyrics move.</summary>
public enum LyricsStyle
{
    /// <summary>
    /// The order of these members sets their numeric values.
    /// </summary>
    Lines,
    BigWords,
    Lens,
    Stars,
    Terminal,
    Glass,
    Chrome,
    Particles,
    Reveal,
    Breath,
    FlyThrough,
    Poster,
    Hologram,
    Shatter,
    Glow,
    Tunnel,
    Spiral,
    Globe,
    Slot,
    Zoom,
    Split,
    Wall,
    Metro,
    Waveform,
    Collage
}
