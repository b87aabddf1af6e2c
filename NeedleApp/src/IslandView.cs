/*
 * Builds and drives a two-sided circle: a composition gem that turns about its vertical axis under
 * a perspective transform, with one face showing hardware-usage rings and the other a camera
 * mirror. TwoSidedCircle places the stage and calls BuildCard, which rebuilds the gem from the
 * current face, or from both faces while a turn is in flight or a still pose is set. CircleSample
 * feeds each hardware reading into a spring per ring and retargets that ring's TrimEnd animation.
 * MirrorChanged and MirrorShown cross-fade the mirror's label and picture as the camera state
 * moves. The turn, ring lookups and mirror visuals are shared by these methods and reset whenever
 * the card is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Needle.Animation;
using Needle.Hardware;
using Needle.Island;
using Needle.Localization;
using Needle.Media;
using Needle.Mirror;
using Needle.Rendering;
using Needle.Rendering.M9;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using Windows.UI.Composition;
using Mat = System.Numerics.Matrix4x4;
using Vis = Windows.UI.Composition.Visual;
using Rect = Needle.Island.Rect;
using HW = Needle.Hardware.HardwareReadout;

namespace Needle.App;

public sealed partial class IslandView
{
    /// <summary>
    /// A smaller value gives stronger foreshortening while the gem turns.
    /// </summary>
    const float Perspective = 312f; // M34 = -1/312 for the circle's dolly
    const double TurnCap = 0.5;
    /// <summary>
    /// Ring stroke, spacing between rings and outer margin, in the circle's own units; MinArc keeps
    /// a zero reading visible as a short arc, and CentreBox is the square painted with the centre
    /// readout.
    /// </summary>
    const float RingLine = 4.5f, RingGap = 2.5f, RingMargin = 5f, MinArc = 0.006f, CentreBox = 60f;

    SpringValue turn; CircleFace turnFrom; double turnEnds; int turnId; // the turn in flight, and a token bumped when it is dropped
    ContainerVisual circleLayer, circleHost; // the layer the circle is placed on, and the box it is placed in
    (ContainerVisual gem, Vis front, Vis back)? card; // the turning gem and its two faces
    SpriteVisual centre;
    /// <summary>
    /// Static, so every IslandView shares it and it outlives rebuilds of the card.
    /// </summary>
    static bool? lastGpu; // whether the last snapshot carried a gpu reading, remembered past the snapshot

    const double MirrorFade = 0.25;
    ContainerVisual mirrorFace;
    SpriteVisual mirrorLabel;
    bool mirrorLabelNoAccess;
    MirrorPicture mirrorPicture;
    bool mirrorPictureShown;

    const float Inset = 20, Art = 46;
    const float U = 1.05f, LineU = 1.3f, LineThick = 4.5f;

    readonly IslandVisual island;
    readonly Painter paint;
    readonly Windows.UI.Composition.Compositor c;
    readonly NotchGeometry geometry;
    readonly IslandState state;
    readonly Func<double> now;
    readonly ContainerVisual artBox, wave;
    readonly SpriteVisual vinyl, sheen;
    SpriteVisual cover;
    ContainerVisual coverHolder, layer;
    IslandMode? layerMode;
    Track track;
    Artwork artwork;
    bool spinning;
    double spinStart, spinBase;

    SpriteVisual timeLeft, fill;
    ContainerVisual playerLayer, progressLayer;
    float lineWidth;
    (Vector3 at, float size)? timeLeftPlace;

    public Action? OnPlayPause, OnNext, OnPrevious, OnTitle, OnToggleStyle, OnCaption;
    public Action<double>? OnSeek;
    public Action? OnToggleDevices;

    readonly SpriteVisual appIcon;
    bool hasAppIcon;
    (bool, bool) coverShape;
    Vis hoverTile;
    (double, double)? hoverAt;
    ContainerVisual bottom;
    int commonHits, bottomHits;
    const float RowH = 18.15f;
    SpriteVisual lineTrack;
    ContainerVisual scroller, volumeBar;
    SpriteVisual volumeTrack, volumeFill;
    float scroll, listTop, listHeight, rowsHeight, volumeX0, volumeW;
    bool volumeDragging;
    const float AppSliderW = 72f, AppThick = 3f;
    public const string VolumeRow = "volume-row";
    SpriteVisual playButtonGlyph;
    Vis playButtonBox;
    const float CaptionSize = 11.5f, CaptionGap = 6f;
    (TimeSpan, double)? captionRow;
    ContainerVisual levelLayer;
    SpriteVisual levelSymbol, levelFill;
    LevelKind levelKind;
    bool levelMuted;
    float levelBarW, levelThick;
    SpringValue levelWidth;
    string leyHover;
    float leyRowWidth, leyViewWidth;
    const float TileW = 70f, TileGap = 12f, Thumb = 58f, NameGap = 4f, NameH = 12f, HeaderH = 13.5f, HeaderGap = 8f;
    Rect leyRowArea;
    Sketch sketch;
    const float WeatherPanelHeight = 110f;
    (float Left, float Width) alarmLine;
    bool alarmDragging;
    (SpriteVisual Sprite, CompositionRoundedRectangleGeometry Shape)? alarmTrack, alarmFill;
    (ContainerVisual, float, float, float, Track, SpriteVisual)? bigScrub;
    (ContainerVisual, ShapeVisual, ShapeVisual, CompositionRoundedRectangleGeometry, float)? bigLine;
    const float NoticeTitle = 13.5f, NoticeBody = 11.5f, NoticePillH = 28f, NoticePillText = 12f, NoticePillPad = 14f, NoticePillGap = 8f, NoticeClose = 22f;
    const float NotificationApp = 11f, NotificationSender = 13.5f, NotificationText = 12f, NotificationCorner = 9f;
    Artwork notificationIcon;
    SpriteVisual saleBody;
    ContainerVisual saleLayer;
    (float x, float y, float pw) salePlace;
    const float TaskRowH = 22f, TaskPitch = 24f, TaskRowsTop = 32f;
    const int TaskRowsShown = 4;
    List<Hit> taskRowsBuild;
    int tasksLeave;

    public double? StillTurn { get; set; }
    public Rect? CircleArea { get; private set; } // the circle's stage
    /// <summary>
    /// Reported only while the circle is on screen with a mirror face built; the width is in layout
    /// units, paired with the painter's scale.
    /// </summary>
    public (float width, float scale)? MirrorSize => CircleOnScreen && mirrorFace is not null && CircleArea is { } a ? ((float)a.Width, paint.Scale) : null;
    /// <summary>
    /// Width in device pixels, rounded up, with 104 used before any stage is placed; for example
    /// 104 at scale 1.5 gives 156.
    /// </summary>
    public int MirrorPixels => (int)Math.Ceiling((CircleArea?.Width ?? 104) * paint.Scale);

    public bool CircleTurning => turn is not null && now() < turnEnds; // a turn in flight

    void ForgetStaleTurn()  // a turn whose time has run out is dropped
    {
        // A turn still within its time is kept; bumping turnId makes any holder of the old token
        // see that it no longer matches.
        if (turn is null || now() < turnEnds) return;
        turn = null; turnId++;
    }

    /// <summary>
    /// The circle counts as shown only while its layer is the current layer and a host box has been
    /// placed.
    /// </summary>
    bool CircleOnScreen => circleLayer is not null && circleLayer == layer && circleHost is not null;

    static CircleFace Other(CircleFace f) => f == CircleFace.Hardware ? CircleFace.Mirror : CircleFace.Hardware;

    void TwoSidedCircle(ContainerVisual l, float x, float y, float d)
    {
        circleLayer = l;
        var layer = c.CreateContainerVisual(); layer.Size = new(d, d);
        var t = d / 2; layer.TransformMatrix = Mat.CreateTranslation(-t, -t, 0) * (Mat.Identity with { M34 = -1f / Perspective }) * Mat.CreateTranslation(t, t, 0); // the dolly: a perspective about the box's centre
        Put(l, layer, x, y, "left");
        // CircleArea is in the parent layer's coordinates, the same box used for the tap hit below
        // and for MirrorSize and MirrorPixels.
        circleHost = layer; CircleArea = new Rect(x, y, d, d);
        BuildCard();
        hits.Add(new("circle", new Rect(x, y, d, d), () => Ask("circle.tap"), null, null));
        Ask("circle.placed");
    }

    void BuildCard()
    {
        // While a still pose is set, a turn whose time has run out is kept so the pose can still
        // show both faces.
        var layer = circleHost; if (layer is null) return;
        if (StillTurn is null) ForgetStaleTurn();
        // Clearing the cached arcs, centre and mirror visuals stops CircleSample and MirrorChanged
        // from touching visuals of the discarded card.
        layer.Children.RemoveAll(); ringArcs.Clear(); centre = null; mirrorFace = null; mirrorLabel = null;
        var d = layer.Size.X;
        var t = d / 2;
        var gem = c.CreateContainerVisual(); gem.Size = layer.Size;
        // Rotating about Y through the centre turns the gem like a coin seen edge-on.
        gem.CenterPoint = new(t, t, 0); gem.RotationAxis = Vector3.UnitY;
        layer.Children.InsertAtTop(gem);
        var turning = turn is not null || StillTurn is not null; // a turn in hand, or a still posing one: both faces are built
        // During a turn the near face is the one the turn started from, not state.Face.
        var near = Face(turning ? turnFrom : state.Face, d); gem.Children.InsertAtTop(near);
        Vis? far = null;
        if (turning)
        {
            far = Face(Other(turnFrom), d);
            far.CenterPoint = new(t, t, 0);
            far.RotationAxis = Vector3.UnitY;
            // Pre-rotated half a turn, the far face comes round to face the viewer once the gem
            // itself has turned 180 degrees.
            far.RotationAngleInDegrees = 180;
            gem.Children.InsertAtTop(far);
        }
        card = (gem, near, far);
        // A still pose wins over running the turn.
        if (StillTurn is { } still) Pose((float)still);
        else if (turn is not null) RunTurn();
    }

    /// <summary>
    /// Any face other than Mirror gets the hardware rings.
    /// </summary>
    ContainerVisual Face(CircleFace face, float d) => face != CircleFace.Mirror ? HardwareFace(d) : MirrorFace(d);

    static bool CameraRunning(MirrorLook look) => look is MirrorLook.Starting or MirrorLook.On;

    ContainerVisual MirrorFace(float d)
    {
        var face = c.CreateContainerVisual(); face.Size = new(d, d);
        face.Children.InsertAtTop(Sk.Sprite(new(d, d), ctx => DrawMirrorBackdrop(ctx, d)));
        var running = CameraRunning(state.Mirror);
        // A stopped camera marks the picture hidden, so a later MirrorShown fades it in afresh.
        if (!running) mirrorPictureShown = false;
        mirrorLabelNoAccess = state.Mirror == MirrorLook.NoAccess;
        mirrorLabel = MirrorLabel(d, mirrorLabelNoAccess);
        mirrorLabel.Opacity = running ? 0 : 1;
        face.Children.InsertAtTop(mirrorLabel);
        mirrorFace = face;
        // An existing picture moves into this new face and shows only if it was already visible
        // and the camera still runs.
        if (mirrorPicture is { } p) PutPicture(p, face, running && mirrorPictureShown);
        return face;
    }

    SpriteVisual MirrorLabel(float d, bool noAccess) => Sk.Sprite(new(d, d), ctx =>
    {
        var text = Strings.Get(noAccess ? "M9.Big.NoAccess" : "M9.Big.Mirror", null);
        var size = Sk.Measure(text, 11, Weight.Semibold, FontDesign.Default);
        // Glyph and text form a block 28 plus the text height tall, centred vertically; with d =
        // 104 and text 14 high, h = 42 and top = 31, so the glyph sits at 43 and the text starts
        // at 59.
        var h = 28 + size.Y;
        var top = d / 2 - h / 2;
        Sk.Glyph(ctx, noAccess ? "video.slash" : "web.camera", 20, new(d / 2, top + 12), W(0.55f));
        Sk.Text(ctx, text, 11, Weight.Semibold, new(d / 2 - size.X / 2, top + 28), W(0.55f), FontDesign.Default, false, 0);
    });

    static void PutPicture(MirrorPicture p, ContainerVisual face, bool shown)
    {
        // A composition visual has one parent, so the picture is detached from any old face before
        // being inserted here.
        if (p.Visual.Parent != face)
        {
            p.Visual.Parent?.Children.Remove(p.Visual);
            face.Children.InsertAtTop(p.Visual);
        }
        p.Visual.Opacity = shown ? 1 : 0;
    }

    public void MirrorChanged()
    {
        var running = CameraRunning(state.Mirror);
        var noAccess = state.Mirror == MirrorLook.NoAccess;
        if (!running) mirrorPictureShown = false;
        // With no mirror face on screen there is nothing to fade, but a stopped camera still
        // clears the picture.
        if (!CircleOnScreen || mirrorFace is not { } face || mirrorLabel is not { } label)
        {
            if (!running) mirrorPicture?.Clear();
            return;
        }
        float to = running ? 0 : 1;
        // The label is swapped only when it is about to show: the new one goes above the old and
        // fades in while the old fades out, then is removed and its brush released.
        if (noAccess != mirrorLabelNoAccess && to > 0)
        {
            var next = MirrorLabel(face.Size.X, noAccess);
            next.Opacity = 0;
            face.Children.InsertAbove(next, label);
            mirrorLabel = next; mirrorLabelNoAccess = noAccess;
            MirrorFadeTo(next, 1);
            MirrorFadeTo(label, 0, () => { label.Parent?.Children.Remove(label); Release(label.Brush); });
        }
        else MirrorFadeTo(label, to);
        if (!running && mirrorPicture is { } p)
            MirrorFadeTo(p.Visual, 0, () => { if (!CameraRunning(state.Mirror)) p.Clear(); });
    }

    public void MirrorShown(MirrorPicture? p)
    {
        // A null picture is forgotten.
        if (p is null) { mirrorPicture = null; mirrorPictureShown = false; return; }
        mirrorPicture = p;
        // The picture is kept even when it cannot show yet, so the next MirrorFace can place it.
        if (!CircleOnScreen || mirrorFace is not { } face || !CameraRunning(state.Mirror)) return;
        if (p.Visual.Parent != face) PutPicture(p, face, mirrorPictureShown);
        // mirrorPictureShown makes the fade-in happen once per camera run.
        if (mirrorPictureShown) return;
        mirrorPictureShown = true;
        MirrorFadeTo(p.Visual, 1);
    }

    void MirrorFadeTo(Vis v, float to, Action? done = null)
    {
        // In still mode the opacity jumps and the callback runs at once.
        if (Still) { v.Opacity = to; done?.Invoke(); return; }
        var fade = c.CreateScalarKeyFrameAnimation();
        // A cubic bezier of (0.42, 0) and (0.58, 1) eases in and out over MirrorFade seconds.
        fade.InsertKeyFrame(1, to, c.CreateCubicBezierEasingFunction(new(0.42f, 0), new(0.58f, 1)));
        fade.Duration = TimeSpan.FromSeconds(MirrorFade);
        if (done is null) { v.StartAnimation("Opacity", fade); return; }
        // The scoped batch is only needed to learn when this fade has completed so done can run.
        var batch = c.CreateScopedBatch(CompositionBatchTypes.Animation);
        v.StartAnimation("Opacity", fade);
        batch.End();
        batch.Completed += (_, _) => Guard.Run("island: the mirror's fade", done);
    }

    /// <summary>
    /// With a snapshot, a gpu reading gives three rings and none gives two.
    /// </summary>
    static HW[] Rings(HardwareSnapshot s) => (s is not null ? s.Gpu is not null : lastGpu ?? true) ? [HW.Cpu, HW.Gpu, HW.Ram] : [HW.Cpu, HW.Ram]; // with no snapshot, the last one's gpu answer decides

    ContainerVisual HardwareFace(float d)
    {
        var face = c.CreateContainerVisual(); face.Size = new(d, d);
        var r0 = d / 2;
        face.Children.InsertAtTop(Sk.Sprite(new(d, d), ctx => DrawHardwareBackdrop(ctx, r0)));
        var s = state.Hardware;
        // With no snapshot the springs are dropped, so the rings start empty.
        if (s is null) ringValues.Clear();
        // ringsBuilt lets CircleSample notice when the ring set changes.
        var built = Rings(s); ringsBuilt = built;
        var group = c.CreateShapeVisual(); group.Size = new(d, d);
        double now = this.now();
        for (int i = 0; i < built.Length; i++)
        {
            // Rings step inward by RingLine plus RingGap; with d = 104, r0 = 52 and the radii are
            // 44.75, 37.75 and 30.75.
            var k = built[i]; float rr = r0 - RingMargin - RingLine / 2 - i * (RingLine + RingGap);
            group.Shapes.Add(Arc(r0, rr, RingColor(k), 0.18f).shape); // the track: faint, under the colour
            var (geometryRing, g) = Arc(r0, rr, RingColor(k), 1);
            ringValues.TryGetValue(k, out var live);
            // The arc opens at the spring's current value, or at MinArc when there is no spring
            // yet.
            g.TrimEnd = Fraction(live?.Value(now) ?? 0);
            group.Shapes.Add(geometryRing); ringArcs[k] = g;
            // A spring still moving carries on from where it is, so a rebuild mid-move does not
            // jump the arc.
            if (live is not null && !Still) AnimateArc(g, live, now);
        }
        face.Children.InsertAtTop(group);
        centre = Sk.Sprite(new(CentreBox), DrawCentre);
        // Centres the readout square in the face.
        centre.Offset = new(r0 - CentreBox / 2, r0 - CentreBox / 2, 0);
        face.Children.InsertAtTop(centre);
        return face;
    }

    /// <summary>
    /// Any kind other than Cpu or Gpu gets the RAM colour.
    /// </summary>
    static Color4 RingColor(HW r) => r switch
    {
        HW.Cpu => CpuColor,
        HW.Gpu => GpuColor,
        _ => RamColor,
    };

    static double? Reading(HW r, HardwareSnapshot s) => r switch
    {
        HW.Cpu => s.Cpu,
        HW.Gpu => s.Gpu,
        HW.Ram => s.Ram,
        _ => null,
    };

    /// <summary>
    /// For example 0 becomes 0.006 and 1.2 becomes 1.
    /// </summary>
    static float Fraction(double v) => (float)Math.Clamp(v, MinArc, 1);

    (CompositionSpriteShape shape, CompositionEllipseGeometry geometry) Arc(float r0, float rr, Color4 color, float alpha)
    {
        var g = c.CreateEllipseGeometry();
        // A full ellipse; TrimEnd cuts it down to the arc that shows the reading.
        g.Center = new(r0); g.Radius = new(rr);
        var s = c.CreateSpriteShape(g);
        // alpha scales the colour's own alpha, so the 0.18 track on an opaque colour gets byte 46.
        s.StrokeBrush = c.CreateColorBrush(Windows.UI.Color.FromArgb((byte)Math.Round(255 * alpha * color.A), (byte)Math.Round(255 * color.R), (byte)Math.Round(255 * color.G), (byte)Math.Round(255 * color.B)));
        s.StrokeThickness = RingLine; s.StrokeStartCap = s.StrokeEndCap = CompositionStrokeCap.Round;
        return (s, g);
    }

    // One retargeted arc per pass: the spring's own path sampled into linear key frames.
    void AnimateArc(CompositionEllipseGeometry geo, SpringValue value, double t)
    {
        // Animations are capped at 0.9 seconds, and a later sample retargets from wherever the arc
        // then is.
        double time = Math.Min(value.Remaining(t), 0.9);
        // A spring that is all but settled snaps to its target.
        if (time <= 0.01) { geo.StopAnimation("TrimEnd"); geo.TrimEnd = Fraction(value.Target); return; }
        // About 60 key frames a second, between 2 and 60; 0.5 seconds gives 30 segments and 31
        // keys.
        int n = Math.Clamp((int)(time * 60), 2, 60);
        var a = c.CreateScalarKeyFrameAnimation();
        // The last key is the exact target, so the arc rests there however the samples round.
        for (int i = 0; i <= n; i++) a.InsertKeyFrame((float)i / n, Fraction(i == n ? value.Target : value.Value(t + time * i / n)), c.CreateLinearEasingFunction());
        a.Duration = TimeSpan.FromSeconds(time); geo.StartAnimation("TrimEnd", a);
    }

    // Each sample: retarget each metric's arc from where it shows now, and repaint the centre readout.
    public void CircleSample()
    {
        var s = state.Hardware;
        // Remembered even while the circle is hidden, so the next build picks the right ring set.
        if (s is not null) lastGpu = s.Gpu is not null;
        if (!CircleOnScreen || s is null) return;
        // Only a showing hardware face or a turn in flight has rings to rebuild; a mirror face at
        // rest does not.
        if (!Rings(s).SequenceEqual(ringsBuilt) && (state.Face == CircleFace.Hardware || turn is not null)) { BuildCard(); return; } // the ring set changed: rebuild
        var now = this.now();
        foreach (var (k, g) in ringArcs)
            if (Reading(k, s) is { } v)
            {
                // A new spring starts from an empty ring.
                if (!ringValues.TryGetValue(k, out var r)) ringValues[k] = r = new(0);
                // Readings are percentages, clamped to 0 to 100 and scaled; 73 retargets to 0.73.
                r.Retarget(Math.Clamp(v, 0, 100) / 100, Needle.Island.Island.Ease, now);
                if (Still) { r.Set(r.Target); g.TrimEnd = Fraction(r.Target); }
                else AnimateArc(g, r, now);
            }
        if (centre is { Brush: var f })
        {
            // The new brush is set before the old one is released, so the centre is never left
            // without one.
            centre.Brush = Sk.Brush(new(CentreBox), DrawCentre);
            Release(f);
        }
    }
}
