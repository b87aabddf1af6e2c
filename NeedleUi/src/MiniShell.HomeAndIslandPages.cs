/*
 * Builds the panel's home page and its island settings page out of settings-bound controls. On the
 * home page, the now-playing card is either an idle card or a song card whose record slides from
 * its last remembered offset. Its player buttons are reused across rebuilds, and its progress bar
 * paints an estimated position and turns pointer drags into a seek command. The island page puts
 * one master switch above the remaining groups, which a closure in binds dims and locks while the
 * island is off. Several elements are registered in spots under string keys, and getters on s are
 * read again to refresh details, visibility and selection.
 */
using System;
using Needle.Ipc;
using Needle.Settings;
using Needle.Ui.Mini;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;

namespace Needle.Ui;

/// <summary>
/// The panel's body: the live now-playing card and tiles on the home page, and the island's settings.
/// Everything reads from and writes to the same <see cref="NeedleSettings"/>.
/// </summary>
public sealed partial class MiniShell : UserControl
{
    /// <summary>
    /// The card and the tile grid are both kept in spots, and the card is also held in homeCard, so
    /// later code can reach them by key or field.
    /// </summary>
    private StackPanel HomePage()
    {
        var body = new StackPanel { Spacing = 10 };
        homeCard = new() { Child = NowPlayingCard() };
        spots["nowPlaying"] = homeCard;
        body.Children.Add(homeCard);

        var tiles = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        tiles.ColumnDefinitions.Add(new());
        tiles.ColumnDefinitions.Add(new());
        tiles.RowDefinitions.Add(new());
        tiles.RowDefinitions.Add(new());
        // Places an element in the tile grid at a row and column. The cast means an element that
        // is not a FrameworkElement throws InvalidCastException.
        void Tile(UIElement e, int row, int column)
        {
            Grid.SetRow((FrameworkElement)e, row);
            Grid.SetColumn((FrameworkElement)e, column);
            tiles.Children.Add(e);
        }
        // Each tile takes a title, a detail function evaluated again on refresh, an icon, and a
        // getter and setter on s. The island tile's detail follows IslandBig, and the desktop tile
        // builds its key from the style, such as "DesktopStyle." plus s.DesktopStyle.
        Tile(ControlTile(L("Tile.LockScreen"), () => L("Tile.LockScreenDetail"), "lock.fill", () => s.LockScreen, v => s.LockScreen = v), 0, 0);
        Tile(ControlTile(L("Tile.BeatGlow"), () => L("Tile.BeatGlowDetail"), "waveform", () => s.BeatGlow, v => s.BeatGlow = v), 0, 1);
        Tile(ControlTile(L("Tile.Island"), () => s.IslandBig ? L("Big") : L("Compact"), "capsule.fill", () => s.Island, v => s.Island = v), 1, 0);
        Tile(ControlTile(L("Tile.Desktop"), () => L("DesktopStyle." + s.DesktopStyle), "opticaldisc.fill", () => s.DesktopTurntable, v => s.DesktopTurntable = v), 1, 1);
        spots["tiles"] = tiles;
        body.Children.Add(tiles);
        body.Children.Add(SaleCardSlot());
        // The glow counts as deaf only while it is on and the state reports it deaf; an unknown
        // state keeps the hint hidden.
        body.Children.Add(ShownWhen(DeafHint(), () => s.BeatGlow && App.State.GlowDeaf == true));
        body.Children.Add(TrialBannerSlot());
        return body;
    }

    /// <summary>
    /// With no track, the tuple clears playerControls before returning the idle card, so the next
    /// song card builds fresh buttons instead of reusing the old set.
    /// </summary>
    private UIElement NowPlayingCard() =>
        track != null ? SongCard(track) : (playerControls = null, IdleCard()).Item2;

    private Border IdleCard()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        row.Children.Add(new Border
        {
            Width = 42, Height = 42, CornerRadius = new CornerRadius(10),
            Background = look.PrimaryBrush(.08),
            Child = Kit.Icon("music.note", 17, look.Secondary),
        });
        var words = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(Kit.Text(L("NotPlaying"), 13.5, Kit.Semibold, look.Label));
        words.Children.Add(Kit.Text(L("PlaySomething"), 11.5, Kit.Regular, look.Secondary));
        row.Children.Add(words);
        return Kit.Card(look, row, new Thickness(10));
    }

    /// <summary>
    /// The sleeve column is fixed at SongSleeve wide and the title column takes the rest. The vinyl
    /// is added first so the shadow and the sleeve draw over it.
    /// </summary>
    private Border SongCard(TrackState t)
    {
        var playing = t.Track.Playing;
        var body = new StackPanel { Spacing = 10 };

        // The sleeve, against the title: sleeve on the left, title beside it. The record sits behind
        // the sleeve and slides further out while the song plays.
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new() { Width = new(SongSleeve) });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

        var art = new Grid { Width = SongSleeve, Height = SongCover };
        var disc = Art.Vinyl(this.art, SongRecord, playing);
        disc.HorizontalAlignment = HorizontalAlignment.Left;
        var discOut = new TranslateTransform();
        var discTravel = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = discOut,
        };
        discTravel.Children.Add(disc);
        art.Children.Add(discTravel);
        art.Children.Add(Art.CoverShadow(SongCover, 10, 7, .3, 4));
        var sleeve = Art.Cover(look, this.art, SongCover, 10);
        sleeve.HorizontalAlignment = HorizontalAlignment.Left;
        art.Children.Add(sleeve);
        // The record's horizontal offset is RecordOutPlaying while playing and 24 while paused.
        var beside = playing ? RecordOutPlaying : 24d;
        // A NaN vinylOut means no song card has been shown yet, so the offset is set without
        // animation. Otherwise a change, such as paused 24 to playing RecordOutPlaying, slides the
        // disc from its previous place.
        if (!double.IsNaN(vinylOut) && vinylOut != beside)
            Slide(discOut, vinylOut, beside);
        else
            discOut.X = beside;
        // Remembered so the next rebuild animates from where this card left the record.
        vinylOut = beside;
        row.Children.Add(art);

        var words = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(Kit.Text(t.Track.Title, 14.5, Kit.Semibold, look.Label));
        words.Children.Add(Kit.Text(t.Track.Artist, 12, Kit.Regular, look.Secondary));
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        body.Children.Add(row);

        body.Children.Add(Progress(t));
        // A video has no previous or next track: its keys become fifteen-second seeks.
        body.Children.Add(PlayerControls(t));
        return Kit.Card(look, body, new Thickness(12));
    }

    /// <summary>
    /// The three buttons are built once and then only change their icons. A video swaps the outer
    /// buttons for fifteen-second seek icons, but the commands sent stay "previous" and "next".
    /// </summary>
    private StackPanel PlayerControls(TrackState t)
    {
        var video = t.Track.Video;
        var previous = video ? "gobackward.15" : "backward.fill";
        var play = t.Track.Playing ? "pause.fill" : "play.fill";
        var next = video ? "goforward.15" : "forward.fill";
        if (playerControls == null || backButton == null || playButton == null || onButton == null)
        {
            backButton = new PlayerButton(look, previous, 17, () => Command("previous"));
            playButton = new PlayerButton(look, play, 25, () => Command("playpause"));
            onButton = new PlayerButton(look, next, 17, () => Command("next"));
            playerControls = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = RecordOutPlaying,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            playerControls.Children.Add(backButton.View);
            playerControls.Children.Add(playButton.View);
            playerControls.Children.Add(onButton.View);
        }
        else
        {
            // A XAML element can have only one parent, so the reused row is detached from the
            // previous card before the new card adds it.
            if (playerControls.Parent is Panel oldParent)
                oldParent.Children.Remove(playerControls);
            backButton.Show(previous);
            playButton.Show(play);
            onButton.Show(next);
        }
        // When the source allows no control, the row is faded to .35 and stops taking hits, so
        // clicks do nothing.
        var dimmed = !t.Track.Controls;
        playerControls.Opacity = dimmed ? .35 : 1;
        playerControls.IsHitTestVisible = !dimmed;
        return playerControls;
    }

    /// <summary>
    /// Does nothing while the buttons have not been built.
    /// </summary>
    internal void PoseSkip() => onButton?.Bounce();

    // ---- Progress -------------------------------------------------------------------------------------

    private StackPanel Progress(TrackState t)
    {
        var stack = new StackPanel { Spacing = 4 };
        // A 14-high bar with -5 margins top and bottom takes about 4 of layout height while giving
        // a larger grab area. The transparent background lets its empty parts receive pointer
        // events.
        var bar = new Grid
        {
            Height = 14,
            Margin = new Thickness(0, -5, 0, -5),     // reach up far enough to grab
            Background = new SolidColorBrush(Colors.Transparent),
        };
        var line = new Border
        {
            Height = 4, CornerRadius = new(2), VerticalAlignment = VerticalAlignment.Center,
            Background = look.PrimaryBrush(.14),
        };
        var fill = new Border
        {
            Height = 4, CornerRadius = new(2), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Background = look.Dark ? Look.Brush(tint) : look.PrimaryBrush(.65),
        };
        bar.Children.Add(line);
        bar.Children.Add(fill);
        stack.Children.Add(bar);

        // Both clocks share one cell, with the remaining time right-aligned. Hit testing is off so
        // they never take the pointer from the bar above.
        var times = new Grid { IsHitTestVisible = false };
        var gone = Clock(look);
        var left = Clock(look);
        left.HorizontalAlignment = HorizontalAlignment.Right;
        times.Children.Add(gone);
        times.Children.Add(left);
        stack.Children.Add(times);

        // Shared by the pointer handlers: the fraction under the pointer while dragging.
        double? scrub = null;
        // Worked example: a 200 s track reported at 50 s, playing, with the report 3 s old, gives
        // 53. A 300 wide bar then fills 79.5 and reads "0:53" and "−2:27". The method prefers the
        // latest state in track over the one captured when the card was built.
        void Paint()
        {
            var now = track ?? t;
            // At least one second, so a zero duration never divides by zero.
            double length = Math.Max(now.Track.Duration, 1);
            // While playing, the time since the last report is added on.
            double at = now.Position + (now.Track.Playing ? (DateTimeOffset.Now.ToUnixTimeMilliseconds() - now.AtUnixMs) / 1000d : 0);
            // While dragging, the fraction under the pointer decides the time; otherwise the
            // estimate is clamped to the track.
            double shown = scrub is { } part ? part * length : Math.Clamp(at, 0, length);
            // The fill is never narrower than the bar is thick: 4 at rest, 6 while dragging.
            fill.Width = Math.Max(scrub is null ? 4 : 6, bar.ActualWidth * shown / length);
            gone.Text = Formats(shown);
            // The remaining time uses a minus sign character, not a hyphen.
            left.Text = "−" + Formats(length - shown);
        }
        // Clamped to 0..1, because a captured pointer can report positions outside the bar; a
        // NaN or zero width gives 0.
        double Fraction(PointerRoutedEventArgs e) => !(bar.ActualWidth > 0) ? 0 : Math.Clamp(e.GetCurrentPoint(bar).Position.X / bar.ActualWidth, 0, 1);
        // Animates both strips' heights over .15 s and brightens the clocks while held. Height is
        // a dependent animation, so it runs only because EnableDependentAnimation is set.
        void Hold(bool held)
        {
            // The track line and the fill grow together.
            foreach (var strip in new[] { line, fill })
            {
                var grow = new DoubleAnimation
                {
                    To = held ? 6 : 4, Duration = new Duration(TimeSpan.FromSeconds(.15)), EnableDependentAnimation = true,
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                };
                Storyboard.SetTarget(grow, strip);
                Storyboard.SetTargetProperty(grow, "Height");
                var board = new Storyboard();
                board.Children.Add(grow);
                board.Begin();
            }
            gone.Foreground = left.Foreground = held ? look.Label : look.Secondary;
        }
        // Capturing the pointer keeps moves and the release reported to the bar even when the
        // pointer leaves it.
        bar.PointerPressed += (_, e) =>
        {
            // Left unhandled when the source allows no control, the bar has no width yet, or
            // capture fails.
            if (!(track ?? t).Track.Controls || bar.ActualWidth <= 0 || !bar.CapturePointer(e.Pointer)) return;
            scrub = Fraction(e);
            Hold(true);
            Paint();
            e.Handled = true;
        };
        // Moves change nothing unless a drag started on the bar.
        bar.PointerMoved += (_, e) => { if (scrub is null) return; scrub = Fraction(e); Paint(); };
        bar.PointerReleased += (_, e) =>
        {
            if (scrub is null) return;
            // Uses the same one-second floor as Paint: releasing a quarter of the way along a 200
            // s track seeks to 50 s.
            var to = Fraction(e) * Math.Max((track ?? t).Track.Duration, 1);
            // Cleared before the capture is released, so a capture-lost event raised by that
            // release returns early instead of painting twice.
            scrub = null;
            bar.ReleasePointerCaptures();
            // The local state moves to the target at once, so the next Paint does not jump back
            // until new state arrives.
            if (track is not null) track = track with { Position = to, AtUnixMs = DateTimeOffset.Now.ToUnixTimeMilliseconds() };
            Command("seek", to);
            Hold(false);
            Paint();
            e.Handled = true;
        };
        // Losing capture without a release ends the drag with no seek, and the bar repaints at the
        // estimated position.
        bar.PointerCaptureLost += (_, _) => { if (scrub is null) return; scrub = null; Hold(false); Paint(); };
        // Only the latest card's Paint is kept in tick, replacing any earlier one, so calling tick
        // advances this bar.
        tick = Paint;
        // The fill width depends on ActualWidth, which is 0 before layout, so the bar repaints
        // whenever it is resized.
        bar.SizeChanged += (_, _) => Paint();
        Paint();
        return stack;
    }

    /// <summary>
    /// Tabular numerals give every digit the same width, so the times do not shift as they count.
    /// </summary>
    private static TextBlock Clock(Look look)
    {
        var c = Kit.Text("", 10, Kit.Medium, look.Secondary);
        Typography.SetNumeralAlignment(c, FontNumeralAlignment.Tabular);
        return c;
    }

    /// <summary>
    /// Whole minutes and zero-padded seconds after flooring: 125.7 gives 125, then "2:05". Minutes
    /// are not wrapped into hours, so 4500 s gives "75:00".
    /// </summary>
    private static string Formats(double seconds)
    {
        var whole = (int)Math.Floor(seconds);
        return $"{whole / 60}:{whole % 60:00}";
    }

    // ---- Island ---------------------------------------------------------------------------------------
    //    One switch chooses the island; the rest of its settings are dimmed and locked while it is off.

    private StackPanel IslandPage()
    {
        // The master switch stays outside rest, so it stays usable while everything below it is
        // dimmed.
        var body = new StackPanel { Spacing = 14 };

        body.Children.Add(PageSwitch(L("Island.Switch"), L("Island.SwitchDetail"), "capsule.fill",
            () => s.Island, v => s.Island = v));

        var rest = new StackPanel { Spacing = 14 };

        // IslandBig maps to choice index 1, and compact to 0. The scale row and its divider appear
        // only for the compact island.
        rest.Children.Add(Kit.Group(look, L("Island.Style"), null,
            ChoiceRow(L("Island.Size"), "rectangle.topthird.inset.filled",
                () => s.IslandBig ? 1 : 0, i => s.IslandBig = i == 1,
                [new(L("Compact"), L("Island.SizeCompact"), ChoicePictures.Island(false)),
                 new(L("Big"), L("Island.SizeBig"), ChoicePictures.Island(true))]),
            ShownWhen(Kit.Divider(look), () => !s.IslandBig),
            ShownWhen(ScaleRow(), () => !s.IslandBig)));

        // The look is stored as the string "glass" or "black", and any other stored value selects
        // index 0. The assignment into spots happens inside the argument list, so the row is
        // registered as it is built.
        rest.Children.Add(Kit.Group(look, L("Island.GlassGroup"), null,
            spots["look"] = ChoiceRow(L("Island.Look"), "drop.fill",
                () => s.IslandLook == "glass" ? 1 : 0, i =>
                {
                    // Writing the setting first means the preview after the delay sees the new
                    // look.
                    s.IslandLook = i == 1 ? "glass" : "black";
                    // The panel lays itself out a beat after it is told, and the glass is mounted then.
                    After(.05, () => { PreviewIsland(); TourSaw("look"); });
                },
                [new(L("Look.Black"), L("Island.LookBlack"), ChoicePictures.Capsule(false)),
                 new(L("Look.Glass"), L("Island.LookGlass"), ChoicePictures.Capsule(true))]),
            ShownWhen(Needle.Ui.Mini.Kit.Divider(look),
                () => s.IslandLook == "glass"),
            ShownWhen(GlassRow(), () => s.IslandLook == "glass")));

        // The shape, as a picture of it.
        var shapes = new Grid { ColumnSpacing = 8, Padding = new(12) };
        shapes.ColumnDefinitions.Add(new());
        shapes.ColumnDefinitions.Add(new());
        // Two side-by-side shape pictures, classic in column 0 and floating in column 1.
        var classic = ShapeChoice("classic");
        var floating = ShapeChoice("floating");
        Grid.SetColumn(floating, 1);
        shapes.Children.Add(classic);
        shapes.Children.Add(floating);
        rest.Children.Add(spots["shape"] = Kit.Group(look, L("Island.Shape"), null, shapes));

        // The place row, the idle-weather switch and their dividers show only while weather is on.
        // The divider before the timer switch always shows.
        rest.Children.Add(spots["islandPages"] = Kit.Group(look, L("Island.Pages"), L("Island.PagesCaption"),
            SwitchRow(L("Island.Weather"), L("Island.WeatherDetail"), "cloud.sun.fill",
                () => s.Weather, v => s.Weather = v),
            ShownWhen(Kit.Divider(look), () => s.Weather),
            ShownWhen(PlaceRow(), () => s.Weather),
            ShownWhen(Kit.Divider(look), () => s.Weather),
            ShownWhen(SwitchRow(L("Island.IdleWeather"), L("Island.IdleWeatherDetail"), "pause.fill",
                () => s.IdleWeather, v => s.IdleWeather = v), () => s.Weather),
            Kit.Divider(look),
            SwitchRow(L("Island.Timer"), L("Island.TimerDetail"), "timer",
                () => s.TimerPage, v => s.TimerPage = v),
            Kit.Divider(look),
            SwitchRow(L("Island.Notes"), L("Island.NotesDetail"), "note.text",
                () => s.NotesPage, v => s.NotesPage = v)));
        rest.Children.Add(Kit.Group(look, L("Island.Videos"), L("Island.VideosCaption"),
            SwitchRow(L("Island.BrowserVideos"), L("Island.BrowserVideosDetail"), "play.rectangle.fill",
                () => s.BrowserVideos, v => s.BrowserVideos = v)));

        rest.Children.Add(Kit.Group(look, L("Island.Moments"), L("Island.MomentsCaption"),
            SwitchRow(L("Island.Levels"), L("Island.LevelsDetail"), "speaker.wave.2.fill",
                () => s.Levels, v => s.Levels = v),
            Kit.Divider(look),
            SwitchRow(L("Island.Charging"), L("Island.ChargingDetail"), "bolt.fill",
                () => s.Charging, v => s.Charging = v)));

        // The notifications group appears only when the state reads exactly "allowed" or "denied";
        // any other value hides it.
        rest.Children.Add(spots["islandNotifications"] = ShownWhen(NotificationsGroup(),
            () => App.State.Notifications is "allowed" or "denied"));

        // The monitor the capsule sits on, and whether fullscreen video hides it.
        rest.Children.Add(spots["islandScreen"] = Kit.Group(look, L("Island.Screen"), null,
            PickRow(L("Island.Monitor"), IslandPickedElsewhere, "display", 196,
                    () => s.IslandMonitor switch { "cursor" => 1, "primary" or "" => 0, _ => -1 },
                    i => s.IslandMonitor = i == 1 ? "cursor" : "primary",
                    [L("Island.MonitorMain"), L("Island.MonitorMouse")]),
            Kit.Divider(look),
            SwitchRow(L("Island.FullScreen"), L("Island.FullScreenDetail"), "arrow.up.left.and.arrow.down.right",
                () => s.HideInFullScreen, v => s.HideInFullScreen = v)));

        // Added to binds rather than applied once, so the lock and the .45 opacity follow s.Island
        // each time the binds run.
        binds.Add(() =>
        {
            rest.IsHitTestVisible = s.Island;
            rest.Opacity = s.Island ? 1 : .45;
        });

        body.Children.Add(rest);
        return body;
    }

    /// <summary>The title of a monitor picked other than the main one or the one under the mouse;
    /// null for those two.</summary>
    private string? IslandPickedElsewhere() =>
        s.IslandMonitor is "cursor" or "primary" or "" ? null : ChoiceTitle(s.IslandMonitor);

    /// <summary>
    /// A missing city reads as an empty string.
    /// </summary>
    private string City => s.WeatherCity ?? "";

    /// <summary>
    /// True only for the exact weather state "noLocation".
    /// </summary>
    private static bool NoLocation => App.State.Weather == "noLocation";
}
