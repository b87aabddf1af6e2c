// Stand-in for Vortice.Direct2D1 (not served here): only the types, members and values the program calls.
// It draws nothing: methods return empty objects of the types callers chain on, and nothing throws.
using System.Numerics;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.DXGI;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

public static class D2D1
{
	public static T D2D1CreateFactory<T>() where T : ID2D1Factory => StandIn.Make<T>();
}

public class ID2D1Resource(nint nativePointer) : StandIn(nativePointer)
{
	public ID2D1Factory Factory => Make<ID2D1Factory>();
}

public class ID2D1Factory(nint nativePointer) : StandIn(nativePointer)
{
	public ID2D1PathGeometry CreatePathGeometry() => Make<ID2D1PathGeometry>();
	public ID2D1EllipseGeometry CreateEllipseGeometry(Ellipse ellipse) => Make<ID2D1EllipseGeometry>();
	public ID2D1RectangleGeometry CreateRectangleGeometry(RawRectF rectangle) => Make<ID2D1RectangleGeometry>();
	public ID2D1RoundedRectangleGeometry CreateRoundedRectangleGeometry(RoundedRectangle roundedRectangle) => Make<ID2D1RoundedRectangleGeometry>();
	public ID2D1Geometry CreateGeometryGroup(FillMode fillMode, ID2D1Geometry[] geometries) => Make<ID2D1Geometry>();
	public ID2D1StrokeStyle CreateStrokeStyle(StrokeStyleProperties properties, float[]? dashes = null) => Make<ID2D1StrokeStyle>();
}

public class ID2D1Factory1(nint nativePointer) : ID2D1Factory(nativePointer)
{
	public ID2D1Device CreateDevice(IDXGIDevice dxgiDevice) => Make<ID2D1Device>();
}

public class ID2D1Factory5(nint nativePointer) : ID2D1Factory1(nativePointer);

public class ID2D1Device(nint nativePointer) : ID2D1Resource(nativePointer)
{
	public ID2D1DeviceContext CreateDeviceContext(DeviceContextOptions options = DeviceContextOptions.None) => Make<ID2D1DeviceContext>();
}

public class ID2D1Device5(nint nativePointer) : ID2D1Device(nativePointer);

public class ID2D1Image(nint nativePointer) : ID2D1Resource(nativePointer);

public class ID2D1Bitmap(nint nativePointer) : ID2D1Image(nativePointer)
{
	public void CopyFromBitmap(ID2D1Bitmap bitmap) { }
	public void CopyFromMemory(nint sourceData, uint pitch) { }
}

public class ID2D1Bitmap1(nint nativePointer) : ID2D1Bitmap(nativePointer)
{
	public MappedRectangle Map(MapOptions options) => default;
	public void Unmap() { }
}

public class ID2D1CommandList(nint nativePointer) : ID2D1Image(nativePointer)
{
	public void Close() { }
}

public class ID2D1Layer(nint nativePointer) : ID2D1Resource(nativePointer);

public class ID2D1Brush(nint nativePointer) : ID2D1Resource(nativePointer)
{
	public float Opacity { get; set; } = 1;
	public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;
}

public class ID2D1SolidColorBrush(nint nativePointer) : ID2D1Brush(nativePointer)
{
	public Color4 Color { get; set; }
}

public class ID2D1BitmapBrush1(nint nativePointer) : ID2D1Brush(nativePointer);

public class ID2D1LinearGradientBrush(nint nativePointer) : ID2D1Brush(nativePointer);

public class ID2D1RadialGradientBrush(nint nativePointer) : ID2D1Brush(nativePointer);

public class ID2D1GradientStopCollection(nint nativePointer) : ID2D1Resource(nativePointer);

public class ID2D1StrokeStyle(nint nativePointer) : ID2D1Resource(nativePointer);

public class ID2D1Geometry(nint nativePointer) : ID2D1Resource(nativePointer)
{
	public RawRectF GetBounds() => default;
	public void CombineWithGeometry(ID2D1Geometry inputGeometry, CombineMode combineMode, Matrix3x2? inputGeometryTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink) { }
}

public class ID2D1PathGeometry(nint nativePointer) : ID2D1Geometry(nativePointer)
{
	public ID2D1GeometrySink Open() => Make<ID2D1GeometrySink>();
}

public class ID2D1RectangleGeometry(nint nativePointer) : ID2D1Geometry(nativePointer);

public class ID2D1RoundedRectangleGeometry(nint nativePointer) : ID2D1Geometry(nativePointer);

public class ID2D1EllipseGeometry(nint nativePointer) : ID2D1Geometry(nativePointer);

public class ID2D1SimplifiedGeometrySink(nint nativePointer) : StandIn(nativePointer)
{
	public void SetFillMode(FillMode fillMode) { }
	public void BeginFigure(Vector2 startPoint, FigureBegin figureBegin) { }
	public void AddLines(Vector2[] points) { }
	public void EndFigure(FigureEnd figureEnd) { }
	public void Close() { }
}

public class ID2D1GeometrySink(nint nativePointer) : ID2D1SimplifiedGeometrySink(nativePointer)
{
	public void AddLine(Vector2 point) { }
	public void AddArc(ArcSegment arc) { }
	public void AddQuadraticBezier(QuadraticBezierSegment bezier) { }
}

public class ID2D1RenderTarget(nint nativePointer) : ID2D1Resource(nativePointer)
{
	public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;
	public Size Dpi { get; set; } = new(96, 96);
	public AntialiasMode AntialiasMode { get; set; }
	public TextAntialiasMode TextAntialiasMode { get; set; }

	public void BeginDraw() { }
	public Result EndDraw() => Result.Ok;
	public void Clear(Color4? clearColor) { }

	public ID2D1SolidColorBrush CreateSolidColorBrush(Color4 color) => Make<ID2D1SolidColorBrush>();
	public ID2D1GradientStopCollection CreateGradientStopCollection(GradientStop[] stops) => Make<ID2D1GradientStopCollection>();
	public ID2D1LinearGradientBrush CreateLinearGradientBrush(LinearGradientBrushProperties properties, ID2D1GradientStopCollection stops) => Make<ID2D1LinearGradientBrush>();
	public ID2D1LinearGradientBrush CreateLinearGradientBrush(LinearGradientBrushProperties properties, BrushProperties? brushProperties, ID2D1GradientStopCollection stops) => Make<ID2D1LinearGradientBrush>();
	public ID2D1RadialGradientBrush CreateRadialGradientBrush(RadialGradientBrushProperties properties, ID2D1GradientStopCollection stops) => Make<ID2D1RadialGradientBrush>();

	public void FillRectangle(RawRectF rect, ID2D1Brush brush) { }
	public void DrawRectangle(RawRectF rect, ID2D1Brush brush, float strokeWidth = 1) { }
	public void FillRoundedRectangle(RoundedRectangle roundedRect, ID2D1Brush brush) { }
	public void DrawRoundedRectangle(RoundedRectangle roundedRect, ID2D1Brush brush, float strokeWidth = 1, ID2D1StrokeStyle? strokeStyle = null) { }
	public void FillEllipse(Ellipse ellipse, ID2D1Brush brush) { }
	public void DrawEllipse(Ellipse ellipse, ID2D1Brush brush, float strokeWidth = 1) { }
	public void FillGeometry(ID2D1Geometry geometry, ID2D1Brush brush) { }
	public void DrawGeometry(ID2D1Geometry geometry, ID2D1Brush brush, float strokeWidth = 1, ID2D1StrokeStyle? strokeStyle = null) { }
	public void DrawLine(Vector2 point0, Vector2 point1, ID2D1Brush brush, float strokeWidth = 1) { }
	public void DrawBitmap(ID2D1Bitmap bitmap, float opacity, BitmapInterpolationMode interpolationMode) { }
	public void DrawTextLayout(Vector2 origin, IDWriteTextLayout textLayout, ID2D1Brush defaultFillBrush, DrawTextOptions options = DrawTextOptions.None) { }

	public void PushAxisAlignedClip(RawRectF clipRect, AntialiasMode antialiasMode) { }
	public void PopAxisAlignedClip() { }
	public void PopLayer() { }
}

public class ID2D1DeviceContext(nint nativePointer) : ID2D1RenderTarget(nativePointer)
{
	public ID2D1Image? Target { get; set; }
	public PrimitiveBlend PrimitiveBlend { get; set; }
	public ID2D1Device Device => Make<ID2D1Device>();

	public ID2D1Bitmap1 CreateBitmap(SizeI size, nint sourceData, uint pitch, BitmapProperties1 bitmapProperties) => Make<ID2D1Bitmap1>();
	public ID2D1BitmapBrush1 CreateBitmapBrush(ID2D1Bitmap bitmap, BitmapBrushProperties1 bitmapBrushProperties, BrushProperties? brushProperties = null) => Make<ID2D1BitmapBrush1>();
	public ID2D1CommandList CreateCommandList() => Make<ID2D1CommandList>();

	public void DrawBitmap(ID2D1Bitmap bitmap, RawRectF destinationRectangle, float opacity, InterpolationMode interpolationMode, RawRectF? sourceRectangle = null, Matrix4x4? perspectiveTransform = null) { }
	public void DrawImage(ID2D1Image image, InterpolationMode interpolationMode = InterpolationMode.Linear, CompositeMode compositeMode = CompositeMode.SourceOver) { }
	public void DrawImage(ID2D1Image image, Vector2 targetOffset, InterpolationMode interpolationMode = InterpolationMode.Linear, CompositeMode compositeMode = CompositeMode.SourceOver) { }
	public void PushLayer(LayerParameters1 layerParameters, ID2D1Layer? layer) { }
}

public class ID2D1Effect(nint nativePointer) : StandIn(nativePointer)
{
	public ID2D1Image Output => Make<ID2D1Image>();
	public void SetInput(int index, ID2D1Image? input, bool invalidate = true) { }
	public void SetInputEffect(int index, ID2D1Effect? effect, bool invalidate = true) { }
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

public struct BrushProperties(float opacity, Matrix3x2 transform)
{
	public float Opacity = opacity;
	public Matrix3x2 Transform = transform;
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
public enum CombineMode { Exclude = 2 }
public enum CapStyle { Flat = 0, Round = 2 }
public enum LineJoin { Round = 2 }
public enum DashStyle { Dash = 1, Custom = 5 }
public enum SweepDirection { Clockwise = 1 }
public enum ArcSize { Small = 0, Large = 1 }
public enum BlendMode { Overlay = 11 }
public enum BorderMode { Soft = 0, Hard = 1 }
public enum GaussianBlurOptimization { Quality = 2 }
public enum ShadowOptimization { Quality = 2 }
