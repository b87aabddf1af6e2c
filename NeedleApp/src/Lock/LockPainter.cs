using System.Runtime.InteropServices;
using Needle.Lock;
using Needle.Rendering;
using Needle.Symbols;
using SharpGen.Runtime;
using Vortice;
using Vortice.Direct2D1;
using Vortice.Direct2D1.Effects;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using Windows.UI.Composition;
using FontDesign = Needle.Rendering.FontDesign;
using AlphaMode = Vortice.DCommon.AlphaMode;
using Matrix3x2 = System.Numerics.Matrix3x2;
using PixelFormat = Vortice.DCommon.PixelFormat;
using Point = System.Drawing.Point;
using RectangleF = System.Drawing.RectangleF;
using Vector2 = System.Numerics.Vector2;

namespace Needle.App.Lock;

/// <summary>The lock screen's drawing: Direct2D and DirectWrite for the clock, the
/// backdrop and the cards, and composition for the frost. One recorder context,
/// never drawn to on screen, builds every command list and offscreen bitmap.</summary>
sealed class LockPainter : IDisposable
{
    public Graphics G { get; }
    public Needle.Rendering.Fonts Fonts { get; }
    readonly ID2D1DeviceContext recorder;

    public LockPainter(Graphics g, Needle.Rendering.Fonts fonts) { G = g; Fonts = fonts; recorder = g.D2D.CreateDeviceContext(DeviceContextOptions.None); }

    public Compositor Compositor => G.Compositor;

    /// <summary>A translucent colour - the palette the stages and text read.</summary>
    public static Color4 White(double a) => new Color4(1f, 1f, 1f, (float)a);
    public static Color4 Black(double a) => new Color4(0f, 0f, 0f, (float)a);
    /// <summary>A neutral grey at full alpha, or dimmed.</summary>
    public static Color4 Gray(double w, double a = 1) => new Color4((float)w, (float)w, (float)w, (float)a);

    /// <summary>A composition brush over a surface of 'dips' times 'scale' pixels,
    /// drawn by 'draw' at that scale.</summary>
    public CompositionSurfaceBrush Brush(Vector2 dips, float scale, Action<ID2D1DeviceContext> draw)
    {
        var size = new Vector2(MathF.Max(1, MathF.Ceiling(dips.X * scale)), MathF.Max(1, MathF.Ceiling(dips.Y * scale)));
        var surface = G.Surface(size, ctx => { ctx.Transform = Matrix3x2.CreateScale(scale) * ctx.Transform; ctx.TextAntialiasMode = TextAntialiasMode.Grayscale; draw(ctx); }, "LockPainter");
        var brush = G.Compositor.CreateSurfaceBrush(surface);
        brush.Stretch = CompositionStretch.Fill;   // drawn at the rectangle's own size
        return brush;
    }

    /// <summary>Records 'draw' into a command list; the caller disposes it.</summary>
    public ID2D1CommandList Record(Action<ID2D1DeviceContext> draw)
    {
        // Every recording shares the one recorder context, so a draw must not start another Record
        // or Snapshot on the recorder while this one is open.
        var list = recorder.CreateCommandList();
        recorder.Target = list;
        recorder.BeginDraw();
        recorder.TextAntialiasMode = TextAntialiasMode.Grayscale;
        recorder.Transform = Matrix3x2.Identity;
        draw(recorder);
        recorder.EndDraw();
        // The target is cleared so the recorder holds no reference to the closed list or a
        // finished bitmap.
        recorder.Target = null;
        list.Close();
        return list;
    }

    /// <summary>A single unwrapped line, ellipsis-trimmed when 'trim' asks and with
    /// tabular digits when 'tabular' does. Dispose the layout where it came in.</summary>
    public IDWriteTextLayout Layout(string text, float size, Weight weight, FontDesign design = FontDesign.Default, float maxWidth = 4000, bool tabular = false, bool trim = false)
    {
        using var format = Fonts.Format(size, weight, design);
        format.WordWrapping = WordWrapping.NoWrap;
        IDWriteInlineObject sign = null;
        if (trim)
        {
            sign = G.DWrite.CreateEllipsisTrimmingSign(format);
            format.SetTrimming(new Trimming { Granularity = TrimmingGranularity.Character }, sign);
        }
        // The layout box is three times the font size tall, leaving room for ascenders and
        // descenders of one line.
        var layout = Fonts.Layout(text, format, maxWidth, size * 3);
        // The layout holds its own reference to the trimming sign, so this reference can be
        // released at once.
        sign?.Dispose();
        if (tabular)
        {
            using var typography = G.DWrite.CreateTypography();
            typography.AddFontFeature(new FontFeature { NameTag = FontFeatureTag.TabularFigures, Parameter = 1 });
            // Tabular figures give every digit the same advance, so a ticking time does not shift
            // its centred position.
            layout.SetTypography(typography, new TextRange(0, (uint)text.Length));
        }
        return layout;
    }

    /// <summary>The baseline a layout's first line sits on.</summary>
    public static float Baseline(IDWriteTextLayout layout)
    {
        // Four slots are enough for the unwrapped single lines made here; only the first line's
        // baseline is read.
        var lines = new LineMetrics[4];
        layout.GetLineMetrics(lines, out uint count);
        return lines[0].Baseline;
    }

    public static float Width(IDWriteTextLayout layout) => layout.Metrics.Width;
    public static float Height(IDWriteTextLayout layout) => layout.Metrics.Height;

    public void Text(ID2D1DeviceContext ctx, IDWriteTextLayout layout, Vector2 topLeft, Color4 color)
    {
        using var brush = ctx.CreateSolidColorBrush(color);
        ctx.DrawTextLayout(topLeft, layout, brush, DrawTextOptions.EnableColorFont);
    }

    /// <summary>A symbol centred on 'centre'. Icons live in an icon font, so they go
    /// through the same text path as letters: a text layout whose text is the
    /// glyph's. The size compensates for the glyph drawing small inside its em.</summary>
    public void Glyph(ID2D1DeviceContext ctx, string sf, float size, Vector2 centre, Color4 color)
    {
        if (Icons.For(sf) is not { } glyph) return;
        // The 1.15 factor makes up for icon glyphs drawing small inside their em.
        float em = size * 1.15f;
        using var format = Fonts.IconFormat(em, glyph.Filled);
        format.TextAlignment = Vortice.DirectWrite.TextAlignment.Center;
        format.ParagraphAlignment = ParagraphAlignment.Center;
        // The layout box is twice the em and centred on both axes, so the glyph's middle lands on
        // 'centre' whatever its extents.
        float box = em * 2;
        using var layout = Fonts.Layout(glyph.Text, format, box, box);
        using var brush = ctx.CreateSolidColorBrush(color);
        ctx.DrawTextLayout(centre - new Vector2(box / 2, box / 2), layout, brush);
    }

    /// <summary>The size an output's symbol is drawn at: the laptop glyph draws bigger
    /// than everything else.</summary>
    public static float OutputGlyph(string symbol, float size) => symbol == "laptopcomputer" ? size * 1.45f : size;

    /// <summary>The artwork behind everything: centre-filled, blurred and saturated
    /// into a bitmap scaled down by the blur's divisor, at most 4096 pixels a side.
    /// Frosted backdrops skip the blur; without artwork the bitmap is plain grey.</summary>
    public ID2D1Bitmap1 Backdrop(Artwork art, float w, float h, float scale, double blurRadius = 70, double saturation = 1.25, double placeholder = 0.16, bool frosted = false)
    {
        // The divisor comes from the page-space blur, so the radius is halved into a standard
        // deviation and taken to pixels first; the bitmap is then shrunk by that divisor and the
        // blur run at the smaller size.
        double gaussian = Math.Max(0, blurRadius) / 2 * scale;
        float resized = LockBackdrops.Divisor(gaussian);
        // Caps the bitmap at 4096 pixels a side: a 5000 dip wide screen at scale 2 needs a divisor
        // of at least 10000 / 4096, about 2.44, whatever the blur asks.
        resized = MathF.Max(resized, MathF.Max(w, h) * scale / 4096f);
        // At least 8 pixels a side, so a tiny or zero-sized backdrop still makes a bitmap the
        // effects can read.
        int tw = Math.Max(8, (int)MathF.Ceiling(w * scale / resized));
        int th = Math.Max(8, (int)MathF.Ceiling(h * scale / resized));

        var format = new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied);
        var target = recorder.CreateBitmap(new SizeI(tw, th), IntPtr.Zero, 0, new BitmapProperties1(format, 96, 96, BitmapOptions.Target));
        ID2D1Bitmap1 picture = art == null ? null : ArtBitmap(recorder, art);
        // The artwork is recorded already centre-filled at the small bitmap's own pixel size, so
        // the blur below works on the shrunk picture.
        var source = picture == null ? null : Record(ctx => DrawFill(ctx, picture, art.Width, art.Height, new RectangleF(0, 0, tw, th)));

        recorder.Target = target;
        recorder.BeginDraw();
        recorder.Transform = Matrix3x2.Identity;
        // The grey clear is what shows where there is no artwork, and under any transparent
        // artwork.
        recorder.Clear(Gray(placeholder));
        if (source != null && gaussian > 0.01 && !frosted)
        {
            // The deviation is divided by the same divisor, because the blur runs on the shrunk
            // bitmap: 35 pixels of blur at a divisor of 4 is 8.75 here. Hard borders keep the
            // edges from fading to transparent.
            using var blur = new GaussianBlur(recorder) { StandardDeviation = (float)(gaussian / resized), BorderMode = BorderMode.Hard, Optimization = GaussianBlurOptimization.Quality };
            blur.SetInput(0, source, true);
            using var sat = new Saturation(recorder) { Value = (float)saturation };
            sat.SetInputEffect(0, blur);
            recorder.DrawImage(sat.Output, Vector2.Zero);
        }
        else if (source != null)
        {
            using var sat = new Saturation(recorder) { Value = (float)saturation };
            sat.SetInput(0, source, true);
            recorder.DrawImage(sat.Output, Vector2.Zero);
        }
        recorder.EndDraw();
        recorder.Target = null;
        // The command list can go once drawing has ended; the target bitmap goes to the caller,
        // who disposes it.
        source?.Dispose();
        return target;
    }

    /// <summary>Centre-fills 'rect' with the bitmap, scaled to cover it; fills 'shape'
    /// instead of the rectangle when one is given.</summary>
    public static void DrawFill(ID2D1DeviceContext ctx, ID2D1Bitmap1 bitmap, int width, int height, RectangleF rect, ID2D1Geometry shape = null)
    {
        // The larger of the two ratios covers the rectangle: art of 100 by 50 in a 200 by 200 rect
        // scales by 4 to 400 by 200, and the 100 extra on each side is cropped.
        float scale = MathF.Max(rect.Width / width, rect.Height / height);
        using var brush = ctx.CreateBitmapBrush(bitmap, new BitmapBrushProperties1(ExtendMode.Clamp, ExtendMode.Clamp, InterpolationMode.HighQualityCubic));
        // Scale first, then translate, so the scaled image is centred on the rectangle in page
        // space.
        brush.Transform = Matrix3x2.CreateScale(scale)
            * Matrix3x2.CreateTranslation(rect.X + (rect.Width - width * scale) / 2, rect.Y + (rect.Height - height * scale) / 2);
        if (shape != null) ctx.FillGeometry(shape, brush);
        else ctx.FillRectangle((RawRectF)rect, brush);
    }

    /// <summary>The artwork's bitmap, from the shared cover cache.</summary>
    public static ID2D1Bitmap1 ArtBitmap(ID2D1DeviceContext ctx, Artwork art) => CoverBitmaps.For(ctx, art);

    /// <summary>The backdrop bitmap full bleed, or a flat colour where there is none,
    /// under a black film of 'darken'.</summary>
    public static void DrawBackdrop(ID2D1DeviceContext ctx, ID2D1Bitmap1 backdrop, float w, float h, double darken, Color4? flat = null)
    {
        if (backdrop != null) ctx.DrawBitmap(backdrop, (RawRectF)new RectangleF(0, 0, w, h), 1f, InterpolationMode.Linear, null, null);
        else using (var brush = ctx.CreateSolidColorBrush(flat ?? Gray(0.16)))
            ctx.FillRectangle((RawRectF)new(0, 0, w, h), brush);
        DrawFilm(ctx, w, h, darken);
    }

    public static void DrawFilm(ID2D1DeviceContext ctx, float w, float h, double darken)
    {
        // No darkening draws nothing, rather than a fully clear fill.
        if (darken <= 0) return;
        using var black = ctx.CreateSolidColorBrush(Black(darken));
        ctx.FillRectangle((RawRectF)new(0, 0, w, h), black);
    }

    // ------------------------------------------------------------------ stages --

    /// <summary>A composition sprite that frosts what lies behind it by 'radius';
    /// null where there is no blur or no effect to draw it with.</summary>
    public SpriteVisual Frost(Vector2 size, double radius)
    {
        // Null when the radius is near zero or the effect factory is unavailable; callers must
        // cope with no visual.
        if (radius <= 0.01 || FrostEffect.Adjustable(G.Compositor) is not { } factory) return null;
        var brush = factory.CreateBrush();
        brush.SetSourceParameter("backdrop", G.Compositor.CreateBackdropBrush());
        // The brush takes half the radius, as the Direct2D blurs here take half as their
        // deviation.
        brush.Properties.InsertScalar("Frost.BlurAmount", (float)(radius / 2));
        var visual = G.Compositor.CreateSpriteVisual();
        visual.Size = size;
        visual.Brush = brush;
        return visual;
    }

    /// <summary>The frost and the dark sheet a live scene gets over it, laid into 'over' at its size.</summary>
    public void FrostOver(ContainerVisual over, double radius, double darken)
    {
        if (Frost(over.Size, radius) is { } frost) over.Children.InsertAtTop(frost);
        var sheet = G.Compositor.CreateSpriteVisual();
        sheet.Size = over.Size;
        sheet.Brush = G.Compositor.CreateColorBrush(Windows.UI.Color.FromArgb((byte)Math.Round(darken * 255), 0, 0, 0));
        over.Children.InsertAtTop(sheet);
    }

    /// <summary>Whether the frosted faces will draw - radius and effect, without
    /// making the visual.</summary>
    public bool Frosts(double radius) => radius > 0.01 && FrostEffect.Adjustable(G.Compositor) != null;

    // -------------------------------------------------------------------- face --

    /// <summary>A typeface's design and weight, with its size scaled by the
    /// typeface's factor.</summary>
    public static (FontDesign Design, Weight Weight, float Size) Face(LockTypeface f, double size) => (f.Design switch
    {
        "Rounded" => FontDesign.Rounded,
        "Serif" => FontDesign.Serif,
        "Monospaced" => FontDesign.Monospaced,
        "Compressed" => FontDesign.Compressed,
        _ => FontDesign.Default,
    }, (Weight)f.Weight, (float)(size * f.SizeFactor));

    /// <summary>The lock clock: the date over the time, centred across 'width' - as
    /// glass when glass is asked for in light mode, plain otherwise. Weekday fonts
    /// draw the weekday face instead.</summary>
    public void LockFace(ID2D1DeviceContext ctx, float width, DateTime now, LockClockFont font, bool glass, bool dark,
        float yOffset = 0, double clockSize = 1)
    {
        if (LockClockFonts.Weekday(font)) { WeekdayFace(ctx, width, now, glass, dark, yOffset, clockSize); return; }

        var place = Needle.Lock.LockFace.At(clockSize);
        var (dateDesign, datePitch, dateSize) = Face(LockClockFonts.DateFace(font), place.DateSize);
        var (design, pitch, timeSize) = Face(LockClockFonts.Face(font), place.TimeSize);
        string dateLine = LockText.Date(now), timeLine = LockText.Time(now);

        if (glass && !dark)
        {
            // The date's rim scales with the face's overall size, the time's with its own type
            // size: 1.2% of the time size.
            GlassLine(ctx, dateLine, dateSize, datePitch, dateDesign, width, (float)place.DateBaseline + yOffset, (float)(0.9 * place.Size), 0.32);
            GlassLine(ctx, timeLine, timeSize, pitch, design, width, (float)place.TimeBaseline + yOffset, (float)(place.TimeSize * 0.012), 0.16);
        }
        else
        {
            PlainLine(ctx, dateLine, dateSize, datePitch, dateDesign, width, (float)place.DateBaseline + yOffset, 0.7, dark);
            PlainLine(ctx, timeLine, timeSize, pitch, design, width, (float)place.TimeBaseline + yOffset, 0.8, dark);
        }
    }

    void PlainLine(ID2D1DeviceContext ctx, string text, float size, Weight weight, FontDesign design,
        float width, float baseline, double opacity, bool dark)
    {
        using var layout = Layout(text, size, weight, design);
        var at = new Vector2((width - Width(layout)) / 2, baseline - Baseline(layout));
        // Dark text draws over the backdrop normally; light text is added to it instead, which
        // brightens what lies beneath.
        if (dark) { Text(ctx, layout, at, Black(opacity)); return; }
        var blend = ctx.PrimitiveBlend;
        // Additive blending lifts the backdrop rather than covering it; the previous mode is
        // restored after so later draws are unaffected.
        ctx.PrimitiveBlend = Vortice.Direct2D1.PrimitiveBlend.Add;
        Text(ctx, layout, at, White(opacity));
        ctx.PrimitiveBlend = blend;
    }

    void GlassLine(ID2D1DeviceContext ctx, string text, float size, Weight weight, FontDesign design,
        float width, float baseline, float rim, double fill)
    {
        using var layout = Layout(text, size, weight, design);
        var at = new Vector2((width - Width(layout)) / 2, baseline - Baseline(layout));
        Glass(ctx, (c, shift, colour) => Text(c, layout, at + shift, colour), rim, fill);
    }

    /// <summary>A glyph draw as glass: the fill once at rest, then two edges, each a
    /// copy cut away by a shifted copy of itself.</summary>
    void Glass(ID2D1DeviceContext ctx, Action<ID2D1DeviceContext, Vector2, Color4> draw, float rim, double fill)
    {
        // The fill draws once in place; each edge then adds only the sliver its shifted copy
        // leaves uncut.
        draw(ctx, Vector2.Zero, White(fill));
        // The lower-right edge is strong and the upper-left faint; the shifts mirror each other so
        // the two edges sit on opposite sides.
        Edge(ctx, draw, new(rim * 0.4f, rim), 0.9);
        Edge(ctx, draw, new(-rim * 0.4f, -rim), 0.3);
    }

    void Edge(ID2D1DeviceContext ctx, Action<ID2D1DeviceContext, Vector2, Color4> draw, Vector2 shift, double opacity)
    {
        using var keep = Record(c => draw(c, Vector2.Zero, White(opacity)));
        using var edge = Record(c => draw(c, shift, White(1)));
        // DestinationOut keeps the unshifted copy only where the shifted one is absent, leaving a
        // thin edge along one side of each stroke.
        using var under = new Composite(ctx) { Mode = CompositeMode.DestinationOut };
        under.SetInput(0, keep, true);
        under.SetInput(1, edge, true);
        ctx.DrawImage(under.Output, Vector2.Zero);
    }

    /// <summary>A lettering montage in the weekday face's letters: each text centred in its share (From to To) of the
    /// row that runs from 'origin' across 'rect', all at the one cap height that lets every text fit its share; over
    /// the flat backdrop when asked, in black when tinted, else in the face's white.</summary>
    public void Paint(ID2D1DeviceContext ctx, RectangleF rect, float scale, bool tint, bool backdrop,
        Needle.App.Desktop.MontageText[] letters, Vector2 origin)
    {
        if (backdrop) DrawBackdrop(ctx, null, rect.Width * scale, rect.Height * scale, 0);
        float run = (rect.Width - 2 * (origin.X - rect.X)) * scale;
        float cap = letters.Min(l => (float)((l.To - l.From) * run / Needle.App.Desktop.ClockPieces.Letters.Width(l.Text, Needle.App.Desktop.ClockPieces.OtherWidth)));
        using var brush = ctx.CreateSolidColorBrush(tint ? Black(0.8) : White(0.8));
        foreach (var l in letters)
        {
            float width = (float)(Needle.App.Desktop.ClockPieces.Letters.Width(l.Text, Needle.App.Desktop.ClockPieces.OtherWidth) * cap);
            float left = origin.X * scale + (float)((l.From + l.To) / 2 * run) - width / 2;
            using var shape = Needle.App.Desktop.ClockPieces.Shape(ctx.Factory, l.Text, new Vector2(left, origin.Y * scale - cap / 2), cap);
            ctx.FillGeometry(shape, brush);
        }
    }

    /// <summary>The weekday clock: the day's name as one centred geometry, with the
    /// date and the time small beneath it.</summary>
    void WeekdayFace(ID2D1DeviceContext ctx, float width, DateTime now, bool glass, bool dark, float yOffset, double clockSize)
    {
        var place = Needle.Lock.LockFace.Weekday(width, clockSize);
        string day = Needle.Desktop.ClockText.Day(now);
        float cap = (float)place.Cap;
        // The shape's left edge is set so its letter width, in cap-height units, is centred across
        // 'width'; its top sits one cap above the day baseline.
        using var shape = Needle.App.Desktop.ClockPieces.Shape(ctx.Factory, day, new System.Numerics.Vector2(
            (width - (float)(Needle.App.Desktop.ClockPieces.Letters.Width(day, Needle.App.Desktop.ClockPieces.OtherWidth) * cap)) / 2,
            (float)place.DayBaseline + yOffset - cap), cap);
        using var dateLine = SmallLine(Needle.Desktop.ClockText.Date(now), place.DateCap, Weight.Semibold, 0.08);
        using var timeLine = SmallLine(Needle.Desktop.ClockText.TimeLine(now, System.Globalization.CultureInfo.CurrentCulture), place.TimeCap, Weight.Medium, 0.12);

        var dateAt = new Vector2((width - Width(dateLine)) / 2, (float)place.DateBaseline + yOffset - Baseline(dateLine));
        var timeAt = new Vector2((width - Width(timeLine)) / 2, (float)place.TimeBaseline + yOffset - Baseline(timeLine));

        void Day(ID2D1DeviceContext c, Vector2 shift, Color4 colour)
        {
            var (brush, world) = (c.CreateSolidColorBrush(colour), c.Transform);
            // The shift is applied before the existing transform, so it moves the shape in its own
            // space and the caller's transform is put back after.
            c.Transform = Matrix3x2.CreateTranslation(shift) * world;
            c.FillGeometry(shape, brush);
            c.Transform = world;
            brush.Dispose();
        }

        void Words(ID2D1DeviceContext c, Vector2 shift, Color4 colour)
        {
            Text(c, dateLine, dateAt + shift, colour);
            Text(c, timeLine, timeAt + shift, colour);
        }

        if (glass && !dark)
        {
            Glass(ctx, Day, cap * 0.02f, 0.16);
            // Scales the words' rim with the date's cap height; the constant is kept as it stands.
            Glass(ctx, Words, (float)(0.9 * place.DateCap / 20.294), 0.32);
        }
        else if (dark) { Day(ctx, Vector2.Zero, Black(0.8)); Words(ctx, Vector2.Zero, Black(0.7)); }
        else
        {
            var blend = ctx.PrimitiveBlend;
            ctx.PrimitiveBlend = Vortice.Direct2D1.PrimitiveBlend.Add;
            Day(ctx, Vector2.Zero, White(0.8));
            Words(ctx, Vector2.Zero, White(0.7));
            ctx.PrimitiveBlend = blend;
        }
    }

    /// <summary>A small line laid out by the clock pieces at cap height 'cap',
    /// tracked by 'spacing'.</summary>
    IDWriteTextLayout SmallLine(string text, double cap, Weight weight, double spacing)
    {
        // The layout is sized by cap over 0.7, taking cap height as 0.7 of the font size.
        return Needle.App.Desktop.ClockPieces.TextLayout(this, text, (float)(cap / 0.7), weight, spacing);
    }

    /// <summary>A rounded rectangle geometry from the device's factory; the caller
    /// disposes it.</summary>
    public ID2D1RoundedRectangleGeometry Rounded(RectangleF r, float radius) =>
        G.D2D.Factory.CreateRoundedRectangleGeometry(new RoundedRectangle { Rect = (RawRectF)r, RadiusX = radius, RadiusY = radius });

    /// <summary>
    /// A rectangle narrower than twice 'by' gives a negative width.
    /// </summary>
    public static RectangleF Inset(RectangleF r, float by) => new(r.X + by, r.Y + by, r.Width - 2 * by, r.Height - 2 * by);

    /// <summary>Draws 'draw' through a gaussian blur of half 'radius'.</summary>
    public void Blurred(ID2D1DeviceContext ctx, double radius, Action<ID2D1DeviceContext> draw)
    {
        using var input = Record(draw);
        // Soft borders let the blur fade out past the drawing's edges rather than clamp to them.
        using var blur = new GaussianBlur(ctx) { StandardDeviation = (float)(radius / 2), BorderMode = BorderMode.Soft };
        blur.SetInput(0, input, true);
        ctx.DrawImage(blur.Output, Vector2.Zero);
    }

    /// <summary>A blurred black shade of 'draw' offset down by 'y', with the draw
    /// itself over it unless 'andDrawing' is false.</summary>
    public void Shadow(ID2D1DeviceContext ctx, double radius, float y, double opacity, Action<ID2D1DeviceContext> draw, bool andDrawing = true)
    {
        using var input = Record(draw);
        // The shade is drawn offset by 'y' and the recorded input over it unshifted, so the shadow
        // lies beneath.
        using var shade = new Shadow(ctx) { BlurStandardDeviation = (float)(radius / 2), Color = new(0, 0, 0, (float)opacity) };
        shade.SetInput(0, input, true);
        ctx.DrawImage(shade.Output, new Vector2(0, y));
        if (andDrawing) ctx.DrawImage(input, Vector2.Zero);
    }

    /// <summary>An angular white gradient: 360 one-degree sectors of radius 'outer'
    /// round 'c' from 'startDegrees', each at the opacity the stops give its place
    /// round the circle.</summary>
    public static void Angular(ID2D1DeviceContext ctx, Vector2 c, float outer, double startDegrees,
        (double FromPie, double Opacity)[] stops)
    {
        Vector2 P(double a) => new(c.X + outer * (float)Math.Cos(a), c.Y + outer * (float)Math.Sin(a));
        var factory = ctx.Factory;
        for (int i = 0; i < 360; i++)
        {
            // Each sector is sampled at its middle as a fraction of the full turn, 0 to 1, to
            // match the stops' FromPie.
            double a = (i + 0.5) / 360;
            double opacity = 0;
            // Stops must be in rising FromPie order. Where two segments share a boundary, the
            // later one wins; outside every stop the opacity stays zero.
            for (int s = 0; s < stops.Length - 1; s++)      // linear between them
                if (a >= stops[s].FromPie && a <= stops[s + 1].FromPie)
                    opacity = stops[s].Opacity + (stops[s + 1].Opacity - stops[s].Opacity) * (a - stops[s].FromPie) / Math.Max(1e-9, stops[s + 1].FromPie - stops[s].FromPie);
            // Sectors too faint to see are skipped, saving a geometry and a brush each.
            if (opacity <= 0.001) continue;
            // Each sector spans 1.05 degrees rather than one, overlapping its neighbour so no
            // seams show between sectors.
            double b1 = (startDegrees + i) * Math.PI / 180, b2 = (startDegrees + i + 1.05) * Math.PI / 180;
            using var seg = factory.CreatePathGeometry();
            using (var sink = seg.Open())
            {
                sink.BeginFigure(c, FigureBegin.Filled);
                sink.AddLine(P(b1));
                sink.AddLine(P(b2));
                sink.EndFigure(FigureEnd.Closed);
                sink.Close();
            }
            using var fill = ctx.CreateSolidColorBrush(White(opacity));
            ctx.FillGeometry(seg, fill);
        }
    }

    /// <summary>A linear gradient from 'from' to 'to' in unit coordinates, stretched
    /// over 'r'.</summary>
    public static ID2D1LinearGradientBrush UnitGradient(ID2D1DeviceContext ctx, RectangleF r, Vector2 from, Vector2 to,
        params (float At, Color4 Colour)[] stops)
    {
        using var ramp = ctx.CreateGradientStopCollection(stops.Select(s => new GradientStop(s.At, s.Colour)).ToArray());
        var brush = ctx.CreateLinearGradientBrush(new LinearGradientBrushProperties(from, to), ramp);
        brush.Transform = Matrix3x2.CreateScale(r.Width, r.Height) * Matrix3x2.CreateTranslation(r.X, r.Y);
        return brush;
    }

    /// <summary>A glass card over 'r': a fill tinted by 'style', a lit diagonal
    /// gradient, a blurred inner glow, a soft lower shade on all but dark cards, a
    /// fine ring and a blurred angular highlight along the rim, dimmer on dark cards.</summary>
    public void CardGlass(ID2D1DeviceContext ctx, RectangleF r, float corner, float u, string style)
    {
        using var shape = Rounded(r, corner);

        void Fill(Color4 c) { using var brush = ctx.CreateSolidColorBrush(c); ctx.FillGeometry(shape, brush); }
        // Each style fills twice; frosted adds up white, dark adds up black, and the liquid
        // default lays a faint white then a faint black.
        if (style == "frosted") { Fill(White(0.1)); Fill(White(0.08)); }
        else if (style == "dark") { Fill(Black(0.3)); Fill(Black(0.32)); }
        else { Fill(White(0.015)); Fill(Black(0.03)); }

        bool tinted = style == "frosted" || style == "dark";
        bool liquid = !tinted;
        bool dark = style == "dark";
        using (var tint = UnitGradient(ctx, r, Vector2.Zero, Vector2.One,
            (0f, White(dark ? 0.05 : 0.09)), (0.3f, White(0.02)), (0.5f, White(0))))
            ctx.FillGeometry(shape, tint);

        // The inner glow is blurred and clipped to the card, so only its inward side shows as a
        // soft lift inside the rim.
        ClipTo(ctx, shape, () => Blurred(ctx, 3 * u, c =>
        {
            using var lift = c.CreateSolidColorBrush(White(liquid ? 0.06 : 0.07));
            c.DrawRoundedRectangle(new() { Rect = (RawRectF)Inset(r, 2 * u), RadiusX = corner - 2 * u, RadiusY = corner - 2 * u }, lift, 4 * u);
        }));
        // A shade that darkens only toward the bottom edge: the gradient is clear down to the
        // middle.
        if (!dark) ClipTo(ctx, shape, () => Blurred(ctx, 1.2 * u, c =>
        {
            using var stroke = UnitGradient(c, r, Vector2.Zero, new(0, 1), (0f, Black(0)), (0.5f, Black(0)), (1f, Black(0.12)));
            c.DrawRoundedRectangle(new() { Rect = (RawRectF)Inset(r, 1.25f * u), RadiusX = corner - 1.25f * u, RadiusY = corner - 1.25f * u }, stroke, 2.5f * u);
        }));

        // The fine ring on the rim.
        float thin = MathF.Max(0.5f, 0.6f * u);
        using (var thinRing = UnitGradient(ctx, r, new(0, 0), new(0, 1),
            (0f, White(0.6)), (0.45f, White(0.18)), (1f, White(0.3))))
            ctx.DrawRoundedRectangle(new() { Rect = (RawRectF)Inset(r, thin / 2), RadiusX = corner - thin / 2, RadiusY = corner - thin / 2 }, thinRing, thin);

        // The angular highlight, masked to a band just inside the rim.
        float d = MathF.Max(0.8f, 1.1f * u);
        var centre = new Vector2(r.X + r.Width / 2, r.Y + r.Height / 2);
        float reach = MathF.Max(r.Width, r.Height);
        using var band = G.D2D.Factory.CreatePathGeometry();
        using (var sink = band.Open())
        {
            using var outer = Rounded(r, corner);
            using var inner = Rounded(Inset(r, d), corner - d);
            outer.CombineWithGeometry(inner, CombineMode.Exclude, null, 0.05f, sink);
            sink.Close();
        }
        using var glow = Record(c =>
            ClipTo(c, band, () => Angular(c, centre, reach, 0, new (double FromPie, double Opacity)[]
            {
                (0, 0),
                (0.1, 0.5), (0.22, 0), (0.5, 0),
                (0.62, 0.85), (0.72, 0.35), (0.82, 0),
                (1, 0),
            })));
        // A slight blur smooths the step between one-degree sectors.
        using var average = new GaussianBlur(ctx) { StandardDeviation = 0.2f * u, BorderMode = BorderMode.Soft };
        average.SetInput(0, glow, true);
        using var strength = new Opacity(ctx) { Value = dark ? 0.6f : 1f };   // dimmer in dark mode only
        strength.SetInputEffect(0, average);
        ctx.DrawImage(strength.Output, Vector2.Zero);
    }

    /// <summary>Draws into a transparent bitmap of 'pw' by 'ph' pixels and reads it
    /// back as premultiplied BGRA rows.</summary>
    public byte[] Snapshot(int pw, int ph, Action<ID2D1DeviceContext> draw)
    {
        var format = new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied);
        using var target = recorder.CreateBitmap(new SizeI(pw, ph), IntPtr.Zero, 0, new BitmapProperties1(format, 96, 96, BitmapOptions.Target));
        recorder.Target = target;
        recorder.BeginDraw();
        recorder.Transform = Matrix3x2.Identity;
        // Cleared to transparent, so untouched pixels read back as zero.
        recorder.Clear(Black(0));
        draw(recorder);
        recorder.EndDraw();
        recorder.Target = null;

        // The GPU target cannot be mapped; a CPU-readable copy is made and read instead.
        using var staging = recorder.CreateBitmap(new SizeI(pw, ph), IntPtr.Zero, 0, new BitmapProperties1(format, 96, 96, BitmapOptions.CpuRead | BitmapOptions.CannotDraw));
        staging.CopyFromBitmap(target);
        var mapped = staging.Map(MapOptions.Read);
        try
        {
            // Rows are packed at exactly pw times 4 bytes, so the output carries no row padding.
            var pixels = new byte[pw * ph * 4];
            for (int y = 0; y < ph; y++)
                Marshal.Copy(mapped.Bits + y * (int)mapped.Pitch, pixels, y * pw * 4, pw * 4);
            return pixels;
        }
        finally { staging.Unmap(); }
    }

    /// <summary>Runs 'draw' inside a layer masked to 'shape'.</summary>
    public static void ClipTo(ID2D1DeviceContext ctx, ID2D1Geometry shape, Action draw)
    {
        ctx.PushLayer(new LayerParameters1
        {
            ContentBounds = (RawRectF)new RectangleF(-100000, -100000, 200000, 200000),
            GeometricMask = shape,
            MaskAntialiasMode = AntialiasMode.PerPrimitive,
            MaskTransform = Matrix3x2.Identity,
            Opacity = 1,
        }, null);
        draw();
        ctx.PopLayer();
    }

    public void Dispose() => recorder.Dispose();
}
