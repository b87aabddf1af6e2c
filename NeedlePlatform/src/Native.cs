using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Needle.Platform;

/// <summary>
/// The Win32 declarations the parts share: window classes and messages, monitors, app bars, window
/// placement and the mouse. Functions that take a callback are DllImports, since the generated
/// marshalling can't carry a delegate.
/// </summary>
public static partial class Native
{
    /// <summary>
    /// Message numbers from the Win32 headers, kept as uint because that is the type of a window
    /// procedure's msg argument.
    /// </summary>
    public const uint WM_DESTROY = 0x0002;
    public const uint WM_MOUSEACTIVATE = 0x0021;
    public const uint WM_MOUSEMOVE = 0x0200;
    public const uint WM_LBUTTONDOWN = 0x0201;
    public const uint WM_LBUTTONUP = 0x0202;
    public const uint WM_NCMOUSELEAVE = 0x02A2;
    public const uint WM_MOUSELEAVE = 0x02A3;
    public const uint WM_ACTIVATE = 0x0006;
    public const uint WM_CHAR = 0x0102;
    public const uint WM_MOUSEWHEEL = 0x020A;
    public const uint WM_MOUSEHWHEEL = 0x020E;
    public const uint WM_CAPTURECHANGED = 0x0215;
    public const uint WM_DPICHANGED = 0x02E0;
    /// <summary>TrackMouseEvent's flag: a WM_MOUSELEAVE when the pointer leaves.</summary>
    public const uint TME_LEAVE = 0x0000_0002;
    /// <summary>The answer to WM_MOUSEACTIVATE that keeps a click from activating the window.</summary>
    public const int MA_NOACTIVATE = 3;

    /// <summary>
    /// WS_POPUP has the top bit set, which is why the style constants are uint: as int this one
    /// would not fit without an unchecked cast.
    /// </summary>
    public const uint WS_POPUP = 0x80000000;
    public const uint WS_EX_TOPMOST = 0x00000008;
    public const uint WS_EX_TOOLWINDOW = 0x00000080;
    public const uint WS_EX_NOREDIRECTIONBITMAP = 0x00200000;
    public const uint WS_EX_NOACTIVATE = 0x08000000;
    /// <summary>
    /// A negative index, so int, the type of GetWindowLongPtr's index parameter.
    /// </summary>
    public const int GWL_EXSTYLE = -20;

    public const uint GW_HWNDNEXT = 2;
    public const uint GW_CHILD = 5;

    /// <summary>
    /// Pseudo-handles for SetWindowPos's insert-after argument; as nint, -1 and -2 stay
    /// sign-extended in a 64-bit process.
    /// </summary>
    public const nint HWND_TOPMOST = -1;
    public const nint HWND_NOTOPMOST = -2;
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOACTIVATE = 0x0010;
    public const uint SWP_SHOWWINDOW = 0x0040;
    public const int SW_HIDE = 0;
    public const int SW_SHOWNOACTIVATE = 4;

    /// <summary>
    /// With MONITOR_DEFAULTTONULL, a point or window off every monitor gives 0, so that result has
    /// to be checked before it is used.
    /// </summary>
    public const uint MONITOR_DEFAULTTONULL = 0;
    public const uint MONITOR_DEFAULTTOPRIMARY = 1;
    public const uint MONITOR_DEFAULTTONEAREST = 2;
    public const uint MONITORINFOF_PRIMARY = 1;

    /// <summary>SHQueryUserNotificationState's answers: a full-screen app, and an exclusive Direct3D full screen.</summary>
    public const int QUNS_BUSY = 2;
    public const int QUNS_RUNNING_D3D_FULL_SCREEN = 3;

    /// <summary>
    /// The Sequential structs mirror the native ones field for field. Reordering or retyping any
    /// field shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        /// <summary>
        /// Right and Bottom are exclusive, so a rect from 0 to 1920 is 1920 wide.
        /// </summary>
        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public POINT pt;
        public uint lPrivate;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct WNDCLASSEXW
    {
        /// <summary>
        /// cbSize must hold the size of this struct before RegisterClassEx, or the call fails.
        /// </summary>
        public int cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        /// <summary>
        /// Raw pointers, so the class name has to stay pinned until RegisterClassEx returns.
        /// </summary>
        public char* lpszMenuName;
        public char* lpszClassName;
        public nint hIconSm;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct MONITORINFOEX
    {
        /// <summary>
        /// cbSize must be the size of this EX form. With the size of plain MONITORINFO, szDevice is
        /// not filled.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        /// <summary>
        /// An inline buffer of 32 UTF-16 chars keeps the struct blittable, so it can pass by ref.
        /// </summary>
        public fixed char szDevice[32];
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct APPBARDATA
    {
        public int cbSize;
        public nint hWnd;
        public uint uCallbackMessage;
        public uint uEdge;
        public RECT rc;
        public nint lParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TRACKMOUSEEVENT
    {
        public int cbSize;
        public uint dwFlags;
        public nint hwndTrack;
        public uint dwHoverTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MINMAXINFO
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        /// <summary>
        /// A positive biHeight means a bottom-up bitmap, and a negative one a top-down bitmap.
        /// </summary>
        public int biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DispatcherQueueOptions
    {
        /// <summary>
        /// dwSize must be the size of this struct. The other two fields hold the thread type and
        /// apartment type enum values as int.
        /// </summary>
        public int dwSize;
        public int threadType;
        public int apartmentType;
    }

    /// <summary>
    /// A delegate handed to native code is collected once managed code drops it. The caller must
    /// keep it referenced for as long as the class or hook can call it.
    /// </summary>
    public delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);
    public delegate void WinEventProc(nint hook, uint ev, nint hwnd, int obj, int child, uint thread, uint time);
    public delegate int MonitorEnumProc(nint monitor, nint dc, nint rect, nint data);
    public delegate bool EnumProc(nint hwnd, nint data);

    // ===== window classes, windows and the message loop =====

    [LibraryImport("user32.dll", EntryPoint = "RegisterClassExW", SetLastError = true)]
    public static partial ushort RegisterClassEx(in WNDCLASSEXW cls);

    /// <summary>
    /// SetLastError lets the failure code be read right after CreateWindowEx returns 0.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "CreateWindowExW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint CreateWindowEx(uint exStyle, string className, string title, uint style, int x, int y, int w, int h,
        nint parent, nint menu, nint instance, nint param);

    /// <summary>
    /// A null name gives the module of the running exe.
    /// </summary>
    [LibraryImport("kernel32.dll", EntryPoint = "GetModuleHandleW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint GetModuleHandle(string? name);

    /// <summary>
    /// name is nint, not string, because the system cursors are integer resource ids, loaded with
    /// instance 0.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "LoadCursorW")]
    public static partial nint LoadCursor(nint instance, nint name);

    [LibraryImport("user32.dll", EntryPoint = "DefWindowProcW")]
    public static partial nint DefWindowProc(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Valid only inside a subclass procedure; it passes the message on to the next procedure in
    /// the chain.
    /// </summary>
    [LibraryImport("comctl32.dll")]
    public static partial nint DefSubclassProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DestroyWindow(nint hwnd);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool IsWindow(nint hwnd);

    /// <summary>
    /// Returns int, not bool: 0 on WM_QUIT and -1 on error. A loop that runs while the result is
    /// nonzero keeps going after an error.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "GetMessageW")]
    public static partial int GetMessage(out MSG msg, nint hwnd, uint min, uint max);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool TranslateMessage(in MSG msg);

    [LibraryImport("user32.dll", EntryPoint = "DispatchMessageW")]
    public static partial nint DispatchMessage(in MSG msg);

    /// <summary>
    /// Posts WM_QUIT to the calling thread's queue, so it ends only the loop on that thread.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial void PostQuitMessage(int code);

    /// <summary>
    /// Every process gets the same id for the same name.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "RegisterWindowMessageW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial uint RegisterWindowMessage(string name);

    [LibraryImport("user32.dll", EntryPoint = "FindWindowW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint FindWindow(string? className, string? title);

    [LibraryImport("user32.dll", EntryPoint = "PostMessageW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);

    [LibraryImport("user32.dll")]
    public static partial uint GetWindowThreadProcessId(nint hwnd, ref int pid);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool AllowSetForegroundWindow(int pid);

    [LibraryImport("user32.dll")]
    public static partial nint GetForegroundWindow();

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetForegroundWindow(nint hwnd);

    /// <summary>
    /// The hook's delegate must stay referenced until UnhookWinEvent. An out-of-context hook is
    /// called on the thread that set it, and that thread needs a message loop.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint SetWinEventHook(uint min, uint max, nint module, WinEventProc proc, uint pid, uint thread, uint flags);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool UnhookWinEvent(nint hook);

    // ===== window placement and state =====

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetWindowRect(nint hwnd, ref RECT rect);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetClientRect(nint hwnd, ref RECT rect);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ClientToScreen(nint hwnd, ref POINT point);

    /// <summary>
    /// GW_CHILD and then repeated GW_HWNDNEXT walk the child windows in z order, topmost first.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial nint GetWindow(nint hwnd, uint cmd);

    /// <summary>
    /// GetWindowLongPtrW is exported only by 64-bit user32, so this import resolves only in a
    /// 64-bit process.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    public static partial nint GetWindowLongPtr(nint hwnd, int index);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool IsIconic(nint hwnd);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool IsZoomed(nint hwnd);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool IsWindowVisible(nint hwnd);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetWindowPos(nint hwnd, nint after, int x, int y, int w, int h, uint flags);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ShowWindow(nint hwnd, int cmd);

    /// <summary>The part of the window that takes the pointer; the system owns the region after.</summary>
    [LibraryImport("user32.dll")]
    public static partial int SetWindowRgn(nint hwnd, nint region, [MarshalAs(UnmanagedType.Bool)] bool redraw);

    /// <summary>
    /// right and bottom are exclusive, like RECT.
    /// </summary>
    [LibraryImport("gdi32.dll")]
    public static partial nint CreateRectRgn(int left, int top, int right, int bottom);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);

    /// <summary>
    /// 96 is 100 % scaling; an invalid window gives 0.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial uint GetDpiForWindow(nint hwnd);

    [LibraryImport("user32.dll")]
    public static partial int GetSystemMetricsForDpi(int index, uint dpi);

    // ===== the mouse =====

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetCursorPos(ref POINT point);

    /// <summary>
    /// Returns the window that held capture before. Losing capture arrives as WM_CAPTURECHANGED.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial nint SetCapture(nint hwnd);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ReleaseCapture();

    /// <summary>
    /// The request is one-shot. After a WM_MOUSELEAVE it has to be made again, or no further leave
    /// arrives.
    /// </summary>
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool TrackMouseEvent(ref TRACKMOUSEEVENT track);

    /// <summary>The low word of a mouse message's lParam: x, signed, as monitors left of the primary give negative ones.</summary>
    public static int LoWord(nint value) => (short)((long)value & 0xFFFF);

    /// <summary>The high word of a mouse message's lParam: y, signed.</summary>
    public static int HiWord(nint value) => (short)(((long)value >> 16) & 0xFFFF);

    // ===== monitors, app bars and the shell =====

    [DllImport("user32.dll")]
    public static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorEnumProc proc, nint data);

    /// <summary>
    /// POINT goes by value, as the native signature takes it.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial nint MonitorFromPoint(POINT point, uint flags);

    [LibraryImport("user32.dll")]
    public static partial nint MonitorFromWindow(nint hwnd, uint flags);

    [LibraryImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetMonitorInfo(nint monitor, ref MONITORINFOEX info);

    /// <summary>
    /// Returns an HRESULT; dpiX and dpiY hold values only when it is 0.
    /// </summary>
    [LibraryImport("shcore.dll")]
    public static partial int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

    [LibraryImport("shell32.dll")]
    public static partial nuint SHAppBarMessage(uint message, ref APPBARDATA data);

    /// <summary>
    /// Returns an HRESULT; state is meaningful only when it is 0.
    /// </summary>
    [LibraryImport("shell32.dll")]
    public static partial int SHQueryUserNotificationState(out int state);

    /// <summary>
    /// Returns an HRESULT. The out controller is a COM reference that the caller owns.
    /// </summary>
    [LibraryImport("CoreMessaging.dll")]
    public static partial int CreateDispatcherQueueController(DispatcherQueueOptions options, out nint controller);

    // ===== processes and power =====

    /// <summary>The name of the process that owns a window, for the log; its pid when the process can't be read.</summary>
    public static string ProcessNameOf(nint hwnd)
    {
        int pid = 0;
        // The pid stays 0 when the window is gone, since the call then writes nothing.
        GetWindowThreadProcessId(hwnd, ref pid);
        try
        {
            // GetProcessById throws ArgumentException when no process has the id. ProcessName
            // throws InvalidOperationException when the process has exited in between.
            using var process = Process.GetProcessById(pid);
            return process.ProcessName;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            return $"pid {pid}";
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEM_POWER_STATUS
    {
        /// <summary>
        /// The field order and byte widths match the native SYSTEM_POWER_STATUS; changing either
        /// misreads every field after it.
        /// </summary>
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public uint BatteryLifeTime;
        public uint BatteryFullLifeTime;
    }

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

    /// <summary>Whether the machine runs on a battery: a laptop or a tablet. BatteryFlag 128 is "no system battery", 255 "unknown".</summary>
    public static bool HasBattery()
        => GetSystemPowerStatus(out var status) && status.BatteryFlag != 128 && status.BatteryFlag != 255;
}
