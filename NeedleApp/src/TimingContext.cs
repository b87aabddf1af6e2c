using System.Diagnostics;

namespace Needle.App;

/// <summary>
/// A synchronization context that hands every continuation on to the one it wraps and adds up the
/// milliseconds those continuations kept the thread busy, until it is stopped.
/// </summary>
sealed class TimingContext(SynchronizationContext? outer) : SynchronizationContext
{
	double busy;
	bool stopped;

	/// <summary>The milliseconds the thread spent on the timed work so far.</summary>
	public double Busy => busy;

	/// <summary>Counts time spent outside a continuation, such as the work's synchronous start.</summary>
	public void Add(double ms)
	{
		if (!stopped) busy += ms;
	}

	/// <summary>Stops counting; later continuations still run, untimed.</summary>
	public void Stop() => stopped = true;

	public override void Post(SendOrPostCallback d, object? state)
	{
		if (outer != null) outer.Post(Timed, (d, state));
		else ThreadPool.QueueUserWorkItem(_ => Timed((d, state)));
	}

	public override void Send(SendOrPostCallback d, object? state)
	{
		if (outer != null) outer.Send(Timed, (d, state));
		else Timed((d, state));
	}

	public override SynchronizationContext CreateCopy() => this;

	void Timed(object? item)
	{
		var (d, state) = ((SendOrPostCallback, object?))item!;
		// The continuation runs with this context current, so its own awaits come back here too.
		var before = Current;
		SetSynchronizationContext(this);
		long start = Stopwatch.GetTimestamp();
		try { d(state); }
		finally
		{
			Add(Stopwatch.GetElapsedTime(start).TotalMilliseconds);
			SetSynchronizationContext(before);
		}
	}
}
