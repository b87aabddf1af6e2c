using System.Runtime.InteropServices;

namespace Needle.Platform.Input;

/// <summary>One key going down or up: its virtual key, and whether Ctrl, Alt or Win was held (a shortcut, not typing).</summary>
public readonly record struct KeyStroke(int Vk, bool Down, bool Shortcut);

/// <summary>
/// A low-level keyboard hook (WH_KEYBOARD_LL) on its own thread, shared by named listeners. It is in
/// place only while someone listens; keys are only looked at, never swallowed.
/// </summary>
public sealed class KeyboardHook : IDisposable
{
	const int WH_KEYBOARD_LL = 13;
	const uint WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104, WM_QUIT = 0x12, LLKHF_INJECTED = 0x10;
	readonly Dictionary<string, Action<KeyStroke>> listeners = [];
	readonly Native.HookProc proc;
	Thread? thread;
	uint threadId;

	public KeyboardHook() => proc = OnKey;

	/// <summary>While true, strokes reach nobody (a full-screen game has the keyboard).</summary>
	public bool Paused { get; set; }

	/// <summary>Listens under <paramref name="name"/>; null stops that listener. The hook goes once nobody listens.</summary>
	public void Listen(string name, Action<KeyStroke>? listener)
	{
		bool stop;
		lock (listeners)
		{
			if (listener is null) listeners.Remove(name);
			else listeners[name] = listener;
			if (listeners.Count > 0 && thread is null) Start();
			stop = listeners.Count == 0 && thread is not null;
		}
		// Stopped outside the lock: a key on the hook's thread may be waiting for it.
		if (stop) Stop();
	}

	void Start()
	{
		using var ready = new ManualResetEventSlim();
		thread = new Thread(() =>
		{
			threadId = Native.GetCurrentThreadId();
			var hook = Native.SetWindowsHookEx(WH_KEYBOARD_LL, proc, Native.GetModuleHandle(null), 0);
			ready.Set();
			while (Native.GetMessage(out var m, 0, 0, 0) > 0) { Native.TranslateMessage(in m); Native.DispatchMessage(in m); }
			if (hook != 0) Native.UnhookWindowsHookEx(hook);
		}) { IsBackground = true, Name = "Keyboard hook" };
		thread.Start();
		ready.Wait();
	}

	void Stop()
	{
		Native.PostThreadMessage(threadId, WM_QUIT, 0, 0);
		thread?.Join(1000);
		thread = null;
	}

	nint OnKey(int code, nint wParam, nint lParam)
	{
		if (code >= 0 && !Paused)
		{
			var info = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
			if ((info.flags & LLKHF_INJECTED) == 0)
			{
				bool down = (uint)wParam is WM_KEYDOWN or WM_SYSKEYDOWN;
				bool shortcut = Held(0x11) || Held(0x12) || Held(0x5B) || Held(0x5C);   // Ctrl, Alt, left and right Win
				var stroke = new KeyStroke((int)info.vkCode, down, shortcut);
				Action<KeyStroke>[] now;
				lock (listeners) now = [.. listeners.Values];
				foreach (var listener in now)
					try { listener(stroke); }
					catch (Exception e) { Needle.Diagnostics.Log.Error("keyboard hook", e); }
			}
		}
		return Native.CallNextHookEx(0, code, wParam, lParam);
	}

	static bool Held(int vk) => (Display.DisplayNative.GetAsyncKeyState(vk) & 0x8000) != 0;

	public void Dispose()
	{
		lock (listeners) listeners.Clear();
		if (thread is not null) Stop();
	}
}
