using System;
using System.Linq;
using System.Collections.Generic;

namespace Needle.Desktop;

/// The direction of the line a stroke end is cut along.
/// `Level` is a horizontal cut; no cut at all leaves the end square to the stroke.
public readonly record struct FaceCut(double Dx, double Dy)
{
    public static readonly FaceCut Level = new(1, 0);
}

/// One letter stroke: a pen move to its first point, then steps, each a line or
/// an arc. Start/End are the cuts at its two ends.
public sealed record FaceStroke(FacePoint From, IReadOnlyList<FaceStep> Steps, bool Closed = false,
                                FaceCut? Start = null, FaceCut? End = null);

/// One letter's strokes and advance, with the outline grown from the centre lines.
public sealed record FaceGlyph(char Letter, double Width, IReadOnlyList<FaceStroke> Strokes, IReadOnlyList<FacePoint[]> Outline);

/// A stroke typeface: letters built from centre lines and the outlines grown
/// from them at the stroke width.
public sealed class ClockFace
{
	public double Stroke { get; }
	public double Tracking { get; }
	public string Letters { get; }

	readonly Dictionary<char, FaceGlyph> glyphs = new();

	public ClockFace(double stroke, double tracking, IEnumerable<(char Letter, double Width, FaceStroke[] Strokes)> letters)
	{
		Stroke = stroke;
		Tracking = tracking;
		foreach (var (letter, width, strokes) in letters)
			glyphs[letter] = new FaceGlyph(letter, width, strokes, FaceOutline.Of(strokes, stroke / 2));
		Letters = string.Concat(glyphs.Keys);
	}

	/// The glyph for a letter, looked up case-insensitively; null if the face has none.
	public FaceGlyph? Glyph(char c) => glyphs.GetValueOrDefault(char.ToUpperInvariant(c));

	/// A word laid out: per letter its glyph, its offset and its advance; spaces
	/// and the gaps between letters add tracking.
	public IReadOnlyList<(char Letter, FaceGlyph? Glyph, double X, double Width)> Lay(string word, Func<char, double> other)
	{
		var laid = new List<(char, FaceGlyph?, double, double)>();
		var x = 0.0;
		foreach (var c in word)
		{
			// A space adds only tracking, and the next letter adds its own, so "A B" with tracking
			// 0.1 leaves a gap of 0.2. A leading space shifts the first letter by one tracking.
			if (c == ' ') { x += Tracking; continue; }
			var g = Glyph(c);
			var width = g?.Width ?? other(c);
			// Tracking goes between letters only, never before the first one laid.
			if (laid.Count > 0) x += Tracking;
			laid.Add((c, g, x, width));
			x += width;
		}
		return laid;
	}

	/// Overall advance including tracking; letters without a glyph take the other
	/// function's width, by default that of N.
	public double Width(string word, Func<char, double>? other = null)
	{
		// With no N in the face, letters that have no glyph fall back to 0.75.
		var laid = Lay(word, other ?? (_ => glyphs.TryGetValue('N', out var n) ? n.Width : 0.75));
		// The width runs to the far edge of the last letter, so trailing spaces add nothing, and
		// an empty word or a word of only spaces measures 0.
		return laid.Count == 0 ? 0 : laid[^1].X + laid[^1].Width;
	}

	public static ClockFace Mond { get; } = MondLetters.Make();
}

/// Grows closed outlines from centre-line strokes and clips them to the band
/// between y = 0 and y = 1.
public static class FaceOutline
{
	/// Pieces per half-turn of an arc.
	public const int ArcPieces = 64;

	/// The closed rings a set of strokes outlines at the half-width; rings clipped
	/// away to fewer than three points are dropped.
	public static List<FacePoint[]> Of(IEnumerable<FaceStroke> strokes, double half)
	{
		var rings = new List<FacePoint[]>();
		foreach (var stroke in strokes)
			foreach (var c in Contours(stroke, half))
			{
				var b = Band(c);
				if (b != null && b.Length >= 3) rings.Add(b);
			}
		return rings;
	}

	/// Signed area (shoelace); >0 is counter-clockwise.
	public static double Area(IReadOnlyList<FacePoint> c)
	{
		double a = 0;
		for (var i = 0; i < c.Count; i++)
		{
			var (p, q) = (c[i], c[(i + 1) % c.Count]);
			a += p.X * q.Y - q.X * p.Y;
		}
		return a / 2;
	}

	readonly record struct Vec(double X, double Y)
	{
		public static Vec operator +(Vec a, Vec b) => new(a.X + b.X, a.Y + b.Y);
		public static Vec operator -(Vec a, Vec b) => new(a.X - b.X, a.Y - b.Y);
		public static Vec operator *(Vec a, double k) => new(a.X * k, a.Y * k);
		public double Dot(Vec b) => X * b.X + Y * b.Y;
		/// z of this × b: which way round this turns toward b.
		public double Cross(Vec b) => X * b.Y - Y * b.X;
		public double Length => Math.Sqrt(X * X + Y * Y);
		public Vec Unit => this * (1 / Length);
		/// This turned a right angle counter-clockwise.
		public Vec Normal => new(-Y, X);
	}

	static Vec V(FacePoint p) => new(p.X, p.Y);
	static FacePoint P(Vec v) => new(v.X, v.Y);

	/// One stroke's outline at the half-width: an open stroke gives one ring made
	/// of its left offsets followed by its right offsets reversed, wound
	/// counter-clockwise; a closed stroke gives two rings.
	static List<FacePoint[]> Contours(FaceStroke s, double h)
	{
		var line = Centre(s);
		// A stroke whose points all collapse to a single point has no direction, so it yields no
		// outline.
		if (line.Count < 2) return new();
		if (s.Closed) return Ring(line, h);
		var n = line.Count;
		var dirs = new Vec[n - 1];
		for (var i = 0; i < n - 1; i++) dirs[i] = (line[i + 1] - line[i]).Unit;
		var lo = new Vec[n];
		var hi = new Vec[n];
		(lo[0], hi[0]) = End(line[0], dirs[0], s.Start, h);
		(lo[n - 1], hi[n - 1]) = End(line[n - 1], dirs[n - 2], s.End, h);
		for (var i = 1; i < n - 1; i++) (lo[i], hi[i]) = Join(line[i], dirs[i - 1], dirs[i], h);
		var half = lo.Concat(hi.Reverse()).Select(P).ToArray();
		// The ring is forced counter-clockwise so every open stroke's outline has the same
		// positive orientation as closed outer rings.
		if (Area(half) < 0) Array.Reverse(half);
		return new() { half };
	}

	/// A closed stroke's two offset sides: the larger wound counter-clockwise as
	/// the outer ring, the smaller clockwise as the hole.
	static List<FacePoint[]> Ring(IReadOnlyList<Vec> line, double h)
	{
		var n = line.Count;
		var lo = new FacePoint[n];
		var hi = new FacePoint[n];
		for (var i = 0; i < n; i++)
		{
			var (a, b, c) = (line[(i + n - 1) % n], line[i], line[(i + 1) % n]);
			var (p, q) = Join(b, (b - a).Unit, (c - b).Unit, h);
			lo[i] = P(p);
			hi[i] = P(q);
		}
		// Which offset side lies outside depends on the stroke's winding, so the sides are told
		// apart by area size rather than by lo/hi.
		var (longWay, shortWay) = Math.Abs(Area(lo)) >= Math.Abs(Area(hi)) ? (lo, hi) : (hi, lo);
		if (Area(longWay) < 0) Array.Reverse(longWay);
		if (Area(shortWay) > 0) Array.Reverse(shortWay);
		return new() { longWay, shortWay };
	}

	/// The two offset points at a corner: along the sum of both steps' normals,
	/// scaled so the band keeps its width round the turn. A U-turn falls back to
	/// the incoming step's normal.
	static (Vec LeftOrOut, Vec other) Join(Vec p, Vec into, Vec on, double h)
	{
		var (a, b) = (into.Normal, on.Normal);
		var cos = 1 + a.Dot(b);
		// cos holds 1 + cos θ between the two normals, and the offset length works out to h /
		// cos(θ/2). Straight on, a = b gives cos = 2 and an offset of exactly h. A right-angle
		// turn gives cos = 1 and an offset of h√2. A near U-turn would make the offset unbounded,
		// hence the fallback.
		var along = cos < 1e-6 ? a * h : (a + b) * (h / cos);
		return (p + along, p - along);
	}

	/// The two offset points at a stroke end: h out along the normal, slid along
	/// the stroke so they lie on the cut line through the end point.
	static (Vec LeftOrOut, Vec other) End(Vec p, Vec dir, FaceCut? cut, double h)
	{
		var normal = dir.Normal;
		double off = 0;
		if (cut is { } c)
		{
			var d = new Vec(c.Dx, c.Dy);
			var cross = dir.Cross(d);
			// This slide puts both offset points on the line through p along the cut, since n×d·h
			// + dir×d·off = 0. A cut parallel to the stroke has no crossing, so the end stays
			// square.
			if (Math.Abs(cross) > 1e-9) off = -h * normal.Cross(d) / cross;
		}
		return (p + normal * h + dir * off, p - normal * h - dir * off);
	}

	/// A stroke as points along its centre line, with repeated points dropped; a
	/// closed stroke also drops a last point equal to its first.
	static List<Vec> Centre(FaceStroke s)
	{
		List<Vec> line = new() { V(s.From) };
		var at = s.From;
		foreach (var step in s.Steps)
		{
			if (step.Arc) line.AddRange(ArcPoints(at, step));
			else line.Add(V(step.To));
			at = step.To;
		}
		var kept = new List<Vec>();
		foreach (var a in line)
			if (kept.Count == 0 || (a - kept[^1]).Length > 1e-9) kept.Add(a);
		if (s.Closed && kept.Count > 1 && (kept[0] - kept[^1]).Length <= 1e-9) kept.RemoveAt(kept.Count - 1);
		return kept;
	}

	/// The points along an arc step of the given radius and direction, taking the
	/// centre that gives a sweep of at most a half-turn; a radius too small for
	/// the chord is widened to half of it.
	static IEnumerable<Vec> ArcPoints(FacePoint from, FaceStep step)
	{
		var (a, b) = (V(from), V(step.To));
		var chord = b - a;
		var d = chord.Length;
		// When the radius is below half the chord it is raised to d/2, which gives h = 0 and a
		// centre at the chord's midpoint.
		var r = Math.Max(step.Radius, d / 2);
		var h = Math.Sqrt(Math.Max(0, r * r - d * d / 4));
		var mid = (a + b) * 0.5;
		var u = chord.Unit.Normal;
		foreach (var side in new[] { 1, -1 })
		{
			var center = mid + u * (h * side);
			var start = Math.Atan2(a.Y - center.Y, a.X - center.X);
			var end = Math.Atan2(b.Y - center.Y, b.X - center.X);
			var sweep = step.Clockwise ? Turn(end - start) : -Turn(start - end);
			// Each candidate centre is tried in turn, and the one whose sweep in the asked
			// direction exceeds a half-turn is skipped. If neither fits, only the end point is
			// emitted and the arc becomes a straight step.
			if (Math.Abs(sweep) > Math.PI + 1e-9) continue;
			// A quarter turn gives ceil(64 · 0.5) = 32 pieces. The first point is left out because
			// the caller already holds it, and the last is b itself, so there is no drift at the
			// join.
			var pieces = Math.Max(2, (int)Math.Ceiling(ArcPieces * Math.Abs(sweep) / Math.PI));
			for (var i = 1; i < pieces; i++)
			{
				var angle = start + sweep * i / pieces;
				yield return new(center.X + r * Math.Cos(angle), center.Y + r * Math.Sin(angle));
			}
			yield return b;
			yield break;
		}
		yield return b;
	}

	/// An angle taken into 0..2π.
	static double Turn(double a) => ((a % (2 * Math.PI)) + 2 * Math.PI) % (2 * Math.PI);

	/// A contour clipped to the band between y = 0 and y = 1.
	static FacePoint[] Band(FacePoint[] contour) =>
		Keep(Keep(contour, p => p.Y >= -1e-12, 0), p => p.Y <= 1 + 1e-12, 1).ToArray();

	static List<FacePoint> Keep(IReadOnlyList<FacePoint> c, Func<FacePoint, bool> inside, double y)
	{
		var kept = new List<FacePoint>();
		for (var i = 0; i < c.Count; i++)
		{
			var p = c[i];
			var q = c[(i + 1) % c.Count];
			var pIn = inside(p);
			var qIn = inside(q);
			if (pIn) kept.Add(p);
			if (pIn != qIn)
			{
				// This is reached only when p and q fall on opposite sides of y, so the crossing
				// lies within the edge.
				var t = (y - p.Y) / (q.Y - p.Y);
				kept.Add(new(p.X + (q.X - p.X) * t, y));
			}
		}
		return kept;
	}
}
