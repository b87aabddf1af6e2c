using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Windows.Graphics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Needle.Desktop;
using Needle.Settings;
using Needle.Ui.Mini;
using R = Needle.Localization.Strings;
using static Microsoft.UI.Xaml.Controls.StackPanel;

namespace Needle.Ui;

public sealed partial class MiniShell : UserControl
{
    private StackPanel LiveGroup()
    {
        // A card counts as picked only while the desktop style is the live desktop and its scene
        // matches. The same scene under another style shows unpicked.
        var cards = LiveCards(kind => Desktop.DesktopStyles.Parse(s.DesktopStyle) == Desktop.DesktopStyle.LiveDesktop
            && Live.LiveCatalog.Parse(s.LiveScene) == kind,
            kind =>
            {
                // Picking a scene also switches the desktop style to the live desktop and turns
                // the turntable on, all in one change.
                Change(x =>
                {
                    x.LiveScene = Live.LiveCatalog.Raw(kind);
                    x.DesktopStyle = Desktop.DesktopStyles.Raw(Desktop.DesktopStyle.LiveDesktop);
                    x.DesktopTurntable = true;
                });
            });
        // The slider runs 0 to 1 across a reaction range of 0.4 to 1.6. A reaction of 1.0 sits at
        // (1.0 - 0.4) / 1.2 = 0.5 and reads "100%". Writing back 0.5 gives 0.4 + 0.5 * 1.2 = 1.0,
        // rounded to two places.
        var behind = SliderRow(L("Live.Reaction"), "waveform", () => (Live.LiveCatalog.Reaction(s.LiveReaction) - 0.4) / (1.6 - 0.4),
            () => $"{Math.Round(Live.LiveCatalog.Reaction(s.LiveReaction) * 100)}%", t =>
                Change(x => x.LiveReaction = Math.Round(0.4 + t * (1.6 - 0.4), 2)),
            L("Live.Calm"), L("Live.Strong"));
        // Speed spans 0.5 to 1.6, so the width is 1.1. A speed of 1.05 sits at (1.05 - 0.5) / 1.1
        // = 0.5, and t = 1 writes 1.6.
        var speed = SliderRow(L("Live.Speed"), "timer", () => (Live.LiveCatalog.Speed(s.LiveSpeed) - 0.5) / 1.1,
            () => $"{Math.Round(Live.LiveCatalog.Speed(s.LiveSpeed) * 100)}%", t =>
                Change(x => x.LiveSpeed = Math.Round(0.5 + t * 1.1, 2)),
            L("Live.Slower"), L("Live.Faster"));
        var always = SwitchRow(L("Desktop.LiveAlways"), L("Desktop.LiveAlwaysDetail"), "photo.fill",
            () => s.LiveAlways,
            v => { s.LiveAlways = v; if (v) s.DesktopTurntable = true; });
        always.Padding = new Thickness(12, 5, 12, 5);
        var group = Kit.Group(look, L("Live.Group"), L("Live.Caption"), always,
            Kit.Divider(look), LiveTroubleLine(), cards, Kit.Divider(look), behind, Kit.Divider(look), speed);
        spots["livePicker"] = group;
        // The entry is removed only if it still points at this group, so a newer group stored
        // under the same key is not dropped when this one unloads.
        group.Unloaded += (_, _) => { if (spots.TryGetValue("livePicker", out var held) && held == group) spots.Remove("livePicker"); };
        return ShownWhen(group, () => Desktop.DesktopStyles.Parse(s.DesktopStyle) == Desktop.DesktopStyle.LiveDesktop);
    }

    // Every scene as a card, three to a row, the picked one marked.
    private Grid LiveCards(Func<Live.LiveSceneKind, bool> picked, Action<Live.LiveSceneKind> pick,
        string lockedPicked = "Live.LockedPicked", LoopPool? pool = null)
    {
        var grid = new Grid { ColumnSpacing = 10, RowSpacing = 14, Padding = new Thickness(12, 12, 12, 14) };
        for (var c = 0; c < 3; c++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Rounds the row count up, so seven scenes give (7 + 2) / 3 = 3 rows.
        for (var r = 0; r < (Live.LiveCatalog.All.Length + 2) / 3; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // One pool for every card, the caller's if it gives one.
        var loops = pool ?? new LoopPool(DispatcherQueue, "live cards");
        for (var i = 0; i < Live.LiveCatalog.All.Length; i++)
        {
            var kind = Live.LiveCatalog.All[i];
            // The card reads picked through a callback, so each refresh of the binds re-checks it
            // against the current settings.
            var card = LiveCard(kind, () => picked(kind), () => pick(kind), lockedPicked, loops);
            Grid.SetColumn(card, i % 3);
            Grid.SetRow(card, i / 3);
            grid.Children.Add(card);
        }
        var watching = false;
        void Airing() { if (grid.ActualHeight > 0 && IsWindowVisible() && IsActive) watching = true; }
        grid.Loaded += (_, _) => Airing();
        grid.Unloaded += (_, _) => watching = false;
        return grid;
    }

    // Why the scenes cannot play here, one line, shown only when there is a reason.
    private TextBlock LiveTroubleLine()
    {
        var trouble = Kit.Text("", 11, Kit.Regular, look.Secondary, wrap: true);
        trouble.Margin = new Thickness(12, 12, 12, 0);
        // The bind keeps the text current on later refreshes. The line below fills it at once for
        // the first showing.
        binds.Add(() => trouble.Text = LiveTroubleText() ?? "");
        trouble.Text = LiveTroubleText() ?? "";
        return ShownWhen(trouble, () => LiveTroubleText() != null);
    }

    private static string? LiveTroubleText()
    {
        return App.State.LiveTrouble switch
        {
            "software" => L("Live.TroubleSoftware"),
            "unsupported" => L("Live.TroubleUnsupported"),
            "failing" => L("Live.TroubleFailing"),
            _ => null,
        };
    }

    // A scene's preview in the app's assets, by extension.
    private static string LivePreview(Live.LiveSceneKind kind, string ext) => Path.Combine(AppContext.BaseDirectory,
        "Assets", "Live", "Previews", Live.LiveCatalog.Raw(kind) + "." + ext);

    // Layered shadow borders under a card, each grown by its drop and darkened by its alpha.
    private static Grid CardShadow((double drop, double alpha)[] layers)
    {
        var holder = new Grid { IsHitTestVisible = false };
        foreach (var (drop, alpha) in layers)
            holder.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(SaleGlowDrop + drop),
                Margin = new Thickness(-drop, 2 - drop, -drop, -2 - drop),
                Background = Look.Brush(Look.Black(alpha)),
            });
        return holder;
    }

    private FrameworkElement LiveCard(Live.LiveSceneKind kind, Func<bool> picked, Action pick,
        string lockedPicked, LoopPool loops)
    {
        var name = R.Get(Live.LiveCatalog.NameKey(kind));
        var hint = R.Get(Live.LiveCatalog.HintKey(kind));
        // The still preview, if the build has one.
        var picture = File.Exists(LivePreview(kind, "jpg"))
            ? new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(LivePreview(kind, "jpg")))
            { DecodePixelWidth = 360 }
            : null;
        var card = new Grid
        {
            Background = Look.Brush(Look.Gray(0, 1)), CornerRadius = new CornerRadius(SaleGlowDrop),
        };
        card.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(SaleGlowDrop),
            Background = picture != null
                ? new ImageBrush { ImageSource = picture, Stretch = Stretch.UniformToFill }
                : Look.Brush(Look.Gray(0.05, 1)),
        });
        // Holds the looping preview, faded in while it plays.
        var arrives = new Grid
        {
            CornerRadius = new CornerRadius(SaleGlowDrop), IsHitTestVisible = false, Opacity = 0,
            OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromSeconds(0.25) },
        };
        card.Children.Add(arrives);
        var glow = new Border { CornerRadius = new CornerRadius(SaleGlowDrop), IsHitTestVisible = false };
        card.Children.Add(glow);
        var check = new Border
        {
            Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Margin = new Thickness(6),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Background = Look.Brush(Look.White(1)), IsHitTestVisible = false,
            Child = Kit.Icon("checkmark", 9, Look.Brush(Look.Gray(0, 1))),
        };
        card.Children.Add(check);
        var locked = new Border
        {
            Height = 20, CornerRadius = new CornerRadius(SaleGlowDrop), Margin = new Thickness(6),
            Padding = new Thickness(6, 0, 6, 0), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Background = Look.Brush(Look.Rgba(0, 0, 0, 0.6)), IsHitTestVisible = false,
            Child = Kit.Icon("lock.fill", 11, Look.Brush(Look.White(0.95))),
        };
        card.Children.Add(locked);
        // Clips the card to its own bounds.
        card.SizeChanged += (_, _) => card.Clip = new RectangleGeometry
        {
            Rect = new Windows.Foundation.Rect(0, 0, card.ActualWidth, card.ActualHeight),
        };
        // The picked shadow over the plain one, both under the card.
        var shadowPicked = CardShadow(PickedShadow);
        var shadowPlain = CardShadow(PlainShadow);
        var stack = new StackPanel { Spacing = 6 };
        // Later children draw on top: the plain shadow first, the picked shadow over it, then the
        // card over both.
        stack.Children.Add(new Grid { Children = { shadowPlain, shadowPicked, card } });
        var label = Kit.Text(name, 12, Kit.Medium, look.Label);
        label.Margin = new Thickness(2, 0, 0, 0);
        label.MaxLines = 1;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        stack.Children.Add(label);
        var hovered = false; var playing = false; var coming = true;
        LoopPool.Loop? loop = null; Timer? fadeOut = null;
        var mp4 = LivePreview(kind, "mp4");
        // The hint on a tooltip, set only when it would not fit on the card.
        string? tipShown = null;
        stack.SizeChanged += (_, _) =>
        {
            var wanted = Live.LiveCatalog.HintFitsCard(hint, ActualWidth) ? null : hint;
            // Skips the tooltip calls when the wanted tip has not changed, since size changes fire
            // often.
            if (wanted == tipShown) return;
            ToolTipService.SetToolTip(stack, tipShown = wanted);
            ToolTipService.SetPlacement(stack, PlacementMode.Top);
        };
        // Scale changes animate.
        stack.ScaleTransition = new Vector3Transition { Duration = TimeSpan.FromSeconds(0.18) };
        // The check on the picked card, the lock on the others; the picked shadow shows only then.
        void Marked()
        {
            var on = picked();
            check.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            locked.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            // The Paper scene gets a darker picked shadow, 0.55 against 0.32 for the others.
            shadowPicked.Opacity = !on ? 0 : kind == Live.LiveSceneKind.Paper ? 0.55 : 0.32;
        }
        binds.Add(Marked);
        // Plays the looping preview while the card is hovered in an active window.
        void Start()
        {
            // An existing loop means one is already playing. The hover, visibility and active
            // checks keep a preview from starting in a hidden or inactive window.
            if (loop != null || !hovered || !IsWindowVisible() || !IsActive) return;
            playing = true;
            // Runs when the loop ends. It releases the loop back to the pool, then fades the
            // overlay 200 ms later.
            loop = loops.Start(mp4, () =>
            {
                if (loop != null) { loops.Stop(loop); loop = null; }
                playing = false;
                // The timer fires off the UI thread, so the opacity change is queued back onto the
                // dispatcher.
                fadeOut = new Timer(_ => DispatcherQueue.TryEnqueue(() => arrives.Opacity = 0), null, 200, Timeout.Infinite);
            });
            ToolTipService.SetToolTip(stack, tipShown = Live.LiveCatalog.HintFitsCard(hint, ActualWidth) ? hint : null);
        }
        bool Coming() => IsWindowVisible() && IsActive && hovered;
        void Stop()
        {
            // Nothing to undo while the card still counts as coming and has no loop.
            if (coming && loop == null) return;
            if (loop != null) { loops.Stop(loop); loop = null; }
            // Cancels a pending fade so it cannot hide a preview that starts again.
            fadeOut?.Dispose(); fadeOut = null;
            arrives.Opacity = 0; playing = false;
        }
        // Starts or stops the loop when that changes.
        void Reach()
        {
            var now = Coming();
            // Acts only when the hover-and-active state flips, so repeated pointer events do not
            // restart or stop the loop.
            if (now == coming) return;
            coming = now;
            if (now) Start(); else Stop();
        }
        // Shows the loop overlay while the card is hovered.
        void Arrive()
        {
            // Shows the overlay only while the card counts as coming. A pending fade is cancelled
            // first so it cannot hide it again.
            if (!coming) return;
            fadeOut?.Dispose(); fadeOut = null;
            arrives.Opacity = 1;
        }
        stack.PointerEntered += (_, _) => { hovered = true; Reach(); Arrive(); Airing(); };
        stack.PointerExited += (_, _) => { hovered = false; Reach(); };
        stack.PointerCanceled += (_, _) => { hovered = false; Reach(); };
        var watching = false;
        void Airing() { if (stack.ActualHeight > 0 && IsWindowVisible() && IsActive) watching = true; }
        stack.Loaded += (_, _) => Airing();
        stack.Unloaded += (_, _) => watching = false;
        return Kit.Tap(stack, () =>
        {
            // Tapping the card that is already picked does nothing.
            if (picked()) return;
            // With the default key the pick goes straight through; any other key goes through
            // Lock.WarnIf first.
            if (lockedPicked == "Live.LockedPicked") pick();
            else Lock.WarnIf(lockedPicked, pick);
            // Re-checks the playing state after the pick, since settings and the bound marks may
            // have changed.
            Reach(); Arrive();
        });
    }

    // The desktop player's switch, look and place.
    private StackPanel DesktopPlayerGroup()
    {
        var on = SwitchRow(L("DesktopPlayer.Switch"), L("DesktopPlayer.SwitchDetail"), "play.circle.fill",
            () => s.DesktopPlayer, v => s.DesktopPlayer = v);
        var panel = Rows(Kit.Divider(look),
            OpacityRow(L("DesktopPlayer.Opacity"), () => Looks.DesktopPlayerOpacity(s),
                v => s.DesktopPlayerOpacity = v),
            Kit.Divider(look),
            PlayerSizeRow(L("DesktopPlayer.Size"), () => Looks.DesktopPlayerSize(s), v => s.DesktopPlayerSize = v));
        var group = Kit.Group(look, L("DesktopPlayer.Group"), L("DesktopPlayer.Caption"),
            GroupExample("desktop", "player", "desktopPlayerPreview"),
            on, Kit.Divider(look), PlayerPosition(), ShownWhen(panel, () => s.DesktopPlayer));
        spots["desktopPlayer"] = group;
        group.Unloaded += (_, _) => { if (spots.TryGetValue("desktopPlayer", out var held) && held == group) spots.Remove("desktopPlayer"); };
        return group;
    }

    private StackPanel OpacityRow(string title, Func<double> get, Action<double> set)
    {
        return SliderRow(title, "drop.halffull", get,
            () => $"{Math.Round(get() * 100)}%",
            t => Change(_ => set(Math.Round(t, 2))),
            L("DesktopPlayer.NoCard"), L("DesktopPlayer.FullCard"));
    }

    private StackPanel PlayerSizeRow(string title, Func<double> get, Action<double> set)
    {
        // Size spans 0.6 to 1.6. A size of 1.1 sits at t = 0.5 and reads "110%"; t = 0 writes 0.6.
        return SliderRow(title, "arrow.up.left.and.arrow.down.right",
            () => (get() - 0.6) / 1.0,
            () => $"{Math.Round(get() * 100)}%",
            t => Change(_ => set(Math.Round(0.6 + t * 1.0, 2))),
            L("Clock.Smaller"), L("Clock.Larger"));
    }

    // Which display the player is on, whether it sits under the clock, and moving it.
    private StackPanel PlayerPosition()
    {
        var panel = new StackPanel();
        panel.Children.Add(ShownWhen(Rows(PlayerShowOnRow(), Kit.Divider(look)), () => ManyDisplays));
        panel.Children.Add(SwitchRow(L("DesktopPlayer.UnderClock"), L("DesktopPlayer.UnderClockDetail"), "clock",
            () => DesktopPlaces.PlayerUnderClock(s), v => DesktopPlaces.SetPlayerUnderClock(s, v)));
        panel.Children.Add(Kit.Divider(look));
        panel.Children.Add(MoveRow(L("DesktopPlayer.Position"), L("DesktopPlayer.MoveDetail"),
            L("DesktopPlayer.Move"), "player"));
        return panel;
    }

    // The display the player shows on, picked from a menu.
    private Grid PlayerShowOnRow()
    {
        var label = Kit.Text("", 11.5, Kit.Regular, look.Label);
        label.MaxWidth = 150; label.TextTrimming = TextTrimming.CharacterEllipsis;
        var pill = PopUp(label);
        var row = Kit.Row(look, L("DesktopPlayer.ShowOn"), null, "display", pill);
        Kit.Tap(pill, () =>
        {
            // The screens and names are captured when the menu opens, so the picked index maps
            // onto the same list the menu was built from.
            var screens = Screens;
            var names = ScreenNames(screens);
            var rows = new List<Tile>
            {
                Tile.Choice(L("Displays.BuiltIn"), "", SymbolText.MacOS, null, _ => s.DesktopPlayerDisplay == ""),
            };
            for (var i = 0; i < screens.Count; i++)
            {
                var id = screens[i].Id;
                rows.Add(Tile.Choice(names[i], "", SymbolText.MacOS, null, _ => s.DesktopPlayerDisplay == id));
            }
            // Marks a change in progress while the menu is open. Closing the menu clears it,
            // whether or not a row was picked.
            Changing = true;
            var menu = Drops.Popup(pill, rows, picked =>
                {
                    // Only rows picked from the native menu count.
                    if (!picked.FromNative) return;
                    // Row 0 is the built-in entry and stores an empty id. Row n maps to screens[n
                    // - 1].
                    Change(x => x.DesktopPlayerDisplay = picked.Index == 0 ? "" : screens[picked.Index - 1].Id);
                    // Sets the label at once rather than waiting for the binds to refresh.
                    label.Text = picked.Index == 0 ? L("Displays.Main") : names[picked.Index - 1];
                }, placement: PopupPlacement.Left, design: true);
            menu.Closed += (_, _) => Changing = false;
        });
        // A display id that no longer matches a connected screen, or an empty one, reads as the
        // main display.
        binds.Add(() => label.Text = ScreenName(s.DesktopPlayerDisplay) ?? L("Displays.Main"));
        return row;
    }

    // The connected displays in their menu order.
    private static IReadOnlyList<Displays.DisplayInfo> Screens => Displays.DisplayChoice.Ordered(App.State.Displays ?? []);

    /// <summary>
    /// The display menu shows only with two or more displays; with none known the count is 0.
    /// </summary>
    private static bool ManyDisplays => (App.State.Displays?.Count ?? 0) >= 2;

    // A label for each display, in the same order.
    private IReadOnlyList<string> ScreenNames(IReadOnlyList<Displays.DisplayInfo> screens)
        => Displays.DisplayChoice.Labels(screens, L("Displays.BuiltIn"), L("Displays.Numbered"));

    // The name for a chosen monitor, or null once it is not plugged in any more.
    private string? ScreenName(string id)
    {
        var connected = Screens;
        var names = ScreenNames(connected);
        var found = Displays.DisplayChoice.Find(id, connected);
        // Matches by reference, since Find returns an element of the same list, and names shares
        // its order. With no match the result is null.
        for (var i = 0; i < connected.Count; i++) if (ReferenceEquals(connected[i], found)) return names[i];
        return null;
    }

    // Which displays the island, the desktop switch and the beat glow show on.
    private StackPanel DisplaysPage()
    {
        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(Kit.Group(look, L("Displays.Connected"), null, Arrangement()));
        panel.Children.Add(Kit.Group(look, L("Displays.ShowOn"), L("Displays.ShowOnCaption"),
            ChoiceRow(L("Page.Island"), "capsule.fill", () => s.IslandMonitor, v => s.IslandMonitor = v, ["primary", "cursor"],
                annotate: v => v switch
                {
                    "cursor" => L("Displays.IslandMouse"),
                    "all" => L("Displays.IslandAll"),
                    _ => Where(v, "Displays.IslandMain", "Displays.IslandOne"),
                }, drawn: true),
            Kit.Divider(look),
            ChoiceRow(L("Desktop.Switch"), "opticaldisc.fill", () => s.DesktopMonitor, v => s.DesktopMonitor = v, ["primary"],
                annotate: v => v == "all" ? L("Displays.DesktopAll") : Where(v, "Displays.DesktopMain", "Displays.DesktopOne"), drawn: true),
            Kit.Divider(look),
            ChoiceRow(L("Page.BeatGlow"), "waveform", () => s.GlowMonitor, v => s.GlowMonitor = v, ["island"],
                annotate: v => v switch
                {
                    "island" => L("Displays.GlowIsland"),
                    "all" => L("Displays.GlowAll"),
                    _ => Where(v, "Displays.GlowMain", "Displays.GlowOne"),
                }, drawn: true)));
        var meta = Kit.Text(L("Displays.All"), 11.5, Kit.Regular, look.Secondary);
        panel.Children.Add(spots["displaysLock"] = Kit.Group(look, null, L("Displays.LockCaption"),
            Kit.Row(look, L("Lock.NeedleLock"), L("Displays.LockDetail"), "lock.fill", meta)));
        return panel;
    }

    private string Where(string choice, string mainKey, string oneKey)
    {
        // Choices that are not a monitor id, such as "primary", "all" or "", read with the main
        // key.
        if (!Displays.DisplayChoice.IsMonitor(choice)) return L(mainKey);
        var name = ScreenName(choice);
        // A monitor id that no longer matches a connected display reads as unplugged. Otherwise
        // its name fills the key's format.
        return name == null ? L("Displays.Unplugged") : string.Format(L(oneKey), name);
    }

    /// <summary>
    /// An empty value reads the same as "primary".
    /// </summary>
    private string ChoiceTitle(string value) => value switch
    {
        "primary" or "" => L("Island.MonitorMain"),
        "cursor" => L("Island.MonitorMouse"),
        "island" => L("Displays.WithIsland"),
        "all" => L("Displays.All"),
        // A chosen monitor reads by its own name, or as away once it is unplugged.
        _ => ScreenName(value) ?? L("Displays.Away"),
    };
}
