using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Numerics;
using Needle.Keys;
using Needle.Rendering.Desktop;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using RectangleF = System.Drawing.RectangleF;

namespace Needle.Rendering.M9;

/// <summary>
/// The buddy's own look: a keycap with a face, its halo, speed lines and extras, standing above
/// the pill of numbers.
///
/// <para><b>Coordinates.</b> The whole picture fills a box of <see cref="Size"/> with the cap
/// centred at <see cref="Centre"/>. The context's transform is saved and restored around drawing,
/// so the caller places the buddy by setting its own transform.</para>
/// </summary>
[SuppressMessage("Roslynator", "RCS1110:Declare type inside namespace", Justification = "File-scoped namespace is used in this codebase")]
[SuppressMessage("Roslynator", "RCS1155:Use StringComparison when comparing strings", Justification = "font design word comparisons")]
[SuppressMessage("Roslynator", "RCS1238:Avoid nested ?: operators", Justification = "painter")]
public static class BuddyPainter
{
    private const double Sigma = 2;
    private const Weight NumberWeight = Weight.Bold;
    private const Weight WordWeight = Weight.Heavy;

    /// <summary>The whole picture's box (112 × 118) and the cap's centre inside it — for placing
    /// it in the layout, anywhere it is drawn.</summary>
    public static readonly Vector2 Size = new(112, 118), Centre = new(56, 49);

    /// <summary>Which parts to draw, so a caller can draw them apart.</summary>
    [Flags]
    public enum Layers
    {
        Halo = 1 << 0, Lines = 1 << 1, Cap = 1 << 2, Extras = 1 << 3, Label = 1 << 4,
        All = Halo | Lines | Cap | Extras | Label,
    }

    /// <summary>The motion a frame carries into the painter: a dip of the top face, a jump and
    /// a blink.</summary>
    public readonly record struct Frame(bool Dip = false, float Jump = 0, bool Blink = false);

    public static void Draw(
        ID2D1DeviceContext ctx, Sketch s, TypingSpeedModel m, double t,
        Frame frame = default, Layers layers = Layers.All, bool label = true)
    {
        KeycapColor c = m.Color;
        BuddyMood mood = m.Mood;
        // Only solved and flying count as lit; that gates the halo, the top-face glow and the
        // face's coloured shadow.
        bool lit = mood is BuddyMood.Celebrating or BuddyMood.Record;

        // A lifted buddy is scaled up a touch about its middle (lower when the label is shown);
        // then the whole picture rises by the frame's jump.
        Matrix3x2 entry = ctx.Transform, s0;
        if (m.Lifted)
        {
            // Scale pivot is (56, 60) with the label shown and the cap centre (56, 49) without, so
            // the cap grows in place when alone and cap and pill grow together otherwise.
            ctx.Transform = Matrix3x2.CreateScale(1.08f, new Vector2(56, label ? 60 : 49)) * entry;
        }

        // Captured after the optional lift so the label below is drawn with the lift but without
        // the jump; restored just before the label.
        s0 = ctx.Transform;

        // The jump is in picture units and negative y is up, so a positive Jump raises halo,
        // lines, cap and extras together.
        ctx.Transform = Matrix3x2.CreateTranslation(0, -frame.Jump) * s0;

        Vector2 g = Centre;

        if (lit && layers.HasFlag(Layers.Halo))
        {
            // Flying pulses between 0.34 and 0.90 opacity, about 0.64 times a second (sin of 4t);
            // solved holds a steady 0.8.
            float opacity = mood == BuddyMood.Record ? (float)(0.62 + 0.28 * Math.Sin(t * 4)) : 0.8f;
            RectangleF halo = Sketch.R(g.X - 27, g.Y - 27, 54, 54);
            Desktop.Draw.Blurred(ctx, 18, false, d => Sketch.FillRound(d, halo, 14, Sketch.Hex(c.Light, opacity)));
        }

        // Speed lines stream behind a flying or fast-moving buddy.
        if (mood is BuddyMood.Record or BuddyMood.Typing && layers.HasFlag(Layers.Lines))
        {
            // The lines start 35 left of the cap centre, just off its left side, and move further
            // left as they cycle.
            SpeedLines(ctx, g + new Vector2(-35, 0), Sketch.Hex(c.Light, 1f), t);
        }

        if (layers.HasFlag(Layers.Cap))
        {
            // Saved so the music sway touches only the cap and headphones; the extras below draw
            // unswayed.
            Matrix3x2 stand = ctx.Transform;

            // Music sways only the calm and sped-up moods, yet the headphones below show in every
            // mood but still.
            if (m is { Music: true, Mood: BuddyMood.Fast or BuddyMood.Resting })
            {
                // With music the keycap sways ~3° about its feet at 0.9Hz, lifting a little on
                // each swing.
                double phase = t * 2 * Math.PI * 0.9;
                // The pivot is 25 below the centre, the bottom of the 50-high side, so the cap
                // rocks on its feet. |sin| makes the rise peak at 1.2 on both swings and vanish
                // when upright.
                ctx.Transform = Matrix3x2.CreateRotation((float)(3 * Math.Sin(phase) * Math.PI / 180),
                    g + new Vector2(0, 25)) * Matrix3x2.CreateTranslation(0, (float)(-1.2 * Math.Abs(Math.Sin(phase)))) * stand;
            }

            Keycap(ctx, s, m, mood, lit, frame, g);

            // The headphones sit over the keycap whenever music plays, except while still.
            if (m.Music && mood != BuddyMood.Sleepy)
            {
                Headphones(ctx, c, g);
            }

            ctx.Transform = stand;
        }

        // The crown when solved, the zzz when still, and confetti after a new best.
        if (layers.HasFlag(Layers.Extras))
        {
            if (mood == BuddyMood.Celebrating)
            {
                Crown(ctx, s, g + new Vector2(-9, -31));
            }

            if (mood == BuddyMood.Sleepy)
            {
                Snooze(ctx, s, c, g + new Vector2(24, -24), t);
            }

            // Needs both a new best and a celebration time; age is t minus that time, and the
            // confetti itself ignores ages outside 0 to 1.3.
            if (m.NewBest && m.CelebratedAt is { } celebrated)
            {
                Confetti(ctx, s, c, g, t - celebrated);
            }
        }

        // Drops the jump but keeps the lift, so the pill scales with a lifted buddy but never
        // bounces.
        ctx.Transform = s0;

        if (label && layers.HasFlag(Layers.Label))
        {
            Label(ctx, s, m, c);
        }

        // Puts back the caller's own transform, so placement set outside is left exactly as it
        // came in.
        ctx.Transform = entry;
    }

    // The keycap ────────────────────────────────────────────────────────────

    // The side with its shadow, a gradient top face that dips on Frame.Dip, a glow when lit,
    // an edge highlight and the face.
    private static void Keycap(ID2D1DeviceContext ctx, Sketch s, TypingSpeedModel m,
        BuddyMood mood, bool lit, Frame frame, Vector2 centre)
    {
        // The side; a lifted cap casts a larger, darker and lower shadow.
        RectangleF side = Sketch.R(centre.X - 25, centre.Y - 25, 50, 50);
        // Shadow blur is twice this: 16 lifted, 6 resting.
        float y = m.Lifted ? 8 : 3;
        KeycapColor c = m.Color;

        Desktop.Draw.WithShadow(ctx, new Color4(0, 0, 0, m.Lifted ? 0.35f : 0.22f), y * 2, 0,
            m.Lifted ? 4 : 1.5f, d => Sketch.FillRound(d, side, 12, Sketch.Hex(c.Side, 1f)));
        Sketch.StrokeRound(ctx, side, 12, new Color4(0, 0, 0, 0.22f), 0.5f);

        // A dip lowers the top face by 1.6 (the -3.4 raise shrinks to -1.8), showing the key
        // pressed while the side stays put.
        float top = centre.Y - 18.5f + (frame.Dip ? -1.8f : -3.4f);
        var label = Sketch.R(centre.X - 19.5f, top, 39, 37);

        using (var gradient = ctx.CreateGradientStopCollection([
            new GradientStop(0f, Sketch.Hex(c.Shine, 1f)),
            new GradientStop(1f, Sketch.Hex(c.Top, 1f)),
        ]))
        using (var topFace = ctx.CreateLinearGradientBrush(
            new LinearGradientBrushProperties(new Vector2(0, label.Y), new Vector2(0, label.Bottom)), gradient))
        {
            // The 39 × 37 top sits inside the 50 × 50 side so the side shows as a rim round it.
            ctx.FillRoundedRectangle(new() { Rect = label, RadiusX = 9, RadiusY = 9 }, topFace);
        }

        // A lit cap's top glows faintly in its light colour.
        if (lit)
        {
            Sketch.FillRound(ctx, label, 9, Sketch.Hex(c.Light, 0.16f));
        }

        using (var gradient = ctx.CreateGradientStopCollection([
            new GradientStop(0f, new Color4(1, 1, 1, 0.32f)),
            new GradientStop(1f, new Color4(1, 1, 1, 0)),
        ]))
        using (var edge = ctx.CreateLinearGradientBrush(
            new LinearGradientBrushProperties(new Vector2(0, label.Y), new Vector2(0, label.Bottom)), gradient))
        {
            // Inset by 0.3 with the radius shrunk to match, so the 0.6 stroke falls wholly inside
            // the top face.
            ctx.DrawRoundedRectangle(
                new() { Rect = Sketch.R(label.X + 0.3f, label.Y + 0.3f, label.Width - 0.6f, label.Height - 0.6f), RadiusX = 8.7f, RadiusY = 8.7f },
                edge, 0.6f);
        }

        // The face looks down a touch while moving fast and follows the model's gaze when calm;
        // it is scaled to 115% into the middle of the top face.
        Vector2 look = mood switch
        {
            BuddyMood.Record or BuddyMood.Typing or BuddyMood.Fast => new(0, 1.1f),
            BuddyMood.Resting => new((float)m.Look.Item1, (float)m.Look.Item2),
            _ => Vector2.Zero,
        };
        Vector2 eye = new(centre.X, label.Y + label.Height / 2);

        var s0 = ctx.Transform;

        // Read right to left: the look offset is applied first, then scaled by 1.15 with
        // everything else, so a look of 1.1 moves the face about 1.27.
        ctx.Transform =
            Matrix3x2.CreateTranslation(look) * Matrix3x2.CreateScale(1.15f) *
            Matrix3x2.CreateTranslation(eye) * s0;

        if (lit)
        {
            // Dividing by 1.15 cancels the face's scale, so the glow spreads 5 on screen like the
            // unscaled drawings.
            Desktop.Draw.WithShadow(ctx, Sketch.Hex(c.Light, 0.9f), 5 / 1.15, 0, 0, d => Face(d, mood, Sketch.Hex(c.Legend, 1f), frame.Blink));
        }
        else
        {
            Face(ctx, mood, Sketch.Hex(c.Legend, 1f), frame.Blink);
        }

        ctx.Transform = s0;
    }

    /// <summary>The face drawn on the keycap's top, centred on (0, 0) with the eyes 6.5 either
    /// side; the caller scales and places it. With <paramref name="cheeks"/> the solved and
    /// sped-up moods blush; <paramref name="blink"/> flattens the capsule eyes.</summary>
    public static void Face(ID2D1DeviceContext ctx, BuddyMood mood, Color4 ink, bool blink, bool cheeks = true)
    {
        using var d = ctx.Factory.CreateStrokeStyle(new() { StartCap = CapStyle.Round, EndCap = CapStyle.Round, LineJoin = LineJoin.Round });
        using var brush = ctx.CreateSolidColorBrush(ink);

        // A faint salmon cheek under each eye on the happy moods.
        if (cheeks && mood is BuddyMood.Celebrating or BuddyMood.Fast)
        {
            using var blush = ctx.CreateSolidColorBrush(new(1, 0.42f, 0.5f, 0.38f));

            foreach (float x in new[] { -9.5f, 9.5f })
            {
                Vector2 at = new(x, 2.8f);
                ctx.FillEllipse(new(at, 2.2f, 1.2f), blush);
            }
        }

        foreach (var spot in new Vector2[] { new(-6.5f, -2.6f), new(6.5f, -2.6f) })
        {
            switch (mood)
            {
                // CALM: tall capsule eyes, flattened on a blink.
                case BuddyMood.Resting: Capsule(ctx, spot, 3.6f, blink ? 0.8f : 5.4f, brush); break;
                // SPED UP: the same capsules, shorter.
                case BuddyMood.Fast: Capsule(ctx, spot, 3.6f, blink ? 0.8f : 4.4f, brush); break;
                // MOMENTUM: small round dots.
                case BuddyMood.Typing: ctx.FillEllipse(new(spot, 1.9f, 1.9f), brush); break;
                // FLYING: stars with rounded points.
                case BuddyMood.Record: Star(ctx, spot, 3.75f, 1.75f, brush, 0.8f); break;
                // SOLVED: closed happy arches.
                case BuddyMood.Celebrating: Line(ctx, spot, d, brush, 1.5f, (-2.4f, 1.1f), (0, -1.3f), (2.4f, 1.1f)); break;
                // STILL: sleepy downward curves.
                case BuddyMood.Sleepy: Quad(ctx, spot, d, brush, 1.3f, (-2.4f, -0.4f), (0, 1.8f), (2.4f, -0.4f)); break;
                // RESUMING: wide round dots.
                case BuddyMood.Lifted: ctx.FillEllipse(new(spot, 2.4f, 2.4f), brush); break;
            }
        }

        // Momentum adds two slanted brows 4.8 above the eyes, tilted inward toward the middle.
        if (mood is BuddyMood.Typing)
        {
            Line(ctx, new(-6.5f, -7.4f), d, brush, 1.2f, (-2.2f, -0.8f), (2, 0.6f));
            Line(ctx, new(6.5f, -7.4f), d, brush, 1.2f, (-2, 0.6f), (2.2f, -0.8f));
        }

        // The mouth sits 5 below the face centre, 7.6 under the eye line at -2.6.
        Vector2 Mouth = new(0, 5);

        switch (mood)
        {
            // CALM: a closed smile.
            case BuddyMood.Resting:
                Quad(ctx, Mouth, d, brush, 1.3f, (-2.8f, -0.6f), (0, 2), (2.8f, -0.6f));
                break;

            case BuddyMood.Fast: OpenSmile(ctx, Mouth, 2.8f, 4.8f, brush); break;
            case BuddyMood.Typing: Quad(ctx, Mouth, d, brush, 1.4f, (-3.4f, 0), (0, 1.6f), (3.4f, 0)); break;

            case BuddyMood.Sleepy: ctx.DrawEllipse(new(Mouth, 1.3f, 1.3f), brush, 1.1f); break;
            case BuddyMood.Lifted: ctx.DrawEllipse(new(Mouth, 1.7f, 2), brush, 1.3f); break;

            // Solved and flying both get the wide open smile.
            case BuddyMood.Celebrating or BuddyMood.Record: OpenSmile(ctx, Mouth, 3.8f, 6.6f, brush); break;
        }
    }

    // Face geometry ─────────────────────────────────────────────────────────

    private static void Capsule(ID2D1DeviceContext ctx, Vector2 c, float w, float h, ID2D1Brush b)
    {
        ctx.FillRoundedRectangle(new()
        {
            Rect = Sketch.R(c.X - w / 2, c.Y - h / 2, w, h),
            RadiusX = Math.Min(w, h) / 2,
            RadiusY = Math.Min(w, h) / 2,
        }, b);
    }

    private static void Line(ID2D1DeviceContext ctx, Vector2 at, ID2D1StrokeStyle style, ID2D1Brush b, float width, params (float, float)[] pts)
    {
        using var path = ctx.Factory.CreatePathGeometry();
        using var sink = path.Open();
        // Needs at least one point, since pts[0] is read unguarded; with one point the figure is
        // empty and nothing shows.
        sink.BeginFigure(at + new Vector2(pts[0].Item1, pts[0].Item2), FigureBegin.Hollow);
        foreach ((float x, float y) in pts.Skip(1)) { sink.AddLine(at + new Vector2(x, y)); }

        sink.EndFigure(FigureEnd.Open);
        sink.Close();
        ctx.DrawGeometry(path, b, width, style);
    }

    private static void Quad(ID2D1DeviceContext ctx, Vector2 at, ID2D1StrokeStyle style, ID2D1Brush b, float width,
        (float x, float y) from, (float x, float y) control, (float x, float y) to)
    {
        using var path = ctx.Factory.CreatePathGeometry();
        using var sink = path.Open();
        sink.BeginFigure(at + new Vector2(from.x, from.y), FigureBegin.Hollow);
        sink.AddQuadraticBezier(new() { Point1 = at + new Vector2(control.x, control.y), Point2 = at + new Vector2(to.x, to.y) });
        sink.EndFigure(FigureEnd.Open);
        sink.Close();
        ctx.DrawGeometry(path, b, width, style);
    }

    // A filled open smile: a straight top edge 2w wide and a curve dipping toward d below it.
    private static void OpenSmile(ID2D1DeviceContext ctx, Vector2 at, float w, float d, ID2D1Brush b)
    {
        using var path = ctx.Factory.CreatePathGeometry();
        using var sink = path.Open();
        sink.BeginFigure(at + new Vector2(-w, -1), FigureBegin.Filled);
        sink.AddLine(at + new Vector2(w, -1));
        // The control point sits d below the top edge, so the quadratic's lowest point lies d/2
        // below it: 4.8 gives a depth of 2.4.
        sink.AddQuadraticBezier(new() { Point1 = at + new Vector2(0, -1 + d), Point2 = at + new Vector2(-w, -1) });
        sink.EndFigure(FigureEnd.Closed);
        sink.Close();
        ctx.FillGeometry(path, b);
    }

    // A 10-point star (outer/inner radii, first point straight up) for the flying eyes.
    private static void Star(ID2D1DeviceContext ctx, Vector2 c, float outer, float inner, ID2D1Brush b, float round = 0)
    {
        using var path = ctx.Factory.CreatePathGeometry();
        using var sink = path.Open();
        for (int i = 0; i < 10; i++)
        {
            float r = i % 2 == 0 ? outer : inner;
            // Ten vertices 36° apart give five outer points; starting at -90° puts the first
            // straight up in y-down space.
            float a = -MathF.PI / 2 + i * MathF.PI / 5;
            var p = c + new Vector2(r * MathF.Cos(a), r * MathF.Sin(a));
            if (i == 0) { sink.BeginFigure(p, FigureBegin.Filled); }
            else { sink.AddLine(p); }
        }

        sink.EndFigure(FigureEnd.Closed);
        sink.Close();
        ctx.FillGeometry(path, b);

        // A stroke in the same colour with round joins softens the points.
        if (round > 0)
        {
            using var style = ctx.Factory.CreateStrokeStyle(new() { LineJoin = LineJoin.Round });
            // Half the stroke widens the star, so round = 0.8 grows each point by 0.4.
            ctx.DrawGeometry(path, b, round, style);
        }
    }

    // Three slim lines streaming backwards behind the keycap in three lanes 7 apart, each with a
    // faint dark shadow under it, cycling 2.2 times a second and fading in and out as they go.
    private static void SpeedLines(ID2D1DeviceContext ctx, Vector2 at, Color4 color, double t)
    {
        for (int k = 0; k < 3; k++)
        {
            // The 0.37 offsets stagger the lines; u runs 0 to 1 each 1/2.2 s, and t's whole part
            // drops away.
            double u = (t * 2.2 + k * 0.37) % 1;
            float len = 7 + k % 2 * 3; // 7, 10, 7 — the middle line is the longest

            // sin(πu) is 0 at both ends of a cycle, so each line fades in and out and the wrap
            // from 1 to 0 never pops.
            float a = (float)Math.Sin(u * Math.PI);
            var head = at + new Vector2((float)(-u * 8), (k - 1) * 7); // behind (-x), lanes 7 apart

            // The shadow: a dark line 0.4 below, then the colour on top of it.
            Sketch.FillRound(ctx, Sketch.R(head.X - len / 2, head.Y - 0.9f + 0.4f, len, 1.8f), 0.9f, new(0, 0, 0, 0.18f * a));
            Sketch.FillRound(ctx, Sketch.R(head.X - len / 2, head.Y - 0.9f, len, 1.8f), 0.9f, new(color.R, color.G, color.B, a));
        }
    }

    // The headphones: a band arching over the keycap with a cup at each end, drawn over it as it
    // sways. A keycap with its own phones colour gets a light rim, otherwise the light colour
    // with a dark rim.
    private static void Headphones(ID2D1DeviceContext ctx, KeycapColor c, Vector2 centre)
    {
        Color4 tint = Sketch.Hex(c.Phones ?? c.Light, 1f), rim = c.Phones is null ? new(0, 0, 0, 0.25f) : new Color4(1, 1, 1, 0.3f);
        using var style = ctx.Factory.CreateStrokeStyle(new() { StartCap = CapStyle.Round, EndCap = CapStyle.Round });

        // The band: the rim stroke, then the tint inside it.
        using (var ring = ctx.CreateSolidColorBrush(rim))
        {
            // The rim is stroked 3.2 wide and the tint 2.2 on the same curve, leaving a 0.5 rim
            // each side. The ends (±26.5, -7) lie just past the 25-wide side's edges.
            Quad(ctx, centre, style, ring, 3.2f, (-26.5f, -7), (0, -53), (26.5f, -7));
        }

        using (var inner = ctx.CreateSolidColorBrush(tint))
        {
            Quad(ctx, centre, style, inner, 2.2f, (-26.5f, -7), (0, -53), (26.5f, -7));
        }

        // The cups sit on the band's ends, each with a gloss over its top half and a rim.
        foreach (float x in new float[] { -26.5f, 26.5f })
        {
            // Each 14-high cup is centred on the band end at y -7 and moved up 1.
            RectangleF cup = Sketch.R(centre.X + x - 3.25f, centre.Y - 1f - 7, 6.5f, 14);
            Sketch.FillRound(ctx, cup, 3.2f, tint);

            using var sweep = ctx.CreateGradientStopCollection([new GradientStop(0f, new(1, 1, 1, 0.22f)), new(0.5f, new(1, 1, 1, 0))]);
            using var gloss = ctx.CreateLinearGradientBrush(new(new(0, cup.Y), new(0, cup.Bottom)), sweep);
            ctx.FillRoundedRectangle(new() { Rect = cup, RadiusX = 3.2f, RadiusY = 3.2f }, gloss);
            Sketch.StrokeRound(ctx, cup, 3.2f, rim, 0.6f);
        }
    }

    // SOLVED's crown: three spikes on a base band, a yellow gradient over a dark shadow just
    // below it, leaned 14° left about its centre.
    private static void Crown(ID2D1DeviceContext ctx, Sketch s, Vector2 at)
    {
        Matrix3x2 m = ctx.Transform;

        // The rotation is about the crown's own centre, so it leans in place and not round the
        // canvas origin.
        ctx.Transform = Matrix3x2.CreateRotation(-14 * (float)Math.PI / 180, at) * m;

        using var shadow = ctx.CreateSolidColorBrush(new(0, 0, 0, 0.3f));
        CrownShape(ctx, at + new Vector2(0, 0.5f), 13, shadow);

        using var gradient = ctx.CreateGradientStopCollection(
        [
            new GradientStop(0f, new(1, 0.88f, 0.4f, 1)),
            new GradientStop(1f, new(0.98f, 0.66f, 0.16f, 1)),
        ]);
        using var fill = ctx.CreateLinearGradientBrush(
            new(at - new Vector2(0, 5.5f), at + new Vector2(0, 5.5f)), gradient);
        CrownShape(ctx, at, 13, fill);

        ctx.Transform = m;
    }

    // The crown's outline, base band and spike tips, scaled so that 13 is full size.
    private static void CrownShape(ID2D1DeviceContext ctx, Vector2 c, float size, ID2D1Brush b)
    {
        // Full size is 13 with k = 1; the pill's 6 gives k ≈ 0.46.
        float k = size / 13;

        Vector2 P(float x, float y) => c + new Vector2(x * k, y * k);

        using var path = ctx.Factory.CreatePathGeometry();
        using var sink = path.Open();
        sink.BeginFigure(P(-5.6f, 2.6f), FigureBegin.Filled);
        sink.AddLine(P(-6.6f, -2.9f));
        sink.AddLine(P(-2.9f, -0.2f));
        sink.AddLine(P(0, -4.4f));
        sink.AddLine(P(2.9f, -0.2f));
        sink.AddLine(P(6.6f, -2.9f));
        sink.AddLine(P(5.6f, 2.6f));
        sink.EndFigure(FigureEnd.Closed);
        sink.Close();
        ctx.FillGeometry(path, b);

        ctx.FillRoundedRectangle(new()
        {
            Rect = Sketch.R(c.X - 5.6f * k, c.Y + 3.3f * k, 11.2f * k, 2 * k),
            RadiusX = 0.8f * k,
            RadiusY = 0.8f * k,
        }, b);

        foreach ((float x, float y) in new[] { (-6.6f, -3.3f), (0, -4.9f), (6.6f, -3.3f) })
        {
            ctx.FillEllipse(new(P(x, y), 1.15f * k, 1.15f * k), b);
        }
    }

    // Small z's drifting up and away, growing and fading as they go.
    private static void Snooze(ID2D1DeviceContext ctx, Sketch s, KeycapColor c, Vector2 at, double t)
    {
        for (int k = 0; k < 3; k++)
        {
            // One cycle lasts 2.4 s and the z's are a third apart, so one is always rising.
            double u = (t / 2.4 + k / 3.0) % 1;
            float size = (float)(7 + u * 5), a = (float)Math.Sin(u * Math.PI);
            var drift = at + new Vector2((float)(u * 10), (float)(-u * 16));

            var colour = Sketch.Hex(c.Light, a);
            var measure = s.Measure("z", size, Weight.Heavy, FontDesign.Rounded);
            // The shadow copy sits 0.6 lower and draws first so the coloured z lies over it.
            s.Text(ctx, "z", size, Weight.Heavy, drift - measure / 2 + new Vector2(0, 0.6f), new(0, 0, 0, 0.35f * a), FontDesign.Rounded);
            s.Text(ctx, "z", size, Weight.Heavy, drift - measure / 2, colour, FontDesign.Rounded);
        }
    }

    // Confetti after a new best: twelve pieces (stars, dots and slim chips) bursting out from the
    // cap, spinning and falling, fading out over the last 0.6s of 1.3s.
    private static void Confetti(ID2D1DeviceContext ctx, Sketch s, KeycapColor c, Vector2 centre, double age)
    {
        // Returns early outside 0 to 1.3, so nothing draws before the celebration or after the
        // fade ends.
        if (age < 0 || age >= 1.3) { return; }

        Color4[] colours =
        [
            Sketch.Hex(c.Light, 1), new(1, 0.8f, 0.3f, 1), new(1, 0.45f, 0.55f, 1), new(1, 1, 1, 1),
        ];

        // Alpha holds 1 until 0.7 s, then falls linearly to 0 at 1.3 s; at 1.0 s it is 0.5.
        float fade = (float)(1 - Math.Max(0, (age - 0.7) / 0.6));

        Color4 Fade(Color4 x) => new(x.R, x.G, x.B, fade);

        for (int i = 0; i < 12; i++)
        {
            double angle = i / 12.0 * 2 * Math.PI + (i % 2 == 0 ? 0.2 : -0.1);
            // Reach cycles 30, 36, 42; u caps at 1, so outward travel and the 14 drop end at 1 s
            // while the fade runs to 1.3.
            double reach = 30 + i % 3 * 6, u = Math.Min(1, age);
            // Ease-out cubic: pieces burst fast and slow down, reaching 87.5% of reach at half
            // time.
            double v = 1 - Math.Pow(1 - u, 3);

            var at = centre + new Vector2((float)(Math.Cos(angle) * reach * v), (float)(Math.Sin(angle) * reach * v + 14 * u * u));

            var stance = ctx.Transform;
            // Pieces spin at 300° a second, even ones clockwise and odd ones the other way, each
            // about its own centre.
            ctx.Transform = Matrix3x2.CreateRotation((float)(age * 300 * (i % 2 == 0 ? 1 : -1) * Math.PI / 180), at) * stance;

            // A fixed three-shape mix — a star, a round dot, a slim chip.
            switch (i % 3)
            {
                // A star glyph.
                case 0: s.Glyph(ctx, "star.fill", 6, at, Fade(colours[1])); break;

                // A round dot.
                case 1:
                    {
                        using var brush = ctx.CreateSolidColorBrush(Fade(colours[i % 4]));
                        ctx.FillEllipse(new(at, 1.6f, 1.6f), brush);
                        break;
                    }

                // A slim chip.
                default: Sketch.FillRound(ctx, Sketch.R(at.X - 1, at.Y - 2.25f, 2, 4.5f), 0.6f, Fade(colours[(i + 1) % 4])); break;
            }

            ctx.Transform = stance;
        }
    }

    // The label's parts — kind (t = word, n = number, d = divider, c = crown), text, size,
    // weight, alpha and the gap after it — with their measured sizes and the pill's width.
    private static (List<(string Kind, string Text, float Size, Weight W, float A, float Gap)> Shown,
        List<Vector2> sizes, float width) LabelParts(Sketch s, TypingSpeedModel m)
    {
        // A missing value shows as an en dash, and the invariant culture keeps digit grouping and
        // shapes steady.
        static string Num(int? v) => v is { } n ? n.ToString(CultureInfo.InvariantCulture) : "–";

        var shown = new List<(string Kind, string Text, float Size, Weight W, float A, float Gap)>();

        if (m.NewBest)
        {
            shown.Add(("t", "NEW BEST", 6.5f, WordWeight, 0.75f, 4));
            shown.Add(("n", Num(m.Best), 9.5f, NumberWeight, 1, 0));
        }
        else
        {
            float age = m.Typing ? 1 : 0.75f; // dimmed while not typing
            shown.Add(("n", Num(m.Wpm), 9.5f, NumberWeight, age, 2));
            // The gap after WPM is 4 only if a best follows; otherwise the row ends with no
            // trailing gap.
            shown.Add(("t", "WPM", 6, WordWeight, 0.6f * age, m.Best > 0 ? 4 : 0));

            if (m.Best > 0)
            {
                // Divider and crown carry no text, so their sizes below are fixed and never
                // measured.
                shown.Add(("d", "", 0, default(Weight), 0.25f, 4));
                shown.Add(("c", "", 6, default(Weight), 0.7f, 2));
                shown.Add(("n", Num(m.Best), 9.5f, NumberWeight, 1, 0));
            }
        }

        var sizes = shown.Select(p => p.Kind switch
        {
            "d" => new(0.6f, 8),
            "c" => new(7, 7),
            _ => s.Measure(p.Text, p.Size, p.W, FontDesign.Rounded, p.Kind == "t" ? 0.4f : 0),
        }).ToList();

        // 7 padding on each side; drawing starts at x + 7.
        float total = 14; // the pill's padding
        for (int i = 0; i < shown.Count; i++) { total += sizes[i].X + shown[i].Gap; }

        return (shown, sizes, total);
    }

    /// <summary>Width of one label (see <see cref="LabelParts"/>) — for the presentation to lay
    /// it out.</summary>
    public static float LabelWidth(Sketch s, TypingSpeedModel m) => LabelParts(s, m).width;

    /// <summary>The buddy's solid footprints (boxes relative to its 0,0): the keycap and its
    /// label, plus the speed lines' lane when they stream, the wide flying reach and the
    /// snooze's corner when still. A resuming or solved buddy claims its whole box.</summary>
    public static IReadOnlyList<(float L, float T, float R, float B)> Parts(TypingSpeedModel m, float labelWidth)
    {
        BuddyMood mood = m.Mood;

        // These moods claim the whole 112 × 118 box, so no finer footprint is worked out.
        if (mood is BuddyMood.Lifted or BuddyMood.Celebrating)
        {
            return [(0, 0, Size.X, Size.Y)];
        }

        var parts = new List<(float L, float T, float R, float B)>
        {
            (22, 12, 90, 86), (Centre.X - labelWidth / 2 - 5, 76, Centre.X + labelWidth / 2 + 5, 102),
        };

        if (mood is BuddyMood.Record or BuddyMood.Typing)
        {
            parts.Add((4, 36, 32, 62));
        }

        if (mood == BuddyMood.Record)
        {
            // Flying reaches almost the whole box, covering the halo's blur and the sway of its
            // lines.
            parts.Add((2, 0, 110, 102));
        }

        if (mood == BuddyMood.Sleepy)
        {
            parts.Add((70, 0, 102, 34));
        }

        return parts;
    }

    // The pill of numbers under the cap. A new best grows it by 6% and lights its shadow and rim.
    private static void Label(ID2D1DeviceContext ctx, Sketch s, TypingSpeedModel m, KeycapColor c)
    {
        var legend = Sketch.Hex(c.Legend, 1);

        Color4 WithAge(float a) => new(legend.R, legend.G, legend.B, a);

        (var shown, var sizes, float total) = LabelParts(s, m);
        const float h = 16;
        float x = Centre.X - total / 2, top = 80;

        var s0 = ctx.Transform;

        if (m.NewBest)
        {
            // Scaled about the pill's own centre, so a new best grows it in place.
            ctx.Transform = Matrix3x2.CreateScale(1.06f, new Vector2(Centre.X, top + h / 2)) * s0;
        }

        var box = Sketch.R(x, top, total, h);
        Desktop.Draw.WithShadow(ctx, m.NewBest ? Sketch.Hex(c.Light, 0.8f) : new(0, 0, 0, 0.18f),
            (m.NewBest ? 5 : 1.5f) * 2, 0, m.NewBest ? 0 : 1,
            d => Sketch.FillRound(d, box, h / 2, Sketch.Hex(c.Side, 0.95f)));
        Sketch.StrokeRound(ctx, box, h / 2, m.NewBest ? Sketch.Hex(c.Light, 1) : new Color4(0, 0, 0, 0.18f), m.NewBest ? 1 : 0.5f);

        float px = x + 7, mid = top + h / 2;
        for (int i = 0; i < shown.Count; i++)
        {
            var (kind, text, size, weight, age, width) = shown[i];

            switch (kind)
            {
                case "d":

                    // divider
                    Sketch.FillRound(ctx, Sketch.R(px, mid - 4, 0.6f, 8), 0, WithAge(age));
                    break;

                // A small crown before the best score.
                case "c":

                    using (var brush = ctx.CreateSolidColorBrush(WithAge(age))) { CrownShape(ctx, new(px + 3.5f, mid), 6, brush); }

                    break;

                // Words sit a touch lower and are letter-spaced; numbers are drawn as numbers.
                default:
                    // Vertically centred by the measured height; words drop 0.6 more to line up
                    // visually with the bigger numbers.
                    s.Text(ctx, text, size, weight, new(px, mid - sizes[i].Y / 2 + (kind == "t" ? 0.6f : 0)), WithAge(age),
                        FontDesign.Rounded, kind == "n", kind == "t" ? 0.4f : 0);

                    break;
            }

            // Advance by the measured width and the part's gap, matching the sum used for the pill
            // width.
            px += sizes[i].X + width;
        }

        ctx.Transform = s0;
    }
}
