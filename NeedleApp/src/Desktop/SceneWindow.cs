using System.Runtime.InteropServices;
using Needle.Platform;
using static Needle.Platform.Native;

namespace Needle.App.Desktop;

/// <summary>
/// The window a desktop scene or clock is drawn into: the wallpaper effects' popup that never takes focus, put on the desktop layer by
/// <see cref="Needle.Platform.Desktop.DesktopLayerHost"/>. Where the layer could only put it at the bottom of the
/// z-order, <see cref="Bottom"/> keeps it there.
/// </summary>
internal sealed class SceneWindow : FxWindow
{
    private const uint WM_WINDOWPOSCHANGING = 0x0046, SWP_NOZORDER = 0x0004;
    private const nint HWND_BOTTOM = 1;

    /// <summary>Whether every move keeps the window at the bottom of the z-order.</summary>
    public bool Bottom { get; set; }

    protected override nint? OnMessage(uint msg, nint wParam, nint lParam)
    {
        if (msg != WM_WINDOWPOSCHANGING || !Bottom) return base.OnMessage(msg, wParam, lParam);
        // Whatever raised it, it goes back under everything.
        var pos = Marshal.PtrToStructure<WINDOWPOS>(lParam);
        pos.hwndInsertAfter = HWND_BOTTOM;
        pos.flags &= ~SWP_NOZORDER;
        Marshal.StructureToPtr(pos, lParam, false);
        return 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINDOWPOS
    {
        public nint hwnd, hwndInsertAfter;
        public int x, y, cx, cy;
        public uint flags;
    }
}
