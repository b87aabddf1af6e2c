using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;
using WinRT.Interop;

namespace Needle.Ui.Sheets;

/// <summary>
/// A borderless sheet: it drops under the island's notch (or sits by the tray icon), holds one page,
/// and is hidden, not closed, so its page survives for the next opening. Needle is told while it is up.
/// </summary>
public sealed class NotchSheetWindow : Window
{
    readonly Border host;
    Size size;

    /// <summary>Set for a sheet that covers the island, so Needle hides the island while it is up.</summary>
    public bool HidesIsland { get; init; }

    /// <summary>Set for a sheet that sits by the tray icon rather than under the notch.</summary>
    public bool ByTray { get; init; }

    public bool Shown { get; private set; }

    /// <summary>Raised once the sheet is put away.</summary>
    public event Action? Closed_;

    public NotchSheetWindow(Size size)
    {
        this.size = size;
        host = new Border { CornerRadius = new CornerRadius(14), Background = Mini.Look.Brush(Colors.Black) };
        Content = host;
        if (AppWindow.Presenter is OverlappedPresenter panel)
        {
            panel.SetBorderAndTitleBar(false, false);
            panel.IsResizable = false;
            panel.IsMaximizable = false;
            panel.IsMinimizable = false;
        }
        AppWindow.IsShownInSwitchers = false;
        // A close from Windows (Alt+F4) only puts the sheet away.
        AppWindow.Closing += (_, e) =>
        {
            e.Cancel = true;
            Close_();
        };
    }

    public void SetContent(UIElement content) => host.Child = content;

    double Scale => Needle.Platform.Native.GetDpiForWindow(WindowNative.GetWindowHandle(this)) is var dpi and > 0 ? dpi / 96.0 : 1;

    /// <summary>A new size for the page, kept where the sheet stands.</summary>
    public void Resize(Size to)
    {
        size = to;
        if (Shown) AppWindow.ResizeClient(new SizeInt32((int)Math.Round(to.Width * Scale), (int)Math.Round(to.Height * Scale)));
    }

    /// <summary>Puts the sheet up and in front: under the anchor given (left, top, right, bottom in pixels), else at the top of the screen's middle, or by the tray its bottom right.</summary>
    public void Open(int[]? anchor)
    {
        var at = anchor is [var l, var t, var r, var b] ? new PointInt32((l + r) / 2, (t + b) / 2) : default;
        var work = (anchor is null ? DisplayArea.Primary : DisplayArea.GetFromPoint(at, DisplayAreaFallback.Nearest)).WorkArea;
        var scale = Scale;
        int w = (int)Math.Round(size.Width * scale), h = (int)Math.Round(size.Height * scale), gap = (int)Math.Round(12 * scale);
        int x, y;
        if (ByTray)
        {
            // Above the icon on a bottom taskbar, below it on a top one; the screen's corner without one.
            x = anchor is null ? work.X + work.Width - w - gap : at.X - w / 2;
            y = anchor is null ? work.Y + work.Height - h - gap : anchor[1] >= work.Y + work.Height / 2 ? anchor[1] - h - gap : anchor[3] + gap;
        }
        else
        {
            x = anchor is null ? work.X + (work.Width - w) / 2 : at.X - w / 2;
            y = anchor is null ? work.Y + gap : anchor[3] + gap;
        }
        x = Math.Clamp(x, work.X, Math.Max(work.X, work.X + work.Width - w));
        y = Math.Clamp(y, work.Y, Math.Max(work.Y, work.Y + work.Height - h));
        AppWindow.MoveAndResize(new RectInt32(x, y, w, h));
        AppWindow.Show(activateWindow: true);
        Activate();
        if (Shown) return;
        Shown = true;
        ((App)Application.Current).NotchSheetUp(this, true);
    }

    /// <summary>Keeps the sheet above other windows, or lets them over it.</summary>
    public void KeepOnTop(bool on)
    {
        if (AppWindow.Presenter is OverlappedPresenter panel) panel.IsAlwaysOnTop = on;
    }

    /// <summary>Puts the sheet away and says so.</summary>
    public void Close_()
    {
        if (!Shown) return;
        Shown = false;
        AppWindow.Hide();
        ((App)Application.Current).NotchSheetUp(this, false);
        Closed_?.Invoke();
    }
}
