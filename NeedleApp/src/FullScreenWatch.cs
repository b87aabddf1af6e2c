using System.Runtime.InteropServices;
using Windows.System;
using Needle.Island;
using Needle.Platform;
using static Needle.Platform.Native;

namespace Needle.App;

/// <summary>
/// Whether a full screen application has the desktop, heard three ways: the shell's
/// <c>ABN_FULLSCREENAPP</c> through an appbar of this window's own, a hook on the
/// foreground window changing, and a hook on the foreground window moving or resizing.
/// Each is followed by a second look a little later, since none of them is sure to come
/// when a mode is entered or left.
/// </summary>
internal sealed class FullScreenWatch : NativeWindow
{
    /// <summary>
    /// The one watch all members hear from, built for the first that joins and put down
    /// when the last one leaves.
    /// </summary>
    private static FullScreenWatch? shared;

    private static readonly List<Member> members = [];

    /// <summary>
    /// Registers <paramref name="foreground"/> and <paramref name="changed"/> while the
    /// returned handle is held, building the shared watch for the first one in.
    /// </summary>
    public static IDisposable Join(Action foreground, Action changed)
    {
        // Joins and leaves touch this static list without locking, so they are made on one thread.
        var member = new Member(foreground, changed);
        members.Add(member);
        shared ??= new FullScreenWatch();
        return member;
    }

    private static void Leave(Member m)
    {
        // Leaving twice does nothing, and the watch stays up while any member remains.
        if (!members.Remove(m) || members.Count > 0)
            return;
        shared?.Dispose();
        shared = null;
    }

    private sealed class Member(Action foreground, Action changed) : IDisposable
    {
        public Action Foreground { get; } = foreground;
        public Action Changed { get; } = changed;
        public void Dispose() => Leave(this);
    }

    private static readonly uint TaskbarCreated = RegisterWindowMessage("TaskbarCreated");
    private static readonly uint AppBarMessage = RegisterWindowMessage("Needle.FullScreenAppBar");

    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    private const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
    private const int OBJID_WINDOW = 0;
    private const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    private const uint WS_EX_TOOLWINDOW = 0x00000080;

    private readonly WinEventProc proc;
    private nint foregroundHook;
    private nint moveHook;
    private int moveProcess;
    private bool appBar;
    private readonly DispatcherQueueTimer soon;
    private readonly DispatcherQueueTimer later;

    private FullScreenWatch() : base()
    {
        var queue = DispatcherQueue.GetForCurrentThread();
        soon = OneShot(queue, TimeSpan.FromMilliseconds(60), () => Tell(foreground: false));
        later = OneShot(queue, FullScreenRule.SecondLook, () => Tell(foreground: false));
        Create("Needle.FullScreenWatch", WS_EX_TOOLWINDOW, 0, 0, 0, 0, 0, "Needle full screen");
        // WinEventProc holds a function reference for as long as its hook is alive; keeping
        // the delegate as a field prevents the thunk from being collected independently.
        proc = (_, ev, hwnd, obj, child, _, _) =>
        {
            // Location changes for the caret, cursor and child objects are dropped here, before
            // any work.
            if (ev == EVENT_OBJECT_LOCATIONCHANGE && (hwnd == 0 || obj != OBJID_WINDOW || child != 0))
                return;
            Guard.Run("full screen: event", () => Heard(ev, hwnd, obj, child));
        };
        foregroundHook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, 0,
            proc, 0, 0, WINEVENT_OUTOFCONTEXT);
        if (foregroundHook == 0)
            Needle.Diagnostics.Log.Warn("full screen: the foreground hook couldn't be set");
        FollowFront();
        RegisterAppBar();
    }

    private static DispatcherQueueTimer OneShot(DispatcherQueue queue, TimeSpan after, Action tick)
    {
        var t = queue.CreateTimer();
        t.Interval = after;
        t.IsRepeating = false;
        t.Tick += (_, _) =>
        {
            t.Stop();
            Guard.Run("full screen: a look", tick);
        };
        return t;
    }

    private void Heard(uint ev, nint hwnd, int obj, int child)
    {
        var front = GetForegroundWindow();
        if (!FullScreenRule.Matters(ev, hwnd, obj, child, front))
            return;
        if (ev == EVENT_SYSTEM_FOREGROUND)
        {
            // A new front program gets the move hook.
            FollowFront();
            // A window comes to the front: ask at once, because this is when a game takes
            // it, rather than waiting out the shell's own edge to say so.
            Tell(foreground: true);
        }
        else if (!soon.IsRunning)
            soon.Start();
        // Every signal also pushes the second look back.
        Later();
    }

    /// <summary>
    /// Watches the front program for the size and position change a fullscreen switch makes.
    /// </summary>
    private void FollowFront()
    {
        var front = GetForegroundWindow();
        int process = 0;
        if (front != 0)
            GetWindowThreadProcessId(front, ref process);
        // The same process keeps its hook; only a missing hook for a real process is set again.
        if (process == moveProcess)
        {
            if (moveHook != 0 || process == 0)
                return;
        }
        if (moveHook != 0)
            UnhookWinEvent(moveHook);
        moveHook = 0;
        moveProcess = process;
        // The move hook is limited to the front process, so other windows moving raise no events.
        if (process != 0)
            moveHook = SetWinEventHook(EVENT_OBJECT_LOCATIONCHANGE, EVENT_OBJECT_LOCATIONCHANGE, 0,
                proc, (uint)process, 0, WINEVENT_OUTOFCONTEXT);
    }

    /// <summary>Starts the second look over, so it comes a while after the last signal.</summary>
    private void Later()
    {
        later.Stop();
        later.Start();
    }

    private static void Tell(bool foreground)
    {
        // Copied first, since a member may leave from inside its own callback.
        foreach (var m in members.ToArray())
            Guard.Run("full screen: an island", foreground ? m.Foreground : m.Changed);
    }

    // ===== its own appbar =====

    private const uint ABM_NEW = 0x0000;
    private const uint ABM_REMOVE = 0x0001;
    private const uint ABN_FULLSCREENAPP = 0x00000002;

    /// <summary>
    /// Registers this window as an appbar, so the shell sends it <c>ABN_FULLSCREENAPP</c>
    /// as the fullscreen state changes.
    /// </summary>
    private void RegisterAppBar()
    {
        var data = new APPBARDATA
        {
            cbSize = Marshal.SizeOf<APPBARDATA>(),
            hWnd = Handle,
            uCallbackMessage = AppBarMessage,
        };
        appBar = SHAppBarMessage(ABM_NEW, ref data) != 0;
        if (!appBar)
            Needle.Diagnostics.Log.Info("full screen: the shell took no appbar (window events still tell)");
    }

    private void RemoveAppBar()
    {
        if (!appBar)
            return;
        var data = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>(), hWnd = Handle };
        SHAppBarMessage(ABM_REMOVE, ref data);
        appBar = false;
    }

    protected override nint? OnMessage(uint msg, nint wParam, nint lParam)
    {
        if (msg == AppBarMessage)
        {
            if ((uint)wParam == ABN_FULLSCREENAPP)
            {
                // The shell's notice is followed like a move: a short look, then a second one
                // later.
                if (!soon.IsRunning)
                    soon.Start();
                Later();
            }
            // Appbar messages are handled here and not passed on.
            return 0;
        }
        if (msg == TaskbarCreated)
        {
            // A restarted taskbar has forgotten the appbar: register it again.
            appBar = false;
            RegisterAppBar();
            Later();
            return 0;
        }
        return null;
    }

    public override void Dispose()
    {
        soon.Stop();
        later.Stop();
        // The hooks go before the window, so no event is heard by a watch being taken down.
        if (foregroundHook != 0)
            UnhookWinEvent(foregroundHook);
        if (moveHook != 0)
            UnhookWinEvent(moveHook);
        foregroundHook = moveHook = 0;
        RemoveAppBar();
        base.Dispose();
    }
}
