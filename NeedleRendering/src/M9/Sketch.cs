using System.Drawing;
using System.Numerics;
using Needle.Island;
using Needle.Symbols;
using SharpGen.Runtime;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using Windows.UI.Composition;
using Color = Windows.UI.Color;
using WindowsNumerics = System.Numerics;

namespace Needle.Rendering.M9;

// A small drawing toolkit over the Graphics helpers: Direct2D strokes/fills, DirectWrite text and
// symbol glyphs, recorded into a CompositionDrawingSurface and handed out as a brush or sprite.
public sealed class Sketch
{
    private readonly Graphics g;
    private readonly Fonts fonts;
    public Sketch(Graphics g, Fonts fonts) { this.g = g; this.fonts = fonts; Scale = 1; }

    // Pixels per dip the drawings are recorded at.
    public float Scale { get; set; }
    public Compositor Compositor => g.Compositor;
    public Fonts Fonts => fonts;
    public IDWriteFactory DWrite => g.DWrite;

    // A size in dips, as physical surface pixels at Scale.
    private Vector2 Pixels(Vector2 dips) =>
        new((float)PixelGrid.SurfacePixels(dips.X, Scale), (float)PixelGrid.SurfacePixels(dips.Y, Scale));

    // The drawing, as a surface brush the caller stretches over its own bounds. The drawing's
    // coordinates are dips; the surface's pixels are Pixels(dips).
    public CompositionSurfaceBrush Brush(Vector2 dips, Action<ID2D1DeviceContext> draw)
    {
        CompositionDrawingSurface surface = g.Surface(Pixels(dips), ctx =>
        {
            // Scale is applied before the surface's own transform, so drawing code works in dips
            // and still keeps whatever offset that transform already holds.
            ctx.Transform = WindowsNumerics.Matrix3x2.CreateScale(Scale) * ctx.Transform;
            // ClearType needs an opaque backdrop, and these surfaces can be transparent, so text
            // uses grayscale antialiasing.
            ctx.TextAntialiasMode = TextAntialiasMode.Grayscale;
            draw(ctx);
        }, "Sketch");
        CompositionSurfaceBrush brush = g.Compositor.CreateSurfaceBrush(surface);
        brush.Stretch = CompositionStretch.Fill;
        // Keeps the stretched surface on whole pixels so edges and text stay sharp.
        brush.SnapToPixels = true;
        return brush;
    }

    // One drawing, at its own size, as a sprite.
    public SpriteVisual Sprite(Vector2 dips, Action<ID2D1DeviceContext> draw)
    {
        SpriteVisual visual = g.Compositor.CreateSpriteVisual();
        // The brush is stretched over this size with Fill, so it has to follow the surface's pixel
        // size at Scale or the drawing gets resampled.
        visual.Size = new(
            (float)PixelGrid.SpriteDips(dips.X, Scale),
            (float)PixelGrid.SpriteDips(dips.Y, Scale));
        visual.Brush = Brush(dips, draw);
        return visual;
    }

    // A paragraph word-wrapped into a box of `width` dips and limited to `lines` lines, as its own
    // sprite, clipped to that box.
    public SpriteVisual Paragraph(string text, float size, Weight weight, Color color,
            float width, int lines = 10, FontDesign design = FontDesign.Default)
    {
        using IDWriteTextFormat format = fonts.Format(size, weight, design);
        format.WordWrapping = WordWrapping.Wrap;
        using IDWriteTextLayout layout = fonts.Layout(text, format, width, size * 1.4f * lines);
        // For example, size 10 and lines 3 cap the height at 39. A layout measuring 40.5 is cut to
        // 39, and one measuring 25.2 becomes 26.
        Vector2 dips = new(width, MathF.Ceiling(MathF.Min(layout.Metrics.Height, size * 1.3f * lines)));
        return Sprite(dips, ctx =>
        {
            using ID2D1SolidColorBrush brush = ctx.CreateSolidColorBrush(Painter.C4(color));
            // An aliased clip gives a hard bottom edge where a partial line is cut off.
            ctx.PushAxisAlignedClip(new(0, 0, dips.X, dips.Y), AntialiasMode.Aliased);
            ctx.DrawTextLayout(Vector2.Zero, layout, brush,
                DrawTextOptions.EnableColorFont);
            ctx.PopAxisAlignedClip();
        });
    }

    // The drawn extent of `text` at a size/weight/design.
    public Vector2 Measure(string text, float size, Weight weight,
            FontDesign design = FontDesign.Default)
    {
        using IDWriteTextFormat format = fonts.Format(size, weight, design);
        using IDWriteTextLayout layout = fonts.Layout(text, format, 4000, 1000);
        // Trailing spaces count toward the width.
        return new(layout.Metrics.WidthIncludingTrailingWhitespace, layout.Metrics.Height);
    }

    public static RectangleF R(float x, float y, float w, float h) => new(x, y, w, h);

    public static void FillRound(ID2D1DeviceContext ctx, RectangleF r, float radius, Color4 color)
    {
        using var brush = ctx.CreateSolidColorBrush(color);
        ctx.FillRoundedRectangle(new() { Rect = r, RadiusX = radius, RadiusY = radius }, brush);
    }

    // A stroke inset by half its width, so it stays inside the rect.
    public static void StrokeRound(ID2D1DeviceContext ctx, RectangleF r, float radius, Color4 color,
        float width)
    {
        using var brush = ctx.CreateSolidColorBrush(color);
        // A stroke is centred on its path. For example, a width of 2 on a 100×40 rect draws along
        // 1,1,98,38, so the outer edge lands on 0. The radius shrinks by the same half, never
        // below 0, to stay concentric.
        float half = width / 2;
        ctx.DrawRoundedRectangle(
            new()
            {
                Rect = R(r.X + half, r.Y + half, r.Width - width, r.Height - width),
                RadiusX = MathF.Max(0, radius - half), RadiusY = MathF.Max(0, radius - half),
            }, brush, width);
    }

    // A soft halo around a rounded rect: stacked fills, from the widest and faintest ring inwards
    // to the strongest at the core.
    public static void Glow(ID2D1DeviceContext ctx, RectangleF r, float radius, Color4 color,
        float blur, float opacity)
    {
        const int steps = 12;
        for (int i = steps; i >= 0; --i)
        {
            // With blur 10, ext runs from 12 down to −4, so the last rings sit inside the rect.
            // Alpha rises from opacity·0.22/13 to opacity·0.22, and inner rings are drawn over the
            // fainter outer ones.
            float ext = blur * 1.6f * i / steps - blur * 0.4f, alpha = opacity * (1 - (float)i / (steps + 1)) * 0.22f;
            FillRound(ctx, new(r.X - ext, r.Y - ext, r.Width + 2 * ext, r.Height + 2 * ext),
                radius + MathF.Max(0, ext), new(color.R, color.G, color.B, alpha));
        }
    }

    // A symbol glyph centered at `centre`. `sf` is "name" or "name.fill".
    public void Glyph(ID2D1DeviceContext ctx, string sf, float size, Vector2 centre, Color4 color)
    {
        // An unknown symbol name draws nothing.
        if (Icons.For(sf) is not { } glyph) return;
        using IDWriteTextFormat format = fonts.IconFormat(size * 1.15f, glyph.Filled);
        format.TextAlignment = TextAlignment.Center;
        format.ParagraphAlignment = ParagraphAlignment.Center;
        // The glyph is centred in a square three times its size, so offsetting by half the box
        // puts its centre at `centre`.
        float box = size * 3;
        using IDWriteTextLayout layout = fonts.Layout(glyph.Text, format, box, box);
        using ID2D1SolidColorBrush brush = ctx.CreateSolidColorBrush(color);
        ctx.DrawTextLayout(centre - new Vector2(box / 2, box / 2), layout, brush);
    }

    // Text at `at`, drawn at its natural size; returns its extent. `tabular` turns on tabular
    // figures, `tracking` adds inter-character spacing.
    public Vector2 Text(ID2D1DeviceContext ctx, string text, float size, Weight weight, Vector2 at,
        Color4 color, FontDesign design = FontDesign.Default, bool tabular = false, float tracking = 0)
    {
        using IDWriteTextFormat format = fonts.Format(size, weight, design);
        using IDWriteTextLayout layout = fonts.Layout(text, format, 4000, 1000);
        if (tabular)
        {
            using IDWriteTypography typography = g.DWrite.CreateTypography();
            typography.AddFontFeature(new FontFeature { NameTag = FontFeatureTag.TabularFigures, Parameter = 1 });
            // The range covers the whole string in UTF-16 code units.
            layout.SetTypography(typography, new(0, (uint)text.Length));
        }
        if (tracking != 0)
        {
            using IDWriteTextLayout1? layout1 = layout.QueryInterfaceOrNull<IDWriteTextLayout1>();
            layout1?.SetCharacterSpacing(0, tracking, 0, new(0, (uint)text.Length));
        }
        using ID2D1SolidColorBrush brush = ctx.CreateSolidColorBrush(color);
        ctx.DrawTextLayout(at, layout, brush);
        return new(layout.Metrics.WidthIncludingTrailingWhitespace, layout.Metrics.Height);
    }

    // Measure() with inter-character spacing.
    public Vector2 Measure(string text, float size, Weight weight, FontDesign design, float tracking)
    {
        using IDWriteTextFormat format = fonts.Format(size, weight, design);
        using IDWriteTextLayout layout = fonts.Layout(text, format, 4000, 1000);
        if (tracking != 0)
        {
            using IDWriteTextLayout1? layout1 = layout.QueryInterfaceOrNull<IDWriteTextLayout1>();
            layout1?.SetCharacterSpacing(0, tracking, 0, new(0, (uint)text.Length));
        }
        return new(layout.Metrics.WidthIncludingTrailingWhitespace, layout.Metrics.Height);
    }

    /// <summary>
    /// The input is 0xRRGGBB and bits above 24 are ignored. For example, 0xFF8000 gives (1, 0.502,
    /// 0, a).
    /// </summary>
    public static Color4 Hex(uint v, float a = 1) =>
        new(((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f, a);
}
