namespace Needle.Island;

public sealed class SecondClick
{
	// The buttons whose press swaps what sits under the pointer.
	public static bool Swaps(string button) =>
		button == "timer.gear" || button == "alarm.done" || button == "timer.reset";

    (string action, uint pressedAt, Rect area, uint doubleClickTime)? last;

    public void Swapped(string button, uint pressedAt, Rect area, uint doubleClickTime) =>
        last = (button, pressedAt, area, doubleClickTime);

    // The swapped button, when this press lands in its area within the double-click time; forgets it either way.
    public string? Ignore(uint at, double x, double y)
    {
        // Nothing remembered means the press is handled normally.
        if (last is not var (action, pressedAt, area, doubleClickTime)) return null;

        // A remembered swap applies to one press only.
        last = null;
        // Unsigned subtraction keeps the elapsed time right across a tick-count wrap.
        return at - pressedAt <= doubleClickTime && area.Contains(x, y) ? action : null;
    }

    public void Cancel() => last = null;
}
