namespace Needle.Animation;

/// <summary>
/// How things move when they move (change 06).
///
/// Needle's motion was hand-tuned bezier times — 180ms, 240ms, 450ms, with the exact
/// curve written out at every site. A spring doesn't have a duration: it has a stiffness
/// and a damping, and how long the motion lasts falls out of what it's doing. That's the
/// whole point. A launcher someone reaches for twenty times a day should not take the
/// same 450ms to show itself the first time and the twentieth time, and a thing that has
/// to *catch* you — an alarm, a ring — shouldn't glide either.
///
/// What we are NOT shipping is a framework. Motion is ours to tune: this is ~50 lines,
/// it integrates the spring analytically (so frame rate and hitch length don't change the
/// result — which is what kept <c>Easings</c> and its two port tests honest), and a focus
/// stealed mid-flight redirects from the current position *and velocity* instead of
/// snapping back, which is the difference between glass and a greeting card.
/// </summary>
public readonly record struct Spring(double Response, double DampingFraction)
{
	/// <summary>How fast the spring is, in radians per second. A Response of 0.3 is the
	/// same stiffness <c>.spring(response: 0.3)</c> gives in SwiftUI — which is where
	/// these presets came from, via the dialectical spring's `calculateStiffness`.</summary>
	public double Omega => 2 * Math.PI / Response;

	/// <summary>Position of a unit spring at <paramref name="t"/> seconds, relative to
	/// its target: starts at <paramref name="y0"/>, on the way there at
	/// <paramref name="v0"/>. Returns (position, velocity).
	///
	/// The closed-form underdamped solution, which is what makes the result independent
	/// of how often we sample it: integrating a spring numerically is where "this launcher
	/// feels different on a 120Hz monitor" comes from, and a spring has an exact answer.</summary>
	public (double Position, double Velocity) At(double t, double y0, double v0 = 0)
	{
		// Both a local and a property are named Omega; the local holds the computed property
		// value.
		var Omega = this.Omega;
		var Zeta = DampingFraction;

		// Below 1 the spring oscillates, at exactly 1 it is critically damped, above 1 it is
		// overdamped.
		if (Zeta < 1)
		{
			// y(t) = 1 − e^(−ζωt)·( cos(ωd·t) + ·sin(ωd·t) )  with unit initial conditions, 
			// scaled to (y0, v0): underdamped.
			var d = Omega * Math.Sqrt(1 - Zeta * Zeta);
			var A = y0;
			// Chosen so the velocity at t = 0 equals v0: −ζω·A + d·B = v0.
			var B = (v0 + Zeta * Omega * y0) / d;
			var e = Math.Exp(-Zeta * Omega * t);
			var cos = Math.Cos(d * t);
			var sin = Math.Sin(d * t);

			return (
				e * (A * cos + B * sin),
				e * (-Zeta * Omega * (A * cos + B * sin) + d * (B * cos - A * sin)));
		}

		if (Zeta == 1)
		{
			// Critically damped: the fastest arrival that still doesn't overshoot.
			var A = y0;
			// Gives derivative B − ω·A = v0 at t = 0.
			var B = v0 + Omega * y0;
			var e = Math.Exp(-Omega * t);

			return ((A + B * t) * e, (B - Omega * (A + B * t)) * e);
		}

		// Overdamped: two decaying exponentials, no oscillation at all.
		var r = Math.Sqrt(Zeta * Zeta - 1);
		var s1 = -Omega * (Zeta - r);
		var s2 = -Omega * (Zeta + r);
		// Solves c1 + c2 = y0 and c1·s1 + c2·s2 = v0.
		var c2 = (v0 - s1 * y0) / (s2 - s1);
		var c1 = y0 - c2;

		var a = Math.Exp(s1 * t);
		var b = Math.Exp(s2 * t);

		return (c1 * a + c2 * b, c1 * s1 * a + c2 * s2 * b);
	}

	/// <summary>Seconds until the spring is within half a device pixel of rest, assuming
	/// it starts at (<paramref name="y0"/>, <paramref name="v0"/>). Code that wants "is this
	/// finished" without knowing the spring asks here — it's how a caller decides whether
	/// it still needs to redraw, which matters because this ticks on the compositor clock
	/// for as long as it runs.</summary>
	public double SettleTime(double y0, double v0 = 0)
	{
		// Scales with the distance so a long move settles no later than a short one.
		var tolerance = Math.Max(Math.Abs(y0), 1) * 0.0005; // how far from rest still counts as not there yet
		var t = 0.0;

		// Walk the whole response in small steps and end on the last step that was still outside 
		// tolerance; `t` is the END of that step, so the time returned covers it.
		for (var c = 0.0; c < 10.0; c += 1.0 / 240.0)
		{
			var (y, v) = At(c, y0, v0);
			// Velocity is allowed ten times the position tolerance.
			if (Math.Abs(y) > tolerance || Math.Abs(v) > tolerance * 10) t = c;
		}

		// Rest already at t = 0 still returns one step, 1/240 s.
		return t + (1.0 / 240.0);
	}
}

/// <summary>A thing a spring moves — the sheet's position, an opacity, a volume. Holds
/// where it's going and how it's getting there, and can be retargeted mid-flight without
/// losing the velocity it's carrying: that's what makes a sheet interruptible instead of
/// jumping.</summary>
public sealed class SpringValue(double value)
{
	private double y0, v0;     // position and velocity relative to Target, at `start`
	private double start;
	/// <summary>
	/// A default critically damped spring with Response 0.3, used until the first Retarget.
	/// </summary>
	private Spring spring = new(0.3, 1);

	public double Target { get; private set; } = value;

	/// <summary>Where it is at time <paramref name="now"/>, in the same units as the target.</summary>
	public double Value(double now) => Target + spring.At(Math.Max(0, now - start), y0, v0).Position;

	public double Velocity(double now) => spring.At(Math.Max(0, now - start), y0, v0).Velocity;

	/// <summary>Head for <paramref name="to"/>, starting from where this is now and at the
	/// speed it's moving at now. Nothing teleports.</summary>
	public void Retarget(double to, Spring with, double now)
	{
		var v = Value(now);
		var w = Velocity(now);

		Target = to;
		// Stored relative to the new target, so the motion continues from the current position and
		// velocity.
		y0 = v - to;
		v0 = w;
		start = now;
		spring = with;
	}

	/// <summary>Snap to a value with no motion at all. For when the thing isn't on screen,
	/// or an animation must not run (Reduced Motion) — `withAnimation(nil)`.</summary>
	public void Set(double to)
	{
		Target = to;
		y0 = 0;
		// `start` is left as is; with zero offset and velocity the time since start no longer
		// matters.
		v0 = 0;
	}

	/// <summary>How long until it has arrived, from `now`. Zero when it's already there —
	/// which is how a caller knows it can stop asking.</summary>
	public double Remaining(double now)
	{
		// Only an exact zero counts as arrived, as after Set or construction.
		if (y0 == 0 && v0 == 0) return 0;

		return Math.Max(0, spring.SettleTime(y0, v0) - Math.Max(0, now - start));
	}

	public SpringValue Copy()
	{
		// All fields are values, so the copy moves independently of this one.
		var copy = (SpringValue)MemberwiseClone();

		return copy;
	}
}
