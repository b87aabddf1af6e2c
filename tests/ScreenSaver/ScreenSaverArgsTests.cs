using Needle.ScreenSaver;

namespace Needle.Tests.ScreenSaver;

public class ScreenSaverArgsTests
{
	[Fact]
	public void ReadsWhatWindowsAsksNeedleScrFor()
	{
		// Windows puts the handle after a colon or in the next argument; no arguments means
		// Configure.
		Assert.Equal(new ScreenSaverAsk(ScreenSaverKind.Show, 0), ScreenSaverArgs.Parse(["/s"]));
		Assert.Equal(new ScreenSaverAsk(ScreenSaverKind.Configure, 1234), ScreenSaverArgs.Parse(["/c:1234"]));
		Assert.Equal(new ScreenSaverAsk(ScreenSaverKind.Preview, 5678), ScreenSaverArgs.Parse(["/p", "5678"]));
		Assert.Equal(new ScreenSaverAsk(ScreenSaverKind.Configure, 0), ScreenSaverArgs.Parse([]));
		// A handle that does not parse is zero.
		Assert.Equal(new ScreenSaverAsk(ScreenSaverKind.Preview, 0), ScreenSaverArgs.Parse(["/p:-5"]));
		// Without the slash the switch is Unknown.
		Assert.Equal(ScreenSaverKind.Unknown, ScreenSaverArgs.Parse(["s"]).Kind);
	}
}
