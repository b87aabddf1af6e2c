namespace Needle.Desktop;

public interface IDesktopWords : IDisposable
{
    /// <summary>
    /// Typed as object so this core assembly stays free of WPF references.
    /// </summary>
    object? Root { get; }                                   // a FrameworkElement, as the desktop's scene expects

    /// <summary>
    /// The size is in the scene's layout units; RenderAsync takes pixels and a scale separately.
    /// </summary>
    void Resize(double width, double height);

    /// <summary>Change 12. One source of truth: the same two things any renderer takes —
    /// the track and a way to ask where playback is.</summary>
    void SetTrack(Needle.Media.Track track, Func<DateTimeOffset, double> positionAt);

    /// <summary>Change 13. The decoded backdrop, or null. Same contract as SetTrack — the
    /// scene never asks about the feature; it forwards whatever it has.</summary>
    void SetArtwork(object? artwork);                       // System.Windows.Media.ImageSource

    /// <summary>
    /// The scene forwards whatever it has whether shown or not.
    /// </summary>
    void SetShown(bool shown);
    /// <summary>Change 12. The scene pixels on top of their backdrop — transparent where
    /// the lyrics aren't, so the desktop's own still art on the layer below shows
    /// through.</summary>
    Task<byte[]> RenderAsync(int pixelWidth, int pixelHeight, double scale);
}

public enum DesktopLayer { Classic, Raised, Bottom }

/// <summary>Where the clock sits on the glass.</summary>
public enum ClockPosition { Top, Center, Bottom }

/// <summary>What the clock paints the numerals with (change 12, Appearance). Black and
/// White are what they are on the glass; Cover is the track's own art, sampled under
/// the numerals; Custom is the one colour the person picked.</summary>
public enum ClockInk { White, Black, Cover, Custom, Wallpaper }

/// <summary>
/// Same members as LyricsStatus and LockLyricsStatus, each kept in its own namespace.
/// </summary>
public enum SceneLyricsStatus { None, Loading, Synced, Plain, Instrumental, NotFound, Unavailable }
