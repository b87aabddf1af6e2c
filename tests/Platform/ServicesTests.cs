using Needle.Media;
using Needle.Platform;
using Needle.Weather;

namespace Needle.Tests.Platform;

public class HotkeyChordTests
{
	[Fact]
	public void AChordBecomesModifiersAndKeyAndAKeyAloneIsNoHotkey()
	{
		// RegisterHotKey modifiers: Win 0x8, Alt 0x1, Ctrl 0x2. The key is its virtual-key code,
		// with F1 at 0x70, so F12 is 0x7B. Case and spaces do not matter.
		Assert.Equal((0x8u | 0x1u, (uint)'M'), Hotkey.Parse("Win+Alt+M"));
		Assert.Equal((0x2u, 0x70u + 11), Hotkey.Parse("ctrl + F12"));
		// A chord needs at least one modifier and exactly one key.
		Assert.Null(Hotkey.Parse("M"));
		Assert.Null(Hotkey.Parse("Ctrl+M+K"));
	}
}

/// <summary>Tests that point XDG_DATA_HOME (the data folder here) at a temp folder run alone: the variable is the whole run's.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class DataFolderTests
{
	public const string Name = "data folder";
}

[Collection(DataFolderTests.Name)]
public class WeatherCacheTests
{
	[Fact]
	public void AKeptForecastComesBackOnTheNextStart()
	{
		// The old value is put back in finally, so later tests see the run's own setting.
		var was = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
		var folder = Directory.CreateTempSubdirectory("needle-weather-").FullName;
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
		try
		{
			// A fresh data folder holds no cache yet.
			Assert.Null(WeatherPlatform.LoadCache());
			// Place, Fetched and every hour must survive the save and load.
			var kept = Forecast.Demo(new DateTimeOffset(2026, 12, 13, 9, 0, 0, TimeSpan.FromHours(1)));
			WeatherPlatform.SaveCache(kept);
			var back = WeatherPlatform.LoadCache();
			Assert.NotNull(back);
			Assert.Equal(kept.Place, back.Place);
			Assert.Equal(kept.Fetched, back.Fetched);
			Assert.Equal(kept.Hours, back.Hours);
		}
		finally
		{
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", was);
			Directory.Delete(folder, true);
		}
	}
}

public class MediaSessionChoiceTests
{
	static MediaSession Session(string aumid, bool playing, DateTimeOffset played) =>
		new(aumid, Players.Classify(aumid).Name, Players.Classify(aumid).Kind, Players.Classify(aumid).Priority,
			new Track("x", "Song", "Artist", playing, 10, 200, aumid), played);

	[Fact]
	public void AClosedBrowserTabStillPlayingIsChosenOverPausedMusicForAMoment()
	{
		var now = DateTimeOffset.Now;
		var spotify = Session("Spotify.exe", false, now.AddMinutes(-5));
		var tab = Session("Chrome", true, now);
		var hold = new SessionHold();
		// True: the tab that vanished while playing is now held.
		Assert.True(hold.Gone(tab, now, now));

		// Two seconds on, the held tab still wins over paused Spotify, its position moved on from
		// 10 to 12 as if it kept playing.
		var chosen = MediaSessionSource.Choose([spotify], hold, now.AddSeconds(2));
		Assert.Equal("Chrome", chosen?.Aumid);
		Assert.Equal(12, chosen!.Track.Position, 3);
		// Once SessionHold.For has passed, Spotify is chosen again.
		Assert.Equal("Spotify.exe", MediaSessionSource.Choose([spotify], hold, now + SessionHold.For)?.Aumid);
	}
}
