namespace Needle.Desktop;

/// The clock's block as it is on the desktop, in picture space: its edges and its cap height.
public readonly record struct ClockBlock(double Left, double Top, double Right, double Bottom, double Cap);
