using System.Diagnostics;
using Needle.Island;
using Windows.ApplicationModel.Appointments;

namespace Needle.Platform.M9;

/// <summary>The day's events from the Windows calendar (AppointmentStore), when Windows lets Needle read it.</summary>
public static class CalendarSource
{
	/// <summary>Physical: the calendar was read. Denied: Windows or the user refused. Unavailable: there is no calendar store here.</summary>
	public enum Access { Physical, Denied, Unavailable }

	public static async Task<(Access Access, IReadOnlyList<CalendarEvent> Events)> DayAsync(DateTime day)
	{
		AppointmentStore? store;
		try { store = await AppointmentManager.RequestStoreAsync(AppointmentStoreAccessType.AllCalendarsReadOnly); }
		catch (UnauthorizedAccessException) { return (Access.Denied, []); }
		catch (Exception) { return (Access.Unavailable, []); }
		if (store is null) return (Access.Denied, []);
		var calendars = (await store.FindAppointmentCalendarsAsync()).ToDictionary(c => c.LocalId);
		var found = await store.FindAppointmentsAsync(day.Date, TimeSpan.FromDays(1));
		var events = found
			.Select(a => new CalendarEvent(a.Subject ?? "", a.StartTime, a.AllDay,
				calendars.TryGetValue(a.CalendarId, out var c) ? (uint)(c.DisplayColor.A << 24 | c.DisplayColor.R << 16 | c.DisplayColor.G << 8 | c.DisplayColor.B) : 0xFF3B82F6))
			.OrderByDescending(e => e.AllDay).ThenBy(e => e.Start).ToList();
		return (Access.Physical, events);
	}

	/// <summary>Opens the Calendar app, where access can be given.</summary>
	public static void OpenCalendar() => Process.Start(new ProcessStartInfo("outlookcal:") { UseShellExecute = true })?.Dispose();
}
