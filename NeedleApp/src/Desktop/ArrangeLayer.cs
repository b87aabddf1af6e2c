using System.Runtime.InteropServices;
using Needle.Desktop;
using Needle.Diagnostics;
using Needle.Platform;
using Needle.Rendering;
using Windows.System;

namespace Needle.App.Desktop;

// The arranging picture on one monitor: its own topmost window and its own composition, where
// the clock or the player is dragged or nudged into place above everything else.
//
// The pointer grabs the block and each move snaps it to where it may rest; the keys work
// beside it - Enter keeps, Esc cancels, the arrows nudge.
internal sealed partial class ArrangeLayer : IDisposable
{
    // The system's cursor numbers: the four-way arrows, the hand, the plain arrow.
    const int SizeAllCursor = 32646, HandCursor = 32649, ArrowCursor = 32512;

    // Shows the window as it is placed.
    const uint SwpShowWindow = 0x0040;

    /// <summary>
    /// The layer is sized to this monitor, and its scale turns every pointer pixel into the view's
    /// dips.
    /// </summary>
    readonly MonitorInfo monitor;
    readonly ArrangeView view;
    readonly ArrangeWindow window;
    readonly Windows.UI.Composition.Desktop.DesktopWindowTarget target;
    readonly Action<ClockPlace> keep;
    readonly Action ended;
    /// <summary>
    /// This is disposed with the layer, after the view and before the composition target.
    /// </summary>
    readonly IDisposable? owned;
    /// <summary>
    /// Once set, Done and Cancel do nothing, so the owner hears of the end only once even if a key
    /// and a click both arrive.
    /// </summary>
    bool over;

    // What the pointer has hold of: the block - moved - or one of the two buttons. The points
    // are in the arranging window's own dips.
    System.Numerics.Vector2? grab;
    /// <summary>
    /// None means no button is held. Drag and Up read it before the grab, so a press on a button
    /// never moves the block.
    /// </summary>
    ArrangeHit pressed = ArrangeHit.None;

    // Read for Shift, which changes the step a keyboard nudge takes.
    [LibraryImport("user32.dll")] private static partial short GetKeyState(int key);

    public ArrangeKind Kind { get; }

    // Which screen this layer is sized to.
    public string Device => monitor.Device;

    // The pointer's coordinates arrive in the window's own pixels; the view draws in dips.
    double Dip(int px) => px / monitor.Scale;

    /// <summary>
    /// Every window callback runs through this, so a failure in one press or key is logged under
    /// its name and doesn't reach the window's message handling.
    /// </summary>
    static void Safely(string what, Action action) => Guard.Run($"arrange: {what}", action);

    public ArrangeLayer(Graphics g, DispatcherQueue queue, MonitorInfo monitor, ArrangeKind kind,
        ArrangeView view, Action<ClockPlace> keep, Action ended, IDisposable? owned)
    {
        Kind = kind;
        this.monitor = monitor;
        this.view = view;
        this.keep = keep;
        this.ended = ended;
        this.owned = owned;
        window = new ArrangeWindow();

        // If attaching fails, the window made just above would outlive the constructor, so it is
        // destroyed before the error goes on.
        try
        {
            target = CompositionHost.Attach(g.Compositor, window.Handle, view.Root);
        }
        catch
        {
            window.Dispose();
            throw;
        }

        window.Down = (x, y) => Safely("press", () => Down(Dip(x), Dip(y)));
        window.Moved = (x, y) => Safely("drag", () => Drag(Dip(x), Dip(y)));
        window.Up = (x, y) => Safely("let go", () => Up(x is { } a ? Dip(a) : null, y is { } b ? Dip(b) : null));
        window.Key = k => Safely("key", () => Key(k));
        // The pointer shows what pressing will do: the four-way arrows on the arranged block -
        // grab it, move it - the hand on a button - push it. Answered from the one hit-test the
        // press uses, so the shape under the pointer is the shape a click means.
        window.Cursor = (x, y) => view.Hit(Dip(x), Dip(y)) switch
        {
            ArrangeHit.Block => SizeAllCursor,
            ArrangeHit.Done or ArrangeHit.Cancel => HandCursor,
            _ => ArrowCursor,
        };
        window.Close = () => Safely("close", Cancel);
        // Cancel is queued rather than called here, so the layer isn't torn down in the middle of
        // the window's own notice that it was lost.
        window.Lost = () =>
            queue.TryEnqueue(new DispatcherQueueHandler(() => Safely("window lost", Cancel)));

        // The window covers the monitor's full bounds, not just its work area, so the taskbar is
        // covered as well.
        var r = monitor.Bounds;
        Native.SetWindowPos(window.Handle, Native.HWND_TOPMOST,
            r.Left, r.Top, r.Width, r.Height, SwpShowWindow);
        // Topmost and then taking the keyboard, so the keys reach this window.
        Native.SetForegroundWindow(window.Handle);
        Log.Info($"arrange: the {(kind == ArrangeKind.Clock ? "clock" : "player")} on {monitor.Device}");
    }

    // --- the drag -----------------------------------------------------------------------

    // A press on one of the two buttons holds it until the pointer lets go; a press anywhere
    // else is the grab - on the block by the point it was taken at, off it by its centre.
    void Down(double x, double y)
    {
        var hit = view.Hit(x, y);
        if (hit is ArrangeHit.Done or ArrangeHit.Cancel)
        {
            pressed = hit;
            view.Press(hit);
        }
        else
        {
            // Off the block the offset is zero, so the block's point jumps to the pointer and Drag
            // snaps it from there.
            grab = hit == ArrangeHit.Block
                ? new System.Numerics.Vector2((float)(x - view.X), (float)(y - view.Y))
                : System.Numerics.Vector2.Zero;
            Drag(x, y);
        }
    }

    // A press that began on a button only shows whether the pointer is still on it; a grab
    // moves the block by the grab's offset, snapped to where it may rest.
    void Drag(double x, double y)
    {
        if (pressed != ArrangeHit.None)
        {
            view.Press(view.Hit(x, y) == pressed ? pressed : ArrangeHit.None);
            return;
        }

        // A move with no press, such as plain hovering, does nothing.
        if (grab is not { } held)
            return;

        view.MoveTo(ArrangeRules.Snap(view.Width, view.Height, view.Work, view.BlockWidth, view.BlockHeight,
            x - held.X, y - held.Y));
    }

    // Letting go of a button keeps or cancels when the pointer is still on that button;
    // letting go of the block ends the grab where the block was snapped.
    void Up(double? x, double? y)
    {
        // The held button is cleared before Done or Cancel runs, so the layer never goes down with
        // a button still shown pressed.
        var held = pressed;
        pressed = ArrangeHit.None;
        view.Press(ArrangeHit.None);

        if (held is not ArrangeHit.None)
        {
            // The point may be missing. When it is, the button is only released and neither end
            // happens.
            if (x is { } px && y is { } py && view.Hit(px, py) == held)
            {
                if (held == ArrangeHit.Done)
                    Done();
                else
                    Cancel();
            }

            return;
        }

        // Releasing after a block grab leaves the block where the last Drag snapped it. Up adds no
        // extra move.
        grab = null;
    }

    // --- the keyboard -------------------------------------------------------------------

    // Enter keeps, Esc cancels, the arrows nudge the block.
    void Key(int key)
    {
        switch (key)
        {
            case WindowMessages.VK_RETURN:
                Done();
                break;
            case WindowMessages.VK_ESCAPE:
                Cancel();
                break;
            case WindowMessages.VK_LEFT:
                Nudge(-1, 0);
                break;
            case WindowMessages.VK_UP:
                Nudge(0, -1);
                break;
            case WindowMessages.VK_RIGHT:
                Nudge(1, 0);
                break;
            case WindowMessages.VK_DOWN:
                Nudge(0, 1);
                break;
        }
    }

    // A tap moves the block by the nudge step - another with Shift held - kept where it may
    // rest; nothing while the pointer holds it.
    void Nudge(int dx, int dy)
    {
        // While a drag holds the block, the next move would overwrite the nudge, so nudging waits
        // until the grab ends.
        if (grab is not null)
            return;

        var c = ArrangeRules.Held(view.Width, view.Height, view.Work, view.BlockWidth, view.BlockHeight,
            view.X + (dx * ArrangeRules.Nudge(Shift)), view.Y + (dy * ArrangeRules.Nudge(Shift)));
        // A nudge shows no guide line (Vertical false, no Horizontal), unlike a drag's snap result,
        // since it came from a keypress and not the pointer.
        view.MoveTo(new(c.X, c.Y, Vertical: false, null));
    }

    /// <summary>
    /// The high bit of GetKeyState is set while the key is down.
    /// </summary>
    static bool Shift => (GetKeyState(WindowMessages.VK_SHIFT) & 0x8000) != 0;

    // --- the two ends -------------------------------------------------------------------

    // Keeping: the block's spot, as a share of the screen, goes to the owner once the layer
    // is down.
    public void Done()
    {
        if (over)
            return;

        // The spot is read before End, because End disposes the view.
        var spot = ArrangeRules.Share(view.Width, view.Height, view.X, view.Y);
        Log.Info($"arrange: the {(Kind == ArrangeKind.Clock ? "clock" : "player")} kept at {spot.X:0.###}, {spot.Y:0.###}");
        End(() => keep(spot));
    }

    // Cancelling keeps nothing: the layer comes down and the owner hears only that it ended.
    public void Cancel()
    {
        if (over)
            return;

        Log.Info("arrange: cancelled");
        End(null);
    }

    void End(Action? then)
    {
        // Set before Dispose and the callbacks, so a Done or Cancel triggered from them returns at
        // once.
        over = true;
        Dispose();
        then?.Invoke();
        ended();
    }

    public void Dispose()
    {
        over = true;

        // The pictures go first.
        try { view.Dispose(); }
        catch (Exception ex) { Log.Warn($"arrange: letting the pictures go ({ex.Message})"); }

        // Then whatever the owner handed over to go with the layer.
        try { owned?.Dispose(); }
        catch (Exception ex) { Log.Warn($"arrange: letting go ({ex.Message})"); }

        // The target may already be disposed along with the view or the owned object, so that case
        // is ignored.
        try { target.Dispose(); }
        catch (ObjectDisposedException) { }

        // A window already gone is only let go of; a live one is destroyed.
        if (window.Gone)
            window.Abandon();
        else
            window.Dispose();
    }
}
