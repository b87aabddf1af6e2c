/*
 * Holds a timestamped frame as a raw pixel pointer, and Row(y) returns pixels plus y times pitch,
 * computed as a native int.
 */
namespace Needle.Rendering;

public readonly unsafe struct CapturedFrame(long time, int width, int height, byte* pixels, int pitch)
{
    public long Time { get; } = time;
    public int Width { get; } = width;
    public int Height { get; } = height;

    public byte* Row(int y) => pixels + y * (nint)pitch;
}
