using System;
using System.Numerics;
using Windows.UI.Composition;
using Vortice.Direct2D1;
using Vortice.DXGI;
using Vortice.Mathematics;
using WinRT;
using static Needle.Platform.Native;

namespace Needle.Rendering.M9;

/// <summary>
/// A <see cref="SpriteVisual"/> whose image is drawn a frame at a time from pixels the caller
/// supplies, mirrored and cropped to a circle that fills the square the layout gives it.
/// Nothing is drawn on the surface until <see cref="Frame"/> is called.
/// </summary>
public sealed class MirrorPicture : IDisposable
{
	private static Guid contextId = typeof(ID2D1DeviceContext).GUID;

	private readonly Graphics g;
	private CompositionDrawingSurface? surface;
	private ICompositionDrawingSurfaceInterop? interop;
	private ID2D1Bitmap1? bitmap;
	private ID2D1BitmapBrush1? brush;
	private (int w, int h) frameSize;

	/// <summary>The visual to place in the tree.</summary>
	public SpriteVisual Visual { get; }

	/// <summary>The device pixels across the current surface.</summary>
	public int Pixels { get; private set; }

	/// <summary>True once a frame has been drawn since the surface was created or cleared.</summary>
	public bool HasPicture { get; private set; }

	public MirrorPicture(Graphics g)
	{
		this.g = g;
		Visual = g.Compositor.CreateSpriteVisual();
		// Hidden until the caller decides a picture is ready.
		Visual.Opacity = 0f;
	}

	/// <summary>
	/// Ensures the device-pixel surface matches <paramref name="dips"/> at the display
	/// <paramref name="scale"/>, recreating it when the pixel size changes.
	/// </summary>
	public void Resize(float dips, float scale)
	{
		Visual.Size = new(dips, dips);
		// At least one pixel, rounded up: 40 DIPs at scale 1.25 gives 50 pixels.
		int pixels = Math.Max(1, (int)MathF.Ceiling(dips * scale));
		if (pixels == Pixels && surface is not null) return;
		Pixels = pixels;
		// The old brush and surface are disposed only after the visual holds the new brush.
		var brush = Visual.Brush; var old = surface;
		surface = g.Device.CreateDrawingSurface(new(pixels, pixels),
			Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
			Windows.Graphics.DirectX.DirectXAlphaMode.Premultiplied);
		interop = surface.As<ICompositionDrawingSurfaceInterop>();
		var surfaceBrush = g.Compositor.CreateSurfaceBrush(surface);
		surfaceBrush.Stretch = CompositionStretch.Fill;
		Visual.Brush = surfaceBrush;
		brush?.Dispose();
		old?.Dispose();
		HasPicture = false;
	}

	/// <summary>
	/// Draws one BGRA frame (its alpha is ignored), mirrored, scaled to cover the surface and
	/// cropped to a circle.
	/// </summary>
	public void Frame(nint pixels, int width, int height, int stride)
	{
		// Frames before the first Resize, or with no area, are dropped.
		if (interop is null || width <= 0 || height <= 0) return;
		// The surface hands back a context and an offset into a possibly shared atlas; all drawing
		// is shifted by that offset.
		interop.BeginDraw(0, ref contextId, out var target, out var offset);
		try
		{
			using var context = new ID2D1DeviceContext(target);
			Start(context, offset);
			// Cache the bitmap and brush while the size holds; a frame is then one CopyFromMemory.
			if (bitmap is null || frameSize != (width, height))
			{
				brush?.Dispose();
				bitmap?.Dispose();
				bitmap = context.CreateBitmap(new(width, height), 0, 0,
					new(new(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Ignore)));
				brush = context.CreateBitmapBrush(bitmap, new BitmapBrushProperties1
				{
					ExtendModeX = ExtendMode.Clamp,
					ExtendModeY = ExtendMode.Clamp,
					InterpolationMode = InterpolationMode.Linear,
				}, null);
				frameSize = (width, height);
			}
			// Only pixels are copied while the size is unchanged; stride lets padded source rows
			// be read.
			bitmap.CopyFromMemory(pixels, (uint)stride);
			float scale = Pixels;
			// The larger ratio covers the square, cropping the longer side; a 640 by 480 frame at
			// 100 pixels gives s = 0.2083.
			float s = MathF.Max(scale / width, scale / height);
			// Negative X scale mirrors; the translation centres the flipped, scaled frame in the
			// square.
			brush.Transform = Matrix3x2.CreateScale(-s, s)
				* Matrix3x2.CreateTranslation(scale / 2f + width * s / 2f, scale / 2f - height * s / 2f);
			context.FillEllipse(new(new(scale / 2, scale / 2), scale / 2, scale / 2), brush);
			HasPicture = true;
		}
		finally { interop.EndDraw(); }
	}

	/// <summary>
	/// Drops the cached bitmap and, when a picture is showing, clears the surface to transparent.
	/// </summary>
	public void Clear()
	{
		brush?.Dispose(); bitmap?.Dispose();
		brush = null; bitmap = null; frameSize = default;
		if (!HasPicture || interop is null) return;
		HasPicture = false;
		interop.BeginDraw(0, ref contextId, out var target, out var offset);
		// Start clears the surface; nothing else is drawn, leaving it transparent.
		try { using var context = new ID2D1DeviceContext(target); Start(context, offset); }
		finally { interop.EndDraw(); }
	}

	private static void Start(ID2D1DeviceContext context, POINT offset)
	{
		// 96 DPI makes one unit one surface pixel, matching Pixels.
		context.Dpi = new(96, 96);
		context.PrimitiveBlend = PrimitiveBlend.SourceOver;
		context.Transform = Matrix3x2.CreateTranslation(offset.X, offset.Y);
		context.Clear(new(0, 0, 0, 0));
	}

	public void Dispose()
	{
		brush?.Dispose(); bitmap?.Dispose();
		brush = null; bitmap = null;
		// Each step is guarded separately so an already disposed object doesn't stop the rest of
		// teardown.
		try { Visual.Parent?.Children.Remove(Visual); } catch (ObjectDisposedException) { }
		try { Visual.Brush?.Dispose(); } catch (ObjectDisposedException) { }
		surface?.Dispose(); surface = null; interop = null;
		try { Visual.Dispose(); } catch (ObjectDisposedException) { }
	}
}
