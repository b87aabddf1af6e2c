/*
 * Builds a grid of selectable clock-face previews, one tile per entry in LockClockFonts.All. Each
 * tile draws the current time in its typeface, or, for the weekday face, the day as vector
 * outlines. A tap, Enter, Space, an arrow key or a screen-reader select all go through Pick, which
 * calls Set to repaint the tiles and then raises Changed only when the index moved. Set lights one
 * tile and dims the rest through each tile's Show, which also updates the tab order and the tile's
 * automation state. Step works out arrow movement from the tile's index alone.
 */
namespace Needle.Ui.Mini;

using System;
using System.Collections.Generic;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;

using Needle.Desktop;
using Needle.Lock;

/// <summary>The 3-column font grid: the first six tiles fill two rows of three, each later tile takes a full-width row.</summary>
public sealed class ClockFaceTiles : Grid
{
	readonly Look look;
	/// <summary>
	/// Tiles are kept in index order, so tiles[i].Index == i; Pick and Step rely on this for bounds
	/// checks and lookup.
	/// </summary>
	readonly List<Tile> tiles = [];
	const double Gap = 8;
	const double TileHeight = 64;
	const double Corner = 12;
	/// <summary>
	/// Seconds for the colour fade when a pick is animated; Set passes 0 instead so the colours
	/// snap.
	/// </summary>
	const double Ease = 0.18;
	const double TimeSize = 24;
	/// <summary>
	/// Cap height in pixels of the weekday outlines; DayWord multiplies every unit coordinate by
	/// it.
	/// </summary>
	const double DayCap = 15;

	public event Action<int>? Changed;

	/// <summary>
	/// Starts at -1 so the constructor's Set call does not hit the early return for a real index
	/// and paints every tile. A picked value of -1 there returns at once and leaves all brushes
	/// transparent.
	/// </summary>
	public int Picked { get; private set; } = -1;

	public ClockFaceTiles(Look look, int picked, string time, string day)
	{
		this.look = look;
		RowSpacing = Gap;
		ColumnSpacing = Gap;
		for (var c = 0; c < 3; c++) ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		var fonts = LockClockFonts.All;
		// (n + 2) / 3 is n / 3 rounded up, which matches the row index i / 3 given to each tile: 7
		// fonts make 3 rows.
		for (var r = 0; r < (fonts.Length + 2) / 3; r++) RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		for (var i = 0; i < fonts.Length; i++)
		{
			var tile = new Tile(this, i, fonts[i], time, day, fonts.Length);
			Grid.SetRow(tile, i / 3);
			// Indices below six take column i % 3; later ones start at column 0 and span all three
			// columns.
			Grid.SetColumn(tile, i < 6 ? i % 3 : 0);
			if (i >= 6) Grid.SetColumnSpan(tile, 3);
			Children.Add(tile);
			tiles.Add(tile);
		}
		Set(picked, false);
	}

	/// <summary>Lights the tile at this index and dims the rest.</summary>
	public void Set(int picked, bool animate = true)
	{
		// Repeating the current index does nothing, so no fade restarts. Set raises no Changed
		// event; only Pick does.
		if (picked == Picked) return;
		Picked = picked;
		foreach (var tile in tiles) tile.Show(tile.Index == picked, animate ? Ease : 0);
	}

	/// <summary>Picks the tile at this index. The focus boolean is false on a pointer
	/// tap and true on a key press; only the latter moves the keyboard focus.</summary>
	void Pick(int index, bool focus)
	{
		// Out-of-range indices are ignored, which also guards the tiles[index] lookup below.
		if (index < 0 || index >= tiles.Count) return;
		if (index != Picked) { Set(index); Changed?.Invoke(index); }
		// Focus follows a key press so the newly lit tile, now the tab stop, keeps the keyboard. A
		// tap leaves focus where it was, in line with AllowFocusOnInteraction being false.
		if (focus) tiles[index].Focus(FocusState.Keyboard);
	}

	/// <summary>
	/// Left and Right walk the index order, clamped to the ends. Up from index 6 or more goes to 4;
	/// from 3..5 it goes to i - 3; on the first row i % 3 equals i, so the index stays. Down from
	/// the first row goes to i + 3, and from anywhere else to 6 clamped to the last tile: with five
	/// tiles, Down from 4 gives 4.
	/// </summary>
	int Step(int i, Windows.System.VirtualKey key) => key switch
	{
		Windows.System.VirtualKey.Left => Math.Max(0, i - 1),
		Windows.System.VirtualKey.Right => Math.Min(tiles.Count - 1, i + 1),
		Windows.System.VirtualKey.Up => i >= 6 ? 4 : Math.Max(i % 3, i - 3),
		Windows.System.VirtualKey.Down => i < 3 ? i + 3 : Math.Min(tiles.Count - 1, 6),
		_ => i,
	};

	/// <summary>The family a face design renders in. Weight belongs to the face, not
	/// the name: <see cref="Needle.Lock.LockTypeface"/> supplies it per tile.</summary>
	static FontFamily Family(string design) => design switch
	{
		"Rounded" => new FontFamily("ms-appx:///Assets/Fonts/Nunito.ttf#Nunito"),
		"Serif" => new FontFamily("ms-appx:///Assets/Fonts/SourceSerif4.ttf#Source Serif 4"),
		"Monospaced" => new FontFamily("ms-appx:///Assets/Fonts/JetBrainsMono.ttf#JetBrains Mono"),
		"Compressed" => new FontFamily("ms-appx:///Assets/Fonts/InterTight.ttf#Inter Tight"),
		_ => Kit.Inter,
	};

	/// <summary>A locale's weekday as vector art at cap height, the same letterforms the
	/// face draws on the wall.</summary>
	static Path DayWord(string day, double cap, Brush ink)
	{
		// With Nonzero filling, an inner outline leaves a hole only when it winds opposite to its
		// outer outline.
		var figures = new PathGeometry { FillRule = FillRule.Nonzero };
		var width = 0.0;
		// Lay yields each glyph's pen position and advance in units of cap height; the lambda
		// returns 0.86 whatever its argument.
		foreach (var (_, glyph, x, advance) in ClockFace.Mond.Lay(day, _ => 0.86))
		{
			// Width is the furthest right edge, counted even for entries with no outline. With cap
			// 15, x 0.5 and advance 0.6 it reaches 16.5, which becomes 17 below.
			width = Math.Max(width, (x + advance) * cap);
			if (glyph is null) continue;
			foreach (var outline in glyph.Outline)
			{
				// Each outline is a closed polygon. The glyph's x offset is added before scaling,
				// so all outlines share one coordinate space.
				var figure = new PathFigure { StartPoint = new((x + outline[0].X) * cap, outline[0].Y * cap), IsClosed = true, IsFilled = true };
				var lines = new PolyLineSegment();
				for (var i = 1; i < outline.Length; i++) lines.Points.Add(new((x + outline[i].X) * cap, outline[i].Y * cap));
				figure.Segments.Add(lines);
				figures.Figures.Add(figure);
			}
		}
		// Stretch.None keeps the geometry at its computed pixel size, and the explicit Width and
		// Height give layout a box to centre.
		return new Path
		{
			Data = figures, Fill = ink,
			Width = Math.Ceiling(width), Height = cap,
			Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
		};
	}

	/// <summary>One selectable face: a live rendering of the time or weekday in its font over its name.</summary>
	sealed class Tile : ContentControl
	{
		readonly ClockFaceTiles owner;
		readonly Border face;
		readonly TextBlock name;
		/// <summary>
		/// These brushes are created once and handed to the visuals, so Show recolours a tile by
		/// easing these same instances.
		/// </summary>
		readonly SolidColorBrush fill = new(Colors.Transparent);
		readonly SolidColorBrush edge = new(Colors.Transparent);
		readonly SolidColorBrush ink = new(Colors.Transparent);
		readonly SolidColorBrush nameInk = new(Colors.Transparent);
		public readonly int Index;
		/// <summary>
		/// Mirrors the last Show call; the automation peer reports it as IsSelected.
		/// </summary>
		public bool Lit { get; private set; }

		public Tile(ClockFaceTiles owner, int index, LockClockFont font, string time, string day, int count)
		{
			this.owner = owner;
			Index = index;
			Height = TileHeight;
			HorizontalAlignment = HorizontalAlignment.Stretch;
			HorizontalContentAlignment = HorizontalAlignment.Stretch;
			VerticalContentAlignment = VerticalAlignment.Stretch;
			CornerRadius = new(Corner);
			UseSystemFocusVisuals = true;
			// Tiles never take focus from a pointer and start outside the tab order until Show
			// runs.
			AllowFocusOnInteraction = false;
			IsTabStop = false;
			// The weekday face prints the day in vector letterforms at cap height;
			// the others show the time in their own typeface.
			FrameworkElement figure;
			if (LockClockFonts.Weekday(font)) figure = DayWord(day, DayCap, ink);
			else
			{
				var typeface = LockClockFonts.Face(font);
				figure = new TextBlock
				{
					Text = time, FontFamily = Family(typeface.Design), FontWeight = Kit.W(typeface.Weight),
					FontSize = TimeSize * typeface.SizeFactor, Foreground = ink, TextLineBounds = TextLineBounds.Tight,
					HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
				};
			}
			var title = LockClockFonts.Title(font);
			var heading = Needle.Localization.Strings.Get("Lock.Font." + title);
			name = Kit.Text(heading, 10.5, Kit.Medium, nameInk, false);
			name.HorizontalAlignment = HorizontalAlignment.Center;
			var body = new Grid { RowSpacing = 4, VerticalAlignment = VerticalAlignment.Center };
			// The fixed 30-pixel first row gives the figure the same height whether it holds text
			// or the day outline, so the names line up across tiles.
			body.RowDefinitions.Add(new RowDefinition { Height = new(30) });
			body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			body.Children.Add(figure);
			Grid.SetRow(name, 1);
			body.Children.Add(name);
			face = new Border { CornerRadius = new(Corner), Background = fill, BorderBrush = edge, Child = body };
			Content = face;
			Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(this, heading);
			// The position is 1-based, hence index + 1; together with the set size, a screen
			// reader can announce, for example, item 2 of 7.
			Microsoft.UI.Xaml.Automation.AutomationProperties.SetPositionInSet(this, index + 1);
			Microsoft.UI.Xaml.Automation.AutomationProperties.SetSizeOfSet(this, count);
			Kit.Tap(face, () => owner.Pick(Index, false));
			KeyDown += Keys;
		}

		void Keys(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
		{
			// Marking the key handled stops it from reaching parent handlers.
			if (e.Key is Windows.System.VirtualKey.Enter or Windows.System.VirtualKey.Space)
			{
				e.Handled = true;
				owner.Pick(Index, true);
				return;
			}
			// Only arrow keys are consumed; any other key keeps bubbling.
			if (e.Key is not (Windows.System.VirtualKey.Left or Windows.System.VirtualKey.Right or Windows.System.VirtualKey.Up or Windows.System.VirtualKey.Down)) return;
			e.Handled = true;
			// At an edge, Step returns this same index; Pick then raises nothing but still
			// refocuses the tile.
			owner.Pick(owner.Step(Index, e.Key), true);
		}

		public void Show(bool lit, double seconds)
		{
			Lit = lit;
			// Only the lit tile stays a tab stop, so Tab enters the group at the current choice.
			IsTabStop = lit;
			var look = owner.look;
			var dark = look.Dark;
			// Each Set re-eases every tile, and seconds 0 makes the colours snap; the colours
			// depend on both the lit state and the theme's Dark flag.
			Kit.EaseColor(fill, lit ? dark ? Look.White(0.16) : Look.White(0.95) : dark ? Look.White(0.04) : Look.Black(0.03), seconds);
			Kit.EaseColor(edge, lit ? dark ? Look.White(0.42) : Look.Black(0.28) : dark ? Look.White(0.10) : Look.Black(0.08), seconds);
			Kit.EaseColor(ink, look.Primary(lit ? 1 : 0.7), seconds);
			Kit.EaseColor(nameInk, look.Primary(lit ? 0.95 : 0.6), seconds);
			face.BorderThickness = new(lit ? 1 : 0.5);
			name.FontWeight = lit ? Kit.Semibold : Kit.Medium;
			// A tile is not a button: a screen reader should hear these as the mutually
			// exclusive choice that they are.
			if (Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer.FromElement(this) is Peer peer)
				peer.RaisePropertyChangedEvent(Microsoft.UI.Xaml.Automation.SelectionItemPatternIdentifiers.IsSelectedProperty, !lit, lit);
		}

		protected override Microsoft.UI.Xaml.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new Peer(this);

		sealed class Peer(Tile owner) : Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer(owner), Microsoft.UI.Xaml.Automation.Provider.ISelectionItemProvider
		{
			protected override Microsoft.UI.Xaml.Automation.Peers.AutomationControlType GetAutomationControlTypeCore() =>
				Microsoft.UI.Xaml.Automation.Peers.AutomationControlType.RadioButton;
			protected override string GetClassNameCore() => nameof(RadioButton);
			protected override object? GetPatternCore(Microsoft.UI.Xaml.Automation.Peers.PatternInterface pattern) =>
				pattern == Microsoft.UI.Xaml.Automation.Peers.PatternInterface.SelectionItem ? this : base.GetPatternCore(pattern);

			bool Microsoft.UI.Xaml.Automation.Provider.ISelectionItemProvider.IsSelected => owner.Lit;
			Microsoft.UI.Xaml.Automation.Provider.IRawElementProviderSimple? Microsoft.UI.Xaml.Automation.Provider.ISelectionItemProvider.SelectionContainer => null;
			/// <summary>
			/// Select and AddToSelection both pick without moving focus. RemoveFromSelection does
			/// nothing, so a client cannot clear the choice.
			/// </summary>
			void Microsoft.UI.Xaml.Automation.Provider.ISelectionItemProvider.AddToSelection() => owner.owner.Pick(owner.Index, false);
			void Microsoft.UI.Xaml.Automation.Provider.ISelectionItemProvider.RemoveFromSelection() { }
			void Microsoft.UI.Xaml.Automation.Provider.ISelectionItemProvider.Select() => owner.owner.Pick(owner.Index, false);
		}
	}
}
