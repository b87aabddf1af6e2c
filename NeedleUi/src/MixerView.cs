/*
 * Builds a WinUI panel from a MixerState snapshot, in one of two layouts: a flat compact list for
 * the popover or grouped cards for the page. The panel shows audio outputs, a master volume row,
 * an optional brightness row and per-app volume rows. Update stores the snapshot and rebuilds
 * every child only when the Shape key changes, which covers the output list, the app list, the
 * per-app routing flag and whether brightness exists. Otherwise it runs the binds callbacks so the
 * existing rows refresh in place. User actions send "command" messages through the App and then
 * feed an edited copy of the state back through Update, so the view reflects the change at once.
 * Peak meters collected during a build are fed from the App's PeaksChanged event while the panel
 * is loaded.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Needle.Ipc;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Needle.Audio;
using Needle.Symbols;

namespace Needle.Ui;

// The audio popover (compact) and the Control Center page share this one panel.
// Outputs are picked, apps are volumed, and a display that can dim is dimmed.
public sealed class MixerView : StackPanel
{
    /// <summary>
    /// Every string here is looked up under a "Mixer." prefix, so L("Muted") asks for
    /// "Mixer.Muted".
    /// </summary>
    private static string L(string key) => Localization.Strings.Get("Mixer." + key);

    private readonly Mini.Look look;
    private readonly bool compact;
    private readonly Action? done;
    private MixerState? state;
    /// <summary>
    /// Shape key of the last build; the constructor's Build(null) overwrites this placeholder with
    /// "", so a later Update(null) does not rebuild.
    /// </summary>
    private string shape = "\u0000";
    /// <summary>
    /// Refresh callbacks registered by the rows of the current build; Update runs each one with the
    /// new state, and Build clears them so callbacks of discarded rows are dropped.
    /// </summary>
    private readonly List<Action<MixerState>> binds = [];
    /// <summary>
    /// Meters that receive peak levels, matched by their Key; the master meter uses "" and app
    /// meters use the app key.
    /// </summary>
    private readonly List<PeakBar> peaks = [];
    /// <summary>
    /// Tick count of each slider's last user change, read by Held.
    /// </summary>
    private readonly Dictionary<Mini.ISlide, long> touched = [];

    public MixerView(Mini.Look look, bool compact, Action? done = null)
    {
        this.look = look;
        this.compact = compact;
        this.done = done;
        Spacing = compact ? 0 : 14;
        // Removing before adding keeps the handler subscribed once even if Loaded fires again
        // after an unload.
        Loaded += (_, _) =>
        {
            App.PeaksChanged -= PeaksArrived;
            App.PeaksChanged += PeaksArrived;
        };
        // Unsubscribing on unload stops the static event from holding this panel and feeding
        // meters that are not shown.
        Unloaded += (_, _) => App.PeaksChanged -= PeaksArrived;
        // Until the first Update there is no state, so the panel starts with the "Unavailable"
        // note.
        Build(null);
    }

    public event Action? MenuClosed;

    /// <summary>
    /// State is stored before Build because the row builders read the field rather than m; binds
    /// then run even after a rebuild, which is harmless because new rows were built from the same
    /// state.
    /// </summary>
    public void Update(MixerState? m)
    {
        state = m;
        if (Shape(m) != shape) Build(m);
        if (m is not null) foreach (var b in binds) b(m);
    }

    /// <summary>
    /// Any kind not listed falls back to a generic glyph.
    /// </summary>
    public static Glyph OutputGlyph(OutputKind kind) => kind switch
    {
        OutputKind.Headphones => new Glyph(0xF476, true),
        OutputKind.Bluetooth => new Glyph(0xF708, true),
        OutputKind.Hdmi => new Glyph(0xEDC3, true),
        OutputKind.Usb => new Glyph(0xF35A, true),
        OutputKind.Speakers => new Glyph(0xEB5D, true),
        _ => new Glyph(0xEB4C, true),
    };

    /// <summary>
    /// Only structural fields go into the key; volume, mute, default id, activity, app routing and
    /// the brightness value are left out, so those changes refresh through binds without a rebuild.
    /// Fields are split by \x1, items end with \x2 and sections by '|'. For example, one output
    /// ("a", "Speakers", Speakers) with no apps, no per-app output and no brightness gives
    /// "a␁Speakers␁Speakers␂||False|False".
    /// </summary>
    private static string Shape(MixerState? m)
    {
        if (m is null) return "";
        var sb = new System.Text.StringBuilder();
        foreach (var o in m.Outputs) sb.Append(o.Id).Append('\x1').Append(o.Name).Append('\x1').Append(o.Kind).Append('\x2');
        sb.Append('|');
        foreach (var a in m.Apps) sb.Append(a.Key).Append('\x1').Append(a.Name).Append('\x1').Append(a.IconPath).Append('\x2');
        sb.Append('|').Append(m.PerAppOutput).Append('|').Append(m.Brightness.HasValue);
        return sb.ToString();
    }

    /// <summary>
    /// Every message sent from this view is stamped as a command.
    /// </summary>
    private void Send(UiMessage m) { m.Type = "command"; ((App)Application.Current).Send(m); }
    /// <summary>
    /// The key passed along is Name and Text joined by '|', for example "mixer.volume|" for the
    /// master slider or "mixer.app.volume|" plus the app key, so each slider has its own key.
    /// </summary>
    private void SendLatest(UiMessage m)
    {
        m.Type = "command";
        ((App)Application.Current).SendLatest($"{m.Name}|{m.Text}", m);
    }

    /// <summary>
    /// Everything tied to the old rows is cleared together so no bind, meter or touch time outlives
    /// its row.
    /// </summary>
    private void Build(MixerState? m)
    {
        shape = Shape(m);
        Children.Clear();
        binds.Clear();
        peaks.Clear();
        touched.Clear();
        if (m is null)
        {
            var note = Mini.Kit.Text(L("Unavailable"), 11, Mini.Kit.Regular, look.Secondary);
            // The popover shows the note with light padding; the page wraps it in a card.
            Children.Add(compact ? Pad(note, new(2, 6, 2, 6)) : Mini.Kit.Card(look, note, new Thickness(12)));
            return;
        }

        if (compact) BuildCompact(m); else BuildPage(m);
    }

    private static Border Pad(UIElement e, Thickness t) => new() { Padding = t, Child = e };

    // The page: the main window has room for group titles and captions, so this is
    // not the popover with more whitespace — it is the Control Center's own rows.
    private void BuildPage(MixerState m)
    {
        // Dividers go only between rows: two outputs produce row, divider, row, divider, master
        // row; with no outputs the group holds only the NoOutput note.
        var speakers = new List<UIElement>();
        foreach (var o in m.Outputs) { if (speakers.Count > 0) speakers.Add(Mini.Kit.Divider(look)); speakers.Add(OutputRow(o)); }
        if (speakers.Count > 0) speakers.Add(Mini.Kit.Divider(look));
        speakers.Add(m.Outputs.Count > 0 ? MasterRow() : NoOutput());
        // The output group has no caption, unlike the apps group below.
        Children.Add(Mini.Kit.Group(look, L("Output"), null, [.. speakers]));

        // The display rows only when one can actually be changed.
        if (m.Brightness.HasValue) Children.Add(Mini.Kit.Group(look, L("Display"), null, BrightnessRow()));

        var apps = new List<UIElement>();
        // Same divider rule as the outputs; an empty app list shows the NoApps note instead.
        foreach (var a in m.Apps) { if (apps.Count > 0) apps.Add(Mini.Kit.Divider(look)); apps.Add(AppRow(a, m.PerAppOutput)); }
        if (apps.Count == 0) apps.Add(NoApps());
        Children.Add(Mini.Kit.Group(look, L("Apps"), L("AppsCaption"), [.. apps]));
    }

    /// <summary>
    /// Brightness sits in the output section here, then a thin rule separates the apps, whose
    /// heading gets a 4-pixel top margin.
    /// </summary>
    private void BuildCompact(MixerState m)
    {
        Children.Add(Heading(L("Output"), 0));
        foreach (var o in m.Outputs) Children.Add(OutputRow(o));
        Children.Add(m.Outputs.Count > 0 ? MasterRow() : NoOutput());
        if (m.Brightness.HasValue) Children.Add(BrightnessRow());
        Children.Add(Rule());

        Children.Add(Heading(L("Apps"), 4));
        foreach (var a in m.Apps) Children.Add(AppRow(a, m.PerAppOutput));
        if (m.Apps.Count == 0) Children.Add(NoApps());
    }

    private TextBlock Heading(string title, double top)
    {
        // CharacterSpacing is in thousandths of an em, so 50 spreads the uppercase letters by 0.05
        // em.
        var text = Mini.Kit.Text(title.ToUpperInvariant(), 9.5, Mini.Kit.Semibold, look.Secondary, false);
        text.CharacterSpacing = 50;
        text.Margin = new Thickness(4, top, 0, 4);
        return text;
    }

    /// <summary>
    /// A half-pixel line at 12% of the primary colour separates the popover's two sections.
    /// </summary>
    private Rectangle Rule() => new() { Height = 0.5, Fill = (Brush)look.PrimaryBrush(0.12), Margin = new(2, 8, 2, 6) };
    private UIElement NoApps() => Note("NoApps");
    private UIElement NoOutput() => Note("NoOutput");

    private UIElement Note(string key) => Pad(
        Mini.Kit.Text(L(key), compact ? 11 : 11.5, Mini.Kit.Regular, look.Secondary),
        compact ? new Thickness(4, 4, 4, 6) : new Thickness(12, 11, 12, 11));

    /// <summary>
    /// Columns are icon, name (taking the remaining width) and checkmark; picked reads the stored
    /// state, which Update has already set to the snapshot being built.
    /// </summary>
    private Grid OutputRow(OutputDevice o)
    {
        var picked = o.Id == state?.DefaultId;
        var row = new Grid { ColumnSpacing = compact ? 8 : 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        FrameworkElement lead;
        if (compact)
        {
            row.Height = 28;
            row.Padding = new Thickness(4, 0, 6, 0);
            lead = new Grid { Width = 18, Children = { Mini.Kit.Icon(OutputGlyph(o.Kind), 11.5, look.Label) } };
        }
        else
        {
            row.MinHeight = 34;
            row.Padding = new Thickness(12, 0, 12, 0);
            lead = Tile(Mini.Kit.Icon(OutputGlyph(o.Kind), 10.5,
                Mini.Look.Brush(look.Dark ? Mini.Look.White(0.92) : Mini.Look.Black(0.72))));
        }
        lead.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(lead);

        var name = Mini.Kit.Text(o.Name, compact ? 12 : 12.5, Mini.Kit.Regular, look.Label, false);
        name.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(name, 1);
        row.Children.Add(name);

        var check = Mini.Kit.Icon("checkmark", compact ? 9.5 : 10, compact ? look.Label : Mini.Look.Brush(look.Accent));
        // Only a FontIcon can take a weight, so other icon types keep their default.
        if (check is FontIcon fi) fi.FontWeight = Mini.Kit.Bold;
        Grid.SetColumn(check, 2);
        row.Children.Add(check);

        // In the popover an unselected output is also dimmed to 75% opacity.
        void Mark(bool on)
        {
            name.FontWeight = on ? Mini.Kit.Semibold : Mini.Kit.Regular;
            check.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (compact) row.Opacity = on ? 1 : 0.75;
        }
        Mark(picked);
        // Re-marking from each new state lets the default output change without a rebuild.
        binds.Add(m => Mark(o.Id == m.DefaultId));

        if (compact) Hover(row);
        Mini.Kit.Tap(row, () =>
        {
            // Tapping the current default does nothing, so no message is sent and done is not
            // called.
            if (state?.DefaultId == o.Id) return;
            Send(new UiMessage { Name = "mixer.default", Text = o.Id });
            // The edited copy has the same shape, so Update only runs the binds and every output
            // row re-marks itself.
            if (state is not null) Update(state with { DefaultId = o.Id });
            done?.Invoke();
        });
        return row;
    }

    private Grid MasterRow()
    {
        var slide = Slider(state?.Volume ?? 0);
        // Key "" makes PeaksArrived read the master level from the "" entry of the peak map.
        var meter = new PeakBar(look, compact) { Key = "" };
        peaks.Add(meter);
        var level = Percent();
        var speaker = new Border();
        var button = MuteButton(speaker, compact, () =>
        {
            // With no state the current mute is taken as false, so the first tap sends Arg 1.
            var to = !(state?.Muted ?? false);
            Send(new UiMessage { Name = "mixer.mute", Arg = to ? 1 : 0 });
            if (state is not null) Update(state with { Muted = to });
        });

        // Text, meter and icon read slide.Value rather than v, so they follow the slider even when
        // Held leaves it in place. Icon thresholds: 0.2 shows speaker.fill, 0.34 and 0.5 show
        // wave.2, 0.67 and above show wave.3.
        void Sync(double v, bool muted)
        {
            if (!Held(slide)) slide.Set(v);
            slide.Opacity = muted ? 0.45 : 1;
            level.Text = muted ? L("Muted") : Pct(slide.Value);
            meter.Muted = muted;
            meter.Volume = slide.Value;
            speaker.Child = Mini.Kit.Icon(muted ? "speaker.slash.fill" : slide.Value < 0.34 ? "speaker.fill" : slide.Value < 0.67 ? "speaker.wave.2.fill" : "speaker.wave.3.fill",
                compact ? 12 : 10.5, compact ? look.Label : Mini.Look.Brush(look.Dark ? Mini.Look.White(0.92) : Mini.Look.Black(0.72)));
            AutomationName(button, muted ? L("Unmute") : L("Mute"));
        }
        if (state is not null) Sync(state.Volume, state.Muted);
        binds.Add(m => Sync(m.Volume, m.Muted));

        slide.Changed += v =>
        {
            // Touching first makes Held true, so the Sync below and any state arriving within 600
            // ms leave the slider where the user put it.
            Touch(slide);
            // The value is rounded to three places, so 0.45678 is sent as 0.457.
            SendLatest(new UiMessage { Name = "mixer.volume", Arg = Math.Round(v, 3) });
            if (state is not null) Sync(v, state.Muted);
        };
        return LevelRow(button, slide, meter, level, compact ? null : L("Volume"));
    }

    // The one that is not audio.
    private Grid BrightnessRow()
    {
        // The row only exists when Brightness has a value, but the ?? 0 still covers a build with
        // no state.
        var slide = Slider(state?.Brightness ?? 0);
        var level = Percent();
        var lead = new Border
        {
            Child = Mini.Kit.Icon("sun.max.fill", compact ? 12 : 10.5, compact ? look.Label : Mini.Look.Brush(look.Dark ? Mini.Look.White(0.92) : Mini.Look.Black(0.72))),
        };

        void Sync(double v) { if (!Held(slide)) slide.Set(v); level.Text = Pct(slide.Value); }
        if (state?.Brightness is { } b) Sync(b);
        // A snapshot without brightness leaves the row unchanged; losing brightness changes the
        // Shape key and rebuilds instead.
        binds.Add(m => { if (m.Brightness is { } v) Sync(v); });

        slide.Changed += v =>
        {
            Touch(slide);
            SendLatest(new UiMessage { Name = "brightness", Arg = Math.Round(v, 3) });
            level.Text = Pct(v);
        };

        // The popover's icon gets a fixed 24-pixel cell to line up with the mute cells of the
        // other rows; the page puts it on a tile.
        FrameworkElement first = compact
            ? new Grid { Width = 24, Height = 24, Children = { lead } }
            : Tile(lead);
        return LevelRow(first, slide, null, level, compact ? null : L("Brightness"));
    }

    // An icon, a slide and its number. The popover's rows match each other:
    // mute / slide / number. The page's is that with a title over the slider.
    private Grid LevelRow(FrameworkElement lead, Mini.ISlide slide, PeakBar? meter, TextBlock level, string? title)
    {
        var row = new Grid { ColumnSpacing = compact ? 8 : 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(compact ? 36 : 40) });
        if (compact) { row.Height = 34; row.Padding = new Thickness(1, 0, 4, 0); }
        else { row.MinHeight = title is null ? 42 : 50; row.Padding = new Thickness(12, 6, 12, 6); }
        lead.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(lead);

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = compact ? 0 : 2 };
        // A setting a person would have to go and find the name of. Compact leaves
        // its heading outside, so there a title would say it twice.
        if (title is not null) stack.Children.Add(Mini.Kit.Text(title, 12.5, Mini.Kit.Regular, look.Label, false));
        stack.Children.Add((UIElement)slide);
        // Under the slider it tracks: the lane is the volume, the level is the audio.
        if (meter is not null) stack.Children.Add(meter);
        Grid.SetColumn(stack, 1);
        row.Children.Add(stack);

        level.VerticalAlignment = VerticalAlignment.Center;
        // With a title above the slider, the 14-pixel top margin brings the number level with the
        // slider instead of the row's centre.
        if (title is not null) level.Margin = new(0, 14, 0, 0);
        Grid.SetColumn(level, 2);
        row.Children.Add(level);
        return row;
    }

    private Grid AppRow(AppAudio a, bool perAppOutput)
    {
        var row = new Grid { ColumnSpacing = compact ? 8 : 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (compact) { row.Height = 48; row.Padding = new Thickness(1, 0, 0, 0); }
        else { row.MinHeight = 54; row.Padding = new Thickness(12, 7, 8, 7); }

        // Icon side differs per layout; AppIcon scales its placeholder glyph to it.
        var side = compact ? 22 : 24;
        var icon = AppIcon(a.IconPath, side);
        icon.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(icon);

        var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = compact ? 1 : 2 };
        // The route sits inline with the name rather than in a column of its own: two
        // `*` columns split the width even with one child, so the bar lost most of the
        // row. Ellipsis keeps one device name from running into anything.
        var line = new Grid { ColumnSpacing = 6 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var name = Mini.Kit.Text(a.Name, compact ? 11.5 : 12.5, compact ? Mini.Kit.Medium : Mini.Kit.Regular, look.Label, false);
        name.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(name);
        TextBlock? where = null;
        if (perAppOutput)
        {
            // The pill hands back its text block through where, so Sync can show the app's current
            // output.
            var pill = OutputPill(a.Key, out where);
            Grid.SetColumn(pill, 1);
            line.Children.Add(pill);
        }
        col.Children.Add(line);

        var slide = Slider(a.Volume);
        col.Children.Add((UIElement)slide);
        // Closures capture the key rather than a, because the row outlives this snapshot; binds
        // and Find look the app up again by key.
        var key = a.Key;
        var meter = new PeakBar(look, compact) { Key = key };
        peaks.Add(meter);
        col.Children.Add(meter);
        Grid.SetColumn(col, 1);
        row.Children.Add(col);

        var speaker = new Border();
        var button = MuteButton(speaker, true, () =>
        {
            // The toggle reads the app's current entry; if the app is gone from state it still
            // sends Arg 1 but makes no local change.
            var x = Find(key);
            var to = !(x?.Muted ?? false);
            Send(new UiMessage { Name = "mixer.app.mute", Text = key, Arg = to ? 1 : 0 });
            if (state is not null && x is not null)
                Update(state with { Apps = [.. state.Apps.Select(y => y.Key == key ? y with { Muted = to } : y)] });
        });
        button.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(button, 2);
        row.Children.Add(button);

        void Sync(AppAudio x)
        {
            if (!Held(slide)) slide.Set(x.Volume);
            slide.Opacity = x.Muted ? 0.45 : 1;
            meter.Muted = x.Muted;
            meter.Volume = slide.Value;
            speaker.Child = Mini.Kit.Icon(x.Muted ? "speaker.slash.fill" : "speaker.wave.2.fill", compact ? 11 : 11.5,
                x.Muted ? look.Label : look.Secondary);
            AutomationName(button, x.Muted ? L("Unmute") : L("Mute"));

            // An app that is not playing shows its name and icon dimmed.
            name.Opacity = x.Active ? 1 : 0.6;
            icon.Opacity = x.Active ? 1 : 0.6;
            // OutputName shows "Default" both for a null id and for an id not among the current
            // outputs.
            if (where is not null) where.Text = OutputName(x.OutputId);
        }
        Sync(a);
        // An app missing from the new state is skipped; its removal changes the Shape key anyway.
        binds.Add(m => { if (m.Apps.FirstOrDefault(x => x.Key == key) is { } b) Sync(b); });

        // Dragging only moves the meter's lane and sends the value; mute look and the icon stay
        // until the next state arrives.
        slide.Changed += v =>
        {
            Touch(slide);
            meter.Volume = v;
            SendLatest(new UiMessage { Name = "mixer.app.volume", Text = key, Arg = Math.Round(v, 3) });
        };
        return row;
    }

    private AppAudio? Find(string key) => state?.Apps.FirstOrDefault(x => x.Key == key);

    private Border OutputPill(string key, out TextBlock text)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // "Default" is only the first text; Sync replaces it right after the row is built.
        text = Mini.Kit.Text(L("Default"), compact ? 9.5 : 10, Mini.Kit.Regular, look.Secondary, false);
        // The width cap keeps a long device name from pushing past the app name column.
        text.MaxWidth = compact ? 110 : 130;
        text.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(text);
        content.Children.Add(Mini.Kit.Icon("chevron.down", 6.5, look.Secondary));
        var pill = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 1.5, 5, 1.5),
            Background = (Brush)look.PrimaryBrush(look.Dark ? 0.1 : 0.06),
            VerticalAlignment = VerticalAlignment.Center,
            Child = content,
        };
        AutomationName(pill, L("PlaysOn"));
        return Mini.Kit.Tap(pill, () => PickOutput(pill, key));
    }

    /// <summary>
    /// Resolves an output id against the current state's outputs by name.
    /// </summary>
    private string OutputName(string? id) => id is null ? L("Default")
        : state?.Outputs.FirstOrDefault(o => o.Id == id)?.Name ?? L("Default");

    private void PickOutput(FrameworkElement at, string key)
    {
        // The menu is built fresh on every open from the current outputs, with the app's present
        // route checked.
        if (state is null) return;
        var current = Find(key)?.OutputId;
        var menu = new MenuFlyout();
        void Add(string title, string? id)
        {
            // The null entry for the default output is checked when the app has no OutputId.
            var item = new ToggleMenuFlyoutItem { Text = title, IsChecked = id == current };
            item.Click += (_, _) =>
            {
                // A null Target asks for the app to follow the default output.
                Send(new UiMessage { Name = "mixer.app.output", Text = key, Target = id });
                if (state is not null)
                    Update(state with { Apps = [.. state.Apps.Select(x => x.Key == key ? x with { OutputId = id } : x)] });
            };
            menu.Items.Add(item);
        }
        Add(L("DefaultOutput"), null);
        menu.Items.Add(new MenuFlyoutSeparator());
        foreach (var o in state.Outputs) Add(o.Name, o.Id);
        // MenuClosed lets the host know the flyout is gone.
        menu.Closed += (_, _) => MenuClosed?.Invoke();
        menu.ShowAt(at);
    }

    private Border Tile(UIElement symbol) => new()
    {
        Width = 22, Height = 22,
        CornerRadius = new CornerRadius(5.94),
        Background = Mini.Look.Brush(look.Dark ? Mini.Look.White(0.12) : Mini.Look.Black(0.06)),
        BorderBrush = Mini.Look.Brush(look.Dark ? Mini.Look.White(0.1) : Mini.Look.Black(0.06)),
        BorderThickness = new Thickness(0.5),
        Child = symbol,
    };

    // A tap target around wherever the speaker was put — bare, or on a tile.
    private FrameworkElement MuteButton(Border speaker, bool bare, Action toggle)
    {
        // A bare speaker gets a 24-pixel cell so the tap area is not just the glyph.
        FrameworkElement cell = bare ? new Grid { Width = 24, Height = 24, Children = { speaker } } : Tile(speaker);
        return Mini.Kit.Tap(cell, toggle);
    }

    // The wheel gets no dragging feedback, so the popover steps the bar itself and
    // lets the reading say it.
    private Mini.ISlide Slider(double value)
    {
        // The popover uses CapsuleBar and the page MacSlider; the wheel handling below applies
        // only to the popover.
        var s = compact ? (Mini.ISlide)new CapsuleBar(look, value) : new Mini.MacSlider(look, double.NaN, value);
        if (compact) ((UIElement)s).PointerWheelChanged += (o, e) =>
        {
            var detents = e.GetCurrentPoint((UIElement)o).Properties.MouseWheelDelta;
            // One notch (delta 120) moves 2% and the result is rounded to hundredths and clamped:
            // 0.50 becomes 0.52 upward, and 0.01 downward gives -0.01, clamped to 0.
            var next = Math.Clamp(Math.Round((s.Value + detents / 120.0 * 0.02) * 100) / 100, 0, 1);
            // Marking the event handled keeps the wheel from also scrolling a parent.
            e.Handled = true;
            // At an end (for example 1.0 scrolled upward) nothing changes, so nothing is raised.
            if (Math.Abs(next - s.Value) < 0.001) return;
            s.Set(next);
            ((CapsuleBar)s).Raise(next);
        };
        return s;
    }

    /// <summary>
    /// Environment.TickCount64 counts milliseconds, so the stored time is compared in milliseconds.
    /// </summary>
    private void Touch(Mini.ISlide s) => touched[s] = Environment.TickCount64;

    // Dragging or just dragged.
    private bool Held(Mini.ISlide s) =>
        s.Dragging || (touched.TryGetValue(s, out var at) && Environment.TickCount64 - at < 600);

    // Percent figures use their own digit shape, so a row of them reads as a column.
    private TextBlock Percent()
    {
        // The text stays empty until the row's Sync fills it.
        var text = Mini.Kit.Text("", compact ? 10.5 : 11, Mini.Kit.Regular, look.Secondary, false);
        text.HorizontalAlignment = HorizontalAlignment.Right;
        text.TextAlignment = TextAlignment.Right;
        Typography.SetNumeralAlignment(text, FontNumeralAlignment.Tabular);
        return text;
    }

    /// <summary>
    /// Math.Round rounds halves to even, so 0.125 shows as 12 and 0.135 as 14.
    /// </summary>
    private static string Pct(double v) => string.Format(L("Percent"), (int)Math.Round(v * 100));

    private static void AutomationName(DependencyObject e, string name)
        => AutomationProperties.SetName(e, name);

    private void Hover(Grid row)
    {
        row.CornerRadius = new CornerRadius(7);
        // A transparent brush rather than none keeps the whole row hit-testable for pointer enter,
        // exit and taps.
        row.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Transparent);
        row.PointerEntered += (_, _) => row.Background = (Brush)look.PrimaryBrush(0.07);
        row.PointerExited += (_, _) => row.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Transparent);
    }

    private void PeaksArrived(IReadOnlyDictionary<string, double> p)
    {
        // Any meter whose key is absent from the map drops to 0.
        foreach (var m in peaks) m.Take(p.TryGetValue(m.Key, out var v) ? v : 0, false);
    }

    // Drops every meter to silence.
    public void Quiet()
    {
        // Unlike PeaksArrived, every meter is given 0 with the second argument set to true.
        foreach (var m in peaks) m.Take(0, true);
    }

    // App icon from the file's own icon, with a placeholder glyph until it loads.
    private FrameworkElement AppIcon(string? path, double side)
    {
        // The placeholder glyph fills 62% of the square and stays when there is no path or no
        // image.
        var holder = new Grid { Width = side, Height = side };
        holder.Children.Add(Mini.Kit.Icon(NoIcon, side * 0.62, look.Secondary));
        if (path is null) return holder;
        // The load runs without waiting, so the row shows at once and the image swaps in later.
        _ = Fill(holder, path, side);
        return holder;
    }

    private static readonly Glyph NoIcon = new(0xF124, true);

    /// <summary>
    /// Only the holder passed in is touched; if the cache returns null the placeholder stays.
    /// </summary>
    private static async Task Fill(Grid holder, string path, double side)
    {
        var img = await AppIconCache.Get(path);
        if (img is null) return;
        holder.Children.Clear();
        holder.Children.Add(new Image { Source = img, Width = side, Height = side, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform });
    }
}
