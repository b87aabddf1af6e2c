using Windows.UI.Composition;
using Windows.System;
using Needle.App;
using Needle.Desktop;
using Needle.Diagnostics;
using Needle.Live;
using Needle.Lyrics;
using Needle.Media;
using Needle.Platform;
using Needle.Rendering;
using Needle.Rendering.Lyrics;
using Needle.Settings;

namespace Needle.App;

/// A show's words on a wallpaper behind the desktop: the same frame engine as the lock screen, its composition brush handed to the board as words.
internal sealed class DesktopLyricsWords : IDesktopWords, IDisposable {
    private readonly LyricsHost lyrics;
    private readonly Func<NeedleSettings> settings;
    private readonly Func<string> licence;
    private readonly LyricsListening listening;
    private readonly Fonts fonts;
    private readonly SpriteVisual root;
    private readonly Compositor compositor;
    private readonly DispatcherQueue? queue;
    private volatile LyricsStage? stage;
    private int rebuilds;
    private bool shown;
    private bool disposed;
    /// <summary>
    /// Read and written only on the queue's thread.
    /// </summary>
    private bool making;  // an off-UI make in flight, so one lost device can't start two
    private volatile Artwork? art;
    private int pixelWidth = 1, pixelHeight = 1;

    /// The show the words belong to, captured at SetTrack: the painter's thread and a draw's reading meet on this, not on the track or the clock they were anchored on.
    private sealed record Anchor(Track? Track, double Position, DateTimeOffset At);
    /// <summary>
    /// The record is replaced whole, never changed in place, so a reader taking it once sees a
    /// matched track, position and time.
    /// </summary>
    private volatile Anchor anchor = new(null, 0, DateTimeOffset.Now);

    public DesktopLyricsWords(Graphics graphics, Fonts fonts, LyricsHost lyrics,
        Func<NeedleSettings> settings, Func<string> licence, Func<LiveLevels>? levels = null) {
        this.lyrics = lyrics;
        this.settings = settings;
        this.licence = licence;
        listening = new LyricsListening("lyrics waveform (desktop)", levels);
        this.fonts = fonts;
        compositor = graphics.Compositor;
        // the stage is made on this thread's queue when it has one
        queue = DispatcherQueue.GetForCurrentThread();
        root = compositor.CreateSpriteVisual();
        MakeStage();
        lyrics.Changed += Poke;
    }

    /// Make the stage: at once when there is no queue, else on the queue's thread; the painter meanwhile has no stage and draws none.
    private void MakeStage() {
        if (queue is null) {
            // With no queue the stage is made synchronously; a null result leaves the root
            // brushless.
            Show(LyricsStage.TryCreate(Frame, pixelWidth, pixelHeight, fonts, shown));
            return;
        }
        making = true;
        LyricsStage.CreateOn(queue, Frame, pixelWidth, pixelHeight, fonts, shown, made =>
            Guard.Run("desktop lyrics: the stage", () => {
                making = false;
                // Disposal can land while the make is in flight; the late stage is released rather
                // than installed.
                if (disposed) { if (made is not null) LyricsStage.Release(made); return; }
                Show(made);
            }));
    }

    /// Install a finished stage: hand the root its fresh brush, or none when no words can draw and the wallpaper behind shows empty.
    private void Show(LyricsStage? made) {
        stage = made;
        if (made is null) { root.Brush = null; return; }
        // the stage decides every draw; the visual just holds its brush
        made.Visible = shown;
        made.Resize(pixelWidth, pixelHeight);
        // Device loss may be raised on any thread; the remake goes back to the queue, and with no
        // queue it never happens.
        made.DeviceLost += () => queue?.TryEnqueue(() =>
            Guard.Run("desktop lyrics: device lost", () => Remake(made)));
        root.Brush = made.Brush(compositor);
    }

    /// The graphics device went away under this stage: drop it and make one afresh, giving up after three rebuilds.
    private void Remake(LyricsStage lostOne) {
        // A stale notice for a stage already replaced or disposed is ignored, so one loss triggers
        // one rebuild.
        if (disposed || !ReferenceEquals(stage, lostOne)) return;
        stage = null;
        root.Brush = null;
        LyricsStage.Release(lostOne);
        // The fourth loss stops rebuilding for good; the counter never resets.
        if (++rebuilds > 3) {
            Log.Warn("desktop words: the graphics device keeps getting lost; no words until Needle restarts");
            return;
        }
        // When a make is already running, its result will install a fresh stage anyway.
        if (!making) MakeStage();
    }

    public object Root => root;

    public void Resize(double width, double height) {
        // Sizes are clamped to at least 1 so neither the visual nor the stage ever gets a zero or
        // negative size.
        root.Size = new(MathF.Max((float)width, 1f), MathF.Max((float)height, 1f));
        double scale = Monitors.Primary().Scale;
        // Pixels come from the primary monitor's scale, e.g. 1920 wide at 1.5 is 2880.
        pixelWidth = (int)Math.Round(Math.Max(width, 1) * scale);
        pixelHeight = (int)Math.Round(Math.Max(height, 1) * scale);
        stage?.Resize(pixelWidth, pixelHeight);
    }

    public void SetTrack(Track? track, Func<DateTimeOffset, double> positionAt) {
        var now = DateTimeOffset.Now;
        // The position is sampled once, now; later frames extrapolate from it, e.g. anchored at 30
        // s and read 2 s later while playing gives 32.15 s.
        anchor = new(track, track == null ? 0 : positionAt(now), now);
        Poke();
    }

    public void SetArtwork(object? artwork) { art = artwork as Artwork; Poke(); }

    public void SetShown(bool shown) { this.shown = shown; if (stage is not null) stage.Visible = shown; listening.Shown(shown); }

    /// The live scene under the words, when any is chosen; only a change redraws them.
    private volatile int liveUnder = -1;
    public LiveSceneKind? LiveUnder {
        get => liveUnder < 0 ? null : (LiveSceneKind)liveUnder;
        set {
            int next = value is { } k ? (int)k : -1;
            // Stored as an int with -1 for none so the volatile field can hold it; setting the
            // same value pokes nothing.
            if (liveUnder == next) return;
            liveUnder = next;
            Poke();
        }
    }

    /// <summary>
    /// A stage disposed between the read and the call may throw; the poke is dropped.
    /// </summary>
    private void Poke() { try { stage?.Poke(); } catch (ObjectDisposedException) { /* being replaced */ } }

    private LyricsScene Scene(DateTimeOffset now) => Scene(now, anchor, lyrics.Current);

    /// One frame's scene, off the show the words were anchored to rather than whatever is playing by the time the engine reads.
    private LyricsScene Scene(DateTimeOffset now, Anchor a, LyricsHost.Snapshot snap) {
        var (track, anchored, anchoredAt) = a;
        // the clock runs only while playing: paused, the words stop on the frame they showed rather than silently drifting on
        bool playing = track?.Playing ?? false;
        // The 0.15 s lead is added only when there is a track, so with none the position stays 0.
        double position = anchored + (playing ? (now - anchoredAt).TotalSeconds : 0) + (track != null ? 0.15 : 0);
        LyricsStatus status = track == null ? LyricsStatus.None : snap.Status;
        var set = settings();
        return LyricsSeams.Backed(
            LyricsScene.From(set, snap.Words, position, art,
                time: 0, centre: 0.5, style: DesktopStyle(LyricsSeams.Drawn(set, licence())), status: status),
            set, LiveUnder);
    }

    public static LyricsStyle DesktopStyle(LyricsStyle picked) => picked;

    private LyricsFrame? Frame() {
        var a = anchor;
        LyricsHost.Snapshot snap = lyrics.Current;
        string wanted = LyricsFeed.KeyOf(a.Track);
        // Keys are compared against the anchored track, not the host's current one.
        if (snap.Key != wanted) return null;    // not our show's words yet, draw nothing rather than stale ones
        bool playing = a.Track?.Playing ?? false;
        var scene = Scene(DateTimeOffset.Now, a, snap);
        return new(listening.With(scene, playing), playing);
    }

    /// A picture of where the words are now, for the preview only.
    public Task<byte[]> RenderAsync(int pixelWidth, int pixelHeight, double scale) {
        using var engine = new LyricsEngine(fonts);
        using var view = new LyricsViewState();
        // The preview's view is settled at once, so the picture shows words at rest rather than
        // mid-transition.
        view.Settle();
        return Task.FromResult(
            engine.Picture(LyricsSeams.Backed(Scene(DateTimeOffset.Now), settings(), null), view,
                                pixelWidth, pixelHeight));
    }

    public void Dispose() {
        disposed = true;
        shown = false;
        lyrics.Changed -= Poke;
        stage?.Dispose();
        stage = null;
        listening.Shown(false);
    }
}
