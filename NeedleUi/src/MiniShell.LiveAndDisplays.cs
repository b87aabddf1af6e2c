/*
 * Builds the settings sections for live desktop scenes, the desktop player and the choice of
 * display. The live section shows every scene from the catalog as a card in a three-column grid;
 * each card shows a still preview and a check or lock badge. While a card is picked or hovered, it
 * borrows a looping video player from a pool shared by all the cards and hands it back after a
 * short fade. Controls refresh through callbacks added to binds, and groups register themselves in
 * spots under a key. Display menus and labels read the connected screens in one shared order, so
 * items and names line up by index.
 */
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
        // A card counts as picked only while the desktop style is Live and the stored scene
        // matches its kind. Picking sets the scene, switches the style to Live and turns the
        // turntable on, all inside one Change.
        var cards = LiveCards(kind => Desktop.DesktopStyles.Parse(s.DesktopStyle) == Desktop.DesktopStyle.Live
            && Live.LiveCatalog.Parse(s.LiveScene) == kind,
            kind =>
            {
                Change(x =>
                {
                    x.LiveScene = Live.LiveCatalog.Raw(kind);
                    x.DesktopStyle = Desktop.DesktopStyles.Raw(Desktop.DesktopStyle.Live);
                    x.DesktopTurntable = true;
                });
            });
        // The slider maps a reaction of 0.4 to 1.6 onto 0 to 1. A reaction of 1.0 gives t = (1.0 -
        // 0.4) / 1.2 = 0.5, and t = 0.5 writes back 0.4 + 0.5 * 1.2 = 1.0, rounded to two places
        // and shown as "100%".
        var behind = SliderRow(L("Live.Reaction"), "waveform", () => (Live.LiveCatalog.Reaction(s.LiveReaction) - 0.4) / (1.6 - 0.4),
            () => $"{Math.Round(Live.LiveCatalog.Reaction(s.LiveReaction) * 100)}%", t =>
                Change(x => x.LiveReaction = Math.Round(0.4 + t * (1.6 - 0.4), 2)),
            L("Live.Calm"), L("Live.Strong"));
        // Speed runs from 0.5 to 1.6, so t = 1 stores 0.5 + 1.1 = 1.6 and shows "160%", while t =
        // 0 stores 0.5 and shows "50%".
        var speed = SliderRow(L("Live.Speed"), "timer", () => (Live.LiveCatalog.Speed(s.LiveSpeed) - 0.5) / 1.1,
            () => $"{Math.Round(Live.LiveCatalog.Speed(s.LiveSpeed) * 100)}%", t =>
                Change(x => x.LiveSpeed = Math.Round(0.5 + t * 1.1, 2)),
            L("Live.Slower"), L("Live.Faster"));
        // Turning this on also turns the turntable on, but turning it off leaves the turntable as
        // it is. Both values are written to s directly rather than through Change.
        var always = SwitchRow(L("Desktop.LiveAlways"), L("Desktop.LiveAlwaysDetail"), "photo.fill",
            () => s.LiveAlways,
            v => { s.LiveAlways = v; if (v) s.DesktopTurntable = true; });
        always.Padding = new Thickness(12, 5, 12, 5);
        var group = Kit.Group(look, L("Live.Group"), L("Live.Caption"), always,
            Kit.Divider(look), LiveTroubleLine(), cards, Kit.Divider(look), behind, Kit.Divider(look), speed);
        // On unload the key is removed only if it still holds this same group, so a newer group
        // stored under the key is not dropped when an older one unloads.
        spots["livePicker"] = group;
        group.Unloaded += (_, _) => { if (spots.TryGetValue("livePicker", out var held) && held == group) spots.Remove("livePicker"); };
        // The whole live group is hidden unless the desktop style parses to Live.
        return ShownWhen(group, () => Desktop.DesktopStyles.Parse(s.DesktopStyle) == Desktop.DesktopStyle.Live);
    }

    // Every scene as a card, three to a row, the picked one marked.
    private Grid LiveCards(Func<Live.LiveSceneKind, bool> picked, Action<Live.LiveSceneKind> pick,
        string lockedPicked = "Live.LockedPicked", LoopPool? pool = null)
    {
        var grid = new Grid { ColumnSpacing = 10, RowSpacing = 14, Padding = new Thickness(12, 12, 12, 14) };
        for (var c = 0; c < 3; c++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The row count rounds up. For example, 7 scenes give (7 + 2) / 3 = 3 rows.
        for (var r = 0; r < (Live.LiveCatalog.All.Length + 2) / 3; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // One pool for every card, the caller's if it gives one.
        var loops = pool ?? new LoopPool(DispatcherQueue, "live cards");
        for (var i = 0; i < Live.LiveCatalog.All.Length; i++)
        {
            var kind = Live.LiveCatalog.All[i];
            // The picked test and the pick action are closures over this kind, so each card asks
            // again on every refresh instead of keeping a value from build time.
            var card = LiveCard(kind, () => picked(kind), () => pick(kind), lockedPicked, loops);
            // Cards fill row by row; the fifth scene (i = 4) goes to column 1 of row 1.
            Grid.SetColumn(card, i % 3);
            Grid.SetRow(card, i / 3);
            grid.Children.Add(card);
        }
        return grid;
    }

    // Why the scenes cannot play here, one line, shown only when there is a reason.
    private TextBlock LiveTroubleLine()
    {
        var trouble = Kit.Text("", 11, Kit.Regular, look.Secondary, wrap: true);
        trouble.Margin = new Thickness(12, 12, 12, 0);
        // The bind keeps the text current on later refreshes, and the direct set right after fills
        // it in before the first refresh runs.
        binds.Add(() => trouble.Text = LiveTroubleText() ?? "");
        trouble.Text = LiveTroubleText() ?? "";
        return ShownWhen(trouble, () => LiveTroubleText() != null);
    }

    /// <summary>
    /// Only the three known LiveTrouble values give a message. Any other value, null included,
    /// gives null, which hides the line.
    /// </summary>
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
    private static string LivePreview(Live.LiveSceneKind kind, string ext) => System.IO.Path.Combine(AppContext.BaseDirectory,
        "Assets", "Live", "Previews", Live.LiveCatalog.Raw(kind) + "." + ext);

    // Layered shadow borders under a card, each grown by its drop and darkened by its alpha.
    private static Grid CardShadow((double drop, double alpha)[] layers)
    {
        // The holder takes no pointer input, so the shadows never catch clicks meant for the card.
        var holder = new Grid { IsHitTestVisible = false };
        // Each layer reaches drop past the card on every side and is shifted 2 down. A drop of 4
        // gives a margin of (-4, -2, -4, -6) and a corner radius of 14, so the layer's curve
        // follows the card's 10-pixel corners.
        foreach (var (drop, alpha) in layers)
            holder.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(10 + drop),
                Margin = new Thickness(-drop, 2 - drop, -drop, -2 - drop),
                Background = Look.Brush(Look.Black(alpha)),
            });
        return holder;
    }

    private FrameworkElement LiveCard(Live.LiveSceneKind kind, Func<bool> picked, Action pick,
        string lockedPicked, LoopPool loops)
    {
        // The name feeds the label and the automation name; the hint is the base of the tooltip.
        var name = R.Get(Live.LiveCatalog.NameKey(kind));
        var hint = R.Get(Live.LiveCatalog.HintKey(kind));
        // The still preview, if the build has one.
        var picture = File.Exists(LivePreview(kind, "jpg"))
            ? new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(LivePreview(kind, "jpg")))
            { DecodePixelWidth = 360 }
            : null;
        // Children draw in the order they are added: picture, loop holder, glow border, check,
        // lock badge. Each later one lies over the earlier ones.
        var card = new Grid
        {
            Background = Look.Brush(Look.Gray(0, 1)), CornerRadius = new CornerRadius(10),
        };
        card.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = picture != null
                ? new ImageBrush { ImageSource = picture, Stretch = Stretch.UniformToFill }
                : Look.Brush(Look.Gray(0.05, 1)),
        });
        // Holds the looping preview, faded in while it plays.
        var arrives = new Grid
        {
            CornerRadius = new CornerRadius(10), IsHitTestVisible = false, Opacity = 0,
            OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromSeconds(0.25) },
        };
        // The loop player renders into this holder, whose opacity is raised only once playback is
        // ready.
        card.Children.Add(arrives);
        var glow = new Border { CornerRadius = new CornerRadius(10), IsHitTestVisible = false };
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
            Height = 20, CornerRadius = new CornerRadius(10), Margin = new Thickness(6),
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
        // The two shadows are added before the card, so they sit beneath it within the same cell.
        stack.Children.Add(new Grid { Children = { shadowPlain, shadowPicked, card } });
        var label = Kit.Text(name, 12, Kit.Medium, look.Label);
        label.Margin = new Thickness(2, 0, 0, 0);
        label.MaxLines = 1;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        stack.Children.Add(label);
        // Per-card state. playing is whether the loop is wanted; coming marks a card that has just
        // loaded or been seen, so its first play uses the Soon settle; watching records whether
        // Seen is subscribed to WindowSeen.
        var hovered = false; var playing = false; var coming = true; var watching = false;
        LoopPlayer? loop = null; DispatcherQueueTimer? fadeOut = null;
        var mp4 = LivePreview(kind, "mp4");
        string? tipShown = null;
        // The lock is checked against the entitlement on every call, so badges follow changes in
        // entitlement on the next refresh.
        bool Locked() => Live.LiveCatalog.Locked(kind, App.EntitledStatus());
        // Keeps the picture at a width-to-height ratio of 1.54; a zero width is skipped so a
        // collapsed card never sets its height to zero.
        card.SizeChanged += (_, e) => { if (e.NewSize.Width > 0) card.Height = Math.Round(e.NewSize.Width / 1.54, 1); };
        // Stops any pending fade timer first, so a timer can never fire after the player has
        // already gone back.
        void GiveBack()
        {
            fadeOut?.Stop();
            if (loop == null) return;
            // The field is cleared before the player goes back, so a re-entrant call cannot
            // return the same player twice.
            var gave = loop; loop = null; loops.GiveBack(gave);
        }
        // Plays or stops the looping preview, acting only on a real change.
        void Play(bool play)
        {
            // Playback is off while a theme is posed or before the shell has been shown.
            if (PosedDark != null || !wasShown) play = false;
            // A repeated request with no change returns here, so Marked can call Play on every
            // refresh at no cost.
            if (play == playing) return;
            playing = play;
            if (!play)
            {
                // Setting the opacity to zero starts the holder's quarter-second opacity
                // transition.
                arrives.Opacity = 0;
                if (loop == null) return;
                // A player that never attached has nothing on screen to fade.
                if (!loop.Attached) { GiveBack(); return; }
                if (fadeOut == null)
                {
                    // The loop goes back a quarter second later unless the card plays again, so a
                    // quick re-hover keeps the same player.
                    fadeOut = DispatcherQueue.CreateTimer();
                    fadeOut.IsRepeating = false;
                    fadeOut.Interval = TimeSpan.FromSeconds(0.25);
                    // The tick checks playing again, because a Play(true) during the wait should
                    // keep the player.
                    fadeOut.Tick += (_, _) => { fadeOut.Stop(); if (!playing) GiveBack(); };
                }
                // Stopping before starting restarts the full interval when a stop request repeats
                // while a fade is already pending.
                fadeOut.Stop();
                fadeOut.Start();
            }
            else
            {
                fadeOut?.Stop();
                // With no video file for the scene, no player is taken and the card keeps its
                // still picture.
                if (!File.Exists(mp4)) return;
                // A player kept through a pending fade is reused; a new one is taken from the pool
                // only when none is held.
                loop ??= loops.Take();
                // Hover settles fastest, then a card just seen, then a plain pick.
                var settle = hovered ? LoopPlayer.HoverSettle : coming ? LoopPlayer.Soon : LoopPlayer.PickSettle;
                // The holder is shown from the ready callback, and only if the card still wants to
                // play, so a stop that comes before playback is ready keeps it hidden.
                loop.Show(arrives, mp4, settle, () => { if (playing) arrives.Opacity = 1; });
            }
        }
        // A hard reset: no fade, the loop goes back at once.
        void Reset() { hovered = false; playing = false; arrives.Opacity = 0; GiveBack(); }
        // The check on a picked card that is not locked, the lock badge on a locked one.
        void Marked()
        {
            // Marked is the card's single refresh. It is added to binds and also runs on pointer,
            // load and seen events, and it ends by driving Play.
            bool on = picked(), shut = Locked();
            glow.BorderBrush = Look.Brush(Look.White(on ? .9 : .1));
            glow.BorderThickness = new Thickness(on ? 2 : .5);
            check.Visibility = on && !shut ? Visibility.Visible : Visibility.Collapsed;
            locked.Visibility = shut ? Visibility.Visible : Visibility.Collapsed;
            shadowPicked.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            shadowPlain.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            label.FontWeight = on ? Kit.Semibold : Kit.Medium;
            label.Foreground = on ? look.Label : look.PrimaryBrush(.7);
            // A hovered card grows by 2.5% only when it is not picked. The center point set on
            // SizeChanged makes it grow from its middle.
            stack.Scale = hovered && !on ? new System.Numerics.Vector3(1.025f, 1.025f, 1) : System.Numerics.Vector3.One;
            // A locked picked card names the scene drawn in its place.
            var wantTip = on ? string.Format(L(lockedPicked), R.Get(Live.LiveCatalog.NameKey(Live.LiveSceneKind.Wall))) : L("Live.Locked");
            var tip = shut ? hint + "\n" + wantTip : hint;
            // The tooltip and the automation name are set only when the text changes, not on every
            // refresh.
            if (tip != tipShown)
            {
                tipShown = tip;
                ToolTipService.SetToolTip(stack, tip);
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(stack, shut ? name + ", " + L("Live.Locked") : name);
            }
            // Picked cards keep playing; hovered ones play while the pointer stays.
            Play(on || hovered);
            // coming lasts for one refresh only, so later plays settle by hover or by pick.
            coming = false;
        }
        // A window that is no longer seen gets a hard reset; one seen again marks the card as
        // coming before it refreshes.
        void Seen(bool seen) { if (!seen) Reset(); else coming = true; Marked(); }
        binds.Add(Marked);
        stack.SizeChanged += (_, e) => stack.CenterPoint = new System.Numerics.Vector3((float)e.NewSize.Width / 2, (float)e.NewSize.Height / 2, 0);
        // Entering sets hovered before the refresh, so Marked both scales the card and starts its
        // preview.
        stack.PointerEntered += (_, _) => { hovered = true; SeenIfShown(); Marked(); };
        stack.PointerExited += (_, _) => { hovered = false; Marked(); };
        stack.PointerCanceled += (_, _) => { hovered = false; Marked(); };
        // Loaded can fire again after the card is re-added to the tree; each time it refreshes the
        // card as newly arrived.
        stack.Loaded += (_, _) =>
        {
            // The flag keeps repeated Loaded events from subscribing more than once.
            if (!watching) { WindowSeen += Seen; watching = true; }
            SeenIfShown();
            coming = true;
            Marked();
        };
        // On unload the card stops listening to WindowSeen and hands its player back at once, with
        // no fade.
        stack.Unloaded += (_, _) => { if (watching) { WindowSeen -= Seen; watching = false; } Reset(); };
        return Kit.Tap(stack, () =>
        {
            // A locked card opens the code page instead of picking; a picked card does nothing.
            if (Locked()) Command("open", null, "code");
            else if (picked()) return;
            else pick();
        });
    }

    // The desktop player's switch, look and place.
    private StackPanel DesktopPlayerGroup()
    {
        // The switch writes s.DesktopPlayer directly; the opacity and size rows below are shown
        // only while it is on.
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
        // Registered under "desktopPlayer"; unloading removes the key only if it still holds this
        // group.
        spots["desktopPlayer"] = group;
        group.Unloaded += (_, _) => { if (spots.TryGetValue("desktopPlayer", out var held) && held == group) spots.Remove("desktopPlayer"); };
        return group;
    }

    private StackPanel OpacityRow(string title, Func<double> get, Action<double> set)
    {
        // Opacity maps one to one onto the slider and is stored rounded to two places. t = 0.456
        // stores 0.46 and shows "46%".
        return SliderRow(title, "drop.halffull", get,
            () => $"{Math.Round(get() * 100)}%",
            t => Change(_ => set(Math.Round(t, 2))),
            L("DesktopPlayer.NoCard"), L("DesktopPlayer.FullCard"));
    }

    private StackPanel PlayerSizeRow(string title, Func<double> get, Action<double> set)
    {
        // Size runs from 0.6 to 1.6. A size of 1.0 puts the slider at t = 0.4 and shows "100%".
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
        // The display picker and its divider appear only while at least two displays are
        // connected.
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
            // Screens and their names are read when the pill is tapped, so the menu reflects the
            // displays connected at that moment.
            var screens = Screens;
            var names = ScreenNames(screens);
            // With "all" chosen, no display item is ticked. Otherwise the item ticked is the
            // screen, by reference, that the rules resolve as shown.
            var all = DesktopPlayerRules.Choice(s) == "all";
            var pick = all ? null : DesktopPlayerRules.Shown(s, screens);
            var menu = new MenuFlyout();
            void Item(string value, string text, bool ticked)
            {
                var item = new ToggleMenuFlyoutItem { Text = text, IsChecked = ticked };
                // ticked is captured when the menu is built, so clicking the item that is already
                // ticked changes nothing.
                item.Click += (_, _) => { if (!ticked) Change(x => x.DesktopPlayerMonitor = value); };
                menu.Items.Add(item);
            }
            for (var i = 0; i < screens.Count; i++)
                Item(Displays.DisplayChoice.ValueOf(screens[i]), names[i], ReferenceEquals(screens[i], pick));
            menu.Items.Add(new MenuFlyoutSeparator());
            Item("all", L("Displays.All"), all);
            // Closing the menu raises MenuClosed for any listener.
            menu.Closed += (_, _) => MenuClosed?.Invoke();
            menu.ShowAt(pill);
        });
        // The label reads All, the shown display's name (empty if it has none), or the
        // main-monitor text when the rules resolve no display.
        binds.Add(() => label.Text = DesktopPlayerRules.Choice(s) == "all" ? L("Displays.All")
            : DesktopPlayerRules.Shown(s, Screens) is { } d ? ScreenName(d.Id) ?? "" : L("Island.MonitorMain"));
        return row;
    }

    // The connected displays in their menu order.
    private static IReadOnlyList<Displays.DisplayInfo> Screens => Displays.DisplayChoice.Ordered(App.State.Displays ?? []);

    /// <summary>
    /// A missing display list counts as zero displays.
    /// </summary>
    private static bool ManyDisplays => (App.State.Displays?.Count ?? 0) >= 2;

    // A label for each display, in the same order.
    private IReadOnlyList<string> ScreenNames(IReadOnlyList<Displays.DisplayInfo> screens)
        => Displays.DisplayChoice.Labels(screens, L("Displays.BuiltIn"), L("Displays.Numbered"));

    // The name for a chosen monitor, or null once it is not plugged in any more.
    private string? ScreenName(string id)
    {
        // Find's result is matched by reference against the ordered list to get its index, and
        // that index picks the label from names. If nothing in the list matches, the result is
        // null.
        var connected = Screens;
        var names = ScreenNames(connected);
        var found = Displays.DisplayChoice.Find(id, connected);
        for (var i = 0; i < connected.Count; i++) if (ReferenceEquals(connected[i], found)) return names[i];
        return null;
    }

    // Which displays the island, the desktop switch and the beat glow show on.
    private StackPanel DisplaysPage()
    {
        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(Kit.Group(look, L("Displays.Connected"), null, Arrangement()));
        // Each row offers its fixed choices plus "all". Its detail text names the chosen monitor
        // through Where, or reads as unplugged.
        panel.Children.Add(Kit.Group(look, L("Displays.ShowOn"), L("Displays.ShowOnCaption"),
            ChoiceRow(L("Page.Island"), "capsule.fill", () => s.IslandMonitor, v => s.IslandMonitor = v, ["primary", "cursor"],
                detail: v => v switch
                {
                    "cursor" => L("Displays.IslandMouse"),
                    "all" => L("Displays.IslandAll"),
                    _ => Where(v, "Displays.IslandMain", "Displays.IslandOne"),
                }, all: true),
            Kit.Divider(look),
            ChoiceRow(L("Desktop.Switch"), "opticaldisc.fill", () => s.DesktopMonitor, v => s.DesktopMonitor = v, ["primary"],
                detail: v => v == "all" ? L("Displays.DesktopAll") : Where(v, "Displays.DesktopMain", "Displays.DesktopOne"), all: true),
            Kit.Divider(look),
            ChoiceRow(L("Page.BeatGlow"), "waveform", () => s.GlowMonitor, v => s.GlowMonitor = v, ["island"],
                detail: v => v switch
                {
                    "island" => L("Displays.GlowIsland"),
                    "all" => L("Displays.GlowAll"),
                    _ => Where(v, "Displays.GlowMain", "Displays.GlowOne"),
                }, all: true)));
        // The lock row's value is fixed to the All text.
        var meta = Kit.Text(L("Displays.All"), 11.5, Kit.Regular, look.Secondary);
        // The group is registered in spots under "displaysLock" and added to the page in the same
        // expression.
        panel.Children.Add(spots["displaysLock"] = Kit.Group(look, null, L("Displays.LockCaption"),
            Kit.Row(look, L("Lock.NeedleLock"), L("Displays.LockDetail"), "lock.fill", meta)));
        return panel;
    }

    private string Where(string choice, string mainKey, string oneKey)
    {
        // A choice that is not a monitor, such as "primary", gives the main text. A monitor choice
        // is formatted with its current name, or reads as unplugged when no connected display
        // matches.
        if (!Displays.DisplayChoice.IsMonitor(choice)) return L(mainKey);
        var name = ScreenName(choice);
        return name == null ? L("Displays.Unplugged") : string.Format(L(oneKey), name);
    }

    /// <summary>
    /// An empty choice reads the same as "primary".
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
