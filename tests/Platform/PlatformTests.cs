using System.Text;
using Needle.Platform;
using Needle.Platform.Lock;
using Needle.ScreenSaver;

namespace Needle.Tests.Platform;

public class LockPipeReadTests
{
	[Fact]
	public async Task TheTilesKeyLinesBecomeCommands()
	{
		// Only K lines turn into commands, and shuffle is not among them. S lines never do, a \r
		// before the newline is stripped, and a last line without a newline still counts.
		var lines = "K\tnext\nS\t1\tSong\tArtist\nK\tplaypause\r\nK\tshuffle\nK\tprevious";
		var heard = new List<string>();
		await LockPipeServer.ReadLines(new MemoryStream(Encoding.UTF8.GetBytes(lines)), heard.Add, CancellationToken.None);
		Assert.Equal(["next", "playpause", "previous"], heard);
	}
}

public class LockHoldTests
{
	[Fact]
	public void TheGracePeriodAsTheRegistryHoldsItPlusASecondFiveWhenUnreadableWithinItsRange()
	{
		// The registry's grace seconds plus one: 10 gives 11 s. Text is trimmed, and unreadable
		// text counts as 5. Values clamp to 0..600 before the added second, so -7 gives 1 and
		// 86400 gives 601.
		Assert.Equal(TimeSpan.FromSeconds(11), ScreenSaverProtocol.LockHold(10));
		Assert.Equal(TimeSpan.FromSeconds(4), ScreenSaverProtocol.LockHold(" 3 "));
		Assert.Equal(TimeSpan.FromSeconds(6), ScreenSaverProtocol.LockHold("soon"));
		Assert.Equal(TimeSpan.FromSeconds(1), ScreenSaverProtocol.LockHold(-7));
		Assert.Equal(TimeSpan.FromSeconds(601), ScreenSaverProtocol.LockHold(86400));
	}
}

public class MessageNameTests
{
	[Fact]
	public void NamesSystemAndAppMessages()
	{
		// Codes from 0x8000 are WM_APP offsets and from 0xC000 registered messages; an unnamed
		// code prints as four hex digits.
		Assert.Equal("WM_POWERBROADCAST", NativeWindow.MessageName(0x0218));
		Assert.Equal("WM_APP+5", NativeWindow.MessageName(0x8005));
		Assert.Equal("a registered message 0xC123", NativeWindow.MessageName(0xC123));
		Assert.Equal("0x0099", NativeWindow.MessageName(0x0099));
	}
}

public class SpotifyCoverCutTests
{
	[Fact]
	public void CutsTheArtBetweenEvenDarkMarginsElseTheFixedSquare()
	{
		// Even dark margins of 30 on a 300 wide cover leave the art at 30, 240 wide. Uneven ones,
		// 20 and 30, fall back to the fixed square at 33, 234 wide.
		Assert.Equal((30u, 240u), SpotifyThumbnail.Cut(300, (x, _) => x < 30 || x >= 270));
		Assert.Equal((33u, 234u), SpotifyThumbnail.Cut(300, (x, _) => x < 20 || x >= 270));
	}
}

public class ScreenSaverHostArgsTests
{
	[Fact]
	public void NeedleExeReadsTheScrPidAfterTheHostArgumentAndAMissingOrSignedOneIsZero()
	{
		// The pid follows --screen-saver-host. When it is missing or negative the pid is 0, and
		// without that flag it is null.
		Assert.Equal(4321, ScreenSaverProtocol.HostPid(["--screen-saver-host", "4321"]));
		Assert.Null(ScreenSaverProtocol.HostPid(["--screen-saver-settings"]));
		Assert.Equal(0, ScreenSaverProtocol.HostPid(["--screen-saver-host"]));
		Assert.Equal(0, ScreenSaverProtocol.HostPid(["--screen-saver-host", "-1"]));
	}

	[Fact]
	public void TheSaverDesktopIsNamedWithinItsStation()
	{
		Assert.Equal(@"WinSta0\Screen-saver", ScreenSaverProtocol.DesktopPath("WinSta0", "Screen-saver"));
		// A name holding a backslash cannot sit within the station, so there is no path. The saver
		// desktop is matched regardless of case.
		Assert.Null(ScreenSaverProtocol.DesktopPath("WinSta0", @"a\b"));
		Assert.True(ScreenSaverProtocol.IsScreenSaverDesktop("screen-saver"));
		Assert.False(ScreenSaverProtocol.IsScreenSaverDesktop("Default"));
	}
}
