using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.UI;

namespace Needle.Rendering;

/// <summary>Cover art fully decoded for rendering: orientation corrected, pixels as premultiplied BGRA with a top left
///     origin.</summary>
public sealed class Artwork
{
    /// <summary>The largest side a cover is decoded at.</summary>
    public const int CoverSide = 1600;

    public required string Key { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }

    /// <summary>Premultiplied BGRA, top left origin, Width * 4 bytes a row.</summary>
    public required byte[] Pixels { get; init; }

    /// <summary>Colour the artwork averages out to, made a touch more saturated.</summary>
    public Color Average { get; init; }

    /// <summary>The average colour lifted 45% of the way toward white.</summary>
    public Color Tint { get; init; }

    /// <summary>The palettes the different things drawn around the art read their colours from, made the first time each is asked for
    ///     rather than up front, since a prepared <see cref="Artwork" /> gets them all built eagerly off its own thread.</summary>
    private readonly Lazy<Needle.Desktop.CoverPalette> scenePalette;

    private readonly Lazy<Needle.Live.LivePalette> livePalette;
    private readonly Lazy<Needle.Lyrics.CoverPalette> lyricsPalette;

    /// <summary>Decode encoded image bytes, on a background thread.</summary>
    /// <param name="maxSide">The longest side the pixels keep, 0 for the size the file is cut to. When it's smaller the image is
    ///     scaled down in the decode, which is a lot cheaper than decoding it at full size and shrinking the result after.</param>
    public static Task<Artwork?> DecodeAsync(byte[] bytes, string key, int maxSide = 0)
        => Task.Run(() => Decode(bytes, key, maxSide));

    /// <summary>Decode a cover straight to the size it composites at, and have <see cref="Prepared" /> finish off the colour
    ///     maths for it the same time. Everything else wants the full size, which goes through <see cref="DecodeAsync" />
    ///     and pays for its own colours.</summary>
    public static async Task<Artwork?> DecodeCoverAsync(byte[] bytes, string key)
    {
        // Decoded at no more than CoverSide on the longer side. Prepared is replaced before the
        // artwork is returned, so a caller never sees the default completed task on a cover.
        Artwork? art = await DecodeAsync(bytes, key, CoverSide).ConfigureAwait(false);
        if (art is not null) art.Prepared = Task.Run(() =>
        {
            try
            {
                art.Prepare();
            }
            catch (Exception ex)
            {
                // The failure is logged and swallowed, so Prepared still completes normally. Lazy
                // caches the exception, so that palette throws it again the next time it is read.
                Needle.Diagnostics.Log.Warn("cover colours couldn't be worked out: " + ex.Message);
            }
        });
        return art;
    }

    /// <summary>Fires once <see cref="Prepare" /> has run over this, always completed for anything but a <c>DecodeCoverAsync</c>
    ///     result, which starts it off.</summary>
    public Task Prepared { get; private set; } = Task.CompletedTask;

    public Artwork()
    {
        // The factories read Pixels, Width and Height only when a palette is first asked for. By
        // then the object initializer has set them, whereas here in the constructor they are still
        // null and zero.
        scenePalette = new(() => Needle.Desktop.CoverPalette.Of(Pixels, Width, Height));
        livePalette = new(() => Needle.Live.LivePalette.Of(Pixels, Width, Height));
        lyricsPalette = new(() => Needle.Lyrics.CoverPalette.From(Needle.Lyrics.CoverPalette.Shrink(Pixels, Width, Height), true));
    }

    /// <summary>The palette the scene reads its colours from.</summary>
    public Needle.Desktop.CoverPalette ScenePalette => scenePalette.Value;

    public Needle.Live.LivePalette LivePalette => livePalette.Value;

    public Needle.Lyrics.CoverPalette LyricsPalette => lyricsPalette.Value;

    /// <summary>Work out the colour maths everything off this cover leans on, up front rather than the first time something picks a
    ///     colour off it. Called on the background thread after <see cref="DecodeCoverAsync" />.</summary>
    public void Prepare()
    {
        // Reading each Value is what builds that palette, and the Lazy keeps the result.
        _ = ScenePalette;
        _ = LivePalette;
        _ = LyricsPalette;
    }

    /// <summary>Decode cover bytes, on a background thread.</summary>
    private static async Task<Artwork?> Decode(byte[] bytes, string key, int maxSide)
    {
        try
        {
            using MemoryStream stream = new(bytes);
            // decoder = reads the image header (size, orientation) without decoding the whole image, so the size is known before
            // the pixels are.
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream.AsRandomAccessStream());
            int width = (int)decoder.OrientedPixelWidth;
            int height = (int)decoder.OrientedPixelHeight;

            // Phones write their own orientation into the file rather than rotating the pixels, so it has to be applied - and when it
            // turns the image a quarter way round, the scaled size is given before the turn and has to be swapped the same way, or the
            // artwork is drawn the wrong shape.
            BitmapTransform transform = new();
            (int fittedWidth, int fittedHeight) = Imaging.PictureSize.Fit(width, height, maxSide);
            // Left unscaled when the fit changes nothing, so covers already small enough aren't
            // resampled.
            if (fittedWidth != width || fittedHeight != height)
            {
                // Oriented and raw width differ only for a quarter-turned, non-square image. A
                // 3000 x 2000 file stored turned reports 2000 x 3000, so a fit of 1067 x 1600 is
                // scaled as 1600 x 1067 and then turned.
                bool quarterTurned = decoder.OrientedPixelWidth != decoder.PixelWidth;
                transform.ScaledWidth = (uint)(quarterTurned ? fittedHeight : fittedWidth);
                transform.ScaledHeight = (uint)(quarterTurned ? fittedWidth : fittedHeight);
                transform.InterpolationMode = BitmapInterpolationMode.Fant; // best quality, cheapest for a downscale
                (width, height) = (fittedWidth, fittedHeight);
            }

            PixelDataProvider pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
            byte[] data = pixels.DetachPixelData();
            Color average = Average_(data);
            return new()
            {
                Key = key,
                Width = width,
                Height = height,
                Pixels = data,
                Average = average,
                // 45% toward white, so small differences in cover colour round out into much the same tint
                Tint = Lighten(average, 0.45),
            };
        }
        catch (Exception ex)
        {
            Needle.Diagnostics.Log.Warn("cover couldn't be read: " + ex.Message);
            return null;
        }
    }

    /// <summary>Re-encode decoded pixels as PNG bytes.</summary>
    public async Task<byte[]> EncodePngAsync()
    {
        using InMemoryRandomAccessStream stream = new();
        BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)Width, (uint)Height, 96, 96, Pixels);
        await encoder.FlushAsync();
        // After the flush the stream sits at its end, so Size bytes are read back starting from
        // position 0.
        byte[] result = new byte[stream.Size];
        using DataReader reader = new(stream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(result);
        return result;
    }

    /// <summary>Average weighted by alpha, so large transparent regions don't drag it toward black.</summary>
    private static Color Average_(byte[] bgra)
    {
        // Premultiplied channels never exceed alpha, so each sum divided by the total alpha is an
        // alpha-weighted value in 0..1. One opaque red pixel and one clear pixel give r = 255 /
        // 255 = 1.
        double r = 0, g = 0, b = 0, a = 0;
        for (int i = 0; i < bgra.Length; i += 4)
        {
            b += bgra[i]; g += bgra[i + 1]; r += bgra[i + 2]; a += bgra[i + 3];
        }
        // An empty buffer, or one that is fully transparent, gives plain white.
        if (a == 0) return Color.FromArgb(255, 255, 255, 255);
        r /= a; g /= a; b /= a;
        (double hue, double saturation, double value) = Hsv(r, g, b);
        // a touch more saturated, and floored so decks of desaturated covers stay distinguishable
        return FromHsv(hue, Math.Min(1, saturation * 1.35), Math.Max(0.22, value));
    }

    /// <summary>
    /// A fraction in 0..1 keeps each channel within a byte. For example, 100 lightened by 0.45 is
    /// 100 + 155 * 0.45 = 169.75, which rounds to 170.
    /// </summary>
    public static Color Lighten(Color c, double fraction) => Color.FromArgb(255,
        (byte)Math.Round(c.R + (255 - c.R) * fraction),
        (byte)Math.Round(c.G + (255 - c.G) * fraction),
        (byte)Math.Round(c.B + (255 - c.B) * fraction));

    public static (double H, double S, double V) Hsv(double r, double g, double b)
    {
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), d = max - min;
        // Hue is in degrees from channels in 0..1. Because % keeps the sign, (1, 0, 0.5) gives
        // -30, and the +360 below turns that into 330.
        double h = (d == 0 ? 0 : max == r ? (g - b) / d % 6 : max == g ? (b - r) / d + 2 : (r - g) / d + 4) * 60;
        return ((h + 360) % 360, max == 0 ? 0 : d / max, max);
    }

    public static Color FromHsv(double h, double s, double v)
    {
        double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c;
        (double r, double g, double b) = h switch
        {
            < 60 => (c, x, 0.0),
            < 120 => (x, c, 0.0),
            < 180 => (0.0, c, x),
            < 240 => (0.0, x, c),
            < 300 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };
        return Color.FromArgb(255, (byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
    }

    /// <summary>No hue of its own, pure white at 85% opacity.</summary>
    public static readonly Color NoTint = Color.FromArgb((byte)Math.Round(255 * 0.85), 255, 255, 255);
}
