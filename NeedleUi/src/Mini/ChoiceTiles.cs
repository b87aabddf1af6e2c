using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Needle.Localization;
using Windows.System;

namespace Needle.Ui.Mini;

/// <summary>
/// Pick one: rounded tiles sharing the row's width, the chosen one marked by an accent ring and
/// (with pictures) a tick. Tab stops at the current pick only — arrows move the pick and fire —
/// so a group is one stop.
/// </summary>
sealed class ChoiceTiles : Grid
{
  public sealed record Choice(string Label, string? Hint, Func<Brush, FrameworkElement>? Picture = null, Func<bool>? Locked = null);

  readonly Look look;
  readonly List<Tile> tiles = [];
  const double Gap = 8, PictureHeight = 62, WordHeight = 44, Corner = 12, Ease = .18;

  public int Picked { get; private set; }
  public event Action<int>? Changed;
  /// <summary>A pick of a locked tile; the pick itself stays where it was.</summary>
  public event Action<int>? LockedPicked;

  public ChoiceTiles(Look look, int picked, params Choice[] choices)
  {
    this.look = look;
    ColumnSpacing = Gap;

    // If any choice brings a picture, every tile gets the picture height; a row of words alone
    // keeps the word height.
    var imaged = choices.Any(c => c.Picture is not null);

    for (var i = 0; i < choices.Length; i++)
    {
      ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
      // Every tile shares one height, so a row with any picture stays aligned even where some
      // choices have none.
      var tile = new Tile(this, i, choices[i], choices.Length, height: imaged ? PictureHeight : WordHeight);
      Grid.SetColumn(tile, i);
      Children.Add(tile);
      tiles.Add(tile);
    }
    // Picked starts at -1 so the following Set never matches the early return, even for a
    // requested pick of 0; every tile is drawn once with no animation.
    Picked = -1;
    Set(picked, animate: false);
  }

  /// <summary>Programmatic picks (a restored value) show without firing Changed.</summary>
  public void Set(int picked, bool animate = true)
  {
    // Re-setting the current pick does nothing, so no tile re-animates and no screen-reader event
    // repeats.
    if (picked == Picked) return;
    Picked = picked;
    foreach (var tile in tiles) tile.Show(tile.Index == picked, seconds: animate ? Ease : 0);
  }

  /// <summary>Re-check which tiles are locked.</summary>
  public void Refresh() { foreach (var tile in tiles) tile.ShowLock(); }

  void Pick(int index, bool focus)
  {
    if (index < 0 || index >= tiles.Count) return;
    // A locked tile never becomes the pick; the page is told instead.
    if (tiles[index].IsLocked)
    {
      LockedPicked?.Invoke(index);
      // Keyboard focus still follows the arrow onto a locked tile, so the user can step past it,
      // even though the pick stays put.
      if (focus) { tiles[index].IsTabStop = true; tiles[index].Focus(FocusState.Keyboard); }
      return;
    }
    // Changed fires only for a real move; Enter or Space on the current pick, or a tap on it, is
    // silent.
    if (index != Picked) { Set(index); Changed?.Invoke(index); }
    if (focus) tiles[index].Focus(FocusState.Keyboard);
  }

  sealed class Tile : ContentControl
  {
    readonly ChoiceTiles owner;
    public readonly int Index;
    readonly Border ring, padlock;
    readonly FrameworkElement tick;
    readonly TextBlock word;
    readonly Choice choice;
    readonly SolidColorBrush fill = new(Colors.Transparent), edge = new(Colors.Transparent), ink = new(Colors.Transparent);
    bool hovered;
    public bool Lit { get; private set; }

    public Tile(ChoiceTiles owner, int index, Choice choice, int count, double height)
    {
      this.owner = owner;
      this.choice = choice;
      Index = index;
      var look = owner.look;

      Height = height;
      HorizontalAlignment = HorizontalAlignment.Stretch;
      HorizontalContentAlignment = HorizontalAlignment.Stretch;
      VerticalContentAlignment = VerticalAlignment.Stretch;
      CornerRadius = new(Corner);

      UseSystemFocusVisuals = true;
      // Clicks don't take focus, so a mouse pick leaves no focus ring; keys focus the tile
      // explicitly.
      AllowFocusOnInteraction = false;
      IsTabStop = false;

      word = Kit.Text(choice.Label, size: 13, weight: Kit.Medium, color: ink, wrap: false);
      word.HorizontalAlignment = HorizontalAlignment.Center;
      word.TextTrimming = TextTrimming.CharacterEllipsis;

      // The chosen word is bolder, so wider, than the word it replaces: an invisible bold twin
      // under it holds the width, so picking never reflows the tile.
      var semibold = Kit.Text(choice.Label, size: 13, weight: Kit.Semibold, color: ink, wrap: false);
      semibold.Opacity = 0;                                            // draws nothing — the bold twin, for its width
      semibold.HorizontalAlignment = HorizontalAlignment.Center;
      var stack = new Grid { Margin = new(6, 0, 6, 0), HorizontalAlignment = HorizontalAlignment.Center, Children = { semibold, word } };
      var foreground = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
      if (choice.Picture is { } draw)
        foreground.Children.Add(new Grid { Height = 20, Children = { draw(ink) } });
      foreground.Children.Add(stack);

      var wash = new Border { CornerRadius = new(Corner), Background = fill, BorderBrush = edge, BorderThickness = new(1), Child = foreground };

      // The accent ring: shown only when lit (as is the tick).
      ring = new()
      {
        CornerRadius = new(Corner),
        BorderBrush = new SolidColorBrush(look.Accent),
        BorderThickness = new(2),
        Background = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(look.Dark ? 30 : 20), look.Accent.R, look.Accent.G, look.Accent.B)),
        IsHitTestVisible = false,
        Opacity = 0
      };

      tick = Kit.Icon("checkmark.circle.fill", size: 12, color: new SolidColorBrush(look.Accent));
      tick.HorizontalAlignment = HorizontalAlignment.Right;
      tick.VerticalAlignment = VerticalAlignment.Top;
      tick.Margin = new(0, 5, 6, 0);
      tick.IsHitTestVisible = false;
      tick.Opacity = 0;
      if (choice.Picture is null) tick.Visibility = Visibility.Collapsed;

      // Locked: a padlock badge in the corner, where the tick would be.
      padlock = new()
      {
        Height = 18, CornerRadius = new(9), Padding = new(5, 0, 5, 0), Margin = new(0, 5, 6, 0),
        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
        Background = new SolidColorBrush(Look.Rgba(0, 0, 0, .6)),
        IsHitTestVisible = false, Visibility = Visibility.Collapsed,
        Child = Kit.Icon("lock.fill", size: 10, color: new SolidColorBrush(Look.White(.95))),
      };

      var content = new Grid { Children = { wash, ring, tick, padlock } };
      Content = content;

      // The radio-button reading for a screen reader; the row's own name comes from the page's label.
      AutomationProperties.SetName(this, choice.Label);
      // Position is 1-based for screen readers: the third tile reads as 3 of count.
      AutomationProperties.SetPositionInSet(this, index + 1);
      AutomationProperties.SetSizeOfSet(this, count);
      // The caption is the tile's standing story: tooltip for sighted, help text for screen readers.
      if (!string.IsNullOrEmpty(choice.Hint))
      {
        ToolTipService.SetToolTip(this, choice.Hint);
        AutomationProperties.SetHelpText(this, choice.Hint);
      }

      Kit.Tap(content, () => owner.Pick(Index, focus: false));
      ShowLock();

      content.PointerEntered += (_, _) => { hovered = true; Wash(Ease); };
      content.PointerExited += (_, _) => { hovered = false; Wash(Ease); };

      KeyDown += Keys;
      // A locked tile is a tab stop only while it holds keyboard focus; once focus leaves, only the pick is one.
      LostFocus += (_, _) => IsTabStop = Lit;
    }

    void Keys(object sender, KeyRoutedEventArgs e)
    {
      var next = e.Key switch
      {
        VirtualKey.Left or VirtualKey.Up => Index - 1,
        VirtualKey.Right or VirtualKey.Down => Index + 1,
        VirtualKey.Enter or VirtualKey.Space => Index,
        _ => int.MinValue
      };
      // Keys other than arrows, Enter and Space fall through unhandled, so Tab and shortcuts still
      // work.
      if (next == int.MinValue) return;
      e.Handled = true;                                     // arrows/space would scroll the page otherwise
      // Clamping makes the ends sticky: Left on tile 0 re-picks tile 0, which changes nothing but
      // still moves keyboard focus there.
      owner.Pick(Math.Clamp(next, 0, owner.tiles.Count - 1), focus: true);
    }

    /// <summary>
    /// Asked fresh each time, so a lock that lifts shows only after Refresh redraws the padlock and
    /// tooltip.
    /// </summary>
    public bool IsLocked => choice.Locked?.Invoke() ?? false;

    public void ShowLock()
    {
      var locked = IsLocked;
      padlock.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
      // The padlock and tick share the same corner, so a locked tile hides its tick even when lit.
      tick.Visibility = locked || choice.Picture is null ? Visibility.Collapsed : Visibility.Visible;
      // The unlock promise travels with the hover that already exists.
      var promise = Strings.Get("Mini.Live.Locked", null);
      // Locked with a hint gives the hint, a line break, then the promise; locked without a hint
      // gives the promise alone; unlocked gives the hint, or nothing.
      var tip = locked ? string.IsNullOrEmpty(choice.Hint) ? promise : choice.Hint + "\n" + promise : choice.Hint;
      ToolTipService.SetToolTip(this, string.IsNullOrEmpty(tip) ? null : tip);
      // The promise joins the spoken name, so a screen reader hears the lock without hovering.
      AutomationProperties.SetName(this, locked ? choice.Label + ", " + promise : choice.Label);
    }

    void Wash(double seconds)
    {
      var dark = owner.look.Dark;
      // Hover darkens the wash only on unlit tiles; the lit tile keeps its ring look, e.g. dark
      // fill 0.04 becomes 0.072 under hover.
      var sharpen = hovered && !Lit ? 1.8 : 1;
      Kit.EaseColor(fill, dark ? Look.White(.04 * sharpen) : Look.Black(.03 * sharpen), seconds);
      Kit.EaseColor(edge, dark ? Look.White(.09 * sharpen) : Look.Black(.08 * sharpen), seconds);
    }

    public void Show(bool lit, double seconds)
    {
      Lit = lit;
      // Only the lit tile is a tab stop, so Tab lands on the pick; if nothing is lit (picked out
      // of range), the group has no tab stop at all.
      IsTabStop = lit;                              // the group's one entry point
      Kit.EaseColor(ink, owner.look.Primary(lit ? 1 : .78), seconds);
      Wash(seconds);
      // With no animation the opacities are set directly, so the first draw never fades in.
      if (seconds <= 0) { ring.Opacity = lit ? 1 : 0; tick.Opacity = lit ? 1 : 0; }
      else { Kit.Fade(ring, lit ? 1 : 0, seconds); Kit.Fade(tick, lit ? 1 : 0, seconds); }
      // The weight change is instant even when colours ease; the bold twin keeps the width steady.
      word.FontWeight = lit ? Kit.Semibold : Kit.Medium;
      // The peer only exists once a screen reader has asked for it, so before that nothing is
      // raised.
      if (FrameworkElementAutomationPeer.FromElement(this) is Peer peer)
        peer.RaisePropertyChangedEvent(SelectionItemPatternIdentifiers.IsSelectedProperty, !lit, lit);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    sealed class Peer(Tile tile) : FrameworkElementAutomationPeer(tile), ISelectionItemProvider
    {
      protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.RadioButton;
      protected override string GetClassNameCore() => "RadioButton";
      protected override object? GetPatternCore(PatternInterface pattern) => pattern == PatternInterface.SelectionItem ? this : base.GetPatternCore(pattern);

      public bool IsSelected => tile.Lit;
      public IRawElementProviderSimple? SelectionContainer => null;
      /// <summary>
      /// A radio pick can't be added to, so this does the same as Select; for a locked tile both
      /// only raise LockedPicked.
      /// </summary>
      public void AddToSelection() => tile.owner.Pick(tile.Index, focus: false);   // radio groups don't grow; same as Select
      /// <summary>
      /// A radio pick can't be cleared from here; only picking another tile moves it.
      /// </summary>
      public void RemoveFromSelection() { }
      public void Select() => tile.owner.Pick(tile.Index, focus: false);
    }
  }
}
