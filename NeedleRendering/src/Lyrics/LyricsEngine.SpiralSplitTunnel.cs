using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Needle.Lyrics;
using Vortice.DirectWrite;

namespace Needle.Rendering.Lyrics;

/// <summary>GPU lyrics pass: Direct2D lays out each scene, one quad bar draws every glyph.</summary>
public sealed partial class LyricsEngine : IDisposable
{
    /// <summary>
    /// Spiral: the words wind out of the middle along one ribbon of SpiralTurns turns, small while
    /// they come, full size at the live word (at the bottom of the outer turn) and shrinking behind
    /// it until SpiralGone slots on; past them the groove winds on to the ribbon's outer end.
    /// </summary>
    List<Draw> LayoutSpiral(LyricsScene scene, float w, float h, int samples)
    {
        var output = new List<Draw>();
        var words = scene.Words;
        if (words.Count == 0) return output;
        var centre = new Vector2(w / 2f, h * (float)scene.Centre);
        SpiralTable(w, h, centre);
        // The ribbon's turns stand SpiralLineGap live words apart; a word may take SpiralReach of them.
        float heart = MathF.Min(spiralGx, spiralGy) / SpiralLineGap;
        var a = new SpiralArgs { words = words, heart = heart, room = heart * SpiralReach };
        var clock = new WordClock(words, scene.Position);
        float glide = clock.Index < 0 ? 0f : SpiralSmooth(0f, (float)SpiralGlide, (float)clock.SinceStart);
        float scroll = clock.Index - 1 + glide;
        int from = Math.Max(clock.Index - (int)MathF.Ceiling(SpiralGone), 0);
        int to = Math.Min(clock.Index + 1 + (int)SpiralReach, words.Count - 1);
        if (from > to) return output;

        // Each word's middle along the text, the newer words further in: a word's half, the gap, the next one's half.
        var along = new float[to - from + 1];
        for (int k = from; k < to; k++)
        {
            float sa = k - scroll, sb = k + 1 - scroll;
            along[k + 1 - from] = along[k - from] - SpiralHalf(k, sa, ref a) - SpiralStep(k, sa, sb, ref a) - SpiralHalf(k + 1, sb, ref a);
        }
        int at0 = Math.Clamp((int)MathF.Floor(scroll), from, to);
        float live = at0 < to ? along[at0 - from] + (along[at0 + 1 - from] - along[at0 - from]) * (scroll - at0) : along[at0 - from];
        // The live word sits at the bottom of the outermost whole turn, where the text, read inward, stands upright.
        float bottom = (MathF.PI / 2f - SpiralInner) / (2f * MathF.PI);
        float liveS = SpiralLengthAt(MathF.Floor(SpiralTurns - bottom) + bottom);

        Vector3 now = Rgb(scene.Inks.Now), past = Rgb(scene.Inks.Past), next = Rgb(scene.Inks.Next);
        float shadow = WordShadow(scene.Backdrop);
        var placed = new List<(int I, float At, float Size, float Col, float Alpha)>();
        for (int k = from; k <= to; k++)
        {
            float slot = k - scroll, col = liveS + along[k - from] - live;
            float alpha = (slot >= 0f ? Math.Clamp(SpiralReach - slot, 0f, 1f) : Math.Clamp(1f + slot / SpiralGone, 0f, 1f)) * (float)clock.Shown(k);
            if (alpha <= 0.003f || col < 0f || col > spiralLength[^1]) continue;
            float size = SpiralSize(k, slot, ref a);
            placed.Add((k, Math.Clamp(1f - slot, 0f, 1f), size, col, alpha));
            var glyph = TextGlyph(words[k].Text, SpiralFace, size);
            if (glyph == null) continue;
            var (point, tilt) = SpiralPointAt(col);
            var ink = slot >= 0f ? Mix(now, next, MathF.Min(slot, 1f)) : Mix(now, past, MathF.Min(-slot, 1f));
            output.Add(Plain(glyph, point, size, ink, alpha, tilt + MathF.PI, shadow));
        }
        SpiralGroove(output, scene, centre, w, h, placed, words, scroll);
        return output;
    }

    /// <summary>
    /// The ribbon for this screen, sampled SpiralSamples times over its turns: its points, its
    /// direction and its length so far. It reaches 0.47 of the screen at its outer end, each turn
    /// standing as far out from the last as the inner one from the middle.
    /// </summary>
    void SpiralTable(float w, float h, Vector2 centre)
    {
        if (spiralLength != null && spiralFor == (w, h, centre.Y)) return;
        spiralFor = (w, h, centre.Y);
        spiralAx = spiralGx = w * 0.47f / (SpiralTurns + 1f);
        spiralAy = spiralGy = h * 0.47f / (SpiralTurns + 1f);
        spiralLength = new float[SpiralSamples + 1];
        spiralX = new float[SpiralSamples + 1];
        spiralY = new float[SpiralSamples + 1];
        spiralTurn = new float[SpiralSamples + 1];
        for (int i = 0; i <= SpiralSamples; i++)
        {
            float turn = i * SpiralTurns / SpiralSamples, th = SpiralInner + 2f * MathF.PI * turn;
            float qx = spiralAx + spiralGx * turn, qy = spiralAy + spiralGy * turn;
            spiralX[i] = centre.X + qx * MathF.Cos(th);
            spiralY[i] = centre.Y + qy * MathF.Sin(th);
            spiralTurn[i] = MathF.Atan2(spiralGy * MathF.Sin(th) + qy * 2f * MathF.PI * MathF.Cos(th),
                spiralGx * MathF.Cos(th) - qx * 2f * MathF.PI * MathF.Sin(th));
            if (i > 0)
                spiralLength[i] = spiralLength[i - 1] + MathF.Sqrt(
                    (spiralX[i] - spiralX[i - 1]) * (spiralX[i] - spiralX[i - 1]) + (spiralY[i] - spiralY[i - 1]) * (spiralY[i] - spiralY[i - 1]));
        }
    }

    /// The ribbon's length from its inner end to the given turn.
    float SpiralLengthAt(float turn)
    {
        float i = Math.Clamp(turn / SpiralTurns * SpiralSamples, 0f, SpiralSamples);
        int lo = Math.Min((int)i, SpiralSamples - 1);
        return spiralLength[lo] + (spiralLength[lo + 1] - spiralLength[lo]) * (i - lo);
    }

    /// The point on the ribbon at arc-length s, and the ribbon's direction there.
    (Vector2 At, float Tilt) SpiralPointAt(float s)
    {
        float i = SpiralTurnsAt(s) / SpiralTurns * SpiralSamples;
        int lo = Math.Min((int)i, SpiralSamples - 1);
        float f = i - lo;
        return (new Vector2(spiralX[lo] + (spiralX[lo + 1] - spiralX[lo]) * f, spiralY[lo] + (spiralY[lo + 1] - spiralY[lo]) * f), spiralTurn[lo]);
    }

    // Spiral page: the older lines winding past again along the ribbon.
    void SpiralGroove(List<Draw> output, LyricsScene scene, Vector2 centre,
        float w, float h, List<(int I, float At, float Size, float Col, float Alpha)> placed,
        IReadOnlyList<LyricWord> words, double flow)
    {
        // Each settled band as its horizontal run, addressed by word index: the spiral's
        // start waits for its right edge.
        float Held(float v)
        {
            float held = 0f;
            foreach (var (i, at, s, col, alpha) in placed)
            {
                if (at < 1f) continue;
                var band = SpiralSetOf(words, i);
                float right = col + band.Width * s / 2f + s * 0.5f;
                // The band's coverage eases from zero at its rim to full at its right edge,
                // weighted by its alpha; bands still entering (at below 1) are left out.
                held = MathF.Max(held, SpiralSmooth(right + s * 1.5f, right, v) * MathF.Min(1f, alpha / 0.25f));
            }
            return held;
        }

        if (placed.Count == 0) return;
        bool onWhite = scene.Backdrop == LyricsBackdrop.White;
        float al = 0;
        // The pass takes the strongest placed alpha, reaching full at 0.6, so one bright line is
        // enough to show the spiral.
        foreach (var (_, _, _, _, a) in placed) al = MathF.Max(al, MathF.Min(1f, a / 0.6f));
        if (al <= 0.01f) return;
        float[] lens = spiralLength!;
        float top = lens[^1];
        float start = 0f;
        float end = top;
        // A read starting mid-run (a backwards seek, the first frame) holds from 0.
        if (Held(0) < 0.5f) end = 0;
        else if (Held(top) >= 0.5f) start = top;
        else for (int n = 0; n < 24; n++)
        {
            float m = (start + end) / 2f;
            if (Held(m) >= 0.5f) start = m; else end = m;
        }
        // The revolutions traversed over the chosen stretch.
        float wind = SpiralTurnsAt((start + end) / 2f);
        double pace = scene.Position * 0.12 + flow * 0.25;
        // Only the fractional part is sent, which keeps the shader's phase in 0..1 at any playback
        // position.
        float fx = (float)(pace - Math.Floor(pace));
        // The same drawn weight at any pixel size.
        float weight = MathF.Max(h * 0.00055f, 0.5f);
        var ink = Mix(Rgb(scene.Inks.Next), Rgb(scene.Inks.Past), 0.5f);
        output.Add(new Draw
        {
            Glyph = lineGlyph,
            Center = centre, Size = 1f,
            // The screen's longest radius, not its whole quad.
            Stretch = new Vector2(MathF.Max(centre.X, w - centre.X), MathF.Max(centre.Y, h - centre.Y)),
            Ink = ink, BarInk = new Vector3(spiralAx, spiralAy, SpiralInner), BarText = new Vector3(spiralGx, spiralGy, 3.4f),
            Alpha = al * (onWhite ? 0.26f : 0.24f), Glow = weight * 2.6f, Stroke = 2.4f, Effect = 12f,
            Fx = new Vector4(2f, wind, fx, weight),
        });
    }

    /// The spiral ribbon's swept angle, in turns, at arc-length s: the table's fixed
    /// 3.4 turns spread over its fixed length.
    float SpiralTurnsAt(float s)
    {
        int max = spiralLength!.Length - 1;
        if (s <= 0)
        {
            return 0f;
        }
        // Past the table's end the angle holds at the full 3.4 turns.
        if (s >= spiralLength![max])
        {
            return 3.4f;
        }

        int lo = 0;
        int hi = max;
        // Bisection for the last table entry at or below s; the fraction between lo and hi
        // interpolates linearly inside that segment.
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (spiralLength[mid] <= s)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        // The floor on the segment length keeps two equal entries from dividing by zero.
        float frac = (s - spiralLength[lo]) / MathF.Max(spiralLength[hi] - spiralLength[lo], 0.0001f);
        return (lo + frac) * 3.4f / 900f;
    }
    /// <summary>One capital's cap height as a fraction of the em, read off the font's
    /// own metrics once and held.</summary>
    float SplitCap()
    {
        // Zero means not measured yet, and the clamp keeps a measured value at 0.6 or more.
        if (splitCap > 0) return splitCap;
        using var one = Layout("H", 100f, Face.W800);
        var lines = new LineMetrics[2];
        one.GetLineMetrics(lines, out _);
        // Bounded: an exotic face whose glyph reports a degenerate ink rectangle
        // would otherwise open a giant cap gap.
        return splitCap = Math.Clamp((lines[0].Baseline + one.OverhangMetrics.Top) / 100f, 0.6f, 0.8f);
    }
    /// <summary>
    /// The bold face's word as it is rasterised: its upper-case text, its width per em
    /// and where its ink splits, measured once per word and held.
    /// </summary>
    (string Text, float Gap, float Ink) SplitBigWord(IReadOnlyList<LyricWord> words, int j)
    {
        // The cache belongs to one word list: a new list instance clears it, and past 256 entries
        // it is dropped rather than grown.
        if (!ReferenceEquals(splitBigFor, words)) { splitBig.Clear(); splitBigFor = words; }
        if (splitBig.TryGetValue(j, out var hit)) return hit;
        if (splitBig.Count > 256) splitBig.Clear();
        string raw = words[j].Text;
        // `text` without the mark LRC keeps stuck to it ("October,").
        string core = raw.TrimEnd(',', '.', ';', ':');
        // A run of pure marks ("...") is not a word for splitting.
        string text = core.Length > 0 && core.Any(char.IsLetterOrDigit) ? core : raw;
        // The ONE spelling: everything below measures, positions and rasterises text.ToUpperInvariant().
        string word = text.ToUpperInvariant();
        using var layout = Layout(word, 100f, Face.W800);
        var lines = new LineMetrics[2];
        layout.GetLineMetrics(lines, out _);
        var size = Measure(layout);
        // The seam sits half a cap height above the baseline, as a fraction of the layout's
        // height, clamped to 0.2..0.8 so the split never lands at a card edge.
        float ink = Math.Clamp((lines[0].Baseline - SplitCap() * 100f / 2f) / MathF.Max(size.Y, 1f),
            0.2f, 0.8f);
        splitBig[j] = (word, size.X / 100f, ink);
        return splitBig[j];
    }
    /// <summary>Which way a word's card flips (0: none, 1 or -1: the side).</summary>
    static int SplitMode(IReadOnlyList<LyricWord> words, int m)
    {
        int n = 0;
        while (m - n > 0 && n < 512 && words[m - n - 1].Line == words[m].Line) n++;
        // A line's even positions, or a singer quicker than the quick step between
        // entries, stay on one plate.
        if (n % 2 == 0 || words[m].Start - words[m - 1].Start < SplitQuick) return 0;
        // Odd positions alternate sides, and the line number shifts the pattern so neighbouring
        // lines start on opposite sides.
        int k = (n - 1) / 2 + words[m].Line;
        return k % 2 == 0 ? 1 : -1;
    }
    /// <summary>Entry pace: faster than 1x when the singer enters quicker than the
    /// quick step (1x for anything slower).</summary>
    static double SplitPace(IReadOnlyList<LyricWord> words, int m) =>
        m > 0 ? Math.Clamp(SplitQuick / Math.Max(words[m].Start - words[m - 1].Start, 0.01), 1.0, SplitFastest) : 1.0;

    /// <summary>
    /// Unqueued settle: a slightly soft overshoot over most of the run, then a short
    /// pull through the rest so the rows come to rest together. u in seconds since the step.
    /// </summary>
    static float SplitEase(double u)
    {
        if (u <= 0) return 0f;
        if (u >= SplitSettle) return 1f;
        // A damped spring with damping ratio 0.8 and a natural rate of 15: the decay rate is 0.8 *
        // 15 = 12 and the ringing frequency is 15 * 0.6 = 9.
        double wz = Math.Sqrt(1 - 0.8 * 0.8), wc = 15 * wz;
        double settle = 1 - Math.Exp(-12 * u) * (Math.Cos(wc * u) + 0.8 / wz * Math.Sin(wc * u));
        // A smoothstep from 0.26 over 0.1 s blends whatever overshoot is left into 1, so every
        // card lands exactly by then.
        double v = Math.Clamp((u - 0.26) / 0.09999999999999998, 0, 1); v = v * v * (3 - 2 * v);
        return (float)(settle + (1 - settle) * v);
    }
    /// Clamps a blend factor to 0..1.
    static float SplitClamp(float x) => x < 0 ? 0 : x > 1 ? 1 : x;
    /// Smoothstep: a linear ramp would give the flip's crossings a visible kink at each one.
    static float SplitSmooth(float a, float b, float x)
    {
        float u = SplitClamp((x - a) / (b - a));
        return u * u * (3f - 2f * u);
    }
    /// A cubic ease-out over 0..1.
    static float SplitOut(float x)
    {
        x = SplitClamp(x);
        float r = 1f - x;
        return 1f - r * r * r;
    }
    /// <summary>The punch's flash weight: full at the kick, gone by the time the card
    /// has settled.</summary>
    static float SplitFlash(double u)
    {
        if (u <= 0 || u >= 0.34) return 0f;
        // A linear rise over the first 30 ms, then a cubic fall over the next 0.31 s.
        if (u < 0.03) return (float)(u / 0.03);
        float k = 1f - (float)((u - 0.03) / 0.31);
        return k * k * k;
    }
    /// <summary>The punch: wide and quick at the kick, gone by the end of the quick step.</summary>
    static float SplitOpen(double u)
    {
        if (u <= 0 || u >= SplitQuick) return 0f;
        // sin squared rises from zero and returns to zero across the quick step, peaking halfway.
        float s = MathF.Sin(MathF.PI * (float)(u / SplitQuick));
        return s * s;
    }

    /// <summary>A stanza on the rail: the type size, the row pitch, and each word's centre across and row.</summary>
    sealed class SplitRows
    {
        public float Size, RowHeight;
        public float[] X = [];
        public int[] Row = [];
    }

    /// <summary>The rail's placement for a stanza, held per line start.</summary>
    SplitRows SplitRowsOf(IReadOnlyList<LyricWord> words, int start, int end, float w, float h)
    {
        // One layout per media load and viewport size: a resize lays the rows out again.
        if (!ReferenceEquals(splitRowsFor.Words, words) || splitRowsFor.W != w || splitRowsFor.H != h)
        {
            splitRows.Clear();
            splitRowsFor = (words, w, h);
        }
        if (splitRows.TryGetValue(start, out var hit)) return hit;
        // Only the latest 8 line starts are kept; any more clears the whole cache.
        if (splitRows.Count >= 8) splitRows.Clear();
        return splitRows[start] = SplitRowsLayout(words, start, end, w, h);
    }
    /// <summary>Shared size and shared base, balanced rows.</summary>
    SplitRows SplitRowsLayout(IReadOnlyList<LyricWord> words, int start, int end, float w, float h)
    {
        int n = end - start;
        float sp = UnitWidth(" ", Face.W500);
        var pw = new float[n];
        var gap = new float[n];
        bool special = false;
        for (int i = 0; i < n; i++)
        {
            string raw = words[start + i].Text;
            pw[i] = UnitWidth(raw, Face.W500);
            // Two adjacent words that PosterClose accepts are joined with no space between them.
            gap[i] = i + 1 < n && PosterClose(raw) && PosterClose(words[start + i + 1].Text) ? 0f : sp;
            special |= PosterRightToLeft(raw);
        }
        bool tall = h > w;
        float cross = tall ? MathF.Min(h * 0.03f, w * 0.055f) : h * 0.034f, along = w * (tall ? 0.86f : 0.74f);
        int count = 1;
        float unit = 0f;
        int[] division = Array.Empty<int>();
        // A fit below eight in ten of the cross size tries one more row.
        for (int r = 1; r <= Math.Min(tall ? 4 : 3, n); r++)
        {
            var (wth, split) = SplitBalance(pw, gap, r);
            float scale = MathF.Min(cross, along / MathF.Max(wth, 0.01f));
            if (scale > unit + 0.5f) { unit = scale; count = r; division = split; }
            // More rows are tried only while the best fit is below 80% of the cross size, and a
            // new row count must beat the old one by more than half a pixel.
            if (unit >= cross * 0.8f) break;
        }
        var xs = new float[n];
        var row = new int[n];
        for (int r = 0; r < count; r++)
        {
            int lo = r == 0 ? 0 : division[r - 1], hi = r == count - 1 ? n : division[r];
            float width = 0;
            for (int i = lo; i < hi; i++) width += pw[i] + (i + 1 < hi ? gap[i] : 0f);
            float pen = -width / 2 * unit;
            for (int i = lo; i < hi; i++)
            {
                float at = pen + pw[i] * unit / 2;
                // Right-to-left text mirrors each row's positions around the centre.
                xs[i] = special ? -at : at; row[i] = r; pen += (pw[i] + gap[i]) * unit;
            }
        }
        return new SplitRows { Size = unit, RowHeight = unit * SlotPitch, X = xs, Row = row };
    }
    /// <summary>
    /// The block's rows, word widths weighted by the rail's own inter-word spaces, as a
    /// minimum-max partition into the given number of rows.
    /// </summary>
    static (float Width, int[] Division) SplitBalance(float[] unit, float[] gap, int rows)
    {
        int n = unit.Length;
        var sum = new float[n + 1];
        // The run's trailing gap is subtracted, so a row's width never includes the space after
        // its last word.
        float Row(int a, int b) => sum[b] - sum[a] - gap[b - 1];
        for (int i = 0; i < n; i++) sum[i + 1] = sum[i] + unit[i] + gap[i];
        var best = new float[rows, n + 1];
        var from = new int[rows, n + 1];
        for (int j = 1; j <= n; j++) best[0, j] = Row(0, j);
        for (int r = 1; r < rows; r++)
        {
            for (int j = r + 1; j <= n; j++)
            {
                // Row r must hold at least one word, so the split point k runs from r.
                best[r, j] = float.MaxValue;
                for (int k = r; k < j; k++)
                {
                    float v = MathF.Max(best[r - 1, k], Row(k, j));
                    if (v < best[r, j]) { best[r, j] = v; from[r, j] = k; }
                }
            }
        }
        var division = new int[rows - 1];
        // Walk the back pointers from the last word to recover each row's starting index.
        for (int r = rows - 1, j = n; r >= 1; r--) { division[r - 1] = from[r, j]; j = from[r, j]; }
        return (best[rows - 1, n], division);
    }
    List<Draw> LayoutSplit(LyricsScene scene, float w, float h, int samples)
    {
        var output = new List<Draw>();
        var rail = new MetroMapScope { output = output };
        var words = scene.Words;
        if (words.Count == 0) return output;
        double pos = scene.Position;
        var clock = new WordClock(words, pos);
        int k = clock.Index;
        float cap = SplitCap();
        bool tall = h > w;
        bool onWhite = scene.Backdrop == LyricsBackdrop.White;
        Vector3 now = Rgb(scene.Inks.Now), past = Rgb(scene.Inks.Past), next = Rgb(scene.Inks.Next);
        Vector3 hotInk = onWhite ? now : Mix(now, Vector3.One, 0.6f);
        float shadow = WordShadow(scene.Backdrop);
        float big = tall ? MathF.Min(h * 0.2f, w * 0.2f) : MathF.Min(h * 0.2f, w * 0.14f);
        float room = w * (tall ? 0.84f : 0.72f);
        float step = big * 0.42f;
        float side = big * 0.2f, mv = big * 0.14f, fe = big * 0.1f;
        float eyelid = MathF.Max(big * 0.03f, 2f);
        float unitLine = MathF.Max(h * 0.0007f, 0.6f);
        float band = cap * big / 2f + mv + fe;
        float rowGap = h * 0.034f;
        float cx = w / 2f, cy = Math.Clamp(h * (float)scene.Centre, band + h * 0.16f, h - band - h * 0.16f);

        // The earliest card still moving.
        int oldest = k + 1;
        // Walk back at most 12 words and stop at the first card that has settled; with
        // none moving, oldest stays at k + 1.
        for (int j = k; j >= 0 && j > k - 12; j--) { if (pos - words[j].Start >= SplitSettle) break; oldest = j; }
        // The card's size glides from the earliest card in motion to the newest.
        int sample = Math.Max(k, 0);
        float h1 = SplitWidth(sample), h2 = SplitHeight(sample);
        float ht = 0, sf = 0;
        for (int j = oldest; j <= k; j++)
        {
            double u0 = (pos - words[j].Start) * SplitPace(words, j);
            float p0 = SplitEase(u0);
            int prev = j > 0 ? j - 1 : j;
            // Each card still in motion takes back the unsettled part of its size change, so the
            // frame eases between the word sizes.
            h1 -= (SplitWidth(j) - SplitWidth(prev)) * (1f - p0);
            h2 -= (SplitHeight(j) - SplitHeight(prev)) * (1f - p0);
            ht = MathF.Max(ht, SplitOpen(u0));
            sf = MathF.Max(sf, SplitFlash(u0));
        }
        // The punch swells the eyelid's height.
        float eh = eyelid * (1 + 1.6f * ht);
        float eyeTop = cy - eh / 2f, eyeBot = cy + eh / 2f;
        float reach = h1 / 2f + step;
        float upTop = cy - h2 / 2f - mv - fe, downBot = cy + h2 / 2f + mv + fe;
        int lineStart = k >= 0 ? clock.LineOf(k).Item1 : 0;
        int lineEnd = k >= 0 ? clock.LineOf(k).Item2 : 0;
        float cur = k >= 0 ? (float)clock.Shown(k) : 0f;
        // The line's last word: the next line is shown below it already.
        bool heldLast = lineEnd < words.Count && (k < 0 || k == lineEnd - 1);
        float curHeld = heldLast ? (float)clock.Shown(lineEnd) : 0f;
        (int Start, int End) held = heldLast ? clock.LineOf(lineEnd) : (0, 0);
        StyleBudgetStart();
        int first = Math.Max(Math.Min(oldest, k) - 1, 0);
        for (int j = first; j <= k; j++) StyleBudgetCount(SplitBigWord(words, j).Text, Face.W800, SplitWordSize(j));
        StyleBudgetTake(int.MaxValue);
        SplitRows? rows = null;
        SplitRows? otherRows = null;
        int liveFrom = lineStart, liveTo = lineStart, otherFrom = 0, otherTo = 0;
        if (k >= 0)
        {
            rows = SplitRowsOf(words, lineStart, lineEnd, w, h);
            var set = rows;
            for (int j = lineStart; j < lineEnd; j++) SplitLiveWord(set, j);
            // When the glyph budget cannot take the whole line, only a window of it around k is
            // drawn.
            if (!StyleBudgetTake(64)) (liveFrom, liveTo) = StyleBudgetWindow(lineStart, lineEnd, k, j => SplitLiveWord(set, j));
            else (liveFrom, liveTo) = (lineStart, lineEnd);
        }
        double since = k >= 0 ? pos - words[lineStart].Start : 0;
        // A new stanza still shows the earlier line while it leaves.
        bool earlier = k > 0 && k == lineStart && since < SplitQuick && clock.Shown(k - 1) > 0;
        (int Start, int End) other = heldLast ? held : earlier ? clock.LineOf(k - 1) : (0, 0);
        if (other.End > other.Start)
        {
            otherRows = SplitRowsOf(words, other.Start, other.End, w, h);
            var set = otherRows;
            for (int j = other.Start; j < other.End; j++) SplitOtherWord(set, j);
            if (!StyleBudgetTake(64)) (otherFrom, otherTo) = StyleBudgetFit(other.Start, other.End, earlier, j => SplitOtherWord(set, j));
            else (otherFrom, otherTo) = other;
        }
        float onion = h * 0.012f;
        if (rows != null)
        {
            float warmUp = k == lineStart ? 0.26f + 0.18f * SplitOut(SplitAge(lineStart) / 0.3f) : 0.44f;
            float awayUp = SplitAway(k - 1), awayDown = SplitAway(k + 1);
            for (int j = k; j >= lineStart && j > k - 4; j--)
            {
                float fade = 1 - SplitOut(SplitAge(j) / 0.3f);
                if (j - 2 >= lineStart) awayUp -= (SplitAway(j - 1) - SplitAway(j - 2)) * fade;
                awayDown -= (SplitAway(j + 1) - SplitAway(j)) * fade;
            }
            for (int j = Math.Max(liveFrom, lineStart); j < liveTo; j++)
            {
                if (j < k)
                {
                    float ph = SplitOut(SplitAge(j + 1) / 0.26f);
                    SplitBand(rows, lineStart, j, true, awayUp, past, 0.62f * cur * ph, (1 - ph) * onion * 0.7f);
                }
                if (j > k) SplitBand(rows, lineStart, j, false, awayDown, next, warmUp * cur, 0f);
                else if (SplitAge(j) < 0.16f)
                {
                    float s2 = SplitClamp(SplitAge(j) / 0.16f);
                    float col = j == lineStart ? 0.26f : 0.44f;
                    SplitBand(rows, lineStart, j, false, awayDown, next, col * cur * (1 - s2) * (1 - s2), -s2 * onion);
                }
            }
        }
        if (otherRows != null)
        {
            if (heldLast)
            {
                // The next line's words fade in one after another.
                float fall = k >= 0 ? (float)(pos - words[k].Start) : 1f;
                int cnt = other.End - other.Start;
                for (int j = otherFrom; j < otherTo; j++)
                {
                    float ph = SplitOut((fall - 0.2f * (j - other.Start) / MathF.Max(cnt - 1, 1f)) / 0.18f);
                    SplitBand(otherRows, other.Start, j, false, 0f, next, 0.26f * curHeld * ph, (1 - ph) * onion);
                }
            }
            else
            {
                float wr = SplitClamp((float)since / 0.3f);
                // The leaving line's bands sit at the row of its second-to-last word, and its last
                // word is not drawn.
                float sunk = other.End - other.Start >= 2 ? otherRows.Row[other.End - other.Start - 2] : 0;
                for (int j = otherFrom; j < otherTo && j < other.End - 1; j++)
                {
                    SplitBand(otherRows, other.Start, j, true, sunk, past, 0.62f * (1 - wr) * (1 - wr), -wr * wr * onion);
                }
            }
        }
        float sworn = MathF.Max(cur, curHeld);
        if (shadow > 0f) SplitRule(cx - reach, cx + reach, Vector3.Zero, 0.45f * sworn, unitLine * 1.3f, unitLine * 4f, false);
        SplitRule(cx - reach, cx + reach, Mix(now, hotInk, sf), (0.5f + 0.5f * sf) * sworn,
            unitLine * (1f + (onWhite ? 0.6f : 0.25f) * sf), unitLine * (onWhite ? 1f : 1.5f + 5f * sf), false);
        if (k >= 0)
        {
            float halfWidth = h1 / 2f + side;
            var frame = new Vector4(cx - halfWidth, upTop, cx + halfWidth, downBot);
            for (int j = first; j <= k; j++)
            {
                // A card starts leaving when the next word enters, at 1.8 times that word's pace.
                float leave = j < k ? SplitEase((pos - words[j + 1].Start) * SplitPace(words, j + 1) * 1.8) : 0f;
                float alpha = (float)clock.Shown(j) * (1f - SplitSmooth(0.1f, 0.85f, leave));
                if (alpha <= 0.002f) continue;
                var (text, _, ink) = SplitBigWord(words, j);
                float size = SplitWordSize(j);
                var glyph = TextGlyph(text, Face.W800, size);
                if (glyph == null) continue;
                float tallness = glyph.Half.Y * 2f * size;
                float pixel = 1f / MathF.Max(tallness, 1f);
                // The seam's height in texture space: the ink split taken within the glyph's text
                // rectangle.
                float seam = glyph.TextRect.Y + glyph.TextRect.W * ink;
                float flash = onWhite ? 0f : sf;
                Vector2 shift = SplitShift(j, 0), blur = shift - SplitShift(j, SplitShutter);
                float blurMax = size * 0.15f;
                // The card's two halves, split at the seam on the eyelid.
                for (int pass = 0; pass < 2; pass++)
                {
                    bool upper = pass == 0;
                    Vector2 offset = shift * (upper ? 1f : -1f);
                    Vector2 smear = blur * (upper ? 1f : -1f);
                    // The smear is capped at 15% of the size, so a fast jump never blurs across
                    // the whole card.
                    if (smear.Length() > blurMax) smear *= blurMax / smear.Length();
                    float edge = upper ? eyeTop : eyeBot;
                    var at = new Vector2(cx, edge - (seam - 0.5f) * tallness) + offset;
                    float from, to;
                    if (upper)
                    {
                        from = 0f;
                        // A half pushed across the seam is trimmed by its offset, so its two
                        // halves never overlap, with one pixel of overlap left to hide the join.
                        to = MathF.Min(seam - MathF.Max(offset.Y, 0f) / tallness + pixel, 1f);
                    }
                    else
                    {
                        from = MathF.Max(seam + MathF.Max(-offset.Y, 0f) / tallness - pixel, 0f);
                        to = 1f;
                    }
                    // A slice thinner than 1.5 pixels is skipped.
                    if (to - from <= pixel * 1.5f) continue;
                    float moving = SplitClamp(MathF.Abs(offset.Y) / (size * 0.08f) + MathF.Abs(offset.X) / (size * 0.08f));
                    var clip = frame;
                    // Each half is clipped at its own eyelid edge, with half a pixel of overlap.
                    if (upper) clip.W = edge + 0.5f; else clip.Y = edge - 0.5f;
                    output.Add(new Draw
                    {
                        Glyph = glyph,
                        Center = at + new Vector2(0f, ((from + to) / 2f - 0.5f) * tallness),
                        Size = size,
                        Ink = now,
                        BarInk = new Vector3(flash, seam, moving), BarText = new Vector3(fe, smear.X, smear.Y),
                        Shadow = shadow, Alpha = alpha, Stroke = upper ? 1 : -1,
                        Piece = new Vector4(0f, from, 1f, to), Effect = 16f, Fx = clip,
                    });
                }
            }
        }
        // Speed streaks while a card is still on its quick step.
        for (int j = Math.Max(oldest, 0); j <= k; j++)
        {
            double lead = (pos - words[j].Start) * SplitPace(words, j);
            if (lead >= SplitQuick) continue;
            SplitDirection(j, out int dir);
            float amp = SplitOut((float)(lead / 0.2));
            float strength = SplitSmooth(0f, 0.02f, (float)lead) * (1f - SplitSmooth(0.12f, 0.28f, (float)lead)) * cur;
            if (strength <= 0.003f) continue;
            float length = reach * (dir == 0 ? 0.5f : 0.6f) * (1f - 0.4f * amp);
            if (dir == 0)
            {
                SplitStreak(cx - reach * amp, strength, length);
                SplitStreak(cx + reach * amp, strength, length);
            }
            else SplitStreak(cx + dir * reach * (1f - 2f * amp), strength, length);
        }
        return output;

        // Seconds since word j started.
        float SplitAge(int j) => (float)(pos - words[j].Start);
        // Word j's card: its size fits the rail's room, its width and its cap height at that size.
        float SplitWordSize(int j) => MathF.Min(big, room / MathF.Max(SplitBigWord(words, j).Gap, 0.01f));
        float SplitWidth(int j) => SplitBigWord(words, j).Gap * SplitWordSize(j);
        float SplitHeight(int j) => cap * SplitWordSize(j);
        // The small words of the stanzas on the rail, counted against the glyph budget.
        void SplitLiveWord(SplitRows set, int j) => StyleBudgetCount(words[j].Text, SplitSmallFace, set.Size);
        void SplitOtherWord(SplitRows set, int j) => StyleBudgetCount(words[j].Text, SplitSmallFace, set.Size);
        // The row of word j in the live stanza: the row the bands keep next to the card.
        float SplitAway(int j) => rows!.Row[Math.Clamp(j - lineStart, 0, rows.Row.Length - 1)];
        // A stanza's small word j in its row, above the card (upper) or below it, the row `away`
        // next to the card; dy moves it off its row.
        void SplitBand(SplitRows set, int start, int j, bool upper, float away, Vector3 ink, float alpha, float dy)
        {
            if (alpha <= 0.002f) return;
            int i = j - start;
            float y = upper
                ? upTop - rowGap - set.RowHeight / 2f - (away - set.Row[i]) * set.RowHeight
                : downBot + rowGap + set.RowHeight / 2f + (set.Row[i] - away) * set.RowHeight;
            var glyph = TextGlyph(words[j].Text, SplitSmallFace, set.Size);
            if (glyph != null) output.Add(Plain(glyph, new Vector2(cx + set.X[i], y + dy), set.Size, ink, alpha, 0f, shadow));
        }
        // Where card j's upper half stands off its place dt seconds ago (the lower half mirrors
        // it): flat cards open from the eyelid, the others slide in from their side.
        Vector2 SplitShift(int j, double dt)
        {
            float left = 1f - SplitEase((pos - dt - words[j].Start) * SplitPace(words, j));
            int mode = SplitMode(words, j);
            return mode == 0 ? new Vector2(0f, -left * (h2 / 2f + mv)) : new Vector2(mode * left * reach, 0f);
        }
        void SplitDirection(int j, out int dir) => dir = SplitMode(words, j);
        // A streak along the rail at the eyelid, centred at x.
        void SplitStreak(float x, float strength, float length)
            => AddLine(new Vector2(x - length / 2f, cy), new Vector2(x + length / 2f, cy), hotInk, strength,
                unitLine * 1.5f, unitLine * 6f, true, ref rail);
        // A rule across the rail at the eyelid's height.
        void SplitRule(float x0, float x1, Vector3 ink, float alpha, float half, float glow, bool taper)
            => AddLine(new Vector2(x0, cy), new Vector2(x1, cy), ink, alpha, half, glow, taper, ref rail);
    }
    /// <summary>
    /// Word j's settled scroll depth: each step a share of the tunnel step by its gap,
    /// plus a fixed lead at every line boundary; the table is built once per word series.
    /// </summary>
    double TunnelDepth(IReadOnlyList<LyricWord> words, int j)
    {
        // Before the first word the camera sits behind depth zero, so the first word's depth still
        // has a step to travel.
        if (j < 0) return -1.2999999999999998;
        // The table is rebuilt when the word list instance, its count or its first start time
        // changes; a list edited in place with the same count and first start keeps the old
        // depths.
        if (tunnelDepths is not { } cached || !ReferenceEquals(cached.Item1, words) || cached.Item3 != words.Count || cached.Item2 != words[0].Start)
        {
            var table = new double[words.Count];
            double depth = 0;
            for (int m = 1; m < words.Count; m++)
            {
                double gap = words[m].Start - words[m - 1].Start;
                // Each step adds TunnelStep scaled by the gap over half a second, clamped below by
                // 0.9 and above by 1, plus 0.6 whenever the line changes: a gap of
                // 0.25 s adds 0.9 of a TunnelStep, and a gap of 2 s adds a full one.
                depth += TunnelStep * Math.Clamp(gap / 0.5, 0.9, 1.0) + (words[m].Line != words[m - 1].Line ? 0.6 : 0.0);
                table[m] = depth;
            }
            cached = (words, words[0].Start, words.Count, table);
            tunnelDepths = cached;
        }
        return cached.Item4[j];
    }
    /// <summary>The last word whose stroke has begun at t: the boundary comes off one
    /// bisection rather than a walk backwards.</summary>
    static int TunnelTarget(IReadOnlyList<LyricWord> words, double t)
    {
        int below = 0, above = words.Count;
        while (below < above)
        {
            int mid = (below + above) / 2;
            // A word counts as begun 0.12 s before its start, the same lead that TunnelCamera,
            // TunnelMoving and TunnelDistance use.
            if (words[mid].Start - 0.12 <= t) below = mid + 1; else above = mid;
        }
        // Returns -1 when no word has begun yet; TunnelDepth maps -1 to its fixed lead-in depth.
        return below - 1;
    }
    /// <summary>The shared depth curve: an ease settling at glide into the target,
    /// with zero speed at both ends.</summary>
    static double TunnelEase(double u, double glide)
    {
        double r = Math.Clamp(u / glide, 0, 1), q = 1 - r;
        // 1 - q^4(1 + 4r) has zero slope at r = 0 and at r = 1, so the depth starts and lands
        // without a jump in speed; at r = 0.5 it gives 1 - 0.0625 * 3 = 0.8125.
        return 1 - q * q * q * q * (1 + 4 * r);
    }
    /// <summary>A stroke's settle: scaled by the square root of its step against the
    /// tunnel step, clamped.</summary>
    static double TunnelGlideFor(double step) => TunnelGlide * Math.Clamp(Math.Sqrt(step / TunnelStep), 0.9, TunnelGlideMost);
    /// <summary>One depth step's size.</summary>
    double TunnelStepOf(IReadOnlyList<LyricWord> words, int m) => TunnelDepth(words, m) - TunnelDepth(words, m - 1);
    /// <summary>The viewport's depth: the target stroke's depth, backed off by whatever
    /// strokes are still on their way, plus a steady creep.</summary>
    double TunnelCamera(IReadOnlyList<LyricWord> words, double t)
    {
        int target = TunnelTarget(words, t);
        double depth = TunnelDepth(words, target);
        // Only the last 64 strokes are walked, and the walk stops at the first one older than
        // 0.754 s, so a stroke must settle within that window to be counted as done.
        for (int m = target; m >= 0 && m > target - 64; m--)
        {
            double u = t - (words[m].Start - 0.12);
            if (u >= 0.754) break;
            double step = TunnelStepOf(words, m);
            // A stroke in flight takes back the part of its step it has not yet covered, so the
            // depth eases in instead of jumping to the target.
            depth -= step * (1.0 - TunnelEase(u, TunnelGlideFor(step)));
        }
        return depth + TunnelCreep * t;
    }
    /// <summary>Whether the stroke is still settling right now: the only time opaque
    /// bars of different depths can cross each other on screen.</summary>
    internal bool TunnelMoving(WordClock clock)
    {
        var words = clock.Words;
        double t = clock.Position;
        int target = TunnelTarget(words, t);
        for (int m = target; m >= 0 && m > target - 64; m--)
        {
            double u = t - (words[m].Start - 0.12);
            if (u >= 0.754) break;
            // This shares the walk and the 0.754 s cut-off with TunnelCamera, so the two agree on
            // which strokes are still moving.
            if (u < TunnelGlideFor(TunnelStepOf(words, m))) return true;
        }
        return false;
    }
    /// <summary>World distance from the glyph plane back to word j's own depth.</summary>
    float TunnelDistance(IReadOnlyList<LyricWord> words, int j, double z) =>
        (float)(TunnelDepth(words, j) + TunnelCreep * (words[j].Start - 0.12 + TunnelGlideFor(TunnelStepOf(words, j))) + 1 - z);
    /// <summary>t reduced modulo period, scaled to radians: the phase stays inside one
    /// full cycle on long timelines too.</summary>
    static float TunnelPhase(double time, double period) => (float)((time % period + period) % period / period * GlowTau);
    /// <summary>Smoothstep over a/b.</summary>
    static float TunnelSmooth(float a, float b, float x)
    {
        float u = Math.Clamp((x - a) / (b - a), 0f, 1f);
        return u * u * (3f - 2f * u);
    }
    /// <summary>
    /// One word's size fitted to the budget: the font, the arc the wall allows, and
    /// the `w·0.84` cap, whichever is smallest.
    /// </summary>
    (float W, float Start, string Text) TunnelFit(LyricsScene scene, int j, float wall, float font, float w)
    {
        var (start, text) = TunnelWordOf(scene, j);
        float ext = MathF.Max(start + (text == null ? 0f : 0.76f), 0.01f);
        // The wall's arc divided by the word's extent plus a fixed margin; the extent floor of
        // 0.01 keeps an empty word from dividing by zero.
        float tongue = TunnelArc * wall / (ext + 0.891f);
        float cap = w * 0.84f / ext;
        return (MathF.Min(font, MathF.Min(tongue, cap)), start, text);
    }
}
