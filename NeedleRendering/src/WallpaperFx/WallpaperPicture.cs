using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using Vortice.Direct2D1;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.UI.Composition;

namespace Needle.Rendering.WallpaperFx;

/// <summary>
/// The wallpaper itself, decoded for the graphics context, and drawn into a rect at the same cover scale and centring.
/// </summary>
public static class WallpaperPicture
{
    /// <summary>The picture decoded to its display resolution: cover-scaled to fill <paramref name="width"/> x
    /// <paramref name="height"/>, with the orientation tag applied. Null when the picture can't be read.</summary>
    public static async Task<Artwork?> DecodeFillAsync(string path, int width, int height)
        => (await DecodeFillSizedAsync(path, width, height).ConfigureAwait(false))?.Artwork;

    /// <summary>The artwork with the original oriented pixel size.</summary>
    public static Task<(Artwork Artwork, int Width, int Height)?> DecodeFillSizedAsync(string path, int width, int height) =>
        Task.Run<(Artwork Artwork, int Width, int Height)?>(async () =>
        {
            try
            {
                // Read on the pool thread and decode from the bytes.
                var bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
                using var stream = new MemoryStream(bytes);
                var decoder = await BitmapDecoder.CreateAsync(stream.AsRandomAccessStream());
                int ow = (int)decoder.OrientedPixelWidth, oh = (int)decoder.OrientedPixelHeight;
                var (w, h) = Needle.Desktop.Parallax.FillDecode(ow, oh, width, height);
                // A non-positive size from FillDecode means the picture cannot be cover-scaled, so
                // it is treated like an unreadable file.
                if (w <= 0 || h <= 0) return null;
                var transform = new BitmapTransform();
                // When the target size equals the oriented size, the transform stays empty and the
                // pixels are decoded without scaling.
                if (w != ow || h != oh)
                {
                    // Oriented and stored widths differ when the orientation tag turns the picture
                    // a quarter-turn. The scaled size is given in stored axes, so width and height
                    // are swapped to land on w x h after orientation.
                    bool turned = decoder.OrientedPixelWidth != decoder.PixelWidth;
                    transform.ScaledWidth = (uint)(turned ? h : w);
                    transform.ScaledHeight = (uint)(turned ? w : h);
                    transform.InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Fant;
                }
                var pixels = await decoder.GetPixelDataAsync(
                    BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
                    ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
                // The tuple also carries the unscaled oriented size, ow x oh, alongside the
                // decoded w x h artwork.
                return (new Artwork
                {
                    Key = "wallpaper-fx:" + path, Width = w, Height = h,
                    Pixels = pixels.DetachPixelData()
                }, ow, oh);
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as null, including a missing file, an
                // undecodable format or a failed scale.
                Needle.Diagnostics.Log.Warn($"wallpaper effects: the picture couldn't be read ({ex.Message})");
                return null;
            }
        });

    /// <summary>The wallpaper as the card's own surface: the same cover fill that paints the canvas.</summary>
    public static CompositionDrawingSurface Surface(Graphics g, Artwork art, int width, int height) =>
        g.Surface(new Vector2(width, height), ctx => Fill(ctx, art, new System.Drawing.RectangleF(0, 0, width, height)),
            "wallpaper effects");

    /// <summary>Fill the rect with the picture cover-scaled and centred, the slack cut away.</summary>
    public static void Fill(ID2D1DeviceContext ctx, Artwork art, System.Drawing.RectangleF rect)
    {
        // The uploaded bitmap lives only for this one draw and is disposed on return.
        using var bitmap = CoverBitmaps.Upload(ctx, art);
        // Max picks the cover scale, so both sides reach the rect. With a 1920x1080 rect and a
        // 1000x1000 picture, the scale is 1.92 and dest is 1920x1920 at y = -420.
        float scale = MathF.Max(rect.Width / art.Width, rect.Height / art.Height);
        var dest = new System.Drawing.RectangleF(
            rect.X + (rect.Width - art.Width * scale) / 2, rect.Y + (rect.Height - art.Height * scale) / 2,
            art.Width * scale, art.Height * scale);
        // The clip cuts away the part of dest that overflows rect.
        ctx.PushAxisAlignedClip(rect, AntialiasMode.PerPrimitive);
        ctx.DrawBitmap(bitmap, dest, 1f, InterpolationMode.Linear);
        ctx.PopAxisAlignedClip();
    }
}
