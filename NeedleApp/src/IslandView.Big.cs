/*
 * Builds the expanded island: a row of tab pills with an optional style toggle and a tray count,
 * then the body of the selected tab. The Need tab lays out, left to right, the music or video
 * block, a divider, a circle, another divider, the current widget and a widget picker strip. Each
 * tappable control adds an entry to `hits`, some with an action and a hover square. The progress
 * bar works in two steps: BigScrub stores its target in `bigScrub`, then UpdateBigScrub redraws
 * the time labels and MoveBigLine reuses or rebuilds the capsules cached in `bigLine`.
 */
using System.Numerics;
using Windows.UI.Composition;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using Needle.Island;
using Needle.Localization;
using Needle.Media;
using Needle.Rendering;
using Needle.Rendering.M9;
using Needle.Weather;

namespace Needle.App;

public sealed partial class IslandView
{
    // MARK: The tasks

    void BigIsland(ContainerVisual l, float w, float h, float nh)
    {
        // Running left edge for the tab pills, starting at a 14 pt inset.
        float x = 14;

        foreach ((var tab, var key, var sf) in new[] { (BigTab.Need, "M9.Big.Need", "music.note.house"), (BigTab.Ley, "M9.Big.Ley", "tray") })
        {
            bool selected = state.BigTab == tab;
            string title = Strings.Get(key);
            // Pill width is 24 for the glyph area, plus the title width, plus 8 trailing padding;
            // a 40 pt title gives a 72 pt pill.
            float tw = 24 + Sk.Measure(title, 11.5f, Weight.Semibold).X + 8;
            Picture(l, x, nh / 2 - 11, new(tw, 22), ctx =>
            {
                // Only the selected pill gets a fill, and radius 11 on a 22 pt height makes it a
                // capsule.
                if (selected) { Sketch.FillRound(ctx, Sketch.R(0, 0, tw, 22), 11, W(0.16f)); }
                var color = W(selected ? 1.0f : 0.5f);
                Sk.Glyph(ctx, sf, 10, new(14, 11), color);
                Sk.Text(ctx, title, 11.5f, Weight.Semibold, new(24, 11 - Sk.Measure(title, 11.5f, Weight.Semibold).Y / 2), color);
            });
            // The hit rectangle matches the pill. A tap calls Ask with a request name and does not
            // set the tab itself.
            hits.Add(new("tab." + key, new(x, nh / 2 - 11, tw, 22), () => Ask(tab == BigTab.Need ? "big.need" : "big.ley")));
            // Pills sit 4 pt apart.
            x += tw + 4;
        }

        // Reserve passed to TrayCount, which grows by 28 when the style button takes the right
        // edge.
        float x0 = 14;
        if (state.BigStyle)
        {
            var circle = paint.Capsule(new(22, 22), Painter.White(0.12), 11);
            var arrows = StyleArrows("arrow.down.right.and.arrow.up.left");
            Put(l, circle, 36, nh / 2 - 11, "right");
            Put(l, arrows, 36, nh / 2 - 11, "right");
            // The hit rectangle is a 22 pt square whose left edge is w - 36.
            hits.Add(new("style", new(w - 14 - 22, nh / 2 - 11, 22, 22), () => OnToggleStyle?.Invoke()));
            x0 += 28;
        }
        TrayCount(l, w, nh, x0);

        float y0 = nh + 6;
        // The body starts 6 pt below the tab row and leaves 18 pt on each side (w - 36) and 14 pt
        // at the bottom.
        float bw = w - 36, bh = h - y0 - 14;

        if (state.BigTab == BigTab.Need)
        {
            NeedTab(l, 18, y0, bw, bh);
        }
        else
        {
            LeyTab(l, 18, y0, bw, bh);
        }
    }

    // MARK: Need tab

    void NeedTab(ContainerVisual l, float x0, float y0, float bw, float bh)
    {
        // Music
        MusicBlock(l, x0 - 9, y0 + 4, 245);
        // The music block starts 9 pt left of x0 and is 245 wide, so it ends at x0 + 236; the
        // divider follows after a 14 pt gap.
        float x = x0 + 236 + 14;
        Picture(l, x, y0 + 4, new(1, bh - 8), ctx =>
            Sketch.FillRound(ctx, Sketch.R(0, 0, 1, bh - 8), 0, W(0.08f)));
        x += 14.5f;

        // The 104 pt circle is centered vertically, and the advance of 118 is 104 plus a 14 pt
        // gap.
        TwoSidedCircle(l, x, y0 + bh / 2 - 52, 104);
        x += 118;

        Picture(l, x, y0 + 4, new(1, bh - 8), ctx =>
            Sketch.FillRound(ctx, Sketch.R(0, 0, 1, bh - 8), 0, W(0.08f)));
        x += 14.5f;

        // The widget gets whatever width remains before the 28 pt strip and its 14 pt gap.
        float ww = x0 + bw - 28 - 14 - x;
        Widget(l, x, y0, ww, bh);
        float strip = x0 + bw - 28;
        var widgets = Enum.GetValues<BigWidget>();
        // The picker strip has one 29 pt row per BigWidget value, with each glyph centered at (14,
        // 12 + i*29).
        Picture(l, strip, y0, new(28, widgets.Length * 29), ctx =>
        {
            for (int i = 0; i < widgets.Length; i++)
            {
                Sk.Glyph(ctx, BigWidgets.Symbol(widgets[i]), 12, new(14, 12 + i * 29), W(0.45f));
            }
        });
        for (int i = 0; i < widgets.Length; i++)
        {
            // Copied into a local so each lambda captures its own widget and not the shared loop
            // index.
            var wgt = widgets[i];
            // Each hit is 26 tall on a 29 pt pitch. It sets the widget directly and repaints,
            // unlike the tabs.
            hits.Add(new(
                "widget." + BigWidgets.Key(wgt),
                new(strip, y0 + i * 29, 28, 26),
                () => { state.Widget = wgt; Repaint(); }));
        }
    }

    void MusicBlock(ContainerVisual l, float x0, float y0, float width)
    {
        var t = track;
        // Video tracks use their own layout. The return skips everything below, including
        // BigScrub, which VideoBlock calls itself.
        if (t?.Video == true) { VideoBlock(l, x0, y0, width, t); return; }
        var cover = c.CreateSpriteVisual();
        cover.Size = new(72f, 72f);
        cover.Brush = paint.Cover(artwork, new(72, 72), Painter.Gray(0.2));
        var clip = c.CreateRoundedRectangleGeometry();
        clip.Size = new(72, 72);
        clip.CornerRadius = new(14, 14);
        cover.Clip = c.CreateGeometricClip(clip);
        // With no track the cover is a 0.4 placeholder; while lifted it is hidden; otherwise it is
        // opaque.
        cover.Opacity = t == null ? 0.4f : state.CoverLifted ? 0 : 1;
        Put(l, cover, x0, y0);
        // The cover hit has no action and is registered only when a track exists.
        if (t != null) hits.Add(new("bigcover", new(x0, y0, 72, 72)));

        float x = x0 + 72 + 12, w = width - 72 - 12;
        // The title is 26 pt narrower when a track exists, which leaves room for the wave drawn
        // near the right edge.
        var title = paint.Text(t?.Title is { Length: > 0 } ? t.Title : Strings.Get("Player.NotPlaying"), 13.5f, Weight.Semibold, Painter.White(1), w - (t != null ? 26 : 0));
        var artist = paint.Text(t?.Artist ?? Strings.Get("Mini.PlaySomething"), 11.5f, Weight.Regular, Painter.White(0.55), w);
        Put(l, title, x, y0);
        Put(l, artist, x, y0 + title.Size.Y + 2);
        if (t != null)
        {
            var wave = Wave(playerBars);
            TintWave(playerBars);
            Put(l, wave, x0 + width - 17, y0 + 3);
            Animate(playerBars, t.Playing);
        }
        // bottom is the vertical center of the button row, 12 pt above the cover's bottom edge. y
        // is the horizontal center of the current button and moves 44 per button.
        float bottom = y0 + 72 - 12, y = x + 11;

        foreach ((var key, var sf, var size, var action) in new (string, string, float, Action)[]
        {
            ("previous", t?.Video == true ? "gobackward.15" : "backward.fill", 13, () => OnPrevious?.Invoke()),
            ("playpause", t?.Playing == true ? "pause.fill" : "play.fill", 18, () => OnPlayPause?.Invoke()),
            ("next", t?.Video == true ? "goforward.15" : "forward.fill", 13, () => OnNext?.Invoke()),
        })
        {
            // The hover region is max(size + 10, 24) + 6: 29 for the 13 pt glyphs and 34 for the
            // 18 pt one.
            float region = MathF.Max(size + 10, 24) + 6;
            var lift = HoverSquare(region);
            Put(l, lift, y - region / 2, bottom - region / 2);
            var glyph = paint.Glyph(sf, size, Painter.White(1), size + 12);
            Put(l, glyph, y - glyph.Size.X / 2, bottom - glyph.Size.Y / 2);
            // Without a track the buttons are still drawn but get no hit region.
            if (t != null) hits.Add(new(key, new(y - 15, bottom - 12, 30, 24), action, null, lift));
            y += 44;
        }

        BigScrub(l, x0, y0 + 72 + 16, width, t);
    }

    // MARK: The big Video block

    void VideoBlock(ContainerVisual l, float x0, float y0, float width, Track t)
    {
        // The original origin and width are kept for the scrub bar, which spans the full block;
        // everything else shifts 9 pt right.
        float originX = x0, originWidth = width;
        x0 += 9; width -= 9;

        var thumb = c.CreateSpriteVisual();
        thumb.Size = new(108, 61);
        thumb.Brush = paint.Cover(artwork, new(108, 61), Painter.Gray(0.2));
        var clip = c.CreateRoundedRectangleGeometry();
        clip.Size = thumb.Size;
        clip.CornerRadius = new(10, 10);
        thumb.Clip = c.CreateGeometricClip(clip);
        thumb.Opacity = state.CoverLifted ? 0 : 1;
        Put(l, thumb, x0, y0);
        // The 0.5 pt hairline is inset by 0.25 so the whole stroke stays inside the 108x61
        // thumbnail.
        Picture(l, x0, y0, new(108, 61), ctx =>
            Sketch.StrokeRound(ctx, Sketch.R(0.25f, 0.25f, 108 - 0.5f, 61 - 0.5f), 10, W(0.08f), 0.5f));

        // ty is the height of the thumbnail column measured from y0; the site label adds its
        // height plus 5.
        float ty = 61;
        if (t.Site is { Length: > 0 } site)
        {
            // An exact string match; only "YouTube" gets the red rectangle mark.
            bool youtube = site == "YouTube";
            var mark = paint.Glyph(youtube ? "play.rectangle.fill" : "play.circle.fill", 9,
                youtube ? Windows.UI.Color.FromArgb(255, 255, 51, 51) : Painter.White(0.7));
            var name = paint.Text(site, 9.5f, Weight.Medium, Painter.White(0.7), 108 - mark.Size.X - 3);
            float total = mark.Size.X + 3 + name.Size.X;
            // Mark, 3 pt gap and name are centered together under the thumbnail.
            float sx = x0 + (108 - total) / 2;
            float sy = y0 + 61 + 5;
            Put(l, mark, sx, sy + (name.Size.Y - mark.Size.Y) / 2);
            Put(l, name, sx + mark.Size.X + 3, sy);
            ty += 5 + name.Size.Y;
        }

        float x = x0 + 108 + 10, w = width - 108 - 10;
        // The title area leaves 6 + 16 pt on the right for the wave.
        float titleW = w - 6 - 16;
        float titleH;
        using (var titleFormat = Sk.Fonts.Format(12.5f, Weight.Semibold))
        {
            titleFormat.WordWrapping = WordWrapping.Wrap;
            using var titleLayout = Sk.Fonts.Layout(t.Title, titleFormat, titleW, 32.5f);
            // The title is measured with the same font and wrapping, capped at 32.5 and rounded
            // up. The minimum of 1 keeps the picture from being zero-sized when the title is
            // empty.
            titleH = MathF.Max(1, MathF.Ceiling(MathF.Min(titleLayout.Metrics.Height, 32.5f)));
        }

        var title = t.Title;
        Picture(l, x, y0, new(titleW, titleH), ctx =>
        {
            using var format = Sk.Fonts.Format(12.5f, Weight.Semibold);
            format.WordWrapping = WordWrapping.Wrap;
            using var sign = Sk.DWrite.CreateEllipsisTrimmingSign(format);
            // Text that overflows the measured box is cut at a character and ends with an
            // ellipsis.
            format.SetTrimming(new Trimming { Granularity = TrimmingGranularity.Character }, sign);
            using var layout = Sk.Fonts.Layout(title, format, titleW, titleH);
            using var ink = ctx.CreateSolidColorBrush(W(1.0f));
            ctx.DrawTextLayout(Vector2.Zero, layout, ink);
        });

        var wave = Wave(playerBars);
        TintWave(playerBars);
        Put(l, wave, x0 + width - 18, y0 + 3 - 1.5f);
        Animate(playerBars, t.Playing);
        var artist = paint.Text(t.Artist, 11, Weight.Regular, Painter.White(0.55), w);
        Put(l, artist, x, y0 + titleH + 3);

        // The controls go below whichever column is taller: thumbnail plus site, or title plus
        // artist.
        float bottom = y0 + MathF.Max(ty, titleH + 3 + artist.Size.Y);

        // When Controls is false, glyphs are drawn at 0.35 and no hits are added.
        var tint = t.Controls;
        float oy = bottom + 7 + 12;
        // The row is 25 + 26 + 28 + 26 + 25 = 130 wide, so it starts 65 left of the center.
        float bx = x0 + width / 2 - 65;
        foreach ((var key, var sf, var size, var action) in new (string, string, float, Action)[]
        {
            ("previous", "gobackward.15", 15, () => OnPrevious?.Invoke()),
            ("playpause", t.Playing ? "pause.fill" : "play.fill", 18, () => OnPlayPause?.Invoke()),
            ("next", "goforward.15", 15, () => OnNext?.Invoke()),
        })
        {
            float region = MathF.Max(size + 10, 24) + 6;
            var lift = HoverSquare(region);
            Put(l, lift, bx + (size + 10) / 2 - region / 2, oy - region / 2);
            var glyph = paint.Glyph(sf, size, Painter.White(tint ? 1 : 0.35), size + 10);
            Put(l, glyph, bx + (size + 10) / 2 - glyph.Size.X / 2, oy - glyph.Size.Y / 2);
            if (tint) hits.Add(new(key, new(bx, oy - 12, size + 10, 24), action, null, lift));
            bx += size + 10 + 26;
        }

        // The scrub bar is shown only for a positive duration, and uses the unshifted origin and
        // width.
        if (t.Duration > 0) BigScrub(l, originX, oy + 12 + 5, originWidth, t);
    }

    void BigScrub(ContainerVisual l, float x0, float py, float width, Track? t)
    {
        var live = c.CreateContainerVisual();
        live.RelativeSizeAdjustment = Vector2.One;
        // InsertAtTop draws the scrub above the block's other content, and the relative size makes
        // the container fill l.
        l.Children.InsertAtTop(live);
        // The sixth item is the labels picture; it is null until UpdateBigScrub draws one.
        bigScrub = (live, x0, py, width, t, null);
        UpdateBigScrub();
        // The scrub hit is added only when the track can be scrubbed.
        if (t != null && t.Duration > 0 && t.Controls)
        {
            (float lineX, float lineW) = BigScrubLine(Math.Max(t.Duration, 1), width);
            // The hit is 14U tall, centered on the line's y of py + 6.
            hits.Add(new("scrub", new(x0 + lineX, py + 6 - 7 * U, Math.Max(1, lineW), 14 * U)));
        }
    }

    static (float X, float W) BigScrubLine(double duration, float width)
    {
        float inset = 10f;
        float lift = 4 * U;
        // Left offset is one time-label width plus lift. The right reserve adds the 10 pt inset
        // that DrawBigScrub also uses for the right label. The line gets the rest.
        float left = (float)Formats.TimeWidth(duration, 22) * U + lift;
        float right = inset + (float)Formats.TimeWidth(duration, 24) * U + lift;
        return (left, width - left - right);
    }

    void UpdateBigScrub(double? scrub = null)
    {
        // Does nothing until BigScrub has recorded a target.
        if (bigScrub is not { } s) { return; }
        // The previous labels picture is removed and disposed so repeated updates don't stack
        // pictures.
        if (s.Item6 is { } old)
        {
            s.Item1.Children.Remove(old);
            old.Dispose();
        }

        var drawn = DrawBigScrub(s.Item1, s.Item2, s.Item3, s.Item4, s.Item5, scrub);
        // The tuple is a value, so it is copied, changed and stored back.
        var updated = s;
        updated.Item6 = drawn;
        bigScrub = updated;
        MoveBigLine(s.Item1, s.Item2, s.Item3, s.Item4, s.Item5, scrub);
    }

    void MoveBigLine(ContainerVisual into, float x0, float py, float width, Track? t, double? scrub)
    {
        // Duration is at least 1, so fractions stay finite with no track or a zero duration.
        double duration = Math.Max(t?.Duration ?? 0, 1);
        // A scrub value is a 0–1 fraction scaled to seconds; otherwise the live position is
        // clamped to the duration.
        double at = scrub is double d ? d * duration : Math.Min(PositionAt(now()), duration);
        (float lineX, float lineW) = BigScrubLine(duration, width);
        float alpha = t != null ? 1 : 0.3f;
        // The line is thicker while scrubbing. A thickness change forces a rebuild, because the
        // corner radius depends on it.
        float thick = (scrub != null ? 5f : 3.2f) * U;
        // Width never drops below the thickness, so zero progress still shows a round dot.
        float Width(double fraction) => MathF.Max(thick, lineW * (float)fraction);

        // The capsules are rebuilt when none is cached, when the container differs, or when the
        // thickness changed.
        if (bigLine is not { } line || !ReferenceEquals(line.Item1, into) || line.Item5 != thick)
        {
            // Old capsules are removed only when they belong to this same container.
            if (bigLine is { } stale && ReferenceEquals(stale.Item1, into))
            {
                into.Children.Remove(stale.Item2);
                into.Children.Remove(stale.Item3);
            }
            var tint = artwork?.Tint ?? Artwork.NoTint;
            // The track capsule is white at alpha round(63.75 × alpha): 64 normally and 19 when
            // dimmed.
            var time = ShapeCapsule(Windows.UI.Color.FromArgb((byte)Math.Round(63.75 * alpha), 255, 255, 255), lineW, thick).Shape;
            var (finished, rect) = ShapeCapsule(
                Windows.UI.Color.FromArgb((byte)Math.Round(tint.A * alpha), tint.R, tint.G, tint.B),
                lineW, thick);
            // The -1 offsets cancel the 1 pt padding that ShapeCapsule adds.
            Put(into, time, x0 + lineX - 1, py + 6 - thick / 2 - 1);
            Put(into, finished, x0 + lineX - 1, py + 6 - thick / 2 - 1);
            line = (into, time, finished, rect, thick);
            bigLine = line;
        }

        // Any running size animation is stopped first; otherwise it would override the size set
        // next.
        line.Item4.StopAnimation("Size");
        line.Item4.Size = new(Width(at / duration), thick);
        // The bar animates only when not scrubbing, while playing, with a real duration, and when
        // Still is false.
        if (scrub == null && t?.Playing == true && duration > 1 && !Still)
        {
            var grow = c.CreateVector2KeyFrameAnimation();
            grow.InsertKeyFrame(0, new(Width(at / duration), thick));
            grow.InsertKeyFrame(1, new(Width(1), thick), c.CreateLinearEasingFunction());
            // The animation grows linearly to full width over the time left. For a 200 s track at
            // 50 s, the width goes from 0.25 × lineW to lineW over 150 s, with a 0.1 s floor.
            grow.Duration = TimeSpan.FromSeconds(Math.Max(0.1, duration - at));
            line.Item4.StartAnimation("Size", grow);
        }
    }

    (ShapeVisual Shape, CompositionRoundedRectangleGeometry Rect) ShapeCapsule(Windows.UI.Color color, float width, float thick)
    {
        var rect = c.CreateRoundedRectangleGeometry();
        // The geometry sits 1 pt inside a visual 2 pt larger, so antialiased edges are not
        // clipped.
        rect.Offset = new(1f, 1f);
        rect.Size = new(width, thick);
        rect.CornerRadius = new(thick / 2, thick / 2);
        var shape = c.CreateSpriteShape(rect);
        shape.FillBrush = c.CreateColorBrush(color);
        var v = c.CreateShapeVisual();
        v.Size = new(width + 2f, thick + 2f);
        v.Shapes.Add(shape);
        return (v, rect);
    }

    SpriteVisual DrawBigScrub(ContainerVisual l, float x0, float py, float width, Track? t, double? scrub)
    {
        double duration = Math.Max(t?.Duration ?? 0, 1);
        double at = scrub is double d ? d * duration : Math.Min(PositionAt(now()), duration);
        float alpha = t != null ? 1 : 0.3f;
        var weight = Weight.Semibold;
        // Labels are drawn at 0.85 at rest and 1 while scrubbing, then scaled by the dim alpha.
        var times = W((scrub == null ? 0.85f : 1f) * alpha);

        // The labels are 12 tall and centered at y = 6, the same height as the line's py + 6.
        return Picture(l, x0, py, new(width, 12), ctx =>
        {
            string a = Formats.Time(at);
            string b = Formats.Time(duration);
            var sizeA = Sk.Measure(a, 8.4f, weight);
            Sk.Text(ctx, a, 8.4f, weight, new(0, 6 - sizeA.Y / 2), times, FontDesign.Default, true);
            var sizeB = Sk.Measure(b, 8.4f, weight);
            // The right label is right-aligned 10 pt from the edge, matching the inset in
            // BigScrubLine.
            Sk.Text(ctx, b, 8.4f, weight, new(width - 10 - sizeB.X, 6 - sizeB.Y / 2), times, FontDesign.Default, true);
        });
    }

    /// <summary>
    /// A null status means weather is off; any status other than the two named cases shows the
    /// finding text.
    /// </summary>
    static string WeatherNote(WeatherStatus? status) => status switch
    {
        WeatherStatus.NoLocation => Strings.Get("M9.Weather.NoLocation"),
        WeatherStatus.Failed => Strings.Get("M9.Weather.Failed"),
        null => Strings.Get("M9.Weather.Off"),
        _ => Strings.Get("M9.Weather.Finding"),
    };
}
