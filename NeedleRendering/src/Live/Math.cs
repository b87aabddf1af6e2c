/*
 * Column-major 4×4 matrices and scalar helpers for transforms and animation. Matrices act on
 * column vectors, so in a * b the right-hand matrix applies first; LookAt builds a right-handed
 * view looking down −Z, and Perspective maps depth into 0 to 1.
 */
using System.Numerics;

namespace Needle.Rendering.Live;

/// <summary>
/// Four columns: a matrix times a point is v.x of column 0 plus v.y of column 1 plus ....
/// </summary>
public struct Float4x4
{
	public Vector4 C0, C1, C2, C3;

	public Float4x4(Vector4 c0, Vector4 c1, Vector4 c2, Vector4 c3) { C0 = c0; C1 = c1; C2 = c2; C3 = c3; }

	public static Float4x4 Identity => new(Vector4.UnitX, Vector4.UnitY, Vector4.UnitZ, Vector4.UnitW);

	/// <summary>
	/// Each product column is a applied to a column of b, so (a * b) * v equals a * (b * v).
	/// </summary>
	public static Float4x4 operator *(Float4x4 a, Float4x4 b) =>
		new(a * b.C0, a * b.C1, a * b.C2, a * b.C3);

	public static Vector4 operator *(Float4x4 m, Vector4 v) =>
		m.C0 * v.X + m.C1 * v.Y + m.C2 * v.Z + m.C3 * v.W;

	public static Float4x4 Translation(Vector3 t) => new(Vector4.UnitX, Vector4.UnitY, Vector4.UnitZ, new(t, 1));

	public static Float4x4 Scale(float s) => Scale(new Vector3(s));

	public static Float4x4 Scale(Vector3 s) => new(new(s.X, 0, 0, 0), new(0, s.Y, 0, 0), new(0, 0, s.Z, 0), Vector4.UnitW);

	public static Float4x4 Rotation(float angle, Vector3 axis) =>
		Rotation(Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), angle));

	public static Float4x4 Rotation(Quaternion q)
	{
		var m = Matrix4x4.CreateFromQuaternion(q);
		// Rows of the row-vector System.Numerics matrix become columns, giving the same rotation
		// for column vectors.
		return new(new(m.M11, m.M12, m.M13, m.M14), new(m.M21, m.M22, m.M23, m.M24),
			new(m.M31, m.M32, m.M33, m.M34), new(m.M41, m.M42, m.M43, m.M44));
	}

	public static Float4x4 Perspective(float fovy, float aspect, float near, float far)
	{
		var f = 1 / MathF.Tan(fovy * 0.5f);
		var n = f / aspect;
		// View z = −near maps to depth 0 and z = −far to 1: at −far, clip z is z·(near − far) =
		// far and clip w is far.
		var z = far / (near - far);
		return new(new(n, 0, 0, 0), new(0, f, 0, 0), new(0, 0, z, -1), new(0, 0, z * near, 0));
	}

	public static Float4x4 LookAt(Vector3 eye, Vector3 centre, Vector3 up)
	{
		var forward = Vector3.Normalize(centre - eye);
		// Zero when up is parallel to the view direction, and normalizing it then gives NaN.
		var side = Vector3.Normalize(Vector3.Cross(forward, up));
		var true_up = Vector3.Cross(side, forward);
		return new(new(side.X, true_up.X, -forward.X, 0), new(side.Y, true_up.Y, -forward.Y, 0),
			new(side.Z, true_up.Z, -forward.Z, 0),
			new(-Vector3.Dot(side, eye), -Vector3.Dot(true_up, eye), Vector3.Dot(forward, eye), 1));
	}
}

public static class LiveMath
{
	public static Vector4 V4(Vector3 v, float w) => new(v, w);

	/// <summary>Rises to the heard value quickly, falls back slowly, scaled by the frames that passed.</summary>
	public static void Follow(ref float now, float heard, float fall, float frames) =>
		now = heard > now ? now + (heard - now) * MathF.Min(1, 0.6f * frames) : now * MathF.Pow(fall, frames);

	public static float Saturate(float x) => Math.Clamp(x, 0, 1);

	public static float Mix(float a, float b, float t) => a + (b - a) * t;

	public static float Smoothstep(float a, float b, float x)
	{
		var t = Saturate((x - a) / (b - a));
		return t * t * (3 - 2 * t);
	}
}
