using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Needle.Animation;
using Windows.Foundation;
using Windows.UI;
namespace Needle.Ui.Mini;
// one button in the player's transport: a glyph in a frame with a dim hover highlight behind it.
// Prev/next bounce their glyph layers when tapped; two-layer glyphs are split into masked halves
// so each half can be animated on its own.
internal sealed class PlayerButton
{
    /// <summary>
    /// The frame is fixed at 28 high and 18 wider than the glyph size; the hover square is derived
    /// from it, so both must change together.
    /// </summary>
    private readonly Grid frame;
    private readonly double size;
    private readonly Brush ink;
    private List<Grid> layers;
    /// <summary>
    /// Stagger, OutTime and InDelay time the glyph swap in Show; GrowSpring is not read by any code in this class.
    /// </summary>
    private const double Stagger = 0.06, OutTime = 0.16, InDelay = 0.08;
    private readonly Border hover; // a dim fill fading in behind the glyph
    private const double HoverEase = 0.14;

    public string Symbol { get; private set; }
    public FrameworkElement View { get; }

    public PlayerButton(Look look, string sf, double size, Action action)
    {
        (this.size, ink) = (size, look.Label);
        Symbol = sf;
        frame = new Grid { Width = size + 18, Height = 28 };
        // a rounded square a little larger than the frame, centred on it
        hover = new Border
        {
            Width  = Math.Max(size + 18, 28) + 6,
            Height = Math.Max(size + 18, 28) + 6,
            CornerRadius = new CornerRadius((Math.Max(size + 18, 28) + 6) * 0.3),
            Background = Look.Brush(Color.FromArgb((byte)Math.Round(0.1 * (look.Dark ? Look.White(1) : Look.Black(0.85)).A),
                (look.Dark ? Look.White(1) : Look.Black(0.85)).R,
                (look.Dark ? Look.White(1) : Look.Black(0.85)).G,
                (look.Dark ? Look.White(1) : Look.Black(0.85)).B)),
            Opacity = 0, IsHitTestVisible = false,
        };
        // a zero-size canvas in the frame's centre, so the highlight can stick out on every side
        Canvas.SetLeft(hover, -hover.Width / 2);
        Canvas.SetTop(hover, -hover.Height / 2);
        frame.Children.Add(new Canvas { Width = 0, Height = 0,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Children = { hover } });   // behind every glyph layer added below
        // Layers are added after the highlight canvas, so every glyph draws above the dim fill.
        layers = Layers(sf);
        View = Kit.PressGrow(frame, Math.Max(size + 18, 28) + 6, look.Dark ? Look.White(1) : Look.Black(0.85), () =>
        {
            // Only symbols starting with "forward" or "backward" bounce, and the bounce starts
            // before the action runs.
            if (Skips(Symbol)) Bounce();
            action();
        });
        View.PointerEntered += (_, _) => Kit.Fade(hover, 1, HoverEase);
        View.PointerExited  += (_, _) => Kit.Fade(hover, 0, HoverEase);
        // A cancelled pointer fades the highlight out like an exit, so it never stays lit after a
        // lost capture.
        View.PointerCanceled += (_, _) => Kit.Fade(hover, 0, HoverEase);
    }

    // swaps the glyph: the old layers shrink and fade out one after another, the new ones grow in
    // after a short delay; the same symbol again changes nothing.
    public void Show(string sf)
    {
        if (sf == Symbol) return;
        Symbol = sf;
        var old = layers;
        for (int i = 0; i < old.Count; i++)
        {
            var gone = old[i];
            Run(gone, i * Stagger, OutTime, t => 1 - 0.4 * t, t => 1 - t).Completed += (_, _) => frame.Children.Remove(gone);
        }
        layers = Layers(sf);
        for (int i = 0; i < layers.Count; i++)
            Run(layers[i], InDelay + i * Stagger, OutTime, t => 0.6 + 0.4 * t, t => t);
    }

    // clears the highlight at once, for when the pointer leaves the whole player
    public void Unhover() => Kit.Fade(hover, 0, 0);

    static bool Skips(string sf) => sf.StartsWith("forward", StringComparison.Ordinal) || sf.StartsWith("backward", StringComparison.Ordinal);
    /// <summary>
    /// These names must match exactly; any other two-part glyph gets one unmasked layer and bounces
    /// as a whole.
    /// </summary>
    static bool TwoLayers(string sf) => sf is "forward.fill" or "backward.fill" or "pause.fill";

    // one layer per glyph part: two-part glyphs get two copies, each clipped to its half and
    // scaling about its own centre; the rest get a single layer.
    List<Grid> Layers(string sf)
    {
        int count = TwoLayers(sf) ? 2 : 1;
        var layers = new List<Grid>();
        for (int i = 0; i < count; i++)
        {
            // The first copy keeps the left half and the second the right half; the clip rects
            // overlap in the middle by half a width.
            bool left = i == 0, masked = count == 2;
            var layer = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = new ScaleTransform(),
                RenderTransformOrigin = new Point(count == 1 ? 0.5 : i == 0 ? 0.25 : 0.75, 0.5),
            };
            layer.Children.Add(Kit.Icon(sf, size, ink));
            if (masked)
            {
                left = i == 0;
                void Clip(double w, double h)
                    => layer.Clip = new RectangleGeometry { Rect = left
                        ? new Rect(-w, -h, 1.5 * w, 3 * h)
                        : new Rect(w / 2, -h, 1.5 * w, 3 * h) };
                // The clip must exist before first layout or both copies would draw the whole
                // glyph and look doubled.
                Clip(size * 1.15, size * 1.15); // an estimate until the layer is measured
                layer.SizeChanged += (_, e) => Clip(e.NewSize.Width, e.NewSize.Height);
            }
            frame.Children.Add(layer);
            layers.Add(layer);
        }
        // Reversing puts the right half first for the backward glyph, so its bounce runs right to
        // left, matching the arrow's direction.
        if (sf == "backward.fill") layers.Reverse();
        return layers;
    }

    // bounces each layer in turn, a tenth of a second apart
    public void Bounce() { for (int i = 0; i < layers.Count; i++) Kit.Bounce((ScaleTransform)layers[i].RenderTransform, i * .1); }

    // animates a layer's scale and opacity along the given curves, after its delay, and leaves
    // the layer at the curves' end values.
    static Storyboard Run(Grid layer, double delay, double seconds,
        Func<double, double> scale, Func<double, double> opacity)
    {
        var t = (ScaleTransform)layer.RenderTransform;
        var sb = new Storyboard();
        DoubleAnimationUsingKeyFrames Frames(DependencyObject target, string property, Func<double, double> at)
        {
            var anim = new DoubleAnimationUsingKeyFrames();
            anim.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = at(0) });
            // Sampled at about 60 frames a second, never fewer than 2 steps: 0.16 s gives
            // ceil(9.6) = 10 steps, 11 keyframes after the initial one.
            int steps = Math.Max(2, (int)Math.Ceiling(seconds * 60));
            for (int i = 0; i <= steps; i++)
                anim.KeyFrames.Add(new LinearDoubleKeyFrame
                {
                    KeyTime = TimeSpan.FromSeconds(delay + seconds * i / steps),
                    Value = at((double)i / steps),
                });
            Storyboard.SetTarget(anim, target);
            Storyboard.SetTargetProperty(anim, property);
            sb.Children.Add(anim);
            return anim;
        }
        Frames(t, "ScaleX", scale);
        Frames(t, "ScaleY", scale);
        Frames(layer, "Opacity", opacity);
        // Setting the end values directly means the layer keeps its final state once the
        // storyboard stops holding it.
        t.ScaleX = t.ScaleY = scale(1);
        layer.Opacity = opacity(1);
        sb.Begin();
        return sb;
    }
    static readonly Spring GrowSpring = new(0.32, 0.62);
}
