using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Needle.Animation;
using Needle.Desktop;
using Needle.Displays;
using Needle.Live;
using Needle.Lyrics;
using Needle.Settings;
using Needle.Taskbar;
using Needle.Ui.Mini;
using Windows.System;
using Point = Windows.Foundation.Point;

namespace Needle.Ui;

/// <summary>
/// The shell's frame: the sidebar with its rows, search and highlight, the page header and the
/// scrolling page, and the smaller pieces the pages share.
/// </summary>
public sealed partial class MiniShell
{
	/// <summary>The pages the sidebar lists, in order; Wallpaper effects opens from Desktop, and
	/// the taskbar settings sit on the Desktop page.</summary>
	private static readonly Page[] SidePages =
		[Page.Home, Page.Island, Page.LockScreen, Page.Desktop, Page.Lyrics, Page.Sound, Page.BeatGlow, Page.Keys, Page.Displays, Page.General];

	/// <summary>Builds the whole window for the current theme, then shows the current page.</summary>
	private void Build()
	{
		theme = s.MiniTheme;
		look = new Look(theme switch { "black" => true, "white" => false, _ => SystemDark() });
		binds.Clear(); listBinds.Clear(); items.Clear(); resultItems.Clear(); sideRows.Clear();
		CloseLivePicker(animate: false);
		root.Children.Clear();
		root.RequestedTheme = look.Dark ? ElementTheme.Dark : ElementTheme.Light;

		// The backdrop: the cover's wash under the album theme, a plain veil otherwise.
		backdrop.Background = theme == "album" && wash != null
			? new ImageBrush { ImageSource = wash, Stretch = Stretch.UniformToFill, Opacity = 0.55 }
			: Look.Brush(look.Dark ? Look.Gray(0.11, theme == "glass" ? 0.55 : 1) : Look.Gray(0.96, theme == "glass" ? 0.55 : 1));
		root.Children.Add(backdrop);

		var columns = new Grid();
		columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Side) });
		columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		columns.Children.Add(Sidebar());

		// The page side: the header over the scrolling page, with the soft edge under the header.
		var pane = new Grid();
		pane.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		pane.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
		pane.Children.Add(PageHeader());
		scroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
		var cards = new Grid();
		cards.Children.Add(scroller);
		var edgeHost = new Grid { Height = 10, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
		cards.Children.Add(edgeHost);
		Grid.SetRow(cards, 1);
		pane.Children.Add(cards);
		Grid.SetColumn(pane, 1);
		columns.Children.Add(pane);
		root.Children.Add(columns);
		SoftTopEdge(edgeHost, scroller);
		root.Children.Add(TitleBarRow);
		root.Children.Add(tourLayer);

		builtPage = null;
		ShowPage(page, false);
		ShowSearch(false);
		Refresh();
		LookChanged?.Invoke(look.Dark);
	}

	/// <summary>The sidebar: the app's name in the title row, the search field, the page rows
	/// with the highlight behind them, the search results in their place while searching, and
	/// the gallery opener at the foot.</summary>
	private Grid Sidebar()
	{
		sidebar = new Grid { Padding = new Thickness(10, 0, 10, 10) };
		var column = new StackPanel();
		logo = Kit.SettingIcon(look, "music.note", 20);
		var name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 0, 0, 0) };
		name.Children.Add(logo);
		name.Children.Add(Kit.Text(Needle.Localization.Strings.Get("App.Name"), 13, Kit.Semibold, look.Label));
		sideName = new Grid { Height = rowHeight, Children = { name } };
		column.Children.Add(sideName);

		listTop = new StackPanel();
		var search = SearchField();
		spots["search"] = search;
		listTop.Children.Add(search);
		highlight = new Grid
		{
			Height = 30, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false,
			RenderTransform = highlightAt,
			Children = { new Border { CornerRadius = new CornerRadius(7), Background = look.PrimaryBrush(look.Dark ? 0.12 : 0.08) } },
		};
		listRows = new StackPanel();
		foreach (var p in SidePages) listRows.Children.Add(SideRow(p));
		results = new StackPanel { Visibility = Visibility.Collapsed };
		listTop.Children.Add(new Grid { Children = { highlight, new StackPanel { Children = { listRows, results } } } });
		column.Children.Add(listTop);

		listBottom = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
		listBottom.Children.Add(new Rectangle { Height = 0.5, Margin = new Thickness(7, 0, 7, 6), Fill = look.PrimaryBrush(0.1) });
		listBottom.Children.Add(Opener(L("Wallpapers"), "photo.on.rectangle.angled", null, () => Command("open", null, "wallpapers")));
		spots["links"] = listBottom;
		column.Children.Add(listBottom);
		sidebar.Children.Add(column);
		// The rows have no place until the first layout, so the highlight finds its row then.
		sidebar.Loaded += (_, _) => DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, SnapHighlight);
		return sidebar;
	}

	/// <summary>One page's sidebar row: its symbol and name; a tap opens the page.</summary>
	private Grid SideRow(Page p)
	{
		var row = new Grid { Height = 30, Padding = new Thickness(7, 0, 7, 0), ColumnSpacing = 8 };
		sideRows.Add(row);
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		var icon = Kit.SettingIcon(look, PageSymbol(p), 20);
		icon.VerticalAlignment = VerticalAlignment.Center;
		row.Children.Add(icon);
		var text = Kit.Text(L("Page." + p), 12.5, Kit.Regular, look.Label);
		text.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(text, 1);
		row.Children.Add(text);
		items[p] = (row, text);
		switch (p)
		{
			case Page.Island: spots["island"] = row; break;
			case Page.Desktop: spots["desktop"] = row; break;
			case Page.Sound: spots["sound"] = row; break;
			case Page.Keys: spots["pages"] = row; break;
			case Page.Displays:
				// The displays row shows only with more than one display.
				displaysRow = row;
				row.Visibility = ManyDisplays ? Visibility.Visible : Visibility.Collapsed;
				listBinds.Add(() => row.Visibility = ManyDisplays ? Visibility.Visible : Visibility.Collapsed);
				break;
		}
		return Kit.Tap(row, () => { if (page != p || builtPage != p) ShowPage(p, true); });
	}

	/// <summary>Slides the highlight behind the current page's row (the result row while
	/// searching) and marks its name; it fades out where the page has no row.</summary>
	private void MoveHighlight(bool animate)
	{
		if (highlight == null) return;
		foreach (var (p, (_, text)) in items) text.FontWeight = p == page ? Kit.Semibold : Kit.Regular;
		var rows = Searching ? resultItems : items;
		var target = rows.TryGetValue(page, out var item) ? item.Item1 : ParentOf(page) is { } parent && items.TryGetValue(parent, out var up) ? up.Item1 : null;
		if (target == null || target.Visibility != Visibility.Visible || target.XamlRoot == null || highlight.XamlRoot == null)
		{
			highlight.Opacity = 0;
			return;
		}
		highlight.Opacity = 1;
		highlight.Height = target.ActualHeight > 0 ? target.ActualHeight : target.Height;
		var to = highlightAt.Y + target.TransformToVisual(highlight).TransformPoint(new Point(0, 0)).Y;
		if (!animate || PosedDark != null) { highlightAt.Y = to; return; }
		SpringTo(highlightAt, "Y", highlightAt.Y, to, PageSpring);
	}

	/// <summary>Runs a property from one value to another along a spring, ending exactly there.</summary>
	private static void SpringTo(DependencyObject target, string property, double from, double to, Spring spring, Action? done = null)
	{
		var seconds = Math.Max(0.05, spring.SettleTime(from - to));
		var frames = new DoubleAnimationUsingKeyFrames { EnableDependentAnimation = true };
		var steps = (int)Math.Ceiling(seconds * 60);
		for (var i = 0; i <= steps; i++)
		{
			var t = seconds * i / steps;
			frames.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = TimeSpan.FromSeconds(t), Value = i == steps ? to : to + spring.At(t, from - to).Position });
		}
		Storyboard.SetTarget(frames, target);
		Storyboard.SetTargetProperty(frames, property);
		var board = new Storyboard();
		board.Children.Add(frames);
		board.Completed += (_, _) => done?.Invoke();
		board.Begin();
	}

	/// <summary>Slides the record out from behind the sleeve.</summary>
	private static void Slide(TranslateTransform t, double from, double to) => SpringTo(t, "X", from, to, VinylSpring);

	/// <summary>The buddy hops in from above and lands; done runs once it has settled.</summary>
	private void HopIn(FrameworkElement e, Action done)
	{
		var lift = new TranslateTransform();
		e.RenderTransform = lift;
		michaelHopped = true;
		SpringTo(lift, "Y", -14, 0, HopSpring, done);
	}

	/// <summary>The song changed: the now-playing card and the about record follow.</summary>
	private void TrackChanged()
	{
		if (homeCard != null) homeCard.Child = NowPlayingCard();
		ShowAboutRecord();
	}

	/// <summary>A flag Needle keeps among the settings' others: true only for a JSON true.</summary>
	private bool Bool(string key) => s.Other?.TryGetValue(key, out var v) == true && v.ValueKind == JsonValueKind.True;

	/// <summary>The arrow, page and Home/End keys scroll the page; true when the key was used.</summary>
	internal bool ScrollByKey(VirtualKey key)
	{
		if (scroller == null) return false;
		var step = key switch
		{
			VirtualKey.Down => 40,
			VirtualKey.Up => -40,
			VirtualKey.PageDown => scroller.ViewportHeight * 0.9,
			VirtualKey.PageUp => -scroller.ViewportHeight * 0.9,
			VirtualKey.Home => double.NegativeInfinity,
			VirtualKey.End => double.PositiveInfinity,
			_ => double.NaN,
		};
		if (double.IsNaN(step)) return false;
		var to = Math.Clamp(scroller.VerticalOffset + step, 0, scroller.ScrollableHeight);
		scroller.ChangeView(null, to, null, false);
		return true;
	}

	/// <summary>Poses the live picker open, as the render harness asks.</summary>
	internal void PoseLivePicker() => OpenLivePicker(animate: false);

	// MARK: The Displays page's desk marks

	/// <summary>The displays an effect set to a choice lands on.</summary>
	private static IReadOnlyList<string> Placed(string choice, IReadOnlyList<DisplayInfo> screens) => ResolveDisplays(choice, screens);

	/// <summary>The faint mark every display wears for an effect that follows the pointer.</summary>
	const double CursorMark = 0.35;

	/// <summary>How strongly a display wears an effect's mark: faint everywhere for one that
	/// follows the pointer, full where it is placed, none elsewhere.</summary>
	private static double Drawn(DisplayInfo d, string choice, IReadOnlyList<string> on) => choice == "cursor" ? CursorMark : Hosts(d, on) ? 1 : 0;

	private static bool Hosts(DisplayInfo d, IReadOnlyList<string> on) => on.Any(id => string.Equals(id, d.Id, StringComparison.OrdinalIgnoreCase));

	// MARK: Desktop and wallpaper effects pictures

	/// <summary>The desktop clock's preview at the group-row shape.</summary>
	private PreviewPicture DesktopClockExample() => Example("desktop", "clock", 355, Math.Round(355 / GroupAspect), "desktopClockPreview");

	/// <summary>The wallpaper effects' preview at the main display's shape.</summary>
	private Border WallpaperFxExample() => new()
	{
		Padding = new Thickness(0, 0, 0, 2),
		Child = Example("wallpaperFx", null, PageWidth, Math.Round(PageWidth / MainAspect), "wallpaperFxPreview"),
	};

	/// <summary>The names of the displays the effects are limited to; null for every display.</summary>
	private string[]? GetDisplays() => FxMonitors.Choice(s) == "all" ? null
		: [.. FxMonitors.Resolve(s, Screens).Select(id => ScreenName(id) ?? id)];

	private static string Format(string format, object arg) => string.Format(format, arg);

	/// <summary>The "Show on" pill the effects' display menu opens from.</summary>
	private FrameworkElement? fxShowOn;

	/// <summary>The effects' display menu: every screen, then all of them; a locked effect opens the code page.</summary>
	private void FxDisplay()
	{
		if (Desktop.WallpaperFxLock.Locked(App.EntitledStatus())) { Command("open", null, "code"); return; }
		if (fxShowOn is not { } anchor) return;
		var screens = Screens;
		var names = ScreenNames(screens);
		var now = FxMonitors.Choice(s);
		var menu = new MenuFlyout();
		void Item(string value, string text)
		{
			var ticked = string.Equals(value, now, StringComparison.OrdinalIgnoreCase);
			var item = new ToggleMenuFlyoutItem { Text = text, IsChecked = ticked };
			item.Click += (_, _) => { if (!ticked) Change(x => x.WallpaperFxMonitor = value); };
			menu.Items.Add(item);
		}
		for (var i = 0; i < screens.Count; i++) Item(DisplayChoice.ValueOf(screens[i]), names[i]);
		menu.Items.Add(new MenuFlyoutSeparator());
		Item("all", L("Displays.All"));
		menu.Closed += (_, _) => MenuClosed?.Invoke();
		menu.ShowAt(anchor);
	}

	// MARK: Taskbar tint rows

	/// <summary>A slot's colour and opacity rows, shown while its mode paints the picked colour.</summary>
	private IEnumerable<UIElement> TintRows(Slot slot, Func<bool> when)
	{
		uint Current() => TaskbarColor.Parse(slot.Color(s), 0);
		bool Shown() => when() && TaskbarModes.Parse(slot.Mode(s)) is TaskbarMode.Opaque or TaskbarMode.Clear or TaskbarMode.Blur or TaskbarMode.Acrylic;
		var swatches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
		var rings = new List<(Ellipse Ring, Windows.UI.Color Color)>();
		foreach (var color in TaskbarSwatches)
		{
			var cell = new Grid { Width = 17, Height = 17 };
			cell.Children.Add(new Ellipse { Fill = Look.Brush(color), Stroke = look.PrimaryBrush(.2), StrokeThickness = .5, Margin = new Thickness(2) });
			var ring = new Ellipse { StrokeThickness = 1.5, Stroke = Look.Brush(Look.Orange) };
			cell.Children.Add(ring);
			rings.Add((ring, color));
			// A swatch keeps the opacity already picked; a clear colour gets a visible one.
			swatches.Children.Add(Kit.Tap(cell, () => Change(x =>
			{
				var a = TaskbarColor.A(TaskbarColor.Parse(slot.Color(x), 0));
				slot.SetColor(x, TaskbarColor.Format(TaskbarColor.From(a == 0 ? (byte)0x66 : a, color.R, color.G, color.B)));
			})));
		}
		var colorRow = Kit.Row(look, TB("Color"), TB("ColorDetail"), "paintpalette.fill", swatches, out _);
		// The slider starts from the alpha byte of the current colour scaled to 0 to 1.
		var slider = new MacSlider(look, 140, TaskbarColor.A(Current()) / 255d);
		slider.Changed += v => Change(x => slot.SetColor(x, TaskbarColor.Format(TaskbarColor.WithAlpha(TaskbarColor.Parse(slot.Color(x), 0), (byte)Math.Round(v * 255)))));
		var opacityRow = Kit.Row(look, TB("Opacity"), "", "drop.halffull", slider, out var percent);
		binds.Add(() =>
		{
			var now = Current();
			foreach (var (ring, c) in rings) ring.Opacity = TaskbarColor.Rgb(now) == TaskbarColor.Rgb(TaskbarColor.From(255, c.R, c.G, c.B)) ? 1 : 0;
			percent.Text = $"{Math.Round(TaskbarColor.A(now) / 255d * 100)}%";
			if (!slider.Dragging) slider.Set(TaskbarColor.A(now) / 255d);
		});
		// The four rows share one visibility rule, so the dividers hide with the rows.
		return [ShownWhen(Kit.Divider(look), Shown), ShownWhen(colorRow, Shown), ShownWhen(Kit.Divider(look), Shown), ShownWhen(opacityRow, Shown)];
	}
}
