using System.Numerics;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Needle.Localization;
using Needle.Settings;
using Needle.Ui.Mini;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI;

namespace Needle.Ui;

public sealed partial class MiniShell : UserControl
{
    /// <summary>One search result row: the page's glyph and name; the wallpaper library opens
    /// outside the menu and says so with an arrow.</summary>
    private Grid ResultRow(SettingsSearch.Hit hit)
    {
        bool wallpapers = hit.Place == "Wallpapers";
        // Enum.Parse throws for any Place other than "Wallpapers" that is not a Page name.
        var target = wallpapers ? Page.Home : Enum.Parse<Page>(hit.Place);
        var row = new Grid { Height = highlight.Height, Padding = new Thickness(7, 0, 7, 0), ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = Kit.SettingIcon(look, wallpapers ? "photo.on.rectangle.angled" : PageSymbol(target), 20);
        icon.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(icon);
        var name = Kit.Text(wallpapers ? L("Wallpapers") : L("Page." + target), 12.5, Kit.Regular, look.Label);
        name.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(name, 1);
        row.Children.Add(name);
        if (wallpapers)
        {
            var away = Kit.Icon("arrow.up.right", 8.5, look.Tertiary);
            Grid.SetColumn(away, 2);
            row.Children.Add(away);
        }
        else
        {
            // Only page results are recorded by page; the wallpaper row has no entry.
            resultItems[target] = (row, name);
        }
        return Kit.Tap(row, () => OpenResult(hit));
    }

    private void ClearSearch()
    {
        // Nothing to clear, so the results are not rebuilt.
        if (query.Length == 0) return;
        query = "";
        searchBox.Text = "";
        ShowSearch(true);
    }

    /// <summary>Escape while searching clears the search. True when there was one.</summary>
    internal bool SearchEscape()
    {
        if (query.Length == 0) return false;
        ClearSearch();
        return true;
    }

    private void OpenResult(SettingsSearch.Hit hit)
    {
        // The search is cleared before navigating so the results list is gone before the page
        // shows.
        ClearSearch();
        // Focus moves to the shell, away from the search box, only when the shell can take it.
        if (IsTabStop) Focus(FocusState.Programmatic);
        if (hit.Place == "Wallpapers")
        {
            Command("open", null, "wallpapers");
            return;
        }
        var target = Enum.Parse<Page>(hit.Place);
        // Already on the page: it is not rebuilt, and only the row is revealed.
        if (page != target) ShowPage(target, true);
        if (hit.Row != null) RevealRow(target, hit.Row, 0);
    }

    /// <summary>Scroll the row labelled by the key into view and flash it - retried a few times
    /// while the page is still being built.</summary>
    private void RevealRow(Page target, string key, int tries)
    {
        After(tries == 0 ? 0.12 : 0.1, () =>
        {
            // The reader may have moved to another page meanwhile; a stale reveal must not scroll
            // that one.
            if (page != target) return;
            // Until the target page has been built into pageStack there is nothing to search, so
            // scope stays null and the attempt is retried.
            DependencyObject? scope = builtPage == target ? pageStack : null;
            // When the key belongs to a known group with a spot, the search is narrowed to that
            // spot so a same-named label elsewhere on the page is not matched first.
            if (scope is not null && RowGroups.TryGetValue(key, out var group) && spots.TryGetValue(group, out var spot))
                scope = spot;
            // Both sides are normalized the same way, so the match ignores whatever Normalize
            // strips or folds.
            var label = scope is not null ? FindLabel(scope, SettingsSearch.Normalize(Strings.Get(key, null))) : null;
            // A label with no height has not been laid out yet and cannot be scrolled to, so it
            // counts as not found.
            if (label is null || label.ActualHeight == 0)
            {
                // At most nine attempts in all: 0.12 s, then 0.1 s apart, giving up roughly 0.92 s
                // after the first request.
                if (tries < 8) RevealRow(target, key, tries + 1);
                return;
            }
            var (row, margin, corner) = RowOf(label);
            UIElement shown = row is not null ? row : label;
            // AnimationDesired is off while Picturing, so the scroll lands at once rather than
            // mid-animation; 0.3 puts the row near the upper third of the view.
            shown.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0.3, AnimationDesired = !Picturing });
            if (row is not null) Flash(row, margin, corner);
        });
    }

    /// <summary>The first visible text block whose normalized text is the wanted one.</summary>
    private static TextBlock? FindLabel(DependencyObject root, string wanted)
    {
        // Collapsed subtrees are skipped, so hidden copies of a label are never matched.
        if (root is UIElement element && element.Visibility == Visibility.Collapsed) return null;
        if (root is TextBlock text && SettingsSearch.Normalize(text.Text) == wanted) return text;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            // Depth-first: the first match in child order wins.
            if (FindLabel(VisualTreeHelper.GetChild(root, i), wanted) is { } found) return found;
        }
        return null;
    }

    /// <summary>The grid to flash for a label, the glow's margin inside it and its corner radius.</summary>
    private (Grid? Row, Thickness Margin, double Corner) RowOf(TextBlock label)
    {
        // A caption over a card: the card itself.
        if (VisualTreeHelper.GetParent(label) is StackPanel stack)
        {
            int at = stack.Children.IndexOf(label);
            // The caption must be directly followed by a bordered grid in the same stack; any
            // other sibling falls through to the upward search.
            if (at >= 0 && at + 1 < stack.Children.Count && stack.Children[at + 1] is Border { Child: Grid card })
                return (card, new Thickness(0), 16);
        }
        // The search stops at pageStack, so a row is never taken from outside the page.
        for (var up = VisualTreeHelper.GetParent(label); up is not null && up != pageStack; up = VisualTreeHelper.GetParent(up))
        {
            // The glow is pulled out over the grid's side padding, less 4 px: with 12 px padding
            // the margin is -8 on each side, and 2 px in from top and bottom.
            if (up is Grid filled && filled.Background is SolidColorBrush)
                return (filled, new Thickness(-filled.Padding.Left + 4, 2, -filled.Padding.Right + 4, 2), 10);
            // Only borders rounded 12 or more count as cards; smaller rounded borders are passed
            // over and the search goes on upward.
            if (up is Border { Child: Grid inner } rounded && rounded.CornerRadius.TopLeft >= 12)
                return (inner, new Thickness(0), rounded.CornerRadius.TopLeft);
        }
        // No row found: RevealRow only scrolls to the label and does not flash.
        return (null, default, 0);
    }

    private void Flash(Grid host, Thickness margin, double corner)
    {
        var blue = Look.Blue;
        var glow = new Border
        {
            CornerRadius = new CornerRadius(corner), Margin = margin,
            Background = Look.Brush(Color.FromArgb((byte)Math.Round(255 * (look.Dark ? 0.22 : 0.16)), blue.R, blue.G, blue.B)),
            IsHitTestVisible = false, Opacity = 0,
        };
        // Spanning every row and column covers the whole grid; Max keeps the span at 1 for grids
        // with no definitions.
        Grid.SetRowSpan(glow, Math.Max(1, host.RowDefinitions.Count));
        Grid.SetColumnSpan(glow, Math.Max(1, host.ColumnDefinitions.Count));
        // Z-index 100 keeps the glow above the row's content; with hit testing off, taps still
        // reach the content.
        Canvas.SetZIndex(glow, 100);
        host.Children.Add(glow);
        Kit.Fade(glow, 1, 0.2);
        // Fades in over 0.2 s, holds until 1.4 s, fades out over 0.6 s, and is removed at 2.1 s,
        // after the fade has finished.
        After(1.4, () =>
        {
            Kit.Fade(glow, 0, 0.6);
            After(0.7, () => host.Children.Remove(glow));
        });
    }

    internal bool PoseFocusSearch() => searchBox.Focus(FocusState.Programmatic);

    internal bool PoseSearchFocused =>
        XamlRoot is not null && ReferenceEquals(FocusManager.GetFocusedElement(XamlRoot), searchBox);

    internal void PoseSearch(string typed, bool open = false)
    {
        query = typed;
        searchBox.Text = typed;
        ShowSearch(true);
        // With open set, the first result is opened as if tapped; no results means nothing opens.
        if (open && Found().FirstOrDefault() is { } first) OpenResult(first);
    }

    /// <summary>The caption area moved.</summary>
    public event Action CaptionChanged;

    /// <summary>The menu's look changed; true when dark.</summary>
    public event Action<bool> LookChanged;

    internal bool Dark => look.Dark;

    private Grid PageHeader()
    {
        var head = new Grid { ColumnSpacing = 9, Margin = new Thickness(0, 0, 0, 8) };
        pageHeader = head;
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Left: the page's icon, or the way back in its place.
        var plate = new Grid { VerticalAlignment = VerticalAlignment.Center };
        pageIcon = new Border { Width = 26, VerticalAlignment = VerticalAlignment.Center };
        plate.Children.Add(pageIcon);
        plate.Children.Add(BackButton());
        head.Children.Add(plate);

        // The headline fits its room instead of being clipped by it: anything that fits keeps
        // its full size, and a longer title scales down to the width it has.
        pageTitle = Kit.Text("", 22, Kit.Bold, look.Label);
        var titleSize = new Viewbox
        {
            Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            Child = pageTitle,
        };
        Grid.SetColumn(titleSize, 1);
        head.Children.Add(titleSize);
        // Header resizes change where the way back sits, so they are reported while it is shown.
        head.SizeChanged += (_, __) =>
        {
            // Only while there IS a way back.
            if (wayBack.Visibility == Visibility.Visible) CaptionChanged?.Invoke();
        };

        FitTitleRow();
        return head;
    }

    /// <summary>The page a sub-page backs out to (Wallpaper effects is Desktop's). Null for
    /// every other page.</summary>
    internal static Page? ParentOf(Page p) => p switch
    {
        Page.WallpaperEffects => Page.Desktop,
        _ => null,
    };

    private Border BackButton()
    {
        var face = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        face.Children.Add(Kit.Icon("chevron.left", 10.5, look.Label));
        wayBackLabel = Kit.Text("", 12.5, Kit.Semibold, look.Label);
        wayBackLabel.VerticalAlignment = VerticalAlignment.Center;
        face.Children.Add(wayBackLabel);
        // A faint plate at rest, a stronger one under the pointer.
        var rest = look.PrimaryBrush(look.Dark ? 0.10 : 0.06);
        var hover = look.PrimaryBrush(look.Dark ? 0.16 : 0.10);
        wayBack = new Border
        {
            Height = 28, Padding = new Thickness(7, 0, 10, 0), CornerRadius = new CornerRadius(8),
            Background = rest,
            BorderBrush = look.PrimaryBrush(look.Dark ? 0.06 : 0.08),
            BorderThickness = new Thickness(0.5),
            VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed, Child = face,
        };
        wayBack.PointerEntered += (_, __) => wayBack.Background = hover;
        wayBack.PointerExited += (_, __) => wayBack.Background = rest;
        // The way back's size changes the caption area: report it.
        wayBack.SizeChanged += (_, __) => CaptionChanged?.Invoke();
        return Kit.Tap(wayBack, () => GoBack());
    }

    /// <summary>Back out to the way back's page, if this page has one. True when it did.</summary>
    internal bool GoBack()
    {
        // Only sub-pages have a parent; on any other page this does nothing.
        if (ParentOf(page) is not { } back) return false;
        ShowPage(back, true);
        return true;
    }

    /// <summary>The way back's bounds while it shows; empty otherwise.</summary>
    internal IReadOnlyList<(double X, double Y, double W, double H)> TitleKept()
    {
        var back = wayBack;
        // Nothing is reported while the way back is hidden, unmeasured or not in a tree.
        if (back is null || back.Visibility != Visibility.Visible || back.ActualWidth <= 0 || back.XamlRoot is null)
            return Array.Empty<(double, double, double, double)>();
        try
        {
            var r = BoundsIn(back);
            return new (double, double, double, double)[] { (r.X, r.Y, r.Width, r.Height) };
        }
        catch (ArgumentException) { return Array.Empty<(double, double, double, double)>(); }
    }

    /// <summary>Sets the title row's height and right inset; does nothing when they are unchanged.</summary>
    internal void FitTitleRow(double height, double inset)
    {
        // Changes under 0.01 are ignored, which avoids relayout and re-dispatch on rounding noise.
        if (Math.Abs(height - rowHeight) < 0.01 && Math.Abs(inset - rowInset) < 0.01) return;
        rowHeight = height;
        rowInset = inset;
        FitTitleRow();
    }

    /// <summary>Applies the title row's height and inset to the header, the side name and the
    /// title bar row.</summary>
    private void FitTitleRow()
    {
        if (pageHeader is not null)
        {
            pageHeader.Height = rowHeight;
            // The right padding clears the caption inset plus 8 px; the left is a fixed 22.
            pageHeader.Padding = new Thickness(22, 0, rowInset + 8, 0);
        }
        if (sideName is not null) sideName.Height = rowHeight;
        TitleBarRow.Height = rowHeight;
        TitleBarRow.Margin = new Thickness(0, 0, rowInset, 0);

        // The list rows follow - off a dispatch, so the header's own arrange settles first.
        if (listTop is not null) DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, FitListRows);
    }

    /// <summary>True while the tour layer is not showing.</summary>
    internal bool CaptionFree => tourLayer.Visibility != Visibility.Visible;

    private void ShowHeader(Page target)
    {
        pageTitle.Text = L("Page." + target);
        pageIcon.Child = Kit.Icon(PageSymbol(target), 17, look.Label);
        var parent = ParentOf(target);
        if (parent is { } back)
        {
            wayBackLabel.Text = L("Page." + back);
            AutomationProperties.SetName(wayBack, string.Format(L("BackTo"), L("Page." + back)));
        }
        // The plate and the way back swap places; report it only where the way back changes.
        bool wasBack = wayBack.Visibility == Visibility.Visible;
        wayBack.Visibility = parent is not null ? Visibility.Visible : Visibility.Collapsed;
        pageIcon.Visibility = parent is not null ? Visibility.Collapsed : Visibility.Visible;
        // Reported only on a flip between shown and hidden, and after a low-priority dispatch so
        // the new layout is in place first.
        if ((parent is not null) != wasBack)
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => CaptionChanged?.Invoke());
    }

    private static string PageSymbol(Page p) => p switch
    {
        Page.Home => "music.note",
        Page.Island => "capsule.fill",
        Page.LockScreen => "lock.fill",
        Page.Desktop => "opticaldisc.fill",
        Page.Lyrics => "quote.bubble.fill",
        Page.Sound => "slider.vertical.3",
        Page.Taskbar => "dock.rectangle",
        Page.BeatGlow => "waveform",
        Page.Keys => "keyboard.fill",
        Page.Displays => "display",
        Page.WallpaperEffects => "photo.fill",
        _ => "gearshape.fill",
    };

    /// <summary>A soft edge under the title while the cards are scrolled: a copy of the cards,
    /// faded in over its top, shown once the lyrics preview has left the view.</summary>
    private void SoftTopEdge(Grid host, ScrollViewer cards)
    {
        edge = null;
        if (Picturing) return;
        try
        {
            var visual = ElementCompositionPreview.GetElementVisual(cards);
            var c = visual.Compositor;
            var surface = c.CreateVisualSurface();
            // The surface's size follows the cards' visual through an expression, so the copy
            // keeps matching after resizes.
            var sizeRef = c.CreateExpressionAnimation("v.Size");
            sizeRef.SetReferenceParameter("v", visual);
            surface.StartAnimation("SourceSize", sizeRef);
            var face = c.CreateSurfaceBrush(surface);
            // Unstretched and pinned to the top left, the copy lines up pixel for pixel with the
            // cards under it.
            face.Stretch = CompositionStretch.None;
            face.HorizontalAlignmentRatio = 0;
            face.VerticalAlignmentRatio = 0;

            // Transparent at the top, opaque 10px down.
            var mask = c.CreateLinearGradientBrush();
            // Absolute mapping makes the fade a fixed 10 px whatever the host's height.
            mask.MappingMode = CompositionMappingMode.Absolute;
            mask.StartPoint = new Vector2(0f, 0f);
            mask.EndPoint = new Vector2(0f, 10f);
            mask.ColorStops.Add(c.CreateColorGradientStop(0f, Color.FromArgb(0, 0, 0, 0)));
            mask.ColorStops.Add(c.CreateColorGradientStop(1f, Color.FromArgb(255, 0, 0, 0)));
            var masked = c.CreateMaskBrush();
            masked.Source = face;
            masked.Mask = mask;
            var sprite = c.CreateSpriteVisual();
            sprite.RelativeSizeAdjustment = Vector2.One;
            sprite.Brush = masked;
            // Hidden until the first scroll asks for it.
            sprite.IsVisible = false;
            ElementCompositionPreview.SetElementChildVisual(host, sprite);
            edge = sprite;

            bool broken = false;
            cards.ViewChanged += (_, __) =>
            {
                // Only while scrolled AND the preview has left the viewport.
                bool want = cards.VerticalOffset > 0 && (lyricsPreviewView == null || !InView(lyricsPreviewView, cards));
                // Nothing changes when the wanted state is already shown, so each scroll step only
                // reads offsets.
                if (broken || want == sprite.IsVisible) return;
                try
                {
                    // The source is attached before the copy shows, so the copy never appears
                    // empty.
                    if (want) surface.SourceVisual = visual;
                    sprite.IsVisible = want;
                    // The cards' own visual is hidden while the masked copy draws in its place;
                    // otherwise the content would show twice and the faded top would be covered by
                    // the real one.
                    visual.Opacity = want ? 0 : 1;
                    // The source is detached only after the cards are visible again, so there is
                    // no frame with neither showing.
                    if (!want) surface.SourceVisual = null;
                }
                catch (Exception ex)
                {
                    // After one failure the edge stays off for good, and the cards are forced back
                    // to full opacity so they cannot be left invisible.
                    broken = true;
                    sprite.IsVisible = false;
                    visual.Opacity = 1;
                    Needle.Diagnostics.Log.Warn("mini: the soft edge under the title stopped (" + ex.GetType().Name + ")");
                }
            };
        }
        catch (Exception e)
        {
            Needle.Diagnostics.Log.Warn("mini: no soft edge under the title (" + e.GetType().Name + ")");
        }
    }

    /// <summary>Whether the element is within the cards' viewport.</summary>
    private static bool InView(FrameworkElement e, ScrollViewer cards)
    {
        // An element with no height has not been laid out and counts as out of view.
        if (e is null || e.ActualHeight <= 0) return false;
        try
        {
            var bounds = e.TransformToVisual(cards).TransformBounds(new Rect(0, 0, e.ActualWidth, e.ActualHeight));
            return bounds.Bottom > 0 && bounds.Top < cards.ViewportHeight;
        }
        catch (Exception) { return true; }
    }

    internal void PoseScroll(double y) => scroller.ChangeView(null, y, null, true);

    internal double PoseScrolled => scroller.VerticalOffset;

    internal bool PoseEdgeOn => edge?.IsVisible ?? false;
}
