/*
 * Renders the live wallpaper scenes offscreen on the GPU for a command-line check, writing PNG
 * stills, optional film frames and a timing report. Each scene is played forward on a simulated
 * song, drawn into a texture and copied back through a staging texture. It is then rebuilt and
 * timed at every performance stop. Any .glb models are summarised, and a real stage is shown
 * briefly to count presented frames. All report lines are collected and written to live-timing.txt
 * at the end.
 */
using System.Globalization;
using Needle.Live;
using Needle.Rendering;
using Needle.Rendering.Live;
using Needle.Settings;
using Vortice.Direct3D11;

namespace Needle.App;

public static partial class RenderCli
{
#pragma warning disable CA1416
    /// <summary>
    /// Renders every live wallpaper scene to PNG through the GPU into a texture, without presenting on
    /// screen, and times each scene at each performance stop. <c>--scene=NAME</c> picks one scene,
    /// <c>--size=WxH</c> sets the size, <c>--cover=PATH</c> lays an image behind them and tints their
    /// palette toward it, <c>--film=SECONDS</c> also films each scene.
    /// </summary>
    public static async Task Live(string folder)
    {
        // Input that is not two integers around an 'x' keeps the default size; each side is raised
        // to at least 16, so "8x900" becomes 16x900.
        var W = PerfW; var H = PerfH;
        if (Argument("--size") is { } size &&
            size.Split('x') is { Length: 2 } s && int.TryParse(s[0], out var w) && int.TryParse(s[1], out var h))
        {
            W = Math.Max(16, w); H = Math.Max(16, h);
        }
        // One named scene becomes a single-element array; without the option every catalogued
        // scene is run.
        var scenes = Argument("--scene") is { } one ? (LiveSceneKind[])[LiveCatalog.Parse(one)] : LiveCatalog.All;
        var palette = LivePalette.Plain;
        Artwork? cover = null;
        if (Argument("--cover") is { } coverPath)
        {
            // When decoding yields null the palette stays plain and no cover is set.
            cover = await Artwork.DecodeAsync(await File.ReadAllBytesAsync(coverPath), coverPath);
            if (cover != null) palette = LivePalette.Of(cover.Pixels, cover.Width, cover.Height);
            Console.WriteLine(cover != null
                ? $"cover {coverPath}: base {palette.Base}"
                : $"cover {coverPath} couldn't be read");
        }
        using var gpu = new LiveGpu();
        // The target is both a render target and a shader resource; the staging texture beside it
        // is the CPU-readable copy that pixels are read back through.
        using var target = gpu.Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)W, Height = (uint)H, MipLevels = 1, ArraySize = 1, Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
            BindFlags = Vortice.Direct3D11.BindFlags.ShaderResource | Vortice.Direct3D11.BindFlags.RenderTarget,
            SampleDescription = new(1, 0), Usage = ResourceUsage.Default
        });
        using var outputView = gpu.Device.CreateRenderTargetView(target);
        using var readback = gpu.Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)W, Height = (uint)H, MipLevels = 1, ArraySize = 1, Format = Vortice.DXGI.Format.B8G8R8A8_UNorm, BindFlags = Vortice.Direct3D11.BindFlags.None,
            SampleDescription = new(1, 0), Usage = ResourceUsage.Staging, CPUAccessFlags = Vortice.Direct3D11.CpuAccessFlags.Read
        });
        // A few moments either side of the level change, and later on, where the wallpaper has settled
        // on its own level.
        var moments = new[] { ("quiet", 0.3f, 1f), ("kick", 6.05f, 1f), ("between", 6.30f, 1f),
                               ("full", 14.05f, 1f), ("strong", 14.05f, 1.6f), ("gentle", 14.05f, 0.4f) };
        var lines = new List<string> { $"# live wallpaper GPU time a frame, {W}x{H} monitor, average of 120 frames ({DateTime.Now:yyyy-MM-dd HH:mm})" };
        foreach (var kind in scenes)
        {
            var raw = LiveCatalog.Raw(kind);
            if (!LiveScenes.IsPorted(kind)) Console.WriteLine($"{raw}: not ported yet (drawn as the dark backdrop)");
            foreach (var (name, at, reaction) in moments)
            {
                // A fresh scene and film for each moment, so no state from an earlier moment
                // carries over.
                using var scene = LiveScenes.Make(kind, gpu);
                using var film = new LiveFilm(gpu);
                scene.Reaction = reaction;
                // A good while of it first, with the picture behind it and the tint to the palette, so the
                // render shows how the scene plays rather than how it begins.
                scene.SetPalette(palette);
                scene.SetCover(cover);
                var heard = LiveLevels.Silent;
                // Steps at 60 a second up to the moment, threading the previous levels into
                // SongAt; 0.3 s gives about 18 steps.
                for (var i = 0; i < (int)(at * 60f); i++) { heard = SongAt(i / 60f, heard); scene.Step(heard, 1 / 60f); }
                // Stills use the best budget's draw size at full W×H; timing below uses each
                // stop's budget and a capped size.
                var (drawnW, drawnH) = Performance.Best.LiveDrawSize(W, H, scene.Look.RenderScale);
                film.Frame(scene, outputView, W, H, drawnW, drawnH, Performance.Best.LiveSamples);
                var pixels = Read(gpu, target, readback, W, H);
                var file = Path.Combine(folder, $"live-{raw}-{name}.png");
                await VisualCapture.WritePngAsync(pixels, W, H, file);
                Console.WriteLine($"wrote {file}");
            }
            // A --film value that does not parse in invariant culture is skipped without a
            // message.
            if (Argument("--film") is { } seconds && double.TryParse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture, out var filmSeconds))
                await LiveFilmFrames(gpu, kind, palette, cover, target, outputView, readback, W, H,
                    filmSeconds, Path.Combine(folder, $"live-{raw}-film"));
            foreach (var stop in Performance.Stops)
            {
                var budget = Performance.For(stop);
                using var scene = LiveScenes.Make(kind, gpu);
                using var film = new LiveFilm(gpu);
                scene.SetPalette(palette);
                scene.SetCover(cover);
                var heard = LiveLevels.Silent;
                // 840 steps at 1/60 s is 14 s, the settled part of the song, before timing starts.
                for (var i = 0; i < 840; i++) { heard = SongAt(i / 60f, heard); scene.Step(heard, 1 / 60f); }
                var (cw, ch) = Performance.LiveCapped(W, H);
                var (dw, dh) = budget.LiveDrawSize(W, H, scene.Look.RenderScale);
                // Averages 120 frames, returning GPU and CPU milliseconds.
                var (gpuTime, cpu) = GpuTime(gpu, 120, _ => film.Frame(scene, outputView, cw, ch, dw, dh, budget.LiveSamples));
                // Scenes without multisampling report 1x; otherwise the count the film supports
                // for the budget's request.
                var samples = scene.UsesMultisampling ? film.Supported(budget.LiveSamples) : 1;
                var invariant = CultureInfo.InvariantCulture;
                // Invariant culture keeps decimal points the same in the timing file whatever the
                // machine's locale.
                var line = string.Create(invariant,
                    $"{raw,-7} {Performance.Raw(stop),-9} {gpuTime,6:F2} ms  cpu {cpu,6:F3} ms  drawn {dw}x{dh}, {samples}x, {budget.LiveFrameRate(false)} fps{(LiveScenes.IsPorted(kind) ? "" : "  (backdrop: not ported)")}");
                lines.Add(line);
                Console.WriteLine(line);
            }
        }
        // A missing folder gives no models; ordering keeps the report's model lines stable.
        foreach (var model in Directory.Exists(LiveGpu.ModelsFolder)
            ? Directory.GetFiles(LiveGpu.ModelsFolder, "*.glb").Order().ToArray() : [])
        {
            var name = Path.GetFileName(model);
            var loaded = gpu.Model(name);
            // Triangles are indices divided by three, so 300 indices report 100 triangles.
            var note = loaded != null
                ? string.Create(CultureInfo.InvariantCulture, $"model {name}: {loaded.IndexCount / 3} triangles in {loaded.Parts.Count} part(s), {loaded.Parts.Count(p => p.Texture != null)} with a picture, centre {loaded.Centre}, size {loaded.Height:F3}")
                : $"model {name}: couldn't be read";
            lines.Add("# " + note);
            Console.WriteLine(note);
        }
        // The stage the way the wallpaper shows it: once it is ready, a second on view and then hidden,
        // counting the frames it presents and the processor time its thread took.
        var ready = new TaskCompletionSource<LiveStageEnd?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The first callback reports ready with null and the second reports an end; TrySetResult
        // lets whichever comes first win.
        var stage = new LiveStage(() => SongAt(14f, LiveLevels.Silent), W, H,
            _ => ready.TrySetResult(null), (_, end) => ready.TrySetResult(end));
        string report;
        // Gives up waiting after 30 seconds.
        if (await Task.WhenAny(ready.Task, Task.Delay(30000)) != ready.Task)
            report = "stage: not ready after 30 s";
        else if (ready.Task.Result is { } ended)
            report = $"stage: ended ({ended})";
        else
        {
            // Only the first selected scene is staged.
            stage.Set(scenes[0], 1d, 1d);
            stage.SetCover(cover);
            stage.Visible = true;
            await Task.Delay(1000);
            stage.Visible = false;
            // Counts are taken at the moment of hiding; the later difference shows frames still
            // presented in the 300 ms after.
            var presented = stage.Presented;
            var cpu = stage.Cpu;
            await Task.Delay(300);
            report = string.Create(CultureInfo.InvariantCulture,
                $"stage: {presented} frames presented in 1 s with no compositor taking them, {stage.Presented - presented} after it was hidden; its thread {cpu.TotalMilliseconds:F0} ms of processor time (the scene's first making included){(stage.Software ? "; drawn by the processor" : "")}");
        }
        // Disposed on every branch, including timeout and early end.
        stage.Dispose();
        lines.Add("# " + report);
        Console.WriteLine(report);
        // The header, per-stop lines, model notes and stage report all go into one file.
        await File.WriteAllLinesAsync(Path.Combine(folder, "live-timing.txt"), lines);
    }
#pragma warning restore CA1416

}
