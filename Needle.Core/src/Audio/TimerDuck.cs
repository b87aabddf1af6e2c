using System.Text.Json.Serialization;
namespace Needle.Audio;
/// <summary>
/// Pure: what the timer does to your volume while its sound plays. Every playing application drops to
/// 35%, and holds there a moment after the sound stops, to hide the player's own wind-down.
/// </summary>
public static class TimerDuck
{
	/// <summary>Every playing application drops to this share of where it was.</summary>
	public const double Factor = 0.35;
	/// <summary>
	/// Floor for the hold, so even a very short sound keeps the dip long enough to ease.
	/// </summary>
	public static readonly TimeSpan Fade = TimeSpan.FromMilliseconds(150);
	/// <summary>
	/// Cap for the hold, also used when the sound's length is unknown.
	/// </summary>
	public static readonly TimeSpan MaxHold = TimeSpan.FromSeconds(3);
	/// <summary>What it took is remembered this long, not forever: older saves are dropped.</summary>
	public static readonly TimeSpan Forget = TimeSpan.FromDays(7);
	/// <summary>How close an application may be to where we left it, and still be it.</summary>
	public const double Tolerance = 0.02;
	/// <summary>
	/// Everything that was actually playing drops to <see cref="Factor"/>, except ourselves (the
	/// sound is what makes it heard). Muted applications were truly silent already: ducking them would
	/// turn them up and let them play when they unmute later.
	/// </summary>
	public static IReadOnlyList<DuckedApp> Plan(IReadOnlyList<AppAudio> apps, string ownKey, double alarmVolume)
	{
		// At zero the alarm is silent, so nothing is ducked.
		if (alarmVolume <= 0) return Array.Empty<DuckedApp>();
		var ducked = new List<DuckedApp>();
		ducked.AddRange(from a in apps
			where a.Active && !a.Muted && a.Volume > 0.001 && a.Key != ownKey
			select new DuckedApp(a.Key, a.Volume, a.Volume * Factor));
		// Copied into a fresh array so callers get a list they cannot add to.
		return [.. ducked];
	}
	/// <summary>
	/// How long applications stay down after the sound stops: the sound's own length, no shorter than
	/// <see cref="Fade"/> and capped at <see cref="MaxHold"/>; unknown means the cap.
	/// </summary>
	public static TimeSpan Hold(TimeSpan? sound) => sound is { } s && s <= MaxHold
		? s < Fade ? Fade : s
		: MaxHold;
	/// <summary>
	/// Where the dip is at time <paramref name="t"/> (0..1) between its two levels, on a smoothstep:
	/// eased, so neither the drop nor the rise starts or ends with a click.
	/// </summary>
	public static double Level(double from, double to, double t)
	{
		// Clamping keeps a late or early tick from overshooting either level.
		t = Math.Clamp(t, 0, 1);
		// Smoothstep 3t² − 2t³ has zero slope at both ends. Example: from 1.0 to 0.35 at t = 0.5
		// gives 1.0 − 0.65 × 0.5 = 0.675.
		return from + (to - from) * t * t * (3 - 2 * t);
	}
	/// <summary>
	/// Whether an application is still where we left it. Anywhere between the two levels counts: a
	/// ramp that gets killed mid-way is ours still, and restoring from there is right, while an
	/// application somebody moved on their own is not and must not be stored over.
	/// </summary>
	public static bool StillOurs(double current, double lo, double hi)
		=> current >= Math.Min(lo, hi) - Tolerance && current <= Math.Max(lo, hi) + Tolerance;
	// ── across a restart ─────────────────────────────────────────────────────
	//
	// What the timer took, written to disk as it takes it, so a restart does not forget it.
	/// <summary>
	/// Turn what was saved into what to put back. Anything the user moved since is theirs and is left
	/// alone. Anything no longer present goes to `gone`. A save older than <see cref="Forget"/> yields
	/// nothing at all.
	/// </summary>
	public static (IReadOnlyList<DuckedApp> restore, IReadOnlyList<DuckedApp> gone) Recover(
		IReadOnlyList<DuckedApp> saved, DateTimeOffset savedAt, DateTimeOffset now, IReadOnlyList<AppAudio> apps)
	{
		// A save exactly Forget old is still used; only strictly older ones are dropped, and then
		// nothing is reported as gone either.
		if (now - savedAt > Forget)
		{
			return (Array.Empty<DuckedApp>(), Array.Empty<DuckedApp>());
		}
		var restore = new List<DuckedApp>();
		var gone = new List<DuckedApp>();
		foreach (var d in saved)
		{
			// Only the first app with a matching key is checked, so duplicate keys in apps are
			// judged by the first one.
			AppAudio? app = apps.FirstOrDefault(a => a.Key == d.Key);
			// An app that is present but moved by the user lands in neither list and is left
			// alone.
			if (app is null) gone.Add(d);
			else if (StillOurs(app.Volume, d.Ducked, d.Before)) restore.Add(d);
		}
		return (restore, gone);
	}
}
