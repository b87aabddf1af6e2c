/*
 * Renders fixed test scenes to PNG files for visual checking. Run picks a render by command-line
 * flag and either calls one of the local renders or hands off to another render class. The local
 * renders build their inputs, draw pixels through the graphics device, write each picture with
 * VisualCapture and print its path. The island round crops a large glow picture, lifts its
 * transparent parts to grey, then fills the island outline black with a scanline polygon fill.
 * Pixel buffers hold four bytes per pixel, with alpha at offset 3.
 */
using Needle.Desktop;
using Needle.Glow;
using Needle.Island;
using Needle.Lyrics;
using Needle.Rendering;
using Needle.Rendering.Desktop;
using Needle.Rendering.Glow;
using Needle.Rendering.Lyrics;
using Needle.Settings;

namespace Needle.App.Desktop;

/// Picture tests of the real composed scenes.
internal static class SceneRenders
{
    /// <summary>
    /// The flags that Run's switch handles.
    /// </summary>
    public static readonly string[] Flags =
    [
        "--render-desktop", "--render-glow", "--render-rim", "--render-clock", "--render-clock-live", "--render-aura-motion",
        "--render-aura-frames", "--render-arrange",
    ];

    /// <summary>
    /// The logical screen size. At scale 2 this gives 2940 by 1912, the size Glow hard-codes.
    /// </summary>
    private const int ScreenW = 1470, ScreenH = 956;

    /// Runs the picture test the flag names.
    public static async Task Run(Graphics g, string flag, string folder, bool demo)
    {
        // There is no default case, so an unknown flag finishes without writing anything.
        switch (flag)
        {
            case "--render-desktop":
                await DesktopScene(g, folder, demo);
                break;
            case "--render-glow":
                await Glow(g, folder);
                break;
            case "--render-rim":
                await Rim(g, folder);
                break;
            case "--render-clock":
                await ClockRenders.Run(g, folder);
                break;
            case "--render-clock-live":
                await ClockRenders.Live(g, folder);
                break;
            case "--render-aura-motion":
                await AuraMotionRender.Run(g, folder);
                break;
            case "--render-aura-frames":
                await AuraFramesRender.Run(g, folder);
                break;
            case "--render-arrange":
                await ArrangeRenders.Run(g, folder);
                break;
        }
    }

    /// The real SceneStill, every wallpaper, lyrics off and on, plus the words surface, at 1x and 2x.
    private static async Task DesktopScene(Graphics g, string folder, bool demo)
    {
        using var fonts = new Fonts(g.DWrite);
        var state = new SceneState { Width = ScreenW, Height = ScreenH, Settled = true };
        // Without demo, the track, position and art keep their SceneState defaults.
        if (demo)
        {
            state.Track = Needle.Media.Track.Demo;
            state.Position = Needle.Media.Track.Demo.Position;
            state.Art = DemoCover.Make(g, fonts);
        }
        // This is set after the demo block, so the placeholder lyrics follow the demo position
        // when there is one.
        state.Lyrics = SceneLyrics.Placeholder(state.Position);
        var styles = DesktopStyles.All.Select(s => (s, false)).ToList();
        // Only the aura style is rendered a second time with lyrics shown.
        styles.Add((DesktopStyle.Aura, true));
        foreach (var (style, lyrics) in styles)
        {
            state.Style = style;
            state.LyricsShown = lyrics;
            foreach (var scale in new[] { 1, 2 })
            {
                // The words style skips SceneStill and is drawn through the lyrics engine instead.
                var pixels = style == DesktopStyle.Words
                    ? Words(fonts, state, scale)
                    : SceneStill.Scene(g, fonts, state, scale, key => Needle.Localization.Strings.Get(key));
                var path = Path.Combine(folder, $"desktop-{DesktopStyles.Raw(style)}{(lyrics ? "-lyrics" : "")}@{scale}x.png");
                // The buffer was drawn at the scaled size, so the dimensions passed here must be
                // scaled to match.
                await VisualCapture.WritePngAsync(pixels, ScreenW * scale, ScreenH * scale, path);
                Console.WriteLine("wrote " + path);
            }
        }
        // The words surface once more, in the "lines" lyrics style.
        state.Style = DesktopStyle.Words;
        state.LyricsShown = false;
        var linesPath = Path.Combine(folder, "desktop-words-lines@1x.png");
        await VisualCapture.WritePngAsync(Words(fonts, state, 1, "lines"), ScreenW, ScreenH, linesPath);
        Console.WriteLine("wrote " + linesPath);
    }

    /// The words surface as it is shown, with the scene's art.
    internal static byte[] Words(Fonts fonts, SceneState state, int scale, string? lyricsStyle = null, int width = ScreenW, int height = ScreenH)
    {
        var lines = state.Lyrics.Lines.Select(l => new LyricLine(l.Id, l.Time, l.Text)).ToList();
        var settings = new NeedleSettings();
        if (lyricsStyle is not null) settings.LyricsStyle = lyricsStyle;
        // The scene time is the start of the last line at or before the position, or the position
        // itself if there is none, plus 0.75. For example, with lines at 10 and 14 and a position
        // of 12, the time is 10.75.
        var scene = LyricsScene.From(settings, WordTiming.Words(lines), (lines.LastOrDefault(l => l.Time <= state.Position)?.Time ?? state.Position) + 0.6 + 0.15, state.Art, 10, 0.5,
            DesktopLyricsWords.DesktopStyle(LyricsLook.Style(settings.LyricsStyle)), LyricsStatus.Synced);
        using var engine = new LyricsEngine(fonts);
        using var view = new LyricsViewState();
        // The view is settled first, so the picture is taken in its resting state.
        view.Settle();
        return engine.Picture(scene, view, width * scale, height * scale);
    }

    private static async Task Glow(Graphics g, string folder)
    {
        using var shader = new GlowShader(g.D3D);
        var purple = Rgb.FromHsv(0.78, 0.8, 1);
        foreach (var style in GlowStyles.All)
        {
            var dynamics = new GlowDynamics();
            GlowFrame frame = default;
            // The dynamics run for 36 ticks, then get a beat. The extra tick after the beat makes
            // the captured frame include it.
            for (var i = 0; i < 36; i++) frame = Tick(dynamics, style, purple);
            dynamics.Beat(1);
            frame = Tick(dynamics, style, purple);

            var pixels = shader.Picture(2940, 1912, frame, 2);
            // The rim style keeps the plain name glow.png, and every other style gets a glow-<raw
            // name> suffix.
            var path = Path.Combine(folder, style == GlowStyle.Rim ? "glow.png" : "glow-" + GlowStyles.Raw(style) + ".png");
            await VisualCapture.WritePngAsync(pixels, 2940, 1912, path);
            Console.WriteLine("wrote " + path);
        }

        // Feeds every tick the same steady inputs, sized to the classic notch.
        static GlowFrame Tick(GlowDynamics d, GlowStyle style, Rgb colour) => d.Tick(style, GlowMotion.Steady, 0.35, 0.6, colour, Rgb.White,
            NotchGeometry.ClassicNotch.Width, NotchGeometry.ClassicNotch.Height, 10);
    }

    /// The rim test generates its own glow shader, so it needs the device.
    private static async Task Rim(Graphics g, string folder)
    {
        using var shader = new GlowShader(g.D3D);
        var purple = Rgb.FromHsv(0.74, 0.75, 1);
        var orange = Rgb.FromHsv(0.06, 0.8, 1);

        // The ribbon swept around the island on its own.
        async Task Ribbon(string name, double phase, double time, double arc = 0.48, double stroke = 9.6, double reach = 22, double power = 0.78)
        {
            var look = new GlowRimLook(purple, orange, stroke, reach, power, phase, arc, time, 10, 182, 32);
            var frame = new GlowFrame(GlowStyle.Rim, 0, 0, 0, look, purple, orange);
            var pixels = shader.Picture(ScreenW, ScreenH, frame, 1);
            // Sets every fourth byte, starting at index 3, to full alpha so the PNG is opaque.
            for (var i = 3; i < pixels.Length; i += 4) pixels[i] = 255; // opaque
            var path = Path.Combine(folder, name + ".png");
            await VisualCapture.WritePngAsync(pixels, ScreenW, ScreenH, path);
            Console.WriteLine("wrote " + path);
        }
        // The ribbons differ in phase and time. The last one also uses a thicker stroke and a
        // lower power.
        await Ribbon("a-ribbon", 0.55, 0);
        await Ribbon("b-ribbon", 0.50, 0.7);
        await Ribbon("c-ribbon", 0.30, 2.1);
        await Ribbon("d-ribbon", 0.05, 3.4, 0.48, 16, 22, 0.40);

        await RoundIsland(shader, folder, purple, orange);
    }

    /// One island's round of five modes: a composite of the notch and its glow, the island over black.
    private static async Task RoundIsland(GlowShader shader, string folder, Rgb first, Rgb second)
    {
        foreach (var (name, mode) in new (string, Needle.Island.IslandMode)[] {
            ("closed", Needle.Island.IslandMode.Closed),
            ("peek", Needle.Island.IslandMode.Peek),
            ("player", Needle.Island.IslandMode.Player),
            ("big", Needle.Island.IslandMode.Big),
            ("lock", Needle.Island.IslandMode.Lock)})
        {
            var size = Needle.Island.Island.Size(NotchGeometry.ClassicNotch, mode, 0, BigTab.Need, false, 1, 0, notificationText: true);
            var flare = Needle.Island.Island.Flare(mode, true);
            var corner = Needle.Island.Island.Corner(mode, true, size.Height, 1);

            var rim = new GlowRimLook(first, second, 9.6, 22, 0.78, 0, 1, 0, 0, 0, 0);
            var geometry = GlowNotch.Island(size.Width, size.Height, flare, corner, 0);
            var updated = rim.Dipping(in geometry);
            // Drawn at 3840 by 2160 with scale 2, which is 1920 logical pixels wide, so the crop
            // below uses a row stride of 3840 pixels.
            var glow = shader.Picture(3840, 2160, new GlowFrame(GlowStyle.Rim, 0, 0, 0, updated, first, second), 2);
            int w = 1920, h = 520, left = 960;
            var pixels = new byte[w * h * 4];
            // Copies rows 0 to 519 and columns 960 to 2879 of the glow picture. The source offset
            // for row y is (y * 3840 + 960) * 4.
            for (var y = 0; y < h; y++) Buffer.BlockCopy(glow, (y * 1920 * 2 + left) * 4, pixels, y * w * 4, w * 4);
            for (var i = 0; i < pixels.Length; i += 4)
            {
                // Adds grey in proportion to transparency. A fully transparent black pixel becomes
                // 64 in each channel, and a fully opaque pixel keeps its colour.
                var hidden = 255 - pixels[i + 3];
                for (var c = 0; c < 3; c++) pixels[i + c] = (byte)Math.Min(255, pixels[i + c] + 64 * hidden / 255);
                pixels[i + 3] = 255;
            }
            var outline = new Polygon();
            // The outline is built at scale 2, and its width includes the flare on both sides.
            IslandOutline.Classic(outline, (size.Width + 2 * flare) * 2, size.Height * 2, flare * 2, corner * 2);
            // This offset centres the outline at x 960 of the 1920-wide crop, which is logical x
            // 480 doubled.
            Fill(pixels, w, h, outline.Points, (480 - size.Width / 2 - flare) * 2);
            var path = Path.Combine(folder, $"island-{name}.png");
            await VisualCapture.WritePngAsync(pixels, w, h, path);
            Console.WriteLine("wrote " + path);
        }
    }

    /// <summary>
    /// Flattens an island outline into a point list that Fill treats as a closed polygon.
    /// </summary>
    private sealed class Polygon : IslandOutline.ISink
    {
        public readonly List<System.Numerics.Vector2> Points = [];

        public void Begin(System.Numerics.Vector2 p) => Points.Add(p);
        public void Line(System.Numerics.Vector2 p) => Points.Add(p);
        public void Cubic(System.Numerics.Vector2 c1, System.Numerics.Vector2 c2, System.Numerics.Vector2 end)
        {
            // Cubic starts from the last point added, so Begin must be called first.
            var start = Points[^1];
            for (var i = 1; i <= 16; i++)
            {
                var t = i / 16f;
                var u = 1 - t;
                // The Bernstein form of the cubic, sampled at 16 steps. Step 16 lands exactly on
                // end.
                Points.Add(u * u * u * start + 3 * u * u * t * c1 + 3 * u * t * t * c2 + t * t * t * end);
            }
        }
        /// <summary>
        /// Nothing is needed here, because Fill joins the last point back to the first.
        /// </summary>
        public void End() { }
    }

    /// <summary>
    /// Even-odd scanline fill that blacks out the polygon shifted right by dx, testing the centre
    /// of each pixel.
    /// </summary>
    private static void Fill(byte[] pixels, int w, int h, List<System.Numerics.Vector2> points, double dx)
    {
        var crossings = new List<double>();
        for (var y = 0; y < h; y++)
        {
            var sy = y + 0.5;
            crossings.Clear();
            for (var i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                // An edge counts only when it crosses the scanline under a half-open rule, so a
                // shared vertex is counted once. Horizontal edges never pass the test, which keeps
                // b.Y - a.Y from being zero.
                if (a.Y <= sy != b.Y <= sy) crossings.Add(dx + a.X + (sy - a.Y) / (b.Y - a.Y) * (b.X - a.X));
            }
            crossings.Sort();
            // Sorted crossings pair up into inside spans. An odd leftover crossing is ignored.
            for (var i = 0; i + 1 < crossings.Count; i += 2)
            {
                // Fills pixels whose centres lie between the two crossings, clamped to 0 and w.
                // For example, crossings at 10.2 and 13.7 fill x from 10 to 13.
                for (var x = Math.Max(0, (int)Math.Ceiling(crossings[i] - 0.5)); x < w && x + 0.5 < crossings[i + 1]; x++)
                {
                    var o = (y * w + x) * 4;
                    // Only the colour channels are cleared. Alpha is already 255 from the pass
                    // above.
                    pixels[o] = pixels[o + 1] = pixels[o + 2] = 0;
                }
            }
        }
    }
}
