using System.Text.Json;
using Needle.Settings;

namespace Needle.Tests.Core;

public class SettingsTests : IDisposable
{
	/// <summary>
	/// Each test gets its own temp folder, deleted in Dispose.
	/// </summary>
	private readonly string folder = Directory.CreateTempSubdirectory("needle-settings-").FullName;
	private string File_ => Path.Combine(folder, "settings.json");

	public void Dispose() => Directory.Delete(folder, true);

	[Fact]
	public void SavesAndLoadsKeepingUnknownKeys()
	{
		// Keys the settings type does not know are kept in Other and written back, so a load and
		// save loses none.
		File.WriteAllText(File_, """{ "lyricsStyle": "lines", "somethingNew": 5 }""");
		var store = new SettingsStore(File_);
		var s = store.Load();
		Assert.Equal("lines", s.LyricsStyle);
		s.LyricsBackdrop = "white";
		Assert.True(store.Save());

		var again = new SettingsStore(File_).Load();
		Assert.Equal("white", again.LyricsBackdrop);
		Assert.Equal(5, again.Other!["somethingNew"].GetInt32());
	}

	[Fact]
	public void UpgradesTheOldSideVolumeKey()
	{
		// The old sideVolume flag turns into Levels, and neither old key is carried on in Other.
		File.WriteAllText(File_, """{ "sideVolume": true, "sideVolumeMonitor": "x" }""");
		var s = new SettingsStore(File_).Load();
		Assert.True(s.Levels);
		Assert.False(s.Other!.ContainsKey("sideVolume"));
		Assert.False(s.Other.ContainsKey("sideVolumeMonitor"));
	}

	[Fact]
	public void ABrokenFileIsKeptAsBadAndDefaultsLoad()
	{
		// A file that does not parse is copied aside to .bad and the defaults load, such as the
		// "bigWords" lyrics style.
		File.WriteAllText(File_, "{ not json");
		var s = new SettingsStore(File_).Load();
		Assert.Equal("bigWords", s.LyricsStyle);
		Assert.Equal("{ not json", File.ReadAllText(File_ + ".bad"));
	}

	[Fact]
	public void AReadOnlyStoreWritesNothing()
	{
		File.WriteAllText(File_, "{ not json");
		// Read-only: Save reports success yet writes nothing, not even the .bad copy.
		var store = new SettingsStore(File_, readOnly: true);
		store.Load();
		Assert.True(store.Save());
		Assert.False(File.Exists(File_ + ".bad"));
		Assert.Equal("{ not json", File.ReadAllText(File_));
	}

	[Fact]
	public void RemoveKeyTakesOneKeyOutOfTheFile()
	{
		File.WriteAllText(File_, """{ "a": 1, "taskbarHideBefore": 3 }""");
		// True only when the key was there to take out; other keys stay.
		Assert.True(SettingsStore.RemoveKey(File_, "taskbarHideBefore"));
		Assert.False(SettingsStore.RemoveKey(File_, "taskbarHideBefore"));
		using var doc = JsonDocument.Parse(File.ReadAllText(File_));
		Assert.Equal(1, doc.RootElement.GetProperty("a").GetInt32());
	}
}
