using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Needle.App;
using Needle.Lyrics;

namespace Needle.Tests.App;

/// <summary>Needle.exe --lyrics "title" "artist" seconds, through its Main, against a lyrics site on this machine.</summary>
public class LyricsCheckTests : IDisposable
{
	private readonly HttpListener server = new();
	private readonly List<string> asked = [];

	public LyricsCheckTests()
	{
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		var port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		server.Prefixes.Add($"http://127.0.0.1:{port}/");
		server.Start();
		_ = Task.Run(Serve);
		// The check's own client, pointed at this server for every host it names.
		var client = (HttpClient)typeof(LyricsHost).GetField("http", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
		typeof(HttpMessageInvoker).GetField("_handler", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(client, new ToLoopback(port));
	}

	private async Task Serve()
	{
		while (server.IsListening)
		{
			HttpListenerContext c;
			try { c = await server.GetContextAsync(); } catch { return; }
			lock (asked) asked.Add(c.Request.Url!.PathAndQuery);
			var found = c.Request.Url!.AbsolutePath == "/api/get";
			c.Response.StatusCode = found ? 200 : 404;
			var body = Encoding.UTF8.GetBytes(found
				? """{ "id": 1, "trackName": "Song", "artistName": "Artist", "duration": 200, "instrumental": false, "plainLyrics": "one\ntwo", "syncedLyrics": "[00:01.00]one\n[00:02.00]two" }"""
				: "{}");
			await c.Response.OutputStream.WriteAsync(body);
			c.Response.Close();
		}
	}

	public void Dispose() => server.Close();

	private sealed class ToLoopback(int port) : DelegatingHandler(new HttpClientHandler())
	{
		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
		{
			request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
			return base.SendAsync(request, cancel);
		}
	}

	[Fact]
	public void TheFlagLooksTheSongUpAndTellsWhatCame()
	{
		var title = "Song " + Guid.NewGuid().ToString("N")[..8];
		var kept = Path.Combine(LyricsCache.DefaultFolder, LyricsCache.FileName(title, "Artist"));
		var output = new StringWriter();
		var was = Console.Out;
		Console.SetOut(output);
		int? code;
		try { code = (int?)typeof(LyricsHost).Assembly.EntryPoint!.Invoke(null, [new[] { "--lyrics", title, "Artist", "200" }]); }
		finally
		{
			Console.SetOut(was);
			if (File.Exists(kept)) File.Delete(kept);
		}
		Assert.Equal(0, code);
		Assert.Contains("| Synced | 2 lines |", output.ToString());
		Assert.Contains(asked, a => a.StartsWith("/api/get?"));
	}
}
