using System;
using System.Runtime.InteropServices;
using Needle.Platform;
using static Needle.Platform.Native;

namespace Needle.App.Desktop;

/// <summary>
/// The window that carries the arrange. It is never painted — every pixel of it is the
/// composition peer behind it — so its only job is to own the pointer: a drag captures
/// the mouse, and the cursor gestures happen where the window lives.
/// </summary>
internal sealed partial class ArrangeWindow : NativeWindow
{
    public const string ClassName = "Needle.Arrange";

    private const uint WM_KEYDOWN = 0x0100;
    private const uint WM_SETCURSOR = 0x0020;
    private const uint WM_CAPTURECHANGED = 0x0215;
    private const uint WM_CLOSE = 0x0010;
    private const uint WM_DPICHANGED = 0x02E0;
    private const int HTCLIENT = 1;

    /// <summary>
    /// A popup with no redirection bitmap draws nothing itself; the composition content shows
    /// through it.
    /// </summary>
    private const uint WS_POPUP = 0x80000000;
    private const uint WS_EX_TOPMOST = 0x00000008;
    private const uint WS_EX_TOOLWINDOW = 0x00000080;
    private const uint WS_EX_NOREDIRECTIONBITMAP = 0x00200000;

    private const int IDC_SIZEALL = 32646;

    /// <summary>
    /// The coordinates passed are client pixels from the message's lParam.
    /// </summary>
    public Action<int, int>? Down;
    public Action<int, int>? Moved;
    /// <summary>
    /// Up gets null coordinates when capture was taken away rather than the button released.
    /// </summary>
    public Action<int?, int?>? Up;
    public Action<int>? Key;
    public Func<int, int, int>? Cursor;
    public Action? Close;
    public Action? Lost;

    /// <summary>True once the window was destroyed without being disposed.</summary>
    public bool Gone { get; private set; }

    private bool closing;
    private bool holding;
    private (int X, int Y) pointer;

    public ArrangeWindow()
    {
        Create(ClassName, WS_EX_NOREDIRECTIONBITMAP | WS_EX_TOPMOST | WS_EX_TOOLWINDOW, WS_POPUP,
            0, 0, 1, 1, "Needle Arrange");
    }

    /// <summary>True while the block is being dragged.</summary>
    public bool Holding => holding;

    protected override nint? OnMessage(uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case WM_LBUTTONDOWN:
                // The pointer is recorded before capture, so the position the drag started from is
                // kept.
                pointer = (LoWord(lParam), HiWord(lParam));
                holding = true;
                SetCapture(Handle);
                Down?.Invoke(pointer.X, pointer.Y);
                return 0;
            case WM_MOUSEMOVE:
                pointer = (LoWord(lParam), HiWord(lParam));
                if (holding) Moved?.Invoke(pointer.X, pointer.Y);
                return 0;
            case WM_LBUTTONUP:
                if (holding)
                {
                    holding = false;
                    ReleaseCapture();
                    Up?.Invoke(LoWord(lParam), HiWord(lParam));
                }
                return 0;
            case WM_CAPTURECHANGED:
                // Losing capture to another window ends the drag. Up was already raised if the
                // button was released first, because holding was cleared then.
                if (holding)
                {
                    holding = false;
                    Up?.Invoke(null, null);
                }
                return 0;
            case WM_KEYDOWN:
                Key?.Invoke((int)wParam);
                return 0;
            case WM_SETCURSOR:
                // the area is ours to cursor; the frame around it is not
                if ((lParam & 0xFFFF) == HTCLIENT && Cursor is not null)
                {
                    var position = GetMessagePos();
                    RECT o = default;
                    GetWindowRect(Handle, ref o);
                    // Each half is cast to short so that negative screen coordinates on monitors
                    // left of or above the primary stay negative.
                    var x = (short)(position & 0xFFFF) - o.Left;
                    var y = (short)(position >> 16) - o.Top;
                    // During a drag the cursor always stays the move arrows, whatever lies under
                    // the pointer.
                    var resource = holding ? IDC_SIZEALL : Cursor(x, y);
                    SetCursor(LoadCursor(0, (nint)resource));
                    return 1;
                }
                break;
            case WM_DPICHANGED:
                // The DPI change is handled here without resizing the window to the suggested
                // rect.
                return 0;
            case WM_CLOSE:
                Close?.Invoke();
                return 0;
            case WM_DESTROY:
                // a window that goes on its own, rather than ours taking it down
                if (!closing) { Gone = true; Lost?.Invoke(); }
                break;
        }
        return null;
    }

    public override void Dispose()
    {
        // Set before the base disposal destroys the window, so that WM_DESTROY does not report it
        // as lost.
        closing = true;
        base.Dispose();
    }

    /// <summary>Sets the cursor shape.</summary>
    [LibraryImport("user32.dll")]
    private static partial nint SetCursor(nint cursor);

    /// <summary>The pointer's position when the message arrived, packed as screen x and y.</summary>
    [LibraryImport("user32.dll")]
    private static partial uint GetMessagePos();
}
