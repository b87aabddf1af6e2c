using System.Runtime.InteropServices;
using Needle.Platform;
using static Needle.Platform.Native;

namespace Needle.App.Desktop;

/// <summary>
/// The window a desktop scene or clock is drawn into: a popup that never takes focus, put on the desktop layer by
/// <see cref="Needle.Platform.Desktop.DesktopLayerHost"/>. Where the layer could only put it at the bottom of the
/// z-order, <see cref="Bottom"/> keeps it there.
/// </summary>
internal sealed class SceneWindow : NativeWindow
{
    public const string ClassName = "Needle.DesktopScene";

    private const uint WM_WINDOWPOSCHANGING = 0x0046, SWP_NOZORDER = 0x0004;
    private const nint HWND_BOTTOM = 1;

    /// <summary>Raised when the window is destroyed (WM_DESTROY) while it is not being disposed.</summary>
    public Action? Lost;

    /// <summary>Whether every move keeps the window at the bottom of the z-order.</summary>
    public bool Bottom { get; set; }

    private bool closing;

    public SceneWindow() => Create(ClassName, WS_EX_NOACTIVATE | WS_EX_NOREDIRECTIONBITMAP | WS_EX_TOOLWINDOW, WS_POPUP, 0, 0, 1, 1, "Needle Desktop");

    protected override nint? OnMessage(uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case WM_DESTROY when !closing:
                Lost?.Invoke();
                return null;
            case WM_MOUSEACTIVATE:
                return MA_NOACTIVATE;
            case WM_WINDOWPOSCHANGING when Bottom:
                // Whatever raised it, it goes back under everything.
                var pos = Marshal.PtrToStructure<WINDOWPOS>(lParam);
                pos.hwndInsertAfter = HWND_BOTTOM;
                pos.flags &= ~SWP_NOZORDER;
                Marshal.StructureToPtr(pos, lParam, false);
                return 0;
            default:
                return null;
        }
    }

    public override void Dispose()
    {
        // Set before the base dispose, which sends WM_DESTROY.
        closing = true;
        base.Dispose();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINDOWPOS
    {
        public nint hwnd, hwndInsertAfter;
        public int x, y, cx, cy;
        public uint flags;
    }
}
