/*
 * A colour held as 0–1 doubles; the byte views clamp and then round, so 0.5 gives 128.
 */
namespace Needle.Diary;

public readonly record struct Rgb(double R, double G, double B)
{
    public byte R8 => (byte)Math.Round(Math.Clamp(R, 0, 1) * 255);
    public byte G8 => (byte)Math.Round(Math.Clamp(G, 0, 1) * 255);
    public byte B8 => (byte)Math.Round(Math.Clamp(B, 0, 1) * 255);
}
