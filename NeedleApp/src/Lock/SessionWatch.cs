using Needle.Diagnostics;
using Needle.Platform;
using Needle.Platform.Lock;

namespace Needle.App.Lock;

/// <summary>
/// Hears Windows' session lock, unlock and end through a hidden window on the thread that
/// registers it, so the handlers run on that thread.
/// </summary>
internal sealed class SessionWatch : NativeWindow
{
    private const uint WM_WTSSESSION_CHANGE = 0x02B1;
    private const uint WM_ENDSESSION = 0x0016;
    private const int WTS_SESSION_LOCK = 0x7;
    private const int WTS_SESSION_UNLOCK = 0x8;
    private const uint NOTIFY_FOR_THIS_SESSION = 0;

    private bool registered;

    public Action? Locked { get; set; }
    public Action? Unlocked { get; set; }
    public Action? Ending { get; set; }

    /// <summary>Makes the window and registers it once; a failed registration is tried again on the next call.</summary>
    public void Register()
    {
        if (registered) return;
        if (Handle == 0) Create("Needle.SessionWatch", 0, 0, 0, 0, 0, 0, "Needle session");
        registered = LockNative.WTSRegisterSessionNotification(Handle, NOTIFY_FOR_THIS_SESSION);
        if (!registered) Log.Warn("session watch: not registered — Windows' lock and unlock go unheard");
    }

    protected override nint? OnMessage(uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case WM_WTSSESSION_CHANGE when (int)wParam == WTS_SESSION_LOCK:
                Locked?.Invoke();
                break;
            case WM_WTSSESSION_CHANGE when (int)wParam == WTS_SESSION_UNLOCK:
                Unlocked?.Invoke();
                break;
            case WM_ENDSESSION when wParam != 0:
                Ending?.Invoke();
                break;
        }
        return null;
    }

    public override void Dispose()
    {
        if (registered && Handle != 0) LockNative.WTSUnRegisterSessionNotification(Handle);
        registered = false;
        base.Dispose();
    }
}
