/*
 * Lays out the shelf's composition visuals: a header with a count label and two text actions, a
 * horizontally scrolling row of file tiles, an empty-state panel, two side-by-side drop zones and
 * a count pill. Each part draws Sk sprites into the caller's container through Picture and
 * registers click areas in hits, whose actions pass an id string to Ask. Tiles also records
 * leyViewWidth, leyRowWidth, leyRowArea and the visible tiles in leyCrosses. LeyPointer and
 * ScrollLey read these, so they only have effect after Tiles has run.
 */
namespace Needle.App;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Numerics;
using Needle.Island;
using Needle.Localization;
using Needle.Rendering;
using Needle.Rendering.M9;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using Windows.UI.Composition;
using Rect = Needle.Island.Rect;
using RectangleF = System.Drawing.RectangleF;

/// <summary>The Ley Shelf: a header with the file count and two actions, a scrolling row of files, and the drop zones.</summary>
public sealed partial class IslandView
{
    void Header(ContainerVisual l, float x0, float top, float bw, int count)
    {
        // The label is singular for exactly one file; any other count, zero included, goes through
        // the formatted plural string.
        var what = count == 1 ? Strings.Get("M9.Ley.OneFile") : Strings.Format("M9.Ley.Files", count);
        var share = Strings.Get("M9.Ley.ShareAll");
        var clear = Strings.Get("M9.Ley.Clear");
        var whatSize = Sk.Measure(what, 11, Weight.Semibold);
        var shareSize = Sk.Measure(share, 11, Weight.Semibold);
        var clearSize = Sk.Measure(clear, 11, Weight.Semibold);
        // All three labels are centred vertically on this line, 6.75 below the header top.
        var middle = top + 6.75f;
        Picture(l, x0, middle - whatSize.Y / 2, whatSize, ctx => Sk.Text(ctx, what, 11, Weight.Semibold, Vector2.Zero, W(0.5f)));
        // Clear sits flush with the right edge of the band, and Share ends 8 to its left.
        var clearX = x0 + bw - clearSize.X;
        var shareX = clearX - 8 - shareSize.X;
        Picture(l, shareX, middle - shareSize.Y / 2, shareSize, ctx => Sk.Text(ctx, share, 11, Weight.Semibold, Vector2.Zero, M9Art.Accent));
        Picture(l, clearX, middle - clearSize.Y / 2, clearSize, ctx => Sk.Text(ctx, clear, 11, Weight.Semibold, Vector2.Zero, W(0.5f)));
        // Each action's click area is its text widened by 4 on both sides and 20 tall around the
        // centre line, so it is easier to hit than the bare text.
        hits.Add(new Hit("ley.shareall", new Rect(shareX - 4, middle - 10, shareSize.X + 8, 20), () => Ask("ley.shareall")));
        hits.Add(new Hit("ley.clear", new Rect(clearX - 4, middle - 10, clearSize.X + 8, 20), () => Ask("ley.clear")));
    }

    void Tiles(ContainerVisual l, float x0, float rowTop, float bw, IReadOnlyList<string> files)
    {
        // The row is clipped and scrolls by offsetting its children; hovering a file shows its cross.
        leyViewWidth = bw;
        // Tiles are TileW wide with 12 between them, and there is no gap after the last one. For 3
        // files this gives 3 * TileW + 24, and for 0 files it gives -12, which the clamp below
        // treats as no overflow.
        leyRowWidth = files.Count * (TileW + 12) - 12;
        // The clamp keeps the scroll inside the overflow. This matters when files were removed or
        // the band got wider since the last scroll.
        LeyScroll = Math.Clamp(LeyScroll, 0, MathF.Max(0, leyRowWidth - leyViewWidth));

        var clip = c.CreateContainerVisual();
        clip.Size = new Vector2(bw, 86);
        // The 86-tall inset clip hides tiles that have scrolled past either edge. Moving the inner
        // row by -LeyScroll then scrolls everything inside it at once.
        clip.Clip = c.CreateInsetClip();
        Put(l, clip, x0, rowTop - 8, "left");
        var row = c.CreateContainerVisual();
        row.Offset = new Vector3(-LeyScroll, 0, 0);
        clip.Children.InsertAtTop(row);

        for (var f = 0; f < files.Count; f++)
        {
            var path = files[f];
            var tx = f * (TileW + 12);
            // Tiles more than one tile width beyond either edge of the view are not built at all.
            // The tiles just outside the edges are still built, so a small scroll does not show
            // gaps.
            if (tx + TileW < LeyScroll - TileW || tx > LeyScroll + bw + TileW)
                continue; // off-stage

            var tile = Tile(path);
            tile.Offset = new Vector3(tx, 8, 0);
            row.Children.InsertAtTop(tile);

            var cross = Sk.Sprite(new Vector2(16, 16), DrawCross);
            // The offset terms reduce to tx + TileW - 15, which puts the 16-square cross at the
            // tile's top-right corner.
            cross.Offset = new Vector3(tx + (TileW - Thumb) / 2 + Thumb + (TileW - Thumb) / 2 - 15, 1, 0);
            // This takes the current hover, so a rebuild does not hide a cross that is already
            // showing.
            cross.Opacity = path == leyHover ? 1 : 0;
            row.Children.InsertAtTop(cross);

            // Only what's actually visible is clickable.
            var hit = Clamp(new Rect(x0 + tx - LeyScroll, rowTop - 7, TileW, 85), x0, x0 + bw);
            // A tile that is fully hidden has no click area and no leyCrosses entry, so LeyPointer
            // can never show its cross.
            if (hit.Width <= 0)
                continue;
            hits.Add(new Hit("ley.file." + f, hit, null));
            leyCrosses.Add((path, hit, cross));
            var crossHit = Clamp(new Rect(x0 + tx - LeyScroll + (TileW - Thumb) / 2 + Thumb + (TileW - Thumb) / 2 - 16, rowTop - 8, 18, 18), x0, x0 + bw);
            // A per-iteration copy, because the click action captures it. The for variable f is
            // shared by every iteration.
            var index = f;
            if (crossHit.Width > 0)
                hits.Add(new Hit("ley.remove." + index, crossHit, () => Ask("ley.remove." + index)));
        }
        // ScrollLey uses this rectangle to decide whether the wheel is over the row.
        leyRowArea = new Rect(x0, rowTop - 8, bw, 86);
    }

    static Rect Clamp(Rect r, float left, float right)
    {
        // This keeps only the part of r that lies between left and right. For example, r at X -10
        // with width 50 against the range 0 to 100 becomes X 0 with width 40. A rectangle fully
        // outside the range gets width 0.
        var x = Math.Max(r.X, left);
        var x2 = Math.Min(r.Right, right);
        return new Rect(x, r.Y, Math.Max(0, x2 - x), r.Height);
    }

    SpriteVisual Tile(string path)
    {
        var name = Middle(LeyShelf.NameOf(path), 10, TileW);
        // LeyPicture is optional. When it is missing or returns null, the tile shows a generic
        // document glyph.
        var art = LeyPicture?.Invoke(path);
        return Sk.Sprite(new Vector2(TileW, 76), ctx =>
        {
            var box = Sketch.R((TileW - Thumb) / 2, 0, Thumb, Thumb);
            using var bmp = M9Art.Bitmap(ctx, art);
            // The fit needs the art's own dimensions, so both the bitmap and the art must be
            // present.
            if (bmp is not null && art is not null)
            {
                // Scales to fit inside the square and centres the image. For example, a 200×100
                // image becomes Thumb by Thumb/2 and is shifted down by Thumb/4.
                var scale = Math.Min(Thumb / art.Width, Thumb / art.Height); // fit
                var w = art.Width * scale;
                var h = art.Height * scale;
                ctx.DrawBitmap(bmp, new Vortice.RawRectF(box.X + (Thumb - w) / 2, box.Y + (Thumb - h) / 2, box.X + (Thumb + w) / 2, box.Y + (Thumb + h) / 2), 1f, InterpolationMode.HighQualityCubic, null, null);
            }
            else
            {
                Sk.Glyph(ctx, "doc", 26, new Vector2(35, 29), W(0.5f));
            }
            using var labels = Sk.Fonts.Format(10, Weight.Regular);
            labels.TextAlignment = TextAlignment.Center;
            labels.WordWrapping = WordWrapping.NoWrap;
            // The label is centred across the full tile width, one line high, starting 4 below the
            // thumbnail.
            using var layout = Sk.Fonts.Layout(name, labels, TileW, 14);
            using var brush = ctx.CreateSolidColorBrush(W(0.7f));
            var y = Thumb + 4;
            ctx.DrawTextLayout(new Vector2(0, y), layout, brush);
        });
    }

    /// <summary>A filename with the middle cut rather than the ends.</summary>
    string Middle(string name, float size, float width)
    {
        string Cut(string s, int keep)
        {
            // Left gets the larger half when keep is odd. For example, "report.pdf" with keep 5
            // becomes "rep…df".
            var left = (keep + 1) / 2;
            var right = keep - left;
            // Each boundary check steps back one character so a surrogate pair is never split: a
            // high surrogate cannot end the left part, and a low surrogate cannot start the right
            // part.
            if (left > 0 && char.IsHighSurrogate(s[left - 1]))
                left--;
            if (right > 0 && char.IsLowSurrogate(s[^right]))
                right--;
            return s[..left] + "…" + s[^right..];
        }
        if (Sk.Measure(name, size, Weight.Regular).X <= width)
            return name;
        // This binary search finds the largest number of kept characters whose cut form fits the
        // width. It relies on the measured width growing with keep. If nothing fits, it falls back
        // to keeping 1.
        var lo = 1;
        var hi = name.Length - 1;
        var best = 1;
        while (lo <= hi)
        {
            var keep = (lo + hi) / 2;
            if (Sk.Measure(Cut(name, keep), size, Weight.Regular).X <= width)
                (best, lo) = (keep, keep + 1);
            else
                hi = keep - 1;
        }
        return Cut(name, best);
    }

    public bool Glass { get; set; }

    /// <summary>A backing wash over the glass, so a label stays readable whatever's behind it.</summary>
    void Backing(ID2D1DeviceContext ctx, RectangleF r, float radius)
    {
        // The wash only appears in glass mode, where whatever is behind the shelf shows through.
        if (Glass)
            Sketch.FillRound(ctx, r, radius, new Color4(0, 0, 0, 0.45f));
    }

    void EmptyShelf(ContainerVisual l, float x0, float y0, float bw, float bh)
    {
        var text = Strings.Get("M9.Ley.Empty");
        var size = Sk.Measure(text, 11.5f, Weight.Regular);
        Picture(l, x0, y0, new Vector2(bw, bh), ctx =>
        {
            Backing(ctx, Sketch.R(0, 0, bw, bh), 14);
            Dashed(ctx, Sketch.R(0, 0, bw, bh), 14, W(0.15f), 1, 5, 4);
            var glyph = 22f;
            // The glyph takes 1.2 times its size, then a 6 gap, then the text, and the block is
            // centred as one. With bh 80 and text 15 tall: content is 47.4, the block starts at
            // 16.3, the glyph centre is at 29.5 and the text top is at 48.7.
            var content = glyph * 1.2f + 6 + size.Y;
            var topAt = bh / 2 - content / 2;
            Sk.Glyph(ctx, "tray", glyph, new Vector2(bw / 2, topAt + glyph * 0.6f), W(0.4f));
            Sk.Text(ctx, text, 11.5f, Weight.Regular, new Vector2(bw / 2 - size.X / 2, topAt + glyph * 1.2f + 6), W(0.4f));
        });
    }

    void DropZones(ContainerVisual l, float x0, float y0, float bw, float bh)
    {
        var gap = 10f;
        // The two zones split the width evenly around a 10 gap. With bw 300, each is 145 and the
        // second starts at x0 + 155.
        var each = (bw - gap) / 2;
        Zone(l, x0, y0, each, bh, Strings.Get("M9.Ley.Keep"), "tray.and.arrow.down", state.DropTarget == LeyZone.Keep);
        Zone(l, x0 + each + gap, y0, each, bh, Strings.Get("M9.Ley.Share"), "square.and.arrow.up", state.DropTarget == LeyZone.Share);
    }

    /// <summary>A drop target: a dashed area with the action. The zone being dropped on lights and lifts.</summary>
    void Zone(ContainerVisual l, float x, float y, float w, float h, string title, string sf, bool on)
    {
        var frame = on ? M9Art.Accent : W(0.55f);
        var size = Sk.Measure(title, 12, Weight.Semibold);
        var card = Picture(l, x, y, new Vector2(w, h), ctx =>
        {
            var box = Sketch.R(0, 0, w, h);
            Backing(ctx, box, 16);
            // The active zone gets a 15% accent wash; an inactive one gets a faint white.
            var wash = on ? new Color4(M9Art.Accent.R, M9Art.Accent.G, M9Art.Accent.B, 0.15f) : W(0.04f);
            Sketch.FillRound(ctx, box, 16, wash);
            Dashed(ctx, box, 16, on ? M9Art.Accent : W(0.2f), 1.5f, 6, 5);
            var glyph = 24f;
            var content = glyph * 1.2f + 8 + size.Y;
            var topAt = h / 2 - content / 2; // both lines centred together
            Sk.Glyph(ctx, sf, 24, new Vector2(w / 2, topAt + glyph * 0.6f), frame);
            Sk.Text(ctx, title, 12, Weight.Semibold, new Vector2(w / 2 - size.X / 2, topAt + glyph * 1.2f + 8), frame);
        });
        // Scaling around the centre lets the active card grow evenly on all sides instead of
        // spreading right and down from its corner.
        card.CenterPoint = new Vector3(w / 2, h / 2, 0);
        card.Scale = new Vector3(on ? 1.03f : 1, on ? 1.03f : 1, 1);
    }

    /// <summary>A dashed rounded outline.</summary>
    static void Dashed(ID2D1DeviceContext ctx, RectangleF r, float radius, Color4 color, float width, float on, float off)
    {
        using var factory = ctx.Factory;
        // Dash lengths are in units of the stroke width.
        using var style = factory.CreateStrokeStyle(new StrokeStyleProperties { StartCap = CapStyle.Flat, EndCap = CapStyle.Flat, DashCap = CapStyle.Flat, LineJoin = LineJoin.Round, MiterLimit = 10, DashStyle = DashStyle.Custom, DashOffset = 0 }, [on / width, off / width]);
        using var brush = ctx.CreateSolidColorBrush(color);
        var inset = width / 2; // a stroke straddles its path; inset so it sits on the edge rather than outside it
        // The rectangle shrinks by half the width on each side, and the radius shrinks by the same
        // amount (never below 0) so the corners stay concentric with the outer edge.
        ctx.DrawRoundedRectangle(new RoundedRectangle { Rect = Sketch.R(r.X + inset, r.Y + inset, r.Width - width, r.Height - width), RadiusX = MathF.Max(0, radius - inset), RadiusY = MathF.Max(0, radius - inset) }, brush, width, style);
    }

    /// <summary>A pill with the Shelf's file count.</summary>
    void TrayCount(ContainerVisual l, float w, float nh, float right)
    {
        var count = state.LeyFiles.Count;
        // The pill is not drawn at all when the shelf is empty.
        if (count == 0)
            return;
        var n = count.ToString(CultureInfo.CurrentCulture);
        var size = Sk.Measure(n, 11.5f, Weight.Bold);
        // The pill is 24 for the glyph, then the digits, then 8 of right padding. The
        // digits start at 24.
        var pillW = 24 + size.X + 8;
        // The pill is right-aligned `right` in from w and centred on the band height nh. Its
        // radius of 11 on a height of 22 makes the ends fully round. With digits 7 wide, the pill
        // is 39 wide.
        Picture(l, w - right - pillW, nh / 2f - 11, new Vector2(pillW, 22), ctx =>
        {
            Sketch.FillRound(ctx, Sketch.R(0, 0, pillW, 22), 11, M9Art.Accent);
            Sk.Glyph(ctx, "tray.full.fill", 10, new Vector2(14, 11), W(1));
            Sk.Text(ctx, n, 11.5f, Weight.Bold, new Vector2(24, 11 - size.Y / 2), W(1), default, true);
        });
        // Clicking the pill sends "big.ley", not a shelf action id.
        hits.Add(new Hit("ley.count", new Rect(w - right - pillW, nh / 2 - 11, pillW, 22), () => Ask("big.ley")));
    }
}
