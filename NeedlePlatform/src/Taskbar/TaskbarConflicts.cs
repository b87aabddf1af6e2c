using System.Diagnostics;

namespace Needle.Platform.Taskbar;

/// <summary>Other taskbar mods that are running, which restyle the same bar.</summary>
public static class TaskbarConflicts
{
	static readonly (string Process, string Name)[] Known =
	[
		("TranslucentTB", "TranslucentTB"), ("RoundedTB", "RoundedTB"), ("TaskbarX", "TaskbarX"), ("StartAllBackCfg", "StartAllBack"),
		("ExplorerPatcher", "ExplorerPatcher"), ("windhawk", "Windhawk"), ("SmartTaskbar", "SmartTaskbar"), ("Start11", "Start11"),
		("MicaForEveryone", "Mica For Everyone"),
	];

	public static IReadOnlyList<string> Find()
	{
		var found = new List<string>();
		foreach (var (process, name) in Known)
		{
			var running = Process.GetProcessesByName(process);
			if (running.Length > 0) found.Add(name);
			foreach (var p in running) p.Dispose();
		}
		// ExplorerPatcher runs inside Explorer from a dxgi.dll put in the Windows folder.
		if (!found.Contains("ExplorerPatcher") && File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "dxgi.dll")))
			found.Add("ExplorerPatcher");
		return found;
	}
}
