/*
 * Builds PNG stills of the desktop clock and live captures of its controller. Run makes a list of
 * Pose records, each a named mix of look, wallpaper, time, region, place, optional scene and
 * scale. For each pose it paints a wallpaper buffer or reuses a cached one, copies it, blends an
 * optional scene over the copy, blends the clock's pieces on top with Over, and writes
 * clock-<Name>.png. Background and its helpers paint the wallpapers from a Random seeded by
 * wallpaper kind, so every run gives the same pixels. Run ends with Letters, a sheet of day names,
 * while Live drives a real DesktopClockController inside composition visuals and captures those
 * visuals.
 */
using System.Numerics;
using Needle.App.Lock;
using Needle.Desktop;
using Needle.Media;
using Needle.Platform;
using Needle.Rendering;
using Needle.Rendering.Desktop;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Needle.App.Desktop;

/// <summary>
/// Renders each clock appearance to a PNG so the size can be judged at
/// real size, against the same backdrops the wallpapers use. Selected
/// with the hidden <c>--render-clock</c> argument.
/// </summary>
internal static class ClockRenders
    {
    /// <summary>
    /// The argument that selects Run; LiveFlag below selects Live instead.
    /// </summary>
    public const string Flag = "--render-clock";

    /// <summary>One screen's worth, at a fixed scale.</summary>
    internal const int W = 1920, H = 1080, Taskbar = 48;

    /// <summary>Drives a real <see cref="DesktopClockController"/> in a
    /// visual of its own and captures what it builds.</summary>
    public const string LiveFlag = "--render-clock-live";

    /// <summary>
    /// Every appearance over the stand-in wallpapers, each written to its
    /// own PNG, then the sheet of day names.
    /// </summary>
    public static async Task Run(Graphics g, string folder)
        {
        // The fonts and painter are disposed when Run returns, which is after Letters, since
        // Letters reuses the same painter.
        using var fonts = new Fonts(g.DWrite);
        using var painter = new LockPainter(g, fonts);
        // One cover image is made up front and shared as Art by every clock state and every scene
        // state below.
        var cover = DemoCover.Make(g, fonts);

        // Fixed moments, reused by many poses, keep the renders repeatable, because each clock
        // reads its pose's When rather than the system clock.
        var autumn = new DateTime(2025, 9, 8, 1, 45, 0);
        var winter = new DateTime(2023, 11, 17, 15, 28, 0);
        var wednesday = new DateTime(2026, 4, 22, 19, 35, 0);
        var sunday = new DateTime(2026, 11, 15, 9, 41, 0);

        // Each Name becomes part of a file name, clock-<Name>.png, so names must be unique or a
        // later pose overwrites an earlier file; list order is also write order.
        List<Pose> poses =
            [
            new Pose("photo", Back.Lilac, new DateTime(2026, 7, 31, 22, 10, 0)),
            new Pose("city", Back.City, autumn),
            new Pose("fog", Back.Fog, winter),
            new Pose("sky-black", Back.Sky, wednesday, l => l with { Ink = ClockInk.Black }),
            new Pose("hills", Back.Hills, new DateTime(2026, 7, 13, 23, 20, 0)),

            new Pose("no-date", Back.City, sunday, l => l with { Date = false }),
            new Pose(
                "no-time",
                Back.City,
                sunday,
                l => l with
                    {
                    Time = false
                    }),
            new Pose("day-only", Back.Hills, sunday, l => l with { Date = false, Time = false }),

            new Pose("black-fog", Back.Fog, sunday, l => l with { Ink = ClockInk.Black }),
            new Pose("cover", Back.City, sunday, l => l with { Ink = ClockInk.Cover }),
            new Pose("custom", Back.Hills, sunday, l => l with
                {
                Ink = ClockInk.Custom,
                Custom = new(.55, .95, .85)
                }),

            new Pose(
                "small",
                Back.City,
                sunday,
                l => l with
                    {
                    Size = .15
                    }),
            new Pose(
                "large",
                Back.City,
                wednesday,
                l => l with
                    {
                    Size = 1.6
                    }),
            new Pose("glow-off", Back.City, sunday, l => l with { Glow = false }),

            new Pose("transparent", Back.Hills, sunday, l => l with { Transparent = true }),
            new Pose("transparent-fog", Back.Fog, sunday, l => l with { Transparent = true }),

            new Pose("12h", Back.City, sunday, Region: "en-US"),

            new Pose("scene-turntable", Back.City, sunday, Scene: DesktopStyle.Turntable),
            new Pose("scene-sleeve", Back.Fog, sunday, Scene: DesktopStyle.Sleeve),

            new Pose("4k", Back.City, wednesday, Scale: 2),
            ];

        // Every position, at its default, small and large size.
        poses.AddRange(
            ClockPositions.All.Select(
                p => new Pose(
                    "position-" + ClockPositions.Key(p),
                    Back.City,
                    sunday,
                    Region: "en-GB",
                    Place: ClockPositions.Place(p)
                )
            )
        );

        // Positional arguments after the time fill Change, then Region, then Place, so this row
        // keeps en-GB explicitly while adding the small size.
        poses.AddRange(
            ClockPositions.All.Select(
                p => new Pose(
                    "position-" + ClockPositions.Key(p) + "-small",
                    Back.Hills,
                    sunday,
                    l => l with
                        {
                        Size = .15
                        },
                    "en-GB",
                    ClockPositions.Place(p)
                )
            )
        );

        // The large set swaps to the Fog wallpaper and the wednesday time but otherwise mirrors
        // the small set, one pose per entry of ClockPositions.All.
        poses.AddRange(
            ClockPositions.All.Select(
                p => new Pose(
                    "position-" + ClockPositions.Key(p) + "-large",
                    Back.Fog,
                    wednesday,
                    l => l with
                        {
                        Size = 1.6
                        },
                    "en-GB",
                    ClockPositions.Place(p)
                )
            )
        );

        // The positions with a scene drawn behind the clock.
        poses.Add(
            new(
                "position-top-scene",
                Back.City,
                sunday,
                Region: "en-GB",
                Place: ClockPositions.Place(ClockPosition.Top),
                Scene: DesktopStyle.Turntable
            )
        );

        poses.Add(
            new(
                "position-center-scene",
                Back.City,
                wednesday,
                Region: "en-GB",
                Place: ClockPositions.Place(ClockPosition.Center),
                Scene: DesktopStyle.Turntable
            )
        );

        // Here the seventh positional argument is the Scene, so the turntable scene is drawn
        // behind a small centred clock.
        poses.Add(
            new(
                "position-center-small-scene",
                Back.City,
                sunday,
                l => l with
                    {
                    Size = .15
                    },
                "en-GB",
                ClockPositions.Place(ClockPosition.Center),
                DesktopStyle.Turntable
            )
        );

        poses.Add(
            new(
                "position-center-large-scene",
                Back.City,
                wednesday,
                l => l with
                    {
                    Size = 1.6
                    },
                "en-GB",
                ClockPositions.Place(ClockPosition.Center),
                DesktopStyle.Turntable
            )
        );

        poses.Add(
            new(
                "position-bottom-scene",
                Back.City,
                sunday,
                Region: "en-GB",
                Place: ClockPositions.Place(ClockPosition.Bottom),
                Scene: DesktopStyle.Turntable
            )
        );

        // The bottom position is also paired with the Sleeve and Aura scenes, so each of these
        // scene styles is seen under a bottom-placed clock.
        poses.Add(
            new(
                "position-bottom-sleeve",
                Back.Fog,
                sunday,
                Region: "en-GB",
                Place: ClockPositions.Place(ClockPosition.Bottom),
                Scene: DesktopStyle.Sleeve
            )
        );

        poses.Add(
            new(
                "position-bottom-aura",
                Back.Hills,
                sunday,
                Region: "en-GB",
                Place: ClockPositions.Place(ClockPosition.Bottom),
                Scene: DesktopStyle.Aura
            )
        );

        // Placements free of any position.
        poses.Add(
            new(
                "free-place",
                Back.City,
                sunday,
                Region: "en-GB",
                Place: new(.25, .3)
            )
        );

        // A free Place is passed directly as a new ClockPlace instead of coming from
        // ClockPositions.Place.
        poses.Add(
            new(
                "free-place-large",
                Back.Hills,
                wednesday,
                l => l with
                    {
                    Size = 1.6
                    },
                "en-GB",
                new(.72, .68)
            )
        );

        poses.Add(
            new(
                "free-place-corner",
                Back.Fog,
                sunday,
                l => l with
                    {
                    Ink = ClockInk.Black
                    },
                "en-GB",
                new(1, 1)
            )
        );

        // Every wallpaper, with the clock inked from the picture under it.
        foreach (var b in new[]
            {
            Back.City,
            Back.Fog,
            Back.Sky,
            Back.Hills,
            Back.Lilac
            })
            {
            // The name comes from the enum member lowercased, so Back.City gives wallpaper-city
            // and the file clock-wallpaper-city.png.
            poses.Add(new(
                "wallpaper-" + b.ToString().ToLowerInvariant(),
                b,
                sunday,
                l => l with
                    {
                    Ink = ClockInk.Wallpaper
                    },
                "en-GB"
            ));
            }

        // Wallpaper ink is also tried away from the default place, so the slice read from the
        // picture covers a different area.
        poses.Add(
            new(
                "wallpaper-sky-free",
                Back.Sky,
                wednesday,
                l => l with
                    {
                    Ink = ClockInk.Wallpaper
                    },
                "en-GB",
                new(
                    .3,
                    .75
                )
            )
        );

        var tracks = poses.ToArray();

        // Wallpapers are keyed by kind and scale, because the same kind painted at scale 2 gives a
        // larger buffer than at scale 1 and the two cannot be shared.
        var cache = new Dictionary<(Back Back, double Scale), byte[]>();

        foreach (var pose in tracks)
            {
            // Every pose starts from the default look, and its Change, when present, is applied
            // exactly once to that copy.
            var look = ClockLook.Default;

            if (pose.Change != null)
                {
                look = pose.Change(look);
                }

            // One backdrop per wallpaper and scale.
            if (!cache.TryGetValue((pose.Back, pose.Scale), out var background))
                {
                // The cached buffer is shared by every later pose with the same key, which is why
                // each frame below works on a clone of it.
                background = ClockRenders.Wallpaper(g, pose.Back, pose.Scale);
                cache[(pose.Back, pose.Scale)] = background;
                }

            // The output size follows the scale, so the 4k pose at scale 2 gives 3840 by 2160
            // pixels, while layout below stays in 1920 by 1080 units.
            var width = (int)Math.Round(W * pose.Scale);
            var height = (int)Math.Round(H * pose.Scale);

            // The clock is laid out in unscaled screen units, with a work area that leaves out the
            // taskbar strip, 1080 - 48 = 1032 tall; scaling is applied only when the pieces are
            // drawn.
            var state = new ClockState
                {
                Look = look,
                Width = W,
                Height = H,
                Work = new(0, 0, W, H - Taskbar),
                Now = pose.When,
                Region = System.Globalization.CultureInfo.GetCultureInfo(pose.Region),
                Art = cover,
                Place = pose.Place ?? ClockPlace.Default,

                // The wallpaper ink reads its own slice of the picture.
                Wallpaper = look.Ink == ClockInk.Wallpaper
                    ? WallpaperInk.Slice(
                        background,
                        width,
                        height,
                        new(0, 0, width, height),
                        new(0, 0, width, height),
                        160
                    )
                    : null
                };

            // The pieces built here are used twice: drawn as the clock layer, and asked for
            // SceneTop and SceneBottom so a scene can be fitted around the clock.
            var clock = ClockPieces.For(state, painter);

            // The clock is drawn into its own transparent layer at the pose's scale, to be blended
            // over the wallpaper later rather than drawn onto it.
            var bitmap = SceneStill.Draw(
                g,
                W,
                H,
                pose.Scale,
                ctx =>
                    {
                    // ClearType text needs an opaque target, and this layer is mostly transparent
                    // until it is blended, so grayscale antialiasing is set.
                    ctx.TextAntialiasMode = TextAntialiasMode.Grayscale;
                    ClockPieces.Still(ctx, clock.Pieces);
                }
            );

            // The clone protects the cached wallpaper; without it the next pose with the same key
            // would start from a frame that already holds this pose's clock.
            byte[] frame = (byte[])background.Clone();

            // The scene first, then the clock over it.
            if (pose.Scene is { } style)
            {
                // A scene state marked Settled uses the demo track at its own position, and its
                // lyrics are placeholders built for that position.
                var track = Track.Demo;
                var scene = new SceneState
                    {
                    Width = W,
                    Height = H,
                    Settled = true,
                    Style = style,
                    Track = track,
                    Position = track.Position,
                    Art = cover
                    };

                scene.Lyrics = SceneLyrics.Placeholder(scene.Position);

                // The scene is blended before the clock, so the clock always ends up above it; the
                // scene receives a localisation lookup and the clock's top and bottom for the full
                // screen.
                ClockRenders.Over(
                    frame,
                    SceneStill.Scene(
                        g,
                        fonts,
                        scene,
                        pose.Scale,
                        key => Needle.Localization.Strings
                            .Get(key),
                        clock.SceneTop(W, H),
                        clock.SceneBottom(W, H)
                    )
                );
            }

            // The clock layer goes last, over the wallpaper and any scene.
            ClockRenders.Over(frame, bitmap);

            var path = Path.Combine(folder, "clock-" + pose.Name + ".png");
            // The frame is written at the scaled size, so the buffers drawn at pose.Scale are read
            // as width by height pixels.
            await VisualCapture.WritePngAsync(frame, width, height, path);
            Console.WriteLine("wrote " + path);
            }

        // The day-name sheet is written after every pose, using the same painter.
        await Letters(g, painter, folder);
        }

    /// <summary>
    /// The week's day names, drawn on one sheet.
    /// </summary>
    private static async Task Letters(Graphics g, LockPainter painter, string folder)
        {
        // A fixed sheet, drawn at scale 1 whatever scale the poses used.
        const int width = 1600, height = 1300;

        // Seven consecutive days from one fixed date give each weekday name exactly once, in
        // order, whatever weekday that date falls on.
        var days = Enumerable.Range(0, 7)
            .Select(i => ClockText.Day(new DateTime(2026, 11, 16).AddDays(i)))
            .ToList();

        var bitmap = SceneStill.Draw(
            g,
            width,
            height,
            1,
            ctx =>
                {
                // Each name gets an equal seventh of the span from 0 to 1 as its two fractions, so
                // index 2 gets about 0.286 to 0.429; drawing starts from the origin (100, 600) on
                // the backdrop.
                painter.Paint(
                    ctx,
                    new(0, 0, width, height),
                    1,
                    tint: false,
                    backdrop: true,
                    letters: 
                        [
                            .. days.Select(
                                (d, i) => new MontageText(
                                    d,
                                    i,
                                    i / 7.0,
                                    (i + 1) / 7.0
                                )
                            )
                        ],
                    origin: new(100, 600)
                );
                }
        );

        var path = Path.Combine(folder, "clock-letters.png");
        await VisualCapture.WritePngAsync(bitmap, width, height, path);
        Console.WriteLine("wrote " + path);
        }

    /// <summary>
    /// The desktop clock as its controller builds it, captured from its
    /// visual at 100% and 150%, and once after a move to the top.
    /// </summary>
    public static async Task Live(Graphics g, string folder)
        {
        // The controller receives whatever dispatcher queue the calling thread owns, so Live
        // belongs on a thread that has one.
        using var fonts = new Fonts(g.DWrite);
        var queue = Windows.System.DispatcherQueue.GetForCurrentThread();

        // Three captures: the default clock at scales 1.0 and 1.5, and one at scale 1.0 that is
        // moved after its first update.
        foreach (var (name, scale, moved) in new[]
            {
            ("100", 1.0, false),
            ("150", 1.5, false),
            ("moved", 1.0, true)
            })
            {
            var compositor = g.Compositor;
            // Each pass builds a fresh 1100 by 700 root, so nothing from an earlier capture is
            // left in the tree.
            var root = compositor.CreateContainerVisual();
            root.Size = new Vector2(1100, 700);

            var gradient = compositor.CreateLinearGradientBrush();
            gradient.StartPoint = new Vector2(0, 0);
            gradient.EndPoint = new Vector2(0, 1);
            gradient.ColorStops.Add(compositor.CreateColorGradientStop(0, Windows.UI.Color.FromArgb(255, 60, 52, 112)));
            gradient.ColorStops.Add(compositor.CreateColorGradientStop(1, Windows.UI.Color.FromArgb(255, 40, 58, 128)));

            var backdrop = compositor.CreateSpriteVisual();
            backdrop.Size = root.Size;
            backdrop.Brush = gradient;
            // The gradient backdrop is placed at the bottom of the root's children so the clock's
            // visuals sit above it.
            root.Children.InsertAtBottom(backdrop);

            var monitor = new Needle.Platform.Native.RECT { Left = 0, Top = 0, Right = 1100, Bottom = 700 };
            var work = monitor;
            // The work area loses a taskbar that scales with the monitor: 700 - 40 = 660 at 1.0
            // and 700 - 60 = 640 at 1.5.
            work.Bottom = 700 - (int)(40 * scale);
            var info = new MonitorInfo(0, "render", monitor, work, scale, true, 0);
            var now = new DateTime(2026, 11, 15, 9, 41, 0);

            // Disposed at the end of each pass; the time source is a constant, so every capture
            // shows the same time.
            using var clock = new DesktopClockController(g, fonts, queue, root, info, () => now);
            clock.Update(ClockLook.Default, null, true, ClockPlace.Default);

            if (moved)
                {
                // A second update with a smaller size and the Top place; the capture waits 1800 ms
                // after it rather than being taken at once.
                clock.Update(ClockLook.Default with { Size = .7 }, null, true, ClockPositions.Place(ClockPosition.Top));
                await Task.Delay(1800);
                }

            var path = Path.Combine(folder, "clock-live-" + name + ".png");
            // The visual tree is captured at 1100 by 700 for each scale, unlike the pose renders,
            // whose size grows with scale.
            await VisualCapture.SavePngAsync(g, root, 1100, 700, path);
            Console.WriteLine("wrote " + path);
            }
        }

    /// <summary>Lays premultiplied <paramref name="top"/> over
    /// <paramref name="under"/>, pixel by pixel.</summary>
    private static void Over(byte[] under, byte[] top)
        {
        // Buffers hold four bytes a pixel with alpha in the fourth byte, and top must hold at
        // least as many bytes as under.
        for (var i = 0; i < under.Length; i += 4)
            {
            int alpha = top[i + 3];

            // Fully transparent pixels leave the pixel underneath untouched.
            if (alpha == 0)
                {
                continue;
                }

            // Only the three colour bytes are blended, and under's alpha byte is left as it was.
            // With top 100, alpha 128 and under 200, the result is 100 + 200 * 127 / 255 = 100 +
            // 99 = 199 in integer maths; Math.Min caps the sum at 255.
            for (var c = 0; c < 3; c++)
                {
                under[i + c] = (byte)Math.Min(255, top[i + c] + under[i + c] * (255 - alpha) / 255);
                }
            }
        }

    /// <summary>
    /// A stand-in wallpaper, drawn at whatever scale the shot is taken at.
    /// </summary>
    internal static byte[] Wallpaper(Graphics g, Back back, double scale) =>
        SceneStill.Draw(
            g,
            W,
            H,
            scale,
            ctx =>
                {
                // Painted in 1920 by 1080 units; SceneStill.Draw applies the scale, so one layout
                // serves both sizes.
                ClockRenders.Background(ctx, back);
                }
        );

    /// <summary>One appearance: its backdrop, time, look, region, place,
    /// scene and scale.</summary>
    private sealed record Pose(
        string Name,
        Back Back,
        DateTime When,
        Func<ClockLook, ClockLook>? Change = null,
        string? Region = "en-GB",
        ClockPlace? Place = null,
        DesktopStyle? Scene = null,
        double Scale = 1);

    /// <summary>Paints one of the stand-in wallpapers.</summary>
    private static void Background(ID2D1DeviceContext ctx, Back back)
        {
        // Everything is laid out against the full unscaled screen.
        var full = new System.Drawing.RectangleF(0, 0, W, H);
        // The seed depends only on the wallpaper kind, 7 for City up to 11 for Lilac, so each kind
        // paints identically on every run and the kinds differ from one another.
        var random = new Random(7 + (int)back);

        switch (back)
            {
            // City: a dark vertical gradient, a skyline, warm and cool lights in the lower band,
            // then grain.
            case Back.City:
                {
                using var brush = LockPainter.UnitGradient(
                    ctx,
                    full,
                    new(.5f, 0),
                    new(.5f, 1),
                    (0, C(.03, .03, .04)),
                    (.6f, C(.06, .06, .07)),
                    (1, C(.10, .09, .09))
                );

                ctx.FillRectangle(full, brush);

                // A skyline and its lights.
                Skyline(ctx, random, 928.8f, C(.02, .02, .025));

                // Lights fall between 62% and 98% of the height, from 669.6 to 1058.4, with radii
                // from 3 to 12.
                for (var i = 0; i < 70; i++)
                    {
                    var p = new Vector2(
                        random.NextSingle() * W,
                        H * (.62f + random.NextSingle() * .36f)
                    );

                    var r = 3f + random.NextSingle() * 9f;

                    // About seven in ten lights are warm, and the rest cool and fainter.
                    var colour = random.NextDouble() < .7
                        ? C(1, .78, .45, .25 + random.NextDouble() * .5)
                        : C(.8, .9, 1, .2 + random.NextDouble() * .4);

                    Soft(ctx, p, r, colour);
                    }

                Grain(ctx, random, 2400, .12);
                break;
                }

            // Fog: a pale gradient, two rows of pines, then small white flecks spread over the
            // whole screen.
            case Back.Fog:
                {
                using var brush = LockPainter.UnitGradient(
                    ctx,
                    full,
                    new(.5f, 0),
                    new(.5f, 1),
                    (0, C(.60, .60, .66)),
                    (.7f, C(.66, .66, .70)),
                    (1, C(.60, .62, .64))
                );

                ctx.FillRectangle(full, brush);

                // Pines: lighter and further back first, then darker
                // and taller in front.
                Pines(ctx, random, 1058.4f, 26, 150, C(.48, .50, .54, .55));
                // The nearer row is drawn second so it covers the further row; it has fewer trees,
                // up to 260 tall against 150.
                Pines(ctx, random, 1101.6f, 14, 260, C(.28, .31, .33, .85));

                for (var i = 0; i < 160; i++)
                    {
                    Soft(
                        ctx,
                        new(random.NextSingle() * W, random.NextSingle() * H),
                        1.5f + random.NextSingle() * 2.5f,
                        C(1, 1, 1, .25 + random.NextDouble() * .35)
                    );
                    }

                break;
                }

            // Sky: a blue gradient, two ridges, then white dots, each with a bluish shadow.
            case Back.Sky:
                {
                using var brush = LockPainter.UnitGradient(
                    ctx,
                    full,
                    new(.5f, 0),
                    new(.5f, 1),
                    (0, C(.50, .60, .94)),
                    (.65f, C(.64, .72, .98)),
                    (1, C(.56, .64, .90))
                );

                ctx.FillRectangle(full, brush);

                Hills(ctx, 777.6f, 110, C(.44, .52, .84), .4f);
                Hills(ctx, 907.2f, 90, C(.32, .40, .72), 1.9f);

                // Dots lie only in the lower 65% of the screen, from 378 down to 1080.
                for (var i = 0; i < 420; i++)
                    {
                    var p = new Vector2(
                        random.NextSingle() * W,
                        H * (.35f + random.NextSingle() * .65f)
                    );

                    // Each dot's shadow sits r * .4 lower and is drawn first, so the white, at 80%
                    // of the radius, lands over it.
                    var r = 1.2f + random.NextSingle() * 2.8f;

                    // A cool drop-shadow under the white.
                    Soft(
                        ctx,
                        p + new Vector2(0, r * .4f),
                        r,
                        C(.10, .14, .30, .22)
                    );

                    Soft(ctx, p, r * .8f, C(1, 1, 1, .35));
                    }

                break;
                }

            // Hills: a violet gradient, small stars and a few larger glows in the upper sky, then
            // three ridges drawn back to front.
            case Back.Hills:
                {
                using var brush = LockPainter.UnitGradient(
                    ctx,
                    full,
                    new(.5f, 0),
                    new(.5f, 1),
                    (0, C(.36, .32, .62)),
                    (.55f, C(.42, .38, .68)),
                    (1, C(.30, .32, .62))
                );

                ctx.FillRectangle(full, brush);

                // Stars in the upper part of the sky.
                for (var i = 0; i < 90; i++)
                    {
                    Soft(
                        ctx,
                        new(random.NextSingle() * W, random.NextSingle() * H * .60f),
                        1 + random.NextSingle() * 2.2f,
                        C(1, 1, 1, .4 + random.NextDouble() * .5)
                    );
                    }

                // Six larger, steady glows of radius 7, kept in the top half.
                for (var i = 0; i < 6; i++)
                    {
                    Soft(
                        ctx,
                        new(random.NextSingle() * W, random.NextSingle() * H * .50f),
                        7,
                        C(1, 1, 1, .5)
                    );
                    }

                // Three ridges, darker toward the front.
                Hills(ctx, 669.6f, 200, C(.24, .30, .64), .9f);
                // Later ridges sit lower and are darker, and since each fills to the bottom they
                // cover the ridges behind.
                Hills(ctx, 864, 120, C(.17, .23, .52), 2.6f);
                Hills(ctx, 1004.4f, 70, C(.12, .16, .40), 4.1f);
                break;
                }

            // Lilac: a diagonal gradient from (.3, 0) to (.7, 1) across the unit square, large
            // soft blobs, then faint grain.
            case Back.Lilac:
                {
                using var brush = LockPainter.UnitGradient(
                    ctx,
                    full,
                    new(.3f, 0),
                    new(.7f, 1),
                    (0, C(.42, .42, .66)),
                    (.5f, C(.47, .47, .74)),
                    (1, C(.40, .40, .66))
                );

                ctx.FillRectangle(full, brush);

                for (var i = 0; i < 40; i++)
                    {
                    var p = new Vector2(
                        random.NextSingle() * W,
                        random.NextSingle() * H
                    );

                    // Blobs run from 80 to 340 in radius, each with an even chance of being light
                    // or dark.
                    var r = 80f + random.NextSingle() * 260;

                    Soft(
                        ctx,
                        p,
                        r,
                        random.NextDouble() < .5
                            ? C(.62, .62, .90, .18)
                            : C(.25, .22, .45, .16)
                    );
                    }

                Grain(ctx, random, 3000, .05);
                break;
                }
            }
        }

    /// <summary>
    /// A round glow: a radial gradient centred on the point, from full colour at the middle to
    /// nothing at radius r, filling a circle of the same radius.
    /// </summary>
    private static void Soft(
        ID2D1DeviceContext ctx,
        Vector2 at,
        float r,
        Color4 colour)
        {
        // The fade target keeps the RGB and drops only alpha, so the gradient fades the colour
        // itself instead of blending toward black.
        var clear = new Color4(
            colour.R,
            colour.G,
            colour.B,
            0
        );

        // The middle stop at 55% of the radius holds 60% of the alpha, so the glow stays strong
        // near its centre before falling off.
        using var stops = ctx.CreateGradientStopCollection([
            new(0, colour),
            new(.55f, new Color4(colour.R, colour.G, colour.B, colour.A * .6f)),
            new(1, clear)
            ]);

        // A zero origin offset puts the gradient centre exactly at the circle's centre.
        using var brush = ctx.CreateRadialGradientBrush(
            new RadialGradientBrushProperties(at, Vector2.Zero, r, r),
            stops
        );

        ctx.FillEllipse(new Ellipse(at, r, r), brush);
        }

    /// <summary>
    /// Scatters count small squares, 1.2 units wide, of white at one fixed alpha over the whole
    /// screen, drawing positions from the shared random stream.
    /// </summary>
    private static void Grain(
        ID2D1DeviceContext ctx,
        Random random,
        int count,
        double alpha)
        {
        // One brush serves every speck, since they all share the colour.
        using var brush = ctx.CreateSolidColorBrush(C(1, 1, 1, alpha));

        for (var i = 0; i < count; i++)
            {
            ctx.FillRectangle(
                new System.Drawing.RectangleF(
                    random.NextSingle() * W,
                    random.NextSingle() * H,
                    1.2f,
                    1.2f
                ),
                brush
            );
            }
        }

    /// <summary>Blocks of random width and height standing on
    /// <paramref name="level"/>, read as a skyline.</summary>
    private static void Skyline(
        ID2D1DeviceContext ctx,
        Random random,
        float level,
        Color4 colour)
        {
        using var brush = ctx.CreateSolidColorBrush(colour);

        // Blocks are laid left to right, each advanced past by its width plus a gap of 0 to 12;
        // the last block may run past the right edge.
        for (var x = 0f; x < W;)
            {
            var width = 30f + random.NextSingle() * 90;
            var height = 30f + random.NextSingle() * 160;

            // Each block rises 30 to 210 above the level and reaches to the bottom; at level 928.8
            // a block 100 high starts at 828.8 and is 251.2 tall.
            ctx.FillRectangle(new System.Drawing.RectangleF(x, level - height, width, H - level + height), brush);

            x += width + random.NextSingle() * 12;
            }
        }

    /// <summary>
    /// Draws count pine outlines at random x along a ground line, each a closed path with four
    /// tiers on each side and a narrow trunk.
    /// </summary>
    private static void Pines(
        ID2D1DeviceContext ctx,
        Random random,
        float ground,
        int count,
        float tall,
        Color4 colour)
        {
        using var brush = ctx.CreateSolidColorBrush(colour);

        for (var i = 0; i < count; i++)
            {
            var x = random.NextSingle() * W;
            // Heights run from 0.6 to 1.2 times tall, and width is 22% of height; with tall 150
            // and a draw of .5, height is 135 and width 29.7.
            var height = tall * (.6f + random.NextSingle() * .6f);
            var width = height * .22f;

            // Each tree gets its own path geometry and sink, disposed at the end of its iteration.
            using var path = ctx.Factory.CreatePathGeometry();
            using var sink = path.Open();

            // The figure starts at the tip and goes clockwise: down the right side, across the
            // trunk, up the left side.
            sink.BeginFigure(new(x, ground - height), FigureBegin.Filled);

            for (var j = 1; j <= 4; j++)
                {
                // Tier j lies j / 4.4 of the height below the tip, so the fourth tier stops about
                // 91% of the way down and leaves the rest for the trunk; for height 135, tier 4 is
                // 12.3 above the ground.
                var y = ground - height + height * j / 4.4f;

                // Each tier juts out to a quarter-step of the width, then steps back in to an
                // eighth-step, slightly higher, giving the jagged edge.
                sink.AddLine(new(x + width * j / 4, y));
                sink.AddLine(new(x + width * j / 8, y - height * .04f));
                }

            // The trunk is six units wide at the ground.
            sink.AddLine(new(x + 3, ground));
            sink.AddLine(new(x - 3, ground));

            // The left side repeats the right in mirror and in reverse order, so the outline
            // closes back toward the tip.
            for (var j = 4; j >= 1; j--)
                {
                var y = ground - height + height * j / 4.4f;

                sink.AddLine(new(x - width * j / 8, y - height * .04f));
                sink.AddLine(new(x - width * j / 4, y));
                }

            sink.EndFigure(FigureEnd.Closed);
            sink.Close();

            // Each tree is filled as soon as it is built; later trees cover earlier ones where
            // they overlap.
            ctx.FillGeometry(path, brush);
            }
        }

    /// <summary>A ridge - a point every 16 wide at level - height * (.5 +
    /// .3 * sin(x / 260 + phase) + .2 * sin(x / 97 + 2 * phase)), filled
    /// down to the bottom of the screen.</summary>
    private static void Hills(
        ID2D1DeviceContext ctx,
        float level,
        float height,
        Color4 colour,
        float phase)
        {
        // The figure runs from the bottom-left corner along the ridge to the bottom-right corner
        // and closes, so the fill covers everything under the ridge.
        using var path = ctx.Factory.CreatePathGeometry();
        using ID2D1GeometrySink sink = path.Open();

        sink.BeginFigure(new(0, H), FigureBegin.Filled);

        // With W of 1920 and a step of 16, there are 121 ridge points, and the last lands exactly
        // on the right edge.
        for (var x = 0; x <= W; x += 16)
            {
            // The bracket stays between 0 and 1, so the ridge lies between level - height and
            // level; for level 864 and height 120 that is 744 to 864.
            sink.AddLine(
                new(
                    x,
                    level -
                    height *
                    (.5f + .3f * MathF.Sin(x / 260f + phase) +
                        .2f * MathF.Sin(x / 97f + 2 * phase))
                )
            );
            }

        sink.AddLine(new(W, H));
        sink.EndFigure(FigureEnd.Closed);
        sink.Close();

        using var brush = ctx.CreateSolidColorBrush(colour);
        ctx.FillGeometry(path, brush);
        }

    /// <summary>
    /// A shorthand for building a float colour from double components, with alpha defaulting to
    /// opaque.
    /// </summary>
    private static Color4 C(double r, double g, double b, double a = 1)
        => new((float)r, (float)g, (float)b, (float)a);

    /// <summary>
    /// The wallpaper kinds; each member's integer value also offsets the random seed in Background.
    /// </summary>
    internal enum Back
        {
        City,
        Fog,
        Sky,
        Hills,
        Lilac
        }
    }
