/*
 * Builds the arrange overlay as a tree of composition visuals. A root sized in device pixels holds
 * a stage laid out in dips, and the stage carries a dimming sprite, two snap guides, an item
 * container for the block, and a bar with a hint and two pills. ShowClock and ShowPlayer fill the
 * item, and Block repaints only the outline. MoveTo changes just offsets and opacities, then
 * PlaceBar keeps the bar clear of the block. Hit reads the rectangles that PlaceBar caches, and
 * Swap, Release and Dispose free the surface brushes that sprites let go.
 */
using D2D1 = Vortice.Direct2D1;
using Needle.App.Lock;
using Needle.Desktop;
using Needle.Rendering;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using Windows.UI.Composition;
using Visual = Windows.UI.Composition.Visual;

namespace Needle.App.Desktop;

/// <summary>
/// The arrange drawn in vector: one composition visual per live block. The whole
/// block anchors on its centre, so moving it re-anchors and translates one ready
/// visual — a pointer move costs an offset, and changing a block's size is the only
/// event that repaints.
/// </summary>
internal sealed class ArrangeView : IDisposable
{
    /// <summary>
    /// Opacity of the black overlay; 0.28 × 255 = 71.4, which rounds to an alpha of 71.
    /// </summary>
    public const float Dim = 0.28f;
    /// <summary>
    /// Pad is the gap in dips between the block and its dashed outline; Outlined uses the same gap
    /// for hit tests and bar collisions.
    /// </summary>
    private const float Pad = 14, Corner = 16;
    /// <summary>
    /// BarEdge lifts the bar off the work area's bottom, BarTop is its distance from the work top
    /// when raised, and PillGap separates cancel from done.
    /// </summary>
    private const float BarEdge = 36, BarGap = 14, PillGap = 10, BarTop = 84;

    private readonly LockPainter p;
    private readonly Compositor c;
    private readonly ContainerVisual stage;
    private readonly ContainerVisual item;   // a clock group or the player
    private readonly ContainerVisual bar;
    private readonly SpriteVisual dim, vertical, horizontal;
    private readonly SpriteVisual outline, hint, done, cancel;
    /// <summary>
    /// Kept so Dispose can release each clock picture's surface brush.
    /// </summary>
    private readonly List<SpriteVisual> pictures = new();
    /// <summary>
    /// Device pixels per dip, taken from the pixels argument.
    /// </summary>
    private readonly float scale;

    private Visual? player;
    /// <summary>
    /// The last placement chosen, so PlaceBar moves the bar only when that choice flips.
    /// </summary>
    private bool barAtTop;
    /// <summary>
    /// The pills' rectangles in stage dips, refreshed by PlaceBar and read by Hit.
    /// </summary>
    private RectangleF doneAt, cancelAt;

    public double Width { get; }
    public double Height { get; }
    /// <summary>
    /// The work area in stage dips; the guides span it and the bar centres on it.
    /// </summary>
    public SceneRect Work { get; }

    /// <summary>The live block's size in stage dips.</summary>
    public double BlockWidth { get; private set; }
    public double BlockHeight { get; private set; }

    /// <summary>The block's centre in stage dips.</summary>
    public double X { get; private set; }
    public double Y { get; private set; }

    public ContainerVisual Root { get; }

    public ArrangeView(
        LockPainter painter, double width, double height, SceneRect work,
        double pixels, string hintText, string keysText, string doneText, string cancelText)
    {
        p = painter;
        c = painter.Compositor;
        scale = (float)pixels;
        Width = width;
        Height = height;
        Work = work;

        Root = c.CreateContainerVisual();
        // Root is sized in pixels while the stage keeps its dip size under a pixel scale, so every
        // child below works in dips; 1920 dips at scale 1.5 gives a 2880-pixel root.
        Root.Size = new Vector2((float)(width * scale), (float)(height * scale));

        stage = c.CreateContainerVisual();
        stage.Size = new Vector2((float)width, (float)height);
        stage.Scale = new Vector3(scale, scale, 1);
        Root.Children.InsertAtTop(stage);

        dim = c.CreateSpriteVisual();
        dim.Size = stage.Size;
        dim.Brush = c.CreateColorBrush(Windows.UI.Color.FromArgb((byte)System.Math.Round(Dim * 255), 0, 0, 0));
        stage.Children.InsertAtTop(dim);

        var mark = c.CreateColorBrush(Windows.UI.Color.FromArgb(235, 255, 77, 140));
        const float line = 1.5f;
        vertical = c.CreateSpriteVisual();
        vertical.Brush = mark;
        vertical.Size = new Vector2(line, (float)work.Height);
        // Centred on the stage's middle column, with half the line width taken off so the 1.5-dip
        // line straddles it.
        vertical.Offset = new Vector3((float)(width / 2) - line / 2, (float)work.Y, 0);
        vertical.Opacity = 0;
        horizontal = c.CreateSpriteVisual();
        horizontal.Brush = mark;
        horizontal.Size = new Vector2((float)work.Width, line);
        // Its offset waits for MoveTo, since its y comes from the snap.
        horizontal.Opacity = 0;
        stage.Children.InsertAtTop(vertical);
        stage.Children.InsertAtTop(horizontal);

        item = c.CreateContainerVisual();
        outline = c.CreateSpriteVisual();
        item.Children.InsertAtTop(outline);
        // Insertion order is the z-order: dim, guides, block, and the bar last so it draws over
        // the block.
        stage.Children.InsertAtTop(item);

        bar = c.CreateContainerVisual();
        hint = c.CreateSpriteVisual();
        done = c.CreateSpriteVisual();
        cancel = c.CreateSpriteVisual();
        foreach (var each in new[] { hint, cancel, done }) bar.Children.InsertAtTop(each);
        stage.Children.InsertAtTop(bar);

        // Needs the bar and pills to exist; the forced PlaceBar inside runs while the block is
        // still zero-sized at the origin.
        DrawBar(hintText, keysText, doneText, cancelText);
    }

    /// <summary>One clock, its pieces drawn in place.</summary>
    public void ShowClock(ClockFrame frame)
    {
        // A frame with no pieces adds nothing and leaves the block's size and place as they were.
        if (frame.Pieces.Count == 0) return;
        // The picture covers only the pieces' bounds, offset from the frame's top-left because the
        // item's origin is the block's corner.
        var left = frame.Pieces.Min(x => x.X);
        var top = frame.Pieces.Min(x => x.Y);
        var right = frame.Pieces.Max(x => x.X + x.Width);
        var bottom = frame.Pieces.Max(x => x.Y + x.Height);
        var picture = c.CreateSpriteVisual();
        picture.Size = new Vector2((float)(right - left), (float)(bottom - top));
        picture.Offset = new Vector3((float)(left - frame.Left), (float)(top - frame.Top), 0);
        var pieces = frame.Pieces;
        var surface = Surface(picture.Size, ctx =>
        {
            // Shifts the pieces' top-left to the surface origin, applied before the surface's own
            // placement transform.
            ctx.Transform = Matrix3x2.CreateTranslation((float)-left, (float)-top) * ctx.Transform;
            ClockPieces.Still(ctx, pieces);
        });
        var brush = c.CreateSurfaceBrush(surface);
        brush.Stretch = CompositionStretch.Fill;
        picture.Brush = brush;
        item.Children.InsertAtTop(picture);
        pictures.Add(picture);
        // The block takes the frame's extent, not the pieces' bounds; a frame from 100 to 300
        // gives width 200 and centre 200, with no guide shown.
        Block((frame.Right - frame.Left), (frame.Bottom - frame.Top));
        MoveTo(new ArrangeSnap((frame.Left + frame.Right) / 2, (frame.Top + frame.Bottom) / 2, false, null));
    }

    /// <summary>The player's card at its live scale, centred on its place.</summary>
    public void ShowPlayer(PlayerView view, double left, double top, double unit)
    {
        view.Root.Scale = Vector3.One;
        // Scale 1 and a shift by -Inset line the card's inner edge up with the block's origin.
        view.Root.Offset = new Vector3(-view.Inset, -view.Inset, 0);
        item.Children.InsertAtTop(view.Root);
        player = view.Root;
        var extent = DesktopPlayerLayout.CardSize(unit);
        Block(extent.Item1, extent.Item2);
        // Left and top name the card's corner, turned into the centre that MoveTo takes.
        MoveTo(new ArrangeSnap(left + extent.Item1 / 2, top + extent.Item2 / 2, false, null));
    }

    /// <summary>Records the block's size and redraws the outline around it.</summary>
    private void Block(double w, double h)
    {
        BlockWidth = w;
        BlockHeight = h;
        // The outline grows by Pad on every side: a 200×100 block gives a 228×128 box offset by
        // -14.
        var box = new Vector2((float)w + Pad * 2, (float)h + Pad * 2);
        outline.Size = box;
        outline.Offset = new Vector3(-Pad, -Pad, 0);
        Swap(outline, p.Brush(box, scale, ctx =>
        {
            // Inset by one dip so the 1.5-dip stroke is not cut off at the surface edge.
            var frame = new RectangleF(1, 1, box.X - 2, box.Y - 2);
            using var rounded = p.Rounded(frame, Corner);
            using (var fill = ctx.CreateSolidColorBrush(LockPainter.White(0.07)))
                ctx.FillGeometry(rounded, fill);
            using var stroke = ctx.CreateSolidColorBrush(LockPainter.White(0.80));
            using var dashed = ctx.Factory.CreateStrokeStyle(new D2D1.StrokeStyleProperties
            {
                DashStyle = D2D1.DashStyle.Dash, DashCap = D2D1.CapStyle.Round,
                StartCap = D2D1.CapStyle.Round, EndCap = D2D1.CapStyle.Round
            });
            ctx.DrawGeometry(rounded, stroke, 1.5f, dashed);
        }));
    }

    /// <summary>Carries the cross and the block to a snapped centre.</summary>
    public void MoveTo(ArrangeSnap at)
    {
        X = at.X;
        Y = at.Y;
        // The corner is the centre minus half the size: centre (500, 300) and a 200×100 block put
        // the item at (400, 250).
        item.Offset = new Vector3((float)(at.X - BlockWidth / 2), (float)(at.Y - BlockHeight / 2), 0);
        vertical.Opacity = at.Vertical ? 1 : 0;
        // Horizontal carries the guide's y, and the line is centred on it.
        if (at.Horizontal is { } y)
        {
            horizontal.Offset = new Vector3((float)Work.X, (float)y - horizontal.Size.Y / 2, 0);
            horizontal.Opacity = 1;
        }
        else
        {
            horizontal.Opacity = 0;
        }
        // Each move re-checks whether the bar is in the way.
        PlaceBar();
    }

    /// <summary>
    /// The block grown by Pad, matching the outline sprite, in stage dips.
    /// </summary>
    private RectangleF Outlined => new((float)(X - BlockWidth / 2) - Pad, (float)(Y - BlockHeight / 2) - Pad,
        (float)BlockWidth + Pad * 2, (float)BlockHeight + Pad * 2);

    private void DrawBar(string hintText, string keysText, string doneText, string cancelText)
    {
        using var title = p.Layout(hintText, 15, Weight.Semibold, FontDesign.Default, 4000, false, false);
        using var keys = p.Layout(keysText, 12.5f, Weight.Regular, FontDesign.Default, 4000, false, false);
        var tw = LockPainter.Width(title);
        var th = LockPainter.Height(title);
        var kw = LockPainter.Width(keys);
        var kh = LockPainter.Height(keys);
        var copyW = MathF.Max(tw, kw);
        var copyH = th + 3 + kh;
        var buttons = Pill(done, doneText, true);
        var others = Pill(cancel, cancelText, false);
        // Done and cancel sit side by side; the bar is as wide as that row or as the copy plus 14
        // dips on each side, whichever is wider.
        var buttonsW = others.X + PillGap + buttons.X;
        var barW = MathF.Max(copyW + 28, buttonsW);

        hint.Size = new Vector2(barW, copyH + 28);
        // The hint starts 14 dips above the bar origin, so its text, drawn 14 dips down, begins at
        // the bar's top.
        hint.Offset = new Vector3(0, -14, 0);
        Swap(hint, p.Brush(hint.Size, scale, ctx =>
        {
            p.Shadow(ctx, 10, 1, 0.55, x =>
            {
                p.Text(x, title, new Vector2((barW - tw) / 2, 14), LockPainter.White(0.96));
                p.Text(x, keys, new Vector2((barW - kw) / 2, 14 + th + 3), LockPainter.White(0.78));
            }, true);
        }));

        // The hint's bottom edge in bar space, so the pills start right under it.
        var pillY = copyH + 14;
        // The pill row is centred in the bar, cancel on the left and done on the right.
        cancel.Offset = new Vector3((barW - buttonsW) / 2, pillY, 0);
        done.Offset = new Vector3((barW - buttonsW) / 2 + others.X + PillGap, pillY, 0);
        // The bar's height ends at the pills' bottom; the hint's upper 14 dips lie outside it.
        bar.Size = new Vector2(barW, pillY + buttons.Y);
        // Forced because barAtTop starts false, which would equal an unobstructed first check and
        // return early.
        PlaceBar(true);
    }

    /// <summary>A worded pill whose side fits its own string.</summary>
    private Vector2 Pill(SpriteVisual pill, string text, bool primary)
    {
        using var words = p.Layout(text, 13.5f, Weight.Semibold, FontDesign.Default, 4000, false, false);
        var w = LockPainter.Width(words);
        const float h = 34;
        // At least 92 dips, else the text plus 22 on each side: text 60 dips wide gives 104.
        var side = MathF.Max(92, w + 44);
        pill.Size = new Vector2(side, h);
        Swap(pill, p.Brush(pill.Size, scale, ctx =>
        {
            // A half-dip inset keeps the one-dip edge inside the surface, and a radius of h/2
            // rounds the ends fully.
            var frame = new RectangleF(0.5f, 0.5f, side - 1, h - 1);
            using var full = p.Rounded(frame, h / 2);
            using (var fill = ctx.CreateSolidColorBrush(
                primary ? LockPainter.White(0.95) : LockPainter.Black(0.5)))
                ctx.FillGeometry(full, fill);
            if (!primary)
            {
                using var edge = ctx.CreateSolidColorBrush(LockPainter.White(0.35));
                ctx.DrawGeometry(full, edge, 1);
            }
            p.Text(ctx, words, new Vector2((side - w) / 2, (h - LockPainter.Height(words)) / 2),
                primary ? LockPainter.Gray(0.08) : LockPainter.White(0.95));
        }));
        return new Vector2(side, h);
    }

    /// <summary>The bar under the block, carried to the top when the block would meet it.</summary>
    private void PlaceBar(bool force = false)
    {
        // The bar is centred on the work area, and its lower spot sits BarEdge above the work
        // area's bottom.
        var x = (float)(Work.X + Work.Width / 2 - bar.Size.X / 2);
        var below = (float)(Work.Y + Work.Height - BarEdge - bar.Size.Y);
        var above = (float)(Work.Y + BarTop);
        var outlined = Outlined;
        // The lower spot grown by 20 dips each way; only that spot is tested, and any overlap with
        // the outlined block sends the bar to the top.
        var area = new RectangleF(x - 20, below - 20, bar.Size.X + 40, bar.Size.Y + 40);
        var inTheWay = outlined.IntersectsWith(area);
        // When nothing changed, the cached pill rectangles still match the bar, so skipping is
        // enough.
        if (!force && inTheWay == barAtTop) return;
        barAtTop = inTheWay;
        bar.Offset = new Vector3(x, inTheWay ? above : below, 0);
        doneAt = new RectangleF(bar.Offset.X + done.Offset.X, bar.Offset.Y + done.Offset.Y,
            done.Size.X, done.Size.Y);
        cancelAt = new RectangleF(bar.Offset.X + cancel.Offset.X, bar.Offset.Y + cancel.Offset.Y,
            cancel.Size.X, cancel.Size.Y);
    }

    /// <summary>What a point on the stage lands on.</summary>
    public ArrangeHit Hit(double x, double y)
    {
        var px = (float)x;
        var py = (float)y;
        // Pills are tested before the block, so a pill drawn over the block wins.
        if (doneAt.Contains(px, py)) return ArrangeHit.Done;
        if (cancelAt.Contains(px, py)) return ArrangeHit.Cancel;
        return Outlined.Contains(px, py)
            ? ArrangeHit.Block
            : ArrangeHit.None;
    }

    public void Press(ArrangeHit pill)
    {
        // The pressed pill dims to 0.8; any other value restores both.
        done.Opacity = pill == ArrangeHit.Done ? 0.8f : 1;
        cancel.Opacity = pill == ArrangeHit.Cancel ? 0.8f : 1;
    }

    /// <summary>A bitmap of a vector part, held in device pixels and laid back out in dips.</summary>
    private CompositionDrawingSurface Surface(Vector2 dips, Action<D2D1.ID2D1DeviceContext> draw)
    {
        // Pixel size is rounded up and kept at least 1: 100.3 dips at 1.5 gives 151 pixels.
        var target = new Vector2(MathF.Max(1, MathF.Ceiling(dips.X * scale)),
            MathF.Max(1, MathF.Ceiling(dips.Y * scale)));
        return p.G.Surface(target, ctx =>
        {
            // The incoming translation is in pixels; once DPI is 96 × scale, one dip spans scale
            // pixels, so dividing by scale keeps the same place.
            var origin = ctx.Transform.Translation / scale;
            // Restored to 96 in the finally so later users of the context draw at one pixel per
            // unit.
            ctx.Dpi = new Vortice.Mathematics.Size(96 * scale, 96 * scale);
            ctx.Transform = Matrix3x2.CreateTranslation(origin);
            ctx.TextAntialiasMode = D2D1.TextAntialiasMode.Grayscale;
            try { draw(ctx); }
            finally { ctx.Dpi = new Vortice.Mathematics.Size(96, 96); }
        }, "ArrangeView");
    }

    /// <summary>Puts a new brush on a sprite and lets the old one go.</summary>
    private static void Swap(SpriteVisual sprite, CompositionBrush brush)
    {
        // The old brush is read before the new one goes on, so the sprite never holds a released
        // brush.
        var old = sprite.Brush;
        sprite.Brush = brush;
        Release(old);
    }

    private static void Release(CompositionBrush? brush)
    {
        // Only surface brushes own bitmaps here; colour brushes such as the dim and the guides are
        // left alone.
        if (brush is not CompositionSurfaceBrush worn) return;
        try
        {
            // The surface is read before the brush is disposed, since it cannot be reached
            // afterwards.
            var surface = worn.Surface;
            worn.Dispose();
            (surface as IDisposable)?.Dispose();
        }
        catch (ObjectDisposedException)
        {
            // a brush can outlive the window that made it; there is nothing left to release
        }
    }

    public void Dispose()
    {
        try
        {
            // The player's visual belongs to its view, so it is only detached and its brushes are
            // not released.
            if (player is not null) item.Children.Remove(player);
            foreach (var sprite in pictures.Concat(new[] { outline, hint, done, cancel }))
            {
                var worn = sprite.Brush;
                sprite.Brush = null;
                Release(worn);
            }
            // Clears the stage from the root once the brushes are gone.
            Root.Children.RemoveAll();
        }
        catch (ObjectDisposedException)
        {
            // the compositor died with the renderer, which already owns these objects
        }
    }
}
