using System.Globalization;

namespace Needle.ScreenSaver;

/// <summary>The idle periods Needle's screen saver setting offers, and its fallback.</summary>
public static class ScreenSaverChoices
{
	/// <summary>The fallback when no offered value applies.</summary>
	public const int DefaultMinutes = 5;

	/// <summary>The idle periods in minutes the setting offers.</summary>
	public static readonly int[] Minutes = [1, 2, 3, 5, 10, 15, 30];

	/// <summary>The value the setting acts on: an offered one, else DefaultMinutes.</summary>
	public static int Effective(int minutes) => Minutes.Contains(minutes) ? minutes : DefaultMinutes;

	/// <summary>The offered value nearest Windows' own timeout, or DefaultMinutes when Windows had no other saver active.</summary>
	public static int FromWindows(ScreenSaverValues before)
	{
		// The fallback also applies when Windows' saver is already Needle's, so its own timeout is
		// never read back as the user's earlier choice.
		if (before.Active?.Trim() != "1" || string.IsNullOrWhiteSpace(before.Exe) || ScreenSaverKeeper.IsOurs(before.Exe)
			|| !int.TryParse(before.TimeOut?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) || seconds <= 0)
			return DefaultMinutes;
		// OrderBy is stable, so a tie goes to the smaller value. 240 seconds is 60 away from both
		// 3 and 5 minutes, and gives 3.
		return Minutes.OrderBy(m => Math.Abs(m * 60 - seconds)).First();
	}
}
