using System.Numerics;
using Needle.Lyrics;
using Needle.Rendering.Lyrics;
using Vortice.Mathematics;

namespace Needle.App;

/// <summary>Blends between colours the way the eye sees steps: through Oklab rather than sRGB.</summary>
public static class Easings
{
	/// <summary>The colour a share <paramref name="t"/> of the way from <paramref name="from"/> to
	/// <paramref name="to"/>, mixed in Oklab; alpha is mixed straight.</summary>
	public static Color4 OKLerp(Color4 from, Color4 to, float t)
	{
		// The Oklab conversion both ways is the lyrics glow's; only the sRGB curve back is this file's.
		var lab = Vector3.Lerp(LyricsEngine.GlowOkLab(new Ink(from.R, from.G, from.B)), LyricsEngine.GlowOkLab(new Ink(to.R, to.G, to.B)), t);
		var rgb = LyricsEngine.GlowOkLinear(lab);
		return new Color4(Encoded(rgb.X), Encoded(rgb.Y), Encoded(rgb.Z), from.A + (to.A - from.A) * t);
	}

	static float Encoded(float c) => c <= 0.0031308f ? c * 12.92f : 1.055f * MathF.Pow(Math.Clamp(c, 0, 1), 1 / 2.4f) - 0.055f;
}
