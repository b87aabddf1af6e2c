namespace Needle.Island;

/// Where the timer's bits go on the island. The click checks and the paint both read the same
/// rectangles, so the hit area and the visible button cannot drift apart.
public static class TimerLayout
{
    /// The stopwatch column on the island's right edge.
    public const double Column = 40, ColumnGap = 6;

    /// Badge size and the slop around it for clicks and hovers.
    public const double Badge = 20, Slop = 4;

    /// <summary>
    /// Width left for the band once the stopwatch column and its gap are taken off, e.g. 300 gives
    /// 254.
    /// </summary>
    public static double BandWidth(double width) => width - ColumnGap - Column;

    /// <summary>
    /// Starts at -Slop so its hit area, inflated by Slop, still reaches the island's left edge.
    /// </summary>
    public static Rect Reset => new(-Slop, 2, Badge, Badge);

    public static Rect Gear(double width) => new(BandWidth(width) + Slop - Badge, 2, Badge, Badge);

    public static Rect ResetHit => Reset.Inflate(Slop);

    /// The gear's hit area, stopped short of the preset column so clicking a preset never opens settings.
    public static Rect GearHit(double width)
    {
        var hit = Gear(width).Inflate(Slop);
        // The first preset's X does not depend on height, so 0 stands in for any height here.
        var right = Math.Min(hit.Right, OneMinute(width, 0).X - 1);
        return new Rect(hit.X, hit.Y, right - hit.X, hit.Height);
    }

    /// <summary>
    /// 116 is the column's full height: two 32 presets 38 apart, then the 40 play button at 76.
    /// </summary>
    public static double ColumnTop(double height) => (height - 116) / 2;

    public static Rect OneMinute(double width, double height) => new(width - Column + Slop, ColumnTop(height), 32, 32);

    public static Rect FiveMinutes(double width, double height) => new(width - Column + Slop, ColumnTop(height) + 38, 32, 32);

    public static Rect Play(double width, double height) => new(width - Column, ColumnTop(height) + 76, Column, Column);
}

/// The alarm screen's rows under its heading.
public readonly record struct AlarmLayout(double Width, double Height)
{
    /// <summary>
    /// The volume line's hit rect is LineSlop wider on each side but no taller than the line.
    /// </summary>
    public const double RowHeight = 24, Gap = 6, Spacing = 9, NumberGap = 4, TitleHeight = 22, LineHeight = 16, LineInset = 16, LineSlop = 6;

    /// The heading, the family row and the number row, then one line for the volume.
    public const double Total = TitleHeight + Spacing + RowHeight + Gap + RowHeight + Spacing + LineHeight;

    /// <summary>
    /// Never above 0, so on a short island the rows run off the bottom rather than the top.
    /// </summary>
    public double Top => Math.Max(0, (Height - Total) / 2);

    public double FamilyRow => Top + TitleHeight + Spacing;

    public double NumberRow => FamilyRow + RowHeight + Gap;

    public double VolumeRow => NumberRow + RowHeight + Spacing;

    public double FamilyWidth => (Width - Gap) / 2;

    /// <summary>
    /// Ten number buttons with nine gaps between them; Number(n) takes n from 1 to 10.
    /// </summary>
    public double NumberWidth => (Width - NumberGap * 9) / 10;

    public Rect Done => new(Width - RowHeight, Top, TitleHeight, TitleHeight);

    /// <summary>
    /// Inflated by LineSlop, then cut at the right edge so the hit area never reaches past Width.
    /// </summary>
    public Rect DoneHit { get { var hit = Done.Inflate(LineSlop); hit.Width = Math.Min(hit.Right, Width) - hit.X; return hit; } }

    public Rect Family(int k) => new(k * (FamilyWidth + Gap), FamilyRow, FamilyWidth, RowHeight);

    public Rect Number(int n) => new((n - 1) * (NumberWidth + NumberGap), NumberRow, NumberWidth, RowHeight);

    public Rect Line => new(LineInset, VolumeRow, Width - LineInset * 2, LineHeight);

    public Rect LineHit => new(LineInset - LineSlop, VolumeRow, Width - LineInset * 2 + LineSlop * 2, LineHeight);
}
