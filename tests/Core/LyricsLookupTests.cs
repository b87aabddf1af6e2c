using System.Net;
using System.Net.Sockets;
using System.Text;
using Needle.Lyrics;

namespace Needle.Tests.Core;

/// <summary>The lyrics lookup against a server on this machine that answers as LRCLIB does.</summary>
public class LyricsLookupTests : IDisposable
{
	private readonly HttpListener server = new();
	private readonly int port;
	private readonly List<string> asked = [];
	private Func<HttpListenerContext, int, (int Status, string Body, string? RetryAfter)> answer = (_, _) => (404, "{}", null);

	public LyricsLookupTests()
	{
		// The probe finds a free port and then releases it, so HttpListener can bind to that port.
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		server.Prefixes.Add($"http://127.0.0.1:{port}/");
		server.Start();
		_ = Task.Run(Serve);
	}

	private async Task Serve()
	{
		while (server.IsListening)
		{
			HttpListenerContext c;
			// GetContextAsync throws once the listener is closed in Dispose, which ends the loop.
			try { c = await server.GetContextAsync(); } catch { return; }
			int n;
			// Requests are numbered from 1 under the lock, so an answer can tell the first request
			// from later ones.
			lock (asked) { asked.Add(c.Request.Url!.PathAndQuery); n = asked.Count; }
			var (status, body, retry) = answer(c, n);
			c.Response.StatusCode = status;
			c.Response.ContentType = "application/json";
			if (retry is not null) c.Response.Headers["Retry-After"] = retry;
			var bytes = Encoding.UTF8.GetBytes(body);
			await c.Response.OutputStream.WriteAsync(bytes);
			c.Response.Close();
		}
	}

	public void Dispose() => server.Close();

	/// <summary>Sends every request, LRCLIB's address included, to the test's server.</summary>
	private sealed class ToLoopback(int port) : DelegatingHandler(new HttpClientHandler())
	{
		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
		{
			// Only the scheme, host and port change; the path and query reach the test server as
			// sent.
			request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
			return base.SendAsync(request, cancel);
		}
	}

	/// <summary>
	/// An empty mirror, a random source that is always 0 and a sleep that does not wait keep
	/// retries immediate and repeatable.
	/// </summary>
	private LyricsLookup Lookup() => new(new HttpClient(new ToLoopback(port)), "Needle-test", mirror: "",
		random: () => 0, sleep: (_, _) => Task.CompletedTask, log: _ => { });

	private const string Synced = """{ "id": 1, "trackName": "Song", "artistName": "Artist", "duration": 200, "instrumental": false, "plainLyrics": "one\ntwo", "syncedLyrics": "[00:01.00]one\n[00:02.00]two" }""";

	[Fact]
	public async Task FindsTimedLyrics()
	{
		// Only /api/get answers; every other path gives 404.
		answer = (c, _) => c.Request.Url!.AbsolutePath == "/api/get" ? (200, Synced, null) : (404, "{}", null);
		var found = await Lookup().FindAsync("Song", "Artist", 200);
		Assert.Equal(LyricsStatus.Synced, found.Status);
		Assert.Equal(["one", "two"], found.Lines.Select(l => l.Text));
		Assert.Contains(asked, a => a.StartsWith("/api/get?") && a.Contains("track_name=Song"));
	}

	[Fact]
	public async Task NothingFoundAnywhereIsNotFound()
	{
		// Search succeeds but finds nothing, and every other path gives 404.
		answer = (c, _) => c.Request.Url!.AbsolutePath == "/api/search" ? (200, "[]", null) : (404, """{"code":404}""", null);
		var found = await Lookup().FindAsync("Song", "Artist", 200);
		Assert.Equal(LyricsStatus.NotFound, found.Status);
		Assert.Empty(found.Lines);
	}

	[Fact]
	public async Task ABusyAnswerIsTriedAgain()
	{
		// The first request gets 503 with Retry-After 1. The retry skips the wait, so /api/get is
		// asked twice.
		answer = (c, n) => n == 1 ? (503, "{}", "1") : c.Request.Url!.AbsolutePath == "/api/get" ? (200, Synced, null) : (404, "{}", null);
		var found = await Lookup().FindAsync("Song", "Artist", 200);
		Assert.Equal(LyricsStatus.Synced, found.Status);
		Assert.Equal(2, asked.Count(a => a.StartsWith("/api/get?")));
	}

	[Fact]
	public async Task AHostThatKeepsFailingIsUnavailable()
	{
		// Every request gets a 500 error, so the retries run out.
		answer = (_, _) => (500, "{}", null);
		var found = await Lookup().FindAsync("Song", "Artist", 200);
		Assert.Equal(LyricsStatus.Unavailable, found.Status);
	}
}
