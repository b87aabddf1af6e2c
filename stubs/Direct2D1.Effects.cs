// Stand-in for Vortice.Direct2D1.Effects (not served here): the built-in effects the program creates.
// Each keeps the values set on it and produces nothing.
using System.Numerics;

namespace Vortice.Direct2D1.Effects;

public sealed class GaussianBlur(ID2D1DeviceContext context) : ID2D1Effect(0)
{
	public float StandardDeviation { get; set; } = 3;
	public BorderMode BorderMode { get; set; }
	public GaussianBlurOptimization Optimization { get; set; }
}

public sealed class Shadow(ID2D1DeviceContext context) : ID2D1Effect(0)
{
	public float BlurStandardDeviation { get; set; } = 3;
	public Vector4 Color { get; set; } = new(0, 0, 0, 1);
	public ShadowOptimization Optimization { get; set; }
}

public sealed class Saturation(ID2D1DeviceContext context) : ID2D1Effect(0)
{
	public float Value { get; set; } = 0.5f;
}

public sealed class Opacity(ID2D1DeviceContext context) : ID2D1Effect(0)
{
	public float Value { get; set; } = 1;
}

public sealed class Composite(ID2D1DeviceContext context) : ID2D1Effect(0)
{
	public CompositeMode Mode { get; set; }
}

public sealed class Blend(ID2D1DeviceContext context) : ID2D1Effect(0)
{
	public BlendMode Mode { get; set; }
}

public sealed class ArithmeticComposite(ID2D1DeviceContext context) : ID2D1Effect(0)
{
	public Vector4 Coefficients { get; set; }
}
