using System.Text;
using System.Text.Json;
using Needle.Media;
using Needle.Social;

namespace Needle.Tests.Core;

public class DiscordTests
{
	private static readonly Track Song = new("Apple Music", "Song", "Artist", true, 42.5, 180, "k", "Album");

	[Fact]
	public void FramesCarryOpcodeLengthAndTheActivity()
	{
		var status = DiscordPresence.For(Song, DateTimeOffset.FromUnixTimeMilliseconds(1_000_000), null);
		Assert.NotNull(status);
		// The start is now minus the position: 1,000,000 − 42,500 = 957,500 ms. The end adds the
		// 180 s length: 1,137,500 ms.
		Assert.Equal(957_500, status.StartMs);
		Assert.Equal(1_137_500, status.EndMs);

		var json = DiscordPresence.SetActivity(status, 7, "n1");
		var frame = DiscordPresence.Frame(DiscordPresence.OpFrame, json);
		// The frame's first 8 bytes hold the opcode and the length of the JSON that follows.
		Assert.Equal((DiscordPresence.OpFrame, frame.Length - 8), DiscordPresence.Header(frame));
		using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(frame, 8, frame.Length - 8));
		var activity = doc.RootElement.GetProperty("args").GetProperty("activity");
		Assert.Equal("Song", activity.GetProperty("details").GetString());
		Assert.Equal("n1", doc.RootElement.GetProperty("nonce").GetString());
	}

	[Fact]
	public void NothingIsShownForPausedVideoOrSpotify()
	{
		var now = DateTimeOffset.UtcNow;
		Assert.Null(DiscordPresence.For(Song with { Playing = false }, now, null));
		Assert.Null(DiscordPresence.For(Song with { Video = true }, now, null));
		Assert.Null(DiscordPresence.For(Song with { App = "spotify" }, now, null));
	}

	[Fact]
	public void BadHeadersAndAnswersAreRefused()
	{
		// Four bytes are too few for the 8-byte header.
		Assert.Null(DiscordPresence.Header(new byte[4]));
		var huge = DiscordPresence.Frame(1, "");
		// This writes 65,537 into the length field at offset 4, which Header refuses.
		BitConverter.GetBytes((1 << 16) + 1).CopyTo(huge, 4);
		Assert.Null(DiscordPresence.Header(huge));
		Assert.Equal("not JSON", DiscordPresence.Answer("{ nope").Message);
	}

	[Fact]
	public void OnlyARealChangeIsSentAgain()
	{
		var now = DateTimeOffset.FromUnixTimeMilliseconds(1_000_000);
		var sent = DiscordPresence.For(Song, now, null);
		// A 1.5 s drift counts as no change, but 17.5 s does.
		Assert.False(DiscordPresence.Differs(DiscordPresence.For(Song with { Position = 44 }, now, null), sent));
		Assert.True(DiscordPresence.Differs(DiscordPresence.For(Song with { Position = 60 }, now, null), sent));
		Assert.True(DiscordPresence.Differs(null, sent));
	}
}
