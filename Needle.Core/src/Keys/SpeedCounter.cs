namespace Needle.Keys;

using System.Collections.Generic;

// Words per minute from the strokes the hook reports.
public sealed class SpeedCounter
{
	// A pause longer than this starts the count afresh.
	public const double Pause = 2;
	/// <summary>
	/// Sustained needs at least this many strokes before it answers.
	/// </summary>
	public const int RecordSpan = 40;
	public int Count => strokes.Count;
	readonly List<(double time, StrokeKind kind)> strokes = new();

	public void Add(StrokeKind kind, double time)
	{
		if (strokes.Count > 0 && time - strokes[^1].time > Pause)
			strokes.Clear();
		strokes.Add((time, kind));
		// A cap of 120 strokes keeps memory bounded during long unbroken typing.
		if (strokes.Count > 120)
			strokes.RemoveRange(0, strokes.Count - 120);
	}

	public void Reset() => strokes.Clear();

	// The rate over the last eight seconds of strokes.
	public int? Current()
	{
		if (strokes.Count == 0) return null;
		double last = strokes[^1].time;
		// Strokes are in time order, so recent[0] is the oldest stroke within the window.
		var recent = strokes.Where(s => last - s.time <= 8).ToList();
		// At least 8 strokes spread over at least a second are needed, or a short burst would read
		// as an inflated rate.
		if (recent.Count < 8 || last - recent[0].time < 1) return null;
		return Wpm(recent);
	}

	// The rate over the last RecordSpan strokes, when they look like typing.
	public int? Sustained()
	{
		if (strokes.Count < RecordSpan)
			return null;
		var s = strokes.Skip(strokes.Count - RecordSpan).ToList();
		if (!LooksLikeTyping(s))
			return null;
		return Wpm(s);
	}

	// Five strokes make a word, and a backspace takes one back.
	static int Wpm(List<(double time, StrokeKind kind)> s)
	{
		double span = s[^1].time - s[0].time;
		if (span <= .5)
			return 0;
		// The first stroke only opens the interval, so it is not counted. For example, 41 chars in
		// 30 seconds give 40 / 5 / 0.5 = 16 WPM.
		int typed = s.Skip(1).Sum(x => x.kind == StrokeKind.Back ? -1 : 1);
		// The result is clamped to 0..250, so backspaces cannot make it negative.
		return Math.Min(250, Math.Max(0, (int)Math.Round(typed / 5.0 / (span / 60), MidpointRounding.AwayFromZero)));
	}

	// Enough spaces, words of a plausible length, few other keys and no machine-gun repeats.
	static bool LooksLikeTyping(List<(double time, StrokeKind kind)> s)
	{
		int chars = s.Count(x => x.kind == StrokeKind.Char), spaces = s.Count(x => x.kind == StrokeKind.Space);
		int over = s.Count - chars - spaces;
		int unbroken = 0, longest = 0;
		foreach (var x in s)
			if (x.kind == StrokeKind.Space) unbroken = 0; else if (x.kind == StrokeKind.Char) longest = Math.Max(longest, ++unbroken);
		// Gaps under 12 ms between strokes count as machine-gun repeats.
		int machinegun = s.Zip(s.Skip(1)).Count(p => p.Item2.time - p.Item1.time < .012);
		// Over 40 strokes this means at least 4 spaces, at most 10 other keys and at most 8 fast
		// repeats.
		return spaces >= 4 && spaces * 2 <= chars && longest <= 20
			&& over * 4 <= s.Count && machinegun * 5 <= s.Count;
	}

	public static StrokeKind? KindOf(int vk) => vk switch
	{
		>= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A or >= 0x60 and <= 0x6F
			or >= 0xBA and <= 0xC0 or >= 0xDB and <= 0xDF or 0xE2 => StrokeKind.Char,
		0x20 or 0x0D => StrokeKind.Space,
		0x08 or 0x2E => StrokeKind.Back,
		_ => null
	};
}
