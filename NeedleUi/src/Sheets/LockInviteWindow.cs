using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Needle.Localization;
using Needle.Ui.Mini;
using Windows.Foundation;

namespace Needle.Ui.Sheets;

/// <summary>The Needle Lock invite that follows the tour: what the lock screen shows, and the keys that lock.</summary>
public sealed class LockInviteWindow
{
    readonly NotchSheetWindow window = new(new Size(340, 190)) { ByTray = true };
    readonly TextBlock line = Kit.Text("", 13, Kit.Regular, Look.Brush(Look.White(0.75)), true);
    readonly TextBlock keys = Kit.Text("", 13, Kit.Semibold, Look.Brush(Colors.White));

    public bool Shown => window.Shown;

    public LockInviteWindow()
    {
        var page = new StackPanel { Spacing = 12, Padding = new Thickness(24) };
        page.Children.Add(Kit.Text(Strings.Get("Invite.Title"), 17, Kit.Semibold, Look.Brush(Colors.White)));
        page.Children.Add(line);
        page.Children.Add(keys);
        var ok = CodeSheet.SheetButton(Strings.Get("Invite.Ok"), true, () => window.Close_());
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        page.Children.Add(ok);
        window.SetContent(page);
        window.Closed_ += () => ((App)Application.Current).WindowClosed();
    }

    /// <summary>Up by the tray icon (the screen's corner without one); the line says whether music is playing to be seen on the lock.</summary>
    public void Show(int[]? anchor, bool music, string? shortcut)
    {
        line.Text = Kit.NoLoneWord(Strings.Get(music ? "Invite.Music" : "Invite.NoMusic"));
        keys.Text = shortcut is null ? "" : Strings.Format("Invite.Shortcut", shortcut);
        keys.Visibility = shortcut is null ? Visibility.Collapsed : Visibility.Visible;
        window.Open(anchor);
    }
}
