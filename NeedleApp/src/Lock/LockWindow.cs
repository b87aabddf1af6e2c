using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using Windows.UI.Composition;
using Windows.UI.Composition.Desktop;
using Color = Windows.UI.Color;
using Direct2D = Vortice.Direct2D1;
using Needle.Lock;
using Needle.Platform;
using Needle.Rendering;

namespace Needle.App.Lock;

/// <summary>
/// One lock window per screen, with its own composition tree: the frame is scaled to the screen's
/// own pixels-per-point, so each screen's surface is drawn at its own scale.
/// </summary>
internal sealed class LockWindow : NativeWindow
{
    private readonly LockController owner;
    private readonly MonitorInfo monitor;
    private DesktopWindowTarget? target;
    private ContainerVisual? root;
    /// <summary>The holder of the current paint.</summary>
    private ContainerVisual? painted;
    /// <summary>The frost and dark sheet over a live pattern — <c>null</c> unless the current
    /// paint is live.</summary>
    private ContainerVisual? over;
    /// <summary>Everything painted goes in here rather than onto the root.</summary>
    private ContainerVisual? frame;
    private bool holding;
    private bool tracking;

    private const uint WM_CAPTURECHANGED = 0x0215;
    private const uint TME_LEAVE = 0x00000002;

    public bool Main { get; }
    public MonitorInfo Monitor => monitor;

    public LockWindow(LockController owner, bool main, MonitorInfo monitor)
    {
        this.owner = owner;
        this.monitor = monitor;
        Main = main;
        PixelsPerPoint = monitor.Scale;
        Create(main ? "Needle.Lock" : "Needle.LockSide",
            0x08200088u /* WS_EX_NOACTIVATE | WS_EX_NOREDIRECTIONBITMAP | WS_EX_TOOLWINDOW | WS_EX_TOPMOST */,
            0x80000000u /* WS_POPUP */,
            monitor.Bounds.Left, monitor.Bounds.Top, monitor.Bounds.Width, monitor.Bounds.Height, "Needle Lock");
    }

    public void Attach(Compositor compositor, ContainerVisual visual)
    {
        root = visual;
        target = CompositionHost.Attach(compositor, Handle, visual);
    }

    /// <summary>The holder a live scene is brought up in, at the bottom of the frame; created with
    /// the frame on the first <see cref="Paint"/>.</summary>
    public ContainerVisual? LiveHost { get; private set; }

    /// <summary>Paints this screen's artwork and frost.</summary>
    public void Paint(LockPainter painter, LockBackdropKind kind, Artwork? picture, bool quiet,
        double blur = 1.0)
    {
        // Sizes are in points: a 3840-pixel-wide screen at scale 2 gives a 1920-point frame, and
        // the frame's Scale brings it back to pixels.
        float scale = (float)monitor.Scale;
        float width = (float)(monitor.Bounds.Width / scale);
        float height = (float)(monitor.Bounds.Height / scale);
        Compositor compositor = painter.Compositor;
        // The frame and LiveHost are made once and reused by every later paint; only the painted
        // holder and sheet are swapped.
        if (frame == null)
        {
            frame = compositor.CreateContainerVisual();
            frame.Size = new Vector2(width, height);
            frame.Scale = new Vector3(scale, scale, 1);
            LiveHost = compositor.CreateContainerVisual();
            LiveHost.Size = new Vector2(width, height);
            frame.Children.InsertAtTop(LiveHost);
            // Before Attach, the frame becomes the target root; after it, the target is pointed at
            // the frame instead.
            if (target == null) Attach(compositor, frame);
            else target.Root = frame;
        }

        bool live = kind == LockBackdropKind.Live;
        double darken = LockBackdrops.Darken(quiet);
        double radius = LockBackdrops.BlurRadius(blur) * LockLayout.Zoom(width, height);
        SpriteVisual part = compositor.CreateSpriteVisual();
        part.Size = new Vector2(width, height);
        if (picture == null) part.Brush = compositor.CreateColorBrush(Color.FromArgb(255, 0, 0, 0));
        else
        {
            using Direct2D.ID2D1Bitmap1? backdrop = painter.Backdrop(picture, width, height, scale,
                radius, LockBackdrops.Saturation(kind, quiet), 0.16, live && painter.Frosts(radius));
            part.Brush = painter.Brush(new Vector2(width, height), scale,
                ctx => LockPainter.DrawBackdrop(ctx, backdrop, width, height,
                    live ? 0 : darken));
        }
        ContainerVisual box = compositor.CreateContainerVisual();
        box.Size = new Vector2(width, height);
        box.Children.InsertAtTop(part);
        // A live backdrop goes to the very bottom so the live scene in LiveHost draws above it; an
        // artwork backdrop goes on top and covers the scene.
        if (live) frame.Children.InsertAtBottom(box);
        else frame.Children.InsertAtTop(box);

        // A live pattern gets the frost and the dark sheet above the scene instead of in the artwork.
        ContainerVisual? set = null;
        if (live)
        {
            set = compositor.CreateContainerVisual();
            set.Size = new Vector2(width, height);
            painter.FrostOver(set, radius, darken);
            frame.Children.InsertAtTop(set);
        }
        root = frame;
        // After the new one is in the frame, the old one goes.
        Takeout(painted);
        Takeout(over);
        painted = box;
        over = set;
    }

    private void Takeout(ContainerVisual? holder)
    {
        if (holder == null) return;
        // Removed from the frame first, so nothing that is taken away still draws what is
        // released.
        try { frame?.Children.Remove(holder); }
        catch (Exception exception) when (exception is ObjectDisposedException or ArgumentException) { }
        Release(holder);
    }

    /// <summary>Releases a holder's parts — each part's brush and surface, then the part, then the
    /// holder — logging failures rather than raising them.</summary>
    private static void Release(ContainerVisual? holder)
    {
        void Let(IDisposable? piece)
        {
            try { if (piece != null) piece.Dispose(); }
            catch (ObjectDisposedException) { }
            catch (Exception exception) { Diagnostics.Log.Warn($"needle lock: letting go of a side picture ({exception.Message})"); }
        }

        if (holder == null) return;
        List<Visual> children;
        // Children are copied to a list first, since disposing them while walking the live
        // collection could change it.
        try { children = [.. holder.Children]; }
        catch (ObjectDisposedException) { return; }
        foreach (Visual child in children)
        {
            if (child is SpriteVisual sprite)
            {
                CompositionBrush? brush = sprite.Brush;
                if (brush != null)
                {
                    // The brush is unset before it is disposed so the sprite no longer points at
                    // it.
                    try { sprite.Brush = null; }
                    catch (ObjectDisposedException) { }
                    // The surface is read before the brush is disposed, as it can't be reached
                    // afterwards.
                    ICompositionSurface? surface = (brush as CompositionSurfaceBrush)?.Surface;
                    Let(brush);
                    Let(surface as IDisposable);
                }
            }
            Let(child);
        }
        Let(holder);
    }

    /// <summary>A part's piece let go where a failure is logged, never raised.</summary>
    internal static void LetGo(IDisposable? piece)
    {
        try { if (piece != null) piece.Dispose(); }
        catch (ObjectDisposedException) { }
        catch (Exception exception) { Diagnostics.Log.Warn($"needle lock: letting go of a side picture ({exception.Message})"); }
    }

    public void Show()
    {
        Native.SetWindowPos(Handle, Native.HWND_TOPMOST, monitor.Bounds.Left, monitor.Bounds.Top,
            monitor.Bounds.Width, monitor.Bounds.Height, Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);
        Native.ShowWindow(Handle, Native.SW_SHOWNOACTIVATE);
    }

    /// <summary>This monitor's points-to-pixels ratio.</summary>
    public double PixelsPerPoint { get; set; }

    public (double X, double Y) ToDips(int x, int y) =>
        ((x - monitor.Bounds.Left) / PixelsPerPoint, (y - monitor.Bounds.Top) / PixelsPerPoint);

    protected override nint? OnMessage(uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            // Clicking never takes focus from the window the user was in.
            case Native.WM_MOUSEACTIVATE:
                return Native.MA_NOACTIVATE;
            case Native.WM_LBUTTONDOWN:
                // Client coordinates become points for the owner, and screen pixels are given too;
                // capture is taken only when the owner accepts the click, so a drag keeps its
                // events off the window.
                if (owner.Click(this, Native.LoWord(lParam) / PixelsPerPoint, Native.HiWord(lParam) / PixelsPerPoint,
                        monitor.Bounds.Left + Native.LoWord(lParam), monitor.Bounds.Top + Native.HiWord(lParam))
                    && Handle != 0)
                {
                    holding = true;
                    Native.SetCapture(Handle);
                }
                return 0;
            case Native.WM_MOUSEMOVE:
                // TrackMouseEvent is armed once per entry; WM_MOUSELEAVE ends it, so the next move
                // arms it again.
                if (!tracking && Handle != 0)
                {
                    Native.TRACKMOUSEEVENT leave = new()
                    {
                        cbSize = Marshal.SizeOf<Native.TRACKMOUSEEVENT>(),
                        dwFlags = TME_LEAVE,
                        hwndTrack = Handle,
                    };
                    tracking = Native.TrackMouseEvent(ref leave);
                }
                owner.Moved(this, Native.LoWord(lParam) / PixelsPerPoint, Native.HiWord(lParam) / PixelsPerPoint);
                return 0;
            case Native.WM_MOUSELEAVE:
                tracking = false;
                // While a drag holds capture, leaving the window isn't reported as the pointer
                // going away.
                if (!holding) owner.Moved(this, null, null);
                return 0;
            case Native.WM_LBUTTONUP:
                if (holding)
                {
                    holding = false;
                    owner.Released(this, Native.LoWord(lParam) / PixelsPerPoint,
                        Native.HiWord(lParam) / PixelsPerPoint);
                    // holding is cleared before ReleaseCapture, so the WM_CAPTURECHANGED that
                    // follows doesn't report a second release.
                    Native.ReleaseCapture();
                }
                return 0;
            // Capture taken away by anything else still ends the drag, with no release point.
            case WM_CAPTURECHANGED:
                if (holding)
                {
                    holding = false;
                    owner.Released(this, null, null);
                }
                return 0;
            default:
                // null hands every other message to the default handling.
                return null;
        }
    }

    public override void Dispose()
    {
        // The target goes first so the tree is no longer shown while its parts are released.
        try { target?.Dispose(); }
        catch (Exception exception)
        {
            Diagnostics.Log.Warn($"needle lock: a window's picture ({exception.Message})");
        }
        finally
        {
            target = null;
            root = null;
            // After the target is taken away and before NativeWindow.Dispose releases the handle.
            Takeout(painted);
            Takeout(over);
            painted = over = null;
            if (frame != null)
            {
                try
                {
                    // The frame's children are removed before LiveHost and the frame are disposed,
                    // so nothing still in the tree is released.
                    frame.Children.RemoveAll();
                    LiveHost?.Dispose();
                    frame.Dispose();
                }
                catch (ObjectDisposedException) { }
                frame = LiveHost = null;
            }
            base.Dispose();
        }
    }
}
