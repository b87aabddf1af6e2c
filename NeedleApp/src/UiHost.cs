using System.Diagnostics;
using Needle.Ipc;
using Needle.Platform;

namespace Needle.App;

/// <summary>
/// Everything visible is NeedleUi: the picker, the mini window and the tray menu run in
/// that separate child process. This class starts it, on a click or ahead of one, talks
/// to it over the pipe and sends it the state.
/// </summary>
public sealed class UiHost : IDisposable
{
	private readonly UiPipe pipe;
	private readonly Func<UiMessage> state;
	private Process? process;
	private bool startedAhead;
	private UiMessage? waiting;
	private DateTime askedAt;
	private bool firstShow;
	// Everything runs on this queue.
	private readonly Windows.System.DispatcherQueue queue;

	// Hello is how UiHost knows a NeedleUi is ready: until one said hello, a connected
	// pipe doesn't mean much, so a show waits for it. going is set while NeedleUi says
	// it is shutting down.
	private bool helloSeen, helloSinceLaunch, going;
	/// <summary>
	/// The last show sent and when: one that reached a NeedleUi on its way out is started
	/// again in a fresh one.
	/// </summary>
	private UiMessage? lastShow;
	private long lastShowAt;
	private bool launching;

	// How long Process.Start took to start NeedleUi's process, measured on its thread.
	private long launchMs;
	private DateTime helloAt;
	private bool disposed;
	/// <summary>Which NeedleUi this one started, and how.</summary>
	private string how = "";

	/// <summary>The show this process was started for, retried once if the process ends before its hello.</summary>
	private UiMessage? launchedFor;
	private readonly UiPrestart prestart = new();

	private bool retried;

	public UiHost(Windows.System.DispatcherQueue queue, Func<UiMessage> state)
	{
		this.state = state;
		this.queue = queue;
		// Pipe callbacks are moved onto the queue, so all the state here is touched from one
		// thread only.
		pipe = UiPipe.Serve(didThis => queue.TryEnqueue(() => Guard.Run("ui: a request", didThis)));
		pipe.Received += Received;
		// A closed pipe voids any pending show, the hello and the resend window. launchedFor and
		// retried stay as they are for Ended.
		pipe.Disconnected += () =>
		{
			prestart.Ended(Environment.TickCount64);
			waiting = null;
			helloSeen = going = false;
			lastShow = null;
			Disconnected?.Invoke();
		};
	}

	/// <summary>Messages from NeedleUi that the tray handles itself.</summary>
	public event System.Action<UiMessage>? Request;

	/// <summary>The pipe to NeedleUi closed.</summary>
	public event System.Action? Disconnected;

	private void Received(UiMessage m)
		=> Guard.Run(m.Type == "command" ? "ui: command " + m.Name : "ui: " + m.Type, () => Handle(m));

	private void Handle(UiMessage m)
	{
		string did = m.Type;
		if (did == "hello")
		{
			Request?.Invoke(m);

			// A process started by the click opens its show from its arguments, so it gets the
			// foreground right here even though no show was waiting.
			if (waiting is null && how == "started by the click" && askedAt != default) AllowForeground();
			// The state goes first, then whatever show waited for this hello.
			pipe.Send(state());
			helloSeen = helloSinceLaunch = true;
			going = false;
			retried = false;
			// Only the wait in front of a show is worth dating.
			if (askedAt != default) helloAt = DateTime.Now;
			if (waiting is { } show)
			{
				waiting = null;
				AllowForeground();
				Sent(show);
			}
		}
		else if (did == "going")
		{
			going = true;
			helloSeen = false;
			// A show sent just before NeedleUi said it's going would close with it: start another for it.
			if (lastShow is { } resent && Environment.TickCount64 - lastShowAt < 2000)
			{
				lastShow = null;
				Needle.Diagnostics.Log.Info("ui: " + resent.Name + " reached a NeedleUi on its way out; starting another");
				Start(resent);
			}
		}
		else if (did == "shown")
		{
			lastShow = null;
			// Logs how long the show took from the click to the screen.
			if (askedAt != default)
			{
				string ready = how == "started by the click" && m.Ms is { } up
					? $", process up {up:F0} ms" : "";
				// The hello timing is only logged when NeedleUi was started by this click and its
				// hello came after the click.
				string helloBefore = how == "started ahead of it" || how == "running"
					|| helloAt < askedAt ? ""
					: $", Windows started its process in {launchMs} ms, its hello {(helloAt - askedAt).TotalMilliseconds:F0} ms after the click";
				Needle.Diagnostics.Log.Info($"ui: {m.Name} on screen {(DateTime.Now - askedAt).TotalMilliseconds:F0} ms after the click (NeedleUi {how}{ready}{helloBefore})");
				// Clearing askedAt keeps later messages from logging timings against this click.
				askedAt = default;
			}
		}
		else Request?.Invoke(m);
	}

	/// <summary>The name of the window about to be shown.</summary>
	public event Action<string>? Showing;

	/// <summary>
	/// Shows one of NeedleUi's windows: sent right away when it is running and said hello,
	/// else it waits for the one starting, or a NeedleUi is started for it.
	/// </summary>
	public void Show(string name, int[]? anchor = null, string? text = null)
	{
		Guard.Run("ui: showing", () => Showing?.Invoke(name));

		// Setting askedAt dates the click for the timing log, and prestart.Used marks the ahead
		// start as having served a click.
		askedAt = DateTime.Now;
		prestart.Used();
		UiMessage show = new() { Type = "show", Name = name, Anchor = anchor, Text = text };
		bool alive = process is { HasExited: false };
		// A NeedleUi that said it's going isn't asked to show anything.
		if (pipe.Connected && helloSeen && !going)
		{
			how = firstShow && startedAhead ? "started ahead of it" : "running";
			firstShow = false;
			AllowForeground();
			Sent(show);
			return;
		}
		// One is starting or connected but hasn't said hello: the show waits for its hello.
		if (!going && (launching || alive || pipe.Connected))
		{
			// A process started ahead opens no show by itself, so the show must wait for its
			// hello.
			if (startedAhead) { waiting = show; how = "started ahead of it, still starting"; firstShow = false; } // the click reuses the one started ahead
			// A process started for this same show opens it by itself.
			else if (launchedFor?.Name != show.Name) waiting = show;
			return;
		}
		Start(show);
	}

	private void Sent(UiMessage show)
	{
		pipe.Send(show);
		lastShow = show;
		lastShowAt = Environment.TickCount64;
	}

	/// <summary>Starts a NeedleUi that opens the show by itself.</summary>
	private void Start(UiMessage show)
	{
		string? exe = FindUi();
		if (exe is null) { Needle.Diagnostics.Log.Error("ui: NeedleUi.exe not found"); return; }
		how = "started by the click";
		startedAhead = firstShow = false;
		waiting = null;
		launchedFor = show;
		string args = "--pipe " + UiPipe.OwnName + " --show " + show.Name
			+ (show.Anchor is { } at ? " --anchor " + string.Join(',', at) : "")
			+ (show.Text is { } text ? " --text " + Quote(text) : "");
		Launch(exe, args, ahead: false);
		// Clearing going after Launch lets the new process's hello and shows go through.
		going = false;
	}

	/// <summary>
	/// Starts NeedleUi ahead of a click, while the pointer is on the tray icon, when the
	/// settings allow it and none is running or starting.
	/// </summary>
	public void Prestart(bool mini)
	{
		if (!Needle.Settings.Performance.Current.StartUiAhead) return;
		// Nothing is started ahead while another is starting, connected or alive, or while
		// prestart says no, for instance after recent failures.
		if (launching || pipe.Connected || process is { HasExited: false } || !prestart.MayStart(Environment.TickCount64)) return;
		string? exe = FindUi();
		if (exe is null) return;
		prestart.Started();
		startedAhead = firstShow = true;
		waiting = null;
		launchedFor = null;
		Launch(exe, "--pipe " + UiPipe.OwnName + " " + (mini ? "--prestart mini" : "--prestart"), ahead: true);
	}

	/// <summary>Process.Start runs off the tray's thread; what came of it returns through the queue.</summary>
	private void Launch(string exe, string args, bool ahead)
	{
		launching = true;
		// process is cleared until Launched sets it, so a stale process's Exited is ignored by
		// Ended.
		process = null;
		helloSinceLaunch = false;
		long began = Environment.TickCount64;
		Task.Run(() =>
		{
			Process? started;
			Exception? err = null;
			try { started = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false }) ?? throw new InvalidOperationException("no process"); }
			catch (Exception e) { started = null; err = e; }
			long ms = Environment.TickCount64 - began; // the process existing, not its first chance to run
			if (!queue.TryEnqueue(() => Guard.Run("ui: NeedleUi started", () => Launched(started, err, ms, ahead))))
			{
				// The tray's thread is already through shutdown: this callback will never
				// fire, so the process isn't kept.
				started?.Dispose();
			}
		});
	}

	private void Launched(Process? exe, Exception? err, long ms, bool ahead)
	{
		launching = false;
		launchMs = ms;
		if (disposed) return;        // the tray quit before it came up
		if (exe is null)
		{
			Needle.Diagnostics.Log.Error("ui: NeedleUi.exe didn't start", err);
			if (ahead) prestart.Failed(Environment.TickCount64);
			// A click waited on the one started ahead: start one for it now.
			if (ahead && waiting is { } pending) { waiting = null; Start(pending); return; }
			// One started for a click is tried once more.
			if (!ahead && !retried && (waiting ?? launchedFor) is { } again) { waiting = null; RetryOnce(again); return; }
			waiting = null;
			return;
		}
		process = exe;

		string slow = ms >= 1000 ? " (slow: Windows checking a new exe? antivirus, Smart App Control)" : "";
		Needle.Diagnostics.Log.Info(ahead
			? $"ui: started ahead of a click (the pointer on the tray icon), its process in {ms} ms{slow}"
			: $"ui: NeedleUi started by the click, its process in {ms} ms{slow}");
		try
		{
			exe.EnableRaisingEvents = true;
			// Exited fires on a pool thread, so it too is moved onto the queue.
			exe.Exited += (_, _) => queue.TryEnqueue(() => Guard.Run("ui: NeedleUi ended", () => Ended(exe)));
		}
		catch (InvalidOperationException) { } // ended in the instant between its start and this
	}

	/// <summary>
	/// A NeedleUi that ended before it said hello: a show waiting for it starts another,
	/// else the show it was started for is retried once.
	/// </summary>
	private void Ended(Process exe)
	{
		// Only the latest process that ended before its hello counts. Older processes, or one that
		// already said hello, are ignored.
		if (exe != process || helloSinceLaunch) return;
		int code = 0;
		try { code = exe.ExitCode; } catch (InvalidOperationException) { }
		Needle.Diagnostics.Log.Warn($"ui: NeedleUi {exe.Id} ended before it said hello (exit 0x{code:X8})");
		process = null;
		if (startedAhead) prestart.Failed(Environment.TickCount64);
		if (waiting is { } pending)
		{
			waiting = null;
			// A click-started process that dies with a show waiting uses up the retry, so the
			// restart here isn't retried again.
			if (!startedAhead) retried = true;
			Start(pending);
			return;
		}
		if (!startedAhead && !retried && launchedFor is { } again) RetryOnce(again);
	}

	/// <summary>Starts NeedleUi again for the show in 2 s, unless one is up or starting by then.</summary>
	private void RetryOnce(UiMessage show)
	{
		retried = true;
		Needle.Diagnostics.Log.Info("ui: starting NeedleUi again for " + show.Name + " in 2 s");
		var timer = queue.CreateTimer();
		timer.Interval = TimeSpan.FromSeconds(2);
		timer.IsRepeating = false;
		timer.Tick += (_, _) =>
		{
			timer.Stop();
			Guard.Run("ui: starting NeedleUi again", () =>
			{
				// By the time the timer fires, a newer start or connection may already serve the
				// show.
				if (disposed || launching || process is { HasExited: false } || pipe.Connected) return;
				Start(show);
			});
		};
		timer.Start();
	}

	/// <summary>
	/// Hands the foreground right on to NeedleUi's process, which can't bring its window
	/// to the front by itself.
	/// </summary>
	private void AllowForeground()
	{
		// Passing -1 gives any process the right when this one isn't alive. The call fails if the
		// tray itself has no right to hand on.
		if (Native.AllowSetForegroundWindow(process is { HasExited: false } live ? live.Id : -1)) return;
		Needle.Diagnostics.Log.Info("ui: no foreground right to hand on to NeedleUi (no click or key of the person's just now)");
	}

	public void Tell(UiMessage m)
	{
		if (pipe.Connected) pipe.Send(m);
	}

	public void Publish()
	{
		if (pipe.Connected) pipe.Send(state());
	}

	/// <summary>Wraps one argument so the started process reads it back whole.</summary>
	private static string Quote(string s)
	{
		var sb = new System.Text.StringBuilder("\"");
		int slashes = 0;
		foreach (char c in s)
		{
			if (c == '\\') { slashes++; continue; }
			sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
			slashes = 0;
			sb.Append(c);
		}
		sb.Append('\\', slashes * 2).Append('"');
		return sb.ToString();
	}

	private static string? FindUi()
	{
		string beside = Path.Combine(AppContext.BaseDirectory, "NeedleUi.exe");
		if (File.Exists(beside)) return beside;
		// A development build uses the UI project's release output.
		string built = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "Needle.Ui", "bin", "Release",
			"net10.0-windows10.0.26100.0", "win-x64", "NeedleUi.exe"));
		return File.Exists(built) ? built : null;
	}

	public void Dispose()
	{
		disposed = true;
		// "bye" goes first so NeedleUi learns the tray is quitting before the pipe closes.
		pipe.Send(new UiMessage { Type = "bye" });
		pipe.Dispose();
	}
}
