/*
 * Builds the lock screen and desktop clock sections of the settings pages as stacks of rows. Each
 * row reads its current value from `s` through a getter and writes it back through a setter,
 * either directly or through `Change`. Rows that must follow later changes add a refresh callback
 * to `binds`. Each group registers itself in `spots` under a fixed key and, on unload, removes
 * that entry only if it still points at the same group. Rows that preview or open something pass a
 * name and arguments to `Command`.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Needle.Desktop;
using Needle.Ipc;
using Needle.Platform;
using Needle.Settings;
using Needle.Ui.Mini;
using Windows.UI;

namespace Needle.Ui;

public sealed partial class MiniShell : UserControl
{
    DispatcherQueueTimer colorSend;
    string? colorPending;

    Microsoft.UI.Xaml.Controls.Grid liveSheet;
    Microsoft.UI.Xaml.Controls.StackPanel liveSheetPage;
    Microsoft.UI.Xaml.Controls.StackPanel lyricsPageNow;
    Microsoft.UI.Xaml.Controls.ScrollViewer liveSheetScroll;
    /// <summary>
    /// The pool takes the dispatcher queue of the thread that constructs this control, so
    /// construction has to happen on a thread that has a queue.
    /// </summary>
    Mini.LoopPool liveSheetLoops = new(DispatcherQueue.GetForCurrentThread(), "live sheet");
    bool liveSheetHooked;
    const double LyricsWidth = 375;

    Border aboutRecord;
    const double SongCover = 68, SongRecord = 62, SongSleeve = 104;
    const double RecordOutPlaying = 38;
    const double RecordOutPaused = 24;
    Microsoft.UI.Xaml.Controls.StackPanel playerControls;
    Mini.PlayerButton backButton, playButton, onButton;
    System.Action? commitCity;

    MixerView mixer;

    const double SaleH = 112, SaleCorner = 18;
    const double SaleGlowRadius = 34, SaleGlowDrop = 10, SaleGlowOpacity = 0.35;
    DispatcherQueueTimer? saleClock;
    System.Action? saleTick;
    DispatcherQueueTimer? trialClock;
    System.Action? trialTick;
    public const double Side = 204;
    internal const double PageWidth = 375;

    Page page;
    Microsoft.UI.Xaml.Controls.Grid sidebar, highlight;
    Microsoft.UI.Xaml.Controls.StackPanel pageStack;
    Microsoft.UI.Xaml.Controls.ScrollViewer scroller;
    Microsoft.UI.Xaml.Controls.Border logo;
    Microsoft.UI.Xaml.Controls.Border homeCard;
    readonly DispatcherQueueTimer clock;
    System.Action tick;
    TrackState? track;
    BitmapImage? art, wash;
    bool wasShown;

    Microsoft.UI.Xaml.Controls.StackPanel listTop;
    Microsoft.UI.Xaml.Controls.Grid displaysRow;
    const double LeastListRow = 24;
    int pagesBuilt;
    /// <summary>
    /// When this is not null, `PictureWords` skips the file existence check and `ClockSample` uses
    /// a fixed date instead of today.
    /// </summary>
    internal static System.Nullable<System.Boolean> PosedDark;
    const double GroupAspect = 2.2;
    Microsoft.UI.Xaml.Controls.TextBox searchBox;
    Microsoft.UI.Xaml.FrameworkElement searchCross;
    Microsoft.UI.Xaml.Controls.StackPanel listRows, listBottom, results;
    Page? builtPage;
    Microsoft.UI.Xaml.Controls.Border pageIcon;
    Microsoft.UI.Xaml.Controls.TextBlock pageTitle;
    Microsoft.UI.Xaml.Controls.Grid pageHeader;
    Microsoft.UI.Xaml.FrameworkElement sideName;

    Microsoft.UI.Xaml.Controls.Border wayBack;
    Microsoft.UI.Xaml.Controls.TextBlock wayBackLabel;
    Microsoft.UI.Composition.SpriteVisual edge = null!;
    List<TourStep> tour = null!;
    int tourStep;
    bool tourDone;
    DispatcherQueueTimer typing = null!;
    Microsoft.UI.Xaml.Media.Animation.Storyboard bob = null!;
    (int Step, bool Done)? typedFor;
    int typedCount;
    bool tourClosedPending, michaelHopped;
    DispatcherQueueTimer? tourSettle;

    internal static System.Collections.Generic.IReadOnlyList<string> PosedConflicts;

    StackPanel LockBackgroundGroup()
    {
        // The order of this array sets the tile order. The choice row maps between a tile index
        // and a kind through it, in both directions.
        var kinds = new LockBackgroundKind[]
        {
            LockBackgroundKind.Cover,
            LockBackgroundKind.Desktop,
            LockBackgroundKind.Picture,
            LockBackgroundKind.Live,
        };

        // Any kind not listed here, including `Cover`, gets the "music.note" symbol.
        static string SourceSymbol(LockBackgroundKind kind) => kind switch
        {
            LockBackgroundKind.Desktop => "display",
            LockBackgroundKind.Picture => "photo.fill",
            LockBackgroundKind.Live => "sparkles",
            _ => "music.note",
        };

        // The getter returns -1 if the stored background is not in `kinds`. Picking tile 2 stores
        // `Looks.Key(LockBackgroundKind.Picture)`.
        var backgrounds = ChoiceRow(L("Lock.Source"), "photo.on.rectangle.angled",
            () => Array.IndexOf(kinds, Needle.Settings.Looks.Background(s)),
            index => s.LockBackground = Needle.Settings.Looks.Key(kinds[index]),
            kinds.Select(kind => new ChoiceTiles.Choice(L("Lock.Source." + Needle.Settings.Looks.Key(kind)), L("Lock.Source." + Needle.Settings.Looks.Key(kind) + "About"), Mini.ChoicePictures.Symbol(SourceSymbol(kind)))).ToArray());

        // The slider runs from 0 to 100 and the stored blur from 0 to 1. A slider value of 37.6
        // rounds to 38 and is stored as 0.38. The label rounds the same way and shows "38%".
        var blur = SliderRow(L("Lock.Blur"), "drop.fill",
            () => Needle.Settings.Looks.LockBlur(s) * 100,
            () => $"{Math.Round(Needle.Settings.Looks.LockBlur(s) * 100)}%",
            value => Change(item => item.LockBlur = System.Math.Round(value) / 100d),
            L("Lock.BlurSharp"), L("Lock.BlurSoft"));

        var choose = Needle.Ui.Mini.Kit.Button(look, L("Lock.ChooseInGallery"), () => Command("open", null, "wallpapers"), true);
        var picture = Needle.Ui.Mini.Kit.Row(look, L("Lock.Picture"), PictureWords(), "photo.fill", choose, out var pictureWords);
        // The picture row's detail text is recomputed on every bind pass, so a new or deleted
        // wallpaper file shows up without rebuilding the page.
        binds.Add(() => pictureWords.Text = PictureWords());

        // A card counts as picked when the stored scene string parses to its kind. Picking a card
        // stores that kind's raw form.
        var liveCards = LiveCards(kind => Needle.Live.LiveCatalog.Parse(s.LockLiveScene) == kind, kind => Change(x => x.LockLiveScene = Needle.Live.LiveCatalog.Raw(kind)), "Live.LockedPicked");
        StackPanel wall = new();
        wall.Children.Add(LiveTroubleLine());
        wall.Children.Add(liveCards);

        // The last four children appear only for one background. `Desktop` shows just a divider.
        // `Picture` shows the picture row with no divider before it. `Live` shows a divider and
        // the live cards.
        var group = Needle.Ui.Mini.Kit.Group(look, L("Lock.Background"), L("Lock.BackgroundCaption"),
            GroupExample("lock", "background", "lockBackgroundPreview"), backgrounds, Needle.Ui.Mini.Kit.Divider(look), blur,
            this.ShownWhen(Needle.Ui.Mini.Kit.Divider(look), () => Needle.Settings.Looks.Background(s) == LockBackgroundKind.Desktop),
            this.ShownWhen(picture, () => Needle.Settings.Looks.Background(s) == LockBackgroundKind.Picture),
            this.ShownWhen(Needle.Ui.Mini.Kit.Divider(look), () => Needle.Settings.Looks.Background(s) == LockBackgroundKind.Live),
            this.ShownWhen(wall, () => Needle.Settings.Looks.Background(s) == LockBackgroundKind.Live));
        spots["lockBackground"] = group;
        // The identity check keeps a newer group that has already taken the same key from being
        // removed when an older copy unloads.
        group.Unloaded += (_, _) => { if (spots.TryGetValue("lockBackground", out var current) && ReferenceEquals(current, group)) spots.Remove("lockBackground"); };
        return group;
    }

    /// <summary>
    /// A blank path gives the "none" text. Otherwise only the file name is shown. For a stored path
    /// ending in "sea.jpg" whose file is gone, the name is formatted into the "Lock.PictureMissing"
    /// text, unless a posed theme is set.
    /// </summary>
    string PictureWords()
    {
        var path = s.LockWallpaper;
        if (string.IsNullOrWhiteSpace(path)) return L("Lock.PictureNone");
        var name = System.IO.Path.GetFileName(path);
        return PosedDark is not null || System.IO.File.Exists(path) ? name : string.Format(L("Lock.PictureMissing"), name);
    }

    /// <summary>
    /// Replaced each time `LockClockGroup` runs, so it always holds the most recently built preview
    /// slot.
    /// </summary>
    internal Microsoft.UI.Xaml.Controls.Grid LockClockPreviewSlot
    {
        get;
        private set;
    }

    Microsoft.UI.Xaml.Controls.StackPanel LockClockGroup()
    {
        var slot = new Microsoft.UI.Xaml.Controls.Grid();
        LockClockPreviewSlot = slot;
        slot.Children.Add(LockClockExample());
        // The face tiles render their sample time and day from `ClockSample`, so they match the
        // preview.
        var tiles = new Mini.ClockFaceTiles(look, LockClockFace(),
            Needle.Lock.LockText.Time(ClockSample), Needle.Desktop.ClockText.Day(ClockSample));
        tiles.Margin = new Microsoft.UI.Xaml.Thickness(12, 2, 12, 12);
        // Picking a face writes its font.
        tiles.Changed += i => Change(x => x.LockClockFont = Needle.Lock.LockClockFonts.Key(Needle.Lock.LockClockFonts.All[i]));
        binds.Add(() => tiles.Set(LockClockFace(), true));

        var clockStyle = new Microsoft.UI.Xaml.Controls.StackPanel();
        clockStyle.Children.Add(Needle.Ui.Mini.Kit.Row(look, L("Lock.ClockStyle"), null, "textformat"));
        clockStyle.Children.Add(tiles);

        var glass = SwitchRow(L("Lock.ClockGlass"), L("Lock.ClockGlassDetail"), "drop.halffull",
            () => s.LockClockGlass, v => s.LockClockGlass = v);

        // A clock size of 0.5 to 1.5 maps onto a slider position of 0 to 1; a size of 1.0 gives 0.5.
        var size = SliderRow(L("Lock.ClockSize"), "arrow.up.left.and.arrow.down.right",
            () => (Needle.Settings.LockClockLook.ClockSize(s) - 0.5) / 1.0, () => $"{Math.Round(Needle.Settings.LockClockLook.ClockSize(s) * 100)}%",
            t => Change(x => x.LockClockSize = Math.Round(0.5 + Math.Clamp(t, 0, 1) * 1.0, 2)), L("Clock.Smaller"), L("Clock.Larger"));

        var group = Needle.Ui.Mini.Kit.Group(look, L("Lock.Clock"), L("Lock.ClockCaption"),
            slot, clockStyle, Needle.Ui.Mini.Kit.Divider(look), glass,
            Needle.Ui.Mini.Kit.Divider(look), size);
        spots["lockClock"] = group;
        group.Unloaded += (_, _) => { if (spots.TryGetValue("lockClock", out var current) && ReferenceEquals(current, group)) spots.Remove("lockClock"); };
        return group;
    }

    /// <summary>
    /// A fixed sample time of 09:41 is used for the previews. While a posed theme is set the date
    /// is pinned too, so the previews come out the same on every run. Otherwise the date is today.
    /// </summary>
    // The picked lock clock face: -1 when the stored font is not one of the faces.
    int LockClockFace() => Array.IndexOf(Needle.Lock.LockClockFonts.All, Needle.Lock.LockClockFonts.Parse(s.LockClockFont));

    static DateTime ClockSample => (PosedDark is not null ? new DateTime(2026, 11, 18) : DateTime.Today).AddHours(9).AddMinutes(41);

    /// <summary>
    /// Children appear on the page in the order they are added here. The refusal notice at the end
    /// is visible only while `LockPictureRefused` is true.
    /// </summary>
    StackPanel LockScreenPage()
    {
        StackPanel page = new() { Spacing = 14 };
        page.Children.Add(PageSwitch(L("LockScreen.Switch"), L("LockScreen.SwitchDetail"), "lock.fill",
            () => s.LockScreen, v => s.LockScreen = v));
        page.Children.Add(LockExample());
        page.Children.Add(LockBackgroundGroup());
        page.Children.Add(LockClockGroup());
        page.Children.Add(Needle.Ui.Mini.Kit.Group(look, L("Lock.Sounds"), null,
            SoundRow(L("Lock.LockSound"), L("Lock.LockSoundDetail"), "lock.fill", true, () => s.LockSounds, v => s.LockSounds = v),
            Needle.Ui.Mini.Kit.Divider(look),
            SoundRow(L("Lock.UnlockSound"), L("Lock.UnlockSoundDetail"), "lock.open.fill", false, () => s.UnlockSound, v => s.UnlockSound = v)));
        page.Children.Add(LockPlayerGroup());
        page.Children.Add(Needle.Ui.Mini.Kit.Group(look, L("Lock.Tips"), null,
            Needle.Ui.Mini.Kit.Row(look, L("Lock.TipCover"), L("Lock.TipCoverDetail"), "hand.tap.fill"),
            Needle.Ui.Mini.Kit.Divider(look),
            Needle.Ui.Mini.Kit.Row(look, L("Lock.TipAgain"), L("Lock.TipAgainDetail"), "quote.bubble.fill")));
        page.Children.Add(NeedleLockGroup());
        page.Children.Add(this.ShownWhen(Notice("exclamationmark.circle.fill", L("Lock.WindowsPictureRefused"), null), () => LockPictureRefused));
        return page;
    }

    /// <summary>
    /// Passes the stored "lockScreenPictureRefused" value to `Holds` only when `s.Other` exists,
    /// has that key and the value is a JSON string. A missing dictionary, a missing key or any
    /// other value kind passes null instead.
    /// </summary>
    bool LockPictureRefused =>
        Needle.Lock.LockPictureRefusal.Holds(s.Other?.TryGetValue("lockScreenPictureRefused", out var refused) == true
            && refused.ValueKind == JsonValueKind.String ? refused.GetString() : null, Needle.Lock.LockPictureRefusal.Here);

    /// <summary>
    /// While the picture is refused, the switch reads as off whatever `LockScreenCover` holds. The
    /// row also stops taking input and dims to 45% opacity. The local function runs once now and
    /// again on every bind pass, so the row follows the refusal state as it changes.
    /// </summary>
    Microsoft.UI.Xaml.Controls.Grid WindowsPictureRow()
    {
        var row = SwitchRow(L("Lock.WindowsPicture"), WindowsPictureWords(), "photo.fill",
            () => s.LockScreenCover && !LockPictureRefused, v => s.LockScreenCover = v, WindowsPictureWords, false);
        void ApplyLockWindowsPicture()
        {
            var refused = LockPictureRefused;
            row.IsHitTestVisible = !refused;
            row.Opacity = refused ? .45 : 1;
        }
        ApplyLockWindowsPicture();
        binds.Add(ApplyLockWindowsPicture);
        return row;
    }

    /// <summary>
    /// Any lock background other than the enum's default value picks the "own" detail text.
    /// </summary>
    string WindowsPictureWords() => Needle.Settings.Looks.Background(s) != default
        ? L("Lock.WindowsPictureOwnDetail") : L("Lock.WindowsPictureDetail");

    /// <summary>
    /// Anything other than "frosted" or "dark", null included, gives "liquid". That keeps the index
    /// lookup in `LockPlayerGroup` at 0 or above. For example, "glassy" returns "liquid".
    /// </summary>
    string Glass()
    {
        var glass = s.LockGlass;
        var known = glass is "frosted" or "dark";
        return !known ? "liquid" : s.LockGlass;
    }

    /// <summary>
    /// `locked` selects which sound the preview command plays: 1 for the lock sound, 0 for the
    /// unlock sound.
    /// </summary>
    Microsoft.UI.Xaml.Controls.Grid SoundRow(string title, string detail, string sf, bool locked, Func<bool> get, Action<bool> set)
    {
        var toggle = new Needle.Ui.Mini.MacSwitch(look, get(), mini: true);
        // Only switching on plays a preview, after the change is recorded. Switching off plays
        // nothing.
        toggle.Toggled += (on) => { Change(_ => set(on)); if (on) Command("lock.sound", locked ? 1 : 0); };
        var play = new Microsoft.UI.Xaml.Controls.Border { Width = 24, Height = 20, CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10),
            Background = look.PrimaryBrush(0.1), Child = Needle.Ui.Mini.Kit.Icon("play.fill", 10, look.Label) };
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(play, L("Lock.Play"));
        // The play button previews the sound whatever the toggle's state.
        Needle.Ui.Mini.Kit.Tap(play, () => Command("lock.sound", locked ? 1 : 0));
        var right = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 10 };
        right.Children.Add(play); right.Children.Add(toggle);
        binds.Add(() => toggle.Set(get(), animate: true));
        return Needle.Ui.Mini.Kit.Row(look, title, detail, sf, right);
    }

    Microsoft.UI.Xaml.Controls.StackPanel LockPlayerGroup()
    {
        // Must stay in step with the values `Glass()` can return, since its result is looked up in
        // this array.
        var glasses = new[] { "liquid", "frosted", "dark" };
        var group = Needle.Ui.Mini.Kit.Group(look, L("Lock.Player"), L("Lock.PlayerCaption"),
            GroupExample("lock", "player", "lockPlayerPreview"),
            SwitchRow(L("Lock.Record"), null, "opticaldisc.fill", () => s.LockRecord, v => s.LockRecord = v,
                () => s.LockRecord ? L("Lock.RecordOn") : L("Lock.RecordOff"), false),
            Needle.Ui.Mini.Kit.Divider(look),
            spots["lockGlass"] = ChoiceRow(L("Lock.Glass"), "rectangle.fill",
                () => Array.IndexOf(glasses, Glass()), index => s.LockGlass = glasses[index],
                glasses.Select(glass => new ChoiceTiles.Choice(L("Lock.Glass." + glass), L("Lock.Glass." + glass + "About"),
                    Needle.Ui.Mini.ChoicePictures.Card(glass),
                    () => Needle.Lock.LockGlasses.Locked(glass, App.EntitledStatus()))
                ).ToArray()),
            Needle.Ui.Mini.Kit.Divider(look),
            OpacityRow(L("Lock.PlayerOpacity"), () => Needle.Settings.Looks.LockPlayerOpacity(s), v => s.LockPlayerOpacity = v),
            Needle.Ui.Mini.Kit.Divider(look),
            PlayerSizeRow(L("Lock.PlayerSize"), () => Needle.Settings.Looks.LockPlayerSize(s), value => s.LockPlayerSize = value));
        spots["lockPlayer"] = group;
        group.Unloaded += (_, _) => { if (spots.TryGetValue("lockPlayer", out var current) && ReferenceEquals(current, group)) spots.Remove("lockPlayer"); };
        return group;
    }

    Microsoft.UI.Xaml.Controls.StackPanel NeedleLockGroup()
    {
        // `IdleMinutes` sets the picker's options and their order. An entry of 0 is labeled
        // "Lock.Off", and any other entry is formatted as a number of minutes.
        var idle = Needle.Lock.NeedleLockOptions.IdleMinutes;
        return Needle.Ui.Mini.Kit.Group(look, L("Lock.NeedleLock"), L("Lock.Honest"),
            HotkeyRow(L("Lock.Shortcut"), L("Lock.ShortcutDetail"), "keyboard.fill", "lock",
                () => s.NeedleLockHotkey, (x, keys) => x.NeedleLockHotkey = keys),
            Needle.Ui.Mini.Kit.Divider(look),
            PickRow(L("Lock.Idle"), () => s.ScreenSaver && SaverBlocked is null ? L("Lock.IdleScreenSaver") : null,
                "moon.fill", 196, () => Math.Max(0, Array.IndexOf(idle, s.NeedleLockIdle)),
                index => s.NeedleLockIdle = idle[index], idle.Select(minutes => minutes == 0 ? L("Lock.Off") : string.Format(L("Lock.Minutes"), minutes)).ToArray()),
            Needle.Ui.Mini.Kit.Divider(look),
            WindowsPictureRow());
    }

    /// <summary>
    /// Only the example, the main switch and the position row are always visible. The divider and
    /// the text rows below them show only while `DesktopClock` is on.
    /// </summary>
    StackPanel ClockGroup()
    {
        var clock = SwitchRow(L("Clock.Switch"), L("Clock.SwitchDetail"), "clock",
            () => s.DesktopClock, v => s.DesktopClock = v);

        var textRows = new StackPanel();
        textRows.Children.Add(SwitchRow(L("Clock.Date"), null, "calendar", () => s.DesktopClockDate, v => s.DesktopClockDate = v));
        textRows.Children.Add(Needle.Ui.Mini.Kit.Divider(look));
        textRows.Children.Add(SwitchRow(L("Clock.Time"), null, "timer", () => s.DesktopClockTime, v => s.DesktopClockTime = v));
        textRows.Children.Add(Needle.Ui.Mini.Kit.Divider(look));
        textRows.Children.Add(ClockColorRow());
        textRows.Children.Add(Needle.Ui.Mini.Kit.Divider(look));
        textRows.Children.Add(SwitchRow(L("Clock.Glow"), L("Clock.GlowDetail"), "sparkles", () => s.DesktopClockGlow, v => s.DesktopClockGlow = v));
        textRows.Children.Add(Needle.Ui.Mini.Kit.Divider(look));
        // Index 1 means transparent and index 0 means solid, matching the order of the two labels.
        textRows.Children.Add(PickRow(L("Clock.Opacity"), null, "drop.halffull", 190, () => s.DesktopClockTransparent ? 1 : 0,
            index => s.DesktopClockTransparent = index == 1, new[] { L("Clock.Solid"), L("Clock.Transparent") }));
        textRows.Children.Add(Needle.Ui.Mini.Kit.Divider(look));
        // The stored size is clamped to 0.15 to 1.6 for display and mapped onto 0 to 1. A size of
        // 0.875 gives (0.875 - 0.15) / 1.45 = 0.5. A position of 0.2 stores 0.15 + 0.29 = 0.44.
        textRows.Children.Add(SliderRow(L("Clock.Size"), "arrow.up.left.and.arrow.down.right",
            () => (Math.Clamp(s.DesktopClockSize, 0.15, 1.6) - 0.15) / (1.6 - 0.15),
            () => $"{Math.Round(Math.Clamp(s.DesktopClockSize, 0.15, 1.6) * 100)}%",
            t => Change(x => x.DesktopClockSize = Math.Round(0.15 + t * (1.6 - 0.15), 2)),
            L("Clock.Smaller"), L("Clock.Larger")));

        var group = Needle.Ui.Mini.Kit.Group(look, L("Clock.Group"), L("Clock.Caption"),
            new Microsoft.UI.Xaml.Controls.Border { Padding = new Microsoft.UI.Xaml.Thickness(10, 10, 10, 6), Child = DesktopClockExample() },
            clock,
            Needle.Ui.Mini.Kit.Divider(look),
            ClockPosition(),
            this.ShownWhen(Rows(Needle.Ui.Mini.Kit.Divider(look), textRows), () => s.DesktopClock));
        spots["desktopClock"] = group;
        group.Unloaded += (_, _) => { if (spots.TryGetValue("desktopClock", out var current) && ReferenceEquals(current, group)) spots.Remove("desktopClock"); };
        return group;
    }

    /// <summary>
    /// Wraps the given elements in a plain vertical panel, in order, so several rows can be shown
    /// or hidden as one element.
    /// </summary>
    static StackPanel Rows(params Microsoft.UI.Xaml.UIElement[] rows)
    {
        var panel = new StackPanel();
        foreach (var row in rows) panel.Children.Add(row);
        return panel;
    }
}
