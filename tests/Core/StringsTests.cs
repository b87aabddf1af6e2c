using System.Globalization;
using Needle.Desktop;
using Needle.Glow;
using Needle.Hardware;
using Needle.Island;
using Needle.Licensing;
using Needle.Live;
using Needle.Localization;
using Needle.Lock;
using Needle.Lyrics;
using Needle.Settings;
using Needle.Taskbar;

namespace Needle.Tests.Core;

public class StringsTests
{
	[Fact]
	public void UiTextComesFromTheEnglishTable()
	{
		// A key with a text resolves under fr-FR too; a key without one comes back as itself.
		Assert.Contains("Player.NotPlaying", Strings.Keys());
		Assert.NotEqual("Player.NotPlaying", Strings.Get("Player.NotPlaying", new CultureInfo("fr-FR")));
		Assert.Equal("No.Such.Key", Strings.Get("No.Such.Key"));
	}

	/// <summary>
	/// Gives prefix + name + suffix for each enum value. The name defaults to ToString(), and no
	/// suffixes means one bare key per value, such as "Hw." + value.
	/// </summary>
	static IEnumerable<string> Each<T>(string prefix, Func<T, string>? name = null, params string[] suffixes) where T : struct, Enum
		=> Enum.GetValues<T>().SelectMany(v => suffixes.DefaultIfEmpty("").Select(s => prefix + (name?.Invoke(v) ?? v.ToString()) + s));

	/// <summary>Every key the code puts together from an enum value or name, with the prefixes it uses.</summary>
	[Fact]
	public void EveryKeyBuiltFromAnEnumIsInTheTable()
	{
		// Doubles a key: the bare one and the one ending in "About".
		string[] about = ["", "About"];
		// Each line must build keys the way the code does; a new enum or prefix there needs a line
		// here. The TaskbarState name lower-cases only the first letter, so ABc gives aBc.
		string[] built = [.. Each<DesktopStyle>("Mini.DesktopStyle.", DesktopStyles.Raw), .. Each<GlowStyle>("Mini.GlowStyle.", GlowStyles.Raw, about),
			.. Each<LockBackgroundKind>("Mini.Lock.Source.", Looks.Key, about), .. LockGlasses.All.SelectMany(g => about.Select(a => "Mini.Lock.Glass." + g + a)),
			.. Each<ClockInk>("Mini.Clock.Color", ClockInks.Key), .. Each<PerformanceStop>("Mini.Performance.", Performance.Raw, "", "Caption"),
			.. Each<LockClockFont>("Lock.Font.", LockClockFonts.Title), .. Each<LicenceProblem>("Licence.Problem."), .. Each<LyricsStyle>("Mini.Lyrics.Style.", LyricsLook.Key),
			.. Each<LyricsBackdrop>("Mini.Lyrics.Backdrop.", LyricsLook.Key), .. Each<LyricsBackdrop>("Mini.Lyrics.BackdropAbout.", LyricsLook.Key),
			.. Each<LiveSceneKind>("", LiveCatalog.NameKey), .. Each<LiveSceneKind>("", LiveCatalog.HintKey), .. Each<HardwareReadout>("Hw."), .. Each<RateUnit>("Hw."),
			.. Each<TaskbarMode>("Taskbar.Mode.", TaskbarModes.Name), .. Each<TaskbarState>("Taskbar.State.", t => char.ToLowerInvariant(t.ToString()[0]) + t.ToString()[1..], "", "Detail"),
			.. new[] { AlarmSounds.Alarm, AlarmSounds.Ring }.Select(f => "M9.Alarm.Family." + f), .. Each<Needle.Ui.MiniShell.Page>("Mini.Page."),
			.. Each<Needle.Ui.Sheets.WelcomeSheet.Step>("Tour.Card.")];
		// Except leaves the built keys the table lacks, which would show as raw keys in the
		// interface.
		Assert.Empty(built.Except(Strings.Keys()));
	}
}
