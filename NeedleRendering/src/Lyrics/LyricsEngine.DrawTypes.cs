/*
 * Declares the fixed-layout value types the lyrics engine works with: three sequentially laid out
 * parameter structs whose byte layout follows their field order, small enums that pick shapes,
 * faces and collage, metro and poster styles, and plain field records for a single draw, a shatter
 * pose, a wave word and a shard cut.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;

namespace Needle.Rendering.Lyrics;

public sealed unsafe partial class LyricsEngine : IDisposable
{
    /// <summary>
    /// With LayoutKind.Sequential and 4-byte floats the offsets are Center 0, Ink 32, Shadow
    /// through Stroke 96 to 127, UvRect 128, Effect 144 and Fx 160, for 176 bytes in all.
    /// Reordering, adding or resizing a field moves every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WordUniforms
    {
        public Vector2 Center;
        public Vector2 Half;
        public Vector2 Viewport;
        public Vector2 BarPad;
        public Vector4 Ink;
        public Vector4 BarInk;
        public Vector4 TextRect;
        public Vector4 BarText;
        public float Shadow;
        public float Alpha;
        public float Bar;
        public float Corner;
        public float Angle;
        public float Glow;
        public float Shape;
        public float Stroke;
        public Vector4 UvRect;
        public float Effect;
        /// <summary>
        /// FxPad0 and FxPad1 fill bytes 152 to 159, so Fx starts at offset 160, a multiple of 16.
        /// </summary>
        public float FxTime;
        public float FxPad0;
        public float FxPad1;
        public Vector4 Fx;
    }

    /// <summary>
    /// Eight 4-byte fields make 32 bytes. Mode is the only int, and Pad0 and Pad1 fill the tail.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BackUniforms
    {
        public float Aspect;
        public float Time;
        public int Mode;
        public float Alpha;
        public float Width;
        public float Height;
        public float Pad0;
        public float Pad1;
    }

    /// <summary>
    /// Eight floats make 32 bytes, the same size as BackUniforms.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FrontUniforms
    {
        public float Aspect;
        public float Lens;
        public float Centre;
        public float Fill;
        public float Style;
        public float Time;
        public float Pad0;
        public float Pad1;
    }

    internal enum Shape { Glyph, Line, Ring }
    /// <summary>
    /// Member order sets the underlying values: Word is 0 and W100 through W900 are 5 through 13.
    /// Inserting a member renumbers every member after it.
    /// </summary>
    internal enum Face {
        Word, WordItalic, Mono, Lines, Message,
        W100, W200, W300, W400, W500, W600, W700, W800, W900
    }

    private enum CollageCase { Upper, Lower }

    private enum MetroShape { Bar, Slope, Drop }

    private enum PosterFace { Heavy, Serif }

    private enum PosterRole { Plain, Small, Hero, Hollow, Tag, Strip }

    private enum PosterTint { Pop, Deep }

    /// <summary>
    /// Ink, BarInk and BarText are Vector3 here, while WordUniforms holds its colours as Vector4.
    /// Stretch is nullable, so "no stretch" is kept apart from a zero vector.
    /// </summary>
    internal struct Draw
    {
        public Glyph Glyph;
        public System.Numerics.Vector2 Center;
        public float Size;
        public System.Numerics.Vector3 Ink, BarInk, BarText;
        public float Bar, Shadow, Alpha;
        public float Angle;
        public System.Numerics.Vector2? Stretch;
        public float Glow;
        public Shape Shape;
        public float Stroke;
        public bool Taper;
        public float Radius;
        public System.Numerics.Vector4 Piece;
        public float Effect;
        public System.Numerics.Vector4 Fx;
    }

    private struct ShatterPose
    {
        public System.Numerics.Vector2 Center;
        public float Size, Angle, Alpha;
        public System.Numerics.Vector3 Ink;
        public float Full;
        public string Symbol;
        public System.Numerics.Vector2 IconCenter;
        public float IconSize, IconFull, IconAlpha;
    }

    private struct WaveWord
    {
        public int J;
        public System.Numerics.Vector2 Center;
        public float Bx, Angle, Bend, Size, Big, Natural, Alpha, Rise, Glow;
        public System.Numerics.Vector3 Ink;
    }

    private struct ShardCut
    {
        public System.Numerics.Vector4 Rect;
        public System.Numerics.Vector2 Cell;
        public System.Numerics.Vector2 Half;
        public System.Numerics.Vector2 Middle;
        public System.Numerics.Vector4 Cuts;
        public float Aspect;
        public int Id;
    }
}
