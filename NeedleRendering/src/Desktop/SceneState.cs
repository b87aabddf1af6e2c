using System.Numerics;
using Needle.Desktop;
using Needle.Media;

namespace Needle.Rendering.Desktop;

/// <summary>
/// Everything the scene reads each frame: the window, the current track, the cover, the lyrics, the
/// landing point and which mode the view is in.
/// </summary>
public sealed class SceneState
{
    /// <summary>
    /// Defaults stand until the real window size is set.
    /// </summary>
    public double Width { get; set; } = 1470d;
    public double Height { get; set; } = 956d;

    public DesktopStyle Style { get; set; }
    public Track? Track { get; set; }
    /// <summary>
    /// False whenever there is no track, so a missing track reads as paused.
    /// </summary>
    public bool Playing => Track?.Playing ?? false;
    public double Position { get; set; }

    /// <summary>The cover (and the palette it was decoded for). Null until the art loads.</summary>
    public Artwork? Art { get; set; }

    public SceneLyrics Lyrics { get; set; } = SceneLyrics.None;
    /// <summary>
    /// Derived from the window size on every read, so it follows resizes without being stored.
    /// </summary>
    public double K => DesktopLayout.Scale(Width, Height);

    /// <summary>Where the pieces gather. Null when there is no landing point.</summary>
    public Vector2? Landing { get; set; }

    /// <summary>Whether the lyrics are shown.</summary>
    public bool LyricsShown { get; set; }
    /// <summary>
    /// Falls back to the plain palette until the cover has loaded, so readers never see a null
    /// palette.
    /// </summary>
    public CoverPalette Palette => Art?.ScenePalette ?? CoverPalette.Plain;

    /// <summary>True once nothing is animating any more.</summary>
    public bool Settled { get; set; } = true;

    /// <summary>
    /// Starts true, like Settled, so a fresh scene begins at rest.
    /// </summary>
    public bool LyricsResting { get; set; } = true;
    public bool LiveFill { get; set; }

    /// <summary>Whether the pointer is over the cover.</summary>
    public bool CoverHovered { get; set; }
}
