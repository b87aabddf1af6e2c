/*
 * Builds parts of the mini settings shell: theme tiles with drawn previews, hotkey rows that flag
 * conflicting shortcuts, the mixer page, placeholder pages, and the key sounds page with its set
 * grid, volume slider and switch card. Each builder creates its controls once and adds a refresh
 * delegate to binds, which re-reads the settings in s and App.State so the controls follow current
 * values. User edits are passed to Change as a delegate that updates a NeedleSettings. Named
 * controls are also stored in spots under keys such as "keySounds" and "buddy".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Needle;
using Microsoft.UI.Composition;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using WinRT;
using Needle.Settings;
using Needle.Ui.Mini;
using Needle.Localization;
namespace Needle.Ui;

public sealed partial class MiniShell: global::Microsoft.UI.Xaml.Controls.UserControl
{
    /// <summary>
    /// Raised when the mixer view's menu closes; SoundPage forwards the view's own event to it.
    /// </summary>
    public event Action MenuClosed;
    private StackPanel ThemeChoice(string name)
    {
        var holder = new StackPanel { Spacing = 5 };
        var frame = new Grid { Height = 58 };
        frame.Children.Add(new Border { CornerRadius = new(9), Child = ThemePicture(name) });
        // The edge border is added after the picture in the same grid cell, so the selection
        // outline draws on top of the preview.
        var edge = new Border { CornerRadius = new(9) };
        frame.Children.Add(edge);
        holder.Children.Add(frame);
        var label = Kit.Text(L($"Theme.{name}"), 11.5, Kit.Regular, look.Label);
        holder.Children.Add(label);
        // Selected tiles get a 2-wide orange outline and a semibold label; all others get a
        // 0.5-wide faint outline.
        binds.Add(() =>
        {
            var selected = s.MiniTheme == name;
            edge.BorderBrush = selected ? Look.Brush(Look.Orange) : look.PrimaryBrush(0.14);
            edge.BorderThickness = new(selected ? 2 : 0.5);
            label.FontWeight = selected ? Kit.Semibold : Kit.Regular;
        });
        // Tapping the tile that is already selected does nothing, so no redundant settings change
        // is made.
        return Kit.Tap(holder, () => { if (s.MiniTheme != name) Change(delegate(NeedleSettings x) { x.MiniTheme = name; }); });
    }
    /// <summary>
    /// Draws a tiny mock window over a theme-specific background: a 26-wide rail of four bars on
    /// the left and two content blocks on the right. A name with no matching case gets no
    /// background but still gets the window.
    /// </summary>
    private Grid ThemePicture(string name)
    {
        LinearGradientBrush Diagonal(Windows.UI.Color a, Windows.UI.Color b) => new()
        {
            StartPoint = new(0, 0),
            EndPoint = new(1, 1),
            GradientStops = { new() { Color = a }, new() { Color = b, Offset = 1 } },
        };
        // Every theme except "white" counts as dark, so ink draws white strokes on it and black
        // strokes on "white".
        var dark = name != "white";
        Windows.UI.Color ink(double alpha) => dark ? Look.White(alpha) : Look.Black(alpha);
        var picture = new Grid();
        switch (name)
        {
            case "album":
                // With an album image in wash, it is shown under a 0.45 black scrim; without one,
                // a fixed diagonal gradient with a 0.4 scrim stands in.
                if (wash != null) { picture.Children.Add(new Image { Source = wash, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill }); picture.Children.Add(new Rectangle { Fill = Look.Brush(Look.Black(0.45)) }); }
                else { picture.Background = Diagonal(Look.Rgba(0.75, 0.3, 0.4), Look.Rgba(0.25, 0.3, 0.7)); picture.Children.Add(new Rectangle { Fill = Look.Brush(Look.Black(0.4)) }); }
                break;
            case "black": picture.Background = Look.Brush(Look.Gray(0.075)); break;
            case "white": picture.Background = Look.Brush(Look.Gray(0.975)); break;
            case "glass": picture.Background = Diagonal(Look.Rgba(0.45, 0.6, 0.75), Look.Rgba(0.8, 0.55, 0.45)); picture.Children.Add(new Rectangle { Fill = Look.Brush(Look.Black(0.32)) }); break;
        }
        var window = new Grid { ColumnSpacing = 4 };
        window.ColumnDefinitions.Add(new() { Width = new(26) });
        window.ColumnDefinitions.Add(new());
        var rail = new StackPanel { Spacing = 3, Padding = new(5), Background = Look.Brush(dark ? Look.Black(0.18) : Look.White(0.6)) };
        for (var i = 0; i < 4; i++)
            rail.Children.Add(new Border { Width = 14, Height = 3, CornerRadius = new(1.5), HorizontalAlignment = HorizontalAlignment.Left, Background = Look.Brush(ink(i == 1 ? 0.5 : 0.22)) });
        window.Children.Add(rail);
        var preview = new StackPanel { Spacing = 4, Padding = new(0, 6, 6, 6) };
        // The light theme uses fainter blocks (0.06 instead of 0.1), since black ink on a
        // near-white background reads stronger.
        var tint = name == "white" ? 0.06 : 0.1;
        preview.Children.Add(new Border { Height = 14, CornerRadius = new(3), Background = Look.Brush(ink(tint)) });
        preview.Children.Add(new Border { Height = 20, CornerRadius = new(3), Background = Look.Brush(ink(tint)) });
        Grid.SetColumn(preview, 1);
        window.Children.Add(preview);
        picture.Children.Add(window);
        // The glass outline is added last, so its highlight gradient sits above the background and
        // the mock window.
        if (name == "glass") picture.Children.Add(new Border { CornerRadius = new(9), BorderThickness = new(1), BorderBrush = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 1), GradientStops = { new() { Color = Look.White(0.6) }, new() { Color = Look.White(0.1), Offset = 0.5 }, new() { Color = Look.White(0.3), Offset = 1 } } } });
        return picture;
    }
    private Grid ShortcutRow()
    {
        return HotkeyRow(L("General.MixerHotkey"), L("General.MixerHotkeyDetail"), "keyboard.fill", "mixer", () => s.MixerHotkey, (x, keys) => x.MixerHotkey = keys);
    }
    /// <summary>
    /// The field reports picked keys through Picked, which writes them with set inside Change. The
    /// refresh delegate reads get() again each time, so the row follows settings changed elsewhere.
    /// </summary>
    internal Grid HotkeyRow(string title, string detail, string sf, string name, Func<string> get, Action<NeedleSettings, string> set)
    {
        var field = new Mini.ShortcutField(look, get());
        field.Picked += keys => Change(x => set(x, keys));
        var row = Kit.Row(look, title, detail, sf, field, out var detailText);
        binds.Add(() =>
        {
            field.Show(get());
            // A typing phrase counts as a conflict too. Its message takes priority over the plain
            // "taken" message, and the original detail returns only when neither applies.
            var phrase = Typed(name, get());
            var taken = phrase is not null || Taken(name, get());
            field.Taken = taken;
            detailText.Text = phrase is not null ? Kit.NoLoneWord(Strings.Format("Mini.General.HotkeyTypes", phrase)) : taken ? Kit.NoLoneWord(L("General.HotkeyTaken")) : detail;
            // Conflicts show in red and may wrap to several lines, while the normal detail stays
            // on one line.
            detailText.Foreground = taken ? Look.Brush(Look.Red) : look.Secondary;
            detailText.TextWrapping = taken ? TextWrapping.Wrap : TextWrapping.NoWrap;
        });
        return row;
    }
    /// <summary>
    /// Blank or whitespace-only keys are never taken, and neither is anything when HotkeysTaken is
    /// null. Otherwise it checks for the entry name + ":" + trimmed keys, so the same keys can be
    /// taken for one name and free for another.
    /// </summary>
    internal static bool Taken(string name, string keys) => keys.Trim().Length > 0 && App.State.HotkeysTaken is { } taken && taken.Contains(name + ":" + keys.Trim());
    /// <summary>
    /// Returns the phrase these keys would type, looked up by ShortcutTyping.Key(name, keys). It
    /// returns null for blank keys, a null map or no entry. Unlike Taken, the untrimmed keys are
    /// passed to the key builder.
    /// </summary>
    internal static string Typed(string name, string keys) => keys.Trim().Length > 0 && App.State.HotkeysTyping is { } t && t.TryGetValue(Needle.Keys.ShortcutTyping.Key(name, keys), out var phrase) ? phrase : null;
    /// <summary>
    /// Gives back the trimmed keys only when they are non-blank, not taken and type no phrase;
    /// otherwise it returns null.
    /// </summary>
    internal static string UsableShortcut(string name, string keys) => keys.Trim().Length > 0 && !Taken(name, keys) && Typed(name, keys) is null ? keys.Trim() : null;
    private static bool CanHideSystemVolume => Needle.Platform.Display.SystemVolumeHider.Supported;

    private MixerView SoundPage()
    {
        // The view is filled once straight away and again on every refresh. It is stored in mixer
        // so other code in the class can reach it.
        var view = new MixerView(look, false, null);
        view.Update(App.State.Mixer);
        binds.Add(() => view.Update(App.State.Mixer));
        view.MenuClosed += () => MenuClosed?.Invoke();
        mixer = view;
        return view;
    }
    private StackPanel LaterPage(string title, string detail, string sf, Func<bool> get, Action<bool> set)
    {
        var page = new StackPanel { Spacing = 14 };
        // The switch row is added only when all five arguments are non-null; the "Later" card is
        // always added.
        if (title is not null && detail is not null && sf is not null && get is not null && set is not null) page.Children.Add(PageSwitch(title, detail, sf, get, set));
        page.Children.Add(Kit.Card(look, Kit.Text(L("Later"), 11, Kit.Regular, look.Secondary, true), new(12)));
        return page;
    }
    /// <summary>
    /// Reads v as 0xRRGGBB. The byte casts keep only the low eight bits of each shift, so the top
    /// byte is ignored and alpha is always 255. Example: 0x3366CC gives R 0x33, G 0x66, B 0xCC.
    /// </summary>
    private static Windows.UI.Color Hex(uint v) => Windows.UI.Color.FromArgb(255, (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    private static Keycap.Colors CapColors(Needle.Keys.KeycapColor c) => new(Hex(c.Shine), Hex(c.Top), Hex(c.Side), Hex(c.Legend));
    private static System.Collections.Generic.IReadOnlyList<Needle.Keys.KeySet> KeySets() => Needle.Keys.KeySet.All(Needle.Keys.KeySet.Recorded(Needle.Keys.KeySetFolders.All()));
    private StackPanel KeysPage()
    {
        var page = new StackPanel { Spacing = 10 };
        var sets = KeySets();
        var soundSwitch = KeysSwitch(sets);
        spots["keySounds"] = soundSwitch;
        page.Children.Add(soundSwitch);
        var row = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        for (var c = 0; c < 3; c++) row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // Ceiling division into rows of three: 7 sets give (7+2)/3 = 3 rows. Cards then fill left
        // to right, so index 4 lands in column 1, row 1.
        var rows = (sets.Count + 2) / 3;
        for (var r = 0; r < rows; r++) row.RowDefinitions.Add(new() { Height = GridLength.Auto });
        for (var i = 0; i < sets.Count; i++)
        {
            var card = SetCard(sets[i], sets);
            Grid.SetColumn(card, i % 3);
            Grid.SetRow(card, i / 3);
            row.Children.Add(card);
        }
        var volume = new KeyVolumeLine(look, s.KeyVolume) { VerticalAlignment = VerticalAlignment.Center };
        volume.Changed += v => Change(x => x.KeyVolume = v);
        // On release it previews the selected set, or the first set when the profile isn't found.
        // That fallback needs at least one set.
        volume.Released += () => Command("keys.preview", null, (Needle.Keys.KeySet.Find(s.KeyProfile, sets) ?? sets[0]).Id);
        // While the user is dragging, the refresh skips the slider so the stored value does not
        // pull the thumb back mid-drag.
        binds.Add(() => { if (!volume.Dragging) volume.Set(s.KeyVolume); });
        var slider = new Grid { ColumnSpacing = 8 };
        slider.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        slider.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        slider.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var sound = Kit.Icon("speaker.fill", 9, look.Secondary);
        sound.VerticalAlignment = VerticalAlignment.Center;
        slider.Children.Add(sound);
        Grid.SetColumn(volume, 1);
        slider.Children.Add(volume);
        var loud = Kit.Icon("speaker.wave.3.fill", 9, look.Secondary);
        loud.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(loud, 2);
        slider.Children.Add(loud);
        var body = new StackPanel { Spacing = 12, Padding = new(10) };
        body.Children.Add(row);
        body.Children.Add(slider);
        // The whole sound group, including the key-release switch, is shown only while s.KeySounds
        // is on.
        page.Children.Add(ShownWhen(Kit.Group(look, L("Keys.Sound"), null, body,
            Kit.Divider(look),
            SwitchRow(L("Keys.Release"), null, "arrow.up", () => s.KeyRelease, v => s.KeyRelease = v))!,
            () => s.KeySounds));
        var mine = MichaelCard();
        spots["buddy"] = mine;
        page.Children.Add(mine);
        // The placeholder uses "Keys.Try" when key sounds or the speed display are on, and
        // "Keys.TryOff" otherwise. The refresh below re-evaluates this after settings change.
        var field = new TextBox { PlaceholderText = L(s.KeySounds || s.SpeedShown ? "Keys.Try" : "Keys.TryOff"), FontSize = 12, FontFamily = Kit.Inter, BorderThickness = new(0), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), Padding = new(12, 7, 12, 5), MinHeight = 32 };
        binds.Add(() => field.PlaceholderText = L(s.KeySounds || s.SpeedShown ? "Keys.Try" : "Keys.TryOff"));
        var notes = new StackPanel { Spacing = 6 };
        notes.Children.Add(Kit.Card(look, field, new(0)));
        notes.Children.Add(Kit.Text(L("Keys.Privacy"), 10.5, Kit.Regular, look.Secondary, true));
        notes.Children.Add(Kit.Text(L("Keys.Elevated"), 10.5, Kit.Regular, look.Secondary, true));
        // Each credited set becomes "Name: Credit", and the entries are joined with " · ". The
        // line is added only when at least one set has a credit.
        var credits = sets.Where(x => x.Credit != null).Select(x => x.Name + ": " + x.Credit).ToList();
        if (credits.Count > 0) notes.Children.Add(Kit.Text(string.Format(L("Keys.Credits"), string.Join(" · ", credits)), 9.5, Kit.Regular, look.Tertiary, true));
        page.Children.Add(notes);
        return page;
    }
    /// <summary>
    /// The State helper repaints the icon and detail from current settings. It runs once at build
    /// time, on every refresh, and right after a toggle.
    /// </summary>
    private Border KeysSwitch(System.Collections.Generic.IReadOnlyList<Needle.Keys.KeySet> sets)
    {
        var head = new Grid { ColumnSpacing = 10 };
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Border icon;
        head.Children.Add(icon = new Border { Width = 36, Height = 36, CornerRadius = new(10) });
        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Kit.Text(L("Keys.Sounds"), 13, Kit.Semibold, look.Label));
        TextBlock detail;
        text.Children.Add(detail = Kit.Text("", 11, Kit.Regular, look.Secondary));
        Grid.SetColumn(text, 1);
        head.Children.Add(text);
        var toggle = new Mini.MacSwitch(look, s.KeySounds) { VerticalAlignment = VerticalAlignment.Center };
        void State()
        {
            // As on the page, an unknown profile falls back to sets[0]. The mini keycap uses the
            // set's preview colors and the first character of its name, so a name must be
            // non-empty.
            var set = Needle.Keys.KeySet.Find(s.KeyProfile, sets) ?? sets[0];
            var c = CapColors(set.Preview);
            // Custom sets take their accent from the user's own keycap color; the rest use the
            // preview keycap's top color.
            icon.Background = AccentGradient(set.Custom ? Hex(Needle.Keys.KeycapColor.Find(s.SpeedColor).Top) : c.Top);
            icon.Child = new Border
            {
                Width = 19, Height = 19, CornerRadius = new(5), BorderThickness = new(1),
                Background = Look.Brush(c.Top),
                BorderBrush = Look.Brush(c.Side),
                Child = Kit.Text(set.Name[..1], 9, Kit.Semibold, Look.Brush(c.Legend), true),
            };
            detail.Text = Kit.NoLoneWord(s.KeySounds ? L("Keys.Switch") : L("Keys.Off"));
            detail.Foreground = look.Secondary;
        }
        // State runs directly after Change so the card updates within the same handler. Turning
        // sounds on also schedules TourSaw("keySounds") after 0.3.
        toggle.Toggled += v => { Change(x => x.KeySounds = v); State(); if (v) After(0.3, () => TourSaw("keySounds")); };
        Grid.SetColumn(toggle, 2);
        head.Children.Add(toggle);
        var card = Kit.Card(look, head, new(12), s.KeySounds);
        State();
        binds.Add(State);
        return card;
    }
    internal static Microsoft.UI.Xaml.Media.LinearGradientBrush KeysGradient => AccentGradient(KeysAccent);
    /// <summary>
    /// Vertical gradient that ends at c and starts with c moved 16% of the way to white on each
    /// channel. Example: R = 100 gives 100 + 155 × 0.16 = 124.8, truncated to 124. The top stop is
    /// always opaque, whatever c's alpha is.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.LinearGradientBrush AccentGradient(Windows.UI.Color c) => new()
    {
        StartPoint = new(0.5, 0), EndPoint = new(0.5, 1),
        GradientStops = { new() { Color = Windows.UI.Color.FromArgb(255, (byte)(c.R + (255 - c.R) * 0.16), (byte)(c.G + (255 - c.G) * 0.16), (byte)(c.B + (255 - c.B) * 0.16)) }, new() { Color = c, Offset = 1 } },
    };
}
