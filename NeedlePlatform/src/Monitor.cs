using System.Runtime.InteropServices;

namespace Needle.Platform;

/// Everything known about one display: the system's handle and device
/// name, its bounds, its working area (bounds minus the taskbar),
/// its scale, whether it is primary, and the height its top taskbar reserves.
public sealed record MonitorInfo(nint Handle, string Device, Native.RECT Bounds,
    Native.RECT Work, double Scale, bool Primary, int TopTaskbar);

/// Monitor enumeration and identity.
public static class Monitors
{
    /// A window's rect in screen coordinates.
    [DllImport("user32.dll")]
    static extern bool GetWindowRect(nint h, out Native.RECT r);

    /// Windows come and go; the search skips the hidden ones.
    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(nint h);

    /// Finds the secondary taskbars' windows by class.
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint FindWindowExW(nint parent, nint after, string cls, string? name);

    /// The class a window was made as.
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassNameW(nint h, char[] name, int max);

    /// A window's style: what tells a game's borderless window from a desktop surface.
    [DllImport("user32.dll")]
    static extern long GetWindowLongPtrW(nint h, int index);

    /// The monitor a window is on.
    [DllImport("user32.dll")]
    static extern nint MonitorFromWindow(nint h, uint flags);

    /// Every connected monitor.
    public static unsafe IReadOnlyList<MonitorInfo> All()
    {
        var found = new List<nint>();
        // Returning 1 continues the enumeration so every monitor is collected.
        Native.EnumDisplayMonitors(0, 0, (m, _, _, _) => { found.Add(m); return 1; }, 0);
        return found.Select(Describe).ToList();
    }

    /// The system's primary monitor, the default interface and always here.
    public static MonitorInfo Primary() => Describe(Native.MonitorFromPoint(default, Native.MONITOR_DEFAULTTOPRIMARY));

    /// The monitor under the cursor: where the "cursor" setting puts the interface.
    public static MonitorInfo UnderCursor()
    {
        Native.POINT p = default;
        Native.GetCursorPos(ref p);
        return Describe(Native.MonitorFromPoint(p, Native.MONITOR_DEFAULTTONEAREST));
    }

    /// The monitor under the cursor — its name and bounds, for placing a fresh window on it.
    public static unsafe (string name, Native.RECT bounds) PlaceUnderCursor()
    {
        Native.POINT p = default;
        Native.GetCursorPos(ref p);
        // cbSize must be set to the extended struct's size for the call to fill the device name.
        var info = new Native.MONITORINFOEX { cbSize = sizeof(Native.MONITORINFOEX) };
        var monitor = Native.MonitorFromPoint(p, Native.MONITOR_DEFAULTTONEAREST);
        // On failure the name is empty and the bounds are zero, which callers must treat as no
        // placement.
        return Native.GetMonitorInfo(monitor, ref info)
            ? (new string(info.szDevice).TrimEnd('\0'), info.rcMonitor)
            : ("", default);
    }

    /// Resolves an interface setting to its monitor: the cursor's, the primary, or the first
    /// one the setting names, else the primary.
    public static MonitorInfo Pick(string setting) => setting switch
    {
        "cursor" => UnderCursor(),
        "primary" or "" => Primary(),
        _ => Resolve(setting).FirstOrDefault() ?? Primary(),
    };

    /// The displays a choice names, in the order the choice resolves them to.
    public static IReadOnlyList<MonitorInfo> Resolve(string choice,
        IReadOnlyList<string>? island = null)
    {
        var all = All();
        // An empty enumeration still yields one display, so callers never get an empty list.
        if (all.Count == 0) return [Primary()];
        // A choice that looks like a monitor but matches no connected device name needs the
        // friendly names and keys, so the listing is read with them only then.
        var named = Needle.Displays.DisplayChoice.IsMonitor(choice)
            && !all.Any(m => string.Equals(m.Device, choice, StringComparison.OrdinalIgnoreCase));
        // Ids come back as device names; each is mapped back to its MonitorInfo by
        // case-insensitive device match.
        return Needle.Displays.DisplayChoice.Resolve(choice, Listed(all, named),
                choice == "cursor" ? UnderCursor().Device : null, island)
            .Select(id => all.First(m => string.Equals(m.Device, id, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    /// The connected displays in their shared shape, with their friendly names.
    public static List<Needle.Displays.DisplayInfo> Displays()
        => Listed(All(), true);

    private static List<Needle.Displays.DisplayInfo> Listed(IReadOnlyList<MonitorInfo> all, bool named)
    {
        // Names are read only when the caller needs them; a bare device list needs none.
        if (!named) return [.. all.Select(Plain)];

        // The friendly names and keys, joined on the device name.
        var names = DisplayNames.Read();
        return [.. all.Select(m => names.TryGetValue(m.Device, out var n) switch
        {
            false => Plain(m),
            true => Plain(m) with { Name = n.Friendly, BuiltIn = n.BuiltIn, Key = n.Key },
        })];
    }

    /// <summary>
    /// Scale is rounded to two places for the shared shape; name and key start empty and are filled
    /// only when names are read.
    /// </summary>
    private static Needle.Displays.DisplayInfo Plain(MonitorInfo m) => new(m.Device, "",
        m.Bounds.Left, m.Bounds.Top, m.Bounds.Width, m.Bounds.Height,
        Math.Round(m.Scale, 2), m.Primary, false, "");

    private static unsafe MonitorInfo Describe(nint m)
    {
        var info = new Native.MONITORINFOEX { cbSize = sizeof(Native.MONITORINFOEX) };
        Native.GetMonitorInfo(m, ref info);
        Native.GetDpiForMonitor(m, 0, out var dpi, out _);
        // The device name arrives as a fixed buffer padded with NULs, trimmed below.
        var device = new string(info.szDevice);
        // A top taskbar's height is the gap between the work area and the bounds; an
        // auto-hiding one reserves none, so it counts as a thin strip.
        var top = info.rcWork.Top - info.rcMonitor.Top;
        // An auto-hiding bar leaves the work area equal to the bounds, so the gap reads zero;
        // setting 2 keeps a hidden top bar distinguishable from no bar at all.
        if (top == 0 && AutoHideBarAtTop(m, info.rcMonitor)) top = 2;
        // A DPI of zero falls back to scale 1; otherwise scale is DPI over 96, e.g. 144 gives 1.5.
        return new MonitorInfo(m, device.TrimEnd('\0'), info.rcMonitor, info.rcWork,
            dpi == 0 ? 1 : dpi / 96.0, (info.dwFlags & Native.MONITORINFOF_PRIMARY) != 0, top);
    }

    /// Whether an auto-hiding taskbar sits along a monitor's top: the primary taskbar when
    /// docked at the top, or any visible secondary taskbar there.
    private static unsafe bool AutoHideBarAtTop(nint monitor, Native.RECT bounds)
    {
        var abd = new Native.APPBARDATA { cbSize = sizeof(Native.APPBARDATA) };
        // SHAppBarMessage returns the state bits; without the auto-hide bit no taskbar is hidden,
        // so none can be hiding at the top.
        if (((nint)Native.SHAppBarMessage(4/* ABM_GETSTATE */, ref abd) & 1/* ABS_AUTOHIDE */) == 0) return false;
        // The primary taskbar, when docked at the top along this monitor.
        if ((nint)Native.SHAppBarMessage(5/* ABM_GETTASKBARPOS */, ref abd) != 0
            && abd.uEdge == 1/* ABE_TOP */ && AlongTop(abd.rc, monitor, bounds)) return true;
        // Then the secondary taskbars.
        for (var w = FindWindowExW(0, 0, "Shell_SecondaryTrayWnd", null); w != 0;
             w = FindWindowExW(0, w, "Shell_SecondaryTrayWnd", null))
            if (IsWindowVisible(w) && GetWindowRect(w, out var r) && AlongTop(r, monitor, bounds)) return true;
        return false;
    }

    /// Whether a band lies along a monitor's top, judged on the part inside the bounds; the
    /// last argument tells whether the band's middle lies on another monitor.
    private static bool AlongTop(Native.RECT r, nint monitor, Native.RECT bounds)
    {
        // The midpoint is taken over the part of the band inside this monitor's bounds, so a bar
        // spanning several screens is judged by its slice here. Example: band 0..3840 against
        // bounds 1920..3840 gives X = 2880.
        var mid = new Native.POINT { X = (Math.Max(r.Left, bounds.Left) + Math.Min(r.Right, bounds.Right)) / 2, Y = r.Top };
        // DEFAULTTONULL yields zero when the point is on no monitor; that case is treated as not
        // being on another monitor.
        var answer = Native.MonitorFromPoint(mid, Native.MONITOR_DEFAULTTONULL);
        return Needle.Displays.TopTaskbar.AlongTop((r.Left, r.Top, r.Right, r.Bottom),
            (bounds.Left, bounds.Top, bounds.Right, bounds.Bottom), answer != 0 && answer != monitor);
    }

    /// True when a full-screen app or game has the front on the given display, so the island steps
    /// back as the shell's taskbar does. The device name is compared only when given.
    public static unsafe bool FullScreenInFront(nint monitor, string? device = null)
    {
        // The general check gates everything; without a full-screen state nothing on any monitor
        // counts.
        if (!FullScreenInFront()) return false;
        // An exclusive Direct3D full screen, or no monitor to check, counts everywhere.
        if (monitor == 0 || Native.SHQueryUserNotificationState(out var state) == 0 && state == Native.QUNS_RUNNING_D3D_FULL_SCREEN)
            return true;
        var fg = Native.GetForegroundWindow();
        if (fg == 0) return false;
        // The foreground window on this monitor by handle, else by device name.
        var hMon = MonitorFromWindow(fg, Native.MONITOR_DEFAULTTONEAREST);
        // Handles are compared first; the device-name comparison covers a monitor handle that no
        // longer matches the same display.
        if (hMon == monitor) return true;
        if (string.IsNullOrEmpty(device)) return false;
        var info = new Native.MONITORINFOEX { cbSize = sizeof(Native.MONITORINFOEX) };
        return Native.GetMonitorInfo(hMon, ref info)
            && string.Equals(new string(info.szDevice).TrimEnd('\0'), device, StringComparison.OrdinalIgnoreCase);
    }

    /// Whether a full-screen app has the screen, on whichever monitor it stands.
    public static bool FullScreenInFront()
    {
        // A failed query passes null rather than a state, leaving the rule to decide on no
        // information.
        int? shown = Native.SHQueryUserNotificationState(out var state) == 0 ? state : null;
        // Busy and presentation mode only count when the foreground window actually covers its
        // monitor, which the rule receives as one flag.
        var presenting = shown is Native.QUNS_BUSY or 4/* QUNS_PRESENTATION_MODE */;
        return Island.FullScreenRule.InFront(shown, presenting && ForegroundCoversMonitor());
    }

    /// Whether the foreground window, judged by its class, style and rect, covers its
    /// monitor's whole bounds.
    private static unsafe bool ForegroundCoversMonitor()
    {
        var fg = Native.GetForegroundWindow();
        if (fg == 0 || !GetWindowRect(fg, out var r))
            return false;
        var cls = new char[64];
        // GetClassNameW returns the copied length, so the string holds only the class name; a
        // failure returns zero and gives an empty name.
        var name = new string(cls, 0, GetClassNameW(fg, cls, cls.Length));
        // Index -16 reads the window style, which the rule uses with the class to tell a
        // borderless game from a desktop surface.
        var style = GetWindowLongPtrW(fg, -16); // GWL_STYLE
        var info = new Native.MONITORINFOEX { cbSize = sizeof(Native.MONITORINFOEX) };
        if (!Native.GetMonitorInfo(MonitorFromWindow(fg, Native.MONITOR_DEFAULTTONEAREST), ref info))
            return false;
        var b = info.rcMonitor;
        return Island.FullScreenRule.Covers(name, style, (r.Left, r.Top, r.Right, r.Bottom),
            (b.Left, b.Top, b.Right, b.Bottom));
    }
}
