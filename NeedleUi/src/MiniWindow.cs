using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Needle.Diagnostics;
using Needle.Ipc;
using Needle.Launch;
using Needle.Platform;
using Needle.Platform.Shell;
using Needle.Ui.Mini;
using WinRT.Interop;
using Windows.Graphics;
using Native = Needle.Platform.Native;

namespace Needle.Ui;

/// <summary>
/// The mini player's window: a small resizable window with the player drawn
/// into its title bar, hidden rather than closed.
/// </summary>
public sealed partial class MiniWindow : Window
{
    public const int Width = 620;
    public const int Height = 540;
    bool minimised, active;
    MiniShell shell;
    bool identity;
    bool scaleFollowed;
    // Tells Windows which parts of the title bar pass their clicks through to
    // the player's own controls (see FollowCaption).
    InputNonClientPointerSource nonClient;
    bool passthroughFailing;
    // The frame Windows keeps around the client area, last measured while the
    // window was restored; the minimum size and the placement add it back on.
    static (int Left, int Top, int Right, int Bottom) frame;
    const string ContentClass = "Microsoft.UI.Content.DesktopChildSiteBridge";
    int opens;
    const uint KeepPlace = Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE;

    [LibraryImport("user32.dll", EntryPoint = "GetClassNameW")]
    private static unsafe partial int GetClassName(nint hwnd, char* name, int max);

    [LibraryImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool SetWindowSubclass(nint hwnd, delegate* unmanaged<nint, uint, nint, nint, nuint, nuint, nint> proc, nuint id, nuint data);

    /// <summary>How long a start waits for Needle's first state before it goes on without it.</summary>
    public static readonly TimeSpan AskWhilePrestarting = TimeSpan.FromSeconds(5);

    /// <summary>Hooks the window so that Windows asks MinimumSizeHook for its least size.</summary>
    unsafe void HoldMinimumSize()
    {
        if (!SetWindowSubclass(Hwnd, &MinimumSizeHook, 1, 0))
            Log.Warn("mini: no minimum size (Windows' error " + Marshal.GetLastSystemError() + ")");
    }

    bool shown;
    public bool Shown => shown;
    public bool OnScreen => shown && Native.IsWindowVisible(Hwnd) && !Native.IsIconic(Hwnd);
    nint Hwnd => WindowNative.GetWindowHandle(this);

    // When this window last lost activation: Reopen uses how long ago that was
    // to tell what a toggle or an open is asking for.
    long deactivatedAt = -10000;

    public MiniWindow()
    {
        if (AppWindow.Presenter is OverlappedPresenter panel)
        {
            panel.SetBorderAndTitleBar(true, true);
            panel.IsResizable = true;
            panel.IsMaximizable = true;
            panel.IsMinimizable = true;
            panel.IsAlwaysOnTop = false;
        }
        ExtendIntoTitleBar();
        // The --render- runs stay out of Alt+Tab and the taskbar switchers, and TakeIdentity skips
        // them too.
        AppWindow.IsShownInSwitchers = !Environment.GetCommandLineArgs().Any(a => a.StartsWith("--render-", StringComparison.Ordinal));
        Title = Localization.Strings.Get("App.Name");
        TakeIdentity();
        HoldMinimumSize();
        PerformanceBackdrop.Follow(this, () => App.State.Settings?.MiniTheme ?? "album");

        Activated += (_, e) =>
        {
            var active = e.WindowActivationState != WindowActivationState.Deactivated;
            // Only a change from active to inactive stamps the time. A repeated deactivation does
            // not push deactivatedAt later.
            if (this.active && !active)
                deactivatedAt = Environment.TickCount64;
            this.active = active;
            FollowMinimised();
            if (active && OnScreen)
                TakeFocus();
        };
        AppWindow.Changed += (_, e) =>
        {
            if (e.DidPositionChange || e.DidSizeChange || e.DidVisibilityChange || e.DidPresenterChange)
                FollowMinimised();
            // What counts as the title bar is measured from the client area,
            // so a fresh size has to be measured again.
            if (e.DidSizeChange || e.DidPresenterChange || e.DidVisibilityChange)
                FollowCaption();
        };
        AppWindow.Closing += (_, e) =>
        {
            // Closing is always cancelled. The window is only ever hidden, so the player and its
            // page survive for the next open.
            e.Cancel = true;
            Hide();
        };
    }

    /// <summary>
    /// The player is drawn over the title bar row, so that no title bar is
    /// left above it.
    /// </summary>
    void ExtendIntoTitleBar()
    {
        if (!AppWindowTitleBar.IsCustomizationSupported())
        {
            Log.Warn("mini: Windows can't extend the content into the title bar here; its own title bar stays above the page");
            return;
        }
        ExtendsContentIntoTitleBar = true;
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        CaptionColours(true);
    }

    /// <summary>
    /// The caption buttons' colours, matched to the player's dark or light look.
    /// </summary>
    void CaptionColours(bool dark)
    {
        Windows.UI.Color Ink(byte v) => Microsoft.UI.ColorHelper.FromArgb(255, v, v, v);
        Windows.UI.Color Wash(double a) => dark ? Look.White(a) : Look.Black(a);

        if (!AppWindowTitleBar.IsCustomizationSupported())
            return;

        var bar = AppWindow.TitleBar;
        bar.ButtonBackgroundColor = Colors.Transparent;
        bar.ButtonInactiveBackgroundColor = Colors.Transparent;
        bar.ButtonForegroundColor = dark ? Ink(255) : Ink(26);
        bar.ButtonHoverForegroundColor = dark ? Ink(255) : Ink(26);
        bar.ButtonHoverBackgroundColor = Wash(dark ? 0.0605 : 0.0373);
        bar.ButtonPressedForegroundColor = dark ? Ink(200) : Ink(94);
        bar.ButtonPressedBackgroundColor = Wash(dark ? 0.0419 : 0.0241);
        bar.ButtonInactiveForegroundColor = dark ? Ink(113) : Ink(155);
    }

    /// <summary>
    /// Gives the window Needle.exe's taskbar identity (its icon, name and
    /// relaunch command) when that executable is beside this one.
    /// </summary>
    void TakeIdentity()
    {
        if (Environment.GetCommandLineArgs().Any(a => a.StartsWith("--render-", StringComparison.Ordinal)))
            return;

        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "Needle.ico");
        try
        {
            if (File.Exists(icon))
                AppWindow.SetIcon(icon);
        }
        catch (Exception e)
        {
            Log.Warn("mini: no window icon (" + e.GetType().Name + ")");
        }

        var exe = Path.Combine(AppContext.BaseDirectory, "Needle.exe");
        if (!File.Exists(exe))
        {
            Log.Info("mini: no Needle.exe beside NeedleUi.exe; the window keeps NeedleUi's taskbar identity");
            return;
        }

        // The fourth value names the icon as the file path and index zero inside Needle.exe.
        identity = WindowAppId.Set(Hwnd,
            "\"" + exe + "\"",   // quoted, so that a path with a space stays one path
            Localization.Strings.Get("App.Name"),
            exe + ",0");
    }

    /// <summary>
    /// Takes the window's own taskbar identity off again.
    /// </summary>
    public void ForgetIdentity()
    {
        if (!identity)
            return;
        identity = false;
        WindowAppId.Clear(Hwnd);
    }

    /// <summary>
    /// Builds the player and wires its keys, its look and its title row. Done
    /// once; nothing is shown here.
    /// </summary>
    public void Prepare()
    {
        if (shell is not null)
            return;

        var made = new MiniShell();
        shell = made;
        Content = made;
        Startup.Mark("content");
        made.IsTabStop = true;                 // so it can hold the keyboard
        made.UseSystemFocusVisuals = false;
        made.KeyDown += (_, e) =>
        {
            if (!OnScreen)
                return;
            if (e.Key == Windows.System.VirtualKey.Escape)
            {
                e.Handled = true;
                // Escape first clears a search, then goes back a page, and hides the window only
                // if neither applies.
                if (!made.SearchEscape() && !made.GoBack())
                    Hide();
            }
            else if (e.Key == Windows.System.VirtualKey.Back
                && e.OriginalSource is not Microsoft.UI.Xaml.Controls.TextBox
                && made.GoBack())
            {
                e.Handled = true;
            }
            else if (e.OriginalSource is not Microsoft.UI.Xaml.Controls.TextBox && made.ScrollByKey(e.Key))
            {
                e.Handled = true;
            }
        };
        made.CloseAsked += () =>
        {
            if (OnScreen)
                Hide();
        };
        made.LookChanged += CaptionColours;
        CaptionColours(made.Dark);

        if (AppWindowTitleBar.IsCustomizationSupported())
            SetTitleBar(made.TitleBarRow);
        made.CaptionChanged += FollowCaption;
        made.Loaded += (_, _) =>
        {
            // Loaded fires on every mount; the XamlRoot's Changed handler is
            // added only once.
            if (made.XamlRoot is { } root && !scaleFollowed)
            {
                scaleFollowed = true;
                root.Changed += (_, _) => FollowCaption();
            }
            FollowCaption();
        };
    }

    /// <summary>
    /// Fits the player's title row to the caption buttons, and tells Windows
    /// which parts of the title bar are the player's own controls, so that
    /// their clicks pass through to them.
    /// </summary>
    void FollowCaption()
    {
        var xaml = shell?.XamlRoot;
        if (xaml is null)
            return;
        // A minimised window's title-bar metrics are not its real ones, so the regions are left as
        // they were.
        if (AppWindow.Presenter is OverlappedPresenter done && done.State == OverlappedPresenterState.Minimized)
            return;

        var scale = xaml.RasterizationScale;
        var ours = AppWindow.TitleBar;

        // The title row, in pixels, from the caption buttons' height and inset.
        var (top, view) = MiniAppWindow.TitleRow(ours.Height, ours.RightInset, scale);

        // FitTitleRow takes layout units, so the pixel values are divided by the rasterisation
        // scale. At 150% scale, 48 px becomes 32.
        shell.FitTitleRow(top / scale, view / scale);

        // Measured only while restored, when the frame is the ordinary one.
        if (AppWindow.Presenter is OverlappedPresenter current && current.State == OverlappedPresenterState.Restored)
            if (MeasureFrame(Hwnd) is { } exact)
                frame = exact;

        var caption = shell.CaptionFree
            // The player's own parts of the title row, as it measures them.
            ? MiniAppWindow.KeptRects(AppWindow.ClientSize.Width, top, view, shell.TitleKept(), scale)
            // The whole row is the caption: nothing of it is kept.
            : MiniAppWindow.KeptRects(AppWindow.ClientSize.Width, top, view, [], scale);

        // A message only when the regions change: this is otherwise called on
        // every layout pass while the window's size settles.
        if (caption.SequenceEqual(passthrough))
            return;
        try
        {
            // The pointer source is fetched once and reused for every later update.
            nonClient ??= InputNonClientPointerSource.GetForWindowId(AppWindow.Id);
            if (caption.Count is 0)
                nonClient.ClearRegionRects(NonClientRegionKind.Passthrough);
            else
                nonClient.SetRegionRects(NonClientRegionKind.Passthrough,
                    caption.Select(r => new RectInt32(r.Item1, r.Item2, r.Item3, r.Item4)).ToArray());
            // The regions are remembered only after Windows accepts them. After a failure the next
            // call tries again, even with the same rectangles.
            passthrough = caption;
            if (passthroughFailing)
                Log.Info("mini: Windows took the title bar's passthrough (the tour, a way back) again");
            passthroughFailing = false;
        }
        catch (Exception e)
        {
            // The warning is logged once per run of failures, and the Info line marks recovery, so
            // a failure that repeats on every layout pass does not flood the log.
            if (!passthroughFailing) Log.Warn($"mini: Windows took no change of the title bar's passthrough (the tour, a way back) ({e.GetType().Name}: {e.Message})");
            passthroughFailing = true;
        }
    }

    List<(int X, int Y, int Width, int Height)> passthrough = [];

    /// <summary>
    /// Keeps the window's minimum size at the player's least client size on
    /// its monitor, plus the frame.
    /// </summary>
    [UnmanagedCallersOnly]
    static unsafe nint MinimumSizeHook(nint hwnd, uint msg, nint wParam, nint lParam, nuint id, nuint data)
    {
        var result = Native.DefSubclassProc(hwnd, msg, wParam, lParam);
        // The default result is taken first and only the minimum track size is raised afterwards,
        // so Windows' own values stay as a floor. The null check guards the pointer dereference.
        if (msg == 0x0024 && lParam != 0)   // WM_GETMINMAXINFO
        {
            // An exception must not unwind through this unmanaged callback into Windows, so any
            // failure leaves the default minimum in place.
            try
            {
                LeastSize(hwnd, (Native.MINMAXINFO*)lParam);
            }
            catch (Exception)
            {
                // nothing may be thrown back into Windows from here
            }
        }
        return result;
    }

    static unsafe void LeastSize(nint hwnd, Native.MINMAXINFO* info)
    {
        var monitor = new Native.MONITORINFOEX { cbSize = sizeof(Native.MONITORINFOEX) };
        if (!Native.GetMonitorInfo(Native.MonitorFromWindow(hwnd, 2u), ref monitor))   // the nearest monitor
            return;
        var dpi = Native.GetDpiForWindow(hwnd);
        // A DPI of zero, when the call fails, falls back to a scale of 1 rather than dividing into
        // a zero scale.
        var (width, height) = MiniAppWindow.MinimumClient(monitor.rcWork.Left, monitor.rcWork.Top, monitor.rcWork.Right, monitor.rcWork.Bottom, dpi > 0 ? dpi / 96.0 : 1);
        // MinimumClient is a client size. The window's minimum includes its frame, so the last
        // measured frame is added. Example: a 400 px client with 8 px side borders needs 416.
        info->ptMinTrackSize.X = Math.Max(info->ptMinTrackSize.X, width + frame.Left + frame.Right);
        info->ptMinTrackSize.Y = Math.Max(info->ptMinTrackSize.Y, height + frame.Top + frame.Bottom);
    }

    /// <summary>
    /// Where the client area sits in the window: the border and caption
    /// Windows keeps on each side. Nothing while minimised or maximised.
    /// </summary>
    static (int Left, int Top, int Right, int Bottom)? MeasureFrame(nint hwnd)
    {
        // MeasureFrame returns nothing in these states, and callers keep the frame they last had.
        if (Native.IsIconic(hwnd) || Native.IsZoomed(hwnd))
            return null;
        Native.RECT outer = default;
        if (!Native.GetWindowRect(hwnd, ref outer) || ContentRect(hwnd) is not { } inner)
            return null;
        return (inner.Left - outer.Left, inner.Top - outer.Top, outer.Right - inner.Right, outer.Bottom - inner.Bottom);
    }

    /// <summary>
    /// The player's content on screen: the client area, or the content's own
    /// child window where that lies inside it.
    /// </summary>
    internal static Native.RECT? ContentRect(nint hwnd)
    {
        Native.RECT client = default;
        if (!Native.GetClientRect(hwnd, ref client) || client.Width <= 0 || client.Height <= 0)
            return null;
        Native.POINT corner = default;
        if (!Native.ClientToScreen(hwnd, ref corner))
            return null;
        var whole = new Native.RECT { Left = corner.X, Top = corner.Y, Right = corner.X + client.Width, Bottom = corner.Y + client.Height };

        Native.RECT inner = default;
        if (ContentWindow(hwnd) is not { } content || !Native.GetWindowRect(content, ref inner))
            return whole;
        // The content child's rectangle is used only when it is non-empty and lies wholly inside
        // the client area. Otherwise the whole client area stands in.
        return inner.Width > 0 && inner.Height > 0
            && inner.Left >= whole.Left && inner.Top >= whole.Top && inner.Right <= whole.Right && inner.Bottom <= whole.Bottom
            ? inner
            : whole;
    }

    /// <summary>
    /// The child window that holds the content, found by its class name.
    /// </summary>
    internal static unsafe nint? ContentWindow(nint hwnd)
    {
        char* name = stackalloc char[64];
        for (var w = Native.GetWindow(hwnd, Native.GW_CHILD); w != 0; w = Native.GetWindow(w, Native.GW_HWNDNEXT))
        {
            var length = GetClassName(w, name, 64);
            // A negative length from a failed GetClassName is clamped to zero, which matches no
            // class name. The 64-char buffer is ample for ContentClass.
            if (new ReadOnlySpan<char>(name, Math.Max(0, length)).SequenceEqual(ContentClass.AsSpan()))
                return w;
        }
        return null;
    }

    public void Toggle(Action drawn = null) => Reopen(toggle: true, drawn);
    public void Open(Action drawn = null) => Reopen(toggle: false, drawn);

    void Reopen(bool toggle, Action drawn)
    {
        FollowMinimised();
        // Still waiting to be put up (see Show): a toggle takes that back.
        if (shown && !OnScreen && !minimised)
        {
            if (toggle)
                Hide();
            return;
        }

        var code = MiniAppWindow.CodeOnRestore(App.State.Licence?.Status);
        // The milliseconds since the last deactivation are passed so that a toggle arriving just
        // after a click elsewhere took focus can be told apart from one made while the window was
        // left behind.
        var pause = MiniAppWindow.StateOf(shown, minimised, active, Environment.TickCount64 - deactivatedAt);
        switch (MiniAppWindow.Decide(pause, toggle, code))
        {
        case MiniOpenStep.Close:
            Hide();
            break;
        case MiniOpenStep.Restore:
            if (AppWindow.Presenter is OverlappedPresenter presenter)
                presenter.Restore(activateWindow: true);
            FollowMinimised();
            Front(drawn);
            break;
        case MiniOpenStep.Front:
            Front(drawn);
            break;
        case MiniOpenStep.Code:
            CodeInstead();
            break;
        default:
            Show(drawn);
            break;
        }
    }

    /// <summary>
    /// From hidden: while the player is still taking its first snapshot, that
    /// is waited for (bounded) before the window is shown at all.
    /// </summary>
    void Show(Action drawn)
    {
        Prepare();
        if (!OnScreen && !shell.Taking.IsCompleted)
        {
            // Shown is set before the wait so that a second toggle during it reaches the early
            // branch in Reopen and hides it. Meanwhile OnScreen stays false.
            shown = true;
            OpenWhenTaken(++opens, drawn);
            return;
        }
        OpenNow(drawn);
    }

    async Task OpenWhenTaken(int open, Action drawn)
    {
        // The wait is capped at 150 ms: a first snapshot that never finishes delays the window by
        // at most that, never leaves it unshown.
        await Task.WhenAny(shell.Taking, Task.Delay(150));
        if (open != opens || !shown)
            return;
        // OpenNow runs only if no Hide or later Show has bumped opens since this wait began, and
        // the window is still meant to be shown. So a stale wait never brings the window back.
        OpenNow(drawn);
    }

    void OpenNow(Action drawn)
    {
        var was = OnScreen;
        if (!was)
        {
            // A minimised or maximised window is restored without activation. Place then sets its
            // position and size, and ComeForward activates it.
            if (AppWindow.Presenter is OverlappedPresenter presenter
                and { State: OverlappedPresenterState.Minimized or OverlappedPresenterState.Maximized })
                presenter.Restore(activateWindow: false);
            minimised = false;
            Place();
        }
        shown = true;
        ComeForward();
        // TakeFocus is told this is an opening only when the window was not already on screen. A
        // window that was up keeps the focus where it was.
        TakeFocus(opening: !was);
        shell.Seen(true);

        if (drawn is not null)
            Startup.NextFrame(drawn);
        Startup.WatchFirstFrame("mini");
    }

    /// <summary>
    /// Asked again while the window is already up: brought forward.
    /// </summary>
    void Front(Action drawn)
    {
        ComeForward();
        TakeFocus();
        if (OnScreen)
            shell?.Seen(true);
        if (drawn is not null)
            Startup.NextFrame(drawn);
    }

    /// <summary>
    /// Keeps the player off while the window is minimised.
    /// </summary>
    void FollowMinimised()
    {
        if (!shown)
            return;
        var small = AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized };
        if (small == minimised)
            return;
        minimised = small;
        if (small)
        {
            shell?.Seen(false);
            return;
        }
        // Restoring while the licence wants the main window hands over on the next dispatcher
        // turn, and only if the window is still up and not minimised by then.
        if (MiniAppWindow.CodeOnRestore(App.State.Licence?.Status))
        {
            // It is queued rather than called here because this runs inside the Activated or
            // Changed handlers.
            DispatcherQueue.TryEnqueue(() =>
            {
                if (shown && !minimised)
                    CodeInstead();
            });
            return;
        }
        shell?.Seen(true);
        TakeFocus(opening: true);
    }

    /// <summary>
    /// Hides the player and asks the app to open the main window instead.
    /// </summary>
    void CodeInstead()
    {
        Hide();
        ((App)Application.Current).Send(new UiMessage { Type = "command", Name = "open", Text = "code" });
    }

    void ComeForward()
    {
        AppWindow.Show(activateWindow: true);
        Activate();
        var hwnd = Hwnd;
        // Activation alone may not bring the window to the foreground, so it is asked for
        // explicitly. The check that follows sees whether Windows honoured it.
        if (Native.GetForegroundWindow() != hwnd)
            Native.SetForegroundWindow(hwnd);
        var stolenBy = Native.GetForegroundWindow();
        if (stolenBy == hwnd)
            return;
        var who = "mini: Windows kept " + Native.ProcessNameOf(stolenBy) + " in front (no foreground right left); ";

        // Windows refused the foreground: the window is raised over the other
        // one instead, as always-on-top, and then taken off always-on-top again.
        if (!Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0, KeepPlace))
        {
            var error = Marshal.GetLastSystemError();
            // Even when raising fails, the always-on-top state is cleared in case it was partly
            // applied.
            Unpin(hwnd);
            Log.Info(who + "couldn't raise it either (Windows' error " + error + ")");
            return;
        }

        if (Unpin(hwnd))
        {
            Log.Info(who + "raised over it, without the keyboard");
            return;
        }

        Log.Warn(who + "raised over it, but Windows didn't take its always-on-top off again (Windows' error " + Marshal.GetLastSystemError() + "); trying again in a moment");
        // Five further tries at 250 ms intervals cover roughly a second and a quarter before
        // giving up.
        UnpinLater(hwnd, 5);
    }

    static bool Topmost(nint hwnd) => (Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE) & Native.WS_EX_TOPMOST) != 0;

    /// <summary>
    /// Asks for NOTOPMOST up to three times, until the window says it's off.
    /// </summary>
    static bool Unpin(nint hwnd)
    {
        // The loop stops as soon as the style bit reads clear, so a window already off
        // always-on-top sends no message.
        for (var i = 0; i < 3 && Topmost(hwnd); i++)
            Native.SetWindowPos(hwnd, Native.HWND_NOTOPMOST, 0, 0, 0, 0, KeepPlace);
        return !Topmost(hwnd);
    }

    /// <summary>
    /// The same Unpin, asked again every quarter second, up to
    /// <paramref name="tries"/> times.
    /// </summary>
    void UnpinLater(nint hwnd, int tries)
    {
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(250);
        timer.IsRepeating = true;
        int left = tries;
        timer.Tick += (_, _) =>
        {
            if (Unpin(hwnd))
            {
                timer.Stop();
                Log.Info("mini: its always-on-top is off again");
            }
            else if (--left <= 0)
            {
                timer.Stop();
                Log.Warn("mini: Windows still keeps it always on top (Windows' error " + Marshal.GetLastSystemError() + "); it's taken off when the window closes");
            }
        };
        timer.Start();
    }

    /// <summary>
    /// Shows the window, unactivated, far off screen at the size it would have
    /// on the primary monitor, so that the player is drawn without being seen.
    /// </summary>
    internal void OpenOffScreen()
    {
        Prepare();
        // It is moved off screen before PlaceOn so that its first measurement and resize also
        // happen out of view.
        AppWindow.Move(new PointInt32(-32000, -32000));
        var dpi = Native.GetDpiForWindow(Hwnd);
        var work = Monitors.Primary().Work;
        // The primary monitor's work area is shifted to -32000, so Centred sizes the window as it
        // would on that monitor while keeping it far from any visible desktop.
        PlaceOn(-32000, -32000, -32000 + work.Width, -32000 + work.Height, dpi > 0 ? dpi / 96.0 : 1);
        AppWindow.Show(activateWindow: false);
        shown = true;
        shell.Seen(true);
    }

    internal MiniShell Shell
    {
        get { Prepare(); return shell; }
    }

    /// <summary>
    /// Hands the player the keyboard as on an opening.
    /// </summary>
    internal void PoseOpeningFocus() => TakeFocus(opening: true);

    void TakeFocus(bool opening = false)
    {
        if (shell is null)
            return;
        // A reactivation leaves the keyboard where it was inside the player,
        // so that a page being edited isn't disturbed.
        if (!opening && shell.XamlRoot is { } xaml)
        {
            var keyboard = FocusManager.GetFocusedElement(xaml) as DependencyObject;
            // Focus already inside the player, other than on the shell itself, is left alone.
            // Focus outside it, or none at all, is moved to the shell.
            if (keyboard is not null && keyboard != shell && IsInside(keyboard))
                return;
        }
        shell.Focus(FocusState.Programmatic);
    }

    bool IsInside(DependencyObject e)
    {
        for (var seen = e; seen is not null; seen = VisualTreeHelper.GetParent(seen))
            if (seen == shell)
                return true;
        return false;
    }

    /// <summary>
    /// Put down, not closed: the player keeps its page ready for the next
    /// switch, and the app is told the window is gone.
    /// </summary>
    public void Hide()
    {
        // Bumping opens makes any pending OpenWhenTaken see a different number and return, even if
        // its snapshot finishes after this.
        _ = ++opens;   // a first snapshot may still be awaited; OpenWhenTaken must not bring the window back
        shown = false;
        minimised = false;
        AppWindow.Hide();
        ForgetPointer(Hwnd);
        // A window hidden while pinned would otherwise come back always-on-top at its next
        // showing.
        if (Topmost(Hwnd) && !Unpin(Hwnd))
            Log.Warn("mini: closed, but Windows still keeps it always on top");
        shell?.Seen(false);
        ((App)Application.Current).WindowClosed();
    }

    /// <summary>
    /// Tells the window's children that the pointer has left them, so that no
    /// hover is left behind while the window is hidden.
    /// </summary>
    static void ForgetPointer(nint hwnd)
    {
        for (var w = Native.GetWindow(hwnd, Native.GW_CHILD); w != 0; w = Native.GetWindow(w, Native.GW_HWNDNEXT))
        {
            Native.PostMessage(w, Native.WM_NCMOUSELEAVE, 0, 0);
            Native.PostMessage(w, Native.WM_MOUSELEAVE, 0, 0);
        }
    }

    void Place()
    {
        // On the monitor under the pointer, at its scale where it has one.
        var monitor = Monitors.UnderCursor();
        // A monitor reporting no scale falls back to the content's current scale, then to 1.
        var scale = monitor.Scale > 0 ? monitor.Scale : Content?.XamlRoot?.RasterizationScale ?? 1;
        PlaceOn(monitor.Work.Left, monitor.Work.Top, monitor.Work.Right, monitor.Work.Bottom, scale);
    }

    void PlaceOn(int left, int top, int right, int bottom, double scale)
    {
        var at = MiniAppWindow.Centred(left, top, right, bottom, scale, 12);
        AppWindow.Move(new PointInt32(at.X, at.Y));
        // The window's size includes its frame: measured, added, and measured
        // again until the client area has the size asked for.
        for (var i = 0; i < 2; i++)
        {
            if (MeasureFrame(Hwnd) is { } measured)
                frame = measured;
            var framed = MiniAppWindow.Framed(at, frame.Left, frame.Top, frame.Right, frame.Bottom);
            AppWindow.MoveAndResize(new RectInt32(framed.X, framed.Y, framed.Width, framed.Height));
            // If the content cannot be measured there is nothing to compare, so the loop stops
            // rather than resizing blindly.
            if (ContentRect(Hwnd) is not { } actual || (actual.Width == at.Width && actual.Height == at.Height))
                break;
        }
    }
}
