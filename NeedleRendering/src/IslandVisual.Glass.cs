using System;
using System.Numerics;
using Windows.UI;
using Windows.UI.Composition;
using Needle.Island;
using Needle.Animation;

namespace Needle.Rendering;

// The part of IslandVisual with the glass layers and their expressions.
public sealed partial class IslandVisual
{
    /// The shade and the rim, swapped in by whether glass is on. Without glass
    /// the body is plain black.
    public void SetLook(bool glass, double tint)
    {
        rim.IsVisible = glass;
        if (lens is not null)
        {
            lens.IsVisible = glass;
        }

        if (!glass)
        {
            body.FillBrush = black;
            return;
        }

        var (under, deep) = GlassLook.Shade(tint);
        var brush = c.CreateLinearGradientBrush();
        // Absolute mapping is needed so that BindFade's points, which are in dips, line up with
        // the shape wherever it is.
        brush.MappingMode = CompositionMappingMode.Absolute;
        brush.ExtendMode  = CompositionGradientExtendMode.Clamp;
        brush.ColorStops.Add(c.CreateColorGradientStop(0.0f,
            Color.FromArgb((byte)255, 0, 0, 0)));
        // Fully black at the top, then `under` at the middle and `deep` at the bottom, all as
        // alpha. Example: an `under` of 0.5 rounds to alpha 128.
        brush.ColorStops.Add(c.CreateColorGradientStop(0.5f,
            Color.FromArgb((byte)Math.Round(255 * under), 0, 0, 0)));
        brush.ColorStops.Add(c.CreateColorGradientStop(1.0f,
            Color.FromArgb((byte)Math.Round(255 * deep), 0, 0, 0)));

        // On `p`, so whatever the shape does above, this lands where its bottom is.
        BindFade(brush);

        // `body` keeps its size, shape and clip, whichever brush is in its FillBrush.
        body.FillBrush = brush;
    }

    /// Put in or take out the frosted lens over `backdrop`. A null `backdrop`
    /// removes it; a lens already there is kept as it is.
    public void SetLens(Func<CompositionBrush?>? backdrop)
    {
        // This runs only when the lens is being added or removed. Asking for the state that is
        // already in place does nothing, and an existing lens keeps its original backdrop.
        if ((backdrop is not null) == (lens is not null))
        {
            return;
        }

        if (lens is not null)
        {
            Root.Children.Remove(lens);
            lens.Dispose();
            lens = null;
        }

        if (backdrop is null)
        {
            return;
        }
        CompositionEffectFactory? factory = FrostEffect.Factory(c);
        // If no effect factory can be made, the lens is simply left out, and the old lens has
        // already been removed.
        if (factory is null)
        {
            return;
        }

        lens = c.CreateContainerVisual();
        // The lens fades in with the same Reveal as the rim, so the two appear together.
        lens.StartAnimation("Opacity", Expr(Reveal));

        string width = $"({Right} - {Left})";
        // `d` is the 16-dip band of frost along the left, right and bottom edges.
        string d = F(16);
        Bind(lens, "Offset", $"Vector3({Left}, p.t, 0)");
        Bind(lens, "Size",   $"Vector2({width}, p.h)");
        lens.Clip = c.CreateGeometricClip(Inset(0, width));

        CompositionBrush Frost(CompositionBrush mask)
        {
            var effect = factory!.CreateBrush();
            // The backdrop is fetched fresh for each piece, so every piece gets its own brush from
            // the delegate.
            effect.SetSourceParameter("backdrop", backdrop!());
            var masked = c.CreateMaskBrush();
            masked.Source = effect;
            masked.Mask = mask;
            return masked;
        }

        CompositionLinearGradientBrush Fade(Vector2 from, Vector2 to)
        {
            var g = c.CreateLinearGradientBrush();
            g.StartPoint = from;
            g.EndPoint = to;
            g.ColorStops.Add(c.CreateColorGradientStop(0.0f, Color.FromArgb(255, 255, 255, 255)));
            g.ColorStops.Add(c.CreateColorGradientStop(0.45f, Color.FromArgb(110, 255, 255, 255)));
            g.ColorStops.Add(c.CreateColorGradientStop(1.0f, Color.FromArgb(0, 255, 255, 255)));
            return g;
        }

        CompositionRadialGradientBrush Corner(Vector2 centre)
        {
            var g = c.CreateRadialGradientBrush();
            g.EllipseCenter = centre;
            g.EllipseRadius = Vector2.One;
            g.ColorStops.Add(c.CreateColorGradientStop(0.0f, Color.FromArgb(0, 255, 255, 255)));
            g.ColorStops.Add(c.CreateColorGradientStop(0.55f, Color.FromArgb(110, 255, 255, 255)));
            g.ColorStops.Add(c.CreateColorGradientStop(1.0f, Color.FromArgb(255, 255, 255, 255)));
            return g;
        }

        void Piece(string offset, string size, CompositionBrush mask)
        {
            var v = c.CreateSpriteVisual();
            Bind(v, "Offset", offset);
            Bind(v, "Size",   size);
            v.Brush = Frost(mask);
            lens.Children.InsertAtTop(v);
        }

        // The left and right strips stop `d` short of the bottom so they don't overlap the corner
        // pieces. Max keeps their sizes from going negative while `h` is under `d`.
        Piece(
            "Vector3(0, 0, 0)", "Vector2(" + d + ", Max(p.h - " + d + ", 0))",
            Fade(new Vector2(0, 0), new Vector2(1, 0)));
        Piece(
            $"Vector3({width} - {d}, 0, 0)", "Vector2(" + d + ", Max(p.h - " + d + ", 0))",
            Fade(new Vector2(1, 0), new Vector2(0, 0)));
        Piece(
            $"Vector3({d}, p.h - {d}, 0)", $"Vector2(Max({width} - 2 * {d}, 0), {d})",
            Fade(new Vector2(0, 1), new Vector2(0, 0)));

        // The two bottom corners.
        Piece("Vector3(0, p.h - " + d + ", 0)",         "Vector2(" + d + ", " + d + ")",  Corner(new Vector2(1, 0)));
        Piece($"Vector3({width} - {d}, p.h - {d}, 0)", "Vector2(" + d + ", " + d + ")",  Corner(new Vector2(0, 0)));

        // A lens added while glass is on appears at once; otherwise it stays hidden until SetLook.
        lens.IsVisible = rim.IsVisible;

        // Inserting at the bottom keeps the lens behind the body and the rim.
        Root.Children.InsertAtBottom(lens);
    }

    /// The body's rounded rectangle inset by `d` on each side, over `width`.
    private CompositionRoundedRectangleGeometry Inset(double d, string width)
    {
        var g = c.CreateRoundedRectangleGeometry();
        string s = F(d);
        // With a notch the offset is −p.c rather than the inset, because the lens is already
        // placed at `p.t`. Its top corners then sit above the lens, matching BodyGeometry.
        g.StartAnimation("Offset",       Expr(classic ? $"Vector2({s}, -p.c)" : $"Vector2({s}, {s})"));
        g.StartAnimation("Size",         Expr(classic ? $"Vector2(Max({width} - 2 * {s}, 0), Max(p.h + p.c - {s}, 0))" : $"Vector2(Max({width} - 2 * {s}, 0), Max(p.h - 2 * {s}, 0))"));
        g.StartAnimation("CornerRadius", Expr($"Vector2(Max(p.c - {s}, 0), Max(p.c - {s}, 0))"));
        return g;
    }

    /// `from` and `to` of `brush` onto `p`, where its bottom is.
    private void BindFade(CompositionLinearGradientBrush brush)
    {
        brush.StartAnimation("StartPoint", Expr("Vector2(0, p.t + " + Solid + ")"));
        // The end point is at least 0.01 below the start, so the gradient never collapses to zero
        // length when the shape is all solid.
        brush.StartAnimation("EndPoint",   Expr($"Vector2(0, p.t + {Solid} + Max(p.h - {Solid}, 0.01))"));
    }

    /// The sheen on the shape's bottom part and the thin ring: transparent light,
    /// then a half-power `light`, then `light`.
    private ContainerVisual Rim()
    {
        CompositionLinearGradientBrush Light(float alpha)
        {
            var g = c.CreateLinearGradientBrush();
            g.MappingMode = CompositionMappingMode.Absolute;
            g.ExtendMode  = CompositionGradientExtendMode.Clamp;
            Color light = Color.FromArgb(255, 237, 250, 255);
            g.ColorStops.Add(c.CreateColorGradientStop(0.0f,
                Color.FromArgb(0, light.R, light.G, light.B)));
            g.ColorStops.Add(c.CreateColorGradientStop(0.5f,
                Color.FromArgb((byte)Math.Round(255 * alpha * 0.5), light.R, light.G, light.B)));
            g.ColorStops.Add(c.CreateColorGradientStop(1.0f,
                Color.FromArgb((byte)Math.Round(255 * alpha), light.R, light.G, light.B)));

            BindFade(g);
            return g;
        }

        var container = c.CreateContainerVisual();
        container.RelativeSizeAdjustment = Vector2.One;
        // The rim shares the lens's Reveal, so it is invisible until the shape has grown 6 dips
        // below the notch.
        container.StartAnimation("Opacity", Expr(Reveal));

        // The wide stroke is clipped to the body's own geometry, so only its
        // inner half shows.
        var offset = c.CreateShapeVisual();
        offset.RelativeSizeAdjustment = Vector2.One;
        var stroke = c.CreateSpriteShape(BodyGeometry());
        stroke.StrokeBrush     = Light(0.024f);
        // A 6-dip stroke centred on the outline, clipped to the body, leaves a 3-dip band of sheen
        // inside the edge.
        stroke.StrokeThickness = 6;
        offset.Shapes.Add(stroke);
        offset.Clip = c.CreateGeometricClip(BodyGeometry());
        container.Children.InsertAtTop(offset);

        var outer = c.CreateShapeVisual();
        outer.RelativeSizeAdjustment = Vector2.One;
        var ring = c.CreateSpriteShape(BodyGeometry());
        ring.StrokeBrush     = Light(0.475f);
        ring.StrokeThickness = 0.9f;
        outer.Shapes.Add(ring);
        container.Children.InsertAtTop(outer);
        return container;
    }

    /// Declare the named number `name` on `p` at `value`, once.
    public void Define(string name, double value)
    {
        // A name is defined only once; later calls keep the existing value and spring state.
        if (values.ContainsKey(name)) return;

        values[name] = new SpringValue(value);
        p.InsertScalar(name, (float)value);
    }

    // --- animations --------------------------------------------------------.

    public ExpressionAnimation Expr(string e)
    {
        var a = c.CreateExpressionAnimation(e);
        a.SetReferenceParameter("p", p);
        return a;
    }

    // --- expressions -------------------------------------------------------.

    public void Bind(CompositionObject o, string property, string expression)
    {
        o.StartAnimation(property, Expr(expression));
    }

    private CompositionRoundedRectangleGeometry BodyGeometry()
    {
        var g = c.CreateRoundedRectangleGeometry();
        // With a notch, the top corners are pushed above `p.t` so only the
        // bottom ones show rounded.
        if (classic)
        {
            g.StartAnimation("Offset", Expr("Vector2(" + Left + ", p.t - p.c)"));
            g.StartAnimation("Size",   Expr($"Vector2({Right} - {Left}, p.h + p.c)"));
        }
        else
        {
            g.StartAnimation("Offset", Expr("Vector2(" + Left + ", p.t)"));
            g.StartAnimation("Size",   Expr($"Vector2({Right} - {Left}, p.h)"));
        }
        g.StartAnimation("CornerRadius", Expr("Vector2(p.c, p.c)"));
        return g;
    }

    /// One side's flare: a thick stroked ellipse, clipped to a `p.f + 0.5` by
    /// `p.f` box beside the body, whose stroke fills in the concave curve.
    private ShapeVisual Flare(bool left, CompositionBrush fill)
    {
        var visual = c.CreateShapeVisual();
        visual.Clip = c.CreateInsetClip();
        // The right flare starts 0.5 dips inside the body and is 0.5 dips wider, so the seam
        // between the body and the flare is overlapped rather than left as a hairline gap.
        visual.StartAnimation("Offset", Expr(left ? "Vector3(" + Left + " - p.f, p.t, 0)" : "Vector3(" + Right + " - 0.5, p.t, 0)"));
        visual.StartAnimation("Size",   Expr("Vector2(p.f + 0.5, p.f)"));

        var ellipse = c.CreateEllipseGeometry();
        ellipse.StartAnimation("Center", Expr(left ? "Vector2(0, p.f)" : "Vector2(p.f + 0.5, p.f)"));
        // The radius is f × (0.5 + √2/2) and the stroke is f × (√2 − 1), so the stroke covers
        // radii from f to f√2 around the corner. The inner edge is the concave arc, and the outer
        // edge reaches the far corner of the f × f box, filling it completely outside that arc.
        ellipse.StartAnimation("Radius", Expr("Vector2(p.f * 1.2071068, p.f * 1.2071068)"));

        var shape = c.CreateSpriteShape(ellipse);
        shape.StrokeBrush = fill;
        shape.StartAnimation("StrokeThickness", Expr("p.f * 0.4142136"));
        visual.Shapes.Add(shape);
        return visual;
    }

    /// The named numbers for one shape, as Set and Animate take them.
    public static Dictionary<string, double> Shape(Size size, double flare, double corner) => new()
    {
        ["w"] = size.Width,
        ["h"] = size.Height,
        ["f"] = flare,
        ["c"] = corner,
    };
}
