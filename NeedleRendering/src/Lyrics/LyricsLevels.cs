namespace Needle.Rendering.Lyrics;

/// <summary>
/// The tune's levels as the lyrics hear them: bass, mid, treble and kick (0 to 1), and how much of
/// them is heard (0 in silence, where the words alone drive the waveform, to 1 with audio).
/// </summary>
public readonly record struct LyricsLevels(float Bass, float Mid, float Treble, float Kick, float Heard)
{
    /// <summary>Nothing heard.</summary>
    public static readonly LyricsLevels Silence = new();
}
