using System.Collections.Generic;

namespace Needle.Media;

/// <summary>
/// How a cover from the web is enlarged four times: a model will not be shown a picture far bigger than itself, so the cover is shown to it one piece at a time. These are the numbers, the layout and the pieces to cut out.
/// </summary>
public static class CoverEnlargement
{
    public const int Factor = 4;

    /// <summary>
    /// Covers with a longer side above this are shrunk first, so the result is at most 1600 pixels
    /// that way.
    /// </summary>
    public const int MaxInput = 400;

    public const int MinInput = 48;

    public const int Piece = 200;

    public const int Margin = 16;

    public const int JpegQuality = 92;

    /// <summary>
    /// Whether a cover is worth enlarging: large enough to read once it has, and not already what will be.
    /// </summary>
    public static bool Worth(int w, int h) => System.Math.Min(w, h) >= MinInput && System.Math.Max(w, h) < 600;

    /// <summary>
    /// The size the cover is shown to the model at: shrunk so its longer side is not over <see cref="MaxInput"/>.
    /// </summary>
    public static (int W, int H) Input(int w, int h)
    {
        if (w <= 0 || h <= 0) return (0, 0);
        var longer = System.Math.Max(w, h);
        if (longer <= MaxInput) return (w, h);
        // A 1000x600 cover scales by 0.4 to 400x240; each side is kept at least 1 so a thin cover
        // does not round to nothing.
        var scale = (double)MaxInput / longer;
        return (System.Math.Max(1, (int)System.Math.Round(w * scale)), System.Math.Max(1, (int)System.Math.Round(h * scale)));
    }

    /// <summary>
    /// What an enlargement of a cover this big comes to: <see cref="Factor"/> times <see cref="Input"/> each way.
    /// </summary>
    public static (int W, int H) Output(int w, int h)
    {
        var (iw, ih) = Input(w, h);
        return (iw * Factor, ih * Factor);
    }

    /// <summary>
    /// What to show a model of a picture of such a size: pieces of about <paramref name="piece"/> each way, row by row, each grown by a margin from every edge they share with another - the cost of that margin in the result is small, and what it buys is that no detail is cut off mid-way where pieces meet.
    /// </summary>
    public static List<Part> Parts(int w, int h, int piece = Piece, int margin = Margin)
    {
        var parts = new List<Part>();
        if (w <= 0 || h <= 0 || piece <= 0) return parts;
        // Parts takes the size the model is shown, not the cover's own, so pieces here are in
        // input pixels.
        var xs = Split(w, piece);
        var ys = Split(h, piece);
        foreach (var (y, th) in ys)
        {
            foreach (var (x, tw) in xs)
            {
                // The margin is clamped at the picture's edges, so an outer piece grows only
                // toward its neighbours.
                var left = System.Math.Max(0, x - margin);
                var top = System.Math.Max(0, y - margin);
                var right = System.Math.Min(w, x + tw + margin);
                var bottom = System.Math.Min(h, y + th + margin);
                parts.Add(new Part(x, y, tw, th, left, top, right - left, bottom - top));
            }
        }
        return parts;
    }

    /// <summary>
    /// A length cut into as few pieces no larger than <paramref name="piece"/> as will do, near equal, that come to it exactly.
    /// </summary>
    private static List<(int Start, int Length)> Split(int length, int piece)
    {
        // The count rounds up: 400 at 200 gives 2 pieces, 401 gives 3.
        var count = (length + piece - 1) / piece;
        var spans = new List<(int Start, int Length)>(count);
        var start = 0;
        for (var i = 0; i < count; i++)
        {
            // The long product keeps length times count from overflowing, and the last end always
            // equals length, so the spans meet with no gap or overlap; 401 in 3 gives 133, 134 and
            // 134.
            var end = (int)((long)length * (i + 1) / count);
            spans.Add((start, end - start));
            start = end;
        }
        return spans;
    }

    /// <summary>
    /// One piece of a cover to enlarge: the box it is drawn under in the result, and the box of the image to cut it from - a margin around the box, where it goes onto another - with <see cref="Skip"/> where that margin sits in the result.
    /// </summary>
    public readonly record struct Part(int X, int Y, int W, int H, int ReadX, int ReadY, int ReadW, int ReadH)
    {
        /// <summary>
        /// Where the copy cut from <see cref="ReadW"/>&#215;<see cref="ReadH"/> starts, in the enlargement.
        /// </summary>
        public (int X, int Y) Skip => ((X - ReadX) * Factor, (Y - ReadY) * Factor);
    }
}
