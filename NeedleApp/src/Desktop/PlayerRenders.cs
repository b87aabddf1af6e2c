/*
 * Renders a fixed list of desktop-player poses over a generated forest backdrop and writes each
 * one as PNG files into a folder. Run sets up shared fonts, a painter, cover art and a fixed clock
 * time. For each pose it may lay out a clock, then places the player around that clock's block and
 * builds a stage of a backdrop sprite with the player visual on top. Each pose gives up to two
 * captures, the whole screen at half size and a full-size close-up, chosen by the pose's Whole and
 * Close flags.
 */
using System.Drawing;
using System.Globalization;
using System.Numerics;
using Needle.App.Lock;
using Needle.Desktop;
using Needle.Media;
using Needle.Rendering;
using Needle.Rendering.Desktop;
using Needle.Settings;
using Vortice.Mathematics;

using Color4 = Vortice.Mathematics.Color4;

namespace Needle.App.Desktop;

/// <summary>
/// Renders fixed player poses to PNGs (the --render-desktop-player target).
/// A fixed backdrop, track and clock time, so the result is the same on
/// every machine.
/// </summary>
static class PlayerRenders
{
public const string Flag = "--render-desktop-player";

/// <summary>
/// The work-area frame built from these is 1920 by 1032, with the Taskbar height taken off the
/// bottom.
/// </summary>
const int W = 1920, H = 1080, Taskbar = 48;

/// <summary>
/// Fonts, painter and cover art are made once and shared by every pose and shot; the using
/// declarations dispose them after the last capture.
/// </summary>
public static async Task Run(Graphics g, string folder)
    {
        using var fonts = new Fonts(g.DWrite);
        using var lp = new LockPainter(g, fonts);
        var art = DemoCover.Make(g, fonts);
        // A fixed time keeps the clock text the same on each run.
        var now = new DateTime(2026, 7, 31, 22, 10, 0);

        // The flag value's poses; each name is the filename suffix.
        DesktopPlayerPlace L = DesktopPlayerPlace.UnderClock;
        DesktopPlayerPlace C = DesktopPlayerPlace.Center;
        // Arguments left out take the Pose defaults, so most poses show the player under a top
        // clock and write both shots.
        var poses = new[]
        {
            new Pose("opacity0", 0),
            new Pose("opacity50", 0.5, Whole: false),
            new Pose("opacity100", 1),
            new Pose("size60", 0, L, 0.6, ClockSize: 1, Close: false),
            new Pose("size160", 0, L, 1.6, ClockSize: 1, Close: false),
            new Pose("size160-clock160", 1, L, 1.6, ClockSize: 1.6, Close: false),
            new Pose("above-clock-bottom", 0, Clock: true, ClockAt: ClockPosition.Bottom, Close: false),
            new Pose("top", 0, DesktopPlayerPlace.Top, 1, false, Close: false),
            new Pose("center", 1, C, 1, false, Close: false),
            new Pose("bottom", 0, DesktopPlayerPlace.Bottom, 1, false, Close: false),
            new Pose("paused", 0, L, 1, Playing: false, Whole: false),

            // The player at a place of its own, and the clock moved off its
            // corner.
            new Pose("free", 0.5, L, 1, true, Close: false, Own: new ClockPlace(0.80, 0.78)),
            new Pose("under-moved-clock", 0, L, 1, true, Close: false,
                ClockPlace: new ClockPlace(0.27, 0.28)),
        };
        var frame = new SceneRect(0, 0, W, H - Taskbar);
        var back = Forest(g);

        foreach (var pose in poses)
        {
            // Every pose starts from the same demo track and changes only its Playing flag.
            var track = Track.Demo with { Playing = pose.Playing };
            ClockFrame? clock = null;
            if (pose.Clock)
            {
                // The clock is built only when pose.Clock is true. An explicit ClockPlace takes
                // precedence over the corner position named by ClockAt.
                clock = ClockPieces.For(new ClockState
                {
                    Look = ClockLook.Default with { Size = pose.ClockSize },
                    Width = W,
                    Height = H,
                    Work = frame,
                    Now = now,
                    Region = CultureInfo.GetCultureInfo("en-GB"),
                    Art = art,
                    Place = pose.ClockPlace ?? ClockPositions.Place(pose.ClockAt),
                }, lp);
            }
            // Account for the clock when placing the player, as the player
            // does when it has one, so the render shows where it really goes.
            ClockBlock? block = clock is null
                ? null
                : new ClockBlock(clock.Left, clock.Top, clock.Right, clock.Bottom, clock.Cap);
            // A pose with Own uses the overload that takes an explicit place. Otherwise the named
            // place is used. A null block means placement ignores any clock.
            var (x, y, scale) = pose.Own is { } own
                ? DesktopPlayerLayout.Place(W, H, frame, false, own, block, pose.Size)
                : DesktopPlayerLayout.Place(W, H, frame, pose.Place, block, pose.Size);

            // The whole screen at half size, and the close-up at full size.
            var shots = new (bool Close, float Down)[]
            {
                (false, 0.5f),
                (true, 1f),
            };

            foreach (var (close, down) in shots)
            {
                // A close-up needs pose.Close and a whole shot needs pose.Whole. For example,
                // "paused" writes only its close-up and "size60" only its whole screen.
                if (close ? !pose.Close : !pose.Whole)
                    continue;

                var comp = g.Compositor;
                var stage = comp.CreateContainerVisual();
                stage.Size = new Vector2(W, H);
                var backdrop = comp.CreateSpriteVisual();
                backdrop.Size = stage.Size;
                // The pieces are read outside the drawing callback and stay null when the pose has
                // no clock.
                var pieces = clock?.Pieces;
                // The brush is drawn at the shot's scale, so the half-size shot paints the
                // backdrop and clock at half resolution.
                backdrop.Brush = lp.Brush(stage.Size, down, ctx =>
                {
                    using var cv = CoverBitmaps.Upload(ctx, back);
                    LockPainter.DrawFill(ctx, cv, back.Width, back.Height,
                        new RectangleF(0, 0, W, H));
                    if (pieces is not null)
                        ClockPieces.Still(ctx, pieces);
                });
                stage.Children.InsertAtTop(backdrop);

                // Position reads the fixed demo track, so the progress shown does not depend on
                // the real time.
                using var player = new PlayerView(lp) { Still = true, Position = () => track.Position };
                player.SetTrack(track);
                player.SetArtwork(art);
                player.Layout(scale, down, pose.Opacity);
                // Scale is reset to one because the layout is already applied through Layout. The
                // offset shifts the root up and left by player.Inset.
                player.Root.Scale = Vector3.One;
                player.Root.Offset = new Vector3((float)(x - player.Inset),
                    (float)(y - player.Inset), 0);
                stage.Children.InsertAtTop(player.Root);

                // The stage is hosted, so the capture is clipped by the host
                // rather than by the stage's own size.
                var host = comp.CreateContainerVisual();
                Vector2 captured;
                if (close)
                {
                    var size = player.Size;

                    // The square around the player and the clock, a margin
                    // beyond both, kept on the screen.
                    const double margin = 40;
                    // Without a clock the crop is 80 left, 80 right and 60 above the player, with
                    // 40 below it. For example, x = 100 gives rl = 20. A clock widens the crop to
                    // its edges plus 40, and every side is clamped to the screen.
                    var rl = (float)Math.Max(0, Math.Min(x - 80, (clock?.Left ?? x) - margin));
                    // With no clock the fallback of 0 gives 40, which is smaller than any right
                    // edge of the player, so only the player counts.
                    var rr = (float)Math.Min(W, Math.Max(x + size.X + 80, (clock?.Right ?? 0) + margin));
                    var rt = (float)Math.Max(0, Math.Min(y - 60, (clock?.Top ?? y) - margin));
                    var rb = (float)Math.Min(H, Math.Max(y + size.Y + margin, (clock?.Bottom ?? 0) + margin));
                    captured = new Vector2(rr - rl, rb - rt);
                    // Move the stage rather than scale it, so the close-up
                    // keeps full-size pixels.
                    stage.Offset = new Vector3(-rl, -rt, 0);
                }
                else
                {
                    // With down at 0.5 this gives 960 by 540, the full screen scaled down.
                    captured = new Vector2(W * down, H * down);
                    stage.Scale = new Vector3(down, down, 1);
                }
                host.Size = captured;
                host.Children.InsertAtTop(stage);

                // The file name is, for example, desktop-player-paused-close.png for a close-up
                // and desktop-player-top.png for a whole shot.
                var png = Path.Combine(folder,
                    $"desktop-player-{pose.Name}{(close ? "-close" : "")}.png");
                await VisualCapture.SavePngAsync(g, host, (int)Math.Round(captured.X),
                    (int)Math.Round(captured.Y), png);
                // The stage is detached from the host once its PNG has been saved.
                host.Children.RemoveAll();
                Console.WriteLine("wrote " + png);
            }
        }
    }

/// <summary>One still pose for --render.</summary>
sealed record Pose(string Name, double Opacity,
    DesktopPlayerPlace Place = DesktopPlayerPlace.UnderClock, double Size = 1,
    bool Clock = true, ClockPosition ClockAt = ClockPosition.Top,
    double ClockSize = 1, bool Playing = true, bool Whole = true,
    bool Close = true,
    ClockPlace? Own = null, ClockPlace? ClockPlace = null);

/// <summary>
/// Builds a Color4 from double components, with alpha defaulting to fully opaque.
/// </summary>
static Color4 C(double r, double g, double b, double a = 1) =>
    new((float)r, (float)g, (float)b, (float)a);

// A forest backdrop: a vertical gradient wash, seeded bands of trunks and
// shrubs along the ground, as one bitmap.
static Artwork Forest(Graphics g)
    {
        // The forest is drawn at scale 1 into a bitmap of screen size and uploaded again for each
        // shot's backdrop.
        var px = SceneStill.Draw(g, W, H, 1, ctx =>
        {
            var rect = new RectangleF(0, 0, W, H);
            using (var back = LockPainter.UnitGradient(ctx, rect, new Vector2(0.5f, 0),
                new Vector2(0.5f, 1), (0, C(0.55, 0.52, 0.66)),
                (.45f, C(0.72, 0.68, 0.8)), (.75f, C(0.6, 0.58, 0.68)),
                (1, C(0.24, 0.27, 0.26))))
                ctx.FillRectangle(rect, back);

            // A fixed seed makes the trunk and shrub positions identical on every run.
            var r = new Random(52);
            // Bands 0 to 2 get darkness 0, 0.5 and 1. They draw 7, 5 and 3 trunks, whose base
            // widths of 18, 58 and 98 each grow by up to 30. Later bands are painted on top,
            // darker and more opaque.
            for (var band = 0; band < 3; band++)
            {
                var darkness = band / 2.0;
                using var b = ctx.CreateSolidColorBrush(C(0.5 - 0.32 * darkness,
                    0.47 - 0.3 * darkness, 0.58 - 0.36 * darkness, 0.35 + 0.5 * darkness));
                for (var i = 0; i < 7 - band * 2; i++)
                {
                    var x = r.NextSingle() * W;
                    var w = 18 + band * 40 + r.NextSingle() * 30;
                    ctx.FillRectangle(new RectangleF(x, 0, w, H), b);
                }
            }

            using var grain = ctx.CreateSolidColorBrush(C(0.16, 0.22, 0.17, 0.85));
            // There are 160 flattened ellipses with radius 20 to 60. Their centres lie between 82%
            // and 102% of the height, so some spill off the bottom edge.
            for (var i = 0; i < 160; i++)
            {
                var at = new Vector2(r.NextSingle() * W, H * (0.82f + r.NextSingle() * 0.2f));
                var rad = 20 + r.NextSingle() * 40;
                ctx.FillEllipse(new Vortice.Direct2D1.Ellipse(at, rad, rad * 0.45f), grain);
            }
        });
        // The key tags this bitmap as the render forest.
        return new Artwork { Key = "render:forest", Width = W, Height = H, Pixels = px };
    }
}
