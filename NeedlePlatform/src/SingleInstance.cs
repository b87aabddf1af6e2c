using System;
using System.Security.Principal;
using System.Threading;

namespace Needle.Platform;

/// <summary>
/// Keeping to one copy of Needle per user, and waking or asking the one that's running through
/// registered window messages.
/// </summary>
public sealed class SingleInstance : IDisposable
{
	public const string WeatherDemoArg = "--weather-demo";
	public const string NotificationDemoArg = "--notification-demo";
	public const string SaleDemoArg = "--sale-demo";

	public SingleInstance()
	{
		// The mutex is requested as owned. When it already existed, created is false and this copy
		// does not own it.
		mutex = new Mutex(true, MutexName, out var created);
		IsFirst = created;
	}

	/// <summary>
	/// The name is scoped to the session with Local\ and made unique per user by the SID, or by the
	/// user name when there is no SID.
	/// </summary>
	private static string MutexName => @"Local\Needle.Instance." + (WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName);

	/// <summary>Waiting, on the installer's side, for the other copy to go away and let go of the files.</summary>
	public static bool WaitForTheOtherToEnd(TimeSpan timeout)
	{
		using var mutex = new Mutex(false, MutexName);
		var got = false;
		// An abandoned mutex means the owner ended without releasing it. The wait then owns the
		// mutex, so it counts as the other copy gone.
		try { got = mutex.WaitOne(timeout); } catch (AbandonedMutexException) { got = true; }
		// The mutex is released at once, so the waiting side doesn't hold it.
		if (got) mutex.ReleaseMutex();
		return got;
	}

	public static readonly uint ShowMessage = Native.RegisterWindowMessage("Needle.ShowYourself");

	/// <summary>For `Needle.exe --quit`: a copy asked to end (the installer, the updater, the user).</summary>
	public static readonly uint QuitMessage = Native.RegisterWindowMessage("Needle.Quit");

	/// <summary>Who asked the running copy to quit.</summary>
	public enum QuitAsker { Command, Uninstall, Update }

	/// <summary>WPARAM = what is asked; LPARAM = the caller's pid.</summary>
	public static readonly uint ScreenSaverMessage = Native.RegisterWindowMessage("Needle.ScreenSaver");

	/// <summary>PostMessage to the running copy's window about the screen saver. False if nobody's up to ask.</summary>
	public static bool AskScreenSaver(string windowClass, int what, int pid)
	{
		var other = Native.FindWindow(windowClass, null);
		// From the screen saver's own desktop the window is found on the default one.
		if (other == 0) other = Lock.ScreenSaverLink.OnDefaultDesktop(windowClass);
		// Only the request with the value 2 hands over the foreground.
		if (other != 0 && what == 2) HandForegroundTo(other);
		return other != 0 && Native.PostMessage(other, ScreenSaverMessage, what, pid);
	}

	/// <summary>Lets the other copy's process take the foreground, so its window can come to the front.</summary>
	private static void HandForegroundTo(nint other)
	{
		var pid = 0;
		Native.GetWindowThreadProcessId(other, ref pid);
		if (pid != 0) Native.AllowSetForegroundWindow(pid);
		// And any process, in case the activation comes from elsewhere.
		Native.AllowSetForegroundWindow(-1);
	}

	/// <summary>Posts the running copy's window, found by its class, a show or quit message; false if none is running.</summary>
	public static bool WakeTheOther(string windowClass, bool quit = false,
		QuitAsker asker = QuitAsker.Command)
	{
		var other = Native.FindWindow(windowClass, null);
		// A quit request brings nothing to the front, so the foreground is handed over only for
		// show.
		if (other != 0 && !quit) HandForegroundTo(other);
		return other != 0 && Native.PostMessage(other, quit ? QuitMessage : ShowMessage,
			quit ? (nint)(int)asker : 0, 0);
	}

	/// <summary>Who asked, as a line for the quit reason.</summary>
	public static string QuitReason(nint wParam) => (QuitAsker)(int)wParam switch
	{
		QuitAsker.Uninstall => "another Needle asked (uninstalling)",
		QuitAsker.Update => "another Needle asked (the updater, before swapping the folder)",
		_ => "another Needle asked (Needle.exe --quit)",
	};
	/// <summary>The demo arguments (<see cref="WeatherDemoArg"/>/<see cref="NotificationDemoArg"/>/<see cref="SaleDemoArg"/>) for a second start: a message the running window takes.</summary>
	public static readonly uint WeatherDemoMessage = Native.RegisterWindowMessage("Needle.WeatherDemo");
	public static readonly uint NotificationDemoMessage = Native.RegisterWindowMessage("Needle.NotificationDemo");
	public static readonly uint SaleDemoMessage = Native.RegisterWindowMessage("Needle.SaleDemo");

	/// <summary>PostMessage the running copy's window to start the weather demo; false if nobody's up.</summary>
	public static bool AskWeatherDemo(string windowClass)
	{
		var other = Native.FindWindow(windowClass, null);
		return other != 0 && Native.PostMessage(other, WeatherDemoMessage, 0, 0);
	}

	/// <summary>PostMessage the running copy's window to preview a notification; false if nobody's up.</summary>
	public static bool AskNotificationDemo(string windowClass)
	{
		var other = Native.FindWindow(windowClass, null);
		return other != 0 && Native.PostMessage(other, NotificationDemoMessage, 0, 0);
	}

	/// <summary>PostMessage the running copy's window to start the sale demo; false if nobody's up.</summary>
	public static bool AskSaleDemo(string windowClass)
	{
		var other = Native.FindWindow(windowClass, null);
		return other != 0 && Native.PostMessage(other, SaleDemoMessage, 0, 0);
	}

	private readonly Mutex mutex;

	/// <summary>False when another copy already owns it.</summary>
	public bool IsFirst { get; }

	/// <summary>A mutex must be released by its owner thread; Needle's main thread is the only kind it has.</summary>
	public void Dispose()
	{
		// Only the owner releases the mutex, because ReleaseMutex from a thread that doesn't own
		// it throws.
		if (IsFirst) mutex.ReleaseMutex();
		mutex.Dispose();
	}
}
