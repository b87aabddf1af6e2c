/*
 * Saves the auto-hotspot SSID list to the settings file once the control has loaded. On Loaded it
 * captures the current SSID from the view model and starts a background-priority DispatcherTimer.
 * On the timer's tick, if the SSID has not changed, it writes the model's Ssids as JSON into
 * TaskbarSettings.AutoHotspotSsids and writes the whole settings file. Every path through the tick
 * stops the timer, and unloading stops it and drops it.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Windows.Controls;
using System.Windows.Threading;
using Needle.Network.Hotspot;
using Needle.Settings;
using NativeWifi;

namespace Needle.Taskbar;

public partial class HotspotSettingsControl : UserControl
{
    private DispatcherTimer? _autoSaveTimer;

    public HotspotSettingsControl()
    {
        // The view model is created and set as DataContext before InitializeComponent, so the XAML
        // bindings find it.
        DataContext = _vm = new();
        Unloaded += delegate
        {
            _autoSaveTimer?.Stop();
            _autoSaveTimer = null;
        };
        Loaded += (_, _) =>
        {
            // No second timer is started while one is running. Nothing is started when UpdateSsid
            // gives null.
            if (_autoSaveTimer?.IsEnabled == true || _vm.UpdateSsid() is not { } now)
                return;

            _autoSaveTimer = new(
                interval: TimeSpan.FromMilliseconds(TaskbarSettings.ValueMappings.AutoHotspotSave.Classes),
                priority: DispatcherPriority.Background,
                callback: delegate
                {
                    try
                    {
                        // If the SSID seen now differs from the one captured at load, the timer
                        // stops without saving.
                        if (now != _vm.UpdateSsid().TryGetValue())
                        {
                            _autoSaveTimer?.Stop();
                            return;
                        }

                        var sv = new NeedleSettingsView();
                        var json = _vm.Ssids.ToJson();
                        // Modify returns the file path. A null path throws, and the catch below
                        // records the exception and stops the timer.
                        var path = sv.Modify(it =>
                        {
                            if (it.TaskbarSettings is { } tb_s)
                                tb_s.AutoHotspotSsids = json;
                            else
                            {
                                // TaskbarSettings is created when missing, so the JSON is never
                                // dropped.
                                it.TaskbarSettings = new();
                                it.TaskbarSettings.AutoHotspotSsids = json;
                            }
                        });
                        if (path == null)
                            throw new InvalidOperationException();
                        File.WriteAllText(path, sv.Settings.ToJson());
                        _autoSaveTimer?.Stop();
                    }
                    catch (Exception e)
                    {
                        Core.Log.RecordException(e);
                        _autoSaveTimer?.Stop();
                    }
                },
                dispatcher: Dispatcher);

            _autoSaveTimer.Start();
        };
        InitializeComponent();
    }

    private readonly HotspotSettingsControlModel _vm;
}
