using Needle.App;
using Needle.Diagnostics;
using Needle.Lyrics;
using Needle.Tests.Platform;

namespace Needle.Tests.App;

/// <summary>Needle.exe --lyrics "title" "artist" seconds, through its Main, with the data folder in a temp folder.</summary>
[Collection(DataFolderTests.Name)]
public class LyricsCheckTests
{
	[Fact]
	public void TheFlagTellsWhatTheKeptLyricsMakeOfTheSong()
	{
		var was = (Data: Environment.GetEnvironmentVariable("XDG_DATA_HOME"), Temp: Environment.GetEnvironmentVariable("TMPDIR"), Out: Console.Out, Log.ConsoleOnly);
		var folder = Directory.CreateTempSubdirectory("needle-lyrics-").FullName;
		var output = new StringWriter();
		object? code;
		try
		{
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
			// Main's VelopackApp.Run writes its velopack.log into the temp folder.
			Environment.SetEnvironmentVariable("TMPDIR", folder);
			// Kept lyrics that were found are told without asking the network.
			new LyricsCache(LyricsCache.DefaultFolder).Save(new([new(0, 1, "one"), new(1, 2, "two")], LyricsStatus.Synced, "kept"), "Song", "Artist");
			Console.SetOut(output);
			code = typeof(LyricsHost).Assembly.EntryPoint!.Invoke(null, [new[] { "--lyrics", "Song", "Artist", "200" }]);
		}
		finally
		{
			Console.SetOut(was.Out);
			Log.ConsoleOnly = was.ConsoleOnly;
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", was.Data);
			Environment.SetEnvironmentVariable("TMPDIR", was.Temp);
			Directory.Delete(folder, true);
		}
		Assert.Equal(0, code);
		Assert.Contains("Song | cleaned: Song / Artist | Synced | 2 lines |", output.ToString());
	}
}
