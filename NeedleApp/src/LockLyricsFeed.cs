using Windows.System;
using Needle.Diagnostics;
using Needle.Live;
using Needle.Lock;
using Needle.Lyrics;
using Needle.Rendering;
using Needle.Rendering.Lyrics;
using Needle.Settings;

namespace Needle.App;

/// The lock screen's view of the lyrics host: status and lines in lock shapes, the drawn look from settings, and frames only for the song the lock shows; the media position, not a live clock, places the words.
internal sealed class LockLyricsFeed : ILockLyrics {
    /// <summary>
    /// Settings and licence are read through delegates on every use, so a change shows on the next
    /// frame with nothing cached.
    /// </summary>
    private readonly Func<NeedleSettings> settings;
    private readonly Func<string> licence;
    private readonly LyricsListening listening;
    public string Song { get; set; } = "";

    public LockLyricsFeed(LyricsHost lyrics, DispatcherQueue queue,
        Func<NeedleSettings> settings, Func<string> licence,
        Func<LiveLevels>? levels = null) {
        this.settings = settings;
        this.licence = licence;
        // The listening is told when the words are shown or hidden; WordsSeen and Quiet drive it.
        listening = new LyricsListening("lyrics waveform (needle lock)", levels);
        Host = lyrics;
        // The host may raise Changed off the UI thread; this subscriber is only ever invoked on
        // the queue.
        lyrics.Changed += () => LyricsSeams.OnUi(queue,
            "needle lock: lyrics", () => Changed?.Invoke());
    }

    private LyricsHost Host { get; }

    /// <summary>
    /// Parsed by name, so LockLyricsStatus has to mirror LyricsHost's status names.
    /// </summary>
    public LockLyricsStatus Status => Enum.Parse<LockLyricsStatus>(Host.Current.Status.ToString());

    private LyricsHost.Snapshot seen;
    private IReadOnlyList<LockLyricLine> lines = [];
    public IReadOnlyList<LockLyricLine> Lines {
        get {
            LyricsHost.Snapshot now = Host.Current;
            // Snapshots are compared by reference: a new snapshot object rebuilds the list, and
            // repeat reads of the same one reuse it.
            if (!ReferenceEquals(now, seen)) {
                seen = now;
                lines = [.. now.Lines.Select(l => new LockLyricLine(l.Id, l.Time, l.Text))];
            }
            return lines;
        }
    }

    private LyricsStyle Style => LyricsSeams.Drawn(settings(), licence());
    public void Retell() => Changed?.Invoke();

    public bool WordStyle => Style != LyricsStyle.Lines;

    public bool WhiteBackdrop =>
        LyricsLook.Effective(Style, LyricsLook.Backdrop(settings().LyricsBackdrop))
        == LyricsBackdrop.White;

    public bool OpenOnLock => settings().LyricsOpenOnLock;

    public bool KeepScreenOn => settings().LyricsKeepScreenOn;

    public event Action? Changed;

    public LyricsFrame? Frame(double position, bool playing, Artwork? art) {
        LyricsHost.Snapshot snap = Host.Current;
        // A snapshot keyed to another song yields no frame, so lyrics from the previous track
        // never flash on the lock.
        if (snap.Key != Song) return null;
        // The 0.15 s lead places the words slightly ahead of the reported position; the desktop
        // adds the same lead.
        LyricsScene scene = LyricsScene.From(settings(), snap.Words, position + 0.15,
            art, time: 0, centre: 0.5, style: Style, status: snap.Status);
        return new(listening.With(scene, playing), playing);
    }

    /// The interface can come up twice on Lock (its hosted control and the window's borrow of it), so the first showing seats the words and only their last hiding lets them go.
    private readonly HashSet<object> seers = [];
    /// <summary>
    /// The set counts each viewer once, so a repeated show from the same viewer, or a hide from one
    /// never seen, cannot throw the count off.
    /// </summary>
    public void WordsSeen(object who, bool seen) {
        lock (seers) {
            if (seen) seers.Add(who); else seers.Remove(who);
            listening.Shown(seers.Count > 0);
        }
    }

    /// <summary>
    /// Forgets every viewer at once, whatever showings are outstanding.
    /// </summary>
    public void Quiet() { lock (seers) { seers.Clear(); listening.Shown(false); } }
}
