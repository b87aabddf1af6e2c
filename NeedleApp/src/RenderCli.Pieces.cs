/*
 * Builds still pictures of the app's self-drawn pieces on this machine and writes them as PNG
 * files, plus a command-line path that enlarges cover images and logs memory use. Scene assembles
 * a composition tree (a desk gradient, an optional top strip and an island frozen at one
 * playhead), and Save scales that tree by pictureScale and captures it to a file. Type,
 * GlassPictures and NotchHardware each build one or more scenes and pass them to Save.
 * EnlargePictures reads its options from the process command line, then blocks on Enlarge, which
 * runs each cover twice, writes the result and a side-by-side comparison, and appends its log to
 * enlarge.txt.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Numerics;
using System.Runtime.InteropServices;
using Needle.Hardware;
using Needle.Island;
using Needle.Media;
using Needle.Platform;
using Needle.Rendering;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using Windows.Graphics.Imaging;
using Windows.UI.Composition;
namespace Needle.App;

/// <summary>Pictures of the pieces that draw themselves, made on this machine.</summary>
public static partial class RenderCli
{
    /// <summary>
    /// Writes the app's tile as tile-&lt;app in lower case&gt;.png and decodes it into Artwork
    /// keyed "tile:" plus the AUMID; with no icon it prints why and returns null.
    /// </summary>
    private static async Task<Artwork?> NotMusicTile(string folder, string aumid, string app)
    {
        var png = await AppIcons.TileAsync(aumid, app);
        if (png == null) { Console.WriteLine($"no icon for {aumid} on this PC: its poses show the placeholder"); return null; }
        await File.WriteAllBytesAsync(Path.Combine(folder, $"tile-{app.ToLowerInvariant()}.png"), png);
        return await Artwork.DecodeCoverAsync(png, $"tile:{aumid}");
    }

    /// <summary>
    /// The symbol comes from LevelPanel.Symbol with the same kind, level and muted flag, so the
    /// HUD's icon always matches the values it carries.
    /// </summary>
    static LevelHud Level(LevelKind kind, double level, bool muted = false, bool overOpen = false)
        => new(kind, level, muted, LevelPanel.Symbol(kind, level, muted), overOpen);

    /// <summary>A picture with lots of colour, so the artwork is recognisable in a picture.</summary>
    static Artwork Still()
    {
        // 480×270 pixels at four bytes each, in BGRA order (index 2 is red, index 0 is blue).
        const int w = 480, h = 270;
        var pixels = new byte[w * h * 4];
        // The direction is -30°: cx = cos(-30°) ≈ 0.866 and sy = -sin(-30°) = 0.5.
        double a = -30 * Math.PI / 180, cx = Math.Cos(a), sy = -Math.Sin(a);
        // min and max are the smallest and largest projections of the rectangle's corners onto
        // that direction: here min = 0 and max ≈ 0.866·480 + 0.5·270 ≈ 550.7.
        var min = Math.Min(0, cx * w) + Math.Min(0, sy * h);
        var max = Math.Max(0, cx * w) + Math.Max(0, sy * h);
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        {
            // t runs from 0 at the top-left corner to about 1 at the bottom-right: at (479, 269) t
            // ≈ (414.8 + 134.5) / 550.7 ≈ 0.997.
            double t = (x * cx + y * sy - min) / (max - min);
            int at = (y * w + x) * 4;
            // Red falls from 0.85 to 0.15, green from 0.3 to 0.2 and blue rises from 0.2 to 0.5;
            // at t = 0 red is (byte)216.75 = 216, because the cast truncates.
            pixels[at + 2] = (byte)((0.85 + t * (0.15 - 0.85)) * 255);
            pixels[at + 1] = (byte)((0.3 + t * (0.2 - 0.3)) * 255);
            pixels[at] = (byte)((0.2 + t * (0.5 - 0.2)) * 255);
            pixels[at + 3] = 255;
        }
        // The average is a fixed mid grey built from HSV, not computed from the pixels; the tint
        // is that grey lightened by 0.45.
        var average = Artwork.FromHsv(0, 0, 0.5);
        return new Artwork { Key = "video:demo", Width = w, Height = h, Pixels = pixels, Average = average, Tint = Artwork.Lighten(average, 0.45) };
    }

    /// <summary>A drawing, blown up so pictures of the pieces are easy to read.</summary>
    static ContainerVisual Scene(Graphics g, Fonts fonts, float w, float h, NotchGeometry geometry, IslandState state, Track? track, Artwork? art, float bar, bool glass = false, Action<IslandView> made = null, double tint = 0.3, bool lens = false, CompositionBrush back = null)
    {
        // Children are stacked with InsertAtTop, so the desk sits at the bottom, then the strip,
        // then the island.
        var c = g.Compositor;
        var root = c.CreateContainerVisual();
        root.Size = new System.Numerics.Vector2(w, h);
        var desk = c.CreateSpriteVisual();
        desk.Size = root.Size;
        var gradient = c.CreateLinearGradientBrush();
        gradient.StartPoint = new System.Numerics.Vector2(0, 0);
        gradient.EndPoint = new System.Numerics.Vector2(0, 1);
        // A video track makes the top of the desk slightly bluer (0.4 blue instead of 0.3).
        gradient.ColorStops.Add(c.CreateColorGradientStop(0, Rgb(0.32, 0.36, track is { Video: true } ? 0.4 : 0.3)));
        gradient.ColorStops.Add(c.CreateColorGradientStop(1, Rgb(0.22, 0.20, 0.18)));
        // A passed backdrop brush replaces the gradient entirely, as GlassPictures does with its
        // stripes.
        desk.Brush = back ?? gradient;
        root.Children.InsertAtTop(desk);
        // The strip is bar high and 18% white across the top; 0 leaves it out.
        if (bar > 0)
        {
            var strip = c.CreateSpriteVisual();
            strip.Size = new System.Numerics.Vector2(w, bar);
            strip.Brush = c.CreateColorBrush(Windows.UI.Color.FromArgb((byte)Math.Round(0.18 * 255), 255, 255, 255));
            root.Children.InsertAtTop(strip);
        }
        var mode = state.Mode;
        var island = new IslandVisual(c, w, h, geometry, mode, pictureScale);
        // The tint only takes effect with glass on, and the lens only when both glass and lens are
        // set.
        if (glass)
        {
            island.SetLook(true, tint);
            if (lens)
                island.SetLens(() => c.CreateBackdropBrush());
        }
        var view = new Needle.Rendering.Painter(g, fonts) { Scale = pictureScale };
        // A picture shows one moment, so nothing should depend on the playback clock moving on.
        var playhead = track?.Position ?? 0;
        // The clock always returns 0 and PositionAt returns the playhead captured above, whatever
        // time is asked for.
        var islandView = new IslandView(island, view, geometry, state, () => 0) { Glass = glass, PositionAt = _ => playhead, Still = true, LeyPicture = LeyStill };
        islandView.SetArtwork(art, false);
        // Video tracks get the browser's 64-pixel icon as a square app icon; with no icon found
        // the view keeps none.
        if (track is { Video: true })
        {
            var icon = AppIcons.ForBrowser(track.App, 64);
            if (icon != null) islandView.SetAppIcon(new Artwork { Key = "icon", Width = icon.Size, Height = icon.Size, Pixels = icon.Pixels });
        }
        islandView.SetTrack(track);
        // The size is worked out after SetTrack and reads the view's CaptionRow, so the targets
        // reflect the track and artwork just set.
        island.Set(islandView.Targets(mode, Needle.Island.Island.Size(geometry.NotchSize, mode, state.PickerRows, state.BigTab, state.Bare, state.Scale, islandView.CaptionRow(), state.NotificationHasText)));
        islandView.ModeChanged(mode, false);
        root.Children.InsertAtTop(island.Root);
        // The made callback sees the finished view before the tree is returned; NotchHardware uses
        // it to set up the readout circle.
        made?.Invoke(islandView);
        return root;
    }

    /// <summary>The font as text: face, size, weight, slant, design; each mode's.</summary>
    static async Task Type(Graphics g, string folder)
    {
        using var fonts = new Fonts(g.DWrite);
        Console.WriteLine("families: " + string.Join(", ", fonts.Families));
        var lines = new (string Text, float Size, Weight Weight, FontDesign Design)[]
        {
            ("Golden Hour — Nova Lane  ·  0:74 / 3:34", 12, Weight.Semibold, FontDesign.Default),
            ("Nova Lane (.default 10.5 regular)", 10.5f, Weight.Regular, FontDesign.Default),
            ("10:09  Thursday 12 November (.default 27.8 / 138)", 27.8f, Weight.Semibold, FontDesign.Default),
            ("Rounded: Your Week in Music", 16, Weight.Bold, FontDesign.Rounded),
            ("Serif: Golden Hour", 20, Weight.Regular, FontDesign.Serif),
            ("Mono: 64 wpm  0123456789", 14, Weight.Medium, FontDesign.Monospaced),
            ("COMPRESSED: NOVA LANE (Inter Tight)", 22, Weight.Bold, FontDesign.Compressed),
            ("COMPRESSED: NOVA LANE (Barlow Condensed)", 22, Weight.Bold, FontDesign.Compressed),
        };
        // The surface is 1440×920, twice the 720×460 scene it fills, which is why the drawing
        // below is scaled by 2.
        var drawn = g.Surface(new Vector2(1440, 920), (ctx) =>
        {
            ctx.Transform = Matrix3x2.CreateScale(2) * ctx.Transform;   // the request's size is in points
            using var paint = ctx.CreateSolidColorBrush(new Color4(1, 1, 1, 1));
            float y = 16;
            foreach (var (text, size, weight, design) in lines)
            {
                using var format = fonts.Format(size, weight, design, false);
                using var layout = fonts.Layout(text, format, 4000, 1000);
                ctx.DrawTextLayout(new Vector2(16, y), layout, paint);
                // Lines stack downwards with an 8-point gap, using each layout's measured height.
                y += layout.Metrics.Height + 8;
            }
            // every icon in the font by name
            float x = 16;
            y += 8;
            foreach (var name in Needle.Symbols.Icons.Names)
            {
                var glyph = Needle.Symbols.Icons.For(name)!.Value;
                using var format = fonts.IconFormat(20, glyph.Filled);
                using var layout = fonts.Layout(glyph.Text, format, 4000, 1000);
                ctx.DrawTextLayout(new Vector2(x, y), layout, paint);
                x += 28;
                // Icons sit 28 points apart and wrap to a new row once x passes 690, staying
                // inside the 720-point width.
                if (x > 690) { x = 16; y += 28; }
            }
        }, "other");
        var c = g.Compositor;
        var root = c.CreateContainerVisual();
        root.Size = new System.Numerics.Vector2(720, 460);
        var desk = c.CreateSpriteVisual();
        desk.Size = root.Size;
        desk.Brush = c.CreateColorBrush(Rgb(0.1, 0.1, 0.11));
        root.Children.InsertAtTop(desk);
        var picture = c.CreateSpriteVisual();
        picture.Size = new System.Numerics.Vector2(720, 460);
        picture.Brush = c.CreateSurfaceBrush(drawn);
        root.Children.InsertAtTop(picture);
        await Save(g, root, 720, 460, Path.Combine(folder, "type.png"));
    }

    static async Task Save(Graphics g, ContainerVisual scene, int w, int h, string path)
    {
        var scale = pictureScale;
        // The canvas is sized in pixels: with a scale of 2, a 780×250 scene is captured at
        // 1560×500.
        var cw = (int)Math.Ceiling(w * scale);
        var ch = (int)Math.Ceiling(h * scale);
        var root = g.Compositor.CreateContainerVisual();
        root.Size = new Vector2(cw, ch);
        // This sets Scale on the scene passed in, enlarging its whole tree to fill the canvas.
        scene.Scale = new Vector3(scale, scale, 1);
        root.Children.InsertAtTop(scene);
        await VisualCapture.SavePngAsync(g, root, cw, ch, path);
        Console.WriteLine($"wrote {path}");
    }

    /// <summary>
    /// Maps 0–1 channels to bytes with rounding, always opaque: 0.32 gives 81.6, rounded to 82.
    /// </summary>
    static Windows.UI.Color Rgb(double r, double g, double b) =>
        Windows.UI.Color.FromArgb(255, (byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));



    /// <summary><c>--render-enlarge &lt;folder&gt; &lt;cover&gt; […] [--cpu | --helper]</c>: the
    /// artwork enlarged on this machine; before and after kept,
    /// and the memory watched, because the model has to go and not come back.</summary>
    static int EnlargePictures(string folder)
    {
        // Options come from the full process command line: the folder follows the flag, and covers
        // start two places after it.
        var args = Environment.GetCommandLineArgs();
        var at = Array.IndexOf(args, EnlargeFlag);
        var cpu = args.Contains("--cpu");
        var helper = args.Contains("--helper");
        var piece = 200;                                // --piece <px>: the tile edge
        var pi = Array.IndexOf(args, "--piece");
        // --piece stays at 200 when the value is missing or not an integer.
        if (pi >= 0 && pi + 1 < args.Length && int.TryParse(args[pi + 1], out var p)) piece = p;
        // Flags and the value after --piece are dropped; i counts from at + 2. With
        // "--render-enlarge out a.jpg --piece 256 b.jpg", at = 1 and pi = 4, so 256 sits at pi + 1
        // = 5 and is skipped, leaving a.jpg and b.jpg.
        var covers = args.Skip(at + 2).Where((a, i) => !a.StartsWith("--", StringComparison.Ordinal) && (pi < 0 || at + 2 + i != pi + 1)).ToList();
        if (covers.Count == 0)
        {
            Console.Error.WriteLine("usage: Needle.exe --render-enlarge <folder> <cover> [<cover> …] [--cpu | --helper] [--piece <px>]");
            // Exit code 2 means no covers were given.
            return 2;
        }
        // The async work runs on the thread pool while this call blocks until the exit code is
        // ready.
        return Task.Run(() => Enlarge(folder, covers, cpu, helper, piece)).GetAwaiter().GetResult();
    }

    static async Task<int> Enlarge(string folder, List<string> covers, bool cpu, bool helper, int piece)
    {
        // the line goes to the file too, so a run in a shell that paints over what it printed still says what happened
        var lines = new List<string>();
        void Say(string line) { Console.WriteLine(line); lines.Add(line); }
        string Memory()
        {
            // Each reading forces a collection first, so the managed figure excludes garbage; the
            // shifts by 20 turn bytes into MB.
            GC.Collect();
            var process = Process.GetCurrentProcess();
            return $"{process.WorkingSet64 >> 20} MB, {process.PrivateMemorySize64 >> 20} MB private, {GC.GetTotalMemory(false) >> 20} MB managed";
        }
        GC.Collect();
        // The label prefers helper over cpu, the same order the suffix below uses.
        Say($"{(helper ? "helper process" : cpu ? "CPU" : "GPU")}, pieces of {piece} px; before: {Memory()}");
        // One enlarger serves every cover, with the GPU unless --cpu is given; it is released
        // before the last memory reading and disposed when the method ends.
        using var enlarger = new CoverEnlarger(null, !cpu) { Piece = piece };
        var failed = 0;
        foreach (var path in covers)
        {
            var small = await File.ReadAllBytesAsync(path);
            var name = Path.GetFileNameWithoutExtension(path);
            byte[]? big = null;
            // Each cover is enlarged and timed twice; only the second run's result is written or
            // counted.
            for (var run = 0; run < 2; run++)
            {
                var watch = Stopwatch.StartNew();
                big = helper ? await CoverEnlarger.EnlargeInHelperAsync(small, CancellationToken.None)
                             : await enlarger.EnlargeAsync(small);
                // LastRun is read only for in-process runs, since the helper path does not go
                // through this enlarger.
                Say($"{name}: {(big != null ? $"{big.Length >> 10} KB" : "nothing")} in {watch.ElapsedMilliseconds} ms{(helper ? "" : " — " + enlarger.LastRun)}");
            }
            // A cover whose second run gives nothing is counted as failed and skipped, with no
            // files written for it.
            if (big == null) { failed++; continue; }
            var suffix = helper ? "-helper" : cpu ? "-cpu" : "";
            await File.WriteAllBytesAsync(Path.Combine(folder, $"{name}-x4{suffix}.jpg"), big);
            var sidePath = Path.Combine(folder, $"{name}-side{suffix}.png");
            await File.WriteAllBytesAsync(sidePath, await SideBySide(small, big));
            // Dropping the reference lets the enlargement be collected before the next cover is
            // read.
            big = null;
        }
        // The two readings on either side of Release show how much memory the loaded model holds
        // and whether it comes back.
        Say("with the model loaded: " + Memory());
        enlarger.Release();
        GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();   // finalisers trim the native heap the runtime's own heuristics never saw
        Say("after it's let go: " + Memory());
        // The log is appended, so repeated runs accumulate in enlarge.txt.
        await File.AppendAllLinesAsync(Path.Combine(folder, "enlarge.txt"), lines);
        // Exit code 0 only when every cover produced an enlargement; otherwise 1.
        return failed == 0 ? 0 : 1;
    }

    static async Task<byte[]> SideBySide(byte[] small, byte[] x4)
    {
        // the enlargement against its source, blown up to the same size
        var (big, w, h) = await Pixels(x4);
        // The source is decoded straight to the enlargement's width and height with Fant
        // interpolation, so the rows line up.
        var source = (await Pixels(small, (uint)w, (uint)h)).Pixels;
        var both = new byte[w * 2 * h * 4];
        // Each output row is 2w pixels: the source on the left and the enlargement on the right.
        // With w = 1200, row y starts at y·9600 bytes and its right half at y·9600 + 4800.
        for (var y = 0; y < h; y++) { Buffer.BlockCopy(source, y * w * 4, both, y * w * 8, w * 4); Buffer.BlockCopy(big, y * w * 4, both, y * w * 8 + w * 4, w * 4); }
        return await CoverEnlarger.Encode(both, w * 2, h, BitmapEncoder.PngEncoderId);
    }

    static async Task<(byte[] Pixels, int Width, int Height)> Pixels(byte[] bytes, uint? w = null, uint? h = null)
    {
        using var stream = new MemoryStream(bytes);
        var decoder = await BitmapDecoder.CreateAsync(stream.AsRandomAccessStream());
        // Pixels are premultiplied BGRA, turned by EXIF orientation and not colour managed; a
        // width must come with a height.
        var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            w == null ? new BitmapTransform() : new BitmapTransform { ScaledWidth = w.Value, ScaledHeight = h!.Value, InterpolationMode = BitmapInterpolationMode.Fant },
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
        // The size returned is the one asked for, or the decoder's own when none was given.
        return (pixels.DetachPixelData(), (int)(w ?? decoder.PixelWidth), (int)(h ?? decoder.PixelHeight));
    }

    /// <summary>The same strip behind a converged glass notch and a floating one, over stripes
    /// vivid and pale enough that the difference between clear and dark glass is plain.</summary>
    static async Task GlassPictures(Graphics g, string folder)
    {
        using var fonts = new Fonts(g.DWrite);
        var cover = DemoCover.Make(g, fonts);
        // Each entry is a file name, a tint and whether the lens is on; six settings with two
        // shapes make twelve pictures.
        var settings = new[] { ("clear", 0.0, true), ("half", 0.5, true), ("dark", 1.0, true), ("default", 0.3, true),
            ("clear-nolens", 0.0, false), ("default-nolens", 0.3, false) };
        foreach (var (name, tint, lens) in settings)
            foreach (var floating in new[] { false, true })
            {
            var state = NewState();
            // Hovered and Open are both set for every picture.
            state.Hovered = true;       // open always, so artwork and picture are both drawn
            state.Open = true;
            // No top strip, glass always on, and the stripes take the desk's place as the
            // backdrop.
            var scene = Scene(g, fonts, 560, 240, NotchGeometry.For(560, floating ? IslandShapeChoice.Floating : IslandShapeChoice.Classic, 0), state, Track.Demo, cover, 0, true, null, tint, lens, Stripes(g, 560, 240));
            await Save(g, scene, 560, 240, Path.Combine(folder, $"{(floating ? "floating" : "notch")}-glass-lens-{name}.png"));
        }
    }

    static CompositionSurfaceBrush Stripes(Graphics g, float w, float h)
    {
        var s = pictureScale;
        var size = new Vector2(w * s, h * s);
        // The surface is sized in pixels (w·s by h·s), while the scene sprite it fills stays in
        // logical units.
        var surface = g.Surface(size, (ctx) =>
        {
            var period = 12 / s;     // the stripes should be the same size in the picture
            // The loop runs in logical units, and the surface is w*s by h*s, so the drawing is
            // scaled by s to cover it. Fill stretch in the brush maps it back over the scene.
            ctx.Transform = Matrix3x2.CreateScale(s) * ctx.Transform;
            for (float x = 0; x < w; x += period)
            {
                // t places the stripe across the width: below 0.3 it ramps from red towards
                // orange, up to 0.45 towards yellow, up to 0.5 to white, and the right half is
                // white. At t = 0.15 green is halfway, about 0.525.
                var t = x / w;
                var c = t < 0.3 ? new Color4(1, Lerp(0.1, 0.95, t / 0.3), Lerp(0.1, 0.2, t / 0.3), 1)
                              : t < 0.45 ? new Color4(1, 0.95f, Lerp(0.2, 0.4, (t - 0.3) / 0.15), 1)
                              : t < 0.5 ? new Color4(1, Lerp(0.95, 1, (t - 0.45) / 0.05), Lerp(0.4, 1, (t - 0.45) / 0.05), 1)
                              : new Color4(1, 1, 1, 1);
                using var paint = ctx.CreateSolidColorBrush(c);
                // Each stripe is half a period wide; the other half is not drawn.
                ctx.FillRectangle(new Vortice.Mathematics.Rect(x, 0, period / 2, h), paint);
            }
        }, "other");
        var brush = g.Compositor.CreateSurfaceBrush(surface);
        // Fill stretches the pixel surface over the logical scene, undoing the scale applied while
        // drawing.
        brush.Stretch = CompositionStretch.Fill;
        return brush;
    }

    static async Task NotchHardware(Graphics g, Fonts fonts, string folder, Track? song, Artwork cover)
    {
        // the GPU readout is held back until its second reading
        var vm = DemoHardware with { Gpu = null, GpuTemperature = null };
        // Twelve poses, each with a name, how to set up the state, an optional callback on the
        // built view, and whether glass is on.
        foreach (var (name, prepare, made, glass) in new (string Name, System.Action<IslandState> Prepare, System.Action<IslandView> Made, bool Glass)[]
        {
            ("big-hw-waiting", s => PoseHardware(s, HardwareReadout.Cpu, null), (System.Action<IslandView>)null!, false),
            ("big-hw-cpu", s => PoseHardware(s, HardwareReadout.Cpu, DemoHardware), SampleCircle, false),
            ("big-hw-gpu", s => PoseHardware(s, HardwareReadout.Gpu, DemoHardware), SampleCircle, false),
            ("big-hw-ram", s => PoseHardware(s, HardwareReadout.Ram, DemoHardware), SampleCircle, false),
            ("big-hw-disk", s => PoseHardware(s, HardwareReadout.Disk, DemoHardware), SampleCircle, false),
            ("big-hw-network", s => PoseHardware(s, HardwareReadout.Network, DemoHardware), SampleCircle, false),
            ("big-hw-cpu-glass", s => PoseHardware(s, HardwareReadout.Cpu, DemoHardware), SampleCircle, true),
            ("big-hw-network-glass", s => PoseHardware(s, HardwareReadout.Network, DemoHardware), SampleCircle, true),
            ("big-hw-vm", s => PoseHardware(s, HardwareReadout.Gpu, vm), SampleCircle, false),
            ("big-hw-flip-60", s => PoseHardware(s, HardwareReadout.Cpu, DemoHardware), (System.Action<IslandView>)(v => TurnCircle(v, 60)), false),
            ("big-hw-flip-120", s => PoseHardware(s, HardwareReadout.Cpu, DemoHardware), (System.Action<IslandView>)(v => TurnCircle(v, 120)), false),
            ("big-hw-flip-120-glass", s => PoseHardware(s, HardwareReadout.Cpu, DemoHardware), (System.Action<IslandView>)(v => TurnCircle(v, 120)), true),
        })
        {
            var state = NewState();
            prepare(state);
            // Poses that leave the timer unset get one reading the real clock.
            if (state.Timer == null) state.Timer = new IslandTimer(() => DateTimeOffset.Now);
            // Every pose is drawn as a classic notch 780 wide and 250 high, with no top strip.
            var scene = Scene(g, fonts, 780, 250, NotchGeometry.For(780, IslandShapeChoice.Classic, 0), state, song, cover, 0, glass, made);
            await Save(g, scene, 780, 250, Path.Combine(folder, $"notch-{name}.png"));
        }
    }

}
