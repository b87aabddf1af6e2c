using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Needle.Diagnostics;
using Needle.Licensing;
using Windows.Foundation;
using Windows.UI.Notifications;
using Windows.UI.Notifications.Management;

namespace Needle.Platform;

/// <summary>Windows notifications received, mirrored onto the island by <c>NotificationStore</c>.</summary>
public sealed class NotificationListener : IDisposable
{
	// E_ELEMENTNOTFOUND: what a process without package identity gets when it asks for the event.
	private const int ElementNotFound = unchecked((int)0x80070490);

	public enum Access { Unavailable, Denied, Allowed }

	private readonly UserNotificationListener listener = UserNotificationListener.Current;
	/// <summary>
	/// The count is capped at 1, so any number of rings while a read is running leave one more read
	/// pending. The callback swallows the SemaphoreFullException that extra releases throw.
	/// </summary>
	private readonly SemaphoreSlim rung = new(0, 1);
	private readonly Island.NotificationSeen seen = new();
	private readonly Island.NotificationBellFuse fuse = new();
	private readonly Stopwatch clock = Stopwatch.StartNew();
	private bool subscribed;
	private CancellationTokenSource? poll;
	private static readonly TimeSpan DevPollGap = TimeSpan.FromSeconds(2);

	[DllImport("shell32.dll")]
	private static extern int SHQueryUserNotificationState(out int state);

	// QUNS_ACCEPTS_NOTIFICATIONS
	private const int QunsAcceptsNotifications = 5;

	/// <summary>
	/// Whether Windows is holding banners back: true while it says it doesn't accept notifications
	/// (a full-screen app, presentation mode, focus assist). False when it can't be asked.
	/// </summary>
	public static bool Quiet()
	{
		try
		{
			// The state is only meaningful when the call returns S_OK (0). Any other result reads
			// as not quiet.
			return SHQueryUserNotificationState(out var state) == 0
				&& state != QunsAcceptsNotifications;
		}
		catch (Exception) { return false; }
	}

	public event Action<WindowsNotification>? Arrived;

	/// <summary>Raised once the stand-in bell has been turned off for the rest of the run.</summary>
	public event Action? BellBlown;

	/// <summary>Opens the app a toast came from: a path to an exe as it is, anything else through the shell's Apps folder.</summary>
	public static void OpenApp(string appId)
	{
		if (appId.Length == 0) return;
		try
		{
			// Only a path that ends in .exe and exists is started directly. Anything else is
			// treated as an app id and opened through the Apps folder.
			var target = appId.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(appId)
				? appId : $"shell:AppsFolder\\{appId}";
			Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
		}
		catch (Exception e) { Log.Info("notifications: its app didn't open (" + e.Message + ")"); }
	}

	public static Access Probe(ref bool bannersOnly)
	{
		bannersOnly = false;
		try
		{
			var listener = UserNotificationListener.Current;
			if (listener.GetAccessStatus() == UserNotificationListenerAccessStatus.Denied)
				return Access.Denied;
			// A developer's build that polls needs no event.
			if (DevPoll) return Access.Allowed;
			// Subscribing once shows whether the event is offered at all; without identity it
			// throws ElementNotFound.
			TypedEventHandler<UserNotificationListener, UserNotificationChangedEventArgs> wake = (_, _) => { };
			// Subscribing and unsubscribing straight away tests whether the event is offered,
			// without leaving a handler behind.
			listener.NotificationChanged += wake;
			listener.NotificationChanged -= wake;
			return Access.Allowed;
		}
		catch (Exception e) when (e.HResult == ElementNotFound)
		{
			if (!NotificationBell.Supported) return Access.Unavailable;
			bannersOnly = !Island.NotificationBellRules.HearsCount(NotificationBell.Build);
			return Access.Allowed;
		}
		catch (Exception e)
		{
			Log.Info($"notifications: not offered ({e.HResult:X8} {e.Message})");
			return Access.Unavailable;
		}
	}

	public async Task<Access> StartAsync()
	{
		try
		{
			var status = listener.GetAccessStatus();
			// Access is requested only while Windows has no answer yet. An earlier Denied is not
			// asked again.
			if (status == UserNotificationListenerAccessStatus.Unspecified)
				status = await listener.RequestAccessAsync();
			if (status != UserNotificationListenerAccessStatus.Allowed)
			{
				Log.Info($"notifications: Windows says {status}");
				return Access.Denied;
			}
			// A second start while any of the three sources runs changes nothing.
			if (subscribed || poll != null || bell != null) return Access.Allowed;

			try
			{
				listener.NotificationChanged += Changed;
				// This is set only after the subscription succeeded, so a throw on the line above
				// leaves Stop with nothing to remove.
				subscribed = true;
				Log.Info("notifications: listening");
				return Access.Allowed;
			}
			catch (Exception e) when (e.HResult == ElementNotFound)
			{
				// Unsigned and unpackaged (running from the repo): no identity, so no event. A
				// developer's build polls; a user's gets a stand-in bell.
				if (DevPoll)
				{
					poll = new CancellationTokenSource();
					// The token is taken now, so the loop keeps it after Stop has nulled the
					// field.
					var token = poll.Token;
					_ = Task.Run(() => Poll(token));
					Log.Info("notifications: a developer's build asks every 2 s (no identity)");
					return Access.Allowed;
				}
				if (!NotificationBell.Supported)
				{
					Log.Info($"notifications: Windows tells only a packaged Needle of new ones (no identity), and the stand-in isn't known on build {NotificationBell.Build}");
					return Access.Unavailable;
				}
				// Setting up the bell runs on the pool, off the caller's thread.
				return await Task.Run(StartBell) ? Access.Allowed : Access.Unavailable;
			}
		}
		catch (Exception e)
		{
			Log.Warn("notifications: " + e.Message);
			return Access.Unavailable;
		}
	}

	public void Stop()
	{
		if (subscribed)
		{
			try { listener.NotificationChanged -= Changed; }
			catch (Exception e) { Log.Info("notifications: " + e.Message); }
			subscribed = false;
		}
		poll?.Cancel();
		poll = null;
		StopBell();
	}

	public void Dispose() => Stop();

	/// <summary>True when the stand-in bell hears the banners but not the count.</summary>
	public bool BannersOnly => bell is { HearsCount: false };

	// The stand-in bell for builds without identity, and what cancels its reads.
	private NotificationBell? bell;
	private CancellationTokenSource? reads;

	public void ExplorerRestarted() => bell?.ExplorerRestarted();

	private bool StartBell()
	{
		// The callback only rings; the reads run one at a time on their own task, never on the
		// bell's thread.
		var bell = new NotificationBell(
			() => { try { rung.Release(); } catch (SemaphoreFullException) { } },
			BellFailed);
		if (!bell.Start())
		{
			bell.Stop();
			Log.Warn("notifications: the stand-in bell couldn't be set up");
			return false;
		}
		var cancel = new CancellationTokenSource();
		// The fields are filled only after Start succeeded. A bell that failed to start is stopped
		// and never stored.
		this.bell = bell;
		reads = cancel;
		_ = Task.Run(() => ReadOnRing(cancel.Token));
		Log.Info($"notifications: no identity — a stand-in bell asks for each read ({(bell.HearsCount ? "the count and the banner" : "the banner only")})");
		return true;
	}

	private void StopBell()
	{
		// The exchange lets Stop and a Blow from the read task race without stopping or cancelling
		// twice.
		Interlocked.Exchange(ref bell, null)?.Stop();
		Interlocked.Exchange(ref reads, null)?.Cancel();
	}

	/// <summary>One read for the bell, then one per ring — one at a time, whatever rang the quicker.</summary>
	private async Task ReadOnRing(CancellationToken cancel)
	{
		try
		{
			// The first read comes before any ring, so what is already in the center is taken in.
			await ReadCenter(cancel).ConfigureAwait(false);
			while (!cancel.IsCancellationRequested)
			{
				// Cancellation ends the wait by throwing, which leaves the loop.
				await rung.WaitAsync(cancel).ConfigureAwait(false);
				await ReadCenter(cancel).ConfigureAwait(false);
			}
		}
		catch (OperationCanceledException) { }
	}
	/// <summary>One read of the center: only what hasn't been read before comes out. Off the UI thread: the read can take a moment and sends nothing when there is nothing new.
	///<para>A read that finds nothing new, fails or takes too long counts against the fuse.</para></summary>
	private async Task ReadCenter(CancellationToken cancel)
	{
		try
		{
			var all = await listener.GetNotificationsAsync(NotificationKinds.Toast).AsTask(cancel)
				.WaitAsync(Island.NotificationBellFuse.ReadTimeout, cancel).ConfigureAwait(false);
			// This local is a list of (id, creation time) pairs. The field of the same name
			// decides which of them are fresh.
			var seen = all.Select(n => (n.Id, created: CreatedAt(n))).ToList();
			var fresh = this.seen.Fresh(seen, DateTimeOffset.Now).ToHashSet();
			// Any read that completes is reported to the fuse, even one that finds nothing new.
			fuse.Worked();
			if (fresh.Count == 0)
			{
				if (fuse.Empty(clock.Elapsed)) Blow($"more than {20} reads in a minute found nothing new");
				return;
			}
			// Fresh toasts go out oldest first.
			foreach (var n in all.Where(n => fresh.Contains(n.Id)).OrderBy(CreatedAt))
			{
				var wn = Read(n);
				if (wn != null) Arrived?.Invoke(wn);
			}
		}
		catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
		catch (TimeoutException) { BellFailed($"a read took longer than {Island.NotificationBellFuse.ReadTimeout.TotalSeconds:0} s"); }
		catch (Exception e) { BellFailed($"a read failed ({e.HResult:X8})"); }
	}

	// When the creation time can't be read, now stands in for it.
	private static DateTimeOffset CreatedAt(UserNotification n)
	{
		try { return n.CreationTime; }
		catch (Exception) { return DateTimeOffset.Now; }
	}

	private void BellFailed(string what)
	{
		Log.Warn("notifications: the stand-in bell — " + what);
		if (fuse.Failed()) Blow($"{3} failures in a row");
	}

	/// <summary>Turns the stand-in bell off for the rest of the run and says so.</summary>
	private void Blow(string why)
	{
		Log.Warn($"notifications: the stand-in bell is off until Needle starts again ({why}); Island › Notifications is hidden");
		StopBell();
		BellBlown?.Invoke();
	}

	/// <summary>Maybe on any thread; nothing may escape the handler.</summary>
	private void Changed(UserNotificationListener sender, UserNotificationChangedEventArgs e)
	{
		// Only additions are raised; removals are ignored.
		if (e.ChangeKind != UserNotificationChangedKind.Added) return;
		try
		{
			var n = sender.GetNotification(e.UserNotificationId);
			// A notification that is gone by the time it is fetched is skipped.
			var wn = n == null ? null : Read(n);
			if (wn != null) Arrived?.Invoke(wn);
		}
		catch (Exception e2) { Log.Info("notifications: one not read (" + e2.Message + ")"); }
	}

	/// <summary>For unpackaged builds, which get no event. GetNotificationsAsync(Toast) after a
	/// GetAccessStatus of Allowed is the supported query (MSDN: UserNotificationListener).</summary>
	private async Task Poll(CancellationToken cancel)
	{
		// The first pass only records the ids. Toasts already present when polling starts are
		// never raised.
		HashSet<uint>? seen = null;
		try
		{
			while (!cancel.IsCancellationRequested)
			{
				var items = await listener.GetNotificationsAsync(NotificationKinds.Toast).AsTask(cancel).ConfigureAwait(false);
				var now = items.Select(n => n.Id).ToHashSet();
				if (seen != null)
				{
					foreach (var n in items.Where(n => !seen.Contains(n.Id)))
					{
						var wn = Read(n);
						if (wn != null) Arrived?.Invoke(wn);
					}
				}
				// The set is replaced, not extended, so a dismissed id drops out. If that id shows
				// up again it is raised again.
				seen = now;
				await Task.Delay(DevPollGap, cancel).ConfigureAwait(false);
			}
		}
		catch (OperationCanceledException) { }
		catch (Exception e) { Log.Warn("notifications: the developer's poll stopped (" + e.Message + ")"); }
	}

	private static WindowsNotification? Read(UserNotification n)
	{
		// Only the ToastGeneric binding is read; a toast without one is skipped.
		var binding = n.Notification?.Visual?.GetBinding(KnownNotificationBindings.ToastGeneric);
		if (binding == null) return null;
		// A missing text becomes an empty string, so positions in the list are kept.
		var texts = binding.GetTextElements().Select(t => t.Text ?? "").ToList();
		var appId = ""; var appName = "";
		// If the app info can't be read, the toast is still delivered, with an empty id and name.
		try { appId = n.AppInfo?.AppUserModelId ?? ""; appName = n.AppInfo?.DisplayInfo?.DisplayName ?? ""; }
		catch (Exception e) { Log.Info("notifications: no app info (" + e.Message + ")"); }
		return new WindowsNotification(n.Id, appId, appName, texts);
	}

	/// <summary>Polling only in a developer's build, and only when the environment variable asks for it.</summary>
	private static bool DevPoll => SignedBuild.DevBuild
	                               && Environment.GetEnvironmentVariable("NEEDLE_NOTIFICATIONS_POLL") == "1";
}
