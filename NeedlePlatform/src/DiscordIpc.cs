using System.IO.Pipes;
using System.Text;
using Needle.Social;

namespace Needle.Platform;

/// <summary>
/// Rich Presence over the Discord client's local pipe (\\.\pipe\discord-ipc-0 … 9): a handshake, then
/// one SET_ACTIVITY frame per change, each answered by Discord (DiscordPresence's frames).
/// </summary>
public sealed class DiscordIpc
{
	static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);
	NamedPipeClientStream? pipe;
	int nonce;

	public bool Connected => pipe is { IsConnected: true };

	/// <summary>Finds a running Discord and shakes hands; false when none answers.</summary>
	public async Task<bool> ConnectAsync()
	{
		Close();
		if (!DiscordPresence.Available) return false;
		for (int i = 0; i < 10; i++)
		{
			var candidate = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut, PipeOptions.Asynchronous);
			try
			{
				await candidate.ConnectAsync(200).ConfigureAwait(false);
				pipe = candidate;
				await Write(DiscordPresence.OpHandshake, DiscordPresence.Handshake(DiscordPresence.ClientId)).ConfigureAwait(false);
				if (await Read().ConfigureAwait(false) is (DiscordPresence.OpFrame, _)) return true;
			}
			catch (Exception) { }
			candidate.Dispose();
			pipe = null;
		}
		return false;
	}

	/// <summary>Shows <paramref name="status"/> on the card, or clears it for null; true once Discord confirms.</summary>
	public async Task<bool> SetAsync(DiscordPresence.Status? status)
	{
		if (!Connected) return false;
		try
		{
			var sent = (++nonce).ToString();
			await Write(DiscordPresence.OpFrame, DiscordPresence.SetActivity(status, Environment.ProcessId, sent)).ConfigureAwait(false);
			while (await Read().ConfigureAwait(false) is var (op, json))
			{
				if (op == DiscordPresence.OpPing) { await Write(DiscordPresence.OpPong, json).ConfigureAwait(false); continue; }
				if (op == DiscordPresence.OpClose) break;
				var (evt, answered, _) = DiscordPresence.Answer(json);
				if (answered == sent) return evt != "ERROR";
			}
		}
		catch (Exception) { }
		Close();
		return false;
	}

	public void Close()
	{
		pipe?.Dispose();
		pipe = null;
	}

	async Task Write(int op, string json)
	{
		using var time = new CancellationTokenSource(Patience);
		await pipe!.WriteAsync(DiscordPresence.Frame(op, json), time.Token).ConfigureAwait(false);
	}

	/// <summary>One frame, or null when the pipe ended or Discord went quiet.</summary>
	async Task<(int Op, string Json)?> Read()
	{
		using var time = new CancellationTokenSource(Patience);
		var header = new byte[8];
		await pipe!.ReadExactlyAsync(header, time.Token).ConfigureAwait(false);
		if (DiscordPresence.Header(header) is not var (op, length)) return null;
		var body = new byte[length];
		await pipe.ReadExactlyAsync(body, time.Token).ConfigureAwait(false);
		return (op, Encoding.UTF8.GetString(body));
	}
}
