using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Needle.Desktop;
using Needle.Displays;
using Needle.Live;
using Needle.Lyrics;
using Needle.Settings;
using Needle.Ui.Mini;

namespace Needle.Ui;

public sealed partial class MiniShell : UserControl
{
    /// Row that picks a display for an effect (island/desktop/glow).
    private Grid ChoiceRow(
        string title,
        string sf,
        Func<string> get,
        Action<string> set,
        string[] words,
        bool all,
        Func<string, string> detail)
    {
        // The label shows a short title and the sublabel below shows the exact pick.
        var label = Kit.Text(ChoiceTitle(get()), 11.5, Kit.Regular, look.Label);

        // A field box that opens the picker; a chevron pair marks it as a menu.
        label.MaxWidth = 150;
        var pill = PopUp(label);

        // The sublabel is the only place the exact pick shows, so it names it.
        var row = Kit.Row(look, title, detail(get()), sf, pill, out var detailText);

        // The picker is a menu: the word choices, then each connected screen, then "all" where
        // the effect can show everywhere. The current value is ticked.
        Kit.Tap(pill, () =>
        {
            var now = get();
            var menu = new MenuFlyout();
            var picked = false;
            void Item(string value, string text, bool? isOn)
            {
                // A null isOn ticks by a case-insensitive match against the current value.
                var ticked = isOn ?? string.Equals(value, now, StringComparison.OrdinalIgnoreCase);
                picked |= ticked;
                var item = new ToggleMenuFlyoutItem { Text = text, IsChecked = ticked };
                // Every pick is saved straight away; picking the current value changes nothing.
                item.Click += (_, _) => { if (!string.Equals(value, get(), StringComparison.OrdinalIgnoreCase)) Change(_ => set(value)); };
                menu.Items.Add(item);
            }
            foreach (var w in words) Item(w, ChoiceTitle(w), null);
            menu.Items.Add(new MenuFlyoutSeparator());
            var screens = Screens;
            var names = ScreenNames(screens);
            var pick = DisplayChoice.IsMonitor(now) ? DisplayChoice.Find(now, screens) : null;
            for (var i = 0; i < screens.Count; i++) Item(DisplayChoice.ValueOf(screens[i]), names[i], ReferenceEquals(screens[i], pick));
            // A saved monitor that matches none of the screens shows as a disabled ticked "away" entry.
            if (!picked && DisplayChoice.IsMonitor(now))
                menu.Items.Add(new ToggleMenuFlyoutItem { Text = L("Displays.Away"), IsChecked = true, IsEnabled = false });
            if (all)
            {
                menu.Items.Add(new MenuFlyoutSeparator());
                Item("all", L("Displays.All"), null);
            }
            menu.Closed += (_, _) => MenuClosed?.Invoke();
            menu.ShowAt(pill);
        });

        // Both texts read get() again on each refresh, so a change made elsewhere also shows here.
        binds.Add(() =>
        {
            label.Text = ChoiceTitle(get());
            detailText.Text = detail(get());
        });

        return row;
    }

    /// A field box with a chevron pair marking it as a menu. Shared by the
    /// display pickers and the arrangement picker.
    private Border PopUp(TextBlock label)
    {
        label.VerticalAlignment = VerticalAlignment.Center;

        var chevrons = new StackPanel { Spacing = -3.5, VerticalAlignment = VerticalAlignment.Center };
        chevrons.Children.Add(Kit.Icon("chevron.up", 6.5, look.Secondary));
        chevrons.Children.Add(Kit.Icon("chevron.down", 6.5, look.Secondary));

        var body = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        body.Children.Add(label);
        body.Children.Add(chevrons);

        return new Border
        {
            Height = 20,
            Padding = new Thickness(8, 0, 6, 0),
            CornerRadius = new CornerRadius(6),
            Background = look.PrimaryBrush(look.Dark ? 0.10 : 0.06),
            BorderBrush = look.PrimaryBrush(look.Dark ? 0.06 : 0.08),
            BorderThickness = new Thickness(0.5),
            Child = body,
        };
    }

    /// The arrangement card: a picture of the desks first, then the numbered
    /// list of displays they are drawn from. One reads the other: each pill is
    /// numbered, and that number names the matching row below.
    private StackPanel Arrangement()
    {
        var panel = new StackPanel();

        var picture = new Grid { Height = 118, Padding = new Thickness(12, 14, 12, 12) };
        var list = new StackPanel();

        panel.Children.Add(picture);
        panel.Children.Add(list);

        // Starts empty so the first bind run always draws.
        var drawn = "";

        // It only redraws when the picture's reading changed.
        binds.Add(() =>
        {
            var screens = Screens;
            // The key joins the screens with the three placements, so any change to monitors or to
            // where an effect goes forces a redraw, and an unchanged reading skips the rebuild.
            var key = $"{string.Join("|", screens)}|{s.IslandMonitor}|{s.DesktopMonitor}"
                + $"|{s.GlowMonitor}";
            if (key == drawn) return;
            drawn = key;

            picture.Children.Clear();
            picture.Children.Add(Desk(screens));

            list.Children.Clear();
            var names = ScreenNames(screens);

            // Rows are numbered from 1 in screens order, matching the numbers painted on the desk
            // tiles.
            for (var i = 0; i < screens.Count; i++)
            {
                list.Children.Add(Kit.Divider(look));
                list.Children.Add(ScreenRow(i + 1, names[i], screens[i]));
            }
        });

        return panel;
    }

    /// One display's row: its number, its name and size, and a main badge.
    private Grid ScreenRow(int number, string name, DisplayInfo d)
    {
        var row = new Grid
        {
            MinHeight = 42,
            Padding = new Thickness(12, 0, 12, 0),
            ColumnSpacing = 10,
        };

        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var badge = Kit.SettingIcon(look, "", 22);
        badge.VerticalAlignment = VerticalAlignment.Center;

        // Invariant digits keep the row number identical to the one painted on its desk tile.
        var numeral = Kit.Text(
            number.ToString(System.Globalization.CultureInfo.InvariantCulture),
            11,
            Kit.Semibold,
            look.Label);

        numeral.HorizontalAlignment = HorizontalAlignment.Center;
        numeral.VerticalAlignment = VerticalAlignment.Center;
        badge.Child = numeral;

        row.Children.Add(badge);

        var texts = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        texts.Children.Add(Kit.Text(name, 12.5, Kit.Regular, look.Label));
        texts.Children.Add(Kit.Text(
            string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                L("Displays.Size"),
                d.Width,
                d.Height,
                System.Math.Round(d.Scale * 100)),
            10.5,
            Kit.Regular,
            look.Secondary));

        Grid.SetColumn(texts, 1);
        row.Children.Add(texts);

        if (d.Main)
        {
            var mark = Kit.Badge(look, L("Displays.MainBadge"));

            Grid.SetColumn(mark, 2);
            row.Children.Add(mark);
        }

        return row;
    }

    /// The arrangement card's upper half: every display drawn to scale, with
    /// marks for where each effect is placed.
    private FrameworkElement Desk(IReadOnlyList<DisplayInfo> screens)
    {
        var desk = new Canvas { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        // With no displays the canvas stays empty at no fixed size, and Fit is never called.
        if (screens.Count == 0) return desk;

        // The monitors are scaled to fit a 320 by 92 box, which sits inside the 118 high picture
        // after its 14 and 12 padding.
        var fit = DeskLayout.Fit(DeskLayout.Rects(screens), 320, 92);

        desk.Width = fit.Width;
        desk.Height = fit.Height;

        // Where each effect is placed.
        var islandHost = Placed(s.IslandMonitor, screens);
        // A glow set to "island" follows the island's monitor, so both marks land on the same
        // tile.
        var glowMonitor = s.GlowMonitor == "island" ? s.IslandMonitor : s.GlowMonitor;
        var glowHost = Placed(glowMonitor, screens);
        var desktopHost = Placed(s.DesktopMonitor, screens);

        for (var i = 0; i < screens.Count; i++)
        {
            var d = screens[i];
            var r = fit.Places[i];
            var x = r.X;
            var y = r.Y;
            var w = r.Width;
            var h = r.Height;

            // Every monitor always shows its frame; the primary's is just
            // surfaced with a heavier weight and the primary tint.
            var tile = new Grid { Width = System.Math.Max(1, w - 3), Height = System.Math.Max(1, h - 3) };

            Canvas.SetLeft(tile, x + 1.5);
            Canvas.SetTop(tile, y + 1.5);

            tile.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(5),
                Background = Look.Brush(look.Dark ? Look.White(0.07) : Look.White(0.75)),
                BorderBrush = look.PrimaryBrush(d.Main ? (look.Dark ? 0.45 : 0.35) : (look.Dark ? 0.18 : 0.14)),
                BorderThickness = new Thickness(d.Main ? 1 : 0.75),
            });

            var glow = Drawn(d, glowMonitor, glowHost);

            if (glow > 0)
            {
                tile.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(5),
                    BorderThickness = new Thickness(1.6),
                    Opacity = glow,
                    BorderBrush = new LinearGradientBrush
                    {
                        StartPoint = new Windows.Foundation.Point(0, 0),
                        EndPoint = new Windows.Foundation.Point(1, 1),
                        GradientStops =
                        {
                            new GradientStop { Color = Look.Pink, Offset = 0 },
                            new GradientStop { Color = Look.Violet, Offset = 1 },
                        },
                    },
                });
            }

            var island = Drawn(d, s.IslandMonitor, islandHost);

            if (island > 0)
            {
                tile.Children.Add(new Border
                {
                    Width = System.Math.Clamp(w * 0.20, 12, 28),
                    Height = 5,
                    CornerRadius = new CornerRadius(2.5),
                    Margin = new Thickness(0, 3, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                    Background = Look.Brush(Look.Black(0.92)),
                    BorderBrush = Look.Brush(look.Dark ? Look.White(0.22) : Look.Black(0)),
                    BorderThickness = new Thickness(look.Dark ? 0.5 : 0),
                    Opacity = island,
                });
            }

            if (Hosts(d, desktopHost))
            {
                // The disc is 20 percent of the tile height, held between 7 and 12.
                var disc = Kit.Icon("opticaldisc.fill", System.Math.Clamp(h * 0.20, 7, 12), look.PrimaryBrush(0.55));

                disc.HorizontalAlignment = HorizontalAlignment.Left;
                disc.VerticalAlignment = VerticalAlignment.Bottom;
                disc.Margin = new Thickness(5, 0, 0, 5);
                tile.Children.Add(disc);
            }

            // The number is 26 percent of the tile height, held between 11 and 17, and it is drawn
            // last so it sits over the effect marks.
            var number = Kit.Text((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), System.Math.Clamp(h * 0.26, 11, 17), Kit.Semibold, look.PrimaryBrush(d.Main ? 0.75 : 0.50));

            number.HorizontalAlignment = HorizontalAlignment.Center;
            number.VerticalAlignment = VerticalAlignment.Center;
            tile.Children.Add(number);

            desk.Children.Add(tile);
        }

        return desk;
    }

    /// The Live page's reading of a saved motion.
    private LiveSceneKind LyricsLiveNow => LiveCatalog.Parse(s.LyricsLiveScene);

    /// A motion's preview still as a brush, or null where it has none.
    private static Brush? SceneStill(LiveSceneKind kind, int pixels)
    {
        // A scene with no jpg preview on disk gets null, and callers fall back to a plain fill.
        var path = LivePreview(kind, "jpg");

        if (!System.IO.File.Exists(path)) return null;

        return new Microsoft.UI.Xaml.Media.ImageBrush
        {
            ImageSource = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new System.Uri(path)) { DecodePixelWidth = pixels },
            Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
        };
    }

    /// Keeps the page to whatever is on screen: remembers it, lets its
    /// controls be released when it goes, and refreshes an open picker.
    private void LyricsPageMade(StackPanel page)
    {
        lyricsPageNow = page;

        page.Unloaded += (_, _) =>
        {
            // A newer page may already be current by the time this one unloads, so only a match is
            // cleared.
            if (lyricsPageNow == page) lyricsPageNow = null;
            // Only a picker opened from this very page closes with it; a picker tied to a newer
            // page stays open.
            if (liveSheetPage == page) CloseLivePicker(animate: false);
        };

        // Picking rebuilds the page, and the picker shows this page's choice.
        if (liveSheet != null)
        {
            CloseLivePicker(animate: false);
            OpenLivePicker(animate: false);
        }
    }

    /// Switches the lyrics backdrop to Live where needed and opens the picker.
    private void PickLive()
    {
        // The backdrop is only written when it differs, so opening the picker does not trigger a
        // needless settings change.
        if (LyricsBackdropNow != LyricsBackdrop.Live) Change(x => x.LyricsBackdrop = LyricsLook.Key(LyricsBackdrop.Live));

        OpenLivePicker();
    }

    /// The page's choice as a row: the chosen motion with a Change opener.
    private Grid LyricsLiveRow()
    {
        var row = new Grid
        {
            MinHeight = 44,
            Padding = new Thickness(12, 8, 12, 8),
            ColumnSpacing = 10,
        };

        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var still = new Border
        {
            Width = 42,
            Height = 27,
            CornerRadius = new CornerRadius(6),
            VerticalAlignment = VerticalAlignment.Center,
            BorderBrush = look.PrimaryBrush(0.14),
            BorderThickness = new Thickness(0.5),
        };

        row.Children.Add(still);

        var texts = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        var name = Kit.Text("", 12.5, Kit.Regular, look.Label);
        var detail = Kit.Text("", 10.5, Kit.Regular, look.Secondary, true);

        detail.MaxLines = 2;
        texts.Children.Add(name);
        texts.Children.Add(detail);

        Grid.SetColumn(texts, 1);
        row.Children.Add(texts);

        var change = Kit.Button(look, LyricsText("LiveChange"), () => OpenLivePicker(), true);

        Grid.SetColumn(change, 2);
        row.Children.Add(change);

        // Null at first, so the first refresh always loads the still.
        LiveSceneKind? stillOf = null;

        binds.Add(() =>
        {
            var now = LyricsLiveNow;

            // The still is a file read, so it follows only an actual change.
            if (now != stillOf)
            {
                stillOf = now;
                still.Background = SceneStill(now, 96) ?? Look.Brush(Look.Gray(0.05));
                name.Text = Needle.Localization.Strings.Get(LiveCatalog.NameKey(now));
            }

            // A locked motion says so right under its name.
            var locked = LiveCatalog.Locked(now, App.EntitledStatus());

            // The lock note names the default motion, and it collapses entirely when the motion is
            // unlocked.
            detail.Text = locked ? Kit.NoLoneWord(string.Format(LyricsText("LiveLocked"), Needle.Localization.Strings.Get(LiveCatalog.NameKey(LiveSceneKind.Wall)))) : "";
            detail.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        });

        return Kit.Tap(row, () => OpenLivePicker());
    }

    /// Opens the catalogue over the whole window. The picker lives on [root],
    /// so it covers the rest alike.
    private void OpenLivePicker(bool animate = true)
    {
        if (liveSheet != null) return;

        var overlay = new Grid();
        var dim = new Border { Background = Look.Brush(Look.Black(look.Dark ? 0.45 : 0.25)) };

        dim.Tapped += (_, e) =>
        {
            e.Handled = true;
            CloseLivePicker();
        };

        overlay.Children.Add(dim);

        // binds grows while LiveSheet() builds the sheet, so everything past this count belongs to
        // the sheet alone; CloseLivePicker removes exactly that slice again.
        var marker = binds.Count;
        var sheet = LiveSheet();

        // Taken before the sheet is added to root, so the slice holds only the sheet's own reads
        // and no later page reads.
        liveSheetBinds = binds.GetRange(marker, binds.Count - marker);

        overlay.Children.Add(sheet);
        root.Children.Add(overlay);
        liveSheet = overlay;
        liveSheetPage = lyricsPageNow;

        // The flag keeps a reopen from hooking the key and window handlers a second time, which
        // would run each keystroke twice.
        if (!liveSheetHooked)
        {
            PreviewKeyDown += LiveSheetKey;
            WindowSeen += LiveSheetWindow;
            liveSheetHooked = true;
        }

        // Focus the window root so the sheet's keys reach it.
        if (IsTabStop)
        {
            Focus(FocusState.Programmatic);
        }

        // The sheet's reads run once now because they would otherwise wait for the next general
        // refresh to fill in.
        foreach (var read in liveSheetBinds) read();

        // With animation off, or while PosedDark is set, the sheet appears at once with no fade or
        // slide.
        if (!animate || PosedDark != null) return;

        overlay.Opacity = 0;
        Kit.Fade(overlay, 1, 0.2);

        sheet.Translation = new System.Numerics.Vector3(0, -8, 0);
        sheet.TranslationTransition = new Vector3Transition { Duration = TimeSpan.FromSeconds(0.22) };
        // The offset is set before load and cleared on Loaded, so the transition runs from 8
        // pixels up to rest instead of starting in place.
        sheet.Loaded += (_, _) => sheet.Translation = System.Numerics.Vector3.Zero;
    }

    /// Closes the catalogue and lets its looped stills go.
    private void CloseLivePicker(bool animate = true)
    {
        if (liveSheet is not { } overlay) return;

        // The fields are cleared before the fade, so a reopen during the 0.15 second fade builds a
        // fresh sheet while this overlay is still fading out.
        liveSheet = null;
        liveSheetPage = null;
        liveSheetScroll = null;

        var loops = liveSheetLoops;

        // The looped stills are held before the reference is dropped, so nothing keeps looping
        // once the sheet is gone.
        loops?.Hold();
        liveSheetLoops = null;

        // A close before any open finds liveSheetBinds null, hence the empty fallback.
        foreach (var drop in liveSheetBinds ?? [])
        {
            binds.Remove(drop);
        }
        liveSheetBinds = [];

        if (liveSheetHooked)
        {
            PreviewKeyDown -= LiveSheetKey;
            WindowSeen -= LiveSheetWindow;
            liveSheetHooked = false;
        }

        // The fading overlay stops taking taps so it cannot be closed twice or block the page
        // during its fade.
        overlay.IsHitTestVisible = false;

        if (!animate || PosedDark != null)
        {
            Remove();
            return;
        }

        Kit.Fade(overlay, 0, 0.15);
        // Removal waits 0.16 seconds, just past the 0.15 second fade, so the overlay is not cut
        // off mid-fade.
        After(0.16, Remove);

        void Remove() => root.Children.Remove(overlay);
    }

    /// Hiding the window means a new show starts with this unset.
    private void LiveSheetWindow(bool seen)
    {
        if (!seen) CloseLivePicker(animate: false);
    }

    /// Escape or Enter closes the catalogue; the arrows, page keys, Home and
    /// End move its scroll while it is open.
    private void LiveSheetKey(object sender, KeyRoutedEventArgs e)
    {
        if (liveSheet == null) return;

        if (e.Key is VirtualKey.Escape or VirtualKey.Enter)
        {
            e.Handled = true;
            CloseLivePicker();

            return;
        }

        if (liveSheetScroll is not { } scroll) return;

        // A page moves one viewport less 40, so one line of context carries over, and it never
        // moves less than 40.
        var step = Math.Max(40, scroll.ViewportHeight - 40);
        var offset = scroll.VerticalOffset;

        double? target = e.Key switch
        {
            VirtualKey.PageDown => offset + step,
            VirtualKey.PageUp => offset - step,
            VirtualKey.Down => offset + 40,
            VirtualKey.Up => offset - 40,
            VirtualKey.Home => 0,
            VirtualKey.End => scroll.ScrollableHeight,
            _ => null,
        };

        // Other keys are left unhandled so they still reach the sheet's own controls.
        if (target is not { } to) return;

        e.Handled = true;

        // The target is clamped so Up at the top or PageDown near the end stays within the scroll
        // range.
        scroll.ChangeView(null, Math.Clamp(to, 0, scroll.ScrollableHeight), null, disableAnimation: false);
    }
}
