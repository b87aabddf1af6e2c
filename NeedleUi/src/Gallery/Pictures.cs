using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Needle.Diary;
using Needle.Diagnostics;
using Needle.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.UI;

namespace Needle.Ui.Gallery;

/// <summary>The gallery's pictures: decoding, shadows and cover backdrops.</summary>
internal static class Pictures
{
    public static readonly FontFamily Rounded = new("ms-appx:///Assets/Fonts/Nunito.ttf#Nunito");

    public static Color Of(Rgb c, double a = 1) => Color.FromArgb((byte)Math.Round(a * 255), c.R8, c.G8, c.B8);

    /// <summary>Decodes to at most <paramref name="maxPixels"/>, fitted to the cover size when one is given.</summary>
    public static async Task<Pixels?> DecodeAsync(byte[] bytes, int maxPixels, int coverW = 0, int coverH = 0)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(bytes.AsBuffer());
            // Rewinds after writing so the decoder reads from the start of the stream.
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            // The returned width and height are the oriented size, which matches the rows that
            // GetPixelDataAsync hands back.
            var (transform, vw, vh) = Scaled(decoder, maxPixels, coverW, coverH);
            var data = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
            return new Pixels(vw, vh, data.DetachPixelData());
        }
        catch (Exception x) { Log.Warn("picture couldn't be read: " + x.Message); return null; }
    }

    /// <summary>The transform every decode uses, and the size it lands on: one place for the size, so the readback and the WriteableBitmap can't disagree.</summary>
    static (BitmapTransform, int, int) Scaled(BitmapDecoder decoder, int maxPixels, int coverW, int coverH)
    {
        var (w, h) = PictureSize.Fit((int)decoder.OrientedPixelWidth, (int)decoder.OrientedPixelHeight, maxPixels, coverW, coverH);
        // Compares the oriented width with the file's stored width. A 90° or 270° EXIF rotation
        // swaps them, so the scaled size must be given in the file's own axes.
        bool turned = decoder.OrientedPixelWidth != decoder.PixelWidth; // rotated by its orientation: swap back to the file's axes
        // The scale is applied before the orientation, so a 400×300 target on a turned picture
        // asks for 300×400, and the orientation then makes it 400×300.
        var t = new BitmapTransform { ScaledWidth = (uint)(turned ? h : w), ScaledHeight = (uint)(turned ? w : h), InterpolationMode = BitmapInterpolationMode.Fant };
        return (t, w, h);
    }

    /// <summary>A picture file decoded straight into a bitmap: premultiplied alpha, colour managed to sRGB.</summary>
    public static async Task<WriteableBitmap?> DecodeBitmapFileAsync(string path, int maxPixels, int coverW = 0, int coverH = 0)
    {
        try
        {
            var bytes = await File.ReadAllBytesAsync(path);
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(bytes.AsBuffer());
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            var t = Scaled(decoder, maxPixels, coverW, coverH).Item1;
            using var bmp = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                t, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
            var wb = new WriteableBitmap(bmp.PixelWidth, bmp.PixelHeight);
            bmp.CopyToBuffer(wb.PixelBuffer);
            wb.Invalidate();
            return wb;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (Exception x) { Log.Warn("picture couldn't be read: " + x.Message); return null; }
    }

    /// <summary>The pixels back out of a bitmap.</summary>
    public static Pixels PixelsOf(WriteableBitmap bmp) =>
        new(bmp.PixelWidth, bmp.PixelHeight, bmp.PixelBuffer.ToArray());

    /// <summary>Pixels as the app's own image.</summary>
    public static WriteableBitmap Bitmap(Pixels p)
    {
        var bmp = new WriteableBitmap(p.Width, p.Height);
        using (var s = bmp.PixelBuffer.AsStream()) s.Write(p.Bgra);
        bmp.Invalidate();
        return bmp;
    }

    // The soft shadow behind a rounded rect: one bitmap per size, corner, blur and opacity.
    static readonly Dictionary<string, WriteableBitmap> shadows = new();

    /// <summary>Forget cached shadows.</summary>
    public static void ForgetShadows() => shadows.Clear();

    public static Canvas Shadow(double w, double h, double corner, double radius, double opacity, double dy)
    {
        // The margin is set to one and a half times the blur radius. For example, radius 10 gives
        // a margin of 15, and a 100×60 card gets a 130×90 canvas.
        double margin = Math.Ceiling(radius * 1.5); // room for the blur
        int cw = (int)Math.Ceiling(w + margin * 2), ch = (int)Math.Ceiling(h + margin * 2);
        // The key leaves out dy because the offset is applied to the Image placement, not the
        // bitmap. Two shadows that differ only in dy share one cached bitmap.
        var key = FormattableString.Invariant($"{w}x{h}r{corner}b{radius}o{opacity}");
        if (!shadows.TryGetValue(key, out var bmp))
        {
            var alpha = new byte[cw * ch * 4];
            for (int y = 0; y < ch; y++) for (int x = 0; x < cw; x++)
            {
                // Samples at pixel centres shifted into the card's coordinates, so the first
                // margin pixels fall outside the card and stay transparent.
                double px = x + 0.5 - margin, py = y + 0.5 - margin;
                // Clamps to the nearest point of the inner rectangle inset by the corner. A pixel
                // is inside when it lies within the corner distance of that point, which rounds
                // only the corners.
                double cx = Math.Clamp(px, corner, w - corner), cy = Math.Clamp(py, corner, h - corner);
                if (px >= 0 && py >= 0 && px <= w && py <= h && (px - cx) * (px - cx) + (py - cy) * (py - cy) <= corner * corner)
                    alpha[(y * cw + x) * 4 + 3] = (byte)Math.Round(255 * opacity);
            }
            // The blur gets half the radius, so the spread stays inside the 1.5× margin.
            bmp = Bitmap(SoftImage.Blur(new Pixels(cw, ch, alpha), radius / 2));
            shadows[key] = bmp;
        }
        var img = new Image { Source = bmp, Stretch = Stretch.Fill, Width = cw, Height = ch };
        // Pulls the image back by the margin so the unblurred card lines up with the canvas
        // origin.
        Canvas.SetLeft(img, -margin);
        Canvas.SetTop(img, -margin + dy);
        // The canvas keeps the card's size, so layout ignores the overflowing blur. Hit testing is
        // off so clicks pass through to the card.
        return new Canvas { Width = w, Height = h, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false, Children = { img } };
    }

    /// <summary>The ground a cover's illustration stands on: tiny, soft, and saturated where the picture is.</summary>
    public static Pixels Aura(Pixels cover)
    {
        // Shrinking to 96×96 first keeps the blur and saturation cheap whatever the cover's size.
        var small = SoftImage.Resize(cover, 96, 96);
        return SoftImage.Saturate(SoftImage.Blur(small, 7), 1.35);
    }
}
