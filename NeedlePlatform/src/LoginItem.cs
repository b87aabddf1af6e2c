using Microsoft.Win32;

namespace Needle.Platform;

/// <summary>Open at Login: the per-user Run entry that starts Needle when the user signs in.</summary>
public static class LoginItem
{
	const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
	const string Name = "Needle";

	/// <summary>The flag the Run entry starts Needle with, so a start at sign-in is told from one by hand.</summary>
	public const string LoginArg = "--login";

	/// <summary>The command the Run entry holds for this copy: its own exe, quoted, with <see cref="LoginArg"/>.</summary>
	public static string StartPath() => "\"" + (Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Needle.exe")) + "\" " + LoginArg;

	public static bool IsOn()
	{
		using var key = Registry.CurrentUser.OpenSubKey(RunKey);
		return key?.GetValue(Name) is string { Length: > 0 };
	}

	public static void Set(bool on, string path)
	{
		using var key = Registry.CurrentUser.CreateSubKey(RunKey, true);
		if (on) key.SetValue(Name, path);
		else key.DeleteValue(Name, false);
	}

	/// <summary>An entry that starts another copy is pointed at <paramref name="path"/>; returns what it held before, or null when nothing moved.</summary>
	public static string? Follow(string path)
	{
		using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
		if (key?.GetValue(Name) is not string { Length: > 0 } was || string.Equals(was, path, StringComparison.OrdinalIgnoreCase)) return null;
		key.SetValue(Name, path);
		return was;
	}
}
