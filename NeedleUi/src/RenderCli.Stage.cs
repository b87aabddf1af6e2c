/*
 * Declares the flags that start a render run, fixed screen layouts and poses to render against,
 * and a Stage window that draws one surface at a time at two physical pixels per layout unit while
 * parked off screen. A caller builds a Stage, awaits Ready, then calls Show for each surface. Fit
 * reads the window's rasterization scale, so Show only works once Ready has returned. Show lays
 * the content out at a provisional height, measures it, then resizes to fit. Hide and Unhide
 * toggle visibility between shots, and Close tears the window down.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Needle.Displays;
using Needle.Ipc;
using Needle.Media;
using Needle.Settings;
using Windows.Graphics;
using Brush = Microsoft.UI.Xaml.Media.Brush;

namespace Needle.Ui;

/// Renders chosen surfaces to PNG in an off-screen window and exits, no shell,
/// no overlay, no tray.
internal static partial class RenderCli
{
    /// The command-line flags that start a render run.
    public static readonly string[] Flags = new[]
    {
        "--render-miniapp", "--render-code", "--render-update", "--render-welcome", "--render-mixer",
        "--render-wallpapers",
        "--render-gallery-memory",
        "--render-sheet-edges",
        "--render-invite",
        "--render-timing",
        "--render-timing-ahead",
        "--render-taskbar-preview",
        "--render-soft-edge",
        "--render-caption", "--render-frame", "--render-sale", "--render-now",
    };

    /// Peak level per player style, so the poses that read a moving field all agree.
    private static readonly Dictionary<string, double> PosedPeaks = new()
    {
        [""] = 0.7,
        ["spotify"] = 0.85,
        ["edge"] = 0.6,
        ["discord"] = 0.0,
        ["system"] = 0.4,
    };

    // One fixture per monitor shape Needle meets in the wild. What varies is
    // position, scale and sign.
    private static readonly DisplayInfo[] TwoScreens =
    {
        new(@"\\.\DISPLAY2", "LG ULTRAGEAR", 0, 0, 2560, 1440, 1.00, true, false, ""),
        new(@"\\.\DISPLAY1", "", 2560, 300, 1920, 1200, 1.25, false, true, ""),
    };
    private static readonly DisplayInfo[] OneScreen16 =
    {
        new(@"\\.\DISPLAY1", "LG ULTRAGEAR", 0, 0, 1920, 1080, 1.00, true, false, ""),
    };
    private static readonly DisplayInfo[] OneScreen =
    {
        new(@"\\.\DISPLAY1", "LG ULTRAGEAR", 0, 0, 2560, 1440, 1.00, true, false, ""),
    };
    /// <summary>
    /// The second screen sits left of the primary at a negative x, so layouts with coordinates
    /// below zero get exercised.
    /// </summary>
    private static readonly DisplayInfo[] OwnersDesk =
    {
        new(@"\\.\DISPLAY2", "DELL P2419H", -1920, 0, 1920, 1080, 1.00, false, false, ""),
        new(@"\\.\DISPLAY1", "LG ULTRAGEAR", 0, 0, 2560, 1440, 1.00, true, false, ""),
    };
    /// <summary>
    /// The right-hand screen is portrait (1080 by 1920) and starts 260 pixels above the primary's
    /// top edge.
    /// </summary>
    private static readonly DisplayInfo[] ThreeScreens =
    {
        new(@"\\.\DISPLAY3", "DELL U2720Q", -2560, 0, 2560, 1440, 1.25, false, false, ""),
        new(@"\\.\DISPLAY2", "LG ULTRAGEAR", 0, 0, 2560, 1440, 1.00, true, false, ""),
        new(@"\\.\DISPLAY4", "BenQ GW2780", 2560, -260, 1080, 1920, 1.00, false, false, ""),
    };

    private static readonly TimeSpan SaleLeft = new TimeSpan(11, 42, 7);

    /// <summary>
    /// Null gives "none found"; a range such as (3, 40) gives "rows 3..40".
    /// </summary>
    internal static string DescribeRows((int first, int last)? ink) => ink == null ? "none found" : $"rows {ink.Value.first}..{ink.Value.last}";
    /// <summary>
    /// Both overloads append the line to the log passed by ref and echo it to the console.
    /// </summary>
    private static void Say(string s, ref SweepLog log) { log.lines.Add(s); Console.WriteLine(s); }
    private static void Say(string s, ref ProbeLog log) { log.lines.Add(s); Console.WriteLine(s); }

    /// A state with album art AND a track position, so the frame the caller sees
    /// is mid-song on the album's palette rather than a placeholder.
    internal static UiMessage TimingState(double position, byte[] art, string key = "demo:golden-hour", string title = "Golden Hour")
    {
        var state = State();
        state.Settings.MiniTheme = "album";
        // Finds the first argument starting with "--render-timing" and takes the one two places
        // after it. For example, with "--render-timing x fast" this yields "fast", and it falls
        // back to "best" when nothing is there. The prefix test also matches
        // "--render-timing-ahead".
        state.Settings.Performance =
            Environment.GetCommandLineArgs().SkipWhile(a => !a.StartsWith("--render-timing", StringComparison.Ordinal)).Skip(2).FirstOrDefault()
            ?? "best";
        // The key serves as both the artwork key and the track's final argument, and the position
        // is stamped with the current Unix time in milliseconds.
        state.Track = new TrackState(Track.Demo with { ArtworkKey = key, Title = title }, position, DateTimeOffset.Now.ToUnixTimeMilliseconds(), key);
        state.Artwork = art;
        state.Tint = 0xFFE0C090;
        return state;
    }

    /// One named pose of the miniapp: theme, page, licence and the screens it renders on.
    private sealed record MiniPose(string Name, bool Dark, MiniShell.Page Page,
        string Theme = "album", LicenceState? Licence = null, string? Spot = null,
        int? Step = null, Action<NeedleSettings>? Set = null, DisplayInfo[]? Screens = null,
        double? Height = null, double? Width = null, string? Search = null, bool Open = false,
        bool LivePick = false);

    /// A borderless window parked off screen that hosts one surface at a time.
    private sealed partial class Stage
    {
        /// <summary>
        /// Used for both x and y on every move, so resizing never brings the window onto a visible
        /// desktop.
        /// </summary>
        private const int OffScreen = -32000;
        private double width;
        private double height;
        private readonly Window window = new() { Title = "Needle render" };
        /// <summary>
        /// The outer grid, sized in scaled units, is what reaches the output size. The inner frame
        /// holds the content at its logical size and is scaled by the zoom.
        /// </summary>
        private readonly Grid shot = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        private readonly Grid frame = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        private readonly ScaleTransform zoom = new();

        public Stage()
        {
            // Removes the border and title bar, so the client area holds nothing but the surface.
            if (window.AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.SetBorderAndTitleBar(false, false);
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
            }
            window.AppWindow.IsShownInSwitchers = false;
            frame.RenderTransform = zoom;
            frame.UseLayoutRounding = false;
            shot.Children.Add(frame);
            var root = new Grid();
            root.Children.Add(shot);
            window.Content = root;
            // A 256 by 256 placeholder size, which Fit replaces on the first Show.
            Move(256, 256);
            // Shows the window without activating it, so the window can create its XAML root.
            window.AppWindow.Show(false);
        }

        private void Move(int w, int h)
        {
            window.AppWindow.MoveAndResize(new RectInt32(OffScreen, OffScreen, w, h));
        }

        public async Task Ready()
        {
            // Polls at most 100 times, 50 ms apart, which gives the root about five seconds to
            // appear.
            for (var i = 0; i < 100 && shot.XamlRoot == null; i++)
                await Task.Delay(50);
            if (shot.XamlRoot == null)
                throw new InvalidOperationException("the off-screen window never drew its content");
        }

        public async Task Show(UIElement content, double w, double? h, Brush background)
        {
            frame.Children.Clear();
            frame.Background = background;
            frame.Width = w;
            // NaN lets the frame take its height from the content when no height is given.
            frame.Height = h ?? double.NaN;
            frame.Children.Add(content);
            width = w;
            // A provisional 1200-unit height gives layout room to measure content of unknown
            // height.
            Fit(w, h ?? 1200);
            await Task.Delay(250);
            // The measured height is rounded up, so 833.4 becomes 834, and it is pinned before the
            // final fit.
            height = h ?? Math.Ceiling(frame.ActualHeight);
            frame.Height = height;
            Fit(w, height);
            await Task.Delay(100);
        }

        private void Fit(double w, double h)
        {
            // At a rasterization scale of 1.25 this gives a scale of 1.6. A width of 400 then
            // becomes 640 units, which is 800 physical pixels, twice the logical width. The window
            // is sized in raw pixels to 2w+64 (864 here), which leaves a 64-pixel margin.
            var scale = 2 / shot.XamlRoot.RasterizationScale;
            zoom.ScaleX = zoom.ScaleY = scale;
            shot.Width = w * scale;
            shot.Height = h * scale;
            Move((int)Math.Ceiling(2 * w) + 64, (int)Math.Ceiling(2 * h) + 64);
        }

        public void Hide()
        {
            window.AppWindow.Hide();
        }

        public void Unhide()
        {
            window.AppWindow.Show(false);
        }

        public void Close()
        {
            frame.Children.Clear();
            window.Close();
        }
    }
}
