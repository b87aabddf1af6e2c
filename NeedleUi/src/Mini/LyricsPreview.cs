using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Needle.Diagnostics;
using Needle.Ipc;
using Needle.Live;
using Needle.Lyrics;
using Needle.Media;
using Needle.Rendering;
using Needle.Rendering.Lyrics;
using Needle.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Needle.Ui.Mini;

// The lyrics as drawn behind the mini player, for the settings page: the playing track's lyrics
// when there are any, otherwise a demo.
public sealed partial class LyricsPreview : Grid
{
    /// <summary>
    /// The COM interface id used to reach the panel's native side, which takes the swap chain.
    /// </summary>
    private static readonly Guid SwapChainPanelNative = new("63aad0b8-7c24-40ff-85a8-640d944cc325");

    private readonly SwapChainPanel panel = new();

    // The live scene behind the lyrics: its still, with the looping film fading in over it.
    private readonly Grid scene = new() { IsHitTestVisible = false, CornerRadius = new(14), Visibility = Visibility.Collapsed };
    private readonly Border sceneStill = new() { CornerRadius = new(14) };
    private readonly Grid sceneLoop = new() { CornerRadius = new(14), Opacity = 0, OpacityTransition = new() { Duration = TimeSpan.FromSeconds(0.25) } };
    private readonly LoopPlayer scenePlayer;
    private LiveSceneKind? sceneFor;
    private string? sceneMp4;

    // The look the user picked, as far as their entitlement draws it.
    private static LyricsStyle StyleShown(NeedleSettings settings) => LyricsLook.Drawn(LyricsLook.Style(settings.LyricsStyle), App.EntitledStatus());

    // What the panel needs to draw a frame, swapped whole so the render thread reads a consistent set.
    private sealed record Live(NeedleSettings Settings, TrackState? Track, IReadOnlyList<LyricWord> Words, Artwork? Art, float Film, LyricsStyle Style);

    /// <summary>
    /// Replaced whole on the UI thread and read once per frame on the render thread, so a frame
    /// never mixes fields from two updates.
    /// </summary>
    private volatile Live live;

    private Artwork? boundArt;
    private string artFor = "";

    private LyricsStage? stage;
    private bool making;
    private int rebuilds;

    // The track whose lyrics were read, and whether a read is under way or found anything.
    private string lyricsFor = "";
    private bool lyricsReading;
    private bool lyricsKept;
    private long lyricsLookedAt;

    private bool shown = true;

    public LyricsPreview(NeedleSettings settings)
    {
        LyricsStyle shown = StyleShown(settings);
        live = new(settings, null, System.Array.Empty<LyricWord>(), null, 0.32f, shown);
        scenePlayer = new(DispatcherQueue, "lyrics preview");
        scene.Children.Add(sceneStill);
        scene.Children.Add(sceneLoop);
        Children.Add(scene);
        Children.Add(panel);
        panel.Loaded += (_, _) => Start();
        panel.Unloaded += (_, _) => Stop();
        Loaded += (_, _) => PlayScene(LoopPlayer.Soon);
        Unloaded += (_, _) => StopScene();
        Scene(settings, shown);

        panel.SizeChanged += (_, _) => Resize();
        panel.CompositionScaleChanged += (_, _) => Resize();
    }

    // Called when the settings or the playing track change.
    public void Update(NeedleSettings settings)
    {
        UiMessage state = App.State;
        LyricsStyle style = StyleShown(settings);
        // Each change builds a new record with `with` rather than mutating the old one, which
        // keeps the render thread's snapshot intact.
        live = live with { Settings = settings, Track = state.Track, Style = style };
        Scene(settings, style);

        Track? track = state.Track?.Track;
        // Videos and non-music items get an empty key, so no lyrics are read for them. Title and
        // artist are joined with "|".
        string key = track is null || track.Video || track.NotMusic ? "" : track.Title + "|" + track.Artist;
        if (key != lyricsFor)
        {
            lyricsFor = key;
            lyricsKept = false;
            // Old words are cleared at once so the previous track's lyrics never show against the
            // new one.
            live = live with { Words = System.Array.Empty<LyricWord>() };
            if (track is not null && key.Length > 0)
                _ = LoadLyrics(track.Title, track.Artist, key);
        }
        else if (track is not null && key.Length > 0 && !lyricsKept && !lyricsReading && Environment.TickCount64 - lyricsLookedAt > 2000)
        {
            _ = LoadLyrics(track.Title, track.Artist, key);
        }

        string artKey = state.Track?.ArtworkKey ?? "";
        if (artKey != artFor)
        {
            artFor = artKey;
            // Artwork is cleared until the new decode lands; a decode that finishes late for an
            // older key is dropped in LoadArt.
            live = live with { Art = null };
            byte[]? bytes = state.Artwork;
            if (bytes is not null && artKey.Length > 0)
                _ = LoadArt(bytes, artKey);
        }

        stage?.Poke();
    }

    // Hidden while another tab is up: the stage stops drawing and the film stops.
    public void Seen(bool on)
    {
        shown = on;
        if (stage is not null)
            stage.Visible = on;
        PlayScene(LoopPlayer.Soon);
    }

    // Only the live backdrop draws a scene behind the lyrics; whether the file is there is decided where it is
    // looked for, so a missing scene costs no extra rule here.
    private static LiveSceneKind? SceneWanted(NeedleSettings settings, LyricsStyle style) => LyricsLook.Effective(style, LyricsLook.Backdrop(settings.LyricsBackdrop)) is LyricsBackdrop.Live
        ? LiveCatalog.Drawn(LiveCatalog.Parse(settings.LyricsLiveScene), App.EntitledStatus())
        : null;

    private static string ScenePreview(LiveSceneKind kind, string ext) => Path.Combine(AppContext.BaseDirectory, "Assets", "Live", "Previews", LiveCatalog.Raw(kind) + "." + ext);

    private void Scene(NeedleSettings settings, LyricsStyle style)
    {
        LiveSceneKind? wanted = SceneWanted(settings, style);
        bool changed = wanted != sceneFor;
        if (changed)
        {
            sceneFor = wanted;
            // 0.32 is the same film fraction the constructor starts with, used when no scene is
            // drawn.
            live = live with { Film = (float)(wanted is { } k ? LiveCatalog.LyricsFilm(k) : 0.32) };
            // A new scene starts from its still; the old film fades out and stops.
            sceneLoop.Opacity = 0;
            scenePlayer.Stop();
            // Both paths are null when there is no scene, and the File.Exists checks below treat
            // that as absent.
            string mp4 = wanted is { } k1 ? ScenePreview(k1, "mp4") : null!;
            sceneMp4 = mp4 is not null && File.Exists(mp4) ? mp4 : null;
            string still = wanted is { } k2 ? ScenePreview(k2, "jpg") : null!;
            sceneStill.Background = still is not null && File.Exists(still)
                ? new ImageBrush { ImageSource = new BitmapImage(new Uri(still)), Stretch = Stretch.UniformToFill }
                : null;
            scene.Visibility = wanted is not null ? Visibility.Visible : Visibility.Collapsed;
        }

        // A new scene waits for the pick to settle; an unchanged one comes back soon.
        PlayScene(changed ? LoopPlayer.PickSettle : LoopPlayer.Soon);
    }

    private void PlayScene(TimeSpan wait)
    {
        // Any of these conditions means the film must not play; it is released, not just hidden.
        if (sceneFor is null || !shown || !IsLoaded || MiniShell.PosedDark.HasValue)
        {
            StopScene();
            return;
        }

        string? mp4 = sceneMp4;
        if (mp4 is null) return;
        scenePlayer.Show(sceneLoop, mp4, wait, () => sceneLoop.Opacity = 1);
    }

    private void StopScene()
    {
        sceneLoop.Opacity = 0;
        scenePlayer.LetGo();
    }

    // Read off the UI thread; a load that finishes after the track changed is dropped.
    private async Task LoadLyrics(string title, string artist, string key)
    {
        lyricsReading = true;
        lyricsLookedAt = Environment.TickCount64;
        LyricsLookup.Result? found;
        try
        {
            found = await Task.Run(() => new LyricsCache(LyricsCache.DefaultFolder).Load(title, artist));
        }
        finally { lyricsReading = false; }

        // The track changed during the read, so this result belongs to another key and is dropped.
        if (key != lyricsFor) return;
        // Any result counts as kept and stops retries, but only synced lyrics replace the words.
        lyricsKept = found is not null;
        if (found is { Status: LyricsStatus.Synced })
            live = live with { Words = WordTiming.Words(found.Lines) };
        stage?.Poke();
    }

    // A decode that finishes after the artwork changed is dropped.
    private async Task LoadArt(byte[] bytes, string key)
    {
        Artwork art = await Artwork.DecodeAsync(bytes, key, 1600);
        if (key != artFor) return;
        live = live with { Art = art };
        stage?.Poke();
    }

    // The frame the panel draws: the playing track's synced lyrics when there are any, otherwise the
    // demo's words, with the scene's film fraction on top.
    private LyricsFrame? Frame()
    {
        Live l = live;
        DateTimeOffset now = DateTimeOffset.Now;
        // The track's words are shown only while it plays; a paused track falls back to the demo.
        bool actual = l.Words.Count > 0 && l.Track?.Track?.Playing == true;
        IReadOnlyList<LyricWord> words = actual ? l.Words : WordDemo.Words;
        // Extrapolates from the last reported position. For example, a position of 30 s reported
        // 2000 ms ago gives 30 + 2.0 + 0.15 = 32.15 s.
        double position = actual ? l.Track!.Position + (now.ToUnixTimeMilliseconds() - l.Track.AtUnixMs) / 1000.0 + 0.15 : WordDemo.Position(now);
        LyricsScene scene = LyricsScene.From(l.Settings, words, position, l.Art, 0, 0.5, l.Style, LyricsStatus.Synced) with { LiveFilm = l.Film };
        return new LyricsFrame(scene, true);
    }

    // The panel's size in device pixels, read fresh at each use.
    private (int Width, int Height) Pixels()
        => ((int)Math.Ceiling(panel.ActualWidth * panel.CompositionScaleX), (int)Math.Ceiling(panel.ActualHeight * panel.CompositionScaleY));

    private async void Start()
    {
        // The `making` flag keeps a second Start from creating a stage while one is still being
        // built.
        if (stage is not null || making || MiniShell.PosedDark.HasValue) return;
        (int w, int h) = Pixels();
        making = true;
        LyricsStage? made = null;
        // Before layout the panel can measure zero, so each side is at least 1 pixel.
        try { made = await Task.Run(() => LyricsStage.TryCreate(Frame, Math.Max(w, 1), Math.Max(h, 1), null, false)); }
        catch (Exception e) { Log.Error("lyrics preview", e); }
        finally { making = false; }
        if (made is null) return;

        // The panel may have unloaded, or another Start may have finished, while TryCreate ran off
        // the UI thread. The new stage is then released instead of replacing one.
        if (!panel.IsLoaded || stage is not null)
        {
            Let(made); // the panel went away while the stage was being made, or Start ran twice
            return;
        }
        stage = made;
        stage.SetScale(panel.CompositionScaleX);
        DispatcherQueue ui = DispatcherQueue;
        // A lost device rebuilds the stage on the UI thread.
        stage.DeviceLost += () => ui.TryEnqueue(() => Lost(made));
        if (!SetSwapChain(panel, stage.SwapChain))
        {
            stage = null;
            Let(made);
            return;
        }

        // Carries over a Seen(false) that arrived while the stage was still being made.
        stage.Visible = shown;
        // Applies any size or scale change that happened during creation.
        Resize();
    }

    /// <summary>
    /// Disposal runs on the thread pool and keeps the UI thread free.
    /// </summary>
    private static void Let(LyricsStage old) => Task.Run(old.Dispose);

    private void Lost(LyricsStage lostOne)
    {
        // Only the current stage's loss counts; a late report from a disposed one does nothing.
        if (stage != lostOne) return;
        Stop();
        // The count only grows here, so the fourth loss and every one after it leave the preview
        // without a stage.
        if (++rebuilds > 3) { Log.Warn("lyrics preview: the graphics device keeps getting lost; no preview"); return; }
        if (panel.IsLoaded) Start();
    }

    private void Stop()
    {
        if (stage is null) return;
        // The panel lets go of the swap chain before the stage is disposed.
        SetSwapChain(panel, 0);
        Let(stage);
        stage = null;
    }

    // The size and the dpi arrive separately and either can come first; both are re-read together.
    private void Resize()
    {
        if (stage is null) return;
        (int w, int h) = Pixels();
        stage.SetScale(panel.CompositionScaleX);
        stage.Resize(w, h);
    }
}
