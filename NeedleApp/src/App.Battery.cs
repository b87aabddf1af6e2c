using Needle.Diagnostics;
using Needle.Headphones;
using Needle.Island;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;

namespace Needle.App;

internal sealed partial class App
{
    /// <summary>
    /// How long the scan waits for a matching packet before giving up without a reading.
    /// </summary>
    static readonly TimeSpan BatteryListen = TimeSpan.FromSeconds(6);

    /// <summary>
    /// The pair's battery, heard in the AirPods' own radio packet for a few seconds, into the idle
    /// pair and, for the moment, into the pair on show.
    /// </summary>
    async Task ReadBattery(string name, string symbol, bool moment, bool log = true)
    {
        // Continuations run asynchronously so that the awaiting method does not resume inside
        // TrySetResult on the watcher's event thread.
        var heard = new TaskCompletionSource<HeadphoneDetails>(TaskCreationOptions.RunContinuationsAsynchronously);
        var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
        watcher.Received += (_, e) =>
        {
            foreach (var data in e.Advertisement.GetManufacturerDataByCompanyId(AppleProximity.Apple))
            {
                var bytes = new byte[data.Data.Length];
                using (var reader = DataReader.FromBuffer(data.Data)) reader.ReadBytes(bytes);
                // TrySetResult is used because packets keep arriving: only the first matching one
                // counts, and later ones are ignored.
                if (AppleProximity.Parse(bytes) is { } d && d.Symbol == symbol) heard.TrySetResult(d);
            }
        };
        HeadphoneDetails? details = null;
        try
        {
            watcher.Start();
            if (await Task.WhenAny(heard.Task, Task.Delay(BatteryListen)) == heard.Task) details = heard.Task.Result;
        }
        catch (Exception e) { if (log) Log.Warn("headphones: the battery not heard (" + e.Message + ")"); }
        finally { watcher.Stop(); }
        // A battery that was not heard leaves the pair as it was, with no redraw.
        if (details is null) return;
        HeadphonesInfo With(HeadphonesInfo h) =>
            h with { Battery = details.Battery, Left = details.Left, Right = details.Right, Case = details.Case };
        // The names are checked again after the wait, since the pair may have changed during the
        // six seconds.
        if (state.IdleHeadphones is { } idle && idle.Name == name) state.IdleHeadphones = With(idle);
        if (moment && state.Headphones is { } shown && shown.Name == name) state.Headphones = With(shown);
        if (log) Log.Info($"headphones: {symbol} at {details.Battery}%");
        island.Redraw();
    }
}
