/*
 * Keeps a per-app list of WASAPI render sessions across all active output devices, and applies
 * volume, mute and output-route changes to them. Endpoint, session, volume and process-exit
 * callbacks arrive on system threads and only set dirty flags or sets, then call Schedule, which
 * queues at most one Work pass. Work takes the gate, resyncs devices, forgets sessions of exited
 * processes, re-enumerates dirty devices' sessions, and calls BuildApps. BuildApps groups sessions
 * by app key into rows and swaps in new apps and groups snapshots. SetVolume, SetMuted, ReadPeaks
 * and KeyForProcess read those snapshots without the lock, while COM objects are released under
 * the gate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using Microsoft.Win32.SafeHandles;
using Needle.Audio;
using Needle.Diagnostics;
using static Needle.Platform.Native;
using static Needle.Platform.Audio.AudioConst;

namespace Needle.Platform.Audio;

/// <summary>The app mixer on WASAPI.</summary>
public sealed partial class CoreAudioMixer : IAppMixer, IDisposable
{
    // Notifications land on system threads and only mark what must be rebuilt; the rebuild itself runs under the gate.
    private readonly object gate = new();
    /// <summary>
    /// Known active output devices by endpoint id; changed under the gate in Work and Dispose.
    /// </summary>
    private readonly Dictionary<string, Device> devices = new(StringComparer.Ordinal);
    /// <summary>
    /// One exit wait per process id, so a process with sessions on several devices is watched once;
    /// unregistered when its exit is handled or on Dispose.
    /// </summary>
    private readonly Dictionary<uint, (RegisteredWaitHandle Handle, ManualResetEvent Wait)> exitWaits = [];
    /// <summary>
    /// First-seen position of each row key; entries are never removed here, so a row that
    /// disappears and comes back keeps its old place.
    /// </summary>
    private readonly Dictionary<string, long> order = new(StringComparer.Ordinal);
    /// <summary>
    /// Device ids whose sessions must be re-enumerated, used as a concurrent set written from
    /// notification threads; the byte value is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> sessionsDirty = new(StringComparer.Ordinal);
    /// <summary>
    /// Process ids whose exit wait fired and that Work has not handled yet.
    /// </summary>
    private readonly ConcurrentDictionary<uint, byte> exited = [];
    private readonly AudioThreads threads;
    private readonly DeviceSink deviceSink;
    private readonly ManualResetEventSlim ready = new();
    private IMMDeviceEnumerator? enumerator;
    private AppOutputPolicy? policy;
    /// <summary>
    /// Next position handed to a key seen for the first time.
    /// </summary>
    private long nextOrder;

    /// <summary>
    /// Published snapshot, replaced whole by BuildApps and read without the gate.
    /// </summary>
    private IReadOnlyList<AppAudio> apps = [];
    /// <summary>
    /// Row key to the sessions behind that row; a new map is built each rebuild and never edited in
    /// place, so lock-free readers see a complete map.
    /// </summary>
    private IReadOnlyDictionary<string, Session[]> groups = new Dictionary<string, Session[]>();
    private IAudioMeterInformation? masterMeter;
    private string? masterId;
    /// <summary>
    /// 0 or 1; 1 means a Work pass is queued and has not started yet.
    /// </summary>
    private int workQueued;
    /// <summary>
    /// Set by callbacks and SetOutput, then read and cleared by Work under the gate.
    /// </summary>
    private volatile bool devicesDirty;
    private volatile bool allSessionsDirty;
    private volatile bool disposed;

    /// <inheritdoc />
    public IReadOnlyList<AppAudio> Apps => apps;

    /// <inheritdoc />
    public event Action? AppsChanged;

    /// <summary>
    /// False until a policy exists and reports that it works.
    /// </summary>
    public bool PerAppOutputSupported => policy?.Works ?? false;

    /// <summary>Queues the initial setup on the audio thread. Never blocks.</summary>
    public CoreAudioMixer()
    {
        // Captures the creating thread so BuildApps can post AppsChanged back to it.
        threads = AudioThreads.ForCurrentThread();
        deviceSink = new DeviceSink(this);
        // Setup is queued, not run here, so right after construction Apps can still be empty.
        AudioThreads.Later(Start);
    }

    /// <summary>Waits up to <paramref name="wait"/> for the mixer to become ready.</summary>
    public bool WaitReady(TimeSpan wait) => ready.Wait(wait);

    /// <inheritdoc />
    public void SetVolume(string key, double level)
    {
        // Looks the key up in the current groups snapshot; an unknown or vanished key is a silent
        // no-op.
        if (disposed || !groups.TryGetValue(key, out Session[]? group))
        {
            return;
        }

        // Out-of-range input is clamped, e.g. 1.5 becomes 1 and -0.2 becomes 0, and the same value
        // goes to every session in the row so its devices stay level.
        float value = (float)Math.Clamp(level, 0, 1);
        foreach (Session session in group)
        {
            // Each change is tagged with NeedleContext; Try logs or swallows a failure, so one
            // dead session does not stop the rest.
            Try(() => session.Volume.SetMasterVolume(value, CoreAudioOutputs.NeedleContext));
        }
    }

    /// <inheritdoc />
    public void SetMuted(string key, bool muted)
    {
        if (disposed || !groups.TryGetValue(key, out Session[]? group))
        {
            return;
        }

        foreach (Session session in group)
        {
            // Mute is written as 1 or 0 to each session in the row.
            Try(() => session.Volume.SetMute(muted ? 1 : 0, CoreAudioOutputs.NeedleContext));
        }
    }

    /// <inheritdoc />
    public void SetOutput(string key, string outputId)
    {
        // Does nothing unless the output policy works and the key is a current row.
        if (disposed || !PerAppOutputSupported || !groups.TryGetValue(key, out Session[]? group))
        {
            return;
        }

        // The output choice is held per process, so it goes to every distinct pid behind the row.
        uint[] pids = group
            .Select(static s => s.ProcessId)
            .Where(static p => p != 0)
            .Distinct()
            .ToArray();
        // The pid list comes from the snapshot on the caller's thread, e.g. two sessions of pid 42
        // and one of pid 0 give just [42]; the policy is then written under the gate through
        // AudioThreads.InTurn.
        AudioThreads.InTurn(() =>
        {
            lock (gate)
            {
                // Dispose may have run between queueing and running.
                if (disposed)
                {
                    return;
                }

                foreach (uint pid in pids)
                {
                    policy?.Set(pid, outputId);
                }
            }

            // A route change moves a process's sessions between devices, so devices and every
            // device's sessions are resynced and the route column is rebuilt.
            devicesDirty = true;
            allSessionsDirty = true;
            Schedule();
        });
    }

    /// <inheritdoc />
    public string? KeyForProcess(int processId)
    {
        // Non-positive ids never match a row.
        if (processId <= 0)
        {
            return null;
        }

        // Resolve against the current snapshot only. A group holding the process first, then the process's own key.
        IReadOnlyDictionary<string, Session[]> shown = groups;
        foreach ((string key, Session[] group) in shown)
        {
            if (group.Any(s => (int)s.ProcessId == processId))
            {
                return key;
            }
        }

        // Fallback for a process with no session of its own: its app key counts only when that key
        // is already a row.
        string? pidKey = AppIdentity.KeyOf((uint)processId);
        return pidKey != null && shown.ContainsKey(pidKey) ? pidKey : null;
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<string, double> ReadPeaks()
    {
        // A fresh dictionary each call, so callers may keep it; empty after Dispose.
        Dictionary<string, double> peaks = new(StringComparer.Ordinal);
        if (disposed)
        {
            return peaks;
        }

        foreach ((string key, Session[] group) in groups)
        {
            // An app on two devices is two sessions in one group, so the loudest one is the row.
            float best = 0;
            foreach (Session session in group)
            {
                try
                {
                    // A session without a meter, or whose read fails, adds nothing; e.g. peaks 0.2
                    // and 0.7 give the row 0.7, and a row with nothing readable reads 0.
                    if (session.Meter?.GetPeakValue(out float peak) == S_OK && peak > best)
                    {
                        best = peak;
                    }
                }
                catch (Exception ex) when (ex is COMException or InvalidComObjectException)
                {
                    // An exit can land mid-call.
                }
            }

            peaks[key] = Math.Clamp(best, 0, 1);
        }

        return peaks;
    }

    /// <inheritdoc />
    public double ReadMasterPeak()
    {
        // Read the field once; a device change can replace it.
        IAudioMeterInformation? meter = masterMeter;
        try
        {
            // Zero when there is no default output meter, after Dispose, or on a failed read.
            return meter != null && !disposed && meter.GetPeakValue(out float peak) == S_OK ? Math.Clamp(peak, 0, 1) : 0;
        }
        catch (Exception ex) when (ex is COMException or InvalidComObjectException)
        {
            // The endpoint dropped out between the read and the call.
            return 0;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        // Raised first, so SetVolume, SetMuted, SetOutput, ReadPeaks, Schedule and Work leave COM
        // alone from here on.
        disposed = true;

        // The COM objects are released on the audio thread.
        try
        {
            AudioThreads.Mta(() =>
            {
                lock (gate)
                {
                    // Drop unregisters and releases sessions and the manager but leaves the map
                    // entry, so the map is cleared afterwards.
                    foreach (Device device in devices.Values)
                    {
                        Drop(device);
                    }

                    devices.Clear();
                    foreach ((RegisteredWaitHandle handle, ManualResetEvent wait) in exitWaits.Values)
                    {
                        // Unregister keeps the exit callback from firing later; the wait object is
                        // then disposed.
                        handle.Unregister(null);
                        wait.Dispose();
                    }
                    exitWaits.Clear();

                    ComUtil.Release(masterMeter);
                    masterMeter = null;
                    // The endpoint callback is removed before the enumerator is released.
                    enumerator?.UnregisterEndpointNotificationCallback(deviceSink);
                    ComUtil.Release(enumerator);
                    enumerator = null;
                    policy?.Dispose();
                    policy = null;
                    // KeyForProcess does not check the disposed flag; this empty map makes it
                    // return null.
                    groups = new Dictionary<string, Session[]>();
                }
            });
        }
        catch (Exception ex) when (ex is COMException or InvalidComObjectException)
        {
            // Teardown failures are logged instead of escaping Dispose.
            Log.Info("audio: mixer dispose " + ex.Message);
        }
    }

    /// <summary>
    /// Runs one COM call that returns an HRESULT: anything other than S_OK is logged in hex, and a
    /// COM exception or a detached object is ignored, since sessions can vanish at any time.
    /// </summary>
    private static void Try(Func<int> call)
    {
        try
        {
            int hr = call();
            if (hr != S_OK)
            {
                Log.Info($"audio: session call 0x{hr:X8}");
            }
        }
        catch (Exception ex) when (ex is COMException or InvalidComObjectException)
        {
        }
    }

    /// <summary>
    /// One rebuild queued at a time. The queue flag is cleared before the work runs, so anything that
    /// changes during a rebuild queues the next one.
    /// </summary>
    private void Schedule()
    {
        // Exchange sets the flag and returns the old value; an old 1 means a pass is already
        // queued and will see this change.
        if (disposed || Interlocked.Exchange(ref workQueued, 1) == 1)
        {
            return;
        }

        AudioThreads.Later(Work);
    }

    private void Work()
    {
        Volatile.Write(ref workQueued, 0);
        lock (gate)
        {
            if (disposed || enumerator == null)
            {
                return;
            }

            // Devices go first, so a device added in this pass is in the map before sessions are
            // marked and exits are matched.
            if (devicesDirty)
            {
                devicesDirty = false;
                SyncDevices();
            }

            if (allSessionsDirty)
            {
                allSessionsDirty = false;
                // Marks every device known after the device sync, including ones just added.
                foreach (string deviceId in devices.Keys)
                {
                    sessionsDirty[deviceId] = 0;
                }
            }

            // Exited pids are snapshotted; a pid marked after this keeps its entry, so Watch skips
            // new sessions for it until the next pass handles it.
            uint[] exit = [.. exited.Keys];
            for (int i = 0; i < exit.Length; i++)
            {
                uint pid = exit[i];
                exited.TryRemove(pid, out _);
                // Removing the wait lets a later process that reuses the pid get a fresh one in
                // Watch.
                if (exitWaits.Remove(pid, out (RegisteredWaitHandle handle, ManualResetEvent wait) armed))
                {
                    armed.handle.Unregister(null);
                    armed.wait.Dispose();
                }

                foreach (Device device in devices.Values)
                {
                    // ToArray because Forget removes from the map being filtered; every device is
                    // searched because one process can have sessions on several.
                    foreach (Session session in device.Sessions.Values.Where(s => s.ProcessId == pid).ToArray())
                    {
                        Forget(device, session);
                    }
                }
            }

            foreach (string deviceId in sessionsDirty.Keys)
            {
                // Removed before syncing, so a notification during the sync marks the device again
                // and queues a new pass.
                sessionsDirty.TryRemove(deviceId, out _);
                // A dirty id for a device dropped in this pass is simply discarded.
                if (devices.TryGetValue(deviceId, out Device? device))
                {
                    SyncSessions(device);
                }
            }

            // Runs every pass, even one that only saw volume changes, because BuildApps re-reads
            // volume and mute.
            BuildApps(raise: true);
        }
    }

    /// <summary>
    /// Sets up session managers for newly active output devices, drops devices no longer listed,
    /// and swaps the master meter when the default output id changes.
    /// </summary>
    private void SyncDevices()
    {
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (IMMDevice com in ComUtil.ActiveOutputs(enumerator))
        {
            try
            {
                string? id = ComUtil.Id(com);
                if (id == null)
                {
                    continue;
                }
                seen.Add(id);
                // Known devices keep their manager and sessions; only new ids are set up.
                if (devices.ContainsKey(id))
                {
                    continue;
                }

                IAudioSessionManager2? manager = ComUtil.Activate<IAudioSessionManager2>(com, IID_IAudioSessionManager2);
                // A device whose manager cannot be activated is not stored, so the next device
                // sync tries again.
                if (manager == null)
                {
                    continue;
                }

                Device device = new() { Id = id, Manager = manager, Sink = new SessionNotificationSink(this, id) };
                devices[id] = device;
                // Before the callback goes in, so a session that opens between the two is still found once.
                SyncSessions(device);
                int hr = manager.RegisterSessionNotification(device.Sink);
                if (hr != S_OK)
                {
                    Log.Warn($"audio: session notifications 0x{hr:X8}");
                }
            }
            finally
            {
                // The enumerated device object is released in every case; the Device record keeps
                // only the manager.
                ComUtil.Release(com);
            }
        }

        // Anything not listed as active in this pass is dropped; ToArray because the loop removes
        // from devices.
        foreach (string id in devices.Keys.Where(k => !seen.Contains(k)).ToArray())
        {
            Drop(devices[id]);
            devices.Remove(id);
        }

        string? current = ComUtil.DefaultOutputId(enumerator);
        // Compared by id, so the meter is rebuilt only when the default output changes, and is
        // left null when there is no default.
        if (current != masterId)
        {
            ComUtil.Release(masterMeter);
            masterMeter = null;
            masterId = current;
            // The default is reopened by id, the meter is activated on it, and the device object
            // is released right after.
            if (current != null && enumerator!.GetDevice(current, out IMMDevice peak) == S_OK)
            {
                try
                {
                    masterMeter = ComUtil.Activate<IAudioMeterInformation>(peak, IID_IAudioMeterInformation);
                }
                finally
                {
                    ComUtil.Release(peak);
                }
            }
        }
    }

    /// <summary>
    /// Re-enumerates one device's sessions: new live ones are watched and stored, expired or
    /// vanished ones are forgotten, and known ones are left as they are.
    /// </summary>
    private void SyncSessions(Device device)
    {
        if (device.Manager.GetSessionEnumerator(out IAudioSessionEnumerator? list) != S_OK)
        {
            return;
        }

        HashSet<string> seen = new(StringComparer.Ordinal);
        try
        {
            list.GetCount(out int count);
            for (int i = 0; i < count; i++)
            {
                if (list.GetSession(i, out object com) != S_OK)
                {
                    continue;
                }

                // Records whether the enumerator's reference went into a new Session; every
                // continue still passes through the finally that checks it.
                bool kept = false;
                try
                {
                    if (com is not IAudioSessionControl2 control2)
                    {
                        // A control without the extra interfaces cannot be told apart from anything else.
                        continue;
                    }
                    if (control2.GetSessionInstanceIdentifier(out string instance) != S_OK)
                    {
                        continue;
                    }

                    int state = 0;
                    // Expired sessions stay out of seen, so a stored session for the same instance
                    // is forgotten below.
                    if (control2.GetState(out state) != S_OK || state == AudioSessionStateExpired)
                    {
                        continue;
                    }

                    seen.Add(instance);
                    // Already watched: the Session keeps its earlier object, and the finally
                    // releases this fresh one.
                    if (device.Sessions.ContainsKey(instance))
                    {
                        continue;
                    }

                    Session? session = Watch(device, instance, com, control2);
                    if (session != null)
                    {
                        device.Sessions[instance] = session;
                        kept = true;
                    }
                }
                finally
                {
                    // A session that is not being kept has to go back now, or the objects pile up.
                    if (!kept)
                    {
                        ComUtil.Release(com);
                    }
                }
            }
        }
        finally
        {
            ComUtil.Release(list);
        }

        // Example: instances A and B are stored, and the enumeration returns A and an expired B,
        // so B is forgotten.
        foreach (Session session in device.Sessions.Values.Where(s => !seen.Contains(s.InstanceId)).ToArray())
        {
            Forget(device, session);
        }
    }

    /// <summary>
    /// Builds a Session for a newly enumerated object, or returns null so the caller releases it.
    /// System sounds get a fixed identity; other sessions need a pid not pending exit, a resolvable
    /// AppIdentity and, for a non-zero pid, an exit handle.
    /// </summary>
    private Session? Watch(Device device, string instance, object com, IAudioSessionControl2 control)
    {
        if (com is not ISimpleAudioVolume volume)
        {
            return null;
        }
        control.GetProcessId(out uint pid);

        AppIdentity identity;
        if (control.IsSystemSoundsSession() == S_OK)
        {
            identity = new AppIdentity("system", Localization.Strings.Get("Mixer.SystemSounds"), null, false);
        }
        else
        {
            // A process whose exit is still waiting to be handled is not watched again.
            if (exited.ContainsKey(pid))
            {
                return null;
            }

            control.GetDisplayName(out string displayName);
            AppIdentity? who = AppIdentity.Of(pid, displayName);
            if (who == null)
            {
                return null;
            }
            identity = who;

            // One exit wait per process, not per session.
            if (pid != 0 && !exitWaits.ContainsKey(pid))
            {
                // Without an exit handle the session is not kept, so no kept session has an exit
                // that goes unnoticed.
                SafeWaitHandle? exit = AppIdentity.ExitHandle(pid);
                if (exit == null)
                {
                    return null;
                }
                // The process handle becomes the event's wait handle, so the wait is signalled
                // when the process ends.
                ManualResetEvent wait = new(false) { SafeWaitHandle = exit };
                // Fires once on a thread pool thread: the pid is marked exited and a pass is
                // scheduled; Work later unregisters and disposes the pair.
                RegisteredWaitHandle handle = ThreadPool.RegisterWaitForSingleObject(
                    wait, (_, _) =>
                    {
                        exited[pid] = 0;
                        Schedule();
                    }, null, Timeout.Infinite, executeOnlyOnce: true);
                exitWaits[pid] = (handle, wait);
            }
        }

        // Control, Volume and Meter are the same object as Com seen through other interfaces, so
        // Com is the one reference released later; Meter is null when the object lacks the meter
        // interface.
        Session session = new()
        {
            InstanceId = instance,
            Com = com,
            Control = control,
            Volume = volume,
            Meter = com as IAudioMeterInformation,
            ProcessId = pid,
            Identity = identity,
        };
        // Sessions of an Own identity get no event sink and are left out of rows by BuildApps, but
        // they stay stored so they are not watched again on each pass.
        if (!identity.Own)
        {
            session.Sink = new SessionSink(this, device.Id);
            int hr = control.RegisterAudioSessionNotification(session.Sink);
            if (hr != S_OK)
            {
                Log.Info($"audio: session events 0x{hr:X8}");
            }
        }
        return session;
    }

    /// <summary>
    /// Removes a session from its device, unregisters its sink if it has one, and releases its COM
    /// object; callers loop over a copy because this changes device.Sessions.
    /// </summary>
    private static void Forget(Device device, Session session)
    {
        device.Sessions.Remove(session.InstanceId);
        if (session.Sink != null)
        {
            Try(() => session.Control.UnregisterAudioSessionNotification(session.Sink));
        }
        ComUtil.Release(session.Com);
    }

    private void Drop(Device device)
    {
        foreach (Session session in device.Sessions.Values.ToArray())
        {
            Forget(device, session);
        }
        // The device's notifications are unregistered after its sessions, then the manager is
        // released; the caller removes the device from the map.
        Try(() => device.Manager.UnregisterSessionNotification(device.Sink));
        ComUtil.Release(device.Manager);
    }

    private void BuildApps(bool raise)
    {
        // One row per app across the outputs it is on. The group behind the row is what SetVolume and
        // SetMuted write to, so an app on two devices moves as one instead of two sliders drifting apart.
        Dictionary<string, List<Session>> byKey = new(StringComparer.Ordinal);
        foreach (Device d in devices.Values)
        {
            foreach (Session s in d.Sessions.Values)
            {
                if (!s.Identity.Own)
                {
                    if (!byKey.TryGetValue(s.Identity.Key, out List<Session>? list))
                    {
                        // Lists are created on first add, so every group has at least one session
                        // and group[0] below is safe.
                        byKey[s.Identity.Key] = list = [];
                    }
                    list.Add(s);
                }
            }
        }

        // Rows keep the order in which their key was first seen.
        List<(long Order, AppAudio App)> built = [];
        foreach ((string key, List<Session> group) in byKey)
        {
            // Example: A gets 0 and B gets 1; B disappears, C arrives with 2, then B returns with
            // 1, so the rows read A, B, C.
            if (!order.TryGetValue(key, out long at))
            {
                order[key] = at = nextOrder++;
            }

            float peak = 0;
            bool muted = true;
            bool active = false;
            foreach (Session s in group)
            {
                try
                {
                    // The row's level is the loudest session level, e.g. 0.3 and 0.8 show as 0.8.
                    if (s.Volume.GetMasterVolume(out float v) == S_OK)
                    {
                        peak = Math.Max(peak, v);
                    }
                    // Muted only if every session reports muted, and a failed mute read counts as
                    // unmuted; active if any session is active. A throw skips the rest of that
                    // session's reads.
                    muted &= s.Volume.GetMute(out int m) == S_OK && m != 0;
                    active |= s.Control.GetState(out int st) == S_OK && st == AudioSessionStateActive;
                }
                catch (Exception ex) when (ex is COMException or InvalidComObjectException)
                {
                    // The session exited between the snapshot and the read; the sessions watch catches up.
                }
            }

            // Name, icon and route come from the first session; system sounds and pid 0 get no
            // route.
            Session first = group[0];
            string? route = key != "system" && first.ProcessId != 0 ? policy?.Get(first.ProcessId) : null;
            built.Add((at, new AppAudio(key, first.Identity.Name, first.Identity.IconPath, Math.Clamp(peak, 0, 1), muted, route, active)));
        }

        IReadOnlyList<AppAudio> listed = built.OrderBy(b => b.Order).Select(static b => b.App).ToList();
        // A new map is built, never edited in place, so lock-free readers of the old one are
        // unaffected.
        groups = byKey.ToDictionary(static kv => kv.Key, static kv => kv.Value.ToArray(), StringComparer.Ordinal);
        // SequenceEqual uses AppAudio equality, so an unchanged list raises nothing.
        bool changed = !listed.SequenceEqual(apps);
        apps = listed;

        if (changed && raise)
        {
            // Posted to the thread the mixer was created on.
            threads.Post(() => AppsChanged?.Invoke());
        }
    }

    /// <summary>
    /// Called from endpoint callbacks on system threads; the flag is set before Schedule so the
    /// queued pass sees it.
    /// </summary>
    private void DevicesChanged()
    {
        devicesDirty = true;
        Schedule();
    }

    /// <summary>
    /// Marks one device for session re-enumeration; repeated marks collapse into one entry.
    /// </summary>
    private void SessionsChanged(string deviceId)
    {
        sessionsDirty[deviceId] = 0;
        Schedule();
    }

    /// <summary>
    /// One active output: its session manager, the sink registered on it, and its watched sessions
    /// by instance id.
    /// </summary>
    private sealed class Device
    {
        public required string Id;
        public required IAudioSessionManager2 Manager;
        public required SessionNotificationSink Sink;
        public readonly Dictionary<string, Session> Sessions = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// One watched session; Sink is set only for sessions registered for events.
    /// </summary>
    private sealed class Session
    {
        public required string InstanceId;
        public required object Com;
        public required IAudioSessionControl2 Control;
        public required ISimpleAudioVolume Volume;
        public required IAudioMeterInformation? Meter;
        public required uint ProcessId;
        public required AppIdentity Identity;
        public SessionSink? Sink;
    }

    /// <summary>
    /// Endpoint callbacks; every add, removal or state change triggers a full device resync.
    /// </summary>
    private sealed class DeviceSink(CoreAudioMixer owner) : IMMNotificationClient
    {
        public int OnDeviceStateChanged(string deviceId, uint newState)
        {
            owner.DevicesChanged();
            return S_OK;
        }

        public int OnDeviceAdded(string deviceId)
        {
            owner.DevicesChanged();
            return S_OK;
        }

        public int OnDeviceRemoved(string deviceId)
        {
            owner.DevicesChanged();
            return S_OK;
        }

        public int OnDefaultDeviceChanged(EDataFlow flow, ERole role, string defaultDeviceId)
        {
            // Only render-flow default changes matter, for any role, because SyncDevices swaps the
            // master meter when the default output id changes.
            if (flow == EDataFlow.eRender)
            {
                owner.DevicesChanged();
            }
            return S_OK;
        }

        /// <summary>
        /// Property changes do not affect the device list, so they are ignored.
        /// </summary>
        public int OnPropertyValueChanged(string deviceId, PropertyKey key) => S_OK;
    }

    /// <summary>
    /// Registered on each device's session manager; the device id tells the mixer which device to
    /// re-enumerate.
    /// </summary>
    private sealed class SessionNotificationSink(CoreAudioMixer owner, string deviceId) : IAudioSessionNotification
    {
        public int OnSessionCreated(object newSession)
        {
            // The enumeration picks the session up; releasing it here keeps one reference to it.
            ComUtil.Release(newSession);
            owner.SessionsChanged(deviceId);
            return S_OK;
        }
    }

    private sealed class SessionSink(CoreAudioMixer owner, string deviceId) : IAudioSessionEvents
    {
        public int OnDisplayNameChanged(string name, nint eventContext) => S_OK;

        public int OnIconPathChanged(string path, nint eventContext) => S_OK;

        /// <summary>
        /// Only values change here, so no device is marked dirty; BuildApps re-reads volume and
        /// mute on every pass.
        /// </summary>
        public int OnSimpleVolumeChanged(float level, int muted, nint eventContext)
        {
            // Schedule coalesces, so a burst of changes is one rebuild.
            owner.Schedule();
            return S_OK;
        }

        public int OnChannelVolumeChanged(uint channelCount, nint channelVolumes, uint changedChannel, nint eventContext) => S_OK;

        public int OnGroupingParamChanged(nint grouping, nint eventContext) => S_OK;

        public int OnStateChanged(int state)
        {
            // Expired means the object has to go back now; everything else shows up in the next snapshot.
            owner.SessionsChanged(deviceId);
            return S_OK;
        }

        /// <summary>
        /// A disconnect re-enumerates the device, where the session is forgotten once it is expired
        /// or no longer listed.
        /// </summary>
        public int OnSessionDisconnected(int reason)
        {
            owner.SessionsChanged(deviceId);
            return S_OK;
        }
    }
}
