using Needle.Platform;

namespace Needle.App;

/// <summary>
/// The window the lifted cover is carried in: a topmost popup that takes neither activation nor
/// the pointer, so the drag's moves and its drop still reach the island holding the capture.
/// What it shows is composed into it by <see cref="CoverDrag"/>.
/// </summary>
internal sealed class CoverFloatWindow : NativeWindow
{
    public const string ClassName = "Needle.CoverFloat";

    const uint WS_EX_LAYERED = 0x00080000, WS_EX_TRANSPARENT = 0x00000020;
    const uint WM_NCHITTEST = 0x0084;
    const int HTTRANSPARENT = -1, SW_HIDE = 0;

    public CoverFloatWindow()
    {
        Create(ClassName,
            Native.WS_EX_NOACTIVATE | Native.WS_EX_NOREDIRECTIONBITMAP | Native.WS_EX_TOOLWINDOW | Native.WS_EX_TOPMOST
                | WS_EX_LAYERED | WS_EX_TRANSPARENT,
            Native.WS_POPUP, 0, 0, 1, 1, "Needle Cover");
    }

    /// <summary>Shows the window over everything at this place and size, in physical pixels.</summary>
    public void Put(int x, int y, int width, int height) =>
        Native.SetWindowPos(Handle, Native.HWND_TOPMOST, x, y, width, height,
            Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);

    public void Hide() => Native.ShowWindow(Handle, SW_HIDE);

    protected override nint? OnMessage(uint msg, nint wParam, nint lParam) => msg switch
    {
        Native.WM_MOUSEACTIVATE => Native.MA_NOACTIVATE,
        WM_NCHITTEST => HTTRANSPARENT,
        _ => null,
    };
}
