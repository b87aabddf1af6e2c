using System.Runtime.InteropServices;
using Needle.Platform;
using static Needle.Platform.Native;

namespace Needle.App.Desktop;

/// <summary>
/// An unseen window over the aura's cover that takes its clicks and tells when the pointer is over it. It sits in
/// whichever desktop window holds the scene, so it stays above the scene; parked, it is hidden.
/// </summary>
internal sealed partial class CoverCatcher : NativeWindow
{
    public const string ClassName = "Needle.CoverCatcher";

    private const uint WS_EX_LAYERED = 0x00080000, WS_CHILD = 0x40000000, TME_LEAVE = 0x2, LWA_ALPHA = 0x2;
    private const int GWL_STYLE = -16, SW_HIDE = 0;

    /// <summary>The cover was clicked.</summary>
    public Action? Clicked;

    /// <summary>The pointer came over the cover (true) or left it (false).</summary>
    public Action<bool>? Hover;

    private bool inside, tracking;
    private nint parent = -1;

    public CoverCatcher()
    {
        Create(ClassName, WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_LAYERED, WS_POPUP, 0, 0, 1, 1, "Needle Cover");
        // All but invisible: a layered window with no alpha at all would let the clicks through.
        SetLayeredWindowAttributes(Handle, 0, 1, LWA_ALPHA);
    }

    /// <summary>Puts it over <paramref name="bounds"/> (screen pixels) inside <paramref name="parent"/> and shows it.</summary>
    public void Place(RECT bounds, nint parent)
    {
        if (parent != this.parent)
        {
            var style = (long)GetWindowLongPtr(Handle, GWL_STYLE);
            SetWindowLongPtr(Handle, GWL_STYLE, (nint)((style & ~(long)WS_POPUP) | WS_CHILD));
            SetParent(Handle, parent);
            this.parent = parent;
        }
        // A child is placed in its parent's client coordinates, on top of its siblings (HWND_TOP).
        var origin = new RECT();
        GetWindowRect(parent, ref origin);
        SetWindowPos(Handle, 0, bounds.Left - origin.Left, bounds.Top - origin.Top, bounds.Width, bounds.Height,
            SWP_NOACTIVATE | SWP_SHOWWINDOW);
    }

    /// <summary>Hides it; a pointer still over it counts as gone.</summary>
    public void Park()
    {
        ShowWindow(Handle, SW_HIDE);
        Leave();
    }

    private void Leave()
    {
        tracking = false;
        if (!inside) return;
        inside = false;
        Hover?.Invoke(false);
    }

    protected override nint? OnMessage(uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case WM_MOUSEACTIVATE:
                return MA_NOACTIVATE;
            case WM_MOUSEMOVE:
                if (!tracking)
                {
                    var track = new TRACKMOUSEEVENT { cbSize = Marshal.SizeOf<TRACKMOUSEEVENT>(), dwFlags = TME_LEAVE, hwndTrack = Handle };
                    tracking = TrackMouseEvent(ref track);
                }
                if (!inside)
                {
                    inside = true;
                    Hover?.Invoke(true);
                }
                return 0;
            case WM_MOUSELEAVE:
                Leave();
                return 0;
            case WM_LBUTTONUP:
                Clicked?.Invoke();
                return 0;
            default:
                return null;
        }
    }
}
