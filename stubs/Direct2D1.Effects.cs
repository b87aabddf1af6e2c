// Replacement for Vortice.Direct2D1.Effects (not served here): the built-in effects the program creates. Each is the
// real Direct2D effect, made by its CLSID on the given context through DirectNAot; its properties are the effect's own
// values, read and written by index.
using System.Numerics;
using DirectN;

namespace Vortice.Direct2D1.Effects;

public sealed class GaussianBlur(ID2D1DeviceContext context) : ID2D1Effect(context.CreateEffect(Constants.CLSID_D2D1GaussianBlur))
{
	public float StandardDeviation
	{
		set => SetValue((uint)D2D1_GAUSSIANBLUR_PROP.D2D1_GAUSSIANBLUR_PROP_STANDARD_DEVIATION, value);
	}

	public BorderMode BorderMode
	{
		set => SetValue((uint)D2D1_GAUSSIANBLUR_PROP.D2D1_GAUSSIANBLUR_PROP_BORDER_MODE, value);
	}

	public GaussianBlurOptimization Optimization
	{
		set => SetValue((uint)D2D1_GAUSSIANBLUR_PROP.D2D1_GAUSSIANBLUR_PROP_OPTIMIZATION, value);
	}
}

public sealed class Shadow(ID2D1DeviceContext context) : ID2D1Effect(context.CreateEffect(Constants.CLSID_D2D1Shadow))
{
	public float BlurStandardDeviation
	{
		set => SetValue((uint)D2D1_SHADOW_PROP.D2D1_SHADOW_PROP_BLUR_STANDARD_DEVIATION, value);
	}

	public Vector4 Color
	{
		set => SetValue((uint)D2D1_SHADOW_PROP.D2D1_SHADOW_PROP_COLOR, value);
	}

	public ShadowOptimization Optimization
	{
		set => SetValue((uint)D2D1_SHADOW_PROP.D2D1_SHADOW_PROP_OPTIMIZATION, value);
	}
}

public sealed class Saturation(ID2D1DeviceContext context) : ID2D1Effect(context.CreateEffect(Constants.CLSID_D2D1Saturation))
{
	public float Value
	{
		set => SetValue((uint)D2D1_SATURATION_PROP.D2D1_SATURATION_PROP_SATURATION, value);
	}
}

public sealed class Opacity(ID2D1DeviceContext context) : ID2D1Effect(context.CreateEffect(Constants.CLSID_D2D1Opacity))
{
	public float Value
	{
		set => SetValue((uint)D2D1_OPACITY_PROP.D2D1_OPACITY_PROP_OPACITY, value);
	}
}

public sealed class Composite(ID2D1DeviceContext context) : ID2D1Effect(context.CreateEffect(Constants.CLSID_D2D1Composite))
{
	public CompositeMode Mode
	{
		set => SetValue((uint)D2D1_COMPOSITE_PROP.D2D1_COMPOSITE_PROP_MODE, value);
	}
}

public sealed class Blend(ID2D1DeviceContext context) : ID2D1Effect(context.CreateEffect(Constants.CLSID_D2D1Blend))
{
	public BlendMode Mode
	{
		set => SetValue((uint)D2D1_BLEND_PROP.D2D1_BLEND_PROP_MODE, value);
	}
}

public sealed class ArithmeticComposite(ID2D1DeviceContext context) : ID2D1Effect(context.CreateEffect(Constants.CLSID_D2D1ArithmeticComposite))
{
	public Vector4 Coefficients
	{
		set => SetValue((uint)D2D1_ARITHMETICCOMPOSITE_PROP.D2D1_ARITHMETICCOMPOSITE_PROP_COEFFICIENTS, value);
	}
}
