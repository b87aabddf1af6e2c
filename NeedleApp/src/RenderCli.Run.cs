/*
 * Renders scene states to PNG files, choosing the routine from a command-line flag. Run creates
 * the compositor and graphics objects and queues the chosen routine on the current thread's
 * dispatcher queue. It then blocks in the native message loop until that routine posts a quit
 * message, and returns the exit code the routine left behind. CoverDragPictures builds an open
 * island with its cover lifted, steps the cover's glide toward a pointer frame by frame, and
 * stamps translucent copies at chosen frames to show the path. NotchScale and HoverOn are small
 * helpers for picture scale and hovering.
 */
using System.Numerics;
using Needle.Island;
using Needle.Media;
using Needle.Rendering;
using Windows.UI;
using Windows.UI.Composition;
using WinDrawing = System.Drawing;
using static Needle.Platform.Native;

namespace Needle.App;

/// <summary>
/// Deterministic picture renders, one PNG per scene state.
/// </summary>
public static partial class RenderCli
{
    private static async Task CoverDragPictures(Graphics g, string folder)
    {
        using var fonts = new Fonts(g.DWrite);
        Artwork cover = DemoCover.Make(g, fonts);
        (string name, bool big, float w, float h, Vector2 pointer)[] shots =
        [
            ("cover-drag", false, 560, 340, new(400, 270)),
            ("cover-drag-big", true, 780, 400, new(560, 320)),
        ];
        foreach ((string name, bool big, float w, float h, var pointer) in shots)
        {
            var state = NewState();
            state.Hovered = true; state.Open = true; state.CoverLifted = true;
            if (big)
            {
                state.BigStyle = true; state.Widget = BigWidget.Calendar;
                state.CalendarDay = new DateTime(2026, 11, 12); state.FixedToday = state.CalendarDay;
            }
            NotchGeometry notch = NotchGeometry.For(w, IslandShapeChoice.Classic);
            IslandView ren = null;
            // The callback hands back the island view; its hit list locates the cover, and First
            // throws if neither a "cover" nor a "bigcover" hit exists.
            var root = Scene(g, fonts, w, h, notch, state, Track.Demo, cover, 0, false, v => ren = v);
            Size size = Needle.Island.Island.Size(notch.NotchSize, state.Mode, state.PickerRows, state.BigTab, false, 1.0, 0, true);
            var area = ren.Hits.First(hit => hit.Name is "cover" or "bigcover").Area;
            // The island is centred across the picture width, so its left edge is w/2 -
            // size.Width/2; adding the hit's own centre gives the cover centre in picture space.
            // For example, w 560 and island width 400 put the edge at 80.
            double px = w / 2 - size.Width / 2 + area.X + area.Width / 2;
            double py = notch.Top + area.Y + area.Height / 2;
            double sw = area.Width;
            // Frames at which a ghost is stamped; the loop runs through frame 40, the last entry,
            // giving 41 glide steps and 6 ghosts.
            int[] caught = [0, 2, 5, 9, 15, 40];
            for (int frame = 0; frame <= caught[^1]; frame++)
            {
                // Each ghost is stamped before that frame's glide step, so the frame-0 ghost sits
                // at the cover's starting centre.
                int phase = Array.IndexOf(caught, frame);
                if (phase >= 0)
                {
                    var ghost = g.Compositor.CreateSpriteVisual();
                    ghost.Size = new(120, 120);
                    ghost.CenterPoint = new(60, 60, 0);
                    ghost.Brush = CoverDrag.Picture(g, cover, 2);
                    float scale = (float)(sw / 80);
                    ghost.Scale = new(scale, scale, 1);
                    ghost.Offset = new((float)(px - 60), (float)(py - 60), 0);
                    // Earlier ghosts fade: phases 0 to 4 get 0.3, 0.4, 0.5, 0.6 and 0.7, and the
                    // last catch point (frame 40) is fully opaque.
                    ghost.Opacity = phase == caught.Length - 1 ? 1f : 0.3f + 0.1f * phase;
                    root.Children.InsertAtTop(ghost);
                }
                (px, py, sw) = CoverLift.Glide(px, py, sw, pointer.X, pointer.Y, 80, 1 / 60.0);
            }
            // A small white ring marks the pointer target the cover glides toward.
            var marker = g.Compositor.CreateShapeVisual();
            marker.Size = new(w, h);
            var circle = g.Compositor.CreateEllipseGeometry();
            circle.Center = pointer;
            circle.Radius = new(4, 4);
            var ringShape = g.Compositor.CreateSpriteShape(circle);
            ringShape.StrokeBrush = g.Compositor.CreateColorBrush(Color.FromArgb(255, 255, 255, 255));
            ringShape.StrokeThickness = 1.5f;
            marker.Shapes.Add(ringShape);
            root.Children.InsertAtTop(marker);
            await Save(g, root, (int)w, (int)h, Path.Combine(folder, name + ".png"));
        }
    }

    public static int Run(string flag, string folder, bool demo = false)
    {
        Directory.CreateDirectory(folder);
        // The enlarge routine returns here before any compositor or dispatcher queue is created.
        if (flag == EnlargeFlag) return EnlargePictures(folder);
        CompositionHost.EnsureDispatcherQueue();
        var compositor = new Compositor();
        using var g = new Graphics(compositor);
        int exit = 0;
        var queue = Windows.System.DispatcherQueue.GetForCurrentThread();
        // Awaits inside the queued routine resume through this context on the same queue.
        System.Threading.SynchronizationContext.SetSynchronizationContext(new VisualCapture.QueueContext(queue));
        queue.TryEnqueue(async () =>
        {
            try
            {
                switch (flag)
                {
                    // Only the notch and glass renders set the picture scale from NotchScale.
                    case "--render-notch": pictureScale = NotchScale(); await Notch(g, folder, demo); break;
                    case GlassFlag: pictureScale = NotchScale(); await GlassPictures(g, folder); break;
                    case "--render-type": await Type(g, folder); break;
                    case CoverDragFlag: await CoverDragPictures(g, folder); break;
                    case PerfFlag: await Run(g, folder); break;
                    case SmoothFlag: await Smooth(g, folder); break;
                    case TrayFlag: await TrayIcons(g, folder); break;
                    case HardwareFlag: await HardwareProbe(g, folder, demo); break;
                    case TrialNoticeFlag: await TrialNoticePictures(g, folder); break;
                    case LiveFlag: await Live(folder); break;
                    case "--render-lock":
                    case "--render-bare-card": await Needle.App.Lock.LockRender.Run(g, flag, folder, demo); break;
                    case "--render-wallpaper-fx": await Needle.App.Desktop.WallpaperFxRender.Run(g, folder); break;
                    case "--render-desktop-player":
                        await Needle.App.Desktop.PlayerRenders.Run(g, folder); break;
                    case "--render-previews":
                        await Needle.App.Preview.PreviewRenders.Run(g, folder); break;
                    case "--render-words":
                        using (var fonts = new Fonts(g.DWrite))
                            await LyricsRenders.Words(folder, LyricsRenders.CoverArgument(), fonts);
                        break;
                    // Checked after all the explicit cases, so a flag matched above never reaches
                    // the scene renders.
                    case var _ when Needle.App.Desktop.SceneRenders.Flags.Contains(flag):
                        await Needle.App.Desktop.SceneRenders.Run(g, flag, folder, demo); break;
                    // Any flag not matched above falls through to M9.
                    default: await M9(g, flag, folder); break;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"render failed: {e}");
                exit = 1;
            }
            // The quit message is posted after success and after failure alike, so the loop below
            // always ends once the routine finishes.
            PostQuitMessage(0);
        });
        Needle.Platform.NativeWindow.RunLoop();
        // exit was captured by the queued routine and holds 1 only if it threw.
        return exit;
    }

    /// <summary>Whether a pose picture name passes the pose filter; no filter lets every pose through.</summary>
    private static bool PoseWanted(string name) => PoseFilter == null || PoseFilter.Any(p => name.StartsWith(p, StringComparison.Ordinal));

    /// <summary>The pictures are taken at 2x so labels stay readable; --scale 1..4 overrides.</summary>
    private static float NotchScale()
    {
        // For example, "--scale 3" gives 3, while "--scale 5", an unparsable value or a missing
        // flag gives 2. Parsing uses the invariant culture, so "1.5" is read the same everywhere.
        string[] args = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(args, "--scale");
        float scale;
        return i >= 0 && i + 1 < args.Length
            && float.TryParse(args[i + 1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out scale) && scale is >= 1 and <= 4
            ? scale : 2f;
    }

    private static void HoverOn(IslandView view, string? name)
    {
        // A null name or a name with no matching hit leaves the view unhovered.
        if (name == null) return;
        var hit = view.Hits.FirstOrDefault(h => h.Name == name);
        if (hit != null) view.HoverAt(hit.Area.X + hit.Area.Width / 2, hit.Area.Y + hit.Area.Height / 2);
    }
}
