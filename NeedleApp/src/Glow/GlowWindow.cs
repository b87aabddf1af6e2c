using Needle.Platform;
using static Needle.Platform.Native;

namespace Needle.App.Glow;

/// <summary>
/// One monitor's glow window: a topmost popup that clicks and focus pass through, drawn only by its composition visual.
/// Made hidden; the controller places and shows it.
/// </summary>
internal sealed partial class GlowWindow : NativeWindow
{
    public const string ClassName = "Needle.Glow";

    /// <summary>Clicks fall through to what is under the glow.</summary>
    private const uint WS_EX_TRANSPARENT = 0x00000020, WS_EX_LAYERED = 0x00080000;

    private const uint LWA_ALPHA = 0x2;

    public GlowWindow()
    {
        Create(ClassName, WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_NOREDIRECTIONBITMAP | WS_EX_TRANSPARENT | WS_EX_LAYERED,
            WS_POPUP, 0, 0, 1, 1, "Needle Glow");
        // A layered window shows only once its attributes are set; fully opaque, the visual's own alpha does the rest.
        SetLayeredWindowAttributes(Handle, 0, 255, LWA_ALPHA);
    }

    /// <summary>Whether the window is on screen: visible and not minimised.</summary>
    public static bool Showing(nint hwnd) => hwnd != 0 && IsWindowVisible(hwnd) && !IsIconic(hwnd);

    protected override nint? OnMessage(uint msg, nint wParam, nint lParam) => msg switch
    {
        WM_MOUSEACTIVATE => MA_NOACTIVATE,
        _ => null,
    };
}
