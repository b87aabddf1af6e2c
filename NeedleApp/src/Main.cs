using System.Diagnostics;
using Needle.Launch;
using Needle.Platform;
using Needle.Platform.Taskbar;
using Needle.ScreenSaver;
using Velopack;

namespace Needle.App;

/// Needle.exe's start: Velopack's hooks, the one-shot modes (lyrics check, renders, the screen
/// saver's host, the taskbar's guard), then one running copy that a second start asks things of.
internal static class Program
{
	[STAThread]
	static int Main(string[] args)
	{
		VelopackApp.Build()
			.OnBeforeUpdateFastCallback(_ => QuitTheOther(SingleInstance.QuitAsker.Update))
			.OnBeforeUninstallFastCallback(_ =>
			{
				QuitTheOther(SingleInstance.QuitAsker.Uninstall);
				App.RestoreScreenSaverForUninstall();
				App.RestoreTaskbarHideForUninstall();
				App.RestoreSpanForUninstall();
			})
			.Run();

		if (LyricsHost.Check(args) is int code) return code;
		var demo = args.Contains("--demo");
		if (Array.FindIndex(args, a => a.StartsWith("--render-", StringComparison.Ordinal)) is var r and >= 0)
			return RenderCli.Run(args[r], args.ElementAtOrDefault(r + 1) ?? ".", demo);
		if (Array.IndexOf(args, RenderCli.CoverCheckFlag) is var c and >= 0)
			return RenderCli.CoverCheck(args.ElementAtOrDefault(c + 1) ?? ".");
		if (ScreenSaverProtocol.HostPid(args) is int scrPid)
		{
			ScreenSaverHost.Run(scrPid);
			return 0;
		}
		if (Array.IndexOf(args, "--taskbar-guard") is var g and >= 0)
			return TaskbarGuard(args.ElementAtOrDefault(g + 1), args.ElementAtOrDefault(g + 2));

		using (var one = new SingleInstance())
		{
			if (!one.IsFirst)
			{
				const string tray = ScreenSaverProtocol.TrayWindowClass;
				if (args.Contains("--quit")) SingleInstance.WakeTheOther(tray, quit: true);
				else if (args.Contains(SingleInstance.WeatherDemoArg)) SingleInstance.AskWeatherDemo(tray);
				else if (args.Contains(SingleInstance.NotificationDemoArg)) SingleInstance.AskNotificationDemo(tray);
				else if (args.Contains(SingleInstance.SaleDemoArg)) SingleInstance.AskSaleDemo(tray);
				else SingleInstance.WakeTheOther(tray);
				return 0;
			}
			// A first start asked to quit has nothing to end.
			if (args.Contains("--quit")) return 0;
			new App(demo)
			{
				Start = args.Contains("--updated") ? StartKind.UpdateRestart : args.Contains(LoginItem.LoginArg) ? StartKind.Login : StartKind.Manual,
				ScreenSaverSettingsAtStart = args.Contains(ScreenSaverProtocol.SettingsArg),
			}.Run();
		}
		// The mutex is let go first, so the new copy is the first one.
		if (App.RestartAfterQuit) Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false })?.Dispose();
		return 0;
	}

	/// Asks the running copy to end and waits for it to let go of the files.
	private static void QuitTheOther(SingleInstance.QuitAsker asker)
	{
		if (SingleInstance.WakeTheOther(ScreenSaverProtocol.TrayWindowClass, quit: true, asker))
			SingleInstance.WaitForTheOtherToEnd(TimeSpan.FromSeconds(10));
	}

	/// Started by TaskbarController before it hides the taskbar's windows: waits for that run (the
	/// same one, by its start time) to end however it ends, and shows the windows again.
	private static int TaskbarGuard(string? pid, string? started)
	{
		if (!int.TryParse(pid, out var id) || !long.TryParse(started, out var at)) return 2;
		try
		{
			using var run = Process.GetProcessById(id);
			if (run.StartTime.ToFileTimeUtc() == at) run.WaitForExit();
		}
		catch (ArgumentException) { }   // already gone
		TaskbarVanish.ShowAll(true, false);
		return 0;
	}
}
