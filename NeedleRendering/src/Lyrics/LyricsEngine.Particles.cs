/*
 * Turns the current lyric line into particle draw records and supplies text measures and textures
 * for a poster style. LayoutParticles is the entry point: it finds the current line, and possibly
 * the one before it, and fills the shared particleDraws list through ParticleMotes and
 * ParticleLine. Both lay out the line with ParticleLineLayout, which reuses two slots, and split
 * each word into a cell grid from ParticleCells, cached by text and row count. A word becomes
 * either one settled glyph draw or one draw per inked cell, each cropping a Piece of the same
 * glyph texture. The poster helpers build DirectWrite layouts, cache unit-size measurements and
 * bake hollow glyph textures whose colour channels hold ink, halo and edge.
 */
using System.Buffers;
using System.Linq;
using System.Numerics;
using System.Text;
using Needle.Lyrics;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Needle.Rendering.Lyrics;

public sealed partial class LyricsEngine
{
    /// <summary>
    /// Splits a word into a grid of roughly square cells with the given row count and returns the
    /// cells that hold ink, with their coverage. Results are cached per (rows, text), and the whole
    /// cache is dropped once it holds more than 96 entries.
    /// </summary>
    ParticleGrid ParticleCells(string text, int rows)
    {
        var key = (rows, text);
        if (particleGrids.TryGetValue(key, out var cached))
            return cached;
        if (particleGrids.Count > 96)
            particleGrids.Clear();

        // Measuring at size 100 only fixes the aspect ratio; the draw below scales the layout to
        // fill the buffer, so the font size itself does not matter.
        using var layout = Layout(text, 100f, Face.Word);
        Vector2 box = Measure(layout);
        // The column count keeps cells square: with rows 10 and a 300×100 box, cols = round(10 ×
        // 3) = 30.
        int cols = Math.Clamp((int)MathF.Round(rows * box.X / MathF.Max(box.Y, 1f)), 1, 600);
        // Each cell is rendered as an 8×8 pixel block, so 30×10 cells become a 240×80 coverage
        // buffer.
        int fw = cols * 8;
        int fh = rows * 8;
        var colOf = new List<short>();
        var rowOf = new List<short>();
        var cover = new List<float>();

        if (box.X > 0f && box.Y > 0f)
        {
            // Coverage yields one byte per pixel, row-major with stride fw, which the index below
            // relies on; the array comes from ArrayPool and is returned in the finally block.
            byte[] ink = Coverage(fw, fh, ctx =>
            {
                using var white = ctx.CreateSolidColorBrush(new Color4(1f, 1f, 1f, 1f));
                // Stretches the measured box over the whole buffer so cell edges line up with the
                // grid exactly.
                ctx.Transform = Matrix3x2.CreateScale(fw / box.X, fh / box.Y);
                ctx.DrawTextLayout(Vector2.Zero, layout, white, DrawTextOptions.None);
                ctx.Transform = Matrix3x2.Identity;
            });
            try
            {
                for (int row = 0; row < rows; row++)
                {
                    for (int col = 0; col < cols; col++)
                    {
                        int sum = 0;
                        int peak = 0;
                        for (int y = 0; y < 8; y++)
                        {
                            for (int x = 0; x < 8; x++)
                            {
                                int value = ink[(row * 8 + y) * fw + col * 8 + x];
                                sum += value;
                                peak = Math.Max(peak, value);
                            }
                        }
                        // 16320 is 64 pixels × 255, so share is the cell's mean coverage from 0 to
                        // 1.
                        float share = sum / 16320f;
                        // A cell is kept when any pixel reaches 3, so thin strokes survive even
                        // when their mean is tiny; text with an empty box yields a grid with no
                        // cells.
                        if (peak >= 3)
                        {
                            colOf.Add((short)col);
                            rowOf.Add((short)row);
                            cover.Add(share);
                        }
                    }
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(ink);
            }
        }

        var grid = new ParticleGrid(cols, rows, colOf.ToArray(), rowOf.ToArray(), cover.ToArray());
        particleGrids[key] = grid;
        return grid;
    }

    /// <summary>
    /// Wraps the words from start to end (exclusive) into a few centred rows and returns per-word
    /// centres and left edges indexed from start, plus the font size and grid density. A hit needs
    /// the same word list reference and identical inputs; a miss overwrites the older of the two
    /// slots.
    /// </summary>
    ParticleLaidOut ParticleLineLayout(LyricsScene scene, int start, int end, float w, float h)
    {
        var words = scene.Words;
        float centre = (float)scene.Centre;
        foreach (var laid in particleLines)
        {
            if (ReferenceEquals(laid.Words, words) && laid.Start == start && laid.End == end
                && laid.W == w && laid.H == h && laid.Centre == centre)
                return laid;
        }

        var slot = particleLines[particleOlder];
        particleOlder = 1 - particleOlder;
        int n = end - start;
        (slot.Words, slot.Start, slot.End, slot.W, slot.H, slot.Centre) = (words, start, end, w, h, centre);
        // Arrays grow to twice the needed length so nearby word counts can reuse them; they never
        // shrink, so only the first n entries are meaningful.
        if (slot.Middles.Length < n)
        {
            slot.Middles = new Vector2[n * 2];
            slot.Lefts = new float[n * 2];
        }

        // Line height per unit font size is measured once, from "Hg" at size 100.
        if (particleLineEm <= 0f)
        {
            using var probe = Layout("Hg", 100f, Face.Word);
            particleLineEm = Measure(probe).Y / 100f;
        }

        float[] unit = new float[n];
        float[] gap = new float[n];
        int[] rowOf = new int[n];

        // Greedy wrap: a word joins the current row unless the gap plus its width would exceed
        // width, and the first word always opens a row. The 1.0001 factor keeps rounding from
        // breaking a row that fits exactly. Fills rowOf and returns the row count.
        int Wrap(float fontSize, float width)
        {
            int count = 0;
            float run = float.MaxValue;
            for (int k = 0; k < n; k++)
            {
                float wordWidth = unit[k] * fontSize;
                if (run == float.MaxValue || run + gap[k] * fontSize + wordWidth > width * 1.0001f)
                {
                    count++;
                    run = wordWidth;
                }
                else
                {
                    run += gap[k] * fontSize + wordWidth;
                }
                rowOf[k] = count - 1;
            }
            return count;
        }

        float maxWidth = w * 0.86f;
        float totalUnit = 0f;
        float widest = 0.01f;
        float totalGap = 0f;
        for (int i = 0; i < n; i++)
        {
            unit[i] = UnitWidth(words[start + i].Text, Face.Word);
            // Gaps are in em units: 0.3 between ordinary words, 0.04 when both neighbours contain
            // ideographic or kana characters, and none before the first word.
            gap[i] = i == 0
                ? 0f
                : PtUnspaced(words[start + i - 1].Text) && PtUnspaced(words[start + i].Text) ? 0.04f : 0.3f;
            totalUnit += unit[i];
            totalGap += gap[i];
            widest = MathF.Max(widest, unit[i]);
        }

        // Tall frames, with height over 1.1 × width, allow five rows; others allow three.
        int maxRows = h > w * 1.1f ? 5 : 3;
        // The starting size is the smallest of a height cap, a width cap and the size at which the
        // widest word fills 86% of the width exactly, so no single word overflows.
        float size = MathF.Min(MathF.Min(h * 0.115f, w * (h > w ? 0.11f : RevealSizeOfWidth)), maxWidth / widest);
        int rows = Wrap(size, maxWidth);
        // Shrinks by 10% per step, at most 12 times; after the last step the row count can still
        // exceed maxRows.
        for (int tries = 0; rows > maxRows && tries < 12; tries++)
        {
            size *= 0.9f;
            rows = Wrap(size, maxWidth);
        }

        // Balancing starts from the average row width, or the widest word if larger, and widens by
        // 4% until wrapping needs no more rows than before. This gives rows of similar length
        // rather than one full row and a short tail.
        float target = MathF.Max(widest * size, (totalUnit + totalGap) * size / rows);
        for (int tries = 0; Wrap(size, target) > rows && tries < 40; target *= 1.04f, tries++)
        {
        }
        // The balanced width is capped at maxWidth, and rows is recomputed because the capped
        // width may wrap differently.
        rows = Wrap(size, MathF.Min(target, maxWidth));

        float pitch = size * particleLineEm * 0.96f;
        // Rows are spaced by pitch and the block is centred vertically on h × centre; with 3 rows
        // and pitch 40 the first row sits 40 above that point.
        float top = h * centre - (rows - 1) * pitch / 2f;
        slot.Left = float.MaxValue;
        slot.Right = float.MinValue;
        // rowOf never decreases, so each row's words form a contiguous run and next walks the list
        // once.
        for (int row = 0, next = 0; row < rows; row++)
        {
            int first = next;
            float rowWidth = 0f;
            for (; next < n && rowOf[next] == row; next++)
                rowWidth += unit[next] * size + (next > first ? gap[next] * size : 0f);

            // Each row is centred horizontally; Left and Right end up as the outermost edges of
            // all rows.
            float x = w / 2f - rowWidth / 2f;
            slot.Left = MathF.Min(slot.Left, x);
            slot.Right = MathF.Max(slot.Right, x + rowWidth);
            for (int i = first; i < next; i++)
            {
                if (i > first)
                    x += gap[i] * size;
                slot.Middles[i] = new Vector2(x + unit[i] * size / 2f, top + row * pitch);
                slot.Lefts[i] = x;
                x += unit[i] * size;
            }
        }

        slot.Size = size;
        // Grid rows per word scale with the square root of PtBudget over the line's total unit
        // width, so longer lines get coarser grids; the result stays between 8 and 20.
        slot.Cells = Math.Clamp((int)MathF.Round(MathF.Sqrt(PtBudget * particleLineEm / (MathF.Max(totalUnit, 0.5f) * 0.45f))), 8, 20);
        return slot;
    }

    /// <summary>
    /// True when any character lies in U+2E80–U+9FFF, the compatibility ideographs U+F900–U+FAFF,
    /// or from U+20000 up; such words get the tight gap in ParticleLineLayout.
    /// </summary>
    static bool PtUnspaced(string text)
    {
        foreach (Rune rune in text.EnumerateRunes())
        {
            if (rune.Value is (>= 0x2E80 and < 0xA000) or (>= 0xF900 and <= 0xFAFF) or >= 0x20000)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Gives the time at which the line [start, end) starts to dissolve. With no next word, or a
    /// pause over 1.8 s, it is 0.7 s after the last word ends. Otherwise it is 0.48 s after the
    /// last word starts, no later than the next start and no earlier than 0.5 s before it. Last at
    /// 10 and next at 12 gives max(11.5, 10.48) = 11.5; next at 10.3 gives 10.3.
    /// </summary>
    static double ParticleDissolveAt(IReadOnlyList<LyricWord> words, int start, int end)
    {
        LyricWord last = words[end - 1];
        if (end == words.Count || words[end].Start - last.End > 1.8)
            return last.End + 0.7;
        double next = words[end].Start;
        return Math.Max(next - 0.5, Math.Min(last.Start + 0.48f, next));
    }

    /// <summary>
    /// Fills and returns the shared particleDraws list, so its contents hold only until the next
    /// call. Nothing is drawn with no words, or when no word is current and the first is more than
    /// 0.5 s away.
    /// </summary>
    List<Draw> LayoutParticles(LyricsScene scene, float w, float h, int samples)
    {
        var draws = particleDraws;
        draws.Clear();
        var words = scene.Words;
        if (words.Count == 0)
            return draws;

        var clock = new WordClock(words, scene.Position);
        if (clock.Index < 0 && words[0].Start - scene.Position > 0.5)
            return draws;

        var time = new ParticleClock(scene.Time);
        // Before the first word, index 0 is used, so the first line can fade in early.
        var (start, end) = clock.LineOf(Math.Max(clock.Index, 0));
        // Motes are added first, so they precede every word draw in the list.
        ParticleMotes(scene, start, end, w, h, time);
        if (start > 0)
        {
            var (prevStart, prevEnd) = clock.LineOf(start - 1);
            // The previous line is kept for 1.6 s past its dissolve time, when its rightmost word,
            // delayed 0.3 s by the stagger in ParticleLine, passes the 1.3 cut-off.
            if (scene.Position - ParticleDissolveAt(words, prevStart, prevEnd) < 1.6f)
                ParticleLine(scene, clock, prevStart, prevEnd, w, h, time);
        }
        ParticleLine(scene, clock, start, end, w, h, time);
        return draws;
    }

    /// <summary>
    /// Light is set only for the white backdrop; it turns off the whitening of hot fragments and of
    /// the bar text.
    /// </summary>
    static (Vector3 Now, Vector3 Past, Vector3 Next, bool Light) ParticleInks(LyricsScene scene) =>
        (Rgb(scene.Inks.Now), Rgb(scene.Inks.Past), Rgb(scene.Inks.Next), scene.Backdrop == LyricsBackdrop.White);

    /// <summary>
    /// Gives 1 for the current word and 0 for later words and the list's final word. An earlier
    /// word gets 1 minus WaveSmooth over the first 0.3 s after the word following it starts.
    /// </summary>
    static float ParticleNowness(IReadOnlyList<LyricWord> words, int j, int index, double position)
    {
        if (j == index)
            return 1f;
        if (j > index || j + 1 >= words.Count)
            return 0f;
        return 1f - WaveSmooth(0f, 0.3f, (float)(position - words[j + 1].Start));
    }

    /// <summary>
    /// Adds draws for one line: a settled word is one whole glyph, while an appearing or dissolving
    /// word is one draw per inked grid cell, positioned by ParticleFragment.
    /// </summary>
    void ParticleLine(LyricsScene scene, WordClock clock, int start, int end, float w, float h, ParticleClock time)
    {
        var words = scene.Words;
        double position = scene.Position;
        var laid = ParticleLineLayout(scene, start, end, w, h);
        float size = laid.Size;
        int cells = laid.Cells;
        double dissolveAt = ParticleDissolveAt(words, start, end);
        float dissolving = (float)(position - dissolveAt);
        var (nowInk, pastInk, nextInk, light) = ParticleInks(scene);
        float shadow = WordShadow(scene.Backdrop);
        // appear multiplies the clock's shown value for the line's first word by an ease spanning
        // 0.45 s either side of that word's start.
        float appear = (float)clock.Shown(start) * WaveSmooth(-0.45f, 0.45f, (float)(position - words[start].Start));
        float spread = (0.55f + 1.3f * scene.Scatter) * size;
        float swirl = 0.5f + 3f * scene.Tilt;
        float left = laid.Left;
        float lineWidth = MathF.Max(laid.Right - laid.Left, 1f);

        for (int j = start; j < end; j++)
        {
            LyricWord word = words[j];
            Vector2 middle = laid.Middles[j - start];
            float since = (float)(position - word.Start);
            // Middles holds centres, so the right edge is the left edge mirrored about the centre.
            float right = 2f * middle.X - laid.Lefts[j - start];
            // Words dissolve left to right: a word is delayed by up to 0.3 s according to where
            // its right edge sits on the line, and dropped 1.3 s into its own dissolve.
            if (dissolving - (right - left) / lineWidth * 0.3f > 1.3000001f)
                continue;

            // A settled word draws as one glyph; Fx still carries the grid's cell size in texture
            // units.
            if (dissolving <= 0f && since >= PtSettled)
            {
                var glyph = TextGlyph(word.Text, Face.Word, size);
                if (glyph == null)
                    continue;
                var grid = ParticleCells(word.Text, cells);
                float nowness = ParticleNowness(words, j, clock.Index, position);
                // lit ramps up after PtSettled and eases down over the 0.15 s before the dissolve
                // time, scaling glow and shadow.
                float lit = WaveSmooth(PtSettled, 1.1400001f, since) * WaveSmooth(0f, 0.15f, -dissolving);
                Vector3 ink = Mix(pastInk, nowInk, nowness);
                particleDraws.Add(new Draw
                {
                    Glyph = glyph,
                    Center = middle,
                    Size = size,
                    Ink = ink,
                    BarInk = Vector3.Zero,
                    BarText = light ? ink : Mix(ink, Vector3.One, 0.6f),
                    Alpha = 0.86f + 0.14f * nowness,
                    Shadow = shadow * lit,
                    Glow = (0.12f + 0.33f * nowness) * lit,
                    Effect = 3f,
                    Fx = new Vector4(2f, time.Twinkle, glyph.TextRect.Z / grid.Cols, glyph.TextRect.W / grid.Rows),
                });
            }
            else if (dissolving > 0f || since >= 0f || appear > 0.002f)
            {
                // Fragment path, taken while dissolving, once the word has started, or while
                // appear is above 0.002; otherwise the word draws nothing.
                var glyph = TextGlyph(word.Text, Face.Word, size);
                if (glyph == null)
                    continue;
                var grid = ParticleCells(word.Text, cells);
                Vector4 rect = glyph.TextRect;
                // span is the glyph quad size in pixels; texture coordinates are mapped onto it
                // around the word's centre to give each cell's home.
                Vector2 span = glyph.Half * size * 2f;
                float cellW = rect.Z / grid.Cols;
                float cellH = rect.W / grid.Rows;
                float nowness = ParticleNowness(words, j, clock.Index, position);
                Vector3 ink = Mix(pastInk, nowInk, nowness);
                float alphaScale = 0.86f + 0.14f * nowness;
                Vector3 barText = light ? ink : Mix(ink, Vector3.One, 0.6f);
                Vector3 cloudInk = Mix(nextInk, nowInk, 0.55f);

                for (int i = 0; i < grid.Count; i++)
                {
                    // u and v are the cell centre in glyph texture coordinates, because TextRect
                    // gives the text's offset and extent in the texture.
                    float u = rect.X + cellW * (grid.Col[i] + 0.5f);
                    float v = rect.Y + cellH * (grid.Row[i] + 0.5f);
                    Vector2 home = middle + new Vector2((u - 0.5f) * span.X, (v - 0.5f) * span.Y);
                    float across = (float)grid.Col[i] / grid.Cols;
                    // inCloud marks cells whose seeded PtRandom value is below 0.3;
                    // ParticleFragment then returns the cloud flag that picks the mixed cloud ink
                    // and skips the alpha scale.
                    bool inCloud = PtRandom(word.Id, i, 5) < 0.3f;

                    var (at, form, alpha, heat, scale, cloud) = ParticleFragment(
                        0f, time, size, dissolveAt, dissolving, appear, spread, swirl, left, lineWidth,
                        word, since, i, home, across, inCloud);
                    // The negated test also skips a NaN alpha.
                    if (!(alpha > 0.004f))
                        continue;

                    Vector3 baseInk = cloud ? cloudInk : ink;
                    Vector3 fragmentInk = light ? baseInk : Mix(baseInk, Vector3.One, heat * 0.7f);
                    Vector2 cellSize = new Vector2(cellW * span.X, cellH * span.Y) * scale;
                    // Evaluating the fragment again a short interval earlier, PtShutter or 0.008
                    // on a light backdrop, gives its motion over that interval.
                    var earlier = ParticleFragment(
                        light ? 0.008f : PtShutter, time, size, dissolveAt, dissolving, appear, spread, swirl, left, lineWidth,
                        word, since, i, home, across, inCloud);
                    // The streak is that motion in cell units, taken only for visible fragments
                    // still forming (form below 0.999), and capped at length 4.
                    Vector2 streak = earlier.Item3 > 0.004f && form < 0.999f ? (at - earlier.Item1) / cellSize : Vector2.Zero;
                    if (streak.Length() > 4f)
                        streak *= 4f / streak.Length();

                    // The cropped piece is 1.2 cells half-size plus half the streak, and the
                    // centre shifts back by half the streak, so the stretched quad spans both
                    // positions; BarInk passes the streak on.
                    float halfW = cellW * (1.2f + MathF.Abs(streak.X) / 2f);
                    float halfH = cellH * (1.2f + MathF.Abs(streak.Y) / 2f);
                    particleDraws.Add(new Draw
                    {
                        Glyph = glyph,
                        Center = at - streak * cellSize / 2f,
                        Size = size * scale,
                        Ink = fragmentInk,
                        BarInk = new Vector3(streak, 0f),
                        BarText = light ? fragmentInk : Mix(barText, Vector3.One, heat * 0.5f),
                        Alpha = cloud ? alpha : alpha * alphaScale,
                        Shadow = shadow,
                        Effect = 3f,
                        Piece = new Vector4(u - halfW, v - halfH, u + halfW, v + halfH),
                        Fx = new Vector4(form, time.Twinkle, cellW, cellH),
                    });
                }
            }
        }
    }

    /// <summary>
    /// Adds PtMotes faint fragments drifting across the frame at the line's height, each cropped
    /// from a well-inked cell of one of the current line's words.
    /// </summary>
    void ParticleMotes(LyricsScene scene, int start, int end, float w, float h, ParticleClock time)
    {
        var words = scene.Words;
        var laid = ParticleLineLayout(scene, start, end, w, h);
        float size = laid.Size;
        int cells = laid.Cells;
        var (nowInk, pastInk, _, light) = ParticleInks(scene);
        Vector3 ink = Mix(nowInk, pastInk, 0.5f);
        Vector3 barText = light ? ink : Mix(ink, Vector3.One, 0.5f);
        // Motes ease in between 0.3 s before and 0.6 s after the first word's start.
        float shown = WaveSmooth(-0.3f, 0.6f, (float)(scene.Position - words[0].Start));
        if (!(shown > 0.002f))
            return;

        int count = end - start;
        for (int k = 0; k < PtMotes; k++)
        {
            // Motes cycle through the line's words, so mote k uses word k mod count.
            LyricWord word = words[start + k % count];
            var glyph = TextGlyph(word.Text, Face.Word, size);
            if (glyph == null)
                continue;
            var grid = ParticleCells(word.Text, cells);
            if (grid.Count == 0)
                continue;

            // Each random choice for a mote comes from PtRandom with seed 9000 + k and a different
            // third argument, so the mote repeats the same choices every frame.
            int seed = 9000 + k;
            int cell = (int)(PtRandom(seed, 0, 1) * grid.Count) % grid.Count;
            // Steps forward at most 8 times looking for cover of 0.6 or more; if none is found,
            // the last cell tried is used.
            for (int tries = 0; tries < 8 && grid.Cover[cell] < 0.6f; cell = (cell + 1) % grid.Count, tries++)
            {
            }

            Vector4 rect = glyph.TextRect;
            float cellW = rect.Z / grid.Cols;
            float cellH = rect.W / grid.Rows;
            float px = rect.X + cellW * (grid.Col[cell] + 0.5f);
            float py = rect.Y + cellH * (grid.Row[cell] + 0.5f);
            float direction = PtRandom(seed, 0, 2) < 0.5f ? 1 : -1;
            // along is a random start plus Travel times a direction and a per-mote factor; the
            // floor below wraps it into [0,1) so the mote re-enters from the other side.
            float along = PtRandom(seed, 0, 3) + time.Travel * direction * (1 + (int)(PtRandom(seed, 0, 4) * 2f));
            along -= MathF.Floor(along);
            // Maps the phase to x from 4% left of the frame to 4% past its right edge.
            float x = w * (-0.04f + 1.08f * along);
            // The vertical band is centred on the scene's centre, ±31% of height, with a sine bob
            // of 2.5% of height driven by Breath.
            float y = h * ((float)scene.Centre + (PtRandom(seed, 0, 5) - 0.5f) * 0.62f)
                + MathF.Sin(time.Breath * (1 + (int)(PtRandom(seed, 0, 6) * 2f)) + PtRandom(seed, 0, 7) * MathF.Tau) * h * 0.025f;
            // edge fades the mote in over the first 8% of its path and out over the last 8%.
            float edge = WaveSmooth(0f, 0.08f, along) * WaveSmooth(1f, 0.92f, along);
            float alpha = (0.12f + 0.36f * PtRandom(seed, 0, 8)) * edge * shown;
            if (alpha > 0.004f)
            {
                // Piece crops PtReach cells around the chosen cell.
                float halfW = cellW * PtReach / 2f;
                float halfH = cellH * PtReach / 2f;
                particleDraws.Add(new Draw
                {
                    Glyph = glyph,
                    Center = new Vector2(x, y),
                    Size = size * (0.5f + 0.6f * PtRandom(seed, 0, 9)),
                    Ink = ink,
                    BarInk = Vector3.Zero,
                    BarText = barText,
                    Alpha = alpha,
                    Shadow = WordShadow(scene.Backdrop),
                    Effect = 3f,
                    Piece = new Vector4(px - halfW, py - halfH, px + halfW, py + halfH),
                    Fx = new Vector4(0f, time.Twinkle, cellW, cellH),
                });
            }
        }
    }

    /// <summary>
    /// Builds an unwrapped DirectWrite layout that the caller disposes. The heavy face uses black
    /// compressed type with trailing spacing reduced by 1.2% of the size on every character; the
    /// other face uses semibold serif.
    /// </summary>
    IDWriteTextLayout PosterTextLayout(string text, float size, PosterFace face)
    {
        using var format = face == PosterFace.Heavy
            ? fonts.Format(size, Weight.Black, FontDesign.Compressed, false)
            : fonts.Format(size, Weight.Semibold, FontDesign.Serif, true);
        format.WordWrapping = WordWrapping.NoWrap;
        // NoWrap with a 10000 width keeps the text on one line; the height is four times the size.
        var layout = fonts.Layout(text, format, 10000f, size * 4f);
        if (face == PosterFace.Heavy)
        {
            using var spaced = layout.QueryInterface<IDWriteTextLayout1>();
            spaced.SetCharacterSpacing(0f, -size * 0.012f, 0f, new TextRange(0u, (uint)text.Length));
        }
        return layout;
    }

    PosterMeasure PosterMeasureOf(string text, PosterFace face)
    {
        // Metrics are per unit font size, measured once at 100 and cached by face and text; the
        // cache is cleared after passing 400 entries.
        string key = $"{(int)face}|{text}";
        if (posterMeasures.TryGetValue(key, out var cached))
            return cached;
        if (posterMeasures.Count > 400)
            posterMeasures.Clear();

        using var layout = PosterTextLayout(text, 100f, face);
        TextMetrics metrics = layout.Metrics;
        OverhangMetrics overhang = layout.OverhangMetrics;
        // Only the first line's baseline is read; the array takes up to four lines.
        var lines = new LineMetrics[4];
        layout.GetLineMetrics(lines, out _);
        // Overhangs give how far ink reaches beyond the layout box, so ink left is the negated
        // left overhang and ink right is the box width plus the right overhang.
        float inkLeft = -overhang.Left;
        float inkRight = layout.MaxWidth + overhang.Right;
        // The negated test also catches NaN; when the ink range is empty, as for whitespace, the
        // advance width is used instead.
        if (!(inkRight > inkLeft))
        {
            inkLeft = 0f;
            inkRight = metrics.WidthIncludingTrailingWhitespace;
        }

        var measure = new PosterMeasure(
            metrics.WidthIncludingTrailingWhitespace / 100f,
            inkLeft / 100f,
            inkRight / 100f,
            lines[0].Baseline / 100f,
            metrics.Height / 100f);
        posterMeasures[key] = measure;
        return measure;
    }

    (float Cap, float Ascent) PosterVertical()
    {
        // Both values are computed on first use; a positive posterCap marks them as cached.
        if (posterCap > 0f)
            return (posterCap, posterAscent);
        // Cap height comes from "H" in the heavy face and ascender height from "dl" in the serif
        // face, each clamped to a fixed fraction range of the font size.
        posterCap = Math.Clamp(PosterCapHeight("H", PosterFace.Heavy), 0.6f, 0.8f);
        posterAscent = Math.Clamp(PosterCapHeight("dl", PosterFace.Serif), 0.55f, 0.85f);
        return (posterCap, posterAscent);
    }

    Glyph PosterGlyph(string text, PosterFace face, float pixels, bool hollow = false)
    {
        // Bucketing the pixel size lets nearby sizes share one texture; the 'q' or 'p' key prefix
        // keeps hollow and filled versions apart.
        float bucket = Bucket(TextBuckets, pixels);
        return Cached($"{(hollow ? 'q' : 'p')}{(int)face}{bucket}|{text}", () =>
        {
            using var layout = PosterTextLayout(text, bucket, face);
            Action<ID2D1DeviceContext, Vector2, ID2D1Brush> draw = (ctx, at, brush) =>
                ctx.DrawTextLayout(at, layout, brush, DrawTextOptions.None);
            return hollow ? PosterHollowGlyph(Measure(layout), bucket, draw) : MakeGlyph(Measure(layout), bucket, draw);
        });
    }

    Glyph PosterHollowGlyph(Vector2 size, float fontSize, Action<ID2D1DeviceContext, Vector2, ID2D1Brush> draw)
    {
        // Bakes text into an RGBA texture: red is raw coverage, green is ink over a wide soft
        // halo, blue is a lightly blurred edge, alpha is opaque. Padding of 24% of the font size
        // on every side leaves room for the halo.
        float pad = MathF.Ceiling(fontSize * 0.24f);
        int width = (int)(MathF.Ceiling(size.X) + pad * 2f);
        int height = (int)(MathF.Ceiling(size.Y) + pad * 2f);
        // Zero or negative sizes, and sizes of 8192 pixels or more, yield null.
        if (width >= 8192 || height >= 8192 || width <= 0 || height <= 0)
            return null;

        int count = width * height;
        byte[] coverage = Coverage(width, height, ctx =>
        {
            using var white = ctx.CreateSolidColorBrush(new Color4(1f, 1f, 1f, 1f));
            draw(ctx, new Vector2(pad, pad), white);
        });

        // Box width for three box-blur passes approximating a Gaussian of the given sigma,
        // sqrt(12σ²/3 + 1), forced odd by | 1. At font size 100, the halo sigma 8 gives sqrt(257)
        // → 16 → 17, and the edge sigma 3.5 gives sqrt(50) → 7.
        int Box(float sigma) =>
            Math.Max(1, (int)MathF.Round(MathF.Sqrt(12f * sigma * sigma / 3f + 1f))) | 1;

        // Pooled arrays may be longer than count; only the first count entries, or count × 4
        // bytes, are used.
        float[] halo = ArrayPool<float>.Shared.Rent(count);
        float[] edge = ArrayPool<float>.Shared.Rent(count);
        byte[] pixels = ArrayPool<byte>.Shared.Rent(count * 4);
        ID3D11Texture2D texture;
        try
        {
            for (int i = 0; i < count; i++)
            {
                halo[i] = coverage[i];
                edge[i] = coverage[i];
            }

            int haloBox = Box(fontSize * 0.16f / 2f);
            int edgeBox = Box(fontSize * 0.035f);
            // Three passes of each blur give the Gaussian approximation the box widths were sized
            // for.
            for (int pass = 0; pass < 3; pass++)
            {
                BoxBlur(halo, width, height, haloBox);
                BoxBlur(edge, width, height, edgeBox);
            }

            for (int i = 0; i < count; i++)
            {
                float ink = coverage[i] / 255f;
                float glow = halo[i] / 255f;
                pixels[i * 4] = coverage[i];
                // Green composites ink over halo: full ink stays 255 and bare halo shows its
                // blurred value.
                pixels[i * 4 + 1] = (byte)Math.Clamp(MathF.Round((ink + glow * (1f - ink)) * 255f), 0f, 255f);
                pixels[i * 4 + 2] = (byte)Math.Clamp(MathF.Round(edge[i]), 0f, 255f);
                pixels[i * 4 + 3] = 255;
            }

            // Mip levels 0 requests a full chain, and GenerateMips needs both shader-resource and
            // render-target binding.
            var description = new Texture2DDescription(
                Format.R8G8B8A8_UNorm, (uint)width, (uint)height, 1u, 0u,
                BindFlags.ShaderResource | BindFlags.RenderTarget,
                ResourceUsage.Default, CpuAccessFlags.None, 1u, 0u,
                ResourceOptionFlags.GenerateMips);
            texture = device.CreateTexture2D(ref description);
            context.UpdateSubresource(pixels, texture, 0u, (uint)(width * 4));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(coverage);
            ArrayPool<float>.Shared.Return(halo);
            ArrayPool<float>.Shared.Return(edge);
            ArrayPool<byte>.Shared.Return(pixels);
        }

        var view = device.CreateShaderResourceView(texture);
        // The view is queued in needsMips so its mip chain is generated later.
        needsMips.Add(view);
        float texW = width;
        float texH = height;
        // The half-extent is in font-size units; the last vector is the text's offset and size in
        // normalised texture coordinates.
        return new Glyph(
            texture,
            view,
            new Vector2(texW / fontSize / 2f, texH / fontSize / 2f),
            new Vector4(pad / texW, pad / texH, size.X / texW, size.Y / texH));
    }

    static bool PosterSmall(string text)
    {
        // True when the word, trimmed of surrounding punctuation and lowercased, holds a cased
        // letter and is listed in PosterSmallWords.
        string word = text.Trim(',', '.', '!', '?', ';', ':', '"', '…', '(', ')').ToLowerInvariant();
        return word.Length > 0
            && word.Any(c => char.ToUpperInvariant(c) != char.ToLowerInvariant(c))
            && PosterSmallWords.Contains(word);
    }

    static string PosterText(string raw, bool heavy)
    {
        // Drops trailing commas, full stops, semicolons and colons unless nothing alphanumeric
        // remains ("..." stays "..."), then uppercases for the heavy face and lowercases
        // otherwise.
        string trimmed = raw.TrimEnd(',', '.', ';', ':');
        string shown = trimmed.Length > 0 && trimmed.Any(char.IsLetterOrDigit) ? trimmed : raw;
        return heavy ? shown.ToUpperInvariant() : shown.ToLowerInvariant();
    }

    /// <summary>
    /// Counts letters and digits only.
    /// </summary>
    static int PosterLetters(string text) => text.Count(char.IsLetterOrDigit);
}
