using System.Runtime.InteropServices.WindowsRuntime;
using Needle.Media;
using Needle.Weather;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Needle.Platform;

/// <summary>The cover finder with its I/O on this machine: pages and pictures over HTTP, pictures read with Windows' decoders.</summary>
public static class ArtworkLookup
{
	const int PrintSide = 16;
	static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };

	/// <summary>A finder keeping what it finds in <paramref name="cache"/>, or nowhere when null.</summary>
	public static CoverFinder Finder(CoverCache? cache) => new(cache, new CoverFinder.Io(Text, Bytes, Read));

	static async Task<string?> Text(string url, CancellationToken cancel)
	{
		using var answer = await Get(url, cancel);
		return answer.IsSuccessStatusCode ? await answer.Content.ReadAsStringAsync(cancel) : null;
	}

	static async Task<byte[]?> Bytes(string url, CancellationToken cancel)
	{
		using var answer = await Get(url, cancel);
		return answer.IsSuccessStatusCode ? await answer.Content.ReadAsByteArrayAsync(cancel) : null;
	}

	static Task<HttpResponseMessage> Get(string url, CancellationToken cancel)
	{
		var ask = new HttpRequestMessage(HttpMethod.Get, url);
		ask.Headers.TryAddWithoutValidation("User-Agent", NeedleIdentity.UserAgent);
		return http.SendAsync(ask, cancel);
	}

	/// <summary>The picture's size and its print: its lightness on a 16×16 grid, 0–1; null when it isn't a picture.</summary>
	static async Task<CoverFinder.Picture?> Read(byte[] bytes)
	{
		try
		{
			using var stream = new InMemoryRandomAccessStream();
			await stream.WriteAsync(bytes.AsBuffer());
			stream.Seek(0);
			var decoder = await BitmapDecoder.CreateAsync(stream);
			var small = new BitmapTransform { ScaledWidth = PrintSide, ScaledHeight = PrintSide, InterpolationMode = BitmapInterpolationMode.Fant };
			var data = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, small,
				ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
			var px = data.DetachPixelData();
			var print = new float[PrintSide * PrintSide];
			for (int i = 0; i < print.Length; i++)
				print[i] = (0.0722f * px[i * 4] + 0.7152f * px[i * 4 + 1] + 0.2126f * px[i * 4 + 2]) / 255f;
			return new CoverFinder.Picture((int)decoder.PixelWidth, (int)decoder.PixelHeight, print);
		}
		catch (Exception) { return null; }
	}
}
