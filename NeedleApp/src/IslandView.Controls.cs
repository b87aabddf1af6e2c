using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Needle.Localization;
using System.Numerics;
using Needle.Audio;
using Needle.Diagnostics;
using Needle.Island;
using Needle.Media;
using Needle.Platform;
using Needle.Rendering.M9;
using Needle.Rendering;
using Windows.UI;
using Windows.UI.Composition;
using Color = Windows.UI.Color;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Visual = Windows.UI.Composition.Visual;

namespace Needle.App;

/// <summary>
/// The Island's visual tree, built from one <see cref="Artwork"/>. Art plus
/// controls side by side, then a caption strip — material, frames, ordering,
/// springs and the scrub.
/// </summary>
public sealed partial class IslandView
{
    /// <summary>The spin eases between the two speeds, both ways.</summary>
    public void SetPlaying(bool playing)
    {
        if (playing == spinning)
        {
            return;
        }
        // With motion reduced, only the flag and the still bar heights change. The disc keeps its
        // angle and spinBase is left alone.
        if (Still)
        {
            spinning = playing;
            Animate(bars, playing);
            return;
        }
        double t = now();
        if (playing)
        {
            // Marks when this spin began, so a later stop can work out how far the disc has turned
            // since.
            spinStart = t;
            ScalarKeyFrameAnimation start = c.CreateScalarKeyFrameAnimation();
            // The loop starts from the resting angle, not from zero, so resuming never jumps the
            // disc back.
            start.InsertKeyFrame(0f, (float)spinBase, c.CreateLinearEasingFunction());
            start.InsertKeyFrame(1f, (float)spinBase + 360f, c.CreateLinearEasingFunction());
            start.Duration = System.TimeSpan.FromSeconds(1.8);
            start.IterationBehavior = AnimationIterationBehavior.Forever;
            vinyl.StartAnimation("RotationAngleInDegrees", start);
        }
        else
        {
            // Folds the elapsed spin into the resting angle at 200 degrees a second, which is 360
            // over the 1.8 s loop, so the disc stops where it visibly was. For example, a base of
            // 90 and 2.7 s of play gives (90 + 540) % 360 = 270.
            spinBase = (spinBase + (t - spinStart) * 200.0) % 360.0;
            vinyl.StopAnimation("RotationAngleInDegrees");
            vinyl.RotationAngleInDegrees = (float)spinBase;
        }
        spinning = playing;
        Animate(bars, playing);
        if (playerBars.Count > 0)
        {
            Animate(playerBars, playing);
        }
    }

    /// <summary>Every bar bounces between its quiet and its tall self.</summary>
    private void Animate(List<SpriteVisual> list, bool playing)
    {
        // The loop length sets where the last key frame lands. The bar curve is sampled at 31
        // evenly spaced points across it, k = 0 to 30, and the loop runs forever.
        double length = 1.121997376282069;
        for (int i = 0; i < list.Count; i++)
        {
            if (Still)
            {
                // The still pose uses the same phase per bar as frame zero of the animation, so a
                // still bar sits at the height it would start from when moving.
                list[i].Scale = new System.Numerics.Vector3(1, playing
                    ? (float)(0.3 + 0.7 * System.Math.Abs(System.Math.Sin(i * 1.1))) : 0.3f, 1);
                continue;
            }
            if (!playing)
            {
                list[i].StopAnimation("Scale");
                // A quiet bar sits at 0.3, the floor of the animated range.
                list[i].Scale = new System.Numerics.Vector3(1, 0.3f, 1);
                continue;
            }
            Vector3KeyFrameAnimation a = c.CreateVector3KeyFrameAnimation();
            LinearEasingFunction linear = c.CreateLinearEasingFunction();
            for (int k = 0; k <= 30; k++)
            {
                // Each bar is phase-shifted by i * 1.1 inside the same sine, so neighbouring bars
                // move out of step. The height stays between 0.3 and 1.0 of full.
                double t = length * k / 30.0;
                a.InsertKeyFrame(k / 30f,
                    new System.Numerics.Vector3(1, (float)(0.3 + 0.7 * System.Math.Abs(System.Math.Sin(t * 2.8 + i * 1.1))), 1),
                    linear);
            }
            a.Duration = System.TimeSpan.FromSeconds(length);
            a.IterationBehavior = AnimationIterationBehavior.Forever;
            list[i].StartAnimation("Scale", a);
        }
    }

    private bool Video => track?.Video ?? false;
    private bool NotMusic => track?.NotMusic ?? false;

    /// <summary>
    /// Switches between art+controls and the caption strip. When animated, the
    /// outgoing layer fades and slides out and is detached once its fade ends.
    /// </summary>
    public void ModeChanged(IslandMode mode, bool animated)
    {
        // Rebuilds only when the mode differs or nothing is built yet, so repeated calls in one
        // mode keep the current layer and its animations.
        if (layerMode == mode && layer != null)
        {
            return;
        }
        // The old layer is held before BuildLayer replaces the field, so it can still be faded out
        // or detached afterwards.
        ContainerVisual old = layer;
        layerMode = mode;
        BuildLayer(mode);
        if (old != null)
        {
            if (animated)
            {
                FadeOut(old);
                Slide(old, false);
            }
            else
            {
                Detach(old);
            }
        }
        if (layer != null)
        {
            if (animated)
            {
                FadeIn(layer);
                Slide(layer, true);
            }
            else
            {
                // Opacity is set outright because an unanimated layer may have been built with
                // opacity left for a fade.
                layer.Opacity = 1f;
            }
        }
    }

    /// <summary>Rebuilds the layer that is showing, in the same mode. No transition.</summary>
    public void RebuildLayer()
    {
        // Does nothing until a mode has been set at least once.
        if (!(layerMode is { } mode))
        {
            return;
        }
        ContainerVisual old = layer;
        BuildLayer(mode);
        if (old != null)
        {
            Detach(old);
        }
        if (layer != null)
        {
            layer.Opacity = 1f;
        }
    }

    private void FadeIn(Visual v)
    {
        v.Opacity = 0f;
        ScalarKeyFrameAnimation a = c.CreateScalarKeyFrameAnimation();
        a.InsertKeyFrame(0f, 0f);
        a.InsertKeyFrame(1f, 1f, c.CreateCubicBezierEasingFunction(new Vector2(0, 0), new Vector2(.58f, 1)));
        a.Duration = Needle.Island.Island.ContentIn;
        a.DelayTime = Needle.Island.Island.ContentInDelay;
        // The layer takes opacity 0 during the delay, so it does not show at full opacity before
        // the fade starts.
        a.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
        v.StartAnimation("Opacity", a);
    }

    private void FadeOut(Visual v)
    {
        // The batch wraps only this animation, so Completed fires once the fade ends and the
        // visual is detached only then.
        CompositionScopedBatch batch = c.CreateScopedBatch(CompositionBatchTypes.Animation);
        ScalarKeyFrameAnimation a = c.CreateScalarKeyFrameAnimation();
        a.InsertKeyFrame(1, 0f, c.CreateCubicBezierEasingFunction(new Vector2(.42f, 0), new Vector2(1, 1)));
        a.Duration = Needle.Island.Island.ContentOut;
        v.StartAnimation("Opacity", a);
        batch.End();
        // The handler is attached after End. The batch still reports completion when its animation
        // finishes.
        batch.Completed += (_, _) => Detach(v);
    }

    /// <summary>The button under there, and nothing where no button is. The
    /// pill lands at once; only the fade animates.</summary>
    public void HoverAt(double? x, double y)
    {
        // A null x clears the pointer, so no tile counts as hovered.
        hoverAt = x is { } xx ? (xx, y) : null;
        ShowHover(true);
    }

    /// <summary>Fades the pill in behind the hovered button, out behind the old
    /// one. Factored out so the device list can rebuild under a still pointer.
    /// <paramref name="animated"/> is off for those rebuilds: a re-armed fade
    /// would restart from the pill's resting opacity and flash it.</summary>
    private void ShowHover(bool animated)
    {
        Visual tile = hoverAt is var (xx, yy) ? HitTest(xx, yy)?.Hover : null;
        // Hovering the same tile again changes nothing, so a fade already running is not
        // restarted.
        if (ReferenceEquals(tile, hoverTile))
        {
            return;
        }
        if (hoverTile != null)
        {
            FadeTile(hoverTile, 0f, animated);
        }
        hoverTile = tile;
        if (tile != null)
        {
            FadeTile(tile, 1f, animated);
        }
    }

    private void FadeTile(Visual v, float to, bool animated)
    {
        // An unanimated change stops any fade in progress first, or that fade would overwrite the
        // value set here.
        if (!animated || Still)
        {
            v.StopAnimation("Opacity");
            v.Opacity = to;
            return;
        }
        ScalarKeyFrameAnimation a = c.CreateScalarKeyFrameAnimation();
        a.InsertKeyFrame(1f, to, c.CreateCubicBezierEasingFunction(new Vector2(0, 0), new Vector2(.58f, 1)));
        a.Duration = System.TimeSpan.FromSeconds(0.14);
        v.StartAnimation("Opacity", a);
    }

    /// <summary>A button's pill: a rounded square, quiet at rest and hidden
    /// until hovered.</summary>
    private SpriteVisual HoverSquare(float side)
    {
        SpriteVisual v = paint.Capsule(new Vector2(side, side), Painter.White(.1), side * 0.3f);
        v.Opacity = 0f;
        return v;
    }

    /// <summary>Position relative to an edge of the player, bound as an expression.</summary>
    private void Put(ContainerVisual into, Visual v, float x, float y, string from = "left")
    {
        // Builds an expression from the player's edges, so the visual follows the island's size
        // without being re-placed. "centre" offsets from the midpoint, "right" measures leftward
        // from the right edge, and any other value is measured from the left edge.
        string ox = from == "right" ? $"{IslandVisual.Right} - {F(x)}"
            : from == "centre" ? $"({IslandVisual.Left} + {IslandVisual.Right}) / 2 + {F(x)}"
            : $"{IslandVisual.Left} + {F(x)}";
        island.Bind(v, "Offset", $"Vector3({IslandVisual.Snap(ox)}, {IslandVisual.Snap($"p.t + {F(y)}")}, 0)");
        into.Children.InsertAtTop(v);
    }

    /// <summary>
    /// Uses the invariant culture so a comma decimal separator never gets into the expression text.
    /// Up to three decimals are kept.
    /// </summary>
    private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The container beneath the artwork: the inline playback controls, or the
    /// device picker that replaces them. Art-left units.
    /// </summary>
    private ContainerVisual BuildBottom(float w, float artTop)
    {
        ContainerVisual b = c.CreateContainerVisual();
        b.RelativeSizeAdjustment = Vector2.One;
        // Every reference into the previous bottom is cleared before the rebuild. A branch that
        // does not create a part leaves it null rather than pointing at a detached visual.
        progressLayer = null;
        timeLeft = null;
        fill = null;
        lineTrack = null;
        timeLeftPlace = null;
        playButtonBox = null;
        playButtonGlyph = null;
        scroller = null;
        volumeBar = null;
        rows.Clear();
        appFills.Clear();
        if (state.ShowDevices)
        {
            BuildPicker(b, w, artTop);
        }
        else
        {
            BuildControls(b, w, artTop);
        }
        return b;
    }

    /// <summary>
    /// Rebuilds only the part beneath the artwork when its list changes — the art,
    /// its lists and its pointer tracking survive.
    /// </summary>
    public void DevicesChanged(bool animated)
    {
        if (playerLayer == null || bottom == null)
        {
            return;
        }
        if (state.ShowDevices)
        {
            scroll = 0f; // A fresh open starts at the top of the list.
        }
        ContainerVisual old = bottom;
        // The hits the old bottom added are replaced; those added after it are kept.
        int keepTo = System.Math.Clamp(bottomHits, commonHits, hits.Count);
        List<Hit> later = hits.GetRange(keepTo, hits.Count - keepTo);
        // Everything from commonHits on is removed. The later run is added back after the new
        // bottom's hits, so bottomHits marks the new boundary.
        hits.RemoveRange(commonHits, hits.Count - commonHits);
        if (hoverTile != null)
        {
            // The pill belonged to the old bottom. It is cleared at once so ShowHover can find a
            // tile in the new one.
            FadeTile(hoverTile, 0f, false);
            hoverTile = null;
        }
        bottom = BuildBottom(PlayerWidth, ArtTop);
        bottomHits = hits.Count;
        hits.AddRange(later);
        playerLayer.Children.InsertAtTop(bottom);
        ShowHover(false); // Back under the pointer, by the new positions.
        if (!state.ShowDevices)
        {
            // No frame lands until the next tick otherwise.
            UpdateProgress(null);
        }
        if (!animated || Still)
        {
            Detach(old);
            return;
        }
        // The old bottom is detached only after its fade finishes, while the new one fades in over
        // it.
        SpringOpacity(old, 1f, 0f, Needle.Island.Island.Ease, () => Detach(old));
        SpringOpacity(bottom, 0f, 1f, Needle.Island.Island.Ease, null);
    }

    /// <summary>Pushes the device list's quiet changes onto the open picker in
    /// place: the volume and the app lines. A changed list rebuilds it.</summary>
    public void AudioChanged(bool listChanged)
    {
        if (playerLayer == null)
        {
            return;
        }
        if (listChanged)
        {
            // A changed list needs new rows, so it gets a full rebuild with no animation.
            DevicesChanged(false);
            return;
        }
        SetVolumeLine(state.OutputVolume);
        foreach (AppAudio a in state.PickerApps)
        {
            // Only apps that have a row are updated. An app that is not in appFills is skipped.
            if (appFills.TryGetValue(a.Key, out (SpriteVisual Level, float Width) f))
            {
                SetAppLine(f, a.Volume, a.Muted);
            }
        }
    }
    private void BuildControls(ContainerVisual b, float w, float artTop)
    {
        Track t = track;
        bool video = Video;
        float k = K;
        float artInset = Inset * k;
        float art = Art * k;
        progressLayer = b;
        lineU = LineU * k;
        // Video with no known duration gets no progress line or scrub hit. Music always gets one.
        if (!video || (t?.Duration ?? 0) > 0)
        {
            float ls = lineU;
            // The duration is at least 1, which keeps the time-label width and the formatting
            // clear of zero.
            double dur = System.Math.Max(t?.Duration ?? 0, 1);
            float wl = (float)Formats.TimeWidth(dur, 22) * ls;
            float wr = (float)Formats.TimeWidth(dur, 24) * ls;
            float lineY = artTop + art + 6 * k + 9 * k;
            float left = artInset + wl + 4 * ls;
            // The line fills what is left between the two time labels, with a 4 * ls gap on each
            // side, so 8 * ls in total.
            lineWidth = w - 2 * artInset - wl - wr - 8 * ls;
            float lineH = 4.5f * ls;

            lineTrack = LiveCapsule(Painter.White(0.25), lineH);
            lineTrack.Size = new Vector2(lineWidth, lineH);
            lineTrack.AnchorPoint = new Vector2(0, 0.5f);
            Put(b, lineTrack, left, lineY);
            fill = LiveCapsule(artwork?.Tint ?? Artwork.NoTint, lineH);
            fill.AnchorPoint = new Vector2(0, 0.5f);
            Put(b, fill, left, lineY);
            timeLeftPlace = (new Vector3(artInset, lineY, 0), wl);

            SpriteVisual total = paint.Text(Formats.Time(dur), 8 * ls, Weight.Semibold, Painter.White(.85), wr, true);
            // Anchored from the right edge, so the total time ends at the inset whatever its
            // width.
            Put(b, total, artInset + total.Size.X, lineY - total.Size.Y / 2, "right");

            hits.Add(new Hit("scrub", new Rect(left, lineY - 7 * ls, lineWidth,
                14 * ls)));
        }

        // Play in the middle, the skips to either side.
        float belowArt = artTop + art + 34 * k + 19 * k;
        string prev = video ? "gobackward.15" : "backward.fill";
        string next = video ? "goforward.15" : "forward.fill";
        bool canSkip = t?.Controls ?? true;
        // The skip buttons sit at the same distance on either side of the centred play button.
        float side = 38 * k + 24 * k;
        Control(b, w, "previous", prev, 20f, -side, belowArt, canSkip, () => OnPrevious?.Invoke());
        Control(b, w, "playpause", t?.Playing == true ? "pause.fill" : "play.fill",
            29f, 0, belowArt, canSkip, () => OnPlayPause?.Invoke());
        Control(b, w, "next", next, 20f, side, belowArt, canSkip, () => OnNext?.Invoke());

        // The output button, anchored by its right edge.
        float o = OutputSide;
        Visual output = OutputButton(false);
        Put(b, output, artInset + 2 * k + o, belowArt - o / 2, "right");
        hits.Add(new Hit("output", new Rect(w - artInset - 2 * k - o, belowArt - 14 * k,
            o, 28 * k), () => OnToggleDevices?.Invoke()));
    }

    private float OutputSide => 31f * K;

    /// <summary>The AirPods asset when the system output is them, otherwise the symbol.</summary>
    private Visual OutputButton(bool lit)
    {
        float t = K, o = OutputSide;
        // The asset path is used only when a picture comes back. Otherwise this falls through to
        // the symbol glyph.
        if (state.CurrentIsAirPods && AirPodsSheet.Picture(paint.Graphics, new Vector2(28, 21.33f) * t, false) is { } p)
        {
            ContainerVisual cell = c.CreateContainerVisual();
            cell.Size = new Vector2(o, o);
            p.Offset = new Vector3(o / 2 - p.Size.X / 2, o / 2 - p.Size.Y / 2, 0);
            cell.Children.InsertAtTop(p);
            cell.Opacity = lit ? 1f : .85f;
            return cell;
        }
        return paint.Glyph(state.CurrentSymbol, OutputGlyph(state.CurrentSymbol, 18 * t, 1.3f), Painter.White(lit ? 1 : .75), o);
    }

    /// <summary><paramref name="w"/> is the player width — a device name must
    /// be cut against it, since the rows sit at a constant width in the scene.</summary>
    private void BuildPicker(ContainerVisual b, float w, float artTop)
    {
        float k = K;
        float inset = Inset * k;
        float list = w - 2 * inset;
        float top = artTop + Art * k + 6 * k;
        // Two rows show in full before scrolling.
        float height = (float)(System.Math.Min(System.Math.Max(1, state.Outputs.Count + state.PickerApps.Count), 2) * 18.5) * k;

        // The list is clipped and holds a stack of rows; the scroll offset is all the
        // scene ever rewrites, not the rows under it.
        ContainerVisual clip = c.CreateContainerVisual();
        clip.Size = new Vector2(list, height);
        clip.Clip = c.CreateInsetClip();
        Put(b, clip, inset, top);
        ContainerVisual stack = c.CreateContainerVisual();
        stack.Size = new Vector2(list, height);
        clip.Children.InsertAtTop(stack);
        scroller = stack;

        float rowH = RowH * k;
        float itemLeft = inset;
        float thick = 3 * k;
        this.rowH = rowH;
        this.listLeft = itemLeft;
        this.appThick = thick;
        float at = 0;
        foreach (OutputDevice d in state.Outputs)
        {
            DeviceRow(stack, d, at, list);
            at += rowH;
        }
        foreach (AppAudio a in state.PickerApps)
        {
            AppRow(stack, a, at, list);
            at += rowH;
        }
        if (state.Outputs.Count == 0 && state.PickerApps.Count == 0)
        {
            NoOutputRow(stack, list);
        }
        float listRows = at;
        this.listTop = top;
        this.listHeight = height;
        this.rowsHeight = listRows;
        // The scroll is clamped to the new content height, so a list that got shorter never shows
        // empty space. When the rows fit, the scroll is always 0.
        scroll = System.Math.Clamp(scroll, 0, System.MathF.Max(0, rowsHeight - listHeight));
        stack.Offset = new Vector3(0, -scroll, 0);
        hits.Add(new Hit("list", new Rect(inset, top, list, height)));

        // The volume row: a glyph at either end of the slider.
        float rowMid = top + height + 6 * k + 10 * k;
        float lead = 8 * k, trail = 12.5f * k, gap = 8 * k;
        float outS = OutputSide;
        volumeX0 = inset + lead + gap;
        // The slider takes the row width minus the two glyph slots, the output button and three
        // gaps.
        volumeW = list - lead - trail - outS - 3 * gap;
        volumeU = U * k;
        // With no volume available, the whole row is dimmed to 0.35 and shows an empty level.
        float mute = state.HasVolume ? 1 : .35f;
        SpriteVisual loud = paint.Glyph("speaker.fill", 8 * k, Painter.White(.7));
        loud.Opacity = mute;
        Put(b, loud, inset + lead / 2 - loud.Size.X / 2, rowMid - loud.Size.Y / 2);
        SpriteVisual wave = paint.Glyph("speaker.wave.3.fill", 8 * k, Painter.White(.7));
        wave.Opacity = mute;
        Put(b, wave, volumeX0 + volumeW + gap + trail / 2 - wave.Size.X / 2, rowMid - wave.Size.Y / 2);
        float barH = 14 * volumeU;
        ContainerVisual slide = c.CreateContainerVisual();
        slide.Size = new Vector2(volumeW, barH);
        slide.Opacity = mute;
        volumeTrack = LiveCapsule(Painter.White(0.25), 3 * volumeU);
        volumeFill = LiveCapsule(Painter.White(.9), 3 * volumeU);
        slide.Children.InsertAtTop(volumeTrack);
        slide.Children.InsertAtTop(volumeFill);
        Put(b, slide, volumeX0, rowMid - barH / 2);
        volumeBar = slide;
        // Without volume control, the line shows 0 and no "volume" hit is added.
        SetVolumeLine(state.HasVolume ? state.OutputVolume : 0);
        VolumeHits(inset, volumeX0 + volumeW + gap + trail, rowMid, inset, barH);

        // The circle behind the output button.
        float sw = 27 * k;
        SpriteVisual slash = paint.Capsule(new Vector2(sw, sw), Painter.White(.18), sw / 2);
        Put(b, slash, inset + outS / 2 + sw / 2, rowMid - sw / 2, "right");
        // The output button, lit.
        Visual toggle = OutputButton(true);
        Put(b, toggle, inset + outS, rowMid - outS / 2, "right");
        hits.Add(new Hit("output", new Rect(w - inset - outS, rowMid - 14 * k,
            outS, 28 * k), () => OnToggleDevices?.Invoke()));
    }

    /// <summary>Beneath and above the slider belong to it: the pointer wandering
    /// there does not leave the row.</summary>
    private void VolumeHits(float left, float right, float mid, float rowHeight, float barH)
    {
        // The empty action makes this band swallow the pointer, so moving just off the bar still
        // counts as being on the row.
        hits.Add(new Hit(VolumeRow, new Rect(left, mid - rowHeight / 2, right - left, rowHeight), () => { }));
        if (state.HasVolume)
        {
            hits.Add(new Hit("volume", new Rect(volumeX0, mid - barH / 2, volumeW, barH)));
        }
    }

    /// <summary>An empty picker — nothing to route — is a row, not a blank panel.</summary>
    private void NoOutputRow(ContainerVisual list, float listW)
    {
        Color col = Painter.White(.5);
        float t = 1.1f * K;
        float left = 9 * t + 5.5f * t;
        float gap = 7 * t;
        float face = 22 * K;
        SpriteVisual icon = paint.Glyph("speaker.slash.fill", 9 * t, col, face);
        icon.Offset = new Vector3((left - face) / 2, (rowH - face) / 2, 0);
        list.Children.InsertAtTop(icon);
        SpriteVisual none = paint.Text(Strings.Get("Island.NoOutput"), 10 * t, Weight.Regular, col, listW - left - gap);
        none.Offset = new Vector3(left + gap, (rowH - none.Size.Y) / 2, 0);
        list.Children.InsertAtTop(none);
    }

    /// <summary>The laptop's mark is drawn wider for the same visual height;
    /// other symbols keep their size.</summary>
    private static float OutputGlyph(string symbol, float size, float wide = 1.45f) =>
        symbol == "laptopcomputer" ? size * wide : size;

    /// <summary>One device row. The chosen device carries a checkmark at the
    /// trailing edge.</summary>
    private void DeviceRow(ContainerVisual list, OutputDevice d, float y, float listW)
    {
        bool chosen = d.Id == state.CurrentOutput;
        Color ink = Painter.White(chosen ? 1.0 : .75);
        float t = 1.1f * K;
        float left = 9 * t + 5.5f * t;
        float gap = 7 * t;
        float face = 22 * K;
        string symbol = state.OutputSymbol(d);
        SpriteVisual icon = paint.Glyph(symbol, OutputGlyph(symbol, 9 * t), ink, face);
        icon.Offset = new Vector3((left - face) / 2, y + (rowH - face) / 2, 0);
        list.Children.InsertAtTop(icon);

        float nameW = listW - left - gap;
        if (chosen)
        {
            SpriteVisual tick = paint.Glyph("checkmark.bold", 8 * t * 1.15f, ink);
            tick.Offset = new Vector3(listW - tick.Size.X, y + (rowH - tick.Size.Y) / 2, 0);
            list.Children.InsertAtTop(tick);
            // The name is shortened by the tick and a gap, so it never runs under the checkmark.
            nameW -= tick.Size.X + gap;
        }
        SpriteVisual name = paint.Text(d.Name, 10 * t, chosen ? Weight.Semibold : Weight.Regular, ink, nameW);
        name.Offset = new Vector3(left + gap, y + (rowH - name.Size.Y) / 2, 0);
        list.Children.InsertAtTop(name);
        rows.Add(new PickerRow(d.Id, false, 0, 0));
    }

    /// <summary>One app row: icon, name, and its volume line at the trailing
    /// edge, with no knob. <paramref name="list"/> and <paramref name="listW"/>
    /// as in <see cref="DeviceRow"/>.</summary>
    private void AppRow(ContainerVisual list, AppAudio a, float y, float listW)
    {
        float t = 1.1f * K;
        float left = 9 * t + 5.5f * t;
        float gap = 7 * t;
        float face = 12 * K;
        float w = AppSliderW * K;
        Color ink = Painter.White(.75);
        // The app's own mark when the file yields one — the glyph is the fallback.
        SpriteVisual icon;
        if (AppIcon(a.IconPath) is { } art)
        {
            icon = c.CreateSpriteVisual();
            icon.Size = new Vector2(face, face);
            icon.Brush = paint.Cover(art, new Vector2(face, face), Color.FromArgb(0, 0, 0, 0));
            icon.Offset = new Vector3((left - face) / 2, y + (rowH - face) / 2, 0);
        }
        else
        {
            // The fallback glyph fills the whole lead column, which is why it is offset from 0
            // rather than centred like the picture.
            icon = paint.Glyph("macwindow", 9 * t, ink, left);
            icon.Offset = new Vector3(0, y + (rowH - left) / 2, 0);
        }
        list.Children.InsertAtTop(icon);

        SpriteVisual name = paint.Text(a.Name, 10 * t, Weight.Regular, ink, listW - left - 2 * gap - w);
        name.Offset = new Vector3(left + gap, y + (rowH - name.Size.Y) / 2, 0);
        list.Children.InsertAtTop(name);

        float sliderX = listW - w;
        float sliderY = y + rowH / 2 - appThick / 2;
        SpriteVisual back = paint.Capsule(new Vector2(w, appThick), Painter.White(0.25));
        back.Offset = new Vector3(sliderX, sliderY, 0);
        list.Children.InsertAtTop(back);
        SpriteVisual fill = LiveCapsule(Painter.White(1), appThick);
        fill.Offset = new Vector3(sliderX, sliderY, 0);
        list.Children.InsertAtTop(fill);
        // The fill is stored by app key, so later volume changes can update it without a rebuild.
        appFills[a.Key] = (fill, w);
        SetAppLine((fill, w), a.Volume, a.Muted);
        rows.Add(new PickerRow(a.Key, true, sliderX, w));
    }

    /// <summary>Icons by path, extracted once per file — null remembered like
    /// any other miss.</summary>
    private Artwork AppIcon(string path)
    {
        if (path == null)
        {
            return null;
        }
        if (appIcons.TryGetValue(path, out Artwork a))
        {
            return a;
        }
        Artwork out_ = null;
        try
        {
            AppIcons.Icon i = AppIcons.FromFile(path, 32);
            if (i != null)
            {
                out_ = new Artwork { Key = "icon:" + path, Width = i.Size, Height = i.Size, Pixels = i.Pixels };
            }
        }
        catch (System.Exception x)
        {
            // An icon is a nicety; its absence leaves the glyph drawn in its place.
            Log.Info("island: no icon from " + path + ": " + x.Message);
        }
        // Misses are cached as null as well, so a file that yields no icon is not read again.
        return appIcons[path] = out_;
    }
}
