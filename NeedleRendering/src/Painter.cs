using System;
using System.Linq;
using System.Numerics;
using SharpGen.Runtime;
using Windows.UI.Composition;
using Needle.Rendering.Desktop;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using WUColor = Windows.UI.Color;
using WinTextAlignment = Vortice.DirectWrite.TextAlignment;
using WinParagraphAlignment = Vortice.DirectWrite.ParagraphAlignment;
using DWTextAlignment = Vortice.DirectWrite.TextAlignment;
using DParagraphAlignment = Vortice.DirectWrite.ParagraphAlignment;
using WordWrapping = Vortice.DirectWrite.WordWrapping;
using TextAntialiasMode = Vortice.Direct2D1.TextAntialiasMode;
using RectF = System.Drawing.RectangleF;

namespace Needle.Rendering;

/// <summary>Draws sprites and surface brushes with Direct2D, authored in DIPs and rasterized
/// at <see cref="Scale"/>, with coordinates top-left (y-down).
/// DIP↔pixel conversions route through Needle.Island.PixelGrid.</summary>
public sealed class Painter
{
    readonly Graphics g; readonly Fonts fonts;
    public const float GlyphScale = 1.15f;
    public Painter(Graphics g, Fonts fonts) { this.g = g; this.fonts = fonts; Scale = 1; }
    public float Scale { get; set; }
    public Compositor Compositor => g.Compositor;
    public Fonts Fonts => fonts;
    public Graphics Graphics => g;

    public static Vortice.Mathematics.Color4 C4(WUColor c) => new(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f);

    public static WUColor White(double alpha) => WUColor.FromArgb((byte)Math.Round(alpha * 255), 255, 255, 255);
    public static WUColor Gray(double white, double alpha = 1) =>
        WUColor.FromArgb((byte)Math.Round(alpha * 255), (byte)Math.Round(white * 255), (byte)Math.Round(white * 255), (byte)Math.Round(white * 255));

    Vector2 Pixels(Vector2 dips) => new(
        (float)Island.PixelGrid.SurfacePixels(dips.X, Scale), (float)Island.PixelGrid.SurfacePixels(dips.Y, Scale));

    /// <summary>A draw routine becomes a composition SURFACE brush. Surface = DIPs×scale.</summary>
    CompositionSurfaceBrush Brush(Vector2 dips, Action<ID2D1DeviceContext> draw, bool snap = true)
    {
        var surface = g.Surface(Pixels(dips), ctx =>
        {
            // Scale is prepended so the draw routines author in DIPs while the surface holds
            // Pixels(dips).
            ctx.Transform = Matrix3x2.CreateScale(Scale) * ctx.Transform;   // authoring stays in DIPs
            // Grayscale text antialiasing is set for text on these surfaces.
            ctx.TextAntialiasMode = TextAntialiasMode.Grayscale;
            draw(ctx);
        }, "Painter");
        var b = g.Compositor.CreateSurfaceBrush(surface);
        b.Stretch = CompositionStretch.Fill; b.SnapToPixels = snap;
        return b;
    }

    /// <summary>A visual of `dips` whose content is drawn by `draw`.</summary>
    public SpriteVisual Sprite(Vector2 dips, Action<ID2D1DeviceContext> draw)
    {
        var v = g.Compositor.CreateSpriteVisual();
        // The visual size goes through PixelGrid.SpriteDips so it lines up with the pixel surface
        // from Pixels(dips).
        v.Size = new Vector2((float)Island.PixelGrid.SpriteDips(dips.X, Scale), (float)Island.PixelGrid.SpriteDips(dips.Y, Scale));
        v.Brush = Brush(dips, draw);
        return v;
    }

    /// <summary>The colored glow of an element: its shape is recorded and drawn as a shadow,
    /// then `over` is drawn on top.</summary>
    public SpriteVisual Glow(Vector2 dips, WUColor color, float radius, Action<ID2D1DeviceContext> shape,
        Action<ID2D1DeviceContext>? over = null) => Sprite(dips, ctx =>
        {
            // The recorded list is drawn only through the shadow. The shape itself is not painted
            // here; only `over` lands on top of the glow.
            using (var list = Draw.Record(ctx, shape)) Draw.Shadow(ctx, list, C4(color), radius, 0, 0);
            over?.Invoke(ctx);
        });

    /// <summary>Single-line text, trimmed with an ellipsis at maxWidth.</summary>
    public SpriteVisual Text(string text, float size, Weight weight, WUColor color, float maxWidth = 2000, bool tabular = false, FontDesign design = FontDesign.Default)
    {
        using var format = fonts.Format(size, weight, design);
        format.WordWrapping = WordWrapping.NoWrap;
        // Each element ellipses against its own sprite edge.
        using var ell = g.DWrite.CreateEllipsisTrimmingSign(format);
        format.SetTrimming(new Trimming { Granularity = TrimmingGranularity.Character }, ell);
        // The layout height of 3× size is room for one line; the real height comes from the
        // metrics below.
        using var layout = fonts.Layout(text, format, maxWidth, size * 3);
        if (tabular)                                     // tnum: stable-width digits
        using (var typography = g.DWrite.CreateTypography())
        {
            typography.AddFontFeature(new FontFeature { NameTag = FontFeatureTag.TabularFigures, Parameter = 1 });
            // The feature covers all of the text as one range.
            layout.SetTypography(typography, new TextRange(0, (uint)text.Length));
        }
        var metrics = layout.Metrics;
        // One DIP of slack so the glyph tail does not clip.
        var size2 = new Vector2(MathF.Min(maxWidth, MathF.Ceiling(metrics.WidthIncludingTrailingWhitespace + 1f)), MathF.Ceiling(metrics.Height));
        // Narrowing the layout to the sprite width means trimming and the ellipsis happen at the
        // sprite edge.
        layout.MaxWidth = size2.X;
        return Sprite(size2, ctx =>
        {
            using var brush = ctx.CreateSolidColorBrush(C4(color));
            ctx.DrawTextLayout(Vector2.Zero, layout, brush, Vortice.Direct2D1.DrawTextOptions.EnableColorFont);
        });
    }

    /// <summary>Per-run weights and colors in ONE layout.</summary>
    public SpriteVisual Runs(float size, float maxWidth, params (string text, Weight weight, WUColor color)[] runs)
    {
        var text = string.Concat(runs.Select(r => r.text));
        using var format = fonts.Format(size, Weight.Regular);
        format.WordWrapping = WordWrapping.NoWrap;
        using var ell = g.DWrite.CreateEllipsisTrimmingSign(format);
        format.SetTrimming(new Trimming { Granularity = TrimmingGranularity.Character }, ell);
        using var layout = fonts.Layout(text, format, maxWidth, size * 3);
        // Runs are laid end to end, so each range begins at the total length of the runs before
        // it.
        uint at = 0;
        foreach (var run in runs) { layout.SetFontWeight((FontWeight)run.weight, new TextRange(at, (uint)run.text.Length)); at += (uint)run.text.Length; }
        var metrics = layout.Metrics;
        var size2 = new Vector2(MathF.Min(maxWidth, MathF.Ceiling(metrics.WidthIncludingTrailingWhitespace + 1f)), MathF.Ceiling(metrics.Height));
        layout.MaxWidth = size2.X;
        return Sprite(size2, ctx =>
        {
            // Brushes belong to this context, so they are created inside the draw callback and
            // disposed after drawing. brushes[0] is the default brush, which requires at least one
            // run.
            var brushes = runs.Select(r => ctx.CreateSolidColorBrush(C4(r.color))).ToList();
            // `at` is reset because the first loop above left it at the total length.
            at = 0;
            for (int i = 0; i < runs.Length; i++) { layout.SetDrawingEffect(brushes[i], new TextRange(at, (uint)runs[i].text.Length)); at += (uint)runs[i].text.Length; }
            ctx.DrawTextLayout(Vector2.Zero, layout, brushes[0]);
            brushes.ForEach(b => b.Dispose());
        });
    }

    public float RunsWidth(float size, params (string text, Weight weight)[] runs)
    {
        var text = string.Concat(runs.Select(r => r.text));
        using var format = fonts.Format(size, Weight.Regular);
        format.WordWrapping = WordWrapping.NoWrap;
        using var layout = fonts.Layout(text, format, 2000f, size * 3);
        uint at = 0;
        foreach (var run in runs) { layout.SetFontWeight((FontWeight)run.weight, new TextRange(at, (uint)run.text.Length)); at += (uint)run.text.Length; }
        // This has the same width rule as Runs but no maxWidth cap, and the layout width is fixed
        // at 2000.
        return MathF.Ceiling(layout.Metrics.WidthIncludingTrailingWhitespace + 1f);
    }

    /// <summary>A symbol glyph from the icon font, centered in its sprite; an unknown symbol
    /// leaves the sprite empty.</summary>
    public SpriteVisual Glyph(string sfSymbol, float size, WUColor color, float? box = null)
    {
        // Drawn at GlyphScale × size in an exact square box.
        float side = box ?? MathF.Ceiling(size * GlyphScale + 2f);
        return Sprite(new Vector2(side, side), ctx =>
        {
            var glyph = Symbols.Icons.For(sfSymbol);
            // An unknown symbol returns before any drawing, which leaves the sprite empty.
            if (glyph is null) return;
            using var format = fonts.IconFormat(size * GlyphScale, glyph.Value.Filled);
            format.TextAlignment = Vortice.DirectWrite.TextAlignment.Center;
            format.ParagraphAlignment = Vortice.DirectWrite.ParagraphAlignment.Center;
            using var layout = fonts.Layout(glyph.Value.Text, format, side, side);
            using var brush = ctx.CreateSolidColorBrush(C4(color));
            ctx.DrawTextLayout(Vector2.Zero, layout, brush);
        });
    }


    /// <summary>A rounded-rect capsule track; caller positions + sizes it.</summary>
    public SpriteVisual Capsule(Vector2 size, WUColor color, float? radius = null)
    {
        var v = g.Compositor.CreateSpriteVisual();
        v.Size = size;
        v.Brush = g.Compositor.CreateColorBrush(color);
        var geom = g.Compositor.CreateRoundedRectangleGeometry();
        geom.Size = size;
        // The default radius is half the shorter side, which gives a full pill shape.
        float r = radius ?? MathF.Min(size.X, size.Y) / 2f;
        geom.CornerRadius = new Vector2(r, r);
        v.Clip = g.Compositor.CreateGeometricClip(geom);
        return v;
    }


    // MARK: - cover art: SURFACE aspect-fill, clipped per call site.

    static ID2D1Bitmap1? Bitmap(ID2D1DeviceContext ctx, Artwork? art) => art is null ? null : CoverBitmaps.For(ctx, art);

    /// <summary>Aspect-fill ONE cover into rect, clipped to shape ?? the prescribed rect.</summary>
    static void FillWithArtwork(ID2D1DeviceContext ctx, ID2D1Bitmap1 bitmap, Artwork art, Rect rect, ID2D1Geometry? shape)
    {
        // The larger of the two ratios is taken so the image covers the whole rect. For example,
        // 200×100 art into a 100×100 rect gives scale 1, so the image is 200 wide and offset by
        // -50, with the overflow clipped.
        float scale = MathF.Max(rect.Width / art.Width, rect.Height / art.Height);
        using var brush = ctx.CreateBitmapBrush(bitmap, new BitmapBrushProperties1(ExtendMode.Clamp, ExtendMode.Clamp, Vortice.Direct2D1.InterpolationMode.HighQualityCubic));
        // The scale is applied first and the translation second, so the centring offset is
        // measured in rect units.
        brush.Transform = Matrix3x2.CreateScale(scale) * Matrix3x2.CreateTranslation(
            rect.X + (rect.Width - art.Width * scale) / 2f, rect.Y + (rect.Height - art.Height * scale) / 2f);
        // With a shape, only the shape is painted. Without one, the rect itself is the clip.
        if (shape is not null) ctx.FillGeometry(shape, brush); else ctx.FillRectangle(rect, brush);
    }

    /// <summary>A cover as a sized composition-surface brush, aspect-filled; the placeholder
    /// color fills it when there is no bitmap.</summary>
    public CompositionSurfaceBrush Cover(Artwork? art, Vector2 size, WUColor placeholder) => Brush(size, ctx =>
    {
        var r = new Rect(0, 0, size.X, size.Y);
        var bitmap = Bitmap(ctx, art);
        // A null bitmap or null art falls back to a flat placeholder fill instead of an empty
        // surface.
        if (bitmap is null || art is null) { using var f = ctx.CreateSolidColorBrush(C4(placeholder)); ctx.FillRectangle(r, f); return; }
        FillWithArtwork(ctx, bitmap, art, r, null);
    });

    // ── Vinyl art is drawn in DIPs centered at diameter/2; callers place it with one
    // visual translation.

    public CompositionSurfaceBrush VinylDisc(Artwork? art, float d) => Brush(new Vector2(d, d), ctx => DrawVinylDisc(ctx, art, d), snap: false);

    /// <summary>The vinyl disc with grooves, sheen and the artwork as its label.</summary>
    public static void DrawVinylDisc(ID2D1DeviceContext ctx, Artwork? art, float d)
    {
        var factory = ctx.Factory;
        var c = new Vector2(d / 2, d / 2);
        float R = d / 2;
        using (var vinyl = ctx.CreateSolidColorBrush(C4(Gray(0.06))))
            ctx.FillEllipse(new Ellipse(c, R, R), vinyl);
        // Grooves.
        float feather = MathF.Max(0.4f, d * 0.005f);
        for (int k = 0; k < 17; k++)
        {
            // Groove inset grows by d/60 per ring: k = 0 sits d/30 inside the rim and k = 16 sits
            // 36d/120 = 0.3d inside it. That leaves a radius of 0.2d, just outside the 0.18d label
            // radius.
            var mass = d * (4 + k * 2) / 120f;
            // Every fourth groove is brighter (alpha 0.06 against 0.025), which gives the rings a
            // banded rhythm.
            using var groove = ctx.CreateSolidColorBrush(C4(White(k % 4 == 0 ? 0.06 : 0.025)));
            ctx.DrawEllipse(new Ellipse(c, R - mass, R - mass), groove, feather);
        }
        // The conical sheen, masked to the vinyl disc via a group layer.
        var sweeps = new[] { (0.0, 0.0), (0.11, 0.08), (0.15, 0.0), (0.44, 0.0), (0.50, 0.05), (0.55, 0.0), (0.76, 0.0), (0.81, 0.065), (0.86, 0.0), (1.0, 0.0) };
        using var mask = factory.CreateEllipseGeometry(new Ellipse(c, R, R));
        // Content bounds cover the whole d×d surface, and the geometric mask limits the sheen to
        // the vinyl ellipse.
        ctx.PushLayer(new LayerParameters1 { ContentBounds = new RectF(0, 0, d, d), GeometricMask = mask, MaskAntialiasMode = AntialiasMode.PerPrimitive, MaskTransform = Matrix3x2.Identity, Opacity = 1f }, null);
        // The outer radius is 1.5R, so wedges overshoot the disc and the ellipse mask trims them
        // to the rim. The inner radius of 0 makes each wedge reach the centre.
        Wedges(ctx, factory, c, 0, R * 1.5f, 0, sweeps);
        ctx.PopLayer();
        // The label: aspect-fill artwork clipped to its 36% center hole, else a neutral disc.
        var hole = d * 0.36f;
        using var holeGeometry = factory.CreateEllipseGeometry(new Ellipse(c, hole / 2, hole / 2));
        var bitmap = Bitmap(ctx, art);
        if (bitmap is not null && art is not null) FillWithArtwork(ctx, bitmap, art, new Rect(c.X - hole / 2, c.Y - hole / 2, hole, hole), holeGeometry);
        else { using var fallback = ctx.CreateSolidColorBrush(C4(Gray(0.35))); ctx.FillGeometry(holeGeometry, fallback); }
        // A small rounded bar above the center, then the center stud.
        using var pin = ctx.CreateSolidColorBrush(C4(White(0.85)));
        // The bar is 0.075d wide and its thickness is max(1.2, 0.02d); its radius is half that
        // thickness, which makes the ends fully round. It is centred 0.135d above the centre,
        // inside the 0.18d label radius.
        ctx.FillRoundedRectangle(new RoundedRectangle { Rect = new RectF(c.X - d * 0.075f / 2, c.Y - d * 0.135f - MathF.Max(1.2f, d * 0.02f) / 2, d * 0.075f, MathF.Max(1.2f, d * 0.02f)), RadiusX = MathF.Max(1.2f, d * 0.02f) / 2, RadiusY = MathF.Max(1.2f, d * 0.02f) / 2 }, pin);
        using var stud = ctx.CreateSolidColorBrush(C4(Gray(0.85)));
        ctx.FillEllipse(new Ellipse(c, d * 0.0175f, d * 0.0175f), stud);
    }

    /// <summary>The vinyl's gloss as its own surface brush.</summary>
    public CompositionSurfaceBrush VinylSheen(float d) => Brush(new Vector2(d, d), ctx => DrawVinylSheen(ctx, d));

    public static void DrawVinylSheen(ID2D1DeviceContext ctx, float d)
    {
        var c = new Vector2(d / 2, d / 2);
        var sweeps = new[] { (0.0, 0.0), (0.11, 0.14), (0.17, 0.0), (0.5, 0.0), (0.59, 0.09), (0.66, 0.0), (1.0, 0.0) };
        // This draws a ring band from 0.17d to 0.5d radius, starting 35° clockwise from +x. Its
        // stops give two highlights, at about 0.11 and 0.59 of the turn.
        Wedges(ctx, ctx.Factory, c, d / 2 - d * 0.33f, d / 2, startDegrees: 35,
            stops: sweeps);
    }

    /// <summary>
    /// A conical gradient: <c>stops</c> (fraction → opacity) wrap the
    /// full circle, painted in 360 radial wedges between <c>inner</c> and <c>outer</c>.
    /// </summary>
    static void Wedges(ID2D1DeviceContext ctx, ID2D1Factory factory, Vector2 c, float inner, float outer,
        double startDegrees, (double, double)[] stops)
    {
        const int wedges = 360;
        Vector2 P(double a, float rr) => new(c.X + rr * (float)Math.Cos(a), c.Y + rr * (float)Math.Sin(a));
        for (int i = 0; i < wedges; i++)
        {
            // t samples the middle of wedge i, e.g. wedge 0 takes t = 0.5/360. When t lands
            // exactly on a shared stop, the later segment's value wins. Stops are expected to be
            // ascending and to span 0 through 1; a t outside every segment keeps opacity 0.
            double t = (i + 0.5) / wedges, opacity = 0;
            for (int j = 0; j < stops.Length - 1; j++)
                if (t >= stops[j].Item1 && t <= stops[j + 1].Item1)
                    opacity = stops[j].Item2 + (stops[j + 1].Item2 - stops[j].Item2) * (t - stops[j].Item1) / (stops[j + 1].Item1 - stops[j].Item1);
            // Near-transparent wedges are skipped, so only the lit arcs cost path geometries and
            // fills.
            if (opacity <= 0.001) continue;
            // Each wedge spans 1.05° on a 1° step, so neighbours overlap slightly and no hairline
            // seam shows between them. Angles are in degrees from +x, increasing clockwise on the
            // y-down surface.
            double a0 = (startDegrees + i) * Math.PI / 180, a1 = (startDegrees + i + 1.05) * Math.PI / 180;
            using var wedge = factory.CreatePathGeometry();
            using (var sink = wedge.Open())
            {
                sink.BeginFigure(P(a0, inner), FigureBegin.Filled);
                sink.AddLine(P(a0, outer));
                sink.AddLine(P(a1, outer));
                sink.AddLine(P(a1, inner));
                sink.EndFigure(FigureEnd.Closed);
                sink.Close();
            }
            using var brush = ctx.CreateSolidColorBrush(new Vortice.Mathematics.Color4(1, 1, 1, (float)opacity));
            ctx.FillGeometry(wedge, brush);
        }
    }
}
