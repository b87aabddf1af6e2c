using WallpaperArtwork = Needle.Rendering.Artwork;

namespace Needle.App.Desktop;

/// Renders the wallpaper effects to png files in a folder, so they can be opened and looked at.
///
///   --render-wallpaper-fx <folder>
///
/// Drawn on a made-up landscape, or on the file given after --picture.
///
///   parallax-left / parallax-middle / parallax-bottom-right.png
///                           — the picture parallaxed toward three points, with a mark at the
///                           point and a cross at the placed picture's middle.
///   parallax-span.png       — two monitors of one stretch, each clipped to itself, aimed at the
///                           stretch's bottom-right corner.
///   span-owner.png / span-three.png
///                           — monitor groups with the picture spanned over them, and below each
///                           monitor the slice cut for it alone.
///   owner-own-0 / owner-own-50 / owner-span-0 / owner-span-50.png
///                           — two monitors under three on/off settings, with rain on the ones
///                           shown and a mark at the desk's point.
///   weather-<kind>.png      — rain, heavy rain, snow and sleet over the picture.
///   lock-rain.png           — the lock face over its backdrop, with rain.
///
/// Then each weather field is built and run, and its visual count written to the console.
internal static class WallpaperFxRender
{
    public const string Flag = "--render-wallpaper-fx";

    private const int ScreenW = 1470;
    private const int ScreenH = 956;

    /// The picture the renders are made with: the file after --picture if it decodes, else a
    /// drawn landscape.
    private static async Task<WallpaperArtwork> Picture(Needle.Rendering.Graphics g)
    {
        const int PictureW = 2400, PictureH = 1500;
        string[] args = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(args, "--picture");
        // The file is used only if it exists and decodes; otherwise the drawn landscape is used. A
        // --picture flag with nothing after it also falls back to the landscape.
        if (i >= 0 && i + 1 < args.Length && File.Exists(args[i + 1])
            && await Needle.Rendering.WallpaperFx.WallpaperPicture.DecodeFillAsync(args[i + 1], PictureW, PictureH) is { } photo)
        {
            return photo;
        }

        // a landscape: a sky going down, a sun disc, three ridges, and a darker band below them
        // with lights and posts
        byte[] pixels = Needle.Rendering.Desktop.SceneStill.Draw(g, PictureW, PictureH, 1, ctx =>
        {
            using (var sky = ctx.CreateGradientStopCollection(new[]
            {
                new Vortice.Direct2D1.GradientStop(0, new(0.10f, 0.13f, 0.30f, 1)),
                new Vortice.Direct2D1.GradientStop(0.55f, new(0.62f, 0.38f, 0.52f, 1)),
                new Vortice.Direct2D1.GradientStop(0.8f, new(0.98f, 0.66f, 0.42f, 1)),
            }))
            using (var brush = ctx.CreateLinearGradientBrush(new(new(0, 0), new(0, PictureH)), sky))
                ctx.FillRectangle(new System.Drawing.RectangleF(0, 0, PictureW, PictureH), brush);
            using var sun = ctx.CreateSolidColorBrush(new(1.0f, 0.88f, 0.62f, 1));
            ctx.FillEllipse(new(new(PictureW * 0.68f, PictureH * 0.55f), 110, 110), sun);
            Ridge(ctx, PictureH * 0.52f, 140, 0.0021f, 1.3f, new(0.36f, 0.27f, 0.42f, 1));
            Ridge(ctx, PictureH * 0.6f, 110, 0.0034f, 0.4f, new(0.22f, 0.17f, 0.30f, 1));
            Ridge(ctx, PictureH * 0.68f, 80, 0.0052f, 2.1f, new(0.12f, 0.10f, 0.18f, 1));
            // a darker band over the lower part
            using (var nightStops = ctx.CreateGradientStopCollection(new[]
            {
                new Vortice.Direct2D1.GradientStop(0, new(0.55f, 0.36f, 0.45f, 1)),
                new Vortice.Direct2D1.GradientStop(1, new(0.06f, 0.07f, 0.14f, 1)),
            }))
            using (var night = ctx.CreateLinearGradientBrush(new(new(0, PictureH * 0.74f), new(0, PictureH)), nightStops))
                ctx.FillRectangle(new System.Drawing.RectangleF(0, PictureH * 0.74f, PictureW, PictureH - PictureH * 0.74f), night);
            using (var light = ctx.CreateSolidColorBrush(new(1, 0.85f, 0.6f, 0.35f)))
                for (int i = 0; i < 9; i++)
                    ctx.FillRectangle(new System.Drawing.RectangleF((float)(PictureW * 0.63 + i * 7 % 60), (float)(PictureH * 0.77f + i * 28), 240 - i * 22, 4), light);
            using (var house = ctx.CreateSolidColorBrush(new(0.05f, 0.05f, 0.09f, 1)))
                for (int i = 0; i < 13; i++)
                    ctx.FillRectangle(new System.Drawing.RectangleF(40 + i * 190, (float)(PictureH * 0.7f), 10, 90 - i % 3 * 20), house);
        });
        return new WallpaperArtwork { Key = "render:landscape", Width = PictureW, Height = PictureH, Pixels = pixels };
    }

    public static async Task Run(Needle.Rendering.Graphics g, string folder)
    {
        using var fonts = new Needle.Rendering.Fonts(g.DWrite);

        // the drawn landscape, or the file given on the command line (--picture)
        WallpaperArtwork artwork = await Picture(g);

        // the same picture parallaxed toward three different points, and a mark at each.
        Needle.Desktop.FxRect screen = new(0, 0, ScreenW, ScreenH);
        foreach (var (name, fx, fy) in new[] { ("left", -1.0, 0.0), ("middle", 0.0, 0.0), ("bottom-right", 1.0, 1.0) })
        {
            // fx and fy run from -1 to 1 and map to the screen's edges: -1 gives 0, 0 gives the
            // middle, 1 gives the full size. For "bottom-right" that is (1470, 956), one past the
            // last pixel; Marks clamps it back on screen.
            double x = 0.5 * ScreenW * (1 + fx), y = 0.5 * ScreenH * (1 + fy);
            var placed = Needle.Desktop.Parallax.Aim(screen, screen, 1, x, y);
            await Save(Needle.Rendering.Desktop.SceneStill.Draw(g, ScreenW, ScreenH, 1, ctx =>
            {
                Needle.Rendering.WallpaperFx.WallpaperPicture.Fill(ctx, artwork, R(placed));
                Marks(ctx, placed, x, y);
            }), ScreenW, ScreenH, folder, $"parallax-{name}.png");
        }

        // the parallax on a stretch of two monitors, drawn side by side with a gap, each one
        // clipped to itself, aimed at the stretch's bottom-right corner.
        {
            Needle.Desktop.FxRect a = new(0, 0, 960, 600), b = new(960, 120, 640, 480);
            Needle.Desktop.FxRect box = Needle.Desktop.FxRect.Around([a, b]);
            // The minus one keeps the aim on the last pixel inside the stretch rather than one
            // past it. Here the box is 1600×600, so the aim is (1599, 599).
            double x = box.Right - 1, y = box.Bottom - 1;
            // The extra 24 px of width holds the gap drawn before monitor b; it must match the
            // largest gap in the loop below, or b is cut off at the right edge.
            await Save(Needle.Rendering.Desktop.SceneStill.Draw(g, (int)box.Width + 24, (int)box.Height, 1, ctx =>
            {
                ctx.Clear(new Vortice.Mathematics.Color4(0.12f, 0.12f, 0.13f, 1));
                foreach (var (monitor, gap) in new[] { (a, 0.0), (b, 24.0) })
                {
                    var placed = Needle.Desktop.Parallax.Aim(box, monitor, 1, x, y);
                    var at = new System.Drawing.RectangleF((float)(monitor.X + gap), (float)monitor.Y, (float)monitor.Width, (float)monitor.Height);
                    // clip to the monitor itself, as the paint does
                    ctx.PushAxisAlignedClip(at, Vortice.Direct2D1.AntialiasMode.Aliased);
                    // Aim returns the placed picture relative to the monitor, so the monitor's own
                    // drawn origin, including its gap, is added before filling.
                    Needle.Rendering.WallpaperFx.WallpaperPicture.Fill(ctx, artwork,
                        new System.Drawing.RectangleF(at.X + (float)placed.X, at.Y + (float)placed.Y, (float)placed.Width, (float)placed.Height));
                    ctx.PopAxisAlignedClip();
                }
            }), (int)box.Width + 24, (int)box.Height, folder, $"parallax-span.png");
        }

        // monitor groups spanned by one picture: two side by side, and three of different sizes
        // and heights.
        await SpanStill(g, artwork, folder, "span-owner.png", [new(-1920, 0, 1920, 1080), new(0, 0, 1920, 1080)]);
        await SpanStill(g, artwork, folder, "span-three.png", [new(-1280, 200, 1280, 1024), new(0, 0, 2560, 1440), new(2560, -300, 1080, 1920)]);

        await OwnerDesk(g, artwork, folder);

        var weathers = new[]
        {
            ("rain", new Needle.Weather.Precip(Needle.Weather.PrecipKind.Rain, 0.7, false)),
            ("heavy-rain", new Needle.Weather.Precip(Needle.Weather.PrecipKind.Rain, 1.0, true)),
            ("snow", new Needle.Weather.Precip(Needle.Weather.PrecipKind.Snow, 0.7, false)),
            ("sleet", new Needle.Weather.Precip(Needle.Weather.PrecipKind.Sleet, 0.45, false)),
        };
        // each weather painted over the picture
        foreach (var (key, precip) in weathers)
        {
            await Save(Needle.Rendering.Desktop.SceneStill.Draw(g, ScreenW, ScreenH, 1, ctx =>
            {
                Needle.Rendering.WallpaperFx.WallpaperPicture.Fill(ctx, artwork, new System.Drawing.RectangleF(0, 0, ScreenW, ScreenH));
                Needle.Rendering.WallpaperFx.WeatherPaint.Draw(ctx, precip, ScreenW, ScreenH, 3.2, 1);
            }), ScreenW, ScreenH, folder, $"weather-{key}.png");
        }

        // the lock: its backdrop and face, painted by the lock's own painter, with rain over it.
        {
            // A fixed time keeps the lock face the same on every run, so renders can be compared.
            var now = new DateTime(2026, 7, 31, 22, 10, 0);
            using (var painter = new Needle.App.Lock.LockPainter(g, fonts))
            {
                using var backdrop = painter.Backdrop(artwork, ScreenW, ScreenH, 1, 70, 1, 0.16);
                await Save(Needle.Rendering.Desktop.SceneStill.Draw(g, ScreenW, ScreenH, 1, ctx =>
                {
                    Needle.App.Lock.LockPainter.DrawBackdrop(ctx, backdrop, ScreenW, ScreenH, 0.12);
                    painter.LockFace(ctx, ScreenW, now, Needle.Lock.LockClockFont.Rounded, false, false, 0, 1);
                    Needle.Rendering.WallpaperFx.WeatherPaint.Draw(ctx, new Needle.Weather.Precip(Needle.Weather.PrecipKind.Rain, 0.7, false),
                        ScreenW, ScreenH, 7.5, 1);
                }), ScreenW, ScreenH, folder, "lock-rain.png");
            }
        }

        // each weather field built under a container visual and run, and its visual count written.
        Windows.UI.Composition.ContainerVisual measure = g.Compositor.CreateContainerVisual();
        foreach (var (key, precip) in weathers)
        {
            using var field = new Needle.Rendering.WallpaperFx.WeatherField(g, measure, new(ScreenW, ScreenH), precip, false, 0, 1);
            // The field is run in both modes, false then true, so that both paths build their
            // visuals and animations before the count is read.
            field.Run(false);
            field.Run(true);
            Console.WriteLine($"weather field ({key}): {field.Root.Children.Count} visuals, its animations accepted");
        }
        measure.Dispose();
    }

    /// <summary>One picture spanned over a monitor group, drawn at a quarter of its size with a
    /// gap between monitors, and below each monitor the slice cut for that monitor alone.</summary>
    private static async Task SpanStill(Needle.Rendering.Graphics g, Needle.Rendering.Artwork art, string folder, string name, Needle.Desktop.FxRect[] monitors)
    {
        Needle.Desktop.FxRect box = Needle.Desktop.FxRect.Around(monitors);
        // Monitors are drawn left to right, and the gap for each comes from its index in this
        // order. Sorting by X keeps the gaps between neighbours, whatever order the caller gave.
        var order = monitors.OrderBy(m => m.X).ToArray();
        // The box is shrunk to a quarter and widened by one 16 px gap per neighbour pair. With
        // span-three the box is 4920 wide, so 1230 + 32 = 1262.
        double spanW = box.Width * 0.25 + 16 * (order.Length - 1);  // a 16 px gap between screens
        double rowH = box.Height * 0.25;
        // The height holds two rows of the group: the spanned picture on top and the slices below,
        // with a 16 px gap between. The size is rounded up so the last row of pixels is not cut
        // off.
        int w = (int)Math.Ceiling(spanW), h = (int)Math.Ceiling(rowH + 16 + rowH);  // the group, and each screen's own slice below it

        // each screen's own slice of the picture, or none where the span gives no cut
        var slices = order.Select(m =>
            Needle.Desktop.SpanSlice.Pixels(art.Width, art.Height, box, m) is { } cut
                ? Needle.Rendering.ArtworkCut.Cut(art, cut.Item1, cut.Item2, cut.Item3, cut.Item4) : null).ToArray();
        await Save(Needle.Rendering.Desktop.SceneStill.Draw(g, w, h, 1, ctx =>
        {
            ctx.Clear(new Vortice.Mathematics.Color4(0.12f, 0.12f, 0.13f, 1));
            for (int i = 0; i < order.Length; i++)
            {
                var m = order[i];
                var at = new System.Drawing.RectangleF((float)((m.X - box.X) * 0.25 + 16 * i), (float)((m.Y - box.Y) * 0.25), (float)(m.Width * 0.25), (float)(m.Height * 0.25));
                // the picture over the whole box, aimed at the box's middle, clipped to the monitor
                var placed = Needle.Desktop.Parallax.Aim(box, m, 0, box.X + box.Width / 2, box.Y + box.Height / 2);
                ctx.PushAxisAlignedClip(at, Vortice.Direct2D1.AntialiasMode.Aliased);
                // Placed is given in desktop units relative to the monitor, so it is scaled by the
                // same quarter as the monitor's drawn rectangle.
                Needle.Rendering.WallpaperFx.WallpaperPicture.Fill(ctx, art,
                    new System.Drawing.RectangleF(at.X + (float)(placed.X * 0.25), at.Y + (float)(placed.Y * 0.25), (float)(placed.Width * 0.25), (float)(placed.Height * 0.25)));
                ctx.PopAxisAlignedClip();
                // the screen's own slice below the monitor
                var below = new System.Drawing.RectangleF(at.X, at.Y + (float)rowH + 16, at.Width, at.Height);
                if (slices[i] is { } piece)
                {
                    Needle.Rendering.WallpaperFx.WallpaperPicture.Fill(ctx, piece, below);
                }
            }
        }), w, h, folder, name);
    }

    /// <summary>Two monitors side by side: where each one's window sits in the desktop window,
    /// and the desk's fill for three on/off settings, own or spanned, at two amounts, with rain
    /// on the monitors shown.</summary>
    private static async Task OwnerDesk(Needle.Rendering.Graphics g, Needle.Rendering.Artwork art, string folder)
    {
        Needle.Desktop.FxRect left = new(-1920, 0, 1920, 1080), main = new(0, 0, 1920, 1080);
        Needle.Desktop.FxRect[] monitors = [left, main];
        Needle.Desktop.FxRect box = Needle.Desktop.FxRect.Around(monitors);
        // where each monitor's window is placed in the desktop window
        foreach (var (name, monitor) in new[] { ("left", left), ("main", main) })
        {
            // This logs each monitor's window relative to the box's top-left. With the box
            // starting at -1920, the left monitor comes out at 0 and the main one at 1920.
            var (wx, wy) = Needle.Desktop.DesktopLayerPlace.InParent((int)monitor.X, (int)monitor.Y, (int)box.X, (int)box.Y);
            Console.WriteLine($"owner's desk: the {name} monitor ({monitor.X},{monitor.Y}) has its window at {wx},{wy} in explorer's desktop window ({box.X},{box.Y} {box.Width}×{box.Height})");
        }

        var rain = new Needle.Weather.Precip(Needle.Weather.PrecipKind.Rain, 0.7, false);
        // three rows: left off and main on, left on and main off, both on
        var shows = new[] { new[] { false, true }, new[] { true, false }, new[] { true, true } };
        // The desk is drawn at a fifth of its size. The extra 12 px is the single gap between the
        // two monitors, and each row is 216 high.
        int w = (int)Math.Ceiling(box.Width * 0.2) + 12, rowH = (int)Math.Ceiling(box.Height * 0.2);
        // Three rows of 216 with two 14 px gaps give a height of 676.
        int h = rowH * shows.Length + 14 * (shows.Length - 1);
        // Each span and amount pair writes one file, giving four images, each with the three
        // on/off rows.
        foreach (bool span in new[] { false, true })
        foreach (double amount in new[] { 0.0, 0.5 })
        {
            var buffer = Needle.Rendering.Desktop.SceneStill.Draw(g, w, h, 1, ctx =>
            {
                ctx.Clear(new Vortice.Mathematics.Color4(0.12f, 0.12f, 0.13f, 1));
                using var white = ctx.CreateSolidColorBrush(new(1, 1, 1, 0.9f));
                using var faint = ctx.CreateSolidColorBrush(new(1, 1, 1, 0.25f));
                using var shadow = ctx.CreateSolidColorBrush(new(0, 0, 0, 0.45f));
                for (int k = 0; k < shows.Length; k++)
                {
                    float top = k * (rowH + 14);
                    // The point (1500, 860) given to Desk is the same desk point marked by the
                    // ring below, so the two must change together.
                    var frame = Needle.Desktop.FxMonitors.Desk(monitors, shows[k], span, true, amount, 1500, 860);
                    for (int i = 0; i < monitors.Length; i++)
                    {
                        var m = monitors[i];
                        var at = new System.Drawing.RectangleF((float)((m.X - box.X) * 0.2 + 12 * i), top + (float)((m.Y - box.Y) * 0.2), (float)(m.Width * 0.2), (float)(m.Height * 0.2));
                        // frame must have one entry per monitor, in the same order as monitors.
                        var (shown, piece) = frame[i];
                        // the monitor's fill, and the weather over it where it is shown, clipped
                        // to the monitor
                        ctx.PushAxisAlignedClip(at, Vortice.Direct2D1.AntialiasMode.Aliased);
                        Needle.Rendering.WallpaperFx.WallpaperPicture.Fill(ctx, art, new(at.X + (float)(piece.X * 0.2), at.Y + (float)(piece.Y * 0.2), (float)(piece.Width * 0.2), (float)(piece.Height * 0.2)));
                        if (shown)
                        {
                            // The weather is laid out on a field a third of the monitor's real
                            // width, with the monitor's aspect ratio. It is then scaled up to the
                            // drawn rectangle, so drops look as they would on a full-size monitor,
                            // not a fifth-size one.
                            float fieldW = (float)(m.Width / 3), fieldH = fieldW * at.Height / at.Width;
                            ctx.Transform = System.Numerics.Matrix3x2.CreateScale(at.Width / fieldW, at.Height / fieldH)
                                * System.Numerics.Matrix3x2.CreateTranslation(at.X, at.Y);
                            // Passing i + 1 gives each monitor a different value here, so the two
                            // monitors do not paint the same pattern.
                            Needle.Rendering.WallpaperFx.WeatherPaint.Draw(ctx, rain, fieldW, fieldH, 3.2, i + 1);
                            // The transform is reset before the clip is popped and the outline is
                            // drawn; otherwise the outline and the next monitor would be scaled
                            // too.
                            ctx.Transform = System.Numerics.Matrix3x2.Identity;
                        }
                        ctx.PopAxisAlignedClip();
                        // off in faint white, on in white
                        ctx.DrawRectangle(at, shown ? white : faint, shown ? 1.5f : 1f);
                    }
                    // This matches the monitor placement above: a fifth of the offset from the
                    // box, plus 12 because the point lies on main, which comes after the gap.
                    var center = new System.Numerics.Vector2((float)((1500 - box.X) * 0.2 + 12), top + (float)((860 - box.Y) * 0.2));
                    ctx.DrawEllipse(new Vortice.Direct2D1.Ellipse(center, 7, 7), shadow, 3.5f);
                    ctx.DrawEllipse(new Vortice.Direct2D1.Ellipse(center, 7, 7), white, 1.6f);
                }
            });
            // The amount is written as a percent, so 0.5 becomes "owner-own-50.png".
            await Save(buffer, w, h, folder, $"owner-{(span ? "span" : "own")}-{amount * 100:0}.png");
        }
    }

    static void Marks(Vortice.Direct2D1.ID2D1DeviceContext ctx, Needle.Desktop.FxRect placed, double x, double y)
    {
        using var blue = ctx.CreateSolidColorBrush(new(0.21f, 0.6f, 1f, 0.9f));
        using var shade = ctx.CreateSolidColorBrush(new(0, 0, 0, 0.45f));
        // the point aimed at
        var at = new System.Numerics.Vector2((float)Math.Clamp(x, 14, ScreenW - 14), (float)Math.Clamp(y, 14, ScreenH - 14));
        ctx.DrawEllipse(new(at, 11, 11), shade, 4);
        ctx.DrawEllipse(new(at, 11, 11), blue, 2);
        // and the picture's own middle, for comparison
        var middle = new System.Numerics.Vector2((float)(placed.X + placed.Width / 2), (float)(placed.Y + placed.Height / 2));
        ctx.DrawLine(middle - new System.Numerics.Vector2(16, 0), middle + new System.Numerics.Vector2(16, 0), blue, 1.5f);
        ctx.DrawLine(middle - new System.Numerics.Vector2(0, 16), middle + new System.Numerics.Vector2(0, 16), blue, 1.5f);
    }

    static System.Drawing.RectangleF R(Needle.Desktop.FxRect r) => new((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height);

    /// Writes a still to the folder the command line named, and says where it was.
    static async Task Save(byte[] pixels, int w, int h, string folder, string name)
    {
        string path = Path.Combine(folder, name);
        await Needle.Rendering.VisualCapture.WritePngAsync(pixels, w, h, path);
        Console.WriteLine($"wrote {path}");
    }

    static void Ridge(Vortice.Direct2D1.ID2D1DeviceContext ctx, float baseY, float height, float freq, float phase, Vortice.Mathematics.Color4 colour)
    {
        using var path = ctx.Factory.CreatePathGeometry();
        using (var sink = path.Open())
        {
            // The figure starts and ends at the picture's bottom corners, so the filled shape
            // reaches down to the picture's bottom. The values 2400 and 1500 are the picture size
            // from Picture.
            sink.BeginFigure(new(0, 1500), Vortice.Direct2D1.FigureBegin.Filled);
            // The step of 24 divides 2400 evenly, so the last point lands exactly on the right
            // edge.
            for (int x = 0; x <= 2400; x += 24)
            {
                // The height factor stays between 0.1 and 1.0, so the crest lies from baseY -
                // height to baseY - 0.1·height. With height 140 that is 14 to 140 px above baseY.
                float y = baseY - height * (0.55f + 0.3f * MathF.Sin(x * freq + phase) + 0.15f * MathF.Sin(x * freq * 3.1f + phase * 2));
                sink.AddLine(new(x, y));
            }
            sink.AddLine(new(2400, 1500));
            sink.EndFigure(Vortice.Direct2D1.FigureEnd.Closed);
            sink.Close();
        }
        using var brush = ctx.CreateSolidColorBrush(colour);
        ctx.FillGeometry(path, brush);
    }
}
