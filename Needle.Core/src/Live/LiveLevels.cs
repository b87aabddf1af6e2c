/*
 * Immutable audio levels snapshot; Silent holds every field at zero.
 */
namespace Needle.Live;

public readonly record struct LiveLevels(float Bass, float Mid, float Treble, int Beats, float BeatStrength)
{
    public static readonly LiveLevels Silent = new();
}
