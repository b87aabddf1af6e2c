/*
 * Decides whether the island's lens is on from the Windows build, the transparency effects setting
 * and Energy Saver, through GlassLook.LensOn. The constructor reads it once, and on builds from
 * 22000 on it subscribes to both settings' change events, queuing Decide on the dispatcher queue
 * under Guard.Run.
 */
using System;
using Windows.System;
using Windows.System.Power;
using Windows.UI.ViewManagement;
using Needle.Diagnostics;
using Needle.Island;

namespace Needle.App;

/// <summary>
/// Whether the island may use the real lens: decided from the Windows build, the
/// transparency effects setting and Energy Saver, and decided again whenever
/// either of the last two changes.
/// </summary>
public sealed class GlassLensSwitch
{
    static readonly int build = Environment.OSVersion.Version.Build;
    readonly UISettings? ui;
    readonly DispatcherQueue queue;

    public bool On { get; private set; }
    public event Action? Changed;


    public GlassLensSwitch(DispatcherQueue queue)
    {
        this.queue = queue;
        // Below build 22000 nothing is subscribed and ui stays null, so On stays false.
        if (build < 22000) return;

        try
        {
            ui = new UISettings();
            ui.AdvancedEffectsEnabledChanged += (_, _) =>
                queue.TryEnqueue(() => Guard.Run("glass: transparency effects changed", Decide));
            PowerManager.EnergySaverStatusChanged += (_, _) =>
                queue.TryEnqueue(() => Guard.Run("glass: energy saver changed", Decide));
        }
        catch (Exception e)
        {
            Log.Warn("glass: can't follow transparency effects or Energy Saver (no lens): " + e.Message);
            // With ui null, Now reports off, including for any handler subscribed before the
            // failure.
            ui = null;
        }
        On = Now();
        Log.Info($"glass: lens {(On ? "on" : "off")} (Windows {build})");
    }

    bool Now()
    {
        if (ui == null) return false;
        try
        {
            // Any exception while reading the settings counts as lens off.
            return GlassLook.LensOn(build, ui.AdvancedEffectsEnabled,
                PowerManager.EnergySaverStatus == EnergySaverStatus.On);
        }
        catch { return false; }
    }

    void Decide()
    {
        var now = Now();
        // Events that leave the result unchanged raise nothing and log nothing.
        if (now == On) return;
        On = now;
        Log.Info("glass: lens " + (On ? "on" : "off"));
        Changed?.Invoke();
    }
}
