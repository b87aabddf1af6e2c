/*
 * Turns a raw icon reference into a 48-pixel image source. The reference may be quoted, prefixed
 * with @, contain environment variables or end in an icon index. Each distinct reference, compared
 * case-insensitively, is read on the thread pool into either encoded image bytes or raw BGRA
 * pixels from AppIcons.FromFile. Get then builds a BitmapImage from the encoded bytes or a
 * WriteableBitmap from the pixels.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Needle.Platform;
using Windows.Storage.Streams;
namespace Needle.Ui;
internal static class AppIconCache {
	const int Px = 48;
	/// <summary>
	/// Holds the task, not the result, so repeated requests await one read; a failed or empty read
	/// stays cached and keeps yielding null.
	/// </summary>
	static readonly Dictionary<string, Task<Loaded?>> cache = new(StringComparer.OrdinalIgnoreCase);

	public static async Task<ImageSource?> Get(string raw) {
		if (!cache.TryGetValue(raw, out var pending)) cache[raw] = pending = Task.Run(() => Read(raw));
		byte[]? pixels, encoded;
		try {
			var loaded = await pending; pixels = loaded?.Bgra; encoded = loaded?.Encoded;
		} catch { return null; }
		if (pixels is not null) {
			var bitmap = new WriteableBitmap(Px, Px);
			// The buffer holds 48×48×4 = 9216 bytes; the pixels are copied straight in, then
			// Invalidate makes them show.
			using (var s = bitmap.PixelBuffer.AsStream()) s.Write(pixels, 0, pixels.Length);
			bitmap.Invalidate();
			return bitmap;
		}
		if (encoded is null) return null;
		var image = new BitmapImage { DecodePixelWidth = Px, DecodePixelType = DecodePixelType.Physical };
		using var stream = new InMemoryRandomAccessStream();
		await stream.WriteAsync(encoded.AsBuffer());
		// Rewind after writing, since SetSourceAsync reads from the current position.
		stream.Seek(0);
		await image.SetSourceAsync(stream);
		return image;
	}

	static Loaded? Read(string raw) {
		var path = Resolve(raw);
		if (path is null) return null;
		var ext = Path.GetExtension(path).ToLowerInvariant();
		// These formats are decoded by BitmapImage; any other file goes to AppIcons for pixels.
		if (ext is ".png" or ".jpg" or ".jpeg" or ".bmp") return new(null, File.ReadAllBytes(path));
		var icon = AppIcons.FromFile(path, Px);
		return icon is null ? null : new(icon.Pixels, null);
	}

	static string? Resolve(string raw) {
		// Example: @"%SystemRoot%\a.dll",2 loses the @ and the leading quote, and its variable is
		// expanded.
		var path = Environment.ExpandEnvironmentVariables(raw.Trim().TrimStart('@').Trim('"'));
		var comma = path.LastIndexOf(',');
		// The trailing index, like ",2" or ",-3", is dropped and the quote left before it is
		// stripped; only the path is used.
		if (comma > 0 && int.TryParse(path[(comma + 1)..], out _)) path = path[..comma].Trim().Trim('"');
		return File.Exists(path) ? path : null;
	}

	sealed record Loaded(byte[]? Bgra, byte[]? Encoded);
}
