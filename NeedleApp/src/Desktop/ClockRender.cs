using System.Globalization;
using System.Numerics;
using Windows.System;
using Needle.Desktop;
using Needle.Platform;
using static Needle.Platform.Native;
using Needle.Rendering;
using Needle.Rendering.Desktop;
using Vortice.Direct2D1;

namespace Needle.App.Desktop;

/// <summary>
/// What a clock render is drawn from: its look, the artwork and wallpaper, the screen and work area,
/// the time, the region and the place.
/// </summary>
internal sealed class ClockState
{
    /// <summary>
    /// Defaults describe a 1920 by 1080 screen with a 1032-high work area, leaving 48 at the
    /// bottom.
    /// </summary>
    public ClockLook Look { get; set; } = ClockLook.Default;
    public Artwork? Art { get; set; }
    public WallpaperSample? Wallpaper { get; set; }
    public double Width { get; set; } = 1920;
    public double Height { get; set; } = 1080;
    public SceneRect Work { get; set; } = new(0, 0, 1920, 1032);
    /// <summary>
    /// Read once when the state is made, so a kept state shows a fixed time until Now is set again.
    /// </summary>
    public DateTime Now { get; set; } = DateTime.Now;
    public CultureInfo Region { get; set; } = CultureInfo.CurrentCulture;
    public ClockPlace Place { get; set; } = ClockPlace.Default;
    }

/// <summary>
/// One part drawn on its own, with its bounds, its key and how it is painted.
/// </summary>
internal sealed record ClockPiece(string Name, double X, double Y, double Width, double Height, string Key, Action<ID2D1DeviceContext> Paint);

/// <summary>
/// A drawn frame's parts and its bounds.
/// </summary>
internal sealed record ClockFrame(List<ClockPiece> Pieces, double Left, double Top, double Right, double Bottom, double Cap)
{
    /// <summary>
    /// The part of the screen it sits on, 0 when there are no parts.
    /// </summary>
    public double SceneTop(double width, double height)
    {
        // An empty frame has no bounds worth placing, so 0 is returned instead of asking the
        // layout.
        return Pieces.Count == 0 ? 0 : ClockLayout.SceneTop(width, height, Left, Right, Top, Bottom, Cap);
        }
    public double SceneBottom(double width, double height)
    {
        return Pieces.Count == 0 ? 0 : ClockLayout.SceneBottom(width, height, Left, Right, Top, Bottom, Cap);
        }
    }
