// Replacement for Vortice.Direct2D1 (not served here): the types, members and values the program calls, in Vortice's
// shape. Each object wraps the real Direct2D COM object (NativePointer is its real pointer) and every call is handed
// on to DirectNAot's interop for Direct2D, which is served. Failed HRESULTs throw, as Vortice's calls do.
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DirectN;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.DXGI;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using IDXGIDevice = Vortice.DXGI.IDXGIDevice;
using IDWriteTextLayout = Vortice.DirectWrite.IDWriteTextLayout;

namespace Vortice.Direct2D1;

public static class D2D1
{
	// Single-threaded and without the debug layer, Vortice's defaults.
	public static T D2D1CreateFactory<T>() where T : ID2D1Factory
	{
		Functions.D2D1CreateFactory(D2D1_FACTORY_TYPE.D2D1_FACTORY_TYPE_SINGLE_THREADED, typeof(T).GUID, 0, out var factory).ThrowOnError();
		return StandIn.Wrap<T>(factory);
	}

	// Vortice's structs are laid out as Direct2D's, so they pass as they are.
	internal static TTo As<TFrom, TTo>(TFrom value) where TFrom : struct where TTo : struct => Unsafe.BitCast<TFrom, TTo>(value);

	// Color4 keeps its channels in a Vector128, so it goes over channel by channel.
	internal static D3DCOLORVALUE Color(Color4 c) => new() { r = c.R, g = c.G, b = c.B, a = c.A };
}

[Guid("2cd90691-12e2-11dc-9fed-001143a055f9")]
public class ID2D1Resource(nint nativePointer) : StandIn(nativePointer)
{
	public ID2D1Factory Factory
	{
		get
		{
			if (kept is ID2D1Factory { NativePointer: not 0 } own) return own;
			Real<DirectN.ID2D1Resource>().GetFactory(out var factory);
			return (ID2D1Factory)(kept = Wrap<ID2D1Factory, DirectN.ID2D1Factory>(factory));
		}
	}
}

[Guid("06152247-6f50-465a-9245-118bfd3b6007")]
public class ID2D1Factory(nint nativePointer) : StandIn(nativePointer)
{
	public ID2D1PathGeometry CreatePathGeometry()
	{
		Real<DirectN.ID2D1Factory>().CreatePathGeometry(out DirectN.ID2D1PathGeometry geometry).ThrowOnError();
		return Wrap<ID2D1PathGeometry, DirectN.ID2D1PathGeometry>(geometry);
	}

	public ID2D1EllipseGeometry CreateEllipseGeometry(Ellipse ellipse)
	{
		Real<DirectN.ID2D1Factory>().CreateEllipseGeometry(D2D1.As<Ellipse, D2D1_ELLIPSE>(ellipse), out var geometry).ThrowOnError();
		return Wrap<ID2D1EllipseGeometry, DirectN.ID2D1EllipseGeometry>(geometry);
	}

	public ID2D1RectangleGeometry CreateRectangleGeometry(RawRectF rectangle)
	{
		Real<DirectN.ID2D1Factory>().CreateRectangleGeometry(D2D1.As<RawRectF, D2D_RECT_F>(rectangle), out var geometry).ThrowOnError();
		return Wrap<ID2D1RectangleGeometry, DirectN.ID2D1RectangleGeometry>(geometry);
	}

	public ID2D1RoundedRectangleGeometry CreateRoundedRectangleGeometry(RoundedRectangle roundedRectangle)
	{
		Real<DirectN.ID2D1Factory>().CreateRoundedRectangleGeometry(D2D1.As<RoundedRectangle, D2D1_ROUNDED_RECT>(roundedRectangle), out var geometry).ThrowOnError();
		return Wrap<ID2D1RoundedRectangleGeometry, DirectN.ID2D1RoundedRectangleGeometry>(geometry);
	}

	public ID2D1Geometry CreateGeometryGroup(FillMode fillMode, ID2D1Geometry[] geometries)
	{
		var real = Array.ConvertAll(geometries, g => g.Real<DirectN.ID2D1Geometry>());
		Real<DirectN.ID2D1Factory>().CreateGeometryGroup((D2D1_FILL_MODE)fillMode, real, (uint)real.Length, out var group).ThrowOnError();
		return Wrap<ID2D1Geometry, DirectN.ID2D1Geometry>(group);
	}

	public unsafe ID2D1StrokeStyle CreateStrokeStyle(StrokeStyleProperties properties, float[]? dashes = null)
	{
		var p = D2D1.As<StrokeStyleProperties, D2D1_STROKE_STYLE_PROPERTIES>(properties);
		DirectN.ID2D1StrokeStyle style;
		fixed (float* d = dashes)
			Real<DirectN.ID2D1Factory>().CreateStrokeStyle(in p, (nint)d, (uint)(dashes?.Length ?? 0), out style).ThrowOnError();
		return Wrap<ID2D1StrokeStyle, DirectN.ID2D1StrokeStyle>(style);
	}
}

[Guid("bb12d362-daee-4b9a-aa1d-14ba401cfa1f")]
public class ID2D1Factory1(nint nativePointer) : ID2D1Factory(nativePointer)
{
	public ID2D1Device CreateDevice(IDXGIDevice dxgiDevice)
	{
		// DirectNAot's view of the caller's DXGI device, for this call only; the caller keeps its own reference.
		var dxgi = (DirectN.IDXGIDevice)View(dxgiDevice.NativePointer);
		try
		{
			Real<DirectN.ID2D1Factory1>().CreateDevice(dxgi, out var device).ThrowOnError();
			return Wrap<ID2D1Device, DirectN.ID2D1Device>(device);
		}
		finally { ((System.Runtime.InteropServices.Marshalling.ComObject)(object)dxgi).FinalRelease(); }
	}
}

[Guid("c4349994-838e-4b0f-8cab-44997d9eeacc")]
public class ID2D1Factory5(nint nativePointer) : ID2D1Factory1(nativePointer);

[Guid("47dd575d-ac05-4cdd-8049-9b02cd16f44c")]
public class ID2D1Device(nint nativePointer) : ID2D1Resource(nativePointer)
{
	public ID2D1DeviceContext CreateDeviceContext(DeviceContextOptions options = DeviceContextOptions.None)
	{
		Real<DirectN.ID2D1Device>().CreateDeviceContext((D2D1_DEVICE_CONTEXT_OPTIONS)options, out var context).ThrowOnError();
		return Wrap<ID2D1DeviceContext, DirectN.ID2D1DeviceContext>(context);
	}
}

[Guid("d55ba0a4-6405-4694-aef5-08ee1a4358b4")]
public class ID2D1Device5(nint nativePointer) : ID2D1Device(nativePointer);

[Guid("65019f75-8da2-497c-b32c-dfa34e48ede6")]
public class ID2D1Image(nint nativePointer) : ID2D1Resource(nativePointer);

[Guid("a2296057-ea42-4099-983b-539fb6505426")]
public class ID2D1Bitmap(nint nativePointer) : ID2D1Image(nativePointer)
{
	public void CopyFromBitmap(ID2D1Bitmap bitmap) => Real<DirectN.ID2D1Bitmap>().CopyFromBitmap(0, bitmap.Real<DirectN.ID2D1Bitmap>(), 0).ThrowOnError();
	public void CopyFromMemory(nint sourceData, uint pitch) => Real<DirectN.ID2D1Bitmap>().CopyFromMemory(0, sourceData, pitch).ThrowOnError();
}

[Guid("a898a84c-3873-4588-b08b-ebbf978df041")]
public class ID2D1Bitmap1(nint nativePointer) : ID2D1Bitmap(nativePointer)
{
	public MappedRectangle Map(MapOptions options)
	{
		Real<DirectN.ID2D1Bitmap1>().Map((D2D1_MAP_OPTIONS)options, out var mapped).ThrowOnError();
		return new MappedRectangle { Pitch = mapped.pitch, Bits = mapped.bits };
	}

	public void Unmap() => Real<DirectN.ID2D1Bitmap1>().Unmap().ThrowOnError();
}

[Guid("b4f34a19-2383-4d76-94f6-ec343657c3dc")]
public class ID2D1CommandList(nint nativePointer) : ID2D1Image(nativePointer)
{
	public void Close() => Real<DirectN.ID2D1CommandList>().Close().ThrowOnError();
}

[Guid("2cd9069b-12e2-11dc-9fed-001143a055f9")]
public class ID2D1Layer(nint nativePointer) : ID2D1Resource(nativePointer);

[Guid("2cd906a8-12e2-11dc-9fed-001143a055f9")]
public class ID2D1Brush(nint nativePointer) : ID2D1Resource(nativePointer)
{
	public float Opacity
	{
		set => Real<DirectN.ID2D1Brush>().SetOpacity(value);
	}

	public Matrix3x2 Transform
	{
		set => Real<DirectN.ID2D1Brush>().SetTransform(D2D1.As<Matrix3x2, D2D_MATRIX_3X2_F>(value));
	}
}

[Guid("2cd906a9-12e2-11dc-9fed-001143a055f9")]
public class ID2D1SolidColorBrush(nint nativePointer) : ID2D1Brush(nativePointer)
{
	public Color4 Color
	{
		set => Real<DirectN.ID2D1SolidColorBrush>().SetColor(D2D1.Color(value));
	}
}

[Guid("41343a53-e41a-49a2-91cd-21793bbb62e5")]
public class ID2D1BitmapBrush1(nint nativePointer) : ID2D1Brush(nativePointer);

[Guid("2cd906ab-12e2-11dc-9fed-001143a055f9")]
public class ID2D1LinearGradientBrush(nint nativePointer) : ID2D1Brush(nativePointer);

[Guid("2cd906ac-12e2-11dc-9fed-001143a055f9")]
public class ID2D1RadialGradientBrush(nint nativePointer) : ID2D1Brush(nativePointer);

[Guid("2cd906a7-12e2-11dc-9fed-001143a055f9")]
public class ID2D1GradientStopCollection(nint nativePointer) : ID2D1Resource(nativePointer);

[Guid("2cd9069d-12e2-11dc-9fed-001143a055f9")]
public class ID2D1StrokeStyle(nint nativePointer) : ID2D1Resource(nativePointer);

[Guid("2cd906a1-12e2-11dc-9fed-001143a055f9")]
public class ID2D1Geometry(nint nativePointer) : ID2D1Resource(nativePointer)
{
	public RawRectF GetBounds()
	{
		Real<DirectN.ID2D1Geometry>().GetBounds(0, out var bounds).ThrowOnError();
		return D2D1.As<D2D_RECT_F, RawRectF>(bounds);
	}

	public unsafe void CombineWithGeometry(ID2D1Geometry inputGeometry, CombineMode combineMode, Matrix3x2? inputGeometryTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink)
	{
		var m = inputGeometryTransform.GetValueOrDefault();
		Real<DirectN.ID2D1Geometry>().CombineWithGeometry(inputGeometry.Real<DirectN.ID2D1Geometry>(), (D2D1_COMBINE_MODE)combineMode,
			inputGeometryTransform.HasValue ? (nint)(&m) : 0, flatteningTolerance, geometrySink.Real<DirectN.ID2D1SimplifiedGeometrySink>()).ThrowOnError();
	}
}

[Guid("2cd906a5-12e2-11dc-9fed-001143a055f9")]
public class ID2D1PathGeometry(nint nativePointer) : ID2D1Geometry(nativePointer)
{
	public ID2D1GeometrySink Open()
	{
		Real<DirectN.ID2D1PathGeometry>().Open(out var sink).ThrowOnError();
		return Wrap<ID2D1GeometrySink, DirectN.ID2D1GeometrySink>(sink);
	}
}

[Guid("2cd906a2-12e2-11dc-9fed-001143a055f9")]
public class ID2D1RectangleGeometry(nint nativePointer) : ID2D1Geometry(nativePointer);

[Guid("2cd906a3-12e2-11dc-9fed-001143a055f9")]
public class ID2D1RoundedRectangleGeometry(nint nativePointer) : ID2D1Geometry(nativePointer);

[Guid("2cd906a4-12e2-11dc-9fed-001143a055f9")]
public class ID2D1EllipseGeometry(nint nativePointer) : ID2D1Geometry(nativePointer);

[Guid("2cd9069e-12e2-11dc-9fed-001143a055f9")]
public class ID2D1SimplifiedGeometrySink(nint nativePointer) : StandIn(nativePointer)
{
	public void SetFillMode(FillMode fillMode) => Real<DirectN.ID2D1SimplifiedGeometrySink>().SetFillMode((D2D1_FILL_MODE)fillMode);
	public void BeginFigure(Vector2 startPoint, FigureBegin figureBegin) => Real<DirectN.ID2D1SimplifiedGeometrySink>().BeginFigure(D2D1.As<Vector2, D2D_POINT_2F>(startPoint), (D2D1_FIGURE_BEGIN)figureBegin);
	public void AddLines(Vector2[] points) => Real<DirectN.ID2D1SimplifiedGeometrySink>().AddLines(MemoryMarshal.Cast<Vector2, D2D_POINT_2F>(points).ToArray(), (uint)points.Length);
	public void EndFigure(FigureEnd figureEnd) => Real<DirectN.ID2D1SimplifiedGeometrySink>().EndFigure((D2D1_FIGURE_END)figureEnd);
	public void Close() => Real<DirectN.ID2D1SimplifiedGeometrySink>().Close().ThrowOnError();
}

[Guid("2cd9069f-12e2-11dc-9fed-001143a055f9")]
public class ID2D1GeometrySink(nint nativePointer) : ID2D1SimplifiedGeometrySink(nativePointer)
{
	public void AddLine(Vector2 point) => Real<DirectN.ID2D1GeometrySink>().AddLine(D2D1.As<Vector2, D2D_POINT_2F>(point));

	public void AddArc(ArcSegment arc) =>
		Real<DirectN.ID2D1GeometrySink>().AddArc(D2D1.As<ArcSegment, D2D1_ARC_SEGMENT>(arc));

	public void AddQuadraticBezier(QuadraticBezierSegment bezier) =>
		Real<DirectN.ID2D1GeometrySink>().AddQuadraticBezier(D2D1.As<QuadraticBezierSegment, D2D1_QUADRATIC_BEZIER_SEGMENT>(bezier));
}

[Guid("2cd90694-12e2-11dc-9fed-001143a055f9")]
public class ID2D1RenderTarget(nint nativePointer) : ID2D1Resource(nativePointer)
{
	DirectN.ID2D1RenderTarget Target2D => Real<DirectN.ID2D1RenderTarget>();

	public Matrix3x2 Transform
	{
		get
		{
			Target2D.GetTransform(out var m);
			return D2D1.As<D2D_MATRIX_3X2_F, Matrix3x2>(m);
		}
		set => Target2D.SetTransform(D2D1.As<Matrix3x2, D2D_MATRIX_3X2_F>(value));
	}

	public Size Dpi
	{
		get
		{
			Target2D.GetDpi(out var x, out var y);
			return new(x, y);
		}
		set => Target2D.SetDpi(value.Width, value.Height);
	}

	public AntialiasMode AntialiasMode
	{
		get => (AntialiasMode)Target2D.GetAntialiasMode();
		set => Target2D.SetAntialiasMode((D2D1_ANTIALIAS_MODE)value);
	}

	public TextAntialiasMode TextAntialiasMode
	{
		get => (TextAntialiasMode)Target2D.GetTextAntialiasMode();
		set => Target2D.SetTextAntialiasMode((D2D1_TEXT_ANTIALIAS_MODE)value);
	}

	public void BeginDraw() => Target2D.BeginDraw();
	public Result EndDraw() => new(Target2D.EndDraw(0, 0).Value);

	public unsafe void Clear(Color4? clearColor)
	{
		var c = D2D1.Color(clearColor.GetValueOrDefault());
		Target2D.Clear(clearColor.HasValue ? (nint)(&c) : 0);
	}

	public ID2D1SolidColorBrush CreateSolidColorBrush(Color4 color)
	{
		Target2D.CreateSolidColorBrush(D2D1.Color(color), 0, out var brush).ThrowOnError();
		return Wrap<ID2D1SolidColorBrush, DirectN.ID2D1SolidColorBrush>(brush);
	}

	// Gamma 2.2 and clamped, Vortice's defaults.
	public ID2D1GradientStopCollection CreateGradientStopCollection(GradientStop[] stops)
	{
		var real = Array.ConvertAll(stops, s => new D2D1_GRADIENT_STOP { position = s.Position, color = D2D1.Color(s.Color) });
		Target2D.CreateGradientStopCollection(real, (uint)real.Length, D2D1_GAMMA.D2D1_GAMMA_2_2, D2D1_EXTEND_MODE.D2D1_EXTEND_MODE_CLAMP, out var collection).ThrowOnError();
		return Wrap<ID2D1GradientStopCollection, DirectN.ID2D1GradientStopCollection>(collection);
	}

	public ID2D1LinearGradientBrush CreateLinearGradientBrush(LinearGradientBrushProperties properties, ID2D1GradientStopCollection stops)
	{
		Target2D.CreateLinearGradientBrush(D2D1.As<LinearGradientBrushProperties, D2D1_LINEAR_GRADIENT_BRUSH_PROPERTIES>(properties), 0, stops.Real<DirectN.ID2D1GradientStopCollection>(), out var brush).ThrowOnError();
		return Wrap<ID2D1LinearGradientBrush, DirectN.ID2D1LinearGradientBrush>(brush);
	}

	public ID2D1RadialGradientBrush CreateRadialGradientBrush(RadialGradientBrushProperties properties, ID2D1GradientStopCollection stops)
	{
		Target2D.CreateRadialGradientBrush(D2D1.As<RadialGradientBrushProperties, D2D1_RADIAL_GRADIENT_BRUSH_PROPERTIES>(properties), 0, stops.Real<DirectN.ID2D1GradientStopCollection>(), out var brush).ThrowOnError();
		return Wrap<ID2D1RadialGradientBrush, DirectN.ID2D1RadialGradientBrush>(brush);
	}

	public void FillRectangle(RawRectF rect, ID2D1Brush brush) =>
		Target2D.FillRectangle(D2D1.As<RawRectF, D2D_RECT_F>(rect), brush.Real<DirectN.ID2D1Brush>());

	public void DrawRectangle(RawRectF rect, ID2D1Brush brush, float strokeWidth = 1) =>
		Target2D.DrawRectangle(D2D1.As<RawRectF, D2D_RECT_F>(rect), brush.Real<DirectN.ID2D1Brush>(), strokeWidth, null);

	public void FillRoundedRectangle(RoundedRectangle roundedRect, ID2D1Brush brush) =>
		Target2D.FillRoundedRectangle(D2D1.As<RoundedRectangle, D2D1_ROUNDED_RECT>(roundedRect), brush.Real<DirectN.ID2D1Brush>());

	public void DrawRoundedRectangle(RoundedRectangle roundedRect, ID2D1Brush brush, float strokeWidth = 1, ID2D1StrokeStyle? strokeStyle = null) =>
		Target2D.DrawRoundedRectangle(D2D1.As<RoundedRectangle, D2D1_ROUNDED_RECT>(roundedRect), brush.Real<DirectN.ID2D1Brush>(), strokeWidth, strokeStyle?.Real<DirectN.ID2D1StrokeStyle>());

	public void FillEllipse(Ellipse ellipse, ID2D1Brush brush) =>
		Target2D.FillEllipse(D2D1.As<Ellipse, D2D1_ELLIPSE>(ellipse), brush.Real<DirectN.ID2D1Brush>());

	public void DrawEllipse(Ellipse ellipse, ID2D1Brush brush, float strokeWidth = 1) =>
		Target2D.DrawEllipse(D2D1.As<Ellipse, D2D1_ELLIPSE>(ellipse), brush.Real<DirectN.ID2D1Brush>(), strokeWidth, null);

	public void FillGeometry(ID2D1Geometry geometry, ID2D1Brush brush) =>
		Target2D.FillGeometry(geometry.Real<DirectN.ID2D1Geometry>(), brush.Real<DirectN.ID2D1Brush>(), null);

	public void DrawGeometry(ID2D1Geometry geometry, ID2D1Brush brush, float strokeWidth = 1, ID2D1StrokeStyle? strokeStyle = null) =>
		Target2D.DrawGeometry(geometry.Real<DirectN.ID2D1Geometry>(), brush.Real<DirectN.ID2D1Brush>(), strokeWidth, strokeStyle?.Real<DirectN.ID2D1StrokeStyle>());

	public void DrawLine(Vector2 point0, Vector2 point1, ID2D1Brush brush, float strokeWidth = 1) =>
		Target2D.DrawLine(D2D1.As<Vector2, D2D_POINT_2F>(point0), D2D1.As<Vector2, D2D_POINT_2F>(point1), brush.Real<DirectN.ID2D1Brush>(), strokeWidth, null);

	public void DrawBitmap(ID2D1Bitmap bitmap, float opacity, BitmapInterpolationMode interpolationMode) =>
		Target2D.DrawBitmap(bitmap.Real<DirectN.ID2D1Bitmap>(), 0, opacity, (D2D1_BITMAP_INTERPOLATION_MODE)interpolationMode, 0);

	// The layout is DirectWrite's object (DirectWrite.cs); it is reached through the real pointer it holds.
	public void DrawTextLayout(Vector2 origin, IDWriteTextLayout textLayout, ID2D1Brush defaultFillBrush, DrawTextOptions options = DrawTextOptions.None) =>
		Target2D.DrawTextLayout(D2D1.As<Vector2, D2D_POINT_2F>(origin), textLayout.Real<DirectN.IDWriteTextLayout>(), defaultFillBrush.Real<DirectN.ID2D1Brush>(), (D2D1_DRAW_TEXT_OPTIONS)options);

	public void PushAxisAlignedClip(RawRectF clipRect, AntialiasMode antialiasMode) =>
		Target2D.PushAxisAlignedClip(D2D1.As<RawRectF, D2D_RECT_F>(clipRect), (D2D1_ANTIALIAS_MODE)antialiasMode);

	public void PopAxisAlignedClip() => Target2D.PopAxisAlignedClip();
	public void PopLayer() => Target2D.PopLayer();
}

[Guid("e8f7fe7a-191c-466d-ad95-975678bda998")]
public class ID2D1DeviceContext(nint nativePointer) : ID2D1RenderTarget(nativePointer)
{
	DirectN.ID2D1DeviceContext Context => Real<DirectN.ID2D1DeviceContext>();

	public ID2D1Image? Target
	{
		get
		{
			Context.GetTarget(out var target);
			return Wrap<ID2D1Image, DirectN.ID2D1Image>(target);
		}
		set => Context.SetTarget(value?.Real<DirectN.ID2D1Image>());
	}

	public PrimitiveBlend PrimitiveBlend
	{
		get => (PrimitiveBlend)Context.GetPrimitiveBlend();
		set => Context.SetPrimitiveBlend((D2D1_PRIMITIVE_BLEND)value);
	}

	public ID2D1Device Device
	{
		get
		{
			Context.GetDevice(out var device);
			return Wrap<ID2D1Device, DirectN.ID2D1Device>(device);
		}
	}

	public ID2D1Bitmap1 CreateBitmap(SizeI size, nint sourceData, uint pitch, BitmapProperties1 bitmapProperties)
	{
		var s = new D2D_SIZE_U { width = (uint)size.Width, height = (uint)size.Height };
		var p = new D2D1_BITMAP_PROPERTIES1
		{
			pixelFormat = D2D1.As<PixelFormat, D2D1_PIXEL_FORMAT>(bitmapProperties.PixelFormat),
			dpiX = bitmapProperties.DpiX,
			dpiY = bitmapProperties.DpiY,
			bitmapOptions = (D2D1_BITMAP_OPTIONS)bitmapProperties.BitmapOptions,
		};
		Context.CreateBitmap(s, sourceData, pitch, in p, out DirectN.ID2D1Bitmap1 bitmap).ThrowOnError();
		return Wrap<ID2D1Bitmap1, DirectN.ID2D1Bitmap1>(bitmap);
	}

	public unsafe ID2D1BitmapBrush1 CreateBitmapBrush(ID2D1Bitmap bitmap, BitmapBrushProperties1 bitmapBrushProperties, BrushProperties? brushProperties = null)
	{
		var p = D2D1.As<BitmapBrushProperties1, D2D1_BITMAP_BRUSH_PROPERTIES1>(bitmapBrushProperties);
		var b = D2D1.As<BrushProperties, D2D1_BRUSH_PROPERTIES>(brushProperties.GetValueOrDefault());
		Context.CreateBitmapBrush(bitmap.Real<DirectN.ID2D1Bitmap>(), (nint)(&p), brushProperties.HasValue ? (nint)(&b) : 0, out DirectN.ID2D1BitmapBrush1 brush).ThrowOnError();
		return Wrap<ID2D1BitmapBrush1, DirectN.ID2D1BitmapBrush1>(brush);
	}

	public ID2D1CommandList CreateCommandList()
	{
		Context.CreateCommandList(out var list).ThrowOnError();
		return Wrap<ID2D1CommandList, DirectN.ID2D1CommandList>(list);
	}

	public unsafe void DrawBitmap(ID2D1Bitmap bitmap, RawRectF destinationRectangle, float opacity, InterpolationMode interpolationMode, RawRectF? sourceRectangle = null, Matrix4x4? perspectiveTransform = null)
	{
		var d = D2D1.As<RawRectF, D2D_RECT_F>(destinationRectangle);
		var s = D2D1.As<RawRectF, D2D_RECT_F>(sourceRectangle.GetValueOrDefault());
		var m = perspectiveTransform.GetValueOrDefault();
		Context.DrawBitmap(bitmap.Real<DirectN.ID2D1Bitmap>(), (nint)(&d), opacity, (D2D1_INTERPOLATION_MODE)interpolationMode,
			sourceRectangle.HasValue ? (nint)(&s) : 0, perspectiveTransform.HasValue ? (nint)(&m) : 0);
	}

	public void DrawImage(ID2D1Image image, InterpolationMode interpolationMode = InterpolationMode.Linear, CompositeMode compositeMode = CompositeMode.SourceOver) =>
		Context.DrawImage(image.Real<DirectN.ID2D1Image>(), 0, 0, (D2D1_INTERPOLATION_MODE)interpolationMode, (D2D1_COMPOSITE_MODE)compositeMode);

	public unsafe void DrawImage(ID2D1Image image, Vector2 targetOffset, InterpolationMode interpolationMode = InterpolationMode.Linear, CompositeMode compositeMode = CompositeMode.SourceOver)
	{
		var o = D2D1.As<Vector2, D2D_POINT_2F>(targetOffset);
		Context.DrawImage(image.Real<DirectN.ID2D1Image>(), (nint)(&o), 0, (D2D1_INTERPOLATION_MODE)interpolationMode, (D2D1_COMPOSITE_MODE)compositeMode);
	}

	public void PushLayer(LayerParameters1 layerParameters, ID2D1Layer? layer)
	{
		var p = new D2D1_LAYER_PARAMETERS1
		{
			contentBounds = D2D1.As<RawRectF, D2D_RECT_F>(layerParameters.ContentBounds),
			geometricMask = Ptr(layerParameters.GeometricMask),
			maskAntialiasMode = (D2D1_ANTIALIAS_MODE)layerParameters.MaskAntialiasMode,
			maskTransform = D2D1.As<Matrix3x2, D2D_MATRIX_3X2_F>(layerParameters.MaskTransform),
			opacity = layerParameters.Opacity,
			opacityBrush = Ptr(layerParameters.OpacityBrush),
			layerOptions = (D2D1_LAYER_OPTIONS1)layerParameters.LayerOptions,
		};
		Context.PushLayer(in p, layer?.Real<DirectN.ID2D1Layer>());
	}

	// A built-in effect by its CLSID (Direct2D1.Effects.cs); the pointer returned carries its own reference.
	internal nint CreateEffect(Guid effectId)
	{
		Context.CreateEffect(in effectId, out var effect).ThrowOnError();
		return Take(effect);
	}
}

[Guid("28211a43-7d89-476f-8181-2d6159b220ad")]
public class ID2D1Effect(nint nativePointer) : StandIn(nativePointer)
{
	public ID2D1Image Output
	{
		get
		{
			if (kept is ID2D1Image { NativePointer: not 0 } own) return own;
			Real<DirectN.ID2D1Effect>().GetOutput(out var output);
			return (ID2D1Image)(kept = Wrap<ID2D1Image, DirectN.ID2D1Image>(output));
		}
	}

	public void SetInput(int index, ID2D1Image? input, bool invalidate = true) =>
		Real<DirectN.ID2D1Effect>().SetInput((uint)index, input?.Real<DirectN.ID2D1Image>(), invalidate);

	public void SetInputEffect(int index, ID2D1Effect? effect, bool invalidate = true) => SetInput(index, effect?.Output, invalidate);

	// A property by its index; the type goes unchecked (D2D1_PROPERTY_TYPE_UNKNOWN), as d2d1_1helper's templates do.
	internal unsafe void SetValue<T>(uint index, T value) where T : unmanaged =>
		Real<DirectN.ID2D1Effect>().SetValue(index, D2D1_PROPERTY_TYPE.D2D1_PROPERTY_TYPE_UNKNOWN, (nint)(&value), (uint)sizeof(T)).ThrowOnError();
}

public struct MappedRectangle
{
	public uint Pitch;
	public nint Bits;
}

public struct Ellipse(Vector2 point, float radiusX, float radiusY)
{
	public Vector2 Point = point;
	public float RadiusX = radiusX;
	public float RadiusY = radiusY;
}

public struct RoundedRectangle
{
	public RawRectF Rect;
	public float RadiusX;
	public float RadiusY;

	public RoundedRectangle(RawRectF rect, float radiusX, float radiusY)
	{
		Rect = rect;
		RadiusX = radiusX;
		RadiusY = radiusY;
	}
}

public struct GradientStop(float position, Color4 color)
{
	public float Position = position;
	public Color4 Color = color;
}

public struct LinearGradientBrushProperties
{
	public Vector2 StartPoint;
	public Vector2 EndPoint;

	public LinearGradientBrushProperties(Vector2 startPoint, Vector2 endPoint)
	{
		StartPoint = startPoint;
		EndPoint = endPoint;
	}
}

public struct RadialGradientBrushProperties(Vector2 center, Vector2 gradientOriginOffset, float radiusX, float radiusY)
{
	public Vector2 Center = center;
	public Vector2 GradientOriginOffset = gradientOriginOffset;
	public float RadiusX = radiusX;
	public float RadiusY = radiusY;
}

public struct BrushProperties
{
	public float Opacity;
	public Matrix3x2 Transform;
}

public struct BitmapProperties1
{
	public PixelFormat PixelFormat;
	public float DpiX;
	public float DpiY;
	public BitmapOptions BitmapOptions;

	public BitmapProperties1(PixelFormat pixelFormat, float dpiX = 96, float dpiY = 96, BitmapOptions bitmapOptions = BitmapOptions.None)
	{
		PixelFormat = pixelFormat;
		DpiX = dpiX;
		DpiY = dpiY;
		BitmapOptions = bitmapOptions;
	}
}

public struct BitmapBrushProperties1
{
	public ExtendMode ExtendModeX;
	public ExtendMode ExtendModeY;
	public InterpolationMode InterpolationMode;

	public BitmapBrushProperties1(ExtendMode extendModeX, ExtendMode extendModeY, InterpolationMode interpolationMode)
	{
		ExtendModeX = extendModeX;
		ExtendModeY = extendModeY;
		InterpolationMode = interpolationMode;
	}
}

public struct LayerParameters1
{
	public RawRectF ContentBounds;
	public ID2D1Geometry? GeometricMask;
	public AntialiasMode MaskAntialiasMode;
	public Matrix3x2 MaskTransform;
	public float Opacity;
	public ID2D1Brush? OpacityBrush;
	public LayerOptions1 LayerOptions;
}

public struct StrokeStyleProperties
{
	public CapStyle StartCap;
	public CapStyle EndCap;
	public CapStyle DashCap;
	public LineJoin LineJoin;
	public float MiterLimit;
	public DashStyle DashStyle;
	public float DashOffset;
}

public struct ArcSegment
{
	public Vector2 Point;
	public Size Size;
	public float RotationAngle;
	public SweepDirection SweepDirection;
	public ArcSize ArcSize;
}

public struct QuadraticBezierSegment
{
	public Vector2 Point1;
	public Vector2 Point2;
}

public enum AntialiasMode { PerPrimitive = 0, Aliased = 1 }
public enum TextAntialiasMode { Grayscale = 2 }
public enum PrimitiveBlend { SourceOver = 0, Add = 3 }
public enum InterpolationMode { NearestNeighbor = 0, Linear = 1, HighQualityCubic = 5 }
public enum BitmapInterpolationMode { Linear = 1 }
public enum CompositeMode { SourceOver = 0, DestinationOut = 5, SourceCopy = 10 }
[Flags] public enum BitmapOptions { None = 0, Target = 1, CannotDraw = 2, CpuRead = 4 }
public enum ExtendMode { Clamp = 0, Wrap = 1 }
public enum DrawTextOptions { None = 0, EnableColorFont = 4 }
public enum DeviceContextOptions { None = 0 }
public enum MapOptions { Read = 1 }
public enum LayerOptions1 { None = 0 }
public enum FigureBegin { Filled = 0, Hollow = 1 }
public enum FigureEnd { Open = 0, Closed = 1 }
public enum FillMode { Alternate = 0, Winding = 1 }
public enum CombineMode { Exclude = 3 }
public enum CapStyle { Flat = 0, Round = 2 }
public enum LineJoin { Round = 2 }
public enum DashStyle { Dash = 1, Custom = 5 }
public enum SweepDirection { Clockwise = 1 }
public enum ArcSize { Small = 0, Large = 1 }
public enum BlendMode { Overlay = 11 }
public enum BorderMode { Soft = 0, Hard = 1 }
public enum GaussianBlurOptimization { Quality = 2 }
public enum ShadowOptimization { Quality = 2 }
