using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Needle.Displays;
using Needle.Ipc;
using Needle.Platform;
using Needle.Rendering;
using Needle.Settings;
using Needle.Ui.Mini;
using Windows.Foundation;
using Windows.UI.ViewManagement;
using WinRT.Interop;
using UI = Microsoft.UI;

namespace Needle.Ui;

/// <summary>The mini settings window: a sidebar listing with search beside the selected page.</summary>
public sealed partial class MiniShell : UserControl
{
    /// <summary>Escape in an empty search field asks for the window to close.</summary>
    public event Action CloseAsked;

    bool Searching => query.Trim().Length > 0;

    /// <summary>Sets the visible sidebar rows to the tallest height (24 up to 28, or 30 without the
    /// displays row) at which the listing fits the sidebar.</summary>
    void FitListRows()
    {
        // While searching, the listing is collapsed and has nothing to fit; null means the sidebar
        // has not been built yet.
        if (listTop == null || listBottom.Visibility != Visibility.Visible) return; // searching
        var height = Microsoft.UI.Xaml.Controls.Primitives.LayoutInformation.GetLayoutSlot(sidebar).Height
            - sidebar.Padding.Top - sidebar.Padding.Bottom;
        var rows = sideRows.Where(r => r.Visibility == Visibility.Visible).ToList();
        if (height <= 0 || rows.Count == 0) return;
        var current = rows[0].Height;
        // Fixed parts are measured as the listing's desired height less the rows at their current
        // height, so the sum does not count the rows twice.
        var chrome = listTop.DesiredSize.Height + listBottom.DesiredSize.Height - rows.Count * current;
        var cap = displaysRow?.Visibility == Visibility.Visible ? 28.0 : 30;
        // The rows share whatever height is left once the fixed parts are taken away. For example,
        // with 400 of height, 160 of other parts and 8 rows, the result is floor(240/8) = 30. That
        // is then capped at 28 when the displays row shows, and never drops below 24 even if the
        // listing then overflows.
        var fit = Math.Clamp(Math.Floor((height - chrome) / rows.Count), 24, cap); // 24 is the floor
        // Equal heights skip the relayout and the queued highlight move, so repeated layout passes
        // settle rather than loop.
        if (fit == current) return;
        foreach (var r in sideRows) r.Height = fit;
        highlight.Height = fit;
        // After the new heights land: the slide measures where the rail will be.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => MoveHighlight(false));
    }

    /// <summary>A sidebar row that runs an action instead of opening a page (marked by an outward arrow).</summary>
    Grid Opener(string title, string sf, string badge, Action action)
    {
        var row = new Grid { Height = 30, Padding = new Thickness(7, 0, 7, 0) };
        sideRows.Add(row);
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var icon = Kit.SettingIcon(look, sf, 20);
        icon.Margin = new Thickness(0, 0, 2, 0);
        name.Children.Add(icon);
        var text = Kit.Text(title, 12.5, Kit.Regular, look.Label);
        text.VerticalAlignment = VerticalAlignment.Center;
        name.Children.Add(text);
        if (badge != null) name.Children.Add(Kit.Badge(look, badge));
        name.VerticalAlignment = VerticalAlignment.Center; // reads level with the item rows
        row.Children.Add(name);
        var arrow = Kit.Icon("arrow.up.right", 8.5, look.Tertiary);
        Grid.SetColumn(arrow, 2);
        row.Children.Add(arrow);
        return Kit.Tap(row, action);
    }

    /// <summary>Moves the highlight and header to the page; an animated move builds the page
    /// two frames later, unless another move came first.</summary>
    void ShowPage(Page target, bool animate)
    {
        page = target;
        MoveHighlight(animate);
        ShowHeader(target);
        if (!animate)
        {
            BuildPage(target, false);
            return;
        }
        // The build count is taken now so the frame callback can tell whether any other page was
        // built in between, even the same page again.
        var built = pagesBuilt;
        Startup.NextFrame(() => Startup.NextFrame(() =>
        {
            // Both a change of page and an intervening build cancel this one, so at most one page
            // build follows a run of quick moves.
            if (page != target || pagesBuilt != built) return; // moved on: never build a page the eye left
            BuildPage(target, true);
        }));
    }

    void BuildPage(Page target, bool animate)
    {
        // Bumping the count first makes any animated build still pending for an earlier move give
        // up.
        pagesBuilt++;
        builtPage = target;
        binds.Clear();
        // Rebound per page: the previous page's controls no longer exist to bring into view.
        foreach (var s in PageSpots) spots.Remove(s);
        // These refer to controls on the page being replaced; null keeps later updates from
        // reaching parts that are no longer shown.
        homeCard = null; playerControls = null; mixer = null; tick = null; aboutRecord = null;
        pageStack = new StackPanel { Padding = new Thickness(20, 10, 20, 20) };
        pageStack.Children.Add(target switch
        {
            Page.Home => HomePage(),
            Page.Island => IslandPage(),
            Page.General => GeneralPage(),
            Page.Sound => SoundPage(),
            Page.Taskbar => TaskbarPage(),
            Page.Lyrics => LyricsPage(),
            Page.BeatGlow => BeatGlowPage(),
            Page.LockScreen => LockScreenPage(),
            Page.Keys => KeysPage(),
            Page.Desktop => DesktopAndTaskbar(), // desktop settings then taskbar
            Page.Displays => DisplaysPage(),
            Page.WallpaperEffects => WallpaperEffectsPage(),
            _ => LaterPage(null, null, null, null, null),
        });
        scroller.Content = pageStack;
        // The last argument turns the animation off, so the jump to the top happens before the
        // fade starts.
        scroller.ChangeView(null, 0, null, true); // a page always opens at its top
        if (animate)
        {
            pageStack.Opacity = 0;
            Kit.Fade(pageStack, 1, 0.18);
        }
        // Refresh runs after the stack is in the scroller, so the newly added binds draw against
        // the live page.
        Refresh();
        if (tour != null)
        {
            // Any visit to the tour's page counts, however it was reached.
            if (target == Page.Island) TourSaw("openIsland");
            else if (target == Page.Desktop) TourSaw("openDesktop");
            else if (target == Page.Sound) TourSaw("openSound");
            else if (target == Page.Keys) TourSaw("keys");
            // The tour's figure is repositioned after the page has had time to lay out and fade
            // in.
            After(0.25, ShowTourStep);
        }
        Seen(((App)Application.Current).MiniShown);
    }

    /// <summary>The tour poses the same pages — and then points at something on one.</summary>
    internal void Pose(Page target, string spot = null)
    {
        // Without animation the page is built right away, so the spot lookup below sees this
        // page's controls.
        ShowPage(target, false);
        // The page builds on the next frame; the point-out catches up a beat later.
        if (spot != null && spots.TryGetValue(spot, out var part))
            After(0.2, () =>
            {
                // Long scrolling pages point from the very top: the element's own window
                // scroll centre lands past the page's end, and StartBringIntoView then
                // reports a view that never moved.
                if (SpotsFromTop.Contains(spot) && scroller.Content is UIElement pose)
                {
                    var top = part.TransformToVisual(pose).TransformPoint(new Point(0, 0)).Y;
                    // A 12 margin above the element, clamped to the scrollable range so a spot
                    // near the end still lands inside the page.
                    scroller.ChangeView(null, Math.Clamp(top - 12, 0, scroller.ScrollableHeight), null, true);
                    return;
                }
                part.StartBringIntoView(new BringIntoViewOptions
                {
                    VerticalAlignmentRatio = 0.5,
                    AnimationDesired = false,
                });
            });
    }

    /// <summary>Poses the guided tour at any step.</summary>
    internal void PoseTour(int step, bool music = true)
    {
        tour = TourSteps(music);
        // Any step number is accepted and clamped onto the list; a list with no steps would make
        // the upper bound less than the lower one.
        tourStep = Math.Clamp(step, 0, tour.Count - 1);
        tourDone = false;
        // Any earlier beat is over: this step's figure appears where it stands.
        typedFor = (tourStep, false);
        // The maximum count marks the step's typing as already complete, so the text shows in full
        // at once.
        typedCount = int.MaxValue;
        // Minus one is no step, so the next check runs again for the posed step.
        checkedStep = -1;
        // A figure posed mid-step is mid-scene.
        michaelHopped = true;
        ShowTourStep();
    }

    /// <summary>Does the point land on the tour's own figure?</summary>
    internal bool PoseTourTakes(double x, double y) =>
        // Everything about the figure takes its own clicks, so a click never reaches
        // the settings underneath its scene.
        VisualTreeHelper.FindElementsInHostCoordinates(new Point(x, y), tourLayer).Any();
    internal void PoseTourEnd()
    {
        tour = null;
        // Clearing the layer also removes the hit targets that PoseTourTakes looks for, so clicks
        // go back to the settings.
        tourLayer.Children.Clear();
        tourLayer.Visibility = Visibility.Collapsed;
    }

    /// <summary>Settings went away: drop the wiring to the app and the system.</summary>
    internal void Unhook()
    {
        // Each removal undoes a subscription to an event that lives longer than this shell;
        // leaving it would keep the shell alive and updating.
        App.StateChanged -= StateArrived;
        uiSettings.ColorValuesChanged -= SystemColorsChanged;
        ((App)Application.Current).WatchPeaks(this, false);
        // The ticker and the figure's own clocks: settings going away must not leave
        // timers quietly running in a shell that belongs to no window.
        clock.Stop();
        // These clocks exist only once the tour figure has run, which is why each is null-checked.
        typing?.Stop();
        bob?.Stop();
        tourSettle?.Stop();
    }

    /// <summary>The desktop page followed by the taskbar's.</summary>
    StackPanel DesktopAndTaskbar()
    {
        // The taskbar head gets the same top drop as a page stack, so the second section starts
        // like a page of its own.
        var stack = new StackPanel { Spacing = 14, Children = { DesktopPage() } };
        var head = Kit.Text(L("Page.Taskbar"), 19, Kit.Bold, look.Label);
        head.Margin = new Thickness(2, 10, 0, 0);
        stack.Children.Add(head);
        stack.Children.Add(TaskbarPage());
        return stack;
    }

    /// <summary>The main display's shape.</summary>
    static double MainAspect =>
        Aspect(App.State.Displays?.FirstOrDefault(d => d.Main));

    /// <summary>One display's width/height; 16:9 unknown.</summary>
    static double Aspect(DisplayInfo d) =>
        d == null || d.Width <= 0 || d.Height <= 0 ? 16.0 / 9 : (double)d.Width / d.Height;

    /// <summary>The wallpaper and every display's rectangle and scale (the main one starred),
    /// so previews redraw when either changes.</summary>
    static string World()
    {
        var rects = App.State.Displays is { } many
            ? string.Join(",", many.Select(d => $"{d.Id}:{d.Left},{d.Top},{d.Width}x{d.Height}@{d.Scale}{(d.Main ? "*" : "")}"))
            : "";
        return $"{App.State.Wallpaper}|{App.State.WallpaperSet?.Path}|{rects}";
    }

    /// <summary>The playing song by artwork, title, artist and play state (empty with no track).</summary>
    string Song() => track is { } t ? $"{t.ArtworkKey}|{t.Track.Title}|{t.Track.Artist}|{t.Track.Playing}" : "";

    /// <summary>A mini preview: redrawn when its signature changes, and each minute when it
    /// shows a clock.</summary>
    Needle.Ui.Mini.PreviewPicture Example(string kind, string part, double width, double height, string spot,
        Func<string> extra = null)
    {
        // The song is left out of the signature here so a track change does not redraw this
        // preview.
        var song = kind != "wallpaperFx"; // the wallpaper-effects preview ignores the song
        var picture = new Needle.Ui.Mini.PreviewPicture(look, kind, part, width, height,
            () => $"{PreviewSignature.Of(s, kind)}|{World()}|{(song ? Song() : "")}|{App.State.Licence?.Status}|{extra?.Invoke()}",
            () => ((App)Application.Current).MiniShown)
        { Minutely = Needle.Ipc.Previews.ShowsClock(kind, part) };
        binds.Add(picture.Refresh);
        // Coming back to the window refreshes a picture that made no change of its own.
        Action<bool> seen = _ => picture.Refresh();
        var watching = false;
        // The flag keeps repeated Loaded events from subscribing twice, which would refresh the
        // picture twice per window visit.
        picture.Loaded += (_, _) => { if (!watching) { WindowSeen += seen; watching = true; } }; // watch the preview's life, not the page's
        picture.Unloaded += (_, _) => { if (watching) { WindowSeen -= seen; watching = false; } };
        spots[spot] = picture;
        // The identity check stops an old picture's unload from removing the new picture that has
        // already claimed the same key.
        picture.Unloaded += (_, _) => { if (spots.TryGetValue(spot, out var p) && p == picture) spots.Remove(spot); }; // unload happens before the replacement's load
        return picture;
    }

    /// <summary>A preview at the group-row shape, padded for its glow.</summary>
    Border GroupExample(string kind, string part, string spot)
    {
        const double w = 355;
        return new Border { Padding = new Thickness(10, 10, 10, 6),
            Child = Example(kind, part, w, Math.Round(w / GroupAspect), spot) };
    }

    /// <summary>The lock-screen preview at the main display's own shape.</summary>
    Needle.Ui.Mini.PreviewPicture LockExample()
    {
        var picture = Example("lock", null, 375, Math.Round(375 / MainAspect), "lockPreview");
        // The box shape is recomputed on each refresh, so a change of main display reshapes the
        // preview without rebuilding the page.
        binds.Add(() => picture.SetBox(375, Math.Round(375 / MainAspect)));
        return picture;
    }

    /// <summary>The lock-screen clock's preview at the group-row shape.</summary>
    Border LockClockExample() => GroupExample("lock", "clock", "lockClockPreview");

    /// <summary>The sidebar's search field: a magnifier, a plain text box and a clear cross
    /// that appears once there is input.</summary>
    Border SearchField()
    {
        searchBox = new TextBox
        {
            Text = query, PlaceholderText = L("Search"),
            MinWidth = 0, MinHeight = 0, Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center, FontFamily = Kit.Inter, FontSize = 12.5,
            BorderThickness = new Thickness(0), Background = new SolidColorBrush(Colors.Transparent),
            Foreground = look.Label,
            IsSpellCheckEnabled = false, IsTextPredictionEnabled = false,
            IsTextScaleFactorEnabled = false, UseSystemFocusVisuals = false,
        };
        Plain(searchBox, look.Secondary);
        // The check against query stops writes made to the box from code from running the search a
        // second time.
        searchBox.TextChanged += (_, _) => { if (searchBox.Text != query) { query = searchBox.Text; ShowSearch(true); } };
        searchBox.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Escape)
            {
                e.Handled = true;
                // A first Escape clears the query and a second one closes, so one key press never
                // does both.
                if (query.Length > 0) ClearSearch(); // the input first: clear one level at a time
                else CloseAsked?.Invoke();
            }
            else if (e.Key == Windows.System.VirtualKey.Enter)
            {
                e.Handled = true;
                // Enter opens the top hit; with no hits it does nothing.
                if (Found().FirstOrDefault() is { } first) OpenResult(first);
            }
        };
        var magnifier = Kit.Icon("magnifyingglass", 11, look.Secondary);
        magnifier.VerticalAlignment = VerticalAlignment.Center;
        searchCross = Kit.Tap(new Grid
        {
            Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Colors.Transparent),
            Children = { Kit.Icon("xmark.circle.fill", 11, look.Tertiary) },
        }, () => { ClearSearch(); searchBox.Focus(FocusState.Pointer); });
        ToolTipService.SetToolTip(searchCross, L("SearchClear"));
        searchCross.Visibility = query.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(magnifier);
        Grid.SetColumn(searchBox, 1); row.Children.Add(searchBox);
        Grid.SetColumn(searchCross, 2); row.Children.Add(searchCross);
        var field = new Border
        {
            Height = 28, CornerRadius = new CornerRadius(8),
            Padding = new Thickness(9, 0, 6, 0), Margin = new Thickness(0, 0, 0, 8),
            Background = Look.Brush(look.Dark ? Look.White(0.08) : Look.Black(0.05)),
            Child = row,
        };
        // Marking the press handled keeps it from reaching the sidebar behind the field; a click
        // anywhere on the field focuses the box.
        field.PointerPressed += (_, e) => { e.Handled = true; searchBox.Focus(FocusState.Pointer); };
        return field;
    }

    /// <summary>The search hits this machine can open (none when not searching).</summary>
    IReadOnlyList<Needle.Settings.SettingsSearch.Hit> Found() => Searching
        ? [.. Needle.Settings.SettingsSearch.Find(query).Where(h =>
            // Wallpapers hits always show; Displays hits need several displays, and the
            // spanning rows need several displays or a kept span.
            (h.Place == "Wallpapers" || (Enum.TryParse<Page>(h.Place, out var p) && (p != Page.Displays || ManyDisplays))
                && ((h.Row is not ("Mini.WallpaperFx.Span" or "Mini.WallpaperFx.Displays") || ManyDisplays || SpanKept)
                    && (h.Row != "Mini.WallpaperFx.ShowOn" || ManyDisplays))))]
        : [];

    /// <summary>Listing and results trade places; with layout, the rows refit and the
    /// highlight follows.</summary>
    void ShowSearch(bool layout)
    {
        searchCross.Visibility = query.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        var searching = Searching;
        // The listing and its bottom part are hidden together, which is what FitListRows checks to
        // tell that a search is on.
        listRows.Visibility = listBottom.Visibility = searching ? Visibility.Collapsed : Visibility.Visible;
        results.Visibility = searching ? Visibility.Visible : Visibility.Collapsed;
        results.Children.Clear();
        resultItems.Clear();
        if (searching)
        {
            var found = Found();
            if (found.Count == 0)
            {
                var none = Kit.Text(L("NoResults"), 12, Kit.Regular, look.Tertiary);
                none.HorizontalAlignment = HorizontalAlignment.Center;
                none.Margin = new Thickness(0, 14, 0, 0);
                results.Children.Add(none);
            }
            foreach (var hit in found) results.Children.Add(ResultRow(hit));
        }
        // A caller that asks for no layout, or a shell whose sidebar is not built yet, only gets
        // the result rows.
        if (!layout || sidebar == null) return;
        // Forcing layout first means the fit and the highlight read the new sizes, not last
        // frame's.
        sidebar.UpdateLayout();
        if (!searching) FitListRows();
        MoveHighlight(false);
    }
}
