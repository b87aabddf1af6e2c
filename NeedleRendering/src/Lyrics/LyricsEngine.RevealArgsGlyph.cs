using System.Numerics;
using Vortice.Direct3D11;
using Vortice.DirectWrite;
using Needle.Lyrics;

// Rendering engine for the lyrics: it turns timed words into glyph layouts, a word cloud,
// a lyric collage on a wall of tiles, breath layout, golden words and the backdrops behind them.
namespace Needle.Rendering.Lyrics;

public sealed partial class LyricsEngine : IDisposable
{
	// ---------------------------------------------------------------------
	// Golden effects of the lyric words.
	// ---------------------------------------------------------------------

	/// <summary>
	/// Home position, opacity, blur and trail of a golden word. By its reveal time the word sits at
	/// its home; it appears with a flash of light.
	/// </summary>
	private static (Vector2 offset, float opacity, float blur, float trail) AtCloud(
		float age, ref PrimitiveArgs p, ref WordArgs w, ref GoldenArgs g, ref CloudArgs k)
	{
		// The glyphs of a word arrive a few at a time; each glide takes 0.3 s.
		float arrive = k.across * 0.1f + PtRandom(w.word.Id, g.i, 1) * 0.08f;
		// Each glyph's glide starts at across × 0.1 s plus up to 0.08 s of its own jitter. For
		// across = 3 that is 0.3 to 0.38 s after the word's age starts.
		float t = float.Clamp((age - arrive) / 0.3f, 0f, 1f);
		if (t >= 1f)
		{
			// Settled at its home: the word has crossed over to full opacity.
			float into = age - arrive - 0.3f;
			// The flash decays with a 0.12 s time constant. It is 1 at the moment of settling and
			// about 0.37 by 0.12 s later.
			float flash = MathF.Exp(-into / 0.12f);
			return (k.home, 1f, 1f, flash);
		}
		// Smoothstep. Blended below with a cubic ease-out (70/30) so the arrival still has speed
		// near t = 0 and eases to rest at t = 1.
		float smooth = t * t * (3f - 2f * t);
		// The approach eases in and settles without a lurch; the rotation unwinds as the word
		// arrives.
		smooth = smooth * 0.7f + (1f - (1f - t) * (1f - t) * (1f - t)) * 0.3f;
		Vector2 orbit;
		if (k.inCloud)
		{
			// Resting place in the cloud.
			orbit = CloudSpot(ref p, ref w, ref g, ref k) - k.home;
		}
		else
		{
			// With no cloud, the start lies on an ellipse 1.5 wide by 0.8 tall, at 0.8 to 2.0
			// times the spread from home.
			float reach = (0.8f + 1.2f * PtRandom(w.word.Id, g.i, 3)) * p.spread;
			float angle = PtRandom(w.word.Id, g.i, 4) * (MathF.PI * 2f);
			orbit = new Vector2(MathF.Cos(angle) * reach * 1.5f, MathF.Sin(angle) * reach * 0.8f);
		}
		// The turn and the orbit both scale by (1 - smooth), so both reach zero exactly at home
		// and there is no jump when t reaches 1.
		float turn = p.swirl * (0.6f + 0.8f * PtRandom(w.word.Id, g.i, 2)) * (1f - smooth);
		Vector2 offset = k.home + PtRotate(orbit, turn) * (1f - smooth);
		// A word still in the cloud is seen through: at most a fifth, scaled by how far the
		// cloud has appeared.
		float faint = k.inCloud ? 0.2f * p.appear : 0f;
		// Faint words never drop below the cloud's own faintness while they arrive.
		return (offset, WaveSmooth(0.9f, 1f, t), faint + (1f - faint) * WaveSmooth(0f, 0.4f, t), WaveSmooth(0.55f, 1f, t));
	}

	/// <summary>
	/// Where a golden word is and how it looks at a time; back seconds lie behind the moment the word
	/// is. Resting in the cloud until its own time comes around; or settled at its home; or turning
	/// and sliding aside once the column dissolves.
	/// </summary>
	private static (Vector2 offset, float opacity, float blur, float trail, float ribbon, bool clears)
	VoiceAtBack(
		float back, ref PrimitiveArgs p, ref WordArgs w, ref GoldenArgs g, ref CloudArgs k)
	{
		float age = w.since - back;
		float wrote = p.dissolving - back;
		// Dissolving takes precedence over arriving whenever the dissolve moment lies behind the
		// sampled time.
		if (wrote > 0f)
		{
			// Dissolving: the further right the word stands in the column, the later it turns.
			float dwell = (k.home.X - p.left) / p.lineWidth * 0.3f
						  + PtRandom(w.word.Id, g.i, 10) * 0.15f;
			float since = wrote - dwell;
			float gone = (float)(p.dissolveAt + dwell - w.word.Start);
			// The word starts after this word's dissolve moment, so it was never on screen and is
			// not drawn.
			if (gone < 0f)
				return default;
			if (since <= 0f)
			{
				// Still settled: it stays right where it was.
				var cloud = AtCloud(age, ref p, ref w, ref g, ref k);
				return (cloud.offset, cloud.opacity, cloud.blur, cloud.trail, 1f, false);
			}
			(Vector2 origin, float opacity, float blur, float trail) = AtCloud(
				MathF.Min(gone, PtSettled), ref p, ref w, ref g, ref k);
			// Each word turns shortly apart from the others.
			float turn = 0.55f + 0.6f * PtRandom(w.word.Id, g.i, 11);
			if (since >= turn)
				return default;
			// u runs from 0 to 1 over this word's 0.55 to 1.15 s exit.
			float u = since / turn;
			// Slides aside and up as it leaves, with a sway side to side.
			Vector2 slide = new Vector2(
					0.4f + 1.0f * PtRandom(w.word.Id, g.i, 12) + (PtRandom(w.word.Id, g.i, 13) - 0.5f) * 1f,
					-(1f + 1.6f * PtRandom(w.word.Id, g.i, 14)))
				* p.size * since * (0.6f + 0.9f * since);
			// The sway terms subtract their values at since = 0, so the slide starts at zero
			// offset and does not jump.
			float turned = PtRandom(w.word.Id, g.i, 15) * (MathF.PI * 2f);
			float sway = PtRandom(w.word.Id, g.i, 16) * (MathF.PI * 2f);
			slide += new Vector2(MathF.Sin(since * 2.3f + turned) - MathF.Sin(turned),
								 MathF.Cos(since * 1.9f + sway) - MathF.Cos(sway)) * p.size * 0.22f;
			// Opacity is gone 0.16 s into the exit, long before u reaches 1.
			return (origin + slide, opacity * (1f - WaveSmooth(0f, 0.16f, since)),
					blur * MathF.Pow(1f - u, 2.2f), MathF.Exp(-since / 0.1f) * 0.8f,
					1f - 0.5f * u, false);
		}
		// Before its time, a word shows only as a cloud resting spot. Outside the cloud it returns
		// default, which draws nothing.
		if (age < 0f)
		{
			// Not yet reached: still asleep in the cloud.
			var e = k.inCloud
				? (at: CloudSpot(ref p, ref w, ref g, ref k), shown: 0f,
				   faded: 0.2f * p.appear * (0.35f + 0.65f * WaveSmooth(-1.2f, 0f, age)),
				   trail: 0f, ribbon: 0.8f, clears: true)
				: default;
			return (e.at, e.shown, e.faded, e.trail, e.ribbon, e.clears);
		}
		(Vector2 offset, float a, float b, float on) = AtCloud(age, ref p, ref w, ref g, ref k);
		return (offset, a, b, on, 1f, false);
	}

	private float PosterCapHeight(string text, PosterFace face)
	{
		using IDWriteTextLayout layout = PosterTextLayout(text, 100f, face);
		// The layout is built at size 100, so dividing by 100 gives the cap height as a fraction
		// of the font size. Only the first line's baseline is read.
		LineMetrics[] lines = new LineMetrics[4];
		layout.GetLineMetrics(lines, out _);
		return (lines[0].Baseline + layout.OverhangMetrics.Top) / 100f;
	}

	/// <summary>A revealed line as laid out: its height and its type size.</summary>
	private sealed class RevealLine
	{
		public float Height, Size;
	}

	/// <summary>
	/// The reveal style: the live line in the middle, each word swept clear from the left across
	/// its own time out of a faint haze; the next line waits small and hazy below and glides up
	/// into place as it starts, pushing the line before up and away.
	/// </summary>
	private List<Draw> LayoutReveal(LyricsScene scene, float w, float h, int samples)
	{
		var output = new List<Draw>();
		var words = scene.Words;
		if (words.Count == 0) return output;
		var pos = scene.Position;
		var clock = new WordClock(words, pos);
		var k = clock.Index;
		var (first, end) = clock.LineOf(Math.Max(k, 0));
		var face = Weighted(RevealBold);
		var size = MathF.Min(h * RevealSizeOfHeight, w * RevealSizeOfWidth);
		var onWhite = scene.Backdrop == LyricsBackdrop.White;
		var shadow = WordShadow(scene.Backdrop);
		Vector3 now = Rgb(scene.Inks.Now), past = Rgb(scene.Inks.Past), next = Rgb(scene.Inks.Next);
		var middle = h * (float)scene.Centre;
		// The line glides in over RevealGlide from the preview's place, starting RevealHold early.
		var glide = k < 0 ? 0f : SplitOut((float)((pos - words[first].Start + RevealHold) / RevealGlide));
		var lineHeight = RevealRowPitch * size;
		var below = lineHeight * (1f + RevealLineGap);
		StyleBudgetStart();
		var (from, to) = k < 0 ? (first, first) : RevealWindow(words, size, pos, first, end, k, (float)RevealHold, 1f);
		RevealSet(from, to, middle + below * (1f - glide), RevealPreview + (1f - RevealPreview) * glide, 1f, false);
		// The line before leaves upward as this one arrives, unless a long pause came between.
		if (first > 0 && glide < 1f && words[first].Start - words[first - 1].End <= 1.8)
		{
			var (a, b) = clock.LineOf(first - 1);
			RevealSet(a, b, middle - below * RevealAway * 2f * glide, 1f, RevealPastAlpha * (1f - glide), true);
		}
		// The next line waits below, in the haze, once this one has begun.
		if (end < words.Count && words[end].Start - words[end - 1].End <= 1.8 && (k >= 0 || first > 0))
		{
			var (a, b) = clock.LineOf(end);
			var (c, d) = RevealFit(words, size * RevealPreview, pos, a, b, (float)RevealHold, glide, false);
			RevealSet(c, d, middle + below, RevealPreview, glide, false);
		}
		if (k < 0)
		{
			var (c, d) = clock.LineOf(0);
			RevealSet(c, d, middle + below, RevealPreview, (float)clock.Shown(0), false);
		}
		return output;

		// Words from to end of a line at a scale, wrapped into rows of RevealRoom of the width and
		// centred on y; gone draws them as sung lines leaving.
		void RevealSet(int start, int stop, float y, float scale, float alpha, bool gone)
		{
			if (stop <= start || alpha <= 0.003f) return;
			var px = size * scale;
			var room = w * RevealRoom;
			var rowsOf = new List<(int From, int To, float Width)>();
			for (int j = start, rowFrom = start; j < stop; j++)
			{
				var width = 0f;
				for (var i = rowFrom; i <= j; i++) width += UnitWidth(words[i].Text, face) * px + (i > rowFrom ? RevealSpace * px : 0f);
				var last = j + 1 == stop || width + (RevealSpace + UnitWidth(words[j + 1].Text, face)) * px > room;
				if (last) { rowsOf.Add((rowFrom, j + 1, width)); rowFrom = j + 1; }
			}
			var top = y - (rowsOf.Count - 1) * RevealRowPitch * px / 2f;
			for (var r = 0; r < rowsOf.Count; r++)
			{
				var (rowFrom, rowTo, width) = rowsOf[r];
				var x = w / 2f - width / 2f;
				for (var j = rowFrom; j < rowTo; j++)
				{
					var unit = UnitWidth(words[j].Text, face) * px;
					var glyph = TextGlyph(words[j].Text, face, px);
					if (glyph != null)
					{
						var textPx = glyph.TextRect.Z * glyph.Half.X * 2f * px;
						// The sweep runs across the word's own time, at least 0.12 s.
						var swept = gone ? 1f : Math.Clamp((float)((pos - words[j].Start) / Math.Max(words[j].End - words[j].Start, 0.12)), 0f, 1f);
						var sweeping = swept > 0f && swept < 1f;
						output.Add(new Draw
						{
							Glyph = glyph, Center = new Vector2(x + unit / 2f, top + r * RevealRowPitch * px), Size = px,
							Ink = gone ? past : now, BarInk = next, BarText = Vector3.Zero,
							Shadow = shadow, Alpha = alpha, Glow = onWhite || !sweeping ? 0f : RevealGlow,
							Stroke = (sweeping ? RevealEdgeSweeping : RevealEdgeResting) * px,
							Effect = 4f,
							Fx = new Vector4(RevealHaze * px, swept * textPx, RevealSettleBlur * px * (1f - swept), RevealHazeAlpha),
						});
					}
					x += unit + RevealSpace * px;
				}
			}
		}
	}

	private static int FirstOf(PosterUnit unit) => unit.Before.Count > 0 ? unit.Before[0] : unit.Main;

	/// <summary>
	/// A missing neighbour adds no gap.
	/// </summary>
	private static float RevealGap(RevealLine x, RevealLine y) => x is null || y is null
		? 0f
		: (x.Height + y.Height) / 2f + 0.62f * MathF.Max(x.Size, y.Size);

	// ---------------------------------------------------------------------
	// Faded focus: each line may take its own size, color and blur.
	// ---------------------------------------------------------------------

	/// <summary>How much of the sung line is revealed at the time: all of it, none, or the part reached.</summary>
	private float LineShown(int l, ref FocusArgs a)
	{
		// For the sung line the amount revealed comes from the clock at the current word.
		if (l == a.sung)
			return (float)a.clock.Shown(a.cur);
		if (l > a.sung)
		{
			// Several lines can sing at once: the least of them decides.
			float lifted = 1f;
			for (int k = a.sung + 1; k <= l; k++)
				lifted = MathF.Min(lifted, (float)a.clock.Shown(revealLines[k].first));
			return lifted;
		}

		// Before the sung line: settled while the singing stays close, gone in a long silence.
		int row = revealLines[a.sung].first;
		// The sung line is counted as following a long silence when more than 1.8 s separates its
		// first word from the word before.
		return row > 0 && a.words[row].Start - a.words[row - 1].End > 1.8 ? 0f : 1f;
	}

	private float LineDistance(int i, ref FocusArgs a)
	{
		// A line that is singing now is drawn at the sung proportion, so it is never
		// in the distance list at all.
		if (a.a0 - 1 + i != a.sungLine)
			return MathF.Abs(a.a0 - 1 + i - a.scroll);
		return -1;
	}

	private float SpiralWidth(int k, ref SpiralArgs a) => SpiralSetOf(a.words, k).Width;

	private float SpiralSize(int k, float slot, ref SpiralArgs a) =>
		a.heart * SpiralScale(slot) * Math.Clamp(a.room / MathF.Max(SpiralWidth(k, ref a) * a.heart, 1f), 0.5f, 1f);

	private float SpiralHalf(int k, float slot, ref SpiralArgs a) => SpiralWidth(k, ref a) * SpiralSize(k, slot, ref a) / 2f;

	/// <summary>Distance between two glyphs along the baseline.</summary>
	private float SpiralStep(int a, float sa, float sb, ref SpiralArgs b) =>
		(SpiralSize(a, sa, ref b) + SpiralSize(a + 1, sb, ref b)) / 2f *
		(b.words[a].Line != b.words[a + 1].Line ? 1.52f
		 : SpiralSetOf(b.words, a).Unspaced && SpiralSetOf(b.words, a + 1).Unspaced ? 0.084f : 0.42f);

	/// <summary>True when a pause of more than 1.8 seconds opens before glyph k.</summary>
	private bool PauseBefore(int k, ref SpiralArgs a) => k > 0 && a.words[k].Start - a.words[k - 1].End > 1.8;

	/// <summary>True when word j is the last of its line.</summary>
	private static bool LineEnds(int j, ref ColumnArgs a) =>
		j + 1 >= a.n || a.words[j + 1].Line != a.words[j].Line;

	/// <summary>True when word j and the next are drawn without a space between them.</summary>
	private static bool Joined(int j, ref ColumnArgs a) =>
		j + 1 < a.n && !LineEnds(j, ref a) && a.unspaced[j] && a.unspaced[j + 1];

	// (first unit, end of the line, end of the range) for every line of the flattened units,
	// breaking them where the column is filled most evenly.
	private static List<(int First, int Start, int End)> BreakColumn(int first, int count, ref ColumnArgs a)
	{
		// Indices are flattened: unit t stands for word t % n, repeated count times from first ×
		// n.
		ColumnSpan span;
		span.start = first * a.n;
		span.m = count * a.n;
		float[] cost = new float[span.m + 1];
		int[] cut = new int[span.m + 1];
		// Dynamic programming. cost[x] is the least total badness of breaking units 0..x-1 into
		// lines, and cut[x] is where the last of those lines starts.
		for (int x = 1; x <= span.m; x++)
		{
			cost[x] = float.MaxValue;
			float across = 0f;
			for (int back = x - 1; back >= 0; back--)
			{
				across += UnitWidth(span.start + back, ref a, ref span)
						  + (back < x - 1 ? UnitSpace(span.start + back, ref a) : 0f);
				// A line may overflow the column only when it holds a single unit, so an over-wide
				// unit still gets a line of its own.
				if (across > a.column && back < x - 1)
					break;
				int apart = x - 1 - back;
				float badness;
				if (x == span.m)
					badness = across < a.column * 0.15f ? 0.5f : 0f;
				else if (apart == 0)
					badness = across > a.column * 0.6f ? 2f : 40f;
				else
				{
					float columns = (a.column - across) / apart / MathF.Max(a.spacePx, 1f);
					// Leftover room is measured in spaces per gap. Up to 3.2 it costs its square,
					// for example 2 spaces gives 4. Beyond that it costs at least 100.
					badness = columns > 3.2f ? 100f + columns : columns * columns;
				}
				// A flat 0.05 per line makes the fewer-line option win on ties.
				badness += 0.05f;
				if (cost[back] + badness < cost[x])
				{
					cost[x] = cost[back] + badness;
					cut[x] = back;
				}
			}
		}

		var lines = new List<(int First, int Start, int End)>();
		// Walks back through cut from the end, which yields the lines last-first; the Reverse
		// below restores their order.
		for (int x = span.m; x > 0; x = cut[x])
			lines.Add((span.start + cut[x], span.start + x, span.start + span.m));
		lines.Reverse();
		return lines;
	}

	// Width of unit t, with a space and a slash after it where its line ends before the range does.
	private static float UnitWidth(int t, ref ColumnArgs a, ref ColumnSpan span)
	{
		int r = t % a.n;
		// The trailing space and slash are counted only where a word ends a line inside the range,
		// not at the range's end.
		bool before = LineEnds(r, ref a) && t + 1 < span.start + span.m;
		return a.unit[r] * a.font + (before ? a.spacePx + a.slashPx : 0f);
	}

	// The space leading to the next unit: none between units that are drawn joined.
	private static float UnitSpace(int t, ref ColumnArgs a)
	{
		int r = t % a.n;
		return Joined(r, ref a) ? 0f : a.spacePx;
	}

	/// <summary>How word j of a wall line looks now: its colour and light.</summary>
	private WallLook WallLookFor(int j, bool line, ref WallFrame a)
	{
		int next = a.Plan.LineNext[j];
		int before = a.Plan.LinePrev[j];
		double first = a.Words[a.Plan.LineFirst[j]].Start;
		// The last line has no next line, so its reading time is infinite.
		double reading = next < a.Count ? a.Words[next].Start : double.PositiveInfinity;

		// Whether the next line has already started.
		float ahead = WallEase(a.Pos - reading, 0.35f);
		Vector3 back = Mix(a.Next, a.Past, ahead);
		float lit = a.Coming + (a.Sung - a.Coming) * ahead;
		if (!line)
			return new WallLook(back, lit, 0);

		// From the line starting until the next one starts, the line is lit while the
		// voice is singing it.
		float singing = WallEase(a.Pos - first, 0.22f);
		float leaving = before >= 0 ? WallEase(a.Pos - a.Words[before].Start, 0.3f) : 1f;
		lit += (a.Ahead - lit) * leaving * (1f - singing);
		float arriving = singing * (1f - ahead);
		// Words already reached take the past colour and the rest take the next colour.
		Vector3 colour = a.Pos >= a.Words[j].Start ? a.Past : a.Next;
		return new WallLook(Mix(back, colour, arriving), lit + (a.Lit - lit) * arriving, 0f);
	}

	/// <summary>Top of the flow row, moved by the breathing slots of the lifted words.</summary>
	private float WallRowY(int k, ref WallFrame a)
	{
		float top = a.YTop + a.BoxPx / 2f + k * a.Pitch - a.Scroll;
		foreach ((int word, float amount) in wallLifted)
		{
			int row = a.Plan.RowOf[word];
			// Rows above a lifted word's row move up by its open slot and rows below move down.
			// The word's own row stays put.
			if (k < row)
				top -= a.Plan.Open[word] * amount;
			else if (k > row)
				top += a.Plan.Open[word] * amount;
		}

		return top;
	}

	/// <summary>
	/// How the flow row looks now: the shift of each part, and the fit to divide the gains by.
	/// Null while the row is untouched.
	/// </summary>
	private float[]? WallOffsets(int flowRow, out float fit, ref WallFrame a)
	{
		fit = 1f;
		WallRow row = a.Plan.Rows[flowRow];
		int parts = row.PartX0.Length;
		bool touched = false;
		foreach ((int word, float u) in wallLifted)
			touched |= a.Plan.RowOf[word] == flowRow;
		if (!touched)
			return null;
		// The buffers are shared and grow only. Only the first parts entries are cleared and used.
		if (wallDx.Length < parts)
		{
			wallGrowLeft = new float[parts];
			wallGrowRight = new float[parts];
			wallDx = new float[parts];
		}

		float[] left = wallGrowLeft, right = wallGrowRight;
		Array.Clear(left, 0, parts);
		Array.Clear(right, 0, parts);
		float wanted = 0f;
		foreach ((int word, float u) in wallLifted)
		{
			if (a.Plan.RowOf[word] != flowRow)
				continue;
			int unit = a.Plan.ItemOf[word];
			int p = row.ItemPart[unit];
			// Growth is (Lift - 1) times the lift progress. Negative progress counts as none.
			float grow = (a.Plan.Lift[word] - 1f) * Math.Max(u, 0f);
			float half = (row.PartX1[p] - row.PartX0[p]) / 2f;
			float spacing = 0.3f * a.Font;
			// The inter-part spacing is added only on sides that face another part.
			left[p] += grow * (half + (p > 0 ? spacing : 0f));
			right[p] += grow * (half + (p < parts - 1 ? spacing : 0f));
			wanted += left[p] + right[p];
		}

		float gaps = 0f;
		for (int p = 0; p < parts - 1; p++)
			gaps += row.PartX0[p + 1] - row.PartX1[p];
		// The free room of the row is spent first; beyond it the gaps between the parts give up
		// a share of their width.
		float spent = Math.Min(wanted, row.Free);
		// Only growth beyond the free room takes from the gaps, capped at WallGive times their
		// total width.
		float given = Math.Clamp(wanted - row.Free, 0f, WallGive * gaps);
		// fit is the fraction of the wanted growth that can be honoured. For example, wanted 30,
		// free 10 and 12 given from the gaps gives fit = 22/30.
		fit = wanted > 0f ? (spent + given) / wanted : 1f;
		// Right-to-left rows start further left by the free room spent, so the growth extends
		// leftward.
		float x = row.PartX0[0] - (a.Plan.Rtl ? spent : 0f);
		// Each part moves by the growth to its left; the gaps shrink in proportion to their width.
		var shift = wallDx;
		for (int p = 0; p < parts; p++)
		{
			float ink = row.PartX1[p] - row.PartX0[p];
			shift[p] = x + left[p] * fit - row.PartX0[p];
			x += ink + (left[p] + right[p]) * fit;
			if (p + 1 < parts)
			{
				float gap = row.PartX0[p + 1] - row.PartX1[p];
				// Each gap gives up a share of the taken width in proportion to its own width.
				x += gap - (gaps > 0f ? given * gap / gaps : 0f);
			}
		}

		return shift;
	}

	/// <summary>How far a breathing slot is open: 0 at rest, 1 once the word is lifted.</summary>
	private float WallLiftFade(int j, ref WallFrame a)
	{
		foreach ((int word, float u) in wallLifted)
			if (word == j)
				return Math.Clamp(u / 0.06f, 0f, 1f);
		return 0f;
	}

	internal sealed class Glyph : IDisposable
	{
		public readonly ID3D11Texture2D Texture;
		public readonly ID3D11ShaderResourceView View;
		public readonly Vector2 Half;                            // Half extent of the glyph at the type size
		public readonly Vector4 TextRect;                        // The ink box in the plate (left, top, right, bottom)
		public readonly long Bytes;                             // What it costs to hold, for the glyph cache's budget
		public long Pass;                                        // The pass that last used it

		public Glyph(ID3D11Texture2D texture, ID3D11ShaderResourceView view, Vector2 half, Vector4 textRect)
		{
			Texture = texture;
			View = view;
			Half = half;
			TextRect = textRect;
			// The footprint is computed once from the description at construction.
			Bytes = Footprint(texture);
		}

		public void Dispose()
		{
			// The view is released before the texture it refers to.
			View.Dispose();
			Texture.Dispose();
		}

		private static long Footprint(ID3D11Texture2D texture)
		{
			var d = texture.Description;
			long pixels = (long)d.Width * d.Height;
			// Counted at 4 bytes per pixel. A full mip chain adds about a third, giving 16/3 bytes
			// per base pixel.
			return d.MipLevels == 1 ? pixels * 4 : pixels * 16 / 3;
		}
	}

	internal sealed class CoverTexture : IDisposable
	{
		public readonly string Key;
		public readonly ID3D11ShaderResourceView Picture;       // The cover as decoded
		public readonly ID3D11ShaderResourceView Soft;          // The same cover blurred
		private readonly ID3D11Texture2D picture;
		private readonly ID3D11Texture2D soft;

		public CoverTexture(string key, ID3D11Texture2D picture,
			ID3D11ShaderResourceView pictureView, ID3D11Texture2D soft, ID3D11ShaderResourceView softView)
		{
			Key = key;
			this.picture = picture;
			this.soft = soft;
			Picture = pictureView;
			Soft = softView;
		}

		public void Dispose()
		{
			// Each view is released before its texture.
			Picture.Dispose();
			picture.Dispose();
			Soft.Dispose();
			soft.Dispose();
		}
	}

	/// <summary>
	/// A glyph that could not be put into the cache: either it is held back for now, or it does not
	/// fit the cache and is skipped.
	/// </summary>
	private sealed class GlyphHeldException : Exception
	{
		public GlyphHeldException(bool skipped) => Skipped = skipped;

		public bool Skipped { get; }
	}

	private sealed class StarMap
	{
		public readonly List<int> Group = new();
		public readonly List<int> GroupStart = new();
		public readonly List<Vector2> Point = new();
		public readonly List<int?> Extra = new();
		public readonly List<bool> Big = new();
	}

	/// <summary>Key of a prepared backdrop.</summary>
	private readonly record struct PrepareKey(
		object? Words, int Index, LyricsStyle Style, LyricsBackdrop Backdrop,
		bool Pictures, int Width, int Height);

	private sealed class BreathPlan
	{
		public int Start;       // Index of the first word of the span
		public int End;         // One past the last word of the span
		public int Rows;        // Rows of the screen that fit
		public float Size;      // Font size, in pixels
		public float ScreenW;
		public float ScreenH;
		public float Tall;      // 0..1
		public int[] RowOf = [];// Grid row that holds each word
	}

	/// <summary>One voice on the collage: a family, weight and shape the word keeps through the song.</summary>
	private readonly partial record struct CollageVoice(
		FontDesign Design, Weight Weight, bool Italic, CollageCase Case, float Tracking,
		int MaxLetters = 0, bool Big = false, float Scale = 1f);

	// What the golden words, columns, spiral, focus and wall helpers above read of their layout.
	private struct PrimitiveArgs
	{
		public ParticleClock time;
		public float spread, swirl, appear, dissolving, left, lineWidth, size;
		public double dissolveAt;
	}

	private struct WordArgs
	{
		public LyricWord word;
		public float since;
	}

	/// <summary>
	/// One fragment of a particle word back seconds before now: where it is, how far it has formed,
	/// its opacity, its heat (the flash on settling), its scale and whether it rests in the cloud.
	/// </summary>
	private static (Vector2 at, float form, float alpha, float heat, float scale, bool cloud) ParticleFragment(
		float back, ParticleClock time, float size, double dissolveAt, float dissolving, float appear, float spread,
		float swirl, float left, float lineWidth, LyricWord word, float since, int i, Vector2 home, float across, bool inCloud)
	{
		var p = new PrimitiveArgs
		{
			time = time, spread = spread, swirl = swirl, appear = appear, dissolving = dissolving,
			left = left, lineWidth = lineWidth, size = size, dissolveAt = dissolveAt,
		};
		var w = new WordArgs { word = word, since = since };
		var g = new GoldenArgs { i = i };
		var k = new CloudArgs { across = across, home = home, inCloud = inCloud };
		return VoiceAtBack(back, ref p, ref w, ref g, ref k);
	}

	/// <summary>A stable pseudo-random number in [0, 1) for a word, one of its glyphs and a salt.</summary>
	private static float PtRandom(int id, int glyph, int salt) => Seeded(id, glyph * 97 + salt);

	/// <summary>v turned by angle radians.</summary>
	private static Vector2 PtRotate(Vector2 v, float angle)
	{
		float cos = MathF.Cos(angle), sin = MathF.Sin(angle);
		return new Vector2(cos * v.X - sin * v.Y, sin * v.X + cos * v.Y);
	}

	private struct GoldenArgs { public int i; }

	private struct CloudArgs
	{
		public float across;
		public Vector2 home;
		public bool inCloud;
	}

	private struct ColumnArgs
	{
		public IReadOnlyList<LyricWord> words;
		public int n;
		public float column, font, spacePx, slashPx;
		public float[] unit;
		public bool[] unspaced;
	}

	private struct ColumnSpan { public int start, m; }

	private struct FocusArgs
	{
		public IReadOnlyList<LyricWord> words;
		public WordClock clock;
		public int a0, cur, sung, sungLine;
		public float scroll;
	}

	private struct SpiralArgs
	{
		public IReadOnlyList<LyricWord> words;
		public float heart, room;
	}

	/// <summary>One word of the spiral as it is set: its width at size 1, and whether its script is written without spaces.</summary>
	private sealed class SpiralSet
	{
		public float Width;
		public bool Unspaced;
	}

	/// <summary>Word i's set, measured once per song.</summary>
	private SpiralSet SpiralSetOf(IReadOnlyList<LyricWord> words, int i)
	{
		if (!ReferenceEquals(spiralSetsFor, words)) { spiralSets.Clear(); spiralSetsFor = words; }
		if (spiralSets.TryGetValue(i, out var set)) return set;
		return spiralSets[i] = new SpiralSet { Width = UnitWidth(words[i].Text, SpiralFace), Unspaced = PtUnspaced(words[i].Text) };
	}

	/// <summary>The size of a glyph by its slot on the ribbon: full at the live word, SpiralNext one
	/// slot ahead and shrinking by SpiralAhead per slot past it, by SpiralBehind per slot behind.</summary>
	internal static float SpiralScale(float slot) =>
		slot >= 0f ? (slot <= 1f ? 1f + (SpiralNext - 1f) * slot : SpiralNext * MathF.Pow(SpiralAhead, slot - 1f))
			: MathF.Pow(SpiralBehind, -slot);

	private static float SpiralSmooth(float a, float b, float x)
	{
		float t = Math.Clamp((x - a) / (b - a), 0f, 1f);
		return t * t * (3f - 2f * t);
	}
}
