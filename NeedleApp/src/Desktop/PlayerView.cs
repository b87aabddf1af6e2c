using Needle.App.Lock;
using Needle.Desktop;
using Needle.Lock;
using Needle.Media;
using Needle.Rendering;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using Vortice.Direct2D1;
using Windows.UI.Composition;

namespace Needle.App.Desktop;

/// <summary>
/// The playing screen, which is the same card the lock shows with its cover,
/// controls and seek bar, held as separate Composition visuals instead of one
/// Direct2D surface.
///
/// Each part repaints its own brush only when what it shows has changed. The
/// scrub line redraws its own strip. The card's body keeps its last picture
/// while the song changes, and the new one crossfades over it. The cover also
/// crossfades over the one it replaces.
///
/// The drawing itself is shared with the lock: the card painter draws every
/// part, and this view only decides when each part is painted and what the
/// compositor animates in between.
/// </summary>
internal sealed class PlayerView : IDisposable
{
    public ContainerVisual Root { get; }

    public bool Still { get; init; }
    private readonly LockPainter p;
    private readonly CardPainter card;
    private readonly Compositor c;
    private readonly CompositionEasingFunction easeInOut, easeOut;

    // The pieces that move or fade on their own. The scrub line holds its
    // rounded ends outside its strip, so it is sized with room to spare.
    private readonly ContainerVisual cover;
    private readonly SpriteVisual body, scrub, coverShadow, press;
    /// <summary>
    /// Cover layers a running fade has already taken on to drop.
    /// </summary>
    private readonly HashSet<Visual> leaving = [];

    /// <summary>Where the song is, in seconds — shown while nobody is dragging.</summary>
    public Func<double> Position { get; set; } = () => 0;

    private Track? track;
    private Artwork? art;
    /// <summary>
    /// The dragged fraction in 0..1, or null while the line follows Position.
    /// </summary>
    private double? scrubHeld;

    // The laid-out size, which only changes on resize or with the card's
    // opacity — so a layout that asks for the size already shown does nothing,
    // and DrawScrub, which runs on every tick, repaints its strip alone.
    private double u;
    private float scale;
    private double opacity = -1;

    public PlayerView(LockPainter painter)
    {
        p = painter;
        c = painter.Compositor;
        card = new CardPainter(painter);

        easeInOut = c.CreateCubicBezierEasingFunction(new(0.42f, 0f), new(0.58f, 1f));
        easeOut = c.CreateCubicBezierEasingFunction(new(0f, 0f), new(0.58f, 1f));

        Root = c.CreateContainerVisual();
        body = c.CreateSpriteVisual();
        coverShadow = c.CreateSpriteVisual();
        cover = c.CreateContainerVisual();
        scrub = c.CreateSpriteVisual();
        press = c.CreateSpriteVisual();
        press.AnchorPoint = new(0.5f, 0.5f);
        press.Opacity = 0;

        // Insertion order is the z-order, so body is lowest and the press disc is on top. A body
        // crossfade overlay goes just above body, still under the shadow and cover.
        foreach (var v in new Visual[] { body, coverShadow, cover, scrub, press })
            Root.Children.InsertAtTop(v);
    }

    // --- Layout ------------------------------------------------------------

    private static CardShape Shape => CardShape.Bare;

    // The margin around the card depends on the card's opacity: wider while the
    // card shows, the card's own 10 units otherwise.
    private float Cu => (float)(u * Shape.Zoom); // the card's own path units, as the compositor sees them
    /// <summary>
    /// With Cu at 2, a 300-unit-wide base with the card showing spans 600 + 2·48 = 696 pixels.
    /// </summary>
    private float Margin => (CardLook.HasCard(opacity) ? 24 : 10) * Cu;
    public Vector2 Size
    {
        get
        {
            var card = Shape.Base;
            return new((float)card.Width * Cu + 2 * Margin, (float)card.Height * Cu + 2 * Margin);
        }
    }

    /// <summary>
    /// The card's margin inside the view, in view pixels.
    /// </summary>
    public float Inset => Margin;

    /// <summary>
    /// The frame is centred horizontally on the card, with its top at the margin.
    /// </summary>
    public CardFrame Frame => new(Shape, Margin + Shape.Base.Width * Cu / 2, Margin, Cu);

    /// <summary>
    /// (Re)draws the parts laid out at this size and opacity, and says whether
    /// anything changed. <paramref name="cardOpacity"/> is CardLook's 0..1,
    /// clamped inside.
    /// </summary>
    public bool Layout(double unit, float pixels, double cardOpacity)
    {
        cardOpacity = CardLook.Clamp(cardOpacity);
        // The comparison is exact, and opacity starts at -1, outside the clamped range, so the
        // first call always draws. A resize to the same unit, pixels and look does nothing.
        if (unit == u && pixels == scale && cardOpacity == opacity) return false;
        u = unit; scale = pixels; opacity = cardOpacity;

        Root.Size = Size;
        // Sizes stay in view units, and the whole tree is scaled by pixels, which each surface is
        // also drawn at.
        Root.Scale = new(scale, scale, 1);
        DrawBody(false);
        DrawCoverShadow();
        DrawCover(false);
        DrawScrub();
        return true;
    }

    /// <summary>
    /// Until the first Layout with a positive unit and scale, the setters only store state.
    /// </summary>
    private bool Laid => u > 0 && scale > 0;

    /// <summary>
    /// What the player is about, and whether it is playing — everything the
    /// card says about it.
    /// </summary>
    public void SetTrack(Track? song)
    {
        // The old track is kept for the comparisons below. The new one is stored even before
        // layout, so the first Layout draws it.
        var playing = track;
        track = song;
        if (!Laid) return;

        // Repaint the body only when its words or its glyphs change; a new
        // title over an earlier song fades in over the old one.
        var rename = playing?.Title != song?.Title || playing?.Artist != song?.Artist;
        var reglyph = playing?.Playing != song?.Playing
            || playing?.Shuffle != song?.Shuffle
            || playing?.Video != song?.Video;
        if (rename || reglyph)
            DrawBody(rename && playing != null);

        DrawScrub();
    }

    /// <summary>
    /// The cover the card mounts. A swap keeps the mounted cover drawn and fades
    /// the new one over it; installing the first one fades nothing, there being
    /// nothing under it to fade from.
    /// </summary>
    public void SetArtwork(Artwork? picture)
    {
        // The cover repaints only when the key changes or the picture is null. Null always redraws
        // the grey placeholder, and a null over a null fades nothing, since mounted is false.
        if (picture?.Key == art?.Key && picture != null) return;
        var mounted = art != null;
        art = picture;
        if (Laid) DrawCover(mounted);
    }

    /// <summary>Time has passed: the scrub line redraws its own strip, and
    /// nothing else moves.</summary>
    public void Tick()
    {
        if (Laid) DrawScrub();
    }

    private CardContent Content() => new()
    { Track = track, Output = false, Opacity = opacity };

    /// <summary>
    /// The card below the cover, painted by the card painter on its own surface
    /// the size of the whole view.
    /// </summary>
    private void DrawBody(bool fade)
    {
        var margin = Margin;
        var cu = Cu;
        var size = Size;
        var content = Content();
        // Locals are captured, so the drawing uses this call's margin, unit and content.
        var brush = p.Brush(size, scale, ctx => card.Body(ctx, margin, cu, Shape, content));
        body.Size = size;
        if (!fade || Still || body.Brush is null)
        {
            Swap(body, brush);
            return;
        }

        // A song change with a card already drawn: the new card takes the
        // body slot at once, and the old one dissolves over it.
        var mounted = c.CreateSpriteVisual();
        mounted.Size = size;
        mounted.Brush = body.Brush;
        Root.Children.InsertAbove(mounted, body);
        // The new card sits under the overlay at full opacity, so the slot is never empty while
        // the old one dissolves.
        body.Brush = brush;

        var batch = c.CreateScopedBatch(CompositionBatchTypes.Animation);
        Fade(mounted, 0, 0.4, easeInOut);
        batch.End();
        batch.Completed += (_, _) => Guard.Run("desktop player: the card's fade", () => Drop(Root, mounted));
    }

    /// <summary>
    /// The drop shadow under the cover, on a surface of its own, spread around
    /// the cover's slot and dropped slightly below it.
    /// </summary>
    private void DrawCoverShadow()
    {
        var rect = Slot();
        var side = rect.Width;
        var spread = 12f * (float)u;
        coverShadow.Size = new(side + 2 * spread, side + 2 * spread);
        // The shadow is spread 12u on every side and dropped 2u below the slot.
        coverShadow.Offset = new(rect.X - spread, rect.Y - spread + 2 * (float)u, 0);
        var corner = 6f * (float)u;
        var zoom = (float)u;
        var look = opacity;
        Swap(coverShadow, p.Brush(coverShadow.Size, scale,
            ctx => card.CoverShadow(ctx, side, spread, zoom, corner, look)));
    }

    private RectangleF Slot()
    {
        var s = Shape.Cover;
        var cu = Cu;
        var margin = Margin;
        return new(margin + (float)s.X * cu, margin + (float)s.Y * cu, (float)s.Width * cu, (float)s.Height * cu);
    }

    /// <summary>
    /// The cover mounted in the card: one layer per cover installed and not yet
    /// dissolved away; with no art, a grey placeholder. A new layer dissolves in
    /// over the old ones, and once it has filled the slot, the layers beneath it
    /// are dropped.
    /// </summary>
    private void DrawCover(bool fade)
    {
        var rect = Slot();
        cover.Offset = new(rect.X, rect.Y, 0);
        cover.Size = new(rect.Width, rect.Height);

        var side = rect.Width; // the slot is square
        var corner = 6f * (float)u;
        var picture = art;
        var brush = p.Brush(new(side, side), scale, ctx =>
        {
            // The artwork filling its slot, rounded like the card's corners.
            var to = new RectangleF(0, 0, side, side);
            using var shape = p.Rounded(to, corner);
            if (picture is null)
            {
                using var grey = ctx.CreateSolidColorBrush(LockPainter.Gray(0.3));
                ctx.FillGeometry(shape, grey);
            }
            else
            {
                var image = LockPainter.ArtBitmap(ctx, picture);
                LockPainter.DrawFill(ctx, image, picture.Width, picture.Height, to, shape);
            }
        });

        var each = c.CreateSpriteVisual();
        each.RelativeSizeAdjustment = Vector2.One;
        each.Brush = brush;
        // The layers are listed before the new one is inserted, so the new layer is never among
        // those dropped.
        var below = cover.Children.ToList();
        cover.Children.InsertAtTop(each);
        // Without a fade, every lower layer goes at once, including ones a running fade still
        // holds. Drop skips visuals already gone, so that fade's later completion does nothing to
        // them.
        if (!fade || Still || below.Count == 0)
        {
            foreach (var gone in below) Drop(cover, gone);
            return;
        }

        // The new layer dissolves in from nothing over everything beneath it.
        // Only the layers no earlier fade is already about to drop are handed
        // to this one to drop.
        var old = below.Where(v => !leaving.Contains(v)).ToList();
        foreach (var v in old) leaving.Add(v);
        // Fade animates from the current value, so the layer must start hidden to dissolve in from
        // nothing.
        each.Opacity = 0;
        var batch = c.CreateScopedBatch(CompositionBatchTypes.Animation);
        Fade(each, 1, 0.45, easeInOut);
        batch.End();
        batch.Completed += (_, _) => Guard.Run("desktop player: a cover's fade", () =>
        {
            foreach (var gone in old) { leaving.Remove(gone); Drop(cover, gone); }
        });
    }

    /// <summary>
    /// The scrub line and capsule, on their own strip at the card's place. Its
    /// rounded ends stand outside the strip, so the strip is sized with room
    /// around it, and only this strip redraws as the song moves or the line is
    /// held.
    /// </summary>
    private void DrawScrub()
    {
        var cu = Cu;
        var margin = Margin;
        // This local track is the strip's width and hides the field, hence this.track below.
        var (x0, ty, track, height) = CardPainter.ScrubBox(Shape, cu);
        var room = CardPainter.ScrubRoom(cu, opacity);
        scrub.Size = new(track + 2 * room, height + 2 * room);
        scrub.Offset = new(margin + x0 - room, margin + ty - room, 0);

        // At least one second, so a missing or zero-length song never divides by zero. With no
        // track, the line shows Position clamped to 0..1.
        var duration = Math.Max(this.track?.Duration ?? 0, 1);
        // A held fraction of 0.25 on a 200-second song shows 50 seconds.
        var shown = scrubHeld is { } held ? held * duration : Math.Clamp(Position(), 0, duration);
        var holding = scrubHeld is not null;
        var look = opacity;
        var shape = Shape;
        Swap(scrub, p.Brush(scrub.Size, scale,
            ctx => card.Scrub(ctx, track, height, room, cu, shape, shown, duration, holding, look)));
    }

    // --- Input ---------------------------------------------------------------

    /// <summary>What a point in the window says the card is, and which part.</summary>
    public (CardHit Hit, int PlayState) HitTest(double x, double y) =>
        Laid
            ? Frame.HitTest(x, y, new(false, 0, 0, track is { Video: false, Shuffle: not null }, false, track?.Duration ?? 0))
            : (CardHit.None, 0);

    /// <summary>
    /// Shows the disc that marks a button press, the glyph's size, centred on the button.
    /// </summary>
    public void Press(CardHit hit)
    {
        if (hit is not (CardHit.Previous or CardHit.PlayPause or CardHit.Next)
            || Shape.Centre(hit) is not { } centre) return;
        var (cx, cy) = centre;
        var frame = Frame;
        (double lx, double ty) = frame.ToScreen(cx, cy);
        // Twenty-six card units, so at a unit of 1.5 the disc is 39 pixels across.
        float side = (float)(26 * frame.Unit);
        press.Size = new(side, side);
        // The offset is the button's centre, because AnchorPoint was set to the middle in the
        // constructor.
        press.Offset = new((float)lx, (float)ty, 0);
        Swap(press, p.Brush(press.Size, scale, ctx =>
        {
            using var white = ctx.CreateSolidColorBrush(LockPainter.White(0.13));
            ctx.FillEllipse(new(new(side / 2, side / 2), side / 2, side / 2), white);
        }));
        if (Still)
            press.Opacity = 1;
        else
            Fade(press, 1, 0.12, easeOut);
    }

    /// <summary>Removes the press disc with a gentle fade.</summary>
    public void Unpress()
    {
        if (Still)
            press.Opacity = 0;
        else
            Fade(press, 0, 0.28, easeOut);
    }

    public bool ScrubHeld => scrubHeld != null;

    /// <summary>Holds the line at a fraction of the song while it is dragged,
    /// and redraws the strip there.</summary>
    public void HoldScrub(double fraction)
    {
        scrubHeld = Math.Clamp(fraction, 0, 1);
        DrawScrub();
    }

    /// <summary>The song second under the pointer, as the fraction the line holds.</summary>
    public double ScrubFractionAt(double x) => Frame.ScrubFraction(x, track?.Duration ?? 0);

    /// <summary>Lets go of the held fraction and returns it, so the caller can
    /// seek to it; the line goes back to following the song.</summary>
    public double? ReleaseScrub()
    {
        var held = scrubHeld;
        scrubHeld = null;
        // The strip repaints only if something was held, since otherwise it already follows the
        // song.
        if (held != null) DrawScrub();
        return held;
    }

    // --- Animation -----------------------------------------------------------

    private void Fade(Visual v, float to, double seconds, CompositionEasingFunction curve)
    {
        v.StopAnimation("Opacity"); // no leftover for a quicker act to fight
        var fade = c.CreateScalarKeyFrameAnimation();
        fade.InsertKeyFrame(1, to, curve);
        fade.Duration = TimeSpan.FromSeconds(seconds);
        v.StartAnimation("Opacity", fade);
    }

    /// <summary>
    /// Settles a sprite's brush to a new surface without ever showing the
    /// sprite empty: the sprite takes its next brush first, and only then is
    /// the last one released.
    /// </summary>
    private static void Swap(SpriteVisual sprite, CompositionBrush brush)
    {
        // The new brush goes on first, so the sprite never shows empty between the two.
        var previous = sprite.Brush;
        sprite.Brush = brush;
        Release(previous);
    }

    /// <summary>
    /// Takes a visual back out of its holder, releases its brush and disposes it.
    /// </summary>
    private static void Drop(ContainerVisual holder, Visual visual)
    {
        try
        {
            // The check lets Dispose and a late fade completion both drop the same visual without
            // a second removal.
            if (!holder.Children.Contains(visual)) return;
            holder.Children.Remove(visual);
            if (visual is SpriteVisual sprite)
            {
                var brush = sprite.Brush;
                sprite.Brush = null;
                Release(brush);
            }
            visual.Dispose();
        }
        catch (Exception e)
        {
            // The view is being torn down around it: a line, not a crash.
            Needle.Diagnostics.Log.Warn($"desktop player: dropping a picture ({e.Message})");
        }
    }

    /// <summary>
    /// Disposes a surface brush and the surface it shows.
    /// </summary>
    private static void Release(CompositionBrush brush)
    {
        // A null brush, or any brush that is not a surface brush, owns no surface and is left
        // alone.
        if (brush is not CompositionSurfaceBrush mosaic) return;
        try
        {
            var surface = mosaic.Surface;
            mosaic.Dispose();
            (surface as IDisposable)?.Dispose();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Dispose()
    {
        try
        {
            // Drop any fading leftovers first, then let go of the surface each
            // of the view's own sprites holds.
            foreach (Visual v in Root.Children.ToList())
            {
                // Any sprite here besides the view's own four is a body crossfade overlay still
                // running.
                if (v is SpriteVisual s && s != body && s != coverShadow && s != scrub && s != press)
                    Drop(Root, s); // a dissolve still running: its surface too
            }
            foreach (var sprite in new[] { body, coverShadow, scrub, press })
            {
                var brush = sprite.Brush;
                sprite.Brush = null;
                Release(brush);
            }
            // Cover layers, including those a fade is about to drop, are dropped here. A later
            // completion then finds them gone.
            foreach (Visual v in cover.Children.ToList()) Drop(cover, v);
            Root.Children.RemoveAll();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
