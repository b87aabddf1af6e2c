/*
 * Builds a composition layer of rain or snow sprites that sits on top of a host visual. Each
 * particle's offset comes from an expression animation that reads one scalar, "t", on a shared
 * property set; Run drives that scalar forward, and a still field instead places each sprite once.
 * With thunder, a flash overlay under the particles gets its own looping opacity animation, which
 * Run pauses and resumes along with the clock. Leave fades Root out and then calls Dispose, which
 * removes Root from the host and disposes everything recorded in made.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Needle.Weather;
using Vortice.Direct2D1;
using Windows.UI;
using Windows.UI.Composition;

namespace Needle.Rendering.WallpaperFx;

/// <summary>
/// Rain or snow falling over the wallpaper, in a composition container placed on top of the host's children. The particles are
/// fixed-size visuals whose offsets a shared clock drives through expression animations; Thunder adds one overlay that flashes
/// on a fixed cycle.
/// </summary>
public sealed class WeatherField : IDisposable
{
    /// <summary>
    /// The constructor uses FadeIn for a live field, and Leave uses FadeOut.
    /// </summary>
    private static readonly TimeSpan FadeIn = TimeSpan.FromSeconds(2.5);
    private static readonly TimeSpan FadeOut = TimeSpan.FromSeconds(3);
    private readonly Compositor c;
    private readonly ContainerVisual host;
    // Every composition object the field created (visuals, animations, surfaces, brushes) - disposed together in Dispose.
    private readonly List<CompositionObject> made = new();
    private readonly CompositionPropertySet clock;
    /// <summary>
    /// The clock animation adds Loop to t over Loop seconds, so t advances by one per second.
    /// </summary>
    private const float Loop = 600;
    private Windows.UI.Composition.SpriteVisual? flash;
    /// <summary>
    /// running tracks whether the clock is animating, disposed makes every public call a no-op, and
    /// leaving stops a second Leave.
    /// </summary>
    private bool running, disposed, leaving;

    public Windows.UI.Composition.ContainerVisual Root { get; }
    public Precip Precip { get; }
    public System.Numerics.Vector2 Size { get; }

    /// <summary>
    /// With still set, the field freezes at time t and creates no clock animation. seed is passed
    /// to WeatherParticles.Make so that a given seed can lay out the particles again.
    /// </summary>
    public WeatherField(Graphics g, ContainerVisual host, System.Numerics.Vector2 size, Precip precip, bool still = false, double t = 0, int seed = 1)
    {
        c = g.Compositor;
        this.host = host;
        Precip = precip;
        Size = size;
        Root = c.CreateContainerVisual();
        Root.Size = size;
        // One shared clock; every particle reads it through an expression animation
        clock = c.CreatePropertySet();
        clock.InsertScalar("t", (float)t);
        // This local list shadows the field, which is why the field is reached as this.made in the
        // loop.
        var made = WeatherParticles.Make(precip, size.X, size.Y, seed);
        // Each particle kind shares one brush and one expression animation, all created on first
        // use. The parameters are set again just before each StartAnimation call, so every sprite
        // gets its own values.
        CompositionBrush? streak = null, flake = null;
        Windows.UI.Composition.ExpressionAnimation? rain = null, snow = null;
        foreach (var p in made)
        {
            var s = c.CreateSpriteVisual();
            this.made.Add(s);
            if (!p.Flake)
            {
                streak ??= Streak();
                s.Size = new System.Numerics.Vector2((float)p.Width, (float)p.Length);
                s.Brush = streak;
                // Centring the pivot makes the rain angle turn the streak about its middle.
                s.CenterPoint = new System.Numerics.Vector3(s.Size / 2, 0);
                s.RotationAngleInDegrees = (float)WeatherParticles.RainAngle;
            }
            else
            {
                flake ??= Flake(g);
                s.Size = new System.Numerics.Vector2((float)p.Length, (float)p.Length);
                s.Brush = flake;
            }
            s.Opacity = (float)p.Opacity;
            Root.Children.InsertAtTop(s);
            if (still)
            {
                // A still field sets each particle's offset once, at the given time
                var (x, yy) = WeatherParticles.At(p, WeatherParticles.Frame(t), size.Y);
                s.Offset = new System.Numerics.Vector3((float)x, (float)yy, 0);
            }
            else
            {
                // With span = height + len, y runs from -len (just above the top) to height (just
                // below the bottom). For example, height 1000 and len 20 give span 1020, so a
                // fraction of 0 yields -20 and a fraction of 1 yields 1000.
                var animation = p.Flake ? snow ??= Expression(Snow) : rain ??= Expression(Rain);
                animation.SetScalarParameter("x0", (float)p.X0);
                animation.SetScalarParameter("ph", (float)p.Phase);
                animation.SetScalarParameter("r", (float)p.Rate);
                animation.SetScalarParameter("len", (float)p.Length);
                animation.SetScalarParameter("span", (float)(size.Y + p.Length));
                if (p.Flake)
                {
                    animation.SetScalarParameter("sw", (float)p.Sway);
                    animation.SetScalarParameter("sr", (float)p.SwayRate);
                    animation.SetScalarParameter("sp", (float)p.SwayPhase);
                }
                s.StartAnimation("Offset", animation);
            }
        }
        // The flash is added before Root enters the host. A still field gets the overlay without
        // the animation.
        if (precip.Thunder) Thunder(still);
        host.Children.InsertAtTop(Root);
        if (still) return;
        // Start transparent, fade in and start the clock
        Root.Opacity = 0;
        Fade(1, FadeIn);
        Run(true);
    }

    private ExpressionAnimation Expression(string formula)
    {
        var e = c.CreateExpressionAnimation(formula);
        e.SetReferenceParameter("clk", clock);
        // Fps quantises the clock to 30 steps per second. For t = 1.25, Floor(37.5) / 30 ≈ 1.2333.
        e.SetScalarParameter("Fps", 30f);
        e.SetScalarParameter("Slant", 0.2f);
        made.Add(e);
        return e;
    }

    /// <summary>
    /// Rain moves sideways by Slant times its fall distance, so it shifts 0.2 px for each px it
    /// falls. Here ph is the starting phase and r is the number of cycles per second.
    /// </summary>
    private const string Rain = "Vector3(x0 + Slant * Mod(ph + Floor(clk.t * Fps) / Fps * r, 1) * span"
                              + ", Mod(ph + Floor(clk.t * Fps) / Fps * r, 1) * span - len, 0)";

    /// <summary>
    /// Snow sways around x0 with amplitude sw at sr cycles per second. Subtracting len/2 centres
    /// the flake on that line.
    /// </summary>
    private const string Snow = "Vector3(x0 + sw * Sin(6.2831853 * (Floor(clk.t * Fps) / Fps * sr + sp)) - len / 2"
                              + ", Mod(ph + Floor(clk.t * Fps) / Fps * r, 1) * span - len, 0)";

    private CompositionLinearGradientBrush Streak()
    {
        var b = c.CreateLinearGradientBrush();
        b.StartPoint = new System.Numerics.Vector2(0, 0);
        b.EndPoint = new System.Numerics.Vector2(0, 1);
        // one tone for every streak, transparent at the top
        b.ColorStops.Add(c.CreateColorGradientStop(0, Color.FromArgb(0, 225, 235, 250)));
        b.ColorStops.Add(c.CreateColorGradientStop(1, Color.FromArgb(255, 225, 235, 250)));
        made.Add(b);
        return b;
    }

    private CompositionSurfaceBrush Flake(Graphics g)
    {
        // A 32x32 dot is painted once and stretched by the brush to each flake's size.
        var surface = g.Surface(new System.Numerics.Vector2(32, 32), ctx => WeatherPaint.FlakeDot(ctx, 32), "weather");
        var b = c.CreateSurfaceBrush(surface);
        b.Stretch = CompositionStretch.Fill;
        made.Add(surface);
        made.Add(b);
        return b;
    }

    private void Thunder(bool still)
    {
        // A white overlay under the particles, flashed on a fixed cycle when the field is live
        flash = c.CreateSpriteVisual();
        flash.Size = Size;
        flash.Brush = c.CreateColorBrush(Color.FromArgb(255, 235, 240, 255));
        made.Add(flash.Brush);
        flash.Opacity = 0;
        // Inserting at the bottom keeps the flash behind every particle.
        Root.Children.InsertAtBottom(flash);
        if (still) return;
        var d = c.CreateScalarKeyFrameAnimation();
        var linear = c.CreateLinearEasingFunction();
        // Opacity stays at zero except for two short bursts in each 23 s cycle: one at about 9.2 s
        // peaking at 0.1, and one at about 19 s peaking at 0.06.
        foreach (var (time, amount) in new (float, float)[]
                 {
                     (0f, 0f), (0.4f, 0f), (0.405f, 0.1f), (0.42f, 0.02f), (0.43f, 0.07f),
                     (0.47f, 0f), (0.82f, 0f), (0.825f, 0.06f), (0.86f, 0f), (1f, 0f)
                 })
            d.InsertKeyFrame(time, amount, linear);
        d.Duration = TimeSpan.FromSeconds(23);
        d.IterationBehavior = AnimationIterationBehavior.Forever;
        flash.StartAnimation("Opacity", d);
        made.Add(d);
    }

    // Pause and resume both clocks together: the particle clock and the flash.
    public void Run(bool on)
    {
        // Calls that repeat the current state do nothing, so the animations are never started
        // twice.
        if (disposed || on == running) return;
        running = on;
        // On the first call, t has no controller yet, so the clock animation is built here. Later
        // calls resume or pause the existing animation.
        var controller = clock.TryGetAnimationController("t");
        if (on && controller == null)
        {
            var d = c.CreateScalarKeyFrameAnimation();
            var linear = c.CreateLinearEasingFunction();
            // Keyframes relative to StartingValue let the clock continue from the t given to the
            // constructor instead of restarting at zero.
            d.InsertExpressionKeyFrame(0, "this.StartingValue", linear);
            d.InsertExpressionKeyFrame(1, "this.StartingValue + Loop", linear);
            d.SetScalarParameter("Loop", Loop);
            d.Duration = TimeSpan.FromSeconds(Loop);
            d.IterationBehavior = AnimationIterationBehavior.Forever;
            clock.StartAnimation("t", d);
            d.Dispose();
        }
        else if (on) controller!.Resume();
        else controller?.Pause();
        // This is null when there is no thunder or the field is still, and in that case only the
        // clock is affected.
        var flicker = flash?.TryGetAnimationController("Opacity");
        if (on) { flicker?.Resume(); }
        else flicker?.Pause();
    }

    // Fades out, then disposes and calls gone; a field that isn't running goes at once.
    public void Leave(Action? gone = null)
    {
        if (disposed || leaving) return;
        leaving = true;
        // A still field or a paused field has nothing animating to fade, so it is removed at once.
        if (!running) { Dispose(); gone?.Invoke(); return; }
        // The batch tracks the fade that starts before End. Its Completed event runs the disposal
        // only after the fade has finished.
        var close = c.CreateScopedBatch(CompositionBatchTypes.Animation);
        Fade(0, FadeOut);
        close.End();
        close.Completed += (_, _) => { Dispose(); gone?.Invoke(); };
    }

    public bool Leaving => leaving;

    private void Fade(float to, TimeSpan duration)
    {
        var f = c.CreateScalarKeyFrameAnimation();
        // The only keyframe is at 1, so the fade starts from whatever opacity Root has now and
        // eases in and out from there.
        f.InsertKeyFrame(1, to, c.CreateCubicBezierEasingFunction(
            new System.Numerics.Vector2(0.42f, 0), new System.Numerics.Vector2(0.58f, 1)));
        f.Duration = duration;
        Root.StartAnimation("Opacity", f);
        f.Dispose();
    }

    public void Dispose()
    {
        // Dispose can be reached from Leave and from an owner directly, so a second call must do
        // nothing.
        if (disposed) return;
        disposed = true;
        running = false;
        // The host or Root may already be gone, so those failures are ignored.
        try { host.Children.Remove(Root); }
        catch (Exception ex) when (ex is ObjectDisposedException or ArgumentException or COMException) { }
        try { clock.StopAnimation("t"); }
        catch (ObjectDisposedException) { }
        // Each object is disposed separately, so one that is already disposed does not stop the
        // others.
        foreach (var o in made)
            try { o.Dispose(); } catch (ObjectDisposedException) { }
        made.Clear();
        try { Root.Children.RemoveAll(); Root.Dispose(); }
        catch (ObjectDisposedException) { }
        try { clock.Dispose(); }
        catch (ObjectDisposedException) { }
    }
}
