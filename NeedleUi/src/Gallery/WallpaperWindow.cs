/*
 * Hosts the wallpaper gallery in a window that is reused rather than destroyed. The constructor
 * builds a WallpaperGallery store over bundled and downloaded wallpaper files, and wires key
 * input, closing and app-state events. Open sizes the window to the monitor under the cursor and
 * rebuilds the WallpaperView only when the width or scale has changed, then opens the store and
 * loads thumbnails. Key presses and view callbacks drive the store, and each finished set is
 * reported to the app through SetDone. While shown, OnStateChanged keeps artwork, entitlement and
 * the desktop wallpaper in step; Hide keeps the instance alive for the next Open.
 */
using Windows.Graphics;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Needle.Diagnostics;
using Needle.Desktop;
using Needle.Ipc;
using Needle.Localization;
using Needle.Platform;
using Needle.Wallpapers;

using System.Net.Http;
using WinRT.Interop;
namespace Needle.Ui.Gallery;

///<summary>The wallpaper gallery window: fixed size, centred on the monitor under the
///cursor, and hidden rather than closed.</summary>
public sealed class WallpaperWindow : Window
{
    /// <summary>
    /// Static, so every instance shares one client, with a 30 second timeout on each request.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Aspect is 20:13, so the widest view of 1200 is round(1200 / 1.538…) = 780 tall.
    /// </summary>
    const double MaxWidth = 1200, Aspect = 20.0 / 13;

    public bool Shown { get; private set; }
    public event Action? Hidden;

    readonly ContentControl keys;
    readonly IWallpaperFiles files;
    readonly WallpaperGallery store;
    WallpaperView? view;
    double viewWidth, viewScale;
    /// <summary>
    /// The Allowed value the view was last drawn with, so that OnStateChanged redraws only when it
    /// flips.
    /// </summary>
    bool? drawnAllowed;
    /// <summary>
    /// The App.State.Wallpaper value last seen, so that store.DesktopChanged runs only on a real
    /// change.
    /// </summary>
    long? wallpaperSeen;

    public WallpaperWindow()
    {
        // This focusable container takes KeyDown for the whole window and holds the current view
        // as its content.
        keys = new ContentControl { IsTabStop = true, UseSystemFocusVisuals = false,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsResizable = false; presenter.IsMaximizable = false; presenter.IsMinimizable = true;
        }
        Title = Strings.Get("Wallpapers.Title");
        ExtendsContentIntoTitleBar = true;
        var titleBar = AppWindow.TitleBar;
        titleBar.ButtonBackgroundColor = Colors.Transparent; titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        titleBar.ButtonForegroundColor = Colors.White; titleBar.ButtonInactiveForegroundColor = ColorHelper.FromArgb(0xa0, 0xff, 0xff, 0xff);
        titleBar.ButtonHoverBackgroundColor = ColorHelper.FromArgb(0x28, 0xff, 0xff, 0xff);
        titleBar.BackgroundColor = Colors.Black; titleBar.InactiveBackgroundColor = Colors.Black;

        // Server() is read once here, so a later change to the server setting does not reach this
        // window.
        files = new BundledWallpapers(new WallpaperFiles(http, Server()));
        store = new WallpaperGallery(files, new DesktopWallpaper(), () => App.EntitledStatus(), () => App.State.WallpaperSet, null, () => WallpaperTargets.LockPicture(App.State.Settings));
        store.SetDone += SetDone;

        keys.Background = new SolidColorBrush(Colors.Black);
        keys.KeyDown += KeyPressed;
        Content = keys;

        // Closing is cancelled so the window and its view survive; Hide runs instead and Open
        // reuses them.
        AppWindow.Closing += (_, e) => { e.Cancel = true; Hide(); };
        App.StateChanged += OnStateChanged;
    }

    static void SetDone(WallpaperSetDone done)
    {
        var app = (App)Application.Current;
        // When the target includes the lock screen and settings are loaded, the lock picture is
        // stored in the settings and sent before the wallpaper.set command.
        if (WallpaperTargets.HasLock(done.Target) && App.State.Settings is { } settings)
        {
            WallpaperTargets.PutOnLock(settings, done.Path);
            app.SendSettings(settings);
        }
        app.Send(new UiMessage { Type = "command", Name = "wallpaper.set", WallpaperSet = done.Desktop,
            WallpaperTarget = WallpaperTargets.Key(done.Target) });
    }

    /// <summary>The ids of the monitors, in WallpaperMonitors' order. Empty when the
    /// desktop wallpaper interface cannot say.</summary>
    static IReadOnlyList<string> Displays()
    {
        try
        {
            var d = new DesktopWallpaper();
            var list = new List<string>();
            // Ids follow WallpaperMonitors.Ordered over the placed monitors, which is the order
            // the view receives.
            list.AddRange(from m in WallpaperMonitors.Ordered(d.Placed()) select m.Id);
            return list;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidCastException)
        {
            // A COM or cast failure from the desktop wallpaper interface gives the view an empty
            // list instead of an exception.
            return [];
        }
    }

    /// <summary>The Span menu action: behind the lock it opens the code offer; turning
    /// it on first applies the selected wallpaper when it is not already on the
    /// desktop, then the choice is stored.</summary>
    async Task SpanThePicked(bool on)
    {
        // While locked, the toggle only opens the code offer and leaves the stored Span choice
        // unchanged.
        if (WallpaperFxLock.Locked(App.EntitledStatus()))
        {
            ((App)Application.Current).Send(new UiMessage { Type = "command", Name = "open", Text = "code" });
            return;
        }
        // The apply is awaited so Span is stored only after the selected wallpaper is on the
        // desktop; turning Span off applies nothing.
        if (on && store.Selected is { } season && season.Id != store.OnDesktop && store.Allowed)
            await store.ApplyAsync();
        SetSpan(on);
    }

    /// Sets Span in the current settings and sends them to the app.
    static void SetSpan(bool on)
    {
        var settings = App.State.Settings;
        // Before settings arrive there is nothing to change or send, so the toggle is dropped.
        if (settings is null) return;
        settings.WallpaperSpan = on;
        ((App)Application.Current).SendSettings(settings);
    }

    static Uri? Server()
    {
        var s = App.State.Settings;
        // Yields the wallpapersServer entry only when it is a JSON string holding an absolute URI;
        // anything else gives null.
        return s?.Other?.TryGetValue("wallpapersServer", out var v) == true && v.ValueKind == System.Text.Json.JsonValueKind.String && Uri.TryCreate(v.GetString(), UriKind.Absolute, out var u) ? u : null;
    }

    public async Task Open()
    {
        // An open window is only brought forward, keeping its size and position.
        if (Shown) { Activate(); return; }
        var monitor = Monitors.UnderCursor();
        double w = (monitor.Work.Right - monitor.Work.Left) / monitor.Scale, h = (monitor.Work.Bottom - monitor.Work.Top) / monitor.Scale;
        // The width in view units is the least of 1200, 88% of the work width, and the width that
        // fits 92% of the work height at 20:13; a 1920×1040 work area at scale 1 gives min(1200,
        // 1689.6, 1472) = 1200.
        double width = Math.Round(Math.Min(MaxWidth, Math.Min(w * 0.88, h * 0.92 * Aspect)));
        // The old view is detached before it is replaced.
        if (view is null || viewWidth != width || viewScale != monitor.Scale)
        {
            view?.Detach();
            // Span reads the settings on each call and counts as on only while the lock is off.
            view = new WallpaperView(store, files, width, Buy, (id, target) => { _ = store.ApplyAsync(id, target); }, monitor.Scale, 33554432L) { Displays = Displays, SpanOn = () => (App.State.Settings?.WallpaperSpan ?? false) && !WallpaperFxLock.Locked(App.EntitledStatus()), SpanLocked = () => WallpaperFxLock.Locked(App.EntitledStatus()), SetSpan = on => SpanThePicked(on) };
            viewWidth = width; viewScale = monitor.Scale;
            keys.Content = view;
        }
        view.Opened();
        view.SetArtwork(App.State.Track is not null ? App.State.Artwork : null);
        drawnAllowed = store.Allowed;
        // Sizes are in physical pixels: width 1200 at scale 1.5 gives 1800 × round(780 × 1.5) =
        // 1800 × 1170.
        int windowWidth = (int)Math.Round(width * monitor.Scale), windowHeight = (int)Math.Round(Math.Round(width / Aspect) * monitor.Scale);
        AppWindow.ResizeClient(new SizeInt32(windowWidth, windowHeight)); var size = AppWindow.Size;
        // Centres the outer window size, frame included, within the work area.
        AppWindow.Move(new PointInt32(monitor.Work.Left + (monitor.Work.Right - monitor.Work.Left - size.Width) / 2, monitor.Work.Top + (monitor.Work.Bottom - monitor.Work.Top - size.Height) / 2));
        AppWindow.Show(true); Activate(); Native.SetForegroundWindow(WindowNative.GetWindowHandle(this));
        Shown = true; keys.Focus(FocusState.Programmatic);
        // Queued after the window is shown, so the height check sees the finished layout.
        FitToPainting(windowWidth, windowHeight);
        // Recorded before the store loads, so that later state changes are compared with the
        // wallpaper present at opening.
        wallpaperSeen = App.State.Wallpaper;
        await store.OpenAsync();
        // Thumbnails load only after OpenAsync has filled store.Shown.
        await view.LoadThumbnails(store.Shown);
    }

    ///<summary>Corrects any gap between the height the content was drawn at and the
    ///height asked for, once the layout has run.</summary>
    void FitToPainting(int w, int h)
    {
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // Skips the check when the window was hidden in the meantime or has no XamlRoot yet.
            if (!Shown || keys.XamlRoot is not { } root) return;
            int drawn = (int)Math.Round(keys.ActualHeight * root.RasterizationScale);
            // A gap of one pixel is left as rounding, and a zero height means layout has not
            // produced a size.
            if (drawn <= 0 || Math.Abs(drawn - h) <= 1) return;
            Log.Info($"wallpapers: the window's content was {drawn} px tall for a {h} px painting; fitted");
            // Adds the shortfall once: asked for 780, drawn at 748, so the client becomes 812.
            AppWindow.ResizeClient(new SizeInt32(w, h + (h - drawn)));
        });
    }

    public void Hide()
    {
        AppWindow.Hide(); Shown = false;
        // The view is kept and only told to forget, and the panel flag is reset for the next Open.
        view?.Forget();
        store.PanelHidden = false;
        Hidden?.Invoke();
        ((App)Application.Current).WindowClosed();
    }

    void Buy()
    {
        ((App)Application.Current).Send(new UiMessage { Type = "command", Name = "open", Text = "code" });
    }

    void KeyPressed(object? sender, KeyRoutedEventArgs e)
    {
        // While the menu is open, arrows, Enter and Escape go to it; any other key closes the menu
        // and then gets normal handling.
        if (view?.MenuOpen == true)
        {
            switch (e.Key)
            {
                case Windows.System.VirtualKey.Up: view.MoveMenu(-1); e.Handled = true; return;
                case Windows.System.VirtualKey.Down: view.MoveMenu(1); e.Handled = true; return;
                case Windows.System.VirtualKey.Enter: view.PickMenu(); e.Handled = true; return;
                case Windows.System.VirtualKey.Escape: view.CloseMenu(); e.Handled = true; return;
                default: view.CloseMenu(); break;
            }
        }
        switch (e.Key)
        {
            case Windows.System.VirtualKey.Left: store.Move(-1); break;
            case Windows.System.VirtualKey.Right: store.Move(1); break;
            // Enter applies the selection when allowed, and otherwise opens the code offer.
            case Windows.System.VirtualKey.Enter: if (store.Allowed) _ = store.ApplyAsync(); else Buy(); break;
            case Windows.System.VirtualKey.Space: view?.TogglePanel(); break;
            case Windows.System.VirtualKey.Escape: Hide(); break;
            case Windows.System.VirtualKey.Application: if (store.Allowed) view?.OpenMenu(); break;
            // Unlisted keys stay unhandled and pass on.
            default: return;
        }
        e.Handled = true;
    }

    /// Keeps an open gallery in step with the app's state: the artwork, the
    /// entitlement, the desktop's wallpaper and the lock.
    void OnStateChanged()
    {
        // A hidden window ignores changes; Open refreshes the artwork, Allowed and wallpaper
        // itself.
        if (!Shown) return;
        view?.SetArtwork(App.State.Track is not null ? App.State.Artwork : null);
        if (store.Allowed != drawnAllowed) { drawnAllowed = store.Allowed; view?.Redraw(); }
        if (App.State.Wallpaper != wallpaperSeen) { wallpaperSeen = App.State.Wallpaper; store.DesktopChanged(); }
        // Called on every change while shown, unlike the guarded steps above.
        store.LockChanged();
    }
}
