namespace Needle.Hardware;

// Tells one click on the ring from a double: a click within the double-click time
// of the last one is a double; otherwise the last one stands alone, unless
// something was already done for it.
public sealed class CircleClicks
{
    public CircleClicks(long doubleClickTime)
    {
        // The time is floored at 100 so that a zero or negative system setting still leaves a
        // window for a double.
        doubleTime = Math.Max(100, doubleClickTime);
    }

    public long DoubleTime => doubleTime;

    public CircleClick Click(long now, bool acted = false)
    {
        // A second click clears the pending one: inside the window it makes a double; outside it,
        // the old click is settled and the new one waits in its place.
        if (waiting is { } last)
        {
            waiting = null;
            if (now - last.at <= doubleTime) return CircleClick.Double;
            waiting = (now, acted);
            // When the earlier click already acted, nothing more is reported for it.
            return last.fired ? CircleClick.Wait : CircleClick.SingleThenWait;
        }
        waiting = (now, acted);
        return CircleClick.Wait;
    }

    // Whether there is a pause in flight to run out and when, so the host can
    // ask the timer to ring at that moment instead of asking twice a second.
    public long? Due => waiting is { } w && !w.fired ? w.at + doubleTime : null;

    // The wait is over: said once, and only if nothing was already done in it.
    public bool Elapsed(long now)
    {
        // Clears the pending click, so a later call for the same click returns false.
        if (waiting is { } w && now - w.at >= doubleTime)
        {
            waiting = null;
            return !w.fired;
        }
        return false;
    }

    public void Cancel() => waiting = null;

    private readonly long doubleTime;
    private (long at, bool fired)? waiting;
}
