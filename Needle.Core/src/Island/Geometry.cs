namespace Needle.Island;

/// <summary>Size in device-independent pixels.</summary>
public readonly record struct Size(double Width, double Height);

/// <summary>One animated Island body: logical size plus the continuous sine-cam flare.</summary>
public sealed class IslandBody
{
    readonly Animation.SpringValue width, height, flare, corner;
    readonly double offset;

    /// <summary>
    /// The springs are held, not copied here, so bodies built from the same instances move together
    /// apart from their offset.
    /// </summary>
    public IslandBody(Animation.SpringValue width, Animation.SpringValue height,
        Animation.SpringValue flare, Animation.SpringValue corner,
        double offset, double top, bool classic)
    {
        this.width = width; this.height = height;
        this.flare = flare; this.corner = corner;
        this.offset = offset; Top = top; Classic = classic;
    }

    /// <summary>Top edge in logical pixels: 0 on the notch monitor, the work-area margin on a plain one.</summary>
    public double Top { get; }
    /// <summary>The v1.1 geometry (inverted flare) — kept for users who preferred it.</summary>
    public bool Classic { get; }

    /// <summary>Current (width, height, flare, corner) at a Stopwatch timestamp, phase-shifted by this body.</summary>
    public (double width, double height, double flare, double corner) At(long timestamp)
    {
        // Converts ticks to seconds before adding the offset, so bodies sharing the same springs
        // sample them at different phases; an offset of 0.25 reads each spring a quarter second
        // ahead.
        var t = (double)timestamp / System.Diagnostics.Stopwatch.Frequency + offset;
        return (width.Value(t), height.Value(t), flare.Value(t), corner.Value(t));
    }
}
