/*
 * Paints the lock-screen media card through a LockPainter. Body draws the card's shadow and glass,
 * then picks one of three content layouts (device list, roomy player or compact player) and passes
 * it to Lifted. Lifted records that content once and draws it over two shadow passes, unless the
 * computed shadow alpha is near zero. Every size is a design value multiplied by cu, so the whole
 * card scales from one unit. Scrub and CoverShadow draw the progress bar and the cover's shadow
 * separately, and ScrubBox and ScrubRoom supply the geometry callers use to place them.
 */
using System;
using System.Linq;
using Needle.Audio;
using Needle.Lock;
using Needle.Rendering;
using Vortice.Direct2D1;

namespace Needle.App.Lock;

/// <summary>
/// Draws a lock card with Direct2D.
/// </summary>
internal sealed class CardPainter(LockPainter p)
{
    // Everything on the card is drawn into a command list and replayed, so the fade and the
    // lift apply to all of it at once.
    public void Body(ID2D1DeviceContext ctx, float m, float cu, CardShape shape, CardContent c)
    {
        // The card rectangle starts at margin m on both axes, and its base size and corner are
        // scaled by cu. For example, a base 100 wide at cu 2 is 200 pixels.
        var b = shape.Base;
        var w = (float)b.Width * cu;
        var h = (float)b.Height * cu;
        var corner = (float)shape.Corner * cu;
        var r = new System.Drawing.RectangleF(m, m, w, h);

        // The card's shadow and glass are drawn only when HasCard accepts the clamped opacity. The
        // content below is drawn in every case, through Lifted.
        var op = CardLook.Clamp(c.Opacity);
        if (CardLook.HasCard(op))
        {
            // The shadow is cast by a solid black rounded rectangle that matches the card's
            // outline, and CardShadow(op) sets its strength.
            p.Shadow(ctx, 10 * cu, 4 * cu, CardLook.CardShadow(op), cx =>
            {
                using var brush = cx.CreateSolidColorBrush(LockPainter.Black(1));
                using var rounded = p.Rounded(r, corner);
                cx.FillGeometry(rounded, brush);
            }, false);
            // At full opacity the glass is drawn directly and no layer is pushed. Below that, it
            // is wrapped in a layer at opacity op.
            if (op >= 1) p.CardGlass(ctx, r, corner, cu, c.Glass);
            else Faded(ctx, op, () => p.CardGlass(ctx, r, corner, cu, c.Glass));
        }

        Lifted(ctx, cu, op, cx =>
        {
            var at = new System.Numerics.Vector2(m, m);
            // The device list takes precedence over both player layouts, and shape.Roomy chooses
            // the larger player.
            if (c.ShowDevices) Devices(cx, at, cu, shape, c);
            else if (shape.Roomy) Roomy(cx, at, cu, c);
            else Player(cx, at, cu, c);
        });
    }

    private static void Faded(ID2D1DeviceContext ctx, double opacity, Action draw)
    {
        // The content bounds are very large so the layer does not clip what is drawn. Its opacity
        // applies evenly to everything drawn between PushLayer and PopLayer, which must stay
        // paired.
        var layer = new LayerParameters1
        {
            ContentBounds = new System.Drawing.RectangleF(-100000, -100000, 200000, 200000),
            MaskAntialiasMode = AntialiasMode.PerPrimitive,
            MaskTransform = System.Numerics.Matrix3x2.Identity,
            Opacity = (float)opacity,
        };
        ctx.PushLayer(layer, null);
        draw();
        ctx.PopLayer();
    }

    // Everything on the card's content at the opacity the card has been fading and lifting to.
    public void Lifted(ID2D1DeviceContext ctx, float cu, double opacity, Action<ID2D1DeviceContext> draw)
    {
        // Soft gives the blur, vertical offset and alpha for this opacity. When the alpha is at or
        // below 0.001, that shadow could not be seen, so draw goes through p.Shadow with only the
        // fixed small shadow (2 cu blur, 0.5 cu offset, 0.35 alpha), the same one the second Shade
        // call draws.
        var (blur, offsetY, alpha) = CardLook.Soft(opacity);
        if (alpha <= 0.001)
        {
            p.Shadow(ctx, 2 * cu, 0.5f * cu, 0.35, draw, true);
            return;
        }

        // The content is recorded once so both shadows and the final draw replay the same drawing.
        // The shadows are drawn first so the content lands on top of them.
        using var list = p.Record(draw);
        Shade(ctx, list, blur * cu, (float)offsetY * cu, alpha);
        Shade(ctx, list, 2 * cu, 0.5f * cu, 0.35);
        ctx.DrawImage(list);
    }

    private static void Shade(ID2D1DeviceContext ctx, ID2D1CommandList list,
        double radius, float y, double alpha)
    {
        // The blur deviation is half the radius. For example, a blur of 10 at cu 2 gives a radius
        // of 20 and a deviation of 10. The output is then shifted down by y.
        using var shadow = new Vortice.Direct2D1.Effects.Shadow(ctx)
        {
            BlurStandardDeviation = (float)(radius / 2),
            Color = new System.Numerics.Vector4(0, 0, 0, (float)alpha),
        };
        shadow.SetInput(0, list, true);
        ctx.DrawImage(shadow.Output, new System.Numerics.Vector2(0, y));
    }

    public static string Title(Needle.Media.Track? t)
    {
        // With no track, or an empty title, the localized not-playing text is used instead.
        var title = t?.Title;
        return string.IsNullOrEmpty(title) ? Needle.Localization.Strings.Get("Player.NotPlaying") : title;
    }

    public static string Artist(Needle.Media.Track? t)
    {
        // A track with a title but no artist returns an empty string, so only the title shows. A
        // null track, or one with an empty title, gets the localized prompt.
        var artist = t?.Artist;
        if (!string.IsNullOrEmpty(artist)) return artist;
        return t != null && t.Title.Length > 0
            ? "" : Needle.Localization.Strings.Get("Mini.PlaySomething");
    }

    private void SongTitle(ID2D1DeviceContext x, float left, float midY, float room,
        float cu, Needle.Media.Track? t, float titleSize, float artistSize)
    {
        // Both lines are laid out to the same width, room.
        using var title = p.Layout(Title(t), titleSize * cu, Weight.Semibold, FontDesign.Default, room, false, true);
        using var artist = p.Layout(Artist(t), artistSize * cu, Weight.Regular, FontDesign.Default, room, false, true);
        var th = LockPainter.Height(title);
        var ah = LockPainter.Height(artist);
        var gap = 1 * cu;
        // Title and artist are centred as one block on midY. For example, at cu 1 with th 14 and
        // ah 12, the block is 27 tall, so the title starts at midY - 13.5 and the artist at midY +
        // 1.5.
        var yT = midY - (th + gap + ah) / 2;
        p.Text(x, title, new System.Numerics.Vector2(left, yT), LockPainter.White(1));
        p.Text(x, artist, new System.Numerics.Vector2(left, yT + th + gap), LockPainter.White(0.75));
    }

    // Controls beside a cover: song and artist stacked, a backward, play/pause, a forward,
    // and the output button when it is wanted.
    private void Player(ID2D1DeviceContext x, System.Numerics.Vector2 at, float cu, CardContent c)
    {
        var t = c.Track;
        // Content is inset 10 and 8 units and is 184 units wide. The text starts 42 units in, past
        // the cover, so its width is 142 units.
        var left = at.X + 10 * cu;
        var top  = at.Y + 8 * cu;
        var w    = 184 * cu;
        var artLeft = left + 42 * cu;

        SongTitle(x, artLeft, top + 17 * cu, left + w - artLeft, cu, t, 10.5f, 9.5f);

        // The transport row sits 64 units below top, centred, with backward and forward 36 units
        // to either side of play/pause.
        var cY = top + 64 * cu;
        var cx = left + w / 2;
        // Video tracks swap the skip glyphs for the gobackward.15 and goforward.15 glyphs, and a
        // null track counts as not video.
        var video = t?.Video == true;

        p.Glyph(x, video ? "gobackward.15" : "backward.fill", 9 * cu, new System.Numerics.Vector2(cx - 36 * cu, cY), LockPainter.White(1));
        p.Glyph(x, t?.Playing == true ? "pause.fill" : "play.fill", 11 * cu, new System.Numerics.Vector2(cx, cY), LockPainter.White(1));
        p.Glyph(x, video ? "goforward.15" : "forward.fill", 9 * cu, new System.Numerics.Vector2(cx + 36 * cu, cY), LockPainter.White(1));

        if (c.Output)
        {
            // The output button sits 10 units in from the right edge and is drawn without
            // highlight.
            OutputButton(x, new System.Numerics.Vector2(left + w - 10 * cu, cY), cu, c, false);
        }
    }

    private void Roomy(ID2D1DeviceContext x, System.Numerics.Vector2 at, float cu, CardContent c)
    {
        var t = c.Track;

        var b = LockLayout.BarePadding;
        var left = at.X + (float)b.Leading * cu;
        var top  = at.Y + (float)b.Top * cu;
        // The content width is the 204-unit card less the leading and trailing padding.
        var cw = (float)(204 - b.Leading - b.Trailing) * cu;

        var artLeft = left + 43 * cu;

        SongTitle(x, artLeft, top + 18 * cu,
            left + cw - 4 * cu - 7.5f * cu - 4 * cu - artLeft,
            cu, t, 9.5f, 8.5f);

        var cY = top + 68 * cu;
        var video = t?.Video == true;
        // The shuffle glyph appears only for non-video tracks that report a shuffle state, so a
        // null state hides it. It is dimmed to 0.45 when shuffle is off.
        if (!video && t?.Shuffle is { } shuffle)
        {
            p.Glyph(x, "shuffle", 8.5f * cu, new System.Numerics.Vector2(left + 10 * cu, cY),
                LockPainter.White(shuffle ? 1 : 0.45));
        }

        var gcx = left + cw / 2;
        p.Glyph(x, video ? "gobackward.15" : "backward.fill", 11 * cu, new System.Numerics.Vector2(gcx - 41 * cu, cY), LockPainter.White(1));
        p.Glyph(x, t?.Playing == true ? "pause.fill" : "play.fill", 13 * cu, new System.Numerics.Vector2(gcx, cY), LockPainter.White(1));
        p.Glyph(x, video ? "goforward.15" : "forward.fill", 11 * cu, new System.Numerics.Vector2(gcx + 41 * cu, cY), LockPainter.White(1));

        if (c.Output)
        {
            OutputButton(x, new System.Numerics.Vector2(left + cw - 10 * cu, cY), cu, c, false);
        }
    }

    /// <summary>
    /// Speakers on a portable machine show a laptop. Bluetooth devices whose name contains
    /// "speaker", in any case, show a speaker and the rest show headphones. Unlisted kinds fall
    /// back to a speaker.
    /// </summary>
    private static string OutputSymbol(OutputDevice d, bool portable) => d.Kind switch
    {
        OutputKind.Speakers => portable ? "laptopcomputer" : "hifispeaker",
        OutputKind.Headphones => "headphones",
        OutputKind.Bluetooth => d.Name.Contains("speaker", StringComparison.OrdinalIgnoreCase)
            ? "hifispeaker" : "headphones",
        OutputKind.Hdmi or OutputKind.DisplayPort => "display",
        _ => "hifispeaker",
    };
    private static string CurrentSymbol(CardContent c)
    {
        // If no output matches CurrentOutput, the laptop glyph is shown.
        var device = c.Outputs.FirstOrDefault(o => o.Id == c.CurrentOutput);
        return device == null ? "laptopcomputer"
            // The same kinds the rows beside it use, so the button and a tap on its row agree.
            : OutputSymbol(device, c.Portable);
    }

    private void OutputButton(ID2D1DeviceContext x, System.Numerics.Vector2 centre, float cu,
        CardContent c, bool highlighted)
    {
        // Only Devices passes highlighted: it adds a 9-unit translucent disc and draws the glyph
        // in full white instead of at 0.6.
        if (highlighted)
        {
            using var brush = x.CreateSolidColorBrush(LockPainter.White(0.18));
            x.FillEllipse(new Ellipse(centre, 9 * cu, 9 * cu), brush);
        }
        var sym = CurrentSymbol(c);
        p.Glyph(x, sym, LockPainter.OutputGlyph(sym, 9 * cu), centre,
            LockPainter.White(highlighted ? 1 : 0.6));
    }

    private void Devices(ID2D1DeviceContext x, System.Numerics.Vector2 at, float cu,
        CardShape shape, CardContent c)
    {
        var pad = shape.Pad;
        var left = at.X + (float)pad.Leading * cu;
        var top  = at.Y + (float)pad.Top * cu;
        var inner = (float)shape.Inner * cu;
        var listH = (float)shape.ListHeight * cu;

        var y = top;
        // At most three outputs are shown, starting at DeviceTop. Rows are 16.5 units apart, and
        // each row's centre line is 8.25 units below its top.
        foreach (var d in c.Outputs.Skip(c.DeviceTop).Take(3))
        {
            var current = d.Id == c.CurrentOutput;
            var tint = current ? 1 : 0.75;
            var sym = OutputSymbol(d, c.Portable);
            p.Glyph(x, sym, LockPainter.OutputGlyph(sym, 9 * cu), new System.Numerics.Vector2(left + 7 * cu, y + 8.25f * cu), LockPainter.White(tint));
            // The name's width excludes the 21-unit glyph column, and the current row gives up 14
            // more units for its checkmark.
            var width = inner - 21 * cu - (current ? 14 * cu : 0);
            using var name = p.Layout(d.Name, 10 * cu, current ? Weight.Semibold : Weight.Regular, FontDesign.Default,
                width, false, true);
            p.Text(x, name, new System.Numerics.Vector2(left + 21 * cu, y + 8.25f * cu - LockPainter.Height(name) / 2),
                LockPainter.White(tint));
            if (current)
            {
                p.Glyph(x, "checkmark", 8 * cu, new System.Numerics.Vector2(left + inner - 5 * cu, y + 8.25f * cu), LockPainter.White(1));
            }
            y += 33 * cu / 2;
        }

        // The volume row sits 14 units below the bottom of the list.
        var controlY = top + listH + 6 * cu + 8 * cu;
        p.Glyph(x, "speaker.fill", 7 * cu, new System.Numerics.Vector2(left + 4 * cu, controlY), LockPainter.White(0.7));

        var slideL = left + 14 * cu;
        // The slider's right end leaves 38 units for the loud-speaker glyph and the output button.
        var slideR = left + inner - 20 * cu - 12 * cu - 6 * cu;
        var holdMax = (float)(c.VolumeHeld ? 5 : 3);
        var hold = holdMax * cu;
        using (var track = x.CreateSolidColorBrush(LockPainter.White(0.25)))
            x.FillRoundedRectangle(new RoundedRectangle
            {
                Rect = new System.Drawing.RectangleF(slideL, controlY - hold / 2, slideR - slideL, hold),
                RadiusX = hold / 2,
                RadiusY = hold / 2,
            }, track);
        // The fill is at least as wide as the track is thick, so volume 0 still shows a round dot.
        // On a 100-pixel track, volume 0.4 fills 40 pixels.
        var fill = Math.Max(hold, (slideR - slideL) * (float)Math.Clamp(c.Volume, 0, 1));
        using (var selected = x.CreateSolidColorBrush(LockPainter.White(0.9)))
            x.FillRoundedRectangle(new RoundedRectangle
            {
                Rect = new System.Drawing.RectangleF(slideL, controlY - hold / 2, fill, hold),
                RadiusX = hold / 2,
                RadiusY = hold / 2,
            }, selected);
        p.Glyph(x, "speaker.wave.3.fill", 7 * cu, new System.Numerics.Vector2(slideR + 10 * cu, controlY), LockPainter.White(0.7));

        OutputButton(x, new System.Numerics.Vector2(left + inner - 10 * cu, controlY), cu, c, true);
    }

    public static (float X, float Y, float Side, float Corner) ScrubBox(CardShape shape, float cu)
    {
        var inner = (float)shape.Inner * cu;
        var side = 14 * cu;
        // Returns the leading-pad x, a y centred on ScrubY, the inner width, and the 14-unit side
        // as the fourth value.
        return ((float)shape.Pad.Leading * cu, (float)shape.ScrubY * cu - side / 2, inner, side);
    }

    public static float ScrubRoom(float cu, double opacity) => (float)CardLook.LiftRoom(opacity) * cu;

    public void Scrub(ID2D1DeviceContext x, float inner, float height, float room, float cu, CardShape shape,
        double shown, double duration, bool held, double opacity)
    {
        // Flooring the duration at 1 keeps shown / duration finite when the duration is zero or
        // missing.
        duration = Math.Max(duration, 1);
        var timeAlpha = held ? 1.0 : 0.75;
        double lWidth, rWidth;
        float sz;
        // The roomy shape uses narrower time columns and a smaller font.
        if (!shape.Roomy) { lWidth = 22; rWidth = 24; sz = 8; } else { lWidth = 17; rWidth = 21; sz = 7; }
        var lw = (float)Media.Formats.TimeWidth(duration, lWidth) * cu;
        var rw = (float)Media.Formats.TimeWidth(duration, rWidth) * cu;
        // room offsets both axes, so the bar's centre line is room plus half of height.
        var mid = room + height / 2;
        Lifted(x, cu, opacity, ctx =>
        {
            using (var left = p.Layout(Media.Formats.Time(shown), sz * cu, Weight.Medium, FontDesign.Default, 4000, true, false))
                p.Text(ctx, left, new System.Numerics.Vector2(room, mid - LockPainter.Height(left) / 2), LockPainter.White(timeAlpha));
            // The remaining time is right-aligned against room + inner.
            using (var negative = p.Layout("-" + Media.Formats.Time(duration - shown), sz * cu, Weight.Medium, FontDesign.Default, 4000, true, false))
                p.Text(ctx, negative, new System.Numerics.Vector2(room + inner - LockPainter.Width(negative), mid - LockPainter.Height(negative) / 2), LockPainter.White(timeAlpha));

            var slideL = room + lw + 4 * cu;
            var slideR = room + inner - rw - 4 * cu;
            // Holding the scrubber thickens the track from 2.5 to 5 units.
            var holdMax = held ? 5 : 2.5f;
            var hold = holdMax * cu;
            using (var track = ctx.CreateSolidColorBrush(LockPainter.White(0.25)))
                ctx.FillRoundedRectangle(new RoundedRectangle
                {
                    Rect = new System.Drawing.RectangleF(slideL, mid - hold / 2, slideR - slideL, hold),
                    RadiusX = hold / 2,
                    RadiusY = hold / 2,
                }, track);
            // For example, 30 of 120 seconds on a 200-pixel track fills 50 pixels, and never less
            // than the track's thickness.
            var fill = Math.Max(hold, (slideR - slideL) * (float)Math.Clamp(shown / duration, 0, 1));
            using (var selected = ctx.CreateSolidColorBrush(LockPainter.White(0.9)))
                ctx.FillRoundedRectangle(new RoundedRectangle
                {
                    Rect = new System.Drawing.RectangleF(slideL, mid - hold / 2, fill, hold),
                    RadiusX = hold / 2,
                    RadiusY = hold / 2,
                }, selected);
        });
    }

    public void CoverShadow(ID2D1DeviceContext ctx, float side, float m, float u, float corner, double opacity)
    {
        // The cover shadow is a blurred, rounded black square of size side placed at margin m.
        // CardLook sets its deviation and alpha from the opacity, and the deviation is scaled by
        // u.
        var (deviation, alpha) = CardLook.CoverShadow(opacity);
        p.Blurred(ctx, deviation * u, x =>
        {
            using var brush = x.CreateSolidColorBrush(LockPainter.Black(alpha));
            x.FillRoundedRectangle(new RoundedRectangle
            {
                Rect = new System.Drawing.RectangleF(m, m, side, side),
                RadiusX = corner,
                RadiusY = corner,
            }, brush);
        });
    }
}
