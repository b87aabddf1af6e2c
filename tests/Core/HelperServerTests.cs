using System.Net;
using System.Net.Sockets;
using System.Text;
using Needle.Licensing;

namespace Needle.Tests.Core;

public class HelperServerTests
{
	/// <summary>
	/// The port is free when it is read, but it is released again before use.
	/// </summary>
	static int FreePort()
	{
		var l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		var port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	[Fact]
	public async Task AnAskIsPostedAndItsReplyComesBackWhateverItsStatus()
	{
		var port = FreePort();
		using var listener = new HttpListener();
		listener.Prefixes.Add($"http://127.0.0.1:{port}/");
		listener.Start();
		var served = Task.Run(async () =>
		{
			var context = await listener.GetContextAsync();
			var asked = (context.Request.Url!.AbsolutePath, await new StreamReader(context.Request.InputStream).ReadToEndAsync());
			// A 403 reply still gives back both its status and its body.
			context.Response.StatusCode = 403;
			var reply = "{\"error\":\"refunded\"}"u8.ToArray();
			await context.Response.OutputStream.WriteAsync(reply);
			context.Response.Close();
			return asked;
		});

		using var http = new HttpClient();
		var (status, body) = await new HelperServer(new Uri($"http://127.0.0.1:{port}/"), http).AskAsync("activate", "ABCD", "device-1");

		Assert.Equal(403, status);
		Assert.Equal("{\"error\":\"refunded\"}", Encoding.UTF8.GetString(body));
		var (path, posted) = await served;
		Assert.Equal("/api/activate", path);
		// The platform field is added to the posted body even though AskAsync is not given it.
		Assert.Equal("{\"code\":\"ABCD\",\"device\":\"device-1\",\"platform\":\"win\"}", posted);
	}

	[Fact]
	public async Task NoServerIsStatusZero()
	{
		using var http = new HttpClient();
		// Nothing is listening on the port, so the ask gives status 0 and an empty body rather
		// than throwing.
		var (status, body) = await new HelperServer(new Uri($"http://127.0.0.1:{FreePort()}/"), http).AskCheckAsync("ABCD", "device-1", "n");
		Assert.Equal(0, status);
		Assert.Empty(body);
	}
}
