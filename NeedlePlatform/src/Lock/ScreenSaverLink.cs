using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using Needle.ScreenSaver;

namespace Needle.Platform.Lock;

/// <summary>What the screen saver host tells the running Needle, as the codes of <see cref="ScreenSaverProtocol"/>.</summary>
public enum ScreenSaverMessage
{
    NeedleLockUp = ScreenSaverProtocol.HostShown,
    Gone = ScreenSaverProtocol.HostGone,
    Abnormal = ScreenSaverProtocol.HostFailed,
}

/// <summary>
/// Needle.scr and the screen saver host talking to the running Needle: the registered
/// <see cref="ScreenSaverProtocol.Message"/> posted to its <see cref="ScreenSaverProtocol.TrayWindowClass"/> window.
/// The screen saver runs on its own desktop, where the tray window on the default desktop can't be found by class,
/// so the default desktop is searched when this one has none.
/// </summary>
public static partial class ScreenSaverLink
{
    const int UoiName = 2;
    const uint DesktopReadObjects = 0x0001;

    delegate bool EnumWindowsProc(nint hwnd, nint data);

    [DllImport("user32.dll", EntryPoint = "OpenDesktopW", CharSet = CharSet.Unicode)]
    static extern nint OpenDesktop(string name, uint flags, bool inherit, uint access);

    [DllImport("user32.dll")]
    static extern bool CloseDesktop(nint desktop);

    [DllImport("user32.dll")]
    static extern bool EnumDesktopWindows(nint desktop, EnumWindowsProc proc, nint data);

    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
    static extern int GetClassName(nint hwnd, char[] name, int max);

    [DllImport("user32.dll")]
    static extern nint GetThreadDesktop(uint threadId);

    [DllImport("user32.dll", EntryPoint = "GetUserObjectInformationW", CharSet = CharSet.Unicode)]
    static extern bool GetUserObjectInformation(nint handle, int index, [Out] char[] info, int length, out int needed);

    /// <summary>The screen saver host telling the running Needle how its Needle Lock went, under its own pid.</summary>
    public static bool Tell(ScreenSaverMessage message)
        => SingleInstance.AskScreenSaver(ScreenSaverProtocol.TrayWindowClass, (int)message, Environment.ProcessId);

    /// <summary>The name of the desktop this thread runs on ("Default", "Screen-saver", …); null when it can't be read.</summary>
    public static string? ThisDesktop()
    {
        var buffer = new char[256];
        var desktop = GetThreadDesktop(Native.GetCurrentThreadId());
        if (desktop == 0 || !GetUserObjectInformation(desktop, UoiName, buffer, buffer.Length * 2, out _))
            return null;
        var end = Array.IndexOf(buffer, '\0');
        return new string(buffer, 0, end < 0 ? buffer.Length : end);
    }

    /// <summary>Windows' ScreenSaverGracePeriod as the registry holds it, for <see cref="ScreenSaverProtocol.LockHold"/>; null when it isn't set.</summary>
    public static object? GracePeriod()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = machine.OpenSubKey(ScreenSaverProtocol.GraceKey);
        return key?.GetValue(ScreenSaverProtocol.GraceValue);
    }

    /// <summary>The first top-level window of a class on the session's default desktop.</summary>
    internal static nint OnDefaultDesktop(string windowClass)
    {
        var desktop = OpenDesktop("Default", 0, false, DesktopReadObjects);
        if (desktop == 0) return 0;
        try
        {
            nint found = 0;
            var name = new char[64];
            EnumDesktopWindows(desktop, (hwnd, _) =>
            {
                var length = GetClassName(hwnd, name, name.Length);
                if (new string(name, 0, length) != windowClass) return true;
                found = hwnd;
                return false;
            }, 0);
            return found;
        }
        finally { CloseDesktop(desktop); }
    }
}

/// <summary>
/// The host's side of the per-user named events Needle.scr waits on: <see cref="Shown"/> once Needle Lock is up,
/// <see cref="Gone"/> once it has gone.
/// </summary>
public sealed class ScreenSaverSignals : IDisposable
{
    readonly EventWaitHandle shown;
    readonly EventWaitHandle gone;

    public ScreenSaverSignals()
    {
        // The same names Needle.scr opens, per user by SID.
        var sid = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        shown = new EventWaitHandle(false, EventResetMode.ManualReset, ScreenSaverProtocol.ShownEvent(sid));
        gone = new EventWaitHandle(false, EventResetMode.ManualReset, ScreenSaverProtocol.GoneEvent(sid));
    }

    public void Shown() => shown.Set();

    public void Gone() => gone.Set();

    /// <summary>Whether the process (Needle.scr) is still running.</summary>
    public static bool Alive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    public void Dispose()
    {
        shown.Dispose();
        gone.Dispose();
    }
}
