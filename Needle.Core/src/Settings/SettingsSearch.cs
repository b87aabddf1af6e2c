using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Needle.Localization;

namespace Needle.Settings;

/// <summary>
/// The search palette's index over the settings UI. Two sources: (1) curated
/// <see cref="Term"/>s -- the things the user actually means ("scene" -> Desktop
/// background, "screenshot" -> AI provider), which ship as plain English; and
/// (2) every setting's own label, read through the localized strings, so typing
/// in a translation finds the setting it names. The index is built on first use.
/// </summary>
public static class SettingsSearch
{
    /// <summary>
    /// This is filled lazily by Index. The ??= is not synchronized, so first calls on two threads
    /// at once could each build an index, and the last assignment wins.
    /// </summary>
    private static global::Needle.Settings.SettingsIndex? index;

    /// <summary>
    /// The single index over every setting row, grouped by page. Built on first use.
    /// </summary>
    public static global::Needle.Settings.SettingsIndex Index =>
        index ??= new global::Needle.Settings.SettingsIndex(
            key => Localization.Strings.Get(key, null),
            Localization.Strings.Keys());

    /// <summary>
    /// Find settings that match <paramref name="query"/>.
    /// </summary>
    public static global::System.Collections.Generic.IReadOnlyList<global::Needle.Settings.SettingsSearch.Hit> Find(
        string query) =>
        Index.Find(query);

    /// <summary>
    /// Collapse a string to a canonical comparison form: strip accents, lower-case, and treat
    /// punctuation as word boundaries. Hyphens and slashes are word separators rather than part
    /// of a word, so "show on" matches "show-on".
    /// </summary>
    public static string Normalize(string s)
    {
        // The capacity is only a hint. FormD output can be longer than the input, and the builder
        // grows as needed.
        var sb = new StringBuilder(s.Length);
        // FormD decomposes a precomposed letter into its base letter plus combining marks, so "é"
        // becomes "e" followed by a mark. The mark check below then drops the mark and keeps the
        // letter. Without this step accented text would never equal its plain spelling.
        string form = s.Normalize(NormalizationForm.FormD);
        for (int i = 0; i < form.Length; i++)
        {
            char c = form[i];
            // Every combining-mark category is skipped, not just non-spacing accents. This keeps
            // spacing and enclosing marks in scripts that use them out of the comparison form.
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) is
                global::System.Globalization.UnicodeCategory.NonSpacingMark or
                global::System.Globalization.UnicodeCategory.SpacingCombiningMark or
                global::System.Globalization.UnicodeCategory.EnclosingMark)
                continue;                                        // strip accents and other combining marks

            // Straight and curly apostrophes are dropped without leaving a gap, so a contraction
            // stays one word. Any other non-letter would split it into two words, and then "don't"
            // would no longer match "dont".
            if (c == '\'' || c == '‘' || c == '’')
                continue;                                       // contractions run together: "don't" == "dont"

            // Any other character becomes a single space, and only after a word has started. Runs
            // of punctuation or whitespace collapse into one space, and nothing leading survives.
            // For example, "  Show-On / Main!" becomes "show on main".
            if (char.IsLetterOrDigit(c))
                sb.Append(char.ToLowerInvariant(c));
            else if (sb.Length > 0 && sb[sb.Length - 1] != ' ')
                sb.Append(' ');
        }

        // Only a trailing space can remain, because the loop never adds a leading or a doubled
        // one. Input with no letters or digits returns an empty string.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Whether a setting is a checkable row rather than narrative text. Checked by the key's tail
    /// and the text's own shape, so translated labels are caught exactly like English ones: prose
    /// ends in punctuation or holds template braces, a label is short.
    /// </summary>
    public static bool IsLabel(string key, string text)
    {
        // When the key has no dot, LastIndexOf returns -1, so the whole key becomes the tail. With
        // "Mini.Lock.Detail" the tail is "Detail".
        var tail = key.Substring(key.LastIndexOf('.') + 1);
        // Key-based exclusions are checked before the text, so a short translated detail line is
        // still treated as narrative. Matching on "About." also excludes every row under an about
        // section, whatever its tail is.
        if (tail.EndsWith("Detail", StringComparison.Ordinal) || tail.EndsWith("Caption", StringComparison.Ordinal) ||
            tail.EndsWith("About", StringComparison.Ordinal) || key.Contains("About.", StringComparison.Ordinal))
            return false;                                       // every detail / caption / about row is narrative

        var t = text.Trim();
        // Length is counted in UTF-16 code units, so characters outside the BMP count as two
        // toward the limit.
        int n = t.Length;
        // The 40-character limit and the ending checks apply to the trimmed text. An empty or
        // whitespace-only string is never a label. Braces mark template placeholders, and both the
        // single ellipsis character and three dots mark trailing prose.
        return n > 0 && n <= 40 && !t.Contains('{') && !t.EndsWith('.') && !t.EndsWith('…') && !t.EndsWith("...", StringComparison.Ordinal);
    }

    /// <summary>
    /// The pages, in page order, each with the row-key prefixes that belong
    /// to it and the curated <see cref="Term"/>s that lead to it.
    /// </summary>
    public static readonly global::Needle.Settings.SettingsSearch.Place[] Places =
    [
        new("Home", "Mini.Page.Home",
            [],
            [
                new("music song track player playing play pause next previous skip cover artwork progress"),
            ]),

        new("Island", "Mini.Page.Island",
            ["Mini.Island.", "Mini.Shape.", "Mini.Glass.", "Mini.Look.", "Mini.Big", "Mini.Compact"],
            [
                // the dynamic-island window
                new("notch dynamic capsule pill top", "Mini.Island.Switch"),
                new("size small large calendar files", "Mini.Island.Size"),
                new("hardware monitor cpu gpu ram memory disk network usage temperature stats", "Mini.Island.Size"),
                new("mirror camera webcam selfie", "Mini.Island.Size"),
                new("tasks todo to-do reminders checklist", "Mini.Island.Size"),
                new("weather forecast temperature rain sun city location", "Mini.Island.Weather"),
                new("timer countdown stopwatch alarm", "Mini.Island.Timer"),
                new("notes note memo", "Mini.Island.Notes"),
                new("videos youtube browser chrome edge firefox netflix twitch", "Mini.Island.BrowserVideos"),
                new("volume brightness levels osd", "Mini.Island.Levels"),
                new("battery charging power plug", "Mini.Island.Charging"),
                new("fullscreen games gaming", "Mini.Island.FullScreen"),
                new("monitor screen display mouse pointer cursor", "Mini.Island.Monitor"),
                new("scale zoom bigger smaller", "Mini.Island.Scale"),
                new("look glass black transparent tint see-through", "Mini.Island.Look"),
                new("headphones earbuds airpods bluetooth moments"),
            ]),

        new("LockScreen", "Mini.Page.LockScreen",
            ["Mini.LockScreen.", "Mini.Lock."],
            [
                new("lockscreen locked"),
                new("needle lock shortcut hotkey win+l", "Mini.Lock.NeedleLock"),
                new("gestures gesture click tap swipe double tips lyrics", "Mini.Lock.Tips"),
                new("vinyl record turntable", "Mini.Lock.Record"),
                new("card player", "Mini.Lock.Player"),
                new("bigger smaller larger see-through transparent opacity size", "Mini.Lock.Player"),
                new("glass liquid frosted blur", "Mini.Lock.Glass"),
                new("sounds click", "Mini.Lock.Sounds"),
                new("idle away inactive", "Mini.Lock.Idle"),
                new("spotlight windows picture", "Mini.Lock.WindowsPicture"),
                new("background wallpaper photo image source cover desktop", "Mini.Lock.Background"),
                new("blur blurred sharp soft", "Mini.Lock.Blur"),
                new("live scene animated moving aurora", "Mini.Lock.Source.live"),
                new("gallery choose", "Mini.Lock.Picture"),
                new("clock time date font fonts weekday day aa", "Mini.Lock.Clock"),
            ]),

        new("Desktop", "Mini.Page.Desktop",
            ["Mini.Desktop.", "Mini.DesktopStyle.", "Mini.Clock.", "Mini.ClockStyle.",
            "Mini.DesktopPlayer.", "Taskbar."],
            [
                new("scene turntable vinyl record aura sleeve wallpaper", "Mini.Desktop.Switch"),
                new("live animated moving background always idle silence", "Mini.Desktop.LiveAlways"),
                new("clock time date seconds widget", "Mini.Clock.Switch"),
                new("position place move where center centre middle top bottom drag arrange anywhere", "Mini.Clock.Position"),
                new("match wallpaper colour color adapt auto automatic contrast", "Mini.Clock.Color"),
                new("player music song controls playback play pause next previous buttons", "Mini.DesktopPlayer.Switch"),
                new("desktop player", "Mini.DesktopPlayer.Switch"),
                new("under below beneath clock", "Mini.DesktopPlayer.UnderClock"),
                new("taskbar task bar transparent translucent translucenttb blur acrylic", "Taskbar.Switch"),
                new("maximized maximised window start search", "Taskbar.When"),
            ]),

        new("WallpaperEffects", "Mini.Page.WallpaperEffects",
            ["Mini.WallpaperFx."],
            [
                new("parallax mouse pointer move moving motion depth 3d tilt wallpaper engine live", "Mini.WallpaperFx.Parallax"),
                new("weather rain raining snow snowing sleet storm thunder drops falling", "Mini.WallpaperFx.Weather"),
                new("span stretch across dual two monitors displays screens one picture panorama", "Mini.WallpaperFx.Span"),
                new("show on which second left right main only", "Mini.WallpaperFx.ShowOn"),
            ]),

        new("Lyrics", "Mini.Page.Lyrics",
            ["Mini.Lyrics."],
            [
                new("karaoke words song text"),
                new("styles lines big words stars lens terminal", "Mini.Lyrics.Style"),
                new("colour color ink", "Mini.Lyrics.TextColor"),
                new("background backdrop cover aura", "Mini.Lyrics.Background"),
                new("lock locked", "Mini.Lyrics.OpenOnLock"),
                new("awake sleep screen", "Mini.Lyrics.KeepScreenOn"),
            ]),

        new("Sound", "Mini.Page.Sound",
            ["Mixer."],
            [
                new("mixer volume audio loud quiet per-app eartrumpet"),
                new("speakers headphones output device", "Mixer.Output"),
                new("apps applications programs", "Mixer.Apps"),
            ]),

        new("BeatGlow", "Mini.Page.BeatGlow",
            ["Mini.BeatGlow.", "Mini.GlowStyle.", "Mini.GlowMotion."],
            [
                new("glow edges edge light rim border pulse ambient ambilight"),
                new("colours colors", "Mini.BeatGlow.Colors"),
                new("lock", "Mini.BeatGlow.OnLock"),
            ]),

        new("Keys", "Mini.Page.Keys",
            ["Mini.Keys."],
            [
                new("keyboard typing keys clicky mechanical sounds", "Mini.Keys.Sounds"),
                new("michael buddy cat companion speed wpm record", "Mini.Keys.Michael"),
            ]),

        new("Displays", "Mini.Page.Displays",
            ["Mini.Displays."],
            [
                new("monitors monitor screens screen multiple second external"),
            ]),

        new("General", "Mini.Page.General",
            ["Mini.General.", "Mini.Theme.", "Mini.Performance.", "Mini.About.", "Mini.Code.", "Mini.Updates."],
            [
                new("licence license code key activate activation trial buy purchase price pay serial"),
                new("updates update upgrade version download new", "Mini.Updates.Title"),
                new("theme look appearance dark light mode", "Mini.General.Look"),
                new("login startup boot autostart", "Mini.General.Login"),
                new("screensaver screen saver idle", "Mini.General.ScreenSaver"),
                new("performance speed fast slow low-end lowend lag animations effects", "Mini.General.Performance"),
                new("mixer hotkey shortcut", "Mini.General.MixerHotkey"),
                new("windows volume flyout osd", "Mini.General.HideSystemVolume"),
                new("help tour guide tutorial michael", "Mini.General.HowToUse"),
                new("quit exit", "Mini.General.Quit"),
            ]),

        // Desktop wallpapers (the paintings) get their own page.
        new("Wallpapers", "Mini.Wallpapers",
            [],
            [
                new("wallpaper wallpapers background pictures paintings gallery art images photos"),
            ]),
        ];

    /// <summary>
    /// A settings page's search data: which rows belong to it, and
    /// what the user might mean when words do not appear in them.
    /// </summary>
    /// <param name="Id">The page's id.</param>
    /// <param name="TitleKey">The page's localized title key, so a translated query finds the page.</param>
    /// <param name="Prefixes">Prefixes of the row keys that belong to the page.</param>
    /// <param name="Terms">Curated things a user might mean by this page.</param>
    public sealed record Place(string Id, string TitleKey, string[] Prefixes, Term[] Terms);

    /// <summary>
    /// One thing a user might mean by a page, in plain English. <paramref name="Row"/>
    /// picks the exact row; when absent the palette lands on the page.
    /// </summary>
    public sealed record Term(string Words, string? Row = null);

    /// <summary>
    /// One search result: a page, and the <paramref name="Row"/> on it.
    /// </summary>
    public sealed record Hit(string Place, string Row);

}
