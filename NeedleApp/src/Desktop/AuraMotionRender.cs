/*
 * For each of two scales, 1 and 1.25, builds an Aura desktop scene on a 1470×956 host visual and
 * moves the playback position so the lyrics advance. It saves PNG captures of the host at set
 * points and uses Stopwatch to time each synchronous scene call on the UI thread. For comparison,
 * it then times redrawing the whole lyrics column into a new drawing surface five times. The
 * shared position variable is set by To and read back by the update callback. Every log line from
 * both scales is collected in report and written to aura-motion.txt at the end.
 */
using System.Diagnostics;
using System.Numerics;
using Windows.System;
using Windows.UI.Composition;
using Needle.Desktop;
using Needle.Media;
using Needle.Platform;
using static Needle.Platform.Native;
using Needle.Rendering;
using Needle.Rendering.Desktop;
using Needle.Settings;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Needle.App.Desktop;

/// <summary>
/// A single line moving to the next one, timed and captured, against the whole column drawn again.
/// </summary>
internal static class AuraMotionRender
{
    public const string Flag = "--render-aura-motion";

    public static async Task Run(Graphics g, string folder)
    {
        using Fonts fonts = new(g.DWrite);
        // GetForCurrentThread returns null on a thread without a DispatcherQueue, so Run has to be
        // called from a UI thread.
        DispatcherQueue queue = DispatcherQueue.GetForCurrentThread();
        List<string> report = [];

        // Once at each scale.
        foreach (double scale in new[] { 1.0, 1.25 })
        {
            RECT rect = new() { Left = 0, Top = 0, Right = 1470, Bottom = 956 };
            MonitorInfo monitor = new(0, "aura", rect, rect, scale, true, 0);
            ContainerVisual host = g.Compositor.CreateContainerVisual();
            host.Size = new Vector2(1470, 956);
            host.Scale = new Vector3((float)scale, (float)scale, 1);

            // Kept on, so what is seen is what is drawn.
            DesktopSceneController scene = new(g, fonts, queue, host, monitor, true)
            {
                HostStyle = DesktopStyle.Aura,
                HostOn = true,
            };

            double position = 100;
            Track track = Track.Demo;
            NeedleSettings settings = new();
            scene.SetArtwork(DemoCover.Make(g, fonts));
            scene.SetLyrics(SceneLyrics.Placeholder(100));

            string tag = scale == 1 ? "" : $"@{scale:0.##}x";
            void To(double to)
            {
                position = to;
                // The lambda returns the captured position, so each Update reads the value set on
                // the line just above.
                scene.Update(settings, track, _ => position, true, true, null);
            }
            async Task Shot(string name)
            {
                host.Parent?.Children.Remove(host);
                await VisualCapture.SavePngAsync(g, host, 1470, 956, Path.Combine(folder, "aura-" + name + tag + ".png"));
            }

            To(position);
            await Task.Delay(1800);
            await Shot("1-line5");

            // The line in the middle of coming up.
            long clock = Stopwatch.GetTimestamp();
            To(104.2);
            // Only the synchronous part of Update is measured; any animation that runs afterwards
            // is not counted.
            double first = Stopwatch.GetElapsedTime(clock).TotalMilliseconds;
            await Shot("2-line6-moving");
            await Task.Delay(1200);
            await Shot("3-line6");

            // A line moving on at a time, the way the song does, for the average a frame takes.
            List<double> times = [];
            // With i from 2 to 9, the positions are 108.2, 112.2 and so on up to 136.2. That gives
            // eight samples, 4 apart and 250 ms apart in real time.
            for (int i = 2; i <= 9; i++)
            {
                clock = Stopwatch.GetTimestamp();
                To(100.2 + 4d * i);
                times.Add(Stopwatch.GetElapsedTime(clock).TotalMilliseconds);
                await Task.Delay(250);
            }
            void Log(string line)
            {
                report.Add(line);
                Console.WriteLine(line);
            }
            Log($"{scale:0.##}x: a new line, UI thread: first {first:F2} ms, then average {times.Average():F2} ms, most {times.Max():F2} ms");

            // What it was before: the whole column drawn again.
            double width = monitor.Bounds.Width / scale;
            double height = monitor.Bounds.Height / scale;
            SceneRect block = DesktopLayout.AuraLyrics(width, height);
            // The layout factor k and the 12 * k margin are worked out from the logical size,
            // which is the pixel bounds divided by scale.
            double k = DesktopLayout.Scale(monitor.Bounds.Width / scale, monitor.Bounds.Height / scale);
            double margin = 12 * k;
            ScenePaint paint = new(g, fonts);
            SceneLyrics lyrics = SceneLyrics.Placeholder(100);

            List<double> old = [];
            for (int i = 0; i < 5; i++)
            {
                clock = Stopwatch.GetTimestamp();
                // The size is in physical pixels. For example, a block 400 wide with a 12 margin
                // at 1.25 gives ceil(424 × 1.25) = 530.
                Vector2 size = new(
                    (float)Math.Ceiling((block.Width + 2 * margin) * scale),
                    (float)Math.Ceiling((block.Height + 2 * margin) * scale));
                using CompositionDrawingSurface full = g.Surface(size, (ID2D1DeviceContext ctx) =>
                {
                    // Once DPI is set to 96 × scale, one DIP covers scale pixels. Dividing the
                    // surface's pixel offset by scale keeps the content at the same place.
                    Vector2 shift = ctx.Transform.Translation / (float)scale;
                    ctx.Dpi = new Size((float)(96 * scale), (float)(96 * scale));
                    ctx.Transform = Matrix3x2.CreateTranslation(shift);
                    // The argument 4 + i runs from 4 to 8, so each pass draws with a different
                    // value.
                    paint.Lyrics(ctx, new Vector2((float)margin, (float)margin), block.Width, block.Height, k, lyrics, 4 + i, key => key);
                }, "aura-motion");
                // Each timing covers both creating the surface and painting it.
                old.Add(Stopwatch.GetElapsedTime(clock).TotalMilliseconds);
            }
            // Skip(1) leaves the first pass out of the average, but Max still includes it.
            Log($"{scale:0.##}x: before (the column drawn again at each line), UI thread: average {old.Skip(1).Average():F2} ms, most {old.Max():F2} ms");

            // A seek, both a little way on and further back, and then the lyrics put away.
            clock = Stopwatch.GetTimestamp();
            // Going from 136.2 to 144.2 is two 4-second steps forward.
            To(144.2);
            Log($"{scale:0.##}x: a seek 2 lines on (a glide), UI thread {Stopwatch.GetElapsedTime(clock).TotalMilliseconds:F2} ms");
            await Task.Delay(1200);

            clock = Stopwatch.GetTimestamp();
            // Going from 144.2 to 108.2 is nine 4-second steps back.
            To(108.2);
            Log($"{scale:0.##}x: a seek 9 lines back (a dip), UI thread {Stopwatch.GetElapsedTime(clock).TotalMilliseconds:F2} ms");
            await Task.Delay(1200);
            await Shot("4-after-seek");

            clock = Stopwatch.GetTimestamp();
            scene.ShowLyrics(false);
            Log($"{scale:0.##}x: lyrics taken away, UI thread {Stopwatch.GetElapsedTime(clock).TotalMilliseconds:F2} ms");
            await Shot("5-lyrics-going");
            await Task.Delay(1500);
            await Shot("6-no-lyrics");

            // ...and brought back.
            clock = Stopwatch.GetTimestamp();
            scene.ShowLyrics(true);
            Log($"{scale:0.##}x: lyrics brought in, UI thread {Stopwatch.GetElapsedTime(clock).TotalMilliseconds:F2} ms");
            await Shot("7-lyrics-coming");
            await Task.Delay(1500);
            await Shot("8-lyrics-back");

            scene.Dispose();
            host.Dispose();
        }
        // The report is written only once, after both scales have run, so an exception partway
        // through leaves no text file.
        await File.WriteAllLinesAsync(Path.Combine(folder, "aura-motion.txt"), report);
    }
}
