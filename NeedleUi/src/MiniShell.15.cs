/*
 * Nested helpers of MiniShell keep the controls and handlers for parts of the settings pages: the
 * lyrics page and its backdrop rows, switch rows, home tiles, the lock-screen picture row, the
 * position bar, the weather city field, a text-box delete-button hider, the Updates card and the
 * key sounds card. Each helper holds its controls plus a reference to the shell and reads current
 * values from the shell's settings or track state. Most settings writes go through shell.Change,
 * while updates, seeks and page openings go out as shell.Command. Refresh, Restyle and Show
 * methods rewrite their controls from current state, so they can be called again at any time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Needle.Ui.Mini;

namespace Needle.Ui;

public sealed partial class MiniShell : UserControl
{
    /// <summary>The Lyrics page. What the background looks like, what one lyric can do, and the
    /// words shown over a cover.</summary>
    sealed class LyricsPage
    {
        public MiniShell shell;
        public Microsoft.UI.Xaml.Controls.TextBlock caption;
        public Microsoft.UI.Xaml.Controls.StackPanel background;
        /// <summary>Every row the movement group can show, in order.</summary>
        public System.Collections.Generic.List<System.Func<bool>> rows;
        /// <summary>
        /// Panel that AddMovementRow fills with rows and the dividers between them.
        /// </summary>
        public Microsoft.UI.Xaml.Controls.StackPanel movement;
        public Microsoft.UI.Xaml.Controls.TextBlock bulgeAbout;
        public Microsoft.UI.Xaml.Controls.Border reset;
        /// <summary>
        /// Predicates ShowsMovement checks; the group is visible only while at least one of them
        /// returns true.
        /// </summary>
        public System.Func<bool>[] shownRows;

        /// <summary>The visible body of the movement group.</summary>
        public Microsoft.UI.Xaml.Controls.StackPanel movementGroup;

        public bool IsLiveWindow() { return shell.LyricsBackdropNow == Needle.Lyrics.LyricsBackdrop.LiveWindow; }
        /// <summary>
        /// The caption key is "BackdropAbout." followed by the LyricsLook key of the current
        /// backdrop, so each backdrop has its own text.
        /// </summary>
        public void ShowBackdropAbout() { caption.Text = LyricsText("BackdropAbout." + Needle.Lyrics.LyricsLook.Key(shell.LyricsBackdropNow)); }
        /// <summary>
        /// Removes the "lyricsBackground" spot only if it still points at this panel, so a newer
        /// page that has registered its own panel under the same key keeps it when an older one
        /// unloads.
        /// </summary>
        public void OnBackgroundUnloaded(object a, Microsoft.UI.Xaml.RoutedEventArgs b) { if (shell.spots.TryGetValue("lyricsBackground", out var old) && old == background) shell.spots.Remove("lyricsBackground"); }
        /// <summary>One row. The divider in front of it shows only when this row and any earlier
        /// one are both on, so the line never sits above a row that is off.</summary>
        public void AddMovementRow(Microsoft.UI.Xaml.FrameworkElement row, Func<bool> when) { var earlier = rows.ToArray();
            // The snapshot is taken before this row's predicate is added, so the divider looks
            // only at earlier rows; e.g. for the third row the divider shows when row three is on
            // and row one or two is on. The first row gets no divider.
            if (earlier.Length > 0) movement.Children.Add(shell.ShownWhen(Kit.Divider(shell.look), () => when() && earlier.Any(shown => shown())));
            // The predicate is recorded only after the divider is built, so it never counts as its
            // own earlier row.
            movement.Children.Add(shell.ShownWhen(row, when)); rows.Add(when); }
        public double Scatter()            { return shell.s.LyricsScatter; }
        public void SetScatter(double v)       { shell.s.LyricsScatter = v; }
        public bool ShowsScatter()       { return Needle.Lyrics.LyricsLook.UsesScatter(shell.LyricsStyleNow); }
        public double Tilt()            { return shell.s.LyricsTilt; }
        public void SetTilt(double v)       { shell.s.LyricsTilt = v; }
        public bool ShowsTilt()       { return Needle.Lyrics.LyricsLook.UsesTilt(shell.LyricsStyleNow); }
        /// <summary>
        /// Karaoke style reads the GlassStyleDetail text; every other style reads GlassDetail.
        /// </summary>
        public string BulgeDetail() { return LyricsText(shell.LyricsStyleNow == Needle.Lyrics.LyricsStyle.Karaoke ? "GlassStyleDetail" : "GlassDetail"); }
        public double Bulge() { return shell.s.LyricsBulge; }
        public void SetBulge(double v) { shell.s.LyricsBulge = v; }
        public void ShowBulgeAbout() { bulgeAbout.Text = BulgeDetail(); }
        public bool ShowsBulge() { return Needle.Lyrics.LyricsLook.UsesBulge(shell.LyricsStyleNow); }
        /// <summary>Back to the shipped scatter, tilt and bulge, each through its own key so
        /// nothing else moves.</summary>
        public void ResetMovement() { shell.Change(x => { x.LyricsScatter = ShippedScatter; x.LyricsTilt = .15; x.LyricsBulge = .55; });
        }
        /// <summary>The Reset button, usable only while the movement differs from the recommended one.</summary>
        public void ShowReset() { var r = Kit.Button(shell.look, LyricsText("Reset"), ResetMovement,
                !Needle.Lyrics.LyricsLook.MovementIsRecommended(shell.LyricsStyleNow, shell.s.LyricsScatter, shell.s.LyricsTilt, shell.s.LyricsBulge));
            // Assigning the child replaces any earlier button, so each call rebuilds it with an
            // enabled state that matches the current movement.
            r.HorizontalAlignment = HorizontalAlignment.Center; reset.Child = r; }
        public bool ShowsSliders() { return Needle.Lyrics.LyricsLook.UsesSliders(shell.LyricsStyleNow); }
        public bool Pictures() { return shell.s.LyricsPictures; }
        public void SetPictures(bool v) { shell.s.LyricsPictures = v; }
        public bool ShowsPictures() { return Needle.Lyrics.LyricsLook.UsesPictures(shell.LyricsStyleNow); }
        /// <summary>
        /// Only the Light and Dark backdrops count as plain.
        /// </summary>
        public bool IsPlainBackdrop() { return shell.LyricsBackdropNow is Needle.Lyrics.LyricsBackdrop.Light or Needle.Lyrics.LyricsBackdrop.Dark; }
        public bool CoverInWords() { return shell.s.LyricsCoverInWords; }
        public void SetCoverInWords(bool v) { shell.s.LyricsCoverInWords = v; }
        /// <summary>
        /// An empty shownRows makes this false even when the style uses the engine.
        /// </summary>
        public bool ShowsMovement() { return Needle.Lyrics.LyricsLook.UsesEngine(shell.LyricsStyleNow) && shownRows.Any(shown => shown()); }
        /// <summary>
        /// Same guard as the background spot: the "lyricsMovement" entry is dropped only while it
        /// still refers to this group.
        /// </summary>
        public void OnMovementUnloaded(object a, Microsoft.UI.Xaml.RoutedEventArgs b) { if (shell.spots.TryGetValue("lyricsMovement", out var old) && old == movementGroup) shell.spots.Remove("lyricsMovement"); }
    }

    /// <summary>One entry in the backdrop list: the name and an accent chip.</summary>
    sealed class BackdropRow
    {
        public Needle.Lyrics.LyricsBackdrop kind;
        public Microsoft.UI.Xaml.Controls.Border chip;
        public Microsoft.UI.Xaml.Controls.TextBlock label;
        public Microsoft.UI.Xaml.Controls.ColumnDefinition column;
        public Microsoft.UI.Xaml.Controls.Border still;
        /// <summary>
        /// Live scene last painted into the still, so Restyle repaints the thumbnail only when the
        /// scene changes.
        /// </summary>
        public Needle.Live.LiveSceneKind? stillOf;
        public LyricsPage page;

        /// <summary>Restyle this row for the chosen backdrop.</summary>
        public void Restyle() { var active = page.shell.LyricsBackdropNow == kind;
            // The active row gets the accent gradient; other rows get a faint primary tint.
            chip.Background = active ? AccentGradient() : page.shell.look.PrimaryBrush(.08);
            label.FontWeight = active ? Kit.Semibold : Kit.Regular;
            label.Foreground = active ? Look.Brush(Colors.White) : page.shell.look.Label;
            // In Glass style, every backdrop whose enum value lies from System through LiveWindow
            // inclusive is hidden.
            bool hide = page.shell.LyricsStyleNow == Needle.Lyrics.LyricsStyle.Glass
                     && kind is >= Needle.Lyrics.LyricsBackdrop.System and <= Needle.Lyrics.LyricsBackdrop.LiveWindow;
            chip.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;
            // A zero-width column keeps a hidden row from still taking a star share of the grid.
            column.Width    = hide ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            // Rows without a still thumbnail are done at this point.
            if (still is null) return;
            if (page.shell.LyricsLiveNow != stillOf) {
                stillOf      = page.shell.LyricsLiveNow;
                // Falls back to a gray brush when SceneStill returns null.
                still.Background = SceneStill(page.shell.LyricsLiveNow, 48) ?? Look.Brush(Look.Gray(.30));
            }
            // The still's border brightens on the active row.
            still.BorderBrush = active ? Look.Brush(Look.White(.55)) : page.shell.look.PrimaryBrush(.20); }

        /// <summary>Store this backdrop.</summary>
        public void Choose() { page.shell.Change(Store); }

        /// <summary>
        /// The backdrop is stored as its LyricsLook string key, not as the enum value.
        /// </summary>
        public void Store(Needle.Settings.NeedleSettings x) { x.LyricsBackdrop = Needle.Lyrics.LyricsLook.Key(kind); }
    }

    /// <summary>One switch row: an optional lock, a detail line that can follow the state, and a
    /// value stored either through the settings or as a command.</summary>
    sealed class SwitchRow
    {
        /// <summary>
        /// Optional; when null the row is never locked.
        /// </summary>
        public Func<bool> locked;
        public Func<bool> get;
        public Needle.Ui.Mini.MacSwitch toggle;
        public MiniShell shell;
        public bool command;
        public Action<bool> set;
        public Microsoft.UI.Xaml.FrameworkElement padlock;
        public Func<string> liveDetail;
        public Microsoft.UI.Xaml.Controls.TextBlock detailText;

        /// <summary>
        /// A locked row always reads as off, whatever get returns.
        /// </summary>
        public bool IsOn() { return locked?.Invoke() != true && get(); }

        public void Flip(bool on) {
            // A locked row snaps the switch back off and opens the "code" page instead of storing
            // the value.
            if (locked?.Invoke() == true) {
                toggle.Set(false, true);
                shell.Command("open", null, "code");
                return;
            }
            // Command rows call set directly; settings rows call it inside shell.Change.
            if (command) { set(on); return; }
            shell.Change(_ => set(on));
        }

        public void Refresh() {
            toggle.Set(IsOn(), true);
            // locked is invoked here without a null check, so a row that has a padlock must also
            // have a lock predicate.
            if (padlock is not null) padlock.Visibility = locked() ? Visibility.Visible : Visibility.Collapsed;
            // A null detail is shown as empty text.
            if (liveDetail is not null) detailText.Text = liveDetail() ?? "";
        }
    }

    /// <summary>The home grid of tiles and the switches on them.</summary>
    sealed class HomeTiles
    {
        public Microsoft.UI.Xaml.Controls.Grid tiles;
        public MiniShell shell;

        /// <summary>
        /// Casts to FrameworkElement, so any other UIElement throws InvalidCastException.
        /// </summary>
        public void Place(UIElement e, int row, int column) {
            Microsoft.UI.Xaml.Controls.Grid.SetRow((FrameworkElement)e, row);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn((FrameworkElement)e, column);
            tiles.Children.Add(e);
        }
        public bool LockScreen() { return shell.s.LockScreen; }
        public void SetLockScreen(bool v) { shell.s.LockScreen = v; }
        public bool BeatGlow() { return shell.s.BeatGlow; }
        public void SetBeatGlow(bool v) { shell.s.BeatGlow = v; }
        public string IslandSize() { return shell.s.IslandBig ? L("Big") : L("Compact"); }
        public bool Island() { return shell.s.Island; }
        public void SetIsland(bool v) { shell.s.Island = v; }
        public string DesktopStyleName() { return L("DesktopStyle." + shell.s.DesktopStyle); }
        public bool DesktopTurntable() { return shell.s.DesktopTurntable; }
        public void SetDesktopTurntable(bool v) { shell.s.DesktopTurntable = v; }
        /// <summary>
        /// GlowDeaf is compared with true, so a null state counts as not deaf; the result is also
        /// false while BeatGlow is off.
        /// </summary>
        public bool GlowIsDeaf() { return shell.s.BeatGlow && App.State.GlowDeaf == true; }
    }

    /// <summary>The lock-screen picture row, dimmed while the picture is refused.</summary>
    sealed class LockPictureRow
    {
        public MiniShell shell;
        public Microsoft.UI.Xaml.Controls.Grid row;

        public string PictureDetail() {
            // Any background other than the default picks the "own picture" detail text.
            return Needle.Settings.Looks.Background(shell.s) != default
                ? L("Lock.WindowsPictureOwnDetail") : L("Lock.WindowsPictureDetail");
        }
        /// <summary>
        /// While the picture is refused the cover reads as off, even if the setting is on.
        /// </summary>
        public bool CoverOn() { return shell.s.LockScreenCover && !shell.LockPictureRefused; }
        public void SetCover(bool v) { shell.s.LockScreenCover = v; }
        public void ShowRefused() {
            var refused = shell.LockPictureRefused;
            // A refused row cannot be clicked and is dimmed to 45% opacity.
            row.IsHitTestVisible = !refused;
            row.Opacity = refused ? .45 : 1;
        }
    }

    /// <summary>The position bar: elapsed and remaining time, thicker while it is dragged, and a
    /// seek when the pointer is let go.</summary>
    sealed class Scrubber
    {
        public MiniShell shell;
        /// <summary>
        /// Fallback track state, used whenever shell.track is null.
        /// </summary>
        public Needle.Ipc.TrackState state;
        /// <summary>
        /// Fraction from 0 to 1 while a drag is in progress; null otherwise.
        /// </summary>
        public double? scrub;
        public Microsoft.UI.Xaml.Controls.Border fill;
        public Microsoft.UI.Xaml.Controls.Grid bar;
        public Microsoft.UI.Xaml.Controls.TextBlock gone;
        public Microsoft.UI.Xaml.Controls.TextBlock left;
        public Microsoft.UI.Xaml.Controls.Border line;

        public void Paint() {
            var now = shell.track ?? state;
            // A length of at least 1 keeps the divisions below from dividing by zero.
            double length = Math.Max(now.Track.Duration, 1);
            // While playing, the position is moved forward by the time since AtUnixMs; e.g.
            // Position 30 recorded 2000 ms ago gives 32.
            double at = now.Position + (now.Track.Playing ? (DateTimeOffset.Now.ToUnixTimeMilliseconds() - now.AtUnixMs) / 1000d : 0);
            // During a drag the shown time follows the pointer; e.g. scrub .25 with length 200
            // shows 50 elapsed and −150 remaining.
            double shown = scrub is { } part ? part * length : Math.Clamp(at, 0, length);
            // The fill never gets narrower than the bar's height: 4 when idle, 6 while dragging,
            // the same heights Hold animates to.
            fill.Width = Math.Max(scrub is null ? 4 : 6, bar.ActualWidth * shown / length);
            gone.Text = Formats(shown);
            left.Text = "−" + Formats(length - shown);
        }

        public double Fraction(PointerRoutedEventArgs e) {
            // Returns 0 when the bar has no width yet; the negated comparison also catches NaN.
            if (!(bar.ActualWidth > 0)) return 0;
            // Clamping makes a drag past either end of the bar read as 0 or 1.
            return Math.Clamp(e.GetCurrentPoint(bar).Position.X / bar.ActualWidth, 0, 1);
        }

        public void Hold(bool held) {
            foreach (var strip in new[] { line, fill }) {
                // EnableDependentAnimation is needed because WinUI skips Height animations unless
                // they are marked as dependent.
                var grow = new DoubleAnimation {
                    To = held ? 6 : 4, Duration = new Duration(TimeSpan.FromSeconds(.15)), EnableDependentAnimation = true,
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                Storyboard.SetTarget(grow, strip);
                Storyboard.SetTargetProperty(grow, "Height");
                var board = new Storyboard();
                board.Children.Add(grow);
                board.Begin();
            }
            // The time labels use the stronger Label brush while the bar is held.
            gone.Foreground = left.Foreground = held ? shell.look.Label : shell.look.Secondary;
        }

        public void OnPressed(object a, PointerRoutedEventArgs e) {
            // The press is ignored when the track has no controls, the bar is not laid out yet, or
            // pointer capture fails, so scrub stays null and later moves do nothing.
            if (!(shell.track ?? state).Track.Controls || bar.ActualWidth <= 0 || !bar.CapturePointer(e.Pointer)) return;
            scrub = Fraction(e);
            Hold(true);
            Paint();
            e.Handled = true;
        }

        public void OnMoved(object a, PointerRoutedEventArgs e) {
            // Moves without a prior accepted press are ignored.
            if (scrub is null) return;
            scrub = Fraction(e);
            Paint();
        }

        public void OnReleased(object a, PointerRoutedEventArgs e) {
            if (scrub is null) return;
            // The target is worked out before scrub is cleared, using the same minimum length of 1
            // as Paint.
            var to = Fraction(e) * Math.Max((shell.track ?? state).Track.Duration, 1);
            scrub = null;
            bar.ReleasePointerCaptures();
            if (shell.track is not null)
                shell.track = shell.track with { Position = to, AtUnixMs = DateTimeOffset.Now.ToUnixTimeMilliseconds() };
            // The seek target is in the same units as Position.
            shell.Command("seek", to);
            Hold(false);
            Paint();
            e.Handled = true;
        }

        public void OnCanceled(object a, PointerRoutedEventArgs e) {
            // A cancel sends no seek; the bar goes back to the playing position.
            if (scrub is null) return;
            scrub = null;
            Hold(false);
            Paint();
        }

        public void OnSizeChanged(object a, SizeChangedEventArgs e) { Paint(); }
    }

    /// <summary>The weather place field. The city is stored on Enter, on leaving the field and
    /// when the cross clears it.</summary>
    sealed class CityField
    {
        public Microsoft.UI.Xaml.Controls.TextBox field;
        public MiniShell shell;
        public Microsoft.UI.Xaml.Controls.Grid cross;

        public void Commit() {
            // The trimmed text is stored only when it differs from shell.City, so repeated Enter
            // presses and focus losses write nothing new.
            var typed = field.Text.Trim();
            if (typed != shell.City) shell.Change(x => x.WeatherCity = typed);
        }
        public void OnKeyDown(object a, KeyRoutedEventArgs e) {
            if (e.Key != Windows.System.VirtualKey.Enter) return;
            e.Handled = true;
            Commit();
        }
        public void OnLostFocus(object a, RoutedEventArgs b) { Commit(); }
        public void OnUnloaded(object a, RoutedEventArgs b) {
            // Delegate equality holds only for the same target and method, so commitCity is
            // cleared only while it still belongs to this field.
            if (shell.commitCity == new Action(Commit)) shell.commitCity = null;
        }
        public void ShowPlaceholder() {
            // The "type a place" placeholder appears only when NoLocation is set and no city is
            // stored.
            field.PlaceholderText = NoLocation && shell.City.Length == 0 ? L("Island.PlaceType") : L("Island.PlaceHere");
        }
        /// <summary>
        /// Clearing commits right away, so a stored city becomes an empty string.
        /// </summary>
        public void Clear() { field.Text = ""; Commit(); }
        public void ShowCross() { cross.Visibility = field.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed; }
        public void OnTextChanged(object a, TextChangedEventArgs b) { ShowCross(); }
    }

    /// <summary>Keeps the built-in delete button of a text box hidden and out of the tab order.</summary>
    sealed class NoClearButton
    {
        public Microsoft.UI.Xaml.Controls.TextBox field;

        public void HideDelete() {
            // Returns when the template has no DeleteButton or it is already unhittable, so the
            // load, resize and focus handlers can run this again and again.
            if (Find(field, "DeleteButton") is not FrameworkElement button || !button.IsHitTestVisible) return;
            // A MaxWidth of 0 removes the button's width from layout without touching its
            // Visibility.
            button.MaxWidth = 0;
            button.Opacity = 0;
            button.IsHitTestVisible = false;
            if (button is Control control) control.IsTabStop = false;
        }
        public void OnLoaded(object a, RoutedEventArgs b) { HideDelete(); }
        public void OnSizeChanged(object a, SizeChangedEventArgs b) { HideDelete(); }
        public void OnGotFocus(object a, RoutedEventArgs b) { HideDelete(); }
    }

    /// <summary>The Updates card: what the updater is doing, and the one button that fits it.</summary>
    sealed class UpdatesCard
    {
        public Microsoft.UI.Xaml.Controls.TextBlock status;
        public Func<Needle.Ipc.UpdateState> getter;
        /// <summary>
        /// Signature of the last rendered state; Refresh skips all work while it is unchanged.
        /// </summary>
        public string shown;
        public MiniShell shell;
        public Microsoft.UI.Xaml.FrameworkElement check;
        public Microsoft.UI.Xaml.Controls.Border slot;

        public bool Holds(Microsoft.UI.Xaml.Controls.Panel p) { return p.Children.Contains(status); }

        public void Refresh() { var u = getter();
            // The percentage divides by at least 1; e.g. Received 512 of Total 2048 gives 25, and
            // Total 0 gives 0.
            var now = $"{u.Phase}|{u.Release?.Version}|{u.Received*100/Math.Max(1L,u.Total)}|{u.Problem}|{u.LastCheckedMs}";
            if (now == shown) return;
            shown = now;
            // Defaults are reset first because only the available and failed cases change the
            // colour and weight.
            status.Foreground = shell.look.Secondary; status.FontWeight = Kit.Regular;
            // The check control shows only in the upToDate or idle phase and only after a check
            // has happened at least once.
            check.Visibility = u.Phase is "upToDate" or "idle" && u.LastCheckedMs is not null
                             ? Visibility.Visible : Visibility.Collapsed;
            switch (u.Phase)
            {
                case "checking": status.Text = L("Updates.Checking"); break;
                case "available":
                    status.Text = string.Format(L("Updates.Ready"), u.Release?.Version); status.Foreground = Look.Brush(Look.Blue);
                    status.FontWeight = Kit.Medium; break;
                case "downloading":
                    // With an unknown total the plain downloading text is used instead of a
                    // percentage.
                    status.Text = u.Total > 0 ? string.Format(L("Updates.Downloading"), u.Received * 100 / u.Total) : L("Updates.DownloadingPlain"); break;
                case "installing": status.Text = L("Updates.Installing"); break;
                case "failed": status.Text = u.Problem ?? ""; status.Foreground = Look.Brush(Look.Red); break;
                default:
                    // The default case covers upToDate, idle and any other phase; with no check
                    // yet it shows the "not yet" text.
                    if (u.LastCheckedMs is not { } ms) { status.Text = L("Updates.NotYet"); break; }
                    var d = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
                    // upToDate with a Problem uses the NoFeed text; a check made today shows the
                    // short time, an older one the abbreviated date.
                    status.Text = string.Format(L(u.Phase == "upToDate" && u.Problem is not null ? "Updates.NoFeed" : "Updates.Newest"),
                        d.Date == DateTime.Today ? d.ToString("t", System.Globalization.CultureInfo.CurrentCulture)
                                                  : d.ToString(AbbreviatedDate, System.Globalization.CultureInfo.CurrentCulture));
                    break; }
            var busy = u.Phase is "checking" or "downloading" or "installing";
            // Leaves a spinner that is already in the slot in place, so it is not replaced on
            // every busy refresh.
            if (busy && slot.Child is Microsoft.UI.Xaml.Controls.Grid spin && spin.Tag as string == "spinner") return;
            // Available or failed with a known release gives the Update button; busy phases give a
            // spinner; everything else, including failed without a release, gives Check.
            slot.Child = u.Phase is "available" or "failed" && u.Release is not null
                ? Kit.Button(shell.look, L("Updates.Update"), OpenUpdate, true)
                : busy ? shell.Spinner() : Kit.Button(shell.look, L("Updates.Check"), Check, true);
        }

        public void OpenUpdate() { shell.Command("open", null, "update"); }
        public void Check() { shell.Command("update.check", null); }
        /// <summary>
        /// Reads the current update state on each call.
        /// </summary>
        public bool AutoCheck() { return getter().AutoCheck; }
        /// <summary>The automatic-check switch.</summary>
        public void SetAutoCheck(bool on) { shell.Command("update.auto", on ? 1 : 0); }
        public void OpenWhatsNew() { shell.Command("open", null, "whatsnew"); }
    }

    /// <summary>The key sounds card.</summary>
    sealed partial class KeySoundsCard
    {
        public MiniShell shell;
        public Microsoft.UI.Xaml.Controls.Border icon;
        public Microsoft.UI.Xaml.Controls.TextBlock detail;
        public IReadOnlyList<Needle.Keys.KeySet> sets;
        public Microsoft.UI.Xaml.Controls.Border card;
        public Needle.Ui.Mini.MacSwitch toggle;

        /// <summary>
        /// Turning the sounds on also schedules SawKeySounds through shell.After; turning them off
        /// schedules nothing.
        /// </summary>
        public void SetKeySounds(bool on) { shell.Change(x => {
                x.KeySounds = on;
                if (on) shell.After(.3, SawKeySounds); }); }

        /// <summary>
        /// Reports the "keySounds" step to the shell's tour.
        /// </summary>
        public void SawKeySounds() { shell.TourSaw("keySounds"); }
    }
}
