using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.WIC;
using Buffer = System.Buffer;

namespace Needle.Rendering.Live;

/// <summary>A picture, decoded by WIC and uploaded once.</summary>
public sealed class LiveTexture : IDisposable
{
	private LiveTexture(ID3D11Texture2D texture, ID3D11ShaderResourceView view, int width, int height)
	{
		Texture = texture;
		View = view;
		Width = width;
		Height = height;
	}

	public ID3D11Texture2D Texture { get; }

	public ID3D11ShaderResourceView View { get; }

	public int Width { get; }

	public int Height { get; }

	public static LiveTexture FromFile(LiveGpu gpu, string path) => FromBytes(gpu, File.ReadAllBytes(path));

	/// <summary>
	/// Decodes the first frame to RGBA and uploads it with a full mip chain.
	/// </summary>
	public static LiveTexture FromBytes(LiveGpu gpu, byte[] bytes)
	{
		// A new WIC factory is created for each decode and disposed on return.
		using var factory = new IWICImagingFactory();
		using var stream = new MemoryStream(bytes, writable: false);
		using var decoder = factory.CreateDecoderFromStream(stream, DecodeOptions.CacheOnDemand);
		using var frame = decoder.GetFrame(0);
		// RGBA, whatever the file had been saved as.
		using var converted = factory.CreateFormatConverter();
		// Palette and dither arguments matter only for indexed formats. Any source format comes
		// out as 4 bytes per pixel.
		converted.Initialize(frame, PixelFormat.Format32bppRGBA, BitmapDitherType.None, null, 0, BitmapPaletteType.Custom);
		var size = converted.Size;
		var pixels = new byte[size.Width * size.Height * 4];
		// A row stride of width × 4 means the rows are tightly packed, with no padding.
		converted.CopyPixels((uint)(size.Width * 4), pixels);

		// A full mip chain, generated from the top level, so the picture doesn't shimmer when drawn small.
		var image = gpu.Device.CreateTexture2D(new Texture2DDescription(Format.R8G8B8A8_UNorm, (uint)size.Width, (uint)size.Height,
			1, 0, BindFlags.ShaderResource | BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None, 1,
			0, ResourceOptionFlags.GenerateMips));
		// Fills only level 0. The levels below it are built from level 0 by GenerateMips.
		gpu.Context.UpdateSubresource<byte>(pixels, image, 0, (uint)size.Width * 4);
		var view = gpu.Device.CreateShaderResourceView(image);
		gpu.Context.GenerateMips(view);
		return new LiveTexture(image, view, size.Width, size.Height);
	}

	public void Dispose()
	{
		View.Dispose();
		Texture.Dispose();
	}
}
