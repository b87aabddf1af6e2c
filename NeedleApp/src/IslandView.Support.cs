/*
 * Handles pointer and wheel input for the shelf, and holds the drawing helpers the view parts
 * share. LeyPointer and ScrollLey work from what Tiles leaves behind. A hover change flips cross
 * opacities in place. A scroll change updates LeyScroll and rebuilds the layer so the tiles are
 * laid out again. The rest are small helpers: a lazily created Sketch, a white-with-alpha
 * shorthand, Ask passing action ids to OnM9, and Picture.
 */
namespace Needle.App;

using System;
using System.Drawing;
using System.Numerics;
using Needle.Rendering;
using Needle.Rendering.M9;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Windows.UI.Composition;
using Color4 = Vortice.Mathematics.Color4;

public sealed partial class IslandView
{
    /// <summary>Points the shelf cross where the cursor is, and only when it changes.</summary>
    public void LeyPointer(double? x, double y)
    {
        string? hover = null;
        // A null x means the pointer has left, which clears the hover.
        if (x is { } px)
            foreach (var (path, box, _) in leyCrosses)
                if (px >= box.X && px <= box.Right && y >= box.Y - 2 && y <= box.Bottom)
                {
                    hover = path;
                    break;
                }
        // When the hover has not changed, no visuals are touched.
        if (hover == leyHover)
            return;
        leyHover = hover;
        foreach (var (path, _, cross) in leyCrosses)
            cross.Opacity = path == hover ? 1 : 0;
    }

    /// <summary>Scrolls the shelf row by wheel notches, and says whether the wheel was taken.</summary>
    public bool ScrollLey(double x, double y, double notches)
    {
        if (leyCrosses.Count == 0 || !leyRowArea.Contains(x, y))
            return false;
        var max = MathF.Max(0, leyRowWidth - leyViewWidth);
        if (max <= 0)
            return false;
        // Each notch moves the row by 40, and positive notches move it back toward the first file.
        var now = Math.Clamp(LeyScroll - (float)notches * 40, 0, max);
        // At either end the wheel still counts as taken, but nothing is rebuilt.
        if (now == LeyScroll)
            return true;
        LeyScroll = now;
        RebuildLayer();
        return true;
    }

    /// <summary>Back to the first file, for a fresh shelf.</summary>
    public void ResetLey()
    {
        // Only the stored values are reset; the next layout shows the change.
        LeyScroll = 0;
        leyHover = null;
    }

    /// <summary>A padlock, in white.</summary>
    static void Padlock(ID2D1DeviceContext ctx)
    {
        using var white = ctx.CreateSolidColorBrush(M9Art.White(1));
        using var stroke = ctx.Factory.CreateStrokeStyle(new StrokeStyleProperties { StartCap = CapStyle.Round, EndCap = CapStyle.Round, LineJoin = LineJoin.Round });
        // The shackle: up, over and down.
        using var arc = ctx.Factory.CreatePathGeometry();
        using (var sink = arc.Open())
        {
            sink.BeginFigure(new Vector2(5.6f, 8.8f), FigureBegin.Hollow);
            sink.AddLine(new Vector2(5.6f, 6));
            // The chord from 5.6 to 11.4 is 5.8, twice the 2.9 radius, so the arc is a half
            // circle.
            sink.AddArc(new ArcSegment { Point = new Vector2(11.4f, 6), Size = new Vortice.Mathematics.Size(2.9f, 2.9f), SweepDirection = SweepDirection.Clockwise, ArcSize = ArcSize.Small });
            sink.AddLine(new Vector2(11.4f, 11.6f));
            sink.EndFigure(FigureEnd.Open);
            sink.Close();
        }
        ctx.DrawGeometry(arc, white, 1.7f, stroke);
        // The body is filled after the shackle and covers its lower ends.
        Sketch.FillRound(ctx, Sketch.R(3.3f, 8.5f, 10.4f, 7.8f), 2.1f, M9Art.White(1));
    }

    /// <summary>
    /// Created on first use and kept, at the paint scale that applies at that moment.
    /// </summary>
    Sketch Sk => sketch ??= new Sketch(paint.Graphics, paint.Fonts) { Scale = paint.Scale };

    static Color4 W(float a = 1) => M9Art.White(a);
    public Action<string>? OnM9 { get; set; }
    /// <summary>
    /// Without a handler the action id is dropped.
    /// </summary>
    void Ask(string what) => OnM9?.Invoke(what);

    SpriteVisual Picture(ContainerVisual into, float x, float y, Vector2 size, Action<ID2D1DeviceContext> draw)
    {
        var v = Sk.Sprite(size, draw);
        // The sprite is returned so callers can still adjust it, as Zone does with its scale.
        Put(into, v, x, y, "left");
        return v;
    }
}
