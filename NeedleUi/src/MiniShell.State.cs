using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage.Streams;
using WinRT.Interop;
using Needle.Diagnostics;
using Needle.Ipc;
using Needle.Licensing;
using Needle.ScreenSaver;
using Needle.Settings;
using Needle.Ui.Mini;
using Action = System.Action;
using Point = Windows.Foundation.Point;

namespace Needle.Ui;

/// <summary>
/// The mini panel: the player, its settings pages, and the trial notices.
/// </summary>
public sealed partial class MiniShell : UserControl
{
	public MiniShell()
	{
		Content = root;
		// One second, and only while a track is actually playing; stopped whenever the window is closed.
		clock = DispatcherQueue.GetForCurrentThread().CreateTimer();
		clock.Interval = TimeSpan.FromSeconds(1);
		clock.Tick += (_, _) => tick?.Invoke();
		App.StateChanged += StateArrived;
		// A system colour change rebuilds an album-themed page whose darkness flipped.
		uiSettings.ColorValuesChanged += SystemColorsChanged;
		tourLayer.RegisterPropertyChangedCallback(VisibilityProperty, (_, _) => CaptionChanged?.Invoke());
		root.SizeChanged += (_, _) => TourResized();
		// Only a change in height refits the list rows, because width changes do not affect them.
		root.SizeChanged += (_, e) => { if (e.NewSize.Height != e.PreviousSize.Height) FitListRows(); };
		Taking = TakeState();
	}

	internal Task Taking { get; private set; } = Task.CompletedTask;

	/// <summary>
	/// Every state message replaces Taking, so anything that reads it sees only the most recent
	/// take.
	/// </summary>
	private void StateArrived() => Taking = TakeState();

	/// <summary>
	/// A change out of the mini window's own sheets and popups, written through the same seam the pages use.
	/// </summary>
	internal void PoseChange(Action<NeedleSettings> edit) => Change(edit);

	private event Action<bool>? WindowSeen;

	/// <summary>Whether the mini window is on screen. The window reports it as it shows and hides.</summary>
	public void Seen(bool shown)
	{
		// Work out the opened and closed edges before wasShown is overwritten. Repeated calls with
		// the same value then fire neither edge.
		var opened = shown && !wasShown;
		var closed = !shown && wasShown;
		wasShown = shown;
		// An edit an open sheet was holding settles as the window leaves the screen.
		if (closed) commitCity?.Invoke();
		if (shown)
		{
			if (tour == null) TourIfDue();
			else if (opened) { typedFor = null; After(0.1, ShowTourStep); }
		}
		// The one-second clock runs only while the window is shown, a track is playing and a tick
		// handler exists. In every other case it is stopped.
		if (shown && (track?.Track.Playing ?? false) && tick != null) clock.Start();
		else clock.Stop();
		if (opened || closed) ShowAboutRecord();
		// Drop the lit button when the window goes away, so nothing stays lit in a hidden panel.
		if (closed)
		{
			backButton?.Unhover(); playButton?.Unhover(); onButton?.Unhover();
		}
		TrialSeen(shown);
		SaleSeen(shown);
		LyricsPreviewSeen(shown);
		if (opened || closed) WindowSeen?.Invoke(shown);
		tick?.Invoke();
		var animated = shown && mixer != null;
		((App)Application.Current).WatchPeaks(this, animated);
		// While hidden or without a mixer, the peaks stop being watched and the mixer is
		// quietened.
		if (!animated) mixer?.Quiet();
	}

	private void SeenIfShown()
	{
		// Catch up on a show that was missed. This happens only when the app reports the window
		// shown, this panel has not yet seen it, and no darkness is being forced.
		if (!wasShown && !PosedDark.HasValue && ((App)Application.Current).MiniShown) Seen(true);
	}

	/// <summary>
	/// Takes the last state message: settings, track, cover and tint, then rebuilds or refreshes.
	/// </summary>
	private async Task TakeState()
	{
		var message = App.State;
		// A message without settings keeps the current local copy, including any edits not yet
		// echoed back.
		if (message.Settings != null) s = Copy(message.Settings);
		if (TourSeen) tourClosedPending = false;
		var before = track;
		track = message.Track;
		// Decode only when the message brings artwork under a new key. When the key is the same,
		// the images already decoded are kept and no work is repeated.
		if (message.Artwork != null && (message.Track?.ArtworkKey ?? "") != artKey)
		{
			artKey = message.Track?.ArtworkKey ?? "";
			var decodingKey = artKey;
			try { var decoded = await Decode(message.Artwork); if (decodingKey != artKey) return; (art, wash) = decoded; }
			catch (Exception x) { Log.Warn("mini: cover not readable (" + x.GetType().Name + ")"); if (decodingKey != artKey) return; art = null; wash = null; }
		}
		else if (message.Track == null || (message.Track.ArtworkKey != artKey && message.Artwork == null && message.Track.ArtworkKey.Length == 0))
		{
			// Stopped, or a track without artwork: no cover.
			artKey = message.Track?.ArtworkKey ?? "";
			art = null; wash = null;
		}
		// The tint arrives packed as one uint with alpha in the top byte, then red, green and
		// blue. For example, 0x80FF2040 gives A=128, R=255, G=32, B=64, since each byte cast keeps
		// only the low eight bits. With no tint, a white at 0.85 is used instead.
		tint = message.Tint is uint routed ? Windows.UI.Color.FromArgb((byte)(routed >> 24), (byte)(routed >> 16), (byte)(routed >> 8), (byte)routed) : Look.White(0.85);
		// A theme change rebuilds the whole surface. Any other change only redraws through the
		// binds.
		if (s.MiniTheme != theme) Build();
		else
		{
			// Only a change of title, play state, cover or presence redraws the player.
			if (before?.Track.Title != track?.Track.Title || before?.Track.Playing != track?.Track.Playing || before?.ArtworkKey != track?.ArtworkKey
				|| before == null != (track == null)) TrackChanged();
			Refresh();
		}
		// Finish by restating visibility, so the clock, tick and notices follow the new track
		// state.
		Seen(((App)Application.Current).MiniShown);
	}

	/// <summary>
	/// This deep-copies the settings with a JSON round trip, so editing s never touches the object
	/// held in App.State. If deserializing gives null, it falls back to default settings.
	/// </summary>
	private static NeedleSettings Copy(NeedleSettings x) => JsonSerializer.Deserialize<NeedleSettings>(JsonSerializer.Serialize(x)) ?? new NeedleSettings();

	/// <summary>Two decodes of the cover: the 124px picture and a 16px one the wash is drawn from.</summary>
	private static async Task<(BitmapImage hero, BitmapImage thumb)> Decode(byte[] bytes)
	{
		async Task<BitmapImage> At(int side)
		{
			var random = new InMemoryRandomAccessStream(); var writer = new DataWriter(random);
			writer.WriteBytes(bytes); await writer.StoreAsync(); await writer.FlushAsync();
			var image = new BitmapImage { DecodePixelWidth = side, DecodePixelHeight = side, DecodePixelType = DecodePixelType.Logical };
			// Writing left the stream at its end, so it must be rewound before the image reads it.
			random.Seek(0);
			await image.SetSourceAsync(random);
			return image;
		}
		// Both decodes start before either is awaited, so the large and small pictures are decoded
		// at the same time.
		var heroTask = At(124); var thumbTask = At(16);
		var hero = await heroTask; var thumb = await thumbTask;
		return (hero, thumb);
	}

	/// <summary>Edit a setting, send it, and rebuild when the theme changed, else refresh.</summary>
	private void Change(Action<NeedleSettings> edit, bool refreshNow = true)
	{
		edit(s);
		((App)Application.Current).SendSettings(s);
		// An edit that switched the theme needs a full rebuild, because the binds were created
		// under the old look.
		if (s.MiniTheme != theme) Build();
		else if (refreshNow) Refresh();
	}

	/// <summary>The window's buttons, asked of the audio host.</summary>
	private void Command(string name, double? arg = null, string? text = null) => ((App)Application.Current).Send(new UiMessage { Type = "command", Name = name, Arg = arg, Text = text });

	/// <summary>Rerun every bind against the current state.</summary>
	private void Refresh()
	{
		// The list binds run before the rest of the binds.
		foreach (var redraw in listBinds) redraw();
		foreach (var redraw in binds) redraw();
	}

	private bool SystemDark()
	{
		if (PosedDark is bool posed) return posed;
		var background = uiSettings.GetColorValue(Windows.UI.ViewManagement.UIColorType.Background);
		// The background counts as dark when its channels sum to less than half of 765, the most
		// they can reach. Black (0) is dark, white (765) is light, and mid-gray 128,128,128 sums
		// to exactly 384, so it counts as light.
		return background.R + background.G + background.B < 384;
	}

	private void SystemColorsChanged(Windows.UI.ViewManagement.UISettings sender, object args)
	{
		// The colour-change event can arrive off the UI thread, so the check and any rebuild are
		// queued back onto the dispatcher.
		DispatcherQueue.TryEnqueue(() =>
		{
			// Only the album theme follows the system's darkness, and it rebuilds only when that
			// darkness actually flipped.
			if (theme == "album" && SystemDark() != look.Dark) Build();
		});
	}

	/// <summary>Show a page; before the surface is built, only remember it.</summary>
	internal void GoTo(Page target)
	{
		// Before the surface exists there is nothing to show, so the target is stored and used as
		// the starting page.
		if (scroller == null) { page = target; return; }
		if (page != target) ShowPage(target, false);
	}

	private List<Action> liveSheetBinds = [];
	private double vinylOut = double.NaN;

	// The live settings copy, kept across every message and every Change.
	private NeedleSettings s = new();
	private Look look = new(true);
	private string theme = "";
	private readonly List<Action> binds = [], listBinds = [];
	private readonly Grid root = new(), backdrop = new();
	private readonly TranslateTransform highlightAt = new();

	private readonly Dictionary<Page, (Grid, TextBlock)> items = [];
	private readonly List<Grid> sideRows = [];
	internal readonly Grid TitleBarRow = new() { VerticalAlignment = VerticalAlignment.Top, Height = 48, Margin = new(0, 0, 138, 0), IsHitTestVisible = false };
	private string artKey = "";
	private Windows.UI.Color tint = Look.White(0.85);

	private readonly Windows.UI.ViewManagement.UISettings uiSettings = new();
	private string query = "";

	private readonly Dictionary<Page, (Grid, TextBlock)> resultItems = [];

	private double rowHeight = 48, rowInset = 138;

	private readonly Dictionary<string, FrameworkElement> spots = [];

	private readonly Grid tourLayer = new();
	private int checkedStep = -1;

	private static TextBlock Spaced(string text, double size, int weight, double spacing, Windows.UI.Color color, HorizontalAlignment align = HorizontalAlignment.Left, Thickness margin = default)
		=> new()
		{
			Text = text, FontFamily = Kit.Inter, FontSize = size, FontWeight = Kit.W(weight),
			CharacterSpacing = (int)Math.Round(spacing / size * 1000),
			Foreground = Look.Brush(color), TextWrapping = TextWrapping.NoWrap, TextLineBounds = TextLineBounds.Full,
			HorizontalAlignment = align, VerticalAlignment = VerticalAlignment.Top, Margin = margin, IsTextScaleFactorEnabled = false,
		};

	private static string? SaverBlocked => App.State.ScreenSaverBlocked;

	private string? SaverFuse
	{
		get
		{
			JsonElement fuse = default;
			// A missing Other map, a missing key or a value that is not a string all give null.
			if (!(s.Other?.TryGetValue("screenSaverFuse", out fuse) ?? false) || fuse.ValueKind != JsonValueKind.String) return null;
			return fuse.GetString();
		}
	}

	private StackPanel ScreenSaverGroup()
	{
		bool On() => s.ScreenSaver;
		var toggle = new MacSwitch(look, On(), true);
		toggle.Toggled += on => Change(x => x.ScreenSaver = on);
		var row = Kit.Row(look, L("General.ScreenSaver"), L("General.ScreenSaverDetail"), "display", toggle, out var detail);
		binds.Add(() =>
		{
			toggle.Set(On(), true);
			detail.Text = SaverBlocked ?? L("General.ScreenSaverDetail");
		});
		var options = new StackPanel();
		options.Children.Add(Kit.Divider(look));
		options.Children.Add(StartAfterRow());
		options.Children.Add(Kit.Divider(look));
		options.Children.Add(SwitchRow(L("General.ScreenSaverPassword"), L("General.ScreenSaverPasswordDetail"), "lock.fill",
			() => s.ScreenSaverPassword, on => Change(x => x.ScreenSaverPassword = on), null, false, null));
		var group = Kit.Group(look, L("General.ScreenSaverGroup"), L("General.ScreenSaverCaption"), new UIElement[] { row, this.ShownWhen(options, On) });
		spots["generalScreenSaver"] = group;
		return group;
	}

	private Grid StartAfterRow()
	{
		var label = Kit.Text(MinutesText(ScreenSaverChoices.Effective(s.ScreenSaverMinutes)), 11.5, Kit.Regular, look.Label, false);
		var pill = PopUp(label);
		var row = Kit.Row(look, L("General.ScreenSaverAfter"), (string?)null, "timer", pill);
		Kit.Tap(pill, () =>
		{
			var current = ScreenSaverChoices.Effective(s.ScreenSaverMinutes);
			var menu = new MenuFlyout();
			foreach (var minutes in ScreenSaverChoices.Minutes)
			{
				var item = new ToggleMenuFlyoutItem { Text = MinutesText(minutes), IsChecked = minutes == current };
				item.Click += (_, _) =>
				{
					// Picking the value already in use does nothing, so no settings message or
					// refresh is sent.
					if (s.ScreenSaverMinutes != minutes) Change(x => x.ScreenSaverMinutes = minutes);
				};
				menu.Items.Add(item);
			}
			menu.Closed += (_, _) => MenuClosed?.Invoke();
			menu.ShowAt(pill);
		});
		binds.Add(() => label.Text = MinutesText(ScreenSaverChoices.Effective(s.ScreenSaverMinutes)));
		return row;
	}

	/// <summary>Home's top row: the trial banner or the over notice, collapsed otherwise.</summary>
	private Border TrialBannerSlot()
	{
		var slot = new Border { Visibility = Visibility.Collapsed };
		TrialBannerKind? shown = null;
		TextBlock? caption = null, countdown = null;
		binds.Add(() =>
		{
			// The licence picks the notice: the trial card while a trial runs, the over notice once
			// it has ended, and nothing for any other status.
			var onScreen = TrialBanner.Which(App.State.Licence, DateTimeOffset.UtcNow);
			slot.Visibility = onScreen == TrialBannerKind.None ? Visibility.Collapsed : Visibility.Visible;
			// The card is rebuilt only when the kind of notice changes. Other redraws just update
			// its visibility.
			if (onScreen == shown) return;
			UpdateLayout();
			shown = onScreen;
			slot.Child = onScreen switch
			{
				TrialBannerKind.Trial => TrialCard(out caption, out countdown),
				TrialBannerKind.Over => OverCard(),
				_ => null,
			};
		});
		trialTick = () =>
		{
			// The countdown stops itself once the slot is empty or the home card is gone, so no
			// timer keeps running for a page that is not there.
			if (slot.Child == null || homeCard == null)
			{
				trialClock?.Stop();
				return;
			}
			// Each tick schedules the next one for when the countdown shows its next value, rather
			// than at a fixed rate; with no known end there is nothing to count.
			if (countdown == null || TrialBanner.Left(App.State.Licence, DateTimeOffset.UtcNow) is not { } left) return;
			countdown.Text = TrialBanner.Countdown(left);
			Rearm(ref trialClock, TrialBanner.UntilNextTick(left), trialTick);
		};
		trialTick();
		return slot;
	}

	/// <summary>Sets a card's one-shot clock, made on first use, to run <paramref name="tick"/> after <paramref name="wait"/>.</summary>
	private void Rearm(ref DispatcherQueueTimer? clock, TimeSpan wait, Action tick)
	{
		if (clock is null) { clock = DispatcherQueue.CreateTimer(); clock.IsRepeating = false; clock.Tick += (_, _) => tick(); }
		clock.Stop(); clock.Interval = wait; clock.Start();
	}

	private void TrialSeen(bool shown)
	{
		if (shown && homeCard != null) trialTick?.Invoke();
		else trialClock?.Stop();
	}

	private Border TrialCard(out TextBlock caption, out TextBlock countdown)
	{
		var row = Columns();
		row.Children.Add(AccentTile("gift.fill", Look.Violet));
		var lines = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		caption = Kit.Text(L("Trial.EndsIn"), 11, Kit.Medium, look.Secondary);
		countdown = Kit.Text("", 16, Kit.Semibold, look.Label);
		Typography.SetNumeralAlignment(countdown, FontNumeralAlignment.Tabular); // tabular digits keep the countdown's width steady
		lines.Children.Add(caption); lines.Children.Add(countdown);
		Grid.SetColumn(lines, 1); row.Children.Add(lines);
		var buy = Pill(L("Trial.Buy"), Look.Violet, () => Command("buy"));
		Grid.SetColumn(buy, 2); row.Children.Add(buy);
		return Washed(Kit.Card(look, row, new(11), false), Look.Violet);
	}

	private Border OverCard()
	{
		var row = Columns();
		row.Children.Add(AccentTile("pause.circle.fill", Look.Red));
		var lines = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
		lines.Children.Add(Kit.Text(L("Code.Ended"), 13, Kit.Semibold, look.Label));
		lines.Children.Add(Kit.Text(L("Code.EndedDetail"), 11, Kit.Regular, look.Secondary, true));
		Grid.SetColumn(lines, 1); row.Children.Add(lines);
		var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
		actions.Children.Add(Pill(L("Code.Enter"), null, () => Command("open", null, "code")));
		actions.Children.Add(Pill(L("Trial.Buy"), Look.Violet, () => Command("buy")));
		Grid.SetColumn(actions, 2); row.Children.Add(actions);
		return Washed(Kit.Card(look, row, new(11), false), Look.Red);
	}

	/// <summary>Icon, the lines taking the free space, and the right-hand actions at their own width.</summary>
	private static Grid Columns()
	{
		var grid = new Grid { ColumnSpacing = 11 };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		return grid;
	}

	/// <summary>The 34px accent tile with a white symbol, centred against the lines.</summary>
	private static Border AccentTile(string sf, Windows.UI.Color accent)
		=> new()
		{
			Width = 34, Height = 34, CornerRadius = new CornerRadius(9),
			VerticalAlignment = VerticalAlignment.Center,
			Background = Look.Brush(accent),
			Child = Kit.Icon(sf, 15, Look.Brush(Look.White())),
		};

	/// <summary>A 26-tall rounded pill: white text on the accent, or the quiet gray without one.</summary>
	private Border Pill(string title, Windows.UI.Color? accent, Action action)
	{
		var text = Kit.Text(title, 11.5, Kit.Semibold, accent != null ? Look.Brush(Look.White()) : look.Label);
		text.VerticalAlignment = VerticalAlignment.Center;
		var pill = new Border
		{
			Height = 26, Padding = new(12, 0, 12, 0),
			Background = accent != null ? Look.Brush(accent.Value) : look.PrimaryBrush(look.Dark ? 0.14 : 0.07),
			CornerRadius = new CornerRadius(13),
			BorderBrush = accent != null ? null : look.PrimaryBrush(look.Dark ? 0.08 : 0.1),
			BorderThickness = new(accent != null ? 0 : 0.5),
			VerticalAlignment = VerticalAlignment.Center,
			Child = text,
		};
		return Kit.Tap(pill, action);
	}

	/// <summary>The notices' own accent wash, left to right: 26% to 5% in the dark look,
	/// 16% to 3% in the light one.</summary>
	private Border Washed(Border card, Windows.UI.Color accent)
	{
		// The wash is painted onto the first child of the card's grid.
		var row = (card.Child as Grid)!.Children[0] as Border;
		// These are the alpha values of the wash's two ends. In the dark look, 255 × 0.26 rounds
		// to 66 and 255 × 0.05 to 13. In the light look, they are 41 and 8.
		var a = look.Dark ? 0.26 : 0.16; var b = look.Dark ? 0.05 : 0.03;
		var wash = new LinearGradientBrush { StartPoint = new(0, 0.5), EndPoint = new(1, 0.5) };
		wash.GradientStops.Add(new() { Color = Windows.UI.Color.FromArgb((byte)Math.Round(255 * a), accent.R, accent.G, accent.B), Offset = 0 });
		wash.GradientStops.Add(new() { Color = Windows.UI.Color.FromArgb((byte)Math.Round(255 * b), accent.R, accent.G, accent.B), Offset = 1 });
		row!.Background = wash;
		return card;
	}

	/// <summary>The mini's own strings, filed under "Mini.".</summary>
	private static string L(string key) => Needle.Localization.Strings.Get("Mini." + key);
}
