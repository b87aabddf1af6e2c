/*
 * Nested helpers for MiniShell that hold per-control state and event handlers for parts of its
 * settings UI. They cover live-scene preview cards that borrow a looping video from a shared pool
 * while hovered or picked, flyout menus that list words, screens and an "all" entry and write the
 * chosen value through Change, lock-clock font, size and glass accessors, an overlay remover, and
 * a lazily built group of taskbar tint rows. The menu builders pass a struct by ref to their Item
 * methods, so every item lands in the same flyout and shares the same bookkeeping. Handler
 * delegates kept in fields are created once with ??= and reused on later calls.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Needle.Desktop;
using Needle.Displays;
using Needle.Live;
using Needle.Lock;
using Needle.Lyrics;
using Needle.Settings;
using Needle.Taskbar;
using Needle.Ui.Mini;
using System.Numerics;
using WinRT;
using static Needle.Localization.Strings;

namespace Needle.Ui;

public sealed partial class MiniShell : UserControl
{
    struct eb
    {
        public MenuFlyout menu;
    }

    struct fl
    {
        public MenuFlyout menu;
    }

    /// <summary>
    /// Passed by ref to gj.Item so each added item goes into the flyout being built.
    /// </summary>
    struct gk
    {
        public MenuFlyout menu;
    }

    /// <summary>
    /// Passed by ref through gm.Item: now holds the current value, read once, and picked records
    /// whether any item was ticked, which decides the disabled Away entry.
    /// </summary>
    struct gn
    {
        public string now;
        public bool picked;
        public MenuFlyout menu;
    }

    /// <summary>
    /// State for one live-scene preview card: a still picture, a video loop borrowed from a
    /// LoopPool while playing, and the visuals that azm recomputes from the picked, locked and
    /// hovered state.
    /// </summary>
    sealed class gd
    {
        public Grid picture;
        public DispatcherQueueTimer fadeOut;
        public LoopPlayer loop;
        public LoopPool loops;
        public MiniShell azd;
        public bool playing;
        public Grid loopHolder;
        public string mp4;
        public bool hovered;
        public bool coming;
        public Func<bool> picked;
        public LiveSceneKind kind;
        public Border edge;
        public Border check;
        public Border locked;
        public Grid shadowPicked;
        public Grid shadowPlain;
        public TextBlock label;
        public StackPanel stack;
        public string lockedPicked;
        public string hint;
        public string tipShown;
        public string name;
        public bool watching;
        public Action pick;

        internal void aze(object a, SizeChangedEventArgs e)
        {
            // The picture height follows the width at a 1.54 ratio, rounded to one decimal, so a
            // width of 308 gives 200; a zero width is skipped so a collapsed layout never sets
            // height 0.
            if (e.NewSize.Width > 0) picture.Height = Math.Round(e.NewSize.Width / 1.54, 1);
        }

        /// <summary>
        /// Stops any pending fade and returns the borrowed loop; loop is cleared before GiveBack so
        /// a second call cannot hand the same player back twice.
        /// </summary>
        internal void azf()
        {
            fadeOut?.Stop();
            if (loop == null) return;
            var gave = loop; loop = null; loops.GiveBack(gave);
        }

        internal void azg(bool play) // Playing update on a change only.
        {
            // Playback is forced off while PosedDark is set or the shell has not been shown, and
            // the comparison with playing makes repeated calls with the same value do nothing.
            if (PosedDark != null || !azd.wasShown) play = false;
            if (play == playing) return;
            playing = play;
            if (!play)
            {
                // On stop the holder hides at once; a loop that is no longer attached is returned
                // immediately, otherwise the return waits for a one-shot 0.25 s timer.
                loopHolder.Opacity = 0;
                var held = loop;
                if (held == null) return;
                if (!held.Attached) { azf(); return; }
                // The timer is created on the first stop and reused afterwards.
                if (fadeOut == null)
                {
                    fadeOut = azd.DispatcherQueue.CreateTimer();
                    fadeOut.IsRepeating = false;
                    fadeOut.Interval = TimeSpan.FromSeconds(0.25);
                    fadeOut.Tick += (_, _) =>
                    {
                        fadeOut.Stop();
                        // If play resumed within the quarter second, the loop is kept rather than
                        // given back.
                        if (!playing) azf();
                    };
                }
                // Stopping before starting restarts the full quarter second on every stop.
                fadeOut.Stop();
                fadeOut.Start();
            }
            else
            {
                fadeOut?.Stop();
                // With no video file, playing stays true but nothing is shown and the holder stays
                // transparent.
                if (!File.Exists(mp4)) return;
                // A loop still held from a stop inside the fade window is reused instead of taking
                // a new one.
                loop ??= loops.Take();
                // Hover takes precedence, then a freshly shown card, then the picked settle time.
                var settle = hovered ? LoopPlayer.HoverSettle : (coming ? LoopPlayer.Soon : LoopPlayer.PickSettle);
                loop.Show(loopHolder, mp4, settle, () =>
                {
                    // The holder becomes visible only if the card is still playing when the loop
                    // reports ready.
                    if (playing) loopHolder.Opacity = 1;
                });
            }
        }

        /// <summary>
        /// Does the same work as the inline tick handler built in azg.
        /// </summary>
        internal void azh(DispatcherQueueTimer a, object b) // Fades finished.
        {
            fadeOut.Stop();
            if (!playing) azf();
        }
        internal void azi() // Attaches finished. 
        {
            if (playing) loopHolder.Opacity = 1;
        }
        /// <summary>
        /// Full reset: hover and playing are cleared directly rather than through azg, so no fade
        /// timer runs and the loop goes back at once.
        /// </summary>
        internal void azj()
        {
            hovered = false;
            playing = false;
            loopHolder.Opacity = 0;
            azf();
        }
        internal bool azk() => picked();
        internal bool azl() => LiveCatalog.Locked(kind, App.EntitledStatus());
        /// <summary>
        /// Recomputes every visual from the current state, then lets azg follow pick or hover;
        /// coming is cleared afterwards, so the Soon settle applies only to the first update after
        /// the card appears or the window is seen.
        /// </summary>
        internal void azm() // Picked and locked update.
        {
            bool pick = azk(), locked = azl();
            edge.BorderBrush = Look.Brush(Look.White(pick ? .9 : .1));
            edge.BorderThickness = new(pick ? 2 : .5);
            check.Visibility = pick && !locked ? Visibility.Visible : Visibility.Collapsed;
            this.locked.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
            shadowPicked.Visibility = pick ? Visibility.Visible : Visibility.Collapsed;
            shadowPlain.Visibility = pick ? Visibility.Collapsed : Visibility.Visible;
            label.FontWeight = pick ? Kit.Semibold : Kit.Medium;
            label.Foreground = pick ? azd.look.Label : azd.look.PrimaryBrush(.7);
            // Only a hovered card that is not picked grows, scaling around the centre point that
            // azo keeps updated.
            stack.Scale = hovered && !pick ? new(1.025f, 1.025f, 1) : Vector3.One;

            // The second tooltip line names the Blob scene through the lockedPicked format when
            // the card is picked and reads Live.Locked otherwise; it is used only when the scene
            // is locked.
            var wantTip = pick ? string.Format(L(lockedPicked), Needle.Localization.Strings.Get(LiveCatalog.NameKey(LiveSceneKind.Blob), null)) : L("Live.Locked");
            var tip = locked ? hint + "\n" + wantTip : hint;
            // The tooltip and automation name are set only when the text changes.
            if (tip != tipShown)
            {
                tipShown = tip;
                ToolTipService.SetToolTip(stack, tip);
                AutomationProperties.SetName(stack, locked ? name + ", " + L("Live.Locked") : name);
            }
            azg(pick || hovered);
            coming = false;
        }
        /// <summary>
        /// WindowSeen handler: false stops and releases everything, true marks the card as coming
        /// so its next playback uses the Soon settle.
        /// </summary>
        internal void azn(bool seen)
        {
            if (!seen) azj(); else coming = true;
            azm();
        }
        internal void azo(object a, SizeChangedEventArgs e) => stack.CenterPoint = new((float)e.NewSize.Width / 2, (float)e.NewSize.Height / 2, 0);
        internal void azp(object a, PointerRoutedEventArgs b) { hovered = true; azd.SeenIfShown(); azm(); }
        internal void azq(object a, PointerRoutedEventArgs b) { hovered = false; azm(); }
        internal void azr(object a, PointerRoutedEventArgs b) { hovered = false; azm(); }
        internal void azs(object a, RoutedEventArgs b)
        {
            // The watching flag keeps repeated events from subscribing twice; azt removes the
            // subscription and resets playback.
            if (!watching) { azd.WindowSeen += azn; watching = true; }
            azd.SeenIfShown();
            coming = true;
            azm();
        }
        internal void azt(object a, RoutedEventArgs b)
        {
            if (watching) { azd.WindowSeen -= azn; watching = false; }
            azj();
        }
        /// <summary>
        /// A locked card runs the "open" command with "code", an already picked card does nothing,
        /// and any other card calls pick.
        /// </summary>
        internal void azu()
        {
            if (azl()) azd.Command("open", null, "code");
            else if (azk()) return;
            else pick();
        }
    }

    /// <summary>
    /// Display menu for the desktop player pill: one toggle item per screen, then "all".
    /// </summary>
    sealed class gj
    {
        public MiniShell bap;
        public Border pill;
        public TextBlock label;
        public EventHandler<object> baq;

        internal bool bas() => DesktopPlayerRules.Choice(bap.s) == "all";
        internal void bat()
        {
            var screens = Screens;
            var names = bap.ScreenNames(screens);
            bool all = bas();
            // A screen is ticked by reference equality with what Shown returns, so only an element
            // of the same Screens list can match; in "all" mode no screen is ticked.
            var pick = all ? null : DesktopPlayerRules.Shown(bap.s, screens);
            gk m;
            m.menu = new MenuFlyout();
            for (int i = 0; i < screens.Count; i++)
                Item(DisplayChoice.ValueOf(screens[i]), names[i], ReferenceEquals(screens[i], pick), ref m);
            m.menu.Items.Add(new MenuFlyoutSeparator());
            Item("all", L("Displays.All"), all, ref m);
            // The Closed handler is created once and shared by every flyout this object builds.
            baq ??= bav;
            m.menu.Closed += baq;
            m.menu.ShowAt(pill);
        }
        internal void Item(string value, string text, bool ticked, ref gk m)
        {
            // Each item gets its own gl holding its value and its ticked state at build time.
            var click = new gl { bax = this, ticked = ticked, value = value };
            var item = new ToggleMenuFlyoutItem { Text = text, IsChecked = click.ticked };
            item.Click += click.baz;
            m.menu.Items.Add(item);
        }
        internal void bav(object a, object b) => bap.MenuClosed?.Invoke();

        /// <summary>
        /// The label shows Displays.All in "all" mode, otherwise the shown display's name (empty
        /// when it has none), or Island.MonitorMain when no display is shown.
        /// </summary>
        internal void baw() =>
            label.Text = bas() ? L("Displays.All") :
                DesktopPlayerRules.Shown(bap.s, Screens) is { } d ? bap.ScreenName(d.Id) ?? "" :
                L("Island.MonitorMain");
    }

    sealed class gl
    {
        public bool ticked;
        public string value;
        public gj bax;
        public Action<NeedleSettings> bay;

        internal void baz(object a, RoutedEventArgs b)
        {
            // Clicking the already ticked item does nothing; otherwise Change runs a cached
            // delegate that writes this item's value to DesktopPlayerMonitor.
            if (!ticked) bax.bap.Change(bay ??= bba);
        }
        internal void bba(NeedleSettings x) => x.DesktopPlayerMonitor = value;
    }

    /// <summary>
    /// General choice menu: the words first, then one item per screen, an optional "all" entry, and
    /// a disabled Away entry for a saved monitor that is no longer present.
    /// </summary>
    sealed class gm
    {
        public Func<string> get;
        public MiniShell bbb;
        public Action<string> set;
        public string[] words;
        public bool all;
        public Border pill;
        public TextBlock label;
        public TextBlock detailText;
        public Func<string, string> detail;
        public EventHandler<object> bbc;

        internal void bbd()
        {
            gn m;
            m.now = get();
            m.menu = new MenuFlyout();
            m.picked = false;
            foreach (var w in words)
                Item(w, bbb.ChoiceTitle(w), null, ref m);
            m.menu.Items.Add(new MenuFlyoutSeparator());
            var screens = Screens;
            var names = bbb.ScreenNames(screens);
            // Only a monitor value can pick a screen, and the Find result is compared by
            // reference.
            var pick = DisplayChoice.IsMonitor(m.now) ? DisplayChoice.Find(m.now, screens) : null;
            for (int i = 0; i < screens.Count; i++)
                Item(DisplayChoice.ValueOf(screens[i]), names[i], ReferenceEquals(screens[i], pick), ref m);
            // When the current value names a monitor that matched no listed screen, a disabled,
            // ticked Away item shows it.
            if (!m.picked && DisplayChoice.IsMonitor(m.now))
                m.menu.Items.Add(new ToggleMenuFlyoutItem { Text = L("Displays.Away"), IsChecked = true, IsEnabled = false });
            if (all)
            {
                m.menu.Items.Add(new MenuFlyoutSeparator());
                // Passing null makes "all" ticked by string comparison with the current value.
                Item("all", L("Displays.All"), null, ref m);
            }
            bbc ??= bbf;
            m.menu.Closed += bbc;
            m.menu.ShowAt(pill);
        }
        internal void Item(string value, string text, bool? isOn, ref gn m)
        {
            var click = new gp { bbh = this, value = value };
            // With isOn null the item is ticked by a case-insensitive match, so a current value of
            // "Main" ticks the word "main"; screen items pass an explicit bool instead.
            bool ticked = isOn ?? string.Equals(click.value, m.now, StringComparison.OrdinalIgnoreCase);
            m.picked |= ticked;
            var item = new ToggleMenuFlyoutItem { Text = text, IsChecked = ticked };
            item.Click += click.bbj;
            m.menu.Items.Add(item);
        }
        internal void bbf(object a, object b) => bbb.MenuClosed?.Invoke();
        internal void bbg()
        {
            label.Text = bbb.ChoiceTitle(get());
            detailText.Text = detail(get());
        }
    }

    sealed class gp
    {
        public string value;
        public gm bbh;
        public Action<NeedleSettings> bbi;

        internal void bbj(object a, RoutedEventArgs b)
        {
            // Choosing the current value, compared case-insensitively, does nothing; otherwise the
            // value is written through set inside Change.
            if (!string.Equals(value, bbh.get(), StringComparison.OrdinalIgnoreCase))
                bbh.bbb.Change(bbi ??= bbk);
        }
        internal void bbk(NeedleSettings a) => bbh.set(value);
    }

    sealed class gs
    {
        public DisplayInfo d;

        /// <summary>
        /// Ids are matched case-insensitively.
        /// </summary>
        internal bool bbn(IReadOnlyList<string> on) => on.Any(id => string.Equals(id, d.Id, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Opacity is SaleGlowOpacity when pu(choice) holds, otherwise 1 for a listed display and 0
        /// for an unlisted one.
        /// </summary>
        internal double bbp(string choice, IReadOnlyList<string> on) => pu(choice) ? SaleGlowOpacity : bbn(on) ? 1 : 0;
    }

    sealed class gt
    {
        public MiniShell bbq;
        public ClockFaceTiles tiles;
        public StackPanel group;

        /// <summary>
        /// Index of the saved font in LockClockFonts.All, or -1 from Array.IndexOf when the parsed
        /// font is not in the list.
        /// </summary>
        internal int bbr() => Array.IndexOf(LockClockFonts.All, LockClockFonts.Parse(bbq.s.LockClockFont));
        internal void bbs(int i) => bbq.Change(x => x.LockClockFont = LockClockFonts.Key(LockClockFonts.All[i]));
        internal void bbt() => tiles.Set(bbr(), true);
        internal bool bbu() => bbq.s.LockClockGlass;
        /// <summary>
        /// The glass flag is written straight to the settings object, not through Change.
        /// </summary>
        internal void bbv(bool v) => bbq.s.LockClockGlass = v;
        /// <summary>
        /// Maps the clock size range 0.5–1.5 onto a slider value 0–1 and back: size 1.2 gives 0.7
        /// and the text "120%", and bby turns 0.7 into 1.2, clamping values outside 0–1 and
        /// rounding to two decimals.
        /// </summary>
        internal double bbw() => (Needle.Settings.LockClockLook.ClockSize(bbq.s) - 0.5) / 1.0;
        internal string bbx() => $"{Math.Round(Needle.Settings.LockClockLook.ClockSize(bbq.s) * 100)}%";
        internal void bby(double t) => bbq.Change(x => x.LockClockSize = Math.Round(0.5 + Math.Clamp(t, 0, 1) * 1.0, 2));
        internal void bbz(object a, RoutedEventArgs b)
        {
            // The "lockClock" entry is removed only while it still points to this group, so a
            // newer group registered under the same key is kept.
            if (bbq.spots.TryGetValue("lockClock", out var tracked) && tracked == group) bbq.spots.Remove("lockClock");
        }
    }

    sealed class gu
    {
        public int i;

        internal void bca(NeedleSettings x) => x.LockClockFont = LockClockFonts.Key(LockClockFonts.All[i]);
    }

    sealed class gv
    {
        public double t;

        internal void bcb(NeedleSettings x) => x.LockClockSize = Math.Round(0.5 + Math.Clamp(t, 0, 1) * 1.0, 2);
    }

    sealed class gz
    {
        public MiniShell bcl;
        public Grid overlay;
        public LoopPool loops;

        /// <summary>
        /// Takes the overlay off the root and releases the loop pool when one was set.
        /// </summary>
        internal void bcm()
        {
            bcl.root.Children.Remove(overlay);
            loops?.LetGo();
        }
    }

    struct ch
    {
        public bool dark;
    }

    sealed class ha
    {
        public MiniShell bcn;
        public FrameworkElement pickedCard;

        internal bool bco(LiveSceneKind kind) => bcn.LyricsLiveNow == kind;
        /// <summary>
        /// Picking a scene also switches the lyrics backdrop to the live wallpaper within the same
        /// Change.
        /// </summary>
        internal void bcp(LiveSceneKind kind) => bcn.Change(x =>
        {
            x.LyricsLiveScene = LiveCatalog.Raw(kind);
            x.LyricsBackdrop = LyricsLook.Key(LyricsBackdrop.LiveWallpaperBackdrop);
        });
        /// <summary>
        /// Centres the picked card in its scroller without animation.
        /// </summary>
        internal void bcq(object a, RoutedEventArgs b) => pickedCard.StartBringIntoView(new() { VerticalAlignmentRatio = 0.5, AnimationDesired = false });
        internal void bcr() => bcn.CloseLivePicker(true);
    }

    sealed class hb
    {
        public LiveSceneKind kind;

        internal void bcs(NeedleSettings x)
        {
            x.LyricsLiveScene = LiveCatalog.Raw(kind);
            x.LyricsBackdrop = LyricsLook.Key(LyricsBackdrop.LiveWallpaperBackdrop);
        }
    }

    /// <summary>
    /// The rows are built when enumerated, so each enumeration creates new controls and adds
    /// another bind to shell.binds; every yielded element is wrapped in ShownWhen with the same
    /// condition.
    /// </summary>
    sealed class hf : IEnumerable<UIElement>
    {
        public Func<bool> bdl;
        public Slot bdm;
        public MiniShell bdn;

        public IEnumerator<UIElement> GetEnumerator()
        {
            var shell = bdn;
            var tint = new fz { when = bdl, slot = bdm, ayq = shell };
            tint.swatches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
            tint.rings = new List<(Ellipse, Windows.UI.Color)>();
            foreach (var color in TaskbarSwatches)
            {
                var swatch = new ga { ayw = tint, c = color };
                var cell = new Grid { Width = 17, Height = 17 };
                cell.Children.Add(new Ellipse
                {
                    Fill = Look.Brush(swatch.c),
                    Stroke = shell.look.PrimaryBrush(.2),
                    StrokeThickness = .5,
                    Margin = new(2)
                });
                var ring = new Ellipse { StrokeThickness = 1.5, Stroke = Look.Brush(Look.Orange) };
                cell.Children.Add(ring);
                // Each ring is stored with its colour.
                swatch.ayw.rings.Add((ring, swatch.c));
                swatch.ayw.swatches.Children.Add(Kit.Tap(cell, swatch.ayy));
            }
            var colorRow = Kit.Row(shell.look, TB("Color"), TB("ColorDetail"), "paintpalette.fill", tint.swatches, out tint.colorDetail);
            // The slider starts at the saved alpha divided by 255, so an alpha of 128 starts it
            // near 0.50.
            tint.slider = new MacSlider(shell.look, 140, TaskbarColor.A(tint.ayt()) / 255d);
            tint.slider.Changed += tint.ayu;
            var opacityRow = Kit.Row(shell.look, TB("Opacity"), "", "drop.halffull", tint.slider, out tint.percent);
            shell.binds.Add(tint.ayv);
            yield return shell.ShownWhen(Kit.Divider(shell.look), tint.ayr);
            yield return shell.ShownWhen(colorRow, tint.ayr);
            yield return shell.ShownWhen(Kit.Divider(shell.look), tint.ayr);
            yield return shell.ShownWhen(opacityRow, tint.ayr);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
