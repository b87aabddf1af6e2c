/*
 * Builds the controls for a settings popover: keyset cards, a group with a toggle and colour
 * swatches, a performance slider, and a sale card with a countdown. Each builder creates its
 * controls once and adds a repaint closure to this.binds. That closure re-reads the settings in
 * this.s and updates the visuals, while taps write settings through Change. The sale slot, its
 * tick closure and SaleSeen share saleTick and saleClock. The tick writes the countdown digits and
 * rearms itself every second until the sale ends or the popover hides it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Needle.Keys;
using Needle.Settings;
using Needle.Ui.Mini;
using BuddyMood = Needle.Ui.Mini.BuddyMood;

namespace Needle.Ui;

public sealed partial class MiniShell : UserControl
{
    /// <summary>A 30 px keyset circle, name underneath, tooltip the detail; a tap selects the set.</summary>
    private Border SetCard(KeySet set, IReadOnlyList<KeySet> sets)
    {
        // Holds the keycap art only; Paint replaces its child on every pass, so the circle itself
        // is never restyled.
        var circle = new Border { Width = 30, Height = 30, CornerRadius = new(15), HorizontalAlignment = HorizontalAlignment.Center };
        var name = Kit.Text(set.Name, 11, Kit.Semibold, this.look.Label, wrap: false);
        name.HorizontalAlignment = HorizontalAlignment.Center;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        var column = new StackPanel { Spacing = 5, Padding = new(0, 8, 0, 8) };
        column.Children.Add(circle);
        column.Children.Add(name);
        var card = new Border { CornerRadius = new(12), BorderThickness = new(1), Child = column };
        ToolTipService.SetToolTip(card, KeySetPreview.For(set));

        // A card is active when this.s.KeyProfile equals set.Id. The active card gets an accent
        // border, a stronger background and a semibold name; the others get a transparent border
        // and the secondary colour.
        void Paint()
        {
            var active = this.s.KeyProfile == set.Id;
            card.BorderBrush = active ? Look.Brush(this.look.Dark ? Look.Rgba(0.4, 0.8, 1, 0.9) : Look.Rgba(0, 0.54, 0.95, 0.9)) : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
            card.Background = Look.Brush(active ? (this.look.Dark ? Look.White(0.16) : Look.Rgba(0, 0, 0, 0.11))
                : (this.look.Dark ? Look.White(0.06) : Look.Rgba(0, 0, 0, 0.028)));
            circle.Child = Keycap.Make(CapColors(set.Preview), 30, BuddyMood.Resting);
            name.FontWeight = active ? Kit.Semibold : Kit.Regular;
            name.Foreground = active ? this.look.Label : this.look.Secondary;
        }
        // Painting once here makes the card correct before any bind pass; registering Paint keeps
        // it in step when another card changes KeyProfile.
        Paint();
        this.binds.Add(Paint);

        // Selecting a set also calls CloseControllerPreview on every set in the list, this one
        // included, inside the same Change.
        Kit.Tap(card, () => Change(x => { x.KeyProfile = set.Id; foreach (var other in sets) other.CloseControllerPreview(); }));
        return card;
    }

    /// <summary>The Michael group: icon, name and a toggle that reveals the swatch grid, hint and reset.</summary>
    private Border MichaelCard()
    {
        // Only seeds the title; the bind closure below sets the icon, title and subtitle again
        // from the current SpeedColor.
        var color = KeycapColor.Find(this.s.SpeedColor);
        var column = new StackPanel { Spacing = 10 };

        var head = new Grid { ColumnSpacing = 10 };
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var iconHolder = new Border { Width = 34, Height = 34 };
        head.Children.Add(iconHolder);
        var titles = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        var title = Kit.Text(color.Buddy, 13, Kit.Semibold, this.look.Label, wrap: false);
        var subtitle = Kit.Text("", 11, Kit.Regular, this.look.Secondary, wrap: true);
        titles.Children.Add(title);
        titles.Children.Add(subtitle);
        Grid.SetColumn(titles, 1);
        head.Children.Add(titles);
        // The switch starts from the stored SpeedShown. Turning it on saves the setting and, 0.3 s
        // later, calls TourSaw("buddy"); turning it off only saves.
        var toggle = new MacSwitch(this.look, this.s.SpeedShown) { VerticalAlignment = VerticalAlignment.Center };
        toggle.Toggled += on =>
        {
            Change(x => x.SpeedShown = on);
            if (on) After(0.3, () => TourSaw("buddy"));
        };
        Grid.SetColumn(toggle, 2);
        head.Children.Add(toggle);
        column.Children.Add(head);

        var grid = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // One swatch per entry in KeycapColor.All, in a single horizontal row; each iteration
        // captures its own option for the bind and the tap.
        foreach (var option in KeycapColor.All)
        {
            // A 40 px swatch; the chosen one wears a 1.5 px accent ring.
            var frame = new Border { Padding = new(1), CornerRadius = new(9), BorderThickness = new(1.5), HorizontalAlignment = HorizontalAlignment.Center, Child = Keycap.Make(CapColors(option), 26, BuddyMood.Resting) };
            var label = Kit.Text(option.Buddy, 9.5, Kit.Regular, this.look.Secondary, wrap: false);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            var swatch = new StackPanel { Spacing = 3, Width = 40 };
            swatch.Children.Add(frame);
            swatch.Children.Add(label);
            ToolTipService.SetToolTip(swatch, option.Buddy + " · " + option.Name);
            // Each swatch repaints itself by comparing SpeedColor with its option's Id, so exactly
            // the matching swatch gets the ring.
            this.binds.Add(() =>
            {
                var selected = this.s.SpeedColor == option.Id;
                frame.BorderBrush = selected ? Look.Brush(KeysAccent) : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
                label.FontWeight = selected ? Kit.Semibold : Kit.Regular;
                label.Foreground = selected ? this.look.Label : this.look.Secondary;
            });
            grid.Children.Add(Kit.Tap(swatch, () => Change(x => x.SpeedColor = option.Id)));
        }

        // The hint and the record reset.
        var testRow = new Grid();
        testRow.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        testRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var hint = Kit.Text("", 10.5, Kit.Regular, this.look.Secondary, wrap: true);
        testRow.Children.Add(hint);
        // confirm is shared by the tap handler and the bind closure. The first tap arms it and
        // schedules a disarm 3 s later. A second tap within that window runs "speed.reset" and
        // disarms.
        var confirm = false;
        var reset = Kit.Text(L("Keys.ResetRecord"), 11, Kit.Regular, this.look.Secondary, wrap: false);
        Grid.SetColumn(reset, 1);
        testRow.Children.Add(Kit.Tap(reset, () =>
        {
            // For example, a tap at 0 s shows "Keys.Confirm" in red, and a tap at 2 s resets the
            // record. With no second tap, the timer at 3 s clears confirm and refreshes the link
            // back to "Keys.ResetRecord".
            if (confirm) { Command("speed.reset"); confirm = false; }
            else { confirm = true; After(3, () => { confirm = false; Refresh(); }); }
            Refresh();
        }));

        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(grid);
        body.Children.Add(testRow);
        // The swatches and the reset row are shown only while SpeedShown is true; the header with
        // the switch stays visible.
        column.Children.Add(this.ShownWhen(body, () => this.s.SpeedShown));

        // The subtitle picks one of three texts. When hidden it shows "Keys.MichaelDetail". When
        // shown with a SpeedBest above 0 it shows "Keys.Record" with the best value; otherwise it
        // shows "Keys.NoRecord". The reset link is collapsed whenever SpeedBest is 0 or less.
        this.binds.Add(() =>
        {
            var c = KeycapColor.Find(this.s.SpeedColor);
            iconHolder.Child = Keycap.Make(CapColors(c), 34, this.s.SpeedShown ? BuddyMood.Celebrating : BuddyMood.Resting);
            title.Text = c.Buddy;
            subtitle.Text = !this.s.SpeedShown ? L("Keys.MichaelDetail")
                : this.s.SpeedBest > 0 ? string.Format(L("Keys.Record"), this.s.SpeedBest) : L("Keys.NoRecord");
            hint.Text = string.Format(L("Keys.Move"), c.Buddy);
            reset.Visibility = this.s.SpeedBest > 0 ? Visibility.Visible : Visibility.Collapsed;
            reset.Text = L(confirm ? "Keys.Confirm" : "Keys.ResetRecord");
            reset.Foreground = confirm ? Look.Brush(this.look.Dark ? Look.Rgba(1, 0.27, 0.23, 1) : Look.Rgba(1, 0.23, 0.19, 1)) : this.look.Secondary;
            toggle.Set(this.s.SpeedShown, true);
        });

        return Kit.Card(this.look, column, new(12));
    }

    /// <summary>The Performance group: a slider from best to light, its label and caption following the nearest stop.</summary>
    private StackPanel PerformanceGroup()
    {
        var column = new StackPanel { Spacing = 1, Width = 168 };
        // The slider starts at the position of the stored Performance setting after parsing.
        var slider = new MacSlider(this.look, 168, Performance.Position(Performance.Parse(this.s.Performance)));
        // Each movement stores the raw value of the nearest stop, not the slider's exact value,
        // and passes refreshNow: false to Change.
        slider.Changed += _ => Change(x => x.Performance = Performance.Raw(Performance.Nearest(slider.Value)), refreshNow: false);
        // Snap moves the slider back to the exact position of the stored stop. Because it runs 0.1
        // s after a release or a lost capture, a drag that ends between stops settles onto the
        // nearest one.
        void Snap() => slider.Set(Performance.Position(Performance.Parse(this.s.Performance)));
        // Registering with handledEventsToo set to true makes the release reach Snap even when the
        // slider marks the event handled.
        slider.AddHandler(UIElement.PointerReleasedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => After(0.1, Snap)), true);
        slider.PointerCaptureLost += (_, _) => After(0.1, Snap);
        column.Children.Add(slider);
        var ends = new Grid();
        ends.Children.Add(Kit.Text(L("Performance.best"), 9.5, Kit.Regular, this.look.Secondary));
        var mid = Kit.Text(L("Performance.balanced"), 9.5, Kit.Regular, this.look.Secondary);
        mid.HorizontalAlignment = HorizontalAlignment.Center;
        ends.Children.Add(mid);
        var right = Kit.Text(L("Performance.light"), 9.5, Kit.Regular, this.look.Secondary);
        right.HorizontalAlignment = HorizontalAlignment.Right;
        ends.Children.Add(right);
        column.Children.Add(ends);
        // The row's label and the group caption both start from the stop nearest the slider's
        // initial value; the bind keeps them in step afterwards.
        var detail = Kit.Row(this.look, L("General.Effects"), L("Performance." + Performance.Raw(Performance.Nearest(slider.Value))), "bolt.fill", column,
            out var detailLabel);
        var group = Kit.Group(this.look, L("General.Performance"), L("Performance." + Performance.Raw(Performance.Nearest(slider.Value)) + "Caption"), [detail]);
        // The caption is taken as the group's last child, so this cast depends on Kit.Group
        // placing the caption TextBlock last.
        var caption = (TextBlock)group.Children[group.Children.Count - 1];
        // The bind re-sets the slider to its current value rather than the stored one, then
        // derives the label and caption from the nearest stop.
        this.binds.Add(() => { var position = slider.Value; slider.Set(position); detailLabel.Text = L("Performance." + Performance.Raw(Performance.Nearest(position))); caption.Text = L("Performance." + Performance.Raw(Performance.Nearest(position)) + "Caption"); });
        return group;
    }

    /// <summary>The sale's end, or null when none is set or it has already passed.</summary>
    private static DateTimeOffset? SaleEnd(DateTimeOffset now)
    {
        // SaleEndsMs is a nullable Unix time in milliseconds. The end counts only when it is
        // strictly later than now, so an end equal to now already returns null.
        var end = App.State.SaleEndsMs;
        return end is { } ms && ms > now.ToUnixTimeMilliseconds() ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null;
    }

    /// <summary>True while a sale is advertised — the Home binder's visibility test for the card.</summary>
    private static bool SaleCardShown => SaleEnd(DateTimeOffset.UtcNow) is not null;

    /// <summary>The sale card slot in the Home scroll, shown while a sale runs.</summary>
    private Border SaleCardSlot()
    {
        // The slot starts collapsed with no child; the card itself is built lazily by Sync the
        // first time a sale is running.
        var slot = new Border { Visibility = Visibility.Collapsed };
        TextBlock[]? digits = null;
        var shown = false;
        var built = false;
        // The bind only reveals the slot if Sync last saw a sale. A sale that starts between syncs
        // stays hidden until Sync runs again.
        this.binds.Add(() => slot.Visibility = !SaleCardShown ? Visibility.Collapsed
            : shown ? Visibility.Visible : Visibility.Collapsed);
        // The clock writes the card's digits; once the sale ends it hides the slot.
        saleTick = () =>
        {
            // When the sale has ended, Sync collapses the slot and stops the clock instead of
            // writing digits. Without built digits there is nothing to write yet.
            if (SaleEnd(DateTimeOffset.UtcNow) is not { } end) { Sync(); return; }
            if (digits is null) return;
            var left = end - DateTimeOffset.UtcNow;
            // Hours use TotalHours, so days fold into them. For example, 1 day 2 h 3 m 4 s left
            // gives 26.05 hours and shows "26", "03", "04".
            digits[0].Text = ((int)left.TotalHours).ToString("00");
            digits[1].Text = left.Minutes.ToString("00");
            digits[2].Text = left.Seconds.ToString("00");
            // Each tick schedules the next one, so the countdown keeps going only while ticks keep
            // succeeding.
            Rearm(ref saleClock, TimeSpan.FromSeconds(1), saleTick);
        };
        // This first Sync runs while built is false, so it can build and show the card but does
        // not start ticking during construction.
        Sync();
        built = true;
        return slot;

        void Sync()
        {
            shown = SaleCardShown;
            // The card is built at most once; later syncs reuse it and its digit boxes.
            if (shown && digits is null) slot.Child = SaleCard(out digits);
            slot.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            if (!shown) this.saleClock?.Stop();
            else if (built) this.saleTick?.Invoke();
        }
    }

    /// <summary>The popover's visibility reaches the card clock, so the ticks run only while the card can be seen.</summary>
    private void SaleSeen(bool shown)
    {
        // Ticking starts only if a home card exists; hiding the popover, or having no card, stops
        // the clock.
        if (shown && this.homeCard is not null) this.saleTick?.Invoke();
        else this.saleClock?.Stop();
    }

    /// <summary>
    /// The face is a Grid whose children stack in order: ghost text, the title block, the footer,
    /// and last the wash on top. The face and wash are handed to SaleButton, which runs
    /// Command("sale"). The three digit blocks go back to the caller for the tick.
    /// </summary>
    private FrameworkElement SaleCard(out TextBlock[] digits)
    {
        var face = new Grid { Height = SaleH, CornerRadius = new(SaleCorner) };
        // Center and origin (1, 0) in relative units place the gradient's start at the top-right
        // corner, so it fades towards the bottom left.
        face.Background = new Microsoft.UI.Xaml.Media.RadialGradientBrush
        {
            Center = new(1, 0),
            GradientOrigin = new(1, 0),
            RadiusX = 1.2,
            RadiusY = 1.4,
            GradientStops =
            {
                new() { Color = SalePink, Offset = 0 },
                new() { Color = Windows.UI.Color.FromArgb(0xFF, 0xB0, 0x15, 0x4A), Offset = 0.32 },
                new() { Color = Windows.UI.Color.FromArgb(0xFF, 0x1A, 0x06, 0x10), Offset = 0.62 },
                new() { Color = Windows.UI.Color.FromArgb(0xFF, 0x00, 0x00, 0x00), Offset = 1 },
            },
        };
        // CornerRadius does not clip a Grid's children, so the face clips to its own bounds.
        face.SizeChanged += (_, e) => face.Clip = new RectangleGeometry { Rect = new(0, 0, e.NewSize.Width, e.NewSize.Height) };
        // The ghost text: large and faint, bleeding off the top right.
        face.Children.Add(Spaced(L("Sale.Ghost"), 118, 900, -6, Look.White(0.09), HorizontalAlignment.Right, new(0, -26, -6, 0)));

        var left = new StackPanel { Margin = new(16, 14, 16, 0), VerticalAlignment = VerticalAlignment.Top };
        left.Children.Add(Spaced(L("Sale.Caption"), 11, 800, 3, Look.White(1)));
        var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 2, 0, 0) };
        line.Children.Add(Spaced(L("Sale.Title"), 21, 900, -0.4, Look.White(1)));
        line.Children.Add(new Border
        {
            Background = Look.Brush(Look.White(1)), CornerRadius = new(7), Padding = new(7, 0, 7, 0),
            Margin = new(9.67, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Child = Spaced(L("Sale.Badge"), 21, 900, -0.4, SaleBadgeInk),
        });
        left.Children.Add(line);
        face.Children.Add(left);

        var foot = new Grid { Margin = new(16, 0, 14, 13), VerticalAlignment = VerticalAlignment.Bottom };
        foot.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        foot.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        foot.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // Hours, minutes and seconds, each in a box at least 40 px wide.
        var clock = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // The boxes are filled in hours, minutes, seconds order, matching the indices 0, 1 and 2
        // that saleTick writes.
        digits = new TextBlock[3];
        var units = new[] { L("Sale.Hours"), L("Sale.Minutes"), L("Sale.Seconds") };
        for (var i = 0; i < 3; i++)
        {
            // Colons go only between boxes, so three boxes get two colons.
            if (i > 0) clock.Children.Add(Colon());
            clock.Children.Add(TimeBox(units[i], out digits[i]));
        }
        foot.Children.Add(clock);
        var go = new Border
        {
            Background = Look.Brush(Look.White(1)), Padding = new(15, 8, 15, 8), VerticalAlignment = VerticalAlignment.Center,
            Child = Spaced(L("Sale.Buy"), 13, 800, 0, Windows.UI.Color.FromArgb(0xFF, 0x11, 0x11, 0x11)),
        };
        // The pill's radius follows its height.
        go.SizeChanged += (_, e) => go.CornerRadius = new(e.NewSize.Height / 2);
        Grid.SetColumn(go, 2);
        foot.Children.Add(go);
        face.Children.Add(foot);

        // A flat white wash over the face, hidden at first.
        var wash = new Border
        {
            CornerRadius = new(SaleCorner), Background = Look.Brush(Look.White(0.07)),
            Opacity = 0, IsHitTestVisible = false,
        };
        face.Children.Add(wash);
        var sale = new SaleButton(face, wash, () => Command("sale"));
        // Gives the card a spoken name for accessibility tools, since its visible text is split
        // across many blocks.
        AutomationProperties.SetName(sale, L("Sale.Name"));
        return sale;
    }

    /// <summary>A unit box: dark backing, 14 % white edge, 7 px radius, at least 40 px wide.</summary>
    private static Border TimeBox(string unit, out TextBlock number)
    {
        // Text scaling is off and the line height is fixed at 18 px, so system text size does not
        // resize the digit boxes while they tick.
        number = new TextBlock
        {
            FontFamily = SaleMono, FontSize = 16, FontWeight = Kit.W(700),
            Foreground = Look.Brush(Look.White(1)), LineHeight = 18, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
            IsTextScaleFactorEnabled = false,
        };
        var inner = new StackPanel();
        inner.Children.Add(number);
        var label = Spaced(unit, 8, 700, 1, Look.White(0.55));
        label.HorizontalAlignment = HorizontalAlignment.Center;
        inner.Children.Add(label);
        // MinWidth 40 keeps each box from narrowing when its digits change.
        return new()
        {
            Background = Look.Brush(Look.Black(0.45)),
            BorderBrush = Look.Brush(Look.White(0.14)),
            BorderThickness = new(1),
            CornerRadius = new(7),
            Padding = new(7, 3, 7, 3),
            MinWidth = 40,
            Child = inner,
        };
    }

    /// <summary>
    /// Uses the same font, size and weight as the digits so the colons line up with them, at
    /// half-opacity white.
    /// </summary>
    private static TextBlock Colon() => new()
    {
        Text = ":",
        FontFamily = SaleMono,
        FontSize = 16,
        FontWeight = Kit.W(700),
        Foreground = Look.Brush(Look.White(0.5)),
        VerticalAlignment = VerticalAlignment.Center,
        IsTextScaleFactorEnabled = false,
    };
}
