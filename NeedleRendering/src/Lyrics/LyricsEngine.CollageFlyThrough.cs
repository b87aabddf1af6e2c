#if WINDOWS

using System.Numerics;
using Needle.Lyrics;
using Vortice.Direct2D1;
using Vortice.DirectWrite;

namespace Needle.Rendering.Lyrics;

public sealed partial class LyricsEngine : IDisposable
{
	/// <summary>A page's layout, pixel-free: where every word of the page lands, its voice, plate, angle and size.</summary>
	private CollagePlan MakeCollagePlan(IReadOnlyList<LyricWord> words, int first, int end, float w, float h, double centre, float scatter, float tilt)
	{
		var plan = new CollagePlan { Words = words, First = first, End = end, W = w, H = h, Centre = centre, Scatter = scatter, Tilt = tilt };
		var n = end - first;

		var key = CollageKey(words, first);

		// A page never opens on the voice the page before it opened on.
		var deck = CollageDeck(key);
		if (first > 0)
		{
			var last = CollagePageOf(new WordClock(words, words[first - 1].Start), first - 1).Item1;
			if (CollageDeck(CollageKey(words, last))[0] == deck[0])
			{
				(deck[0], deck[1]) = (deck[1], deck[0]);
			}
		}

		var small = new bool[n];
		for (var k = 0; k < n; k++) small[k] = CollageSmall(words[first + k].Text);
		if (small.All(s => s)) Array.Fill(small, false);

		// The anchor: the longest full word of four letters or more.
		var anchor = -1;
		for (var k = 0; k < n; k++)
			if (!small[k] && PosterLetters(words[first + k].Text) >= 4
				&& (anchor < 0 || PosterLetters(words[first + k].Text) > PosterLetters(words[first + anchor].Text)))
				anchor = k;
		if (n == 1) anchor = small[0] ? -1 : 0; // a one-word line still has to dominate

		var pieces = new List<CollagePiece>();
		var factors = new float[n];
		var previous = -1;
		var antepenultimate = -1;
		for (var k = 0; k < n; k++)
		{
			var letters = PosterLetters(words[first + k].Text);

			// The deck is a queue: the voice picked moves to its back. Later rounds relax the rules.
			var pick = -1;
			for (var round = 0; round < 3 && pick < 0; round++)
				for (var s = 0; s < deck.Count; s++)
				{
					var v = deck[s];
					var d = CollageVoices[v];
					if (v == previous || (round == 0 && v == antepenultimate)) continue;
					if (round < 2 && letters > d.MaxLetters) continue;
					if (round < 2 && small[k] && d.Case != CollageCase.Lower) continue;
					if (round < 2 && k == anchor && !d.Big) continue;
					pick = v;
					deck.RemoveAt(s);
					deck.Add(v);
					break;
				}
			if (pick < 0) pick = deck[0];
			antepenultimate = previous;
			previous = pick;
			var voice = CollageVoices[pick];
			var factor = voice.Scale * (0.92f + 0.16f * Seeded(words[first + k].Id, 11));
			if (small[k]) factor *= 0.6f;
			else if (k == anchor && n > 1) factor *= 1.30f; // one noun outweighing the rest
			factors[k] = factor;
			pieces.Add(new CollagePiece
			{
				Word = first + k,
				Voice = pick,
				Text = PosterText(words[first + k].Text, voice.Case == CollageCase.Upper),
				Cut = Seeded(words[first + k].Id, 13),
			});
		}

		// The plates: never more than two in a row, and never the same shape twice in a row.
		var steps = (int)(Seeded(key, 21) * 3f) % 3;
		var lastShape = -1;
		var upperRun = 0;
		var plates = 0;
		var dos = 0;
		for (var k = 0; k < n; k++)
		{
			var eligible = !small[k] && PosterLetters(pieces[k].Text) >= 2;
			if (eligible) dos++;
			var take = k == anchor ? 0.6f : pieces[k].Voice == 4 ? 0.85f : 0.48f;
			var take_word = pieces[k].Voice == 5 || (eligible && Seeded(words[first + k].Id, 17) < take);
			if (take_word && upperRun >= 2 && pieces[k].Voice != 5) take_word = false;
			if (!take_word) { upperRun = 0; continue; }

			var shape = steps % 3;
			if (shape == lastShape) shape = (shape + 1) % 3;
			pieces[k].Plate = shape;
			lastShape = shape;
			steps = shape + 1 + (Seeded(key, 30 + k) >= 0.5f ? 1 : 0);
			upperRun++;
			plates++;
		}
		// A page of two or more full words gets at least one plate.
		if (plates == 0 && dos >= 2)
		{
			var hot = anchor >= 0 ? anchor : Enumerable.Range(0, n).First(k => !small[k]);
			pieces[hot].Plate = (int)(Seeded(key, 22) * 3f) % 3;
		}

		foreach (var piece in pieces)
			piece.Accent = piece.Plate < 0 && piece.Voice == 1;

		// The room the page may take: a wider share of a portrait screen.
		var portrait = h > w;
		var room = w * (portrait ? 0.86f : 0.78f);
		var height = h * (portrait ? 0.50f : 0.56f);
		var metroBend = 0.10f * MathF.Min(w, h) * (portrait ? 1.15f : 1f);
		var consumed = room / metroBend;
		var metroTilt = 0.012f + 0.25f * tilt;

		// ----- the design, measured in the voice's own body script
		var size = new Vector2[n];
		var turned = new Vector2[n];
		for (var k = 0; k < n; k++)
		{
			var piece = pieces[k];
			var measure = CollageMeasureOf(piece.Text, piece.Voice);
			var body = CollageBody(piece.Voice);
			var baseline_fraction = CollageVertical(piece.Voice).Item1;
			var left = measure.InkLeft;
			var right = measure.InkRight;
			var top = measure.InkTop;
			var bottom = measure.InkBottom;
			if (piece.Plate >= 0)
			{
				var pad_x = (piece.Voice == 5 ? 0.42f : 0.30f) * body;
				var pad_y = (piece.Voice == 5 ? 0.30f : 0.26f) * body;
				top = MathF.Min(top, measure.Baseline - baseline_fraction) - pad_y;
				bottom = MathF.Max(bottom, measure.Baseline) + pad_y;
				left -= pad_x;
				right += pad_x;
			}
			var factor = factors[k] / body;
			piece.Size = factor;
			var ink = new Vector2((right - left) * factor, (bottom - top) * factor);
			size[k] = ink;
			piece.Origin = -new Vector2((left + right) / 2f, (top + bottom) / 2f) * factor;

			var side = (k % 2 == 0 ? 1 : -1) * (Seeded(key, 40) < 0.5f ? 1 : -1);
			if (Seeded(words[first + k].Id, 14) < 0.2f) side = -side;
			var range = 0.35f + 0.65f * Seeded(words[first + k].Id, 15);
			var wedge = piece.Plate >= 0 ? piece.Voice == 5 ? 1.25f : 1f : 0.55f;
			if (k == anchor) wedge *= 0.6f;
			piece.Angle = side * range * metroTilt * wedge;

			// A turned piece wider than the room is shrunk to fit.
			var cos = MathF.Abs(MathF.Cos(piece.Angle)); var sin = MathF.Abs(MathF.Sin(piece.Angle));
			turned[k] = new Vector2(cos * size[k].X + sin * size[k].Y, sin * size[k].X + cos * size[k].Y);
			if (turned[k].X > consumed)
			{
				var scale = consumed / turned[k].X;
				factors[k] *= scale; piece.Size *= scale;
				piece.Origin *= scale; size[k] *= scale;
				turned[k] *= scale;
			}
			piece.Spin = (Seeded(words[first + k].Id, 16) < 0.5f ? -1 : 1) * (0.06f + 0.07f * Seeded(words[first + k].Id, 18));
			var bearing = -MathF.PI / 2f + (Seeded(words[first + k].Id, 19) - 0.5f) * 0.7f;
			piece.Drift = new Vector2(MathF.Cos(bearing), MathF.Sin(bearing));
		}

		// ----- the line break: minimum raggedness per line count, the count whose lines fit biggest wins
		var limit = CollageMeasureRange(0, n);
		List<(int from, int to)>? broken = null;
		var unit = 0f;
		for (var lines = 1; lines <= Math.Min(n, 6); lines++)
		{
			var ideal = limit / lines;
			var cost = new float[n + 1, lines + 1];
			var from = new int[n + 1, lines + 1];
			for (var to = 0; to <= n; to++)
				for (var line = 0; line <= lines; line++)
					cost[to, line] = float.MaxValue;
			cost[0, 0] = 0f;
			for (var line = 1; line <= lines; line++)
				for (var to = line; to <= n; to++)
					for (var from_predecessor = line - 1; from_predecessor < to; from_predecessor++)
						if (cost[from_predecessor, line - 1] != float.MaxValue)
						{
							var length = CollageMeasureRange(from_predecessor, to);
							var total = cost[from_predecessor, line - 1] + MathF.Pow(MathF.Log(length / ideal), 2f);
							// A small word left at a line's end, ahead of a full one, costs extra.
							if (to < n && small[to - 1] && !small[to]) total += 0.6f;
							if (total < cost[to, line])
							{
								cost[to, line] = total;
								from[to, line] = from_predecessor;
							}
						}
			if (cost[n, lines] == float.MaxValue) continue;

			var rebuilt = new List<(int from, int to)>();
			var cut = n;
			for (var line = lines; line > 0; line--)
			{
				rebuilt.Insert(0, (from[cut, line], cut));
				cut = from[cut, line];
			}

			var longest = rebuilt.Max(b => CollageMeasureRange(b.from, b.to));
			var consumed_everything = rebuilt.Sum(b => CollageLineHeight(b.from, b.to)) + 0.2f * (rebuilt.Count - 1);
			var fit = MathF.Min(metroBend, MathF.Min(room / longest, height / consumed_everything));
			if (fit > unit * 1.04f)
			{
				unit = fit;
				broken = rebuilt;
			}
		}
		plan.Unit = unit;

		var block = broken!.Sum(b => CollageLineHeight(b.from, b.to)) * unit + 0.2f * unit * (broken!.Count - 1);
		var middle = Math.Clamp(h * (float)centre, h * 0.06f + block / 2f, h * 0.94f - block / 2f);
		var line_top = middle - block / 2f;

		var rtl = Enumerable.Range(first, n).Any(j => words[j].Text.Any(ch => ch >= '\u0590' && ch <= '\u08FF'));
		for (var li = 0; li < broken!.Count; li++)
		{
			var (lo, hi) = broken[li];
			var halved = CollageLineHeight(lo, hi) * unit;
			var amp = CollageMeasureRange(lo, hi) * unit;
			var slack = MathF.Max(room - amp, 0f) / 2f;
			var nudge = (Seeded(key, 50 + li) - 0.5f) * 2f * MathF.Min(slack, room * (0.02f + 0.1f * scatter));
			var advance = w / 2f - amp / 2f + nudge;
			var centre_y = line_top + halved / 2f;

			for (var s = lo; s < hi; s++)
			{
				var piece = pieces[s];
				var turned_x = turned[s].X * unit;
				var turned_y = turned[s].Y * unit;
				var drop = (halved - turned_y) / 2f;
				var slips = halved * (0.015f + 0.06f * scatter);
				var rough = Seeded(words[piece.Word].Id, 20) - 0.5f;
				// Small words ride low in the line; the full-size ones keep their own scatter.
				var offset = small[s] ? -drop * 0.85f + rough * slips : rough * 2f * (drop * 0.4f + slips);
				var across = advance + turned_x / 2f;
				if (rtl) across = w - across; // Arabic / Hebrew read right to left

				piece.Center = new Vector2(across, centre_y + offset);
				piece.Size *= unit;
				piece.Half = size[s] * unit / 2f;
				piece.Origin *= unit;
				advance += turned_x + (s + 1 < hi ? CollageKern(s) * unit : 0f); // the kern between two words scales with the font
			}
			line_top += halved + 0.2f * unit;
		}

		plan.Focus = new Vector2(w / 2f, middle);
		plan.Pieces.AddRange(pieces);
		return plan;

		float CollageKern(int k) => 0.3f * MathF.Min(factors[k], factors[k + 1]);

		float CollageMeasureRange(int start, int stop)
		{
			var span = 0f;
			for (var k = start; k < stop; k++) span += turned[k].X + (k + 1 < stop ? CollageKern(k) : 0f);
			return span;
		}

		float CollageLineHeight(int start, int stop)
		{
			var tallest = 0f;
			for (var k = start; k < stop; k++) tallest = MathF.Max(tallest, turned[k].Y);
			return tallest;
		}
	}

	/// <summary>A voice's text on one line: its family, weight, slant and tracking.</summary>
	private IDWriteTextLayout CollageTextLayout(string text, float size, int voice)
	{
		var v = CollageVoices[voice];
		using var format = fonts.Format(size, v.Weight, v.Design, v.Italic);
		format.WordWrapping = WordWrapping.NoWrap;
		var layout = fonts.Layout(text, format, 10000f, size * 4f);
		if (v.Tracking != 0f)
		{
			using var spaced = layout.QueryInterface<IDWriteTextLayout1>();
			spaced.SetCharacterSpacing(0f, size * v.Tracking, 0f, new TextRange(0u, (uint)text.Length));
		}
		return layout;
	}

	/// <summary>The advance, ink box and baseline of a word in a voice at size 1, measured once at 100.</summary>
	private CollageMeasure CollageMeasureOf(string text, int voice)
	{
		var key = $"{voice}|{text}";
		if (collageMeasures.TryGetValue(key, out var cached)) return cached;
		if (collageMeasures.Count > 400) collageMeasures.Clear();
		using var layout = CollageTextLayout(text, 100f, voice);
		var metrics = layout.Metrics;
		var overhang = layout.OverhangMetrics;
		var lines = new LineMetrics[4];
		layout.GetLineMetrics(lines, out _);
		var measure = new CollageMeasure(metrics.WidthIncludingTrailingWhitespace / 100f,
			-overhang.Left / 100f, (layout.MaxWidth + overhang.Right) / 100f,
			-overhang.Top / 100f, (layout.MaxHeight + overhang.Bottom) / 100f, lines[0].Baseline / 100f);
		collageMeasures[key] = measure;
		return measure;
	}

	/// <summary>A voice's cap height and x-height above the baseline at size 1, measured once.</summary>
	private (float, float) CollageVertical(int voice)
	{
		if (collageCap[voice] <= 0f)
		{
			var cap = CollageMeasureOf("H", voice);
			var x = CollageMeasureOf("x", voice);
			collageCap[voice] = cap.Baseline - cap.InkTop;
			collageX[voice] = x.Baseline - x.InkTop;
		}
		return (collageCap[voice], collageX[voice]);
	}

	/// <summary>The height of a voice's letters in its own case: the cap height, or the x-height for lower case.</summary>
	private float CollageBody(int voice) =>
		CollageVoices[voice].Case == CollageCase.Upper ? CollageVertical(voice).Item1 : CollageVertical(voice).Item2;

	/// <summary>A word drawn in its voice.</summary>
	private Glyph CollageGlyph(string text, int voice, float pixels)
	{
		var bucket = Bucket(TextBuckets, pixels);
		return Cached($"c{voice}|{bucket}|{text}", () =>
		{
			using var layout = CollageTextLayout(text, bucket, voice);
			return MakeGlyph(Measure(layout), bucket, (ctx, at, brush) => ctx.DrawTextLayout(at, layout, brush, DrawTextOptions.None));
		});
	}

	/// <summary>The seed of the page starting at word <paramref name="first"/>.</summary>
	private static int CollageKey(IReadOnlyList<LyricWord> words, int first) => words[first].Id;

	/// <summary>The voices in the page's own shuffled order.</summary>
	private static List<int> CollageDeck(int key)
	{
		var deck = Enumerable.Range(0, CollageVoices.Length).ToList();
		for (var s = deck.Count - 1; s > 0; s--)
		{
			var t = (int)(Seeded(key, 40 + s) * (s + 1));
			(deck[s], deck[t]) = (deck[t], deck[s]);
		}
		return deck;
	}

	/// <summary>The page holding word <paramref name="i"/>: its line, cut into pages of at most CollagePage words.</summary>
	private static (int, int) CollagePageOf(WordClock clock, int i)
	{
		var (start, end) = clock.LineOf(i);
		var first = start + (i - start) / CollagePage * CollagePage;
		return (first, Math.Min(first + CollagePage, end));
	}

	/// <summary>A small word: one of CollageSmallWords, once trimmed of punctuation and lower-cased.</summary>
	private static bool CollageSmall(string text)
	{
		var word = text.Trim(',', '.', '!', '?', ';', ':', '"', '…', '(', ')').ToLowerInvariant();
		return word.Length > 0 && CollageSmallWords.Contains(word);
	}

	/// <summary>The plan of a page, made once for the words, the page, the size and the look; the last two are kept.</summary>
	private CollagePlan CollagePlanFor(LyricsScene scene, int first, int end, float w, float h)
	{
		foreach (var known in collagePlans)
			if (ReferenceEquals(known.Words, scene.Words) && known.First == first && known.End == end && known.W == w && known.H == h
				&& known.Centre == scene.Centre && known.Scatter == scene.Scatter && known.Tilt == scene.Tilt)
				return known;
		var plan = MakeCollagePlan(scene.Words, first, end, w, h, scene.Centre, scene.Scatter, scene.Tilt);
		collagePlans.Add(plan);
		if (collagePlans.Count > 2) collagePlans.RemoveAt(0);
		return plan;
	}

	private static float CollageLightness(Vector3 c) => 0.2126f * c.X + 0.7152f * c.Y + 0.0722f * c.Z;

	private static float CollageContrast(Vector3 a, Vector3 b)
	{
		var la = CollageLightness(a) + 0.05f;
		var lb = CollageLightness(b) + 0.05f;
		return MathF.Max(la, lb) / MathF.Min(la, lb);
	}

	/// <summary>The ink a collage page is drawn in: text, accent, the three plate papers and the ink on each of them. Pure — no font, pixel or application state.</summary>
	private static CollageInks CollageInksFor(LyricsScene scene)
	{
		static float Chroma(Vector3 c) => MathF.Max(c.X, MathF.Max(c.Y, c.Z)) - MathF.Min(c.X, MathF.Min(c.Y, c.Z));

		var aurora = scene.Backdrop == LyricsBackdrop.Aura;
		var over = scene.Backdrop is LyricsBackdrop.Live;
		var now = Rgb(scene.Inks.Now);
		var next = Rgb(scene.Inks.Next);
		var artwork = LyricsScene.Palette(scene.Artwork);
		var mono = scene.Inks.Now == scene.Inks.Past;
		var coloured = Chroma(now) > 0.12f;
		var paper = aurora ? Vector3.One : new Vector3(0.04f);
		var text_ink = mono ? now : next;
		if (CollageContrast(text_ink, paper) < 3f) text_ink = next;
		var emblem = coloured
			? scene.Inks.Now
			: artwork.Colourful ? artwork.Accent : (Ink?)null;
		Vector3 taste, cast_sign, plates;
		if (emblem is { } accent)
		{
			var (hue, sat, _) = accent.Hsv;
			cast_sign = aurora
				? Rgb(Ink.FromHsv(hue, Math.Clamp(sat * 1.1, 0.62, 0.92), 0.7).Lowered(0.34))
				: Rgb(Ink.FromHsv(hue, Math.Clamp(sat, 0.52, 0.8), 1.0).Lifted(0.46));
			plates = aurora
				? Rgb(Ink.FromHsv(hue, Math.Clamp(sat * 0.32, 0.1, 0.24), 0.97))
				: Rgb(Ink.FromHsv(hue, Math.Clamp(sat * 1.1, 0.5, 0.86), 0.42));
			taste = aurora
				? new Vector3(0.09f, 0.09f, 0.11f)
				: Mix(new Vector3(0.95f, 0.935f, 0.9f), Rgb(Ink.FromHsv(hue, 0.5, 1.0)), 0.05f);
		}
		else
		{
			cast_sign = aurora ? new Vector3(0.45f, 0.45f, 0.47f) : new Vector3(0.72f, 0.72f, 0.74f);
			plates = aurora ? new Vector3(0.88f, 0.88f, 0.89f) : new Vector3(0.2f, 0.2f, 0.22f);
			taste = aurora ? new Vector3(0.09f, 0.09f, 0.11f) : new Vector3(0.95f, 0.935f, 0.9f);
		}
		var dark = new Vector3(0.06f, 0.06f, 0.075f);
		var light = new Vector3(0.985f, 0.975f, 0.96f);
		Vector3 On(Vector3 fill) => CollageContrast(dark, fill) >= CollageContrast(light, fill) ? dark : light;
		var reads = emblem.HasValue && CollageContrast(cast_sign, paper) >= 3f && CollageContrast(cast_sign, text_ink) > 1.25f;
		return new CollageInks(text_ink, cast_sign, reads,
			taste, cast_sign, plates,
			On(taste), On(cast_sign), On(plates),
			aurora ? 0.2f : 0.55f,
			over ? 0.45f : 0f);
	}

	/// <summary>How far a word has lifted off the page <paramref name="t"/> seconds after it appeared: fully up at once, settling back with a small bounce.</summary>
	private static float CollageLift(float t)
	{
		if (t <= 0f) return 1f;
		if (t < 0.15f)
		{
			var u = t / 0.15f;
			return 1f - u * (0.3f + 0.7f * u);
		}
		var after = t - 0.15f;
		return after < 0.1f ? 0.07f * MathF.Sin(MathF.PI * after / 0.1f) : 0f;
	}

	/// <summary>Lays out the page of words covering the playhead. While a new page has just begun shortly after the previous one ended, the previous page is drawn leaving.</summary>
	private List<Draw> LayoutCollage(LyricsScene scene, float w, float h, int samples)
	{
		var output = new List<Draw>();
		var words = scene.Words;
		if (words.Count == 0) return output;
		var clock = new WordClock(words, scene.Position);
		if (clock.Index < 0) return output;

		var inks = CollageInksFor(scene);
		var (pageFirst, pageEnd) = CollagePageOf(clock, clock.Index);
		double class_start = words[pageFirst].Start;
		if (pageFirst > 0 && scene.Position - class_start < 0.13f + CollageExitSpread && class_start - words[pageFirst - 1].End <= 1.8)
		{
			var (beforeFirst, beforeEnd) = CollagePageOf(clock, pageFirst - 1);
			DrawCollage(output, CollagePlanFor(scene, beforeFirst, beforeEnd, w, h), scene, inks, samples, class_start, 1f);
		}

		// Motion needs no per-frame state: everything follows from the clock.
		DrawCollage(output, CollagePlanFor(scene, pageFirst, pageEnd, w, h), scene, inks, samples, null, (float)clock.Shown(clock.Index));
		return output;
	}

	/// <summary>Adds the draws of one page: words lifting in as they are sung, or — with <paramref name="leavingFrom"/> — the whole page dropping away from that time on.</summary>
	private void DrawCollage(List<Draw> output, CollagePlan plan, LyricsScene scene, CollageInks inks, int samples, double? leavingFrom, float shown)
	{
		var words = scene.Words;
		var leaving = leavingFrom.HasValue;
		var now = scene.Position;
		var unit = plan.Unit;
		for (var k = 0; k < plan.Pieces.Count; k++)
		{
			var piece = plan.Pieces[k];
			var start = words[piece.Word].Start;
			if (!leaving && now < start) continue;

			var delay = MathF.Min(k * 0.008f, CollageExitSpread);
			float Out(double time) => Math.Clamp((float)((time - leavingFrom.Value - delay) / 0.13f), 0f, 1f);

			var moving = leaving ? Out(now) > 0f && Out(now) < 1f : now - start < 0.25;
			if (leaving && Out(now) >= 1f) continue;

			var glyph = CollageGlyph(piece.Text, piece.Voice, piece.Size);
			if (glyph == null) continue;

			var passes = moving ? leaving ? Math.Min(samples, 4) : samples : 1;
			var weight = passes == 1 ? 1f : 1f - MathF.Pow(0.05f, 1f / passes);
			var (fill, on) = piece.Plate switch
			{
				0 => (inks.Paper0, inks.On0),
				1 => (inks.Paper1, inks.On1),
				2 => (inks.Paper2, inks.On2),
				_ => (Vector3.Zero, piece.Accent && inks.AccentReads ? inks.Accent : inks.Text),
			};

			for (var r = 0; r < passes; r++)
			{
				var time = now - (passes == 1 ? 0d : (double)r / passes * 0.03);
				float lift, alpha, near, angle;
				Vector2 center;
				if (leaving)
				{
					var gone = Out(time);
					var gone2 = gone * gone;
					lift = 0f;
					near = 1f - 0.06f * gone;
					alpha = (1f - gone) * (1f - gone) * (1f - gone);
					center = piece.Center + new Vector2(0f, plan.H * 0.05f * gone2);
					angle = piece.Angle + piece.Spin * 0.8f * gone2;
				}
				else
				{
					var age = (float)(time - start);
					if (age < 0f) continue;
					lift = CollageLift(age);
					near = 1f + 0.17f * lift;
					alpha = MathF.Min(age / 0.05f, 1f);
					center = piece.Center + (piece.Center - plan.Focus) * (near - 1f) * CollagePerspective + piece.Drift * unit * 0.3f * lift;
					angle = piece.Angle + piece.Spin * lift;
				}
				alpha *= shown * (passes == 1 ? 1f : weight);
				if (alpha > 0.002f)
				{
					var off = new Vector2(0.4f, 1f) * unit * (0.035f + 0.5f * lift);
					var blur = unit * (0.06f + 0.36f * lift);
					var cast = inks.Cast * (1f - 0.5f * lift);
					output.Add(CollageDraw(glyph, piece, center, angle, near, alpha, off, blur, cast, fill, on, inks.Halo));
				}
			}
		}
	}

	private static Draw CollageDraw(Glyph glyph, CollagePiece pc, Vector2 center, float angle, float near, float alpha, Vector2 off, float blur, float cast, Vector3 fill, Vector3 on, float halo)
	{
		var size = pc.Size * near;
		var half = pc.Half * near;
		var margin = off.Length() + blur * 2.5f + 2f;
		if (pc.Plate < 0) margin = MathF.Max(margin, size * 0.3f + 2f);
		var reach = half + new Vector2(margin);
		var origin = pc.Origin * near;
		var scale = glyph.Half * 2f * size;
		var corner = new Vector2(glyph.TextRect.X, glyph.TextRect.Y);
		var low = corner + (-reach - origin) / scale;
		var high = corner + (reach - origin) / scale;
		var plate = pc.Plate >= 0;
		var soft = MathF.Log2(MathF.Max(blur / MathF.Max(0.08f * size, 0.5f), 1f));
		return new Draw
		{
			Glyph = glyph, Center = center, Size = size, Ink = on, BarInk = fill,
			BarText = new Vector3(halo, 0f, 0f), Bar = plate ? 1 : 0, Shadow = cast, Alpha = alpha, Angle = angle,
			Stretch = reach, Glow = blur, Stroke = plate ? pc.Cut : soft,
			Piece = new Vector4(low.X, low.Y, high.X, high.Y), Effect = 20f,
			Fx = new Vector4(half.X, half.Y, off.X, off.Y),
		};
	}

	/// <summary>
	/// flying: the camera flies on through the words set one behind another, gliding onto each
	/// word as it starts so it stands at distance 1 0.3 s in, creeping on between; the words ahead
	/// grow out of the distance, defocused far off and near, and fade as they pass the camera.
	/// </summary>
	private List<Draw> LayoutFlyThrough(LyricsScene scene, float w, float h, int samples)
	{
		var output = new List<Draw>();
		var words = scene.Words;
		if (words.Count == 0) return output;
		var t = scene.Position;
		var clock = new WordClock(words, t);
		var onWhite = scene.Backdrop == LyricsBackdrop.White;
		var shadow = WordShadow(scene.Backdrop);
		Vector3 now = Rgb(scene.Inks.Now), past = Rgb(scene.Inks.Past), next = Rgb(scene.Inks.Next);
		var camera = FlyCameraAt(scene, t, w, h);
		var middle = new Vector2(w / 2f, h * (float)scene.Centre);
		var (cos, sin) = (MathF.Cos(camera.Roll), MathF.Sin(camera.Roll));
		var k = Math.Max(clock.Index, 0);
		flyPlaced.Clear();
		for (var j = Math.Max(k - 2, 0); j < Math.Min(k + 8, words.Count); j++)
		{
			var distance = FlyDistance(words, j, camera.Z);
			if (distance <= FlyNear || distance >= FlyFar) continue;
			var (size, _, _) = FlyFocus(scene, words[j], w, h);
			var alpha = FlySmooth(FlyFar, FlyFar * 0.6f, distance) * FlySmooth(FlyNear, 0.6f, distance);
			if (j <= clock.Index) alpha *= (float)clock.Shown(j);
			if (alpha <= 0.003f) continue;
			var glyph = TextGlyph(words[j].Text, Face.Word, size);
			if (glyph == null) continue;
			var off = (FlySpot(scene, j, w, h) - camera.At) / distance;
			var at = middle + new Vector2(cos * off.X - sin * off.Y, sin * off.X + cos * off.Y);
			// Out of focus away from distance 1, the far words more slowly than the near ones.
			var blur = MathF.Max(FlySmooth(1.3f, 3f, distance), FlySmooth(0.8f, 0.35f, distance));
			var ink = j < clock.Index ? past : j == clock.Index ? now : Mix(now, next, FlySmooth(1f, 1.6f, distance));
			flyPlaced.Add((distance, j, new Draw
			{
				Glyph = glyph, Center = at, Size = size / distance, Ink = ink, BarInk = ink, BarText = ink,
				Shadow = shadow, Alpha = alpha, Angle = camera.Roll, Glow = onWhite ? 0f : 0.2f * (1f - blur),
				Effect = 6f, Fx = new Vector4(blur, blur * size / distance * 0.08f, 0f, 0f),
			}));
		}
		// The farthest words are drawn first.
		flyPlaced.Sort((a, b) => a.sort != b.sort ? b.sort.CompareTo(a.sort) : a.id.CompareTo(b.id));
		foreach (var (_, _, draw) in flyPlaced) output.Add(draw);
		flyPlaced.Clear();
		return output;
	}

	/// <summary>flying: the camera at a time: its depth, eased onto the word that starts next and creeping on, its sideways place following that word's spot, and a slow roll.</summary>
	private FlyCamera FlyCameraAt(LyricsScene scene, double t, float w, float h)
	{
		var words = scene.Words;
		// The glide onto a word starts 0.16 s before it, so it ends 0.3 s after.
		var m = WaveLastStarted(words, t + 0.16);
		var u = m >= 0 ? t - (words[m].Start - 0.16) : 0;
		var eased = m >= 0 ? FlyEase(u) : 0;
		var z = FlyDepth(words, m - 1) + (FlyDepth(words, m) - FlyDepth(words, m - 1)) * eased + FlyCreep * t;
		var at = FlySpot(scene, m - 1, w, h) + (FlySpot(scene, m, w, h) - FlySpot(scene, m - 1, w, h)) * (float)eased * FlyFollow;
		var roll = 0.02f * MathF.Sin(FlyPhase(t, 11));
		var speed = m >= 0 ? (float)(FlyEaseSpeed(u) * (FlyDepth(words, m) - FlyDepth(words, m - 1)) + FlyCreep) : (float)FlyCreep;
		return new FlyCamera(z, at, roll, speed, 1f);
	}

	/// <summary>flying: how deep word <paramref name="j"/> sits, summed up over the gaps before it; a new line adds a step of its own.</summary>
	private double FlyDepth(IReadOnlyList<LyricWord> words, int j)
	{
		if (j < 0) return -(FlyStep + 0.8);
		if (flyDepths is not { } cached || cached.Item2 != words.Count || cached.Item1 != words[0].Start)
		{
			var depths = new double[words.Count];
			var total = 0d;
			for (var k = 1; k < words.Count; k++)
			{
				var gap = words[k].Start - words[k - 1].Start;
				total += FlyStep * Math.Clamp(gap / 0.5, 0.7, 1d) + (words[k].Line != words[k - 1].Line ? 0.8 : 0d);
				depths[k] = total;
			}
			cached = (words[0].Start, words.Count, depths);
			flyDepths = cached;
		}
		return cached.Item3[j];
	}

	private float FlyDistance(IReadOnlyList<LyricWord> words, int j, double z)
		=> (float)(FlyDepth(words, j) + 0.035 * (words[j].Start + 0.3) + 1d - z);

	private static double FlyEase(double u)
	{
		var t = Math.Clamp(u / 0.46, 0d, 1d);
		var rest = 1d - t;
		return 1d - rest * rest * rest * rest * (1d + 4d * t);
	}

	private static double FlyEaseSpeed(double u)
	{
		var t = Math.Clamp(u / 0.46, 0d, 1d);
		var rest = 1d - t;
		return 20d * t * rest * rest * rest / 0.46;
	}

	private static float FlyPhase(double time, double period)
		=> (float)((time % period + period) % period / period * Math.Tau);

	private static float FlySmooth(float a, float b, float x)
	{
		var t = Math.Clamp((x - a) / (b - a), 0f, 1f);
		return t * t * (3f - 2f * t);
	}

	/// <summary>flying: a word's size at focus, its advance in font units and its picture symbol, measured once per word.</summary>
	private (float Size, float Advance, string? Symbol) FlyFocus(LyricsScene scene, LyricWord word, float w, float h)
	{
		if (flySizes.TryGetValue(word.Id, out var known)) return known;
		var size = h * 0.2f;
		var room = w * 0.8f;
		var symbol = scene.Pictures ? WordPictures.Symbol(word.Text) : null;
		var advance = UnitWidth(word.Text, Face.Word);
		var extra = symbol == null ? 0f : 0.728f;
		var fit = MathF.Min(1f, room / MathF.Max((advance + extra) * size, 1f));
		return flySizes[word.Id] = (size * fit, advance, symbol);
	}

	/// <summary>flying: where word <paramref name="j"/> lands off the screen's centre. A line's first word stays near it; the rest alternate left and right.</summary>
	private Vector2 FlySpot(LyricsScene scene, int j, float w, float h)
	{
		if (j < 0) return Vector2.Zero;
		if (flySpots.TryGetValue(j, out var known)) return known;

		var words = scene.Words;
		var word = words[j];
		var head = j;
		while (head > 0 && head > j - 64 && words[head - 1].Line == word.Line) head--;
		var place = j - head;
		var scatter = scene.Scatter;
		Vector2 spot;
		if (place == 0)
		{
			spot = new Vector2(
				(Seeded(word.Id, 3) - 0.5f) * 2f * w * scatter * 0.05f,
				(Seeded(word.Id, 5) - 0.5f) * 2f * h * scatter * 0.05f);
		}
		else
		{
			float side = (place + (Seeded(word.Line, 8) > 0.5f ? 1 : 0)) % 2 == 0 ? 1 : -1;
			var (size, advance, _) = FlyFocus(scene, word, w, h);
			var reach = (0.45f + 0.55f * Seeded(word.Id, 3)) * MathF.Min(w, h * 1.6f) * scatter * 0.38f;
			reach *= Math.Clamp((w * 0.8f - advance * size) / (w * 0.3f), 0.15f, 1f);
			spot = new Vector2(side * reach, (Seeded(word.Id, 5) - 0.5f) * 2f * h * scatter * 0.12f);
		}
		flySpots[j] = spot;
		return spot;
	}
}

#endif
