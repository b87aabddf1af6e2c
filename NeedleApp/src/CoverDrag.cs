using System.Diagnostics;
using Needle.Island;
using Needle.Media;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Composition;

namespace Needle.App;

/// <summary>
/// The track cover in the island lifted to the cursor: a small window under the pointer,
/// drawn by composition, trailing it and shrinking toward the island slot's size.
/// <para>
/// Following is a timer gliding the copy toward the last move rather than tracking it,
/// so a mouse that skips does not snap. A drop on a drop spot fades the copy out; a drop
/// anywhere else flies it back to the cover it came from.
/// </para>
/// </summary>
internal sealed class CoverDrag : IDisposable
{
    /// <summary>
    /// The copy's logical box: the straight cover and the 20 pixel shadow margin around
    /// it, which is what its surface is sized to.
    /// </summary>
    public const double Box = 120;
    /// <summary>What the island slot it came from shows, in logical pixels.</summary>
    private const double Home = 80;

    private readonly Needle.Rendering.Graphics g;
    private readonly Compositor c;
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    private readonly DispatcherQueueTimer frames;
    private CoverFloatWindow? window;
    private Windows.UI.Composition.Desktop.DesktopWindowTarget? target;
    private ContainerVisual? root;
    private SpriteVisual? copy;
    private (string Key, double Scale)? drawn;
    private double scale = 1;
    private Needle.Island.Rect source;
    private double x;
    private double y;
    private double side;
    private double toX;
    private double toY;
    private double stepped;
    private int generation;

    /// <summary>
    /// Told true when a copy starts following the cursor and false once it has ended.
    /// </summary>
    public Action<bool>? OnLift { get; set; }

    /// <summary>
    /// Whether the copy is still being led by the timer.
    /// </summary>
    public bool Following { get; private set; }

    public CoverDrag(Needle.Rendering.Graphics graphics, DispatcherQueue queue)
    {
        g = graphics;
        c = graphics.Compositor;
        frames = queue.CreateTimer();
        frames.Interval = TimeSpan.FromMilliseconds(15);
        frames.IsRepeating = true;
        frames.Tick += (_, _) => Guard.Run("cover drag: a frame", Step);
    }

    /// <summary>The clock the frames and the motion against them are read from.</summary>
    private double Now => clock.Elapsed.TotalSeconds;

    /// <summary>
    /// Shows the copy over the cover and starts it gliding toward the pointer.
    /// </summary>
    public void Lift(Needle.Rendering.Artwork? art, Needle.Island.Rect cover,
        double monitorScale, double pointerX, double pointerY)
    {
        // Each lift bumps this, so a batch that completes for an older ending finds its number
        // stale and leaves the new lift alone.
        generation++;
        // Set before Build, since the surface and the root scale are both drawn at this monitor
        // scale.
        scale = monitorScale;
        Build(art);
        // A copy this window was built for still holds its last one-shots: a glide there
        // would swing the lift as well. The copy follows the drag, so none of it runs now.
        copy!.StopAnimation("Opacity");
        copy.StopAnimation("Offset");
        copy.StopAnimation("Scale");
        copy.Opacity = 1;
        copy.Offset = System.Numerics.Vector3.Zero;
        source = cover;
        // The glide starts from the cover's centre in physical pixels; the cover rect is in the
        // same space as the pointer.
        x = cover.X + cover.Width / 2;
        y = cover.Y + cover.Height / 2;
        // Side is kept in logical pixels so it can be compared with Home: an 80 pixel cover at
        // scale 1.5 arrives here 120 wide and gives 80.
        side = cover.Width / scale;
        toX = pointerX; toY = pointerY;
        Following = true;
        Place();
        OnLift?.Invoke(true);
        // The first frame measures its step from here; without it the time since the clock started
        // would be read as one long step.
        stepped = Now;
        frames.Start();
    }

    /// <summary>Pointer moves aim the glide; the window keeps gliding between them.</summary>
    public void PointerAt(double px, double py)
    {
        if (!Following)
            return;
        toX = px; toY = py;
        if (!frames.IsRunning)
        {
            // A new frame must not read the whole pause between moves as one step.
            stepped = Now - 1.0 / 60;
            frames.Start();
        }
    }

    /// <summary>One frame: glide toward the last move and match its easing.</summary>
    private void Step()
    {
        if (!Following)
        {
            frames.Stop();
            return;
        }
        var now = Now;
        (x, y, side) = CoverLift.Glide(x, y, side, toX, toY, Home, now - stepped);
        stepped = now;
        if (CoverLift.Arrived(x, y, side, toX, toY, Home))
        {
            (x, y, side) = (toX, toY, Home);
            frames.Stop();
        }
        Place();
    }

    /// <summary>Puts the surface around the copy, leaving the shadow margin either way.</summary>
    private void Place()
    {
        // The window covers the whole box, shadow margin included, in physical pixels: at scale
        // 1.5 that is 180 by 180, centred on the glide point.
        var size = (int)Math.Ceiling(Box * scale);
        window!.Put((int)Math.Round(x - size / 2d), (int)Math.Round(y - size / 2d), size, size);
        // The visual is Box wide and drawn for Home, so side over Home is the shrink: side 80
        // gives 1, a 120 side gives 1.5.
        var s = (float)(side / Home);
        copy!.Scale = new System.Numerics.Vector3(s, s, 1);
    }

    // ===== ending =====

    /// <summary>
    /// Ends the drag where the pointer fell: fade the copy out if it fell on a drop spot,
    /// carry it back to the island if it fell anywhere else. Says whether it was dropped
    /// on a drop spot.
    /// </summary>
    public bool Drop(double px, double py, Needle.Island.Rect island,
        IEnumerable<Needle.Island.Rect> workAreas)
    {
        if (!Following)
            return false;
        // Cleared before anything else, so a frame still queued stops itself and a late Ended is
        // not blocked by an earlier Following.
        Following = false;
        frames.Stop();
        // The ending captures the lift it belongs to; Ended compares it against the generation
        // current when the batch finishes.
        var lift = generation;
        // The drop spot test is given an 8 logical pixel margin, scaled to the monitor.
        if (CoverLift.IsDropSpot(px, py, workAreas, island, 8 * scale))
        {
            Animate(lift, "Opacity", 0, CoverLift.FadeOut, new System.Numerics.Vector2(0.25f, 0.10f),
                new System.Numerics.Vector2(0.25f, 1));
            return true;
        }
        GoBack(lift);
        return false;
    }

    /// <summary>
    /// Shrinks the copy back to the island, with the window opened to take it all the
    /// way there so it does not leave at the window's edge.
    /// </summary>
    private void GoBack(int lift)
    {
        var b = Box * scale;
        // The window spans both the copy's centre and the cover's centre plus half a box on every
        // side, so the copy stays inside it the whole way home.
        var left = (int)Math.Floor(Math.Min(x, source.X + source.Width / 2) - b / 2);
        var top = (int)Math.Floor(Math.Min(y, source.Y + source.Height / 2) - b / 2);
        var right = (int)Math.Ceiling(Math.Max(x, source.X + source.Width / 2) + b / 2);
        var bottom = (int)Math.Ceiling(Math.Max(y, source.Y + source.Height / 2) + b / 2);
        window!.Put(left, top, right - left, bottom - top);
        System.Numerics.Vector3 From(double cx, double cy) => new(
            (float)((cx - b / 2 - left) / scale), (float)((cy - b / 2 - top) / scale), 0);
        copy!.Offset = From(x, y);
        var (oa, ob, oc, od) = CoverLift.BackCurve;
        var ease = c.CreateCubicBezierEasingFunction(new System.Numerics.Vector2(oa, ob),
            new System.Numerics.Vector2(oc, od));
        var batch = c.CreateScopedBatch(CompositionBatchTypes.Animation);
        var fly = c.CreateVector3KeyFrameAnimation();
        fly.InsertKeyFrame(1, From(source.X + source.Width / 2, source.Y + source.Height / 2), ease);
        fly.Duration = CoverLift.Back;
        var shrink = c.CreateVector3KeyFrameAnimation();
        // The flight ends at the cover's own size relative to Home; a cover the size of the slot
        // ends at 1.
        var end = (float)(source.Width / scale / Home);
        shrink.InsertKeyFrame(1, new System.Numerics.Vector3(end, end, 1), ease);
        shrink.Duration = CoverLift.Back;
        copy.StartAnimation("Offset", fly);
        copy.StartAnimation("Scale", shrink);
        batch.End();
        // Subscribed after End; the handler still runs once the animations in the batch finish.
        batch.Completed += (_, _) => Guard.Run("cover drag: back", () => Ended(lift));
    }

    private void Animate(int lift, string property, float to, TimeSpan duration,
        System.Numerics.Vector2 p1, System.Numerics.Vector2 p2)
    {
        var batch = c.CreateScopedBatch(CompositionBatchTypes.Animation);
        var star = c.CreateScalarKeyFrameAnimation();
        star.InsertKeyFrame(1, to, c.CreateCubicBezierEasingFunction(p1, p2));
        star.Duration = duration;
        copy!.StartAnimation(property, star);
        batch.End();
        batch.Completed += (_, _) => Guard.Run("cover drag: gone", () => Ended(lift));
    }

    /// <summary>
    /// A finished ending: the lift is reported over and the window that carried the copy
    /// is hidden. A new lift in the meantime stops both.
    /// </summary>
    private void Ended(int lift)
    {
        // A newer lift or one still following owns the window now, so an old ending must not hide
        // it or report the lift over.
        if (lift != generation || Following)
            return;
        OnLift?.Invoke(false);
        window?.Hide();
    }

    // ===== the copy =====

    private void Build(Needle.Rendering.Artwork? art)
    {
        // The window, root and visual are built once and reused for every later lift.
        if (window is null)
        {
            window = new CoverFloatWindow();
            root = c.CreateContainerVisual();
            target = Needle.Rendering.CompositionHost.Attach(c, window.Handle, root);
            copy = c.CreateSpriteVisual();
            copy.Size = new System.Numerics.Vector2((float)Box, (float)Box);
            copy.CenterPoint = new System.Numerics.Vector3((float)(Box / 2), (float)(Box / 2), 0);
            root.Children.InsertAtTop(copy);
        }
        root!.Scale = new System.Numerics.Vector3((float)scale, (float)scale, 1);
        // The surface is redrawn only when the artwork key or the monitor scale changes.
        if (drawn is (var key, var s) && key == art?.Key && s == scale)
            return;
        drawn = (art?.Key, scale);
        // The old brush and its surface are released only after the new brush is in place, so the
        // copy never shows empty.
        var previous = copy.Brush as CompositionSurfaceBrush;
        copy.Brush = Picture(g, art, scale);
        if (previous is not null)
        {
            (previous.Surface as IDisposable)?.Dispose();
            previous.Dispose();
        }
    }

    /// <summary>
    /// The copy's picture: the cover with its shadow margin, on a surface of its own.
    /// </summary>
    public static CompositionSurfaceBrush Picture(Needle.Rendering.Graphics g,
        Needle.Rendering.Artwork? art, double scale)
    {
        // The surface is drawn for the Home size with a 20 pixel margin at this scale; Fill
        // stretches it over the 120 box.
        var s = Needle.Rendering.Desktop.ScenePaint.FloatingCoverSurface(
            g, art, Home, 20, scale);
        var surface = g.Compositor.CreateSurfaceBrush(s);
        surface.Stretch = CompositionStretch.Fill;
        return surface;
    }

    /// <summary>Stops the timer and the window.</summary>
    public void Dispose()
    {
        frames.Stop();
        // A failure releasing the composition target is swallowed so the window below is still
        // disposed.
        try
        {
            target?.Dispose();
        }
        catch (Exception)
        {
        }
        window?.Dispose();
    }
}
