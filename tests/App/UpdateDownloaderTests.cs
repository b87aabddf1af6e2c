using System.Net;
using System.Net.Sockets;
using System.Text;
using Needle.App;
using Needle.Updates;

namespace Needle.Tests.App;

/// <summary>An update file whose first download breaks off: the clean between tries keeps the part, and the next try asks only for the rest.</summary>
public class UpdateDownloaderTests : IDisposable
{
	private readonly TcpListener server = new(IPAddress.Loopback, 0);
	private readonly string folder = Directory.CreateTempSubdirectory("needle-update-").FullName;
	private readonly List<string> ranges = [];
	private static readonly byte[] Whole = Encoding.ASCII.GetBytes("0123456789");

	public UpdateDownloaderTests()
	{
		server.Start();
		_ = Task.Run(Serve);
	}

	/// <summary>The first answer promises ten bytes and closes after four; later ones send what the range asks.</summary>
	private async Task Serve()
	{
		for (var n = 1; ; n++)
		{
			using var client = await server.AcceptTcpClientAsync();
			using var stream = client.GetStream();
			var reader = new StreamReader(stream, Encoding.ASCII);
			string? range = null;
			for (string? line; (line = await reader.ReadLineAsync()) is { Length: > 0 };)
				if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) range = line[6..].Trim();
			lock (ranges) ranges.Add(range ?? "");
			var from = range is null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'));
			var head = range is null
				? "HTTP/1.1 200 OK\r\nContent-Length: 10\r\n\r\n"
				: $"HTTP/1.1 206 Partial Content\r\nContent-Range: bytes {from}-9/10\r\nContent-Length: {10 - from}\r\n\r\n";
			await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
			await stream.WriteAsync(n == 1 ? Whole.AsMemory(0, 4) : Whole.AsMemory(from));
		}
	}

	public void Dispose()
	{
		server.Stop();
		Directory.Delete(folder, true);
	}

	[Fact]
	public async Task ABrokenDownloadGoesOnFromWhereItStopped()
	{
		// Velopack hands the downloader "<package>.partial"; the first try is cancelled once its four bytes are down.
		var target = Path.Combine(folder, "Needle-full.nupkg.partial");
		var url = $"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/Needle-full.nupkg";
		using var cancel = new CancellationTokenSource();
		await Assert.ThrowsAnyAsync<Exception>(() => new UpdateDownloader().DownloadFile(url, target, _ => cancel.Cancel(), null, 30, cancel.Token));
		foreach (var name in UpdatePackages.ToDelete(Directory.GetFiles(folder).Select(Path.GetFileName).OfType<string>().ToList(), "Needle-full.nupkg", false))
			File.Delete(Path.Combine(folder, name));
		await new UpdateDownloader().DownloadFile(url, target, _ => { }, null, 30);
		Assert.Equal(Whole, File.ReadAllBytes(target));
		Assert.Equal(["", "bytes=4-"], ranges);
	}
}
