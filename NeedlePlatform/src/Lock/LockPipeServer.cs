using System.IO.Pipes;
using System.Runtime.CompilerServices;
using Needle.Lock;

namespace Needle.Platform.Lock;

/// <summary>
/// The Needle end of <see cref="LockPipe"/>: a named pipe that the lock screen tile connects to.
/// Only LocalSystem and the current account can open it.
///
/// Every message sends the whole line. A client that connects gets the latest song and cover
/// lines first. After that, every change goes out to all connected clients.
///
/// Writes to one pipe go through a per-pipe gate. A broadcast that is still being written out
/// therefore waits its turn instead of interleaving with the next one.
/// </summary>
public sealed partial class LockPipeServer : IDisposable
{
    /// <summary>The credential provider's CLSID.</summary>
    public const string ProviderClsid = "{5B7B1E3A-4C2D-4E8F-9A61-2D3C4B5A6E7F}";

    /// <summary>Where the credential provider is registered.</summary>
    private const string ProviderKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\" + ProviderClsid;

    private readonly string name;
    private readonly CancellationTokenSource stop = new();
    private readonly List<NamedPipeServerStream> clients = [];

    public Action<string>? Command { get; set; }

    /// <summary>Whether the credential provider is registered on this machine.</summary>
    public static bool Installed()
    {
        // Any failure while reading the registry counts as not installed.
        try
        {
            using var clsid = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ProviderKey);
            return clsid != null;
        }
        catch (Exception) { return false; }
    }

    private static readonly ConditionalWeakTable<NamedPipeServerStream, SemaphoreSlim> gates = new();

    private string songLine = LockPipe.Song(false, "", "");
    private string coverLine = LockPipe.Cover(0, 0, null);

    public LockPipeServer()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        name = LockPipe.PipeName(identity.User!.Value);

        // When the name was already taken, the constructor returns without starting the loops;
        // a failing Make inside a loop is retried until the server is disposed.
        NamedPipeServerStream? first = null;
        try { first = Make(firstInstance: true); }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            // Someone else already holds the name. No loops are started, so nothing is served.
            Diagnostics.Log.Warn("lock tile pipe: the name was already taken (" + e.Message + ") — the tile won't talk to another account's");
            return;
        }
        // Two loops each keep one instance listening, so a second tile can connect while the first
        // is being greeted. Both calls run without being awaited.
        Accept(first);
        Accept(null);

        Diagnostics.Log.Info("lock tile pipe: \\\\.\\pipe\\" + name);
    }

    private async Task Accept(NamedPipeServerStream? ready)
    {
        while (!stop.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try { pipe = ready ?? Make(); }
            catch (Exception e)
            {
                Diagnostics.Log.Error("lock tile pipe", e);
                try { await Task.Delay(TimeSpan.FromSeconds(1), stop.Token); }
                catch (OperationCanceledException) { return; }
                continue;
            }
            ready = null;

            try { await pipe.WaitForConnectionAsync(stop.Token); }
            catch (OperationCanceledException) { pipe.Dispose(); return; }
            catch (IOException) { pipe.Dispose(); continue; }

            // The pipe joins the list before the greeting, so a broadcast may reach it before or
            // after the stored lines; the gate keeps each line whole either way.
            lock (clients) clients.Add(pipe);
            // A new client gets the song line, then the cover line, before anything else from this
            // loop.
            await Write(pipe, songLine);
            await Write(pipe, coverLine);
            _ = Read(pipe);
        }
    }

    /// <summary>Reads the tile's lines until it goes; then the client is dropped.</summary>
    private async Task Read(NamedPipeServerStream pipe)
    {
        try { await ReadLines(pipe, command => Command?.Invoke(command), stop.Token); }
        catch (Exception e) when (e is IOException or ObjectDisposedException or OperationCanceledException) { }
        finally
        {
            lock (clients) clients.Remove(pipe);
            pipe.Dispose();
        }
    }

    /// <summary>Hands on the command of every <c>K</c> line until the stream ends; other lines carry none.</summary>
    internal static async Task ReadLines(Stream stream, Action<string> command, CancellationToken cancel)
    {
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, false, 256, leaveOpen: true);
        while (await reader.ReadLineAsync(cancel) is { } line)
            if (LockPipe.Command(line) is { } what) command(what);
    }

    private static async Task Write(NamedPipeServerStream pipe, string line)
    {
        // One gate per pipe, held weakly, so a disposed pipe does not keep its semaphore alive.
        // Writes to the same pipe never overlap.
        var gate = gates.GetValue(pipe, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        try
        {
            var bytes = LockPipe.Utf8Line(line);
            await pipe.WriteAsync(bytes);
            await pipe.FlushAsync();
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // A client that has gone away is simply skipped.
        }
        finally { gate.Release(); }
    }

    /// <summary>Sends the song line to every connected client, but only when it has changed.</summary>
    public void Song(bool playing, string title, string artist)
    {
        var line = LockPipe.Song(playing, title, artist);
        // Unchanged song lines are not sent again. Cover below has no such check, so every call is
        // broadcast.
        if (line == songLine) return;
        songLine = line;
        Broadcast(line);
    }

    public void Cover(int side, byte[]? bgra)
    {
        coverLine = LockPipe.Cover(side, side, bgra);
        Broadcast(coverLine);
    }

    private void Broadcast(string line)
    {
        NamedPipeServerStream[] to;
        // A copy is taken under the lock so writes run outside it and a client added meanwhile is
        // not touched during iteration.
        lock (clients) to = [.. clients];
        // Writes are not awaited, so one slow client does not hold up the rest.
        foreach (var pipe in to) _ = Write(pipe, line);
    }

    private NamedPipeServerStream Make(bool firstInstance = false)
    {
        // LocalSystem reads and writes, the current account has full control, and network
        // logons are denied.
        var security = new System.IO.Pipes.PipeSecurity();
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        security.AddAccessRule(new PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(identity.User!,
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));

        // FirstPipeInstance makes creation fail if the name already exists, so another process
        // cannot have created the name first with its own access rules.
        var options = PipeOptions.Asynchronous
                      | (firstInstance ? PipeOptions.FirstPipeInstance : PipeOptions.None);
        // The 4 caps the number of instances of this name at once.
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut,
            4, PipeTransmissionMode.Byte, options,
            inBufferSize: 0, outBufferSize: 0, pipeSecurity: security);
    }

    public void Dispose()
    {
        // Cancelling ends both accept loops; connected pipes are then disposed, and pending writes
        // on them are skipped by the catch in Write.
        stop.Cancel();
        lock (clients)
        {
            foreach (var pipe in clients) pipe.Dispose();
            clients.Clear();
        }
    }
}
