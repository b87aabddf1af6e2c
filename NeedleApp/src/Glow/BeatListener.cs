using System.Runtime.InteropServices;
using Needle.Diagnostics;
using Needle.Glow;
using Needle.Live;
using Needle.Platform;
using Needle.Platform.Audio;

namespace Needle.App.Glow;

/// <summary>
/// The loopback beat: what the default output plays, captured through WASAPI's loopback on a thread of its own and fed
/// to a <see cref="BeatDetector"/>. Beats and the "deaf" change (ten seconds of pure silence, either way) are raised on
/// that thread. Another output picked is followed at once; a lost device (a driver restart) is opened again a second later.
/// </summary>
internal sealed class BeatListener : IDisposable
{
    private readonly object gate = new();
    private Thread thread;
    private volatile bool running;
    private LiveLevels levels;
    private BeatDetector detector;
    // One clock for every capture, so a detector kept and Reset still measures its last beat on it.
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

    /// <summary>A beat, its strength 0 to 1.</summary>
    public event Action<double> Beat;

    /// <summary>Whether all has been silence for ten seconds; raised when that changes.</summary>
    public event Action<bool> DeafChanged;

    /// <summary>The bands and beat count the detector measures now.</summary>
    public LiveLevels Levels { get { lock (gate) return levels; } }

    /// <summary>Starts listening, for the session and player named (they are only told in the log).</summary>
    public void Start(string aumid, string app)
    {
        Stop();
        Log.Info($"beat listener: listening ({app ?? aumid ?? "no player"})");
        running = true;
        thread = new Thread(Run) { IsBackground = true, Name = "Needle beat listener" };
        thread.Start();
    }

    public void Stop()
    {
        running = false;
        Thread t = thread;
        thread = null;
        t?.Join(1000);
    }

    public void Dispose() => Stop();

    private void Run()
    {
        while (running)
        {
            try
            {
                Listen();
            }
            catch (Exception e)
            {
                Log.Warn($"beat listener: {e.Message}; opening the output again");
                Thread.Sleep(1000);
            }
        }
    }

    private void Listen()
    {
        var enumerator = (IMMDeviceEnumerator)new MMDeviceEnumerator();
        var moved = new DefaultMoved();
        IMMDevice device = null;
        IAudioClient client = null;
        IAudioCaptureClient capture = null;
        nint format = 0;
        try
        {
            Check(enumerator.RegisterEndpointNotificationCallback(moved));
            Check(enumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eConsole, out device));
            Check(device.Activate(typeof(IAudioClient).GUID, 0x17 /*CLSCTX_ALL*/, 0, out object made));
            client = (IAudioClient)made;
            Check(client.GetMixFormat(out format));
            var wave = Marshal.PtrToStructure<Native.WAVEFORMATEX>(format);
            // The shared mix format is 32-bit float on every current Windows; anything else is not read.
            if (wave.wBitsPerSample != 32) throw new NotSupportedException($"a {wave.wBitsPerSample}-bit mix format");
            Check(client.Initialize(0 /*shared*/, 0x00020000 /*AUDCLNT_STREAMFLAGS_LOOPBACK*/, 200_000 /*20 ms*/, 0, format, 0));
            Guid captureId = typeof(IAudioCaptureClient).GUID;
            Check(client.GetService(ref captureId, out object service));
            capture = (IAudioCaptureClient)service;
            // A capture opened again starts afresh: a deaf said before it is taken back, and a detector kept for the same rate forgets what it heard.
            if (detector?.Deaf == true) DeafChanged?.Invoke(false);
            if (detector?.SampleRate == wave.nSamplesPerSec) detector.Reset(); else detector = new BeatDetector(wave.nSamplesPerSec);
            int channels = Math.Max(1, (int)wave.nChannels);
            float[] buffer = Array.Empty<float>();
            Check(client.Start());
            // A new default output ends this capture; Run opens the new one.
            while (running && !moved.Changed)
            {
                Thread.Sleep(10);
                double now = clock.Elapsed.TotalSeconds;
                Check(capture.GetNextPacketSize(out uint packet));
                while (packet > 0)
                {
                    Check(capture.GetBuffer(out nint data, out uint frames, out uint flags, out _, out _));
                    int count = (int)frames * channels;
                    if (buffer.Length < count) buffer = new float[count];
                    // A silent packet carries no samples worth reading: it is zeros.
                    if ((flags & 0x2 /*AUDCLNT_BUFFERFLAGS_SILENT*/) != 0) Array.Clear(buffer, 0, count);
                    else Marshal.Copy(data, buffer, 0, count);
                    Check(capture.ReleaseBuffer(frames));
                    double? beat = detector.Process(buffer.AsSpan(0, count), channels, now);
                    lock (gate) levels = detector.Levels;
                    if (beat is { } strength) Beat?.Invoke(strength);
                    Check(capture.GetNextPacketSize(out packet));
                }
                if (detector.Note(now) is (string text, var change))
                {
                    Log.Info($"beat listener: {text}");
                    if (change is { } deaf) DeafChanged?.Invoke(deaf);
                }
            }
            client.Stop();
            if (moved.Changed) Log.Info("beat listener: the default output changed; listening to the new one");
        }
        finally
        {
            enumerator.UnregisterEndpointNotificationCallback(moved);
            if (format != 0) Marshal.FreeCoTaskMem(format);
            foreach (object o in new object[] { capture, client, device, enumerator })
                if (o is not null) Marshal.ReleaseComObject(o);
        }
    }

    private static void Check(int hr)
    {
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }

    /// <summary>Tells when the default output (render, console) moves elsewhere.</summary>
    private sealed class DefaultMoved : IMMNotificationClient
    {
        public volatile bool Changed;

        public int OnDefaultDeviceChanged(EDataFlow flow, ERole role, string defaultDeviceId)
        {
            if (flow == EDataFlow.eRender && role == ERole.eConsole) Changed = true;
            return 0;
        }

        public int OnDeviceStateChanged(string deviceId, uint newState) => 0;
        public int OnDeviceAdded(string deviceId) => 0;
        public int OnDeviceRemoved(string deviceId) => 0;
        public int OnPropertyValueChanged(string deviceId, PropertyKey key) => 0;
    }

    [ComImport, Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioClient
    {
        [PreserveSig] int Initialize(int shareMode, uint flags, long bufferDuration, long periodicity, nint format, nint session);
        [PreserveSig] int GetBufferSize(out uint frames);
        [PreserveSig] int GetStreamLatency(out long latency);
        [PreserveSig] int GetCurrentPadding(out uint frames);
        [PreserveSig] int IsFormatSupported(int shareMode, nint format, out nint closest);
        [PreserveSig] int GetMixFormat(out nint format);
        [PreserveSig] int GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
        [PreserveSig] int Start();
        [PreserveSig] int Stop();
        [PreserveSig] int Reset();
        [PreserveSig] int SetEventHandle(nint handle);
        [PreserveSig] int GetService(ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }

    [ComImport, Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioCaptureClient
    {
        [PreserveSig] int GetBuffer(out nint data, out uint frames, out uint flags, out ulong devicePosition, out ulong counterPosition);
        [PreserveSig] int ReleaseBuffer(uint frames);
        [PreserveSig] int GetNextPacketSize(out uint frames);
    }
}
