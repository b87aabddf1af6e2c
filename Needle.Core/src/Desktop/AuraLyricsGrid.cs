namespace Needle.Desktop;

using Needle.Island;

/// <summary>
/// Where the lyric column's rows are, in the column's own coordinates, snapped to whole pixels.
/// A row's top is <see cref="Top"/>, its distance from the current line <see cref="Distance"/>.
/// </summary>
public readonly record struct AuraLyricsGrid(double Row, double Anchor, double Pad)
{
    public static AuraLyricsGrid For(double height, double k, double scale)
    {
        // A row is at least the height of one sprite pixel, so a small k or scale never gives a
        // zero row height.
        var row = Math.Max(PixelGrid.Snap(58 * k, scale), PixelGrid.SpriteDips(1, scale));
        return new(
            row,
            PixelGrid.Snap(height * 0.42 - row / 2, scale),
            PixelGrid.Snap(12 * k, scale)
        );
    }

    /// <summary>
    /// Before the first line (current below 0) the column sits where line 0 would.
    /// </summary>
    public double Offset(int current) => Anchor - Math.Max(current, 0) * Row;

    public double Top(int i) => i * Row;

    /// <summary>How many rows below the current line a row is at the given offset (0 is the current line).</summary>
    public double Distance(int i, double offset, double pre = 0) => i + (offset - Anchor) / Row + pre;
}
