/*
 * Shows a wallpaper gallery as a full-size picture of the selected wallpaper, a small top notch
 * with cover art, and a bottom panel with category tabs, a strip of thumbnail tiles and a set
 * button. Thumbnails and previews are decoded asynchronously through files. Each load records the
 * `opening` counter and drops its result if `Forget` has bumped the counter since. The store's
 * `Changed` event drives `DrawPicture` and `DrawPanel`. `DrawPanel` rebuilds the panel only when
 * its structure key changes and otherwise updates tile marks in place. The panel's background is a
 * blurred, darkened quarter-scale crop of the selected picture, redrawn whenever the selection or
 * the panel height changes.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Needle.Animation;
using Needle.Diagnostics;
using Needle.Diary;
using Needle.Imaging;
using Needle.Localization;
using Needle.Ui.Mini;
using Needle.Wallpapers;

namespace Needle.Ui.Gallery;

internal sealed class WallpaperView : Grid
{
	/// <summary>
	/// Used only as a public constant here; the constructor divides width by the same literal. For
	/// example, width 1200 gives height round(1200 / 1.5384…) = 780.
	/// </summary>
	public const double Aspect = 1.538461538461538461538461538462;
	/// <summary>
	/// Source of selection, categories, state and the desktop/lock assignments; this view
	/// subscribes to its Changed and Picked events.
	/// </summary>
	private readonly WallpaperGallery store;
	private readonly IWallpaperFiles? files;
	private readonly Action buy;
	private readonly Action<string?, WallpaperTarget> apply;
	private readonly double width;
	private readonly double height;
	/// <summary>
	/// Layout unit: width / 1200, so a 1200-wide view has u = 1 and every `* u` size scales with
	/// the view's width.
	/// </summary>
	private readonly double u;
	/// <summary>
	/// Device pixels per layout unit. Decode sizes are multiplied by it so bitmaps are not upscaled
	/// on dense screens.
	/// </summary>
	private readonly double pixelScale;
	/// <summary>
	/// Preview bitmaps under a byte budget: each entry is charged 4 bytes per pixel (see
	/// LoadPreview), separate from the unbounded thumbs dictionary.
	/// </summary>
	private readonly KeptPictures<WriteableBitmap> previews;
	/// <summary>
	/// Generation counter. Every async load captures it first and discards its result if Forget has
	/// incremented it meanwhile.
	/// </summary>
	private int opening;
	private readonly Border island;
	private readonly Border bringBack;
	private ScrollViewer? scroller;
	/// <summary>
	/// Compared by reference in SetArtwork, so a new array with equal bytes still causes a redraw.
	/// </summary>
	private byte[]? islandArt;
	/// <summary>
	/// Kept in a field so Detach can unsubscribe the same delegate instance that was subscribed.
	/// </summary>
	private readonly Action<Wallpaper> onPicked;

	private static string L(string key)
	{
		return Strings.Get("Wallpapers." + key);
	}

	private static SolidColorBrush W(double a)
	{
		return Look.Brush(Look.White(a));
	}

	public bool PlainRow { get; set; }
	public Action<bool>? SetSpan { get; init; }

	public Func<IReadOnlyList<string>> Displays { get; init; } = () => Array.Empty<string>();
	public Func<bool> SpanOn { get; init; } = () => false;
	public Func<bool> SpanLocked { get; init; } = () => false;

	/// <summary>
	/// Decoded tile thumbnails by wallpaper id. ThumbsNearView evicts entries far from the visible
	/// part of the strip.
	/// </summary>
	private readonly Dictionary<string, WriteableBitmap> thumbs = new Dictionary<string, WriteableBitmap>();
	/// <summary>
	/// In-flight load keys of the form "thumb-id@generation" or "preview-id@generation". Because
	/// the generation is part of the key, a load still pending from before Forget does not block
	/// the same load afterwards.
	/// </summary>
	private readonly HashSet<string> fetching = new HashSet<string>();
	private readonly Grid painting = new Grid
	{
		Background = new SolidColorBrush(Colors.Black)
	};
	private readonly Grid panel = new Grid();
	private readonly TranslateTransform panelShift = new TranslateTransform();
	/// <summary>
	/// Id of the picture on screen, with "+" appended when it came from a preview, so a later
	/// preview replaces a thumbnail exactly once.
	/// </summary>
	private string shownPicture = "";
	/// <summary>
	/// Selected id concatenated with panelH. Glass is recomputed only when either changes;
	/// DrawPanel clears it to force a redraw into a new host.
	/// </summary>
	private string glassFor = "";
	private readonly Dictionary<string, FrameworkElement> tiles = new Dictionary<string, FrameworkElement>();
	private const int ThumbReach = 8;
	private IReadOnlyList<Wallpaper> rowList = Array.Empty<Wallpaper>();
	private Border barHost = new Border();
	/// <summary>
	/// Set by Forget and cleared by Opened; Draw, Redraw, OpenMenu and the loads do nothing while
	/// it is true.
	/// </summary>
	private bool closed;
	private Grid? glassHost;
	private WriteableBitmap? edgeLeft;
	private WriteableBitmap? edgeRight;
	private double panelW;
	private double panelH;
	private Image? leftEdge;
	private Image? rightEdge;
	/// <summary>
	/// Key from DrawPanel describing everything that changes the panel's layout; when it is
	/// unchanged, only marks, the bar and the glass are refreshed.
	/// </summary>
	private string structure = "";
	/// <summary>
	/// Per tile: the white selection ring, the desktop and lock badges, and the hover scale
	/// transform, so DrawPanel can update them without rebuilding tiles.
	/// </summary>
	private readonly Dictionary<string, (Border ring, Border desktopMark, Border lockMark, ScaleTransform grow)> marks = new Dictionary<string, (Border, Border, Border, ScaleTransform)>();
	/// <summary>
	/// Top of the tile strip inside the panel, in layout units: 13 panel padding + 32 bar height +
	/// 8 strip margin = 53. Edge uses it to cut edge bands out of the quarter-scale glass.
	/// </summary>
	private double stripTop;
	private double stripH;
	private const double TabFade = 28.0;
	/// <summary>
	/// Category and category list from the last tab build; Tabs reuses tabStrip while it matches.
	/// </summary>
	private string tabsKey = "";
	private Grid? tabStrip;
	/// <summary>
	/// The bar grid that currently holds tabStrip, recorded so the strip can be detached before a
	/// new bar reuses it.
	/// </summary>
	private Panel? tabStripIn;
	private ScrollViewer? tabsScroller;
	private Image? tabsLeftFade;
	private Image? tabsRightFade;
	/// <summary>
	/// Last horizontal offset of the live tab scroller, restored when a reused or rebuilt strip
	/// loads.
	/// </summary>
	private double tabsOffset;
	/// <summary>
	/// The quarter-scale glass crop currently behind the panel, whose origin is the panel's
	/// top-left. DrawTabFades cuts its fade bands from it.
	/// </summary>
	private Pixels? glassUnder;
	/// <summary>
	/// Topmost full-view layer shown only while the set menu is open. It catches clicks outside the
	/// menu and closes it.
	/// </summary>
	private readonly Grid menuLayer = new Grid
	{
		Visibility = Visibility.Collapsed
	};
	private FrameworkElement? setPill;
	/// <summary>
	/// Enabled menu rows in display order with their actions. A row's index here is what Highlight,
	/// MoveMenu and PickMenu use.
	/// </summary>
	private readonly List<(Border row, Action pick)> menuRows = new List<(Border, Action)>();
	/// <summary>
	/// Index of the highlighted menu row, or -1 when none is highlighted.
	/// </summary>
	private int menuAt = -1;

	public static readonly Spring PanelSpring = new Spring(0.36, 0.86);

	private static readonly Spring HoverSpring = new Spring(0.26, 0.8);

	public WallpaperView(WallpaperGallery store, IWallpaperFiles? files, double width, Action buy, Action<string?, WallpaperTarget> apply, double pixelScale = 2.0, long previewBudget = 33554432L)
	{
		// Previews: a cache built with the arguments 12, the byte budget and 3. With the default
		// 33554432-byte (32 MiB) budget and 4 bytes per pixel, a 2400×1560 preview costs
		// 14,976,000 bytes, so two such previews fit.
		previews = new KeptPictures<WriteableBitmap>(12, previewBudget, 3);
		this.store = store;
		this.files = files;
		this.buy = buy;
		this.apply = apply;
		this.width = width;
		// A non-positive scale falls back to 1 so the decode sizes below stay positive.
		this.pixelScale = ((pixelScale > 0.0) ? pixelScale : 1.0);
		height = Math.Round(width / 1.538461538461538461538461538462);
		u = width / 1200.0;
		base.Width = width;
		base.Height = height;
		// Clip keeps the sliding panel, the menu shadow and tile rings from drawing outside the
		// view's rectangle.
		base.Clip = new RectangleGeometry
		{
			Rect = new Windows.Foundation.Rect(0.0, 0.0, width, height)
		};
		base.Background = new SolidColorBrush(Colors.Black);
		base.RequestedTheme = ElementTheme.Dark;
		base.Children.Add(painting);
		// Tapping the picture itself shows or hides the panel.
		painting.Tapped += delegate
		{
			TogglePanel();
		};
		// Black notch at the top centre with rounded bottom corners. DrawIsland fills it with the
		// cover art and level bars.
		island = new Border
		{
			Width = 256.0 * u,
			Height = 35.0 * u,
			CornerRadius = new CornerRadius(0.0, 0.0, 15.0 * u, 15.0 * u),
			Background = new SolidColorBrush(Colors.Black),
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Top,
			IsHitTestVisible = false
		};
		base.Children.Add(island);
		panel.HorizontalAlignment = HorizontalAlignment.Center;
		panel.VerticalAlignment = VerticalAlignment.Bottom;
		panel.Margin = new Thickness(0.0, 0.0, 0.0, 16.0 * u);
		panel.RenderTransform = panelShift;
		// Child order sets stacking: picture, notch, panel, bring-back button, then the menu layer
		// on top so it can intercept every click while open.
		base.Children.Add(panel);
		bringBack = BringBack();
		base.Children.Add(bringBack);
		menuLayer.Background = new SolidColorBrush(Colors.Transparent);
		// Any press or right tap outside the menu lands on this transparent layer and closes the
		// menu. The menu grid marks its own presses handled so they do not get here.
		menuLayer.PointerPressed += delegate(object _, PointerRoutedEventArgs e)
		{
			e.Handled = true;
			CloseMenu();
		};
		menuLayer.RightTapped += delegate(object _, RightTappedRoutedEventArgs e)
		{
			e.Handled = true;
			CloseMenu();
		};
		base.Children.Add(menuLayer);
		// Ignores picks while closed, so no previews are loaded for a gallery that is not showing.
		onPicked = delegate(Wallpaper w)
		{
			if (!closed)
			{
				_ = Picked(w);
			}
		};
		store.Changed += Draw;
		store.Picked += onPicked;
	}

	public void Detach()
	{
		// Unsubscribes before Forget so no store event can redraw into the cleared view.
		store.Changed -= Draw;
		store.Picked -= onPicked;
		Forget();
	}

	/// <summary>
	/// Decodes one thumbnail at ThumbCover size. Afterwards it fills the tile if one exists and
	/// redraws the main picture when this is the selection. It returns early without files, while
	/// closed, when the thumbnail is already held, or when the same load is already running in this
	/// generation. Failures are logged and the key is always released.
	/// </summary>
	public async Task LoadThumbnail(Wallpaper w)
	{
		int at = opening;
		string key = $"thumb-{w.Id}@{at}";
		if (files == null || closed || thumbs.ContainsKey(w.Id) || !fetching.Add(key))
		{
			return;
		}
		try
		{
			var (tileW, tileH) = ThumbCover;
			WriteableBitmap b = await Pictures.DecodeBitmapFileAsync(await files.FileAsync("thumb", w.Id!), 400, tileW, tileH);
			// The generation check drops bitmaps decoded for a gallery that Forget has cleared in
			// the meantime.
			if (b != null && at == opening)
			{
				thumbs[w.Id] = b;
				if (tiles.TryGetValue(w.Id, out var f))
				{
					SetTileImage(f, w.Id);
				}
				// A thumbnail can be the first bitmap for the selected wallpaper, so DrawPicture
				// may now show it and compute glass.
				if (store.Selected?.Id == w.Id)
				{
					DrawPicture();
				}
			}
		}
		catch (Exception ex)
		{
			Log.Warn($"wallpapers: thumb {w.Id} ({ex.Message})");
		}
		finally
		{
			fetching.Remove(key);
		}
	}

	/// <summary>
	/// Tile size in layout units; at u = 1 it is 181×118.
	/// </summary>
	private Windows.Foundation.Size TileSize => new Windows.Foundation.Size(Math.Round(181.0 * u), Math.Round(118.0 * u));

	/// <summary>
	/// Decode size for thumbnails. It is the tile size in device pixels, but never less than a
	/// quarter of the view, because the glass is built at quarter scale from the thumbnail when one
	/// is held. At width 1200, u 1 and scale 2: max(362, 300) × max(236, 195) = 362×236.
	/// </summary>
	private (int W, int H) ThumbCover
	{
		get
		{
			Windows.Foundation.Size c = TileSize;
			return ((int)Math.Ceiling(Math.Max(c.Width * pixelScale, width / 4.0)), (int)Math.Ceiling(Math.Max(c.Height * pixelScale, height / 4.0)));
		}
	}

	/// <summary>
	/// Decodes a preview big enough to fill the whole view in device pixels and adds it to the
	/// budgeted cache. It skips when files is null, when closed, when previews.Touch(w.Id) returns
	/// true, or when the same load is in flight.
	/// </summary>
	public async Task LoadPreview(Wallpaper w)
	{
		int at = opening;
		string key = $"preview-{w.Id}@{at}";
		if (files == null || closed || previews.Touch(w.Id) || !fetching.Add(key))
		{
			return;
		}
		try
		{
			int pixelW = (int)Math.Ceiling(width * pixelScale);
			int pixelH = (int)Math.Ceiling(height * pixelScale);
			WriteableBitmap bitmap = await Pictures.DecodeBitmapFileAsync(await files.FileAsync("preview", w.Id!), 2000, pixelW, pixelH);
			if (bitmap != null && at == opening)
			{
				// Cost is 4 bytes per pixel, the BGRA size of the decoded bitmap.
				previews.Add(w.Id, bitmap, 4L * bitmap.PixelWidth * bitmap.PixelHeight);
				if (store.Selected?.Id == w.Id)
				{
					DrawPicture();
				}
			}
		}
		catch (Exception ex)
		{
			Log.Warn($"wallpapers: preview {w.Id} ({ex.Message})");
		}
		finally
		{
			fetching.Remove(key);
		}
	}

	/// <summary>
	/// Loads the picked wallpaper's preview first, then its neighbours one at a time, stopping as
	/// soon as the generation changes.
	/// </summary>
	private async Task Picked(Wallpaper w)
	{
		int at = opening;
		await LoadPreview(w);
		foreach (Wallpaper next in store.Neighbours(w).ToList())
		{
			if (at != opening)
			{
				break;
			}
			await LoadPreview(next);
		}
	}

	/// <summary>
	/// Loads thumbnails four at a time, waiting for each batch before starting the next. When
	/// NearView returns null (plain row, or no scroller yet), every wallpaper in the list
	/// qualifies.
	/// </summary>
	public async Task LoadThumbnails(IEnumerable<Wallpaper> list)
	{
		int at = opening;
		HashSet<string> near = NearView(1);
		foreach (Wallpaper[] batch in (from w in list
		where near == null || near.Contains(w.Id)
		select w).Chunk(4))
		{
			if (at != opening)
			{
				break;
			}
			await Task.WhenAll(batch.Select(LoadThumbnail));
		}
	}

	/// <summary>
	/// Ids of wallpapers whose tiles lie within the visible span of the strip, widened by reach × 8
	/// tiles on each side. With u 1 and offset 0: pitch 192, left -16, lo = floor(-16/192) - 8 = -9
	/// (clamped to 0). With viewport 1136, hi = ceil(1120/192) + 8 = 14. Returns null when there is
	/// no scrolling strip to measure.
	/// </summary>
	private HashSet<string>? NearView(int reach = 1)
	{
		if (PlainRow || scroller == null || rowList.Count == 0)
		{
			return null;
		}
		double pitch = TileSize.Width + 11.0 * u;
		double left = scroller.HorizontalOffset - 16.0 * u;
		int lo = (int)Math.Floor(left / pitch) - reach * 8;
		int hi = (int)Math.Ceiling((left + scroller.ViewportWidth) / pitch) + reach * 8;
		HashSet<string> near = new HashSet<string>();
		for (int i = Math.Max(0, lo); i <= Math.Min(rowList.Count - 1, hi); i++)
		{
			near.Add(rowList[i].Id);
		}
		return near;
	}

	/// <summary>
	/// Called on every scroll and on load. It loads missing thumbnails within reach 1 and evicts
	/// held thumbnails outside reach 2, a wider band, so tiles near the edge are not reloaded on
	/// small scrolls.
	/// </summary>
	private void ThumbsNearView()
	{
		if (closed)
		{
			return;
		}
		HashSet<string> it = NearView(1);
		if (it == null)
		{
			return;
		}
		HashSet<string> keep = NearView(2);
		if (keep == null)
		{
			return;
		}
		foreach (Wallpaper item in rowList)
		{
			if (it.Contains(item.Id) && !thumbs.ContainsKey(item.Id))
			{
				_ = LoadThumbnail(item);
			}
		}
		foreach (string id in thumbs.Keys.ToList())
		{
			// The selected wallpaper's thumbnail is never evicted because the glass and the main
			// picture may depend on it.
			if (keep.Contains(id) || id == store.Selected?.Id)
			{
				continue;
			}
			thumbs.Remove(id);
			// Restores the tile's placeholder fill on its bottom border (child 0), the same fill
			// Tile starts with.
			if (tiles.TryGetValue(id, out var tile) && tile is Grid grid && grid.Children[0] is Border border)
			{
				border.Background = W(0.08);
			}
		}
	}

	/// <summary>
	/// Clears every bitmap, tile and cached element and marks the view closed. Bumping opening
	/// makes all pending loads discard their results. Opened must be called before draws work
	/// again.
	/// </summary>
	public void Forget()
	{
		// A hidden panel is shown again first: the hide's finished animations would otherwise
		// keep holding it faded and lowered over the plain values DrawPanel sets on reopening.
		if (store.PanelHidden) SetPanel(hidden: false);
		CloseMenu();
		opening++;
		closed = true;
		thumbs.Clear();
		previews.Clear();
		tiles.Clear();
		marks.Clear();
		// Emptying these keys guarantees the next draw rebuilds the picture, glass and panel
		// instead of matching stale state.
		shownPicture = (glassFor = (structure = ""));
		painting.Children.Clear();
		panel.Children.Clear();
		glassHost = null;
		barHost = new Border();
		scroller = null;
		rowList = Array.Empty<Wallpaper>();
		leftEdge = (rightEdge = null);
		edgeLeft = (edgeRight = null);
		tabStrip = null;
		tabStripIn = null;
		tabsScroller = null;
		tabsLeftFade = (tabsRightFade = null);
		glassUnder = null;
		island.Child = null;
		islandArt = null;
		Pictures.ForgetShadows();
	}

	/// <summary>
	/// Stores new notch artwork and redraws the notch only when a different array reference
	/// arrives; null clears it.
	/// </summary>
	public void SetArtwork(byte[]? bytes)
	{
		if (bytes == islandArt)
		{
			return;
		}
		islandArt = bytes;
		_ = DrawIsland();
	}

	/// <summary>
	/// Store change handler: the picture first, then the panel, skipped while closed.
	/// </summary>
	private void Draw()
	{
		if (!closed)
		{
			DrawPicture();
			DrawPanel();
		}
	}

	public void Redraw()
	{
		if (!closed)
		{
			DrawPanel();
		}
	}

	/// <summary>
	/// Only re-enables drawing; the caller must trigger a draw afterwards.
	/// </summary>
	public void Opened()
	{
		closed = false;
	}

	/// <summary>
	/// Returns every bitmap currently held: all thumbnails, then the previews in the cache's Order.
	/// </summary>
	internal List<object> HeldBitmaps()
	{
		List<object> list = new List<object>();
		foreach (WriteableBitmap value in thumbs.Values)
		{
			list.Add(value);
		}
		list.AddRange(previews.Order.Select(previews.Get).OfType<object>());
		return list;
	}

	/// <summary>
	/// Pixel source for the glass, preferring the thumbnail over the preview. Since glassFor does
	/// not record which one was used, the glass is not redone when a preview arrives later.
	/// </summary>
	private Pixels? Soft(string id)
	{
		WriteableBitmap bitmap = thumbs.GetValueOrDefault(id) ?? previews.Get(id);
		if (bitmap == null)
		{
			return null;
		}
		return Pictures.PixelsOf(bitmap);
	}

	/// <summary>
	/// Shows the best bitmap for the selection, preview before thumbnail, by fading a new Image in
	/// over the old one. When neither is loaded yet, the old picture stays until a load calls this
	/// again.
	/// </summary>
	private void DrawPicture()
	{
		string id = store.Selected?.Id ?? "";
		string key = id + (previews.Contains(id) ? "+" : "");
		if (key == shownPicture)
		{
			return;
		}
		WriteableBitmap bitmap = previews.Get(id) ?? thumbs.GetValueOrDefault(id);
		if (bitmap == null)
		{
			return;
		}
		shownPicture = key;
		Image image = new Image
		{
			Source = bitmap,
			Stretch = Stretch.UniformToFill,
			Width = width,
			Height = height,
			Opacity = 0.0
		};
		painting.Children.Add(image);
		// After the 0.28 s fade, every child below the new image is removed. A newer image added
		// during the fade is not at index 0, so it survives.
		Ease(image, "Opacity", 0.0, 1.0, 0.28, delegate
		{
			while (painting.Children.Count > 1 && painting.Children[0] != image)
			{
				painting.Children.RemoveAt(0);
			}
		});
		// Glass follows the picture because it is derived from the same selection.
		DrawGlass();
	}

	/// <summary>
	/// Clears the notch, decodes the artwork at size 80, and gives up if the view was forgotten or
	/// the artwork replaced during the decode.
	/// </summary>
	private async Task DrawIsland()
	{
		island.Child = null;
		byte[] art = islandArt;
		if (art == null)
		{
			return;
		}
		int at = opening;
		Pixels? pixels = await Pictures.DecodeAsync(art, 80);
		if (pixels == null || at != opening || art != islandArt)
		{
			return;
		}
		Grid child = new Grid
		{
			Padding = new Thickness(13.0 * u, 0.0, 13.0 * u, 0.0)
		};
		child.Children.Add(new Border
		{
			Width = 20.0 * u,
			Height = 20.0 * u,
			CornerRadius = new CornerRadius(5.0 * u),
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Center,
			Background = new ImageBrush
			{
				ImageSource = Pictures.Bitmap(pixels),
				Stretch = Stretch.UniformToFill
			}
		});
		StackPanel bars = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 2.0 * u,
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Center
		};
		// The five level bars are tinted with the average colour of the artwork's pixels; their
		// heights are fixed.
		Windows.UI.Color color = Pictures.Of(CoverColors.Average(pixels.Bgra));
		double[] heights = new double[5] { 7.0, 13.0, 9.0, 15.0, 6.0 };
		foreach (double h in heights)
		{
			bars.Children.Add(new Border
			{
				Width = 2.5 * u,
				Height = h * u,
				CornerRadius = new CornerRadius(1.25 * u),
				Background = Look.Brush(color),
				VerticalAlignment = VerticalAlignment.Center
			});
		}
		child.Children.Add(bars);
		island.Child = child;
	}

	/// <summary>
	/// Resets the panel to its plain shown or hidden state, then either refreshes the existing
	/// panel or rebuilds it. A rebuild happens when the state, category, locked count, PlainRow or
	/// the list of shown ids differs from the last build.
	/// </summary>
	private void DrawPanel()
	{
		bool panelHidden = store.PanelHidden;
		panel.Visibility = (panelHidden ? Visibility.Collapsed : Visibility.Visible);
		// Opacity and shift are reset because a hide or show animation may have left them at other
		// values.
		panel.Opacity = 1.0;
		panelShift.Y = 0.0;
		bringBack.Visibility = (panelHidden ? Visibility.Visible : Visibility.Collapsed);
		bringBack.Opacity = 1.0;
		string key = store.State + "|" + store.Category + "|" + store.LockedCount + "|" + PlainRow + "|" + string.Join(",", store.Shown.Select((Wallpaper w) => w.Id));
		if (key == structure)
		{
			// The bar is always rebuilt because its title and set button depend on selection and
			// apply state, which are not part of the key.
			barHost.Child = Bar();
			foreach (var (id, (ring, desktopMark, lockMark, grow)) in marks)
			{
				bool selected = store.Selected?.Id == id;
				ring.Visibility = (selected ? Visibility.Visible : Visibility.Collapsed);
				desktopMark.Visibility = ((store.OnDesktop == id) ? Visibility.Visible : Visibility.Collapsed);
				lockMark.Visibility = ((store.OnLock == id) ? Visibility.Visible : Visibility.Collapsed);
				// A tile that grew on hover and then got selected springs back, since hovering the
				// selection does not grow it.
				if (selected && grow.ScaleX != 1.0)
				{
					Spring(grow, 1.0);
				}
			}
			ScrollToSelected(animate: true);
			DrawGlass();
			return;
		}
		structure = key;
		panel.Children.Clear();
		tiles.Clear();
		marks.Clear();
		scroller = null;
		// Panel is inset 16u on each side.
		panelW = width - 32.0 * u;
		panel.Width = panelW;
		StackPanel content = new StackPanel
		{
			Padding = new Thickness(0.0, 13.0, 0.0, 8.0)
		};
		barHost = new Border();
		barHost.Child = Bar();
		content.Children.Add(barHost);
		if (store.State == WallpaperGallery.Phase.Ready)
		{
			FrameworkElement strip = Strip();
			strip.Margin = new Thickness(0.0, 8.0, 0.0, 0.0);
			content.Children.Add(strip);
		}
		else
		{
			Grid status = Status();
			status.Height = 118.0 * u;
			status.Margin = new Thickness(0.0, 8.0, 0.0, 0.0);
			content.Children.Add(status);
		}
		// Content is measured with unbounded height so the panel, its shadow and the glass crop
		// get the exact height. That height also becomes part of glassFor.
		content.Measure(new Windows.Foundation.Size(panelW, double.PositiveInfinity));
		panelH = Math.Ceiling(content.DesiredSize.Height);
		panel.Height = panelH;
		CornerRadius cornerRadius = new CornerRadius(24.0 * u);
		// Layers from bottom to top: shadow, grey rounded backing holding the glass, content, and
		// a hairline border that ignores input.
		panel.Children.Add(Pictures.Shadow(panelW, panelH, 24.0 * u, 22.0, 0.34, 12.0));
		glassHost = new Grid();
		panel.Children.Add(new Border
		{
			CornerRadius = cornerRadius,
			Background = Look.Brush(Look.Gray(0.12)),
			Child = glassHost
		});
		// The new glassHost is empty, so the cached glass key is cleared to force DrawGlass to
		// fill it.
		glassFor = "";
		DrawGlass();
		panel.Children.Add(content);
		panel.Children.Add(new Border
		{
			CornerRadius = cornerRadius,
			BorderBrush = W(0.3),
			BorderThickness = new Thickness(0.5),
			IsHitTestVisible = false
		});
	}

	/// <summary>
	/// Builds the frosted background for the panel. It centre-crops the selected picture to the
	/// view's aspect and resizes it to a quarter of the view, blurs by 4.25 and saturates by 1.6.
	/// It then darkens it and crops out the rectangle behind the panel in quarter-scale units.
	/// </summary>
	private void DrawGlass()
	{
		if (glassHost == null)
		{
			return;
		}
		Wallpaper selected = store.Selected;
		if (selected == null || glassFor == selected.Id + panelH.ToString())
		{
			return;
		}
		Pixels pixels = Soft(selected.Id);
		if (pixels == null)
		{
			return;
		}
		glassFor = selected.Id + panelH.ToString();
		int glassW = (int)Math.Ceiling(width / 4.0);
		int glassH = (int)Math.Ceiling(height / 4.0);
		// Cover scale. With 362×236 pixels into 300×195: max(0.829, 0.826) = 0.829, giving a
		// 362×235 centred crop.
		double scale = Math.Max((double)glassW / pixels.Width, (double)glassH / pixels.Height);
		int cropW = (int)Math.Round(glassW / scale);
		int cropH = (int)Math.Round(glassH / scale);
		Pixels soft = SoftImage.Saturate(SoftImage.Blur(SoftImage.Resize(SoftImage.Crop(pixels, (pixels.Width - cropW) / 2, (pixels.Height - cropH) / 2, cropW, cropH), glassW, glassH), 4.25), 1.6);
		byte[] bgra = soft.Bgra;
		// Darkens only the three colour channels, leaving alpha alone: 0 becomes 8 and 255 becomes
		// 176.
		for (int j = 0; j < bgra.Length; j += 4)
		{
			for (int k = 0; k < 3; k++)
			{
				bgra[j + k] = (byte)Math.Round((double)(int)bgra[j + k] * 0.66 + 7.803);
			}
		}
		// Panel position in the view, matching its 16u side and bottom margins; dividing by 4 maps
		// it into the quarter-scale image.
		double left = (width - panelW) / 2.0;
		double top = height - 16.0 * u - panelH;
		Pixels glass = SoftImage.Crop(soft, (int)Math.Round(left / 4.0), (int)Math.Round(top / 4.0), (int)Math.Ceiling(panelW / 4.0), (int)Math.Ceiling(panelH / 4.0));
		Grid gh = glassHost;
		Border layer = new Border
		{
			Background = new ImageBrush
			{
				ImageSource = Pictures.Bitmap(glass),
				Stretch = Stretch.Fill
			},
			Opacity = 0.0
		};
		gh.Children.Add(layer);
		// Same cross-fade as the main picture: the new glass fades in and older layers beneath it
		// are then dropped.
		Ease(layer, "Opacity", 0.0, 1.0, 0.28, delegate
		{
			while (gh.Children.Count > 1 && gh.Children[0] != layer)
			{
				gh.Children.RemoveAt(0);
			}
		});
		// Strip edge bands cover the left 1.2% and the right 7% of the glass, matching the widths
		// of the leftEdge and rightEdge images in Strip.
		WriteableBitmap leftBitmap = Edge(glass, 0.0, 0.012, fadeIn: false);
		WriteableBitmap right = Edge(glass, 0.93, 1.0, fadeIn: true);
		edgeLeft = leftBitmap;
		edgeRight = right;
		SetEdges();
		glassUnder = glass;
		// The tab fades are cut from the same glass, so they are redrawn whenever the glass
		// changes.
		DrawTabFades();
	}

	/// <summary>
	/// Cuts the glass rows behind the tile strip between fractions from and to of its width. It
	/// returns null before any strip has set stripH, and each range is at least one pixel.
	/// </summary>
	private WriteableBitmap? Edge(Pixels glass, double from, double to, bool fadeIn)
	{
		if (stripH <= 0.0)
		{
			return null;
		}
		int x0 = (int)Math.Floor(from * glass.Width);
		int x1 = Math.Max(x0 + 1, (int)Math.Ceiling(to * glass.Width));
		int y0 = (int)Math.Floor(stripTop / 4.0);
		int y1 = Math.Max(y0 + 1, (int)Math.Ceiling((stripTop + stripH) / 4.0));
		return Band(glass, x0, x1, y0, y1, fadeIn);
	}

	/// <summary>
	/// Crops the rectangle and scales all four channels of each pixel by a horizontal ramp sampled
	/// at pixel centres. For 4 columns with fadeIn false the factors are 0.875, 0.625, 0.375,
	/// 0.125, so the band is opaque toward the outer edge.
	/// </summary>
	private static WriteableBitmap Band(Pixels glass, int x0, int x1, int y0, int y1, bool fadeIn)
	{
		Pixels pixels = SoftImage.Crop(glass, x0, y0, x1 - x0, y1 - y0);
		for (int i = 0; i < pixels.Height; i++)
		{
			for (int j = 0; j < pixels.Width; j++)
			{
				double t = (j + 0.5) / pixels.Width;
				double alpha = (fadeIn ? t : (1.0 - t));
				int at = (i * pixels.Width + j) * 4;
				for (int k = 0; k < 4; k++)
				{
					pixels.Bgra[at + k] = (byte)Math.Round((double)(int)pixels.Bgra[at + k] * alpha);
				}
			}
		}
		return Pictures.Bitmap(pixels);
	}

	/// <summary>
	/// Applies the latest edge bitmaps to whichever edge images exist; either side may not exist
	/// yet.
	/// </summary>
	private void SetEdges()
	{
		if (leftEdge != null)
		{
			leftEdge.Source = edgeLeft;
		}
		if (rightEdge != null)
		{
			rightEdge.Source = edgeRight;
		}
	}

	/// <summary>
	/// Top row of the panel: tabs on the left (only when ready with no locked wallpapers), and on
	/// the right the title, a hide button and the set button.
	/// </summary>
	private Grid Bar()
	{
		Grid grid = new Grid
		{
			Height = 32.0,
			Margin = new Thickness(12.0, 0.0, 14.0, 0.0)
		};
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(1.0, GridUnitType.Star)
		});
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		bool gallery = store.State == WallpaperGallery.Phase.Ready;
		if (gallery && store.LockedCount == 0)
		{
			grid.Children.Add(Tabs());
			// Records which bar holds the strip so Tabs can detach it from this grid before the
			// next Bar reuses it.
			tabStripIn = grid;
		}
		StackPanel trailing = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			VerticalAlignment = VerticalAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new Thickness(12.0, 0.0, 0.0, 0.0)
		};
		// A store problem replaces the title and is drawn in a reddish tint.
		TextBlock title = Kit.Text(store.Problem ?? store.Selected?.Title ?? "", 12.5, Kit.Regular, (store.Problem == null) ? W(0.78) : Look.Brush(Look.Rgba(1.0, 0.74, 0.68, 1.0)), false);
		title.VerticalAlignment = VerticalAlignment.Center;
		title.Margin = new Thickness(0.0, 0.0, 10.0, 0.0);
		trailing.Children.Add(title);
		if (gallery)
		{
			trailing.Children.Add(Kit.Tap(new Border
			{
				Width = 30.0,
				Height = 30.0,
				CornerRadius = new CornerRadius(15.0),
				Background = W(0.16),
				Child = Kit.Icon("chevron.down", 11.0, W(0.85)),
				Margin = new Thickness(0.0, 0.0, 8.0, 0.0)
			}, delegate
			{
				SetPanel(hidden: true);
			}));
			// Index 1 is the hide button, added just after the title.
			ToolTipService.SetToolTip(trailing.Children[1], L("SeeWhole"));
			trailing.Children.Add(SetButton());
		}
		Grid.SetColumn(trailing, 1);
		grid.Children.Add(trailing);
		return grid;
	}

	/// <summary>
	/// Returns the cached tab strip when neither the category nor the list has changed, first
	/// detaching it from its previous bar since an element can have only one parent. Otherwise it
	/// builds "All" (value null) plus one tab per category inside a horizontal scroller with fade
	/// images at both ends.
	/// </summary>
	private Grid Tabs()
	{
		string key = store.Category + "|" + string.Join("|", store.Categories);
		if (tabStrip != null && key == tabsKey)
		{
			tabStripIn?.Children.Remove(tabStrip);
			tabStripIn = null;
			return tabStrip;
		}
		tabsKey = key;
		StackPanel row = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 2.0,
			VerticalAlignment = VerticalAlignment.Center
		};
		FrameworkElement picked = null;
		foreach (var item in new (string title, string? value)[1] { (title: L("All"), value: null) }.Concat(store.Categories.Select((string c) => (c, c))))
		{
			var (title, value) = item;
			Border border = Tab(title, value);
			if (store.Category == value)
			{
				picked = border;
			}
			row.Children.Add(border);
		}
		ScrollViewer scroller = new ScrollViewer
		{
			Content = row,
			HorizontalScrollMode = ScrollMode.Enabled,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
			VerticalScrollMode = ScrollMode.Disabled,
			VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
		};
		// Maps the vertical wheel onto horizontal scrolling, and only when the tabs overflow, so
		// the wheel passes through otherwise.
		scroller.PointerWheelChanged += delegate(object _, PointerRoutedEventArgs e)
		{
			if (!(scroller.ScrollableWidth <= 0.0))
			{
				int mouseWheelDelta = e.GetCurrentPoint(scroller).Properties.MouseWheelDelta;
				scroller.ChangeView(scroller.HorizontalOffset - mouseWheelDelta, null, null);
				e.Handled = true;
			}
		};
		scroller.ViewChanged += delegate
		{
			// Old scrollers from replaced strips may still raise events; only the current one
			// updates the remembered offset.
			if (scroller == tabsScroller)
			{
				tabsOffset = scroller.HorizontalOffset;
			}
			SetTabFades();
		};
		// On load, restores the remembered offset and nudges it so the picked tab sits at least 28
		// (the fade width) inside the viewport. For example, tab x 400, width 60, offset 0,
		// viewport 300: 400 + 60 + 28 > 300, so the offset becomes 188.
		scroller.Loaded += delegate
		{
			double offset = Math.Clamp(tabsOffset, 0.0, scroller.ScrollableWidth);
			if (picked != null && picked.ActualWidth > 0.0)
			{
				double x = picked.TransformToVisual(row).TransformPoint(new Windows.Foundation.Point(0f, 0f)).X;
				if (x - 28.0 < offset)
				{
					offset = x - 28.0;
				}
				else if (x + picked.ActualWidth + 28.0 > offset + scroller.ViewportWidth)
				{
					offset = x + picked.ActualWidth + 28.0 - scroller.ViewportWidth;
				}
				offset = Math.Clamp(offset, 0.0, scroller.ScrollableWidth);
			}
			scroller.ChangeView(offset, null, null, disableAnimation: true);
			DrawTabFades();
		};
		Grid grid = new Grid
		{
			HorizontalAlignment = HorizontalAlignment.Left
		};
		grid.Children.Add(scroller);
		tabsLeftFade = new Image
		{
			Stretch = Stretch.Fill,
			Width = 28.0,
			HorizontalAlignment = HorizontalAlignment.Left,
			IsHitTestVisible = false
		};
		tabsRightFade = new Image
		{
			Stretch = Stretch.Fill,
			Width = 28.0,
			HorizontalAlignment = HorizontalAlignment.Right,
			IsHitTestVisible = false
		};
		grid.Children.Add(tabsLeftFade);
		grid.Children.Add(tabsRightFade);
		// Fades depend on the strip's place over the glass, so any resize redraws them.
		grid.SizeChanged += delegate
		{
			DrawTabFades();
		};
		tabStrip = grid;
		tabsScroller = scroller;
		return grid;
	}

	/// <summary>
	/// Cuts left and right fade bands from glassUnder at the strip's position relative to the
	/// panel, in quarter-scale pixels, so the fades blend the tab text into the glass. They are
	/// cleared when there is no glass or the strip has not been laid out in a XamlRoot.
	/// </summary>
	private void DrawTabFades()
	{
		static int Q(double x)
		{
			return (int)Math.Round(x / 4.0);
		}
		Grid grid = tabStrip;
		if (grid == null || tabsLeftFade == null || tabsRightFade == null)
		{
			return;
		}
		Pixels pixels = glassUnder;
		if (pixels == null || !(grid.ActualWidth > 0.0) || !(grid.XamlRoot != null))
		{
			tabsRightFade.Source = (tabsLeftFade.Source = null);
			return;
		}
		Windows.Foundation.Point point = grid.TransformToVisual(panel).TransformPoint(new Windows.Foundation.Point(0f, 0f));
		double actualWidth = grid.ActualWidth;
		double actualHeight = grid.ActualHeight;
		int top = (int)Math.Floor(point.Y / 4.0);
		int bottom = Math.Max(top + 1, (int)Math.Ceiling((point.Y + actualHeight) / 4.0));
		int leftX = Q(point.X);
		int rightX = Q(point.X + actualWidth - 28.0);
		tabsLeftFade.Source = Band(pixels, leftX, Math.Max(leftX + 1, Q(point.X + 28.0)), top, bottom, fadeIn: false);
		tabsRightFade.Source = Band(pixels, rightX, Math.Max(rightX + 1, Q(point.X + actualWidth)), top, bottom, fadeIn: true);
		SetTabFades();
	}

	/// <summary>
	/// A fade shows only when there is more content to scroll toward its side, with a 0.5 tolerance
	/// against rounding.
	/// </summary>
	private void SetTabFades()
	{
		ScrollViewer scrollViewer = tabsScroller;
		if (scrollViewer == null || tabsLeftFade == null || tabsRightFade == null)
		{
			return;
		}
		tabsLeftFade.Visibility = ((scrollViewer.HorizontalOffset > 0.5) ? Visibility.Visible : Visibility.Collapsed);
		tabsRightFade.Visibility = ((scrollViewer.HorizontalOffset < scrollViewer.ScrollableWidth - 0.5) ? Visibility.Visible : Visibility.Collapsed);
	}

	/// <summary>
	/// A tab pill that highlights when its value equals the store's category and shows that
	/// category when tapped.
	/// </summary>
	private Border Tab(string title, string? value)
	{
		bool current = store.Category == value;
		TextBlock label = Kit.Text(title, 13.0, current ? Kit.Semibold : Kit.Medium, current ? W(1.0) : W(0.76), false);
		label.VerticalAlignment = VerticalAlignment.Center;
		return Kit.Tap(new Border
		{
			Height = 28.0,
			Padding = new Thickness(13.0, 0.0, 13.0, 0.0),
			CornerRadius = new CornerRadius(14.0),
			Background = (current ? W(0.2) : new SolidColorBrush(Colors.Transparent)),
			Child = label
		}, delegate
		{
			store.Show(value);
		});
	}

	/// <summary>
	/// Builds the set control from the selection's state. It shows a spinner while the selection is
	/// being applied and a check when it is already the desktop. When not allowed, it is a single
	/// Buy pill with no menu. Otherwise it is a split pill: the main part applies the desktop
	/// target with a null display id, the chevron toggles the menu, and right-clicking opens it.
	/// </summary>
	private Border SetButton()
	{
		string ownId = store.Selected?.Id;
		bool busy = ownId != null && store.Applying == ownId;
		bool done = ownId != null && store.OnDesktop == ownId && !busy;
		bool allowed = store.Allowed;
		StackPanel content = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 6.0,
			VerticalAlignment = VerticalAlignment.Center
		};
		SolidColorBrush brush = Look.Brush(Colors.Black);
		if (busy)
		{
			content.Children.Add(new ProgressRing
			{
				Width = 12.0,
				Height = 12.0,
				IsActive = true,
				Foreground = Look.Brush(Look.Gray(0.35)),
				RequestedTheme = ElementTheme.Light
			});
		}
		else if (done && allowed)
		{
			content.Children.Add(Kit.Icon("checkmark", 11.0, brush));
		}
		TextBlock label = Kit.Text(allowed ? (busy ? L("Getting") : (done ? L("OnDesktop") : L("Set"))) : L("Buy"), 13.0, Kit.Semibold, brush, false);
		label.VerticalAlignment = VerticalAlignment.Center;
		content.Children.Add(label);
		if (!allowed)
		{
			// Clearing setPill makes OpenMenu refuse while only the Buy pill exists.
			setPill = null;
			return Kit.Tap(new Border
			{
				Height = 32.0,
				Padding = new Thickness(18.0, 0.0, 18.0, 0.0),
				CornerRadius = new CornerRadius(16.0),
				Background = Look.Brush(Colors.White),
				Child = content
			}, buy);
		}
		Border setPart = Kit.Tap(new Border
		{
			Padding = new Thickness(18.0, 0.0, 11.0, 0.0),
			Child = content
		}, delegate
		{
			CloseMenu();
			apply(null, WallpaperTarget.Desktop);
		});
		Border morePart = Kit.Tap(new Border
		{
			Padding = new Thickness(9.0, 0.0, 13.0, 0.0),
			Child = Kit.Icon("chevron.up", 9.0, brush)
		}, ToggleMenu);
		ToolTipService.SetToolTip(morePart, L("MoreWays"));
		AutomationProperties.SetName(morePart, L("MoreWays"));
		StackPanel parts = new StackPanel
		{
			Orientation = Orientation.Horizontal
		};
		parts.Children.Add(setPart);
		parts.Children.Add(new Border
		{
			Width = 1.0,
			Height = 16.0,
			Background = Look.Brush(Look.Black(0.14)),
			VerticalAlignment = VerticalAlignment.Center
		});
		parts.Children.Add(morePart);
		Border pill = new Border
		{
			Height = 32.0,
			CornerRadius = new CornerRadius(16.0),
			Background = Look.Brush(Colors.White),
			Child = parts
		};
		pill.RightTapped += delegate(object _, RightTappedRoutedEventArgs e)
		{
			e.Handled = true;
			OpenMenu();
		};
		setPill = pill;
		return pill;
	}

	public bool MenuOpen => menuLayer.Visibility == Visibility.Visible;

	private void ToggleMenu()
	{
		if (MenuOpen)
		{
			CloseMenu();
		}
		else
		{
			OpenMenu();
		}
	}

	/// <summary>
	/// Builds and shows the apply menu above the set pill. The rows are: desktop, lock, both, one
	/// row per display when there are at least two, and a span toggle. It does nothing while
	/// closed, hidden, not allowed, with no selection, or without a set pill.
	/// </summary>
	public void OpenMenu()
	{
		if (closed || store.PanelHidden || !store.Allowed || store.Selected == null || setPill == null)
		{
			return;
		}
		// Closing first empties menuRows, so row indices restart at 0 for this menu.
		CloseMenu();
		string selectedId = store.Selected?.Id;
		bool onDesktop = selectedId != null && store.OnDesktop == selectedId;
		bool onLock = selectedId != null && store.OnLock == selectedId;
		bool spanOn = SpanOn();
		StackPanel menu = new StackPanel
		{
			Padding = new Thickness(5.0)
		};
		menu.Children.Add(MenuRow(L("SetDesktop"), onDesktop, delegate
		{
			apply(null, WallpaperTarget.Desktop);
		}));
		menu.Children.Add(MenuRow(L("SetLock"), onLock, delegate
		{
			apply(null, WallpaperTarget.Lock);
		}));
		// Ticked only when the selection is on both the desktop and the lock screen.
		menu.Children.Add(MenuRow(L("SetBoth"), onDesktop && onLock, delegate
		{
			apply(null, WallpaperTarget.Both);
		}));
		IReadOnlyList<string> displays;
		// A failing display query is logged and treated as no displays, so the menu still opens.
		try
		{
			displays = Displays();
		}
		catch (Exception ex)
		{
			Log.Warn("wallpapers: the displays not read (" + ex.Message + ")");
			displays = Array.Empty<string>();
		}
		if (displays.Count >= 2)
		{
			menu.Children.Add(MenuLine());
			for (int i = 0; i < displays.Count; i++)
			{
				string id = displays[i];
				// Per-display rows are shown disabled while spanning is on.
				menu.Children.Add(MenuRow(string.Format(L("OneDisplay"), i + 1), ticked: false, delegate
				{
					apply(id, WallpaperTarget.Desktop);
				}, !spanOn));
			}
		}
		Action<bool> setSpan = SetSpan;
		// The span row also appears with fewer than two displays when spanning is already on, so
		// it can be switched off.
		if (setSpan != null && (displays.Count >= 2 || spanOn))
		{
			menu.Children.Add(MenuLine());
			menu.Children.Add(MenuRow(L("Span"), spanOn, delegate
			{
				setSpan(!spanOn);
			}, enabled: true, SpanLocked()));
		}
		menu.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
		// Menu is at least 210 wide.
		double menuW = Math.Max(210.0, Math.Ceiling(menu.DesiredSize.Width));
		double menuH = Math.Ceiling(menu.DesiredSize.Height);
		menu.Width = menuW;
		// A pill never laid out reports zero width; forcing layout gives it a real position. If
		// that still fails, a position estimated from the panel's geometry is used.
		if (setPill.ActualWidth <= 0.0)
		{
			UpdateLayout();
		}
		Windows.Foundation.Point point = ((setPill.ActualWidth > 0.0) ? setPill.TransformToVisual(this).TransformPoint(new Windows.Foundation.Point(setPill.ActualWidth, 0.0)) : new Windows.Foundation.Point(width - 16.0 * u - 14.0, height - 16.0 * u - panelH + 13.0));
		// Right-aligns the menu to the pill's right edge, keeping it 8 inside the view, and puts
		// it 8 above the pill. For example, pill right 1150 and width 210: left 940.
		double left = Math.Clamp(point.X - menuW, 8.0, Math.Max(8.0, width - menuW - 8.0));
		double top = Math.Max(8.0, point.Y - 8.0 - menuH);
		CornerRadius cornerRadius = new CornerRadius(10.0);
		Grid grid = new Grid
		{
			Width = menuW,
			Height = menuH,
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Top,
			Margin = new Thickness(left, top, 0.0, 0.0)
		};
		grid.Children.Add(Pictures.Shadow(menuW, menuH, 10.0, 16.0, 0.42, 6.0));
		grid.Children.Add(new Border
		{
			CornerRadius = cornerRadius,
			Background = Look.Brush(Look.Gray(0.15, 0.97))
		});
		grid.Children.Add(menu);
		grid.Children.Add(new Border
		{
			CornerRadius = cornerRadius,
			BorderBrush = W(0.22),
			BorderThickness = new Thickness(0.5),
			IsHitTestVisible = false
		});
		// Presses inside the menu are marked handled so they do not reach menuLayer and close it.
		grid.PointerPressed += delegate(object _, PointerRoutedEventArgs e)
		{
			e.Handled = true;
		};
		grid.RightTapped += delegate(object _, RightTappedRoutedEventArgs e)
		{
			e.Handled = true;
		};
		menuLayer.Children.Add(grid);
		menuLayer.Visibility = Visibility.Visible;
		grid.Opacity = 0.0;
		Kit.Fade(grid, 1.0, 0.12);
	}

	public void CloseMenu()
	{
		// Also checks for children, in case the layer is collapsed but still holds an old menu.
		if (MenuOpen || menuLayer.Children.Count != 0)
		{
			menuLayer.Visibility = Visibility.Collapsed;
			menuLayer.Children.Clear();
			menuRows.Clear();
			menuAt = -1;
		}
	}

	/// <summary>
	/// The first move highlights the first row (forward) or the last (backward). Later moves clamp
	/// at the ends without wrapping: with 4 rows at index 3, a step of +1 stays at 3.
	/// </summary>
	public void MoveMenu(int step)
	{
		if (menuRows.Count != 0)
		{
			Highlight((menuAt < 0) ? ((step > 0) ? 0 : (menuRows.Count - 1)) : Math.Clamp(menuAt + step, 0, menuRows.Count - 1));
		}
	}

	public void PickMenu()
	{
		if (menuAt >= 0 && menuAt < menuRows.Count)
		{
			// The action is read before CloseMenu clears menuRows.
			Action pick = menuRows[menuAt].pick;
			CloseMenu();
			pick();
		}
	}

	/// <summary>
	/// Opens the menu with the first enabled row highlighted, ready for keyboard use.
	/// </summary>
	public void PoseMenu()
	{
		OpenMenu();
		MoveMenu(1);
	}

	private void Highlight(int at)
	{
		menuAt = at;
		for (int i = 0; i < menuRows.Count; i++)
		{
			menuRows[i].row.Background = ((i == at) ? W(0.14) : new SolidColorBrush(Colors.Transparent));
		}
	}

	/// <summary>
	/// One menu row with an optional check and an optional lock icon; the right margin widens from
	/// 18 to 30 to make room for the icon. Disabled rows are returned dimmed and are not
	/// registered, so neither hover, tap nor MoveMenu reaches them.
	/// </summary>
	private Border MenuRow(string text, bool ticked, Action pick, bool enabled = true, bool locked = false)
	{
		SolidColorBrush brush = W(enabled ? 0.92 : 0.36);
		Grid grid = new Grid
		{
			Height = 28.0
		};
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(22.0)
		});
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(1.0, GridUnitType.Star)
		});
		if (ticked)
		{
			grid.Children.Add(Kit.Icon("checkmark", 10.0, brush));
		}
		TextBlock label = Kit.Text(text, 13.0, Kit.Regular, brush, false);
		label.VerticalAlignment = VerticalAlignment.Center;
		label.Margin = new Thickness(2.0, 0.0, locked ? 30 : 18, 0.0);
		Grid.SetColumn(label, 1);
		grid.Children.Add(label);
		if (locked)
		{
			FrameworkElement lockIcon = Kit.Icon("lock.fill", 10.0, W(0.55));
			if (lockIcon != null)
			{
				lockIcon.HorizontalAlignment = HorizontalAlignment.Right;
				lockIcon.VerticalAlignment = VerticalAlignment.Center;
				lockIcon.Margin = new Thickness(0.0, 0.0, 4.0, 0.0);
				Grid.SetColumn(lockIcon, 1);
				grid.Children.Add(lockIcon);
				ToolTipService.SetToolTip(grid, Strings.Get("Mini.Live.Locked"));
			}
		}
		Border border = new Border
		{
			CornerRadius = new CornerRadius(6.0),
			Padding = new Thickness(4.0, 0.0, 4.0, 0.0),
			Child = grid,
			Background = new SolidColorBrush(Colors.Transparent)
		};
		AutomationProperties.SetName(border, text);
		if (!enabled)
		{
			return border;
		}
		// The index is captured now, equal to the row's position in menuRows, for the hover
		// handlers.
		int index = menuRows.Count;
		menuRows.Add((border, pick));
		border.PointerEntered += delegate
		{
			Highlight(index);
		};
		border.PointerExited += delegate
		{
			if (menuAt == index)
			{
				Highlight(-1);
			}
		};
		return Kit.Tap(border, delegate
		{
			CloseMenu();
			pick();
		});
	}

	private static Border MenuLine()
	{
		return new Border
		{
			Height = 1.0,
			Margin = new Thickness(8.0, 4.0, 8.0, 4.0),
			Background = W(0.12)
		};
	}

	/// <summary>
	/// Builds the tile strip. With PlainRow it holds at most 9 tiles on a clipped Canvas without
	/// scrolling, and each tile loads its own thumbnail. Otherwise it holds all shown wallpapers in
	/// a scroller whose scrolling drives thumbnail loading and eviction. A locked tile follows when
	/// there are locked wallpapers, and edge fade images lie over both sides.
	/// </summary>
	private FrameworkElement Strip()
	{
		Windows.Foundation.Size tileSize = TileSize;
		double gap = 11.0 * u;
		StackPanel row = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = gap,
			Padding = new Thickness(16.0 * u, 6.0, ((store.LockedCount > 0 && !PlainRow) ? 70 : 16) * u, 6.0)
		};
		IEnumerable<Wallpaper> list = ((!PlainRow) ? store.Shown : store.Shown.Take(9));
		// Leaving rowList empty in plain mode makes NearView return null, so the scroll-driven
		// thumbnail logic stays off.
		rowList = (PlainRow ? Array.Empty<Wallpaper>() : new List<Wallpaper>(list));
		foreach (Wallpaper item in list)
		{
			row.Children.Add(Tile(item, tileSize));
		}
		if (store.LockedCount > 0)
		{
			row.Children.Add(LockedTile(tileSize));
		}
		stripTop = 53.0;
		// Strip height is the tile height plus the row's 6 top and 6 bottom padding.
		stripH = tileSize.Height + 12.0;
		Grid grid = new Grid
		{
			Height = stripH,
			Width = panelW
		};
		if (PlainRow)
		{
			grid.Clip = new RectangleGeometry
			{
				Rect = new Windows.Foundation.Rect(0.0, 0.0, panelW, stripH)
			};
			// A Canvas does not constrain its child, so the row keeps its natural width and the
			// grid clip cuts off overflowing tiles.
			Canvas canvas = new Canvas
			{
				Width = panelW,
				Height = stripH
			};
			canvas.Children.Add(row);
			grid.Children.Add(canvas);
		}
		else
		{
			scroller = new ScrollViewer
			{
				Content = row,
				HorizontalScrollMode = ScrollMode.Enabled,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
				VerticalScrollMode = ScrollMode.Disabled,
				VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
			};
			scroller.PointerWheelChanged += delegate(object _, PointerRoutedEventArgs e)
			{
				int mouseWheelDelta = e.GetCurrentPoint(scroller).Properties.MouseWheelDelta;
				scroller.ChangeView(scroller.HorizontalOffset - mouseWheelDelta, null, null);
				e.Handled = true;
			};
			scroller.ViewChanged += delegate
			{
				ThumbsNearView();
			};
			// Once loaded, the selection is centred without animation before the first round of
			// near-view thumbnail loads, so loading starts from the part actually shown.
			scroller.Loaded += delegate
			{
				ScrollToSelected(animate: false);
				ThumbsNearView();
			};
			grid.Children.Add(scroller);
		}
		leftEdge = new Image
		{
			Stretch = Stretch.Fill,
			Width = panelW * 0.012,
			HorizontalAlignment = HorizontalAlignment.Left,
			IsHitTestVisible = false
		};
		rightEdge = new Image
		{
			Stretch = Stretch.Fill,
			Width = panelW * 0.07,
			HorizontalAlignment = HorizontalAlignment.Right,
			IsHitTestVisible = false
		};
		grid.Children.Add(leftEdge);
		grid.Children.Add(rightEdge);
		SetEdges();
		return grid;
	}

	/// <summary>
	/// Centres the selected tile in the strip's viewport, never scrolling below offset 0. It does
	/// nothing in plain mode or when the selection has no tile.
	/// </summary>
	public void ScrollToSelected(bool animate)
	{
		if (scroller == null)
		{
			return;
		}
		Wallpaper selected = store.Selected;
		if (selected == null || !tiles.TryGetValue(selected.Id, out var tile))
		{
			return;
		}
		Windows.Foundation.Point point = tile.TransformToVisual((UIElement)scroller.Content).TransformPoint(new Windows.Foundation.Point(0f, 0f));
		double x = point.X + tile.ActualWidth / 2.0 - scroller.ViewportWidth / 2.0;
		scroller.ChangeView(Math.Max(0.0, x), null, null, !animate);
	}

	/// <summary>
	/// Builds one tile. The child order matters: the picture border comes first (SetTileImage and
	/// ThumbsNearView use Children[0]), then the badges, the hairline and the selection ring. The
	/// ring's negative margin draws it 4.5 outside the tile. The tile grows on hover unless
	/// selected, and tapping selects it.
	/// </summary>
	private FrameworkElement Tile(Wallpaper item, Windows.Foundation.Size size)
	{
		double radius = 12.0 * u;
		bool selected = store.Selected?.Id == item.Id;
		bool onDesktop = store.OnDesktop == item.Id;
		bool onLock = store.OnLock == item.Id;
		CornerRadius cr = new CornerRadius(radius);
		Grid grid = new Grid
		{
			Width = size.Width,
			Height = size.Height
		};
		grid.Children.Add(new Border
		{
			CornerRadius = cr,
			Background = W(0.08)
		});
		Border desktopMark = Mark("checkmark", L("OnDesktop"), onDesktop);
		Border lockMark = Mark("lock.fill", L("OnLock"), onLock);
		StackPanel badges = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 4.0,
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Bottom,
			Margin = new Thickness(6.0)
		};
		badges.Children.Add(lockMark);
		badges.Children.Add(desktopMark);
		grid.Children.Add(badges);
		grid.Children.Add(new Border
		{
			CornerRadius = cr,
			BorderBrush = W(0.22),
			BorderThickness = new Thickness(0.5)
		});
		Border cursor = new Border
		{
			CornerRadius = new CornerRadius(radius + 4.0),
			BorderBrush = Look.Brush(Colors.White),
			BorderThickness = new Thickness(2.5),
			Margin = new Thickness(-4.5),
			IsHitTestVisible = false,
			Visibility = (selected ? Visibility.Visible : Visibility.Collapsed)
		};
		grid.Children.Add(cursor);
		ScaleTransform grow = new ScaleTransform();
		grid.RenderTransform = grow;
		grid.RenderTransformOrigin = new Windows.Foundation.Point(0.5f, 0.5f);
		grid.PointerEntered += delegate
		{
			if (store.Selected?.Id != item.Id)
			{
				Spring(grow, 1.035);
			}
		};
		grid.PointerExited += delegate
		{
			Spring(grow, 1.0);
		};
		ToolTipService.SetToolTip(grid, item.Title);
		// Registering here lets loads and DrawPanel reach the tile and its marks later by id.
		tiles[item.Id] = grid;
		marks[item.Id] = (cursor, desktopMark, lockMark, grow);
		SetTileImage(grid, item.Id);
		if (PlainRow && !thumbs.ContainsKey(item.Id))
		{
			_ = LoadThumbnail(item);
		}
		return Kit.Tap(grid, delegate
		{
			store.Select(item);
		});
	}

	private static Border Mark(string sign, string tip, bool shown)
	{
		Border border = new Border
		{
			Width = 18.0,
			Height = 18.0,
			CornerRadius = new CornerRadius(9.0),
			Background = Look.Brush(Colors.White),
			Child = Kit.Icon(sign, 9.0, Look.Brush(Colors.Black))
		};
		border.Visibility = (shown ? Visibility.Visible : Visibility.Collapsed);
		ToolTipService.SetToolTip(border, tip);
		return border;
	}

	/// <summary>
	/// Puts the held thumbnail on the tile's picture border, fading it in over 0.2 s only the first
	/// time an image arrives and only outside plain mode. It does nothing while no thumbnail is
	/// held.
	/// </summary>
	private void SetTileImage(FrameworkElement tile, string id)
	{
		if (tile is Grid grid && grid.Children[0] is Border border && thumbs.TryGetValue(id, out var source))
		{
			bool hadImage = border.Background is ImageBrush;
			border.Background = new ImageBrush
			{
				ImageSource = source,
				Stretch = Stretch.UniformToFill
			};
			if (!hadImage && !PlainRow)
			{
				border.Opacity = 0.0;
				Ease(border, "Opacity", 0.0, 1.0, 0.2);
			}
		}
	}

	/// <summary>
	/// A wider (1.25×) darkened tile showing the locked count and an unlock label; tapping it calls
	/// buy.
	/// </summary>
	private FrameworkElement LockedTile(Windows.Foundation.Size size)
	{
		CornerRadius cr = new CornerRadius(12.0 * u);
		Grid grid = new Grid
		{
			Width = size.Width * 1.25,
			Height = size.Height
		};
		grid.Children.Add(new Border
		{
			CornerRadius = cr,
			Background = W(0.1)
		});
		grid.Children.Add(new Border
		{
			CornerRadius = cr,
			Background = Look.Brush(Look.Black(0.35))
		});
		StackPanel column = new StackPanel
		{
			Spacing = 5.0 * u,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center
		};
		FrameworkElement lockIcon = Kit.Icon("lock.fill", 15.0 * u, W(1.0));
		lockIcon.HorizontalAlignment = HorizontalAlignment.Center;
		column.Children.Add(lockIcon);
		TextBlock count = Kit.Text(string.Format(L("More"), store.LockedCount), 12.5 * u, Kit.Semibold, W(1.0), false);
		count.HorizontalAlignment = HorizontalAlignment.Center;
		column.Children.Add(count);
		TextBlock unlock = Kit.Text(L("Unlock"), 11.0 * u, Kit.Semibold, Look.Brush(Colors.Black), false);
		unlock.VerticalAlignment = VerticalAlignment.Center;
		column.Children.Add(new Border
		{
			Height = 22.0 * u,
			Padding = new Thickness(11.0 * u, 0.0, 11.0 * u, 0.0),
			CornerRadius = new CornerRadius(11.0 * u),
			Background = Look.Brush(Colors.White),
			HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0.0, 2.0 * u, 0.0, 0.0),
			Child = unlock
		});
		grid.Children.Add(column);
		grid.Children.Add(new Border
		{
			CornerRadius = cr,
			BorderBrush = W(0.28),
			BorderThickness = new Thickness(0.5),
			IsHitTestVisible = false
		});
		ToolTipService.SetToolTip(grid, L("UnlockHelp"));
		return Kit.Tap(grid, buy);
	}

	/// <summary>
	/// Placeholder shown in place of the strip while not ready: a retry row that reopens the store
	/// after a failure, or a spinner otherwise.
	/// </summary>
	private Grid Status()
	{
		Grid grid = new Grid
		{
			HorizontalAlignment = HorizontalAlignment.Stretch
		};
		if (store.State == WallpaperGallery.Phase.Failed)
		{
			StackPanel row = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 12.0,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			};
			TextBlock failed = Kit.Text(L("Failed"), 13.0, Kit.Regular, W(0.85), false);
			failed.VerticalAlignment = VerticalAlignment.Center;
			row.Children.Add(failed);
			TextBlock tryAgain = Kit.Text(L("TryAgain"), 13.0, Kit.Semibold, Look.Brush(Colors.Black), false);
			tryAgain.VerticalAlignment = VerticalAlignment.Center;
			row.Children.Add(Kit.Tap(new Border
			{
				Height = 30.0,
				Padding = new Thickness(16.0, 0.0, 16.0, 0.0),
				CornerRadius = new CornerRadius(15.0),
				Background = Look.Brush(Colors.White),
				Child = tryAgain
			}, delegate
			{
				_ = store.OpenAsync();
			}));
			grid.Children.Add(row);
		}
		else
		{
			grid.Children.Add(new ProgressRing
			{
				Width = 18.0,
				Height = 18.0,
				IsActive = true,
				Foreground = W(0.7),
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			});
		}
		return grid;
	}

	/// <summary>
	/// Round button shown while the panel is hidden; tapping it shows the panel again.
	/// </summary>
	private Border BringBack()
	{
		Grid grid = new Grid
		{
			Width = 36.0,
			Height = 36.0
		};
		grid.Children.Add(new Ellipse
		{
			Fill = Look.Brush(Look.Black(0.42))
		});
		grid.Children.Add(new Ellipse
		{
			Stroke = W(0.3),
			StrokeThickness = 0.5
		});
		grid.Children.Add(Kit.Icon("chevron.up", 12.0, W(1.0)));
		Border border = new Border
		{
			Child = grid,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Bottom,
			Margin = new Thickness(0.0, 0.0, 0.0, 18.0 * u),
			Visibility = Visibility.Collapsed
		};
		ToolTipService.SetToolTip(border, L("ShowPanel"));
		return Kit.Tap(border, delegate
		{
			SetPanel(hidden: false);
		});
	}

	public void TogglePanel()
	{
		SetPanel(!store.PanelHidden);
	}

	/// <summary>
	/// Hiding is allowed only when the store is ready; showing is always allowed. The panel slides
	/// by its height plus its 16u bottom margin so it fully leaves the view, while fading over 0.25
	/// s.
	/// </summary>
	private void SetPanel(bool hidden)
	{
		if (!(store.State != WallpaperGallery.Phase.Ready) || !hidden)
		{
			if (hidden)
			{
				CloseMenu();
			}
			store.PanelHidden = hidden;
			double distance = panelH + 16.0 * u;
			if (hidden)
			{
				bringBack.Visibility = Visibility.Visible;
				bringBack.Opacity = 0.0;
				Kit.Fade(bringBack, 1.0, 0.25);
				SpringTo(panelShift, "Y", 0.0, distance);
				Ease(panel, "Opacity", 1.0, 0.0, 0.25, delegate
				{
					// Collapses only if still hidden when the fade ends, so a show that starts
					// during the fade is not undone.
					if (store.PanelHidden)
					{
						panel.Visibility = Visibility.Collapsed;
					}
				});
			}
			else
			{
				bringBack.Visibility = Visibility.Collapsed;
				panel.Visibility = Visibility.Visible;
				SpringTo(panelShift, "Y", distance, 0.0);
				Ease(panel, "Opacity", 0.0, 1.0, 0.25);
			}
		}
	}

	/// <summary>
	/// Runs a one-off sine in-out animation of a double property and calls then when it completes.
	/// </summary>
	private static void Ease(DependencyObject target, string property, double from, double to, double seconds, Action? then = null)
	{
		DoubleAnimation timeline = new DoubleAnimation
		{
			From = from,
			To = to,
			Duration = TimeSpan.FromSeconds(seconds),
			EasingFunction = new SineEase
			{
				EasingMode = EasingMode.EaseInOut
			}
		};
		Storyboard.SetTarget(timeline, target);
		Storyboard.SetTargetProperty(timeline, property);
		Storyboard storyboard = new Storyboard();
		storyboard.Children.Add(timeline);
		if (then != null)
		{
			storyboard.Completed += delegate
			{
				then();
			};
		}
		storyboard.Begin();
	}

	/// <summary>
	/// Turns the spring into linear keyframes sampled every 1/60 s. Each frame's value is the
	/// target plus the spring's displacement for the starting offset (from − to). Sampling is
	/// capped at 1.5 s, and a final frame lands exactly on the target.
	/// </summary>
	private static void SpringTo(DependencyObject target, string property, double from, double to, Spring? with = null)
	{
		Spring spring = with ?? PanelSpring;
		DoubleAnimationUsingKeyFrames frames = new DoubleAnimationUsingKeyFrames();
		double offset = from - to;
		double settle = Math.Min(spring.SettleTime(offset), 1.5);
		for (double t = 0.0; t <= settle; t += 0.016666666666666666)
		{
			frames.KeyFrames.Add(new LinearDoubleKeyFrame
			{
				KeyTime = TimeSpan.FromSeconds(t),
				Value = to + spring.At(t, offset).Item1
			});
		}
		frames.KeyFrames.Add(new LinearDoubleKeyFrame
		{
			KeyTime = TimeSpan.FromSeconds(settle + 0.016666666666666666),
			Value = to
		});
		Storyboard.SetTarget(frames, target);
		Storyboard.SetTargetProperty(frames, property);
		Storyboard storyboard = new Storyboard();
		storyboard.Children.Add(frames);
		storyboard.Begin();
	}

	/// <summary>
	/// Springs both scale axes from their current values with the quicker hover spring.
	/// </summary>
	private static void Spring(ScaleTransform grow, double to)
	{
		SpringTo(grow, "ScaleX", grow.ScaleX, to, HoverSpring);
		SpringTo(grow, "ScaleY", grow.ScaleY, to, HoverSpring);
	}
}
