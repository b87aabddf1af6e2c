using System.Runtime.InteropServices;

namespace Needle.Platform.Input;

/// <summary>
/// Mouse movement from raw input (WM_INPUT with RIDEV_INPUTSINK, so it arrives whatever window is in
/// front) on one hidden window and thread for the process. Raw input is registered only while a
/// listener says it is listening, so an idle pointer costs nothing.
/// </summary>
public sealed class RawMouse
{
	const uint WM_INPUT = 0x00FF, RIDEV_INPUTSINK = 0x100, RIDEV_REMOVE = 0x1, WM_APP_SYNC = 0x8002;
	static readonly Lazy<RawMouse> shared = new(() => new RawMouse());
	readonly List<Listener> listeners = [];
	readonly Sink sink;
	bool registered;

	public static RawMouse Shared => shared.Value;

	RawMouse()
	{
		using var made = new ManualResetEventSlim();
		Sink? window = null;
		new Thread(() =>
		{
			window = new Sink(this);
			made.Set();
			NativeWindow.RunLoop();
		}) { IsBackground = true, Name = "Raw mouse" }.Start();
		made.Wait();
		sink = window!;
	}

	/// <summary>A listener: <paramref name="report"/> runs on the mouse's thread for each move while <paramref name="listening"/> says yes.</summary>
	public Listener Listen(Action report, Func<bool> listening)
	{
		var listener = new Listener(this, report, listening);
		lock (listeners) listeners.Add(listener);
		listener.Sync();
		return listener;
	}

	/// <summary>Registers or drops raw input to match whether anyone listens; run on the mouse's thread.</summary>
	void Sync()
	{
		bool want;
		lock (listeners) want = listeners.Any(l => l.Listening());
		if (want == registered) return;
		var device = new Native.RAWINPUTDEVICE { usUsagePage = 1, usUsage = 2, dwFlags = want ? RIDEV_INPUTSINK : RIDEV_REMOVE, hwndTarget = want ? sink.Handle : 0 };
		if (Native.RegisterRawInputDevices(in device, 1, (uint)Marshal.SizeOf<Native.RAWINPUTDEVICE>())) registered = want;
	}

	void Moved()
	{
		Listener[] now;
		lock (listeners) now = [.. listeners];
		foreach (var l in now)
			if (l.Listening())
				try { l.Report(); }
				catch (Exception e) { Needle.Diagnostics.Log.Error("raw mouse", e); }
	}

	sealed class Sink : NativeWindow
	{
		readonly RawMouse owner;

		public Sink(RawMouse owner)
		{
			this.owner = owner;
			Create("Needle.RawMouse", 0, 0, 0, 0, 0, 0);
		}

		protected override nint? OnMessage(uint msg, nint wParam, nint lParam)
		{
			if (msg == WM_INPUT) { owner.Moved(); return null; }
			if (msg == WM_APP_SYNC) { owner.Sync(); return 0; }
			return null;
		}
	}

	public sealed class Listener : IDisposable
	{
		readonly RawMouse owner;
		internal readonly Action Report;
		readonly Func<bool> listening;
		Timer? later;
		bool gone;

		internal Listener(RawMouse owner, Action report, Func<bool> listening)
		{
			this.owner = owner;
			Report = report;
			this.listening = listening;
		}

		internal bool Listening() => !gone && listening();

		/// <summary>Takes in a change of whether this listener listens.</summary>
		public void Sync() => Native.PostMessage(owner.sink.Handle, WM_APP_SYNC, 0, 0);

		/// <summary>Runs <paramref name="then"/> once after <paramref name="wait"/>; false when the listener has gone.</summary>
		public bool After(TimeSpan wait, Action then)
		{
			if (gone) return false;
			later?.Dispose();
			later = new Timer(_ => { if (!gone) then(); }, null, wait, Timeout.InfiniteTimeSpan);
			return true;
		}

		public void Dispose()
		{
			gone = true;
			later?.Dispose();
			lock (owner.listeners) owner.listeners.Remove(this);
			Sync();
		}
	}
}
