using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Needle.App;

/// <summary>
/// STAND-IN for the cover enlarger. The real one runs a learned ×4 upscaling model over the cover
/// in pieces, on the GPU or the processor, or in a helper process. No package here serves that
/// model, so it is not rebuilt: this stand-in enlarges the cover four times with Windows' own
/// scaling (BitmapTransform, Fant) and hands back the JPEG, and <see cref="LastRun"/> says so; the
/// helper process has no stand-in (it answers null). <see cref="Encode"/> is the plain picture encoder.
/// </summary>
public sealed class CoverEnlarger : IDisposable
{
	/// <param name="model">Where the model file is; null for the one beside the program.</param>
	/// <param name="gpu">Whether the model runs on the graphics card rather than the processor.</param>
	public CoverEnlarger(string? model, bool gpu) { }

	/// <summary>The edge of the square pieces the cover is enlarged in, in pixels.</summary>
	public int Piece { get; init; } = 200;

	/// <summary>What the last enlargement did, for the log.</summary>
	public string LastRun { get; private set; } = "no model (stand-in)";

	/// <summary>The cover four times as large, as a JPEG; null when it can't be enlarged.</summary>
	public async Task<byte[]?> EnlargeAsync(byte[] cover)
	{
		try
		{
			using var stream = new MemoryStream(cover);
			var decoder = await BitmapDecoder.CreateAsync(stream.AsRandomAccessStream());
			var transform = new BitmapTransform { ScaledWidth = decoder.PixelWidth * 4, ScaledHeight = decoder.PixelHeight * 4, InterpolationMode = BitmapInterpolationMode.Fant };
			var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
				ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
			LastRun = "Windows' Fant scaling (stand-in)";
			return await Encode(pixels.DetachPixelData(), (int)transform.ScaledWidth, (int)transform.ScaledHeight, BitmapEncoder.JpegEncoderId);
		}
		catch (Exception e)
		{
			LastRun = "not enlarged: " + e.Message;
			return null;
		}
	}

	/// <summary>The same, run in a helper process; null when it can't be enlarged.</summary>
	public static Task<byte[]?> EnlargeInHelperAsync(byte[] cover, CancellationToken cancel) => Task.FromResult<byte[]?>(null);

	/// <summary>Lets the model go.</summary>
	public void Release() => LastRun = "released";

	public void Dispose() => Release();

	/// <summary>Premultiplied BGRA pixels encoded with the given encoder.</summary>
	public static async Task<byte[]> Encode(byte[] bgra, int width, int height, Guid encoder)
	{
		using var stream = new InMemoryRandomAccessStream();
		var writer = await BitmapEncoder.CreateAsync(encoder, stream);
		writer.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)width, (uint)height, 96, 96, bgra);
		await writer.FlushAsync();
		var bytes = new byte[stream.Size];
		stream.Seek(0);
		await stream.AsStreamForRead().ReadExactlyAsync(bytes);
		return bytes;
	}
}
