using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Needle.Lyrics;

namespace Needle.Rendering.Lyrics;

public sealed partial class LyricsEngine
{
    #region Helpers and the line plan

    // Hebrew and Arabic script, including their presentation forms, read from the right.
    static bool PosterRightToLeft(string text) =>
        text.Any(c => (c >= '\u0590' && c <= '\u08FF') || (c >= '\uFB1D' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF'));

    // One or two characters of CJK script: kana, ideographs, full-width forms and CJK punctuation.
    static bool PosterClose(string text)
    {
        int n = text.Length;
        return n > 0 && n <= 2 && text.All(c => (c >= '\u3000' && c <= '\u30FF') || (c >= '\u3400' && c <= '\u9FFF') || (c >= '\uF900' && c <= '\uFAFF') || (c >= '\uFF00' && c <= '\uFFEF'));
    }

    // Plans are kept for the last few lines, keyed by the line and the canvas.
    PosterPlan PosterPlanFor(IReadOnlyList<LyricWord> words, int first, int end,
        float w, float h, double centre)
    {
        // Same line and same canvas as last frame. Nothing changed in the input, so the
        // finished answer is still the answer and the frame costs nothing to build.
        foreach (PosterPlan saved in posterPlans)
        {
            // The plan is reused only for the very same word list object and exactly equal canvas
            // and centre values, so any resize or centre change builds a new plan.
            if (ReferenceEquals(saved.Words, words) && saved.First == first && saved.End == end &&
                saved.W == w && saved.H == h && saved.Centre == centre) return saved;
        }

        PosterPlan made = MakePosterPlan(words, first, end, w, h, centre);
        posterPlans.Add(made);
        // At most four plans are kept and the oldest is dropped first. A frame can ask for two
        // lines at once (the leaving one and the current one), so both stay cached.
        if (posterPlans.Count > 4) posterPlans.RemoveAt(0);
        return made;
    }

    // The whole line, planned once and replayed frame by frame while the line is up.
    PosterPlan MakePosterPlan(IReadOnlyList<LyricWord> words, int first, int end,
        float w, float h, double centre)
    {
        var plan = new PosterPlan { Words = words, First = first, End = end, W = w, H = h, Centre = centre };
        plan.InkOfWord = i => PosterMeasureOf(PosterText(words[i].Text, false), PosterFace.Serif).Ink;
        int line = words[first].Line;

        // One of four shapes, picked per line.
        (float capShare, float ascent) = PosterVertical();
        // Consecutive lines step the shape by three modulo four, so neighbours never share a
        // shape. With a seeded offset of 0, lines 0, 1, 2 and 3 get kinds 0, 3, 2 and 1.
        int kind = (line * 3 + (int)(Seeded(words.Count, 77) * 4)) % 4;
        bool fillers = kind != 1;
        bool pills = kind == 0;
        bool block = kind == 1;
        bool sideways = kind == 2;
        bool hollow = kind == 3;
        bool tags = kind == 0 || kind == 3;
        float tilt = kind == 0 ? (Seeded(line, 61) < 0.5f ? -1f : 1f) * (0.045f + 0.03f * Seeded(line, 62)) : 0f;

        // Which quarter the block opens from.
        int block2 = (int)(Seeded(line, 43) * 4) % 4;
        // Quarters 1 and 3 open to the right, and quarters 2 and 3 open downward.
        bool blockRight = block2 is 1 or 3;
        bool blockDown = block2 >= 2;

        // Little words lean on the next big one. When every word is little, none is treated
        // as little.
        int n = end - first;
        var small = new bool[n];
        for (int k = 0; k < n; k++) small[k] = PosterSmall(words[first + k].Text);
        // Without this, a line of only little words would make no unit, and units[^1] below would
        // throw on the empty list.
        if (small.All(s => s)) Array.Fill(small, false);

        var units = new List<PosterUnit>();
        var verses = new List<int>();
        for (int k = 0; k < n; k++)
        {
            if (small[k]) { verses.Add(first + k); continue; }
            var unit = new PosterUnit { Main = first + k };
            // Only the last three little words before a big one lean on it. Any earlier ones are
            // left out here and become their own units in the next loop.
            unit.Before.AddRange(verses.Count <= 3 ? (IEnumerable<int>)verses : verses.Skip(verses.Count - 3));
            verses.Clear();
            units.Add(unit);
        }
        // Little words after the last big word lean on that unit, at most the first three of them.
        if (verses.Count > 0) units[^1].After.AddRange(verses.Take(3));

        // A little word that found no unit to lean on stands as its own.
        for (int k = 0; k < n; k++)
        {
            int index = first + k;
            // Every little word that is in no Before or After list becomes its own unit. It is
            // inserted before the first unit with a later word, so the units stay in reading
            // order.
            if (!small[k] || units.Any(u => u.Before.Contains(index) || u.After.Contains(index))) continue;
            small[k] = false;
            int at = units.FindIndex(u => u.Main > index);
            var alone = new PosterUnit { Main = index };
            if (at < 0) units.Add(alone); else units.Insert(at, alone);
        }

        bool tall = h > w;
        float maxW = w * (tall ? 0.86f : 0.8f);
        plan.BoxH = h * (tall ? 0.56f : 0.6f);
        plan.CapPx = 0.36f * MathF.Min(w, h);
        float cy = h * (float)centre;
        // The box is kept between 6% and 94% of the height. For example, with BoxH at 0.6h the
        // centre can only range from 0.36h to 0.64h.
        cy = Math.Clamp(cy, h * 0.06f + plan.BoxH / 2, h * 0.94f - plan.BoxH / 2);

        // A long word that would come out too small is split into hyphenated pieces.
        var shaped = new List<PosterUnit>();
        foreach (PosterUnit unit in units)
        {
            unit.Text = plan.Text(unit.Main);
            unit.M = PosterMeasureOf(unit.Text, PosterFace.Heavy);
            unit.BeforeInk = unit.Before.Count == 0 ? 0f : unit.Before.Max(plan.InkOfWord);
            unit.AfterInk = unit.After.Count == 0 ? 0f : unit.After.Max(plan.InkOfWord);
            unit.Close = PosterClose(unit.Text);
            int letters = PosterLetters(unit.Text);
            // A word is split only when it has 13 letters or more and fitting it to the width
            // would give it less than half the cap size. For a 1000 by 800 canvas, CapPx is 288,
            // so the limit is 144. A word with Ink 12 fitted to a maxW of 800 gets 66.7, which is
            // under the limit, so it is split.
            if (letters < 13 || maxW / unit.M.Ink >= 0.5f * plan.CapPx) { shaped.Add(unit); continue; }

            // Each piece holds about nine letters, and there are always at least two pieces. A
            // 20-letter word gives three pieces.
            int pieces = Math.Max(2, (int)MathF.Ceiling(letters / 9f));
            int cut = 0;
            for (int sub = 0; sub < pieces; sub++)
            {
                // Cut points are proportional to the text length, and each piece keeps at least
                // one character.
                int until = sub == pieces - 1 ? unit.Text.Length
                    : Math.Max(cut + 1, (int)MathF.Round(unit.Text.Length * (sub + 1f) / pieces));
                // The cut never falls between the two halves of a surrogate pair.
                if (until < unit.Text.Length && char.IsLowSurrogate(unit.Text[until])) until++;
                var piece = new PosterUnit
                {
                    Main = unit.Main,
                    Piece = true,
                    Text = unit.Text[cut..until] + (until < unit.Text.Length ? "-" : ""),
                };
                piece.M = PosterMeasureOf(piece.Text, PosterFace.Heavy);
                // Little words before the word stay with the first piece, and those after go with
                // the last piece.
                if (sub == 0) { piece.Before.AddRange(unit.Before); piece.BeforeInk = unit.BeforeInk; }
                if (sub == pieces - 1) { piece.After.AddRange(unit.After); piece.AfterInk = unit.AfterInk; }
                shaped.Add(piece);
                cut = until;
                if (cut >= unit.Text.Length) break;
            }
        }
        units = shaped;

        // One bare word of middling length may be set sideways beside the stack.
        plan.Strip = null;
        // The sideways word needs at least three units. The search runs from the end, so the last
        // bare word of three to nine letters is chosen.
        if (sideways && units.Count >= 3)
            plan.Strip = units.AsEnumerable().Reverse()
                .FirstOrDefault(u =>
                {
                    if (u.Piece || u.Before.Count != 0 || u.After.Count != 0) return false;
                    int letters = PosterLetters(u.Text);
                    return letters >= 3 && letters <= 9;
                });

        plan.RowUnits = units.Where(u => u != plan.Strip).ToList();
        plan.M = plan.RowUnits.Count;

        // The head is the widest whole word of four letters or more, with a little seeded slack.
        plan.Hero = -1;
        for (int k = 0; k < plan.M; k++)
        {
            if (plan.RowUnits[k].Piece || PosterLetters(plan.RowUnits[k].Text) < 4) continue;
            // A later word takes the head only if it is wider than the current head times a seeded
            // factor near one.
            if (plan.Hero < 0 || plan.RowUnits[k].M.Ink > plan.RowUnits[plan.Hero].M.Ink
                * (0.97f + 0.06f * Seeded(line, 5))) plan.Hero = k;
        }

        // A single bare word on its own line.
        plan.Alone = plan.M == 1 && plan.Strip == null && plan.RowUnits[0].Before.Count == 0
            && plan.RowUnits[0].After.Count == 0 && !plan.RowUnits[0].Piece;
        // A single bare word with no block gets no head, because it becomes the tag below.
        // Otherwise the one unit is the head.
        if (plan.M == 1) plan.Hero = plan.Alone && !block ? -1 : 0;

        // One bare word set as a tag. Not the head and not one stacked with little words.
        plan.Tag = -1;
        var sample = PosterLoose(maxW);
        if (plan.Alone && !block) plan.Tag = 0;
        else if (tags)
        {
            var candidates = new List<int>();
            foreach ((int r0, int r1) in sample)
            {
                // Tags are only drawn from rows that hold two or more units.
                for (int k = r0; k < r1 && r1 - r0 >= 2; k++)
                {
                    if (k == plan.Hero || plan.RowUnits[k].Piece || plan.RowUnits[k].Close) continue;
                    if (plan.RowUnits[k].Before.Count != 0 || plan.RowUnits[k].After.Count != 0) continue;
                    int letters = PosterLetters(plan.RowUnits[k].Text);
                    if (letters >= 2 && letters <= 8) candidates.Add(k);
                }
            }
            // The modulo keeps the index in range even if the seeded value times the count reaches
            // the count.
            if (candidates.Count > 0) plan.Tag = candidates[(int)(Seeded(line, 63) * candidates.Count)
                % candidates.Count];
        }
        plan.TagPadX = 0.13f;
        plan.TagPadY = 0.11f;

        plan.Items = new List<PosterItem>();
        plan.Plates = new List<PosterPlate>();
        plan.Bands = new List<(float Top, float Bottom)>();
        float w0 = maxW;
        float start = 0, capBand = 0, tagBand = 0, tagGap = 0;
        bool tagFirst = Seeded(line, 51) < 0.5f;
        var sampled = sample;

        if (plan.Strip != null)
        {
            // The sideways word's size and the stack's width depend on each other, so they are
            // settled over a few passes.
            capBand = plan.CapPx * 0.6f;
            // Three passes settle the mutual dependence. The sideways size is capped at 0.75 of
            // CapPx whatever the stack asks for.
            for (int pass = 0; pass < 3; pass++)
            {
                tagBand = (capShare + 0.34f) * capBand;
                tagGap = 0.16f * capBand;
                w0 = maxW - tagBand - tagGap;
                sampled = PosterLoose(w0);
                float ask = MeasureStack(sampled, w0, 0, false);
                capBand = MathF.Min(plan.CapPx * 0.75f, ask / (plan.Strip.M.Ink + 0.6f));
            }
            tagBand = (capShare + 0.34f) * capBand;
            tagGap = 0.16f * capBand;
            w0 = maxW - tagBand - tagGap;
            sampled = PosterLoose(w0);
            // When the sideways word comes first, the stack starts after its band and the gap.
            start = tagFirst ? tagBand + tagGap : 0f;
        }

        float height = MeasureStack(sampled, w0, start, true);

        // Lines with punctuation are mirrored across the stack. Tags mirror their centre. Other
        // items mirror the ink position without InkShift, then add it back, so the shift keeps its
        // direction.
        if (Enumerable.Range(first, n).Any(word =>
            words[word].Text.Any(c => c is ',' or '.' or '!' or '?' or ';' or ':' or '…' or '，' or '。' or '？' or '！' or '、')))
        {
            // Mirrored about the centre of the stack.
            float flip = 2 * (start + w0 / 2);
            foreach (PosterItem item in plan.Items)
                item.Center.X = item.Role == PosterRole.Tag ? flip - item.Center.X
                    : flip - (item.Center.X - item.InkShift) + item.InkShift;
            foreach (PosterPlate plate in plan.Plates)
            {
                plate.Center.X = flip - plate.Center.X;
                // Grow values 0 and 1 swap sides when mirrored. Values of 2 or more are left
                // unchanged.
                if (plate.Grow < 2) plate.Grow ^= 1;
            }
        }

        // The sideways word rides as its own item, turned a quarter.
        if (plan.Strip != null)
        {
            // The sideways word sits in its band on the left or on the right of the stack,
            // matching the start offset set above.
            float left = tagFirst ? start - tagGap - tagBand : start + w0 + tagGap;
            float cx = left + tagBand / 2f;
            float cyTag = height / 2f;
            float tagSize = capBand;
            PosterMeasure measure = plan.Strip.M;
            float gap = 0.3f * tagSize;
            float dx = -cyTag + gap - measure.InkLeft * tagSize + measure.Advance * tagSize / 2f;
            float dy = measure.Height * tagSize / 2f - (measure.Baseline - capShare / 2f) * tagSize;
            plan.Items.Add(new PosterItem
            {
                Word = plan.Strip.Main, Text = plan.Strip.Text, Face = PosterFace.Heavy,
                Role = PosterRole.Strip, Size = tagSize,
                Center = new Vector2(cx, height / 2f),
                Angle = tagFirst ? -MathF.PI / 2 : MathF.PI / 2,
                PlateHalf = new Vector2(cyTag, tagBand / 2f),
                GlyphOffset = new Vector2(dx, dy),
                Corner = 0.04f * tagSize, Travel = measure.Ink * tagSize + gap * 2,
                PlateWord = first, PlateDelay = 0.08f,
            });
        }

        float unitsWide = maxW;

        // Uniform, and never larger than the shape asks for.
        plan.Fit = MathF.Min(1f, plan.BoxH / MathF.Max(height, 1f));
        // The stack is centred horizontally across the full maxW and vertically on the clamped
        // centre.
        plan.Origin = new Vector2(w / 2f - unitsWide * plan.Fit / 2f, cy - height * plan.Fit / 2f);
        foreach (PosterItem item in plan.Items)
        {
            item.Center = plan.Act(item.Center);
            item.Size *= plan.Fit;
            // A hollow word too small to read as hollow is set solid.
            if (item.Role == PosterRole.Hollow && item.Size < 0.14f * MathF.Min(w, h))
                item.Role = PosterRole.Hero;
            item.MaskTop = plan.Origin.Y + item.MaskTop * plan.Fit;
            item.MaskBottom = plan.Origin.Y + item.MaskBottom * plan.Fit;
            item.PlateHalf *= plan.Fit;
            item.GlyphOffset *= plan.Fit;
            item.Corner *= plan.Fit;
            item.Travel *= plan.Fit;
        }
        foreach (PosterPlate plate in plan.Plates)
        {
            plate.Center = plan.Act(plate.Center);
            plate.Half *= plan.Fit;
            plate.Corner *= plan.Fit;
        }

        // One block of colour behind part of the stack, reaching past its edge. Inserted
        // first so it sits under the rest.
        if (block)
        {
            float left = plan.Origin.X, top = plan.Origin.Y;
            float right = plan.Origin.X + unitsWide * plan.Fit;
            float bottom = plan.Origin.Y + height * plan.Fit;

            bool right2 = blockRight, down = blockDown;
            float cx = left + (right - left) * (right2 ? 0.36f + 0.16f * Seeded(line, 44) : 0.64f - 0.16f * Seeded(line, 44));
            float cyBlock = top + (bottom - top) * (down ? 0.34f + 0.2f * Seeded(line, 45) : 0.66f - 0.2f * Seeded(line, 45));

            // Boundaries lie midway between one band's bottom and the next band's top, in canvas
            // coordinates.
            if (plan.Bands.Count >= 2)
            {
                // Snapped to the nearest band boundary. That is what keeps the block off a
                // word without any per-word measuring.
                float bestGap = float.MaxValue, snapY = cyBlock;
                for (int j = 1; j < plan.Bands.Count; j++)
                {
                    float gap = plan.Origin.Y + plan.Fit * (plan.Bands[j - 1].Bottom + plan.Bands[j].Top) / 2;
                    if (MathF.Abs(gap - cyBlock) < bestGap) { bestGap = MathF.Abs(gap - cyBlock); snapY = gap; }
                }
                cyBlock = snapY;
            }
            else if (plan.Bands.Count == 1)
            {
                cyBlock = plan.Origin.Y + plan.Fit
                    * (plan.Bands[0].Top + plan.Bands[0].Bottom) / 2;
            }

            // The block extends 6% of the width and 7% of the height past the stack on its open
            // sides.
            float extra = w * 0.06f;
            float extraY = h * 0.07f;
            float lx = right2 ? cx : left - extra, hx = right2 ? right + extra : cx;
            float ty = down ? cyBlock : top - extraY, by = down ? bottom + extraY : cyBlock;
            // The block keeps a least width and height.
            if (right2) hx = MathF.Max(hx, lx + 0.3f * w);
            else lx = MathF.Min(lx, hx - 0.3f * w);
            if (down) by = MathF.Max(by, ty + 0.26f * h);
            else ty = MathF.Min(ty, by - 0.26f * h);

            plan.Plates.Insert(0, new PosterPlate
            {
                Center = new Vector2((lx + hx) / 2, (ty + by) / 2), Half = new Vector2((hx - lx) / 2, (by - ty) / 2),
                Tint = PosterTint.Pop, Corner = 0f,
                Grow = right2 ? 1 : 0, Word = first, Delay = 0.08f, In = 0.34f,
            });
            plan.Split = 0;
        }

        return plan;

        // A unit's width at size 1: the little words before it, its ink and the little words after.
        float UnitEm(int k) => plan.RowUnits[k].M.Ink + plan.RowUnits[k].BeforeW + plan.RowUnits[k].AfterW;

        // The units set in rows across the width: the head stands alone, the others fill a row
        // while it would still be set at 55% of the cap size.
        List<(int R0, int R1)> PosterLoose(float width)
        {
            var rows = new List<(int R0, int R1)>();
            float room = width / MathF.Max(plan.CapPx * 0.55f, 1f);
            for (int k = 0; k < plan.M;)
            {
                int e = k + 1;
                float em = UnitEm(k);
                if (k != plan.Hero)
                    while (e < plan.M && e != plan.Hero && em + PosterWordGap + UnitEm(e) <= room) { em += PosterWordGap + UnitEm(e); e++; }
                rows.Add((k, e));
                k = e;
            }
            return rows;
        }

        // The stack's height for these rows across the width, each row as large as fills it (the
        // head up to the cap size, the others to three quarters of it); with place, the items and
        // the rows' cap bands are laid out, starting at left.
        float MeasureStack(List<(int R0, int R1)> rows, float width, float left, bool place)
        {
            float top = 0f, gap = 0f;
            foreach ((int r0, int r1) in rows)
            {
                float em = 0f;
                for (int k = r0; k < r1; k++) em += UnitEm(k) + (k > r0 ? PosterWordGap : 0f);
                float size = MathF.Min(width / MathF.Max(em, 0.01f), plan.CapPx * (r0 == plan.Hero && r1 - r0 == 1 ? 1f : 0.75f));
                float band = capShare * size;
                if (place)
                {
                    plan.Bands.Add((top, top + band));
                    float x = left + (width - em * size) / 2f;
                    for (int k = r0; k < r1; k++) { PosterPlace(k, x, top, size); x += (UnitEm(k) + PosterWordGap) * size; }
                }
                gap = 0.16f * size;
                top += band + gap;
            }
            return top - gap;
        }

        // Unit k set at x along its row's cap band: its little words stacked in the serif beside
        // it, and the word itself, a tag on its plate, the head, or plain.
        void PosterPlace(int k, float x, float top, float size)
        {
            PosterUnit unit = plan.RowUnits[k];
            float band = capShare * size, mid = top + band / 2f;
            float Delay(int word) => (float)(words[word].Start - words[first].Start) + PosterLate;

            void Side(List<int> list, float from, float room)
            {
                if (list.Count == 0) return;
                float s = size * PosterUnit.Scale(list.Count), pitch = s * ascent * 1.25f;
                float y0 = mid - pitch * (list.Count - 1) / 2f;
                for (int i = 0; i < list.Count; i++)
                {
                    string text = PosterText(words[list[i]].Text, false);
                    PosterMeasure sm = PosterMeasureOf(text, PosterFace.Serif);
                    float shift = (sm.Advance / 2f - (sm.InkLeft + sm.InkRight) / 2f) * s;
                    plan.Items.Add(new PosterItem
                    {
                        Word = list[i], Text = text, Face = PosterFace.Serif, Role = PosterRole.Small, Size = s,
                        Center = new Vector2(from + room / 2f + shift, y0 + i * pitch + (sm.Height / 2f - (sm.Baseline - ascent / 2f)) * s),
                        Angle = tilt, MaskTop = top, MaskBottom = top + band, InkShift = shift, Delay = Delay(list[i]),
                    });
                }
            }

            float before = unit.BeforeW * size;
            Side(unit.Before, x, before - PosterSmallGap * size);
            PosterMeasure m = unit.M;
            float ink = x + before;
            Side(unit.After, ink + m.Ink * size + PosterSmallGap * size, unit.AfterW * size - PosterSmallGap * size);
            float inkShift = (m.Advance / 2f - (m.InkLeft + m.InkRight) / 2f) * size;
            var centre = new Vector2(ink + m.Ink * size / 2f, mid);
            var box = new Vector2(inkShift, (m.Height / 2f - (m.Baseline - capShare / 2f)) * size);
            bool head = k == plan.Hero, tag = k == plan.Tag;
            var item = new PosterItem
            {
                Word = unit.Main, Text = unit.Text, Face = PosterFace.Heavy,
                Role = tag ? PosterRole.Tag : head ? (hollow ? PosterRole.Hollow : PosterRole.Hero) : PosterRole.Plain,
                Size = size, Angle = tilt, MaskTop = top, MaskBottom = top + band, Delay = Delay(unit.Main),
                Accent = !head && !tag && fillers && Seeded(unit.Main, 71) < 0.25f,
            };
            if (tag)
            {
                item.Center = centre;
                item.GlyphOffset = box;
                item.PlateHalf = new Vector2(m.Ink * size / 2f + plan.TagPadX * size, band / 2f + plan.TagPadY * size);
                item.Corner = pills ? item.PlateHalf.Y : 0.04f * size;
                item.PlateWord = unit.Main;
                item.PlateDelay = PosterLate;
            }
            else
            {
                item.Center = centre + box;
                item.InkShift = inkShift;
            }
            plan.Items.Add(item);
        }
    }

    // Relative luminance of a colour, and the WCAG contrast ratio (L1 + .05) / (L2 + .05)
    // between two colours, the brighter one on top.
    static float PosterLightness(Vector3 c) => 0.2126f * c.X + 0.7152f * c.Y + 0.0722f * c.Z;
    static float PosterContrast(Vector3 a, Vector3 b)
    {
        // The 0.05 offset keeps the ratio finite for black. The ratio always runs from 1 to 21.
        float la = PosterLightness(a) + 0.05f, lb = PosterLightness(b) + 0.05f;
        return MathF.Max(la, lb) / MathF.Min(la, lb);
    }

    // The inks of a poster line: the text, the pop colour, the plate, the text on the pop
    // colour, the best plain ink on the pop colour, and the key.
    static PosterInks PosterInksFor(LyricsScene scene)
    {
        float Chroma(Vector3 z) => MathF.Max(z.X, MathF.Max(z.Y, z.Z))
            - MathF.Min(z.X, MathF.Min(z.Y, z.Z));

        bool light = scene.Backdrop is LyricsBackdrop.White;
        bool fixedBackdrop = scene.Backdrop is LyricsBackdrop.Live;

        Vector3 now = Rgb(scene.Inks.Now), next = Rgb(scene.Inks.Next);
        CoverPalette palette = LyricsScene.Palette(scene.Artwork);
        bool steady = scene.Inks.Now == scene.Inks.Past;

        bool accentAccepted = Chroma(now) > 0.12f;
        Vector3 text = steady || !accentAccepted ? now : next;
        Vector3 wall = light ? Vector3.One : new Vector3(0.04f);
        // If the chosen text ink is under 3:1 against the wall, the next ink is used instead. The
        // result is not checked again.
        if (PosterContrast(text, wall) < 3f) text = next;

        // The colour source is the current ink when it has enough chroma. Otherwise it is the
        // artwork accent, but only if the palette is colourful. Failing both, it is null.
        Ink? taken = !accentAccepted ? (palette.Colourful ? palette.Accent : null)
            : scene.Inks.Now;

        // Without a colourful ink of its own, the pop colour comes from the artwork's accent,
        // darkened on paper and lifted elsewhere.
        Vector3 pop = now;
        // Without an accepted ink and without a colourful artwork, pop stays as the current ink.
        if (!accentAccepted && taken is { } accent)
        {
            (double hue, double saturation, _) = accent.Hsv;
            pop = light
                ? Rgb(Ink.FromHsv(hue, Math.Clamp(saturation * 1.1, 0.7, 0.95), 0.62).Lowered(0.28))
                : Rgb(Ink.FromHsv(hue, Math.Clamp(saturation, 0.5, 0.78), 1.0).Lifted(0.5));
        }

        Vector3 plate = light ? new Vector3(0.85f) : new Vector3(0.22f, 0.22f, 0.24f);
        // Without a taken colour, the plate stays neutral grey.
        if (taken is { } chosenPlate)
        {
            (double plateHue, double plateSaturation, _) = chosenPlate.Hsv;
            plate = light
                ? Rgb(Ink.FromHsv(plateHue, Math.Clamp(plateSaturation * 0.45, 0.2, 0.36), 0.98))
                : Rgb(Ink.FromHsv(plateHue, Math.Clamp(plateSaturation * 1.15, 0.65, 0.92), 0.62));
        }

        var dark = new Vector3(0.035f, 0.035f, 0.05f);
        var white = new Vector3(1f);
        Vector3 Best(Vector3 on) => PosterContrast(dark, on) >= PosterContrast(white, on) ? dark : white;
        // The text ink is reused on the pop colour when it reaches 3.2:1 there. Otherwise the
        // darker or the white ink is used, whichever contrasts more.
        Vector3 ink2 = PosterContrast(text, pop) >= 3.2f ? text : Best(pop);

        // Fixed backdrops always get 0.86. Otherwise the key is 0 when pop already stands out from
        // the wall at 3:1, and 1 when it does not.
        float key = fixedBackdrop ? 0.86f : PosterContrast(wall, pop) >= 3f ? 0f : 1f;
        bool shadow = PosterContrast(pop, wall) >= 3f && PosterContrast(pop, text) > 1.25f;
        return new PosterInks(text, pop, plate, ink2, Best(pop), key,
            WordShadow(scene.Backdrop), shadow);
    }
    #endregion

    #region Layout and animation

    List<Draw> LayoutPoster(LyricsScene scene, float w, float h, int samples)
    {
        var output = new List<Draw>();
        IReadOnlyList<LyricWord> words = scene.Words;
        if (words.Count == 0) return output;
        var clock = new WordClock(words, scene.Position);
        // No current word means nothing is drawn.
        if (clock.Index < 0) return output;

        PosterInks inks = PosterInksFor(scene);

        (int first, int end) = clock.LineOf(clock.Index);
        double start = words[first].Start;

        // Shortly after a line starts, the previous one is still drawn leaving, unless a long
        // pause came between them.
        if (first > 0 && scene.Position - start < 0.16
            && words[first].Start - words[first - 1].End <= 1.8)
        {
            (int previousFirst, int previousEnd) = clock.LineOf(first - 1);
            DrawPoster(output, PosterPlanFor(words, previousFirst, previousEnd, w, h, scene.Centre), scene,
                inks, samples, start, 1f);
        }

        DrawPoster(output, PosterPlanFor(words, first, end, w, h, scene.Centre), scene, inks, samples,
            null, (float)clock.Shown(clock.Index));
        return output;
    }
    #endregion

    #region Motion

    static float PosterClamp(float x) => x < 0 ? 0 : x > 1 ? 1 : x;
    static float PosterExpoOut(float t) => t <= 0 ? 0 : t >= 1 ? 1 : 1 - MathF.Pow(2, -10 * t);

    static float PosterBackOut(float t, float s = 1.45f)
    {
        t = PosterClamp(t);
        float u = t - 1;
        // The curve gives 0 at t=0 and 1 at t=1, and overshoots above 1 in between when s is above
        // zero.
        return 1 + (s + 1) * u * u * u + s * u * u;
    }
    static float PosterIn(float t) { t = PosterClamp(t); return t * t * t; }
    static Vector2 PosterRotate(Vector2 v, float angle)
    {
        float c = MathF.Cos(angle), s = MathF.Sin(angle);
        return new Vector2(c * v.X - s * v.Y, s * v.X + c * v.Y);
    }

    void DrawPoster(List<Draw> output, PosterPlan plan, LyricsScene scene,
        PosterInks inks, int samples, double? leavingFrom, float shown)
    {
        bool leaving = leavingFrom != null;
        IReadOnlyList<LyricWord> words = scene.Words;
        double pos = scene.Position;
        // The weight depends on the sample count. One sample gives a weight of 1. Four samples
        // give 1 − 0.05^0.25, which is about 0.53.
        float weight = samples == 1 ? 1f : 1 - MathF.Pow(0.05f, 1f / samples);
        bool Moving(float t) => t > 0 && t < 1;
        // Seconds into the set (it comes in PosterLate before its first word) or into the line,
        // less a delay, capped; a leaving line counts from when it started to leave.
        double setAt = words[plan.First].Start - PosterLate;
        float ForSet(double p, float delay, float most) => (float)Math.Min(p - (leavingFrom ?? setAt) - delay, most);
        float ForLine(double p, float delay, float most) => (float)Math.Min(p - (leavingFrom ?? words[plan.First].Start) - delay, most);
        // A moving piece is drawn at several moments across the shutter, each at the sample
        // weight; a still one once.
        void Reveal(List<Draw> into, int n, bool moving, Func<double, int, Draw?> at)
        {
            if (!moving || n <= 1)
            {
                if (at(pos, 0) is { } still) into.Add(still with { Alpha = still.Alpha * shown });
                return;
            }
            for (int i = 0; i < n; i++)
                if (at(pos - i * PosterShutter / n, i) is { } d) into.Add(d with { Alpha = d.Alpha * weight * shown });
        }
        // The block the words cross, where they take the ink on the pop colour.
        PosterPlate? block = plan.Split >= 0 && plan.Split < plan.Plates.Count ? plan.Plates[plan.Split] : null;
        Vector4 crossing = block != null ? new Vector4(block.Center, block.Half.X, block.Half.Y) : default;

        // The plates go in first, so the words land on top of them.
        foreach (PosterPlate plate in plan.Plates)
        {
            // An arriving plate is skipped until its delayed time has started.
            if (!leaving && ForSet(pos, plate.Delay, 3) <= 0) continue;
            Reveal(output, samples, leaving || Moving(ForSet(pos, plate.Delay, 3) / plate.In), (p, _) =>
            {
                float t = ForSet(p, plate.Delay, 3) / plate.In, u = PosterBackOut(t);
                if (leaving)
                {
                    float f = ForSet(p, -plate.Delay, 3) / plate.Out, e = PosterIn(f);
                    // Once the leaving plate is fully gone, nothing is drawn.
                    if (e >= 1) return null;
                    // It shrinks toward 55% as it fades, turning by its angle.
                    return PosterPlateDraw(plate.Center, plate.Half * (1 + (0.55f - 1) * e), inks.Pop, plate.Corner,
                        1 - e, plate.Angle * e);
                }
                // It grows out of its source edge, across first and then down.
                if (Moving(t))
                    return PosterPlateDraw(plate.Source + (plate.Center - plate.Source) * u,
                        plate.Half * new Vector2(MathF.Max(1e-3f, MathF.Min(1, u)), MathF.Max(1e-3f, MathF.Min(1, t))),
                        inks.Pop, plate.Corner, MathF.Max(0, MathF.Min(1, t)), plate.Angle * (1 - u));
                return PosterPlateDraw(plate.Center, plate.Half, inks.Pop, plate.Corner, 1, 0);
            });
        }

        foreach (PosterItem it in plan.Items)
        {
            double start = words[it.Word].Start;
            float age = (float)(pos - start);
            switch (it.Role)
            {
                case PosterRole.Strip:
                case PosterRole.Tag:
                {
                    // An arriving tag or strip waits for its plate delay, as the plates do.
                    if (!leaving && ForLine(pos, it.PlateDelay, 3) <= 0) continue;
                    var glyph = age >= 0 || leaving
                        ? PosterGlyph(it.Text, it.Face, it.Size, false) : null;
                    Vector2 glyphHalf = glyph != null ? glyph.Half * it.Size : Vector2.One;
                    bool moving = leaving || Moving(ForLine(pos, it.PlateDelay, 3) / 0.3f) || (age >= 0 && age < 0.3f);
                    Reveal(output, samples, moving, (p, _) =>
                    {
                        // The plate grows to full size over 0.3 s after its delay, following a
                        // cubic curve; a leaving one shrinks back the same way.
                        float prog = leaving
                            ? 1 - PosterIn(ForLine(p, -it.PlateDelay, 3) / (float)PosterExit)
                            : PosterClamp(ForLine(p, it.PlateDelay, 3) / 0.3f);
                        if (prog <= 0) return null;
                        float grown = prog * prog * prog;
                        // The word shows on the plate once it is sung, in the ink on the pop colour.
                        float sung = leaving ? 1 : PosterClamp((float)(p - start) / 0.16f);
                        return new Draw
                        {
                            Glyph = glyph ?? lineGlyph, Center = it.Center, Size = it.Size,
                            Stretch = it.PlateHalf * grown + new Vector2(1.5f),
                            Ink = inks.Pop, BarText = inks.OnPop, Bar = glyph != null ? sung : 0,
                            Alpha = leaving ? prog : 1, Angle = it.Angle,
                            Stroke = it.Corner, Glow = glyph != null ? 1 : 2, Effect = LyricsFx.PosterFx,
                            Fx = new Vector4(glyphHalf, it.GlyphOffset.X, it.GlyphOffset.Y),
                        };
                    });
                    continue;
                }

                case PosterRole.Hollow:
                case PosterRole.Hero:
                {
                    // Words not yet sung are skipped, unless the line is leaving.
                    if (!leaving && age < 0) continue;
                    var glyph = PosterGlyph(it.Text, it.Face, it.Size, it.Role == PosterRole.Hollow);
                    if (glyph == null) continue;
                    bool hollowWord = it.Role == PosterRole.Hollow;
                    Vector3 ink = hollowWord && inks.PopText ? inks.Pop : inks.Text;
                    float pIn = hollowWord ? 0.34f : 0.3f;
                    Reveal(output, samples, leaving || Moving(age / 0.24f), (p, _) =>
                    {
                        float t = ForSet(p, it.Delay, 3) / pIn, u = PosterBackOut(t);
                        float leavingAt = ForSet(p, -it.Delay, 3) / (float)PosterExit, l = 1 - PosterIn(leavingAt);
                        if (leaving && l <= 0) return null;
                        // The word slams in from small, overshooting a little, and rests at its
                        // angle.
                        return PosterWordDraw(glyph, it, ink, inks, crossing,
                            it.Size * (leaving ? 1 : MathF.Max(1e-3f, MathF.Min(1.08f, u))),
                            leaving ? l : Moving(t) ? MathF.Max(0, MathF.Min(1, t)) : 1,
                            it.Angle, hollowWord);
                    });
                    continue;
                }

                default:
                {
                    if (!leaving && age < 0) continue;
                    var glyph = PosterGlyph(it.Text, it.Face, it.Size, false);
                    if (glyph == null) continue;
                    Vector3 ink = it.Accent && inks.PopText ? inks.Pop : inks.Text;
                    bool moving = leaving || Moving(age / 0.26f);
                    Reveal(output, samples, moving, (p, _) =>
                    {
                        float leavingAt = ForSet(p, -it.Delay, 3) / (float)PosterExit, l = 1 - PosterIn(leavingAt);
                        if (leaving && l <= 0) return null;
                        float a = leaving ? l : PosterClamp((float)(p - start) / 0.26f);
                        // The word rises into its cap band from below, cut at the band's edges.
                        float rise = leaving ? 0 : (1 - PosterBackOut(a, 0.6f)) * it.Size * PosterRise;
                        return PosterWordDraw(glyph, it, ink, inks, crossing, it.Size, a, it.Angle, false, rise);
                    });
                    continue;
                }
            }
        }
    }

    // A plate of colour: a rounded box, half its size, drawn by the poster effect.
    Draw PosterPlateDraw(Vector2 centre, Vector2 half, Vector3 ink, float corner, float alpha, float angle) => new()
    {
        Glyph = lineGlyph, Center = centre, Size = 1, Stretch = half + new Vector2(1.5f),
        Ink = ink, Alpha = alpha, Angle = angle, Stroke = corner, Glow = 2, Effect = LyricsFx.PosterFx,
    };

    // A poster word: solid or hollow, taking the ink on the pop colour where it crosses the block,
    // and cut at its cap band while it rises into it.
    static Draw PosterWordDraw(Glyph glyph, PosterItem it, Vector3 ink, PosterInks inks, Vector4 crossing,
        float size, float alpha, float angle, bool hollow, float rise = 0) => new()
    {
        Glyph = glyph, Center = it.Center + new Vector2(0, rise), Size = size, Ink = ink, BarInk = inks.OnPop,
        Shadow = inks.Shadow, Alpha = alpha, Angle = angle, Glow = hollow ? 3 : 0, Effect = LyricsFx.PosterFx,
        Bar = rise > 0 ? 1 : 0,
        BarText = new Vector3(it.MaskTop - it.Center.Y - rise - PosterRim, it.MaskBottom - it.Center.Y - rise + PosterRim, 0),
        Fx = crossing,
    };

    // Word j of a revealed line counted against the glyph budget, once it is due to show.
    void RevealCountShown(IReadOnlyList<LyricWord> words, float size, double pos, int first, int end,
        int j, float d, float lineAlpha)
    {
        if (lineAlpha > 0 && j >= first && j < end && pos >= words[j].Start - d)
            StyleBudgetCount(words[j].Text, Weighted(RevealBold), size);
    }

    (int, int) RevealWindow(IReadOnlyList<LyricWord> words, float size, double pos,
        int first, int end, int at, float d, float lineAlpha)
        => StyleBudgetWindow(first, end, at, j =>
            RevealCountShown(words, size, pos, first, end, j, d, lineAlpha));

    (int, int) RevealFit(IReadOnlyList<LyricWord> words, float size, double pos,
        int first, int end, float d, float lineAlpha, bool before)
        => StyleBudgetFit(first, end, before, j =>
            RevealCountShown(words, size, pos, first, end, j, d, lineAlpha));
    #endregion
}
