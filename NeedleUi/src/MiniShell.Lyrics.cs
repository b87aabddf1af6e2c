using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Needle.Live;
using Needle.Lyrics;
using Needle.Ui.Mini;

namespace Needle.Ui;

/// <summary>
/// The Lyrics page: the live preview, the style, the background and the live scene behind the
/// words, the ink, how one lyric moves, and when the lyrics open.
/// </summary>
public sealed partial class MiniShell
{
	/// <summary>The preview on the page while one is shown; the soft top edge waits for it to leave the view.</summary>
	private FrameworkElement? lyricsPreviewView;

	/// <summary>The preview rendered by the lyrics engine (MiniShell.LyricsPreview.cs).</summary>
	partial void AddLyricsPreview(StackPanel page);

	partial void LyricsPreviewSeen(bool shown);

	private static string LyricsText(string key) => L("Lyrics." + key);

	/// <summary>The scatter the settings ship with, which Reset puts back.</summary>
	const double ShippedScatter = 0.35;

	private LyricsStyle LyricsStyleNow => LyricsLook.Style(s.LyricsStyle);

	private LyricsBackdrop LyricsBackdropNow => LyricsLook.Backdrop(s.LyricsBackdrop);

	private StackPanel LyricsPage()
	{
		var page = new StackPanel { Spacing = 14 };
		AddLyricsPreview(page);

		// The style: a locked style stays pickable to look at, but its tile opens the code page.
		var styles = Enum.GetValues<LyricsStyle>();
		var tiles = new StyleTiles(look, AccentGradient(LyricsAccent), LyricsAccent,
			[.. styles.Select(style => new StyleTiles.Choice(LyricsText("Style." + LyricsLook.Key(style)),
				brush => Kit.Icon("quote.bubble.fill", 14, brush),
				() => LyricsLook.Drawn(style, App.EntitledStatus()) != style))],
			Array.IndexOf(styles, LyricsStyleNow), LyricsText("StyleLocked")) { Margin = new Thickness(12, 2, 12, 12) };
		tiles.Changed += i => Change(x => x.LyricsStyle = LyricsLook.Key(styles[i]));
		tiles.LockedPicked += _ => Command("open", null, "code");
		binds.Add(() => { tiles.Set(Array.IndexOf(styles, LyricsStyleNow)); tiles.Refresh(); });
		page.Children.Add(Kit.Group(look, LyricsText("Style"), null,
			new StackPanel { Children = { Kit.Row(look, LyricsText("Style"), null, "textformat"), tiles } }));

		// The background: picking Live opens the scene picker; the live row names the scene.
		var backdrops = Enum.GetValues<LyricsBackdrop>();
		var backdrop = PickRow(LyricsText("Background"), () => LyricsText("BackdropAbout." + LyricsLook.Key(LyricsBackdropNow)), "photo.fill", 250,
			() => Array.IndexOf(backdrops, LyricsBackdropNow),
			i => { if (backdrops[i] != LyricsBackdrop.Live) s.LyricsBackdrop = LyricsLook.Key(backdrops[i]); },
			[.. backdrops.Select(b => LyricsText("Backdrop." + LyricsLook.Key(b)))]);
		var background = Kit.Group(look, LyricsText("Background"), null, backdrop,
			ShownWhen(Kit.Divider(look), () => LyricsBackdropNow == LyricsBackdrop.Live),
			ShownWhen(LyricsLiveRow(), () => LyricsBackdropNow == LyricsBackdrop.Live));
		// The segmented pick writes through Change; the live one goes through the picker instead.
		if (backdrop.Children.OfType<Segmented>().FirstOrDefault() is { } segments)
			segments.Changed += i => { if (backdrops[i] == LyricsBackdrop.Live) PickLive(); };
		spots["lyricsBackground"] = background;
		background.Unloaded += (_, _) => { if (spots.TryGetValue("lyricsBackground", out var old) && old == background) spots.Remove("lyricsBackground"); };
		page.Children.Add(background);

		// The ink.
		page.Children.Add(Kit.Group(look, LyricsText("TextColor"), null, Swatches()));

		// How one lyric moves, and the way back to the recommended movement.
		var reset = new Border { Padding = new Thickness(0, 2, 0, 10) };
		void ShowReset()
		{
			var button = Kit.Button(look, LyricsText("Reset"), () => Change(x => { x.LyricsScatter = ShippedScatter; x.LyricsTilt = .15; x.LyricsBulge = .55; }),
				Math.Abs(s.LyricsScatter - ShippedScatter) > 0.001 || Math.Abs(s.LyricsTilt - .15) > 0.001 || Math.Abs(s.LyricsBulge - .55) > 0.001);
			button.HorizontalAlignment = HorizontalAlignment.Center;
			reset.Child = button;
		}
		binds.Add(ShowReset);
		var movement = Kit.Group(look, LyricsText("Movement"), null,
			LyricsSlider(LyricsText("Scatter"), LyricsText("ScatterDetail"), () => s.LyricsScatter, v => s.LyricsScatter = v),
			Kit.Divider(look),
			LyricsSlider(LyricsText("Tilt"), LyricsText("TiltDetail"), () => s.LyricsTilt, v => s.LyricsTilt = v),
			Kit.Divider(look),
			LyricsSlider(LyricsText("Glass"), LyricsText("GlassDetail"), () => s.LyricsBulge, v => s.LyricsBulge = v),
			reset);
		spots["lyricsMovement"] = movement;
		movement.Unloaded += (_, _) => { if (spots.TryGetValue("lyricsMovement", out var old) && old == movement) spots.Remove("lyricsMovement"); };
		page.Children.Add(movement);

		page.Children.Add(Kit.Group(look, null, null,
			SwitchRow(LyricsText("Pictures"), LyricsText("PicturesDetail"), "photo.on.rectangle.angled", () => s.LyricsPictures, v => s.LyricsPictures = v),
			Kit.Divider(look),
			SwitchRow(LyricsText("CoverInWords"), null, "square.on.circle", () => s.LyricsCoverInWords, v => s.LyricsCoverInWords = v),
			Kit.Divider(look),
			SwitchRow(LyricsText("OpenOnLock"), null, "lock.fill", () => s.LyricsOpenOnLock, v => s.LyricsOpenOnLock = v),
			Kit.Divider(look),
			SwitchRow(LyricsText("KeepScreenOn"), null, "sun.max.fill", () => s.LyricsKeepScreenOn, v => s.LyricsKeepScreenOn = v)));
		LyricsPageMade(page);
		return page;
	}

	/// <summary>The live scene picker's sheet: every scene as a card; a pick sets the scene and
	/// the live background, and closes the sheet.</summary>
	private FrameworkElement LiveSheet()
	{
		liveSheetLoops ??= new LoopPool(DispatcherQueue, "live sheet");
		var cards = LiveCards(kind => LyricsLiveNow == kind, kind =>
		{
			Change(x =>
			{
				x.LyricsLiveScene = LiveCatalog.Raw(kind);
				// Choosing a scene also switches the backdrop to live, so the pick shows at once.
				x.LyricsBackdrop = LyricsLook.Key(LyricsBackdrop.Live);
			});
			CloseLivePicker();
		}, pool: liveSheetLoops);
		liveSheetScroll = new ScrollViewer { Content = cards, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
		var body = new Grid();
		body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
		var title = Kit.Text(LyricsText("LiveChange"), 15, Kit.Semibold, look.Label);
		title.Margin = new Thickness(16, 14, 16, 2);
		body.Children.Add(title);
		Grid.SetRow(liveSheetScroll, 1);
		body.Children.Add(liveSheetScroll);
		return new Border
		{
			Margin = new Thickness(24, 48, 24, 24),
			CornerRadius = new CornerRadius(16),
			Background = Look.Brush(look.Dark ? Look.Gray(0.14) : Look.Gray(0.98)),
			BorderBrush = look.PrimaryBrush(0.1),
			BorderThickness = new Thickness(0.5),
			Child = body,
		};
	}
}
