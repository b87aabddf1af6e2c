/*
 * Shows the Windows hotspot panel on the taskbar when a connected 802.11 interface's SSID matches
 * SsidMatch, or when a USB network interface has just come up. GetWaitHandle registers WLAN
 * notifiers whose callback either shows the panel in this process, if the app is active and an
 * entry of ProcessList passes Do, or starts the app's own executable with "taskbar_show_hotspot".
 * CheckShouldRun gates the job on the HotspotMoment setting and detects the USB rising edge
 * through a static flag. DoWork shows the panel.
 */
using System.Text.Json;
using Core;
using NativeWifi;
using Needle;
using Needle.Network;
using Needle.Network.Hotspot;
using static Core.Log;

class ProcessHotspotJob : BackgroundJob
{
    /// <summary>
    /// Holds the USB interface state seen by the previous check, so that only a change from down to
    /// up counts as a trigger. Being static, it is shared by every instance.
    /// </summary>
    private static bool _lastHotspotVpnActive;

    public override WaitHandle? GetWaitHandle()
    {
        // The callback ignores the notification argument and does nothing when the process path is
        // unknown.
        var wnn = WlanNotificationNotifier.CreateWifiNotificationNotifier(_ =>
        {
            var path = Native.ProcessPath;
            if (path == null) return;
            if (Native.IsAppActive || Native.IsAppActiveInQueue())
            {
                if(ProcessList.Any(Do))
                    View.Taskbar.ShowWindowsHotspot();
            }
            else
            {
                // When the app is not active, nothing is shown here; a new process is started with
                // the path and an argument instead.
                Native.LaunchWithArg(path, "taskbar_show_hotspot");
            }
        }, Native.WlanClient).ToArray();

        // The events of all created notifiers are wrapped in one ForkedWaitHandle.
        return new ForkedWaitHandle(wnn.Select(it => it.Event));
    }

    protected override bool CheckShouldRun()
    {
        var settings = Native.Settings!;
        if (!settings.HotspotMoment)
            return false;
        var vpnActive = UsbNetwork.TryGetNetworkInterface().Any(it => it.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up);
        // As an example, a previous state of false and a current state of true gives true. Two up
        // states in a row give false, so a link that stays up triggers only once.
        var vpnTriggered = vpnActive && !_lastHotspotVpnActive;
        _lastHotspotVpnActive = vpnActive;
        return vpnTriggered || Native.WlanClient.Interfaces.Any(Do);
    }

    protected override void DoWork()
    {
        View.Taskbar.ShowWindowsHotspot();
    }


    /// <summary>
    /// Returns true only for a connected 802.11 interface whose current SSID matches. Any exception
    /// is recorded and gives false.
    /// </summary>
    static bool Do(WlanInterface it)
    {
        try
        {
            if (it.NetworkInterfaceType != NetworkInterfaceType.Ieee80211)
                return false;
            if (!it.InterfaceState.HasFlag(WlanInterfaceState.Connected))
                return false;
            // The SSID text is serialized as a one-element JSON string array and then read back as a string array;
            // if reading fails, the exception is recorded and the result is false.
            var json = JsonSerializer.Serialize(new[] { it.CurrentConnection.wlanAssociationAttributes.dot11Ssid.ToString() }, NeedleSourceGenerationContext.Default.StringArray);
            var list = JsonSerializer.Deserialize(json, NeedleSourceGenerationContext.Default.StringArray)!;
            return list.Any(SsidMatch.IsMatch);
        }
        catch (Exception e)
        {
            e.TryRecordException();
        }

        return false;
    }

}
