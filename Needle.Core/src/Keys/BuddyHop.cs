using Needle.Animation;

namespace Needle.Keys;

/// <summary>The buddy's double hop: up, down, up, down, each step on a spring.</summary>
public static class BuddyHop
{
	public const double Height = 9;
	public const double Length = 1.3;

	/// <summary>How high the buddy is <paramref name="age"/> seconds into the hop.</summary>
	public static double At(double age)
	{
		if (age <= 0) return 0;
		var hop = new SpringValue(0);
		// Steps are in time order, so the loop stops at the first one still ahead and the spring
		// carries on from the last one begun.
		foreach (var (time, up) in Steps)
		{
			if (age < time) break;
			// Each step retargets at its own start time, so the spring is rebuilt from the start
			// on every call and stays the same for the same age.
			hop.Retarget(up ? Height : 0, new Spring(0.22, up ? 0.7 : 0.5), time);
		}
		return hop.Value(age);
	}

	private static readonly (double Time, bool Up)[] Steps = [(0, true), (0.2, false), (0.42, true), (0.62, false)];
}
