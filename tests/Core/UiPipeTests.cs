using System.Collections.Concurrent;
using Needle.Ipc;

namespace Needle.Tests.Core;

public class UiPipeTests
{
	[Fact]
	public void AMessageMakesOneLineAndComesBack()
	{
		// Messages go one per line, so a line must never hold a newline. Unset fields such as Text
		// are left out.
		var line = new UiMessage { Type = "command", Name = "preview", Arg = 2.5, Anchor = [1, 2] }.ToLine();
		Assert.DoesNotContain('\n', line);
		Assert.DoesNotContain("\"text\"", line);

		var back = UiMessage.FromLine(line)!;
		Assert.Equal(("command", "preview", 2.5), (back.Type, back.Name, back.Arg));
		Assert.Equal([1, 2], back.Anchor);
		// A cut-off line reads as null rather than throwing.
		Assert.Null(UiMessage.FromLine("{\"type\":"));
	}

	[Fact]
	public async Task NeedleAndTheInterfaceTalkOverTheNamedPipe()
	{
		var atServer = new BlockingCollection<UiMessage>();
		var atClient = new BlockingCollection<UiMessage>();
		var serverLost = new TaskCompletionSource();
		// Each callback is handed to this delegate to run; here it runs at once.
		using var server = UiPipe.Serve(a => a());
		server.Received += atServer.Add;
		server.Disconnected += () => serverLost.TrySetResult();

		// The pipe is named after the process id, which OwnName holds as digits.
		var client = await UiPipe.ConnectAsync(a => a(), UiPipe.Named(int.Parse(UiPipe.OwnName)), 5000, p => p.Received += atClient.Add);
		client.Send(new UiMessage { Type = "hello" });
		Assert.True(atServer.TryTake(out var hello, 5000));
		Assert.Equal("hello", hello.Type);
		Assert.True(server.Connected);

		server.Send(new UiMessage { Type = "show", Name = "mini.show" });
		Assert.True(atClient.TryTake(out var show, 5000));
		Assert.Equal(("show", "mini.show"), (show.Type, show.Name));

		client.Dispose();
		// Disconnected has to fire within 5 s of the client closing.
		Assert.Same(serverLost.Task, await Task.WhenAny(serverLost.Task, Task.Delay(5000)));
		Assert.False(server.Connected);

		// The next Interface finds the pipe served again.
		using var next = await UiPipe.ConnectAsync(a => a(), UiPipe.Named(int.Parse(UiPipe.OwnName)), 5000, _ => { });
		next.Send(new UiMessage { Type = "hello", Text = "again" });
		Assert.True(atServer.TryTake(out var again, 5000));
		Assert.Equal("again", again.Text);
	}

	[Fact]
	public async Task NoPipeToConnectToTimesOut()
		=> await Assert.ThrowsAsync<TimeoutException>(() => UiPipe.ConnectAsync(a => a(), "Needle.Ui.no-such-pipe", 200, _ => { }));
}
