using System;
using System.Linq;
using System.Text.Json;

namespace Needle.Licensing;

/// <summary>
/// A sale, and the times it runs in a given zone. Each of its days offers three shots, at midnight,
/// two in the afternoon and nine in the evening. The sale can be switched off by a file.
/// </summary>
/// <param name="Id">The key the sale goes by, also in the switch file.</param>
/// <param name="Percent">The discount, as a whole number.</param>
/// <param name="Offer">The offer number on a buy link.</param>
/// <param name="Day">The day it falls on.</param>
/// <param name="FixedStart">A fixed start, instead of counting from midnight of its day.</param>
/// <param name="FixedEnd">A fixed end, used together with the fixed start.</param>
/// <param name="Days">How many days it lasts.</param>
public sealed record Sale( string Id, int Percent, string Offer, DateOnly Day, DateTimeOffset? FixedStart = null, DateTimeOffset? FixedEnd = null, int Days = 1 )
{
	/// <summary>
	/// Where a sale is switched off.
	/// </summary>
	public const string SwitchUrl = "https://licence.example/download/windows/promo.json";

	public static readonly Sale BlackFriday2026 = new(Id:"bf2026", Percent:50, Offer:"bf50", Day:new DateOnly(2026,11,27), Days:2);

	/// <summary>The sale to offer now, or none.</summary>
	public static readonly Sale? Current = BlackFriday2026;

	/// <summary>Where each day's three shots start.</summary>
	public static readonly TimeSpan[] Slots = [TimeSpan.Zero, TimeSpan.FromHours(14), TimeSpan.FromHours(21)];

	/// <summary>How often the switch is looked at again.</summary>
	public static readonly TimeSpan SwitchEvery = TimeSpan.FromHours(6);

	/// <summary>How long it waits between its tries at a switch that could not be reached.</summary>
	public static readonly TimeSpan[] SwitchRetries =
	[
		TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15),
		TimeSpan.FromHours(1)
	];

	/// <summary>How long after the computer wakes up it goes back for the switch.</summary>
	public static readonly TimeSpan SwitchAfterWake = TimeSpan.FromMinutes(10);

	/// <summary>How long to wait before trying the switch again, or none once the retries are used up.</summary>
	public static TimeSpan? SwitchRetry( int misses )
	{
		// Misses count from 1: one miss waits 30 seconds, five wait an hour, and zero or six give
		// none.
		return misses < 1 || misses > SwitchRetries.Length ? null : SwitchRetries[misses - 1];
	}


	/// <summary>
	/// Whether what came back from the server says it was not reached: no answer, a server error,
	/// a timeout or too many requests.
	/// </summary>
	public static bool AskMissed( int? status )
	{
		// These statuses count as not reached and lead to a retry. Any other status is an answer.
		return status is null or >= 500 or 408 or 429;
	}


	/// <summary>The shots a sale of this many days gives.</summary>
	public int SlotCount => Math.Max(1, Days) * Slots.Length;


	/// <summary>The same sale, fixed to start at a given moment and last the given length.</summary>
	public Sale Everywhere( DateTimeOffset start, TimeSpan length )
	{
		return this with { FixedStart = start, FixedEnd = start + length };
	}


	/// <summary>
	/// When the sale starts and ends: its fixed times if it has both, otherwise midnight of its day
	/// to midnight after its last day, in the given zone.
	/// </summary>
	public (DateTimeOffset start, DateTimeOffset end) Window( TimeZoneInfo zone )
	{
		// Only a start and end together replace the day-based window. A start alone still moves
		// the shots.
		if ( FixedStart is { } begins && FixedEnd is { } ends ) return (begins, ends);
		DateTime midnight = Day.ToDateTime(TimeOnly.MinValue);
		// Two days from 27 November run until midnight starting 29 November in the zone.
		return (At(midnight, zone), At(midnight.AddDays(Math.Max(1, Days)), zone));
	}


	/// <summary>Whether the sale runs at <paramref name="now"/>.</summary>
	public bool Runs( DateTimeOffset now, TimeZoneInfo zone )
	{
		(DateTimeOffset start, DateTimeOffset end) = Window(zone);
		// The end is excluded, so the sale is over at the very moment it closes.
		return now >= start && now < end;
	}


	public TimeSpan? Left( DateTimeOffset now, TimeZoneInfo zone )
	{
		return Runs(now, zone) ? Window(zone).end - now : null;
	}


	/// <summary>When shot <paramref name="slot"/> opens, counted from the sale's start.</summary>
	public DateTimeOffset SlotStart( int slot, TimeZoneInfo zone )
	{
		// Shot 4 of three per day is day 1 plus 14 hours.
		TimeSpan offset = TimeSpan.FromDays(slot / Slots.Length) + Slots[slot % Slots.Length];
		// With a fixed start, shots are counted in elapsed time, not local clock time.
		return FixedStart is { } begins ? begins + offset : At(Day.ToDateTime(TimeOnly.MinValue) + offset, zone);
	}


	/// <summary>
	/// The latest shot that has opened while the sale runs, unless it was already shown.
	/// </summary>
	/// <param name="shown">Bits set for shots already shown, by <see cref="Shown"/>.</param>
	/// <returns>The shot a pill is due for, or <c>-1</c> if none.</returns>
	public int SlotDue( DateTimeOffset now, TimeZoneInfo zone, int shown )
	{
		if ( !Runs(now, zone) ) return -1;
		(_, DateTimeOffset end) = Window(zone);
		// Walks back from the last shot, so only the latest opened shot is considered.
		for ( int slot = SlotCount - 1; slot >= 0; slot-- )
		{
			DateTimeOffset start = SlotStart(slot, zone);
			// Skips shots not yet open, and any that fall on or after a fixed end that cuts the
			// sale short.
			if ( start > now || start >= end ) continue;
			// If the latest shot was already shown, nothing is due, even when earlier shots were
			// not.
			return (shown & (1 << slot)) != 0 ? -1 : slot;
		}
		return -1;
	}


	/// <summary>Marks a shot, and every one before it, as shown.</summary>
	public static int Shown( int shown, int slot )
	{
		// Shot 2 sets bits 0 to 2, giving 0b111.
		return shown | ((1 << (slot + 1)) - 1);
	}


	/// <summary>The wait until there is something new to show, a shot opening or the sale starting or closing, or none once nothing is ahead.</summary>
	public TimeSpan? UntilNextChange( DateTimeOffset now, TimeZoneInfo zone )
	{
		(DateTimeOffset start, DateTimeOffset end) = Window(zone);
		TimeSpan? next = null;
		void Take( DateTimeOffset at )
		{
			TimeSpan away = at - now;
			// Only times strictly ahead count; a change at this very moment is passed over.
			if ( away > TimeSpan.Zero && (next is null || away < next) ) next = away;
		}
		Take(start);
		for ( int slot = 0; slot < SlotCount; slot++ )
		{
			DateTimeOffset begins = SlotStart(slot, zone);
			// Shots at or after the end are left out, as SlotDue never shows them.
			if ( begins < end ) Take(begins);
		}
		Take(end);
		return next;
	}


	/// <summary>
	/// Whether the switch file leaves this sale on: false if it sets the sale to "off", true otherwise,
	/// or <c>null</c> if the file is empty or not a JSON object.
	/// </summary>
	public bool? SwitchedOn( string json )
	{
		if ( string.IsNullOrWhiteSpace(json) ) return null;
		try
		{
			using JsonDocument document = JsonDocument.Parse(json);
			if ( document.RootElement.ValueKind != JsonValueKind.Object ) return null;
			// Anything but the string "off" for this sale's key leaves it on, including a missing
			// key or a non-string value.
			return !(document.RootElement.TryGetProperty(Id, out JsonElement value)
			         && value.ValueKind == JsonValueKind.String
			         && string.Equals(value.GetString()?.Trim(), "off", StringComparison.OrdinalIgnoreCase));
		}
		catch ( JsonException )
		{
			// Not JSON - no answer from this file.
			return null;
		}
	}


	/// <summary>
	/// How much is left, as hours, minutes and seconds, rounded up to the whole second.
	/// </summary>
	public static (long hours, long minutes, long seconds) Clock( TimeSpan left )
	{
		double seconds = left.TotalSeconds;
		// Nudged down a hair, so a rounding error does not read as one more second.
		long whole = Math.Max(0L, (long)Math.Ceiling(seconds - 1e-9));
		return (whole / 3600L, (whole % 3600L) / 60L, (whole % 60L));
	}


	/// <summary>The clock, as <see cref="Clock"/> reads it, printed as hours, minutes and seconds.</summary>
	public static string Countdown( TimeSpan left )
	{
		(long hours, long minutes, long seconds) = Clock(left);
		// Invariant, so the digits do not change with the user's culture.
		return FormattableString.Invariant($"{hours:00}:{minutes:00}:{seconds:00}");
	}


	/// <summary>How long until the countdown shows the next second.</summary>
	public static TimeSpan UntilNextTick( TimeSpan left )
	{
		return TrialBanner.UntilNextTick(left);
	}


	/// <summary>
	/// A civil time taken in a zone, those that never occur pushed on to the first that does.
	/// </summary>
	static DateTimeOffset At( DateTime local, TimeZoneInfo zone )
	{
		// Moves a time that the clock skips forward 15 minutes at a time, for at most 24 hours.
		for ( int push = 0; push < 24 * 4; push++ )
		{
			if ( !zone.IsInvalidTime(local) ) break;
			local = local.AddMinutes(15);
		}
		// A time that occurs twice takes the larger offset, which is its first occurrence.
		TimeSpan offset = zone.IsAmbiguousTime(local) ? zone.GetAmbiguousTimeOffsets(local).Max() : zone.GetUtcOffset(local);
		return new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), offset);
	}
}
