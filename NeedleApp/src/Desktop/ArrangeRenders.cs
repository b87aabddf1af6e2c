using System.Numerics;
using Needle.App.Lock;
using Needle.Desktop;
using Needle.Localization;
using Needle.Media;
using Needle.Rendering;
using Vortice.Direct2D1;

namespace Needle.App.Desktop;

/// <summary>
/// Writes PNG previews of the arranging layer for a fixed 1920x1080 screen: one half-size picture
/// per pose and one close-up around the block.
/// </summary>
internal static class ArrangeRenders
{
    public const string Flag = "--render-arrange";

    const int W = 1920, H = 1080;

    // One picture of the arranging layer: which block, on which wallpaper, dropped where, and
    // at which display scale.
    sealed record Pose(string Name, ArrangeKind Kind, ClockRenders.Back Back, double X, double Y,
        double Scale = 1);

    sealed class Held
    {
        /// <summary>
        /// These are filled in before the brush first draws. Show reads them each time it paints.
        /// </summary>
        public Pose pose = null!;
        public Artwork art = null!;
        public int pw, ph;

        public void Show(ID2D1DeviceContext ctx)
        {
            using var bitmap = CoverBitmaps.Upload(ctx, art);
            LockPainter.DrawFill(ctx, bitmap, pw, ph, new System.Drawing.RectangleF(0, 0, pw, ph), null);
        }
    }

    public static async Task Run(Graphics g, string folder)
    {
        using var fonts = new Fonts(g.DWrite);
        using var painter = new LockPainter(g, fonts);
        var cover = DemoCover.Make(g, fonts);
        // A fixed time, so the clock reads the same in every render.
        var now = new DateTime(2026, 7, 31, 22, 10, 0);

        Pose[] poses =
        [
            // The clock dropped on a whole spot.
            new("clock-snapped", ArrangeKind.Clock, ClockRenders.Back.Lilac, 965, 264),
            // The clock dropped between whole spots.
            new("clock-free", ArrangeKind.Clock, ClockRenders.Back.City, 518.4, 669.6),
            // The player near the middle of the screen.
            new("player-snapped", ArrangeKind.Player, ClockRenders.Back.Lilac, 956, 543),
            // The player dropped low, near the bottom edge.
            new("player-low", ArrangeKind.Player, ClockRenders.Back.Hills, 1000, 1026),
            // The clock on a display at 1.5x.
            new("clock-150", ArrangeKind.Clock, ClockRenders.Back.Sky, 1344, 432, 1.5),
        ];

        // The work area: the screen less a taskbar along its bottom.
        var work = new SceneRect(0, 0, W, 1032);

        foreach (var pose in poses)
        {
            var held = new Held { pose = pose };

            // The plane behind everything: the wallpaper, painted from its pixels at the
            // pose's scale.
            var wallpaper = ClockRenders.Wallpaper(g, pose.Back, pose.Scale);
            // The surface is in pixels. At 1.5 it is 2880x1620, while the view still lays out in
            // 1920x1080 dips.
            held.pw = (int)Math.Round(W * pose.Scale);
            held.ph = (int)Math.Round(H * pose.Scale);

            var compositor = g.Compositor;
            var root = compositor.CreateContainerVisual();
            root.Size = new Vector2(held.pw, held.ph);
            var behind = compositor.CreateSpriteVisual();
            behind.Size = root.Size;
            held.art = new Artwork
            {
                Key = $"render:arrange-{held.pose.Back}-{pose.Scale}",
                Width = held.pw, Height = held.ph, Pixels = wallpaper
            };
            behind.Brush = painter.Brush(new(held.pw, held.ph), 1, held.Show);
            root.Children.InsertAtTop(behind);

            var kindVocab = pose.Kind == ArrangeKind.Clock ? "Clock" : "Player";

            using var view = new ArrangeView(painter, W, H, work, pose.Scale,
                Strings.Get($"Arrange.{kindVocab}Hint"),
                Strings.Get("Arrange.Keys"),
                Strings.Get("Arrange.Done"),
                Strings.Get("Arrange.Cancel"));

            PlayerView? player = null;
            if (pose.Kind == ArrangeKind.Clock)
                view.ShowClock(ClockPieces.For(new()
                {
                    Look = ClockLook.Default, Width = W, Height = H, Work = work, Now = now,
                    Region = System.Globalization.CultureInfo.GetCultureInfo("en-GB"), Art = cover,
                    Place = ClockPlace.Default
                }, painter));
            else
            {
                var frame = ClockPieces.For(new()
                {
                    Look = ClockLook.Default, Width = W, Height = H, Work = work, Now = now,
                    Region = System.Globalization.CultureInfo.GetCultureInfo("en-GB"), Art = cover,
                    Place = ClockPositions.Place(ClockPosition.Bottom)
                }, painter);
                // This replaces the plain wallpaper brush, so in player poses the clock is drawn
                // still under the player.
                behind.Brush = painter.Brush(new(held.pw, held.ph), 1, ctx =>
                {
                    held.Show(ctx);
                    // The clock drawn still on the wallpaper's plane, at the pose's scale.
                    ctx.Transform = Matrix3x2.CreateScale((float)held.pose.Scale) * ctx.Transform;
                    ClockPieces.Still(ctx, frame.Pieces);
                });
                var block = new ClockBlock(frame.Left, frame.Top, frame.Right, frame.Bottom, frame.Cap);
                // Where the player sits beside the clock's block in the preview.
                var (px, pyy, deal) = DesktopPlayerLayout.Place(W, H, work, underClock: true,
                    ClockPlace.Default, block, 1);
                var track = Track.Demo;
                player = new PlayerView(painter) { Still = true, Position = () => track.Position };
                player.SetTrack(track);
                player.SetArtwork(cover);
                player.Layout(deal, (float)held.pose.Scale, 0.5);
                view.ShowPlayer(player, px, pyy, deal);
            }

            // The block dropped at the pose's point, snapped the way a drag snaps it.
            view.MoveTo(ArrangeRules.Snap(W, H, work, view.BlockWidth, view.BlockHeight,
                pose.X, pose.Y));

            // The arranging view above the wallpaper.
            root.Children.InsertAtTop(view.Root);

            var stage = compositor.CreateContainerVisual();
            stage.Children.InsertAtTop(root);
            // Halving root and stage gives the overview picture. At scale 1.5 it comes out
            // 1440x810.
            root.Scale = new Vector3(0.5f, 0.5f, 1);
            stage.Size = new Vector2((float)(held.pw / 2), (float)(held.ph / 2));

            var full = Path.Combine(folder, $"arrange-{pose.Name}.png");
            await VisualCapture.SavePngAsync(g, stage, held.pw / 2, held.ph / 2, full);
            Console.WriteLine($"wrote {full}");

            // A close-up at full size: the block and a margin around it, cropped to the
            // wallpaper's bounds.
            stage.Parent?.Children.Remove(stage);
            root.Scale = Vector3.One;
            var scale = (float)pose.Scale;
            // The crop starts 60 dips left of and above the block's edge, turned into pixels and
            // held at 0 or more so it never starts off the wallpaper.
            float cropX = (float)Math.Max(0, (view.X - view.BlockWidth / 2 - 60) * scale);
            float cropY = (float)Math.Max(0, (view.Y - view.BlockHeight / 2 - 60) * scale);
            // The width is the block plus 60 dips each side, capped at 1200 pixels and at what is
            // left of the wallpaper from cropX. The height works the same way with a cap of 700.
            int cropW = (int)Math.Min(held.pw - cropX, Math.Min(1200, (view.BlockWidth + 120) * scale));
            int cropH = (int)Math.Min(held.ph - cropY, Math.Min(700, (view.BlockHeight + 120) * scale));
            root.Offset = new Vector3(-cropX, -cropY, 0);
            stage.Size = new Vector2(cropW, cropH);
            var close = Path.Combine(folder, $"arrange-{pose.Name}-close.png");
            await VisualCapture.SavePngAsync(g, stage, cropW, cropH, close);
            Console.WriteLine($"wrote {close}");
            // Both containers are emptied so the view and player visuals can be disposed at the
            // end of the loop without still being attached.
            stage.Children.RemoveAll();
            root.Children.RemoveAll();
            player?.Dispose();
        }
    }
}
