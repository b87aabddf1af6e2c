using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Needle.Diagnostics;
using Needle.Platform;
using Microsoft.Win32;

namespace Needle.ScreenSaver;

/// <summary>
/// Needle.scr, the screen saver Windows runs. On /s it starts Needle.exe on the screen saver's
/// desktop and waits till Needle Lock has come and gone; on /c it brings up Needle's settings.
/// </summary>
static class Program
{
    const string ExeName = "Needle.scr";
    const string AppExeName = "Needle.exe";
    const string BrandName = "Needle Lock";
    const int UoiName = 2;

    static long startedAt;

    [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)]
    static extern nint FindWindow(string className, string? windowName);

    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
    static extern uint RegisterWindowMessage(string name);

    [DllImport("user32.dll", EntryPoint = "PostMessageW", SetLastError = true)]
    static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    static extern bool SystemParametersInfo(uint action, uint param, out int value, uint winIni);

    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LastInputInfo info);

    [DllImport("user32.dll")]
    static extern nint GetThreadDesktop(uint threadId);

    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();

    [DllImport("user32.dll", EntryPoint = "GetUserObjectInformationW", CharSet = CharSet.Unicode)]
    static extern bool GetUserObjectInformation(nint handle, int index, [Out] char[] info, int length, out int needed);

    [DllImport("user32.dll")]
    static extern nint GetProcessWindowStation();

    [DllImport("kernel32.dll", EntryPoint = "CreateProcessW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateProcess(string application, StringBuilder commandLine, nint processAttributes, nint threadAttributes,
        bool inheritHandles, uint creationFlags, nint environment, string currentDirectory,
        ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll")]
    static extern bool GetExitCodeProcess(nint process, out uint code);

    [DllImport("kernel32.dll")]
    static extern uint WaitForSingleObject(nint handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool TerminateProcess(nint process, uint code);

    static int Main(string[] args)
    {
        // Taken before anything else, because the lock hold and the check for user input both
        // count from this moment. Any delay before it would shorten the hold.
        startedAt = Environment.TickCount64;

        var ask = ScreenSaverArgs.Parse(args);

        try
        {
            switch (ask.Kind)
            {
                case ScreenSaverKind.Show:
                    // The hold runs whether Show returns or throws, so even a failed start stays
                    // up until Windows' own lock can cover the screen. An exception reaches the
                    // catch below only after the hold.
                    try
                    {
                        return Show();
                    }
                    finally
                    {
                        HoldForWindowsLock();
                    }
                case ScreenSaverKind.Configure:
                    Configure();
                    return 0;
                default:
                    return 0; // /p is a pane Windows paints itself
            }
        }
        catch (Exception error)
        {
            // there's no console to show this in: the log is all there is to look at
            Log.Error("screen saver (Needle.scr): failed", error);
            return 1;
        }
    }

    /// <summary>Needle.exe on this screen saver's desktop, till Needle Lock has come and gone.</summary>
    static int Show()
    {
        // The events are named per user; the user name stands in only when no SID can be read.
        var sid = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        using var shown = new EventWaitHandle(false, EventResetMode.ManualReset, ScreenSaverProtocol.ShownEvent(sid));
        using var gone = new EventWaitHandle(false, EventResetMode.ManualReset, ScreenSaverProtocol.GoneEvent(sid));
        // An event that already exists under this name is opened as it is, and may still be set
        // from an earlier run. Without these resets a stale "shown" or "gone" would end the wait
        // at once.
        shown.Reset();
        gone.Reset();

        var app = Path.Combine(AppContext.BaseDirectory, AppExeName);
        if (!File.Exists(app))
        {
            Log.Warn($"screen saver ({ExeName}): no {AppExeName} beside it");
            // Reported under this process's own pid, since there is no child.
            TellFailed(Environment.ProcessId);
            return 1;
        }

        var station = ObjectName(GetProcessWindowStation());
        var saverDesktop = ObjectName(GetThreadDesktop(GetCurrentThreadId()));
        var desktop = ScreenSaverProtocol.DesktopPath(station, saverDesktop);
        // The app path goes in both as the image and as the quoted first token of the command
        // line. The pid after the host flag is this process.
        using var child = Child.Start(app, $"\"{app}\" {ScreenSaverProtocol.HostArg} {Environment.ProcessId}", desktop);
        if (child == null)
        {
            TellFailed(Environment.ProcessId); // the running Needle shows LOCK FAILED rather than waiting out Windows
            return 1;
        }

        Log.Info($"screen saver ({ExeName} {Environment.ProcessId}): Windows started it on \"{desktop ?? saverDesktop ?? "?"}\" — " +
                 $"{AppExeName} {child.Id} draws {BrandName} there (its log: {ScreenSaverProtocol.HostLog}.log)");
        var ended = false;
        try
        {
            // Doesn't own the handle: Child closes it on Dispose. This wait handle is disposed
            // before the finally uses child.Handle again.
            using var exited = new ProcessWait(child.Handle, false);
            // When more than one handle is set, WaitAny returns the lowest index, so "shown" wins
            // over "gone" and over the exit. 0 is shown, 1 gone, 2 the child's exit.
            var which = WaitHandle.WaitAny(new WaitHandle[] { shown, gone, exited }, ScreenSaverProtocol.HostWait);
            string line;
            switch (which)
            {
                case 1:
                    line = $"screen saver ({ExeName}): {BrandName} didn't come — ends";
                    break;
                case 0:
                    // No time limit here: once Needle Lock is up, the screen saver lasts as long
                    // as Needle Lock does.
                    Log.Info(WaitHandle.WaitAny(new WaitHandle[] { gone, exited }) == 0
                        ? $"screen saver ({ExeName}): {BrandName} has gone — ends, Windows' screen saver is over"
                        : $"screen saver ({ExeName}): {AppExeName} ended with {BrandName} up, without a word (code {child.ExitCode}) — ends");
                    ended = true; // it ended itself
                    return 0;
                default:
                    line = which == WaitHandle.WaitTimeout
                        ? $"screen saver ({ExeName}): no {BrandName} in {ScreenSaverProtocol.HostWait.TotalSeconds:F0} s — ends, Windows' screen saver is over"
                        : $"screen saver ({ExeName}): {AppExeName} ended without {BrandName} (code {child.ExitCode}) — ends";
                    break;
            }
            Log.Info(line);
            // Only the timeout leaves a child that may still be running. Every other outcome means
            // it has ended or said it is gone, so it is left alone.
            ended = which != WaitHandle.WaitTimeout;
            return 0;
        }
        finally
        {
            // always gone once this returns: an orphan on a desktop left behind would be the
            // screen saver that never ends
            if (!ended)
                child.End();
            // anything but Needle Lock's own "gone" is a failure the running Needle hears of
            if (!gone.WaitOne(0))
                TellFailed(child.Id);
        }
    }

    /// <summary>
    /// Tells the running Needle that this screen saver did not work out; it counts that toward
    /// the switch's fuse.
    /// </summary>
    static void TellFailed(int pid)
    {
        var delivered = SingleInstance.AskScreenSaver(ScreenSaverProtocol.TrayWindowClass, ScreenSaverProtocol.HostFailed, pid);
        Log.Info($"screen saver ({ExeName}): {BrandName} failed — " +
                 (delivered ? "the running Needle counts it toward the switch's fuse" : "no running Needle to tell"));
    }

    /// <summary>
    /// Keeps Needle.scr standing till Windows' own lock has covered the screen: as long as the
    /// system's grace period (ScreenSaverGracePeriod) and a second from the start, unless the
    /// user moves or types first.
    /// </summary>
    static void HoldForWindowsLock()
    {
        try
        {
            // off means Windows never raises its own cover after the screen saver
            if (!SystemParametersInfo(0x0076, 0, out var on, 0) || on == 0)
                return;

            object? raw;
            // The 64-bit view reads the Winlogon value from the same place whatever this process's
            // bitness. A missing key or value leaves raw null and the default hold.
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = machine.OpenSubKey(ScreenSaverProtocol.GraceKey))
                raw = key?.GetValue(ScreenSaverProtocol.GraceValue);

            // already past the hold, or somebody is there: nothing to wait for
            var deadline = startedAt + (long)ScreenSaverProtocol.LockHold(raw).TotalMilliseconds;
            if (Environment.TickCount64 >= deadline || TouchedSinceStart())
                return;

            // With a grace period of 5 the hold is 6 s; a saver that started 2 s ago waits about 4
            // s more.
            Log.Info($"screen saver ({ExeName}): ended early with nobody there — stays " +
                     $"{(deadline - Environment.TickCount64) / 1000.0:F1} s more, so Windows locks");
            // Polls input at most every 200 ms and never sleeps past the deadline. The 1 ms floor
            // keeps Sleep from being handed zero or less.
            while (Environment.TickCount64 < deadline && !TouchedSinceStart())
                Thread.Sleep((int)Math.Clamp(deadline - Environment.TickCount64, 1, 200));
        }
        catch (Exception error)
        {
            Log.Error($"screen saver ({ExeName}): the wait for Windows' lock", error);
        }
    }

    /// <summary>A movement or a key since this process started.</summary>
    static bool TouchedSinceStart()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        // Both are milliseconds, but GetLastInputInfo's tick is 32 bits, so only the low 32 bits
        // are compared, as a signed difference that survives the wrap. With start 0xFFFFFF00 and
        // input at 0x00000010, the difference is 0x110, which is positive.
        return GetLastInputInfo(ref info) && unchecked((int)(info.Time - (uint)startedAt)) > 0;
    }

    static void Configure()
    {
        // The running copy first, on the window it already has.
        var running = FindWindow(ScreenSaverProtocol.TrayWindowClass, null);
        if (running != nint.Zero)
        {
            AllowSetForegroundWindow(-1); // lets the running copy bring its window forward
            // Posted, not sent, so this returns without waiting on the running copy. lParam
            // carries this process's pid.
            PostMessage(running, RegisterWindowMessage(ScreenSaverProtocol.Message),
                ScreenSaverProtocol.Configure, Environment.ProcessId);
            return;
        }

        // None running: Needle.exe is started and told it was asked for its settings.
        var app = Path.Combine(AppContext.BaseDirectory, AppExeName);
        if (!File.Exists(app))
            return;
        // Disposing releases only the Process object; Needle.exe keeps running and nothing waits
        // for it.
        using (Process.Start(new ProcessStartInfo(app, ScreenSaverProtocol.SettingsArg)
        {
            UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory
        }))
        {
        }
    }

    static string? ObjectName(nint handle)
    {
        var buffer = new char[256];
        // The length is in bytes: 256 chars are 512 bytes. A longer name makes the call fail and
        // gives null, as a zero handle does.
        if (handle == nint.Zero ||
            !GetUserObjectInformation(handle, UoiName, buffer, buffer.Length * 2, out _))
            return null;
        // With no terminating null, the whole buffer is taken as the name.
        var end = Array.IndexOf(buffer, '\0');
        return new string(buffer, 0, end < 0 ? buffer.Length : end);
    }

    /// <summary>
    /// Owns the child's process handle from Start to Dispose. End only terminates the child; it
    /// never closes the handle.
    /// </summary>
    sealed class Child : IDisposable
    {
        public nint Handle { get; }
        public int Id { get; }
        Child(nint handle, int id) => (Handle, Id) = (handle, id);

        /// <summary>On the session's default desktop when there's no saver desktop to point at.</summary>
        public static Child? Start(string exe, string commandLine, string? desktop)
        {
            var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = desktop };
            // CreateProcess takes the command line as a writable buffer
            var line = new StringBuilder(commandLine);
            if (!CreateProcess(exe, line, 0, 0, false, 0, 0, AppContext.BaseDirectory, ref startup, out var process))
            {
                Log.Warn($"screen saver ({ExeName}): {AppExeName} didn't start (error {Marshal.GetLastPInvokeError()})");
                return null;
            }

            // The thread handle isn't used. Closing it now leaves only the process handle, which
            // Dispose closes.
            CloseHandle(process.Thread);
            return new Child(process.Process, process.ProcessId);
        }

        public string ExitCode
        {
            get { uint code; return GetExitCodeProcess(Handle, out code) && code != 259 ? code.ToString(CultureInfo.InvariantCulture) : "?"; }
        }

        /// <summary>Ended, unless it already ended on its own.</summary>
        public void End()
        {
            if (WaitForSingleObject(Handle, 0) == 0) // already ended on its own — nothing to end
                return;

            Log.Warn($"screen saver ({ExeName}): {AppExeName} {Id} still there — ended");
            if (!TerminateProcess(Handle, 1))
                Log.Warn($"screen saver ({ExeName}): the host not ended (error {Marshal.GetLastPInvokeError()})");
        }

        public void Dispose() => CloseHandle(Handle);
    }

    /// <summary>
    /// Lets a raw process handle take part in WaitHandle.WaitAny. The owns flag decides whether
    /// disposing it closes the handle.
    /// </summary>
    sealed class ProcessWait : WaitHandle
    {
        public ProcessWait(nint handle, bool owns) => SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(handle, owns);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ProcessInformation
    {
        public nint Process, Thread;
        public int ProcessId, ThreadId;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    /// <summary>
    /// Field order and widths must match the native STARTUPINFOW. Size is taken from this layout,
    /// so a moved or added field breaks CreateProcess.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct StartupInfo
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public int X, Y, Width, Height, CountCharsX, CountCharsY, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public nint Reserved3, StdInput, StdOutput, StdError;
    }
}
