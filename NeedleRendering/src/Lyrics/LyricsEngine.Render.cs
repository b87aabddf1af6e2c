/*
 * Builds per-frame lists of Draw records for several lyric layouts and then renders them: a star
 * map of the current word group, a scrolling column of nearby words with optional bars and
 * pictures, typed code rows, and loading or status messages. Render keeps an offscreen layer
 * texture sized to the target and updates cover cross-fade and live-fade state in LyricsViewState.
 * It asks Layout for the draws and may skip the frame when the draw list and frame key match the
 * last frame. Otherwise it draws each Draw as a four-vertex strip into the layer, paints the
 * backdrop into the target, and composites the layer through a style-specific front shader with an
 * optional lens bulge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Needle.Localization;
using Needle.Lyrics;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Needle.Rendering.Lyrics;

public sealed partial class LyricsEngine : IDisposable
{
    /// <summary>
    /// Draws each word from the start of the current word's group up to the current word as a star,
    /// joined by links. It returns an empty list when there are no words or when clock.Index is
    /// negative.
    /// </summary>
    private List<Draw> Constellation(LyricsScene scene, float width, float height)
    {
        var output = new List<Draw>();
        IReadOnlyList<LyricWord> words = scene.Words;
        var clock = new WordClock(words, scene.Position);
        if (words.Count == 0 || clock.Index < 0)
        {
            return output;
        }

        var map = Stars(words);
        int current = clock.Index;
        // Looks up the current word's group through map.Group, then that group's first word
        // through map.GroupStart; earlier groups are not drawn.
        int first = map.GroupStart[map.Group[current]];
        float since = (float)clock.SinceStart;
        float fading = (float)clock.Shown(current);
        Vector3 now = Rgb(scene.Inks.Now);
        Vector3 past = Rgb(scene.Inks.Past);
        // Scatter widens the star area: at Scatter 0 it spans 55% of the width, at 1 it spans
        // 105%.
        float areaW = width * (0.55f + 0.5f * scene.Scatter);
        float areaH = height * 0.4f;
        // Stroke unit is 0.055% of the height, floored at 0.7: a height of 1080 gives 0.594, so
        // 0.7 is used, while 2160 gives 1.188.
        float unit = MathF.Max(height * 0.00055f, 0.7f);
        var m = new MetroMapScope { scene = scene, map = map, output = output, width = width, height = height, areaW = areaW, areaH = areaH, unit = unit, fading = fading };

        // Links need at least two drawn stars, so a group's first word draws none.
        if (first < current)
        {
            for (int index = first + 1; index <= current; index++)
            {
                bool newest = index == current;
                // Only the newest link animates: reach grows from 0 to 1 over the first 0.13 s
                // (0.065 s gives half length), and flash decays from 1 to 0 over 0.45 s, lifting
                // brightness from 0.62 toward 1 and blending the link ink between the past and now
                // inks.
                float reach = newest ? MathF.Min(since / 0.13f, 1f) : 1f;
                float flash = newest ? MathF.Max(1f - since / 0.45f, 0f) : 0f;
                float bright = 0.62f + 0.38f * flash;
                Vector3 linkInk = Mix(past, now, flash);
                var link = new LinkScope { ink = linkInk, bright = bright, reach = reach };
                AddLink(NodeOnScreen(index - 1, ref m), NodeOnScreen(index, ref m), ref m, ref link);
                // Some stars also link back to a second, earlier star given by map.Extra; it uses
                // the same animation values.
                if (map.Extra[index] is int extra)
                {
                    AddLink(NodeOnScreen(extra, ref m), NodeOnScreen(index, ref m), ref m, ref link);
                }
            }

            // For the first 0.2 s a sparkle rides the tip of the newest link; its alpha holds at
            // full until 0.13 s and then falls to zero at 0.2 s, so 0.165 s gives 0.5.
            if (since < 0.2f)
            {
                Glyph spark = SymbolGlyph("sparkle", height * 0.04f);
                if (spark != null)
                {
                    Vector2 from = NodeOnScreen(current - 1, ref m);
                    Vector2 to = NodeOnScreen(current, ref m);
                    Vector2 at = from + (to - from) * MathF.Min(since / 0.13f, 1f);
                    output.Add(Plain(spark, at, height * 0.028f, now,
                        (1f - MathF.Max(since - 0.13f, 0f) / 0.07f) * fading, since * 9f, 0f, 1f));
                }
            }
        }

        float shadow = WordShadow(scene.Backdrop);
        for (int index = first; index <= current; index++)
        {
            LyricWord word = words[index];
            bool big = map.Big[index];
            Vector2 star = NodeOnScreen(index, ref m);
            bool isCurrent = index == current;
            // Settle is 0 for the current word, ramps from 0 to 1 over 0.1 s for the word just
            // before it, and is 1 for older words; it drives the text from its start size to its
            // end size, so a big word at height 1000 shrinks from 125 to 47.
            float settle = isCurrent ? 0f : index == current - 1 ? MathF.Min(since / 0.1f, 1f) : 1f;
            float startSize = height * (big ? 0.125f : 0.05f);
            float endSize = height * (big ? 0.047f : 0.021f);
            float wanted = startSize + (endSize - startSize) * settle;
            float unitWidth = UnitWidth(word.Text, Face.Word);
            // Caps the size so the text spans at most 42% of the width; the 0.01 floor keeps an
            // empty measured width from dividing by zero.
            float size = MathF.Min(wanted, width * 0.42f / MathF.Max(unitWidth, 0.01f));
            Vector3 ink = Mix(now, past, settle);
            float restAlpha = big ? 0.82f : 0.7f;
            // The current word fades in over 0.05 s; the others fade from 1 down to restAlpha as
            // they settle, and all are scaled by the current word's shown value.
            float alpha = (isCurrent ? MathF.Min(since / 0.05f, 1f) : 1f + (restAlpha - 1f) * settle) * fading;
            // Seeding by word index gives each star a phase and speed that stay the same from
            // frame to frame, so each star twinkles on its own rhythm.
            float phase = Seeded(index, 11) * 6.28f;
            float speed = 1.3f + Seeded(index, 12) * 1.4f;
            float twinkle = 0.5f + 0.5f * MathF.Sin((float)scene.Time * speed + phase);
            // Burst decays over 0.22 s after the current word starts; it enlarges its star by up
            // to 1.5 times and lengthens its rays.
            float burst = isCurrent ? MathF.Max(1f - since / 0.22f, 0f) : 0f;
            float share = isCurrent ? 0.034f : big ? 0.024f : 0.017f;
            float starSize = height * share * (1f + 0.5f * burst);
            float ray = starSize * ((isCurrent ? 1.9f : 1.05f) + (isCurrent ? 0.5f : 0.75f) * twinkle + 2.2f * burst);
            float rayAlpha = ((isCurrent ? 0.85f : 0.3f) + (isCurrent ? 0.15f : 0.42f) * twinkle) * alpha;
            // Two crossed lines, one horizontal and one vertical, form each star's rays.
            AddLine(star - new Vector2(ray, 0f), star + new Vector2(ray, 0f), ink, rayAlpha, unit * 0.9f, unit * 3.4f, true, ref m);
            AddLine(star - new Vector2(0f, ray), star + new Vector2(0f, ray), ink, rayAlpha, unit * 0.9f, unit * 3.4f, true, ref m);

            if (isCurrent)
            {
                // Cubic ease-out over 0.2 s: at 0.1 s grow is 1 − 0.5³ = 0.875, so the ring radius
                // moves from 35% to full size of 4.4% of the height.
                float grow = 1f - MathF.Pow(1f - MathF.Min(since / 0.2f, 1f), 3f);
                float radius = height * 0.044f * (0.35f + 0.65f * grow);
                float glow = unit * 5f;
                // The quad half-size covers radius, stroke, and glow reach plus 2 pixels so the
                // ring's glow is not clipped at the quad edge.
                float half = radius + unit + glow * PtReach + 2f;
                output.Add(new Draw
                {
                    Glyph = lineGlyph,
                    Center = star,
                    Size = 1f,
                    Ink = now,
                    BarInk = now,
                    BarText = now,
                    Alpha = (0.5f + 0.5f * burst) * fading,
                    Stretch = new Vector2(half, half),
                    Glow = glow,
                    Shape = Shape.Ring,
                    Stroke = unit,
                    Radius = radius,
                });
            }

            Glyph sparkle = SymbolGlyph("sparkle", starSize);
            if (sparkle != null)
            {
                output.Add(Plain(sparkle, star, starSize, ink, alpha, 0f, 0f, isCurrent ? 1f : 0.35f + 0.5f * twinkle));
            }

            float textWidth = unitWidth * size;
            // Shifts the label against the star's horizontal map position (an X of 1 moves it left
            // by 35% of its width), then clamps it so the text stays 3% of the width inside both
            // screen edges.
            float textX = MathF.Min(
                MathF.Max(star.X + (map.Point[index].X - 0.5f) * -textWidth * 0.7f, textWidth / 2f + width * 0.03f),
                width - textWidth / 2f - width * 0.03f);
            // The label hangs below the star; the current word drops a further 1.8% of the height.
            float textY = star.Y + starSize * 0.6f + size * 0.62f + (isCurrent ? height * 0.018f : 0f);
            Glyph text = TextGlyph(word.Text, Face.Word, size);
            if (text != null)
            {
                output.Add(Plain(text, new Vector2(textX, textY), size, ink, alpha, 0f, shadow, isCurrent ? 0.3f + 0.6f * burst : 0f));
            }
        }

        return output;
    }

    /// <summary>
    /// Lays out the scrolling word column, visiting at most five words, from two before to two
    /// after clock.Index. Lens style ("bars") uses a smaller font, a narrower width limit, and bar
    /// backgrounds.
    /// </summary>
    private List<Draw> Draws(LyricsScene scene, float width, float height, double position, float weight)
    {
        var output = new List<Draw>();
        IReadOnlyList<LyricWord> words = scene.Words;
        if (words.Count == 0)
        {
            return output;
        }

        var clock = new WordClock(words, position);
        int from = Math.Max(clock.Index - 2, 0);
        int to = Math.Min(clock.Index + 2, words.Count - 1);
        // The range is empty when the whole window lies before the first word.
        if (from > to)
        {
            return output;
        }

        Vector3 now = Rgb(scene.Inks.Now);
        Vector3 past = Rgb(scene.Inks.Past);
        Vector3 next = Rgb(scene.Inks.Next);
        float shadow = WordShadow(scene.Backdrop);
        bool bars = scene.Style == LyricsStyle.Lens;
        float fontSize = height * (bars ? 0.18f : 0.26f);
        float maxWidth = width * (bars ? 0.56f : 0.86f);
        float since = (float)Math.Max(clock.SinceStart, 0d);
        // The now ink counts as colourful when its largest and smallest channels differ by more
        // than 0.14; grey inks get quiet bars below.
        bool colourful = MathF.Max(now.X, MathF.Max(now.Y, now.Z)) - MathF.Min(now.X, MathF.Min(now.Y, now.Z)) > 0.14f;
        // In Lens style, marks when the current word opens a new line; line changes then use the
        // special placement below.
        bool lineStart = bars && clock.Index >= 0 &&
                         (clock.Index == 0 || words[clock.Index].Line != words[clock.Index - 1].Line);

        for (int index = from; index <= to; index++)
        {
            LyricWord word = words[index];
            bool startsLine = index == 0 || word.Line != words[index - 1].Line;
            // Offset is the word's signed slot distance from the scroll position; negative values
            // sit above the centre line.
            float offset = (float)(index - clock.Scroll);
            float keep = 1f;
            if (lineStart)
            {
                // At a line start, the current word snaps to the centre slot and fades in over
                // 0.05 s. Earlier words are pulled down one slot, so the previous word also sits
                // at offset 0, and they fade out over 0.1 s.
                if (index == clock.Index)
                {
                    offset = 0f;
                    keep = MathF.Min(since / 0.05f, 1f);
                }
                else if (index < clock.Index)
                {
                    offset = index - clock.Index + 1;
                    keep = MathF.Max(1f - since / 0.1f, 0f);
                }
            }
            else if (bars && clock.Index >= 0 && index < clock.Index && word.Line != words[clock.Index].Line)
            {
                keep = 0f;
            }

            float distance = MathF.Min(MathF.Abs(offset), 1f);
            // Visibility is full within one slot and falls to zero at 1.5 slots, so an offset of
            // 1.25 gives 0.5; words at or below 0.002 are skipped.
            float visible = (float)clock.Shown(index) * MathF.Max(1f - MathF.Max(MathF.Abs(offset) - 1f, 0f) / 0.5f, 0f) * keep;
            if (visible <= 0.002f)
            {
                continue;
            }

            string symbol = scene.Pictures ? WordPictures.Symbol(word.Text) : null;
            float textWidth = UnitWidth(word.Text, Face.Word) * fontSize;
            float symbolSize = symbol == null ? 0f : fontSize * (bars ? 0.62f : TunnelIcon);
            float symbolRoom = symbol == null ? 0f : symbolSize * (bars ? 1.22f : 1.3f);
            // Fit scales the text and its picture room together so both stay within maxWidth.
            float fit = MathF.Min(1f, maxWidth / (textWidth + symbolRoom));
            // Words shrink with slot distance: by up to 66%, or in Lens style by 50% above and 62%
            // below.
            float shrink = offset < 0f ? (bars ? 0.5f : 0.66f) : (bars ? 0.62f : 0.66f);
            float scale = (1f - shrink * distance) * fit;
            float above = height * (bars ? 0.165f : 0.208f);
            float below = height * (bars ? 0.148f : 0.208f);
            // The centre line sits at scene.Centre as a fraction of the height, and each slot is
            // spaced by the above or below step.
            float y = height * (float)scene.Centre + (offset < 0f ? offset * above : offset * below);
            float size = fontSize * scale;
            // Only words that do not start a line drift sideways; the drift is seeded by word id,
            // scaled by Scatter, and grows with distance.
            float drift = !startsLine
                ? (Seeded(word.Id, 3) - 0.5f) * 2f * width * scene.Scatter * (0.14f + 0.08f * distance)
                : 0f;
            float tilt = (Seeded(word.Id, 1) - 0.5f) * 2f * scene.Tilt * 0.1f;
            // Swing adds a seeded tilt to the current word that decays exponentially with a 0.09 s
            // time constant.
            float swing = index == clock.Index
                ? (Seeded(word.Id, 2) - 0.5f) * 2f * scene.Tilt * 0.3f * MathF.Exp(-since / 0.09f)
                : 0f;
            // Rising gives a bar to words below offset 0.55, reaching full at 0.85. Opening gives
            // a bar to a line-starting word at or above the centre, fading out once its distance
            // passes about 0.45.
            float rising = bars && offset > 0.55f ? MathF.Min((offset - 0.55f) / 0.3f, 1f) : 0f;
            float opening = bars && startsLine && offset <= 0.01f ? MathF.Max(1f - distance * 2.2f, 0f) : 0f;
            float bar = MathF.Max(rising, opening);
            // Quiet bars are grey (0.87 on a White backdrop, otherwise 0.13) with the text in its
            // own ink. Loud bars use the now ink, with dark or white text chosen by the Rec. 709
            // luminance of that ink.
            bool quietBar = opening > rising || !colourful;
            Vector3 ink = offset < 0f ? Mix(now, past, distance) : Mix(now, bars ? now : next, distance);
            bool solid = scene.Backdrop == LyricsBackdrop.White;
            Vector3 barInk = quietBar ? new Vector3(solid ? 0.87f : 0.13f) : now;
            bool bright = now.X * 0.2126f + now.Y * 0.7152f + now.Z * 0.0722f > 0.5f;
            Vector3 barText = quietBar ? ink : bright ? new Vector3(0.05f, 0.05f, 0.09f) : new Vector3(1f);
            float fade = offset < 0f ? 1f - 0.2f * distance : 1f;
            float alpha = visible * fade * weight;
            // Below the centre, a word cross-fades to its barred form, complete by offset 0.5; the
            // two AddWord calls receive weights that always sum to one.
            float barShare = offset > 0f ? MathF.Min(offset * 2f, 1f) : 0f;
            bool symbolLeft = bars && Seeded(word.Id, 4) > 0.3f;
            float shownWidth = textWidth * scale;
            // In Lens style pictures stay fully shown; otherwise they fade out as the word moves
            // below the centre and are gone by offset 0.4.
            float symbolShare = symbol == null ? 0f : bars ? 1f : 1f - MathF.Min(MathF.Max(offset, 0f) * 2.5f, 1f);
            float push = symbolRoom * scale / 2f * symbolShare;
            // Shifts the text away from the picture's side by half of its scaled room, keeping the
            // pair centred.
            float textX = width / 2f + drift + (symbolLeft ? push : -push);

            AddWord(output, word, textX, y, size, tilt, swing, bar, ink, barInk, barText, alpha, shadow, false, 1f - barShare);
            AddWord(output, word, textX, y, size, tilt, swing, bar, ink, barInk, barText, alpha, shadow, true, barShare);

            if (symbol != null && symbolShare > 0f)
            {
                Glyph picture = SymbolGlyph(symbol, symbolSize * scale);
                if (picture != null)
                {
                    // Outside Lens style, the current word's picture pops in, its size following
                    // Overshoot over 0.26 s.
                    float pop = !bars && index == clock.Index
                        ? (float)Overshoot(Math.Min(clock.SinceStart / 0.26, 1d))
                        : 1f;
                    float gap = shownWidth / 2f + symbolRoom * scale * 0.6f;
                    float x = symbolLeft ? textX - gap : textX + gap;
                    float dim = bars ? index == clock.Index ? 0.85f : 0.45f : 1f;
                    output.Add(Plain(picture, new Vector2(x, y), symbolSize * scale * pop, ink,
                        alpha * symbolShare * dim, tilt + swing, shadow, 0f));
                }
            }
        }

        return output;
    }

    /// <summary>
    /// Draws rows from TerminalLayout: finished rows as coloured code runs, and unfinished rows as
    /// their typed prefix with an optional block cursor.
    /// </summary>
    private List<Draw> Terminal(LyricsScene scene, float width, float height)
    {
        var output = new List<Draw>();
        var clock = new WordClock(scene.Words, scene.Position);
        float lineHeight = height * 0.072f;
        // Every row's alpha follows the current word's shown value; before any word starts, alpha
        // is zero and all rows are skipped.
        float shown = clock.Index >= 0 ? (float)clock.Shown(clock.Index) : 0f;
        Vector3 now = Rgb(scene.Inks.Now);
        Vector3 past = Rgb(scene.Inks.Past);
        Vector3 cursor = Rgb(scene.Inks.Cursor);
        float cell = UnitWidth("0", Face.Mono);

        foreach (TerminalLayout.Row row in TerminalLayout.Rows(clock))
        {
            var (scale, offset, opacity) = TerminalLayout.Look(row.Slot);
            // Finished rows count the columns of all code parts; typing rows count the plain text
            // plus one cell for the cursor.
            int columns = row.Finished
                ? row.Line.Code.Sum(part => CodeLine.Length(part.Item1))
                : CodeLine.Length(row.Line.Plain) + 1;
            // Assumes 0.6 line heights per column, then scales long rows down to 86% of the width
            // and applies the slot's scale.
            float natural = columns * lineHeight * 0.6f;
            float fit = MathF.Min(1f, width * 0.86f / natural) * (float)scale;
            float alpha = (float)opacity * shown;
            if (alpha <= 0.002f)
            {
                continue;
            }

            float size = lineHeight * fit;
            float step = cell * size;
            float left = width / 2f - columns * step / 2f;
            float y = height * ((float)scene.Centre + (float)offset);
            // Rows in slots above −0.5 use the now ink and glow; older rows use the past ink
            // without glow.
            bool live = row.Slot > -0.5;
            Vector3 textInk = live ? now : past;
            float glow = live ? 0.45f : 0f;
            int at = 0;

            // Draws one run centred over its columns and always advances the column counter, even
            // for blank or invisible runs, so later runs stay aligned.
            void Run(string text, Vector3 colour, float runAlpha)
            {
                int length = CodeLine.Length(text);
                if (length > 0 && text.Trim().Length > 0 && runAlpha > 0.002f)
                {
                    Glyph glyph = TextGlyph(text, Face.Mono, size);
                    if (glyph != null)
                    {
                        output.Add(Plain(glyph, new Vector2(left + (at + length / 2f) * step, y), size, colour, runAlpha, 0f, 0f, glow));
                    }
                }
                at += length;
            }

            if (row.Finished)
            {
                foreach (var (text, kind) in row.Line.Code)
                {
                    Vector3 colour = kind switch
                    {
                        CodeLine.Kind.Keyword => cursor,
                        CodeLine.Kind.Plain => textInk,
                        _ => past,
                    };
                    // Comments are drawn at 55% alpha; keywords use the cursor ink, and any other
                    // kind uses the past ink.
                    Run(text, colour, alpha * (kind == CodeLine.Kind.Comment ? 0.55f : 1f));
                }
                continue;
            }

            // Flattens the first row.Typed character entries into one string, drawn as the typed
            // prefix.
            Run(new string(WordTiming.Characters(row.Line.Plain).Take(row.Typed).SelectMany(c => c).ToArray()), textInk, alpha);
            if (row.Block)
            {
                Run("█", cursor, alpha);
            }
        }

        return output;
    }

    /// Whether any draw of the list can be seen.
    static bool Shows(List<Draw> draws)
    {
        foreach (Draw draw in draws) if (draw.Alpha > 0.002f) return true;
        return false;
    }

    /// <summary>
    /// While loading, draws three bouncing rings; for other statuses it draws one localized message
    /// line at the centre.
    /// </summary>
    private List<Draw> Message(LyricsScene scene, float width, float height)
    {
        var output = new List<Draw>();
        if (scene.Status == LyricsStatus.Loading)
        {
            float scale = height / 500f;
            for (int dot = 0; dot < 3; dot++)
            {
                // Each dot runs 1.4 cycles per second, offset by 0.18 cycle from its neighbour;
                // only the positive half of the sine lifts and brightens it.
                float bounce = MathF.Sin((float)((scene.Time * 1.4 - dot * 0.18) * 2d * Math.PI));
                // Dots are spaced 11 units apart and rise up to 5 units, with a unit equal to
                // height / 500.
                var center = new Vector2(width / 2f + (dot - 1) * 11 * scale, height / 2f - MathF.Max(bounce, 0f) * 5f * scale);
                output.Add(new Draw
                {
                    Glyph = lineGlyph,
                    Center = center,
                    Size = 1f,
                    Ink = Vector3.One,
                    BarInk = Vector3.One,
                    BarText = Vector3.One,
                    Alpha = 0.45f + 0.55f * MathF.Max(bounce, 0f),
                    Stretch = new Vector2(3f * scale + 2f),
                    Shape = Shape.Ring,
                    Stroke = 3f * scale,
                    Radius = 0f,
                });
            }
            return output;
        }

        // Any status not listed falls back to the no-lyrics message.
        string key = scene.Status switch
        {
            LyricsStatus.Plain => "Lyrics.NotTimed",
            LyricsStatus.Instrumental => "Lyrics.Instrumental",
            LyricsStatus.Unavailable => "Lyrics.Unavailable",
            _ => "Lyrics.NoLyrics",
        };
        float size = height * 0.03f;
        float shadow = scene.Backdrop == LyricsBackdrop.Live ? WordShadow(LyricsBackdrop.Live) : 0f;
        Glyph glyph = TextGlyph(Strings.Get(key, null), Face.Message, size);
        if (glyph != null)
        {
            output.Add(Plain(glyph, new Vector2(width / 2f, height * (float)scene.Centre), size, Vector3.One, 0.7f, 0f, shadow, 0f));
        }
        return output;
    }

    public void Render(LyricsScene scene, LyricsViewState state, ID3D11RenderTargetView target, int width, int height, float step)
    {
        bool lines = scene.LinesColumn && scene.Style == LyricsStyle.Lines;
        bool live = !lines && scene.Backdrop == LyricsBackdrop.Live;

        // Recreates the layer and its two views on the first frame or after a resize;
        // state.Dispose releases the old ones first.
        if (state.Layer is null || state.Width != width || state.Height != height)
        {
            state.Dispose();
            var description = new Texture2DDescription(Format.R8G8B8A8_UNorm, (uint)width, (uint)height, 1, 1,
                BindFlags.RenderTarget | BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None, 1, 0,
                ResourceOptionFlags.None);
            state.Layer = device.CreateTexture2D(description);
            state.LayerTarget = device.CreateRenderTargetView(state.Layer);
            state.LayerView = device.CreateShaderResourceView(state.Layer);
            state.Width = width;
            state.Height = height;
        }

        CoverTexture cover = lines ? null : Cover(scene.Artwork);
        // When the cover changes, the old cover becomes the fade-out source, but only after the
        // first frame; with no previous cover the fade starts complete.
        if (!ReferenceEquals(cover, state.Cover) || !state.Started)
        {
            state.Previous = state.Started ? state.Cover : null;
            state.Cover = cover;
            state.Fade = state.Previous == null ? 1f : 0f;
            state.Started = true;
        }
        // The cover cross-fade takes 0.6 s: with a step of 1/60 it completes in 36 frames.
        state.Fade = MathF.Min(state.Fade + step / 0.6f, 1f);
        if (state.Fade >= 1f)
        {
            state.Previous = null;
        }
        // Drops the previous cover once it is no longer held in covers.
        if (state.Previous != null && !covers.Contains(state.Previous))
        {
            state.Previous = null;
        }
        if (live || lines)
        {
            state.Previous = null;
            state.Fade = 1f;
        }

        bool liveStarts = live && state.WasLive == false;
        state.WasLive = live;
        // LiveFade restarts at 0 when the live backdrop begins, reaches 1 after 0.3 s, and is held
        // at 1 while not live.
        state.LiveFade = !live ? 1f : liveStarts ? 0f : MathF.Min(state.LiveFade + step / 0.3f, 1f);

        float w = width;
        float h = height;
        var clock = new WordClock(scene.Words, scene.Position);
        // Arriving covers the first 0.26 s of the current word; it changes the value passed to
        // Layout and feeds the frame key and the lens swell.
        bool arriving = scene.Words.Count > 0 && clock.Index >= 0 && clock.SinceStart < 0.26;
        bool engine = LyricsLook.UsesEngine(scene.Style);
        // Stamps this frame's pass so TrimGlyphs can tell which glyphs were used.
        renderPass = ++glyphPass;
        List<Draw> draws = Layout(scene, w, h, arriving ? 9 : 1);

        // Moving marks backdrops that animate on their own; the frame comparison is skipped and
        // forgotten for them.
        bool moving = live
            ? state.LiveFading
            : !lines && (state.Previous != null || scene.Backdrop == LyricsBackdrop.Aura ||
                         scene.Backdrop == LyricsBackdrop.Cover && scene.Style != LyricsStyle.Lines);
        bool ambient = scene.Status == LyricsStatus.Synced && LyricsLook.Ambient(scene.Style);
        state.AmbientMoving = false;
        if (!moving && (state.SkipSame || ambient))
        {
            // When an ambient style shows nothing visible, it compares against NoDraws, so frames
            // with nothing visible compare equal.
            List<Draw> shown = ambient && !Shows(draws) ? NoDraws : draws;
            bool same = state.Last.Same(shown, new LyricsLastFrame.Key(width, height, scene.Style, scene.Backdrop,
                live || lines ? null : state.Cover, scene.Bulge, scene.Centre, scene.CoverInWords, arriving,
                live ? scene.LiveFilm : 0f));
            state.AmbientMoving = ambient && !same && shown.Count > 0;
            if (state.SkipSame && same)
            {
                // A skipped frame still trims glyphs against this pass before returning.
                TrimGlyphs(renderPass);
                state.Skip(true);
                return;
            }
        }
        else
        {
            state.Last.Forget();
        }
        state.Skip(false);

        // Builds mip chains for views queued in needsMips before any draw samples them, then
        // empties the queue.
        foreach (ID3D11ShaderResourceView view in needsMips)
        {
            context.GenerateMips(view);
        }
        needsMips.Clear();

        var viewport = new Viewport(0f, 0f, w, h, 0f, 1f);
        context.RSSetViewport(viewport);
        context.RSSetState(raster);
        context.IASetInputLayout(null);
        context.PSSetSampler(0, sampler);
        context.OMSetRenderTargets(state.LayerTarget, null);
        // Clears the layer to transparent so only this frame's words are composited.
        context.ClearRenderTargetView(state.LayerTarget, new Color4(0f, 0f, 0f, 0f));
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
        context.VSSetShader(wordV);
        context.OMSetBlendState(wordBlend);
        context.VSSetConstantBuffer(0, wordBuffer);
        context.PSSetConstantBuffer(0, wordBuffer);

        // Switches the pixel shader only when the effect variant changes, so runs of draws with
        // the same variant share a shader.
        int variant = -1;
        foreach (Draw draw in draws)
        {
            int effectVariant = LyricsFx.Variant(draw.Effect);
            if (effectVariant != variant)
            {
                context.PSSetShader(WordShader(draw.Effect));
                variant = effectVariant;
            }

            bool isGlyph = draw.Shape == Shape.Glyph;
            // A non-zero Piece selects a sub-rectangle of the glyph texture and scales the
            // half-size by that rectangle's extent.
            bool pieced = draw.Piece != default(Vector4);
            var uniforms = new WordUniforms
            {
                Center = draw.Center,
                Half = draw.Stretch ?? draw.Glyph.Half * draw.Size *
                       (pieced ? new Vector2(draw.Piece.Z - draw.Piece.X, draw.Piece.W - draw.Piece.Y) : Vector2.One),
                UvRect = pieced ? draw.Piece : new Vector4(0f, 0f, 1f, 1f),
                Effect = draw.Effect,
                FxTime = (float)scene.Time,
                Fx = draw.Fx,
                Viewport = new Vector2(w, h),
                BarPad = isGlyph
                    ? new Vector2(draw.Size * 0.09f, draw.Size * 0.02f)
                    : new Vector2(draw.Taper ? 1f : 0f, 0f),
                Ink = new Vector4(draw.Ink, 1f),
                BarInk = new Vector4(draw.BarInk, 1f),
                TextRect = isGlyph ? draw.Glyph.TextRect : new Vector4(draw.Radius, 0f, 0f, 0f),
                BarText = new Vector4(draw.BarText, 1f),
                Shadow = draw.Shadow,
                Alpha = draw.Alpha,
                Bar = draw.Bar,
                Corner = draw.Size * 0.05f,
                Angle = draw.Angle,
                Glow = draw.Glow,
                Shape = (int)draw.Shape,
                Stroke = draw.Stroke,
            };
            Set(wordBuffer, in uniforms);
            context.PSSetShaderResource(0, draw.Glyph.View);
            context.Draw(4, 0);
        }
        TrimGlyphs(renderPass);

        context.OMSetRenderTargets(target, null);
        // Live and lines backdrops leave the target transparent; the others start from opaque
        // black.
        context.ClearRenderTargetView(target, live || lines ? new Color4(0f, 0f, 0f, 0f) : new Color4(0f, 0f, 0f, 1f));
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.VSSetShader(fullscreen);
        context.PSSetShader(backF);
        context.OMSetBlendState(backBlend);
        context.PSSetConstantBuffer(0, backBuffer);

        bool plainBack = PlainBackdrop(scene.Backdrop);
        // Picks the backdrop shader mode; a Cover backdrop in Lines style uses mode 4.
        int mode = live ? 6 : scene.Backdrop switch
        {
            LyricsBackdrop.Cover => scene.Style == LyricsStyle.Lines ? 4 : 0,
            LyricsBackdrop.Aura => 1,
            LyricsBackdrop.Black => 2,
            LyricsBackdrop.White => 3,
            LyricsBackdrop.Live => 6,
            _ => 2,
        };

        if (live)
        {
            context.OMSetBlendState(frontBlend);
            context.PSSetShaderResource(0, blank);
            context.PSSetShaderResource(1, blank);
            // As the live backdrop begins, a black layer (mode 2) fades out over the 0.3 s of
            // LiveFade before the film is drawn.
            if (state.LiveFading)
            {
                var fadeOut = new BackUniforms
                {
                    Aspect = w / h,
                    Time = 0f,
                    Mode = 2,
                    Alpha = 1f - state.LiveFade,
                    Width = w,
                    Height = h,
                };
                Set(backBuffer, in fadeOut);
                context.Draw(3, 0);
            }

            var film = new BackUniforms
            {
                Aspect = w / h,
                Time = 0f,
                Mode = 6,
                Alpha = scene.LiveFilm,
                Width = w,
                Height = h,
            };
            Set(backBuffer, in film);
            context.Draw(3, 0);
        }
        else if (!lines)
        {
            // The previous cover is drawn fully, and the new one is drawn over it at the fade's
            // alpha.
            if (state.Previous != null)
            {
                DrawCover(state.Previous, 1f, scene, w, h, mode, plainBack);
            }
            DrawCover(state.Cover, state.Previous == null ? 1f : state.Fade, scene, w, h, mode, plainBack);
        }

        context.PSSetShader(FrontShader(scene.Style));
        context.OMSetBlendState(frontBlend);
        context.PSSetConstantBuffer(0, frontBuffer);

        // Lens stays −1 unless the style is Lens and synced. Otherwise it is scaled by Bulge and
        // swells in a half-sine over 0.24 s for arriving words that do not start a line, so a
        // Bulge of 1 peaks at 7.6 at 0.12 s.
        float lens = -1f;
        if (scene.Style == LyricsStyle.Lens && scene.Status == LyricsStatus.Synced)
        {
            bool lineStart = clock.Index >= 0 &&
                             (clock.Index == 0 || scene.Words[clock.Index].Line != scene.Words[clock.Index - 1].Line);
            float swell = arriving && !lineStart
                ? MathF.Sin((float)Math.Min(clock.SinceStart / 0.24, 1d) * MathF.PI)
                : 0f;
            lens = scene.Bulge * (3.2f + 4.4f * swell);
        }

        // Cover fill inside the words needs an engine style, CoverInWords, and a plain backdrop.
        float fill = engine && scene.CoverInWords && plainBack ? 1f : 0f;
        var front = new FrontUniforms
        {
            Aspect = w / h,
            Lens = lens,
            Centre = (float)scene.Centre,
            Fill = fill,
            Style = (int)scene.Style,
            Time = (float)scene.Time,
        };
        Set(frontBuffer, in front);
        context.PSSetShaderResource(0, state.LayerView);
        context.PSSetShaderResource(1, state.Cover?.Picture ?? blank);
        context.Draw(3, 0);
        // Unbinds both inputs so the layer is not still bound as a shader resource when it becomes
        // the render target next frame.
        context.PSSetShaderResource(0, null);
        context.PSSetShaderResource(1, null);
    }
}
