namespace Needle.Rendering;

/// <summary>Crops artwork down to a rectangle of it, so the composites - which only ever see <see cref="Artwork" /> - can render
///     one slice of a longer bit of art without being told there is more to it. The colours the artwork averages
///     out to are kept from the whole, rather than re-worked off the slice.</summary>
public static class ArtworkCut
{
    /// <summary>A smaller artwork made of this one's pixels inside x, y, width, height, clamped so it stays inside the border and
    ///     non empty. Returns null when that doesn't leave anything - an unchanged strip comes back as is, to keep the cache copy.</summary>
    public static Artwork? Cut(Artwork art, int x, int y, int width, int height)
    {
        int left = Math.Clamp(x, 0, art.Width);
        int top = Math.Clamp(y, 0, art.Height);
        // Right and bottom never fall below left and top, so a negative width or height collapses
        // to an empty cut.
        int right = Math.Clamp(x + width, left, art.Width);
        int bottom = Math.Clamp(y + height, top, art.Height);
        int cutW = right - left, cutH = bottom - top;
        if (cutW <= 0 || cutH <= 0) return null;
        // Same instance and Key, so anything keyed by it is reused.
        if (cutW == art.Width && cutH == art.Height) return art;

        int stride = art.Width * 4, rowBytes = cutW * 4;
        if (art.Pixels.Length < stride * art.Height) return art; // not the row-major, top-down, BGRA these are decoded as
        byte[] pixels = new byte[rowBytes * cutH];
        for (int row = 0; row < cutH; row++)
            Buffer.BlockCopy(art.Pixels, (top + row) * stride + left * 4, pixels, row * rowBytes, rowBytes);

        // Only Average and Tint carry over. The palettes are built from the cut pixels, and
        // Prepared stays completed.
        return new Artwork
        {
            Key = $"{art.Key}#{left},{top},{cutW}x{cutH}", // distinct per window, so composites keyed by this re-render rather than reusing another window's
            Width = cutW,
            Height = cutH,
            Pixels = pixels,
            Average = art.Average,
            Tint = art.Tint,
        };
    }
}
