namespace Needle.Media;

/// <summary>
/// The declared order is the default order for trying cover sources.
/// </summary>
public enum CoverSource { Apple, MusicBrainz, Deezer }   // Order is the default try-order
