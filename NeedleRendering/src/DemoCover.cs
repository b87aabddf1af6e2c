/*
 * Renders a fixed 640×640 demo album cover with Direct2D and DirectWrite, copies it into a
 * CPU-readable bitmap, and packages the BGRA bytes as an Artwork. Make draws a vertical gradient,
 * a radial glow, a stack of translucent bands and two lines of text. It then reads the pixels back
 * row by row and derives an average colour and a lightened tint. AverageOf turns the channel means
 * into HSV through Artwork's helpers, boosts saturation and puts a floor under brightness.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Needle.Rendering;

public static class DemoCover
{
    public static Artwork Make(Graphics g, Fonts fonts)
    {
        using var ctx = g.D2D.CreateDeviceContext();
        var px = new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied);
        // The render target is marked CannotDraw, so it can be drawn into but not mapped; the
        // pixels reach the CPU through the readback bitmap below.
        using var target = ctx.CreateBitmap(new SizeI(640, 640), nint.Zero, 0,
            new BitmapProperties1(px, 96, 96, BitmapOptions.Target | BitmapOptions.CannotDraw));
        // Only this CpuRead bitmap can be mapped, which is why the finished target is copied into
        // it after EndDraw.
        using var readback = ctx.CreateBitmap(new SizeI(640, 640), nint.Zero, 0,
            new BitmapProperties1(px, 96, 96, BitmapOptions.CannotDraw | BitmapOptions.CpuRead));
        // The target must be set before BeginDraw, or the drawing calls have nowhere to render.
        ctx.Target = target;
        ctx.BeginDraw();
        using (var gradient = ctx.CreateGradientStopCollection([
            new(0, new(0.99f, 0.66f, 0.36f, 1)),
            new(0.5f, new(0.88f, 0.30f, 0.43f, 1)),
            new(1, new(0.24f, 0.15f, 0.43f, 1)),
        ]))
        using (var brush = ctx.CreateLinearGradientBrush(new(new(0, 0), new(0, 640)), gradient))
            ctx.FillRectangle(new System.Drawing.RectangleF(0, 0, 640, 640), brush);
        using (var glow = ctx.CreateGradientStopCollection([
            new(0, new(1, 0.95f, 0.78f, 1)),
            new(1, new(1, 0.72f, 0.42f, 0)),
        ]))
        using (var brush = ctx.CreateRadialGradientBrush(new(new(320, 390), Vector2.Zero, 190, 190), glow))
            ctx.FillEllipse(new(new(320, 390), 190, 190), brush);
        // The bands grow by 3 px each and are spaced by their height plus 13, starting at y=440
        // with h=3, then y=456 with h=6, then y=475 with h=9. The eighth band sits at y=615 with
        // h=24 and ends at 639, inside the canvas.
        using (var brush = ctx.CreateSolidColorBrush(new(0.20f, 0.11f, 0.34f, 0.62f)))
            for (int i = 0, y = 440; i < 8; i++)
            {
                float height = 3 + i * 3;
                ctx.FillRectangle(new System.Drawing.RectangleF(0, y, 640, height), brush);
                y += (int)height + 13;
            }
        using var ink = ctx.CreateSolidColorBrush(new(1, 1, 1, 0.93f));
        using var titleFormat = fonts.Format(22, Weight.Heavy);
        using var title = fonts.Layout("NOVA LANE", titleFormat);
        using var spacing = title.QueryInterface<IDWriteTextLayout1>();
        // Adds 7 DIPs of trailing space after each character, over a range of 9 characters
        // starting at 0, which covers the whole title.
        spacing.SetCharacterSpacing(0, 7, 0, new TextRange(0, 9));
        ctx.DrawTextLayout(new(40, 40), title, ink);
        using var albumFormat = fonts.Format(34, Weight.Regular, FontDesign.Serif, italic: true);
        using var album = fonts.Layout("Golden Hour", albumFormat);
        // The album line is placed below the measured height of the title plus a 6 DIP gap, so it
        // follows the title's actual size.
        ctx.DrawTextLayout(new(40, 40 + title.Metrics.Height + 6), album, ink);
        ctx.EndDraw();
        readback.CopyFromBitmap(target);
        // The mapped pitch can be larger than 640*4, so rows are copied one at a time into a
        // tightly packed array.
        var map = readback.Map(Vortice.Direct2D1.MapOptions.Read);
        var pixels = new byte[640 * 640 * 4];
        for (int y = 0; y < 640; y++)
            Marshal.Copy(map.Bits + y * (nint)map.Pitch, pixels, y * 640 * 4, 640 * 4);
        // The Bits pointer is only valid while mapped, so every row is copied before Unmap.
        readback.Unmap();
        var average = AverageOf(pixels);
        return new Artwork
        {
            Key = "demo:golden-hour",
            Width = 640,
            Height = 640,
            Pixels = pixels,
            Average = average,
            Tint = Artwork.Lighten(average, 0.45),
        };
    }

    /// <summary>
    /// Sums the B, G and R bytes of each 4-byte pixel and ignores alpha, then divides by the pixel
    /// count to get 0–1 means. With an empty array the count is 0 and the means become NaN.
    /// </summary>
    static Windows.UI.Color AverageOf(byte[] bgra)
    {
        double b = 0, gg = 0, r = 0;
        for (int i = 0; i < bgra.Length; i += 4)
        {
            b += bgra[i];
            gg += bgra[i + 1];
            r += bgra[i + 2];
        }
        double count = bgra.Length / 4;
        (double h, double s, double v) = Artwork.Hsv(r / count / 255, gg / count / 255, b / count / 255);
        // Saturation is scaled by 1.35 and capped at 1, and value is floored at 0.22. For example,
        // s=0.5 becomes 0.675 and v=0.1 becomes 0.22.
        return Artwork.FromHsv(h, Math.Min(1, s * 1.35), Math.Max(0.22, v));
    }

    /// <summary>
    /// Narrows double channels to the float Color4, with alpha defaulting to fully opaque.
    /// </summary>
    internal static Color4 Rgba(double r, double gg, double b, double a = 1) => new((float)r, (float)gg, (float)b, (float)a);
}
