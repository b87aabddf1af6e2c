using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Needle.Desktop;
using Needle.Ipc;
using Needle.Keys;
using Needle.Settings;
using Needle.Ui.Mini;
using Needle.Wallpapers;
using Windows.Foundation;
using Windows.UI;
using BuddyMood = Needle.Ui.Mini.BuddyMood;

namespace Needle.Ui.Sheets;

/// <summary>The first-run tour: a window with pages, each with its own continue
/// button, and a card beside the island for the tour's steps.</summary>
public sealed class WelcomeSheet
{
    private static string L(string key) => Localization.Strings.Get("Welcome." + key);

    /// <summary>Shown while either the window or the tour card is up.</summary>
    public bool Shown => window.Shown || (card?.Shown == true);

    public enum Page
    {
        /// <summary>A greeting and a Get started button.</summary>
        Hello,
        /// <summary>Start at login: on by default, said plainly, not behind a menu.</summary>
        Music,
        /// <summary>The island: a point, a click, a drag.</summary>
        Tour,
        /// <summary>The lock: how to close the screen, how to leave it, and its look.</summary>
        Lock,
        /// <summary>The desktop player and clock, with the local gallery where the
        /// originals live.</summary>
        Desktop,
        /// <summary>The lock screen, beat glow, key sounds and the buddy.</summary>
        More,
        /// <summary>A check, the settings hint, Start.</summary>
        Done,
    }

    public enum Step { Point, Click, Drag }

    public WelcomeSheet()
    {
        window = new NotchSheetWindow(Size(Page.Hello));
        window.SetContent(body);
        // Put away by "Later" or Escape, the app is told; closed at the end of the
        // pages, the tour is marked seen. The close on the way to the tour ends nothing.
        window.Closed_ += ShapedWindow.Guarded("welcome: closed", () =>
        {
            body.Children.Clear();
            // A close caused by Dismiss only tells the app. The flag is cleared so a later close
            // at the end of the pages is treated as finishing again.
            if (dismissed)
            {
                dismissed = false;
                ((App)Application.Current).WindowClosed();
                return;
            }
            // On Tour the window was closed to make way for the card, so this close must not mark
            // the tour seen.
            if (page != Page.Tour) Finished();
        });
        App.StateChanged += ShapedWindow.Guarded("welcome: state", () =>
        {
            if (page == Page.Tour)
            {
                card?.Update();
                OpenForDrag();
            }
        });
        App.IslandSeen += what => ShapedWindow.Guarded("welcome: island", () => Saw(what))();
    }

    /// <summary>
    /// A posed sheet has no window. Show and Next check for a null window, but Open, Dismiss and
    /// After would fail on one.
    /// </summary>
    internal WelcomeSheet(WelcomeSheet.Page posed) { window = null; page = posed; Show(); }

    /// <summary>The natural size a posed page is drawn at.</summary>
    internal static Size Size(Page p) => p switch
    {
        Page.Hello => new Size(360, 470),
        Page.Music => new Size(360, 400),
        Page.More => new Size(360, 455),
        Page.Lock => new Size(360, App.State.ScreenSaverBlocked != null ? 470 : 520),
        Page.Desktop => new Size(360, DesktopHeight),
        _ => new Size(360, 430),
    };

    private readonly NotchSheetWindow window;
    private readonly Grid body = new Grid();
    private TourCardWindow card;
    private Page page = Page.Hello;
    private Step step = Step.Point;
    private bool stepDone;
    private bool moving;
    private int[] anchor;
    private bool dismissed;
    private bool openedForDrag;

    // The standalone window's height, and how wide the desktop page's text wraps.
    const double DesktopHeight = 665, DesktopWrap = 180;

    /// <summary>The count of bundled wallpapers, read once, the first time the page opens.</summary>
    static int? originals;

    // The example's widest and tallest box.
    const double ExampleW = 300, ExampleH = 120;

    /// <summary>The example's box, from the aspect of the clock's screen; a very wide
    /// screen takes the full width and a lower height.</summary>
    internal static (double W, double H) ExampleBox()
    {
        // A missing or zero-sized display falls back to 16:9, so the division never divides by
        // zero.
        double a = ClockMonitors.Shown(App.State.Settings ?? new NeedleSettings(), App.State.Displays ?? new()) is { Width: > 0, Height: > 0 } d
            ? (double)d.Width / d.Height : 16.0 / 9;
        // An aspect below 2.5 keeps the 120 px height with a width to match: 16:9 gives 213×120. A
        // wider screen takes the full 300 px width: 32:9 gives 300×84.
        return a < 2.5 ? (Math.Round(ExampleH * a), ExampleH) : (ExampleW, Math.Round(ExampleW / a));
    }

    /// <summary>What a desktop example shows (its settings, its wallpaper, its
    /// displays, its track), so one is redrawn when that changes and stays still
    /// when it doesn't.</summary>
    static string DesktopSignature()
    {
        var state = App.State;
        var displays = state.Displays is { } list
            ? string.Join(",", list.Select(d => $"{d.Id}:{d.Left},{d.Top},{d.Width}x{d.Height}@{d.Scale}{(d.Main ? "*" : "")}"))
            : "";
        var track = state.Track is { } t ? $"{t.ArtworkKey}|{t.Track.Title}|{t.Track.Artist}|{t.Track.Playing}" : "";
        // Any change in the settings' desktop part, wallpaper, display layout, track or licence
        // status changes this string and so triggers a redraw.
        return $"{PreviewSignature.Of(state.Settings ?? new NeedleSettings(), "desktop")}|{state.Wallpaper}|{state.WallpaperSet?.Path}|{displays}|{track}|{state.Licence?.Status}";
    }

    public void Open(int[] anchor)
    {
        this.anchor = anchor;
        // Already up: bring it up, don't restart it.
        if (window.Shown || page == Page.Tour || card?.Shown == true)
        {
            // During the tour nothing is reopened; only a visible window is raised and moved to
            // the new anchor.
            if (window.Shown) { window.KeepOnTop(true); window.Open(anchor); }
            return;
        }
        page = Page.Hello;
        step = Step.Point;
        stepDone = false;
        moving = false;
        dismissed = false;
        // This tour covers the mini's own, so that one is marked seen.
        ((App)Application.Current).Send(new UiMessage { Type = "command", Name = "flag", Text = "miniTourSeen", Arg = 0 });
        // On by default until the first run is through; after that the current setting wins.
        openAtLogin = App.State.Login == true || !Welcomed;
        Show();
        window.Open(anchor);
    }

    /// <summary>Whether the first run has been got past.</summary>
    static bool Welcomed
    {
        // Only a JSON true counts. A missing key, a false, or a string "true" all leave the tour
        // unwelcomed.
        get => (App.State.Settings?.Other?.TryGetValue("welcomed", out var v) == true)
            && v.ValueKind == System.Text.Json.JsonValueKind.True;
    }

    // Start at login: on by default from the first run, said plainly instead of
    // behind a disclosure.
    bool openAtLogin = true;

    /// <summary>The current page and its natural size, for drawing it elsewhere.</summary>
    internal (UIElement Element, Size Box) Posed()
        => (body, Size(page));

    void Show()
    {
        body.Children.Clear();
        var wide = Size(page);
        var content = page switch
        {
            Page.Hello => Hello(),
            Page.Music => Music(),
            Page.Lock => Lock(),
            Page.Desktop => Desktop(),
            Page.More => More(),
            Page.Done => Done(),
            _ => new StackPanel(),
        };
        body.Children.Add(content);

        var dots = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 22),
        };
        // One dot for each page, Tour included, in the enum's order, with the current page's dot
        // drawn wide.
        foreach (Page p in Enum.GetValues(typeof(Page)))
        {
            dots.Children.Add(new Border
            {
                Width = p == page ? 16 : 6, Height = 6, CornerRadius = new CornerRadius(3),
                Background = Look.Brush(Look.White(p == page ? 0.9 : 0.25)),
            });
        }
        body.Children.Add(dots);

        // 64 px of the window's height is left outside the body.
        body.Height = wide.Height - 64;
        content.Opacity = 0;
        Kit.Fade(content, 1, 0.3);
        window?.Resize(wide);
        window?.KeepOnTop(true);
    }

    void Next()
    {
        // moving blocks a second continue during a slide. With no window, as in a posed page,
        // there is nothing to advance.
        if (moving || window == null) return;
        switch (page)
        {
            case Page.Hello:
                page = Page.Music;
                Show();
                break;
            case Page.Music:
                // Written when the option is decided, on or off.
                Send("login", openAtLogin ? 1 : 0);
                step = Step.Point;
                stepDone = false;
                page = Page.Tour;
                moving = true;
                openedForDrag = false;
                window.Close_();
                // The card opens only after the window's close has run. That close sees page ==
                // Tour and so neither marks the tour seen nor tells the app.
                After(0.5, () =>
                {
                    moving = false;
                    // Skip all or Later during the 0.5 s slide moves the page off Tour; without
                    // this check the card would open after the tour had already ended.
                    if (page != Page.Tour) return; // left while it was sliding (Skip all)
                    if (card == null) card = new TourCardWindow(this); // a tour begins from here
                    card.Open(anchor);
                });
                break;
            case Page.Tour:
                card?.Hide();
                IslandFree();
                page = Page.Lock;
                moving = true;
                // The Lock page is drawn and the window reopened after the card has had 0.5 s to
                // go; moving blocks Next and SkipStep until then.
                After(0.5, () =>
                {
                    moving = false;
                    if (page != Page.Lock) return; // left while it was sliding
                    Show();
                    window.Open(anchor);
                });
                break;
            case Page.Lock:
                page = Page.Desktop;
                Show();
                break;
            case Page.Desktop:
                page = Page.More;
                Show();
                break;
            case Page.More:
                page = Page.Done;
                Send("welcomed");
                Show();
                break;
            case Page.Done:
                window.Close_();
                break;
        }
    }

    /// <summary>"Later", or Escape: nothing further is asked. The window, if up, is
    /// closed and its close tells the app; during the tour the card is put away and
    /// the app is told at once.</summary>
    public void Dismiss()
    {
        // Returns when there is nothing up. A slide in progress (moving) still counts as up, so
        // Later during the slide to or from the tour is honoured.
        if (!window.Shown && card?.Shown != true && !moving) return;
        card?.Hide();
        IslandFree();
        // Resetting to Hello makes the pending slide callbacks see a page that no longer matches,
        // so they do nothing.
        page = Page.Hello;
        moving = false;
        // The app is told once either way: through the window's close handler when the window is
        // up, or directly when only the card or a slide was up.
        if (window.Shown) { dismissed = true; window.Close_(); } // its close ends the app
        else ((App)Application.Current).WindowClosed();
    }

    /// <summary>The window's close, when its pages ran out: mark it seen.</summary>
    void Finished()
    {
        Send("welcomed");
        card?.Hide();
        moving = false;
        ((App)Application.Current).WindowClosed();
    }

    void After(double seconds, Action action)
    {
        var t = window.DispatcherQueue.CreateTimer();
        t.Interval = TimeSpan.FromSeconds(seconds);
        t.IsRepeating = false;
        t.Tick += (_, _) => { t.Stop(); ShapedWindow.Guarded("welcome: later", action)(); };
        t.Start();
    }

    public WelcomeSheet.Step CurrentStep => step;
    public bool StepDone => stepDone;
    /// <summary>Whether music is in.</summary>
    public bool HasMusic => MusicNow;

    internal static bool MusicNow => UiMessage.MusicIn(App.State);

    // The island reports what the user did with it; the matching step passes.
    void Saw(string what)
    {
        var owed = what switch { "hover" => Step.Point, "open" => Step.Click, "drop" => Step.Drag, _ => (Step?)null };
        // Only the step being waited on or a later one counts; an earlier action (a hover during
        // the drag step) never rolls the tour back. A repeat while the step is already done is
        // ignored until Advance clears it.
        if (page != Page.Tour || stepDone || owed is not { } s || s < step) return;
        step = s;
        stepDone = true;
        card?.Update();
        // The 1.1 s pause lets the card show the step as done before moving on. The guard drops
        // the advance if the tour was left, skipped onward or already advanced in the meantime, so
        // one action never advances twice.
        After(1.1, () => { if (page == Page.Tour && step == s && stepDone) Advance(); });
    }

    /// <summary>"Skip this step": onward, without the action, whatever was asked.</summary>
    public void SkipStep()
    {
        if (page == Page.Tour && !moving) Advance();
    }

    void Advance()
    {
        stepDone = false;
        // Point, then Click, then Drag. After the last step the tour moves on to the Lock page.
        if (step < Step.Drag) { step = step + 1; card?.Update(); OpenForDrag(); }
        else Next();
    }

    // The drag step needs the island open while music is in: the island is told
    // the tour holds it.
    void OpenForDrag()
    {
        // Held only once per tour, only on the undone drag step, and only while music is in. A
        // later state change, such as music arriving, retries it through the StateChanged handler.
        if (page != Page.Tour || step != Step.Drag || stepDone || openedForDrag || !MusicNow) return;
        openedForDrag = true;
        Send("island.tour", 1);
    }

    // The island is let go once the tour is over.
    void IslandFree()
    {
        // Releases the island when it was held, and on Tour even when it was not, so leaving the
        // tour always sends a release.
        if (!openedForDrag && page != Page.Tour) return;
        openedForDrag = false;
        Send("island.tour", 0);
    }

    /// <summary>"Skip all": gone from wherever, and the window is told plainly,
    /// at once rather than after its fade, since its close is still the end.</summary>
    public void CloseAll()
    {
        card?.Hide();
        IslandFree();
        // Done keeps the window's later close from treating the tour as open; Finished tells the
        // app at once instead of waiting for that close.
        page = Page.Done;
        Finished();
    }

    // ---- The pages ----
    StackPanel Hello()
    {
        var stack = new StackPanel { Spacing = 18 };

        var art = new Grid { Height = 190 };
        // A soft halo behind the record, with room beyond its edges.
        art.Children.Add(new Ellipse
        {
            Width = 240, Height = 240, Margin = new Thickness(0, -25, 0, -25),
            Fill = new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop { Color = Look.White(0.14), Offset = 1.0 / 3 },
                    new GradientStop { Color = Look.White(0), Offset = 1 },
                },
            },
        });
        art.Children.Add(Art.Vinyl(null, 150, true));
        stack.Children.Add(art);

        var text = new StackPanel { Spacing = 3.5 };
        text.Children.Add(Center(Kit.Text(L("Title"), 24, Kit.Bold, White(1))));
        var line = Center(Kit.Text(L("Line"), 13.5, Kit.Regular, White(0.65), true));
        line.Margin = new Thickness(36, 0, 36, 0);
        text.Children.Add(line);
        stack.Children.Add(text);

        var button = CodeSheet.SheetButton(L("GetStarted"), true, () => Next());
        button.Margin = new Thickness(44, 4, 44, 0);
        stack.Children.Add(button);
        return stack;
    }

    // Start at login, on its own page: on by default, said above the switch,
    // behind no menu at all; it is sent when the page is left.
    StackPanel Music()
    {
        var stack = new StackPanel { Spacing = 14, Padding = new Thickness(30, 0, 30, 0), Children =
        {
            Badge("music.note"),
            Center(Kit.Text(L("MusicTitle"), 20, Kit.Bold, White(1))),
            Center(Kit.Text(L("MusicLine"), 12.5, Kit.Regular, White(0.65), true)),
        }};

        var go = new MacSwitch(new Look(true), openAtLogin, false);
        go.Toggled += on => openAtLogin = on;

        stack.Children.Add(Card(Feature(SettingIcon("power"), L("Login"), L("LoginLine"),
            go, medium: true, titleSize: 13.5, height: 52)));

        var button = CodeSheet.SheetButton(L("Continue"), true, () => Next());
        button.Margin = new Thickness(0, 4, 0, 0);
        stack.Children.Add(button);
        return stack;
    }

    // How the lock is entered (its key, or the tray), how it is left, and its look.
    StackPanel Lock()
    {
        var s = App.State.Settings ?? new NeedleSettings();
        var stack = new StackPanel { Spacing = 12, Padding = new Thickness(26, 0, 26, 0), Children =
        {
            Center(Kit.Text(L("LockTitle"), 20, Kit.Bold, White(1))),
            Center(Kit.Text(L("LockLine"), 12.5, Kit.Regular, White(0.6), true)),
        }};

        var how = new StackPanel();
        bool covers = s.LockScreen;
        string hote = MiniShell.UsableShortcut("lock", s.NeedleLockHotkey);
        how.Children.Add(hote != null
            ? Feature(SettingIcon("keyboard.fill"), string.Format(L("LockKeys"), hote), L(covers ? "LockKeysLine" : "LockKeysLineOff"), null)
            : Feature(SettingIcon("keyboard.fill"), L("LockTray"), L(covers ? "LockTrayLine" : "LockTrayLineOff"), null));
        if (App.State.ScreenSaverBlocked == null)
        {
            how.Children.Add(Divider());
            how.Children.Add(Feature(SettingIcon("display"), L("LockSaver"), L("LockSaverLine"), null));
        }
        how.Children.Add(Divider());
        how.Children.Add(Feature(SettingIcon("hand.tap.fill"), L("LockSwitch"), L("LockSwitchLine"), null));
        how.Children.Add(Divider());
        how.Children.Add(Feature(SettingIcon("lock.open.fill"), L("LockLeave"), L("LockLeaveLine"), null));
        how.Children.Add(Divider());
        how.Children.Add(Feature(SettingIcon("paintpalette.fill"), L("LockLook"), L("LockLookLine"), null));
        stack.Children.Add(Card(how));

        var button = CodeSheet.SheetButton(L("Continue"), true, () => Next());
        button.Margin = new Thickness(0, 2, 0, 0);
        stack.Children.Add(button);
        return stack;
    }

    // The desktop page: a live example, one switch per feature - the clock, the
    // player, the wallpaper effects - then the gallery, and a line under the card.
    StackPanel Desktop()
    {
        var s = App.State.Settings ?? new NeedleSettings();
        var look = new Look(true);
        var stack = new StackPanel { Spacing = 10, Padding = new Thickness(26, 0, 26, 0), Children =
        {
            Center(Kit.Text(L("DesktopTitle"), 20, Kit.Bold, White(1))),
            Center(Kit.Text(L("DesktopLine"), 12.5, Kit.Regular, White(0.6), true)),
            DesktopExample(look),
        }};

        var options = new StackPanel();
        options.Children.Add(Feature(SettingIcon("clock"), Localization.Strings.Get("Mini.Clock.Switch"), L("DesktopClockLine"),
            SettingSwitch(look, s.DesktopClock, (x, v) => x.DesktopClock = v), wrapAt: DesktopWrap));
        options.Children.Add(Divider());
        options.Children.Add(Feature(SettingIcon("play.circle.fill"), Localization.Strings.Get("Mini.DesktopPlayer.Switch"), L("DesktopPlayerLine"),
            SettingSwitch(look, s.DesktopPlayer, (x, v) => x.DesktopPlayer = v), wrapAt: DesktopWrap));
        options.Children.Add(Divider());
        options.Children.Add(Feature(SettingIcon("cursorarrow.motionlines"), Localization.Strings.Get("Mini.WallpaperFx.Parallax"), L("DesktopParallaxLine"),
            FxSwitch(look, s.WallpaperParallax, (x, v) => x.WallpaperParallax = v), wrapAt: DesktopWrap));
        options.Children.Add(Divider());
        options.Children.Add(Feature(SettingIcon("cloud.rain.fill"), Localization.Strings.Get("Mini.WallpaperFx.Weather"), L("DesktopWeatherLine"),
            FxSwitch(look, s.WallpaperWeather, (x, v) => x.WallpaperWeather = v), wrapAt: DesktopWrap));
        options.Children.Add(Divider());
        // Counted once, the first time the page opens; without a count the
        // gallery's plain name is shown.
        var originals = WelcomeSheet.originals ??= BundledWallpapers.ShippedCount();
        options.Children.Add(Feature(SettingIcon("photo.on.rectangle.angled"),
            originals > 0 ? string.Format(L("Originals"), originals) : Localization.Strings.Get("Mini.Wallpapers"), L("OriginalsLine"), GalleryButton()));
        stack.Children.Add(Card(options));
        var more = Center(Kit.Text(L("DesktopMore"), 11.5, Kit.Regular, White(0.45), true));
        more.Margin = new Thickness(0, -4, 0, 0);
        stack.Children.Add(more);

        var button = CodeSheet.SheetButton(L("Continue"), true, () => Next());
        button.Margin = new Thickness(0, 2, 0, 0);
        stack.Children.Add(button);
        return stack;
    }

    /// <summary>A live preview of the desktop: redrawn when the state it shows
    /// changes, listening only while it is on screen.</summary>
    FrameworkElement DesktopExample(Look look)
    {
        var (w, h) = ExampleBox();
        var picture = new PreviewPicture(look, "desktop", null, w, h,
            DesktopSignature, () => window?.Shown == true)
        {
            Minutely = Previews.ShowsClock("desktop"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            // Stands in until the first drawing lands.
            Fixture = () => App.State.Settings is not { } x || !x.DesktopClock && !x.DesktopPlayer
                ? "desktop-clock-off" : "desktop-clock",
        };
        // A setting turned on here shows right away, and so does a track coming and going.
        var changed = ShapedWindow.Guarded("welcome: example", () =>
        {
            // The box is measured again because a display change can alter the aspect.
            var (bw, bh) = ExampleBox();
            picture.SetBox(bw, bh);
            picture.Refresh();
        });
        bool hearing = false;
        // The flags keep repeated Loaded or Unloaded events from subscribing twice or
        // unsubscribing twice.
        picture.Loaded += (_, _) => { if (!hearing) { App.StateChanged += changed; hearing = true; } };
        picture.Unloaded += (_, _) => { if (hearing) { App.StateChanged -= changed; hearing = false; } };
        return new Grid { Height = ExampleH, Children = { picture } };
    }

    /// <summary>Opens the local gallery where the originals live; the page steps
    /// down from the top while it is open.</summary>
    Border GalleryButton()
    {
        var label = Kit.Text(L("OpenGallery"), 11.5, Kit.Semibold, White(1), false);
        label.VerticalAlignment = VerticalAlignment.Center;
        return Kit.Tap(new Border
        {
            Height = 24, Padding = new Thickness(10, 0, 10, 0), CornerRadius = new CornerRadius(12),
            Background = White(0.14),
            Child = label,
        }, ShapedWindow.Guarded("welcome: gallery", () =>
        {
            // The gallery is allowed over this page while it is open; GalleryHidden puts the page
            // back on top.
            window?.KeepOnTop(false);
            ((App)Application.Current).Send(new UiMessage { Type = "command", Name = "open", Text = "wallpapers" });
        }));
    }

    /// <summary>The gallery was put away: the page goes back on top.</summary>
    public void GalleryHidden() { if (window?.Shown == true) window.KeepOnTop(true); }

    // A setting's own switch: each flip saves the settings at once.
    static MacSwitch SettingSwitch(Look look, bool on, Action<NeedleSettings, bool> set)
    {
        var go = new MacSwitch(look, on, true);
        go.Toggled += v =>
        {
            // With no settings loaded, a fresh default set is changed and sent.
            var s = App.State.Settings ?? new NeedleSettings();
            set(s, v);
            ((App)Application.Current).SendSettings(s);
        };
        return go;
    }

    // A switch the licence may lock: the row stays to show what it is, with the
    // switch greyed out, a padlock and a tooltip.
    static FrameworkElement FxSwitch(Look look, bool on, Action<NeedleSettings, bool> set)
    {
        // When locked, the switch shows off whatever the stored value is, and it cannot be
        // clicked.
        if (!WallpaperFxLock.Locked(App.EntitledStatus())) return SettingSwitch(look, on, set);
        var plain = new MacSwitch(look, false, true) { IsHitTestVisible = false, Opacity = .5 };
        var padlock = Kit.Icon("lock.fill", 11, look.Secondary);
        // The icon may be absent, so its alignment is set only when there is one.
        if (padlock != null) padlock.VerticalAlignment = VerticalAlignment.Center;
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            Children = { padlock, plain },
        };
        ToolTipService.SetToolTip(row, Localization.Strings.Get("Mini.Live.Locked"));
        return row;
    }

    StackPanel More()
    {
        var s = App.State.Settings ?? new NeedleSettings();
        var look = new Look(true);
        var stack = new StackPanel { Spacing = 12, Padding = new Thickness(26, 0, 26, 0), Children =
        {
            Center(Kit.Text(L("MoreTitle"), 20, Kit.Bold, White(1))),
            Center(Kit.Text(L("MoreLine"), 12.5, Kit.Regular, White(0.6), true)),
        }};

        var opts = new StackPanel();
        opts.Children.Add(Feature(SettingIcon("lock.fill"), L("LockScreen"), L("LockScreenLine"), SettingSwitch(look, s.LockScreen, (x,v) => x.LockScreen = v)));
        opts.Children.Add(Divider());
        opts.Children.Add(Feature(SettingIcon("waveform"), L("BeatGlow"), L("BeatGlowLine"), SettingSwitch(look, s.BeatGlow, (x,v) => x.BeatGlow = v)));
        opts.Children.Add(Divider());
        opts.Children.Add(Feature(SettingIcon("keyboard.fill"), L("KeySounds"), L("KeySoundsLine"), SettingSwitch(look, s.KeySounds, (x,v) => x.KeySounds = v)));
        opts.Children.Add(Divider());
        // The buddy, with its own keycap as the icon in the chosen colour, live:
        // flipping the switch changes the keycap's face.
        var buddyBrush = KeycapColor.Find(s.SpeedColor);
        var colours = new Keycap.Colors(Hex(buddyBrush.Shine), Hex(buddyBrush.Top), Hex(buddyBrush.Side), Hex(buddyBrush.Legend));
        var cap = new Border { Child = Keycap.Make(colours, 30, s.SpeedShown ? BuddyMood.Celebrating : BuddyMood.Sleepy, default) };
        var buddySwitch = SettingSwitch(look, s.SpeedShown, (x, v) => x.SpeedShown = v);
        // Only the keycap's face follows the switch; its colours stay as they were when the page
        // was built.
        buddySwitch.Toggled += on => cap.Child = Keycap.Make(colours, 30, on ? BuddyMood.Celebrating : BuddyMood.Sleepy, default);
        opts.Children.Add(Feature(cap, buddyBrush.Buddy, L("BuddyLine"), buddySwitch, wrapAt: 176));
        stack.Children.Add(Card(opts));

        var button = CodeSheet.SheetButton(L("Continue"), true, () => Next());
        button.Margin = new Thickness(0, 2, 0, 0);
        stack.Children.Add(button);
        return stack;
    }

    StackPanel Done()
    {
        var stack = new StackPanel { Spacing = 14, Children =
        {
            Ring(),
            Center(Kit.Text(L("DoneTitle"), 20, Kit.Bold, White(1))),
        }};

        // Where the settings live: the tray, with the app's own icon in the line.
        var inTray = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, Children =
        {
            Kit.Text(Localization.Strings.Get("Welcome.SettingsUnder"), 13, Kit.Regular, White(.7)),
            new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(7, 3, 7, 3), Background = White(.16), Child = new Microsoft.UI.Xaml.Controls.Image { Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/Needle.png")) { DecodePixelWidth = 32 }, Width = 14, Height = 14 }},
            Kit.Text(Localization.Strings.Get("Welcome.InTheTray"), 13, Kit.Regular, White(.7)),
        }};
        stack.Children.Add(inTray);
        stack.Children.Add(Center(Kit.Text(L("TourThere"), 11.5, Kit.Regular, White(0.45), true)));

        var button = CodeSheet.SheetButton(L("Start"), true, () => Next());
        button.Margin = new Thickness(44, 4, 44, 0);
        stack.Children.Add(button);
        return stack;
    }

    /// <summary>
    /// Takes the low 24 bits as RGB, fully opaque: 0x33D966 gives R 0x33, G 0xD9, B 0x66. Any top
    /// byte is ignored.
    /// </summary>
    private static Windows.UI.Color Hex(uint v) => Windows.UI.Color.FromArgb(255, (byte)(v >> 16), (byte)(v >> 8), (byte)v);

    private static readonly Windows.UI.Color Green = Look.Rgba(0.2, 0.84, 0.4, 1);

    static Grid Ring()
    {
        var grid = new Grid { Width = 170, Height = 170, HorizontalAlignment = HorizontalAlignment.Center };
        const int ticks = 36;
        for (int i = 0; i < ticks; i++)
        {
            var tick = new Rectangle { Width = 4, Height = 16, RadiusX = 2, RadiusY = 2, Fill = Look.Brush(Green), VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 12, 0, 0), RenderTransformOrigin = new Windows.Foundation.Point(0.5, 4.5625),
                RenderTransform = new RotateTransform { Angle = 360.0 * i / ticks } };
            grid.Children.Add(tick);
        }
        grid.Children.Add(Kit.Icon("checkmark", 40, Look.Brush(Green)));
        return grid;
    }

    private static SolidColorBrush White(double a) => Look.Brush(Look.White(a));
    private static TextBlock Center(TextBlock t) { t.TextAlignment = TextAlignment.Center; ((FrameworkElement)t).HorizontalAlignment = HorizontalAlignment.Center; return t; }

    static Border Badge(string sf) => new Border
    {
        Width = 54, Height = 54, CornerRadius = new CornerRadius(27), Background = White(0.1),
        HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0),
        Child = Kit.Icon(sf, 22, White(1)),
    };

    // A feature's own medallion at the tour's size.
    static Border SettingIcon(string sf) => Kit.SettingIcon(new Look(true), sf, 30);

    static Border Card(UIElement content) => new Border
    {
        CornerRadius = new CornerRadius(14), Background = White(0.08), Child = content,
    };

    static Rectangle Divider() => new Rectangle
    {
        Height = 0.5, Fill = White(0.1), Margin = new Thickness(54, 0, 0, 0),
    };

    private static Microsoft.UI.Xaml.Controls.Grid Feature(FrameworkElement icon, string title, string how, UIElement control, bool beta = false, double height = 50, double titleSize = 13, bool medium = false, double wrapAt = 150)
    {
        var grid = new Microsoft.UI.Xaml.Controls.Grid { MinHeight = height, Padding = new Thickness(12, 0, 12, 0), ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = GridLength.Auto });

        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);

        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 6, 0) };
        // Rows with a control cap their text at wrapAt so the control keeps its column. Medium
        // rows and rows without a control are not capped.
        if (control != null && !medium) text.MaxWidth = wrapAt; // 150 next to a switch; the wide rows take more
        var name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        name.Children.Add(Kit.Text(title, titleSize, medium ? Kit.Medium : Kit.Semibold, White(1)));
        if (beta) name.Children.Add(Kit.Badge(new Look(true), "BETA"));
        text.Children.Add(name);
        var line = Kit.Text(how, 11, Kit.Regular, White(medium ? 0.5 : 0.55), true);
        // Non-medium descriptions stop at two lines with an ellipsis; medium ones wrap freely.
        if (!medium) { line.MaxLines = 2; line.TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis; }
        text.Children.Add(line);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        if (control is FrameworkElement fe)
        {
            fe.VerticalAlignment = VerticalAlignment.Center;
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(fe, 2);
            grid.Children.Add(fe);
        }
        return grid;
    }

    private static void Send(string command, double? arg = null)
        => ((App)Application.Current).Send(new UiMessage { Type = "command", Name = command, Arg = arg });
}
