namespace Needle.Rendering.Lyrics;

/// <summary>A lyrics frame: the scene to draw and whether it is running.</summary>
public readonly record struct LyricsFrame(LyricsScene Scene, bool Running);
