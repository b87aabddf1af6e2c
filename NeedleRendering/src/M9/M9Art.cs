using System;
using System.Runtime.InteropServices;
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using Needle.Rendering;

namespace Needle.Rendering.M9;

/// <summary>Little picture-drawing helpers shared by the M9 widgets.</summary>
public static class M9Art
{
	#region Drawing helpers --------------------------------------------------------------

	public static Color4 White(float a) => new Color4(1, 1, 1, a);

    /// <summary>Battery colour: red below 10 %, orange below 20 %, green otherwise.</summary>
    public static Color4 BatteryColor(int? battery)
    {
		// A null level counts as 100, so an unknown battery shows green.
		if ((battery ?? 100) < 10) return new Color4(1f, 0.27f, 0.23f, 1f);
        if ((battery ?? 100) < 20) return new Color4(1f, 0.62f, 0.04f, 1f);
        return new Color4(0.20f, 0.80f, 0.35f, 1f);
    }

    /// <summary>
    /// A hollow ring with round caps. <paramref name="fraction"/> runs clockwise from 12 o'clock;
    /// 1 draws a full circle in <paramref name="color"/> and 0 just the faint track.
    /// </summary>
    public static void Ring(ID2D1DeviceContext ctx, Vector2 centre, float d, float lineWidth,
                            double fraction, Color4 color)
    {
		float radius = d / 2;
        using (var track = ctx.CreateSolidColorBrush(White(0.18f)))
            ctx.DrawEllipse(new(centre, radius, radius), track, lineWidth);
        // Clamping first means out-of-range input draws either the bare track or a full ring.
        fraction = Math.Clamp(fraction, 0, 1);
        if (fraction <= 0) return;
        using var brush = ctx.CreateSolidColorBrush(color);
        using var cap = ctx.Factory.CreateStrokeStyle(new StrokeStyleProperties { StartCap = CapStyle.Round, EndCap = CapStyle.Round });
        // Near-full fractions draw a closed ellipse, since an arc whose end meets its start would
        // draw nothing.
        if (fraction >= 0.9999) { ctx.DrawEllipse(new(centre, radius, radius), brush, lineWidth); return; }
		// Angle runs clockwise from 12 o'clock: 0.25 gives π/2, so the end lands at (centre.X +
		// radius, centre.Y).
		double angle = fraction * 2 * Math.PI;
		var top = centre + new Vector2(0, -radius);
		var end = centre + new Vector2((float)(radius * Math.Sin(angle)), (float)(-radius * Math.Cos(angle)));
        using var path = ctx.Factory.CreatePathGeometry();
        using (var sink = path.Open())
        {
            sink.BeginFigure(top, FigureBegin.Hollow);
            // Past half a turn the large arc must be picked, or the short way round would be
            // drawn.
            sink.AddArc(new ArcSegment
            {
                Point = end, Size = new(radius, radius), RotationAngle = 0,
                SweepDirection = SweepDirection.Clockwise, ArcSize = fraction > 0.5 ? ArcSize.Large : ArcSize.Small,
            });
            sink.EndFigure(FigureEnd.Open);
            sink.Close();
        }
        ctx.DrawGeometry(path, brush, lineWidth, cap);
    }

    /// <summary>
    /// The weather glyph's colour: the sun symbols are yellow, everything else is white.
    /// </summary>
    public static Color4 WeatherColor(string sf) =>
		sf == "sun.max.fill" || sf == "sun.min.fill"
            ? new Color4(1f, 0.84f, 0.04f, 1f) : White(1f);

    /// <summary>An <see cref="Artwork"/> as a device bitmap, or null when there is none.</summary>
    public static unsafe ID2D1Bitmap1? Bitmap(ID2D1DeviceContext ctx, Artwork? art)
    {
		if (art is null) return null;
        // Pixels are pinned only for the CreateBitmap call, which copies them; rows are taken as
        // tightly packed at width*4.
        fixed (byte* pixels = art.Pixels)
            return ctx.CreateBitmap(new(art.Width, art.Height), (nint)pixels, (uint)(art.Width * 4),
                                    new BitmapProperties1(new Vortice.DCommon.PixelFormat(Vortice.DXGI.Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied)));
    }

    /// <summary>
    /// Renders with <paramref name="draw"/> into a private premultiplied B8G8R8A8 bitmap on the
    /// Direct2D device of <paramref name="g"/> and returns its pixels, rows packed at width*4.
    /// </summary>
    public static byte[] Offscreen(Graphics g, int w, int h,
                                   Action<ID2D1DeviceContext> draw)
    {
        var dev = g.D2D;
        var pixelFormat = new Vortice.DCommon.PixelFormat(Vortice.DXGI.Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied);

        using var ctx = dev.CreateDeviceContext(DeviceContextOptions.None);
        using var bitmap = ctx.CreateBitmap(new(w, h), 0, 0,
                                            new BitmapProperties1(pixelFormat, 96, 96, BitmapOptions.Target | BitmapOptions.CannotDraw));
        // The bitmap is a target that can't be drawn from, so it is read back through a separate
        // CPU-readable copy.
        ctx.Target = bitmap;
        ctx.TextAntialiasMode = Vortice.Direct2D1.TextAntialiasMode.Grayscale;
        ctx.BeginDraw();
        // Clearing to transparent black keeps undrawn pixels at zero alpha in the premultiplied
        // output.
        ctx.Clear(new(0, 0, 0, 0));
        draw(ctx);
        ctx.EndDraw();
        // The target is detached before the copy so the rendered bitmap isn't still bound when it
        // is read.
        ctx.Target = null;

        // Copy into a CPU-readable staging bitmap; read it row by row because the readback pitch
        // usually isn't width*4.
        using var cpu = ctx.CreateBitmap(new(w, h), 0, 0,
                                         new BitmapProperties1(pixelFormat, 96, 96,
                                             BitmapOptions.CannotDraw | BitmapOptions.CpuRead));
        cpu.CopyFromBitmap(bitmap);
        var mapped = cpu.Map(Vortice.Direct2D1.MapOptions.Read);
        var rgba = new byte[w * h * 4];
        try
        {
            // With w = 10 the output row is 40 bytes while the mapped pitch may be larger; only
            // the first w*4 bytes of each row are kept.
            for (int y2 = 0; y2 < h; y2++)
                Marshal.Copy(mapped.Bits + y2 * (int)mapped.Pitch, rgba, y2 * w * 4, w * 4);
        }
        finally
        {
            // Unmap runs even when a copy throws, so the staging bitmap isn't left mapped.
            cpu.Unmap();
        }

		return rgba;
    }

    #endregion

	public static readonly Color4 Accent = Sketch.Hex(0x0A84FFu, 1);
    public static readonly Color4 Orange = Sketch.Hex(0xFF9F0Au, 1);
	public static readonly Color4 LevelGreen = new(0.27f, 0.87f, 0.43f, 1f);
}
