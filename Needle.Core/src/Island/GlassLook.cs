using System;

namespace Needle.Island;

/// <summary>The island's glass: its shading and when the lens effect is on.</summary>
public static class GlassLook
{
	public const double BottomFloor = 0.6;
	public const int LensBuild = 22000;
	public const double RimFrost = 16;

	/// <summary>The two shade levels for a tint between 0 and 1; a tint that
	/// is not a number counts as 0.3.</summary>
	public static (double, double) Shade(double tint)
	{
		// The tint is clamped to 0..1 first, so out-of-range values give the shade of the nearest
		// end.
		var t = double.IsFinite(tint) ? Math.Clamp(tint, 0, 1) : 0.3;
		// The second level never drops below BottomFloor; at tint 0 the pair is (0.4, 0.6), with
		// the second held up by the floor.
		return (1 - BottomFloor * Math.Exp(-2.2 * t), Math.Max(BottomFloor, 1 - 0.62 * Math.Exp(-2.34 * t)));
	}

	/// <summary>The lens needs a recent enough Windows build and transparency
	/// effects, and stays off while saving.</summary>
	public static bool LensOn(int windowsBuild, bool transparencyEffects, bool saving)
		=> windowsBuild >= LensBuild && transparencyEffects && !saving;
}
