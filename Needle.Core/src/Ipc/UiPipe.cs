using System.Globalization;
using System.IO.Pipes;
using System.Text;

namespace Needle.Ipc;

/// <summary>
/// The named pipe between Needle.exe (the server) and NeedleUi.exe (a client): one <see cref="UiMessage"/>
/// per line both ways. What arrives, and the pipe closing, are handed to <c>post</c> to run on the owner's
/// thread. Sends never wait on the other side: lines queue in an <see cref="Outbox"/> and are written
/// from another thread.
/// </summary>
public sealed class UiPipe : IDisposable
{
    private readonly Action<Action> post;
    private readonly Outbox outbox = new();
    private readonly object gate = new();
    private readonly CancellationTokenSource quit = new();
    private PipeStream? stream;
    private bool writing, disposed;

    private UiPipe(Action<Action> post) => this.post = post;

    /// <summary>A message from the other side, on the owner's thread.</summary>
    public event Action<UiMessage>? Received;

    /// <summary>The other side went, on the owner's thread.</summary>
    public event Action? Disconnected;

    public bool Connected => stream is { IsConnected: true };

    /// <summary>What Needle.exe gives NeedleUi after <c>--pipe</c>: its own process id.</summary>
    public static string OwnName => Environment.ProcessId.ToString(CultureInfo.InvariantCulture);

    /// <summary>The pipe the Needle.exe with process id <paramref name="pid"/> serves.</summary>
    public static string Named(int pid) => "Needle.Ui." + pid.ToString(CultureInfo.InvariantCulture);

    /// <summary>Serves this process's pipe, taking one NeedleUi at a time, and the next when one goes.</summary>
    public static UiPipe Serve(Action<Action> post)
    {
        var pipe = new UiPipe(post);
        _ = Task.Run(pipe.ServeAll);
        return pipe;
    }

    /// <summary>Connects to Needle.exe's pipe within <paramref name="timeoutMs"/>. <paramref name="attach"/> runs
    /// before anything is read, so its handlers hear the first message.</summary>
    public static async Task<UiPipe> ConnectAsync(Action<Action> post, string name, int timeoutMs, Action<UiPipe> attach)
    {
        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        try { await client.ConnectAsync(timeoutMs); }
        catch { client.Dispose(); throw; }
        var pipe = new UiPipe(post);
        attach(pipe);
        pipe.Opened(client);
        _ = Task.Run(() => pipe.Read(client));
        return pipe;
    }

    private async Task ServeAll()
    {
        while (!quit.IsCancellationRequested)
        {
            var server = new NamedPipeServerStream(Named(Environment.ProcessId), PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try { await server.WaitForConnectionAsync(quit.Token); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or IOException)
            {
                server.Dispose();
                if (quit.IsCancellationRequested) return;
                continue;
            }
            Opened(server);
            await Read(server);
        }
    }

    private void Opened(PipeStream s)
    {
        lock (gate) stream = s;
        Drain();
    }

    private async Task Read(PipeStream s)
    {
        try
        {
            using var reader = new StreamReader(s, new UTF8Encoding(false), false, leaveOpen: true);
            while (await reader.ReadLineAsync(quit.Token) is { } line)
                if (UiMessage.FromLine(line) is { } m) post(() => Received?.Invoke(m));
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or OperationCanceledException) { }
        lock (gate)
        {
            if (stream == s) stream = null;
            Monitor.PulseAll(gate);
        }
        s.Dispose();
        if (!disposed) post(() => Disconnected?.Invoke());
    }

    /// <summary>Queues <paramref name="m"/> for the other side. A newer state or peaks message replaces older
    /// ones still queued once the queue has filled (see <see cref="Outbox"/>).</summary>
    public void Send(UiMessage m)
    {
        var line = new Outbox.Line(m.ToLine(), m.Type is "state" or "peaks" ? m.Type : null);
        lock (gate) outbox.Add(line);
        Drain();
    }

    private void Drain()
    {
        lock (gate)
        {
            if (writing || stream is null || outbox.Count == 0) return;
            writing = true;
        }
        _ = Task.Run(async () =>
        {
            while (true)
            {
                PipeStream? s;
                Outbox.Line line;
                lock (gate)
                {
                    s = stream;
                    if (s is null || !outbox.TryTake(out line))
                    {
                        writing = false;
                        Monitor.PulseAll(gate);
                        return;
                    }
                }
                try
                {
                    await s.WriteAsync(Encoding.UTF8.GetBytes(line.Text + "\n"));
                    await s.FlushAsync();
                }
                // A pipe that went loses the line; its reader tells of the loss.
                catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
            }
        });
    }

    /// <summary>Waits up to <paramref name="most"/> for the queued lines to be written.</summary>
    public void Flush(TimeSpan most)
    {
        var until = Environment.TickCount64 + (long)most.TotalMilliseconds;
        lock (gate)
            while ((writing || (stream is not null && outbox.Count > 0)) && until - Environment.TickCount64 is > 0 and var left)
                Monitor.Wait(gate, (int)left);
    }

    /// <summary>Gives queued lines a moment to go out, then closes the pipe; no Disconnected follows.</summary>
    public void Dispose()
    {
        Flush(TimeSpan.FromMilliseconds(250));
        disposed = true;
        quit.Cancel();
        PipeStream? s;
        lock (gate) { s = stream; stream = null; }
        s?.Dispose();
    }
}
