using System.Numerics;
using Needle.Keys;
using Needle.Platform;
using Needle.Rendering;
using Needle.Rendering.M9;
using Windows.System;
using Windows.UI.Composition;
using Windows.UI.Composition.Desktop;
using static Needle.Platform.Native;

namespace Needle.App;

/// <summary>
/// The typing buddy: a small topmost window of its own that shows the keycap BuddyPainter draws,
/// dragged anywhere with the mouse (<see cref="Moved"/> tells where it was left).
/// </summary>
internal sealed class BuddyWindow : NativeWindow
{
    private const string ClassName = "Needle.Buddy";
    private const uint MONITOR_DEFAULTTOPRIMARY = 1, MONITOR_DEFAULTTONEAREST = 2;

    private readonly Graphics graphics;
    private readonly Sketch sketch;
    private readonly TypingSpeedModel model;
    private readonly Func<double> clock;
    private readonly SpriteVisual sprite;
    private readonly DesktopWindowTarget target;
    private readonly DispatcherQueueTimer hop;
    private CompositionDrawingSurface? surface;
    private double scale = 1;
    private Box work;
    private POINT at, grab;
    private bool dragging;
    private double hopStart;

    /// <summary>Where a drag left the buddy: its top-left on the screen, in pixels.</summary>
    public Action<double[]>? Moved;

    public BuddyWindow(Graphics graphics, Fonts fonts, TypingSpeedModel model, Func<double> clock)
    {
        this.graphics = graphics;
        this.model = model;
        this.clock = clock;
        sketch = new Sketch(graphics, fonts);
        // Created 1 by 1 at the origin and left hidden; Show gives it its place and size. No
        // activation keeps focus in whatever window is being typed in.
        Create(ClassName, WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_NOREDIRECTIONBITMAP, WS_POPUP, 0, 0, 1, 1, "Needle Buddy");
        var root = graphics.Compositor.CreateContainerVisual();
        sprite = graphics.Compositor.CreateSpriteVisual();
        root.Children.InsertAtTop(sprite);
        target = CompositionHost.Attach(graphics.Compositor, Handle, root);
        hop = DispatcherQueue.GetForCurrentThread().CreateTimer();
        // About sixty frames a second while the hop plays.
        hop.Interval = TimeSpan.FromMilliseconds(16);
        hop.Tick += (_, _) =>
        {
            // Stopping before the redraw makes this last frame see the timer off, so it draws the
            // buddy landed with no jump.
            if (clock() - hopStart >= BuddyHop.Length) hop.Stop();
            Redraw();
        };
    }

    /// <summary>Shows the buddy at <paramref name="origin"/> when it still fits its screen, else in the corner of the main one.</summary>
    public void Show(double[]? origin)
    {
        // Any origin that is not exactly two numbers is looked up as the point 0,0.
        var point = origin is [var x, var y] ? new POINT { X = (int)x, Y = (int)y } : default;
        var monitor = MonitorFromPoint(point, origin is null ? MONITOR_DEFAULTTOPRIMARY : MONITOR_DEFAULTTONEAREST);
        var info = new MONITORINFOEX { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFOEX>() };
        GetMonitorInfo(monitor, ref info);
        // A reading of 144 dpi gives 1.5; if the call fails the buddy is drawn at 1.
        scale = GetDpiForMonitor(monitor, 0, out var dpi, out _) == 0 ? dpi / 96.0 : 1;
        work = new Box(info.rcWork.Left, info.rcWork.Top, info.rcWork.Right, info.rcWork.Bottom);
        // A saved spot is kept only if the whole buddy still fits this monitor's work area at its
        // scale.
        var (left, top) = origin is [var ox, var oy] && BuddyPlace.Fits(ox, oy, work, scale) ? (ox, oy) : BuddyPlace.Corner(work, scale);
        at = new POINT { X = (int)left, Y = (int)top };
        // Rounded up so the window never cuts off the last row or column of the drawn buddy.
        SetWindowPos(Handle, HWND_TOPMOST, at.X, at.Y, (int)Math.Ceiling(BuddyPlace.Width * scale),
            (int)Math.Ceiling(BuddyPlace.Height * scale), SWP_NOACTIVATE | SWP_SHOWWINDOW);
        Redraw();
    }

    public void Hide()
    {
        hop.Stop();
        ShowWindow(Handle, 0);
    }

    /// <summary>Draws the buddy as the model has it now; <paramref name="pressed"/> dips its top face for a key.</summary>
    public void Redraw(bool pressed = false)
    {
        var age = clock() - hopStart;
        var frame = new BuddyPainter.Frame(Dip: pressed, Jump: hop.IsRunning ? (float)BuddyHop.At(age) : 0);
        var size = new Vector2((float)Math.Ceiling(BuddyPlace.Width * scale), (float)Math.Ceiling(BuddyPlace.Height * scale));
        var drawn = graphics.Surface(size, ctx =>
        {
            // The scale goes in front of the surface's own transform, so the painter works in
            // logical units.
            ctx.Transform = Matrix3x2.CreateScale((float)scale) * ctx.Transform;
            BuddyPainter.Draw(ctx, sketch, model, clock(), frame);
        }, "buddy");
        sprite.Brush = graphics.Compositor.CreateSurfaceBrush(drawn);
        sprite.Size = size;
        // The old surface goes only after the sprite has its new brush.
        surface?.Dispose();
        surface = drawn;
    }

    /// <summary>A new record: the buddy's double hop.</summary>
    public void Celebrate()
    {
        // A new record during a hop restarts it from the beginning.
        hopStart = clock();
        hop.Start();
        Redraw();
    }

    protected override nint? OnMessage(uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case WM_MOUSEACTIVATE:
                // Clicking or dragging the buddy never takes focus from the window being typed in.
                return MA_NOACTIVATE;
            case WM_LBUTTONDOWN:
                GetCursorPos(ref grab);
                // Kept as the cursor's offset inside the window, so the buddy holds the same spot
                // under the pointer while dragged.
                grab = new POINT { X = grab.X - at.X, Y = grab.Y - at.Y };
                dragging = true;
                model.Lifted = true;
                // Capture keeps moves arriving once the pointer leaves the small window.
                SetCapture(Handle);
                Redraw();
                return 0;
            case WM_MOUSEMOVE when dragging:
                var cursor = new POINT();
                GetCursorPos(ref cursor);
                // Clamped to the work area taken in Show, so a drag cannot carry the buddy onto
                // another monitor.
                var (x, y) = BuddyPlace.Clamp(cursor.X - grab.X, cursor.Y - grab.Y, work, scale);
                at = new POINT { X = (int)x, Y = (int)y };
                SetWindowPos(Handle, HWND_TOPMOST, at.X, at.Y, 0, 0, SWP_NOSIZE | SWP_NOACTIVATE);
                return 0;
            case WM_LBUTTONUP when dragging:
                dragging = false;
                model.Lifted = false;
                ReleaseCapture();
                Redraw();
                // Reported once per drag, on release, with the clamped position.
                Moved?.Invoke([at.X, at.Y]);
                return 0;
        }
        return null;
    }

    public override void Dispose()
    {
        // The timer stops first so no tick redraws onto a disposed sprite.
        hop.Stop();
        target.Dispose();
        sprite.Dispose();
        surface?.Dispose();
        base.Dispose();
    }
}
