using Needle.Lock;
using Needle.Media;
using Needle.Rendering;

namespace Needle.App.Lock;

internal static partial class LockRender
{
    private const int Width = 1920, Height = 1080;

    /// <summary>
    /// --render-lock: the lock screen on a 1920x1080 display in each of its modes; --render-bare-card:
    /// the bare card the lock shows without the record. The demo song and cover with --demo, else the
    /// song's text over an empty cover; placeholder lyrics either way.
    /// </summary>
    public static async Task Run(Graphics g, string flag, string folder, bool demo)
    {
        Directory.CreateDirectory(folder);
        using var fonts = new Fonts(g.DWrite);
        using var painter = new LockPainter(g, fonts);
        Artwork? art = demo ? DemoCover.Make(g, fonts) : null;
        if (art is not null) await art.Prepared;
        bool bare = flag == "--render-bare-card";
        LockMode[] modes = bare ? [LockMode.Normal] : [LockMode.Normal, LockMode.Enlarged, LockMode.Lyrics];
        foreach (LockMode mode in modes)
        {
            using var scene = new LockScene(painter, Width, Height, 1f, true, 1, 1, 1) { Position = () => 74 };
            scene.Set(Track.Demo, art, LockClockFonts.Parse(null), false, !bare, "liquid", true, true, new Placeholder(), null);
            scene.SetTrack(Track.Demo);
            scene.SetBackdrop(LockBackdropKind.Cover, null, 1, true, true);
            scene.Go(mode, false);
            scene.Root.Scale = new System.Numerics.Vector3(scene.RootScale, scene.RootScale, 1f);
            string path = Path.Combine(folder, (bare ? "bare-card" : "lock-" + mode.ToString().ToLowerInvariant()) + ".png");
            await VisualCapture.SavePngAsync(g, scene.Root, Width, Height, path);
            Console.WriteLine("wrote " + path);
        }
    }
}
