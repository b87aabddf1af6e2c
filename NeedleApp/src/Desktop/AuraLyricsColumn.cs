using System.Diagnostics;
using System.Numerics;
using Needle.Desktop;
using Needle.Rendering;
using Needle.Rendering.Desktop;
using Vortice.Direct2D1;
using Windows.System;
using Windows.UI.Composition;
using Windows.Foundation;
using static Needle.Island.PixelGrid;
using static Needle.Desktop.DesktopLayout;

namespace Needle.App.Desktop;

// The aura's karaoke lines in one column. While there are no lines to show, a message fills the
// frame instead; whatever is replaced fades out before it is released.
internal sealed partial class AuraLyricsColumn : IDisposable
{
    // Natural springs need 17763; on earlier Windows the precomputed keys carry the reading.
    private static readonly bool NaturalSprings = Environment.OSVersion.Version.Build >= 17763;

    private readonly Compositor c;
    private readonly DispatcherQueue queue;
    private readonly ScenePaint paint;
    private readonly Func<ScenePiece, CompositionSurfaceBrush> picture;
    private readonly Func<string, string> text;
    private readonly SpriteVisual frame;
    private readonly double k;
    private readonly double w;
    private readonly double h;
    private readonly double m;
    private readonly double scale;
    private readonly AuraLyricsGrid grid;
    private readonly CompositionEffectFactory fades;
    private readonly CompositionPropertySet handoff;

    private ScalarKeyFrameAnimation? dip;
    private SceneLyrics? lyrics;
    private Rows? rows;
    private SpriteVisual? message; // the message fills the frame, so it follows the frame's fade
    private string? messageId;
    private int sung;
    private bool disposed;

    // One glide per phase the handoff can land on.
    private readonly double dwmFrame; // one display refresh, in seconds
    private readonly Dictionary<double, Vector3KeyFrameAnimation> glides = new();

    public AuraLyricsColumn(
        Compositor c, DispatcherQueue queue, ScenePaint paint,
        Func<ScenePiece, CompositionSurfaceBrush> picture,
        Func<string, string> text,
        SpriteVisual frame,
        double k, double w, double h, double m, double scale)
    {
        // Falls back to a 60 Hz period when the display clock can't be read; the value keys the
        // glide cache, so it must stay fixed for the column's life.
        dwmFrame = DisplayClock.Read()?.Period ?? 1.0 / 60.0;
        this.c = c;
        this.queue = queue;
        this.paint = paint;
        this.picture = picture;
        this.text = text;
        this.frame = frame;
        this.k = k;
        this.w = w;
        this.h = h;
        this.m = m;
        this.scale = scale;
        grid = AuraLyricsGrid.For(h, k, scale);
        fades = CrossFadeEffect.Factory(c);
        handoff = c.CreatePropertySet();
        // Both handoff scalars exist before any glide references them, so an expression keyframe
        // never reads a missing property.
        handoff.InsertScalar("Target", 0f);
        handoff.InsertScalar("V0", 0f);

        // The frame no longer draws anything itself: its brush is released, and it is sized and
        // centred to hold the lines and the message.
        CompositionBrush f = frame.Brush;
        // The brush is detached before it is released, so the frame never holds a released brush.
        frame.Brush = null;
        DesktopSceneController.Release(f);
        // The frame spans the content plus a margin of m on every side; with w = 300, h = 120 and
        // m = 10 it is 320 by 140.
        frame.Size = new Vector2((float)(w + 2 * m), (float)(h + 2 * m));
        frame.AnchorPoint = new Vector2(0.5f, 0.5f);
        frame.CenterPoint = Vector3.Zero;
    }

    internal Visual? Column => rows?.ColumnVisual;

    public void Show(SceneLyrics now, int current, bool moving, bool entering)
    {
        if (disposed) return;
        // The first call draws lines that are entering, not something on screen to carry over.
        bool first = lyrics is null;
        sung = current;

        // A change is detected by reference, so a new snapshot with equal lines still passes here;
        // an identical reference only moves the sung line.
        if (!ReferenceEquals(now, lyrics))
        {
            lyrics = now;
            bool active = now.Status is SceneLyricsStatus.Synced or SceneLyricsStatus.Plain
                && now.Lines.Count > 0;

            // Different lines retire the old column; the same lines only take the new snapshot.
            if (rows != null && (!active || !rows.Lyrics.Lines.SequenceEqual(now.Lines)))
            {
                // The old rows fade out on their own and are disposed when the fade completes; the
                // column forgets them at once so new rows can be built.
                Retire(rows.Box, rows);
                rows = null;
            }
            else if (rows != null)
            {
                rows.Lyrics = now;
            }

            // The message's identity is its status and key, so a new snapshot with the same
            // message keeps the visual already on screen.
            string? next = active ? null : $"{now.Status}|{now.MessageKey}";
            if (next != messageId)
            {
                if (message != null) Retire(message, null);
                // The first message comes in with the frame's fade, so only a replacement fades in
                // on its own.
                message = next == null ? null : Message(now, !first);
                messageId = next;
            }

            // On the first beat of an entering aura the lines are built a dispatcher turn later,
            // at low priority; they come in with the frame's own fade.
            if (active && rows == null && first && entering)
            {
                // The deferred build can find the column disposed, rows already built, or newer
                // lyrics in place; each case drops it.
                queue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    if (disposed || rows != null || !ReferenceEquals(lyrics, now)) return;
                    // The sung line is read when the callback runs, not when it was queued, so the
                    // rows start on the latest position.
                    try { rows = new Rows(this, now, sung); }
                    catch (Exception ex) { Needle.Diagnostics.Log.Warn("desktop scene: the aura's lines: " + ex.Message); }
                });
                // Returning here skips the move below, since there are no rows yet to move.
                return;
            }
            if (active && rows == null)
            {
                rows = new Rows(this, now, current);
                if (!first || !entering) rows.SettleIn(); // entering is already the frame's own fade
                return;
            }
        }
        // Reached when the lyrics are unchanged, or when the same lines only took a new snapshot.
        rows?.MoveTo(current, moving);
    }

    // The message at the frame's full size; a replacement fades in.
    private SpriteVisual Message(SceneLyrics now, bool fadeIn)
    {
        // The message is painted with the lines inset by the margin m, and -1 as the sung index.
        var piece = new ScenePiece("lyrics-message", w + 2 * m, h + 2 * m, Vector2.Zero, "",
            ctx => paint.Lyrics(ctx, new Vector2((float)m, (float)m), w, h, k, now, -1, text));
        var visual = c.CreateSpriteVisual();
        visual.Brush = picture(piece);
        visual.Size = Dips(piece.Width, piece.Height);
        // Inserted on top so it covers any rows still fading out beneath it.
        frame.Children.InsertAtTop(visual);
        if (fadeIn)
        {
            visual.Opacity = 0f;
            Fade(visual, 1f, AuraLyricsMotion.Replace, TimeSpan.Zero);
        }
        return visual;
    }

    // The sprite's rasterisation grid: its own DIP size.
    private Vector2 Dips(double width, double height)
        => new((float)SpriteDips(width, scale), (float)SpriteDips(height, scale));

    // Fades a visual out and, once the fade has run, removes it from the frame and releases it
    // (or the rows it belongs to).
    private void Retire(SpriteVisual v, Rows? those)
    {
        // The scoped batch covers only the fade, so Completed fires when that fade has run, not
        // when other animations end.
        var batch = c.CreateScopedBatch(CompositionBatchTypes.Animation);
        Fade(v, 0f, AuraLyricsMotion.Replace, TimeSpan.Zero);
        batch.End();
        // The handler is attached after End; the batch still raises Completed once its animations
        // finish.
        batch.Completed += (_, _) =>
        {
            try
            {
                // The frame or visual may already be disposed by the time the fade completes;
                // those errors are swallowed so the callback can't throw.
                frame.Children.Remove(v);
                if (those != null) those.Dispose();
                else DesktopSceneController.Release(v);
            }
            catch (Exception ex) when (ex is ObjectDisposedException or ArgumentException) { }
        };
    }

    // An eased opacity fade on the compositor's own clock.
    private void Fade(Visual v, float to, TimeSpan duration, TimeSpan delay)
    {
        var anim = c.CreateScalarKeyFrameAnimation();
        // The control points (0.42, 0) and (0.58, 1) make an ease-in-out curve, the same one the
        // dip uses.
        anim.InsertKeyFrame(1, to, c.CreateCubicBezierEasingFunction(new Vector2(0.42f, 0), new Vector2(0.58f, 1)));
        anim.Duration = duration;
        anim.DelayTime = delay;
        v.StartAnimation("Opacity", anim);
    }

    // The lines glide to a new offset on the lyrics spring: a natural motion where the build has
    // them, precomputed keyframes before.
    private CompositionAnimation SetOff(Vector3 to, double y0)
    {
        // Before build 17763 the spring falls back to the cached keyframe glide at phase zero with
        // no starting velocity.
        if (!NaturalSprings) return Glide(to, y0, 0, false);
        var d = LyricsGlide;
        var s = c.CreateSpringVector3Animation();
        s.FinalValue = to;
        s.DampingRatio = (float)d.DampingFraction;
        // The period is 1/Omega seconds; an Omega of 20 gives a 50 ms period.
        s.Period = TimeSpan.FromSeconds(1 / d.Omega);
        return s;
    }

    // Cached per phase: at the keys, or one display frame after them. The keys read the target
    // and starting velocity through the handoff set, so a cached glide serves every target.
    private Vector3KeyFrameAnimation Glide(Vector3 to, double y0, double v0, bool afterKeys = false)
    {
        // Only two phases exist, 0 and one display frame, so at most two glides are ever cached.
        double key = afterKeys ? dwmFrame : 0;
        // The target and velocity are written before the cache lookup, so a cached glide picks up
        // the new values through the reference to H.
        handoff.InsertScalar("Target", to.Y);
        handoff.InsertScalar("V0", (float)v0);
        if (glides.TryGetValue(key, out var cached)) return cached;

        var spring = LyricsGlide;
        double s0 = AuraLyricsMotion.HandoffSeconds(spring);
        var (t, p, q) = AuraLyricsMotion.HandoffCurve(spring, s0, key);

        var anim = c.CreateVector3KeyFrameAnimation();
        var line = c.CreateLinearEasingFunction();
        // Every sample but the last becomes an expression key at its fraction of s0; the last is
        // replaced by the exact target at 1.
        for (int j = p.Length - 1, i = 0; i < j; i++)
            anim.InsertExpressionKeyFrame((float)(t[i] / s0), AuraLyricsMotion.GlideKey(p[i], q[i]), line);
        // The final key reads H.Target directly so the glide always lands on the current target,
        // whatever the samples were.
        anim.InsertExpressionKeyFrame(1, "Vector3(0, H.Target, 0)", line);
        anim.Duration = TimeSpan.FromSeconds(s0);
        anim.SetReferenceParameter("H", handoff);
        return glides[key] = anim;
    }

    // Linear between samples of the lyrics spring, from one offset to another after a delay.
    private Vector3KeyFrameAnimation Settle(Vector3 from, Vector3 to, TimeSpan delay)
    {
        var spring = LyricsGlide;
        // The sample count depends on the spring's duration; each sample is a 0 to 1 progress used
        // to interpolate between the two offsets.
        double[] eases = AuraLyricsMotion.Curve(spring, AuraLyricsMotion.KeyFrames(AuraLyricsMotion.Duration(spring)));
        var anim = c.CreateVector3KeyFrameAnimation();
        var line = c.CreateLinearEasingFunction();
        for (int i = 0; i < eases.Length; i++)
            anim.InsertKeyFrame((float)i / (eases.Length - 1), Vector3.Lerp(from, to, (float)eases[i]), line);
        anim.Duration = TimeSpan.FromSeconds(AuraLyricsMotion.Duration(spring));
        anim.DelayTime = delay;
        // The starting value is applied during the delay, so the lines sit at the start offset
        // instead of jumping there later.
        anim.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
        return anim;
    }

    // The opacity shaped like the settle's offset, riding the same delay.
    private ScalarKeyFrameAnimation SettleOpacity(float from, float to, TimeSpan delay)
    {
        var spring = LyricsGlide;
        // A fixed 60 samples, unlike the offset's sample count, but the same duration keeps the
        // two in step.
        double[] eases = AuraLyricsMotion.Curve(spring, 60);
        var anim = c.CreateScalarKeyFrameAnimation();
        var lin = c.CreateLinearEasingFunction();
        for (int i = 0; i < eases.Length; i++)
            anim.InsertKeyFrame((float)i / (eases.Length - 1), (float)(from + (to - from) * eases[i]), lin);
        anim.Duration = TimeSpan.FromSeconds(AuraLyricsMotion.Duration(spring));
        anim.DelayTime = delay;
        anim.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
        return anim;
    }

    private CompositionAnimation Jump(Vector3 to)
    {
        var anim = c.CreateVector3KeyFrameAnimation();
        var line = c.CreateLinearEasingFunction();
        // The value holds at its start for the first half, then snaps to the target just past the
        // midpoint; the dip hides the snap.
        anim.InsertExpressionKeyFrame(0, "this.StartingValue", line);
        anim.InsertExpressionKeyFrame(0.5f, "this.StartingValue", line);
        anim.InsertKeyFrame(0.501f, to, line);
        anim.InsertKeyFrame(1, to, line);
        anim.Duration = AuraLyricsMotion.JumpDip;
        return anim;
    }

    // A scalar toward a target on the lyrics spring, from wherever it stands when it starts.
    private CompositionAnimation PreSpring(float to)
    {
        var spring = LyricsGlide;
        if (NaturalSprings)
        {
            var n = c.CreateSpringScalarAnimation();
            n.FinalValue = to;
            n.DampingRatio = (float)spring.DampingFraction;
            n.Period = TimeSpan.FromSeconds(1 / spring.Omega);
            return n;
        }
        // Keyframed: the spring's curve applied to the starting value.
        double[] eases = AuraLyricsMotion.Curve(spring, AuraLyricsMotion.KeyFrames(AuraLyricsMotion.Duration(spring)));
        var anim = c.CreateScalarKeyFrameAnimation();
        var line = c.CreateLinearEasingFunction();
        for (int i = 0; i < eases.Length; i++)
            anim.InsertExpressionKeyFrame((float)i / (eases.Length - 1), "this.StartingValue + (" + F(to) + " - this.StartingValue) * " + F(eases[i]), line);
        anim.Duration = TimeSpan.FromSeconds(AuraLyricsMotion.Duration(spring));
        return anim;
    }

    private ScalarKeyFrameAnimation PreJump(float to)
    {
        var anim = c.CreateScalarKeyFrameAnimation();
        var line = c.CreateLinearEasingFunction();
        anim.InsertExpressionKeyFrame(0, "this.StartingValue", line);
        anim.InsertExpressionKeyFrame(0.5f, "this.StartingValue", line);
        anim.InsertKeyFrame(0.501f, to, line);
        anim.InsertKeyFrame(1, to, line);
        anim.Duration = AuraLyricsMotion.JumpDip;
        return anim;
    }

    // A dip: 0 at half, back to 1 at the end. Built once.
    private ScalarKeyFrameAnimation Dip()
    {
        // Built once and reused on every jump; disposed with the column.
        if (dip != null) return dip;
        var sine = c.CreateCubicBezierEasingFunction(new Vector2(0.42f, 0), new Vector2(0.58f, 1));
        dip = c.CreateScalarKeyFrameAnimation();
        // There is no key at 0, so the dip starts from the current opacity.
        dip.InsertKeyFrame(0.5f, 0, sine);
        dip.InsertKeyFrame(1, 1, sine);
        dip.Duration = AuraLyricsMotion.JumpDip;
        return dip;
    }

    /// <summary>
    /// Up to ten decimals, no exponent and a dot separator, as composition expressions need.
    /// </summary>
    private static string F(double x) => x.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture);

    public void Dispose()
    {
        if (disposed) return;
        // Set first so deferred callbacks still queued see the column as disposed and do nothing.
        disposed = true;
        rows?.Dispose();
        rows = null;
        if (message != null)
        {
            // The message may already be gone from the frame; the release still runs.
            try { frame.Children.Remove(message); } catch (Exception ex) when (ex is ObjectDisposedException or ArgumentException) { }
            DesktopSceneController.Release(message);
            message = null;
        }
        dip?.Dispose();
        dip = null;
        foreach (var glide in glides.Values) glide.Dispose();
        glides.Clear();
        handoff.Dispose();
    }

    // The lines of one lyrics file: a holder per line, each with a sharp look per station and
    // the cross-fades between neighbouring stations.
    private sealed partial class Rows : IDisposable
    {
        private readonly AuraLyricsColumn o;
        public SceneLyrics Lyrics;
        public readonly SpriteVisual Box;
        private readonly ContainerVisual source, pixels, lift, column;
        private readonly CompositionVisualSurface surface;
        private readonly CompositionSurfaceBrush surfaceBrush;
        private readonly CompositionMaskBrush masked;
        private readonly CompositionLinearGradientBrush mask;
        // The live lines, by index.
        private readonly Dictionary<int, Row> rows = new();
        private readonly CompositionPropertySet sungAt;
        private float pre;
        private int current, spanLo, spanHi;
        private long started; // Stopwatch timestamp of the last settle
        private readonly Needle.Animation.SpringValue reckoned;
        // How many moves the column has made.
        private int moves;
        private bool keyed, disposed;
        private bool preparing;
        public ContainerVisual ColumnVisual => column;

        private AuraLyricsMotion.Kind kind = AuraLyricsMotion.Kind.None;

        public void SettleIn()
        {
            // The lines start 24 units scaled by k below their place and rise into it as they fade
            // in.
            float pre = (float)(24 * o.k);
            lift.StartAnimation("Offset", o.Settle(new Vector3(0, pre, 0), Vector3.Zero, AuraLyricsMotion.SettleDelay));
            Box.StartAnimation("Opacity", o.SettleOpacity(0, 1, AuraLyricsMotion.SettleDelay));
            kind = AuraLyricsMotion.Kind.Glide;
            // The settle's start time is recorded as a Stopwatch timestamp.
            started = Stopwatch.GetTimestamp();
        }

        // Builds the lines of the current window and their missing stations a dispatcher turn
        // later, at low priority; repeated requests before then share one pass.
        void Prepare()
        {
            if (preparing) return;
            // The flag is cleared inside the callback, so a request made while one is queued adds
            // nothing.
            preparing = true;
            o.queue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                // Cleared before the checks, so a pass that fails or is dropped still lets the
                // next request queue.
                preparing = false;
                if (disposed || o.disposed) return;
                try
                {
                    var (lo, hi) = AuraLyricsMotion.Window(current, Lyrics.Lines.Count);
                    for (int i = lo; i <= hi; i++) if (!rows.ContainsKey(i)) Add(i);
                    // Each line gets the stations it needs for the sung line and the one after it.
                    foreach (var r in rows.Values) Ensure(r, current, current + 1);
                }
                catch (Exception ex) { Needle.Diagnostics.Log.Warn("desktop scene: the aura's next lines: " + ex.Message); }
            });
        }

        // Drops the lines outside the current window, and from each remaining line the stations
        // it no longer needs.
        private void Trim()
        {
            if (disposed) return;
            // The span collapses to the sung line.
            spanLo = spanHi = current;
            var (first, last) = AuraLyricsMotion.Window(current, Lyrics.Lines.Count);
            // The keys are copied to a list because entries are removed while iterating.
            foreach (int i in rows.Keys.Where(i => i < first || i > last).ToList())
            {
                var g = rows[i];
                rows.Remove(i);
                column.Children.Remove(g.Holder);
                Release(g);
            }
            foreach (var (i, g) in rows)
            {
                var (keepLo, keepHi) = AuraLyricsMotion.Stations(i, current, current + 1);
                var stale = g.Looks.Where(x => x.Key < keepLo || x.Key > keepHi).ToList();
                if (stale.Count == 0) continue;
                // Stale looks leave the dictionary before Rewire, so the fades that span them are
                // released there, then the sprites go.
                foreach (var (s, _) in stale) g.Looks.Remove(s);
                Rewire(g);
                foreach (var (_, f) in stale)
                {
                    g.Holder.Children.Remove(f.Sprite);
                    DesktopSceneController.Release(f.Sprite);
                }
            }
        }

        // Where a line stands relative to the sung one, read from the line's holder, the
        // column's offset and the sung line's properties.
        private string Distance() => AuraLyricsMotion.DistanceExpression("L.I", "col.Offset.Y", "S.Pre", o.grid);

        private ExpressionAnimation Expression(string e, ContainerVisual holder)
        {
            var anim = o.c.CreateExpressionAnimation(e);
            anim.SetReferenceParameter("col", column);
            anim.SetReferenceParameter("L", holder.Properties);
            anim.SetReferenceParameter("S", sungAt);
            return anim;
        }

        // A station's looks that don't exist yet, and nothing else; the row is rewired only when
        // something was added.
        private void Ensure(Row r, int lo, int hi)
        {
            var (first, last) = AuraLyricsMotion.Stations(r.Index, lo, hi);
            bool missing = false;
            for (int station = first; station <= last; station++)
                if (!r.Looks.ContainsKey(station)) { AddLook(r, station); missing = true; }
            if (missing) Rewire(r);
        }

        // A line's sprite for one station. Without the cross-fade effect the looks stack in
        // station order; with it each new look goes on top.
        private void AddLook(Row r, int station)
        {
            var (s, br) = Line(r.Index, station);
            if (o.fades == null)
            {
                // Looks are sorted by station, so the last one below is the nearest lower station.
                var below = r.Looks.Where(x => x.Key < station).Select(x => x.Value.Sprite).LastOrDefault(); // the nearest station down
                if (below == null) r.Holder.Children.InsertAtBottom(s);
                else r.Holder.Children.InsertAbove(s, below);
            }
            else r.Holder.Children.InsertAtTop(s);
            r.Looks[station] = new Look { Sprite = s, Brush = br };
        }

        // Binds each look's or fade's opacity to the line's distance, only where its range
        // changed. Fades whose two stations are no longer both present are released.
        private void Rewire(Row r)
        {
            string distance = Distance();
            if (o.fades == null)
            {
                // Without the cross-fade effect each look fades on its own visibility, bound once.
                foreach (var (station, f) in r.Looks)
                    if (double.IsNaN(f.Span.Low))
                    {
                        f.Sprite.StartAnimation("Opacity", Expression(AuraLyricsMotion.VisibilityExpression(station, distance), r.Holder));
                        f.Span = (0, 0);
                    }
                return;
            }
            // The pairs are copied to a list because entries are removed while iterating.
            foreach (var (station, stale) in r.Fades.Where(x => !r.Looks.ContainsKey(x.Key) || !r.Looks.ContainsKey(x.Key + 1)).ToList())
            {
                r.Fades.Remove(station);
                Release(stale, r.Holder);
            }
            foreach (var part in AuraLyricsMotion.LookParts(r.Looks.Keys))
            {
                (double, double) range = (part.From, part.To);
                // A missing fade is created on first need and stored before its span is read.
                var sprite = part.Fade
                    ? r.Fades.TryGetValue(part.Station, out var fade) ? fade.Sprite : (r.Fades[part.Station] = NewFade(r, part, distance)).Sprite
                    : r.Looks[part.Station].Sprite;
                var span = part.Fade ? r.Fades[part.Station].Span : r.Looks[part.Station].Span;
                // An unchanged range keeps the running expression and avoids restarting it.
                if (span == range) continue;
                if (part.Fade) r.Fades[part.Station].Span = range; else r.Looks[part.Station].Span = range;
                sprite.StartAnimation("Opacity", Expression(AuraLyricsMotion.ShowsExpression(part, distance), r.Holder));
            }
        }

        private static void Release(Fade f, ContainerVisual holder)
        {
            try
            {
                holder.Children.Remove(f.Sprite);
                // The brush is detached from the sprite before it is disposed.
                f.Sprite.Brush = null;
                f.Brush.Dispose();
                foreach (var s in f.Own) s.Dispose();
                f.Sprite.Dispose();
            }
            catch (Exception ex) when (ex is ObjectDisposedException or ArgumentException) { }
        }

        private static void Release(Row r)
        {
            foreach (var f in r.Fades.Values) Release(f, r.Holder);
            r.Fades.Clear();
            foreach (var look in r.Looks.Values) DesktopSceneController.Release(look.Sprite);
            r.Looks.Clear();
            try { r.Holder.Dispose(); } catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try { o.frame.Children.Remove(Box); } catch (Exception ex) when (ex is ObjectDisposedException or ArgumentException) { }
            foreach (var g in rows.Values) Release(g);
            rows.Clear();
            // Children go before their parents, and the property set last.
            foreach (var d in new CompositionObject[] { Box, masked, mask, surfaceBrush, surface, column, lift, pixels, source, sungAt })
                try { d.Dispose(); } catch (ObjectDisposedException) { }
        }

        // A line's holder, its looks by station and the fades between neighbouring stations.
        private sealed class Row
        {
            public required ContainerVisual Holder;
            public required int Index;
            public readonly SortedDictionary<int, Look> Looks = new();
            public readonly Dictionary<int, Fade> Fades = new();
        }

        // A station's sharp look and the brush cut from it.
        private sealed class Look
        {
            public required SpriteVisual Sprite;
            public required CompositionSurfaceBrush Brush;
            /// <summary>
            /// NaN means never bound, so the first range always differs and gets bound.
            /// </summary>
            public (double Low, double High) Span = (double.NaN, double.NaN); // where the sprite was last told to fade
        }

        // A cross-fade from a station to the next, with the brushes it owns.
        private sealed class Fade
        {
            public required SpriteVisual Sprite;
            public required CompositionEffectBrush Brush;
            public required List<CompositionSurfaceBrush> Own;
            public (double Low, double High) Span = (double.NaN, double.NaN);
        }
    }
}
