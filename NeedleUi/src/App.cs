using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Needle.Diagnostics;
using Needle.Ipc;
using Needle.Licensing;
using Needle.Platform;
using Needle.Settings;
using Needle.Updates;
using Needle.Ui.Gallery;
using Needle.Ui.Sheets;

namespace Needle.Ui;

/// <summary>
/// The Needle Interface: the tray's mini window and its sheets, kept in step with Needle over a pipe,
/// and gone again once nothing has been shown for a while.
/// </summary>
public partial class App : Microsoft.UI.Xaml.Application
{
   /// <summary>How long the Interface stays after its last window closes, at the best settings.</summary>
   public static readonly TimeSpan IdleExit = Performance.Best.UiIdleExit;

   /// <summary>How long a pre-started Interface waits for a click before it leaves, at the best settings.</summary>
   public static readonly TimeSpan PrestartExit = Performance.Best.UiPrestartExit;

   /// <summary>How long after a window closes the Interface gives memory back, at the best settings.</summary>
   public static readonly TimeSpan TrimAfter = Performance.Best.UiTrimAfter;

   static readonly byte[] HelperPublicKey = Convert.FromBase64String("OIOX0Kpx6mNkrGVxr6K/ZWerRZW/QK43LtNyjWn9x8g=");

   public static App Current_ => (App)Current;

   /// <summary>What Needle last said — the HUD's only copy of it.</summary>
   public static UiMessage State { get; private set; } = new UiMessage { Type = "state" };

   public static event Action<string>? IslandSeen;
   public static event Action? StateChanged;
   public static event Action<IReadOnlyDictionary<string, double>>? PeaksChanged;
   public static event Action<PreviewMessage>? PreviewArrived;

   UiPipe? pipe;
   DispatcherQueue queue = null!;
   DispatcherQueueTimer? idle;
   MiniWindow? mini;
   CodeSheet? code;
   WelcomeSheet? welcome;
   WhatsNewSheet? whatsNew;
   LockInviteWindow? invite;
   UpdateWindow? update;
   MixerWindow? mixer;
   WallpaperWindow? wallpapers;
   int[]? trayAnchor;
   bool prestarted;
   long prestartedAt;
   bool quitting;

   readonly TaskCompletionSource firstState = new();
   readonly Coalescer<UiMessage> latest = new();
   readonly HashSet<object> watchers = new(), sheetsUp = new(), islandHidden = new();

   /// <summary>The licence status, where "activated" stands only on a grant signed with the helper's key.</summary>
   public static string? EntitledStatus()
   {
      var status = State.Licence?.Status;
      if (status != "activated") return status;

      byte[]? grant = null;
      try
      {
         // A grant that is missing, empty or not valid base64 leaves the array null, and a null
         // grant fails the signature check.
         if (State.Licence?.Grant is { Length: > 0 } text) grant = Convert.FromBase64String(text);
      }
      catch (FormatException) { }

      // Any "activated" status without a grant signed by the helper key is reported as
      // "trialOver"; every other status is returned as it is.
      return GrantGate.IsSignedGrant(grant, HelperPublicKey) ? status : "trialOver";
   }

   public App()
   {
      Startup.Mark("app");
      InitializeComponent();
      Startup.Mark("xaml");
      // A sheet or the island is not the whole of the Interface — one dissolving popup must not end it.
      UnhandledException += (_, e) => { Log.Error("ui: unhandled", e.Exception); e.Handled = true; };
   }

   protected override async void OnLaunched(LaunchActivatedEventArgs args)
   {
      queue = DispatcherQueue.GetForCurrentThread();
      var env = Environment.GetCommandLineArgs().Skip(1).ToArray();
      // A render run draws its pictures and leaves; it has no Needle and no pipe.
      if (RenderCli.Job(env) is { } job)
      {
         await RenderCli.Run(job.Flag, job.Folder);
         Exit();
         return;
      }
      prestarted = env.Contains("--prestart");
      if (prestarted)
         // A pre-started Interface has no window until clicked; its time to live counts from here.
         prestartedAt = Environment.TickCount64;

      var window = prestarted ? null : Arg(env, "--show");
      Log.Info($"ui: {string.Join(' ', env)}");

      // No window is still an Interface: hide on demand, leave at idle.
      idle = queue.CreateTimer();
      idle.IsRepeating = false;
      idle.Tick += (_, _) => { if (!AnyWindowShown) Quit(prestarted ? "started ahead of a click that never came" : "idle"); };

      // Build the window before the pipe: it is needed whether or not Needle is there to talk to, and a failed
      // connection must not be the reason someone clicking the icon gets nothing.
      if (!prestarted) Show(window ?? "mini", ParseAnchor(env), Arg(env, "--text"));

      var server = int.Parse(Arg(env, "--pipe") ?? throw new InvalidOperationException("needle had no pipe to give the interface"));
      var pipeName = UiPipe.Named(server);

      // Needle ending without a word ends the Interface too.
      try
      {
         var needle = Process.GetProcessById(server);
         needle.EnableRaisingEvents = true;
         // Quit runs on the dispatcher, because Exited is raised on another thread.
         needle.Exited += (_, _) => queue.TryEnqueue(() => Quit($"Needle.exe {server} ended"));
      }
      catch (ArgumentException) { Quit($"Needle.exe {server} ended"); }

      try
      {
         await Task.Run(async () =>
         {
            var connected = await UiPipe.ConnectAsync(Post, pipeName, 5000, p =>
            {
               pipe = p;
               p.Received += Handle;
               p.Disconnected += () => Quit("Needle.exe went");
            });
            connected.Send(new UiMessage { Type = "hello" });
            return connected;
         });
      }
      catch (Exception e)
      {
         Log.Error("ui: connecting", e);
         Quit("nothing to talk to");
      }

      // Waits at most AskWhilePrestarting for the first state; when it does not come, only a
      // warning is logged and the Interface keeps running.
      if (!await FirstState(MiniWindow.AskWhilePrestarting)) Log.Warn("ui: nothing said first by the start-out window's end");

      // With no window on screen, this starts the idle or pre-start exit timer.
      if (!AnyWindowShown) WindowClosed();
   }

   /// <summary>Work that must run on the window's thread, from another thread (the pipe's reader).</summary>
   void Post(Action a) => queue.TryEnqueue(() =>
   {
      try { a(); }
      catch (Exception e) { Log.Error("ui: a message failed at " + e.StackTrace?.Split('\n').FirstOrDefault()?.Trim(), e); }
   });

   /// <summary>Restarts a pre-started Interface's time to live, counted from when it started.</summary>
   void ArmPrestartExit()
   {
      if (!prestarted || idle is null || AnyWindowShown) return;
      idle.Stop();
      // A pre-started Interface lives for the budget from its start, not from this call: with a 30
      // s budget and 12 s already gone, the timer is set to 18 s. Time already past the budget
      // leaves a negative span, which is clamped to 1 ms so the timer still fires and the exit
      // happens at once.
      var left = Performance.For(State.Settings).UiPrestartExit - TimeSpan.FromMilliseconds(Environment.TickCount64 - prestartedAt);
      idle.Interval = left > TimeSpan.FromMilliseconds(1) ? left : TimeSpan.FromMilliseconds(1);
      idle.Start();
   }

   /// <summary>Waits for Needle's first state, and says whether it came.</summary>
   async Task<bool> FirstState(TimeSpan most)
   {
      if (!firstState.Task.IsCompleted) await Task.WhenAny(firstState.Task, Task.Delay(most));
      return firstState.Task.IsCompleted;
   }

   internal static string? Arg(string[] argv, string name)
   {
      int i = Array.IndexOf(argv, name);
      // A value that starts with "--" is the next flag, so the argument counts as missing.
      return i < 0 || i + 1 >= argv.Length || argv[i + 1].StartsWith("--", StringComparison.Ordinal) ? null : argv[i + 1];
   }

   internal static int[]? ParseAnchor(string[] argv)
   {
      int i = Array.IndexOf(argv, "--anchor");
      if (i < 0 || i + 1 >= argv.Length) return null;
      var spot = argv[i + 1]
         .Split(',')
         .Select(s => int.TryParse(s, out var n) ? n : 0)
         .ToArray();

      return spot.Length == 4 ? spot : null;
   }

   void Handle(UiMessage m)
   {
      switch (m.Type)
      {
         case "state":
            if (quitting) break;
            // Read before the result is set below, so the pre-start countdown is armed once, on
            // the first state only.
            var launch = !firstState.Task.IsCompleted;
            if (State.Settings is null) Startup.Mark("state");
            // Artwork travels only with a track change: later pushes for the same track carry none and keep the one held.
            if (m.Artwork is null && State.Artwork is not null && m.Track?.ArtworkKey == State.Track?.ArtworkKey) m.Artwork = State.Artwork;
            // A push older than the interface's last settings change must not undo that change.
            if (m.Seq.GetValueOrDefault() < settingsSeq && State.Settings is not null) m.Settings = State.Settings;

            // A push without mixer data keeps the last mixer seen, so the mixer window does not go
            // blank between updates.
            m.Mixer ??= State.Mixer;
            State = m;
            Performance.Use(m.Settings);
            StateChanged?.Invoke();
            firstState.TrySetResult();
            if (launch) ArmPrestartExit();
            break;
         case "show":
            if (quitting) break;
            Show(m.Name ?? "mini", m.Anchor, m.Text);
            break;
         case "peaks":
            if (m.Peaks is not null && !quitting) PeaksChanged?.Invoke(m.Peaks);
            break;
         case "island":
            if (m.Name is not null) IslandSeen?.Invoke(m.Name);
            break;
         case "preview":
            if (!quitting && Previews.Answered(m) is { } wanted) PreviewArrived?.Invoke(wanted);
            break;
         case "bye":
            Quit("bye");
            break;
      }
   }

   /// <summary>Sends a message to Needle, after whatever is still held back for it.</summary>
   public void Send(UiMessage m)
   {
      // Held messages go first so Needle sees changes in the order they were made; a plain Send
      // must not overtake a settings change still waiting in the coalescer.
      foreach (var held in latest.Flush(Environment.TickCount64)) SendNow(held);
      SendNow(m);
   }

   void SendNow(UiMessage m)
   {
      SentToNeedle++;
      pipe?.Send(m);
   }

   /// <summary>Messages the Interface has sent to Needle, counted at the one sending path.</summary>
   internal int SentToNeedle { get; private set; }

   /// <summary>Like Send, but running a window's run-away talk together — only the last value in each window matters to Needle.</summary>
   public void SendLatest(string key, UiMessage m)
   {
      // Offer may hand back earlier messages that are now due; they are sent here rather than left
      // waiting for the timer.
      foreach (var held in latest.Offer(key, m, Environment.TickCount64)) SendNow(held);
      if (!latest.Holding) return;
      // The one pending refresh, armed while something waits and let go when nothing is.
      if (latestTimer is null)
      {
         latestTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
         latestTimer.Interval = TimeSpan.FromMilliseconds(33);
         latestTimer.IsRepeating = true;
         latestTimer.Tick += (_, _) =>
         {
            foreach (var ui in latest.Due(Environment.TickCount64)) SendNow(ui);
            // The timer stops once nothing is held and is restarted by the next SendLatest, so it
            // does not tick while the Interface is idle.
            if (!latest.Holding) latestTimer.Stop();
         };
      }
      if (!latestTimer.IsRunning) latestTimer.Start();
   }

   DispatcherQueueTimer? latestTimer;

   /// <summary>Says goodbye to Needle and ends the process, killing it should Exit hang.</summary>
   void Quit(string why)
   {
      Log.Info("ui: closing (" + why + ")");
      foreach (var held in latest.Flush(Environment.TickCount64)) SendNow(held);
      // Sent only once; a second Quit still flushes the pipe but sends no second "going".
      if (!quitting) SendNow(new UiMessage { Type = "going" });
      // The notice has to land before the process goes.
      pipe?.Flush(TimeSpan.FromMilliseconds(250));
      // Everything above runs on each call so late held messages still reach Needle; teardown and
      // the kill timer happen only on the first call.
      if (quitting) return;
      quitting = true;
      try { mini?.ForgetIdentity(); }
      catch (Exception e) { Log.Warn("ui: the mini app's identity stayed (" + e.Message + ")"); }
      mixer?.Unhook();
      try { Exit(); } catch (Exception e) { Log.Error("ui: exit", e); }

      // Runs off the dispatcher so it still fires if Exit leaves the UI thread blocked.
      _ = Task.Run(async () =>
      {
         await Task.Delay(TimeSpan.FromSeconds(2));
         Log.Info("ui: still up 2 s after Exit — ended");
         // Exit hung somewhere; the user clicked quit, so the process ends anyway.
         Process.GetCurrentProcess().Kill(); // Exit hung somewhere; the user clicked quit — do the job
      });
   }

   /// <summary>Adopts a state given in-process — the same assignment a pushed "state" makes, no pipe involved.</summary>
   internal static void Pose(UiMessage m)
   {
      State = m;
      Performance.Use(m.Settings);
      StateChanged?.Invoke();
   }

   /// <summary>Adopts meter peaks given in-process, as a pushed "peaks" would.</summary>
   internal static void PosePeaks(Dictionary<string, double> peaks) => PeaksChanged?.Invoke(peaks);

   /// <summary>Counts who draws the meters, and tells Needle when the first starts watching or the last stops.</summary>
   public void WatchPeaks(object who, bool on)
   {
      // The set ignores duplicates, so the same watcher added twice, or removed when never added,
      // does not send a message; only crossing between zero and one sends.
      bool was = watchers.Count > 0;
      if (on) watchers.Add(who); else watchers.Remove(who);

      bool now = watchers.Count > 0;
      if (now != was) Send(new UiMessage { Type = "command", Name = "mixer.watch", Arg = now ? 1 : 0 });
   }

   /// <summary>A notch sheet up or gone: tells Needle when the first goes up or the last goes away, and likewise for sheets that hide the island.</summary>
   public void NotchSheetUp(object who, bool up)
   {
      bool was = sheetsUp.Count > 0;
      if (up) sheetsUp.Add(who); else sheetsUp.Remove(who);
      bool now = sheetsUp.Count > 0;
      if (now != was) Send(new UiMessage { Type = "command", Name = "island.sheet", Arg = now ? 1 : 0 });

      // Only sheets that hide the island are counted here, in their own set, so "island.hidden"
      // follows those alone while "island.sheet" follows every sheet.
      if (who is NotchSheetWindow { HidesIsland: true })
      {
         bool hadHidden = islandHidden.Count > 0;
         if (up) islandHidden.Add(who); else islandHidden.Remove(who);
         bool hiddenNow = islandHidden.Count > 0;
         if (hiddenNow != hadHidden) Send(new UiMessage { Type = "command", Name = "island.hidden", Arg = hiddenNow ? 1 : 0 });
      }
   }

   /// <summary>Takes a window's changes and settles everywhere the way the settings path does, with none of the file work.</summary>
   public void SendSettings(NeedleSettings changed)
   {
      // A round trip through JSON gives a separate copy, so later edits by the window to its own
      // object do not change State or a message still held for sending.
      var copy = JsonSerializer.Deserialize<NeedleSettings>(JsonSerializer.Serialize(changed)) ?? new();
      State.Settings = copy;
      Performance.Use(copy);
      // The sequence is raised before sending, so a state push carrying an older sequence is
      // recognised in Handle and cannot undo this change.
      SendLatest("settings", new UiMessage { Type = "settings", Settings = copy, Seq = ++settingsSeq });
      StateChanged?.Invoke();
   }

   // Numbers the interface's settings changes, so an older push cannot undo a newer one.
   static long settingsSeq;

   DispatcherQueueTimer? trim;

   [DllImport("kernel32.dll", EntryPoint = "SetProcessWorkingSetSize", SetLastError = true)]
   static extern bool SetProcessWorkingSetSize(nint process, nint min, nint max);

   void Show(string name, int[]? anchor, string? text = null)
   {
      // A show cancels a pending idle exit.
      idle!.Stop();
      // Once a window has been asked for, the shorter pre-start lifetime no longer applies, even
      // if nothing ends up on screen.
      prestarted = false; // clicked: from here on the full idle time applies
      idle.Interval = IdleExit;
      bool reportsItself = false;

      switch (name)
      {
         case "wallpapers":
            if (wallpapers is null)
            {
               wallpapers = new WallpaperWindow();
               wallpapers.Hidden += ShapedWindow.Guarded("welcome: gallery gone", () => welcome?.GalleryHidden());
            }
            wallpapers.Open();
            break;
         case "update":
            update ??= new UpdateWindow();
            update.Closed_ -= WindowClosed;
            update.Closed_ += WindowClosed;
            update.Open();
            break;
         case "invite":
            trayAnchor = anchor ?? trayAnchor;
            TourEnded(State.Track is not null);
            break;
         case "whatsnew":
            var release = NeedleRelease.Bundled();
            if (release is null) break;
            whatsNew ??= new WhatsNewSheet(release);
            whatsNew.Open(anchor);
            break;
         case "welcome":
            welcome ??= new WelcomeSheet();
            if (mini?.Shown == true) mini.Hide();
            welcome.Open(anchor);
            break;
         case "mixer":
            trayAnchor = anchor ?? trayAnchor;
            mixer ??= new MixerWindow();
            mixer.Toggle(anchor ?? trayAnchor);
            break;
         case "code":
            code ??= new CodeSheet();
            if (State.Licence?.Status == "trialOver") welcome?.Dismiss();
            code.Open(anchor);
            break;
         case "mini.show":
            trayAnchor = anchor ?? trayAnchor;
            if (text == "general") Mini().Shell.GoTo(MiniShell.Page.General);
            Mini().Open(Shown);
            reportsItself = true;
            break;
         default:
            trayAnchor = anchor ?? trayAnchor;
            Mini().Toggle(Shown);
            reportsItself = true;
            break;
      }

      // A request that shows nothing, such as "whatsnew" with no bundled release or a toggle that
      // hid the mini, goes straight to the idle path instead of leaving the timer stopped.
      if (!AnyWindowShown)
      {
         WindowClosed();
         return;
      }
      // The mini reports "shown" itself through the callback it is given; other windows are
      // reported on the next frame.
      if (!reportsItself) Startup.NextFrame(Shown);

      void Shown() => Send(new UiMessage { Type = "shown", Name = name, Ms = Startup.Now });
   }

   internal MiniWindow PoseMini() => Mini();

   MiniWindow Mini()
   {
      if (mini is not null) return mini;
      mini = new MiniWindow();
      Startup.Mark("window");
      return mini;
   }

   bool AnyWindowShown => ShownCount > 0;

   /// <summary>
   /// Windows never built count as not shown; the mini counts by Shown here while MiniShown uses
   /// OnScreen.
   /// </summary>
   int ShownCount => new[] { mini?.Shown, code?.Shown, welcome?.Shown, whatsNew?.Shown, invite?.Shown, update?.Shown, mixer?.Shown, wallpapers?.Shown }.Count(s => s == true);

   public bool MiniShown => mini?.OnScreen ?? false;

   /// <summary>Ends a tour: the mini goes, and the Needle Lock invite shows where the lock is on and the free days are not over.</summary>
   public void TourEnded(bool music)
   {
      mini?.Hide();
      var settings = State.Settings;
      // The invite is skipped when the lock screen setting is off or missing, or the trial is
      // over.
      if (settings?.LockScreen != true || State.Licence?.Status == "trialOver")
      {
         Log.Info("ui: tour ended, no lock invite (Needle Lock off or the free days over)");
         return;
      }

      try
      {
         invite ??= new LockInviteWindow();
         invite.Show(trayAnchor, music, MiniShell.UsableShortcut("lock", settings.NeedleLockHotkey));
         Log.Info("ui: lock invite by " + (trayAnchor is { } at ? string.Join(',', at) : "the screen's corner"));
      }
      catch (Exception e)
      {
         Log.Error("ui: lock invite", e);
      }
   }

   /// <summary>A window went away: a trim is armed, and with nothing left on screen the idle exit starts counting.</summary>
   public void WindowClosed()
   {
      TrimSoon();
      if (AnyWindowShown) return;
      if (idle is not null)
      {
         idle.Stop();
         var budget = Performance.For(State.Settings);
         idle.Interval = prestarted ? budget.UiPrestartExit : budget.UiIdleExit;
         idle.Start();
      }
   }

   void TrimSoon()
   {
      if (trim is null)
      {
         trim = DispatcherQueue.GetForCurrentThread().CreateTimer();
         trim.Interval = TrimAfter;
         trim.IsRepeating = false;
         trim.Tick += (_, _) => Trim();
      }
      // The count when the trim is armed is kept so Trim can compare it with the count when the
      // timer fires.
      trimFrom = ShownCount;
      // Every close restarts the timer, so several windows closing together give one trim after
      // the last.
      trim.Interval = Performance.For(State.Settings).UiTrimAfter;
      trim.Stop();
      trim.Start();
   }

   /// <summary>How many windows were up when the trim was armed.</summary>
   int trimFrom;

   /// <summary>A trim already running, so a second window closing next to the first does not start one over it.</summary>
   bool trimming;

   /// <summary>Gives memory back, as much as the windows up now against those up when it was armed allow.</summary>
   async Task Trim()
   {
      var now = ShownCount;
      var care = UiTrims.For(trimFrom, now);
      // A trim already running, or a quit under way, skips this one instead of stacking a second
      // on top.
      if (care is UiTrim.Skip || trimming || quitting) return;

      trimming = true;
      try
      {
         long before = PrivateMegabytes();
         // The check passes only while no more windows are shown than when the trim started, so a
         // window reopened during the frame wait stops the heavier steps.
         await TrimMemory(() => ShownCount <= now && !quitting, care is UiTrim.Full);
         Log.Info($"ui: memory given back{(now > 0 ? $" with {now} window(s) open" : "")}: private {before} → {PrivateMegabytes()} MB");
      }
      catch (Exception e) { Log.Warn("ui: memory not trimmed (" + e.Message + ")"); }
      finally { trimming = false; }
   }

   static long PrivateMegabytes()
   {
      using var self = Process.GetCurrentProcess();
      return self.PrivateMemorySize64 / (1024 * 1024);
   }

   /// <summary>
   /// Lets go of what closed windows still hold: collects, waits a few frames, then compacts the large-object heap
   /// and, if asked, hands the working set back to the machine — unless a window came back meanwhile.
   /// </summary>
   internal static async Task TrimMemory(Func<bool> stillClosed, bool workingSet = true)
   {
      // The second collection frees objects whose finalizers have just run.
      GC.Collect();
      GC.WaitForPendingFinalizers();
      GC.Collect();

      // A few frames, spread over at most a second, so closed windows let go of what they drew.
      await XamlFrames(5, TimeSpan.FromSeconds(1));
      // A window shown during the wait would need its memory back at once, so compaction and the
      // working-set trim are skipped.
      if (!stillClosed()) return;

      // The large-object heap is where a page's bitmaps fell — no collection compacts it unless asked.
      GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
      GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
      if (!workingSet) return;
      // What the collection freed goes back to the machine.
      using var self = Process.GetCurrentProcess();
      // Passing -1 for both sizes asks Windows to take as much of the working set out as it can.
      if (!SetProcessWorkingSetSize(self.Handle, -1, -1))
         Log.Warn($"ui: memory not trimmed ({Marshal.GetLastWin32Error()})");
   }

   static async Task XamlFrames(int count, TimeSpan most)
   {
      int seen = 0;
      var enough = new TaskCompletionSource();
      EventHandler<object> frame = (_, _) => { if (++seen >= count) enough.TrySetResult(); };
      // Adding the handler can throw when there is no XAML rendering; the trim then goes on
      // without waiting for frames.
      try { CompositionTarget.Rendering += frame; }
      catch (Exception e) { Log.Warn("ui: no frames to let go of memory (" + e.Message + ")"); return; }

      // The delay caps the wait, so a window that renders no frames still lets the trim go on
      // after at most "most".
      try { await Task.WhenAny(enough.Task, Task.Delay(most)); }
      finally { CompositionTarget.Rendering -= frame; }
   }
}
