namespace Needle.Wallpapers;

/// <summary>
/// The pictures placed per monitor when the span was set: monitor id to the picture each one showed.
/// </summary>
public sealed class SpanPictures : Dictionary<string, string>;
