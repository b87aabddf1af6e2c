using System.Runtime.InteropServices;
using Needle.Platform.Display;

namespace Needle.Platform.Lock;

/// <summary>The session's lock state, its idle time and the double-click time, for Needle Lock and the camera.</summary>
public static partial class LockNative
{
    [LibraryImport("wtsapi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool WTSRegisterSessionNotification(nint hwnd, uint flags);

    [LibraryImport("wtsapi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool WTSUnRegisterSessionNotification(nint hwnd);

    [LibraryImport("user32.dll")]
    public static partial uint GetDoubleClickTime();

    /// <summary>Since the last key or mouse input in this session; zero when it can't be read.</summary>
    public static TimeSpan IdleTime()
    {
        var info = new DisplayNative.LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<DisplayNative.LASTINPUTINFO>() };
        // Unsigned subtraction stays right across the 49-day wrap of the tick count.
        return DisplayNative.GetLastInputInfo(ref info) ? TimeSpan.FromMilliseconds(unchecked(DisplayNative.GetTickCount() - info.dwTime)) : TimeSpan.Zero;
    }

    const int WTSSessionInfoEx = 25;
    const uint WTS_CURRENT_SESSION = uint.MaxValue;
    const int WTS_SESSIONSTATE_LOCK = 0;
    const int WTS_SESSIONSTATE_UNLOCK = 1;

    [LibraryImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool WTSQuerySessionInformation(nint server, uint session, int infoClass, out nint buffer, out uint bytes);

    [LibraryImport("wtsapi32.dll")]
    private static partial void WTSFreeMemory(nint memory);

    /// <summary>
    /// Whether this session is locked, from WTSINFOEX_LEVEL1's SessionFlags; null when Windows can't say.
    /// </summary>
    public static bool? SessionIsLocked()
    {
        if (!WTSQuerySessionInformation(0, WTS_CURRENT_SESSION, WTSSessionInfoEx, out var buffer, out _) || buffer == 0)
            return null;
        try
        {
            // WTSINFOEXW: Level, then WTSINFOEX_LEVEL1_W at 8 (it holds LARGE_INTEGERs, so it is 8-aligned):
            // SessionId, SessionState, SessionFlags.
            int flags = Marshal.ReadInt32(buffer, 8 + 4 + 4);
            return flags switch
            {
                WTS_SESSIONSTATE_LOCK => true,
                WTS_SESSIONSTATE_UNLOCK => false,
                _ => null,
            };
        }
        finally { WTSFreeMemory(buffer); }
    }
}
