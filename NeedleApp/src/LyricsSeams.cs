using Windows.System;
using Needle.App;
using Needle.Desktop;
using Needle.Diagnostics;
using Needle.Live;
using Needle.Lock;
using Needle.Lyrics;
using Needle.Rendering;
using Needle.Rendering.Lyrics;
using Needle.Settings;

namespace Needle.App;

/// Seams between the lyrics host and its hosts: snapshot to its plain shape, hop
/// onto UI, and the look split in one place.
internal static class LyricsSeams {
    /// <summary>
    /// Status crosses by enum name, so every LyricsHost status must have a SceneLyricsStatus member
    /// of the same name or Enum.Parse throws.
    /// </summary>
    public static SceneLyrics Scene(LyricsHost.Snapshot s) => new(
        Enum.Parse<SceneLyricsStatus>(s.Status.ToString()),
        [.. s.Lines.Select(l => new SceneLyricLine(l.Id, l.Time, l.Text))]);

    /// <summary>
    /// Already on the queue's thread the action runs at once and inline; otherwise it is queued,
    /// and if TryEnqueue refuses, the action is dropped without notice.
    /// </summary>
    public static void OnUi(DispatcherQueue queue, string what, Action run) {
        if (queue.HasThreadAccess) Guard.Run(what, run);
        else queue.TryEnqueue(() => Guard.Run(what, run));
    }

    /// <summary>
    /// True only when the effective backdrop is Frosted; an explicit style overrides the one read
    /// from settings.
    /// </summary>
    public static bool LiveBehind(NeedleSettings s,
        Lyrics.LyricsStyle? style = null)
        => LyricsLook.Effective(style ?? LyricsLook.Style(s.LyricsStyle),
               LyricsLook.Backdrop(s.LyricsBackdrop))
           == LyricsBackdrop.Live;

    public static Lyrics.LyricsStyle Drawn(NeedleSettings s, string licence)
        => LyricsLook.Drawn(LyricsLook.Style(s.LyricsStyle), licence);

    /// Frosted words keep their glass only over a live scene, taking its film;
    /// with nothing live under them they fall back to no backdrop.
    public static LyricsScene Backed(LyricsScene scene, NeedleSettings s,
        LiveSceneKind? under) {
        // Only Frosted depends on what lies beneath; every other backdrop passes through
        // unchanged.
        if (scene.Backdrop != LyricsBackdrop.Live) return scene;
        // With no live scene the inks are recomputed for Off too, since inks chosen for frosted
        // glass would sit on the bare wallpaper.
        if (under is not { } k)
            return scene with {
                Backdrop = LyricsBackdrop.Black, CoverInWords = false,
                Inks = WordInks.Current(LyricsScene.Palette(scene.Artwork),
                    s.LyricsInk, LyricsBackdrop.Black)
            };
        return scene with { LiveFilm = (float)LiveCatalog.LyricsFilm(k) };
    }
}
