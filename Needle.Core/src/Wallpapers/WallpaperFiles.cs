using System.Net;
using System.Text.Json;
using Needle.Storage;

namespace Needle.Wallpapers;

/// Fetches the catalogue and the pictures - pictures are kept on disk and given back from
/// there the second time.
public sealed class WallpaperFiles : IWallpaperFiles
{
	#region Construction
	public static readonly Uri DefaultServer = new ("https://downloads.example/wallpapers/");

	public WallpaperFiles (HttpClient http, Uri? server = null, string? root = null)
	{
		this.http = http;
		this.server = server ?? DefaultServer;
		this.root = root ?? NeedleData.Root;
	}

	readonly HttpClient http;
	readonly Uri server;
	readonly string root;
	#endregion

	#region Paths
	public string Library => Path.Combine (root, "Wallpapers");

	string Cache => Path.Combine (root, "Cache", "Wallpapers");
	#endregion

	#region Catalogue
	/// The Windows catalogue is tried first, then the shared one.
	public const string WindowsCatalog = "catalog.win.json";
	public const string SharedCatalog  = "catalog.json";

	public async Task<WallpaperCatalog> CatalogAsync (CancellationToken cancel = default)
		=> await CatalogAsync (WindowsCatalog, optional: true, cancel)
		?? await CatalogAsync (SharedCatalog, optional: false, cancel);

	/// An optional catalogue that isn't there is null, so the next one is asked for;
	/// any other catalogue that can't be had is an error.
	async Task<WallpaperCatalog?> CatalogAsync (string name, bool optional, CancellationToken cancel)
	{
		// One place wrongly cached is every user stuck on it, and Cache-Control can't be
		// trusted from the other end.
		using var request = new HttpRequestMessage (HttpMethod.Get, new Uri (server, name));
		// Sent as no-cache, so any cache on the way revalidates and every user gets the current
		// catalogue.
		request.Headers.CacheControl = new () { NoCache = true };
		using var response = await http.SendAsync (request, cancel);
		// Any status but 200 on the Windows catalogue, 404 or 500 alike, falls through to the
		// shared one.
		if (optional && response.StatusCode != HttpStatusCode.OK) return null;
		if (response.StatusCode != HttpStatusCode.OK)
		  throw new HttpRequestException ($"{name}: {(int)response.StatusCode}");
		var text = await response.Content.ReadAsStringAsync (cancel);
		// A body of JSON null deserializes to null and is treated as an error.
		return JsonSerializer.Deserialize<WallpaperCatalog> (text, WallpaperJson.Default.WallpaperCatalog)
		  ?? throw new JsonException ("empty catalog");
	}
	#endregion

	#region Files
	/// <summary>The largest download accepted.</summary>
	public const long MaxBytes = 50L * 1024 * 1024;

	public async Task<string> FileAsync (string kind, string id, CancellationToken cancel = default)
	{
		// A catalogue can't justify a path that climbs out of the cache.
		if (!IsPlainId (id)) throw new ArgumentException ("bad wallpaper id");
		// Full pictures go to the library, which Ours uses to recognise Needle's wallpapers; the
		// other kinds go to the cache, e.g. kind "thumb", id "sea" is
		// Cache\Wallpapers\thumb-sea.jpg.
		var file = kind == "full" ? Path.Combine (Library, id + ".jpg") : Path.Combine (Cache, kind + "-" + id + ".jpg");
		// A file already on disk is returned without asking the server, so a cached picture is
		// never refreshed.
		if (File.Exists (file)) return file;
		var bytes = await DownloadAsync (new (server, kind + "/" + Uri.EscapeDataString (id) + ".jpg"), cancel);
		Directory.CreateDirectory (Path.GetDirectoryName (file)!);
		var temp = file + ".tmp";
		// Written beside the target and moved in, so an interrupted write never leaves a part file
		// under the real name.
		await File.WriteAllBytesAsync (temp, bytes, cancel);
		File.Move (temp, file, overwrite: true);
		return file;
	}

	/// Downloads at most <see cref="MaxBytes"/>, and only a JPEG.
	async Task<byte[]> DownloadAsync (Uri uri, CancellationToken cancel)
	{
		using var response = await http.GetAsync (uri, HttpCompletionOption.ResponseHeadersRead, cancel);
		response.EnsureSuccessStatusCode ();
		// The declared length rejects early, but it may be absent or untrue, so the loop below
		// counts as well.
		if (response.Content.Headers.ContentLength is { } declared && declared > MaxBytes)
		  throw new InvalidDataException ($"wallpaper over {MaxBytes >> 20} MB");
		await using var stream = await response.Content.ReadAsStreamAsync (cancel);
		using var capped = new MemoryStream ();
		var buffer = new byte [81920];
		for (int read; (read = await stream.ReadAsync (buffer, cancel)) > 0;) {
		  // Checked before writing, so the buffer never grows past MaxBytes (50 MB).
		  if (capped.Length + read > MaxBytes) throw new InvalidDataException ($"wallpaper over {MaxBytes >> 20} MB");
		  capped.Write (buffer, 0, read);
		}
		var bytes = capped.ToArray ();
		// Checked before the bytes go anywhere, so a page sent back is never kept.
		if (!IsJpeg (bytes)) throw new InvalidDataException ("wallpaper isn't a JPEG");
		return bytes;
	}
	#endregion

	#region Checks
	/// One file name, not a path - the catalogue is data from a server and never gets
	/// to say where on the disk a download lands.
	public static bool IsPlainId (string id)
		=> id.Length > 0
		  && !id.Contains ("..", StringComparison.Ordinal)
		  && id.IndexOfAny (Path.GetInvalidFileNameChars ().Concat (['/', '\\']).ToArray ()) < 0;

	/// Starts with the JPEG start-of-image marker - a page a server answered with
	/// instead doesn't.
	public static bool IsJpeg (ReadOnlySpan<byte> bytes)
		=> bytes.Length >= 3 && bytes [0] == 0xFF && bytes [1] == 0xD8 && bytes [2] == 0xFF;
	#endregion
}
