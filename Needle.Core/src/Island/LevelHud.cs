using Needle.Audio;

namespace Needle.Island;

/// <summary>
/// A level, while it's being changed with the island closed: the glyph and how much
/// of it there is.
/// </summary>
public sealed record LevelHud(LevelKind Kind, double Level, bool Muted, string Symbol, bool OverOpen = false);
