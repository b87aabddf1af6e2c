using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.System;
using Needle.Imaging;
using Needle.Localization;
using Needle.Ui.Gallery;
using Image = Microsoft.UI.Xaml.Controls.Image;

namespace Needle.Ui.Mini;

/// <summary>
/// A segmented choice, drawn as one tile per choice: a symbol, a label and a lit pill with a glow
/// behind the picked one. Several rows when the width is too narrow for one.
/// </summary>
public sealed class StyleTiles : Panel
{
	/// <summary>A tile's parts: the square's side, its corner radius, the space under it, and the gaps between tiles and rows.</summary>
	private const double Side = 40;
	private const double Corner = 11;
	private const double Under = 5;
	private const double Gap = 8;
	private const double RowGap = 12;

	private readonly List<Tile> tiles = [];
	private readonly Look look;
	private readonly Brush litFill;
	private readonly Windows.UI.Color accent;
	private readonly double[] widths;
	private double tall;
	private int columns = 1;

	public int Picked { get; private set; } = -1;

	private const double Ease = 0.15;

	/// <summary>A picked tile's glow: its blur radius and its opacity.</summary>
	private const double GlowRadius = 5, GlowOpacity = .4;

	private const double GlowDrop = 2;

	public StyleTiles(Look look, Brush litFill, Windows.UI.Color accent, IReadOnlyList<Choice> choices, int picked, string? lockedPickedWords = null)
	{
		this.look = look;
		this.litFill = litFill;
		this.accent = accent;
		LockedPickedWords = lockedPickedWords;
		widths = new double[choices.Count];
		for (var i = 0; i < choices.Count; i++)
		{
			var tile = new Tile(this, i, choices[i], choices.Count);
			tiles.Add(tile);
			Children.Add(tile);
		}
		Set(picked, animate: false);
	}

	public event Action<int>? LockedPicked;

	public string? LockedPickedWords { get; }

	public event Action<int>? Changed;

	/// <summary>The glow's picture, made once from the accent.</summary>
	private WriteableBitmap? glowPicture;

	private const double PadlockSide = 16, PadlockOut = 4;

	public void Set(int picked, bool animate = true)
	{
		// A repeated index does nothing. A picked of -1 at construction also returns here, which
		// leaves every tile unlit.
		if (picked == Picked) return;
		Picked = picked;
		foreach (var tile in tiles) tile.Show(tile.Index == picked, animate ? Ease : 0);
	}

	/// <summary>Reads every tile's lock state again, for when that state changes without the tiles being rebuilt.</summary>
	public void Refresh()
	{
		foreach (var tile in tiles) tile.ShowLock();
	}

	private void Pick(int index, bool focus, bool open = true)
	{
		if (index < 0 || index >= tiles.Count) return;
		// A locked tile is never picked. It only raises LockedPicked when open is true, so moving
		// onto it with the arrows does not raise it.
		if (tiles[index].IsLocked)
		{
			if (open) LockedPicked?.Invoke(index);
			if (focus) tiles[index].FocusHere();
			return;
		}
		// Changed is raised only when the pick really moves.
		if (index != Picked)
		{
			Set(index);
			Changed?.Invoke(index);
		}
		if (focus) tiles[index].FocusHere();
	}

	/// <summary>One arrow's move: left and right along the row, up and down by a column; stays at the end.</summary>
	private int Step(int i, VirtualKey key) => key switch
	{
		VirtualKey.Left => Math.Max(0, i - 1),
		VirtualKey.Right => Math.Min(tiles.Count - 1, i + 1),
		VirtualKey.Up => i - columns >= 0 ? i - columns : i,
		VirtualKey.Down => i + columns < tiles.Count ? i + columns : (i / columns) < (tiles.Count - 1) / columns ? tiles.Count - 1 : i,
		_ => i,
	};

	/// <summary>The number of columns at which the measured tiles fit in the width.</summary>
	private int Columns(double width)
	{
		var count = tiles.Count;
		if (count == 0 || double.IsInfinity(width)) return Math.Max(1, count);
		for (var cols = 1; cols < count; cols++)
		{
			var rows = (count + cols - 1) / cols;
			if (Need(rows) * rows <= width) return rows;
		}
		return 1;
	}

	private double Need(int cols)
	{
		// The pitch is never under 48, even for tiles with narrow labels.
		var need = 48d;
		for (var j = 0; j < widths.Length; j++)
		{
			need = Math.Max(need, widths[j]);
			// Two neighbours in the same row need half of each width plus a Gap, so widths of 60
			// and 80 need (60 + 80) / 2 + 8 = 78. The last tile of a row is not paired with the
			// first tile of the next row.
			if (j % cols != cols - 1 && j + 1 < widths.Length)
				need = Math.Max(need, (widths[j] + widths[j + 1]) / 2 + Gap);
		}
		return need;
	}

	private int Rows(int cols) => (tiles.Count + cols - 1) / cols;

	protected override Size MeasureOverride(Size available)
	{
		tall = 0;
		for (var j = 0; j < tiles.Count; j++)
		{
			// Each tile is first measured without limits to find its natural width and height. The
			// widths feed Need and Columns.
			tiles[j].Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			widths[j] = tiles[j].DesiredSize.Width;
			tall = Math.Max(tall, tiles[j].DesiredSize.Height);
		}
		var cols = Columns(available.Width);
		var rows = Rows(cols);
		// the whole width when finite, split evenly between the columns
		var whole = double.IsInfinity(available.Width) ? cols * Need(cols) : available.Width;
		// A second measure fits each tile to its cell: the width shared out between the columns,
		// and the tallest tile's height.
		foreach (var tile in tiles) tile.Measure(new Size(whole / cols, tall));
		// For example, 2 rows of tiles 70 tall give 2 * 70 + 12 = 152.
		return new Size(whole, rows * tall + Math.Max(0, rows - 1) * RowGap);
	}

	protected override Size ArrangeOverride(Size final)
	{
		// The column count is kept because Step uses it to move up and down.
		columns = Columns(final.Width);
		var tile = final.Width / columns;
		for (var j = 0; j < tiles.Count; j++)
		{
			var c = j % columns;
			var r = j / columns;
			tiles[j].Arrange(new Rect(c * tile, r * (tall + RowGap), tile, tall));
		}
		return final;
	}

	/// <summary>
	/// A tile's glow: the tile's rounded square in the accent colour at 40%, blurred and set
	/// a little below the tile.
	/// </summary>
	private Canvas Glow()
	{
		// The picture is padded on every side by the blur's reach so the blur is not cut off at
		// its edges: ceil(5 + 2.5) = 8, so a 40-wide square gives a 56 by 56 picture.
		var radius = Math.Ceiling(GlowRadius + GlowRadius / 2);
		var pixels = (int)Math.Ceiling(Side + 2 * radius);
		var picture = glowPicture;
		if (picture is null)
		{
			var c = accent;
			var bytes = new byte[pixels * pixels * 4];
			var opacity = GlowOpacity * c.A / 255.0;
			for (var y = 0; y < pixels; y++)
			{
				for (var x = 0; x < pixels; x++)
				{
					// Pixel centres sit at x + .5, so the square covers 0 to Side, measured from
					// the padding.
					var dx = x + .5 - radius;
					var dy = y + .5 - radius;
					// Clamping to the inner square gives the nearest point inside the rounded
					// corners, so only pixels within Corner of that point are filled.
					var nx = Math.Clamp(dx, Corner, Side - Corner);
					var ny = Math.Clamp(dy, Corner, Side - Corner);
					if (dx < 0 || dy < 0 || dx > Side || dy > Side || (dx - nx) * (dx - nx) + (dy - ny) * (dy - ny) > Corner * Corner) continue;
					var i = (y * pixels + x) * 4;
					// The bytes are in B, G, R, A order, with each colour multiplied by the
					// opacity (premultiplied), and the accent's own alpha is folded in.
					bytes[i] = (byte)Math.Round(c.B * opacity);
					bytes[i + 1] = (byte)Math.Round(c.G * opacity);
					bytes[i + 2] = (byte)Math.Round(c.R * opacity);
					bytes[i + 3] = (byte)Math.Round(255 * opacity);
				}
			}
			// The blurred picture is built on the first call and kept, so every tile after the
			// first reuses it.
			picture = glowPicture = Pictures.Bitmap(SoftImage.Blur(new Pixels(pixels, pixels, bytes), GlowRadius / 2));
		}
		var image = new Image { Source = picture, Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill, Width = pixels, Height = pixels };
		// Shifting by -radius lines the picture's square up with the tile, and GlowDrop moves it 2
		// down.
		Canvas.SetLeft(image, -radius);
		Canvas.SetTop(image, -radius + GlowDrop);
		return new() { Width = Side, Height = Side, IsHitTestVisible = false, Children = { image } };
	}

	/// <summary>One choice's words, its symbol (made from the brush that paints it, so the lit and the unlit ease together) and, when it can be locked, whether it is locked now.</summary>
	public readonly record struct Choice(string Label, Func<Brush, FrameworkElement> Symbol, Func<bool>? Locked = null);

	/// <summary>
	/// A tile: the symbol on its rounded square, the lit pill and glow when picked, the padlock when locked, and the label below.
	/// </summary>
	private sealed class Tile : ContentControl
	{
		/// <summary>
		/// Each tile is a radio button to the automation layer, with the selection item pattern.
		/// </summary>
		private sealed class Peer(Tile owner) : FrameworkElementAutomationPeer(owner), ISelectionItemProvider
		{
			protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.RadioButton;
			protected override string GetClassNameCore() => "RadioButton";
			protected override object GetPatternCore(PatternInterface pattern) => pattern == PatternInterface.SelectionItem ? this : base.GetPatternCore(pattern);

			public bool IsSelected => owner.Lit;
			/// <summary>
			/// A null container means no selection container is reported for the tiles.
			/// </summary>
			public IRawElementProviderSimple? SelectionContainer => null;

			public void AddToSelection() => owner.owner.Pick(owner.Index, focus: false);
			public void RemoveFromSelection() { } // a radio button does not unselect the one you pick
			public void Select() => owner.owner.Pick(owner.Index, focus: false);
		}

		private readonly StyleTiles owner;
		public readonly int Index;
		private readonly Border lit;
		private readonly Canvas glow;
		private readonly Canvas padlockShown;
		private readonly TextBlock name;
		private readonly Choice choice;
		private string? lockWords;
		private bool lockWordsSet;
		private readonly SolidColorBrush ink = new(Microsoft.UI.Colors.Transparent), nameInk = new(Microsoft.UI.Colors.Transparent);
		public bool Lit { get; private set; }
		private Storyboard? fading;

		public Tile(StyleTiles owner, int index, Choice choice, int count)
		{
			this.owner = owner;
			this.choice = choice;
			Index = index;
			HorizontalContentAlignment = HorizontalAlignment.Stretch;
			VerticalContentAlignment = VerticalAlignment.Stretch;
			UseSystemFocusVisuals = true;
			// A tap does not take focus. IsTabStop stays false until the tile is picked, so Tab
			// lands only on the picked tile.
			AllowFocusOnInteraction = false;
			IsTabStop = false;
			var look = owner.look;
			glow = owner.Glow();
			glow.Opacity = 0;
			lit = new()
			{
				Width = StyleTiles.Side, Height = StyleTiles.Side,
				CornerRadius = new(StyleTiles.Corner),
				Background = owner.litFill,
				Opacity = 0,
			};
			// the padlock: the glyph on a dark plate, overhanging the tile's top right corner
			var padlock = new Border
			{
				Width = StyleTiles.PadlockSide, Height = StyleTiles.PadlockSide, CornerRadius = new(8),
				Background = new SolidColorBrush(Look.Rgba(0, 0, 0, .6)),
				BorderBrush = look.PrimaryBrush(.25), BorderThickness = new(.5),
				Child = Kit.Icon("lock.fill", 8, new SolidColorBrush(Look.White(.95))),
			};
			// This puts the plate at 28, -4, so it hangs 4 outside the square's top right corner.
			Canvas.SetLeft(padlock, StyleTiles.Side - StyleTiles.PadlockSide + StyleTiles.PadlockOut);
			Canvas.SetTop(padlock, -StyleTiles.PadlockOut);
			var padlockShown = new Canvas
			{
				Width = StyleTiles.Side, Height = StyleTiles.Side, IsHitTestVisible = false, Visibility = Visibility.Collapsed,
				Children = { padlock },
			};
			var scene = new Grid
			{
				Width = StyleTiles.Side, Height = StyleTiles.Side, HorizontalAlignment = HorizontalAlignment.Center,
				Children =
				{
					// behind the pill, not over it: the pill is under the symbol
					glow,
					new Border { CornerRadius = new(StyleTiles.Corner), Background = look.PrimaryBrush(.07) },
					lit,
					choice.Symbol(ink),
					padlockShown,
				},
			};
			this.padlockShown = padlockShown;
			this.name = Kit.Text(choice.Label, 11, Kit.Regular, nameInk, wrap: false);
			name.HorizontalAlignment = HorizontalAlignment.Center;
			var nameBold = Kit.Text(choice.Label, 11, Kit.Semibold, nameInk, wrap: false);
			// an invisible bold copy holds the width, so the label does not move when its weight changes
			nameBold.Opacity = 0;
			nameBold.HorizontalAlignment = HorizontalAlignment.Center;
			var nameRow = new Grid { Children = { nameBold, name } };
			var column = new StackPanel
			{
				Spacing = StyleTiles.Under,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Top,
				Children = { scene, nameRow },
			};
			var content = new Grid { Children = { column } };
			Content = content;
			AutomationProperties.SetName(this, choice.Label);
			AutomationProperties.SetPositionInSet(this, index + 1);
			AutomationProperties.SetSizeOfSet(this, count);
			Kit.Tap(content, () => owner.Pick(Index, focus: false));
			KeyDown += Keys;
			// the tab stop stays only on the picked tile once the focus leaves
			LostFocus += (_, _) => IsTabStop = Lit;
			ShowLock();
		}

		/// <summary>Whether the segment is locked now.</summary>
		public bool IsLocked => choice.Locked?.Invoke() ?? false;

		/// <summary>The padlock while the tile is locked, with a tooltip and an automation name that say why.</summary>
		public void ShowLock()
		{
			var locked = IsLocked;
			padlockShown.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
			// A locked, picked tile uses LockedPickedWords when they are given. Any other locked
			// tile uses the shared locked string.
			var words = locked ? (Lit ? owner.LockedPickedWords : null) ?? Strings.Get("Mini.Live.Locked") : null;
			// lockWordsSet makes the first call always write, even when the words are null.
			if (lockWordsSet && words == lockWords) return;
			lockWordsSet = true;
			lockWords = words;
			ToolTipService.SetToolTip(this, words);
			AutomationProperties.SetName(this, words is null ? choice.Label : $"{choice.Label}, {words}");
		}

		/// <summary>Enter and Space pick the tile; the arrows move to a neighbour and pick it.</summary>
		private void Keys(object? sender, KeyRoutedEventArgs e)
		{
			if (e.Key is VirtualKey.Enter or VirtualKey.Space) { e.Handled = true; owner.Pick(Index, focus: true); }
			else if (e.Key is VirtualKey.Left or VirtualKey.Right or VirtualKey.Up or VirtualKey.Down) { e.Handled = true; owner.Pick(owner.Step(Index, e.Key), focus: true, open: false); }
		}

		/// <summary>Puts the tab stop back on this tile and moves the keyboard focus here.</summary>
		public void FocusHere()
		{
			IsTabStop = true;
			Focus(FocusState.Keyboard);
		}

		/// <summary>
		/// Shows the tile picked or not: the symbol's and label's colours, the pill and glow, and the label's weight.
		/// </summary>
		public void Show(bool on, double seconds)
		{
			Lit = on;
			// A tile that has the focus keeps its tab stop even when it is unpicked, so the focus
			// is not stranded.
			IsTabStop = on || FocusState != FocusState.Unfocused;
			var look = owner.look;
			Kit.EaseColor(ink, on ? Microsoft.UI.Colors.White : look.Primary(.8), seconds);
			Kit.EaseColor(nameInk, on ? look.Dark ? Look.White(1) : Look.Black(.85) : look.Dark ? Look.White(.55) : Look.Black(0.5), seconds);
			FadeLit(on ? 1 : 0, seconds);
			name.FontWeight = on ? Kit.Semibold : Kit.Regular;
			ShowLock();
			// The old and new values reported here are the opposite of each other, since Show runs
			// only when the pick changes.
			if (FrameworkElementAutomationPeer.FromElement(this) is Peer peer) peer.RaisePropertyChangedEvent(SelectionItemPatternIdentifiers.IsSelectedProperty, !on, on);
		}

		/// <summary>Fades the pill and the glow together to the given opacity in one storyboard.</summary>
		private void FadeLit(double to, double seconds)
		{
			// The current opacity is read before Stop, so a fade that is cut short starts again
			// from where it was.
			var from = lit.Opacity;
			fading?.Stop();
			fading = null;
			if (seconds <= 0 || Math.Abs(from - to) < .001) { lit.Opacity = glow.Opacity = to; return; }
			// The start is set by hand because a stopped storyboard puts the value back to its
			// base.
			lit.Opacity = glow.Opacity = from;
			var story = new Storyboard();
			foreach (var layer in new UIElement[] { lit, glow })
			{
				var animation = new DoubleAnimation { From = from, To = to, Duration = TimeSpan.FromSeconds(seconds), EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
				Storyboard.SetTarget(animation, layer);
				Storyboard.SetTargetProperty(animation, nameof(UIElement.Opacity));
				story.Children.Add(animation);
			}
			// completion must not overwrite a later fade
			story.Completed += (_, _) =>
			{
				if (fading != story) return;
				lit.Opacity = glow.Opacity = to;
				// Both opacities are written first, so stopping the storyboard keeps the end value
				// and lets it go.
				story.Stop();
				fading = null;
			};
			fading = story;
			story.Begin();
		}

		protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);
	}
}
