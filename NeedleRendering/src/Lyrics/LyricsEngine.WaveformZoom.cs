/*
 * Lays out two lyric display modes as lists of Draw records: a waveform, where words ride a curve
 * shaped by three music bands and blur along their own motion, and a zoom, where a following word
 * can sit inside a hole in the previous word's glyphs while a camera flies down that chain. The
 * waveform pass places words at the current moment and one shutter interval earlier through
 * WavePlace, compares the two placements to choose how many faded copies to draw, and reuses the
 * waveNow, waveThen, waveScratch and waveCopies lists, clearing them before it returns. The zoom
 * pass turns playback time into a continuous word position z with ZoomZ, builds a five-slot chain
 * of nested frames around floor(z) with ZoomBuild, and asks ZoomCamera for a complex scale and
 * centre at that z. Shape analysis, hole fits and per-word blend widths are cached in zoomShapes,
 * zoomHoles and zoomBetas, and zoomBetas is emptied whenever a different word list arrives.
 */
using System.Numerics;
using Needle.Lyrics;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using DxgiFormat = Vortice.DXGI.Format;

namespace Needle.Rendering.Lyrics;

public sealed partial class LyricsEngine : IDisposable
{
    // ── Waveform ──────────────────────────────────────────────────
    List<Draw> LayoutWaveform(LyricsScene scene, float w, float h, int samples)
    {
        // Soft clamp: close to x while x is small and never beyond most in magnitude; e.g.
        // Soft(0.065, 0.065) = 0.065·tanh(1) ≈ 0.0495.
        static float Soft(float x, float most) => most * MathF.Tanh(x / most);

        var output = new List<Draw>();
        var words = scene.Words;
        if (words.Count == 0) return output;

        // span is capped at three quarters of the width and swing at 0.5625 of it; on a 1920×1080
        // frame both come out at 1080.
        float span = MathF.Min(h, w * 0.75f);
        float swing = MathF.Min(h, w * 0.5625f);
        float unit = WaveUnit(w, h);
        // rest is the wave's baseline y: scene.Centre as a fraction of the height, moved down by
        // 4.5% of span.
        float rest = h * (float)scene.Centre + span * 0.045f;
        var (bass, mid, treble, energy) = WaveMusic(scene);
        // One amplitude per layer, each a floor plus a music-driven term, soft clamped and scaled
        // by swing; with bass and energy at 0 the first is about 0.00998·swing.
        var amp = new Vector3(
            swing * Soft(0.01f + 0.05f * bass + 0.03f * energy, 0.065f),
            swing * Soft(0.005f + 0.019f * mid, 0.024f),
            swing * Soft(0.0015f + 0.008f * treble, 0.012f));
        var phase = new Vector3(
            WavePhase(scene.Time, WaveRunBass),
            WavePhase(scene.Time, WaveRunMid),
            WavePhase(scene.Time, WaveRunTop));
        // The same curve value goes to WavePlace and WaveWordDraw, so words and wave lines share
        // one shape.
        var curve = new WaveCurve(w, unit, rest, amp, phase);
        bool onWhite = scene.Backdrop == LyricsBackdrop.White;

        Vector3 now = Rgb(scene.Inks.Now);
        Vector3 past = Rgb(scene.Inks.Past);
        Vector3 next = Rgb(scene.Inks.Next);
        float shadow = WordShadow(scene.Backdrop);
        float wordShadow = MathF.Min(shadow * 1.4f, 0.75f);
        // px is 1 per 1080 pixels of height with a floor of 0.6; every stroke, glow and band width
        // below is scaled by it.
        float px = MathF.Max(h / 1080f, 0.6f);
        float band = swing * 0.15f + 32f * px;
        // piece is the box from rest − band to rest + band across the full width, handed to both
        // wave draws.
        var piece = new Vector4(0f, rest - band, w, rest + band);

        // Emits one wave line with the line glyph and effect 19; the three amplitudes go in Fx.XYZ
        // with the layer selector which in W, and the phases in BarInk, the same values given to
        // curve.
        void Wave(Vector3 ink, float half, float reach, float alpha, float which) =>
            output.Add(new Draw
            {
                Glyph = lineGlyph,
                Center = new Vector2(w / 2f, rest),
                Size = half,
                Ink = ink,
                BarInk = phase,
                BarText = new Vector3(rest, onWhite ? 0f : 1f, 0f),
                Shadow = shadow,
                Alpha = alpha,
                Stretch = new Vector2(w / 2f, band),
                Glow = reach,
                Piece = piece,
                Effect = 19f,
                Fx = new Vector4(amp, which),
            });

        // The back layer is added first: its ink blends past toward next, then 25% toward now. The
        // front layer's alpha rises with energy from 0.86 to 1 at energy 1.
        Wave(Mix(Mix(past, next, 0.3f), now, 0.25f), 0.5f * px, 6f * px, onWhite ? 0.7f : 0.85f, -2f);
        Wave(now, 0.8f * px, 9f * px, 0.86f + 0.14f * energy, -1f);

        // placed is the waveNow field itself; it is sorted in place below and cleared at the end.
        var placed = waveNow;
        WavePlace(scene, in curve, scene.Position, w, span, placed);
        // waveThen holds the layout one WaveShutter earlier; pairing entries by J gives each
        // word's motion over that interval.
        WavePlace(scene, in curve, scene.Position - WaveShutter, w, span, waveThen);

        // The fastest settled word sets how many shutter copies every settled word gets.
        float fastest = 0f;
        foreach (var word in placed)
        {
            // Only words whose WaveTracked is above 0.99 count here; the inner loop stops at the
            // first earlier entry with the same J.
            if (WaveTracked(word.Rise) > 0.99f)
            {
                foreach (var before in waveThen)
                {
                    if (word.J == before.J)
                    {
                        fastest = MathF.Max(fastest, WaveMoved(in word, in before));
                        break;
                    }
                }
            }
        }
        // e.g. fastest 10 → ceil(10 / 3) = 4 copies; any motion under 2 keeps a single draw.
        int copies = WaveCopies(fastest);

        // The ring follows the last word started at the current position.
        int singing = WaveLastStarted(words, scene.Position);
        float ring = 0f;
        foreach (var word in placed)
            if (word.J == singing)
                ring = MathF.Min(word.Rise, 1f) * word.Alpha;
        if (ring > 0.01f)
        {
            // Stroke and glow widen with energy; on a white backdrop the glow stays at 3·px.
            float stroke = px * (2.4f + 1.8f * energy);
            float glow = px * (onWhite ? 3f : 8f + 6f * energy);
            // The ring is centred on the wave at x = w/2, with curve.Y giving its height there;
            // Stretch is one square half-size covering stroke plus glow.
            output.Add(new Draw
            {
                Glyph = lineGlyph,
                Center = new Vector2(w / 2f, curve.Y(w / 2f)),
                Size = 1f,
                Ink = now,
                BarInk = now,
                BarText = now,
                Alpha = ring * (onWhite ? 0.8f : 0.95f),
                Stretch = new Vector2(stroke + glow * 2.4f + 2f),
                Glow = glow,
                Shape = Shape.Ring,
                Stroke = stroke,
                Radius = 0f,
            });
        }

        // Copy c samples c/copies of a shutter before now, so with 4 copies that is a quarter, a
        // half and three quarters back.
        for (int c = 1; c < copies; c++)
        {
            // waveCopies grows to copies − 1 lists as needed and keeps them for later frames.
            while (waveCopies.Count < c)
                waveCopies.Add(new List<WaveWord>(24));
            WavePlace(scene, in curve, scene.Position - c * WaveShutter / copies, w, span, waveCopies[c - 1]);
        }

        // Ascending Rise with ties broken by J, so higher-rise words are added to output later.
        placed.Sort((a, b) => a.Rise != b.Rise ? a.Rise.CompareTo(b.Rise) : a.J.CompareTo(b.J));
        foreach (var word in placed)
        {
            var glyph = TextGlyph(words[word.J].Text, Face.W700, word.Big);
            // A word whose text yields no glyph is skipped along with all its copies.
            if (glyph == null) continue;

            float tracked = WaveTracked(word.Rise);
            if (tracked > 0.99f)
            {
                // copies layers each at share cover 1 − (1 − share)^copies = 0.95 together; e.g. 4
                // copies → share ≈ 0.527.
                float share = copies == 1 ? 1f : 1f - MathF.Pow(0.05f, 1f / copies);
                output.Add(WaveWordDraw(glyph, in word, in curve, wordShadow, word.Alpha * share));
                for (int c = 1; c < copies; c++)
                {
                    // A copy list that lacks this word's J adds nothing for that copy.
                    foreach (var copy in waveCopies[c - 1])
                    {
                        if (copy.J == word.J)
                        {
                            output.Add(WaveWordDraw(glyph, in copy, in curve, wordShadow, copy.Alpha * share));
                            break;
                        }
                    }
                }
            }
            else
            {
                // A word still rising blurs by its own motion, scaled by how far it tracks the wave.
                float moved = 0f;
                foreach (var before in waveThen)
                {
                    if (before.J == word.J)
                    {
                        // The motion is scaled by tracked, so a word that follows the wave less
                        // gets fewer copies.
                        moved = WaveMoved(in word, in before) * tracked;
                        break;
                    }
                }
                int own = WaveCopies(moved);
                float share = own == 1 ? 1f : 1f - MathF.Pow(0.05f, 1f / own);
                output.Add(WaveWordDraw(glyph, in word, in curve, wordShadow, word.Alpha * share));
                for (int c = 1; c < own; c++)
                {
                    // Each copy reruns WavePlace for the whole scene into waveScratch, with the
                    // shutter shortened by tracked, and keeps only this word's entry.
                    WavePlace(scene, in curve, scene.Position - c * WaveShutter * tracked / own, w, span, waveScratch);
                    foreach (var copy in waveScratch)
                    {
                        if (copy.J == word.J)
                        {
                            output.Add(WaveWordDraw(glyph, in copy, in curve, wordShadow, copy.Alpha * share));
                            break;
                        }
                    }
                }
            }
        }

        // The reused lists are emptied here so the next frame starts from nothing.
        waveNow.Clear();
        waveThen.Clear();
        waveScratch.Clear();
        foreach (var list in waveCopies)
            list.Clear();
        return output;
    }

    /// <summary>
    /// 1 − 0.7·WaveSmooth(0.2, 0.8, rise); it stays above the 0.99 used by LayoutWaveform only
    /// while that smooth term is under about 0.014.
    /// </summary>
    static float WaveTracked(float rise) => 1f - 0.7f * WaveSmooth(0.2f, 0.8f, rise);

    /// <summary>
    /// Distance between centres in pixels plus the change in size weighted by half of a.Natural.
    /// </summary>
    static float WaveMoved(in WaveWord a, in WaveWord b) =>
        (a.Center - b.Center).Length() + MathF.Abs(a.Size - b.Size) * a.Natural / 2f;

    /// <summary>
    /// e.g. 2 → ceil(0.67) = 1, clamped up to 2; 10 → 4; 30 → 10, clamped down to 8.
    /// </summary>
    static int WaveCopies(float moved) =>
        moved < 2f ? 1 : Math.Clamp((int)MathF.Ceiling(moved / 3f), 2, 8);

    /// <summary>
    /// Builds the Draw for one placed word, padding Piece vertically by how far the wave bends away
    /// from the word's straight tangent along its length.
    /// </summary>
    static Draw WaveWordDraw(Glyph glyph, in WaveWord at, in WaveCurve wave, float shadow, float alpha)
    {
        float cos = MathF.Cos(at.Angle);
        float length = glyph.TextRect.Z * glyph.Half.X * at.Size;
        float slope = MathF.Tan(at.Angle);
        float mid = wave.Offset(at.Bx);
        // How far the wave strays from the word's tangent along its length.
        float sag = 0f;
        // Samples i = ±1 and ±2 give dx = ±length·cos/2 and ±length·cos; each gap from the tangent
        // is multiplied by cos to turn a vertical gap into a perpendicular one.
        for (int i = -2; i <= 2; i++)
        {
            if (i == 0) continue;
            float dx = length * i / 2f * cos;
            sag = MathF.Max(sag, MathF.Abs((wave.Offset(at.Bx + dx) - mid - slope * dx) * cos));
        }
        // pad is sag in units of the glyph's drawn height (at least 1), times Bend, plus 0.01;
        // e.g. Bend 1, sag 6, height 40 → 0.16.
        float pad = at.Bend * sag / MathF.Max(2f * glyph.Half.Y * at.Size, 1f) + 0.01f;
        return new Draw
        {
            Glyph = glyph,
            Center = at.Center,
            Size = at.Size,
            Ink = at.Ink,
            BarInk = wave.Phase,
            BarText = new Vector3(wave.Rest, at.Bx, 0f),
            Shadow = shadow,
            Alpha = alpha,
            Angle = at.Angle,
            Glow = at.Glow,
            Piece = new Vector4(0f, -pad, 1f, 1f + pad),
            Effect = 19f,
            Fx = new Vector4(wave.Amp, at.Bend),
        };
    }

    // ── Zoom ──────────────────────────────────────────────────────

    /// <summary>
    /// The five words around the live one as nested frames: slot i holds word First + i, its rest
    /// size, ink point and beta, its frame's scale A (and log LnA) and place P, the centre of its ink
    /// and the log of the camera that shows it.
    /// </summary>
    sealed class ZoomChain
    {
        /// <summary>
        /// Word index held by slot 0; ZoomBuild sets it to n − 2, so slot 2 is word n and end slots
        /// can index before the first word or past the last.
        /// </summary>
        public int First;
        /// <summary>
        /// Rest comes from ZoomRest and Beta from ZoomBeta; Beta later sets how wide ZoomCamera
        /// blends around each word.
        /// </summary>
        public readonly float[] Rest = new float[5], Beta = new float[5];
        /// <summary>
        /// One complex multiply applies the scale |A| and the turn arg A together, so a point p in
        /// a word's space lies at P + A·p in chain space.
        /// </summary>
        public readonly Complex[] Ink = new Complex[5], LnA = new Complex[5], A = new Complex[5], P = new Complex[5],
            Centre = new Complex[5], Ln = new Complex[5];
    }

    /// <summary>The camera: its scale and turn as one complex number, and the point it looks at.</summary>
    readonly record struct ZoomCam(Complex Scale, Complex Centre);

    /// <summary>Where a child word sits in its parent's hole, the scale it fits at and the hole's size.</summary>
    readonly record struct ZoomHoleFit(Complex At, float Fit, float Across, float Down);

    /// <summary>
    /// A word's shape at size 1 about its centre: the ink box, and a grid of cells (from X0, Y0 by
    /// Step) with each cell's room across and down, its kind of hole and a summed-area table of ink.
    /// </summary>
    sealed class ZoomShape
    {
        /// <summary>
        /// The ink box at size 1; HalfWidth bounds how far from x = 0 ZoomHole searches.
        /// </summary>
        public float Left, Right, Top, Bottom, HalfWidth;
        public int Columns, Rows;
        /// <summary>
        /// Cell (col, row) has its centre at X0 + col·Step, Y0 + row·Step.
        /// </summary>
        public float X0, Y0, Step;
        /// <summary>
        /// Across, Down and Kind are indexed row·Columns + col.
        /// </summary>
        public float[] Across = [], Down = [];
        public byte[] Kind = [];
        /// <summary>
        /// Inked has (Columns + 1)·(Rows + 1) entries, read by Clear as prefix sums of ink.
        /// </summary>
        public int[] Inked = [];

        /// <summary>The middle of the ink, where a child word with no hole rests.</summary>
        public Complex Ink => new((Left + Right) / 2f, (Top + Bottom) / 2f);

        /// <summary>Whether cells x0 to x1 and y0 to y1 (ends excluded) lie in the grid and hold no ink.</summary>
        public bool Clear(int x0, int y0, int x1, int y1)
        {
            // A box that leaves the grid counts as not clear, so no hole can spill past the grid.
            if (x0 < 0 || y0 < 0 || x1 > Columns || y1 > Rows) return false;
            int w = Columns + 1;
            // Four corner lookups give the rectangle's ink count; e.g. x0 = 1, y0 = 1, x1 = 3, y1
            // = 2 covers cells 1 and 2 of row 1.
            return Inked[y1 * w + x1] - Inked[y0 * w + x1] - Inked[y1 * w + x0] + Inked[y0 * w + x0] == 0;
        }
    }
    /// <summary>
    /// Draws up to three words, the one at floor(z) and the two after it, each scaled, turned and
    /// placed by the camera, with motion blur against a camera sampled a moment earlier.
    /// </summary>
    List<Draw> LayoutZoom(LyricsScene scene, float w, float h, int samples)
    {
        var output = new List<Draw>();
        var words = scene.Words;
        if (words.Count == 0) return output;
        // zoomBetas is keyed only by word index, so it is reset when a different list instance
        // arrives.
        if (!ReferenceEquals(zoomSong, words))
        {
            zoomSong = words;
            zoomBetas.Clear();
        }

        double t = scene.Position;
        var clock = new WordClock(words, t);
        double z = ZoomZ(words, t, out _);
        // first is −1 until the first word's glide completes.
        int first = Math.Clamp((int)Math.Floor(z), -1, words.Count - 1);
        var chain = ZoomBuild(scene, first, w, h);
        var cam = ZoomCamera(chain, z);
        var eye = new Complex(w / 2f, h * scene.Centre);
        Vector3 now = Rgb(scene.Inks.Now);
        Vector3 past = Rgb(scene.Inks.Past);
        Vector3 next = Rgb(scene.Inks.Next);
        float shadow = WordShadow(scene.Backdrop);
        bool onWhite = scene.Backdrop == LyricsBackdrop.White;
        float carried = 1f;

        // Only slots 2 to 4 are drawn; slots 0 and 1 exist so ZoomCamera can blend toward earlier
        // flights.
        for (int s = Math.Max(first, 0); s <= Math.Min(first + 2, words.Count - 1); s++)
        {
            int slot = s - chain.First;
            var word = words[s];
            // gone is how far the camera has passed word s; e.g. z = 3.4, s = 3 → 0.4, and
            // negative for words still ahead.
            float gone = (float)(z - s);
            Complex a = cam.Scale * chain.A[slot];
            float size = (float)a.Magnitude;
            float shown = (float)clock.Shown(s);
            // For words after clock.Index, shown is multiplied into carried, so a later word is
            // never more visible than the ones before it.
            if (s > clock.Index)
                shown = carried = carried * shown;
            // Fades in as the on-screen size grows from 5 to 10; fades out as gone runs from 0.12
            // to 0.62.
            float alpha = shown * ZoomSmooth(5f, 10f, size);
            if (gone > 0f)
                alpha *= 1f - ZoomSmooth(0.12f, 0.62f, gone);
            // The negated test also skips a NaN alpha.
            if (!(alpha > 0.003f)) continue;

            var glyph = TextGlyph(word.Text, Face.W700, chain.Rest[slot]);
            if (glyph == null) continue;

            // The slot's origin relative to the camera centre, scaled and turned by the camera,
            // then moved onto the eye point.
            Complex at = eye + cam.Scale * (chain.P[slot] - cam.Centre);
            // Where the word sat a moment ago, for the motion blur.
            float lag = 0.15f + 0.85f * ZoomSmooth(0.05f, 0.35f, gone);
            var before = ZoomCamera(chain, ZoomZ(words, t - 0.03 * lag, out _));
            Complex aBefore = before.Scale * chain.A[slot];
            Complex atBefore = eye + before.Scale * (chain.P[slot] - before.Centre);
            // grow is the scale-and-turn change back to the earlier camera; shift is the origin's
            // displacement, turned into the word's frame by conj(a)/|a|.
            Complex grow = aBefore / a;
            Complex shift = (atBefore - at) * Complex.Conjugate(a) / size;
            float halfX = glyph.Half.X * size;
            float halfY = glyph.Half.Y * size;
            float blur = 0f;
            // The blur is the largest corner displacement between the two cameras, capped at half
            // the smaller half-extent.
            for (int corner = 0; corner < 4; corner++)
            {
                var offset = new Complex((corner & 1) == 0 ? -halfX : halfX, (corner & 2) == 0 ? -halfY : halfY);
                blur = MathF.Max(blur, (float)((grow - 1) * offset + shift).Magnitude);
            }
            blur = MathF.Min(blur, 0.5f * MathF.Min(halfX, halfY));
            // Beyond 1 pixel of blur, Piece is widened on each side by blur as a fraction of the
            // full width and height; otherwise it is the zero vector.
            Vector4 piece = blur > 1f
                ? new Vector4(-blur / (2f * halfX), -blur / (2f * halfY), 1f + blur / (2f * halfX), 1f + blur / (2f * halfY))
                : default;

            // depth is the signed distance from clock.Scroll; ink reaches past or next fully at
            // one word away.
            float depth = (float)(s - clock.Scroll);
            float mix = MathF.Min(MathF.Abs(depth), 1f);
            Vector3 ink = depth < 0f ? Mix(now, past, mix) : Mix(now, next, mix);
            float bar = size * 0.045f * ZoomSmooth(0.05f, 0.6f, gone);
            float since = (float)(t - word.Start);
            // Only the current word on a non-white backdrop flashes: it rises to 0.12 over 0.2 s,
            // decays with a 0.5 s time constant and is removed between 1.2 and 1.6 s; at 0.7 s it
            // is 0.12·e⁻¹ ≈ 0.044.
            float flash = s == clock.Index && !onWhite
                ? 0.12f * ZoomSmooth(0f, 0.2f, since) * MathF.Exp(-MathF.Max(since - 0.2f, 0f) / 0.5f) * (1f - ZoomSmooth(1.2f, 1.6f, since))
                : 0f;
            output.Add(new Draw
            {
                Glyph = glyph,
                Center = new Vector2((float)at.Real, (float)at.Imaginary),
                Size = size,
                Ink = ink,
                BarInk = new Vector3(bar, 0f, 0f),
                BarText = ink,
                Shadow = shadow,
                Alpha = alpha,
                Angle = (float)a.Phase,
                Glow = flash,
                Piece = piece,
                Effect = 15f,
                Fx = new Vector4((float)(grow.Real - 1), (float)grow.Imaginary, (float)shift.Real, (float)shift.Imaginary),
            });
        }
        return output;
    }

    /// <summary>
    /// Its slope is 105x²(1 − x)⁴ (ZoomEaseSpeed), zero at both ends; ZoomEase(0.5) ≈ 0.773.
    /// </summary>
    static double ZoomEase(double x) =>
        x <= 0 ? 0 : x >= 1 ? 1
        : 1 - Math.Pow(1 - x, 5) * (1 + 5 * x + 15 * x * x);

    // The slope of ZoomEase.
    static double ZoomEaseSpeed(double x) =>
        x <= 0 || x >= 1 ? 0 : Math.Pow(1 - x, 2) * Math.Pow(1 - x, 2) * (105 * x * x);

    /// <summary>
    /// The glide starts 0.05 s early, matching the +0.05 look-ahead passed to ZoomStarted.
    /// </summary>
    static double ZoomGlideFrom(IReadOnlyList<LyricWord> words, int m) =>
        words[m].Start - 0.05;

    /// <summary>
    /// The gap to the next start (0.6 for the last word), clamped between ZoomGlide and 0.65; e.g.
    /// a 1.2 s gap gives 0.65.
    /// </summary>
    static double ZoomGlideOf(IReadOnlyList<LyricWord> words, int m) => Math.Clamp(
        m + 1 < words.Count ? words[m + 1].Start - words[m].Start : 0.6,
        ZoomGlide, 0.65);

    /// <summary>
    /// Slope 12x(1 − x)², zero at both ends.
    /// </summary>
    static double ZoomCreepEase(double x) => x <= 0 ? 0 : x >= 1 ? 1 : 1 - (1 - x) * (1 - x) * (1 - x) * (1 + 3 * x);

    /// <summary>
    /// True while the latest word whose glide has begun is still within its glide length.
    /// </summary>
    internal static bool ZoomMoving(WordClock clock)
    {
        var words = clock.Words;
        int k = ZoomStarted(words, clock.Position + 0.05);
        return k >= 0 && clock.Position - ZoomGlideFrom(words, k)
            < ZoomGlideOf(words, k);
    }
    /// <summary>
    /// Word m's creep begins when word m − 1 starts; the first word's begins 0.6 s before its own
    /// start.
    /// </summary>
    static double ZoomCreepFrom(IReadOnlyList<LyricWord> words, int m) =>
        m != 0 ? words[m - 1].Start : words[0].Start - 0.6;

    /// <summary>
    /// Binary search that needs Start ascending; returns the last index with Start ≤ t, −1 if none.
    /// </summary>
    static int ZoomStarted(IReadOnlyList<LyricWord> words, double t)
    {
        int lo = 0, hi = words.Count;
        while (lo < hi)
        {
            int m = (lo + hi) / 2;
            if (words[m].Start <= t) lo = m + 1; else hi = m;
        }
        return lo - 1;
    }

    /// <summary>
    /// Continuous word position: each word counts 0.95 of its glide ease plus 0.05 of its 3 s
    /// creep, and words with both finished count 1 each.
    /// </summary>
    static double ZoomZ(IReadOnlyList<LyricWord> words, double t, out double glideSpeed)
    {
        glideSpeed = 0;
        int n = words.Count;
        int k = ZoomStarted(words, t + 0.05);
        double z = -1;
        // The word after k is not gliding yet but already creeps by up to 0.05.
        if (k + 1 < n) z += 0.05 * ZoomCreepEase((t - ZoomCreepFrom(words, k + 1)) / 3.0);
        int m = k;
        // Walks back while a word's glide or creep is unfinished; at the first finished word m,
        // words 0 to m count whole. e.g. k = 4 with both done: break at m = 4, z = −1 + creep of
        // word 5 + 5.
        while (m >= 0)
        {
            double local = t - ZoomGlideFrom(words, m);
            double since = t - ZoomCreepFrom(words, m);
            double span = ZoomGlideOf(words, m);
            if (local >= span && since >= 3.0) break;
            z += 0.95 * ZoomEase(local / span) + 0.05 * ZoomCreepEase(since / 3);
            // Glides only: halfway through a 0.5 s span, 0.95·105·0.25·0.0625 / 0.5 ≈ 3.12 words
            // per second.
            glideSpeed += 0.95 * ZoomEaseSpeed(local / span) / span;
            --m;
        }
        return z + m + 1;
    }

    /// <summary>
    /// 0 for slots outside the list and for the last word; otherwise speed / (speed + 0.1), so 0.1
    /// words per second gives 0.5, and faster arrivals approach 1.
    /// </summary>
    float ZoomBeta(IReadOnlyList<LyricWord> words, int k)
    {
        if (k < 0 || k >= words.Count - 1) return 0;
        if (zoomBetas.TryGetValue(k, out float beta)) return beta;

        // Find the moment the camera reaches word k, and read the glide speed there.
        double lo = ZoomGlideFrom(words, k);
        // The search window runs to the later of the end of word k's glide and the end of its
        // creep.
        double hi = Math.Max(lo + ZoomGlideOf(words, k), ZoomCreepFrom(words, k) + 3.0);
        // Thirty halvings assume z rises with t over the window.
        for (int i = 0; i < 30; i++)
        {
            double mid = (lo + hi) / 2;
            if (ZoomZ(words, mid, out _) < k) lo = mid; else hi = mid;
        }
        // Reads the glide speed at hi, the earliest time found with z ≥ k.
        ZoomZ(words, hi, out double speed);
        beta = (float)(speed / (speed + 0.1));
        // The cache is emptied wholesale once it holds more than 512 entries.
        if (zoomBetas.Count > 512) zoomBetas.Clear();
        zoomBetas[k] = beta;
        return beta;
    }
    /// <summary>
    /// The size at which the word spans 78% of the width, capped at a quarter of the height; slots
    /// past either end reuse the end words.
    /// </summary>
    float ZoomRest(IReadOnlyList<LyricWord> words, int j, float w, float h)
    {
        var text = words[Math.Clamp(j, 0, words.Count - 1)].Text;
        float restAlong = MathF.Min(h * 0.25f, w * 0.78f / Math.Max(UnitWidth(text, Face.W700), 0.01f));
        return restAlong;
    }

    /// <summary>
    /// Slots outside the list take the origin as their ink centre.
    /// </summary>
    Complex ZoomInk(IReadOnlyList<LyricWord> words, int j) =>
        j < 0 || j >= words.Count ? Complex.Zero : ZoomShapeOf(words[j].Text).Ink;

    /// <summary>
    /// A per-word lean from the word's Id seed, scaled by Tilt·0.1, used in radians as an imaginary
    /// log; 0 outside the list.
    /// </summary>
    static double ZoomLean(LyricsScene scene, int j) =>
        j >= 0 && j < scene.Words.Count ? (Seeded(scene.Words[j].Id, 1) - 0.5f) * 2f * scene.Tilt * 0.1f : 0f;

    // Where word j+1 sits inside word j, and the log of its scale and turn relative to it.
    (Complex At, Complex Step) ZoomNest(LyricsScene scene, int j, float rest, float restNext, float w, float h)
    {
        var words = scene.Words;
        // Close means the next word starts within 1.8 s of this one's end; otherwise the child
        // sits on the parent's ink centre and the camera zooms exactly 9× between them.
        bool close = j >= 0 && j + 1 < words.Count && words[j + 1].Start - words[j].End <= 1.8;
        if (!close)
            return (ZoomInk(words, j), new Complex(Math.Log(restNext / rest / 9f), 0));

        var hole = ZoomHole(words[j].Text, words[j + 1].Text);
        float fit = MathF.Min(hole.Across * restNext / (0.5f * w * 0.35f), hole.Down * restNext / (0.5f * h * 0.35f));
        // 92% of the hole's own fit, but no smaller than fit or 1.6% of the height over rest.
        float scale = MathF.Min(0.92f * hole.Fit, MathF.Max(fit, h * 0.016f / rest));
        // Keeps the relative scale at most half of restNext/rest, so the camera zooms at least 2×
        // between close words.
        scale = MathF.Min(scale, 0.5f * restNext / rest);
        float turn = (Seeded(words[j + 1].Id, 6) - 0.5f) * 2f * scene.Tilt * 0.7f;
        // The 0.0001 floor keeps the log finite.
        return (hole.At, new Complex(Math.Log(MathF.Max(scale, 0.0001f)), turn));
    }

    /// <summary>
    /// Fills the single shared zoomChain with slot 2 as the frame origin, walking forward to slots
    /// 3 and 4 and back to slots 1 and 0.
    /// </summary>
    ZoomChain ZoomBuild(LyricsScene scene, int n, float w, float h)
    {
        var words = scene.Words;
        var chain = zoomChain;
        chain.First = n - 2;
        for (int i = 0; i < 5; i++)
        {
            int j = chain.First + i;
            chain.Rest[i] = ZoomRest(words, j, w, h);
            chain.Ink[i] = ZoomInk(words, j);
            chain.Beta[i] = ZoomBeta(words, j);
        }

        // Slot 2 is the identity frame that all others are placed against.
        chain.LnA[2] = Complex.Zero;
        chain.A[2] = Complex.One;
        chain.P[2] = Complex.Zero;
        for (int i = 3; i < 5; i++)
        {
            var (hole, step) = ZoomNest(scene, chain.First + i - 1, chain.Rest[i - 1], chain.Rest[i], w, h);
            chain.LnA[i] = chain.LnA[i - 1] + step;
            chain.A[i] = Complex.Exp(chain.LnA[i]);
            // Places the child so its ink centre lands on the parent's hole point: P[i] +
            // A[i]·Ink[i] = P[i−1] + A[i−1]·hole.
            chain.P[i] = chain.P[i - 1] + chain.A[i - 1] * hole - chain.A[i] * chain.Ink[i];
        }
        for (int i = 1; i >= 0; i--)
        {
            var (hole, step) = ZoomNest(scene, chain.First + i, chain.Rest[i], chain.Rest[i + 1], w, h);
            chain.LnA[i] = chain.LnA[i + 1] - step;
            chain.A[i] = Complex.Exp(chain.LnA[i]);
            // The same relation solved the other way, placing the parent around the child's ink
            // centre.
            chain.P[i] = chain.P[i + 1] + chain.A[i + 1] * chain.Ink[i + 1] - chain.A[i] * hole;
        }
        for (int i = 0; i < 5; i++)
        {
            chain.Centre[i] = chain.P[i] + chain.A[i] * chain.Ink[i];
            // Chosen so cam.Scale·A[i] = Rest[i]·e^(i·lean): at slot i the word shows at its rest
            // size, turned by its lean.
            chain.Ln[i] = new Complex(Math.Log(chain.Rest[i]), ZoomLean(scene, chain.First + i)) - chain.LnA[i];
        }
        return chain;
    }

    /// <summary>
    /// floor(z) picks the flight from slot i to i + 1, with i held to 1 or 2; any z outside is
    /// pinned at the nearer end.
    /// </summary>
    static ZoomCam ZoomCamera(ZoomChain chain, double z)
    {
        int at = (int)Math.Floor(z);
        double f = z - at;
        if (at < chain.First + 1)
        {
            at = chain.First + 1;
            f = 0;
        }
        else if (at > chain.First + 2)
        {
            at = chain.First + 2;
            f = 1;
        }
        int i = at - chain.First;
        var (ln, centre) = ZoomFlight(chain, i, f);
        // Window width grows with beta: 0.06 at beta 0, 0.5 at beta 1.
        double enter = ZoomWindow(chain.Beta[i]);
        double leave = ZoomWindow(chain.Beta[i + 1]);
        // Blend into the neighbouring flights near each word so the camera has no kink.
        if (f < enter)
        {
            var (lnBefore, centreBefore) = ZoomFlight(chain, i - 1, f + 1);
            // Blend is 0.5 at f = 0 and 1 at f = enter; the previous flight's leave window uses
            // the same Beta, so both sides meet half and half at the word.
            double blend = ZoomSmoother((f + enter) / (2 * enter));
            ln = lnBefore + (ln - lnBefore) * blend;
            centre = centreBefore + (centre - centreBefore) * blend;
        }
        else if (f > 1 - leave)
        {
            var (lnAfter, centreAfter) = ZoomFlight(chain, i + 1, f - 1);
            // The mirror case: blend runs from 0 at f = 1 − leave to 0.5 at f = 1.
            double blend = ZoomSmoother((f - 1 + leave) / (2 * leave));
            ln += (lnAfter - ln) * blend;
            centre += (centreAfter - centre) * blend;
        }
        return new ZoomCam(Complex.Exp(ln), centre);
    }

    /// <summary>
    /// ln is linear in f, a steady zoom and turn, while the centre moves with exp(−ln); the chain
    /// point Centre[i] − from·reach then stays fixed on screen at eye − reach, and f = 1 lands on
    /// Centre[i + 1].
    /// </summary>
    static (Complex Ln, Complex Centre) ZoomFlight(ZoomChain chain, int i, double f)
    {
        Complex ln = chain.Ln[i] + (chain.Ln[i + 1] - chain.Ln[i]) * f;
        Complex from = Complex.Exp(-chain.Ln[i]);
        Complex to = Complex.Exp(-chain.Ln[i + 1]);
        Complex reach = (chain.Centre[i + 1] - chain.Centre[i]) / (to - from);
        return (ln, chain.Centre[i] + (Complex.Exp(-ln) - from) * reach);
    }

    /// <summary>
    /// beta 0.5 gives 0.28 of a word on each side.
    /// </summary>
    static double ZoomWindow(float beta) => 0.06 + 0.44 * beta;

    /// <summary>
    /// Quintic ease with zero first and second slope at 0 and 1.
    /// </summary>
    static double ZoomSmoother(double x)
    {
        x = Math.Clamp(x, 0, 1);
        return x * x * x * (x * (x * 6 - 15) + 10);
    }

    /// <summary>
    /// Smoothstep from a to b; e.g. ZoomSmooth(5, 10, 7.5) = 0.5.
    /// </summary>
    static float ZoomSmooth(float a, float b, float x)
    {
        float c = Math.Clamp((x - a) / (b - a), 0f, 1f);
        return c * c * (3f - 2f * c);
    }

    /// <summary>
    /// Least-recently-used cache: a hit moves the text to the end of zoomShapeOrder, and a miss
    /// analyses it and evicts from the front beyond ZoomShapesKept.
    /// </summary>
    ZoomShape ZoomShapeOf(string text)
    {
        if (zoomShapes.TryGetValue(text, out var shape))
        {
            // Skips the list shuffle when the text is already newest.
            if (zoomShapeOrder[^1] != text)
            {
                zoomShapeOrder.Remove(text);
                zoomShapeOrder.Add(text);
            }
            return shape;
        }
        shape = ZoomAnalyse(text);
        zoomShapes[text] = shape;
        zoomShapeOrder.Add(text);
        while (zoomShapeOrder.Count > ZoomShapesKept)
        {
            zoomShapes.Remove(zoomShapeOrder[0]);
            zoomShapeOrder.RemoveAt(0);
        }
        return shape;
    }

    /// <summary>
    /// Lower tiers are preferred by ZoomHole; kind 0 cells are skipped before reaching here.
    /// </summary>
    static int ZoomTier(byte kind) => kind switch
    {
        6 => 0,
        4 or 5 => 1,
        3 => 2,
        _ => 3,
    };

    // The best hole in the parent's glyphs for the child: lowest tier first, then largest centred fit.
    ZoomHoleFit ZoomHole(string parentText, string childText)
    {
        if (zoomHoles.TryGetValue((parentText, childText), out var cached)) return cached;

        var parent = ZoomShapeOf(parentText);
        var child = ZoomShapeOf(childText);
        float halfW = MathF.Max((child.Right - child.Left) / 2f, 0.05f);
        float halfH = MathF.Max((child.Bottom - child.Top) / 2f, 0.05f);
        // Fallback: the parent's ink centre, a fit that makes the child's larger half-extent 0.1,
        // and 0.1 room each way.
        var best = new ZoomHoleFit(parent.Ink, 0.1f / MathF.Max(halfW, halfH), 0.1f, 0.1f);
        float bestScore = -1f;
        // Cells more than 0.4 beyond the parent's half width from x = 0 are not considered.
        float reach = parent.HalfWidth + 0.4f;
        int bestTier = int.MaxValue;
        // The child's half-extents in parent cells at scale 1.
        float cellsW = halfW / parent.Step;
        float cellsH = halfH / parent.Step;

        for (int row = 0; row < parent.Rows; row++)
        {
            float y = parent.Y0 + row * parent.Step;
            for (int col = 0; col < parent.Columns; col++)
            {
                int cell = row * parent.Columns + col;
                byte kind = parent.Kind[cell];
                if (kind == 0) continue;
                int tier = ZoomTier(kind);
                // A cell in a worse tier than one already found can never win.
                if (tier > bestTier) continue;
                float x = parent.X0 + col * parent.Step;
                if (MathF.Abs(x) > reach) continue;
                float across = parent.Across[cell];
                float down = parent.Down[cell];
                float least = tier == 0 ? 0.035f : 0.012f;
                if (across < least || down < least) continue;
                // Centring weight from 1 at x = 0 down to 0.8 at |x| ≥ HalfWidth + 0.25; e.g.
                // HalfWidth 0.75, x 0.5 → 0.9.
                float centred = 1f - 0.2f * MathF.Min(MathF.Abs(x) / (parent.HalfWidth + 0.25f), 1f);
                float most = MathF.Min(across / halfW, down / halfH);
                // most bounds any fit from this cell, so a same-tier cell that cannot beat the
                // best score is skipped before the search.
                if (tier == bestTier && most * centred <= bestScore) continue;
                if (tier > 0 && most < 0.035f) continue;

                float lo = 0f, hi = most;
                float cx = col + 0.5f, cy = row + 0.5f;
                // Twelve halvings on scale: the child's box at mid scale, centred on the cell and
                // rounded outward to whole cells, must be ink-free; lo ends as the largest clear
                // scale found.
                for (int i = 0; i < 12; i++)
                {
                    float mid = (lo + hi) / 2f;
                    float dx = mid * cellsW, dy = mid * cellsH;
                    if (parent.Clear((int)MathF.Floor(cx - dx), (int)MathF.Floor(cy - dy), (int)MathF.Ceiling(cx + dx), (int)MathF.Ceiling(cy + dy)))
                        lo = mid;
                    else
                        hi = mid;
                }
                if (tier > 0 && lo < 0.035f) continue;
                if (lo <= 0f) continue;

                float score = lo * centred;
                // A lower tier replaces the best regardless of score; within a tier the higher
                // score wins.
                if (tier < bestTier || score > bestScore)
                {
                    bestTier = tier;
                    bestScore = score;
                    best = new ZoomHoleFit(new Complex(x, y), lo, across, down);
                }
            }
        }

        // Emptied wholesale at 256 entries rather than trimmed.
        if (zoomHoles.Count >= 256) zoomHoles.Clear();
        zoomHoles[(parentText, childText)] = best;
        return best;
    }
}
