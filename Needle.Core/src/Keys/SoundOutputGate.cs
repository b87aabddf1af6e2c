namespace Needle.Keys;

// Backs off from an output device that is not there; the caller supplies the clock.
public sealed class SoundOutputGate
{
	/// <summary>
	/// Seconds, in the caller's clock.
	/// </summary>
	public const double RetryAfter = 60;
	public bool Down { get; private set; }
	double retryAt;
	bool playFailTold;

	public bool MayTry(double now) => !Down || now >= retryAt;

	// True only for the first failure, so a device that stays unplugged is told about once while it is retried every minute.
	public bool Failed(double now) { bool first = !Down; Down = true; retryAt = now + RetryAfter; return first; }

	// So the first drop after a recovery is told about.
	public bool Opened() { bool was = Down; Down = false; return was; }

	// The first play failure is told about; the rest behind it are the same news.
	public bool PlayFailed() { bool first = !playFailTold; playFailTold = true; return first; }

	// A play that went through lets the next failure be told about again.
	public void Played() => playFailTold = false;

	/// <summary>
	/// Clears the state without touching retryAt, so the next failure is reported as a first one.
	/// </summary>
	public void Reset() { Down = false; playFailTold = false; }
}
