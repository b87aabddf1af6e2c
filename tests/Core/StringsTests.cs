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
		Assert.Contains("Player.NotPlaying", Strings.Keys());
		Assert.NotEqual("Player.NotPlaying", Strings.Get("Player.NotPlaying", new CultureInfo("fr-FR")));
		Assert.Equal("No.Such.Key", Strings.Get("No.Such.Key"));
	}

	static IEnumerable<string> Each<T>(string prefix, Func<T, string> name, params string[] suffixes) where T : struct, Enum
		=> Enum.GetValues<T>().SelectMany(v => suffixes.DefaultIfEmpty("").Select(s => prefix + name(v) + s));

	/// <summary>Every key the code puts together from an enum value or name, with the prefixes it uses.</summary>
	[Fact]
	public void EveryKeyBuiltFromAnEnumIsInTheTable()
	{
		string Camel(string s) => char.ToLowerInvariant(s[0]) + s[1..];
		var built = Each<DesktopStyle>("Mini.DesktopStyle.", DesktopStyles.Raw)
			.Concat(Each<GlowStyle>("Mini.GlowStyle.", GlowStyles.Raw, "", "About"))
			.Concat(Each<LockBackgroundKind>("Mini.Lock.Source.", Looks.Key, "", "About"))
			.Concat(LockGlasses.All.SelectMany(g => new[] { "Mini.Lock.Glass." + g, "Mini.Lock.Glass." + g + "About" }))
			.Concat(Each<ClockInk>("Mini.Clock.Color", ClockInks.Key))
			.Concat(Each<PerformanceStop>("Mini.Performance.", Performance.Raw, "", "Caption"))
			.Concat(Each<LockClockFont>("Lock.Font.", LockClockFonts.Title))
			.Concat(Each<LicenceProblem>("Licence.Problem.", p => p.ToString()))
			.Concat(Each<LyricsStyle>("Mini.Lyrics.Style.", LyricsLook.Key))
			.Concat(Each<LyricsBackdrop>("Mini.Lyrics.Backdrop.", LyricsLook.Key))
			.Concat(Each<LyricsBackdrop>("Mini.Lyrics.BackdropAbout.", LyricsLook.Key))
			.Concat(Each<LiveSceneKind>("", LiveCatalog.NameKey)).Concat(Each<LiveSceneKind>("", LiveCatalog.HintKey))
			.Concat(Each<HardwareReadout>("Hw.", r => r.ToString())).Concat(Each<RateUnit>("Hw.", u => u.ToString()))
			.Concat(Each<TaskbarMode>("Taskbar.Mode.", TaskbarModes.Name))
			.Concat(Each<TaskbarState>("Taskbar.State.", s => Camel(s.ToString()), "", "Detail"))
			.Concat(new[] { AlarmSounds.Alarm, AlarmSounds.Ring }.Select(f => "M9.Alarm.Family." + f))
			.Concat(Each<Needle.Ui.MiniShell.Page>("Mini.Page.", p => p.ToString()))
			.Concat(Each<Needle.Ui.Sheets.WelcomeSheet.Step>("Tour.Card.", s => s.ToString()));
		Assert.Empty(built.Except(Strings.Keys()));
	}
}
