/*
 * Builds the what's-new card for a release and hosts it in a sheet window. The constructor first
 * builds and measures the page, so the window can be created at the page's measured size. Content
 * lays out a title, a two-column grid of at most four highlights, and an actions row pinned to the
 * bottom. Posed builds and measures the same page without creating a window.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;
using Gd = Microsoft.UI.Xaml.Controls.Grid;
using GR = Microsoft.UI.Xaml.Controls.RowDefinition;
using Needle.Ui.Mini;
using Needle.Updates;

namespace Needle.Ui.Sheets;

/// <summary>The "what's new" card: the release's version, up to four highlights, a link to all
/// changes and a button to continue. Its height is fitted to the page's own.</summary>
public sealed class WhatsNewSheet
{
    /// <summary>
    /// Null only on an instance made by the posed constructor, which never opens a window.
    /// </summary>
    private readonly NotchSheetWindow? window;
    private readonly NeedleRelease release;
    private static readonly Windows.UI.Color Cream = Look.Rgba(0.96, 0.9, 0.82);
    /// <summary>
    /// Top is the height the sheet reserves above the page; Tallest caps the sheet's total height.
    /// </summary>
    private const double Top = 64, Tallest = 560;

    public bool Shown => window!.Shown;

    /// <summary>This card's size for a release — up to four highlights, so the card grows a little
    /// with the changelog (still one size the anchoring can be exact about, before it's measured).</summary>
    public static Size Size(NeedleRelease r) => new(560, r.Highlights.Count > 2 ? 318 : 252);

    public WhatsNewSheet(NeedleRelease release)
    {
        this.release = release;
        // Measuring has to come first because NotchSheetWindow takes its size when it is
        // constructed.
        var (content, size) = Built();
        window = new NotchSheetWindow(size);
        window.SetContent(content);
        // Lets the app know when this sheet's window closes.
        window.Closed_ += () => ((App)Application.Current).WindowClosed();
    }

    /// <summary>Measures the page at its own (showable) size, then sizes the sheet to it — the designed
    /// height is only the least it gets; this is the real one.</summary>
    private (Gd content, Size size) Built()
    {
        var content = Content();
        var designed = Size(release);
        // Width is fixed at the designed 560 and height is unbounded, so DesiredSize.Height is the
        // page's natural height.
        content.Measure(new Size(designed.Width, double.PositiveInfinity));
        // For example, a desired height of 230.2 with three highlights gives 231 + 64 = 295,
        // raised to the designed 318; a desired height of 600 gives 664, capped at 560.
        var height = Math.Clamp(Math.Ceiling(content.DesiredSize.Height) + Top, designed.Height, Tallest);
        // The page gets the sheet height minus Top, so it fills the rest of the sheet exactly.
        content.Height = height - Top;
        return (content, new Size(designed.Width, height));
    }

    public void Open(int[] anchor) => window!.Open(anchor);

    /// <summary>The page at its real size, on no window.</summary>
    internal static (UIElement content, Size size) Posed(NeedleRelease release)
    {
        // Here the instance is used only to build and measure the page; it has no window.
        var (content, size) = new WhatsNewSheet(release, true).Built();
        return (content, size);
    }

    private WhatsNewSheet(NeedleRelease release, bool posed)
    {
        this.release = release;
        window = null;
    }

    private Gd Content()
    {
        var root = new Gd { Padding = new Thickness(36, 0, 36, 30) };
        // Row 0 holds the title, 1 the highlights, 2 is a star spacer that pushes the actions in
        // row 3 to the bottom of the fitted height.
        for (var i = 0; i < 4; i++)
            root.RowDefinitions.Add(i == 2
                ? new GR { Height = new GridLength(1, GridUnitType.Star) }
                : new GR { Height = GridLength.Auto });

        root.Children.Add(Kit.Text(string.Format(Needle.Localization.Strings.Get("WhatsNew.Title"), release.Version),
            22, Kit.Bold, Look.Brush(Colors.White)));

        var highlights = new Gd { ColumnSpacing = 26, RowSpacing = 18, Margin = new Thickness(0, 20, 0, 0) };
        highlights.ColumnDefinitions.Add(new ColumnDefinition());
        highlights.ColumnDefinitions.Add(new ColumnDefinition());
        var shown = release.Highlights.Take(4).ToList();
        // Rows are the highlight count halved and rounded up, so three highlights get two rows.
        for (var i = 0; i < (shown.Count + 1) / 2; i++)
            highlights.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < shown.Count; i++)
        {
            var h = shown[i];
            var card = new Gd { ColumnSpacing = 12 };
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            card.ColumnDefinitions.Add(new ColumnDefinition());
            var icon = Kit.Icon(h.Symbol, 19, Look.Brush(Cream));
            icon.VerticalAlignment = VerticalAlignment.Top;
            card.Children.Add(icon);
            var copy = new StackPanel { Spacing = 3 };
            copy.Children.Add(Kit.Text(h.Title, 14, Kit.Semibold, Look.Brush(Colors.White)));
            copy.Children.Add(Kit.Text(h.Text, 12, Kit.Regular, Look.Brush(Look.White(0.6)), true));
            Gd.SetColumn(copy, 1);
            card.Children.Add(copy);
            // Fills left to right, then downward; for example, highlight 2 lands in row 1, column
            // 0.
            Gd.SetRow(card, i / 2);
            Gd.SetColumn(card, i % 2);
            highlights.Children.Add(card);
        }
        Gd.SetRow(highlights, 1);
        root.Children.Add(highlights);

        var actions = new Gd { Margin = new Thickness(0, 14, 0, 0) };
        var all = Kit.Text(Needle.Localization.Strings.Get("WhatsNew.All"), 13, Kit.Semibold, Look.Brush(Look.White(0.75)));
        all.VerticalAlignment = VerticalAlignment.Center;
        // The link and the button share one cell, kept apart by left and right alignment.
        actions.Children.Add(Kit.Tap(new Border { Child = all, HorizontalAlignment = HorizontalAlignment.Left }, ShapedWindow.Guarded("what's new: all changes", () =>
            _ = Launcher.LaunchUriAsync(new Uri("https://app.example/changelog.html#" + release.Version)))));
        var gotIt = Kit.Text(Needle.Localization.Strings.Get("WhatsNew.Continue"), 13.5, Kit.Semibold, Look.Brush(Colors.Black));
        gotIt.VerticalAlignment = VerticalAlignment.Center;
        // The close goes through window?, so on a posed page the button does nothing.
        actions.Children.Add(Kit.Tap(new Border
        {
            Height = 36,
            Padding = new Thickness(22, 0, 22, 0),
            CornerRadius = new CornerRadius(18),
            Background = Look.Brush(Colors.White),
            HorizontalAlignment = HorizontalAlignment.Right,
            Child = gotIt,
        }, ShapedWindow.Guarded("what's new: continue", () => window?.Close_())));
        Gd.SetRow(actions, 3);
        root.Children.Add(actions);
        return root;
    }
}
