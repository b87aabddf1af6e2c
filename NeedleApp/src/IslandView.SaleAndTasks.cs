using System.Numerics;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Windows.UI;
using Windows.UI.Composition;
using Needle.Island;
using Needle.Licensing;
using Needle.Localization;
using Needle.Rendering;
using Needle.Rendering.M9;

namespace Needle.App;

public sealed partial class IslandView
{
    Windows.UI.Composition.SpriteVisual SaleBody(float k, float room)
    {
        var t = Strings.Get("Notice.Sale.Body");
        string d = Sale.Countdown(state.SaleLeft ?? TimeSpan.Zero);
        // The placeholder is matched ordinally, and it is replaced only at its first occurrence.
        // If the template has no "{0}", the text shows without a countdown and no range gets the
        // system font or the lit brush.
        int at = t.IndexOf("{0}", StringComparison.Ordinal);
        var s = at >= 0 ? $"{t.AsSpan(0, at)}{d}{t.AsSpan(at + 3)}" : t;
        // The countdown shares the line in one font, so it gets its own
        // family: the system digits.
        var f = paint.Fonts;
        using var fmt = f.Format(11.5f * k, Weight.Medium);
        fmt.WordWrapping = WordWrapping.NoWrap;
        // Too long for the room, it gets ellipsed.
        using var sign = paint.Graphics.DWrite.CreateEllipsisTrimmingSign(fmt);
        fmt.SetTrimming(new Trimming { Granularity = TrimmingGranularity.Character }, sign);
        using var layout = f.Layout(s, fmt, room, 11.5f * k * 3);
        // The range starts at the placeholder's index in the template. That index is also where
        // the countdown starts in the joined string, because everything before it is unchanged.
        var time = at >= 0 ? new TextRange((uint)at, (uint)d.Length) : default;
        if (at >= 0) layout.SetFontFamilyName(Fonts.Family(FontDesign.Default), time);
        var m = layout.Metrics;
        // The width is rounded up with one extra pixel so trailing glyphs are not cut, and it is
        // capped at room. MaxWidth then shrinks to this box so the ellipsis trims at the sprite's
        // real edge.
        var box = new Vector2(MathF.Min(room, MathF.Ceiling(m.WidthIncludingTrailingWhitespace + 1)), MathF.Ceiling(m.Height));
        layout.MaxWidth = box.X;
        // The line is dim, the countdown in it lit.
        return paint.Sprite(box, ctx =>
        {
            using var dim = ctx.CreateSolidColorBrush(Painter.C4(Painter.White(0.6)));
            using var lit = ctx.CreateSolidColorBrush(Painter.C4(Painter.White(1)));
            // The drawing effect is set inside the draw callback because the brush only exists on
            // the drawing context. The dim brush passed to DrawTextLayout colours everything
            // outside that range.
            if (at >= 0) layout.SetDrawingEffect(lit, time);
            ctx.DrawTextLayout(System.Numerics.Vector2.Zero, layout, dim);
        });
    }
    Windows.UI.Composition.SpriteVisual SaleGhost(float k, out float boxW)
    {
        var t = Strings.Get("Notice.Sale.Ghost");
        var ph = 74 * k; using var f = paint.Fonts.Format(ph, Weight.Black);
        f.WordWrapping = WordWrapping.NoWrap;
        using var layout = paint.Fonts.Layout(t, f, 4000, ph * 3);
        // The tracking is negative, -4 per unit of k, across the whole word. So it is applied
        // before the metrics are read, and the box fits the tightened width.
        using (var w = layout.QueryInterface<IDWriteTextLayout1>()) w.SetCharacterSpacing(0, -4 * k, 0, new TextRange(0, (uint)t.Length));
        var m = layout.Metrics; boxW = m.WidthIncludingTrailingWhitespace;
        return paint.Sprite(new Vector2(MathF.Ceiling(boxW + 8 * k), MathF.Ceiling(m.Height)),
            ctx => { using var b = ctx.CreateSolidColorBrush(Painter.C4(Color.FromArgb((byte)Math.Round(8.5 * 3.9), 0xFF, 0x3B, 0x6B))); ctx.DrawTextLayout(System.Numerics.Vector2.Zero, layout, b); });
    }
    void SaleButton(ContainerVisual l, Windows.UI.Composition.SpriteVisual text, float x, float y, float pw)
    {
        float k = K, ph = NoticePillH * k, pad = 24 * k;

        // The button reads via a glow: a wider capsule drawn in the accent
        // under the button.
        var halo = paint.Glow(new((pw + pad * 2), (ph + pad * 2)), Color.FromArgb((byte)Math.Round(0.55 * 255), 0xFF, 0x3B, 0x6B), 16 * k,
            ctx => Capsule(ctx, pad, pad, pw, ph, null),
            ctx => Capsule(ctx, pad, pad, pw, ph, Across(ctx, pad, pad, pw, ph, 100, SalePink, SaleOrange)));
        var lit = paint.Capsule(new(pw, ph), Painter.White(0.14)); lit.Opacity = 0;
        Put(l, halo, x - pad, y - pad, "left"); Put(l, lit, x, y, "left"); Put(l, text, x + (pw - text.Size.X) / 2, y + (ph - text.Size.Y) / 2, "left");
        // The hit area reaches 3 units of k beyond each side and 4 beyond the top and bottom of
        // the pill, so near misses still count. The lit overlay starts at opacity 0 and is handed
        // to the hit.
        hits.Add(new Hit("sale.buy", new Needle.Island.Rect(x - 3 * k, y - 4 * k, pw + 6 * k, ph + 8 * k), () => Ask("sale.buy"), null, lit));
    }
    void SaleEdge(ContainerVisual l, float w, float h, float k)
    {
        // The strip's bottom edge: a thin line that stops a side's width short
        // of each end, glowing in the accent.
        float strip = 28 * k, lineH = 2 * k, side = 22 * k, lineY = strip - lineH, spread = 2 * k;
        var line = paint.Glow(new(w, strip), Color.FromArgb((byte)Math.Round(0.7 * 255), 0xFF, 0x3B, 0x6B), 14 * k,
            ctx =>
            {
                using var fill = ctx.CreateSolidColorBrush(new(1, 1, 1, 1));
                // The mask is thickened by spread above and below the line so the glow has more
                // area to bloom from than the thin line itself.
                ctx.FillRectangle(new(side, lineY - spread, w - side * 2, lineH + spread * 2), fill);
            },
            ctx =>
            {
                using var run = Across(ctx, side, lineY, w - side * 2, lineH, 90, SalePink, SaleOrange);
                ctx.FillRectangle(new(side, lineY, w - side * 2, lineH), run);
            });
        Put(l, line, 0, h - strip, "left");
    }

    static void Capsule(ID2D1DeviceContext ctx, float x, float y, float w, float h,
        ID2D1Brush? brush, float? radius = null)
    {
        // A radius of its own draws a chip; left to itself, a pill.
        float r = radius ?? h / 2f;
        var cap = new RoundedRectangle(new System.Drawing.RectangleF(x, y, w, h), r, r);
        // The passed brush is disposed here. Callers hand over a fresh brush and must not use it
        // afterwards.
        if (brush is not null) { ctx.FillRoundedRectangle(cap, brush); brush.Dispose(); return; }
        // Without a brush it is the glow's mask: the same shape in white.
        using var fill = ctx.CreateSolidColorBrush(new(1, 1, 1, 1));
        ctx.FillRoundedRectangle(cap, fill);
    }

    // A wash at an angle across the box, from one colour to the other.
    static ID2D1LinearGradientBrush Across(ID2D1DeviceContext ctx, float x, float y, float w, float h,
        float degrees, Color from, Color to)
    {
        double r = degrees * Math.PI / 180; var axis = new Vector2((float)Math.Sin(r), (float)-Math.Cos(r));
        // This is the projection of the box onto the gradient axis, so the ramp runs exactly
        // corner to corner. At 90 degrees the axis is (1, 0) and the half length is w/2, a plain
        // left-to-right ramp.
        float half = ((float)Math.Abs(w * axis.X) + (float)Math.Abs(h * axis.Y)) / 2;
        var mid = new Vector2(x + w / 2, y + h / 2);
        using var stops = ctx.CreateGradientStopCollection([ new(0, Painter.C4(from)), new(1, Painter.C4(to)) ]);
        return ctx.CreateLinearGradientBrush(new(mid - (axis * half), mid + (axis * half)), stops);
    }

    // The notice's countdown reads wall time: each tick only the line is
    // drawn again and put back, the rest of the picture stays.
    public bool UpdateSaleClock()
    {
        // Returns false, drawing nothing, unless a sale notice is the layer on screen. The caller
        // can then stop ticking.
        if (layerMode != IslandMode.Notice || state.TrialNotice != Needle.Licensing.TrialNoticeKind.Sale) return false;
        // saleLayer has to still be the current layer. Otherwise the new line would be put into a
        // visual tree that is no longer shown.
        if (saleLayer is null || saleBody is null || !ReferenceEquals(saleLayer, layer)) return false;
        var s = SaleBody(K, salePlace.pw);
        Detach(saleBody); saleBody = s;
        Put(saleLayer, s, salePlace.x, salePlace.y, "left");
        return true;
    }

    // The widget: its head with the add button, then the tasks, an open one
    // with an empty ring and a ticked one dimmed and struck through.
    void TasksWidget(ContainerVisual l, float x0, float y0, float ww, float wh)
    {
        var tasks = state.Tasks;
        bool editing = state.NotesEditing && state.Widget == BigWidget.Tasks;
        Picture(l, x0, y0, new(ww, wh), ctx =>
        {
            // The add button, lit while the list is being edited.
            Sk.Glyph(ctx, "plus", 7, new Vector2(ww - 13, 13), W(editing ? 1f : 0.6f));
        });
        hits.Add(new("task.new", new(x0, y0, ww, 26), () => Ask("task.new"), null, null));
        // Every row's place, found by id, so a leaving row can be moved.
        taskRows.Clear(); taskRowsBuild = hits;
        if (tasks.Count == 0) return;
        // The rows are their own layer, clipped to the box, so what
        // overflows is kept out.
        var rows = c.CreateContainerVisual();
        // The height is capped at four pitches and never goes negative when the box is shorter
        // than TaskRowsTop.
        rows.Size = new(ww, MathF.Max(0, MathF.Min(wh - TaskRowsTop, TaskPitch * 4)));
        rows.Clip = c.CreateInsetClip();
        // Tasks just ticked are still listed, past the four open ones.
        Put(l, rows, x0, y0 + TaskRowsTop, "left");
        int ticked = state.TickedTasks.Count;
        int row = 0;
        // Up to four rows are listed, plus one more for each ticked task, so rows that were just
        // ticked stay on screen until they leave.
        foreach (var t in tasks.Take(4 + ticked))
        {
            bool done = t.Ticked is not null;
            string title = t.Title;
            var pict = Sk.Sprite(new(ww, 22), ctx =>
            {
                using var ink = ctx.CreateSolidColorBrush(Painter.C4(Painter.White(done ? 0.5 : 0.85)));
                var ring = new Ellipse(new Vector2(9, 11), 6, 6);
                if (done) ctx.FillEllipse(ring, ink); else ctx.DrawEllipse(ring, ink, 1.5f);
                using var fmt = paint.Fonts.Format(11, Weight.Regular);
                fmt.WordWrapping = WordWrapping.NoWrap;
                using var layout = paint.Fonts.Layout(title, fmt, ww - 24, 22);
                var m = layout.Metrics;
                ctx.DrawTextLayout(new Vector2(22, (22 - m.Height) / 2), layout, ink);
                if (done) ctx.DrawLine(new Vector2(22, 11), new Vector2(22 + MathF.Min(m.WidthIncludingTrailingWhitespace, ww - 24), 11), ink, 1);
            }); float y = row * TaskPitch;
            pict.Offset = new(0, y, 0); rows.Children.InsertAtTop(pict);
            taskRows.Add(new(t.Id, pict, y));
            // Only the first four rows get hits. Rows past that draw inside the clip but cannot be
            // tapped.
            if (row < 4)
            {
                string id = t.Id;
                hits.Add(new("task." + id, new(x0, y0 + TaskRowsTop + y, ww, 22), () =>
                {
                    // An open one opens; a ticked one is acted on, unless
                    // the list is being edited.
                    if (!done)
                    {
                        Ask("task.open", id);
                        return;
                    }

                    // Both the captured editing value and the live state are checked, so a tap
                    // made after editing started since the build is still ignored.
                    if (editing || state.NotesEditing)
                    {
                        return;
                    }
                    Ask("task.acted", id);
                }, null, null));
            }
            row++;
        }
    }

    public bool TasksLeave(IReadOnlyCollection<string> ids, Action then)
    {
        // Returns false without animating when Still, when the rows were laid out against a
        // different hit list than the current one, or when none of the given ids names a row that
        // is not already leaving.
        if (Still || !ReferenceEquals(taskRowsBuild, hits) || !taskRows.Any(r => !r.Going && ids.Contains(r.Id))) return false;
        var ease = c.CreateCubicBezierEasingFunction(new(0.42f, 0f), new(0.58f, 1f));
        var b = c.CreateScopedBatch(CompositionBatchTypes.Animation);
        int i = 0;
        // Rows that are already leaving are skipped and count toward neither the fade nor the
        // shift, so a repeated call does not move the rows below a second time.
        foreach (var r in taskRows) if (!r.Going)
            {
                if (ids.Contains(r.Id))
                {
                    r.Going = true;
                    i++;
                    var f = c.CreateScalarKeyFrameAnimation();
                    f.InsertKeyFrame(1, 0, ease);
                    f.Duration = TaskLeave;
                    r.Row.StartAnimation(nameof(Visual.Opacity), f);
                    var sl = c.CreateVector3KeyFrameAnimation();
                    // The row slides left by its own width while keeping its current Y, so it
                    // fades out along its own line.
                    sl.InsertKeyFrame(1, new(-r.Row.Size.X, r.Y, 0), ease);
                    sl.Duration = TaskLeave;
                    r.Row.StartAnimation(nameof(Visual.Offset), sl);
                }
                else if (i > 0)
                {
                    // Each open row below moves up one pitch for every leaving row above it. With
                    // TaskPitch 24 and two rows leaving higher up, a row at 72 settles at 24.
                    r.Y -= i * TaskPitch;
                    var m = c.CreateVector3KeyFrameAnimation();
                    m.InsertKeyFrame(1, new(0, r.Y, 0), ease);
                    m.Duration = TaskLeave;
                    r.Row.StartAnimation(nameof(Visual.Offset), m);
                }
            }
        b.End();
        // Each call takes a new serial, so only the latest batch's completion runs its callback;
        // an earlier batch that finishes after a newer call began is ignored.
        int serial = ++tasksLeave;
        b.Completed += (_, _) =>
        {
            Guard.Run("island: tasks gone", () =>
            {
                if (serial == tasksLeave)
                {
                    then();
                }
            });
        };
        // A row's hit must not outlive it: the picture is gone now.
        hits.RemoveAll(h => h.Name.StartsWith("task.", StringComparison.Ordinal) && h.Name != "task.new");
        return true;
    }

    static readonly Vortice.Mathematics.Color4 CpuColor = Needle.Rendering.M9.M9Art.Accent, GpuColor = Needle.Rendering.M9.M9Art.Orange, RamColor = Needle.Rendering.M9.M9Art.LevelGreen;
    static readonly Vector2 VideoArt = new(70, 40);
    static readonly (string sym, int secs, int count, string glyph)[] Units = { ("h", 3600, 24, "h"), ("m", 60, 60, "m"), ("s", 1, 60, "s") };

    static readonly Color SalePink = Color.FromArgb(255, 0xFF, 0x3B, 0x6B), SaleOrange = Color.FromArgb(255, 0xFF, 0x7A, 0x45), SaleAmber = Color.FromArgb(255, 0xFF, 0x9A, 0x3C);
    static readonly TimeSpan TaskLeave = TimeSpan.FromSeconds(0.25);

    sealed record PickerRow(string Id, bool App, float SliderX, float SliderW);

    sealed class TaskRowShown
    {
        public TaskRowShown(string id, Visual row, float y)
        {
            Id = id;
            Row = row;
            Y = y;
        }
        public string Id { get; }
        public Visual Row { get; }
        public float Y { get; set; }
        public bool Going { get; set; }
    }
}
