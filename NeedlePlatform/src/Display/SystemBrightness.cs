namespace Needle.Platform.Display;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Needle.Audio;
using Diagnostics;

/// <summary>
/// The screen's real brightness, and telling us whenever somebody or something changes it behind Needle's back, because
/// the slider has to keep telling the truth about the screen rather than about the last time Needle touched it.
///
/// Laptop:  WMI's `WmiMonitorBrightness` / `WmiMonitorBrightnessEvent` / `WmiSetBrightness` (in `root\wmi`), read
///          through `System.Management`. Every change comes back as `WmiMonitorBrightnessEvent`, whoever made it.
/// Desktop: DDC/CI for the external monitors - `GetPhysicalMonitorsFromHMONITOR` / `Get/SetMonitorBrightness`,
///          read again when the level is asked for and the last reading is stale, because DDC/CI has no events.
///
/// A brightness event is qualified before it's reported (`Arrived`): our own write coming back is ours and is dropped,
/// and any other change counts as the user's only when there's a sign - at least the key's 2 % step, a burst of changes,
/// or the primary button held - and not shortly after a power event, nor, with adaptive brightness on, without recent
/// input.
/// </summary>
public sealed partial class SystemBrightness : IBrightness, IDisposable
{
    static readonly TimeSpan OwnWindow = TimeSpan.FromSeconds(0.8);
    static readonly TimeSpan OwnValueWindow = TimeSpan.FromSeconds(3);
    static readonly TimeSpan AfterPowerEvent = TimeSpan.FromSeconds(2);
    static readonly TimeSpan UserBurst = TimeSpan.FromSeconds(1);
    static readonly TimeSpan RecentInput = TimeSpan.FromSeconds(2);
    static readonly TimeSpan DdcFresh = TimeSpan.FromSeconds(2);
    static readonly TimeSpan DdcKeep = TimeSpan.FromSeconds(2);
    const double ClearStep = 0.02;
    readonly SynchronizationContext? context;
    readonly object io = new();
    readonly object queue = new();
    Target target = Target.None;
    double level;
    System.Management.ManagementEventWatcher? watcher;
    PowerWatch? power;
    bool disposed;

    public bool Available => target != Target.None;
    public double Level
    {
        get
        {
            // Only rereads when the last DDC reading is over 2 s old and none is already running,
            // so a getter polled every frame starts at most one background read at a time.
            if (target == Target.Ddc && !ddcReading && DateTime.UtcNow - ddcReadAt > DdcFresh)
                RereadDdc();
            return level;
        }
    }
    public event Action<double, bool>? Changed;

    public SystemBrightness()
    {
        context = SynchronizationContext.Current;
        // The power watch is a window, so it's only made when a synchronization context exists to
        // pump its messages; without one, power events are never seen.
        if (context is not null) try { power = new PowerWatch(); } catch (Exception ex) { Log.Warn("brightness: no power notifications (" + ex.Message + ")"); }
        Task.Run(Start);
    }

    void Start()
    {
        // A built-in panel wins over DDC; only when WMI gives no reading are external monitors
        // tried, and DDC is never watched.
        if (ReadBuiltIn() is { } builtIn)
        {
            Post(() =>
            {
                if (disposed) return;
                target = Target.BuiltIn;
                level = builtIn;
                Log.Info($"brightness: built-in screen at {builtIn:P0} (WMI)");
                Changed?.Invoke(level, false);
            });
            Watch();
            return;
        }
        if (ReadDdc() is { } external)
        {
            Post(() =>
            {
                if (disposed) return;
                target = Target.Ddc;
                level = external;
                ddcReadAt = DateTime.UtcNow;
                Log.Info($"brightness: external monitor at {external:P0} (DDC/CI)");
                Changed?.Invoke(level, false);
            });
            return;
        }
        Log.Info("brightness: no screen whose brightness can be read (no WMI brightness, no DDC/CI)");
    }

    static double? ReadBuiltIn()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(new ManagementScope(@"root\wmi"), new ObjectQuery("SELECT CurrentBrightness FROM WmiMonitorBrightness WHERE Active = TRUE"));
            using var results = searcher.Get();
            foreach (ManagementBaseObject screen in results)
                using (screen)
                    return Convert.ToDouble(screen["CurrentBrightness"], CultureInfo.InvariantCulture) / 100;
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException) { }
        return null;
    }

    void Watch()
    {
        try
        {
            var next = new ManagementEventWatcher(new ManagementScope(@"root\wmi"), new EventQuery("SELECT * FROM WmiMonitorBrightnessEvent"));
            next.EventArrived += (_, e) =>
            {
                try
                {
                    double value = Convert.ToDouble(e.NewEvent["Brightness"], CultureInfo.InvariantCulture) / 100;
                    Post(() => Arrived(value));
                }
                catch (Exception ex) { Log.Warn("brightness event: " + ex.Message); }
            };
            next.Start();
            lock (io)
            {
                // Dispose can run while the watcher starts; checking under io means a watcher
                // started after Dispose is stopped here instead of being stored and leaked.
                if (disposed) { next.Stop(); next.Dispose(); return; }
                watcher = next;
            }
        }
        catch (Exception ex) { Log.Error("brightness: can't watch WmiMonitorBrightnessEvent", ex); }
    }

    // Writes happen off the UI thread and only ever the newest level, so dragging the slider can't stack up one WMI
    // call (or one close/open of every DDC monitor's handles) per pixel of it.
    bool writing;

    public void Set(double value)
    {
        if (target == Target.None || disposed) return;
        value = Math.Clamp(value, 0, 1);
        level = value;
        DateTime now = DateTime.UtcNow;
        ownUntil = now + OwnWindow;
        lastWritten = value;
        lastWrittenAt = now;
        // Counts our own write as a fresh reading, so the getter doesn't read the monitor back
        // mid-write and report the old value.
        if (target == Target.Ddc) ddcReadAt = now;
        lock (queue)
        {
            // Only the newest value survives; values overwritten before the loop picks them up are
            // never written.
            pending = value;
            if (writing) return;
            writing = true;
        }
        Task.Run(WriteLoop);
    }

    void WriteLoop()
    {
        for (;;)
        {
            double value;
            lock (queue)
            {
                // Clears writing under the same lock that Set checks, so a value queued just as
                // the loop ends always either gets picked up here or starts a new loop.
                if (pending is not { } next || disposed) { writing = false; return; }
                value = next;
                pending = null;
            }
            try
            {
                if (target == Target.BuiltIn) WriteBuiltIn(value); else WriteDdc(value);
            }
            catch (Exception ex) { Log.Warn("brightness: can't set (" + ex.Message + ")"); }
            // Each finished write extends the own-window to 0.6 s after it completes, never
            // shortening it, so a slow WMI or DDC call can't let its own echo arrive after the 0.8
            // s set in Set has run out.
            Post(() => { var until = DateTime.UtcNow + TimeSpan.FromSeconds(0.6); if (until > ownUntil) ownUntil = until; });
        }
    }

    static void WriteBuiltIn(double value)
    {
        using var methods = new ManagementClass(new ManagementScope(@"root\wmi"), new ManagementPath("WmiMonitorBrightnessMethods"), null);
        using var instances = methods.GetInstances();
        foreach (ManagementObject instance in instances)
            using (instance)
            {
                object? active = instance["Active"];
                // Instances without a boolean Active are still written.
                if (active is bool isActive && !isActive) continue;
                // The first argument is the timeout; brightness is sent as a whole percent, 0.374
                // becoming 37.
                instance.InvokeMethod("WmiSetBrightness", new object[] { 1u, (byte)Math.Round(value * 100) });
            }
    }

    // The primary screen comes first.
    static unsafe List<(uint, uint, uint)> DdcMonitors(Func<nint, uint, uint, uint, bool>? act = null)
    {
        var result = new List<(uint, uint, uint)>();
        foreach (MonitorInfo screen in Monitors.All().OrderByDescending(m => m.Primary))
        {
            if (!DisplayNative.GetNumberOfPhysicalMonitorsFromHMONITOR(screen.Handle, out uint count) || count == 0) continue;
            var physical = new DisplayNative.PHYSICAL_MONITOR[count];
            fixed (DisplayNative.PHYSICAL_MONITOR* buffer = physical)
            {
                if (!DisplayNative.GetPhysicalMonitorsFromHMONITOR(screen.Handle, count, buffer)) continue;
                try
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (!DisplayNative.GetMonitorBrightness(buffer[i].hPhysicalMonitor, out uint min, out uint current, out uint max) || max <= min) continue;
                        result.Add((min, current, max));
                        act?.Invoke(buffer[i].hPhysicalMonitor, min, current, max);
                    }
                }
                finally { DisplayNative.DestroyPhysicalMonitors(count, buffer); }
            }
        }
        return result;
    }

    unsafe void WriteDdc(double value)
    {
        lock (io)
        {
            // The handle list is built once and reused until ReleaseDdc clears it; monitors with
            // no usable range (max <= min) are left out.
            if (ddcTargets is null)
            {
                var targets = new List<(nint Handle, uint Min, uint Max)>();
                var held = new List<DisplayNative.PHYSICAL_MONITOR[]>();
                foreach (MonitorInfo screen in Monitors.All().OrderByDescending(m => m.Primary))
                {
                    if (!DisplayNative.GetNumberOfPhysicalMonitorsFromHMONITOR(screen.Handle, out uint count) || count == 0) continue;
                    var physical = new DisplayNative.PHYSICAL_MONITOR[count];
                    fixed (DisplayNative.PHYSICAL_MONITOR* buffer = physical)
                        if (!DisplayNative.GetPhysicalMonitorsFromHMONITOR(screen.Handle, count, buffer)) continue;
                    held.Add(physical);
                    foreach (DisplayNative.PHYSICAL_MONITOR monitor in physical)
                        if (DisplayNative.GetMonitorBrightness(monitor.hPhysicalMonitor, out uint min, out _, out uint max) && max > min)
                            targets.Add((monitor.hPhysicalMonitor, min, max));
                }
                ddcTargets = targets;
                ddcHeld = held.ToArray();
            }
            foreach (var (handle, min, max) in ddcTargets)
                DisplayNative.SetMonitorBrightness(handle, min + (uint)Math.Round(value * (max - min)));
            ddcRelease ??= new Timer(_ => ReleaseDdc());
            // Each write pushes the release back to 2 s after the latest one.
            ddcRelease.Change(DdcKeep, Timeout.InfiniteTimeSpan);
        }
    }

    // The handles are kept for a couple of seconds after the last write and closed there, so holding the key doesn't
    // open them around every step.
    DisplayNative.PHYSICAL_MONITOR[][] ddcHeld = Array.Empty<DisplayNative.PHYSICAL_MONITOR[]>();

    unsafe void ReleaseDdc()
    {
        lock (io)
        {
            foreach (var buffer in ddcHeld)
                fixed (DisplayNative.PHYSICAL_MONITOR* pointer = buffer)
                    DisplayNative.DestroyPhysicalMonitors((uint)buffer.Length, pointer);
            ddcHeld = Array.Empty<DisplayNative.PHYSICAL_MONITOR[]>();
            ddcTargets = null;
        }
    }

    // DDC/CI has no events, so a desktop screen that is changed somewhere else is read back instead.
    void RereadDdc()
    {
        ddcReading = true;
        Task.Run(() =>
        {
            double? now = ReadDdc();
            Post(() =>
            {
                ddcReading = false;
                ddcReadAt = DateTime.UtcNow;
                // A reading that raced a queued or running write would bring back the old level,
                // so it's dropped. So are differences under half a percent, which are just
                // rounding.
                if (disposed || now is not { } value || Math.Abs(value - level) < 0.005 || pending is not null || writing) return;
                level = value;
                Changed?.Invoke(value, false);
            });
        });
    }

    void Arrived(double value)
    {
        if (disposed) return;
        DateTime now = DateTime.UtcNow;
        double step = Math.Abs(value - level);
        level = value;
        // Drops our own write coming back: anything inside the own-window, or a value within 0.006
        // of the last written one for up to 3 s. Level is updated before this, so a later real
        // change still measures its step from what the screen shows.
        if (now < ownUntil || Math.Abs(value - lastWritten) < 0.006 && now - lastWrittenAt < OwnValueWindow) return;
        // Repeats of the same level carry no news.
        if (step < 0.0005) return;
        bool byUser = ByUser(step, now);
        if (byUser) lastUserChange = now;
        Changed?.Invoke(value, byUser);
    }

    bool ByUser(double step, DateTime now)
    {
        // The power watch starts with LastEvent at creation, so changes in the first 2 s are never
        // the user's either.
        if (power is not null && now - power.LastEvent < AfterPowerEvent) return false;
        bool burst = now - lastUserChange < UserBurst;
        // A change smaller than the key's 2 % step needs another sign: a user change under a
        // second ago, or the primary button held.
        if (step < ClearStep && !burst && !PrimaryButtonDown()) return false;
        // With adaptive brightness on, a change with no input in the last 2 s is taken as the
        // sensor's, unless it continues a user burst.
        if (power?.AdaptiveOn == true && !burst && !InputWithin(RecentInput)) return false;
        return true;
    }

    /// <summary>
    /// With the buttons swapped the primary button is the right one (virtual key 2), otherwise the
    /// left (1); the high bit means held now.
    /// </summary>
    static bool PrimaryButtonDown() => (DisplayNative.GetAsyncKeyState(DisplayNative.GetSystemMetrics(DisplayNative.SM_SWAPBUTTON) != 0 ? 2 : 1) & 0x8000) != 0;

    static bool InputWithin(TimeSpan span)
    {
        var info = new DisplayNative.LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<DisplayNative.LASTINPUTINFO>() };
        // Unsigned tick subtraction stays correct across the 49-day wrap of GetTickCount.
        return DisplayNative.GetLastInputInfo(ref info) && DisplayNative.GetTickCount() - info.dwTime < span.TotalMilliseconds;
    }

    // Our own writes aren't the user's, nor are changes shortly after a power event; a burst of changes, the key's own
    // 2 % step and the primary button held are.
    double lastWritten = -1;
    DateTime lastWrittenAt = DateTime.MinValue;
    DateTime ownUntil = DateTime.MinValue;
    DateTime lastUserChange = DateTime.MinValue;
    double? pending;
    List<(nint Handle, uint Min, uint Max)>? ddcTargets;
    Timer? ddcRelease;
    bool ddcReading;
    DateTime ddcReadAt = DateTime.MinValue;

    void Post(Action action)
    {
        // With no context, callbacks run on the calling thread, including WMI's event thread.
        if (context is null) action(); else context.Post(_ => action(), null);
    }

    public void Dispose()
    {
        ManagementEventWatcher? old;
        lock (io)
        {
            if (disposed) return;
            disposed = true;
            old = watcher;
            watcher = null;
        }
        try { old?.Stop(); old?.Dispose(); } catch (Exception ex) { Log.Warn("brightness watcher: " + ex.Message); }
        power?.Dispose();
        ddcRelease?.Dispose();
        ReleaseDdc();
    }

    /// <summary>
    /// A hidden window registered for power-setting notifications: the console display state, the power source,
    /// battery saver, the lid switch and adaptive brightness. A brightness change shortly after one of them isn't taken
    /// as the user's.
    /// </summary>
    sealed class PowerWatch : NativeWindow
    {
        static readonly Guid ConsoleDisplayState = new("6FE69556-704A-47A0-8F24-C28D936FDA47");
        static readonly Guid AcDcPowerSource = new("5D3E9A59-E9D5-4B00-A6BD-FF34FF516548");
        static readonly Guid PowerSavingStatus = new("E00958C0-C213-4ACE-AC77-FECCED2EEEA5");
        static readonly Guid LidSwitchState = new("BA3E0F4D-B817-4094-A2D1-D56379E6A0F3");
        static readonly Guid AdaptiveBrightness = new("FBD9AA66-9553-4097-BA44-ED6E9D65EAB8");
        readonly List<nint> registrations = new();

        public DateTime LastEvent { get; private set; } = DateTime.UtcNow;
        public bool AdaptiveOn { get; private set; }

        public PowerWatch()
        {
            Create("Needle.Brightness", 0u, 0u, 0, 0, 0, 0, "Needle brightness");
            foreach (Guid setting in new[] { ConsoleDisplayState, AcDcPowerSource, PowerSavingStatus, LidSwitchState, AdaptiveBrightness })
            {
                nint registration = DisplayNative.RegisterPowerSettingNotification(Handle, in setting, 0u);
                if (registration != 0) registrations.Add(registration);
            }
        }

        protected override unsafe nint? OnMessage(uint msg, nint wParam, nint lParam)
        {
            // WM_POWERBROADCAST: any power event starts the quiet spell; a setting change says
            // which setting, and adaptive brightness's value is kept.
            if (msg != 0x0218) return null;
            LastEvent = DateTime.UtcNow;
            // PBT_POWERSETTINGCHANGE carries a POWERBROADCAST_SETTING: the GUID, the data's length, then the data.
            if (wParam == 0x8013 && lParam != 0 && *(Guid*)lParam == AdaptiveBrightness && *(uint*)(lParam + 16) >= 4)
                AdaptiveOn = *(uint*)(lParam + 20) != 0;
            return 1;
        }

        public override void Dispose()
        {
            foreach (nint registration in registrations) DisplayNative.UnregisterPowerSettingNotification(registration);
            registrations.Clear();
            base.Dispose();
        }
    }

    /// <summary>What a key press is steering: the built-in panel, or the external screens behind DDC/CI.</summary>
    enum Target { None, BuiltIn, Ddc }
}
