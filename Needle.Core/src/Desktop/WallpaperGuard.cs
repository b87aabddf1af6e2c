using System;
using System.Collections.Generic;
using System.Linq;
using Needle.Displays;
using Needle.Live;
using Needle.Settings;
using FxZ = System.ValueTuple<double, double>;

namespace Needle.Desktop;

/// <summary>
/// Wallpaper FX size, detail and lean.
/// </summary>
public static class Parallax
{
    /// <summary>The most it ever enlarges a surface.</summary>
    public const double MaxZoom = 0.06;

    /// <summary>The most pixels a surface renders at.</summary>
    public const long SurfacePixels = 12_000_000;

    /// <summary>The longest side a surface renders at.</summary>
    public const int SurfaceSide = 8192;

    /// <summary>How long a surface takes to settle on a new anchor.</summary>
    public static readonly TimeSpan Ease = TimeSpan.FromSeconds(0.45);

    /// <summary>The easing curve's control points.</summary>
    public static readonly (float X, float Y, float Bx, float By) Curve = (0.22f, 1f, 0.36f, 1f);

    /// <summary>The normal pacing interval.</summary>
    public static readonly TimeSpan Rest = TimeSpan.FromMilliseconds(33);

    /// <summary>The pacing interval in low-power mode.</summary>
    public static readonly TimeSpan LowPowerRest = TimeSpan.FromMilliseconds(66);

    #region The press

    /// <summary>The zoom a strength of zero to one asks for; zero is no enlargement at all.</summary>
    public static double Zoom(double amount) => 1.0 + MaxZoom * Unit(amount);

    /// <summary>The pointer over a surface, horizontal and vertical, each in the range -1 to 1.</summary>
    public static (double X, double Y) Pointer(FxRect frame, double x, double y)
    {
        if (frame.Width <= 0 || frame.Height <= 0)
            return (0, 0);
        // The pointer is measured from the frame's centre in half-widths, so -1 is the left edge
        // and 1 is the right edge.
        var h = (x - (frame.X + frame.Width / 2.0)) / (frame.Width / 2.0);
        var v = (y - (frame.Y + frame.Height / 2.0)) / (frame.Height / 2.0);
        // A point outside the frame clamps to the edge. Finite catches NaN and infinities, which
        // become 0 before the clamp.
        return (Math.Clamp(Finite(h), -1, 1), Math.Clamp(Finite(v), -1, 1));
    }

    /// <summary>The most freedom the enlargement allows, pointed at by <paramref name="pointer"/>.</summary>
    public static FxZ Offset(FxRect frame, double amount, FxZ pointer)
    {
        // Slack is half the extra size on one side. At full strength that is 0.03, so a 1920-wide
        // frame can move ±57.6 pixels against the pointer.
        var slack = (Zoom(amount) - 1) / 2;
        return (-Math.Clamp(pointer.Item1, -1, 1) * slack * frame.Width,
                -Math.Clamp(pointer.Item2, -1, 1) * slack * frame.Height);
    }

    /// <summary>What a surface is cut from: its own monitor, or the whole desktop when spanning.</summary>
    public static FxRect Frame(bool span, FxRect monitor, FxRect desktop) =>
        span && desktop.Width > 0 && desktop.Height > 0 ? desktop : monitor;

    /// <summary>Where to place a surface of <paramref name="frame"/>, bigger than its monitor by the zoom.</summary>
    public static FxRect Placed(FxRect frame, FxRect monitor, double amount, FxZ offset)
    {
        var zoom = Zoom(amount);
        var w = frame.Width * zoom;
        var h = frame.Height * zoom;
        // The position is relative to the monitor's origin, centred by taking away half the
        // growth, then shifted by the lean.
        return new(frame.X - monitor.X - (w - frame.Width) / 2 + offset.Item1,
                   frame.Y - monitor.Y - (h - frame.Height) / 2 + offset.Item2, w, h);
    }

    /// <summary>Where a surface sits for the pointer's current position.</summary>
    public static FxRect Aim(FxRect frame, FxRect monitor, double amount, double x, double y) =>
        Placed(frame, monitor, amount, Offset(frame, amount, Pointer(frame, x, y)));

    /// <summary>Whether a placement has actually moved, past the half-pixel floats carry.</summary>
    public static bool Moved(FxRect from, FxRect to) =>
        Math.Abs(from.X - to.X) >= .5 || Math.Abs(from.Y - to.Y) >= .5 ||
        Math.Abs(from.Width - to.Width) >= .5 || Math.Abs(from.Height - to.Height) >= .5;

    /// <summary>The pixels a surface renders at, limited to the pixel and side caps.</summary>
    public static (int Width, int Height) Surface(double width, double height)
    {
        var w = Math.Max(1.0, width * (1.0 + MaxZoom));
        var h = Math.Max(1.0, height * (1.0 + MaxZoom));
        // The single factor meets both caps, and it never rises above one, so small screens are
        // not enlarged. For example, 3840 by 2160 grows to about 4070 by 2290, roughly 9.3 million
        // pixels and a longest side under 8192, so the reduction stays 1.
        var reduction = Math.Min(1.0, Math.Min(Math.Sqrt(SurfacePixels / (w * h)), SurfaceSide / Math.Max(w, h)));
        return ((int)Math.Max(1, Math.Round(w * reduction)), (int)Math.Max(1, Math.Round(h * reduction)));
    }

    /// <summary>
    /// What to ask the decoder for so the image covers the frame, never larger than the picture itself.
    /// </summary>
    public static (int Width, int Height) FillDecode(int pictureW, int pictureH, int frameW, int frameH)
    {
        if (pictureW <= 0 || pictureH <= 0)
            return (0, 0);
        // Max picks the larger ratio, so the decoded image covers both frame sides, and Min keeps
        // it from going above the picture's own size. For example, a 4000 by 3000 picture for a
        // 1920 by 1080 frame gives 0.48, which decodes at 1920 by 1440.
        var reduction = Math.Min(1.0, Math.Max((double)frameW / pictureW, (double)frameH / pictureH));
        return (Math.Max(1, (int)Math.Ceiling(pictureW * reduction)), Math.Max(1, (int)Math.Ceiling(pictureH * reduction)));
    }

    /// <summary>
    /// A strength that is not finite counts as the middle strength, 0.5, rather than none.
    /// </summary>
    static double Unit(double v) => double.IsFinite(v) ? Math.Clamp(v, 0.0, 1.0) : 0.5;
    static double Finite(double v) => double.IsFinite(v) ? v : 0.0;
    #endregion
}

/// <summary>
/// The slice of a picture, covering a box, that falls on one monitor.
/// </summary>
public static class SpanSlice
{
    /// <summary>The picture area, in picture pixels, a monitor shows when the picture covers <paramref name="box"/>; empty when none.</summary>
    public static FxRect Of(double pictureW, double pictureH, FxRect box, FxRect monitor)
    {
        if (pictureW <= 0 || pictureH <= 0 || box.Width <= 0 || box.Height <= 0)
            return default;
        // This is cover scaling: the larger ratio fills the box, and the picture is centred, so it
        // overflows on one axis.
        var scale = Math.Max(box.Width / pictureW, box.Height / pictureH);
        var originX = box.X + (box.Width - pictureW * scale) / 2;
        var originY = box.Y + (box.Height - pictureH * scale) / 2;
        // The monitor is clipped to the box first, and only the overlapping part maps back to
        // picture pixels.
        var left = Math.Max(monitor.X, box.X);
        var top = Math.Max(monitor.Y, box.Y);
        var right = Math.Min(monitor.Right, box.Right);
        var bottom = Math.Min(monitor.Bottom, box.Bottom);
        if (right <= left || bottom <= top)
            return default;
        return new((left - originX) / scale, (top - originY) / scale, (right - left) / scale, (bottom - top) / scale);
    }

    /// <summary>The same slice in whole pixels inside the picture, or nothing when the monitor shows none of it.</summary>
    public static (int X, int Y, int Width, int Height)? Pixels(int pictureW, int pictureH, FxRect box, FxRect monitor)
    {
        var slice = Of(pictureW, pictureH, box, monitor);
        if (slice.Width <= 0 || slice.Height <= 0)
            return null;
        var x = Math.Clamp((int)Math.Round(slice.X), 0, pictureW - 1);
        var y = Math.Clamp((int)Math.Round(slice.Y), 0, pictureH - 1);
        // The right and bottom edges are kept at least one pixel past the origin, so a slice that
        // rounds down still has a width and height of at least 1.
        var right = Math.Clamp((int)Math.Round(slice.Right), x + 1, pictureW);
        var bottom = Math.Clamp((int)Math.Round(slice.Bottom), y + 1, pictureH);
        return (x, y, right - x, bottom - y);
    }
}

/// <summary>
/// Paces pointer readings: listening while on, resting after a reading until told to listen again.
/// </summary>
public sealed class PointerPacing
{
    (int X, int Y)? last;

    /// <summary>Whether pointer readings are wanted at all.</summary>
    public bool On { get; private set; }

    /// <summary>Whether readings are paused until the next rest ends.</summary>
    public bool Resting { get; private set; }

    /// <summary>Whether a reading is wanted now.</summary>
    public bool Listening => On && !Resting;

    /// <summary>Switches pacing on or off; off forgets the last position.</summary>
    public void Set(bool on)
    {
        On = on;
        // Any switch, on or off, drops a rest still pending.
        Resting = false;
        if (!on)
            last = null;
    }

    /// <summary>Ends the current rest.</summary>
    public void EndRest() => Resting = false;

    /// <summary>Whether a reading should be reported now.</summary>
    public bool Report() => Listening;

    /// <summary>Takes a reading and rests while on; true when the position is new.</summary>
    public bool Looked(int x, int y)
    {
        // A reading only starts a rest while pacing is on. The position is recorded either way.
        Resting = On;
        return News(x, y);
    }

    /// <summary>Takes a reading after a rest; rests again and returns true only when on and the position is new.</summary>
    public bool Rested(int x, int y)
    {
        // Ending the rest comes first, so an off pacer or an unchanged position leaves readings
        // listening.
        Resting = false;
        if (!On || !News(x, y))
            return false;
        Resting = true;
        return true;
    }

    bool News(int x, int y)
    {
        // The first reading after Set(false), or ever, always counts as new because the last
        // position is null.
        var fresh = last != (x, y);
        last = (x, y);
        return fresh;
    }
}

/// <summary>
/// Whether Wallpaper FX is locked.
/// </summary>
public static class WallpaperFxLock
{
    /// <summary>Whether Wallpaper FX is locked: it follows the entitlement state directly.</summary>
    public static bool Locked(string? licenceStatus) =>
        !LiveCatalog.AllOpen(licenceStatus);
}

/// <summary>
/// Which monitors Wallpaper FX draws on and where. Pure rules, so tests run headless.
/// </summary>
public static class FxMonitors
{
    #region Querying the display

    /// <summary>The saved choice reduced to a form the display chooser parses — a monitor id survives its removal.</summary>
    public static string Choice(NeedleSettings s)
    {
        var saved = s.WallpaperFxMonitor;
        // Any saved value that is neither "primary" nor a monitor id, null included, falls back to
        // "all".
        return saved == "primary" ? "primary" : saved != null && DisplayChoice.IsMonitor(saved) ? saved : "all";
    }

    /// <summary>The monitors the saved choice picks, from what Windows reports right now.</summary>
    public static IReadOnlyList<string> Resolve(NeedleSettings s, IReadOnlyList<DisplayInfo> displays) =>
        DisplayChoice.Resolve(Choice(s), displays, null, null);

    /// <summary>The monitor the Settings readouts describe: the first the choice resolves to.</summary>
    public static DisplayInfo? Shown(NeedleSettings s, IReadOnlyList<DisplayInfo> displays)
    {
        var ids = Resolve(s, displays);
        // Resolved ids are matched against the display ids case-insensitively.
        return ids is { Count: > 0 } ? displays.FirstOrDefault(d => string.Equals(d.Id, ids[0], StringComparison.OrdinalIgnoreCase)) : null;
    }
    #endregion

    #region Layout

    /// <summary>
    /// One surface per monitor, in <paramref name="monitors"/> order, cut from its own monitor or, spanning, from the
    /// whole desktop; covered monitors are zoomed and pointed when parallax is on, the rest placed flat.
    /// </summary>
    public static IReadOnlyList<(bool Hosted, FxRect Bounds)> Desk(IReadOnlyList<FxRect> monitors,
        IReadOnlyList<bool> covered, bool span, bool parallax, double amount, double x, double y)
    {
        // The desktop is the bounding box of all the given monitors, and spanning surfaces are cut
        // from it.
        var desktop = FxRect.Around(monitors);
        var list = new List<(bool, FxRect)>(monitors.Count);
        for (var i = 0; i < monitors.Count; ++i)
        {
            var m = monitors[i];
            // A covered list shorter than monitors treats the missing ones as not covered.
            var isCovered = i < covered.Count && covered[i];
            var frame = Parallax.Frame(span, m, desktop);
            // Monitors that are uncovered, or shown with parallax off, get amount 0, which is zoom
            // 1 and no lean.
            list.Add((isCovered, isCovered && parallax ? Parallax.Aim(frame, m, amount, x, y)
                : Parallax.Placed(frame, m, 0, (0, 0))));
        }
        return list;
    }
    #endregion
}

/// <summary>
/// When Wallpaper FX may run. Windows' lock and Needle's lock both stop it showing until they lift.
/// </summary>
public static class FxGate
{
    /// <summary>Whether a monitor runs Wallpaper FX, given every reason that could stop it.</summary>
    public static bool Runs(bool on, bool allowed, bool displayOn, bool windowsLocked, bool needleLockUp, bool covered) =>
        on && allowed && displayOn && !windowsLocked && !needleLockUp && !covered;
}

/// <summary>
/// A rectangle in WPF device-independent units. Only what the placement arithmetic needs.
/// </summary>
public readonly record struct FxRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;

    /// <summary>The rectangle bounding <paramref name="rects"/>, or nothing when there are none.</summary>
    public static FxRect Around(System.Collections.Generic.IEnumerable<FxRect> rects)
    {
        // When there are no rectangles, the starting extremes stay crossed (left > right), which
        // gives the empty default.
        double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;
        foreach (var r in rects)
        {
            left = Math.Min(left, r.X);
            top = Math.Min(top, r.Y);
            right = Math.Max(right, r.Right);
            bottom = Math.Max(bottom, r.Bottom);
        }
        return left > right ? default : new(left, top, right - left, bottom - top);
    }
}
