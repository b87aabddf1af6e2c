using System.Numerics;
using Windows.System;
using Windows.UI.Composition;
using Needle.Desktop;
using Needle.Media;
using Needle.Platform;
using static Needle.Platform.Native;
using Needle.Rendering;
using Needle.Settings;

namespace Needle.App.Desktop;

/// <summary>
/// The aura's lyrics column frame by frame while one line moves on to the next: a strip of
/// captures a tenth of a second apart, to look at the glide.
/// </summary>
internal static class AuraFramesRender
{
    /// <summary>Command-line switch that selects this run.</summary>
    public const string Flag = "--render-aura-frames";

    /// <summary>The captures the glide is taken in, and the time between them.</summary>
    const int Frames = 12;
    const int Gap = 100;

    /// <summary>Renders the aura over a fixed 1470 by 956 screen and saves aura-frame-NN.png into folder.</summary>
    public static async Task Run(Graphics g, string folder)
    {
        using Fonts fonts = new(g.DWrite);
        RECT rect = new() { Left = 0, Top = 0, Right = 1470, Bottom = 956 };
        MonitorInfo monitor = new(0, "aura", rect, rect, 1, true, 0);
        ContainerVisual host = g.Compositor.CreateContainerVisual();
        host.Size = new Vector2(1470, 956);
        DesktopSceneController scene = new(g, fonts, DispatcherQueue.GetForCurrentThread(), host, monitor, true)
        {
            HostStyle = DesktopStyle.Aura,
            HostOn = true,
        };
        double position = 100;
        NeedleSettings settings = new();
        scene.SetArtwork(DemoCover.Make(g, fonts));
        scene.SetLyrics(SceneLyrics.Placeholder(100));
        scene.Update(settings, Track.Demo, _ => position, true, true, null);
        // Settled on the first line before the next one comes up.
        await Task.Delay(1800);
        position = 104.2;
        scene.Update(settings, Track.Demo, _ => position, true, true, null);
        for (int i = 0; i < Frames; i++)
        {
            string path = Path.Combine(folder, $"aura-frame-{i:00}.png");
            await VisualCapture.SavePngAsync(g, host, 1470, 956, path);
            Console.WriteLine("wrote " + path);
            await Task.Delay(Gap);
        }
        scene.Dispose();
        host.Dispose();
    }
}
