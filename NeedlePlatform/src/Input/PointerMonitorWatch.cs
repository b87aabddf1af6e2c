namespace Needle.Platform.Input;

/// <summary>Tells once when the pointer leaves the armed monitor's bounds; watches through <see cref="RawMouse"/> only while on and armed.</summary>
public sealed class PointerMonitorWatch : IDisposable
{
	readonly Action left;
	readonly RawMouse.Listener listener;
	Native.RECT? bounds;
	bool on;

	public PointerMonitorWatch(Action left)
	{
		this.left = left;
		listener = RawMouse.Shared.Listen(Moved, () => on && bounds is not null);
	}

	public bool On
	{
		get => on;
		set { on = value; listener.Sync(); }
	}

	public void Arm(Native.RECT monitor)
	{
		bounds = monitor;
		listener.Sync();
	}

	public void Disarm()
	{
		bounds = null;
		listener.Sync();
	}

	void Moved()
	{
		var p = new Native.POINT();
		if (bounds is not { } b || !Native.GetCursorPos(ref p)) return;
		if (p.X >= b.Left && p.X < b.Right && p.Y >= b.Top && p.Y < b.Bottom) return;
		Disarm();
		left();
	}

	public void Dispose() => listener.Dispose();
}
