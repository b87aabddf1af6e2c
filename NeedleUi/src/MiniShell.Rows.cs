/*
 * Builds the mini shell's settings rows: ink swatches, sliders, switch rows, segmented pickers,
 * choice tiles, tappable control tiles and the about header. Each builder creates its controls
 * from a getter's current value and sends user edits through Change, or through Command for locked
 * or command rows. It also registers a closure in binds that re-reads the getter and pushes the
 * value back into the control. When those closures run, controls changed elsewhere catch up.
 * ShownWhen does the same for visibility and fades an element in when it appears.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Needle.Ipc;
using Needle.Lyrics;
using Needle.Platform;
using Needle.Settings;
using Needle.Ui.Mini;
using Windows.Foundation;

namespace Needle.Ui;

public sealed partial class MiniShell : UserControl
{
/// <summary>
/// Lays out one tile per LyricsLook.Inks entry, plus a leading gradient tile that stands for "use
/// the album's colour", stored as a negative LyricsInk.
/// </summary>
private StackPanel Swatches()
{
  var palette = new StackPanel { Padding = new Thickness(12, 10, 12, 10), Spacing = 2 };
  var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
  // Starting at -1 makes the first tile the gradient wheel, and tapping it stores LyricsInk = -1.
  for (var id = -1; id < LyricsLook.Inks.Length; id++)
  {
    // A C# for-loop variable is shared by every iteration, so without this copy every tap and ring
    // closure would see the loop's final value.
    var ink = id;
    var fill = id >= 0
      ? (Microsoft.UI.Xaml.Media.Brush)Look.Brush(Look.Rgba(LyricsLook.Inks[id].R, LyricsLook.Inks[id].G, LyricsLook.Inks[id].B, 1))
      : Wheel();
    var tone = new Grid { Width = 25, Height = 25 };
    tone.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 20, Height = 20, Fill = fill });
    tone.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 20, Height = 20, Stroke = look.PrimaryBrush(0.2), StrokeThickness = 0.5 });
    var ring = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 25, Height = 25, StrokeThickness = 1.5 };
    tone.Children.Add(ring);
    // Because && binds tighter than ||, the wheel's ring lights for any negative LyricsInk. For
    // example, LyricsInk = -2 still highlights the wheel, so some tile is always selected.
    binds.Add(() => ring.Stroke = look.PrimaryBrush(s.LyricsInk == ink || ink < 0 && s.LyricsInk < 0 ? 0.85 : 0));
    row.Children.Add(Kit.Tap(tone, () => Change(x => x.LyricsInk = ink)));
  }
  palette.Children.Add(row);
  var meaning = Kit.Text("", 10, Kit.Regular, look.Secondary);
  // The caption follows the selection and switches between the album and custom-colour strings.
  binds.Add(() => meaning.Text = LyricsText(s.LyricsInk < 0 ? "FromAlbum" : "YourColor"));
  palette.Children.Add(meaning);
  return palette;
}

/// <summary>
/// Six colours run diagonally from the top-left to the bottom-right corner.
/// </summary>
private static LinearGradientBrush Wheel()
{
  var sweep = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
  Windows.UI.Color[] colors =
  {
    Look.Rgba(1, 0.23, 0.19, 1), Look.Rgba(1, 0.58, 0, 1), Look.Rgba(1, 0.8, 0, 1), Look.Rgba(0.2, 0.78, 0.35, 1),
    Look.Rgba(0, 0.48, 1, 1), Look.Rgba(0.69, 0.32, 0.87, 1)
  };
  // Offsets are spread evenly as i / 5: 0, 0.2, 0.4, 0.6, 0.8 and 1.
  for (var i = 0; i < colors.Length; i++)
    sweep.GradientStops.Add(new GradientStop { Color = colors[i], Offset = (double)i / (colors.Length - 1) });
  return sweep;
}

/// <summary>
/// The detail text on the right is set once and is not bound; only the slider position follows the
/// getter.
/// </summary>
private StackPanel LyricsSlider(string title, string detail, Func<double> get, Action<double> set)
{
  var content = new StackPanel { Spacing = 4, Padding = new Thickness(12, 9, 12, 9) };
  var header = new Grid();
  header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
  header.ColumnDefinitions.Add(new ColumnDefinition());
  header.Children.Add(Kit.Text(title, 12.5, Kit.Regular, look.Label));
  var percent = Kit.Text(detail, 10.5, Kit.Regular, look.Secondary);
  percent.HorizontalAlignment = HorizontalAlignment.Right;
  percent.VerticalAlignment = VerticalAlignment.Bottom;
  percent.Margin = new Thickness(6, 0, 0, 0);
  Grid.SetColumn(percent, 1);
  header.Children.Add(percent);
  content.Children.Add(header);
  var slider = new MacSlider(look, double.NaN, get());
  // Values are rounded to three decimals before storing, so 0.41237 is stored as 0.412.
  slider.Changed += v => Change(x => set(Math.Round(v, 3)));
  // The 0.002 tolerance is larger than the rounding step. A freshly rounded value therefore never
  // snaps the slider back while it moves.
  binds.Add(() => { if (Math.Abs(slider.Value - get()) > 0.002) slider.Set(get()); });
  content.Children.Add(slider);
  return content;
}

/// <summary>
/// The record border is kept in aboutRecord so ShowAboutRecord can replace its vinyl later without
/// rebuilding the header.
/// </summary>
private StackPanel AboutHeader()
{
  var header = new StackPanel { Spacing = 5, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 4) };
  aboutRecord = new Border { Width = 66, Height = 66 };
  var center = new Grid
  {
    Width = 66,
    Height = 66,
    Margin = new Thickness(0, 0, 0, 5),
    HorizontalAlignment = HorizontalAlignment.Center,
    Children = { Art.CoverShadow(66, 33, 8, 0.3, 4), aboutRecord }
  };
  // This must come after aboutRecord is assigned, because ShowAboutRecord does nothing while the
  // field is null.
  ShowAboutRecord();
  header.Children.Add(center);
  var name = Kit.Text(Localization.Strings.Get("App.Name"), 18, Kit.Bold, look.Label);
  name.HorizontalAlignment = HorizontalAlignment.Center;
  header.Children.Add(name);
  var seal = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, HorizontalAlignment = HorizontalAlignment.Center };
  var sealIcon = Kit.Icon("checkmark.seal.fill", 11, Look.Brush(Look.Blue));
  seal.Children.Add(sealIcon);
  var words = Kit.Text("", 12, Kit.Regular, look.Secondary);
  seal.Children.Add(words);
  header.Children.Add(seal);
  binds.Add(() =>
  {
    // The seal is shown only for an activated licence, while trial and other states show the text
    // alone.
    sealIcon.Visibility = App.State.Licence?.Status == "activated" ? Visibility.Visible : Visibility.Collapsed;
    words.Text = AboutLine();
  });
  return header;
}

/// <summary>
/// When no update info exists, the version falls back to "1.0.0". A missing licence or an unknown
/// status falls to the plain version string.
/// </summary>
private static string AboutLine()
{
  var version = App.State.Update?.Current ?? "1.0.0";
  var licence = App.State.Licence;
  // Inside the "trial" arm licence is non-null, because its Status matched. A DaysLeft of exactly
  // 1 picks the singular string and any other count goes into the plural format.
  return licence?.Status switch
  {
    "activated" => Localization.Strings.Format("Mini.About.Licensed", version),
    "trial" => licence.DaysLeft == 1 ? Localization.Strings.Format("Mini.About.TrialDay", version) : Localization.Strings.Format("Mini.About.TrialDays", version, licence.DaysLeft),
    "trialOver" => Localization.Strings.Format("Mini.About.TrialEnded", version),
    _ => Localization.Strings.Format("Mini.About.Version", version)
  };
}

private void ShowAboutRecord()
{
  // This guard makes the call harmless before AboutHeader has built the border.
  if (aboutRecord == null) return;
  // The third argument is true only when wasShown is set and the current track reports Playing; a
  // null track counts as false.
  aboutRecord.Child = Art.Vinyl(art, 66, wasShown && track?.Track.Playing == true);
}

/// <summary>
/// The icon lighting, the card tint and the switch all follow the getter, both at build time and in
/// the bind.
/// </summary>
private Border PageSwitch(string title, string detail, string sf, Func<bool> get, Action<bool> set)
{
  var row = new Grid { ColumnSpacing = 11 };
  row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
  row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
  row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
  var icon = Kit.LitIcon(look, sf, 34, 15, 9, get());
  row.Children.Add(icon);
  var copy = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
  copy.Children.Add(Kit.Text(title, 13, Kit.Semibold, look.Label));
  copy.Children.Add(Kit.Text(detail, 11, Kit.Regular, look.Secondary, true));
  Grid.SetColumn(copy, 1);
  row.Children.Add(copy);
  var toggle = new MacSwitch(look, get(), false) { VerticalAlignment = VerticalAlignment.Center };
  toggle.Toggled += on => Change(_ => set(on));
  Grid.SetColumn(toggle, 2);
  row.Children.Add(toggle);
  var card = Kit.Card(look, row, new Thickness(11), get());
  binds.Add(() =>
  {
    var on = get();
    Kit.SetLit(look, icon, on, 0.15);
    Kit.SetTint(look, card, on, 0.15);
    toggle.Set(on, true);
  });
  return card;
}

/// <summary>
/// A locked row shows a padlock before the switch. Rows marked as commands apply set directly,
/// skipping Change and the tour step.
/// </summary>
private Grid SwitchRow(string title, string detail, string sf, Func<bool> get, Action<bool> set, Func<string>? liveDetail = null, bool command = false, Func<bool>? locked = null)
{
  TextBlock detailText;
  var toggle = new MacSwitch(look, get(), true);
  toggle.Toggled += on =>
  {
    // A tap on a locked row snaps the switch back off and opens the code page instead; nothing is
    // stored.
    if (locked?.Invoke() == true) { toggle.Set(false, true); Command("open", null, "code"); return; }
    if (command) { set(on); return; }
    Change(_ => set(on));
    TourSaw("toggle");
  };
  FrameworkElement trailing = toggle;
  FrameworkElement? padlock = null;
  if (locked != null)
  {
    padlock = Padlock();
    trailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Children = { padlock, toggle } };
  }
  var row = Kit.Row(look, title, detail, sf, trailing, out detailText);
  binds.Add(() =>
  {
    // A locked row always displays off, whatever value is stored.
    toggle.Set(locked?.Invoke() != true && get(), true);
    if (padlock != null) padlock.Visibility = locked?.Invoke() == true ? Visibility.Visible : Visibility.Collapsed;
    // A null live detail shows as empty text instead of failing.
    if (liveDetail != null) detailText.Text = liveDetail() ?? "";
  });
  return row;
}

private FrameworkElement Padlock()
{
  var glyph = Kit.Icon("lock.fill", 11, look.Secondary);
  // The pattern match only continues when the icon was produced, and it adds the locked tooltip.
  if (glyph is { } open) { open.VerticalAlignment = VerticalAlignment.Center; ToolTipService.SetToolTip(open, L("Live.Locked")); }
  return glyph;
}

private Grid PickRow(string title, Func<string?>? detail, string sf, double width, Func<int> get, Action<int> set, params string[] names)
{
  // The row's detail is read once for the initial text, and the bind keeps it current afterwards.
  var pick = new Segmented(look, width, get(), names);
  pick.Changed += i => Change(_ => set(i));
  var own = Kit.Row(look, title, detail?.Invoke(), sf, pick, out var detailText);
  binds.Add(() =>
  {
    // The picker is reset only when it disagrees with the stored index, which avoids redundant
    // updates.
    if (pick.Picked != get()) pick.Set(get());
    if (detail == null) return;
    var text = detail();
    detailText.Text = text ?? "";
    // The detail line collapses when the text is null or empty, so rows without a subtitle keep a
    // single line.
    detailText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
  });
  return own;
}

/// <summary>
/// The detail prefers the denied message, then the banners message, then the default. The divider
/// and the text switch appear only while notifications are on.
/// </summary>
private StackPanel NotificationsGroup() => Kit.Group(look, L("Island.Notifications"), L("Island.NotificationsCaption"),
  SwitchRow(L("Island.NotificationsSwitch"), L("Island.NotificationsDetail"), "bell.fill", () => s.IslandNotifications, v => s.IslandNotifications = v,
    () => App.State.Notifications == "denied" ? L("Island.NotificationsDenied")
      : App.State.NotificationsBanners == true ? L("Island.NotificationsBannersDetail") : L("Island.NotificationsDetail")),
  ShownWhen(Kit.Divider(look), () => s.IslandNotifications),
  ShownWhen(SwitchRow(L("Island.NotificationText"), L("Island.NotificationTextDetail"), "quote.bubble.fill", () => s.IslandNotificationText, v => s.IslandNotificationText = v), () => s.IslandNotifications));

/// <summary>
/// Picking a locked tile opens the code page instead of changing the setting.
/// </summary>
private StackPanel ChoiceRow(string title, string sf, Func<int> get, Action<int> set, params ChoiceTiles.Choice[] choices)
{
  var tiles = new ChoiceTiles(look, get(), choices) { Margin = new Thickness(12, 2, 12, 12) };
  tiles.Changed += i => Change(_ => set(i));
  // This handler ignores the picked index and always opens the code page.
  tiles.LockedPicked += _ => Command("open", null, "code");
  // Refresh runs after Set on every bind pass, so each tile can redraw, including its locked
  // state.
  binds.Add(() => { tiles.Set(get(), true); tiles.Refresh(); });
  return new StackPanel { Children = { Kit.Row(look, title, null, sf, null), tiles } };
}

private StackPanel SliderRow(string title, string sf, Func<double> at, Func<string> value, Action<double> moved, string low, string high)
{
  var amount = Kit.Text(value(), 12.5, Kit.Semibold, look.Label);
  // Tabular numerals keep the value label's width steady as its digits change.
  Microsoft.UI.Xaml.Documents.Typography.SetNumeralAlignment(amount, Microsoft.UI.Xaml.FontNumeralAlignment.Tabular);
  var slider = new MacSlider(look, double.NaN, at()) { Margin = new Thickness(12, 0, 12, 0) };
  // The moved handler is wired straight to the slider and is not wrapped in Change, so the caller
  // decides how values are stored.
  slider.Changed += moved;
  var scale = new Grid { Margin = new Thickness(12, 3, 12, 11) };
  scale.Children.Add(Kit.Text(low, 10.5, Kit.Regular, look.Secondary));
  var top = Kit.Text(high, 10.5, Kit.Regular, look.Secondary);
  top.HorizontalAlignment = HorizontalAlignment.Right;
  scale.Children.Add(top);
  binds.Add(() =>
  {
    amount.Text = value();
    // While the user drags, the bind leaves the thumb alone, and it only resyncs when the value
    // differs by more than 0.002.
    if (!slider.Dragging && Math.Abs(slider.Value - at()) > 0.002) slider.Set(at());
  });
  return new StackPanel { Children = { Kit.Row(look, title, null, sf, amount), slider, scale } };
}

/// <summary>
/// Each tap flips the current value; the icon, the tint and the detail text are refreshed by the
/// bind.
/// </summary>
private Border ControlTile(string title, Func<string> detail, string sf, Func<bool> get, Action<bool> set)
{
  var content = new Grid { ColumnSpacing = 9 };
  content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
  content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
  var icon = Kit.LitIcon(look, sf, 30, 13, 15, get());
  content.Children.Add(icon);
  var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
  copy.Children.Add(Kit.Text(title, 12, Kit.Semibold, look.Label));
  var detailText = Kit.Text(detail(), 10.5, Kit.Regular, look.Secondary);
  copy.Children.Add(detailText);
  Grid.SetColumn(copy, 1);
  content.Children.Add(copy);
  var card = Kit.Card(look, content, new Thickness(9), get());
  Kit.Tap(card, () => { Change(_ => set(!get())); TourSaw("tile"); });
  binds.Add(() =>
  {
    var on = get();
    Kit.SetLit(look, icon, on, 0.18);
    Kit.SetTint(look, card, on, 0.18);
    detailText.Text = detail();
  });
  return card;
}

/// <summary>
/// Sets the starting visibility without animating, and the bind fades the element in later.
/// </summary>
private T ShownWhen<T>(T e, Func<bool> when) where T : UIElement
{
  e.Visibility = when() ? Visibility.Visible : Visibility.Collapsed;
  binds.Add(() =>
  {
    var shown = when();
    // Returning early when nothing changed means the fade runs only on a hidden-to-visible change.
    // Hiding takes effect at once.
    if (shown == (e.Visibility == Visibility.Visible)) return;
    e.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
    if (shown) { e.Opacity = 0; Kit.Fade(e, 1, 0.18); }
  });
  return e;
}
}
