/*
 * Turns a lyrics scene into the list of Draw records for one frame, and also prepares glyphs ahead
 * of need, renders a scene off screen into bytes, and releases the engine's Direct3D, Direct2D and
 * DirectWrite objects. Layout is the single entry: it hands most styles to their own layout and
 * draws the rest as several time-shifted samples. Prepare drives Layout at future moments. It sets
 * makeLeft, makeBy and makeFloor around each call and restores them in its finally block, so the
 * layouts can tell a preparing pass (makeLeft not int.MaxValue) from a normal one. The Breath
 * layout keeps per-song word widths and recent line plans between frames; the Chrome layout is
 * stateless and driven by three springs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using Needle.Lyrics;
using Vortice.Direct3D11;

namespace Needle.Rendering.Lyrics;

public sealed partial class LyricsEngine : IDisposable
{
    /// <summary>
    /// Order matters: a scene that is not synced shows a message, then any style with its own
    /// layout wins, then Stars, Terminal and Lines, and only what is left reaches the sampled Draws
    /// path below.
    /// </summary>
    private List<Draw> Layout(LyricsScene scene, float w, float h, int samples)
    {
        if (scene.Status != LyricsStatus.Synced) return Message(scene, w, h);
        var styled = StyleLayout(scene, w, h, samples);
        if (styled != null) return styled;
        if (scene.Style == LyricsStyle.Stars) return Constellation(scene, w, h);
        if (scene.Style == LyricsStyle.Terminal) return Terminal(scene, w, h);
        if (scene.Style == LyricsStyle.Lines) return Lines(scene, w, h);
        var list = new List<Draw>();
        // keep is chosen so that (1 - keep) raised to the number of samples is 0.05: with 4
        // samples, 0.05^(1/4) ≈ 0.473, so keep ≈ 0.527. A single sample gets keep = 1.
        float keep = samples == 1 ? 1f : 1f - MathF.Pow(0.05f, 1f / samples);
        // The samples reach back from the current position over spread seconds: with 4 samples and
        // spread 0.03 they sit at offsets 0, 0.0075, 0.015 and 0.0225.
        double spread = scene.Style == LyricsStyle.Wall ? 0.05 : 0.03;
        for (int i = 0; i < samples; i++)
            list.AddRange(Draws(scene, w, h, scene.Position - i / (double)samples * spread, keep));
        return list;
    }

    /// <summary>
    /// The layout of a style that lays itself out; null for the styles Layout draws itself (Stars,
    /// Terminal, Lines) and for the moving words (BigWords, Lens), which go through Draws.
    /// </summary>
    private List<Draw>? StyleLayout(LyricsScene scene, float w, float h, int samples) => scene.Style switch
    {
        LyricsStyle.Breath => LayoutBreath(scene, w, h, samples),
        LyricsStyle.Chrome => LayoutChrome(scene, w, h, samples),
        LyricsStyle.Collage => LayoutCollage(scene, w, h, samples),
        LyricsStyle.FlyThrough => LayoutFlyThrough(scene, w, h, samples),
        LyricsStyle.Globe => LayoutGlobe(scene, w, h, samples),
        LyricsStyle.Glass => LayoutGlass(scene, w, h, samples),
        LyricsStyle.Glow => LayoutGlow(scene, w, h, samples),
        LyricsStyle.Hologram => LayoutHologram(scene, w, h, samples),
        LyricsStyle.Metro => LayoutMetro(scene, w, h, samples),
        LyricsStyle.Particles => LayoutParticles(scene, w, h, samples),
        LyricsStyle.Poster => LayoutPoster(scene, w, h, samples),
        LyricsStyle.Reveal => LayoutReveal(scene, w, h, samples),
        LyricsStyle.Shatter => LayoutShatter(scene, w, h, samples),
        LyricsStyle.Slot => LayoutSlot(scene, w, h, samples),
        LyricsStyle.Spiral => LayoutSpiral(scene, w, h, samples),
        LyricsStyle.Split => LayoutSplit(scene, w, h, samples),
        LyricsStyle.Tunnel => LayoutTunnel(scene, w, h, samples),
        LyricsStyle.Wall => LayoutWall(scene, w, h, samples),
        LyricsStyle.Waveform => LayoutWaveform(scene, w, h, samples),
        LyricsStyle.Zoom => LayoutZoom(scene, w, h, samples),
        _ => null,
    };

    /// <summary>
    /// Whether the style's words are still on the move after the live word has landed, so the
    /// stage keeps the words' frame rate.
    /// </summary>
    internal bool StillMoving(LyricsScene scene, WordClock clock, int width, int height) => scene.Style switch
    {
        LyricsStyle.Lines => LinesMoving(scene),
        // The train runs, and the camera glides, from the next word's departure (MetroDepart) until it is sung; a new line's route draws in over the 0.6 s before.
        LyricsStyle.Metro => clock.Index + 1 < scene.Words.Count && MetroPlanFor(scene.Words, width, height, scene.Centre) is var plan
            && clock.Position >= MetroDepart(plan, clock.Index + 1) - (plan.Routes[plan.LineOf[clock.Index + 1]].First == clock.Index + 1 ? 0.6 : 0),
        LyricsStyle.Globe => GlobeMoving(clock),
        LyricsStyle.Tunnel => TunnelMoving(clock),
        LyricsStyle.Wall => WallMoving(clock),
        LyricsStyle.Waveform => WaveformMoving(clock),
        LyricsStyle.Zoom => ZoomMoving(clock),
        _ => false,
    };

    /// <summary>The styles that glide slowly between words: a one-refresh step of theirs may be held.</summary>
    internal static bool MovesSlowly(LyricsStyle style) => style is LyricsStyle.Lines or LyricsStyle.Wall or LyricsStyle.Globe;

    // Lays out the moments around the next words so their glyphs are made before they are needed, until the deadline.
    public bool Prepare(LyricsScene scene, WordClock clock, int width, int height, long until, bool force, bool dearestFirst = false)
    {
        // HeldWord is cleared on every call and set again only when preparation is held back. The
        // method returns true only in that case; every other exit returns false.
        HeldWord = -1;
        if (scene.Status != LyricsStatus.Synced || scene.Words.Count == 0) return false;
        // Any change to the words list, the live word, style, backdrop, pictures or size restarts
        // stepping from the first step. An unforced restart visits each word's moments from the
        // last one to the first.
        var key = new PrepareKey(scene.Words, clock.Index, scene.Style, scene.Backdrop, scene.Pictures, width, height);
        if (key != prepareFor)
        {
            prepareFor = key;
            prepareStep = 0;
            prepareHeld = false;
            latestFirst = !force;
        }
        // When the last call was held and too little time is left before the deadline (less than
        // heldLeast ticks), the held word is reported again without laying anything out.
        if (prepareHeld && !force && Stopwatch.GetTimestamp() + heldLeast > until)
        {
            HeldWord = clock.Index + 1 + prepareStep / Moments.Length;
            return true;
        }
        // A floor is set only when dearestFirst is asked for after a held call; the retry at the
        // floor check below clears it and lays the same moment out once more.
        makeFloor = dearestFirst && prepareHeld ? HeldDearest * 3L / 4L : 0L;
        prepareHeld = false;
        bool first = true;
        bool made = false;
        try
        {
            // Steps cover the three words after the live one, each at every entry of Moments. For
            // example, with 4 moments, step 6 is word clock.Index + 2 at moment 2, or at moment 4
            // - 1 - 2 = 1 when latestFirst.
            while (prepareStep < 3 * Moments.Length)
            {
                int word = clock.Index + 1 + prepareStep / Moments.Length;
                if (word < 0 || word >= scene.Words.Count) break;
                int moment = prepareStep % Moments.Length;
                // A copy of the scene with its position moved to the chosen word's start plus the
                // moment's offset; the caller's scene is untouched.
                var at = scene with { Position = scene.Words[word].Start + Moments[latestFirst ? Moments.Length - 1 - moment : moment] };
                for (int tries = 0; ; tries++)
                {
                    // The first layout of each call runs even past the deadline, so every call
                    // makes some progress; later layouts stop once the deadline is reached.
                    if (!first && Stopwatch.GetTimestamp() >= until) return false;
                    first = false;
                    makeLeft = 1;
                    makeHeld = false;
                    // A forced call lays out without a deadline until something has been made;
                    // after that it is bound by until like any other.
                    makeBy = force && !made ? long.MaxValue : until;
                    glyphPass++;
                    Layout(at, width, height, 1);
                    // When trimming fails, the step jumps past the end, so later calls with the
                    // same key lay nothing out until the key changes.
                    if (!TrimGlyphs(renderPass))
                    {
                        prepareStep = int.MaxValue;
                        return false;
                    }
                    if (makeLeft == 0)
                    {
                        made = true;
                        makeFloor = 0L;
                    }
                    else
                    {
                        // A held make records the word and returns without advancing prepareStep,
                        // so the next call resumes at this same moment.
                        if (makeHeld)
                        {
                            HeldWord = word;
                            return prepareHeld = true;
                        }
                        if (makeFloor > 0L)
                        {
                            makeFloor = 0L;
                            continue;
                        }
                    }
                    // The same moment is laid out again while each pass brings makeLeft to zero,
                    // up to 65 passes; the step advances once a pass leaves makeLeft non-zero.
                    if (makeLeft != 0 || tries >= 64) break;
                }
                prepareStep++;
            }
            // Every step is done; the step stays past the end so repeat calls with the same key
            // skip the loop at once.
            prepareStep = int.MaxValue;
            return false;
        }
        finally
        {
            // Restores the idle values so layouts outside Prepare see makeLeft as int.MaxValue,
            // which is how LayoutBreath tells a preparing pass from a drawn frame.
            makeLeft = int.MaxValue;
            makeBy = long.MaxValue;
            makeFloor = 0L;
        }
    }

    // Renders the scene off screen and reads the pixels back.
    public byte[] Picture(LyricsScene scene, LyricsViewState state, int width, int height)
    {
        // A BGRA render target of one mip level and one array slice with no multisampling,
        // matching the four-bytes-per-pixel array returned.
        using var texture = device.CreateTexture2D(new Texture2DDescription(Vortice.DXGI.Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1, BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None, 1, 0, ResourceOptionFlags.None));
        using var view = device.CreateRenderTargetView(texture);
        Render(scene, state, view, width, height, 1f);
        // The render target cannot be read by the CPU, so its contents are copied into a staging
        // texture with read access and mapped from there.
        using var mirror = device.CreateTexture2D(new Texture2DDescription(Vortice.DXGI.Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read, 1, 0, ResourceOptionFlags.None));
        context.CopyResource(mirror, texture);
        var read = context.Map(mirror, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        // The returned array is tightly packed at width × 4 bytes per row, while the mapped rows
        // are RowPitch bytes apart, which Direct3D may pad beyond width × 4; hence the copy row by
        // row.
        var pixels = new byte[width * height * 4];
        for (int row = 0; row < height; row++)
            System.Runtime.InteropServices.Marshal.Copy(read.DataPointer + (nint)(row * (long)read.RowPitch), pixels, row * width * 4, width * 4);
        // The pixels were copied out, so the mapping can be released before returning.
        context.Unmap(mirror, 0);
        return pixels;
    }

    /// <summary>
    /// Releases the cached glyphs and covers first, then buffers, states and shaders, then the text
    /// and 2D objects, and the context and device last.
    /// </summary>
    public void Dispose()
    {
        foreach (var glyph in glyphs.Values) glyph.Dispose();
        glyphs.Clear();
        foreach (var cover in covers) cover.Dispose();
        covers.Clear();
        lineGlyph.Dispose();
        blank.Dispose();
        blankTexture.Dispose();
        wordBuffer.Dispose();
        backBuffer.Dispose();
        frontBuffer.Dispose();
        sampler.Dispose();
        raster.Dispose();
        backBlend.Dispose();
        wordBlend.Dispose();
        frontBlend.Dispose();
        fullscreen.Dispose();
        wordV.Dispose();
        backF.Dispose();
        // Entries of the word and front shader arrays may be null and are skipped.
        foreach (var shader in wordF) shader?.Dispose();
        foreach (var shader in frontF) shader?.Dispose();
        // The font collection is disposed only when the engine owns it.
        if (ownFonts) fonts.Dispose();
        dwrite.Dispose();
        dc.Dispose();
        d2d.Dispose();
        d2dFactory.Dispose();
        // Unbinds everything from the context before the context and device themselves are
        // released.
        context.ClearState();
        context.Dispose();
        device.Dispose();
    }

    /// <summary>
    /// Shows up to three lines: the live line at the centre, the previous line above it and the
    /// next line below. The live line rises from beside the next-line place to the centre over half
    /// a second after its first word starts, growing from 0.44 to full scale. Each word's weight
    /// swells while it is sung and relaxes after.
    /// </summary>
    private List<Draw> LayoutBreath(LyricsScene scene, float w, float h, int samples)
    {
        var output = new List<Draw>();
        var words = scene.Words;
        if (words.Count == 0) return output;
        // The cached widths and plans carry over when the words list is the same object, or has
        // the same length with matching first and last start, end and text; otherwise both caches
        // are reset for the new song.
        bool same = breathSong != null && breathEm.Length == words.Count
            && (ReferenceEquals(words, breathSong)
                || words[0].Start == breathSong[0].Start && words[^1].End == breathSong[^1].End
                   && words[0].Text == breathSong[0].Text && words[^1].Text == breathSong[^1].Text);
        if (!same) { breathEm = new float[words.Count][]; breathPlans.Clear(); }
        // Set after the check so BreathEm and BreathPlanOf read the words of this scene.
        breathSong = words;
        var clock = new WordClock(words, scene.Position);
        bool onWhite = scene.Backdrop == LyricsBackdrop.White;
        float shadow = WordShadow(scene.Backdrop);
        var nowInk = Rgb(scene.Inks.Now);
        var pastInk = Rgb(scene.Inks.Past);
        var nextInk = Rgb(scene.Inks.Next);
        float centre = h * (float)scene.Centre;
        // The darkness of words not yet in focus: 0.4 on a cover backdrop, 0.30 otherwise.
        // BreathLine moves from it toward full ink as focus reaches 1.
        float waiting = scene.Backdrop is LyricsBackdrop.Cover ? 0.4f : 0.30f;
        int shown = clock.Index;
        BreathPlan plan = null, before = null, after = null;
        if (shown >= 0)
        {
            var (first, end) = clock.LineOf(shown);
            plan = BreathPlanOf(first, end, w, h);
            // end is exclusive, so LineOf(end) finds the line after this one, and LineOf(first -
            // 1) the line before.
            if (first > 0) { var (f2, e2) = clock.LineOf(first - 1); before = BreathPlanOf(f2, e2, w, h); }
            if (end < words.Count) { var (f3, e3) = clock.LineOf(end); after = BreathPlanOf(f3, e3, w, h); }
        }
        else
        {
            // Before the first word, the first line is the one coming up.
            var (f, e) = clock.LineOf(0);
            after = BreathPlanOf(f, e, w, h);
        }
        // rise eases from 0 to 1 over the 0.5 s after the line's first word starts. At 0.25 s, x =
        // 0.5 gives 1 - 0.5³ = 0.875. With no live line it stays at 1.
        float rise = plan == null ? 1f : BreathEaseOut(MathF.Min((float)(scene.Position - words[plan.Start].Start) / 0.5f, 1f));
        float showMain = shown < 0 ? 0f : (float)Math.Max(clock.Shown(shown), plan != null && shown + 1 < plan.End ? clock.Shown(shown + 1) : 0);
        // plateAt is where the live line starts: below the centre by half the previous line's
        // height, half a size of gap and half its own height at 0.44 scale.
        float plateAt = centre
            + (before != null ? before.Tall * before.Size / 2f : 0f)
            + (plan != null ? plan.Size : 0f) * 0.5f + (plan != null ? plan.Tall * plan.Size * 0.44f / 2f : 0f);
        // At rise 0 the line stands at plateAt and 0.44 scale; at rise 1 it is at the centre and
        // full scale. At rise 0.5 the scale is 0.72.
        float holdAt = plan == null ? centre : centre + (plateAt - centre) * (1f - rise);
        float holdScale = plan == null ? 1f : 0.44f + 0.56f * rise; // the height it stands at while it holds, and rises from

        (int, int) mainIndex = default, beforeIndex = default, afterIndex = default;
        float fade = 0f;
        // For each line the words are counted first; when StyleBudgetTake(64) allows, the whole
        // range is drawn, otherwise only the range that BreathWindow or BreathFit returns.
        StyleBudgetStart();
        if (plan != null && showMain > 0.002f)
        {
            BreathCount(scene, plan, rise);
            mainIndex = StyleBudgetTake(64) ? (plan.Start, plan.End) : BreathWindow(scene, plan, rise, shown);
        }
        bool leaving = false;
        if (before != null && plan != null && rise < 1f)
        {
            // When more than 1.8 s separate the previous line's last word from this line, the
            // previous line is not shown leaving.
            bool gap = words[plan.Start].Start - words[before.End - 1].End > 1.8;
            // fade reaches 1 at rise 0.8, so the previous line is gone before the live line has
            // fully risen.
            fade = BreathSmooth(0f, 0.8f, rise);
            leaving = !gap && fade < 1f;
        }
        float showNext = after != null ? (float)clock.Shown(after.Start) * (plan != null ? rise : 1f) : 0f;
        bool coming = showNext > 0.002f;
        int split = after != null ? after.Start : 0;
        // While one line leaves and the next comes, the next line's first ceil(fade × count) words
        // are counted before the leaving line and the rest after. With fade 0.5 and 5 words, reach
        // is after.Start + 3.
        if (coming && leaving)
        {
            int reach = after.Start + (int)MathF.Ceiling(fade * (after.End - after.Start));
            for (int i = after.Start; i < reach; i++) BreathCountWord(scene, after, 0f, i);
            split = StyleBudgetTake(64) ? reach : BreathFit(scene, after, 0f, after.Start, reach, false).Item2;
        }
        if (leaving)
        {
            BreathCount(scene, before, 1f);
            beforeIndex = StyleBudgetTake(64) ? (before.Start, before.End) : BreathFit(scene, before, 1f, before.Start, before.End, true);
        }
        if (coming)
        {
            for (int i = split; i < after.End; i++) BreathCountWord(scene, after, 0f, i);
            afterIndex = (after.Start, StyleBudgetTake(64) ? after.End : BreathFit(scene, after, 0f, split, after.End, false).Item2);
        }
        // The previous and next lines go into the output before the live line, which is added
        // last.
        if (beforeIndex.Item2 > beforeIndex.Item1)
        {
            // The leaving line shrinks from full size to 0.78 as rise grows, and sits above the
            // live line's current height.
            float shrink = 1f - 0.22f * rise;
            float beforeAt = holdAt - plan.Tall * plan.Size * holdScale / 2f - plan.Size * 0.5f - before.Tall * before.Size * shrink / 2f;
            BreathLine(output, scene, before, beforeAt, shrink, 1f, 1f - fade, waiting, nowInk, pastInk, nextInk, onWhite, shadow, beforeIndex.Item1, beforeIndex.Item2);
        }
        if (afterIndex.Item2 > afterIndex.Item1)
        {
            float mainTall = plan != null ? plan.Tall * plan.Size * holdScale : 0f;
            // The next line sits below the live line at 0.44 scale; at rise 0 it is pushed down a
            // further 0.6 of its size, closing up as the live line rises.
            float afterAt = holdAt + mainTall / 2f + (plan != null ? plan.Size : after.Size) * 0.5f + after.Tall * after.Size * 0.44f / 2f
                + (plan != null ? (1f - rise) * after.Size * 0.6f : 0f);
            BreathLine(output, scene, after, afterAt, 0.44f, 0f, showNext, waiting, nowInk, pastInk, nextInk, onWhite, shadow, afterIndex.Item1, afterIndex.Item2);
        }
        if (mainIndex.Item2 > mainIndex.Item1)
            BreathLine(output, scene, plan, holdAt, holdScale, rise, showMain, waiting, nowInk, pastInk, nextInk, onWhite, shadow, mainIndex.Item1, mainIndex.Item2);

        // Only while Prepare is running and a word is live: for the live and next word, glyphs are
        // made for every face from the rest weight, rounded down, up to the peak weight, rounded
        // up, within StyleGlyphBudget.
        if (makeLeft != int.MaxValue && shown >= 0)
        {
            for (int i = shown; i <= Math.Min(shown + 1, words.Count - 1); i++)
            {
                // plan is never null here because a word is live; a next word past the live line
                // belongs to the following line.
                var owner = i < plan.End ? plan : after;
                if (owner == null) continue;
                for (int top = BreathFaceIndex(BreathPeak(words[i]), true), face = BreathFaceIndex(BreathRest, false); face <= top; face++)
                {
                    StyleBudgetCount(words[i].Text, (Face)(5 + face), owner.Size);
                    if (StyleBudgetTake(StyleGlyphBudget)) TextGlyph(words[i].Text, (Face)(5 + face), owner.Size);
                }
            }
        }

        return output;
    }

    private void BreathCount(LyricsScene scene, BreathPlan plan, float focus)
    {
        for (int i = plan.Start; i < plan.End; i++) BreathCountWord(scene, plan, focus, i);
    }

    /// <summary>
    /// Mirrors the faces BreathWord will ask for: the weight ramps from rest to the word's own
    /// weight as focus goes from 0 to 0.3. The face above is counted only when the blend is at
    /// least 0.002.
    /// </summary>
    private void BreathCountWord(LyricsScene scene, BreathPlan plan, float focus, int i)
    {
        var word = scene.Words[i];
        float slowly = MathF.Min(focus / 0.3f, 1f);
        var (step, blend) = BreathPair(BreathRest + (BreathOf(word, scene.Position).weight - BreathRest) * slowly);
        StyleBudgetCount(word.Text, (Face)(5 + step), plan.Size);
        if (blend >= 0.002f) StyleBudgetCount(word.Text, (Face)(5 + step + 1), plan.Size);
    }

    private (int, int) BreathWindow(LyricsScene scene, BreathPlan plan, float focus, int at) =>
        StyleBudgetWindow(plan.Start, plan.End, at, j => BreathCountWord(scene, plan, focus, j));

    private (int, int) BreathFit(LyricsScene scene, BreathPlan plan, float focus, int first, int end, bool before) =>
        StyleBudgetFit(first, end, before, j => BreathCountWord(scene, plan, focus, j));

    // The faces under a breathing weight: two together, each standing for the nearest of the ladder below it, their inks shared between them and blended on screen.
    private static (int, float) BreathPair(float weight)
    {
        // Weight is clamped to 100–900, and step is the face below it. For example, 450 gives step
        // 3 and blend 0.5. A weight of 900 gives step 7 with blend 1, which rounds to step 8 and
        // blend 0, so the upper face never goes past 8.
        float x = Math.Clamp(weight, 100f, 900f);
        int step = Math.Min((int)((x - 100f) / 100f), 7);
        float blend = (x - 100f - step * 100) / 100f;
        if (blend >= 0.998f) { step++; blend = 0f; }
        return (step, blend);
    }

    // A line laid out in its rows, each row centred and squeezed to fit the screen's width.
    private void BreathLine(
        List<Draw> output, LyricsScene scene, BreathPlan plan, float y, float scale, float focus, float shown,
        float waiting, Vector3 now, Vector3 past, Vector3 next, bool onWhite, float shadow, int from = 0, int to = int.MaxValue)
    {
        var words = scene.Words;
        // Rows step at 1.16 sizes, matching the Tall = rows × 1.16 a plan is sized by, and each
        // row may use 88% of the screen's width.
        float area = plan.Size * scale;
        float width = plan.ScreenW * 0.88f;
        float step = plan.Size * 1.16f * scale;
        float together = MathF.Min(focus / 0.3f, 1f);
        int count = plan.End - plan.Start;
        // Lines of up to 32 words keep their per-word values on the stack; longer ones use the
        // heap.
        Span<float> emWord = count <= 32 ? stackalloc float[count] : new float[count];
        Span<float> snap = count <= 32 ? stackalloc float[count] : new float[count];
        Span<float> blue = count <= 32 ? stackalloc float[count] : new float[count];
        Span<float> wake = count <= 32 ? stackalloc float[count] : new float[count];
        Span<float> glow = count <= 32 ? stackalloc float[count] : new float[count];
        Span<float> inFade = count <= 32 ? stackalloc float[count] : new float[count];
        for (int i = 0; i < count; i++)
        {
            var (weight, grow, glowOut, appear, heavy, blur) = BreathOf(words[plan.Start + i], scene.Position);
            snap[i] = BreathRest + (weight - BreathRest) * together;
            blue[i] = glowOut * together;
            wake[i] = appear * focus;
            glow[i] = heavy;
            inFade[i] = blur;
            // A word's width is interpolated between its two faces at the focused weight, widened
            // by its growth as focus arrives, and scaled to the line's size.
            emWord[i] = BreathEmAt(plan.Start + i, snap[i]) * (1f + (grow - 1f) * together) * area;
        }

        for (int row = 0; row < plan.Rows; row++)
        {
            float total = 0f;
            int countInRow = 0;
            for (int i = 0; i < count; i++)
                if (plan.RowOf[i] == row) { total += emWord[i]; countInRow++; }
            if (countInRow == 0) continue;
            total += (countInRow - 1) * BreathGap * area;
            // A row wider than the room is squeezed. For example, a room of 880 at scale 0.5 is
            // 440, so a row of 550 gets fit 0.8, and rows that fit keep 1.
            float fit = MathF.Min(1f, width * scale / MathF.Max(total, 1f));
            float pen = plan.ScreenW * 0.5f - total * fit * 0.5f;
            // Rows are centred on y: with 3 rows the offsets are -1, 0 and +1 row steps.
            float rowY = y + (row - (plan.Rows - 1) * 0.5f) * step;
            for (int i = 0; i < count; i++)
            {
                if (plan.RowOf[i] != row) continue;
                float thick = blue[i];
                float held = wake[i];
                // The ink moves from the next colour to the past colour as the word appears, then
                // toward the now colour as it glows.
                var fill = Mix(Mix(next, past, held), now, thick);
                float fill2 = 0.4f + 0.34f * held;
                float darkness = waiting + (fill2 + (1f - fill2) * thick - waiting) * focus;
                float mass = onWhite ? 0f : thick * (0.08f + 0.22f * glow[i]);
                float bed = MathF.Min(shadow * (1.45f - 0.45f * thick), 0.9f);
                float areai = emWord[i] * fit;
                var mood = new Vector4(thick, glow[i], inFade[i], 0.27f * glow[i] * thick * focus);
                // Words outside from–to are not drawn, but the pen still advances past them, so
                // the drawn words keep their places in the row.
                if (plan.Start + i >= from && plan.Start + i < to)
                    BreathWord(output, plan.Start + i, words[plan.Start + i].Text, new Vector2(pen + areai * 0.5f, rowY), plan.Size,
                        area, snap[i], areai, fill, darkness * shown, mass, mood, bed);
                pen += areai + BreathGap * area * fit;
            }
        }
    }

    // One word at its standing, the weight it has arrived at rounded onto a face for crispness (at most two when between two).
    private void BreathWord(
        List<Draw> output, int index, string text, Vector2 at, float glyphSize, float size, float weight, float width,
        Vector3 ink, float alpha, float glow, Vector4 fx, float shadow)
    {
        // Each layer is stretched sideways so the glyph of its face spans the word's laid-out
        // width, whichever of the two faces it is.
        void Layer(int face, float a, float around)
        {
            if (a <= 0.002f || TextGlyph(text, (Face)(5 + face), glyphSize) is not Glyph g) return;
            float natural = BreathEm(index, face) * size;
            float stand = width / MathF.Max(natural, 0.01f);
            output.Add(new Draw
            {
                Glyph = g, Center = at, Size = size, Ink = ink, BarInk = ink, BarText = ink,
                Alpha = a, Shadow = shadow * around, Glow = glow * around,
                Stretch = g.Half * size * new Vector2(stand, 1f), Effect = 5f, Fx = fx,
            });
        }

        // Written as a negation so that NaN alpha or width also skips the word.
        if (!(alpha > 0.002f) || !(width > 0.5f)) return;
        var (step, blend) = BreathPair(weight);
        float top = alpha * blend;
        // With the upper face at alpha × blend drawn over the lower, the lower face's alpha is
        // chosen so that 1 - (1 - below)(1 - top) equals alpha. For example, alpha 0.8 and blend
        // 0.5 give top 0.4 and below ≈ 0.667.
        float belowAlpha = blend < 0.002f ? alpha : alpha * (1f - blend) / (1f - top);
        Layer(step, belowAlpha, 1f - blend);
        if (blend >= 0.002f) Layer(step + 1, top, 1f);
    }

    // How a word stands: its weight and width, how much of it has lit up, how heavy it is going to turn out, and how far through it the song is.
    private static (float weight, float grow, float glow, float appear, float heavy, float blur) BreathOf(
        LyricWord word, double position)
    {
        // A cubic ease-out, the same curve as BreathEaseOut.
        static float Rise(float x) => 1f - (1f - x) * (1f - x) * (1f - x);
        // Word lengths are floored at 0.02 s, so the divisions by seconds below cannot be by zero.
        float seconds = (float)Math.Max(word.End - word.Start, 0.02);
        float punctuation = (float)(position - word.Start);
        float heavy = BreathHeavy(seconds);
        // Before the word starts, or when the position is NaN, it rests at the rest weight with no
        // growth or glow.
        if (!(punctuation > 0f)) return (BreathRest, 1f, 0f, 0f, heavy, 0f);
        // The time to swell scales with the word's length and is held between 0.06 and 0.16 s; a
        // 0.5 s word takes 0.11 s.
        float radius = Math.Clamp(0.06f + 0.1f * seconds, 0.06f, 0.16f);
        float grow = Rise(MathF.Min(punctuation / radius, 1f));
        float blur = BreathSmooth(0f, 1f, MathF.Min(punctuation, seconds) / seconds);
        float glow = grow;
        // After the word ends, its glow falls from the level reached over 0.3–0.44 s, longer for
        // heavier words.
        if (punctuation > seconds)
        {
            float rest = 0.3f + 0.14f * heavy;
            glow = Rise(MathF.Min(seconds / radius, 1f)) * (1f - BreathSmooth(0f, 1f, MathF.Pow(MathF.Min((punctuation - seconds) / rest, 1f), 0.6f)));
        }
        // The weight reaches 84% of the way to the peak as the glow arrives, and the full peak
        // only as the song passes through the whole word.
        float weight = BreathRest + (BreathPeak(word) - BreathRest) * glow * (0.84f + 0.16f * blur);
        float size = 1f + BreathWide(seconds) * glow * (0.3f + 0.7f * blur);
        return (weight, size, glow, BreathSmooth(0f, 1f, MathF.Min(punctuation / radius, 1f)), heavy, MathF.Min(punctuation / seconds, 1f));
    }

    // How heavy a word turns out, sung long or short.
    private static float BreathHeavy(float seconds) => BreathSmooth(0.14f, 0.95f, seconds);

    // How much wider a word grows, more the longer it was given.
    private static float BreathWide(float seconds) => 0.11f * BreathSmooth(0.4f, 1.3f, seconds);

    // The weight a word peaks at, more the longer it was given.
    private static float BreathPeak(LyricWord word) => 560f + 340f * BreathHeavy((float)Math.Max(word.End - word.Start, 0.02));

    // The face a weight sits on, rounded up or down.
    private static int BreathFaceIndex(float weight, bool up) =>
        Math.Clamp(up ? (int)MathF.Ceiling((Math.Clamp(weight, 100f, 900f) - 100f) / 100f - 0.002f) : (int)MathF.Floor((Math.Clamp(weight, 100f, 900f) - 100f) / 100f + 0.002f), 0, 8);

    // A word's width per unit of size on a face, measured once and kept.
    private float BreathEm(int index, int face)
    {
        var ems = breathEm[index];
        if (ems == null)
        {
            ems = new float[9];
            Array.Fill(ems, float.NaN);
            breathEm[index] = ems;
        }
        // NaN marks a face not yet measured; each width is measured at most once per song, since
        // breathEm is reset when the song changes.
        if (float.IsNaN(ems[face])) ems[face] = UnitWidth(breathSong[index].Text, (Face)(5 + face));
        return ems[face];
    }

    // A word's width at a weight between two faces.
    private float BreathEmAt(int index, float weight)
    {
        float x = Math.Clamp(weight, 100f, 900f);
        // Capping step at 7 keeps step + 1 within the nine measured faces.
        int step = Math.Min((int)((x - 100f) / 100f), 7);
        float blend = (x - 100f - step * 100) / 100f;
        return BreathEm(index, step) + (BreathEm(index, step + 1) - BreathEm(index, step)) * blend;
    }

    // The size and rows a line is laid out at on this screen, kept for the last few lines.
    private BreathPlan BreathPlanOf(int start, int end, float w, float h)
    {
        // Plans are matched on word range and exact screen size; at most six are kept, and the
        // oldest is dropped first.
        foreach (var cached in breathPlans)
            if (cached.Start == start && cached.End == end && cached.ScreenW == w && cached.ScreenH == h) return cached;
        int n = end - start;
        var rest = new float[n];
        var extra = new float[n];
        int restFace = BreathFaceIndex(BreathRest, false);
        for (int i = 0; i < n; i++)
        {
            var word = breathSong[start + i];
            rest[i] = BreathEm(start + i, restFace);
            float seconds = (float)Math.Max(word.End - word.Start, 0.02);
            // The widest a word can get: its peak face rounded up, at its full growth. extra is
            // how far that exceeds its resting width.
            float markFrom = BreathEm(start + i, BreathFaceIndex(BreathPeak(word), true)) * (1f + BreathWide(seconds));
            extra[i] = MathF.Max(markFrom - rest[i], 0f);
        }

        // The line's size is capped at 12% of the height or 11% of the width, whichever is
        // smaller.
        float maxTall = MathF.Min(h * 0.12f, w * 0.11f);
        float wide = w * 0.86f;
        var chosenRow = new int[n];
        float chosenSize = 0f;
        int chosenRows = 1;
        // Tries one to four rows, never more than there are words. A row's cost is its resting
        // widths plus gaps plus the two largest extras in it.
        for (int r = 1; r <= Math.Min(4, Math.Max(n, 1)); r++)
        {
            var (rowOf, worst) = BreathBreak(n, r, (a, b) =>
            {
                float g = (b - a - 1) * BreathGap;
                float e = 0f, second = 0f;
                for (int i = a; i < b; i++)
                {
                    g += rest[i];
                    if (extra[i] > e) { second = e; e = extra[i]; } else if (extra[i] > second) second = extra[i];
                }
                return g + e + second;
            });
            float size = MathF.Min(maxTall, wide / MathF.Max(worst, 0.01f));
            // More rows are taken only when they make the size more than half a unit larger, and
            // the search stops once a size reaches 74% of the cap.
            if (size > chosenSize + 0.5f) { chosenSize = size; chosenRows = r; Array.Copy(rowOf, chosenRow, n); }
            if (size >= maxTall * 0.74f) break;
        }

        var plan = new BreathPlan
        {
            Start = start, End = end, Rows = chosenRows, Size = MathF.Max(chosenSize, 1f),
            RowOf = chosenRow, ScreenW = w, ScreenH = h, Tall = chosenRows * 1.16f,
        };
        breathPlans.Add(plan);
        if (breathPlans.Count > 6) breathPlans.RemoveAt(0);
        return plan;
    }

    // Splits a line's words into rows so the widest row is as narrow as it can be.
    private static (int[] rowOf, float worst) BreathBreak(int n, int rows, Func<int, int, float> rowEm)
    {
        // cost[r, j] holds the narrowest possible widest row when the first j words fill r rows,
        // with every row holding at least one word. cut[r, j] records where the last of those rows
        // begins, for the walk back below.
        rows = Math.Clamp(rows, 1, Math.Max(n, 1));
        var cost = new float[rows + 1, n + 1];
        var cut = new int[rows + 1, n + 1];
        for (int r = 0; r <= rows; r++)
            for (int j = 0; j <= n; j++)
                cost[r, j] = float.PositiveInfinity;
        cost[0, 0] = 0f;
        for (int r = 1; r <= rows; r++)
            for (int j = r; j <= n; j++)
                for (int x = r - 1; x < j; x++)
                {
                    // Placing words x to j - 1 on row r costs the wider of that row and the best
                    // widest row of the first x words on r - 1 rows.
                    float c = MathF.Max(cost[r - 1, x], rowEm(x, j));
                    if (c < cost[r, j]) { cost[r, j] = c; cut[r, j] = x; }
                }
        var rowOf = new int[n];
        int at = n;
        // Walks the cuts back from the last row to label each word with its row.
        for (int r = rows; r >= 1; r--)
        {
            int from = cut[r, at];
            for (int i = from; i < at; i++) rowOf[i] = r - 1;
            at = from;
        }
        return (rowOf, cost[rows, n]);
    }

    // Ease out: quick at first, resting in its place rather than stopping cold.
    private static float BreathEaseOut(float x) => 1f - (1f - x) * (1f - x) * (1f - x);

    private static float BreathSmooth(float a, float b, float x)
    {
        // The smoothstep curve: 0 at or below a, 1 at or above b. For example, BreathSmooth(0,
        // 0.8, 0.4) gives f = 0.5 and a result of 0.5.
        float f = Math.Clamp((x - a) / (b - a), 0f, 1f);
        return f * f * (3f - 2f * f);
    }

    /// <summary>
    /// Chrome draws from the current position only, whatever the sample count.
    /// </summary>
    private List<Draw> LayoutChrome(LyricsScene scene, float w, float h, int samples)
    {
        var output = new List<Draw>();
        if (scene.Words.Count == 0) return output;

        ChromeWords(scene, w, h, scene.Position, output);
        return output;
    }

    /// <summary>
    /// The live word in chrome at the middle, the next one waiting small below it and the last one
    /// rising away small above it. The live word glides up from the next word's place, pops to
    /// full size and sways to rest, each on its own spring.
    /// </summary>
    private void ChromeWords(LyricsScene scene, float w, float h, double t, List<Draw> output)
    {
        var words = scene.Words;
        var clock = new WordClock(words, t);
        // Before the first word, the first word is shown in the next ink with every spring at 0.
        int live = Math.Max(clock.Index, 0);
        bool onWhite = scene.Backdrop == LyricsBackdrop.White;
        float shadow = WordShadow(scene.Backdrop);
        Vector3 now = Rgb(scene.Inks.Now), past = Rgb(scene.Inks.Past), next = Rgb(scene.Inks.Next);
        var middle = new Vector2(w / 2f, h * (float)scene.Centre);
        float room = MathF.Min(h * 0.2f, w * 0.12f);
        // The fraction of the way through the current ChromeCycle period of scene time.
        float studio = (float)(scene.Time / ChromeCycle % 1.0);
        Face face = Weighted((float)ChromeWeight);
        // A word's size is the smaller of the room and the size at which it spans 84% of the
        // width.
        float Fit(int j) => MathF.Min(room, w * 0.84f / MathF.Max(UnitWidth(words[j].Text, face), 0.01f));
        // All three springs are timed from the live word's start, each with its own frequency and
        // damping.
        float since = clock.Index < 0 ? 0f : (float)(t - words[live].Start);
        float glide = clock.Index < 0 ? 0f : ChromeSpring(since, ChromeGlideHz, ChromeGlideDamping);
        float pop = clock.Index < 0 ? 0f : ChromeSpring(since, ChromePopHz, ChromePopDamping);
        float sway = clock.Index < 0 ? 0f : ChromeSpring(since, ChromeSwayHz, ChromeSwayDamping);

        void Word(int j, Vector2 at, float size, Vector3 ink, float alpha, float angle)
        {
            if (j < 0 || j >= words.Count || alpha <= 0.003f || size <= 0.5f) return;
            var glyph = ChromeGlyph(words[j].Text, size);
            if (glyph == null) return;
            output.Add(new Draw
            {
                Glyph = glyph, Center = at, Size = size, Ink = ink, BarInk = ink, BarText = ink,
                Shadow = shadow, Alpha = alpha, Angle = angle, Effect = 2f,
                Fx = new Vector4(1f, studio, 1f, onWhite ? 0f : 1f),
            });
        }

        float big = Fit(live);
        float below = big * 0.9f, above = big * 0.95f;
        // The word before rises away and fades as the live one glides in.
        if (clock.Index > 0 && words[live - 1].Line == words[live].Line)
            Word(live - 1, middle - new Vector2(0f, above * glide), Fit(live - 1) * (1f + (ChromePastScale - 1f) * glide),
                Mix(now, past, glide), 1f - 0.6f * glide, 0f);
        // The live word grows from ChromeNextScale to full size on the pop spring, which, being a
        // damped spring, may overshoot 1 before settling.
        float scale = ChromeNextScale + (1f - ChromeNextScale) * pop;
        // A per-word tilt seeded from its Id and scaled by 0.16, which eases away as the sway
        // spring settles.
        float tilt = (Seeded(words[live].Id, 1) - 0.5f) * 0.16f * (1f - sway);
        // The live word starts at the next word's place below the middle and glides up as its ink
        // turns from next to now.
        Word(live, middle + new Vector2(0f, below * (1f - glide)), big * scale, clock.Index < 0 ? next : Mix(next, now, glide), 1f, tilt);
        // The next word fades in below only as far as 0.6 alpha, following the glide.
        if (live + 1 < words.Count && clock.Index >= 0)
            Word(live + 1, middle + new Vector2(0f, below), Fit(live + 1) * ChromeNextScale, next, 0.6f * glide, 0f);
    }

    /// <summary>A damped spring's step from 0 toward 1, t seconds after it is let go.</summary>
    private static float ChromeSpring(float t, float hz, float damping)
    {
        // The step response of a damped spring, and the square root needs damping below 1 to be
        // real. For t at or before zero it is 0, and it tends to 1 as t grows.
        if (t <= 0f) return 0f;
        float w0 = 2f * MathF.PI * hz, wd = w0 * MathF.Sqrt(1f - damping * damping);
        return 1f - MathF.Exp(-damping * w0 * t) * (MathF.Cos(wd * t) + damping * w0 / wd * MathF.Sin(wd * t));
    }
}
