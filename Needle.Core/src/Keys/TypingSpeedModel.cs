using System;

namespace Needle.Keys;

/// <summary>
/// The typing buddy's face and speed display, decided from what
/// <see cref="SpeedCounter"/> reports.  Held by the shell's keyboard
/// watcher and read by its tick: the work area, the counter and the UI
/// dispatcher are shell details, the rules are not.
/// <para>
/// The counter owns the spans.  This owns the mood the buddy draws and the
/// record of the running burst.
/// </para>
/// </summary>
public sealed class TypingSpeedModel
{
	/// <summary>
	/// Owns the spans of the running burst; Stop and BurstEnded reset it, so nothing carries from
	/// one burst into the next.
	/// </summary>
	private readonly SpeedCounter counter = new();
	/// <summary>
	/// Starts at negative infinity so the first stroke that has a speed shows it straight away.
	/// </summary>
	private double shownAt = double.NegativeInfinity;
	/// <summary>
	/// The best sustained speed of the running burst only; it is zero between bursts.
	/// </summary>
	private int burstBest;

	/// <summary>The best burst so far.</summary>
	public int Best { get; set; }

	/// <summary>Wpm right now, non-null while there is a speed to show.</summary>
	public int? Wpm { get; private set; }

	/// <summary>A burst is running.</summary>
	public bool Typing { get; private set; }

	/// <summary>The running burst is past the earlier best.</summary>
	public bool OnPace { get; private set; }

	/// <summary>The last burst beat the earlier best.</summary>
	public bool NewBest { get; set; }

	public int Presses { get; private set; }

	public bool Lifted { get; set; }
	public bool Music { get; set; }

	public bool Sleepy { get; set; }

	/// <summary>Where the face looks, as given by <see cref="LookTowards"/>.</summary>
	public (double X, double Y) Look { get; set; }

	/// <summary>When the last celebration started, in app seconds.</summary>
	public double? CelebratedAt { get; private set; }

	public string ColorId { get; set; } = "graphite";
	public KeycapColor Color => KeycapColor.Find(ColorId);

	/// <summary>What the face should loop now.</summary>
	public BuddyMood Mood
	{
		get
		{
			// Order matters: being held beats a celebration, which beats being on pace, which
			// beats plain typing.
			if (Lifted) return BuddyMood.Lifted;
			if (NewBest) return BuddyMood.Celebrating;
			if (OnPace) return BuddyMood.Record;
			if (Typing)
			{
				// Below 85% of the best (at least 30), or 70 while there is no
				// best yet, the face reads as typing; above it, as fast.
				var up = Best > 0 ? Math.Max(30, Best * 85 / 100) : 70;
				// With a best of 100 the line is 85, so 84 reads as typing and 85 as fast; with a
				// best of 20 it is the floor of 30.
				return (Wpm ?? 0) < up ? BuddyMood.Typing : BuddyMood.Fast;
			}
			return Sleepy ? BuddyMood.Sleepy : BuddyMood.Resting;
		}
	}

	/// <summary>
	/// Every input value the face draws from, and the colour.  Only
	/// <paramref name="color"/> keeps its current value when not given, the
	/// rest are meant to be restated whole.
	/// </summary>
	public void Pose(int? wpm, int best, bool typing = false, bool onPace = false,
		bool newBest = false, bool lifted = false, bool music = false, bool sleepy = false,
		double lookX = 0, double lookY = 0, double? celebratedAt = null, string? color = null)
	{
		Wpm = wpm;
		Best = best;
		Typing = typing;
		OnPace = onPace;
		NewBest = newBest;
		Lifted = lifted;
		Music = music;
		Sleepy = sleepy;
		Look = (lookX, lookY);
		CelebratedAt = celebratedAt;
		if (color is not null) ColorId = color;
	}

	/// <summary>One stroke: feeds the counter, shows the speed at most every
	/// 0.4 s, and if the burst has gone past the record it says so.</summary>
	public void Stroke(StrokeKind kind, double time)
	{
		counter.Add(kind, time);
		Presses++;
		Typing = true;
		Sleepy = false;

		// The buddy and its number update at most every 0.4 s instead of on every
		// keystroke.
		if (time - shownAt >= 0.4 && counter.Current() is { } current)
		{
			Wpm = current;
			shownAt = time;
		}
		// The record is per burst; it is only on pace when there is an
		// earlier best to beat.
		if (counter.Sustained() is { } sustained && sustained > burstBest)
		{
			burstBest = sustained;
			// OnPace never turns back off during a burst; only BurstEnded and Stop clear it.
			if (Best > 0 && sustained > Best) OnPace = true;
		}
	}

	/// <summary>The burst has gone silent.  Keep it as the best if it is the
	/// best yet, and celebrate if it beat an earlier best; return whether it
	/// just did.</summary>
	public bool BurstEnded(double time)
	{
		Typing = false;
		if (counter.Current() is { } last) Wpm = last;
		var fresh = false;
		// The very first best is kept without a celebration: Best was 0, so there was nothing to
		// beat.
		if (burstBest > Best)
		{
			var first = Best == 0;
			Best = burstBest;
			if (!first)
			{
				fresh = true;
				NewBest = true;
				CelebratedAt = time;
			}
		}
		// Cleared whether or not a record was set, so the next burst starts from nothing.
		OnPace = false;
		burstBest = 0;
		counter.Reset();
		return fresh;
	}

	/// <summary>Off and forgotten.</summary>
	public void Stop()
	{
		counter.Reset();
		Typing = false;
		OnPace = false;
		burstBest = 0;
	}

	/// <summary>
	/// The pointer offset as a direction, stepped to quarters.  A pointer
	/// that wiggles a pixel at a time makes the face swim instead of answer,
	/// so it only changes in steps and not at all near the centre.
	/// </summary>
	public static (double X, double Y)? LookTowards(double dx, double dy)
	{
		static double Step(double v) => Math.Round(v * 4, MidpointRounding.AwayFromZero) / 4;
		var dist = Math.Sqrt(dx * dx + dy * dy);
		// Within a pixel of the centre there is no direction, and this also keeps the division
		// below off zero.
		if (dist <= 1) return null;
		// Full strength at 240 pixels and beyond: at 120 pixels the amplitude is 0.75, so a
		// pointer straight right gives (0.75, 0).
		var amp = Math.Min(1, dist / 240) * 1.5;
		return (Step(dx / dist * amp), Step(dy / dist * amp));
	}
}
