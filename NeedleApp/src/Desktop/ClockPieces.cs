using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using Needle.Desktop;
using Needle.Platform;
using Needle.Rendering;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using LP = Needle.App.Lock.LockPainter;

namespace Needle.App.Desktop;

// The clock's pieces, as paintable things laid against the wallpaper.
//
// The day lies in its own font, drawn from the outlines that font holds, and any
// letter it has no outline for is set in the frame's own family. The date and the
// time stay in the frame's own family.
//
// Each piece holds its own colour and its outline, both worked out against the
// wallpaper it will sit on, and Paint does no more than draw what it was given.

static class ClockPieces
{
    // The one family the date and the time are set in.
    public const string Family = "Quicksand";

    // The cap height of Quicksand as a fraction of its size: a line asked for at a
    // given cap is set at the cap divided by this.
    public const double QuicksandCap = 0.7;

    public const Weight DateWeight = Weight.Semibold;
    public const Weight TimeWeight = Weight.Medium;

    // How far apart to set the letters of the two lines under the day.
    public const double DateSpacing = 0.08;
    public const double TimeSpacing = 0.12;

    // The two halos the glow underneath the ink stands on, as fractions of the cap
    // of what is under it: a diffuse one and a close one, barely more than extra weight.
    public const double GlowWide = 0.25;
    public const double GlowClose = 0.06;

    // A letter the day's font gives no width for is set at this width.
    internal static double OtherWidth(char c) => 0.86;

    // The day is drawn in this font.
    internal static ClockFace Letters => ClockFace.Mond;

    // What to lay out and draw, for one frame of the clock, in the painter's own
    // device-independent units, with the colour of every piece worked out.
    public static ClockFrame For(ClockState s, LP p)
    {
        ClockLook look = s.Look;
        double cap = ClockLayout.DayCap(s.Height, look.Size);
        string day = ClockText.Day(s.Now);
        string date = ClockText.Date(s.Now);
        string time = ClockText.TimeLine(s.Now, s.Region);

        // A gap comes back null when its line is hidden, and that line is then left out of the
        // pieces.
        var (dateGap, timeGap, lineGap) = ClockLayout.Stack(look.Date, look.Time);

        // How wide each line is, set in the font it will be drawn in, and how wide
        // the column has to be for the widest of them: the word the day's own
        // metrics make it, the other two the frame's.
        double dayWidth = Letters.Width(day, OtherWidth) * cap;
        // The date is set at 0.32 of the day's cap and the time at 0.26. A hidden line counts as
        // width 0, so the column is set by the lines that are shown.
        double dateWidth = look.Date ? LineWidth(p, date, 0.32 * cap, DateWeight, DateSpacing) : 0;
        double timeWidth = look.Time ? LineWidth(p, time, 0.26 * cap, TimeWeight, TimeSpacing) : 0;
        double column = Math.Max(dayWidth, Math.Max(dateWidth, timeWidth));

        double height = lineGap * cap;
        var (x, y, scale) = ClockLayout.Place(s.Width, s.Height, s.Work, s.Place, column, height);
        // The centre of the column.
        double cx = x + column * scale / 2;

        // What the ink is drawn over: the wallpaper under the column, when the ink
        // is to blend with it.
        WallpaperSample? wallpaper = look.Ink == ClockInk.Wallpaper ? s.Wallpaper : null;
        // The column's corners are passed as fractions of the screen. An x of 960 on a width of
        // 1920 gives 0.5.
        Rgb? under = wallpaper is null ? null : WallpaperInk.Pick(
            wallpaper,
            x / s.Width,
            y / s.Height,
            (x + column * scale) / s.Width,
            (y + height * scale) / s.Height);
        Rgb ink = ClockInks.Of(look,
            s.Art is { } art ? new Rgb(art.Average.R / 255.0, art.Average.G / 255.0, art.Average.B / 255.0) : null,
            under);
        // The ink is always opaque here. Any fading is done by the layer in Lit.
        var colour = new Color4((float)ink.R, (float)ink.G, (float)ink.B, 1);

        // What, besides its text and size, the look of a piece depends on.
        string style = $"{ClockInks.Hex(ink)}|{look.Glow}|{look.Opacity:0.##}";

        var pieces = new List<ClockPiece> { Day(p, day, cx, y, cap * scale, colour, look, style) };

        if (dateGap is { } dy)
            pieces.Add(Line(p, "date", date, cx, y + dy * cap * scale, 0.32 * cap * scale,
                DateWeight, DateSpacing, colour, look, style));
        if (timeGap is { } ty)
            pieces.Add(Line(p, "time", time, cx, y + ty * cap * scale, 0.26 * cap * scale,
                TimeWeight, TimeSpacing, colour, look, style));

        // The frame's bounds and cap are in scaled units, matching where the pieces were placed.
        return new ClockFrame(pieces, x, y, x + column * scale, y + height * scale, cap * scale);
    }

    // How far out of the cap everything drawn for it reaches, so each piece's own
    // drawing is made in its own space with room for the glow that stands behind it.
    static double Reach(double cap, bool glow) => glow ? 0.75 * cap + 2 : 2;

    // One word of the day: laid in the day's own font, drawn in the ink given it,
    // with the glow underneath.
    static ClockPiece Day(LP p, string word, double cx, double top, double cap, Color4 ink, ClockLook look, string style)
    {
        double width = Letters.Width(word, OtherWidth) * cap;
        double pad = Reach(cap, look.Glow);
        Vector2 at = new((float)pad, (float)pad);

        return new ClockPiece("day", cx - width / 2 - pad, top - pad, width + 2 * pad, cap + 2 * pad,
            $"day|{word}|{cap:0.##}|{style}",
            ctx => Lit(ctx, p, look, (float)cap, new RectangleF(0, 0, (float)(width + 2 * pad), (float)(cap + 2 * pad)), ink,
                (c, colour) => Word(c, p, word, at, (float)cap, colour)));
    }

    // The day as drawn: the letters the font has outlines for filled in one pass,
    // the rest set in the frame's own family, each from the origin the font gives it.
    public static void Word(ID2D1DeviceContext ctx, LP p, string word, Vector2 at, float cap, Color4 colour)
    {
        using var brush = ctx.CreateSolidColorBrush(colour);

        using (var path = Shape(ctx.Factory, word, at, cap))
            ctx.FillGeometry(path, brush);

        // Letters with no outline are drawn in a second pass, after the filled geometry, at the
        // same offsets Lay gives the outlined ones.
        foreach (var (letter, glyph, x, width) in Letters.Lay(word, OtherWidth))
            if (glyph is null)
                Other(ctx, p, letter, at + new Vector2((float)(x * cap), 0), (float)(width * cap), cap, colour);
    }

    // The outlines of every letter the font has, closed and on the baseline given,
    // made into one geometry to be filled in one pass.
    public static ID2D1PathGeometry Shape(ID2D1Factory factory, string word, Vector2 at, float cap)
    {
        var path = factory.CreatePathGeometry();
        using (var body = path.Open())
        {
            // Winding makes overlapping contours, and letters that touch, fill together instead of
            // cancelling each other into holes.
            body.SetFillMode(FillMode.Winding);

            foreach (var (_, glyph, x, _) in Letters.Lay(word, OtherWidth))
            {
                if (glyph is null) continue; // set in the frame's own family, nothing to draw it from

                Vector2 origin = at + new Vector2((float)(x * cap), 0);

                foreach (var figure in glyph.Outline)
                {
                    body.BeginFigure(origin + new Vector2((float)figure[0].X, (float)figure[0].Y) * cap, FigureBegin.Filled);
                    // The first point opens the figure, so only the rest are added. Closing the
                    // figure joins the last point back to the first.
                    var points = new Vector2[figure.Length - 1];
                    for (int i = 1; i < figure.Length; i++)
                        points[i - 1] = origin + new Vector2((float)figure[i].X, (float)figure[i].Y) * cap;
                    body.AddLines(points);
                    body.EndFigure(FigureEnd.Closed);
                }
            }

            body.Close();
        }
        return path;
    }

    // A letter the day's font has no outline for: set in the painter's own family,
    // centred in the width the font gives it and sat on the same baseline.
    static void Other(ID2D1DeviceContext ctx, LP p, char letter, Vector2 origin, float width, float cap, Color4 colour)
    {
        // The size is the cap divided by QuicksandCap, so a cap of 70 sets the letter at 100.
        using var layout = TextLayout(p, letter.ToString(), (float)(cap / QuicksandCap), Weight.Medium, 0);
        float drop = LP.Baseline(layout);
        p.Text(ctx, layout, origin + new Vector2((width - LP.Width(layout)) / 2, cap - drop), colour);
    }

    // A line in the frame's own family, on one line, its letters spaced apart by
    // the given fraction of its size.
    internal static IDWriteTextLayout TextLayout(LP p, string text, float size, Weight weight, double spacing)
    {
        using var format = p.Fonts.Format(Family, size, weight);
        format.WordWrapping = WordWrapping.NoWrap;
        // The wide layout box keeps the line from meeting any edge. Height is three times the
        // size, enough for ascent and descent.
        var layout = p.Fonts.Layout(text, format, 8000f, size * 3);

        // Spacing is applied to every letter but the last, so no trailing gap widens the line and
        // throws its centring off. A single letter needs none and is skipped.
        if (spacing > 0 && text.Length > 1)
            using (var spaced = layout.QueryInterfaceOrNull<IDWriteTextLayout1>())
                spaced?.SetCharacterSpacing(0, (float)(spacing * size), 0, new TextRange(0, (uint)(text.Length - 1)));

        return layout;
    }

    static double LineWidth(LP p, string text, double cap, Weight weight, double spacing)
    {
        using var layout = TextLayout(p, text, (float)(cap / QuicksandCap), weight, spacing);
        return LP.Width(layout);
    }

    // A line centred over the column, on a canvas sized to it, in the colour it is
    // to be drawn in and with the halo under the ink.
    static ClockPiece Line(LP p, string name, string text, double cx, double capTop, double cap,
        Weight weight, double spacing, Color4 ink, ClockLook look, string style)
    {
        float size = (float)(cap / QuicksandCap);
        using var layout = TextLayout(p, text, size, weight, spacing);
        float width = LP.Width(layout), height = LP.Height(layout);
        float drop = LP.Baseline(layout);
        double pad = Reach(cap, look.Glow);
        // The layout is placed so that its baseline lands a cap below capTop. The piece's own
        // origin then sits a pad above and left of that.
        double baseline = capTop + cap - drop;
        Vector2 at = new((float)pad, (float)pad);

        return new ClockPiece(name, cx - width / 2f - pad, baseline - pad, width + 2 * pad, height + 2 * pad,
            $"{name}|{text}|{size:0.##}|{style}",
            ctx =>
            {
                // The layout is built again at paint time because the one used for measuring is
                // disposed when Line returns.
                using var drawn = TextLayout(p, text, size, weight, spacing);
                Lit(ctx, p, look, (float)cap, new RectangleF(0, 0, (float)(width + 2 * pad), (float)(height + 2 * pad)),
                    ink, (c, colour) => { if (drawn is not null) p.Text(c, drawn, at, colour); });
            });
    }

    // Whatever is asked of it in the ink it is to be given, with the halo for that
    // ink stacked behind it, and faded as a whole when the look is not opaque.
    static void Lit(ID2D1DeviceContext ctx, LP p, ClockLook look, float cap, RectangleF bounds, Color4 ink, Action<ID2D1DeviceContext, Color4> draw)
    {
        bool faint = look.Opacity < 1;
        // The layer is pushed only when the look is not opaque. It fades glow and ink as one, so
        // the ink does not show the halo through itself.
        if (faint)
            ctx.PushLayer(new LayerParameters1
            {
                ContentBounds = bounds,
                Opacity = (float)look.Opacity,
                MaskTransform = Matrix3x2.Identity,
                MaskAntialiasMode = AntialiasMode.PerPrimitive,
            }, null);

        if (look.Glow)
        {
            // The halos are painted before the ink so the ink sits on top. The wide halo blurs by
            // twice GlowWide of the cap, so a cap of 100 gives 50 at alpha 0.7. The close halo
            // blurs by 12 at alpha 0.6.
            p.Blurred(ctx, 2 * GlowWide * cap, c => draw(c, new Color4(ink.R, ink.G, ink.B, 0.7f)));
            p.Blurred(ctx, 2 * GlowClose * cap, c => draw(c, new Color4(ink.R, ink.G, ink.B, 0.6f)));
        }

        draw(ctx, ink);

        if (faint) ctx.PopLayer();
    }

    // A frame drawn in its place: each piece's drawing at the origin it was laid at,
    // on top of whatever transform is already set.
    public static void Still(ID2D1DeviceContext ctx, IEnumerable<ClockPiece> pieces)
    {
        // Each piece's translation is applied inside the transform already set, and that transform
        // is put back afterwards. Without this, later drawing would inherit the last piece's
        // offset.
        Matrix3x2 settled = ctx.Transform;
        foreach (var piece in pieces)
        {
            ctx.Transform = Matrix3x2.CreateTranslation((float)piece.X, (float)piece.Y) * settled;
            piece.Paint(ctx);
        }
        ctx.Transform = settled;
    }
}
