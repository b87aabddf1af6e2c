using System.Runtime.InteropServices;

namespace Needle.Platform.Display;

/// <summary>The Win32 calls behind the screen's brightness: DDC/CI through dxva2, the mouse buttons, the last input and power-setting notifications.</summary>
internal static unsafe partial class DisplayNative
{
    /// <summary>
    /// GetSystemMetrics index: nonzero when the primary and secondary mouse buttons are swapped.
    /// </summary>
    public const int SM_SWAPBUTTON = 23;

    /// <summary>Packed to 1 as in the Windows header.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PHYSICAL_MONITOR
    {
        public nint hPhysicalMonitor;
        /// <summary>
        /// Held inline as 128 UTF-16 chars, so an array of these matches the native array passed by
        /// pointer.
        /// </summary>
        public fixed char szPhysicalMonitorDescription[128];
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LASTINPUTINFO
    {
        /// <summary>
        /// Has to hold the struct's size before GetLastInputInfo is called.
        /// </summary>
        public uint cbSize;
        /// <summary>
        /// Tick count of the last input, in GetTickCount's milliseconds.
        /// </summary>
        public uint dwTime;
    }

    [LibraryImport("dxva2.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetNumberOfPhysicalMonitorsFromHMONITOR(nint monitor, out uint count);

    [LibraryImport("dxva2.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetPhysicalMonitorsFromHMONITOR(nint monitor, uint count, PHYSICAL_MONITOR* monitors);

    [LibraryImport("dxva2.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DestroyPhysicalMonitors(uint count, PHYSICAL_MONITOR* monitors);

    [LibraryImport("dxva2.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetMonitorBrightness(nint monitor, out uint min, out uint current, out uint max);

    [LibraryImport("dxva2.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetMonitorBrightness(nint monitor, uint level);

    /// <summary>
    /// The high bit of the result means the key is down now.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial short GetAsyncKeyState(int key);

    [LibraryImport("user32.dll")]
    public static partial int GetSystemMetrics(int index);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetLastInputInfo(ref LASTINPUTINFO info);

    [LibraryImport("kernel32.dll")]
    public static partial uint GetTickCount();

    [LibraryImport("user32.dll")]
    public static partial nint RegisterPowerSettingNotification(nint recipient, in Guid setting, uint flags);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool UnregisterPowerSettingNotification(nint registration);
}
