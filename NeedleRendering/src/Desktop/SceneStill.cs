/*
 * Renders a scene offscreen with Direct2D and returns its pixels for one still frame. Draw owns
 * the device context, the target bitmap and the CPU copy; it hands the caller's callback a cleared
 * context and reads the result back. Scene supplies that callback: for each piece it works out a
 * pose, records the piece's paint into an image, then places the image with a transform and
 * optional opacity layer.
 */
namespace Needle.Rendering.Desktop;

using System.Runtime.InteropServices;
using Needle.Rendering.Live;
using Vortice;
using Vortice.Direct2D1;
using Vortice.DCommon;
using Vortice.DXGI;
using Vortice.Mathematics;
using Size = Vortice.Mathematics.Size;

/// <summary>
/// Draws a picture into a still image (for one frame of a video).
/// </summary>
public static class SceneStill
{
	/// <summary>
	/// Returns tightly packed premultiplied BGRA bytes, pw*ph*4 long, top row first; width and
	/// height are in DIPs and scale sets the pixel size, so width 1920 at scale 1.5 gives 2880
	/// pixels.
	/// </summary>
	public static byte[] Draw(Graphics g, int width, int height, double scale, Action<ID2D1DeviceContext> draw)
	{
		var pw = (int)Math.Round(width * scale);
		var ph = (int)Math.Round(height * scale);
		using var ctx = g.D2D.CreateDeviceContext(DeviceContextOptions.None);
		var format = new PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied);
		// With DPI at 96*scale, the callback can keep drawing in width/height units while Direct2D
		// fills every device pixel.
		var dpi = (float)(96 * scale);
		using var target = ctx.CreateBitmap(new SizeI(pw, ph), 0, 0, new BitmapProperties1(format, dpi, dpi, BitmapOptions.Target | BitmapOptions.CannotDraw));
		using var copy = ctx.CreateBitmap(new SizeI(pw, ph), 0, 0,
			new BitmapProperties1(format, dpi, dpi, BitmapOptions.CpuRead | BitmapOptions.CannotDraw));
		ctx.Target = target;
		ctx.Dpi = new Size(dpi, dpi);
		ctx.BeginDraw();
		ctx.Clear(new Color4(0, 0, 0, 0));
		draw(ctx);
		var end = ctx.EndDraw();
		if (end.Failure) throw new InvalidOperationException($"Direct2D couldn't draw the picture: 0x{end.Code:X8}");
		// The target bitmap can't be mapped, so its pixels go through the CPU-readable copy first.
		copy.CopyFromBitmap(target);
		var mapped = copy.Map(MapOptions.Read);
		var pixels = new byte[pw * ph * 4];
		// Rows are copied one at a time because the mapped Pitch can exceed pw*4; the long product
		// keeps large offsets from overflowing int.
		for (var y = 0; y < ph; y++)
			Marshal.Copy(mapped.Bits + (nint)((long)y * (int)mapped.Pitch), pixels, y * pw * 4, pw * 4);
		copy.Unmap();
		return pixels;
	}

	/// <summary>One pose of the scene: every piece drawn in its place.</summary>
	public static byte[] Scene(Graphics g, Fonts fonts, SceneState state, double scale,
		Func<string, string> text, double top = 0, double bottom = 0)
	{
		return Draw(g, (int)state.Width, (int)state.Height, scale, ctx =>
		{
			var paint = new ScenePaint(g, fonts);
			foreach (var piece in ScenePieces.For(state, paint, text))
			{
				// The pose is computed by Pose, then adjusted by Below using the top and bottom
				// margins, then snapped for this scale.
				var pose = ScenePieces.Snapped(piece, ScenePieces.Below(piece, ScenePieces.Pose(piece, state), state, top, bottom), scale);
				if (pose.Opacity <= 0) continue;
				using var layer = Needle.Rendering.Desktop.Draw.Record(ctx, piece.Paint);
				// System.Numerics applies these left to right: the anchor moves to the origin, the
				// piece scales and rotates (degrees to radians) about it, then it lands at
				// Position.
				ctx.Transform = System.Numerics.Matrix3x2.CreateTranslation(-piece.Anchor)
					* System.Numerics.Matrix3x2.CreateScale((float)pose.Scale)
					* System.Numerics.Matrix3x2.CreateRotation((float)(pose.Rotation * Math.PI / 180))
					* System.Numerics.Matrix3x2.CreateTranslation(pose.Position);
				if (pose.Opacity < 1)
				{
					// Content bounds are the piece's own size in its local space, since the
					// transform is already set.
					var layerParams = new LayerParameters1
					{
						ContentBounds = new RawRectF(0, 0, (float)piece.Width, (float)piece.Height),
						MaskTransform = System.Numerics.Matrix3x2.Identity,
						Opacity = (float)pose.Opacity,
						MaskAntialiasMode = AntialiasMode.PerPrimitive,
					};
					ctx.PushLayer(layerParams, null);
					ctx.DrawImage(layer, InterpolationMode.HighQualityCubic);
					ctx.PopLayer();
				}
				else
				{
					ctx.DrawImage(layer, InterpolationMode.HighQualityCubic);
				}
				// Reset so the next piece's layer is recorded without this piece's placement.
				ctx.Transform = System.Numerics.Matrix3x2.Identity;
			}
		});
	}
}
