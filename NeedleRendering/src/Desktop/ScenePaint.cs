using System.Drawing;
using System.Linq;
using System.Numerics;
using Needle.Desktop;
using Needle.Rendering.M9;
using Vortice.DCommon;
using Vortice.Direct2D1;
using RawRectF = Vortice.RawRectF;
using Vortice.Direct2D1.Effects;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace Needle.Rendering.Desktop;

/// <summary>
///     The Aura scene, one painter for every face: the backdrop, the deck, the record, the arm, the covers,
///     the caption and the words.
///     The painter owns nothing. Whatever it records it disposes itself, and whatever it returns is owned by
///     the caller.
/// </summary>
public sealed class ScenePaint
{
    public const double FillAlpha = 0.85;

    private readonly Graphics tt;
    private readonly Fonts tu;

    public ScenePaint(Graphics g, Fonts fonts)
    {
        tt = g;
        tu = fonts;
    }

    /// <summary>The graphics every painter allocates through.</summary>
    public Graphics Graphics => tt;

    #region Drawing

    /// <summary>A cover's own bitmap at its own size.</summary>
    public static ID2D1Bitmap1? Bitmap(ID2D1DeviceContext ctx, Artwork? art) => art is null ? null : CoverBitmaps.For(ctx, art);

    /// <summary>A cover's own bitmap, scaled to fill <paramref name="r" /> and cut to it.</summary>
    public static void Artwork(ID2D1DeviceContext ctx, Artwork? art, RectangleF r, Color4 placeholder)
    {
        var z = Bitmap(ctx, art);
        if (z is null || art is null)
        {
            Draw.Solid(ctx, placeholder, b => ctx.FillRectangle(r, b));
            return;
        }

        // The cover is scaled to fill r, not to fit it, so the larger ratio wins. For example, a
        // 100×100 cover in a 200×100 rect gives s = 2 and is drawn at 200×200, centred 50 above
        // and below, and the clip cuts the overflow.
        var s = Math.Max(r.Width / art.Width, r.Height / art.Height);
        var w = art.Width * s;
        var h = art.Height * s;
        // An aliased axis-aligned clip cuts on whole pixels, so the overflow of the scaled cover
        // never bleeds past r.
        ctx.PushAxisAlignedClip(r, AntialiasMode.Aliased);
        ctx.DrawBitmap(z, new RawRectF(r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, r.X + (r.Width + w) / 2,
            r.Y + (r.Height + h) / 2), 1f, InterpolationMode.HighQualityCubic, null, null);
        ctx.PopAxisAlignedClip();
    }

    #endregion

    #region Backdrop

    /// <summary>
    ///     The backdrop: a blur of the cover, dimmed, with a soft highlight, a vignette and grain over it. The
    ///     cover is blurred small and taken back up — it is a field of colour, there is no detail in it to keep.
    /// </summary>
    public void Backdrop(ID2D1DeviceContext ctx, double w, double h, Artwork? art)
    {
        var all = Draw.R(0, 0, w, h);
        // The blurred cover is built before recording and released in the finally, because the
        // recording draws it and only stays valid while it is alive.
        var soft = art is null ? null : SoftCover(ctx, art, w, h);
        try
        {
            using var backdrop = Draw.Record(ctx, c =>
            {
                if (soft is null)
                    Draw.Solid(c, Draw.W(.12), b => c.FillRectangle(all, b));
                else
                    c.DrawBitmap(soft, new RawRectF(0, 0, (float)w, (float)h), 1f, InterpolationMode.Linear, null, null);

                Draw.Solid(c, Draw.W(0, .52), b => c.FillRectangle(all, b));
                using (var sheen = Draw.RadialFrom(c, new Vector2((float)(w * .3), (float)(h * .18)), 0, w * .65,
                           Draw.W(1, .07), Draw.W(1, 0)))
                {
                    // The sheen is added rather than blended over, so it only lightens. The
                    // previous blend mode is restored so the vignette below draws normally.
                    var blend = c.PrimitiveBlend;
                    c.PrimitiveBlend = PrimitiveBlend.Add;
                    c.FillRectangle(all, sheen);
                    c.PrimitiveBlend = blend;
                }

                using var veil = Draw.RadialFrom(c, new Vector2((float)(w / 2), (float)(h / 2)), h * .35, w * .78,
                    Draw.W(0, 0), Draw.W(0, .55));
                c.FillRectangle(all, veil);
            });
            // The recorded backdrop is drawn first, and the grain is then laid over that same
            // image, clipped to the full area.
            ctx.DrawImage(backdrop, InterpolationMode.Linear, CompositeMode.SourceOver);
            using var clip = ctx.Factory.CreateRectangleGeometry(all);
            Draw.Grain(ctx, backdrop, clip, .05);
        }
        finally
        {
            soft?.Dispose();
        }
    }

    private static ID2D1Bitmap1 SoftCover(ID2D1DeviceContext ctx, Artwork art, double w, double h)
    {
        // The ratio of the device DPI to 96 turns DIPs into physical pixels for sizing the small
        // bitmap and its blur.
        var scale = ctx.Dpi.Width / 96f;
        var (tw, th) = Needle.Desktop.DesktopLayout.BackdropPixels(w, h, scale);
        var small = new PixelFormat(Vortice.DXGI.Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied);
        var picture = ctx.CreateBitmap(new SizeI(tw, th), IntPtr.Zero, 0,
            new BitmapProperties1(small, 96, 96, BitmapOptions.Target));
        // The context's target, DPI and transform are saved here, because the picture is painted
        // by retargeting this same context. The finally block puts all three back, even if
        // painting fails.
        var target = ctx.Target;
        var transform = ctx.Transform;
        var dpi = ctx.Dpi;
        try
        {
            ctx.Target = picture;
            // With 96 DPI and an identity transform, one unit is one pixel of the picture, so tw
            // and th can be used directly as its bounds.
            ctx.Dpi = new(96, 96);
            ctx.Transform = Matrix3x2.Identity;
            // A freshly created bitmap has no defined contents. Clearing it to the placeholder
            // grey gives a known base under the cover.
            ctx.Clear(Draw.W(.12));
            using var srgb = Draw.Record(ctx, c => Artwork(c, art, Draw.R(0, 0, tw, th), Draw.W(.12)));
            using var blur = new GaussianBlur(ctx);
            blur.SetInput(0, srgb, true);
            blur.StandardDeviation = (float)Needle.Desktop.DesktopLayout.BackdropPixelSigma(scale);
            // A hard border keeps the blur from fading to transparent at the picture's edges, so
            // the stretched backdrop has no dark rim.
            blur.BorderMode = BorderMode.Hard;
            using var saturate = new Saturation(ctx);
            // The effect holds its input itself, so this reference to the blur's output can be
            // released as soon as it is set.
            using (var image = blur.Output)
            {
                saturate.SetInput(0, image, true);
            }

            saturate.Value = 1.15f;
            using var output = saturate.Output;
            // SourceCopy replaces the cleared pixels outright instead of blending over them.
            ctx.DrawImage(output, InterpolationMode.Linear, CompositeMode.SourceCopy);
        }
        finally
        {
            ctx.Target = target;
            ctx.Dpi = dpi;
            ctx.Transform = transform;
            target?.Dispose();
        }

        // The caller owns the returned bitmap and must dispose it.
        return picture;
    }

    #endregion

    #region Sleeve

    /// <summary>
    ///     A sleeve with a soft shadow beneath it, the cover painted into it, grained, with a glow and an edge.
    /// </summary>
    public void Sleeve(ID2D1DeviceContext ctx, double side, double k, Artwork? art, double margin) =>
        Draw.WithShadow(ctx, Draw.W(0, .6), 22 * k, 12 * k, 18 * k, c =>
        {
            var r = Draw.R(margin, margin, side, side);
            using var shape = Draw.RoundRect(c, r, 2.5 * k);
            Draw.Clipped(c, shape, () => Draw.Grained(c, shape, .09, cc =>
            {
                Artwork(cc, art, r, Draw.W(.22));
                using var glow = Draw.Diagonal(cc, r, [Draw.W(1, .10), Draw.W(1, 0), Draw.W(0, .16)])!;
                cc.FillRectangle(r, glow);
            }));
            using var edge = Draw.Diagonal(c, r, [Draw.W(1, .22), Draw.W(1, .04)])!;
            Draw.BorderRound(c, r, 2.5 * k, edge, .8 * k);
        });

    #endregion

    #region Deck

    /// <summary>
    /// This maps a point in deck design units to the screen: it scales by k, then offsets by o. For
    /// example, (100, 40) at k = .5 with o = (10, 0) gives (60, 20).
    /// </summary>
    private static Vector2 P(double x, double y, double k, Vector2 o) => o + new Vector2((float)(x * k), (float)(y * k));

    /// <summary>A lit brushed metal, 135° — the plates, the slider, the lever and the dials.</summary>
    private static ID2D1LinearGradientBrush? Metal(ID2D1DeviceContext ctx, RectangleF r, double light = .78) =>
        Draw.Diagonal(ctx, r, [Draw.W(light), Draw.W(light - .30), Draw.W(light - .12)]);

    /// <summary>
    /// Builds a rect of size w×h whose centre is c.
    /// </summary>
    private static RectangleF Centred(Vector2 c, double w, double h) => Draw.R(c.X - w / 2, c.Y - h / 2, w, h);

    public void Deck(ID2D1DeviceContext ctx, double k, Vector2 o, bool playing)
    {
        Draw.WithShadow(ctx, Draw.W(0, .6), 26 * k, 14 * k, 20 * k, c =>
        {
            var r = Draw.R(o.X, o.Y, 600 * k, 470 * k);
            using var shape = Draw.RoundRect(c, r, 16 * k);
            Draw.Grained(c, shape, .07, cc =>
            {
                using var g = Draw.Diagonal(cc, r,
                    [Draw.W(.19), Draw.W(.115), Draw.W(.085)])!;
                Draw.FillRound(cc, r, 16 * k, g);
            });
            using var edge = Draw.Diagonal(c, r, [Draw.W(1, .2), Draw.W(1, .03), Draw.W(0, .5)])!;
            Draw.BorderRound(c, r, 16 * k, edge, 1.4 * k);
        });

        // Two index slots along the top edge.
        foreach (var x in new double[] { 110, 450 })
        {
            var r = Centred(P(x, 4, k, o), 46 * k, 8 * k);
            Draw.Solid(ctx, Draw.W(.06), b => Draw.FillRound(ctx, r, 1.5 * k, b));
            Draw.Solid(ctx, Draw.W(1, .08), b => Draw.BorderRound(ctx, r, 1.5 * k, b, .6 * k));
        }

        // The start plate.
        Draw.WithShadow(ctx, Draw.W(0, .5), 1.5 * k, 1 * k, 1.5 * k, c =>
        {
            var r = Centred(P(62, 432, k, o), 62 * k, 26 * k);
            using var g = Metal(c, r, .62)!;
            Draw.FillRound(c, r, 4 * k, g);
            Draw.Solid(c, Draw.W(0, .45), b => Draw.BorderRound(c, r, 4 * k, b, .8 * k));
        });

        // The speed buttons, each with a dot above it; the one over 33 lights while the record plays.
        string[] speeds = ["33", "45"];
        for (var i = 0; i < 2; i++)
        {
            // The two buttons sit at design x 124 and 164.
            var x = 124 + i * 40.0;
            Draw.WithShadow(ctx, Draw.W(0, .5), 1.2 * k, .8 * k, 1.2 * k, c =>
            {
                var r = Centred(P(x, 436, k, o), 32 * k, 17 * k);
                using var g = Metal(c, r, .55)!;
                Draw.FillRound(c, r, 3 * k, g);
                using var name = Draw.Text(tu, tt.DWrite, speeds[i], 7.5 * k, Weight.Semibold, r.Width, TextAlignment.Center);
                name.ParagraphAlignment = ParagraphAlignment.Center;
                name.MaxHeight = r.Height;
                Draw.Solid(c, Draw.W(0, .55), b => c.DrawTextLayout(new(r.X, r.Y), name, b));
            });
            // Only the first button's dot, the one over 33, lights, and only while playing.
            var lit = i == 0 && playing;
            var dot = P(x, 420, k, o);
            if (lit)
                Draw.WithShadow(ctx, Draw.C(1, .4, .15), 3 * k, 0, 0, cc =>
                                                                        Draw.Solid(cc, Draw.C(1, .45, .2), b => Draw.FillCircle(cc, dot, 1.6 * k, b)));
            else
                Draw.Solid(ctx, Draw.W(.2), b => Draw.FillCircle(ctx, dot, 1.6 * k, b));
        }

        // The power light, glowing red while playing.
        if (playing)
            Draw.WithShadow(ctx, Draw.C(1, 0, 0, .5), 6 * k, 0, 0, Light);
        else
            Light(ctx);

        // The pitch slot, its ticks and its slider.
        var slot = Centred(P(566, 352, k, o), 9 * k, 176 * k);
        Draw.Solid(ctx, Draw.W(0, 0.85), b => Draw.FillRound(ctx, slot, 3 * k, b));
        Draw.Solid(ctx, Draw.W(1, .07), b => Draw.BorderRound(ctx, slot, 3 * k, b, .6 * k));
        for (var j = 0; j < 9; j++)
        {
            // There are nine ticks, 17.5 apart, from y 282 to 422. The fifth (j = 4) lands at 352,
            // the slot's centre, and is drawn longer and brighter.
            var tick = Centred(P(548, 282 + j * 17.5, k, o), (j == 4 ? 10 : 6) * k, .8 * k);
            Draw.Solid(ctx, Draw.W(1, j == 4 ? .35 : .16), b => ctx.FillRectangle(tick, b));
        }

        Draw.WithShadow(ctx, Draw.W(0, .55), 2 * k, 1.5 * k, 2.5 * k, c =>
        {
            var slider = Centred(P(566, 352, k, o), 30 * k, 15 * k);
            using var m = Metal(c, slider, .7)!;
            Draw.FillRound(c, slider, 2.5 * k, m);
            Draw.Solid(c, Draw.W(0, .5), b => c.FillRectangle(Centred(P(566, 352, k, o), 30 * k, 1 * k), b));
        });

        // The arm rest.
        var rest = Centred(P(Needle.Desktop.DesktopLayout.Pivot.X, Needle.Desktop.DesktopLayout.Pivot.Y + 214, k, o), 16 * k, 24 * k);
        Draw.Solid(ctx, Draw.W(.07), b => Draw.FillRound(ctx, rest, 3 * k, b));
        Draw.Solid(ctx, Draw.W(1, .1), b => Draw.BorderRound(ctx, rest, 3 * k, b, .6 * k));

        // The cue lever beside the pivot, turned a twelfth of a turn.
        Draw.WithShadow(ctx, Draw.W(0, .5), 1.5 * k, 1.5 * k, 2 * k, c =>
        {
            var pivot = P(Needle.Desktop.DesktopLayout.Pivot.X + 50, Needle.Desktop.DesktopLayout.Pivot.Y + 120, k, o);
            var transform = c.Transform;
            // The rotation is about the lever's own centre and is prepended to the current
            // transform, so the deck's placement still applies. -π/6 is a twelfth of a turn.
            c.Transform = Matrix3x2.CreateRotation(-MathF.PI / 6, pivot) * transform;
            var head = Centred(pivot, 6 * k, 30 * k);
            using var m = Metal(c, head, .7)!;
            Draw.FillRound(c, head, 3 * k, m);
            // The transform is restored inside the shadow's callback, so whatever is drawn after
            // the lever is not rotated.
            c.Transform = transform;
        });

        // The platter: a soft shadow beneath it and a conic sheen.
        var pr = 200 * k;
        // The platter is centred on the spindle. Its radius of 200 design units sits just outside
        // the record's outer radius of 190.
        var spindle = P(Needle.Desktop.DesktopLayout.Spindle.X, Needle.Desktop.DesktopLayout.Spindle.Y, k, o);
        Draw.Blurred(ctx, 3 * k, false, c =>
        {
            Draw.Solid(c, Draw.W(0, .7), b => Draw.FillCircle(c, spindle, pr + 3 * k, b));
        });

        // There are seven stops at i/6, spanning 0 to 1. The last value equals the first, so the
        // conic sheen meets itself without a seam.
        double[] sheen = [.75, .42, .80, .38, .72, .45, .75];
        Draw.Conic(ctx, spindle, pr, 0,
            sheen.Select((v, i) => (i / 6.0, Draw.W(v))).ToArray(), false);

        // This return ends the method before the local Light function, which is only called above.
        return;

        void Light(ID2D1DeviceContext c)
        {
            var at = P(32, 392, k, o);
            Draw.Solid(c, Draw.W(.08), b => Draw.FillCircle(c, at, 11 * k, b));
            Draw.Solid(c, playing ? Draw.C(1, .22, .15, .85) : Draw.W(.15), b => Draw.FillCircle(c, at, 7 * k, b));
            using var rim = Metal(c, Centred(at, 22 * k, 22 * k), .6)!;
            Draw.BorderCircle(c, at, 11 * k, rim, 2 * k);
        }
    }

    #endregion

    #region Turntable

    /// <summary>A ring of a hundred and twenty strobe dots about <paramref name="c" />.</summary>
    public static void StrobeDots(ID2D1DeviceContext ctx, Vector2 c, double radius, double dot)
    {
        using var brush = ctx.CreateSolidColorBrush(Draw.W(.22));
        // The 120 dots are evenly spaced, 3° apart.
        for (var i = 0; i < 120; i++)
        {
            var a = i / 120.0 * 2 * Math.PI;
            Draw.FillCircle(ctx, c + new Vector2((float)(radius * Math.Cos(a)), (float)(radius * Math.Sin(a))), dot / 2, brush);
        }
    }

    /// <summary>The record's label: the cover cut round, a dark rim and a light mark near its top.</summary>
    public static void Label(ID2D1DeviceContext ctx, Vector2 c, double k, Artwork? art)
    {
        var r = 62 * k;
        using var round = Draw.Circle(ctx, c, r);
        Draw.Clipped(ctx, round, () =>
        {
            Artwork(ctx, art, Centred(c, 2 * r, 2 * r), Draw.W(.35));
            Draw.Solid(ctx, Draw.W(0, .35), b => Draw.BorderCircle(ctx, c, r, b, 1.5 * k));
            Draw.Solid(ctx, Draw.W(1, .7), b => Draw.FillRound(ctx, Centred(c + new Vector2(0, (float)(-44 * k)), 10 * k, 2 * k), 1 * k, b));
        });
    }

    /// <summary>A vinyl: grooves of varied depth, brighter rings at the track gaps, a turning glare and a soft highlight.</summary>
    public static void Vinyl(ID2D1DeviceContext ctx, Vector2 c, double outer, double k, Color4 vinyl)
    {
        Draw.Solid(ctx, vinyl, b => Draw.FillCircle(ctx, c, outer, b));
        // The seed is fixed, so the groove pattern is identical every frame and does not flicker.
        // The shifts below are a 32-bit xorshift step.
        var seed = 12345u;
        var r = outer - 4 * k;
        double[] cue = [.92, .80, .67, .55, .46];
        using var mark = ctx.CreateSolidColorBrush(Draw.W(1, 0));
        // Grooves are only drawn from just inside the rim down to 40% of the outer radius. The
        // label covers the rest.
        while (r > outer * .4)
        {
            seed ^= seed << 13;
            seed ^= seed >> 17;
            seed ^= seed << 5;
            // s is a pseudo-random depth in [0, .99] that varies each groove's brightness.
            var s = seed % 100 / 100.0;
            // A groove is a track gap when its relative radius is within .006 of one of the cue
            // fractions. Gaps are drawn brighter and thicker, and the step after them is wider.
            var loud = cue.Any(x => Math.Abs(r / outer - x) < .006);
            mark.Color = Draw.W(1, loud ? .085 : .014 + 0.03 * s);
            ctx.DrawEllipse(new(c, (float)r, (float)r), mark, (float)(loud ? 1.4 * k : .5 * k));
            // The radius always shrinks by a positive step, so the loop ends for any positive k.
            r -= loud ? 2.4 * k : .85 * k;
        }

        mark.Color = Draw.W(1, .09);
        ctx.DrawEllipse(new(c, (float)(outer - .8 * k), (float)(outer - .8 * k)), mark, (float)(1.2 * k));
        Draw.Conic(ctx, c, outer, 150,
        [(0, Draw.W(1, 0)), (.08, Draw.W(1, .26)), (.17, Draw.W(1, 0)), (.5, Draw.W(1, 0)),
         (.58, Draw.W(1, .17)), (.67, Draw.W(1, 0)), (1, Draw.W(1, 0))], true);
        // A soft highlight, kept inside the disc.
        using var let = Draw.Circle(ctx, c, outer);
        Draw.Clipped(ctx, let, () =>
        {
            // The highlight sits 32% across and 30% down the disc's bounding square, measured from
            // its top-left corner.
            var o = c + new Vector2((float)(-outer + 2 * outer * .32), (float)(-outer + 2 * outer * .30));
            using var light = Draw.Radial(ctx, o, 200 * k, [(0, Draw.W(1, .05)), (1, Draw.W(1, 0))])!;
            // Added, like the backdrop sheen, so it only lightens. The blend mode is restored
            // afterwards.
            var blend = ctx.PrimitiveBlend;
            ctx.PrimitiveBlend = PrimitiveBlend.Add;
            ctx.FillRectangle(Centred(c, 2 * outer, 2 * outer), light);
            ctx.PrimitiveBlend = blend;
        });
    }

    /// <summary>
    ///     The record over its spindle and the pivot cap with its dial, record first and pivot over
    ///     it, so the pivot's ring reads as passing behind.
    /// </summary>
    public void RecordAndPivot(ID2D1DeviceContext ctx, double k, Vector2 o)
    {
        var spindle = P(Needle.Desktop.DesktopLayout.Spindle.X, Needle.Desktop.DesktopLayout.Spindle.Y, k, o);
        // The ring between 190 and 62 design units clips the vinyl, so the grooves stop at the
        // label's edge and leave its area untouched.
        using (var groove = Draw.Ring(ctx, spindle, 190 * k, 62 * k))
        {
            Draw.Clipped(ctx, groove, () => Vinyl(ctx, spindle, 190 * k, k, Draw.W(.04)));
        }

        Spindle(ctx, spindle, k);

        // The pivot above the record, so the plate reads over the dish.
        var pivot = P(Needle.Desktop.DesktopLayout.Pivot.X, Needle.Desktop.DesktopLayout.Pivot.Y, k, o);
        Draw.WithShadow(ctx, Draw.W(0, .55), 5 * k, 4 * k, 6 * k, c =>
        {
            using (var m = Metal(c, Centred(pivot, 72 * k, 72 * k), .74)!)
            {
                Draw.FillCircle(c, pivot, 36 * k, m);
            }
        });
        Draw.Solid(ctx, Draw.W(0, .35), b => Draw.BorderCircle(ctx, pivot, 30 * k, b, 1 * k));
        Draw.Solid(ctx, Draw.W(.12), b => Draw.FillCircle(ctx, pivot, 22 * k, b));
        Draw.Solid(ctx, Draw.W(1, .1), b => Draw.BorderCircle(ctx, pivot, 22 * k, b, .8 * k));
        var dial = pivot + new Vector2((float)(-30 * k), (float)(-44 * k));
        Draw.WithShadow(ctx, Draw.W(0, .5), 1.5 * k, 1 * k, 1.5 * k, c =>
        {
            using var d = Metal(c, Centred(dial, 22 * k, 22 * k), .68)!;
            Draw.FillCircle(c, dial, 11 * k, d);
        });
    }

    private static void Spindle(ID2D1DeviceContext ctx, Vector2 c, double k)
    {
        Draw.WithShadow(ctx, Draw.W(0, .6), 1 * k, 1 * k, 1.2 * k, cc =>
        {
            var r = Centred(c, 9 * k, 9 * k);
            using var m = Draw.Radial(cc, new(r.X + r.Width * .35f, r.Y + r.Height * .35f), 5 * k,
                [(0, Draw.W(.95)), (1, Draw.W(.5))])!;
            Draw.FillCircle(cc, c, 4.5 * k, m);
        });
    }

    #endregion

    #region Tonearm

    /// <summary>The arm — counterweight, tube, bearing, head shell, cartridge and finger lift.</summary>
    public static void Tonearm(ID2D1DeviceContext ctx, double k, Vector2 o)
    {
        // This is the tube's reach from the bearing to the grooves, in design units: 266.
        const double radius = 300 - 34; // bearing to the grooves
        var pivot = Needle.Desktop.DesktopLayout.ArmPivot;
        var weight = Centred(At(pivot.X, pivot.Y - 44), 34 * k, 34 * k);
        using (var b = Draw.Across(ctx, weight, [Draw.W(.3), Draw.W(.75), Draw.W(.35)])!)
        {
            Draw.FillRound(ctx, weight, 4 * k, b);
        }

        const double length = 19.2;
        // The six stripes are 3.7 apart and .7 tall, so they span 5 × 3.7 + .7 = 19.2. length is
        // that span, which centres them on the weight.
        var y0 = weight.Y + (weight.Height - length * k) / 2;
        for (var i = 0; i < 6; i++)
        {
            Draw.Solid(ctx, Draw.W(0, .25), b => ctx.FillRectangle(Draw.R(weight.X, y0 + i * 3.7 * k, weight.Width, .7 * k), b));
        }

        // The tube runs from 30 above the pivot to radius below it, so it is radius + 30 = 296
        // long. Its centre is halfway along that run.
        var run = Centred(At(pivot.X, pivot.Y - 30 + (radius + 30) / 2), 7 * k, (radius + 30) * k);
        using (var m = Draw.Across(ctx, run, [Draw.W(.45), Draw.W(.95), Draw.W(.5)])!)
        {
            Draw.FillRound(ctx, run, 3.5 * k, m);
        }

        var bearing = Centred(At(pivot.X, pivot.Y), 24 * k, 24 * k);
        using (var b = Draw.Radial(ctx, new Vector2(bearing.X + bearing.Width * .35f, bearing.Y + bearing.Height * .3f),
                   14 * k, [(0, Draw.W(.85)), (1, Draw.W(.35))])!)
        {
            Draw.FillCircle(ctx, At(pivot.X, pivot.Y), 12 * k, b);
        }

        // The head sits 18 beyond the tube's end.
        var head = At(pivot.X, pivot.Y + radius + 18);
        var transform = ctx.Transform;
        // The head is turned π·11/90, which is 22°, about the head's own centre and on top of the
        // current transform. Everything down to the restore is drawn turned.
        ctx.Transform = Matrix3x2.CreateRotation(MathF.PI * 11 / 90, head) * transform;
        var shell = Centred(head, 20 * k, 44 * k);
        Draw.Solid(ctx, Draw.W(.16), b => Draw.FillRound(ctx, shell, 3 * k, b));
        Draw.Solid(ctx, Draw.W(1, .18), b => Draw.BorderRound(ctx, shell, 3 * k, b, .7 * k));
        var cart = Centred(head + new Vector2(0, (float)(8 * k)), 14 * k, 20 * k);
        Draw.Solid(ctx, Draw.W(.05), b => Draw.FillRound(ctx, cart, 2 * k, b));
        Draw.Solid(ctx, Draw.C(.75, .2, .15), b => ctx.FillRectangle(Centred(head + new Vector2(0, (float)(2 * k)), 12 * k, 3 * k), b));
        Draw.Solid(ctx, Draw.W(.7), b => Draw.FillRound(ctx, Centred(head + new Vector2((float)(14 * k), (float)(-10 * k)), 14 * k, 3 * k), 1.5 * k, b));
        ctx.Transform = transform;

        return;

        Vector2 At(double x, double y) => P(x, y, k, o);
    }

    /// <summary>The tonearm's shadow, recorded once and drawn above the label layer and below the arm.</summary>
    public static void TonearmShadow(ID2D1DeviceContext ctx, double k, Vector2 o, bool playing)
    {
        // The arm is recorded so the shadow takes its exact outline. The recording is released
        // when this method returns.
        using var arm = Draw.Record(ctx, c => Tonearm(c, k, o));
        // While playing, the shadow is tighter and darker, as if the arm were lowered onto the
        // record.
        Draw.Shadow(ctx, arm, Draw.W(0, playing ? .5 : .38), (playing ? 3.5 : 7) * k, 0, 0);
    }

    #endregion

    #region Discs

    /// <summary>The spinning disc of one turntable, matched to the deck's own field.</summary>
    public static void Disc(ID2D1DeviceContext ctx, Vector2 c, double disc, Rgb vinyl, double sceneK)
    {
        // k is set so a disc of 380 gives k = 1 and matches the deck's record. The vinyl's outer
        // radius is half the disc.
        var k = disc / 380;
        Draw.WithShadow(ctx, Draw.W(0, 0.5), 16 * sceneK, 10 * sceneK, 14 * sceneK,
            cc => Vinyl(cc, c, disc / 2, k, Draw.C(vinyl)));
    }

    /// <summary>The disc's centre hole, scaled to the disc.</summary>
    public static void DiscDot(ID2D1DeviceContext ctx, Vector2 c, double disc)
    {
        // This scales with the disc the same way: 4.5 at a disc of 380.
        Draw.Solid(ctx, Draw.W(.04), b => Draw.FillCircle(ctx, c, 4.5 * disc / 380, b));
    }

    #endregion

    #region Caption

    /// <summary>The caption beneath the record: title, artist, a progress rule and the elapsed and remaining times.</summary>
    public void Caption(ID2D1DeviceContext ctx, Vector2 o, double width, double k, bool centred, string title,
        string artist, string gone, string left, double fraction) =>
        Draw.WithShadow(ctx, Draw.W(0, .25), 10 * k, 0, 0, c =>
        {
            var align = centred ? TextAlignment.Center : TextAlignment.Leading;
            var y = (double)o.Y;
            using (var l = Draw.Text(tu, tt.DWrite, title, 27 * k, Weight.Semibold, width, align))
            {
                Draw.Solid(c, Draw.W(1, .95), b => c.DrawTextLayout(new(o.X, (float)y), l, b));
                // y advances by each layout's measured height plus a gap, so a title that wraps
                // pushes everything below it down.
                y += l.Metrics.Height + 4 * k;
            }

            using (var l = Draw.Text(tu, tt.DWrite, artist, 17 * k, Weight.Regular, width, align))
            {
                Draw.Solid(c, Draw.W(1, .6), b => c.DrawTextLayout(new(o.X, (float)y), l, b));
                y += l.Metrics.Height + 4 * k;
            }

            y += 12 * k;
            var line = Draw.R(o.X, y, width, 3 * k);
            Draw.Solid(c, Draw.W(1, .16), b => Draw.FillRound(c, line, 1.5 * k, b));
            // With no progress, only the track is drawn. Progress above 1 is clamped so the fill
            // never overruns the rule.
            if (fraction > 0)
            {
                Draw.Solid(c, Draw.W(1, .85), b => Draw.FillRound(c, Draw.R(o.X, y, width * Math.Clamp(fraction, 0, 1), 3 * k), 1.5 * k, b));
            }

            y += 3 * k + 7 * k;
            // Both times share one full-width box at the same y. One is aligned leading and the
            // other trailing, so they land at opposite ends.
            using var elapsed = Draw.Text(tu, tt.DWrite, gone, 11 * k, Weight.Medium, width, TextAlignment.Leading, true);
            using var remaining = Draw.Text(tu, tt.DWrite, left, 11 * k, Weight.Medium, width, TextAlignment.Trailing, true);
            Draw.Solid(c, Draw.W(1, .45), b =>
            {
                c.DrawTextLayout(new(o.X, (float)y), elapsed, b);
                c.DrawTextLayout(new(o.X, (float)y), remaining, b);
            });
        });

    /// <summary>Where the progress rule of <see cref="Caption(ID2D1DeviceContext,Vector2,double,double,bool,string,string,string,string,double)" /> lies.</summary>
    public Needle.Desktop.SceneRect CaptionLine(Vector2 o, double width, double k, string title, string artist)
    {
        // This has to repeat Caption's vertical steps exactly (title, artist, the 12·k gap), or
        // the returned rect no longer matches the drawn rule. Alignment does not change a layout's
        // height, so leading alignment is used here.
        var bottom = (double)o.Y;
        using (var l = Draw.Text(tu, tt.DWrite, title, 27 * k, Weight.Semibold, width, TextAlignment.Leading))
        {
            bottom += l.Metrics.Height + 4 * k;
        }

        using (var l = Draw.Text(tu, tt.DWrite, artist, 17 * k, Weight.Regular, width, TextAlignment.Leading))
        {
            bottom += l.Metrics.Height + 4 * k + 12 * k;
        }

        return new(o.X, bottom, width, 3 * k);
    }

    #endregion

    #region Aura flank

    /// <summary>An upright, squared cover with a shadow in the cover's deep colour.</summary>
    public static void AuraCover(ID2D1DeviceContext ctx, double side, double k, Artwork? art, Rgb deep,
        double margin) =>
        Draw.WithShadow(ctx, Draw.C(deep, .7), 44 * k, 0, 26 * k, c =>
        {
            var r = Draw.R(margin, margin, side, side);
            using var shape = Draw.RoundRect(c, r, 22 * k);
            Draw.Clipped(c, shape, () => Artwork(c, art, r, Draw.W(.30)));
            Draw.Solid(c, Draw.W(1, .14), b => Draw.BorderRound(c, r, 22 * k, b, 1 * k));
        });

    /// <summary>A floating cover: rounded, with a soft shadow beneath it.</summary>
    public static void FloatingCover(ID2D1DeviceContext ctx, double side, Artwork? art, double margin) =>
        Draw.WithShadow(ctx, Draw.W(0, .5), side * .12, 0, side * .07, c =>
        {
            var r = Draw.R(margin, margin, side, side);
            using var shape = Draw.RoundRect(c, r, side * .20);
            Draw.Clipped(c, shape, () => Artwork(c, art, r, Draw.W(.30)));
        });

    /// <summary>
    ///     A <see cref="FloatingCover" /> rasterised once into a composition surface, so the blur its shadow
    ///     needs is paid a single time instead of on every frame.
    ///     <para />
    ///     A fresh offscreen context starts at 96 dpi, so the scale is set on it; without it the bitmap is
    ///     measured in DIPs and the sleeve comes back too small.
    /// </summary>
    public static Windows.UI.Composition.CompositionDrawingSurface FloatingCoverSurface(Graphics g, Artwork? art,
        double side, double margin, double scale)
    {
        // The side is padded on both sides by the margin the shadow needs, converted to pixels and
        // rounded up. For example, side 100, margin 20 and scale 1.5 give 210 px.
        var px = (int)Math.Ceiling((side + 2 * margin) * scale);
        var pixels = M9Art.Offscreen(g, px, px, ctx =>
        {
            ctx.Dpi = new((float)(96 * scale), (float)(96 * scale));
            FloatingCover(ctx, side, art, margin);
        });
        return g.Surface(new(px, px), ctx =>
        {
            // The pixels are already at device scale, so the bitmap is made at 96 DPI and maps one
            // pixel to one unit.
            using var bitmap = Draw.Bitmap(ctx, pixels, px, px, 96f);
            ctx.DrawImage(bitmap, InterpolationMode.Linear, CompositeMode.SourceOver);
        }, "FloatingCoverSurface");
    }

    /// <summary>The floating layer's very bottom, an opaque dark fill.</summary>
    public static void AuraBase(ID2D1DeviceContext ctx, double w, double h) =>
        Draw.Solid(ctx, Draw.W(.08), b => ctx.FillRectangle(Draw.R(0, 0, w, h), b));

    /// <summary>The dimmer over the copy: a fixed dark colour, a dither and a darkening toward the edges.</summary>
    public static void AuraVeil(ID2D1DeviceContext ctx, double w, double h)
    {
        const double veil = 0.21243523316062177;

        var all = Draw.R(0, 0, w, h);
        // The opacity is the dim level.
        Draw.Solid(ctx, Draw.W(0, veil), b => ctx.FillRectangle(all, b));
        // A dither, so the dim shows no bands.
        Draw.Dither(ctx, all, .07);
        using var gleam = Draw.RadialFrom(ctx, new((float)(w / 2), (float)(h / 2)),
            h * .30, w * .75, Draw.W(0, 0), Draw.W(0, .4));
        ctx.FillRectangle(all, gleam);
    }

    /// <summary>
    ///     The copy itself, the cover blurred and saturated, scaled to <paramref name="side" />.
    ///     <paramref name="soft" /> fades its edges out; without it they stay cut.
    /// </summary>
    public static void AuraCopy(ID2D1DeviceContext ctx, Artwork? art, double side, bool soft)
    {
        // The cover is recorded into a fixed 96-unit square and scaled to side later, so the
        // blur's strength is the same at any size.
        var n = 96f;
        using var source = Draw.Record(ctx, c => Artwork(c, art, Draw.R(0, 0, n, n), Draw.W(.30)));
        using var blur = new GaussianBlur(ctx);
        blur.SetInput(0, source, true);
        // The blur runs on the 96-unit square, so its strength relative to the cover does not
        // change with side.
        blur.StandardDeviation = 7; // ~14px: present, never a smear
        blur.BorderMode = BorderMode.Hard;
        using var saturate = new Saturation(ctx);
        using (var image = blur.Output)
        {
            saturate.SetInput(0, image, true);
        }

        saturate.Value = 1.35f;
        using var output = saturate.Output;
        // A unit square recorded above, scaled here, so the picture fills the floating cover whatever its side.
        var scale = Matrix3x2.CreateScale((float)(side / n));
        var view = ctx.Transform;
        // The scale is prepended, so the caller's transform still places the copy.
        ctx.Transform = scale * view;
        if (soft)
        {
            // The opacity brush is fully opaque out to 32% of the radius, then fades to
            // transparent at the square's edge.
            using var brush = Draw.Radial(ctx, new(n / 2, n / 2), n * .5,
                [(0.0, Draw.W(1)), (.32, Draw.W(1)), (1.0, Draw.W(1, 0))])!;
            ctx.PushLayer(new LayerParameters1
            {
                ContentBounds = new(0, 0, n, n),
                MaskTransform = Matrix3x2.Identity,
                Opacity = 1,
                OpacityBrush = brush,
                MaskAntialiasMode = AntialiasMode.PerPrimitive,
            }, null);
        }

        // The clip keeps the blur's spill inside the square. It is pushed inside the layer, so it
        // has to be popped before the layer.
        ctx.PushAxisAlignedClip(Draw.R(0, 0, n, n), AntialiasMode.Aliased);
        ctx.DrawImage(output, InterpolationMode.Linear, CompositeMode.SourceOver);
        ctx.PopAxisAlignedClip();
        if (soft)
        {
            ctx.PopLayer();
        }

        // The transform is restored only after the layer is popped, because the layer's bounds
        // were given in the scaled space.
        ctx.Transform = view;
    }

    /// <summary>
    ///     The synced words, masked to fade at the strip's edges, each line scaled, blurred and dimmed by its
    ///     distance from the current one.
    /// </summary>
    public void Lyrics(ID2D1DeviceContext ctx, Vector2 o, double w, double h, double k, SceneLyrics lyrics, int current,
        Func<string, string> text)
    {
        // This vertical opacity mask, built from AuraLyricsLook.Mask, fades the lines near the
        // strip's top and bottom.
        using var reveal = Draw.Linear(ctx, new(o.X, o.Y), new(o.X, o.Y + (float)h),
            Draw.Stops(ctx, Needle.Desktop.AuraLyricsLook.Mask.Select(m => (m.Item1, Draw.W(1, m.Item2))).ToArray()))!;
        var layer = new LayerParameters1
        {
            ContentBounds = new(o.X, o.Y, o.X + (float)w, o.Y + (float)h),
            MaskTransform = Matrix3x2.Identity,
            Opacity = 1,
            OpacityBrush = reveal,
            MaskAntialiasMode = AntialiasMode.PerPrimitive,
        };
        // The layer is popped after WithShadow returns. Early returns inside the callback only end
        // the painting, so the push and pop stay paired.
        ctx.PushLayer(layer, null);
        Draw.WithShadow(ctx, Draw.W(0, .25), 8 * k, 0, 2 * k, c =>
        {
            if (lyrics.Status is SceneLyricsStatus.Loading)
            {
                // Three dots while the words load.
                var u = 1.6 * k;
                var y = o.Y + h / 2;
                for (var i = 0; i < 3; i++)
                {
                    // Dots are 6·u across, with centres 11·u apart. The first is inset by its
                    // radius, so it starts at o.X.
                    Draw.Solid(c, Draw.W(1, .45), b => Draw.FillCircle(c, new Vector2(o.X + (float)(3 * u + i * 11 * u), (float)y), 3 * u, b));
                }

                return;
            }

            if (lyrics.MessageKey is not null)
            {
                // A message in place of the words.
                using var layout = Draw.Text(tu, tt.DWrite, text(lyrics.MessageKey), 26 * k, Weight.Bold, w, TextAlignment.Leading);
                Draw.Solid(c, Draw.W(1, .6), b => c.DrawTextLayout(new(o.X, (float)(o.Y + (h - layout.Metrics.Height) / 2)), layout, b));
                return;
            }

            var grid = Needle.Desktop.AuraLyricsGrid.For(h, k, ctx.Dpi.Width / 96.0);
            var row = grid.Row;

            // The lines sit on the grid, offset so the current one is in place; the clip keeps them inside the strip.
            var top = o.Y + grid.Offset(current);
            // Text scaled up or blurred could spill past the strip. This clip keeps it inside.
            c.PushAxisAlignedClip(Draw.R(o.X, o.Y, w, h), AntialiasMode.Aliased);
            foreach (var line in lyrics.Lines)
            {
                // Line.Id is the line's index on the grid, so each line's top is a whole number of
                // rows from the current line's position.
                var lineTop = top + line.Id * row;
                // Lines more than one row outside the strip are skipped without being laid out.
                // The one-row margin keeps lines that are partly visible or scaled up.
                if (lineTop + row < o.Y - row || lineTop > o.Y + h + row)
                {
                    continue;
                }

                // distance is negative above the current line and positive below it. The look uses
                // it to scale, blur and dim the line.
                var distance = line.Id - current;
                using var layout = Draw.Text(tu, tt.DWrite, line.Text, 30 * k, Weight.Bold, w, TextAlignment.Leading);
                var ty = lineTop + (row - layout.Metrics.Height) / 2;
                var s = (float)Needle.Desktop.AuraLyricsLook.Scale(distance);
                var blur = Needle.Desktop.AuraLyricsLook.Blur(distance) * k;
                // Unblurred lines are drawn directly, which avoids the cost of an offscreen blur
                // pass.
                if (blur > 0)
                {
                    Draw.Blurred(c, blur, false, cc =>
                    {
                        var transform = cc.Transform;
                        // The scale is about the line's left edge and row middle, so it grows in
                        // place rather than drifting. The previous transform is restored
                        // afterwards.
                        cc.Transform = Matrix3x2.CreateScale(s, s, new(o.X, (float)(lineTop + row / 2))) * transform;
                        Draw.Solid(cc, Draw.W(1, Needle.Desktop.AuraLyricsLook.Opacity(distance)), b => cc.DrawTextLayout(new(o.X, (float)ty), layout, b));
                        cc.Transform = transform;
                    });
                }
                else
                {
                    var transform = c.Transform;
                    c.Transform = Matrix3x2.CreateScale(s, s, new(o.X, (float)(lineTop + row / 2))) * transform;
                    Draw.Solid(c, Draw.W(1, Needle.Desktop.AuraLyricsLook.Opacity(distance)), b => c.DrawTextLayout(new(o.X, (float)ty), layout, b));
                    c.Transform = transform;
                }
            }

            c.PopAxisAlignedClip();
        });
        ctx.PopLayer();
    }

    /// <summary>
    ///     One line of the words, a column's width, at a given blur and size, centred in its row.
    /// </summary>
    public void LyricLine(ID2D1DeviceContext ctx, Vector2 o, double w, double row, double k, string line, double blur,
        double size)
    {
        using var layout = Draw.Text(tu, tt.DWrite, line, 30 * k, Weight.Bold, w, TextAlignment.Leading);
        // The text is centred vertically in a row of the given height, starting at o.Y.
        var ty = o.Y + (row - layout.Metrics.Height) / 2;
        Draw.WithShadow(ctx, Draw.W(0, .25), 8 * k, 0, 2 * k, c =>
        {
            if (blur > 0)
            {
                Draw.Blurred(c, blur, false, Layout);
                return;
            }

            Layout(c);
            return;

            void Layout(ID2D1DeviceContext cc)
            {
                // Scaled about the line's own left and middle, so it grows in place.
                var transform = cc.Transform;
                // At size 1, the transform is left untouched.
                if (size != 1)
                {
                    cc.Transform = Matrix3x2.CreateScale((float)size, (float)size, new(o.X, (float)(o.Y + row / 2))) * transform;
                }

                Draw.Solid(cc, Draw.W(1, 1), b => cc.DrawTextLayout(new(o.X, (float)ty), layout, b));
                cc.Transform = transform;
            }
        });
    }

    #endregion
}
