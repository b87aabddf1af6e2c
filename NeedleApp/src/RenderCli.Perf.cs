/*
 * Measures how long the app's main operations take and writes the timings to perf.txt as a
 * Markdown list. Each line pairs a readable label with a machine-readable HTML comment. Small
 * local helpers time a callback once as a warm-up and then average repeated runs. The island view
 * is built once and reused by every timed step, so the steps run in order against its changing
 * state. Later blocks time graphics startup, licence lookups, window and taskbar queries, Core
 * Audio and the media sessions one by one.
 */
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using Needle.Audio;
using Needle.Island;
using Needle.Media;
using Needle.Rendering;
using Windows.Graphics.Imaging;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace Needle.App;

public static partial class RenderCli
{
    /// <summary>
    /// Times the island's first asks and the machine's first asks of what a start needs, and writes them to <c>perf.txt</c> in <paramref name="folder"/>.
    /// </summary>
    public static async Task Run(Graphics g, string folder)
    {
        var report = new System.Text.StringBuilder();
        // Formats the time with the invariant culture so the decimal point is always a dot; for
        // name "x", 1.234 ms and no detail this appends "- x — 1.23 ms  <!-- perf:x: 1.23 ms -->".
        void Other(string name, double ms, string? detail = null)
        {
            var d = detail is null ? "" : $": {detail}";
            var text = ms.ToString("0.00", CultureInfo.InvariantCulture);
            report.AppendLine($"- {name}{d} — {text} ms  <!-- perf:{name}: {text} ms{(detail is null ? "" : $"; {detail}")} -->");
        }
        double lastFirst = 0;
        // Runs act once and keeps that first time in lastFirst, then runs it count more times and
        // returns the average; 10 runs taking 25 ms in all return 2.5. A count of zero would
        // divide by zero and give Infinity or NaN rather than an exception.
        double Ms(Action act, int count)
        {
            var t = System.Diagnostics.Stopwatch.GetTimestamp();
            act();
            lastFirst = System.Diagnostics.Stopwatch.GetElapsedTime(t).TotalMilliseconds;
            t = System.Diagnostics.Stopwatch.GetTimestamp();
            for (var i = 0; i < count; i++) act();
            return System.Diagnostics.Stopwatch.GetElapsedTime(t).TotalMilliseconds / count;
        }
        // Reads lastFirst only after Ms has returned, because that shared variable holds the
        // first-call time of the latest measurement only.
        void Step(string name, Action act, int count)
        {
            var ms = Ms(act, count);
            Other(name, ms, $"the first {lastFirst.ToString("0.00", CultureInfo.InvariantCulture)} ms");
        }
        // Measures the time from process start to now, and labels whether the assembly runs
        // precompiled or compiled as it runs.
        Other($"{(IsReadyToRun() ? "Needle.dll precompiled (ReadyToRun)" : "Needle.dll compiled as it runs (JIT)")}; the process up for", (DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalMilliseconds);
        using var fonts = new Fonts(g.DWrite);
        // With --covers, only the cover timings run; the report is written and the method returns
        // before anything else is measured.
        if (Environment.GetCommandLineArgs().Contains("--covers"))
        {
            PerfCovers(g, fonts, Other);
            File.WriteAllText(Path.Combine(folder, "perf.txt"), report.ToString());
            Console.WriteLine($"wrote {Path.Combine(folder, "perf.txt")}");
            return;
        }
        var compositor = g.Compositor;
        var notchCold = NotchGeometry.For(560, IslandShapeChoice.Classic, 0);
        var stateCold = NewState();
        stateCold.Hovered = true; stateCold.Open = true;
        stateCold.Outputs = [new("a", "Speakers", OutputKind.Speakers), new("b", "Headphones", OutputKind.Headphones), new("c", "Monitor", OutputKind.Hdmi)];
        stateCold.CurrentOutput = "a";
        stateCold.PickerApps = [new("spotify", "Spotify", null, 0.8, false, null, true), new("chrome", "Chrome", null, 0.5, false, null, true)];
        // One timing covers the whole cold path: building the visual, painter and view, setting
        // the song, switching to Device mode and applying its targets.
        var coldT = System.Diagnostics.Stopwatch.GetTimestamp();
        var coldVisual = new IslandVisual(compositor, 560, 220, notchCold, IslandMode.Device, 2);
        var coldPainter = new Painter(g, fonts) { Scale = 2 };
        var cold = new IslandView(coldVisual, coldPainter, notchCold, stateCold, () => 0) { PositionAt = (_ => 42.0), Still = true };
        var song = Track.Demo;
        cold.SetTrack(song);
        cold.ModeChanged(IslandMode.Device, false);
        coldVisual.Set(cold.Targets(IslandMode.Device, Needle.Island.Island.Size(notchCold.NotchSize, IslandMode.Device, stateCold.PickerRows, stateCold.BigTab, false, 1, 0, true)));
        Other("island: made, a song set and opened, the first time (cold)", System.Diagnostics.Stopwatch.GetElapsedTime(coldT).TotalMilliseconds);
        foreach (var side in new[] { 300, 640, 1280 })
        {
            // The cover is built outside the lambda, so only SetArtwork is timed and the same
            // image is set on every run.
            var art = BigCover(side);
            Step($"island: a new cover {side}x{side} (SetArtwork, open player)", () => cold.SetArtwork(art), 5);
        }
        // Each call increments n; the title takes the old value and the artist the new one, so the
        // first call gives Title(0), "Artist 1" and 3 + 1 % 5 = 4 minutes, or 240 seconds.
        var n = 0;
        void NewSong() => cold.SetTrack(new Track("Demo", $"{Title(n++)}", $"Artist {n}", true, 0, TimeSpan.FromMinutes(3 + n % 5).TotalSeconds, "", "Album"));
        Step("island: a new song (SetTrack, open player: the layer drawn again)", NewSong, 10);
        Step("island: the second's tick (UpdateProgress)", () => cold.UpdateProgress(), 50);
        // Builds the song with Playing flipped; song itself never changes, so every run passes the
        // same flipped state.
        Step("island: play/pause (SetTrack, same song)", () => cold.SetTrack(new Track(song.App, song.Title, song.Artist, !song.Playing, song.Position, song.Duration, song.ArtworkKey, song.Album)), 10);
        Step("island: closed -> open (ModeChanged, the player's layer built)", () => cold.ModeChanged(IslandMode.Player, false), 10);
        Step("island: closed -> peek", () => cold.ModeChanged(IslandMode.Peek, false), 10);
        // Returns the view to Device mode after the peek step, so the audio steps that follow run
        // in that mode.
        cold.ModeChanged(IslandMode.Device, false);
        Step("island: an output or app came or went (AudioChanged)", () => cold.AudioChanged(true), 10);
        Step("island: a volume step (AudioChanged, same list)", () => cold.AudioChanged(false), 50);
        PerfCovers(g, fonts, Other);
        // decoding a cover: once to warm up, then the timed one
        foreach (var side in new[] { 640, 1280 })
        {
            var png = await BigCover(side).EncodePngAsync();
            // The first decode is a warm-up and its result is discarded; only the second is
            // reported.
            await OnThisThread(() => Decode(png));
            var (first, second) = await OnThisThread(() => Decode(png));
            Other($"cover: decoded {side}x{side} ({png.Length / 1024} KB PNG), in all", first);
            Other($"cover: decoded {side}x{side}, of it on the UI thread", second);
        }
        var settingsStore = new Needle.Settings.SettingsStore(Path.Combine(folder, "settings.json"));
        // Loads default settings without saving, so the timed Save calls below are the only writes
        // to settings.json.
        settingsStore.Replace(new Needle.Settings.NeedleSettings(), save: false);
        Other("settings: Save() (settings.json)", Ms(() => settingsStore.Save(), 10));
        var logFile = Path.Combine(folder, "log.txt");
        // Every run opens, appends and closes the file, so log.txt gets 101 lines: one warm-up run
        // plus 100 timed runs.
        Other("log: one line (open, append, close, as Log.Write)", Ms(() => { var w = new StreamWriter(logFile, append: true); try { w.WriteLine("30/05/2026 12:34:56 Started in the background"); } finally { w.Close(); } }, 100));
        var mixerState = new MixerState(stateCold.Outputs, "a", 0.5, false, stateCold.PickerApps, true, 0.6);
        var stateMessage = new Needle.Ipc.UiMessage { Type = "state", Settings = new Needle.Settings.NeedleSettings(), Track = new Needle.Ipc.TrackState(song, 42, 0, song.ArtworkKey), Mixer = mixerState };
        Other("ui: the state message as a line, no cover", Ms(() => stateMessage.ToLine(), 50));
        var coverBytes = await BigCover(640).EncodePngAsync();
        // Attaching the cover between the two timings shows what the artwork adds to the same
        // message.
        stateMessage.Artwork = coverBytes;
        Other($"ui: the state message as a line, with a {coverBytes.Length / 1024} KB cover", Ms(() => stateMessage.ToLine(), 10));
        // Times a second Graphics with its own compositor, then its fonts; both are disposed at
        // the end of their using blocks.
        var t = System.Diagnostics.Stopwatch.GetTimestamp();
        using (var graphics = new Graphics(new Windows.UI.Composition.Compositor()))
        {
            Other("startup: the graphics (Direct3D, Direct2D, the compositor's device)", System.Diagnostics.Stopwatch.GetElapsedTime(t).TotalMilliseconds);
            t = System.Diagnostics.Stopwatch.GetTimestamp();
            using (var startupFonts = new Fonts(graphics.DWrite))
            {
                Other("startup: the fonts", System.Diagnostics.Stopwatch.GetElapsedTime(t).TotalMilliseconds);
            }
        }
        t = System.Diagnostics.Stopwatch.GetTimestamp();
        // These three lookups are timed once together, with no warm-up run.
        Needle.Platform.LicenceStores.SystemUuid();
        Needle.Platform.LicenceStores.MachineGuid();
        Needle.Platform.LicenceStores.Places();
        Other("startup: the licence's places (firmware UUID, MachineGuid, the three stores)", System.Diagnostics.Stopwatch.GetElapsedTime(t).TotalMilliseconds);
        Other("windows: LoginItem.IsOn (the registry, every state message)", Ms(() => Needle.Platform.LoginItem.IsOn(), 50));
        Other("windows: Monitors.FullScreenInFront", Ms(() => Needle.Platform.Monitors.FullScreenInFront(), 50));
        var scan = new Needle.Platform.Taskbar.TaskbarScan();
        Other("taskbar: one look at every window (TaskbarScan.Look, per burst)", Ms(() => scan.Look(), 20));
        Other("windows: a browser's icon (AppIcons.ForBrowser, once per browser)", Ms(() => Needle.Platform.AppIcons.ForBrowser("Chrome", 64), 3));
        var start = System.Diagnostics.Stopwatch.GetTimestamp();
        IAudioOutputs? outputs = null;
        try
        {
            // If building the outputs throws, the message is printed, outputs stays null and the
            // count is reported as 0.
            outputs = new Needle.Platform.Audio.CoreAudioOutputs();
        }
        catch (Exception ex)
        {
            Console.WriteLine("outputs: " + ex.Message);
        }
        Other($"startup: Core Audio's outputs read ({outputs?.Outputs.Count ?? 0})", System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds);
        start = System.Diagnostics.Stopwatch.GetTimestamp();
        Needle.Platform.Audio.CoreAudioMixer? mixer = null;
        try
        {
            mixer = new Needle.Platform.Audio.CoreAudioMixer();
        }
        catch (Exception ex)
        {
            Console.WriteLine("mixer: " + ex.Message);
        }
        // start is not reset here, so the next figure includes construction plus up to five
        // seconds of waiting for the mixer to be ready.
        Other("startup: the mixer made, on the UI thread (its read goes on elsewhere)", System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds);
        mixer?.WaitReady(TimeSpan.FromSeconds(5));
        Other($"startup: the mixer's apps read ({mixer?.Apps.Count ?? 0}), in all", System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds);
        // Peaks are timed only when the mixer was created.
        if (mixer != null)
            Other("mixer: the peaks (every 33 ms while a mixer shows)", Ms(() => mixer.ReadPeaks(), 30));
        mixer?.Dispose();
        (outputs as IDisposable)?.Dispose();
        start = System.Diagnostics.Stopwatch.GetTimestamp();
        var manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        Other("startup: the media sessions' manager (RequestAsync)", System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds);
        var sessions = manager.GetSessions();
        // The count comes from the first GetSessions call, but each timed run lists the sessions
        // again and reads playback info for every one.
        Other($"music: one look at every session, as MediaSessionSource.Rebuild ({sessions.Count})", Ms(() => { foreach (var session in manager.GetSessions()) session.GetPlaybackInfo(); }, 20));
        PerfStops(g, line => report.AppendLine(line));
        // Overwrites any existing perf.txt with the full report.
        File.WriteAllText(Path.Combine(folder, "perf.txt"), report.ToString());
        Console.WriteLine($"wrote {Path.Combine(folder, "perf.txt")}");
    }

    /// <summary>
    /// Decodes image bytes into BGRA pixels in which every pixel takes four bytes, so a 640x640
    /// cover yields 1,638,400 bytes. Without w and h, the image keeps its oriented size.
    /// </summary>
    private static async Task<(byte[] Pixels, int Width, int Height)> Decode(byte[] bytes, uint? w = null, uint? h = null)
    {
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer());
        // Writing leaves the stream's position at the end, so it is moved back to the start before
        // the decoder reads it.
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var transform = new BitmapTransform
        {
            ScaledWidth = w ?? decoder.OrientedPixelWidth,
            ScaledHeight = h ?? decoder.OrientedPixelHeight,
            InterpolationMode = BitmapInterpolationMode.Cubic,
        };
        // Alpha is ignored, EXIF orientation is applied and colours are managed to sRGB, so the
        // pixels match the oriented width and height set in the transform.
        var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
        // Returns the detached buffer together with the transform's width and height, which are
        // the dimensions the pixels were produced at.
        return (pixels.DetachPixelData(), (int)transform.ScaledWidth, (int)transform.ScaledHeight);
    }
}
