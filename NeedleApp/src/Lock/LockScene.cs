using System.Numerics;
using Needle.Audio;
using Needle.Desktop;
using Needle.Lock;
using Needle.Media;
using Needle.Rendering;
using Needle.Rendering.Lyrics;
using Vortice.Direct2D1;
using Windows.UI.Composition;
using Matrix3x2 = System.Numerics.Matrix3x2;
using RectangleF = System.Drawing.RectangleF;

namespace Needle.App.Lock;

/// <summary>
/// The lock screen's composition scene on the main display: the backdrop, the live and desktop
/// layers, the clock, the lyrics, and the player (card, vinyl and cover) placed for the current
/// mode by <see cref="LockLayout.Place"/>. The root is in lock units; <see cref="RootScale"/>
/// turns them into the display's pixels.
/// </summary>
internal sealed class LockScene : IDisposable
{
    /// <summary>The desktop's weather, made to fall over a layer of the lock of the given size; set by the desktop feature.</summary>
    public static Func<ContainerVisual, Vector2, IDisposable>? WeatherHook { get; set; }

    private readonly LockPainter painter;
    private readonly CardPainter cards;
    private readonly Compositor compositor;
    private readonly float width, height, unit, playerLeft, playerTop;
    private readonly SpriteVisual backdrop, clock, stageView, lyricsView, card, vinyl, cover, hint, fontCorner;
    /// <summary>The frost and dark sheet over a live scene, as on the side windows; empty for any other backdrop.</summary>
    private readonly ContainerVisual liveOver;
    private readonly CardContent content = new CardContent();
    private LockClockFont font;
    private bool clockGlass, record, coverHintSeen, lyricsHintSeen, fontsOpen;
    private ILockLyrics? lyrics;
    /// <summary>Volatile, as the words' stage reads it from its paint thread.</summary>
    private volatile Artwork? art;
    private Artwork? quietArt;
    private LockBackdropKind backdropKind;
    private Artwork? backdropPicture;
    private double backdropBlur = 1;
    private bool backdropDarken = true;
    private LyricsStage? stage;
    private int rebuilds;
    /// <summary>The track and its position at a time, taken on this thread for the words' stage to read from its paint
    /// thread; replaced whole, so a reader taking it once sees a matched track, position and time.</summary>
    private sealed record Anchor(Track? Track, double Position, DateTimeOffset At);
    private volatile Anchor anchor = new(null, 0, DateTimeOffset.Now);
    private double? scrubHeld;
    private IDisposable? weather;

    public LockScene(LockPainter painter, float width, float height, float scale, bool preview, double playerSize,
        double playerOpacity, double clockSize)
    {
        this.painter = painter;
        cards = new CardPainter(painter);
        compositor = painter.Compositor;
        // Screens past the reference size draw the same layout larger, so the root works in lock
        // units and only its scale knows the display's pixels.
        Zoom = (float)LockLayout.Zoom(width, height);
        RootScale = scale * Zoom;
        this.width = width / Zoom;
        this.height = height / Zoom;
        PlayerSize = playerSize;
        ClockSize = clockSize;
        content.Opacity = playerOpacity;
        var (fit, top) = LockPlayerFit.Sized(this.width, this.height, playerSize, clockSize);
        unit = (float)fit;
        playerLeft = (this.width - (float)LockLayout.Window.Width * unit) / 2;
        playerTop = (float)top;
        Root = compositor.CreateContainerVisual();
        Root.Size = new Vector2(this.width, this.height);
        // Each piece goes on top of the last, so this order is the stacking: the backdrop at the
        // bottom, the live scene and the words over it, the player over them.
        backdrop = Sprite(new Vector2(this.width, this.height));
        LiveLayer = Layer();
        liveOver = Layer();
        SceneLayer = Layer();
        clock = Sprite(new Vector2(this.width, playerTop));
        WordLiveLayer = Layer();
        stageView = Sprite(new Vector2(this.width, this.height));
        lyricsView = Sprite(Vector2.Zero);
        card = Sprite(Vector2.Zero);
        vinyl = Sprite(Vector2.Zero);
        cover = Sprite(Vector2.Zero);
        hint = Sprite(Vector2.Zero);
        fontCorner = Sprite(Vector2.Zero);
        // A preview is a still picture, which falling weather has no place in.
        if (!preview) weather = WeatherHook?.Invoke(Layer(), Root.Size);
    }

    public ContainerVisual Root { get; }
    public float RootScale { get; }
    /// <summary>Display dips per lock unit.</summary>
    public float Zoom { get; }
    public ContainerVisual SceneLayer { get; }
    public ContainerVisual LiveLayer { get; }
    public ContainerVisual WordLiveLayer { get; }
    public double ClockSize { get; }
    public double PlayerSize { get; }
    public LockMode Mode { get; private set; }
    /// <summary>The desktop scene shown in place of the player, if any.</summary>
    public DesktopStyle? SceneView { get; private set; }
    /// <summary>Nothing plays: the clock alone over the wallpaper.</summary>
    public bool Quiet { get; private set; } = true;
    /// <summary>Whether the backdrop is hidden under something opaque (the big cover, the lyrics, a scene).</summary>
    public bool BackgroundCovered { get; private set; }
    public Action? BackgroundCoveredChanged { get; set; }
    /// <summary>Told (cover hint seen, lyrics hint seen) once a hint has been shown.</summary>
    public Action<bool, bool>? HintsSeen { get; set; }
    public Func<double> Position { get; set; } = () => 0;
    public Func<double, bool, Artwork?, LyricsFrame?>? WordFrame { get; set; }

    public bool LyricsShowing => !Quiet && SceneView is null && Mode == LockMode.Lyrics;
    public bool ScrubHeld => scrubHeld is not null;
    public bool VolumeHeld => content.VolumeHeld;

    private ContainerVisual Layer()
    {
        var layer = compositor.CreateContainerVisual();
        layer.Size = Root.Size;
        Root.Children.InsertAtTop(layer);
        return layer;
    }

    private SpriteVisual Sprite(Vector2 size)
    {
        var sprite = compositor.CreateSpriteVisual();
        sprite.Size = size;
        Root.Children.InsertAtTop(sprite);
        return sprite;
    }

    // --- content ---

    public void Set(Track? track, Artwork? artwork, LockClockFont clockFont, bool glass, bool withRecord, string cardGlass,
        bool coverHint, bool lyricsHint, ILockLyrics? words, Artwork? quietCover)
    {
        font = clockFont;
        clockGlass = glass;
        record = withRecord;
        content.Glass = cardGlass;
        coverHintSeen = coverHint;
        lyricsHintSeen = lyricsHint;
        lyrics = words;
        art = artwork;
        quietArt = quietCover;
        Quiet = track is null;
        content.Track = track;
        DrawBackdrop();
        DrawClock();
        Place(false);
    }

    public void SetTrack(Track track)
    {
        content.Track = track;
        DrawCard();
    }

    public void SetArtwork(Artwork? picture)
    {
        art = picture;
        if (backdropKind == LockBackdropKind.Cover && !Quiet) DrawBackdrop();
        DrawCover();
        DrawVinyl();
    }

    public void SetOutputs(IReadOnlyList<OutputDevice> list, string? current, double level, bool portable)
    {
        content.Outputs = list;
        content.CurrentOutput = current;
        content.Volume = level;
        content.Portable = portable;
        DrawCard();
    }

    public void SetClock(LockClockFont clockFont, bool glass)
    {
        font = clockFont;
        clockGlass = glass;
        DrawClock();
    }

    public void SetCardOpacity(double opacity)
    {
        content.Opacity = opacity;
        DrawCard();
        DrawCover();
    }

    /// <summary>Music came or went: the player with <paramref name="track"/>, or the clock alone.</summary>
    public void SetQuiet(bool quiet, Track? track, Artwork? quietCover)
    {
        Quiet = quiet;
        content.Track = quiet ? null : track;
        quietArt = quietCover;
        if (quiet) { Mode = LockMode.Normal; SceneView = null; }
        DrawBackdrop();
        Place(true);
    }

    /// <summary>Keeps the backdrop's pick and paints it; draw false only keeps it, for <see cref="Set"/> or
    /// <see cref="SetQuiet"/> to paint once the music is known.</summary>
    public void SetBackdrop(LockBackdropKind kind, Artwork? picture, double blur, bool darken, bool draw)
    {
        (backdropKind, backdropPicture, backdropBlur, backdropDarken) = (kind, picture, blur, darken);
        if (draw) DrawBackdrop();
    }

    /// <summary>The picture (or the cover) blurred and darkened behind everything; black where there is none. Over a
    /// live scene the frost and the dark sheet go on the scene instead.</summary>
    private void DrawBackdrop()
    {
        // The cover kind shows the song's cover, and with nothing playing the picture kept for the
        // quiet scene in its place.
        Artwork? under = backdropKind != LockBackdropKind.Cover ? backdropPicture : Quiet ? quietArt : art;
        // A live scene gets the frost and the dark sheet over it, as the side windows give theirs, in place of the picture's.
        bool live = backdropKind == LockBackdropKind.Live;
        double radius = LockBackdrops.BlurRadius(backdropBlur), darken = backdropDarken ? LockBackdrops.Darken(Quiet) : 0;
        liveOver.Children.RemoveAll();
        if (live) painter.FrostOver(liveOver, radius, darken);
        if (under is null) { backdrop.Brush = compositor.CreateColorBrush(Windows.UI.Color.FromArgb(255, 0, 0, 0)); return; }
        using var blurred = painter.Backdrop(under, width, height, RootScale, radius,
            LockBackdrops.Saturation(backdropKind, Quiet), 0.16, live && painter.Frosts(radius));
        backdrop.Brush = painter.Brush(backdrop.Size, RootScale,
            ctx => LockPainter.DrawBackdrop(ctx, blurred, width, height, live ? 0 : darken));
    }

    /// <summary>A desktop scene in place of the player, or none.</summary>
    public void ShowScene(DesktopStyle? style, bool animated)
    {
        SceneView = style;
        Place(animated);
    }

    // --- modes ---

    public void Go(LockMode mode, bool animated)
    {
        Mode = mode;
        SceneView = null;
        Place(animated);
        if (!coverHintSeen && mode == LockMode.Enlarged || !lyricsHintSeen && mode == LockMode.Lyrics)
        {
            coverHintSeen |= mode == LockMode.Enlarged;
            lyricsHintSeen |= mode == LockMode.Lyrics;
            HintsSeen?.Invoke(coverHintSeen, lyricsHintSeen);
        }
    }

    /// <summary>Synced lyrics in a word style show on the words' stage, which takes the screen in place of the lines;
    /// the same stage the controller's WordStage counts on.</summary>
    private bool Staged => LyricsShowing && WordFrame is not null && lyrics is { WordStyle: true, Status: LockLyricsStatus.Synced };

    private LockPlacement Placement => LockLayout.Place(Mode, record && !Quiet, Staged, content.ShowDevices);

    /// <summary>The card's shape, place and unit in lock units.</summary>
    private CardFrame Frame => CardFrame.Of(Placement, playerLeft, playerTop, unit);

    private CardShape Shape => Frame.Shape;

    /// <summary>Moves every piece to where the mode puts it, eased over the layout's time when animated.</summary>
    private void Place(bool animated)
    {
        var p = Placement;
        bool player = !Quiet && SceneView is null;
        var frame = Frame;
        // The card's sprite reaches past the card by a pad on every side, room for its shadow.
        float pad = 24 * (float)frame.Unit;
        Move(card, new Vector3((float)frame.Bounds.X - pad, (float)frame.Bounds.Y - pad, 0), player ? (float)p.CardOpacity : 0, animated);
        float v = (float)p.VinylSize * unit;
        Move(vinyl, new Vector3(playerLeft + (float)p.VinylCenter.X * unit - v / 2, playerTop + (float)p.VinylCenter.Y * unit - v / 2, 0),
            player && record ? (float)p.VinylOpacity : 0, animated);
        float c = (float)p.CoverSize * unit;
        Move(cover, new Vector3(playerLeft + (float)p.CoverCenter.X * unit - c / 2, playerTop + (float)p.CoverCenter.Y * unit - c / 2, 0),
            player ? (float)p.CoverOpacity : 0, animated);
        Move(lyricsView, new Vector3(playerLeft + (float)(LockLayout.LyricsCenter.X - LockLayout.LyricsSize.Width / 2) * unit,
            playerTop + (float)LockLayout.LyricsTop * unit, 0), LyricsShowing ? (float)p.LyricsOpacity : 0, animated);
        Move(clock, Vector3.Zero, SceneView is null ? 1 : 0, animated);
        DrawCard();
        DrawVinyl();
        DrawCover();
        DrawLyrics();
        DrawHint(p, player);
        // Anything open over the player hides the backdrop; the live scene under it can rest.
        bool covered = !Quiet && (SceneView is not null || Mode != LockMode.Normal);
        if (covered != BackgroundCovered)
        {
            BackgroundCovered = covered;
            BackgroundCoveredChanged?.Invoke();
        }
    }

    private void Move(Visual visual, Vector3 to, float opacity, bool animated)
    {
        // Set at once when not animated; else eased there on the compositor, which needs no
        // further frames from here.
        if (!animated)
        {
            visual.Offset = to;
            visual.Opacity = opacity;
            return;
        }
        var (x1, y1, x2, y2) = LockLayout.Ease;
        var ease = compositor.CreateCubicBezierEasingFunction(new Vector2((float)x1, (float)y1), new Vector2((float)x2, (float)y2));
        var duration = TimeSpan.FromSeconds(LockLayout.EaseSeconds);
        var offset = compositor.CreateVector3KeyFrameAnimation();
        offset.InsertKeyFrame(1, to, ease);
        offset.Duration = duration;
        visual.StartAnimation("Offset", offset);
        var fade = compositor.CreateScalarKeyFrameAnimation();
        fade.InsertKeyFrame(1, opacity, ease);
        fade.Duration = duration;
        visual.StartAnimation("Opacity", fade);
    }

    // --- drawing ---

    private void DrawClock()
    {
        clock.Brush = painter.Brush(clock.Size, RootScale,
            ctx => painter.LockFace(ctx, width, DateTime.Now, font, clockGlass, false, 0, ClockSize));
        DrawFontCorner();
    }

    /// <summary>The clock's font picker in the bottom-right corner: a button, and over it the tiles while open.</summary>
    private void DrawFontCorner()
    {
        var size = fontsOpen ? ClockFontCorner.Expanded : ClockFontCorner.Collapsed;
        fontCorner.Size = new Vector2((float)size.Width, (float)size.Height);
        fontCorner.Offset = new Vector3(width - fontCorner.Size.X, height - fontCorner.Size.Y, 0);
        fontCorner.Brush = painter.Brush(fontCorner.Size, RootScale, ctx =>
        {
            float m = (float)ClockFontCorner.Margin, b = (float)ClockFontCorner.Button;
            var centre = fontCorner.Size - new Vector2(m + b / 2, m + b / 2);
            using (var disc = ctx.CreateSolidColorBrush(LockPainter.White(fontsOpen ? 0.3 : 0.16)))
                ctx.FillEllipse(new Ellipse(centre, b / 2, b / 2), disc);
            painter.Glyph(ctx, "textformat", b * 0.45f, centre, LockPainter.White(0.9));
            if (!fontsOpen) return;
            var at = ctx.Transform;
            ctx.Transform = Matrix3x2.CreateTranslation(m, m) * at;
            var card = new RectangleF(0, 0, (float)ClockFontCorner.Card.Width, (float)ClockFontCorner.Card.Height);
            painter.CardGlass(ctx, card, 19, 1, content.Glass);
            for (int i = 0; i < LockClockFonts.All.Length; i++)
            {
                var t = ClockFontCorner.Tile(i);
                var tile = new RectangleF((float)t.X, (float)t.Y, (float)t.Width, (float)t.Height);
                using (var shape = painter.Rounded(tile, 12))
                using (var fill = ctx.CreateSolidColorBrush(LockPainter.White(LockClockFonts.All[i] == font ? 0.35 : 0.12)))
                    ctx.FillGeometry(shape, fill);
                var (design, weight, px) = LockPainter.Face(LockClockFonts.Face(LockClockFonts.All[i]), 30);
                using var sample = painter.Layout(LockClockFonts.Title(LockClockFonts.All[i]), px, weight, design, tile.Width - 8, trim: true);
                painter.Text(ctx, sample, new Vector2(tile.X + (tile.Width - LockPainter.Width(sample)) / 2,
                    tile.Y + (tile.Height - LockPainter.Height(sample)) / 2), LockPainter.White(0.95));
            }
            var g = ClockFontCorner.GlassRow;
            using var glass = painter.Layout((clockGlass ? "✓ " : "") + Needle.Localization.Strings.Get("Lock.ClockGlass"), 15, Weight.Semibold);
            painter.Text(ctx, glass, new Vector2((float)g.X, (float)(g.Y + (g.Height - LockPainter.Height(glass)) / 2)), LockPainter.White(0.9));
            ctx.Transform = at;
        });
    }

    /// <summary>What a point hits in the font corner, or null outside it.</summary>
    private (LockHit Hit, int Index)? FontCornerHit(double x, double y)
    {
        double cx = x - fontCorner.Offset.X, cy = y - fontCorner.Offset.Y;
        if (cx < 0 || cy < 0 || cx >= fontCorner.Size.X || cy >= fontCorner.Size.Y) return null;
        double m = ClockFontCorner.Margin, b = ClockFontCorner.Button;
        if (cx >= fontCorner.Size.X - m - b && cy >= fontCorner.Size.Y - m - b) return (LockHit.FontButton, 0);
        if (!fontsOpen) return null;
        if (ClockFontCorner.TileAt(cx - m, cy - m) is { } tile) return (LockHit.FontTile, tile);
        if (ClockFontCorner.GlassRow.Contains(cx - m, cy - m)) return (LockHit.ClockGlass, 0);
        return (LockHit.Inert, 0);
    }

    private void DrawCard()
    {
        if (Quiet) return;
        var shape = Shape;
        float cu = (float)Frame.Unit, pad = 24 * cu;
        card.Size = new Vector2((float)shape.Base.Width * cu + 2 * pad, (float)shape.Base.Height * cu + 2 * pad
            + (content.ShowDevices ? (float)shape.ListHeight * cu : 0));
        double duration = Math.Max(content.Track?.Duration ?? 0, 1);
        // A held scrub shows where it would drop, not where the song is.
        double shown = scrubHeld is { } f ? f * duration : Math.Clamp(Position(), 0, duration);
        card.Brush = painter.Brush(card.Size, RootScale, ctx =>
        {
            var at = ctx.Transform;
            cards.Body(ctx, pad, cu, shape, content);
            // The scrub is drawn in its own box, moved back by the room its lifted shadow takes.
            var (sx, sy, sw, sh) = CardPainter.ScrubBox(shape, cu);
            float room = CardPainter.ScrubRoom(cu, content.Opacity);
            ctx.Transform = Matrix3x2.CreateTranslation(pad + sx - room, pad + sy - room) * at;
            cards.Scrub(ctx, sw, sh, room, cu, shape, shown, duration, scrubHeld is not null, content.Opacity);
            ctx.Transform = at;
        });
    }

    private void DrawVinyl()
    {
        if (Quiet || !record) return;
        float d = (float)Placement.VinylSize * unit;
        vinyl.Size = new Vector2(d, d);
        vinyl.Brush = painter.Brush(vinyl.Size, RootScale, ctx =>
        {
            Painter.DrawVinylDisc(ctx, art, d);
            Painter.DrawVinylSheen(ctx, d);
        });
    }

    private void DrawCover()
    {
        if (Quiet) return;
        var p = Placement;
        float side = (float)p.CoverSize * unit, corner = (float)p.CoverRadius * unit;
        cover.Size = new Vector2(side, side);
        cover.Brush = painter.Brush(cover.Size, RootScale, ctx =>
        {
            var rect = new RectangleF(0, 0, side, side);
            using var rounded = painter.Rounded(rect, corner);
            if (art is null)
            {
                using var placard = ctx.CreateSolidColorBrush(LockPainter.Gray(0.3));
                ctx.FillGeometry(rounded, placard);
                return;
            }
            LockPainter.DrawFill(ctx, LockPainter.ArtBitmap(ctx, art), art.Width, art.Height, rect, rounded);
        });
    }

    /// <summary>The one-time hint under the card for this mode, until it has been followed.</summary>
    private void DrawHint(LockPlacement p, bool player)
    {
        string? key = player ? LockModes.Hint(Mode, coverHintSeen, lyricsHintSeen) : null;
        hint.Opacity = key is null ? 0 : 1;
        if (key is null) return;
        using var probe = painter.Layout(Needle.Localization.Strings.Get(key), 13 * unit, Weight.Medium);
        hint.Size = new Vector2(LockPainter.Width(probe) + 2, LockPainter.Height(probe) + 2);
        hint.Offset = new Vector3(playerLeft + (float)LockLayout.Cx * unit - hint.Size.X / 2, playerTop + (float)LockLayout.HintY(Mode, p) * unit, 0);
        hint.Brush = painter.Brush(hint.Size, RootScale, ctx =>
        {
            using var text = painter.Layout(Needle.Localization.Strings.Get(key), 13 * unit, Weight.Medium);
            painter.Text(ctx, text, Vector2.One, LockPainter.White(0.6));
        });
    }

    /// <summary>The lines from the one sung now, the current one bright; in a word style, the words' stage.</summary>
    private void DrawLyrics()
    {
        bool staged = Staged;
        stageView.Opacity = staged ? 1 : 0;
        if (stage is not null) stage.Visible = staged;
        lyrics?.WordsSeen(this, staged);
        if (!LyricsShowing || lyrics is null) return;
        if (staged)
        {
            // The words draw on their own swap chain and paint thread, as the desktop's do, so
            // they move between the line changes this scene redraws at; the thread reads the anchor
            // taken here, not the scene.
            anchor = new(content.Track, Position(), DateTimeOffset.Now);
            if (stage is null && rebuilds <= 3 && (stage = LyricsStage.TryCreate(StageFrame, (int)(width * RootScale), (int)(height * RootScale),
                painter.Fonts)) is { } made)
            {
                // Device loss is raised on the paint thread; the remake goes back to this one.
                var queue = Windows.System.DispatcherQueue.GetForCurrentThread();
                made.DeviceLost += () => queue?.TryEnqueue(() => Guard.Run("lock words: device lost", () => Remake(made)));
            }
            stageView.Brush ??= stage?.Brush(compositor);
            stage?.Poke();
            return;
        }
        float w = (float)LockLayout.LyricsSize.Width * unit, h = (float)LockLayout.LyricsSize.Height * unit;
        lyricsView.Size = new Vector2(w, h);
        var lines = lyrics.Lines;
        int now = CurrentLine(lines, Position());
        lyricsView.Brush = painter.Brush(lyricsView.Size, RootScale, ctx =>
        {
            float y = 0, size = 20 * unit;
            for (int i = Math.Max(0, now); i < lines.Count && y < h; i++)
            {
                using var layout = painter.Layout(lines[i].Text, size, Weight.Bold, maxWidth: w);
                painter.Text(ctx, layout, new Vector2(0, y), LockPainter.White(i == now ? 1 : 0.45));
                y += LockPainter.Height(layout) + size * 0.5f;
            }
        });
    }

    /// <summary>The stage's frame, off the anchor: the clock runs on from it only while playing.</summary>
    private LyricsFrame? StageFrame()
    {
        var a = anchor;
        bool playing = a.Track?.Playing == true;
        return WordFrame?.Invoke(a.Position + (playing ? (DateTimeOffset.Now - a.At).TotalSeconds : 0), playing, art);
    }

    /// <summary>The graphics device went away under this stage: it is let go and, while the words show, made afresh,
    /// giving up after three rebuilds as the desktop's words do.</summary>
    private void Remake(LyricsStage lost)
    {
        // A stale notice for a stage already replaced or let go is ignored.
        if (!ReferenceEquals(stage, lost)) return;
        stage = null;
        stageView.Brush = null;
        LyricsStage.Release(lost);
        // The fourth loss stops remaking for this scene; the counter never resets.
        if (++rebuilds > 3) { Needle.Diagnostics.Log.Warn("lock words: the graphics device keeps getting lost; no words on this lock"); return; }
        DrawLyrics();
    }

    private static int CurrentLine(IReadOnlyList<LockLyricLine> lines, double at)
    {
        // -1 before the first line starts, which then shows from the top, dimmed.
        int now = -1;
        for (int i = 0; i < lines.Count && lines[i].Time <= at; i++) now = i;
        return now;
    }

    public void LyricsChanged() => Relyric(true);

    public void UpdateLyrics(bool redraw, bool animated)
    {
        if (redraw) Relyric(animated);
    }

    public void RedrawWords() => Relyric(true);

    /// <summary>Draws the lyrics, or places every piece again where the words' stage came or went since the last
    /// placement (shown by the stage's opacity), as the placement depends on it.</summary>
    private void Relyric(bool animated)
    {
        if (Staged != stageView.Opacity > 0) Place(animated);
        else DrawLyrics();
    }

    /// <summary>The wait until the next line starts, or null when none follows.</summary>
    public TimeSpan? UntilNextLine()
    {
        if (lyrics is null) return null;
        double at = Position();
        foreach (var line in lyrics.Lines)
            if (line.Time > at) return TimeSpan.FromSeconds(line.Time - at);
        return null;
    }

    public void Minute() => DrawClock();

    public void UpdateScrub() => DrawCard();

    // --- input ---

    /// <summary>What a point in lock units hits; scrub and volume carry their fraction in thousandths.</summary>
    public (LockHit Hit, int Index) HitTest(double x, double y)
    {
        // The font corner is there with or without music; the cover lies over the vinyl and the card.
        if (FontCornerHit(x, y) is { } corner) return corner;
        if (Quiet || SceneView is not null) return (LockHit.None, 0);
        if (Inside(cover, x, y)) return (LockHit.Cover, 0);
        if (record && Inside(vinyl, x, y)) return (LockHit.Vinyl, 0);
        // On the words' stage the card is hidden, and a tap where it sits is no tap on it.
        if (Placement.CardOpacity <= 0) return (LockHit.None, 0);
        var (hit, ordinal) = Frame.HitTest(x, y, content.State(Shape));
        return hit switch
        {
            CardHit.Previous => (LockHit.Previous, 0),
            CardHit.PlayPause => (LockHit.PlayPause, 0),
            CardHit.Next => (LockHit.Next, 0),
            CardHit.Shuffle => (LockHit.Shuffle, 0),
            CardHit.Output => (LockHit.Output, 0),
            CardHit.Device => (LockHit.Device, ordinal),
            CardHit.Scrub => (LockHit.Scrub, (int)Math.Round(ScrubFractionAt(x, y) * 1000)),
            CardHit.Volume => (LockHit.Volume, (int)Math.Round(VolumeFractionAt(x, y) * 1000)),
            _ => Inside(card, x, y) ? (LockHit.Inert, 0) : (LockHit.None, 0),
        };
    }

    /// <summary>A faded-out piece is not there to hit.</summary>
    private static bool Inside(Visual v, double x, double y)
        => v.Opacity > 0 && x >= v.Offset.X && y >= v.Offset.Y && x < v.Offset.X + v.Size.X && y < v.Offset.Y + v.Size.Y;

    /// <summary>The wheel over the device list scrolls it.</summary>
    public void Wheel(double x, double y, int delta)
    {
        if (!content.ShowDevices || HitTest(x, y).Hit != LockHit.Device) return;
        // The list scrolls a row a notch and stops where its last row shows.
        int rows = (int)(Shape.ListHeight / CardShape.Row);
        content.DeviceTop = Math.Clamp(content.DeviceTop - Math.Sign(delta), 0, Math.Max(0, content.Outputs.Count - rows));
        DrawCard();
    }

    public void HoldScrub(double fraction)
    {
        scrubHeld = Math.Clamp(fraction, 0, 1);
        DrawCard();
    }

    /// <summary>Lets go of the scrub, handing back where it was dropped.</summary>
    public double? ReleaseScrub()
    {
        double? dropped = scrubHeld;
        scrubHeld = null;
        if (dropped is not null) DrawCard();
        return dropped;
    }

    public double ScrubFractionAt(double x, double y) => Frame.ScrubFraction(x, content.Track?.Duration ?? 0);

    public void HoldVolume(bool held)
    {
        if (content.VolumeHeld == held) return;
        content.VolumeHeld = held;
        DrawCard();
    }

    public double VolumeFractionAt(double x, double y)
    {
        var shape = Shape;
        double kx = Frame.ToCard(x, y).X;
        return Math.Clamp((kx - shape.Pad.Leading) / Math.Max(1, shape.Inner - 20), 0, 1);
    }

    /// <summary>Opens or closes the output list; null flips it.</summary>
    public void ToggleDevices(bool? open)
    {
        content.ShowDevices = open ?? !content.ShowDevices;
        Place(true);
    }

    /// <summary>Opens or closes the clock's font picker; null flips it.</summary>
    public void ToggleFonts(bool? open)
    {
        fontsOpen = open ?? !fontsOpen;
        DrawClock();
    }

    public void Dispose()
    {
        lyrics?.WordsSeen(this, false);
        // Its paint thread is let go off this one, which need not wait for it.
        if (stage is not null) LyricsStage.Release(stage);
        stage = null;
        weather?.Dispose();
        Root.Children.RemoveAll();
        Root.Dispose();
    }
}
