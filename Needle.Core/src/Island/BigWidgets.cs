namespace Needle.Island;

public static class BigWidgets
{
	// Its symbol in the menus.
	public static string Symbol(BigWidget w) => w switch
	{
		BigWidget.Calendar => "calendar",
		BigWidget.Weather => "cloud.sun.fill",
		BigWidget.Notes => "note.text",
		BigWidget.Timer => "timer",
		_ => "checklist",
	};

    // Parsed case-insensitively; an unknown name falls back to the calendar.
    public static BigWidget Parse(string s) => Enum.TryParse<BigWidget>(s, true, out var parsed) ? parsed : BigWidget.Calendar;
	/// <summary>
	/// The lowercase name, which Parse reads back case-insensitively.
	/// </summary>
	public static string Key(BigWidget w) => w.ToString().ToLowerInvariant();
}

// One day of the calendar strip: by default three days either side of the given day.
public sealed record CalendarDay(DateTime Date, string Letter, int Number, bool Today, int Offset)
{
    /// <summary>
    /// Offsets run from -each to each, so the default gives seven days centered on day.
    /// </summary>
    public static IReadOnlyList<CalendarDay> Around(DateTime day, DateTime today, int each = 3) =>
        Enumerable.Range(-each, 2 * each + 1).Select(i =>
        {
            var d = day.Date.AddDays(i);
            // The invariant culture keeps the letter independent of the user's language; Monday
            // gives "M".
            return new CalendarDay(d, d.ToString("ddd", System.Globalization.CultureInfo.InvariantCulture)[..1], d.Day, d == today.Date, i);
        }).ToList();
}

// The calendar panel's next appointment: its title, its start, whether it lasts all day, and its color.
public sealed record CalendarEvent(string Title, DateTimeOffset Start, bool AllDay, uint Color);
