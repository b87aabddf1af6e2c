namespace Needle.Island;

// The rules of the notification bell, independent of the machine.
public static class NotificationBellRules
{
	// Windows builds the bell is known to work on.
	public const int Windows10 = 19045;
	public const int Windows11 = 22000;
	public const int Windows11Newest = 26999;

    /// <summary>
    /// Windows 10 only at exactly build 19045; Windows 11 across the whole range.
    /// </summary>
    public static bool Supported(int build) => build == Windows10 || build is >= Windows11 and <= Windows11Newest;

    /// <summary>
    /// Only builds below Windows 11 report a count in the name.
    /// </summary>
    public static bool HearsCount(int build) => build < Windows11;

    /// <summary>
    /// The first run of digits in the name, or null when there are none.
    /// </summary>
    public static int? NewCount(string? name)
    {
        if (string.IsNullOrEmpty(name)) return null;

        int i = 0;
        while (i < name.Length && !char.IsDigit(name[i])) i++;
        if (i == name.Length) return null;

        long count = 0;
        // Stops growing past a million so the cast to int cannot overflow; "abc 12 x" gives 12.
        while (i < name.Length && char.IsDigit(name[i]) && count < 1_000_000)
        {
            count = count * 10 + (int)char.GetNumericValue(name[i]);
            i++;
        }
        return (int)count;
    }

    // Worth reading when there was no name before, or the count has not dropped (a missing count reads as zero).
    public static bool WorthReading(string? before, string? after) =>
        before is null || (NewCount(after) ?? 0) >= (NewCount(before) ?? 0);
}
