using System.Runtime.InteropServices;
using Needle.Diagnostics;
using static Needle.Platform.Audio.AudioConst;

namespace Needle.Platform.Audio;

public sealed partial class CoreAudioMixer
{
    /// <summary>
    /// The setup the constructor queues: the device enumerator and its notifications, the per-app output policy,
    /// then the first sync of devices and sessions. Ready is set however it ends, so a waiter never waits in vain.
    /// </summary>
    private void Start()
    {
        try
        {
            AudioThreads.Mta(() =>
            {
                lock (gate)
                {
                    if (disposed)
                    {
                        return;
                    }

                    enumerator = (IMMDeviceEnumerator)new MMDeviceEnumerator();
                    int hr = enumerator.RegisterEndpointNotificationCallback(deviceSink);
                    if (hr != S_OK)
                    {
                        Log.Warn($"audio: device notifications 0x{hr:X8}");
                    }

                    policy = AppOutputPolicy.Create();
                    SyncDevices();
                    BuildApps(raise: true);
                }
            });
        }
        catch (Exception ex) when (ex is COMException or InvalidComObjectException or InvalidCastException)
        {
            Log.Warn("audio: the mixer couldn't start (" + ex.Message + ")");
        }
        finally
        {
            ready.Set();
        }
    }
}
