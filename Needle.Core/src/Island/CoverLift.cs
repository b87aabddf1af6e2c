using System;
using System.Collections.Generic;
using System.Linq;

namespace Needle.Island;

/// <summary>
/// Dragging the cover up off the island and where it may be dropped.  Only
/// the pure geometry the layout wants.
/// </summary>
public static class CoverLift
{
	/// <summary>Shorter than this is a press, not a drag.</summary>
	public const double MinimumDistance = 6;

	/// <summary>The cover's side while it is in the air.</summary>
	public const double LiftedSize = 80;

	public const double Margin = 20;

	/// <summary>How much of the remaining distance each frame covers.</summary>
	public const double Follow = 0.2;

	/// <summary>How far the island is grown outwards so that a release right
	/// up against it still flies into it.</summary>
	public const double IslandSlack = 8;

	/// <summary>The corner radius as a share of the lifted cover's side.</summary>
	public const double Corner = 0.2;

	public const double ShadowOpacity = 0.5;
	public const double ShadowRadius = 0.12;
	public const double ShadowY = 0.07;

	public const double Placeholder = 0.3;

	/// <summary>The dropped cover fading out: 350 ms.</summary>
	public static readonly TimeSpan FadeOut = TimeSpan.FromSeconds(0.35);

	/// <summary>The artwork flying back: 380 ms.</summary>
	public static readonly TimeSpan Back = TimeSpan.FromSeconds(0.38);

	/// <summary>The curve of the way back, control points x1, y1, x2, y2.</summary>
	public static readonly (float X1, float Y1, float X2, float Y2) BackCurve = (0.2f, 0.85f, 0.25f, 1);

	/// <summary>
	/// Whether one drag displacement is a drag.  Distance rather than either
	/// axis, so pulling the cover sideways a little still counts.
	/// </summary>
	public static bool IsDrag(double dx, double dy) => dx * dx + dy * dy >= MinimumDistance * MinimumDistance;

	/// <summary>
	/// One <see cref="Follow"/> step of the position and side, scaled to the
	/// real tick interval rather than a fixed frame of 1/60 s.
	/// <paramref name="dt"/> is that interval in seconds.
	/// </summary>
	public static (double X, double Y, double Side) Glide(
		double x, double y, double side, double toX, double toY, double toSide, double dt)
	{
		// No time or backwards time leaves everything where it is.
		if (dt <= 0) return (x, y, side);
		// A tick that did not happen for a while counts as a single frame, so
		// the cover does not jump.
		if (dt > 0.25) dt = 1.0 / 60.0;
		// Frame-rate independent: at dt of 1/60 this is exactly 0.2, and at 1/30 it is 1 − 0.8² =
		// 0.36, the same as two frames.
		var k = 1 - Math.Pow(1 - Follow, dt * 60);
		return (x + (toX - x) * k, y + (toY - y) * k, side + (toSide - side) * k);
	}

	/// <summary>Close enough that <see cref="Glide"/> is done, so the loop
	/// ends instead of trailing off toward the target forever.</summary>
	public static bool Arrived(double x, double y, double side, double toX, double toY, double toSide)
		=> Math.Abs(toX - x) < 0.5 && Math.Abs(toY - y) < 0.5 && Math.Abs(toSide - side) < 0.25;

	/// <summary>Whether a point is somewhere the cover can be put: on some
	/// work area, and off the island grown by <paramref name="slack"/>.</summary>
	public static bool IsDropSpot(
		double x, double y, IEnumerable<Rect> workAreas, Rect island, double slack)
		=> workAreas.Any(w => x >= w.X && x < w.Right && y >= w.Y && y < w.Bottom)
			&& !island.Inflate(slack).Contains(x, y);
}
