/*
 * Drives the island's composition visuals for the circle readout, the card turn and the media
 * artwork. The circle's middle is painted into a sprite by DrawCentre, and a readout change stacks
 * a fresh sprite over the old one and crossfades them unless Still is set. TurnCircle keeps a
 * spring running from 0 to 180 degrees, and RunTurn samples it into key frames for the card's
 * angle and both faces' opacity. SettleTurn then clears the spring and rebuilds the card, and
 * turnId keeps a superseded run from settling. The constructor defines expression parameters and
 * binds the art box, vinyl, sheen, wave and app icon to them, and SetArtwork and SetTrack swap
 * covers and rebuild layers as the content changes.
 */
using System.Numerics;
using Needle.Animation;
using Needle.Hardware;
using Needle.Island;
using Needle.Localization;
using Needle.Media;
using Needle.Rendering;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using Windows.Foundation;
using Windows.UI.Composition;
using MColor = Vortice.Mathematics.Color;

namespace Needle.App;

/// <summary>The circle's turn. The card body rotates: front at 0°, back at 180°, and
/// the faces swap across 90°. A second turn while one is under way reverses it
/// rather than restarting.</summary>
public sealed partial class IslandView
{
    /// <summary>Redraws the circle's middle for a changed readout, fading the old one out.</summary>
    public void CircleReadoutChanged()
    {
        // Nothing is redrawn unless the circle is shown and the current middle sprite is attached
        // to a face; the pattern also captures both for the fade-out callback.
        if (!CircleOnScreen || centre is not { } old || old.Parent is not { } face) return;
        // DrawCentre reads the current state, so the new sprite paints the new readout.
        var fresh = Sk.Sprite(new Vector2(CentreBox, CentreBox), DrawCentre);
        fresh.Offset = old.Offset;
        // Inserting directly above the old sprite keeps its place among the face's other children;
        // centre moves to it at once, so a further change replaces this sprite and not the
        // outgoing one.
        face.Children.InsertAbove(fresh, old);
        centre = fresh;
        // With Still set nothing animates, and the old sprite and its surface are dropped
        // immediately.
        if (Still)
        {
            face.Children.Remove(old);
            Release(old.Brush);
            return;
        }
        // The new sprite starts invisible and eases in over 0.2 s while the old one fades out
        // faster, in 0.12 s.
        fresh.Opacity = 0;
        var fadeIn = c.CreateScalarKeyFrameAnimation();
        fadeIn.InsertKeyFrame(1f, 1f, c.CreateCubicBezierEasingFunction(new Vector2(0, 0), new Vector2(0.58f, 1)));
        fadeIn.Duration = TimeSpan.FromSeconds(0.2);
        fresh.StartAnimation("Opacity", fadeIn);
        // Only the fade-out runs inside the scoped batch, so Completed follows the old sprite
        // reaching zero opacity; the fade-in is not tracked.
        var batch = c.CreateScopedBatch(CompositionBatchTypes.Animation);
        var fadeOut = c.CreateScalarKeyFrameAnimation();
        fadeOut.InsertKeyFrame(1f, 0f);
        fadeOut.Duration = TimeSpan.FromSeconds(0.12);
        old.StartAnimation("Opacity", fadeOut);
        batch.End();
        batch.Completed += (_, _) => Guard.Run("island: the circle's middle", () =>
        {
            face.Children.Remove(old);
            Release(old.Brush);
        });
    }

    /// <summary>
    /// The drawn surface is disposed before its brush so both are freed; a brush without a
    /// disposable surface only disposes the brush, and null does nothing.
    /// </summary>
    static void Release(CompositionBrush? brush)
    {
        if (brush is CompositionSurfaceBrush { Surface: IDisposable surface }) surface.Dispose();
        brush?.Dispose();
    }

    /// <summary>The middle shows the readout as a number, its unit and an optional note.</summary>
    void DrawCentre(ID2D1DeviceContext ctx)
    {
        // Network gets its own two-line layout; every other readout is a stack centred vertically
        // on y = 30.
        var hw = state.Hardware;
        var shown = Readouts.Shown(state.Readout, hw);
        if (shown == HardwareReadout.Network)
        {
            NetworkCentre(ctx, hw, 30);
            return;
        }
        var (value, unit, note) = CircleText.Centre(shown, hw, null);
        var ringed = shown is HardwareReadout.Cpu or HardwareReadout.Gpu or HardwareReadout.Ram;
        // The unit takes the ring's colour only for CPU, GPU and RAM, and only once that ring is
        // in ringsBuilt; otherwise it is 0.55 white.
        Color4 tone = ringed && ringsBuilt.Contains(shown) ? RingColor(shown) : W(0.55f);
        var valueSize = Sk.Measure(value, 17, Weight.Semibold, FontDesign.Rounded);
        var unitSize = Sk.Measure(unit, 8.5f, Weight.Semibold, FontDesign.Default);
        var noteSize = note is not null ? Sk.Measure(note, 7, Weight.Medium, FontDesign.Default) : Vector2.Zero;
        // The stack is placed from fixed line heights, and each measured height only recentres its
        // text within its line. Without a note, block = 17 + 2 + 8.075 = 27.075, so top = 30 −
        // 13.5375 = 16.4625; a note adds 1.5 + 6.65.
        const float valueH = 17, unitH = 8.075f, noteH = 6.65f;
        var block = valueH + 2 + unitH + (note is not null ? 1.5f + noteH : 0);
        var top = 30 - block / 2;
        // Each text is centred on x = 30 and raised by half the difference between its measured
        // height and its line height.
        Sk.Text(ctx, value, 17, Weight.Semibold, new Vector2(30 - valueSize.X / 2, top - (valueSize.Y - valueH) / 2),
            W(1), FontDesign.Rounded, true, 0);
        var y = top + valueH + 2;
        Sk.Text(ctx, unit, 8.5f, Weight.Semibold, new Vector2(30 - unitSize.X / 2, y - (unitSize.Y - unitH) / 2),
            tone, FontDesign.Default, false, 0);
        if (note is null) return;
        y += unitH + 1.5f;
        Sk.Text(ctx, note, 7, Weight.Medium, new Vector2(30 - noteSize.X / 2, y - (noteSize.Y - noteH) / 2),
            W(0.55f), FontDesign.Default, true, 0);
    }

    /// <summary>Two lines, down and up, each a rate and its unit, above the readout's name.</summary>
    void NetworkCentre(ID2D1DeviceContext ctx, HardwareSnapshot? s, float mid)
    {
        // Index 0 holds the down rate and index 1 the up rate.
        var lines = new (string Rate, string Unit)[2];
        for (var i = 0; i < 2; i++)
        {
            var rate = i == 0 ? s?.Down : s?.Up;
            var key = i == 0 ? "Hw.Down" : "Hw.Up";
            // A rate is shown only when both directions are present; if either is missing, both
            // lines show a dash with an empty unit.
            if (rate is { } r && s?.Down is not null && s.Up is not null)
            {
                var (text, unit) = HardwareUnits.Rate(r, null);
                // The unit key returned by HardwareUnits.Rate is looked up under the Hw. prefix.
                lines[i] = (Strings.Format(key, text), Strings.Get("Hw." + unit, null));
                continue;
            }
            lines[i] = (Strings.Format(key, "–"), "");
        }
        var name = CircleText.Name(HardwareReadout.Network);
        var nameSize = Sk.Measure(name, 8, Weight.Semibold, FontDesign.Default);
        const float lineH = 9.974999f, nameH = 7.6f, gap = 3;
        // Two lines plus the gap give 2 × 9.975 + 3 = 22.95; adding 3 and the name's 7.6 makes
        // 33.55, so with mid = 30 the first line starts at 13.225.
        var block = 2 * lineH + gap + 3 + nameH;
        var y = mid - block / 2;
        foreach (var (rate, unit) in lines)
        {
            var rateSize = Sk.Measure(rate, 10.5f, Weight.Semibold, FontDesign.Default);
            var unitSize = unit.Length > 0 ? Sk.Measure(unit, 7.5f, Weight.Semibold, FontDesign.Default) : Vector2.Zero;
            // Rate and unit are centred together as one run 3 apart; with an empty unit only the
            // rate is centred.
            var width = rateSize.X + (unit.Length > 0 ? 3 + unitSize.X : 0);
            var x = mid - width / 2;
            var top = y - (rateSize.Y - lineH) / 2;
            Sk.Text(ctx, rate, 10.5f, Weight.Semibold, new Vector2(x, top), W(1), FontDesign.Default, true, 0);
            // The unit is drawn smaller and 2.91 below the rate's top.
            if (unit.Length > 0)
                Sk.Text(ctx, unit, 7.5f, Weight.Semibold, new Vector2(x + rateSize.X + 3, top + 2.91f), W(0.55f),
                    FontDesign.Default, false, 0);
            y += lineH + gap;
        }
        // After the loop y sits one gap past the second line, so the name's position takes that
        // gap back off and adds its own 3.
        Sk.Text(ctx, name, 8, Weight.Semibold, new Vector2(mid - nameSize.X / 2, y + 3 - gap - (nameSize.Y - nameH) / 2),
            W(0.55f), FontDesign.Default, false, 0);
    }

    /// <summary>Turns the circle to its other face, or back when a turn is under way.</summary>
    public void TurnCircle()
    {
        // A single time reading serves the retarget, the end time and the face change, so they
        // agree.
        var t = now();
        ForgetStaleTurn();
        // With no turn under way, a spring starts at 0 aimed at 180 and the starting face is
        // recorded; the state's face flips at once, not at 90°.
        if (turn is null)
        {
            turnFrom = state.Face;
            turn = new SpringValue(0);
            turn.Retarget(180, Needle.Island.Island.Ease, t);
            state.Face = Other(turnFrom);
        }
        else
        {
            // forward is true when the spring is heading back to 0: the turn then aims at 180
            // again with the other face, and otherwise it aims back at 0 and the face returns to
            // turnFrom.
            var forward = turn.Target < 90;
            turn.Retarget(forward ? 180 : 0, Needle.Island.Island.Ease, t);
            state.Face = forward ? Other(turnFrom) : turnFrom;
        }
        // The animated span is capped at 0.5 s, even if the spring would take longer.
        turnEnds = t + Math.Min(turn.Remaining(t), 0.5);
        // Bumping turnId makes a pending completion from an earlier RunTurn skip its settle.
        turnId++;
        // Without animation, or while the circle is hidden, the turn settles at once.
        if (Still || !CircleOnScreen)
        {
            SettleTurn();
            return;
        }
        // A card whose back face is not built yet is built here and not animated.
        if (card is { Item3: null })
        {
            BuildCard();
            return;
        }
        RunTurn();
    }

    /// <summary>Samples the spring into key frames: the card's angle, and each face's
    /// opacity switching across 90°.</summary>
    void RunTurn()
    {
        // Animation needs a spring and a card with both faces; otherwise nothing runs.
        if (turn is not { } spring || card is not { } shown || shown.Item3 is not { } back) return;
        var t = now();
        var left = turnEnds - t;
        // With 10 ms or less left, the turn settles instead of animating.
        if (left <= 0.01)
        {
            SettleTurn();
            return;
        }
        // About 60 steps per second of remaining time, clamped to 2 through 60: with 0.3 s left
        // there are 18 steps, so 19 key frames.
        var steps = Math.Clamp((int)(left * 60), 2, 60);
        var angle = c.CreateScalarKeyFrameAnimation();
        var front = c.CreateScalarKeyFrameAnimation();
        var rear = c.CreateScalarKeyFrameAnimation();
        for (var i = 0; i <= steps; i++)
        {
            var at = (float)i / steps;
            // The last frame takes the target rather than a sample, so the 0.5 s cap cannot leave
            // the card short of 0 or 180.
            var a = (float)(i == steps ? spring.Target : spring.Value(t + left * at));
            angle.InsertKeyFrame(at, a, c.CreateLinearEasingFunction());
            // Face opacities switch between 1 and 0 at 90°, and linear easing spreads each switch
            // over at most one step.
            front.InsertKeyFrame(at, a < 90 ? 1 : 0, c.CreateLinearEasingFunction());
            rear.InsertKeyFrame(at, a < 90 ? 0 : 1, c.CreateLinearEasingFunction());
        }
        foreach (var anim in new[] { angle, front, rear }) anim.Duration = TimeSpan.FromSeconds(left);
        // The visuals are posed at the current value before the animations start.
        Pose((float)spring.Value(t));
        // The captured id makes a completion that arrives after a newer turn or a SettleTurn do
        // nothing.
        var id = turnId;
        var batch = c.CreateScopedBatch(CompositionBatchTypes.Animation);
        shown.Item1.StartAnimation("RotationAngleInDegrees", angle);
        shown.Item2.StartAnimation("Opacity", front);
        back.StartAnimation("Opacity", rear);
        batch.End();
        batch.Completed += (_, _) => Guard.Run("island: the circle's turn", () =>
        {
            if (id == turnId) SettleTurn();
        });
    }

    /// <summary>
    /// Sets the angle directly, showing the front below 90° and the back from 90° up; a card
    /// without a back only sets the front.
    /// </summary>
    void Pose(float angle)
    {
        if (card is not { } shown) return;
        shown.Item1.RotationAngleInDegrees = angle;
        shown.Item2.Opacity = angle < 90 ? 1 : 0;
        if (shown.Item3 is not null) shown.Item3.Opacity = angle < 90 ? 0 : 1;
    }

    /// <summary>
    /// Clears the spring and bumps turnId so that outstanding batch callbacks are ignored; the card
    /// is rebuilt only while the circle is on screen.
    /// </summary>
    void SettleTurn()
    {
        turn = null;
        turnId++;
        if (CircleOnScreen) BuildCard();
    }

    /// <summary>
    /// Records a turn frozen at an angle with no spring: the starting face, the angle in StillTurn,
    /// and the state's face set to the other one.
    /// </summary>
    public void HoldTurn(CircleFace from, double angle)
    {
        turnFrom = from;
        StillTurn = angle;
        state.Face = Other(from);
    }

    /// <summary>
    /// The state's scale as a float, used to size painted covers.
    /// </summary>
    float K => (float)state.Scale;

    public IReadOnlyList<Hit> Hits => hits;
    public bool Still { get; set; }

    /// <summary>
    /// Ring arcs and their springs are keyed by readout; DrawCentre checks ringsBuilt before using
    /// a ring colour.
    /// </summary>
    readonly Dictionary<HardwareReadout, CompositionEllipseGeometry> ringArcs = [];
    readonly Dictionary<HardwareReadout, SpringValue> ringValues = [];
    HardwareReadout[] ringsBuilt = [];
    /// <summary>
    /// The five wave bars, filled by Wave and tinted by TintWave.
    /// </summary>
    readonly List<SpriteVisual> bars = [];
    List<Hit> hits = [];
    public Func<double, double> PositionAt { get; set; } = _ => 0;
    readonly List<SpriteVisual> playerBars = [];

    private float rowH = 18.15f;

    private float lineU = 1.3f;
    readonly List<PickerRow> rows = [];
    readonly Dictionary<string, (SpriteVisual Fill, float Max)> appFills = [];
    readonly Dictionary<string, Artwork> appIcons = [];
    float listLeft = 20;
    float appThick = 3f;
    float volumeU = 1.05f;
    float playButtonSize = 29;
    string levelSymbolName = "";
    readonly List<(string, Needle.Island.Rect, Visual)> leyCrosses = [];

    public bool Hour24 { get; set; } = true;
    float alarmU = 1f;
    private readonly List<TaskRowShown> taskRows = [];

    public string TaskDraft { get; set; } = "";

    public IslandView(IslandVisual island, Painter paint, NotchGeometry geometry, IslandState state,
                      Func<double> now)
    {
        this.island = island; this.paint = paint; c = island.Compositor;
        this.geometry = geometry; this.state = state; this.now = now;
        var root = island.Content;
        // Every parameter starts at 0, and the bindings below read them as p.name.
        foreach (var n in new[] { "ax", "ay", "aw", "ah", "ar", "vo", "co", "ao",
                                  "wx", "wy", "wo", "io", "bi" })
            island.Define(n, 0);
        artBox = c.CreateContainerVisual();
        // The art box is placed by its centre: ax and ay are offsets from the left edge and p.t,
        // and half of aw and ah is subtracted.
        island.Bind(artBox, "Offset", $"Vector3({IslandVisual.Snap($"{IslandVisual.Left} + p.ax - p.aw / 2")}, " +
            $"{IslandVisual.Snap("p.t + p.ay - p.ah / 2")}, 0)");
        island.Bind(artBox, "Size", "Vector2(p.aw, p.ah)");
        island.Bind(artBox, "Opacity", "p.ao");

        // The vinyl carries the shadow, so a cover change does not touch it.
        vinyl = c.CreateSpriteVisual();
        vinyl.RelativeSizeAdjustment = Vector2.One;
        island.Bind(vinyl, "CenterPoint", "Vector3(p.aw / 2, p.ah / 2, 0)");
        island.Bind(vinyl, "Opacity", "p.vo");
        var shadow = c.CreateDropShadow();
        shadow.Color = Windows.UI.Color.FromArgb(0x72, 0, 0, 0);
        // Blur and drop scale with the art width: at aw = 40 they are 6.4 and 2.6.
        island.Bind(shadow, "BlurRadius", "p.aw * 0.16");
        island.Bind(shadow, "Offset", "Vector3(0, p.aw * 0.065, 0)");
        vinyl.Shadow = shadow;
        sheen = c.CreateSpriteVisual();
        sheen.RelativeSizeAdjustment = Vector2.One;
        island.Bind(sheen, "Opacity", "p.vo");
        // FillCover reassigns cover whenever the artwork changes.
        cover = NewCover();
        // Inside the art box the vinyl sits lowest and the sheen above it; cover holders are added
        // on top later.
        artBox.Children.InsertAtTop(vinyl);
        artBox.Children.InsertAtTop(sheen);
        root.Children.InsertAtTop(artBox);
        wave = Wave(bars);
        // Subtracting half of the wave's 20 × 14 box centres it on (Right − wx, p.t + wy), the
        // point the app icon also uses.
        island.Bind(wave, "Offset", $"Vector3({IslandVisual.Snap($"{IslandVisual.Right} - p.wx - 10")}, " +
            $"{IslandVisual.Snap("p.t + p.wy - 7")}, 0)");
        island.Bind(wave, "Opacity", "p.wo");
        root.Children.InsertAtTop(wave);

        // The app icon sits where the wave does, p.bi square.
        appIcon = c.CreateSpriteVisual();
        island.Bind(appIcon, "Offset", $"Vector3({IslandVisual.Snap($"{IslandVisual.Right} - p.wx - p.bi / 2")}, " +
            $"{IslandVisual.Snap("p.t + p.wy - p.bi / 2")}, 0)");
        island.Bind(appIcon, "Size", "Vector2(p.bi, p.bi)");
        island.Bind(appIcon, "Opacity", "p.io");
        root.Children.InsertAtTop(appIcon);
        // Builds the first cover holder, vinyl and wave tint with no artwork.
        SetArtwork(null);
    }

    /// <summary>The playing app's icon, or null for none.</summary>
    public void SetAppIcon(Artwork? icon)
    {
        hasAppIcon = icon is not null;
        // The icon is painted at 24 square on a fully transparent backing.
        appIcon.Brush = icon is null ? null : paint.Cover(icon, new Vector2(24, 24),
            Windows.UI.Color.FromArgb(0, 0, 0, 0));
    }

    /// <summary>
    /// The sprite fills its parent, is clipped to the art size with corner radius ar, and binds its
    /// opacity to the given expression, p.co by default.
    /// </summary>
    SpriteVisual NewCover(string opacity = "p.co")
    {
        var s = c.CreateSpriteVisual();
        s.RelativeSizeAdjustment = Vector2.One;
        var clip = c.CreateRoundedRectangleGeometry();
        island.Bind(clip, "Size", "Vector2(p.aw, p.ah)");
        island.Bind(clip, "CornerRadius", "Vector2(p.ar, p.ar)");
        s.Clip = c.CreateGeometricClip(clip);
        island.Bind(s, "Opacity", opacity);
        return s;
    }

    /// <summary>Fills the holder with the cover. For video or anything but music a
    /// backing sheet shows below an art width of 35, and the cover fades in from 20 to 35.</summary>
    private void FillCover(ContainerVisual holder, Artwork? art)
    {
        var scale = K;
        // This c is a gray colour that shadows the compositor field for the rest of the method.
        var c = Painter.Gray(Video ? 0.2 : 0.3);
        // Video paints at VideoArt scaled, and anything else at a square of Art × scale.
        var vinyl = Video ? VideoArt * scale : new Vector2(Art * scale, Art * scale);
        if (Video || NotMusic)
        {
            // (35 − aw) × 100 clamped to 0..1 keeps the backing fully visible up to aw = 34.99 and
            // gone at 35; aw = 34.995 gives 0.5.
            var bg = NewCover("p.co * Clamp((35 - p.aw) * 100, 0, 1)");
            bg.Brush = Fitted(paint.Cover(art, new Vector2(20, 20), c));
            holder.Children.InsertAtTop(bg);
        }
        // (aw − 20) / 15 clamped to 0..1 gives 0 at aw = 20, 0.5 at 27.5 and 1 at 35.
        cover = NewCover(Video || NotMusic ? "p.co * Clamp((p.aw - 20) / 15, 0, 1)" : "p.co");
        cover.Brush = Fitted(paint.Cover(art, vinyl, c));
        holder.Children.InsertAtTop(cover);
    }

    private static CompositionSurfaceBrush Fitted(CompositionSurfaceBrush b)
    {
        // UniformToFill fills the clip and crops the overflow.
        b.Stretch = CompositionStretch.UniformToFill;
        return b;
    }

    /// <summary>Repaints the cover for the current style.</summary>
    public void RedrawCover()
    {
        if (coverHolder is null) return;
        // ToList copies the children first, so removing them does not disturb the walk.
        foreach (var old in coverHolder.Children.ToList()) coverHolder.Children.Remove(old);
        // coverShape records the style the cover was drawn for, which SetTrack compares against.
        FillCover(coverHolder, artwork); coverShape = (Video, NotMusic);
    }

    /// <summary>Five bars, resting at 0.3 of their height, scaled about their middle.</summary>
    ContainerVisual Wave(List<SpriteVisual> into)
    {
        // The local name bars shadows the field, so the field list is filled only through into.
        var bars = c.CreateContainerVisual();
        bars.Size = new Vector2(20, 14);
        for (var i = 0; i < 5; i++)
        {
            var bar = paint.Capsule(new Vector2(2.4f, 14), Artwork.NoTint, 1.2f);
            // Bars 2.4 wide spaced 4.4 apart: the fifth starts at 17.6 and ends at 20, the box's
            // width.
            bar.Offset = new Vector3(i * 4.4f, 0, 0);
            // With the centre at half the 14 height, scaling y shrinks each bar toward its middle,
            // resting at 4.2 high.
            bar.CenterPoint = new Vector3(1.2f, 7, 0);
            bar.Scale = new Vector3(1, 0.3f, 1);
            bars.Children.InsertAtTop(bar);
            into.Add(bar);
        }
        return bars;
    }

    /// <summary>Tints the bars with the artwork's colour.</summary>
    void TintWave(List<SpriteVisual> list)
    {
        var tint = artwork?.Tint ?? Artwork.NoTint;
        foreach (var b in list) b.Brush = c.CreateColorBrush(tint);
    }

    public void SetTrack(Track? t)
    {
        // The player layer shows these only through a rebuild.
        var stale = layerMode == IslandMode.Player &&
            (t?.Title != track?.Title || t?.Artist != track?.Artist
             || t?.Video != track?.Video || t?.Duration != track?.Duration);
        // The big tab's music widget also shows the play state.
        var big = BigMusicShows && (t?.Title != track?.Title || t?.Artist != track?.Artist
            || t?.Video != track?.Video || t?.Duration != track?.Duration
            || t?.Playing != track?.Playing || (t is null) != (track is null));
        track = t;
        // A style change redraws the cover.
        if (Video != coverShape.Item1 || NotMusic != coverShape.Item2) RedrawCover();
        SetPlaying(t?.Playing ?? false);
        // Either kind of change rebuilds the layer; otherwise an open player layer only refreshes
        // its play button and progress.
        if (stale || big) RebuildLayer();
        else if (layerMode == IslandMode.Player) { UpdatePlayButton(); UpdateProgress(null); }
    }

    public void SetArtwork(Artwork? art, bool animated = true)
    {
        artwork = art;
        // The vinyl and sheen are repainted in place; only the cover crossfades.
        vinyl.Brush = paint.VinylDisc(art, 20);
        sheen.Brush = paint.VinylSheen(20);
        var old = coverHolder;
        var holder = c.CreateContainerVisual();
        holder.RelativeSizeAdjustment = Vector2.One;
        FillCover(holder, art);
        coverShape = (Video, NotMusic);
        artBox.Children.InsertAtTop(holder); // above the vinyl and its sheen
        coverHolder = holder;
        // With animated false the old holder is detached at once; with no old holder nothing is
        // faded.
        if (old is not null && !animated) Detach(old);
        else if (old is not null)
        {
            // The new holder fades from 0 to 1 over 0.45 s above the old one, and the old holder
            // is detached only when the fade completes.
            var batch = c.CreateScopedBatch(CompositionBatchTypes.Animation);
            var ease = c.CreateScalarKeyFrameAnimation();
            ease.InsertKeyFrame(0f, 0); ease.InsertKeyFrame(1f, 1,
                c.CreateCubicBezierEasingFunction(new Vector2(0.42f, 0), new Vector2(0.58f, 1)));
            ease.Duration = TimeSpan.FromSeconds(0.45);
            holder.StartAnimation(nameof(Visual.Opacity), ease);
            batch.End();
            batch.Completed += (_, _) => Detach(old);
        }
        TintWave(bars);
        // The layer is rebuilt whenever a player layer exists or the big music tab shows.
        if (playerLayer is not null || BigMusicShows) RebuildLayer();
    }

    /// <summary>
    /// True only in Big mode on the Need tab.
    /// </summary>
    bool BigMusicShows => layerMode == IslandMode.Big && state.BigTab == BigTab.Need;
}
