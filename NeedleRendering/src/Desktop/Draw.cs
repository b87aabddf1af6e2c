/*
 * Wraps Direct2D and DirectWrite for desktop drawing. Colour and rectangle constructors feed the
 * gradient brush builders and the fill and stroke helpers for rounded rectangles and circles. The
 * effect helpers pass a drawing callback to Record, which captures it in a command list; the list
 * then goes through shadow, Gaussian blur, blend or arithmetic-composite effects and is drawn back
 * onto the context's own target. Clipping uses a layer with a geometric mask, which Conic and
 * Grain build on. A lazily built noise tile is shared by Dither and Grain, and Text builds
 * single-line, ellipsis-trimmed layouts.
 */
namespace Needle.Rendering.Desktop;

using System.Numerics;
using Needle.Desktop;
using Vortice.Direct2D1;
using Vortice.Direct2D1.Effects;
using Vortice.DCommon;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using RectF = System.Drawing.RectangleF;

/// <summary>Direct2D drawing helpers — gradients, rounded shapes and the noise grain.</summary>
internal static class Draw
{
	// colours

	public static Color4 W(double white, double alpha = 1)
	{
		// Builds a grey: one value goes into all three channels, so W(0.5, 0.2) is mid-grey at 20%
		// opacity.
		return new Color4((float)white, (float)white, (float)white, (float)alpha);
	}

	public static Color4 C(Rgb c, double alpha = 1)
	{
		return new Color4((float)c.R, (float)c.G, (float)c.B, (float)alpha);
	}

	public static Color4 C(double r, double g, double b, double a = 1)
	{
		return new Color4((float)r, (float)g, (float)b, (float)a);
	}

	public static RectF R(double x, double y, double w, double h)
	{
		return new RectF((float)x, (float)y, (float)w, (float)h);
	}

	// gradients

	public static ID2D1GradientStopCollection Stops(ID2D1DeviceContext ctx, params (double at, Color4 colour)[] stops)
	{
		return ctx.CreateGradientStopCollection(stops.Select(s => new GradientStop((float)s.at, s.colour)).ToArray());
	}

	public static ID2D1GradientStopCollection Even(ID2D1DeviceContext ctx, params Color4[] colors)
	{
		// Spaces the stops evenly as i/(n-1): three colours land at 0, 0.5 and 1. With a single
		// colour, Math.Max keeps the divisor at 1, so the one stop sits at 0 instead of dividing
		// by zero.
		return Stops(ctx, colors.Select((c, i) => ((double)i / Math.Max(1, colors.Length - 1), c)).ToArray());
	}

	public static ID2D1LinearGradientBrush Linear(ID2D1DeviceContext ctx, Vector2 from, Vector2 to, ID2D1GradientStopCollection stops)
	{
		return ctx.CreateLinearGradientBrush(new LinearGradientBrushProperties(from, to), stops);
	}

	public static ID2D1LinearGradientBrush Diagonal(ID2D1DeviceContext ctx, RectF r, params Color4[] colors)
	{
		// The stop collection is released when the method returns, after the brush has been
		// created from it.
		using var stops = Even(ctx, colors);
		return Linear(ctx, new Vector2(r.Left, r.Top), new Vector2(r.Right, r.Bottom), stops);
	}

	public static ID2D1LinearGradientBrush Across(ID2D1DeviceContext ctx, RectF r, params Color4[] colors)
	{
		using var stops = Even(ctx, colors);
		// Both end points share the top edge, so colour varies only horizontally and is constant
		// down each column.
		return Linear(ctx, new Vector2(r.Left, r.Top), new Vector2(r.Right, r.Top), stops);
	}

	public static ID2D1RadialGradientBrush Radial(ID2D1DeviceContext ctx, Vector2 centre, double radius, params (double at, Color4 colour)[] stops)
	{
		using var s = Stops(ctx, stops);
		return ctx.CreateRadialGradientBrush(new RadialGradientBrushProperties(centre, Vector2.Zero, (float)radius, (float)radius), s);
	}

	/// <summary>A radial brush that holds <paramref name="inner"/> out to <paramref name="start"/>, then runs out to <paramref name="outer"/> at <paramref name="end"/>.</summary>
	public static ID2D1RadialGradientBrush RadialFrom(ID2D1DeviceContext ctx, Vector2 centre, double start, double end, Color4 inner, Color4 outer)
	{
		// The inner colour is held out to the fraction start/end of the radius. For start 20 and
		// end 40 that is 0.5. A non-positive end gives 0, which avoids dividing by zero.
		var at = end <= 0 ? 0 : start / end;
		return Radial(ctx, centre, end, (0, inner), (at, inner), (1, outer));
	}

	// shapes

	public static RoundedRectangle Round(RectF r, double radius)
	{
		return new RoundedRectangle(r, (float)radius, (float)radius);
	}

	public static void FillRound(ID2D1DeviceContext ctx, RectF r, double radius, ID2D1Brush brush)
	{
		ctx.FillRoundedRectangle(Round(r, radius), brush);
	}

	public static void BorderRound(ID2D1DeviceContext ctx, RectF r, double radius, ID2D1Brush brush, double width)
	{
		// Direct2D centres a stroke on the outline, so the rectangle shrinks by half the width on
		// every side to keep the stroke inside r. Width 2 on (0,0,100,50) strokes (1,1,98,48), and
		// radius 8 becomes 7 so the outer curve still matches radius 8.
		var inset = (float)width / 2;
		var rect = new RectF(r.X + inset, r.Y + inset, r.Width - 2 * inset, r.Height - 2 * inset);
		ctx.DrawRoundedRectangle(Round(rect, Math.Max(0, radius - inset)), brush, (float)width);
	}

	public static void FillCircle(ID2D1DeviceContext ctx, Vector2 c, double r, ID2D1Brush brush)
	{
		ctx.FillEllipse(new Ellipse(c, (float)r, (float)r), brush);
	}

	public static void BorderCircle(ID2D1DeviceContext ctx, Vector2 c, double r, ID2D1Brush brush, double width)
	{
		// Same half-width inset as BorderRound: the stroke's outer edge lands exactly on radius r.
		ctx.DrawEllipse(new Ellipse(c, (float)(r - width / 2), (float)(r - width / 2)), brush, (float)width);
	}

	public static void Solid(ID2D1DeviceContext ctx, Color4 c, Action<ID2D1Brush> use)
	{
		// The brush lives only for the callback, so `use` must not keep it.
		using var brush = ctx.CreateSolidColorBrush(c);
		use(brush);
	}

	// Command lists let an effect graph sample a composited subtree as the input image.
	public static ID2D1CommandList Record(ID2D1DeviceContext ctx, Action<ID2D1DeviceContext> draw)
	{
		// The current target and transform are saved, drawing is redirected into the list, and
		// both are restored before the list is handed back.
		var list = ctx.CreateCommandList();
		var target = ctx.Target;
		var transform = ctx.Transform;
		ctx.Target = list;
		// Drawing is recorded in untransformed coordinates. The caller's transform is applied
		// once, when the list is later drawn with DrawImage, instead of being baked in and applied
		// a second time.
		ctx.Transform = Matrix3x2.Identity;
		draw(ctx);
		ctx.Target = target;
		ctx.Transform = transform;
		target?.Dispose();
		// A command list must be closed before an effect or DrawImage can use it as an image.
		list.Close();
		return list;
	}

	// an outer shadow: the content in `colour`, blurred and offset, then the content on top.
	public static void WithShadow(ID2D1DeviceContext ctx, Color4 colour, double radius, double x, double y, Action<ID2D1DeviceContext> draw)
	{
		// The shadow is drawn first so the content, recorded again from the same callback, lies on
		// top. `draw` runs twice and must produce the same result both times.
		using (var shadow = Record(ctx, draw))
			Shadow(ctx, shadow, colour, radius, x, y);
		using var content = Record(ctx, draw);
		ctx.DrawImage(content, InterpolationMode.Linear, CompositeMode.SourceOver);
	}

	public static void Shadow(ID2D1DeviceContext ctx, ID2D1Image content, Color4 colour, double radius, double x, double y)
	{
		using var shadow = new Shadow(ctx);
		shadow.SetInput(0, content, true);
		// The radius is halved into a standard deviation and floored at 0.01, so a radius of 0
		// still gives the effect a positive value.
		shadow.BlurStandardDeviation = (float)Math.Max(0.01, radius / 2);
		shadow.Optimization = ShadowOptimization.Quality;
		shadow.Color = new Vector4(colour.R, colour.G, colour.B, colour.A);
		using var output = shadow.Output;
		ctx.DrawImage(output, new Vector2((float)x, (float)y), InterpolationMode.Linear, CompositeMode.SourceOver);
	}

	// Translucent content blurs with soft borders, opaque content with hard ones.
	// The optional clip bounds the blurred output.
	public static void Blurred(ID2D1DeviceContext ctx, double radius, bool opaque, Action<ID2D1DeviceContext> draw, RectF? clip = null)
	{
		using var content = Record(ctx, draw);
		using var blur = new GaussianBlur(ctx);
		blur.SetInput(0, content, true);
		blur.StandardDeviation = (float)Math.Max(0.01, radius / 2);
		blur.Optimization = GaussianBlurOptimization.Quality;
		blur.BorderMode = opaque ? BorderMode.Hard : BorderMode.Soft;
		blur.Optimization = GaussianBlurOptimization.Quality;
		using var output = blur.Output;
		// The clip is pushed only when bounds were given, and the matching pop below uses the same
		// condition, so pushes and pops stay balanced.
		if (clip is RectF bounds)
			ctx.PushAxisAlignedClip(bounds, AntialiasMode.Aliased);
		ctx.DrawImage(output, InterpolationMode.Linear, CompositeMode.SourceOver);
		if (clip is not null)
			ctx.PopAxisAlignedClip();
	}

	public static void Clipped(ID2D1DeviceContext ctx, ID2D1Geometry shape, Action draw)
	{
		// Content bounds of ±1,000,000 leave the layer effectively unbounded, so only the
		// geometric mask limits what `draw` paints. PerPrimitive antialiasing gives the mask a
		// smooth edge.
		var layer = new LayerParameters1
		{
			ContentBounds = new Vortice.RawRectF(-1_000_000, -1_000_000, 1_000_000, 1_000_000),
			GeometricMask = shape,
			MaskAntialiasMode = AntialiasMode.PerPrimitive,
			MaskTransform = Matrix3x2.Identity,
			Opacity = 1,
			LayerOptions = LayerOptions1.None
		};
		// `draw` must leave its own clips and layers balanced before PopLayer runs.
		ctx.PushLayer(layer, null);
		draw();
		ctx.PopLayer();
	}

	// geometry

	public static unsafe ID2D1Bitmap1 Bitmap(ID2D1DeviceContext ctx, byte[] bgra, int width, int height, float dpi = 96)
	{
		// The bytes must already be premultiplied BGRA and hold at least width*height*4 entries.
		// The row stride is width*4, with no padding.
		var format = new PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied);
		// `fixed` pins the array so its address stays valid while CreateBitmap reads the pixels.
		fixed (byte* p = bgra)
			return ctx.CreateBitmap(new SizeI(width, height), (nint)p, (uint)(width * 4), new BitmapProperties1(format, dpi, dpi, BitmapOptions.None));
	}

	public static ID2D1Geometry Circle(ID2D1DeviceContext ctx, Vector2 c, double r)
	{
		return ctx.Factory.CreateEllipseGeometry(new Ellipse(c, (float)r, (float)r));
	}

	public static ID2D1Geometry RoundRect(ID2D1DeviceContext ctx, RectF r, double radius)
	{
		return ctx.Factory.CreateRoundedRectangleGeometry(Round(r, radius));
	}

	public static ID2D1Geometry Ring(ID2D1DeviceContext ctx, Vector2 c, double outer, double inner)
	{
		using var ring = Circle(ctx, c, outer);
		using var hole = Circle(ctx, c, inner);
		// Alternate (even-odd) filling leaves the overlap of the two circles empty, so only the
		// band between inner and outer radius is filled.
		return ctx.Factory.CreateGeometryGroup(FillMode.Alternate, [ring, hole]);
	}

	/// <summary>A conic gradient through <paramref name="stops"/>, starting at <paramref name="startDegrees"/> and clipped to <paramref name="radius"/> around <paramref name="centre"/>; <paramref name="add"/> blends it additively.</summary>
	public static void Conic(ID2D1DeviceContext ctx, Vector2 centre, double radius, double startDegrees, (double at, Color4 colour)[] stops, bool add = false)
	{
		using var clip = Circle(ctx, centre, radius);
		Clipped(ctx, clip, () =>
		{
			// sectors are drawn aliased and slightly overlapping so their seams don't show
			var aliased = ctx.AntialiasMode;
			var blend = ctx.PrimitiveBlend;
			ctx.AntialiasMode = AntialiasMode.Aliased;
			if (add)
				ctx.PrimitiveBlend = PrimitiveBlend.Add;
			// Each sector is a triangle. Its chord sits at roughly reach·cos(0.25°), so reaching
			// 5% past the radius makes the chord clear the circular clip.
			var reach = radius * 1.05;
			using var brush = ctx.CreateSolidColorBrush(W(0, 1));
			// There are 720 sectors of half a degree each. Each one takes the gradient colour
			// sampled at its midpoint t = (i+0.5)/720.
			var sectors = 720;
			for (var i = 0; i < sectors; i++)
			{
				var t = (i + 0.5) / sectors;
				var colour = At(stops, t);
				if (colour.A <= 0.001f)
					continue;
				brush.Color = colour;
				// Angles grow from the positive x axis. Because y points down in Direct2D,
				// increasing degrees turn clockwise on screen.
				var a = (startDegrees + 360d * i / sectors) * Math.PI / 180;
				// Ending at i+1.02 makes each sector overlap the next by 2% of a sector.
				var b = (startDegrees + 360d * (i + 1.02) / sectors) * Math.PI / 180;
				using var segment = ctx.Factory.CreatePathGeometry();
				using var sink = segment.Open();
				sink.BeginFigure(centre, FigureBegin.Filled);
				sink.AddLine(centre + new Vector2((float)(reach * Math.Cos(a)), (float)(reach * Math.Sin(a))));
				sink.AddLine(centre + new Vector2((float)(reach * Math.Cos(b)), (float)(reach * Math.Sin(b))));
				sink.EndFigure(FigureEnd.Closed);
				sink.Close();
				ctx.FillGeometry(segment, brush);
			}
			ctx.AntialiasMode = aliased;
			ctx.PrimitiveBlend = blend;
		});
	}

	/// <summary>
	/// Interpolates linearly between the two stops around t, which assumes the stops are sorted by
	/// position and the array is non-empty. Values before the first stop or after the last clamp to
	/// the end colours. With stops (0, black) and (1, white), t = 0.25 gives grey 0.25.
	/// </summary>
	private static Color4 At((double at, Color4 colour)[] stops, double t)
	{
		if (t <= stops[0].at)
			return stops[0].colour;
		for (var i = 1; i < stops.Length; i++)
		{
			if (t <= stops[i].at)
			{
				// The 1e-9 floor keeps two stops at the same position from dividing by zero.
				var b = (float)((t - stops[i - 1].at) / Math.Max(1e-9, stops[i].at - stops[i - 1].at));
				var a = stops[i - 1].colour;
				var b2 = stops[i].colour;
				return new Color4(a.R + (b2.R - a.R) * b, a.G + (b2.G - a.G) * b, a.B + (b2.B - a.B) * b, a.A + (b2.A - a.A) * b);
			}
		}
		return stops[^1].colour;
	}

	// dithering

	/// <summary>Cached 192×192 grey noise tile in BGRA, fully opaque.</summary>
	private static byte[]? grainTile;

	/// <summary>Builds the noise tile once from a fixed-seed xorshift sequence.</summary>
	private static byte[] GrainTile()
	{
		if (grainTile is not null)
			return grainTile;
		byte[] bytes = new byte[192 * 192 * 4];
		// This is a xorshift32 step with shifts 13, 17 and 5. Its low byte becomes the grey level,
		// and the fixed seed makes the tile identical on every call.
		var state = 0x9E3779B9u;
		for (var i = 0; i < 192 * 192; i++)
		{
			state ^= state << 13;
			state ^= state >> 17;
			state ^= state << 5;
			var grey = (byte)state;
			bytes[i * 4] = bytes[i * 4 + 1] = bytes[i * 4 + 2] = grey;
			bytes[i * 4 + 3] = 255;
		}
		return grainTile = bytes;
	}

	/// <summary>Dither alone: fills <paramref name="rect"/> with black noise whose opacity reaches at most <paramref name="most"/>.</summary>
	public static void Dither(ID2D1DeviceContext ctx, RectF rect, double most)
	{
		byte[] source = GrainTile();
		byte[] modulation = new byte[source.Length];
		for (var i = 0; i < 192 * 192; i++)
			modulation[i * 4 + 3] = (byte)Math.Round(source[i * 4] / 255.0 * most * 255);
		// With the bitmap's DPI equal to the context's, each noise texel covers one device pixel.
		// NearestNeighbor sampling keeps the grain sharp, and Wrap repeats the tile across the
		// rectangle.
		using var tiled = Bitmap(ctx, modulation, 192, 192, ctx.Dpi.Width);
		using var brush = ctx.CreateBitmapBrush(tiled, new BitmapBrushProperties1 { ExtendModeX = ExtendMode.Wrap, ExtendModeY = ExtendMode.Wrap, InterpolationMode = InterpolationMode.NearestNeighbor });
		ctx.FillRectangle(rect, brush);
	}

	/// <summary>Within <paramref name="shape"/>, overlay the noise tile on the backdrop and mix that back in by <paramref name="opacity"/>.</summary>
	public static void Grain(ID2D1DeviceContext ctx, ID2D1Image backdrop, ID2D1Geometry shape, double opacity)
	{
		// A DPI of 192 makes the 192-pixel tile span 96 DIPs, so each texel covers half a DIP.
		using var noise = Bitmap(ctx, GrainTile(), 192, 192, 192);
		using var tiled = ctx.CreateBitmapBrush(noise, new BitmapBrushProperties1 { ExtendModeX = ExtendMode.Wrap, ExtendModeY = ExtendMode.Wrap, InterpolationMode = InterpolationMode.Linear });

		var bounds = shape.GetBounds();
		// The noise is recorded only over the shape's bounding box, which is all the clip below
		// can reveal.
		using var dither = Record(ctx, target => target.FillRectangle(new RectF(bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top), tiled));

		using var dithered = new Blend(ctx);
		// The overlay blend pushes the backdrop lighter or darker wherever the noise is above or
		// below mid-grey.
		dithered.Mode = BlendMode.Overlay;
		dithered.SetInput(0, backdrop, true);
		dithered.SetInput(1, dither, true);

		// coefficients (0, 1-o, o, 0) always yield the backdrop at o=0
		using var mix = new ArithmeticComposite(ctx);
		// ArithmeticComposite computes c1·A·B + c2·A + c3·B + c4, which here is (1-o)·backdrop +
		// o·overlaid. At o = 0.3 that is 70% plain backdrop and 30% grained.
		mix.Coefficients = new Vector4(0, (float)(1 - opacity), (float)opacity, 0);
		mix.SetInput(0, backdrop, true);
		using (var overlaid = dithered.Output)
			mix.SetInput(1, overlaid, true);
		Clipped(ctx, shape, () =>
		{
			using var output = mix.Output;
			// SourceCopy replaces the pixels inside the shape rather than compositing over them.
			// The mix already contains the backdrop, so drawing it over the existing pixels would
			// count that backdrop twice.
			ctx.DrawImage(output, InterpolationMode.Linear, CompositeMode.SourceCopy);
		});
	}

	/// <summary>Draws the recorded content, then grains a second recording of it within <paramref name="shape"/>.</summary>
	public static void Grained(ID2D1DeviceContext ctx, ID2D1Geometry shape, double opacity, Action<ID2D1DeviceContext> draw)
	{
		using (var content = Record(ctx, draw))
			ctx.DrawImage(content, InterpolationMode.Linear, CompositeMode.SourceOver);
		// `draw` runs again here, so it must repeat the same output; this second recording is the
		// backdrop that Grain mixes with noise.
		using var record = Record(ctx, draw);
		Grain(ctx, record, shape, opacity);
	}

	// text

	public static IDWriteTextLayout Text(Fonts fonts, IDWriteFactory dwrite, string text, double size, Weight weight, double maxWidth, TextAlignment align = TextAlignment.Leading, bool tabular = false)
	{
		// The format is released on return. The returned layout is the caller's to dispose.
		using var format = fonts.Format((float)size, weight, FontDesign.Default, false);
		format.WordWrapping = WordWrapping.NoWrap;
		format.TextAlignment = align;
		using var ellipsis = dwrite.CreateEllipsisTrimmingSign(format);
		format.SetTrimming(new Trimming { Granularity = TrimmingGranularity.Character }, ellipsis);
		// Text stays on one line, and anything past maxWidth is cut at a character boundary and
		// ends with an ellipsis. The box is three times the font size tall.
		var layout = fonts.Layout(text, format, (float)maxWidth, (float)(size * 3));
		if (tabular)
		{
			using var features = dwrite.CreateTypography();
			// Tabular figures give every digit the same advance width, applied here across the
			// whole string.
			features.AddFontFeature(new FontFeature { NameTag = FontFeatureTag.TabularFigures, Parameter = 1 });
			layout.SetTypography(features, new TextRange(0, (uint)text.Length));
		}
		return layout;
	}
}
