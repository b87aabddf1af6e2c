using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Needle.Settings;
using Needle.Localization;
using Needle.Platform.Taskbar;
using Needle.Taskbar;
using static Needle.Ui.Mini.Look;
using static Needle.Ui.Mini.Kit;

namespace Needle.Ui;

public sealed partial class MiniShell
{
  /// <summary>One taskbar state's own choice: the window states, the Start button, Search,
  /// and Task View answer to one of these each.</summary>
  private static Slot StateSlot(Func<NeedleSettings, TaskbarLookSetting> pick) => new(
    x => pick(x).Mode, (x, v) => pick(x).Mode = v,
    x => pick(x).Color, (x, v) => pick(x).Color = v);

  /// <summary>Whether this build can offer the taskbar feature at all.</summary>
  private static bool TaskbarOffered
  {
    get
    {
      var b = Environment.OSVersion.Version.Build;
      // This must match the rule TaskbarPage uses for its reason text. Otherwise the page and this
      // gate would disagree.
      var posed = PosedConflicts != null || PosedDark != null;
      return TaskbarSupport.Reason(b) == null &&
        !(TaskbarSupport.EngineFor(b) == TaskbarEngine.Xaml &&
          !Needle.Platform.Taskbar.XamlTaskbar.DllPresent && !posed);
    }
  }

  /// <summary>The taskbar page: mode, colour, per-state looks, the conflict and dark/build
  /// notices, Hide, and the fuse.</summary>
  private StackPanel TaskbarPage()
  {
    var build = Environment.OSVersion.Version.Build;
    var engine = TaskbarSupport.EngineFor(build);
    var posed = PosedConflicts != null || PosedDark != null;
    // A build reason wins over the missing-part message. The missing part counts only on the
    // Xaml engine, and never while a notice is posed.
    var reason = TaskbarSupport.Reason(build) is { } reasonKey ? Strings.Get(reasonKey)!
      : engine == TaskbarEngine.Xaml && !XamlTaskbar.DllPresent && !posed
        ? TB("MissingPart") : null;
    // A posed list takes priority. Otherwise no scan is run while the feature can't be offered or
    // a notice is posed, and the list is empty.
    var conflicts = PosedConflicts
      ?? (reason != null || posed ? Array.Empty<string>()
        : TaskbarConflicts.Find());
    var hides = TaskbarSupport.CanHideLine(build);
    var page = new StackPanel { Spacing = 14 };
    var sw = PageSwitch(TB("Switch"), TB("SwitchDetail"), "dock.rectangle",
      () => s.Taskbar.Enabled, v => s.Taskbar.Enabled = v);
    page.Children.Add(sw);
    if (reason != null)
    {
      // The switch is greyed out and the reason sits below it.
      sw.IsHitTestVisible = false;
      sw.Opacity = 0.45;
      page.Children.Add(Notice("exclamationmark.circle.fill", reason, null));
    }
    page.Children.Add(ShownWhen(Notice("checkmark.shield.fill", TB("FuseNote"), Orange),
      () => FuseTripped && !s.Taskbar.Enabled));
    if (engine == TaskbarEngine.Xaml)
      page.Children.Add(ShownWhen(Notice("exclamationmark.circle.fill", TB("DarkOnLight11"), null),
        () => s.Taskbar.Enabled && DarkLookOnLightWindows()));
    else
      page.Children.Add(ShownWhen(Notice("exclamationmark.triangle.fill", TB("DarkOnLight"), Orange),
        () => s.Taskbar.Enabled && DarkLookOnLightWindows()));
    page.Children.Add(ShownWhen(Notice("exclamationmark.triangle.fill", TB("CantChange"), Orange),
      () => Bool("taskbarCantChange") && s.Taskbar.Enabled));
    if (conflicts.Count > 0)
    {
      var head = Row(look, "", null, "exclamationmark.triangle.fill", null, out _);
      // Row's second child is its text stack. It is emptied and refilled so the wrapped conflict
      // sentence replaces the empty title.
      var names = (StackPanel)head.Children[1];
      names.Children.Clear();
      names.Children.Add(Text(string.Format(TB("Conflict"), string.Join(", ", conflicts)), 12, Regular, look.Label, true));
      names.Margin = new Thickness(0, 9, 6, 9);
      // The escape lives in the same block as the warning it answers, joined by a divider.
      page.Children.Add(Group(look, null, null,
        head, Divider(look),
        SwitchRow(TB("UseAnyway"), TB("UseAnywayDetail"), "checkmark.seal", () => s.Taskbar.AllowWithMods,
          v => s.Taskbar.AllowWithMods = v)));
    }
    var rest = new StackPanel { Spacing = 14 };
    // Hide drops the swatch's bottom line the way the bar draws it.
    var preview = new TaskbarPreview(96, hides, !posed);
    rest.Children.Add(Card(look, preview, new Thickness(6)));
    // While hidden, the swatch shows Clear with colour 0 and no bottom line, whatever mode and
    // colour are saved.
    binds.Add(() => preview.Show(
      s.Taskbar.Hide ? TaskbarMode.Clear : TaskbarModes.Parse(s.Taskbar.Mode),
      s.Taskbar.Hide ? 0u : TaskbarColor.Parse(s.Taskbar.Color, 0),
      CoverColor, s.Taskbar.HideLine || s.Taskbar.Hide));
    var wallpaperSeen = App.State.Wallpaper;
    binds.Add(() =>
    {
      // Runs on every bind pass. The check makes the preview react only when the wallpaper really
      // changes.
      if (App.State.Wallpaper == wallpaperSeen) return;
      wallpaperSeen = App.State.Wallpaper;
      preview.WallpaperChanged();
    });
    var looks = new List<UIElement> { ModeTiles() };
    looks.AddRange(TintRows(BaseSlot, () => true));
    if (hides)
    {
      looks.Add(Divider(look));
      looks.Add(SwitchRow(TB("HideLine"), TB("HideLineDetail"), "minus", () => s.Taskbar.HideLine,
        v => s.Taskbar.HideLine = v));
    }
    rest.Children.Add(Group(look, TB("Look"), TB("LookCaption"), looks.ToArray()));
    // Starts with the base look rows. Hide overrides mode and colour, so these are greyed along
    // with the cleared states.
    var clearedWhileHidden = new List<UIElement>(looks);
    rest.Children.Add(spots["taskbarHide"] = Group(look, null, TB("HideCaption"),
      SwitchRow(TB("Hide"), TB("HideDetail"), "arrow.down.to.line", () => s.Taskbar.Hide,
        v => s.Taskbar.Hide = v)));
    var rows = new (TaskbarState S, string Icon, Func<NeedleSettings, TaskbarLookSetting> Pick)[] {
      (TaskbarState.VisibleWindow, "macwindow.on.rectangle", x => x.Taskbar.VisibleWindow),
      (TaskbarState.MaximisedWindow, "rectangle.inset.filled", x => x.Taskbar.MaximisedWindow),
      (TaskbarState.Start, "square.grid.2x2.fill", x => x.Taskbar.Start),
      (TaskbarState.Search, "magnifyingglass", x => x.Taskbar.Search),
      (TaskbarState.TaskView, "rectangle.stack.fill", x => x.Taskbar.TaskView),
    };
    var when = new List<UIElement>();
    for (var n = 0; n < rows.Length; n++)
    {
      var (state, icon, pick) = rows[n];
      if (when.Count > 0) when.Add(Divider(look));
      // Index of this state's first row, the switch. The divider added just above it stays outside
      // the rows that Hide greys.
      var first = when.Count;
      // Lower-cases only the first letter of the state's name to build the string key.
      // VisibleWindow becomes "State.visibleWindow".
      var key = "State." + state.ToString()[0].ToString().ToLowerInvariant() + state.ToString()[1..];
      when.Add(SwitchRow(TB(key), TB(key + "Detail"), icon,
        () => pick(s).Enabled, v => pick(s).Enabled = v));
      var keys = StateSlot(pick);
      System.Func<bool> on = () => pick(s).Enabled;
      when.Add(ShownWhen(StateModes(keys), on));
      when.AddRange(TintRows(keys, on));
      // Only states that Hide clears join the greyed set. Their switch, modes and tint rows go in
      // together.
      if (TaskbarLooks.ClearWhileHidden(state))
        clearedWhileHidden.AddRange(when.Skip(first));
    }
    rest.Children.Add(spots["taskbarWhen"] = Group(look, TB("When"),
      engine == TaskbarEngine.Xaml ? TB("WhenCaptionOne") : TB("WhenCaption"), when.ToArray()));
    rest.Children.Add(Group(look, TB("Safety"), null,
      Row(look, TB("Fuse"), TB("FuseDetail"), "checkmark.shield.fill", Icon("checkmark", 11, look.Secondary))));
    binds.Add(() =>
    {
      // A build reason blocks input outright. Being merely switched off only dims the rows and
      // leaves them editable.
      var on = s.Taskbar.Enabled && reason == null;
      rest.IsHitTestVisible = reason == null;
      rest.Opacity = on ? 1 : 0.45;
      var hide = s.Taskbar.Hide;
      // Hide drops the whole bar, so the rows it clears stop meaning anything: grey them.
      foreach (var c in clearedWhileHidden)
      {
        c.Opacity = hide ? 0.45 : 1;
        c.IsHitTestVisible = !hide;
      }
    });
    page.Children.Add(rest);
    return page;
  }

  /// <summary>
  /// Used by the fuse notice, which shows only while the fuse has tripped and the feature is off.
  /// </summary>
  private bool FuseTripped => Bool("taskbarFuse");

  private bool DarkLookOnLightWindows()
  {
    if (!TaskbarPreview.LightTaskbar()) return false;
    var look = TaskbarModes.Parse(s.Taskbar.Mode);
    // Normal and the music modes paint no picked colour, so they can't make the bar dark.
    if (look is TaskbarMode.Normal or TaskbarMode.Album or TaskbarMode.Beat) return false;
    var picked = TaskbarColor.Parse(s.Taskbar.Color, 0);
    // Blur is judged on its hue whatever the alpha. Other modes count as dark only when the colour
    // is at least half opaque, at alpha 128 or more.
    if (look != TaskbarMode.Blur && TaskbarColor.A(picked) < 128) return false;
    // Rec. 601 luma of the picked colour's RGB bytes, scaled to 0..1. For example, 0x202020 gives
    // about 0.125, which counts as dark.
    var luma = (0.299 * (byte)(picked >> 16) + 0.587 * (byte)(picked >> 8) + 0.114 * (byte)picked) / 255;
    return luma < 0.5;
  }

  /// <summary>The cover art's tint, opaque; null while there is no art.</summary>
  private Windows.UI.Color? CoverColor => art == null ? null
    : Windows.UI.Color.FromArgb(255, tint.R, tint.G, tint.B);

  /// <summary>An advisory line: a glyph and text on a card.</summary>
  private Border Notice(string sf, string text, Windows.UI.Color? alert)
  {
    var row = new Grid { ColumnSpacing = 10 };
    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    var icon = Icon(sf, 14, alert == null ? look.Secondary : Brush(alert.Value));
    icon.VerticalAlignment = VerticalAlignment.Top;
    icon.Margin = new Thickness(0, 1, 0, 0);
    row.Children.Add(icon);
    var label = Text(text, 11.5, Regular, look.Label, wrap: true);
    Grid.SetColumn(label, 1);
    row.Children.Add(label);
    return Card(look, row, new Thickness(12, 10, 12, 10), alert: alert);
  }

  /// <summary>The taskbar modes as tiles, four to a row.</summary>
  private Grid ModeTiles()
  {
    var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8, Padding = new Thickness(12) };
    for (var c = 0; c < 4; c++) grid.ColumnDefinitions.Add(new ColumnDefinition());
    grid.RowDefinitions.Add(new RowDefinition());
    grid.RowDefinitions.Add(new RowDefinition());
    for (var i = 0; i < TaskbarModes.All.Length; i++)
    {
      var mode = TaskbarModes.All[i];
      var tile = ModeTile(mode);
      // Fills four columns per row. Only two rows are defined, so more than eight modes would
      // overflow into row 2.
      Grid.SetRow(tile, i / 4);
      Grid.SetColumn(tile, i % 4);
      grid.Children.Add(tile);
    }
    return grid;
  }

  private StackPanel ModeTile(TaskbarMode mode)
  {
    var body = new StackPanel { Spacing = 4 };
    var band = new Grid { Height = 40, Background = TaskbarPreview.Fallback() };
    var window = new Grid { Height = 12, VerticalAlignment = VerticalAlignment.Bottom };
    var blur = new Rectangle { Fill = Brush(White(0.16)) };
    var fill = new Rectangle();
    window.Children.Add(blur);
    window.Children.Add(fill);
    window.Children.Add(TaskbarPreview.Buttons(radius: 12));
    band.Children.Add(window);
    var picture = new Grid();
    picture.Children.Add(new Border { CornerRadius = new CornerRadius(8), Child = band });
    var edge = new Border { CornerRadius = new CornerRadius(8), IsHitTestVisible = false };
    picture.Children.Add(edge);
    body.Children.Add(picture);
    var name = Text(TB("Mode." + TaskbarModes.Name(mode)), 11, Regular, look.Label);
    body.Children.Add(name);
    binds.Add(() =>
    {
      var on = TaskbarModes.Parse(s.Taskbar.Mode) == mode;
      // On a near-empty colour the mode still needs something to show.
      var picked = TaskbarColor.Parse(s.Taskbar.Color, 0);
      // Below alpha 64 the tile would look blank, so it is drawn at alpha 0x66 instead. Clear is
      // left as is because it is meant to be clear. This changes only the tile, not the setting.
      if (TaskbarColor.A(picked) < 64 && mode != TaskbarMode.Clear)
        picked = TaskbarColor.WithAlpha(picked, 0x66);
      // The cover's tint when there is cover art, else a fixed warm tone.
      var (paint, vista, _) = TaskbarPreview.Paint(mode, picked, CoverColor ?? Rgba(0.85, 0.45, 0.4, 1));
      fill.Fill = paint;
      blur.Opacity = vista ? 1 : 0;
      edge.BorderBrush = on ? Brush(Orange) : look.PrimaryBrush(0.14);
      edge.BorderThickness = new Thickness(on ? 2 : 0.5);
      name.FontWeight = on ? Semibold : Regular;
    });
    return Tap(body, () =>
    {
      // Tapping the mode already chosen is a no-op, so the colour is never touched.
      if (TaskbarModes.Parse(s.Taskbar.Mode) == mode) return;
      Change(x =>
      {
        x.Taskbar.Mode = TaskbarModes.Name(mode);
        // The modes that paint over need some colour; a fully transparent one gets a visible alpha.
        var got = TaskbarColor.Parse(x.Taskbar.Color, 0);
        // Opaque and Acrylic paint the picked colour. Only alpha exactly 0 is raised, to 0x66; the
        // RGB is kept.
        if (mode is TaskbarMode.Opaque or TaskbarMode.Acrylic && TaskbarColor.A(got) == 0)
          x.Taskbar.Color = TaskbarColor.Format(TaskbarColor.WithAlpha(got, 0x66));
      });
    });
  }

  /// <summary>The mode choice for one slot: the taskbar's own look, or any state of it.</summary>
  private Border StateModes(Slot slot)
  {
    // This is the subset of modes a state can take. A saved mode outside it gives index -1.
    var modes = new[] { TaskbarMode.Normal, TaskbarMode.Blur, TaskbarMode.Clear, TaskbarMode.Opaque, TaskbarMode.Acrylic };
    var pick = new Needle.Ui.Mini.Segmented(look, 292, Array.IndexOf(modes, TaskbarModes.Parse(slot.Mode(s))),
      modes.Select(m => TB("Mode." + TaskbarModes.Name(m))).ToArray()) { HorizontalAlignment = HorizontalAlignment.Left };
    pick.Changed += i => Change(x => slot.SetMode(x, TaskbarModes.Name(modes[i])));
    // Re-syncs the selection from settings on each bind pass, so outside changes show here too.
    binds.Add(() => pick.Set(Array.IndexOf(modes, TaskbarModes.Parse(slot.Mode(s)))));
    return new Border { Padding = new Thickness(44, 0, 12, 8), Child = pick };
  }
}
