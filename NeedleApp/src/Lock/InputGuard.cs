using System.Runtime.InteropServices;
using Needle.Diagnostics;
using static Needle.Platform.Native;

namespace Needle.App.Lock;

/// <summary>
/// Holds the keyboard while Needle Lock is up, through low-level keyboard and mouse hooks on the
/// thread that starts it: keys are swallowed (the media and volume keys pass), Space is a tap, a
/// finger or pen on the screen is a touch, and the wheel goes to the lock window under the pointer.
/// </summary>
internal sealed class InputGuard : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WH_MOUSE_LL = 14;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_RBUTTONDOWN = 0x0204;
    private const int WM_MOUSEWHEEL = 0x020A;
    private const uint VK_SPACE = 0x20;
    private const uint VK_VOLUME_MUTE = 0xAD;
    private const uint VK_MEDIA_PLAY_PAUSE = 0xB3;
    private const uint LLKHF_INJECTED = 0x10;
    /// <summary>Mouse input made from touch or pen carries this signature in its extra info.</summary>
    private const long TouchSignatureMask = 0xFFFFFF00;
    private const long TouchSignature = 0xFF515700;

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT { public int x, y; public uint mouseData, flags, time; public nint dwExtraInfo; }

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(POINT point);
    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint window, uint flags);

    // Kept in fields so the delegates behind the hooks are never collected while hooked.
    private readonly HookProc keyboardProc;
    private readonly HookProc mouseProc;
    private nint keyboardHook;
    private nint mouseHook;
    private HashSet<nint> windows = new HashSet<nint>();
    private bool spaceDown;

    public Action<long>? Tapped { get; set; }
    public Action? Touched { get; set; }
    /// <summary>A wheel turn over a lock window: the window, the screen point and the delta.</summary>
    public Action<nint, int, int, int>? Wheel { get; set; }

    public InputGuard()
    {
        keyboardProc = OnKeyboard;
        mouseProc = OnMouse;
    }

    /// <summary>Whether the guard is holding the input.</summary>
    public bool Active { get; private set; }

    /// <summary>Whether both hooks are in place.</summary>
    public bool Hooked => keyboardHook != 0 && mouseHook != 0;

    public void Start()
    {
        Active = true;
        nint module = Needle.Platform.Native.GetModuleHandle(null);
        if (keyboardHook == 0) keyboardHook = SetWindowsHookEx(WH_KEYBOARD_LL, keyboardProc, module, 0);
        if (mouseHook == 0) mouseHook = SetWindowsHookEx(WH_MOUSE_LL, mouseProc, module, 0);
        if (!Hooked) Log.Warn($"needle lock guard: a hook failed ({Marshal.GetLastPInvokeError()})");
    }

    public void Stop()
    {
        Active = false;
        windows = new HashSet<nint>();
        if (keyboardHook != 0) { UnhookWindowsHookEx(keyboardHook); keyboardHook = 0; }
        if (mouseHook != 0) { UnhookWindowsHookEx(mouseHook); mouseHook = 0; }
    }

    /// <summary>The lock's own windows, which the wheel is handed to.</summary>
    public void SetWindows(IEnumerable<nint> handles) => windows = new HashSet<nint>(handles);

    private nint OnKeyboard(int code, nint wParam, nint lParam)
    {
        if (code < 0 || !Active) return CallNextHookEx(keyboardHook, code, wParam, lParam);
        var key = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
        // Keys sent by programs are left alone; only the owner's own keys are held.
        if ((key.flags & LLKHF_INJECTED) != 0) return CallNextHookEx(keyboardHook, code, wParam, lParam);
        if (key.vkCode is >= VK_VOLUME_MUTE and <= VK_MEDIA_PLAY_PAUSE) return CallNextHookEx(keyboardHook, code, wParam, lParam);
        if (key.vkCode == VK_SPACE)
        {
            bool down = (int)wParam is WM_KEYDOWN or WM_SYSKEYDOWN;
            // A held Space repeats its key-down; only the first one is a tap.
            if (down && !spaceDown) Tapped?.Invoke(Environment.TickCount64);
            spaceDown = down;
        }
        return 1;
    }

    private nint OnMouse(int code, nint wParam, nint lParam)
    {
        if (code < 0 || !Active) return CallNextHookEx(mouseHook, code, wParam, lParam);
        var mouse = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
        int message = (int)wParam;
        if (message is WM_LBUTTONDOWN or WM_RBUTTONDOWN && ((long)mouse.dwExtraInfo & TouchSignatureMask) == TouchSignature)
        {
            Touched?.Invoke();
            return 1;
        }
        if (message == WM_MOUSEWHEEL)
        {
            nint under = GetAncestor(WindowFromPoint(new POINT { X = mouse.x, Y = mouse.y }), 2 /* GA_ROOT */);
            if (windows.Contains(under)) Wheel?.Invoke(under, mouse.x, mouse.y, (short)(mouse.mouseData >> 16));
            return 1;
        }
        return CallNextHookEx(mouseHook, code, wParam, lParam);
    }

    public void Dispose() => Stop();
}
