using System.Runtime.InteropServices;
using Microsoft.Win32;
using Needle.Taskbar;

namespace Needle.Platform.Taskbar;

/// <summary>
/// Windows 11 keeps new tray icons behind the arrow; each icon's entry under Control Panel\NotifyIconSettings
/// has an IsPromoted value that puts it on the taskbar. Needle's entries are promoted once each, and what
/// they were before is kept (Software\Needle\TrayPromoted), so a later choice of the person's stands.
/// </summary>
public static class TrayPromote
{
	const string Settings = @"Control Panel\NotifyIconSettings";
	const string Kept = @"Software\Needle\TrayPromoted";

	public static bool Supported
	{
		get
		{
			using var key = Registry.CurrentUser.OpenSubKey(Settings);
			return key is not null;
		}
	}

	/// <summary>Promotes Needle's entries not handled before; returns how many of Needle's icons are on the taskbar.</summary>
	public static int Promote(string exe)
	{
		using var settings = Registry.CurrentUser.OpenSubKey(Settings, true);
		if (settings is null) return 0;
		using var kept = Registry.CurrentUser.CreateSubKey(Kept, true);
		var entries = settings.GetSubKeyNames().Select(name =>
		{
			using var entry = settings.OpenSubKey(name);
			return new NotifyIconEntry(name, entry?.GetValue("ExecutablePath") as string, entry?.GetValue("IsPromoted") as int?);
		}).ToList();
		var done = kept.GetValueNames().ToHashSet();
		foreach (var (key, before) in TrayPromotion.ToPromote(entries, exe, done, KnownFolder))
		{
			using var entry = settings.OpenSubKey(key, true);
			entry?.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
			kept.SetValue(key, before);
		}
		var now = settings.GetSubKeyNames().Select(name =>
		{
			using var entry = settings.OpenSubKey(name);
			return new NotifyIconEntry(name, entry?.GetValue("ExecutablePath") as string, entry?.GetValue("IsPromoted") as int?);
		}).Where(e => e.IsPromoted == 1);
		return TrayPromotion.CountNeedle(now, exe, KnownFolder);
	}

	static string KnownFolder(Guid id)
	{
		if (Native.SHGetKnownFolderPath(in id, 0, 0, out var path) < 0) return null!;
		try { return Marshal.PtrToStringUni(path)!; }
		finally { Native.CoTaskMemFree(path); }
	}
}
