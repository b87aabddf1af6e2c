using Needle.Desktop;

namespace Needle.Lock;

/// The lock screen clock's font picker in its corner: collapsed to a button, expanded to a card of tiles.
public static class ClockFontCorner
{
    public static LockSize Collapsed => new(78, 78);
    public static readonly LockSize Card = new(320, 326);
    public static LockSize Expanded => new(Card.Width + 2 * Margin, Card.Height + Gap + Button + 2 * Margin);

    public const double Button = 34;
    public const double Margin = 22;
    public const double Gap = 10;
    private const double TileX = 14, TileY = 40;
    private const double TileW = 92, TileH = 72, TileGap = 8;

    /// A tile's frame: six in three columns, the seventh across the full width of the row below them.
    public static SceneRect Tile(int i) => i < 6
        ? new(TileX + i % 3 * (TileW + TileGap), TileY + i / 3 * (TileH + TileGap), TileW, TileH)
        : new(TileX, TileY + (i - 4) * (TileH + TileGap), 3 * TileW + 2 * TileGap, TileH);

    /// <summary>
    /// The glass row sits one Gap below the last tile, so it moves if the font list grows or
    /// shrinks.
    /// </summary>
    public static SceneRect GlassRow { get { var r = Tile(LockClockFonts.All.Length - 1); return new(TileX, r.Y + r.Height + Gap, Card.Width - 28, 30); } }

    /// <summary>
    /// This returns null when the point misses every tile. The first tile containing the point
    /// wins.
    /// </summary>
    public static int? TileAt(double x, double y)
    {
        for (var i = 0; i < LockClockFonts.All.Length; i++)
            if (Tile(i).Contains(x, y)) return i;
        return null;
    }
}
