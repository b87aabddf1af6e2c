using System.Diagnostics;
using System.Runtime.InteropServices;
using Needle.Island;

namespace Needle.Platform;

/// <summary>Rings once per burst of Windows notifications, heard on its own thread through WinEvent hooks: windows being cloaked or uncloaked (EVENT_OBJECT_CLOAKED/UNCLOAKED, 0x8017/0x8018) and, where the taskbar has a notification button, the button's name changing (0x800C).<br/>Failures go through <see cref="failed"/> rather than throwing, since this runs on its own thread.</summary>
public sealed partial class NotificationBell : IDisposable
{
    public static int Build => Environment.OSVersion.Version.Build;

    /// <summary>Whether this Windows build is one the bell supports.</summary>
    public static bool Supported => NotificationBellRules.Supported(Build);

    /// <summary>Whether the count button could be found at all; the banner stays heard without it.</summary>
    public bool HearsCount => hearsCount;

    const uint EVENT_OBJECT_NAMECHANGE = 0x800C;
    const uint EVENT_OBJECT_CLOAKED = 0x8017;
    const uint EVENT_OBJECT_UNCLOAKED = 0x8018;
    const uint WINEVENT_OUTOFCONTEXT = 0;
    const uint WINEVENT_SKIPOWNPROCESS = 2;     // Events from this process aren't heard
    const uint WM_QUIT = 0x0012;
    const uint WM_TIMER = 0x0113;
    const uint WM_REARM = 0x84E1;               // A posted rearm request
    const int OBJID_WINDOW = 0;
    const string CoreWindow = "Windows.UI.Core.CoreWindow";
    const string BannerProcess = "ShellExperienceHost.exe";

    [LibraryImport("user32.dll", EntryPoint = "FindWindowExW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint FindWindowEx(nint parent, nint after, string cls, string? name);

    [LibraryImport("user32.dll")] private static partial uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [LibraryImport("user32.dll", EntryPoint = "GetClassNameW")] private static unsafe partial int GetClassName(nint hwnd, char* name, int max);
    [LibraryImport("user32.dll", EntryPoint = "GetWindowTextW")] private static unsafe partial int GetWindowText(nint hwnd, char* text, int max);
    [LibraryImport("user32.dll", EntryPoint = "UnhookWinEvent")] private static partial int UnhookWinEvent(nint hook);
    [LibraryImport("user32.dll", EntryPoint = "PeekMessageW")] private static partial int PeekMessage(out Native.MSG m, nint hwnd, uint min, uint max, uint remove);
    [LibraryImport("user32.dll", EntryPoint = "PostThreadMessageW")] private static partial int PostThreadMessage(uint thread, uint msg, nint w, nint l);
    [LibraryImport("user32.dll")] private static partial nuint SetTimer(nint hwnd, nuint id, uint ms, nint proc);
    [LibraryImport("user32.dll")] private static partial int KillTimer(nint hwnd, nuint id);
    [LibraryImport("kernel32.dll")] private static partial uint GetCurrentThreadId();
    [LibraryImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW")] private static unsafe partial int QueryFullProcessImageName(nint process, uint flags, char* path, ref uint size);
    [LibraryImport("kernel32.dll")] private static partial int GetProcessTimes(nint process, out long created, out long exited, out long kernel, out long user);
    [LibraryImport("kernel32.dll")] private static partial nint OpenProcess(uint access, int inherit, uint pid);
    [LibraryImport("kernel32.dll")] private static partial int CloseHandle(nint handle);
    const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    readonly NotificationBellDebounce debounce = new();
    readonly Stopwatch clock = Stopwatch.StartNew();
    // Whether a process is the banner host, keyed by pid and checked against the process's creation time, since pids are reused.
    readonly Dictionary<uint, (long created, bool banner)> bannerProcesses = new();
    readonly Action ring;
    readonly Action<string> failed;
    readonly bool countWanted;

    Native.WinEventProc? proc;
    volatile Thread? thread;
    readonly object gate = new();
    volatile bool stopping;
    volatile uint threadId;
    nint bannerHook, countHook;
    nint countButton;
    string countName = "";
    nuint timer;
    volatile bool hearsCount;
    nuint bannerTimer;
    readonly NotificationBellBanners banners = new();
    static readonly TimeSpan BannerRepeat = TimeSpan.FromSeconds(5);
    static readonly TimeSpan BannerLongest = TimeSpan.FromMinutes(2);

    public NotificationBell(Action ring, Action<string> failed)
    {
        this.ring = ring;
        this.failed = failed;
        countWanted = NotificationBellRules.HearsCount(Build);
    }

    /// <summary>Starts the bell's thread and waits for its hooks to be set, which can fail outright.</summary>
    public bool Start()
    {
        if (stopping)
        {
            return false;
        }
        if (thread != null)
        {
            return true;
        }
        var ready = new ManualResetEventSlim();
        bool ok = false;
        // ok is written by the thread before ready is set, so it is read only after the wait
        // succeeds.
        var t = new Thread(() => Run(ready, out ok)) { IsBackground = true, Name = "Needle notification bell" };
        t.Start();
        // Published after Start so Stop can join it; a second Start call returns true without
        // waiting for the hooks again.
        thread = t;
        // On a timeout the thread keeps running and may still set its hooks; Stop is what ends it.
        if (!ready.Wait(TimeSpan.FromSeconds(3)))
        {
            failed("the bell's thread didn't start");
            return false;
        }
        return ok;
    }

    /// <summary>Hooks hold the pids they watch: a restarted collector is a new process with the same windows, so the count button is looked up again.</summary>
    public void ExplorerRestarted()
    {
        if (threadId != 0)
        {
            PostThreadMessage(threadId, WM_REARM, 0, 0);
        }
    }

    /// <summary>Called once, after which the handler and the delay are inert and the thread is gone.</summary>
    public void Stop()
    {
        // stopping and threadId are read together under gate, so either Run sees stopping and
        // quits, or a WM_QUIT is posted to its queue.
        uint id;
        lock (gate)
        {
            stopping = true;
            id = threadId;
        }
        if (id != 0)
        {
            PostThreadMessage(id, WM_QUIT, 0, 0);
        }
        var t = thread;
        if (t == null)
        {
            return;
        }
        thread = null;
        // Joining its own thread would never finish, so a Stop from the bell's thread skips the
        // wait.
        if (t != Thread.CurrentThread && !t.Join(TimeSpan.FromSeconds(2)))
        {
            Diagnostics.Log.Warn("notifications: the bell's thread didn't quit");
        }
    }

    public void Dispose() => Stop();

    void Run(ManualResetEventSlim ready, out bool ok)
    {
        ok = false;
        try
        {
            // PostThreadMessage fails with ERROR_INVALID_THREAD_ID on a thread with no message queue; the first call creates it.
            PeekMessage(out _, 0, 0, 0, 0);
            lock (gate)
            {
                if (stopping)
                {
                    return;
                }
                // Published only now, so a stop is never posted before there is a queue to receive it.
                threadId = GetCurrentThreadId();
            }
            proc = Event;
            // Cloaking is heard from every process; the handler keeps only the windows that IsBanner accepts.
            bannerHook = Native.SetWinEventHook(EVENT_OBJECT_CLOAKED, EVENT_OBJECT_UNCLOAKED, 0, proc, 0, 0, WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS);
            if (bannerHook == 0)
            {
                Diagnostics.Log.Warn("notifications: the bell's banner hook wasn't set");
            }
            ArmCount();
            // The bell counts as started if either hook is set; with neither there is nothing to
            // hear.
            ok = bannerHook != 0 || (nuint)countHook != 0;
        }
        catch (Exception e)
        {
            Diagnostics.Log.Warn("notifications: the bell", e);
        }
        finally
        {
            ready.Set();
        }
        // A Stop that raced the setup finds stopping set here, and the hooks are undone before any
        // message is read.
        if (!ok || stopping)
        {
            Unhook();
            return;
        }
        try
        {
            while (Native.GetMessage(out var m, 0, 0, 0) > 0)
            {
                // Both timers are thread timers with no window, so their WM_TIMER arrives here
                // with hwnd 0 and is told apart by its id.
                if (m.hwnd == 0 && m.message == WM_TIMER)
                {
                    if ((nint)bannerTimer != 0 && m.wParam == (nint)bannerTimer)
                    {
                        BannerTick();
                    }
                    else
                    {
                        Timer();                    // Hwnd == 0: the delay message is posted to the thread, not to a window.
                    }
                }
                else if (m.hwnd == 0 && m.message == WM_REARM)
                {
                    ArmCount();
                }
                else
                {
                    Native.TranslateMessage(in m);
                    Native.DispatchMessage(in m);
                }
            }
        }
        catch (Exception e)
        {
            failed("the bell's thread: " + e.Message);
        }
        finally
        {
            Unhook();
        }
    }

    /// <summary>Finds the notification button fresh and hooks its name changes, or notes the bell does without: hooks for a dead process neither fire nor error.</summary>
    void ArmCount()
    {
        if (!countWanted)
        {
            return;
        }
        // Rearming drops the old hook first, since it names a pid that may belong to a restarted
        // process.
        if (countHook != 0)
        {
            UnhookWinEvent(countHook);
            countHook = 0;
        }
        countButton = 0;
        hearsCount = false;
        var tray = Native.FindWindow("Shell_TrayWnd", null);
        var notify = tray == 0 ? 0 : FindWindowEx(tray, 0, "TrayNotifyWnd", null);
        var button = notify == 0 ? 0 : FindWindowEx(notify, 0, "TrayButton", null);
        // A button whose pid can't be read is treated as absent; the count hook needs that pid to
        // filter events.
        if (button == 0 || GetWindowThreadProcessId(button, out uint pid) == 0)
        {
            Diagnostics.Log.Info("notifications: the bell hears the banner only (no notification button on the taskbar)");
            return;
        }
        // Hooked to the button's process only, so renames elsewhere never reach Event.
        countHook = Native.SetWinEventHook(EVENT_OBJECT_NAMECHANGE, EVENT_OBJECT_NAMECHANGE, 0, proc!, pid, 0, WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS);
        if (countHook == 0)
        {
            Diagnostics.Log.Warn("notifications: the bell's count hook wasn't set");
            return;
        }
        countButton = button;
        // The current name is the baseline the next rename is compared with.
        countName = Text(button);
        hearsCount = true;
    }

    /// <summary>Runs on the bell's thread.</summary>
    void Event(nint hook, uint ev, nint hwnd, int obj, int child, uint thread, uint time)
    {
        try
        {
            // Only whole-window events count; events for child elements or with no window are
            // ignored.
            if (obj != OBJID_WINDOW || child != 0 || hwnd == 0)
            {
                return;
            }
            if (ev == EVENT_OBJECT_NAMECHANGE)
            {
                // The hook covers the whole process, so renames of other windows in it are dropped
                // here.
                if (hwnd != countButton)
                {
                    return;
                }
                // Only a rename the rules find worth reading rings.
                string name = Text(hwnd);
                bool worth = NotificationBellRules.WorthReading(countName, name);
                // Stored before ringing, so each rename is compared with the one just before it.
                countName = name;
                if (worth)
                {
                    Rang();
                }
            }
            else if (ev == EVENT_OBJECT_UNCLOAKED || ev == EVENT_OBJECT_CLOAKED)
            {
                if (IsBanner(hwnd))
                {
                    Rang();
                    if (!countWanted)
                    {
                        // Without the count the banner is all the bell hears, so a banner that stays up keeps ringing until it is hidden.
                        BannerUp(hwnd, ev == EVENT_OBJECT_UNCLOAKED);
                    }
                }
            }
        }
        catch (Exception e)
        {
            failed("the bell's handler: " + e.Message);
        }
    }

    void Rang()
    {
        var now = clock.Elapsed;
        // The debounce gives the time it should fire; a new ring inside a burst moves the single
        // timer rather than adding one.
        SetTimerFor(debounce.Rang(now) - now);
    }

    void Timer()
    {
        // SetTimer makes a repeating timer; killing it on the first tick keeps the delay one-shot.
        if ((nint)timer != 0)
        {
            KillTimer(0, timer);
            timer = 0;
        }
        var now = clock.Elapsed;
        // Rings at most once per firing; if the burst is still going, the timer is set again for
        // the new due time.
        if (debounce.Fire(now))
        {
            ring();
            return;
        }
        if (debounce.Due is { } due)
        {
            SetTimerFor(due - now);
        }
    }

    /// <summary>Tracks the banners that are up and keeps a repeat timer running while any is.</summary>
    void BannerUp(nint window, bool up)
    {
        if (up)
        {
            banners.Shown(window, clock.Elapsed);
        }
        else
        {
            banners.Hidden(window);
        }
        if (!banners.Any)
        {
            StopBannerRepeat();
        }
        else if ((nint)bannerTimer == 0)
        {
            bannerTimer = SetTimer(0, 0, (uint)BannerRepeat.TotalMilliseconds, 0);
        }
    }

    /// <summary>Rings again while a banner is up, and stops repeating once none is or it has been up for <see cref="BannerLongest"/>.</summary>
    void BannerTick()
    {
        if (!banners.Tick(clock.Elapsed, BannerLongest))
        {
            StopBannerRepeat();
            return;
        }
        Rang();
    }

    void StopBannerRepeat()
    {
        if ((nint)bannerTimer != 0)
        {
            KillTimer(0, bannerTimer);
            bannerTimer = 0;
        }
    }

    void SetTimerFor(TimeSpan wait)
    {
        if ((nint)timer != 0)
        {
            KillTimer(0, timer);
        }
        // Never shorter than 10 ms; a negative or zero wait, as when the due time is already past,
        // becomes 10 ms.
        timer = SetTimer(0, 0, (uint)Math.Max(10, wait.TotalMilliseconds), 0);
    }

    /// <summary>Whether the window is a CoreWindow of the banner's host process. The answer is cached per process, for as long as the process with that pid keeps its creation time.</summary>
    bool IsBanner(nint hwnd)
    {
        if (!IsCoreWindow(hwnd))
        {
            return false;
        }
        if (GetWindowThreadProcessId(hwnd, out uint pid) == 0)
        {
            return false;
        }
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, 0, pid);
        if (process == 0)
        {
            return false;
        }
        try
        {
            long created = GetProcessTimes(process, out long createdTime, out _, out _, out _) != 0 ? createdTime : 0;
            // A creation time of 0 means it couldn't be read, and never matches the cache, so the
            // lookup falls through to the file name.
            if (created != 0 && bannerProcesses.TryGetValue(pid, out var known) && known.created == created)
            {
                return known.banner;
            }
            // Clearing all entries past 32 pids bounds the cache; the next lookups only repeat the
            // file name query.
            if (bannerProcesses.Count > 32)
            {
                bannerProcesses.Clear();
            }
            // Compared with a leading backslash, so a file whose name merely ends in the host's
            // name doesn't match.
            bool banner = ProcessFile(process).EndsWith("\\" + BannerProcess, StringComparison.OrdinalIgnoreCase);
            bannerProcesses[pid] = (created, banner);
            return banner;
        }
        finally
        {
            CloseHandle(process);
        }
    }

    static unsafe bool IsCoreWindow(nint hwnd)
    {
        // A class name longer than the buffer is cut to 31 characters and so never matches
        // CoreWindow.
        char* buffer = stackalloc char[32];
        int length = GetClassName(hwnd, buffer, 32);
        return length == CoreWindow.Length && new ReadOnlySpan<char>(buffer, length).SequenceEqual(CoreWindow);
    }

    static unsafe string Text(nint hwnd)
    {
        char* buffer = stackalloc char[256];
        int length = GetWindowText(hwnd, buffer, 256);
        // GetWindowText returns 0 on failure and for an empty title; both give an empty string.
        return new string(buffer, 0, Math.Max(0, length));
    }

    static unsafe string ProcessFile(nint process)
    {
        char* buffer = stackalloc char[520];
        uint size = 520;
        // On success size holds the characters written, not counting the terminator; on failure
        // the empty path matches no banner host.
        return QueryFullProcessImageName(process, 0, buffer, ref size) == 0 ? "" : new string(buffer, 0, (int)size);
    }

    void Unhook()
    {
        if ((nint)timer != 0)
        {
            KillTimer(0, timer);
            timer = 0;
        }
        StopBannerRepeat();
        banners.Clear();
        if (countHook != 0)
        {
            UnhookWinEvent(countHook);
            countHook = 0;
        }
        if (bannerHook != 0)
        {
            UnhookWinEvent(bannerHook);
            bannerHook = 0;
        }
        hearsCount = false;
        // Cleared so ExplorerRestarted posts nothing to a thread that no longer reads messages.
        threadId = 0;
        // The callback is left set.
    }
}
