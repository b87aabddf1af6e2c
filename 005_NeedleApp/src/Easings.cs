using Vortice.Mathematics;

namespace Needle.App;

/// <summary>Blends between colours the way the eye sees steps: through Oklab rather than sRGB.</summary>
public static class Easings
{
	/// <summary>The colour a share <paramref name="t"/> of the way from <paramref name="from"/> to
	/// <paramref name="to"/>, mixed in Oklab; alpha is mixed straight.</summary>
	public static Color4 OKLerp(Color4 from, Color4 to, float t)
	{
		var a = Lab(from);
		var b = Lab(to);
		var (r, g, bl) = Rgb(a.L + (b.L - a.L) * t, a.A + (b.A - a.A) * t, a.B + (b.B - a.B) * t);
		return new Color4(r, g, bl, from.A + (to.A - from.A) * t);
	}

	static float Linear(float c) => c <= 0.04045f ? c / 12.92f : MathF.Pow((Math.Clamp(c, 0, 1) + 0.055f) / 1.055f, 2.4f);

	static float Encoded(float c) => c <= 0.0031308f ? c * 12.92f : 1.055f * MathF.Pow(Math.Clamp(c, 0, 1), 1 / 2.4f) - 0.055f;

	static (float L, float A, float B) Lab(Color4 c)
	{
		float r = Linear(c.R), g = Linear(c.G), b = Linear(c.B);
		float l = MathF.Cbrt(0.4122214708f * r + 0.5363325363f * g + 0.0514459929f * b);
		float m = MathF.Cbrt(0.2119034982f * r + 0.6806995451f * g + 0.1073969566f * b);
		float s = MathF.Cbrt(0.0883024619f * r + 0.2817188376f * g + 0.6299787005f * b);
		return (0.2104542553f * l + 0.7936177850f * m - 0.0040720468f * s,
			1.9779984951f * l - 2.4285922050f * m + 0.4505937099f * s,
			0.0259040371f * l + 0.7827717662f * m - 0.8086757660f * s);
	}

	static (float R, float G, float B) Rgb(float lightness, float a, float b)
	{
		float l = lightness + 0.3963377774f * a + 0.2158037573f * b;
		float m = lightness - 0.1055613458f * a - 0.0638541728f * b;
		float s = lightness - 0.0894841775f * a - 1.2914855480f * b;
		(l, m, s) = (l * l * l, m * m * m, s * s * s);
		return (Encoded(4.0767416621f * l - 3.3077115913f * m + 0.2309699292f * s),
			Encoded(-1.2684380046f * l + 2.6097574011f * m - 0.3413193965f * s),
			Encoded(-0.0041960863f * l - 0.7034186147f * m + 1.7076147010f * s));
	}
}
