using System.Diagnostics;
using System.Numerics;
using Needle.Desktop;
using Needle.Rendering;
using Needle.Rendering.Desktop;
using Windows.System;
using Windows.UI;
using Windows.UI.Composition;
using static Needle.Desktop.DesktopLayout;

namespace Needle.App.Desktop;

internal sealed partial class AuraLyricsColumn
{
    private sealed partial class Rows
    {
        // The column's lines are drawn into a visual surface, so the strip's mask fades the whole column at once:
        // source (the frame's size) → pixels (inset by the margin) → lift (the settle's rise) → column (the offset
        // that puts the sung line in place) → one holder per line.
        public Rows(AuraLyricsColumn column, SceneLyrics now, int sung)
        {
            o = column;
            Lyrics = now;
            current = spanLo = spanHi = sung;
            pre = (float)AuraLyricsMotion.Pre(sung);
            var c = o.c;
            var size = new Vector2((float)(o.w + 2 * o.m), (float)(o.h + 2 * o.m));
            source = c.CreateContainerVisual();
            source.Size = size;
            pixels = c.CreateContainerVisual();
            pixels.Offset = new Vector3((float)o.m, (float)o.m, 0);
            pixels.Size = new Vector2((float)o.w, (float)o.h);
            lift = c.CreateContainerVisual();
            this.column = c.CreateContainerVisual();
            this.column.Offset = new Vector3(0, (float)o.grid.Offset(sung), 0);
            source.Children.InsertAtTop(pixels);
            pixels.Children.InsertAtTop(lift);
            lift.Children.InsertAtTop(this.column);

            surface = c.CreateVisualSurface();
            surface.SourceVisual = source;
            surface.SourceSize = size;
            surfaceBrush = c.CreateSurfaceBrush(surface);
            // The strip's mask runs over the lines' height only; the margin above and below stays clear.
            mask = c.CreateLinearGradientBrush();
            mask.StartPoint = new Vector2(0, 0);
            mask.EndPoint = new Vector2(0, 1);
            foreach (var (at, alpha) in AuraLyricsLook.Mask)
                mask.ColorStops.Add(c.CreateColorGradientStop((float)((o.m + at * o.h) / (o.h + 2 * o.m)),
                    Color.FromArgb((byte)Math.Round(255 * alpha), 255, 255, 255)));
            masked = c.CreateMaskBrush();
            masked.Source = surfaceBrush;
            masked.Mask = mask;
            Box = c.CreateSpriteVisual();
            Box.Brush = masked;
            Box.Size = size;
            o.frame.Children.InsertAtTop(Box);

            sungAt = c.CreatePropertySet();
            sungAt.InsertScalar("Pre", pre);
            reckoned = new Needle.Animation.SpringValue(o.grid.Offset(sung));
            var (lo, hi) = AuraLyricsMotion.Window(sung, now.Lines.Count);
            for (int i = lo; i <= hi; i++) Add(i);
            // The stations the next line needs come a turn later.
            Prepare();
        }

        /// <summary>Moves the column to the sung line: a glide for a few rows, a dip for a longer animated jump, a snap
        /// otherwise. Lines the move passes get their looks first; those it leaves behind go once it has run.</summary>
        public void MoveTo(int sung, bool moving)
        {
            if (disposed) return;
            long now = Stopwatch.GetTimestamp();
            double seconds = (double)now / Stopwatch.Frequency;
            double playing = (double)(now - started) / Stopwatch.Frequency;
            var next = AuraLyricsMotion.Then(kind, playing, AuraLyricsMotion.Move(current, sung, false, moving));
            if (next == AuraLyricsMotion.Kind.None) return;
            // Where the column stands now, in rows, for the span the move passes over.
            double at = (o.grid.Anchor - reckoned.Value(seconds)) / o.grid.Row;
            int from = current;
            (spanLo, spanHi) = AuraLyricsMotion.Span(at, from, sung);
            current = sung;
            var (first, last) = AuraLyricsMotion.Window(sung, Lyrics.Lines.Count);
            for (int i = first; i <= last; i++) if (!rows.ContainsKey(i)) Add(i);
            foreach (var r in rows.Values) Ensure(r, spanLo, spanHi);

            var to = new Vector3(0, (float)o.grid.Offset(sung), 0);
            float toPre = (float)AuraLyricsMotion.Pre(sung);
            var batch = o.c.CreateScopedBatch(CompositionBatchTypes.Animation);
            switch (next)
            {
                case AuraLyricsMotion.Kind.Glide:
                    double y0 = reckoned.Value(seconds) - to.Y, v0 = reckoned.Velocity(seconds);
                    // Keys still playing hand off a display frame after them.
                    var glide = NaturalSprings ? o.SetOff(to, y0) : o.Glide(to, y0, v0, keyed);
                    column.StartAnimation("Offset", glide);
                    sungAt.StartAnimation("Pre", o.PreSpring(toPre));
                    reckoned.Retarget(to.Y, LyricsGlide, seconds);
                    keyed = !NaturalSprings;
                    break;
                case AuraLyricsMotion.Kind.Dip:
                    Box.StartAnimation("Opacity", o.Dip());
                    column.StartAnimation("Offset", o.Jump(to));
                    sungAt.StartAnimation("Pre", o.PreJump(toPre));
                    reckoned.Set(to.Y);
                    keyed = false;
                    break;
                default:
                    column.StopAnimation("Offset");
                    column.Offset = to;
                    sungAt.StopAnimation("Pre");
                    sungAt.InsertScalar("Pre", toPre);
                    reckoned.Set(to.Y);
                    keyed = false;
                    break;
            }
            batch.End();
            pre = toPre;
            kind = next;
            started = now;
            int move = ++moves;
            // Once this move has run (and no later one started), the lines and looks it no longer needs go.
            batch.Completed += (_, _) => o.queue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                if (move != moves || disposed || o.disposed) return;
                try { Trim(); Prepare(); }
                catch (Exception ex) { Needle.Diagnostics.Log.Warn("desktop scene: the aura's lines after a move: " + ex.Message); }
            });
        }

        /// <summary>A line's holder in the column, its opacity following its distance from the sung line, with the looks
        /// for the stations the span covers.</summary>
        private void Add(int i)
        {
            var holder = o.c.CreateContainerVisual();
            holder.Offset = new Vector3(0, (float)o.grid.Top(i), 0);
            holder.Size = new Vector2((float)o.w, (float)o.grid.Row);
            holder.Properties.InsertScalar("I", i);
            column.Children.InsertAtTop(holder);
            var r = new Row { Holder = holder, Index = i };
            rows[i] = r;
            holder.StartAnimation("Opacity", Expression(AuraLyricsMotion.OpacityExpression(Distance()), holder));
            Ensure(r, spanLo, spanHi);
        }

        /// <summary>One line drawn as it looks at a station (its blur and size), padded so the blur has room, and the
        /// brush it is drawn with.</summary>
        private (SpriteVisual, CompositionSurfaceBrush) Line(int index, int station)
        {
            double pad = o.grid.Pad, row = o.grid.Row;
            string words = Lyrics.Lines[index].Text;
            var piece = new ScenePiece("aura-line", o.w + 2 * pad, row + 2 * pad, Vector2.Zero, null,
                ctx => o.paint.LyricLine(ctx, new Vector2((float)pad, (float)pad), o.w, row, o.k, words,
                    AuraLyricsMotion.StationBlur(station) * o.k, AuraLyricsMotion.StationScale(station)));
            var brush = o.picture(piece);
            var sprite = o.c.CreateSpriteVisual();
            sprite.Brush = brush;
            sprite.Size = o.Dips(piece.Width, piece.Height);
            sprite.Offset = new Vector3((float)-pad, (float)-pad, 0);
            return (sprite, brush);
        }

        /// <summary>The cross-fade from a station's look to the next one's, its weight following the line's distance.</summary>
        private Fade NewFade(Row r, AuraLyricsMotion.LookPart part, string distance)
        {
            Look a = r.Looks[part.Station], b = r.Looks[part.Next];
            var own = new List<CompositionSurfaceBrush> { o.c.CreateSurfaceBrush(a.Brush.Surface), o.c.CreateSurfaceBrush(b.Brush.Surface) };
            foreach (var s in own) s.Stretch = CompositionStretch.Fill;
            var brush = o.fades!.CreateBrush();
            brush.SetSourceParameter(CrossFadeEffect.First, own[0]);
            brush.SetSourceParameter(CrossFadeEffect.Second, own[1]);
            brush.Properties.InsertScalar(CrossFadeEffect.Weight, 0);
            brush.StartAnimation(CrossFadeEffect.Weight, Expression(AuraLyricsMotion.WeightExpression(part, distance), r.Holder));
            var sprite = o.c.CreateSpriteVisual();
            sprite.Brush = brush;
            sprite.Size = a.Sprite.Size;
            sprite.Offset = a.Sprite.Offset;
            r.Holder.Children.InsertAtTop(sprite);
            return new Fade { Sprite = sprite, Brush = brush, Own = own };
        }
    }
}
