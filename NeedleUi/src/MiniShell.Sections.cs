/*
 * Builds parts of the shell's settings pages: the island's place field, the glass and scale
 * sliders, the shape picks, the General page with its licence, update, look, startup, sound and
 * help groups, and the licence code row. Each control is made once. Closures added to `binds`
 * later compare current state from `s` or `App.State` with what was last shown, often through a
 * string key, and touch the controls only when it differs. User edits go out through `Change` for
 * settings or `Command` for app actions. Changes that alter the island then call `PreviewIsland`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Needle.Ipc;
using Needle.Ui.Mini;
using static Needle.Ui.Mini.Kit;
using FontWeight = Windows.UI.Text.FontWeight;

namespace Needle.Ui;

/// <summary>
/// Tabs, groups and rows — the page the shell is made of.
/// </summary>
public sealed partial class MiniShell
{
    // MARK: Island place

    Grid PlaceRow()
    {
        // Both are declared before use so the key, focus and tap lambdas below can capture them.
        TextBox field = null;
        Grid cross = null;
        field = new TextBox
        {
            Text = City,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(0, 0, 2, 0),
            Margin = new Thickness(0, 2, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = Kit.Inter,
            FontSize = 12,
            TextAlignment = TextAlignment.End,
            BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent),
            Foreground = look.Label,
            PlaceholderForeground = look.Tertiary,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
            IsTextScaleFactorEnabled = false,
            UseSystemFocusVisuals = false
        };
        // `Plain` copies `field.Foreground` into the foreground theme resources, so it must run
        // after the initializer sets `Foreground`.
        Plain(field, look.Tertiary);
        field.KeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Enter)
                return;
            // The key is marked handled so Enter goes no further. Switching `IsEnabled` off and
            // back on then takes focus out of the field, which lets the bind below refresh its
            // text again.
            e.Handled = true;
            commitCity();
            field.IsEnabled = false;
            field.IsEnabled = true;
        };
        // The handlers read the `commitCity` member when they fire, so the assignment below is
        // what runs even though it comes after them.
        field.LostFocus += (_, _) => commitCity();
        commitCity = () =>
        {
            // Text is trimmed before comparing, so "  Paris " against a stored "Paris" commits
            // nothing. An empty field commits an empty city, which is how the clear button works.
            string city = field.Text.Trim();
            if (city == City)
                return;
            Change(x => x.WeatherCity = city);
        };
        // Committing on unload keeps an edit that was typed but never confirmed with Enter or a
        // focus change.
        field.Unloaded += (_, _) => commitCity();
        // The value can change behind our back.
        binds.Add(() =>
        {
            // The stored value is written back only while the field has no focus, so it never
            // overwrites text the user is typing.
            if (field.FocusState == FocusState.Unfocused)
                field.Text = City;
        });
        field.PlaceholderText = L("Island.PlaceHere");
        cross = Tap(new Grid
        {
            Width = 14,
            Height = 14,
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Colors.Transparent),
            Children = { Kit.Icon("xmark.circle.fill", 12, look.Tertiary) }
        }, () =>
        {
            field.Text = "";
            commitCity();
        });
        ToolTipService.SetToolTip(cross, L("Island.PlaceClear"));
        Grid.SetColumn(cross, 1);
        // The clear cross is shown only while the field holds text.
        void Inset() => cross.Visibility = field.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // "TextChanged" also fires for the programmatic set above.
        field.TextChanged += (_, _) => Inset();
        Inset();
        // Fixed 150 wide: the field takes the star column and the cross takes an auto column to
        // its right.
        Grid holder = new()
        {
            Width = 150,
            VerticalAlignment = VerticalAlignment.Center,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            Children = { field, cross }
        };
        // `Row` places the holder as the trailing control of a standard settings row with a label
        // and an icon.
        return Row(look, L("Island.Place"), null, "location.fill", holder);
    }

    /// <summary>
    /// Makes a TextBox look like plain row text. It overrides the template's theme resources for
    /// every pointer and focus state with a transparent background and border, the field's own
    /// foreground, the given placeholder brush and zero border thickness.
    /// </summary>
    internal static void Plain(TextBox field, Brush hint)
    {
        field.PlaceholderForeground = hint;
        SolidColorBrush quiet = new SolidColorBrush(Colors.Transparent);
        foreach (string key in new[]
        {
            "TextControlBackground", "TextControlBackgroundPointerOver",
            "TextControlBackgroundFocused", "TextControlBorderBrush",
            "TextControlBorderBrushPointerOver", "TextControlBorderBrushFocused"
        })
            field.Resources[key] = quiet;
        foreach (string key in new[]
        {
            "TextControlForeground", "TextControlForegroundPointerOver",
            "TextControlForegroundFocused"
        })
            field.Resources[key] = field.Foreground;
        foreach (string key in new[]
        {
            "TextControlPlaceholderForeground",
            "TextControlPlaceholderForegroundPointerOver",
            "TextControlPlaceholderForegroundFocused"
        })
            field.Resources[key] = hint;
        field.Resources["TextControlBorderThemeThickness"] = new Thickness(0);
        field.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        field.Loaded += (_, _) =>
        {
            // The horizontal scrollbar sits on a template part that exists only after load. It is
            // set through reflection because the part's type is not known here.
            DependencyObject scroll = Find(field, "ContentElement");
            if (scroll is not null && scroll.GetType().GetProperty("HorizontalScrollBarVisibility") is { } scrollbar)
                scrollbar.SetValue(scroll, ScrollBarVisibility.Hidden);
        };
        // The width is reset to auto (NaN) after every size change, so the field keeps sizing to
        // its content.
        void Inset() => field.Width = double.NaN;
        field.SizeChanged += (_, _) => Inset();
        // Each focus arms a one-shot handler, so the first selection change after focusing selects
        // the whole text.
        field.GotFocus += (_, _) => field.SelectionChanged += SelectAll;
        void SelectAll(object _, RoutedEventArgs e)
        {
            // The handler removes itself first, so the selection change caused by `SelectAll` does
            // not trigger it again.
            field.SelectionChanged -= SelectAll;
            // Done through the selection itself rather than chasing the
            // platform event.
            field.SelectAll();
        }
    }

    /// <summary>
    /// Depth-first pre-order search below `root`, not `root` itself. Each child is checked before
    /// its descendants and the first `FrameworkElement` with the name wins. Returns null when
    /// nothing matches.
    /// </summary>
    static DependencyObject Find(DependencyObject root, string name)
    {
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(root); i < n; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement fe && fe.Name == name)
                return child;
            DependencyObject deeper = Find(child, name);
            if (deeper is not null)
                return deeper;
        }
        return null;
    }

    // MARK: Looks

    string TintDetail =>
        s.GlassTint < .1 ? L("Glass.Clear")
        : s.GlassTint < .45 ? L("Glass.Light")
        : s.GlassTint > .85 ? L("Glass.Dark")
        : L("Glass.Tinted");

    /// <summary>
    /// The detail text comes from `TintDetail`: below .1 is Clear, below .45 Light, above .85 Dark,
    /// and anything else Tinted, so .5 shows Tinted and .9 shows Dark.
    /// </summary>
    StackPanel GlassRow() =>
        SliderRow(L("Island.Glass"), "drop.halffull", () => s.GlassTint,
            () => TintDetail,
            v =>
            {
                // The value is stored to three decimals, and the island is previewed on every
                // move.
                Change(x => x.GlassTint = Math.Round(v, 3));
                PreviewIsland();
            }, L("Glass.ClearEnd"), L("Glass.DarkEnd"));

    /// <summary>
    /// The slider's 0..1 maps linearly onto a scale of .85..1.2. The position is (scale − .85) /
    /// .35, so t = 0 stores .85 and shows 85%, and t = 1 stores 1.2 and shows 120%.
    /// </summary>
    StackPanel ScaleRow() =>
        SliderRow(L("Island.Scale"), "arrow.up.left.and.arrow.down.right", () => (s.IslandScaleClamped - .85) / .35,
            () => string.Format(L("Island.ScaleValue"), (int)Math.Round(s.IslandScaleClamped * 100)),
            t =>
            {
                Change(x => x.IslandScale = Math.Round(.85 + t * .35, 3));
                PreviewIsland();
            }, L("Island.ScaleSmaller"), L("Island.ScaleLarger"));

    /// <summary>
    /// A tile with a shape picture, its name and a description. The `edge` border lies over the
    /// thumbnail in the same grid cell and carries the selection highlight.
    /// </summary>
    StackPanel ShapeChoice(string shape)
    {
        StackPanel stack = new() { Spacing = 5 };
        ShapePicture picture = new(shape == "floating");
        Border thumbnail = new() { Height = 70, CornerRadius = new CornerRadius(9), Child = picture };
        long? wallpaperSeen = App.State.Wallpaper;
        // The picture is told about a wallpaper change only when the value differs from the last
        // one seen, including changes to or from null.
        binds.Add(() =>
        {
            if (EqualityComparer<long?>.Default.Equals(App.State.Wallpaper, wallpaperSeen))
                return;
            wallpaperSeen = App.State.Wallpaper;
            picture.WallpaperChanged();
        });
        Border edge = new() { Height = 70, CornerRadius = new CornerRadius(9) };
        Grid image = new();
        image.Children.Add(thumbnail);
        image.Children.Add(edge);
        stack.Children.Add(image);
        TextBlock name = Text(L("Shape." + shape), 11.5, Regular, look.Label);
        stack.Children.Add(name);
        stack.Children.Add(Text(L("Shape." + shape + "About"), 10, Regular, look.Secondary, true));
        // The selected shape gets an orange 2-wide border and a semibold name. The others get a .5
        // border and regular weight.
        binds.Add(() =>
        {
            bool on = s.IslandShape == shape;
            edge.BorderBrush = on ? Look.Brush(Look.Orange) : look.PrimaryBrush(.14);
            edge.BorderThickness = new Thickness(on ? 2 : .5);
            name.FontWeight = on ? Semibold : Regular;
        });
        return Tap(stack, () =>
        {
            // Tapping the shape already chosen does nothing. Otherwise the setting changes, and
            // the preview is run through `After(.2, …)`.
            if (s.IslandShape == shape)
                return;
            Change(x => x.IslandShape = shape);
            After(.2, PreviewIsland);
        });
    }

    /// <summary>
    /// Sends a single "island.preview" command through the app, keyed by the same name.
    /// </summary>
    void PreviewIsland() => ((App)Application.Current).SendLatest("island.preview",
        new UiMessage { Type = "command", Name = "island.preview" });

    // MARK: General

    StackPanel GeneralPage()
    {
        StackPanel stack = new() { Spacing = 14 };
        stack.Children.Add(AboutHeader());
        // A hole rather than a group: only its child is regenerated, so the
        // group around it stays.
        Border code = new();
        // The licence group appears only once a licence state exists and its status is not "free".
        StackPanel needleCode = ShownWhen(Group(look, L("General.Needle"), null, code),
            () => App.State.Licence is { } l && l.Status != "free");
        // Starts empty so the first licence state to arrive always builds the row.
        string shownKey = "";
        binds.Add(() =>
        {
            // The first frames run before the answer reaches the app.
            if (App.State.Licence is not { } lic)
                return;
            // The key joins every licence field the row depends on. The code row is rebuilt only
            // when one of them changes.
            string key = $"{lic.Status}|{lic.DaysLeft}|{lic.Code}|{lic.Problem}|{lic.Working}";
            if (key == shownKey)
                return;
            shownKey = key;
            code.Child = CodeRow(lic);
        });
        stack.Children.Add(needleCode);
        stack.Children.Add(UpdateGroup());
        Grid themes = new() { ColumnSpacing = 8, Padding = new Thickness(12) };
        // Theme tiles come in this fixed order, one per column. A new `ColumnDefinition` defaults
        // to one star, so the columns share the width equally.
        string[] order = { "album", "black", "white", "glass" };
        for (int i = 0; i < order.Length; i++)
        {
            themes.ColumnDefinitions.Add(new ColumnDefinition());
            StackPanel tile = ThemeChoice(order[i]);
            Grid.SetColumn(tile, i);
            themes.Children.Add(tile);
        }
        stack.Children.Add(Group(look, L("General.Look"), L("General.LookCaption"), themes));
        stack.Children.Add(Group(look, L("General.Startup"), null,
            SwitchRow(L("General.Login"), L("General.LoginDetail"), "power",
                () => App.State.Login ?? false, on => Command("login", on ? 1d : 0d), null, true)));
        stack.Children.Add(ScreenSaverGroup());
        stack.Children.Add(PerformanceGroup());
        List<UIElement> sound = new() { ShortcutRow() };
        // The switch to hide the system volume is added only where `CanHideSystemVolume` allows
        // it.
        if (CanHideSystemVolume)
        {
            sound.Add(Divider(look));
            sound.Add(SwitchRow(L("General.HideSystemVolume"), L("General.HideSystemVolumeDetail"),
                "speaker.slash.fill", () => s.HideSystemVolume, v => s.HideSystemVolume = v, null, false));
        }
        // The sound group is also registered under "generalSound" in `spots`.
        stack.Children.Add(spots["generalSound"] = Group(look, L("General.Sound"), null, sound.ToArray()));
        // The Discord group is added only when `DiscordPresence.Available` is true.
        if (Needle.Social.DiscordPresence.Available)
            stack.Children.Add(Group(look, L("General.Discord"), null,
                SwitchRow(L("General.DiscordStatus"), L("General.DiscordStatusDetail"),
                    "dot.radiowaves.up.forward", () => s.DiscordStatus,
                    v => s.DiscordStatus = v, null, false)));
        stack.Children.Add(Group(look, L("General.Help"), null,
            LinkRow(look, L("General.HowToUse"), L("General.HowToUseDetail"), "sparkles",
                () => Command("open", null, "welcome"))));
        StackPanel text = new() { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Kit.Icon("power", 12, look.Secondary));
        text.Children.Add(Needle.Ui.Mini.Kit.Text(L("General.Quit"), 12, Medium, look.Secondary));
        // A card-styled tap target that sends "quit".
        stack.Children.Add(Tap(Kit.Card(look, new Grid { Height = 32, Children = { text } }, new Thickness(0)), () => Command("quit")));
        return stack;
    }

    StackPanel UpdateGroup()
    {
        // Falls back to a fixed default state until the app has reported one.
        UpdateState u() => App.State.Update ?? new UpdateState("idle", "1.0.0", null, 0, 0, null, null, true);
        Border slot = new();
        // The row title uses the version known when the page is built. `status` is the row's
        // secondary text, and it is filled by the bind below.
        Grid row = Row(look, string.Format(L("Updates.Needle"), u().Current), " ", "arrow.down.circle.fill", slot, out TextBlock status);
        FrameworkElement check = Icon("checkmark.circle.fill", 9.5, Look.Brush(Look.Green));
        check.Margin = new Thickness(0, 0, 4, 0);
        // Finds the panel that holds `status` and puts a two-column grid at the same index, with
        // the check icon before the status text. If no such panel exists, the icon stays out of
        // the tree.
        Panel labels = row.Children.OfType<Panel>().FirstOrDefault(p => p.Children.Contains(status));
        if (labels is not null)
        {
            int at = labels.Children.IndexOf(status);
            labels.Children.RemoveAt(at);
            Grid line = new();
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.Children.Add(check);
            Grid.SetColumn(status, 1);
            line.Children.Add(status);
            labels.Children.Insert(at, line);
        }
        string shown = "";
        binds.Add(() =>
        {
            UpdateState x = u();
            // This key holds everything the card shows, progress in whole percent.
            string key = $"{x.Phase}|{x.Release?.Version}|{x.Received * 100 / Math.Max(1L, x.Total)}|{x.Problem}|{x.LastCheckedMs}";
            if (key == shown)
                return;
            shown = key;
            // Colour and weight are reset on each change, so a Ready or failed style does not
            // carry over to the next phase.
            status.Foreground = look.Secondary; status.FontWeight = Kit.Regular;
            // The green check shows only in the "upToDate" or "idle" phase, and only after a check
            // has happened.
            check.Visibility = x.Phase is "upToDate" or "idle" && x.LastCheckedMs is not null ? Visibility.Visible : Visibility.Collapsed;
            switch (x.Phase)
            {
                case "checking": status.Text = L("Updates.Checking"); break;
                case "available":
                    status.Text = string.Format(L("Updates.Ready"), x.Release?.Version); status.Foreground = Look.Brush(Look.Blue);
                    status.FontWeight = Kit.Medium; break;
                case "downloading":
                    // A percentage is shown only when the total size is known.
                    status.Text = x.Total > 0 ? string.Format(L("Updates.Downloading"), x.Received * 100 / x.Total) : L("Updates.DownloadingPlain"); break;
                case "installing": status.Text = L("Updates.Installing"); break;
                case "failed": status.Text = x.Problem ?? ""; status.Foreground = Look.Brush(Look.Red); break;
                default:
                    // With no check time the text reads NotYet. Otherwise a check made today shows
                    // the short time and an older one shows the abbreviated date. NoFeed replaces
                    // Newest when "upToDate" comes with a problem.
                    if (x.LastCheckedMs is not { } ms) { status.Text = L("Updates.NotYet"); break; }
                    var d = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
                    status.Text = string.Format(L(x.Phase == "upToDate" && x.Problem is not null ? "Updates.NoFeed" : "Updates.Newest"),
                        d.Date == DateTime.Today ? d.ToString("t", CultureInfo.CurrentCulture) : d.ToString(AbbreviatedDate, CultureInfo.CurrentCulture));
                    break;
            }
            // This return comes after the status text is updated, so only the slot keeps its
            // existing spinner.
            bool busy = x.Phase is "checking" or "downloading" or "installing";
            // A spinner already shown is kept, so it does not restart on every busy refresh.
            if (busy && slot.Child is Grid spin && spin.Tag as string == "spinner")
                return;
            // The Update button needs a known release; a failure without one falls back to Check.
            slot.Child = x.Phase is "available" or "failed" && x.Release is not null
                ? Kit.Button(look, L("Updates.Update"), () => Command("open", null, "update"), true)
                : busy ? Spinner() : Kit.Button(look, L("Updates.Check"), () => Command("update.check"), true);
        });
        return Group(look, L("Updates.Title"), null,
            row,
            Divider(look),
            SwitchRow(L("Updates.Auto"), L("Updates.AutoDetail"), "clock.arrow.circlepath",
                () => u().AutoCheck, v => Command("update.auto", v ? 1 : 0), null, true),
            Divider(look),
            LinkRow(look, L("Updates.WhatsNew"), string.Format(L("Updates.WhatsNewDetail"), u().Current),
                "sparkles", () => Command("open", null, "whatsnew")));
    }

    Grid Spinner()
    {
        // The spinner is told to draw for a light look when `look.Dark` is false, and it is tagged
        // so the update bind can recognise it.
        Grid spinner = Kit.Spinner(!look.Dark);
        spinner.Tag = "spinner";
        return spinner;
    }

    // ".LongDatePattern" already carries this culture's order and separators.
    static string AbbreviatedDate
    {
        get
        {
            // Removes the weekday and shortens the month name. For example, "dddd, MMMM d, yyyy"
            // becomes "MMM d, yyyy". The fixed pattern is used if nothing is left.
            string shown = CultureInfo.CurrentCulture.DateTimeFormat.LongDatePattern;
            shown = Regex.Replace(shown, @"dddd[,.]?\s*", "").Replace("MMMM", "MMM").Trim();
            return shown.Length > 0 ? shown : "MMM d, yyyy";
        }
    }

    /// <summary>
    /// Builds the licence row for the given state. The General page swaps it into its `code` slot
    /// whenever the licence key changes.
    /// </summary>
    StackPanel CodeRow(LicenceState lic)
    {
        StackPanel holder = new();
        switch (lic.Status)
        {
            case "activated":
                // While `Working` is set, the button reads TurningOff and is disabled.
                holder.Children.Add(Row(look, L("Code.Yours"), lic.Code,
                    "checkmark.seal.fill", Button(look, lic.Working ? L("Code.TurningOff") : L("Code.TurnOff"), () => Command("deactivate"), !lic.Working)));
                if (lic.Problem is { } problem)
                {
                    // Not `look.Orange`, which is the highlight only.
                    TextBlock note = Text(Needle.Localization.Strings.Get("Licence.Problem." + problem),
                        10.5, Regular, Look.Brush(Look.Red), true);
                    note.Margin = new Thickness(12, 0, 12, 8);
                    holder.Children.Add(note);
                }
                break;
            case "trial":
                holder.Children.Add(Row(look, L("Code.Trial"),
                    lic.DaysLeft == 1 ? L("Code.DayLeft") : string.Format(L("Code.DaysLeft"), lic.DaysLeft),
                    "gift.fill", Button(look, L("Code.Enter"), () => Command("open", null, "code"), true)));
                break;
            // Every status other than "activated" or "trial" shows the ended row with the button
            // to enter a code.
            default:
                holder.Children.Add(Row(look, L("Code.Ended"), L("Code.EndedDetail"),
                    "pause.circle.fill", Button(look, L("Code.Enter"), () => Command("open", null, "code"), true)));
                break;
        }
        return holder;
    }
}
