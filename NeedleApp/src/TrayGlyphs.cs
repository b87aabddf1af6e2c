/*
 * Renders the tray's music note into a square, top-down BGRA pixel buffer. MusicNotePixels picks a
 * glyph by size and draws it through Draw at sixteen sub-pixel offsets, all on one device context.
 * Crispness scores each render and the highest is kept, then Centred shifts its ink by whole
 * pixels. MusicNote passes the result to the tray icon builder.
 */
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.DXGI;

namespace Needle.App;

/// <summary>
/// The tray's music note, drawn from the icon font. How sharp a small glyph comes out
/// depends on the sub-pixel offset its outline starts at, so it is drawn at sixteen
/// offsets, one per quarter-pixel phase, and the sharpest render is kept.
/// </summary>
internal static class TrayGlyphs
{
    private const char Note16 = '\uE853', Note20 = '\uE854', Note24 = '\uE855';

    public static byte[] MusicNotePixels(Needle.Rendering.Graphics g, Needle.Rendering.Fonts fonts, int size, bool light)
    {
        // Below 18 takes Note16, 18 to 21 take Note20, and 22 or more take Note24; a size of 20
        // gets Note20.
        char glyph = size < 18 ? Note16 : size < 22 ? Note20 : Note24;
        using var ctx = g.D2D.CreateDeviceContext(DeviceContextOptions.None);
        byte[]? best = null;
        double sharpest = -1;
        for (int phase = 0; phase < 16; phase++)
        {
            // The phase splits into a quarter-pixel grid: x is phase % 4 and y is phase / 4, so
            // phase 6 draws at (0.5, 0.25).
            var bgra = Draw(ctx, fonts, glyph, size, new System.Numerics.Vector2(phase % 4 * 0.25f, phase / 4 * 0.25f), light);
            double c = Crispness(bgra);
            // The score is never negative and sharpest starts at -1, so the first render always
            // sets best. With the strict comparison, the earliest phase wins a tie.
            if (c > sharpest) { sharpest = c; best = bgra; }
        }
        return Centred(best!, size);
    }

    /// <summary>
    /// Moves the ink so it sits centred in its frame, whole pixels only.
    /// </summary>
    private static byte[] Centred(byte[] bgra, int size)
    {
        // The bounds start inverted so that any pixel with alpha above 40 narrows them. right
        // stays -1 when no pixel passes, and the buffer then comes back unchanged.
        int left = size, right = -1, top = size, bottom = -1;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                if (bgra[(y * size + x) * 4 + 3] > 40)
                { left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y); }
        if (right < 0) return bgra;
        // For size 16 with ink from column 2 to 11, dx = (15 - 11 - 2) / 2 = 1, so the ink moves
        // to columns 3 to 12. Integer division truncates, so an odd margin leaves the extra pixel
        // on one side.
        int dx = (size - 1 - right - left) / 2, dy = (size - 1 - bottom - top) / 2;
        if (dx == 0 && dy == 0) return bgra;
        var moved = new byte[bgra.Length];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Each destination pixel reads from the source shifted back; where that falls
                // outside the frame, the pixel stays transparent zero.
                int sx = x - dx, sy = y - dy;
                if (sx >= 0 && sy >= 0 && sx < size && sy < size)
                    Array.Copy(bgra, (sy * size + sx) * 4, moved, (y * size + x) * 4, 4);
            }
        return moved;
    }

    /// <summary>Packs the note into a tray icon handle.</summary>
    public static nint MusicNote(Needle.Rendering.Graphics g, Needle.Rendering.Fonts fonts, int size, bool light)
        => Needle.Platform.TrayIcon.IconFromPixels(size, MusicNotePixels(g, fonts, size, light));

    private static double Crispness(byte[] bgra)
    {
        double sum = 0;
        // Summing squared alpha favours solid pixels over spread-out partial ones: a single 255
        // scores 65025, while two pixels at 128 score 32768.
        for (int i = 3; i < bgra.Length; i += 4) sum += (double)bgra[i] * bgra[i];
        return sum;
    }

    private static byte[] Draw(ID2D1DeviceContext ctx, Needle.Rendering.Fonts fonts, char glyph, int size, System.Numerics.Vector2 offset, bool light)
    {
        var pf = new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied);
        using var bitmap = ctx.CreateBitmap(new Vortice.Mathematics.SizeI(size, size), System.IntPtr.Zero, 0,
            new BitmapProperties1(pf, 96, 96, BitmapOptions.Target));
        ctx.Target = bitmap;
        ctx.BeginDraw();
        ctx.Transform = System.Numerics.Matrix3x2.Identity;
        ctx.Clear(new Vortice.Mathematics.Color4(0, 0, 0, 0));
        ctx.TextAntialiasMode = Vortice.Direct2D1.TextAntialiasMode.Grayscale;
        using (var format = fonts.IconFormat(size, false))
        {
            format.TextAlignment = TextAlignment.Center;
            format.ParagraphAlignment = ParagraphAlignment.Center;
            using var layout = fonts.Layout(glyph.ToString(), format, size, size);
            // Light mode draws near-black ink at 26/255, otherwise the ink is white.
            float ink = light ? 26f / 255 : 1f;
            using var brush = ctx.CreateSolidColorBrush(new Vortice.Mathematics.Color4(ink, ink, ink, 1));
            ctx.DrawTextLayout(offset, layout, brush);
        }
        ctx.EndDraw();
        ctx.Target = null;
        using var staging = ctx.CreateBitmap(new Vortice.Mathematics.SizeI(size, size), System.IntPtr.Zero, 0,
            new BitmapProperties1(pf, 96, 96, BitmapOptions.CpuRead | BitmapOptions.CannotDraw));
        staging.CopyFromBitmap(bitmap);
        var map = staging.Map(MapOptions.Read);
        try
        {
            var bgra = new byte[size * size * 4];
            for (int y = 0; y < size; y++)
                System.Runtime.InteropServices.Marshal.Copy(map.Bits + y * (int)map.Pitch, bgra, y * size * 4, size * 4);
            return bgra;
        }
        finally { staging.Unmap(); }
    }
}
