using System.Collections.Concurrent;
using Microsoft.Win32;
using Needle.Media;
using Needle.Platform.Shell;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Needle.Platform;

/// <summary>Icons of apps and files as BGRA pixels, and the square tile an app without a cover gets.</summary>
public static class AppIcons
{
	/// <summary>A square icon: side in pixels, and premultiplied BGRA rows.</summary>
	public sealed record Icon(int Size, byte[] Pixels);

	static readonly ConcurrentDictionary<(string, int), Icon?> browsers = new();

	/// <summary>The icon of an exe, dll or other file, <paramref name="px"/> square; null when it has none.</summary>
	public static Icon? FromFile(string path, int px) =>
		ShellFiles.Icon(path, px) is var (w, h, pixels) && w == px && h == px ? new Icon(px, pixels) : null;

	/// <summary>The icon of the browser a track names (Players' names: Chrome, Edge, Firefox…), found through App Paths; kept per browser.</summary>
	public static Icon? ForBrowser(string name, int px) => browsers.GetOrAdd((name, px), key =>
	{
		var exe = key.Item1.ToLowerInvariant() switch
		{
			"edge" => "msedge.exe", "chrome" => "chrome.exe", "firefox" => "firefox.exe", "brave" => "brave.exe",
			"opera" => "opera.exe", "vivaldi" => "vivaldi.exe", "arc" => "Arc.exe", "yandex" => "browser.exe",
			_ => null,
		};
		return exe is not null && AppPath(exe) is { } path ? FromFile(path, key.Item2) : null;
	});

	/// <summary>The app's icon on a coloured square tile (AppIconTile), as PNG; null when Windows has no icon for <paramref name="aumid"/>.</summary>
	public static async Task<byte[]?> TileAsync(string aumid, string app)
	{
		var icon = ShellFiles.Icon(@"shell:AppsFolder\" + aumid, 256) ?? (AppPath(app + ".exe") is { } exe ? ShellFiles.Icon(exe, 256) : null);
		if (icon is not var (w, h, pixels)) return null;
		var tile = AppIconTile.Make(w, h, pixels);
		using var stream = new InMemoryRandomAccessStream();
		var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
		encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, AppIconTile.Side, AppIconTile.Side, 96, 96, tile);
		await encoder.FlushAsync();
		var png = new byte[stream.Size];
		using var reader = new DataReader(stream.GetInputStreamAt(0));
		await reader.LoadAsync((uint)stream.Size);
		reader.ReadBytes(png);
		return png;
	}

	static string? AppPath(string exe)
	{
		foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
		{
			using var key = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
			if (key?.GetValue(null) is string path && File.Exists(path.Trim('"'))) return path.Trim('"');
		}
		return null;
	}
}
