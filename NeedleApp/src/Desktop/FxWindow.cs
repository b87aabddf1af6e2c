using Needle.Platform;
using static Needle.Platform.Native;

namespace Needle.App.Desktop;

/// <summary>
/// A hidden, non-activating popup window that carries the wallpaper effects.
/// </summary>
internal class FxWindow : NativeWindow
{
    public const string ClassName = "Needle.WallpaperFx";

    /// <summary>
    /// Raw extended and window style bits handed to Create; the window is a popup that never takes
    /// focus.
    /// </summary>
    private const uint WS_EX_NOACTIVATE = 0x08000000, WS_EX_NOREDIRECTIONBITMAP = 0x00200000, WS_POPUP = 0x80000000;

    /// <summary>Raised when the window is destroyed (WM_DESTROY) while it is not being disposed.</summary>
    public Action? Lost;

    private bool closing;

    /// <summary>
    /// A 1x1 window at the origin, which is enough to carry the effects.
    /// </summary>
    public FxWindow() => Create(ClassName, WS_EX_NOACTIVATE | WS_EX_NOREDIRECTIONBITMAP, WS_POPUP, 0, 0, 1, 1, "Needle Wallpaper Effects");

    protected override nint? OnMessage(uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            // A destroy caused by Dispose is not reported, so Lost signals only an outside loss of
            // the window.
            case WM_DESTROY when !closing:
                Lost?.Invoke();
                return null;
            case WM_MOUSEACTIVATE:
                // Clicking the window does not activate it.
                return MA_NOACTIVATE;
            default:
                return null;
        }
    }

    public override void Dispose()
    {
        // The flag is set before the base dispose, because that dispose may send WM_DESTROY.
        closing = true;
        base.Dispose();
    }
}
