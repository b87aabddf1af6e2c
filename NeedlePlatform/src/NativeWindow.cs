using System.Runtime.InteropServices;

namespace Needle.Platform;

/// <summary>A window whose messages go to this object's <see cref="OnMessage"/>. The run loop's dispatcher is a single static, so is the map keyed by window handle; a handle created inside <c>WM_NCCREATE</c> (a frame's <c>WM_NCCALCSIZE</c>) isn't in the map until <see cref="CreateWindowEx"/> returns.</summary>
public abstract class NativeWindow : IDisposable
{
    /// <summary>
    /// Keyed by handle so the one static dispatcher can route every window's messages; an entry is
    /// removed only by Dispose or Abandon.
    /// </summary>
    static readonly Dictionary<nint, NativeWindow> windows = new();
    /// <summary>
    /// Kept in a static field so the delegate behind the registered function pointer is never
    /// collected while any window of these classes exists.
    /// </summary>
    static readonly Native.WndProc proc = Dispatch;
    /// <summary>
    /// A class is registered once per name for the process; later windows of the same class reuse
    /// it without registering again.
    /// </summary>
    static readonly HashSet<string> registered = new();
    /// <summary>Set while <see cref="CreateWindowEx"/> runs, so the window's first messages reach their owner; read back once the handle is known.</summary>
    [ThreadStatic] static NativeWindow? creating;

    public nint Handle { get; private set; }

    /// <returns>The result for the message, or null to pass it on to <see cref="Native.DefWindowProc"/>.</returns>
    protected abstract nint? OnMessage(uint msg, nint wParam, nint lParam);

    protected unsafe void Create(string className, uint exStyle, uint style, int x, int y, int w, int h, string title = "Needle")
    {
        if (registered.Add(className))
        {
            // The class name is pinned for the duration of this call only; RegisterClassEx copies it inside it.
            fixed (char* name = className)
            {
                var cls = new Native.WNDCLASSEXW
                {
                    cbSize = sizeof(Native.WNDCLASSEXW), lpfnWndProc = Marshal.GetFunctionPointerForDelegate(proc),
                    hInstance = Native.GetModuleHandle(null), hCursor = Native.LoadCursor(0, 32512), lpszClassName = name,
                };
                if (Native.RegisterClassEx(in cls) == 0)
                {
                    throw new InvalidOperationException($"RegisterClassEx({className}) failed: {Marshal.GetLastPInvokeError()}");
                }
            }
        }
        // Thread static, so a window being created on one thread is never picked up by Dispatch on
        // another.
        creating = this;
        Handle = Native.CreateWindowEx(exStyle, className, title, style, x, y, w, h, 0, 0, Native.GetModuleHandle(null), 0);
        creating = null;
        if (Handle == 0)
        {
            throw new InvalidOperationException($"CreateWindowEx({className}) failed");
        }
        // Only now does Dispatch find the window by handle; until here it relies on creating.
        windows[Handle] = this;
    }

    static nint Dispatch(nint hwnd, uint msg, nint w, nint l)
    {
        // Messages sent during CreateWindowEx come before the map entry exists, so they fall back
        // to the object being created.
        if (!windows.TryGetValue(hwnd, out var window))
        {
            // Neither known nor being created: a window of a registered class whose owner has
            // gone, handled by the default procedure.
            if (creating == null)
            {
                return Native.DefWindowProc(hwnd, msg, w, l);
            }
            window = creating;
            // Sets Handle early so OnMessage can use it during creation, before CreateWindowEx
            // returns it.
            window.Handle = hwnd;
        }
        // One delegate in the whole run loop, so slow work here stalls everything queued behind it.
        long span = Needle.Diagnostics.UiStalls.Begin();
        try
        {
            return window.OnMessage(msg, w, l) ?? Native.DefWindowProc(hwnd, msg, w, l);
        }
        catch (Exception e)
        {
            // Dispatch runs as a native callback, where an escaped exception kills the process.
            Needle.Diagnostics.Log.Error($"window message 0x{msg:X}", e);
            return Native.DefWindowProc(hwnd, msg, w, l);
        }
        finally
        {
            // The name is built only through the lambda and tuple, so no string is made unless the
            // stall is logged.
            Needle.Diagnostics.UiStalls.End(span, view => $"{view.window.GetType().Name} {MessageName(view.msg)}", (window, msg));
        }
    }

    /// <summary>An operating system message by its symbolic name: WM_PAINT for 0x0F rather than 0x000F, a numeric fallback for app defined codes.</summary>
    public static string MessageName(uint msg) => msg switch
    {
        0x000F => "WM_PAINT",
        0x001A => "WM_SETTINGCHANGE",
        0x007E => "WM_DISPLAYCHANGE",
        0x0113 => "WM_TIMER",
        0x0200 => "WM_MOUSEMOVE",
        0x0201 => "WM_LBUTTONDOWN",
        0x0202 => "WM_LBUTTONUP",
        0x0204 => "WM_RBUTTONDOWN",
        0x0205 => "WM_RBUTTONUP",
        0x020A => "WM_MOUSEWHEEL",
        0x020E => "WM_MOUSEHWHEEL",
        0x0218 => "WM_POWERBROADCAST",
        0x0219 => "WM_DEVICECHANGE",
        0x02A3 => "WM_MOUSELEAVE",
        0x02E0 => "WM_DPICHANGED",
        0x0312 => "WM_HOTKEY",
        >= 0xC000 => $"a registered message 0x{msg:X4}",
        >= 0x8000 => $"WM_APP+{(int)msg - 0x8000}",
        >= 0x0400 => $"WM_USER+{(int)msg - 0x0400}",
        _ => $"0x{msg:X4}",
    };

    /// <summary>
    /// Removed from the map before DestroyWindow, so the destruction messages go to DefWindowProc
    /// rather than to a half-disposed object.
    /// </summary>
    public virtual void Dispose()
    {
        if (Handle == 0)
        {
            return;
        }
        windows.Remove(Handle);
        Native.DestroyWindow(Handle);
        Handle = 0;
        GC.SuppressFinalize(this);
    }

    /// <summary>Lets go of the window: destroys it if it is still this object's and alive, otherwise only forgets the handle.</summary>
    public void Abandon()
    {
        if (Handle == 0)
        {
            return;
        }
        // Another object may have been mapped to the same handle after the window died and its
        // handle was reused; only this object's own entry is touched.
        bool registered = windows.TryGetValue(Handle, out var owner) && owner == this;
        // A live window still owned here is destroyed; a dead one only has its map entry dropped,
        // as DestroyWindow would fail on it.
        if (registered && Native.IsWindow(Handle))
        {
            Dispose();
            return;
        }
        if (registered)
        {
            windows.Remove(Handle);
        }
        Handle = 0;
        GC.SuppressFinalize(this);
    }

    /// <summary>Returns on WM_QUIT.</summary>
    public static void RunLoop()
    {
        // GetMessage returns 0 on WM_QUIT and -1 on error; both end the loop.
        while (Native.GetMessage(out var m, 0, 0, 0) > 0)
        {
            Native.TranslateMessage(in m);
            // GetMessage blocks between messages, so only the dispatch itself is timed.
            long span = Needle.Diagnostics.UiStalls.Begin();
            try
            {
                Native.DispatchMessage(in m);
            }
            finally
            {
                Needle.Diagnostics.UiStalls.End(span, view => Describe(view.hwnd, view.message), (hwnd: m.hwnd, message: m.message));
            }
        }
    }

    /// <summary>Names a dispatched message for the stall log: the window that got it by type, or a thread message such as a queued step or a timer.</summary>
    static string Describe(nint hwnd, uint msg) => windows.TryGetValue(hwnd, out var window)
        ? window.GetType().Name + " " + MessageName(msg)
        : "a queued step or timer (" + MessageName(msg) + ")";
}
