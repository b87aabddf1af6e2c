using System;
using System.Collections.Generic;

namespace Needle.Imaging;

/// <summary>Shrinks a picture's size to the smaller of a long-side limit and the size that still just covers a <paramref name="coverW"/>×<paramref name="coverH"/> area; never enlarges.</summary>
public static class PictureSize
{
    public static (int, int) Fit(int w, int h, int maxLong, int coverW = 0, int coverH = 0)
    {
        // Degenerate sizes are never scaled; they are only raised to at least 1.
        if (w <= 0 || h <= 0) return (Math.Max(1, w), Math.Max(1, h));
        double scale = 1.0;
        if (maxLong > 0) scale = Math.Min(scale, (double)maxLong / Math.Max(w, h));
        // The larger of the two ratios is the one that still covers both dimensions. With a
        // 1920×1080 cover on 4000×3000 it is max(0.48, 0.36) = 0.48, so here the long-side limit
        // of 0.25 wins.
        if (coverW > 0 && coverH > 0) scale = Math.Min(scale, Math.Max((double)coverW / w, (double)coverH / h));
        // A scale of 1 or more would enlarge, so the original size is kept.
        if (scale >= 1.0) return (w, h);
        // The small subtraction keeps a product that floating point leaves just above a whole
        // number from rounding up a pixel. For example, 4000×3000 with maxLong 1000 gives scale
        // 0.25 and the result (1000, 750).
        return (Math.Clamp((int)Math.Ceiling(w * scale - 1e-9), 1, w),
                Math.Clamp((int)Math.Ceiling(h * scale - 1e-9), 1, h));
    }
}

/// <summary>The decoded frame as tightly packed BGRA bytes, four per pixel, row by row from the top.</summary>
public sealed record Pixels(int Width, int Height, byte[] Bgra);

/// <summary>Pure resampling, cropping, blur and saturation over decoded pixels. Resizing averages every source pixel that falls under each destination pixel.</summary>
public static class SoftImage
{
    public static Pixels Resize(Pixels src, int w, int h)
    {
        w = Math.Max(1, w);
        h = Math.Max(1, h);
        var dst = new byte[w * h * 4];
        double sx = (double)src.Width / w;
        double sy = (double)src.Height / h;
        for (int y = 0; y < h; y++)
        {
            int y0 = (int)(y * sy);
            // At least one source row is always included, even when upscaling makes sy smaller
            // than 1.
            int y1 = Math.Max(y0 + 1, Math.Min(src.Height, (int)Math.Ceiling((y + 1) * sy)));
            for (int x = 0; x < w; x++)
            {
                int x0 = (int)(x * sx);
                int x1 = Math.Max(x0 + 1, Math.Min(src.Width, (int)Math.Ceiling((x + 1) * sx)));
                int r = 0, g = 0, b = 0, a = 0, n = 0;
                // Min keeps the start inside the image, so n is never zero.
                for (int yy = Math.Min(y0, src.Height - 1); yy < y1; yy++)
                    for (int xx = Math.Min(x0, src.Width - 1); xx < x1; xx++)
                    {
                        int i = (yy * src.Width + xx) * 4;
                        r += src.Bgra[i]; g += src.Bgra[i + 1]; b += src.Bgra[i + 2]; a += src.Bgra[i + 3];
                        n++;
                    }
                int o = (y * w + x) * 4;
                dst[o] = (byte)(r / n); dst[o + 1] = (byte)(g / n); dst[o + 2] = (byte)(b / n); dst[o + 3] = (byte)(a / n);
            }
        }
        return new Pixels(w, h, dst);
    }

    /// <summary>Cuts a window out of <paramref name="src"/>. Rather than refusing a window that reaches past the edge, it clamps each pixel, so the nearest edge pixel is repeated there.</summary>
    public static Pixels Crop(Pixels src, int x, int y, int w, int h)
    {
        w = Math.Max(1, w);
        h = Math.Max(1, h);
        var dst = new byte[w * h * 4];
        int stride = w * 4, srcStride = src.Width * 4;
        for (int row = 0; row < h; row++)
        {
            int sy = Math.Clamp(y + row, 0, src.Height - 1);
            for (int col = 0; col < w; col++)
            {
                int sx = Math.Clamp(x + col, 0, src.Width - 1);
                Buffer.BlockCopy(src.Bgra, sy * srcStride + sx * 4, dst, row * stride + col * 4, 4);
            }
        }
        return new Pixels(w, h, dst);
    }

    /// <summary>Three passes of a separable box blur approximate a Gaussian of the requested sigma without carrying a real Gaussian kernel around.</summary>
    public static Pixels Blur(Pixels src, double sigma)
    {
        // Below this sigma the blur would be negligible, so the input instance itself is returned.
        if (sigma < 0.5) return src;
        var a = (byte[])src.Bgra.Clone();
        var b = new byte[a.Length];
        foreach (int k in Boxes(sigma, 3))
        {
            int r = (k - 1) / 2;
            BoxPass(a, b, src.Width, src.Height, r, horizontal: true);
            // The vertical pass writes back into a, so after every round the result is in a and b
            // is scratch.
            BoxPass(b, a, src.Width, src.Height, r, horizontal: false);
        }
        return new Pixels(src.Width, src.Height, a);
    }

    /// <summary>The standard box-filter set for approximating a Gaussian — the widths are chosen so the composition's variance lands on sigma rather than drifting under-wide.</summary>
    private static IEnumerable<int> Boxes(double sigma, int n)
    {
        double wIdeal = Math.Sqrt(12 * sigma * sigma / n + 1);
        int wl = (int)Math.Floor(wIdeal);
        // Widths must be odd so each box has a centre pixel and a whole radius.
        if (wl % 2 == 0) wl--;
        int wu = wl + 2;
        // m is how many of the n boxes take the narrower width wl. For sigma 2 and n 3, wl is 3,
        // wu is 5 and m is 1.5, which rounds to 2, giving widths 3, 3, 5.
        double m = (12 * sigma * sigma - n * wl * wl - 4 * n * wl - 3 * n) / (-4 * wl - 4);
        int mInt = (int)Math.Round(m);
        for (int i = 0; i < n; i++) yield return i < mInt ? wl : wu;
    }

    private static void BoxPass(byte[] src, byte[] dst, int w, int h, int r, bool horizontal)
    {
        int lines = horizontal ? h : w;
        int len = horizontal ? w : h;
        int step = horizontal ? 4 : w * 4;
        double inv = 1.0 / (2 * r + 1);
        for (int line = 0; line < lines; line++)
        {
            int first = horizontal ? line * w * 4 : line * 4;
            for (int ch = 0; ch < 4; ch++)
            {
                // Clamping repeats the edge pixel, so borders are not darkened by averaging in
                // zeros.
                int Px(int i) { i = Math.Clamp(i, 0, len - 1); return src[first + i * step + ch]; }
                double s = 0;
                for (int i = -r; i <= r; i++) s += Px(i);
                for (int i = 0; i < len; i++)
                {
                    dst[first + i * step + ch] = (byte)Math.Round(s * inv);
                    // Sliding window: add the pixel entering on the right, drop the one leaving on
                    // the left, so each line costs O(len) whatever r is.
                    s += Px(i + r + 1) - Px(i - r);
                }
            }
        }
    }

    /// <summary>Blend toward each pixel's own luminance rather than averaging channels; colour channels stay within the pixel's alpha.</summary>
    public static Pixels Saturate(Pixels src, double amount)
    {
        // BGRA again — the alpha byte sits on the end in source order, so it's copied straight through rather than indexed as a fourth colour channel.
        var a = (byte[])src.Bgra.Clone();
        for (int i = 0; i + 3 < a.Length; i += 4)
        {
            double bl = a[i], gr = a[i + 1], rr = a[i + 2];
            // These are the Rec. 709 luma weights. Index 2 is red and index 0 is blue in BGRA
            // order.
            double lum = 0.2126 * rr + 0.7152 * gr + 0.0722 * bl;
            double alpha = a[i + 3];
            // Capping colour at alpha keeps premultiplied values valid when amount exceeds 1
            // pushes a channel up.
            a[i] = (byte)Math.Clamp(Math.Round(lum + (bl - lum) * amount), 0, alpha);
            a[i + 1] = (byte)Math.Clamp(Math.Round(lum + (gr - lum) * amount), 0, alpha);
            a[i + 2] = (byte)Math.Clamp(Math.Round(lum + (rr - lum) * amount), 0, alpha);
        }
        return new Pixels(src.Width, src.Height, a);
    }
}
