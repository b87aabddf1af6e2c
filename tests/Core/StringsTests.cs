using System.Globalization;
using Needle.Localization;

namespace Needle.Tests.Core;

public class StringsTests
{
	[Fact]
	public void UiTextComesFromTheEnglishTable()
	{
		Assert.Contains("Player.NotPlaying", Strings.Keys());
		Assert.NotEqual("Player.NotPlaying", Strings.Get("Player.NotPlaying", new CultureInfo("fr-FR")));
		Assert.Equal("No.Such.Key", Strings.Get("No.Such.Key"));
	}
}
