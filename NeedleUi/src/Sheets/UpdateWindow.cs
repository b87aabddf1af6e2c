using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Needle.Localization;
using Needle.Ui.Mini;
using Windows.Foundation;
using static Needle.Ui.Sheets.CodeSheet;
using static Needle.Ui.Sheets.ShapedWindow;

namespace Needle.Ui.Sheets;

/// <summary>The update window: the release Needle found, its download, and install, cancel or later — Needle does the work.</summary>
public sealed class UpdateWindow
{
    readonly NotchSheetWindow window = new(new Size(380, 200));
    readonly TextBlock title = Kit.Text("", 17, Kit.Semibold, Look.Brush(Colors.White));
    readonly TextBlock detail = Kit.Text("", 12, Kit.Regular, Look.Brush(Look.White(0.6)), true);
    // The download's bar: a faint track, and a white fill as wide as the share received.
    readonly Border fill = new() { Height = 4, CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left, Background = Look.Brush(Colors.White) };
    readonly Border progress;
    double received;
    readonly FrameworkElement install, cancel;

    public bool Shown => window.Shown;

    /// <summary>Raised once the window is put away.</summary>
    public event Action? Closed_;

    public UpdateWindow()
    {
        progress = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = Look.Brush(Look.White(0.15)), Child = fill };
        progress.SizeChanged += (_, _) => fill.Width = progress.ActualWidth * received;
        var page = new StackPanel { Spacing = 12, Padding = new Thickness(24) };
        page.Children.Add(title);
        page.Children.Add(detail);
        page.Children.Add(progress);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(CodeSheet.SheetButton(Strings.Get("Update.Later"), false, () => { Command("update.later", "Later"); window.Close_(); }));
        buttons.Children.Add(cancel = CodeSheet.SheetButton(Strings.Get("Update.Cancel"), false, () => Command("update.cancel")));
        buttons.Children.Add(install = CodeSheet.SheetButton(Strings.Get("Update.Install"), true, () => Command("update.install")));
        page.Children.Add(buttons);
        window.SetContent(page);
        window.Closed_ += () =>
        {
            // Put away mid-download, the download goes on; Needle is told.
            if (App.State.Update?.Phase == "downloading") Command("update.hidden");
            Closed_?.Invoke();
        };
        App.StateChanged += Guarded("update: state", Follow);
    }

    public void Open()
    {
        Follow();
        window.Open(null);
    }

    /// <summary>Shows where the update stands.</summary>
    void Follow()
    {
        var update = App.State.Update;
        var phase = update?.Phase ?? "idle";
        title.Text = update?.Release is { } release ? Strings.Format("Update.Version", release.Version) : Strings.Get("Update.Title");
        detail.Text = Kit.NoLoneWord(phase == "failed" ? update!.Problem : Strings.Get("Update." + phase));
        progress.Visibility = phase == "downloading" ? Visibility.Visible : Visibility.Collapsed;
        received = update is { Total: > 0 } ? Math.Clamp((double)update.Received / update.Total, 0, 1) : 0;
        fill.Width = progress.ActualWidth * received;
        install.Visibility = phase is "available" or "ready" ? Visibility.Visible : Visibility.Collapsed;
        cancel.Visibility = phase == "downloading" ? Visibility.Visible : Visibility.Collapsed;
    }
}
