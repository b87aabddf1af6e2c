using System.Diagnostics;
using System.Text.Json;
using Needle.Diagnostics;
using Needle.Ipc;
using Needle.Platform;
using Needle.Platform.Lock;
using Needle.ScreenSaver;
using Needle.Settings;
using Needle.Taskbar;

namespace Needle.App;

/// <summary>
/// The app side of Needle Lock as the account's screen saver. It registers the saver as the setting
/// says and steps aside while another Needle process hosts it. At quit and at uninstall it puts back
/// the screen saver that was there before.
/// </summary>
sealed partial class App
{
    /// <summary>Whether the screen saver's settings are to open once the app has started.</summary>
    public bool ScreenSaverSettingsAtStart { get; init; }

    /// <summary>The screen saver that was set before Needle's own, kept in the settings file so it can
    /// be put back later.</summary>
    static ScreenSaverBefore? Kept(NeedleSettings s) =>
        s.Other?.TryGetValue("screenSaverBefore", out JsonElement e) == true ? ScreenSaverBefore.FromJson(e) : null;

    void StartScreenSaver(TrayIcon tray)
    {
        // Whether the .scr file exists is read once at start and passed to every apply.
        scrThere = File.Exists(ScrPath);
        saver = new ScreenSaverKeeper(new ScreenSaverSystem(), new SettingsMemory(this));

        // The tray hands the saver's asks over
        tray.ScreenSaverAsked = (what, pid) => Guard.Run("screen saver: asked", () => ScreenSaverAsked((int)what, (int)pid));
        tray.SessionEnding = () => Guard.Run("screen saver: the session ends", SessionEnds);

        // The lock asks each time, so it always sees the keeper's current registration.
        needleLock.ScreenSaverOn = () => saver?.Registered == true;
        licence.Changed += () => Guard.Run("screen saver: the licence", ApplyScreenSaver);

        ApplyScreenSaver();

        // Deferred: opened from the queue, not from inside this start.
        if (ScreenSaverSettingsAtStart)
            queue.TryEnqueue(() => Guard.Run("screen saver: its settings", OpenScreenSaverSettings));
    }

    /// <summary>
    /// Registers the screen saver, or declines to, as the running settings wish. A failed register
    /// switches the setting off (<see cref="TripScreenSaver"/>).
    /// </summary>
    void ApplyScreenSaver()
    {
        if (saver == null) return;
        bool before = saver.Registered;
        ScreenSaverOutcome outcome = saver.Apply(new ScreenSaverWish(
            settings.ScreenSaver, settings.ScreenSaverMinutes, settings.ScreenSaverPassword,
            EffectiveAllowed, ScrPath, scrThere));
        // A pick is saved only while the setting has no minutes of its own, so a user's choice is
        // never overwritten.
        if (saver.PickedMinutes is { } picked && settings.ScreenSaverMinutes <= 0)
        {
            settings.ScreenSaverMinutes = picked;           // the lock's pick made real
            store.Replace(settings, save: true);
            ui?.Publish();
        }
        // TripScreenSaver applies again with the setting off, which can't be rejected again, so
        // this doesn't loop.
        if (outcome is ScreenSaverOutcome.Tripped or ScreenSaverOutcome.ChangedOutside) TripScreenSaver(saver.Problem ?? "register");
        else if (before != saver.Registered) needleLock.Apply();
    }

    /// <summary>
    /// Switches the screen saver setting off after a failure (<paramref name="why"/> says which). The
    /// switch is marked in the settings, then the saver and the lock are applied again.
    /// </summary>
    void TripScreenSaver(string why)
    {
        MarkScreenSaverOff(why);
        ApplyScreenSaver();
        needleLock.Apply();                                 // the lock's own rule, since the saver is gone
        ui?.Publish();                                      // the sheet's checkbox goes off
    }

    void MarkScreenSaverOff(string why)
    {
        Log.Warn(why switch
        {
            "start" => "screen saver: Needle Lock didn't come twice — the switch is off",
            "changed" => "screen saver: another one was picked in Windows — the switch is off",
            _ => "screen saver: Windows refused Needle's twice — the switch is off",
        });
        settings.ScreenSaver = false;
        (settings.Other ??= [])["screenSaverFuse"] = JsonSerializer.SerializeToElement(why);
        store.Replace(settings, save: true);
    }

    /// <summary>
    /// Incoming settings keep the screen saver off while its fuse says so. Switching it from off to on
    /// clears the fuse and resets the keeper.
    /// </summary>
    void ScreenSaverIncoming(NeedleSettings s)
    {
        bool fused = settings.Other?.ContainsKey("screenSaverFuse") == true;
        // Incoming settings can't turn the saver back on while it is fused, unless the user
        // switched it on from off.
        if (TaskbarFuse.KeepOff(s.ScreenSaver, s.Other?.ContainsKey("screenSaverFuse") == true, settings.ScreenSaver, fused))
            s.ScreenSaver = false;
        if (s.ScreenSaver && !settings.ScreenSaver)         // the switch from off to on
        {
            // Settings.Other is there whenever fused is true, which is why the non-null assertion
            // is used here.
            if (fused) settings.Other!.Remove("screenSaverFuse");
            saver?.Reset();                                 // and the next register may name who it needs to
        }
    }

    /// <summary>
    /// The ask numbers come from the tray; 2 to 5 are known and anything else is only logged.
    /// </summary>
    void ScreenSaverAsked(int what, int pid)
    {
        switch (what)
        {
            case 2: OpenScreenSaverSettings(); break;                               // its settings
            case 3: HostShown(pid); break;                                          // started
            case 4: HostGone(pid, failed: false); break;                            // stopped
            case 5: HostGone(pid, failed: true); break;                             // it said why in its own log already
            default: Log.Info($"screen saver: an ask Needle doesn't know ({what})"); break;   // an older helper end
        }
    }

    /// <summary>
    /// Needle Lock is up in another Needle process. This one steps aside and watches that process
    /// until it ends.
    /// </summary>
    void HostShown(int pid)
    {
        Process? host = null;
        try
        {
            host = Process.GetProcessById(pid);
            host.Exited += (_, _) => queue.TryEnqueue(() =>
                Guard.Run("screen saver: the host ended", () => HostGone(pid, failed: false, ended: true)));
            // Events are switched on after the handler is added, so an exit at that point still
            // reaches HostGone.
            host.EnableRaisingEvents = true;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            Log.Info($"screen saver: Needle Lock from Needle.exe {pid} — that process is gone already ({e.GetType().Name})");
            host?.Dispose();
            return;
        }
        // The old host's handle is released only after the new one opened, so an ask about a
        // process that is already gone leaves the old host in place.
        ForgetHost();                                       // a second one (a relaunch's) leaves the old handle
        saverHost = host;
        Log.Info($"screen saver: Needle Lock is up in Needle.exe {pid} — this Needle's stays away meanwhile");
        needleLock.ScreenSaverElsewhere(true);
        desktop.Glow.Away(true);
    }

    void HostGone(int pid, bool failed, bool ended = false)
    {
        // A stop from a process other than the watched host changes nothing here, but a failure is
        // still counted.
        if (saverHost is { } host && SameProcess(host, pid))
        {
            Log.Info(ended ? $"screen saver: Needle.exe {pid} ended — this Needle goes on" : $"screen saver: Needle Lock in Needle.exe {pid} has gone — this Needle goes on");
            ForgetHost();
            needleLock.ScreenSaverElsewhere(false);
            desktop.Glow.Away(false);
        }
        if (!failed) return;
        Log.Info($"screen saver: Needle Lock couldn't come in Needle.exe {pid}");
        // The keeper decides when failures are enough to trip; the setting is switched off only
        // while it is on.
        if (settings.ScreenSaver && saver?.StartFailed() == true) TripScreenSaver(saver.Problem ?? "start");
    }

    static bool SameProcess(Process p, int pid)
    {
        // Reading Id of a process that has exited can throw, which counts as not the same process.
        try { return p.Id == pid; }
        catch (InvalidOperationException) { return false; }   // gone already
    }

    void ForgetHost()
    {
        Process? host = saverHost;
        saverHost = null;
        if (host == null) return;
        // Switching events off first stops a late Exited from queuing a HostGone after the handle
        // is dropped.
        try { host.EnableRaisingEvents = false; }
        catch (InvalidOperationException) { }               // gone already
        host.Dispose();
    }

    /// <summary>Opens the screen saver's settings. Without the licence allowing it, the licence page
    /// opens instead; otherwise the mini window opens at its General section.</summary>
    void OpenScreenSaverSettings()
    {
        licence.Refresh();
        // The licence is refreshed first, so a licence just bought opens the settings instead of
        // the licence page.
        if (!EffectiveAllowed) { ui.Show("code", island.SheetAnchor()); return; }
        ui.Show("mini.show", tray?.IconRect(1), "general");
    }

    /// <summary>
    /// Best effort at quit: puts back the screen saver that was there before. If another one was
    /// picked in Windows meanwhile, the setting is switched off.
    /// </summary>
    void StopScreenSaver()
    {
        // Replaced means Windows now has another saver, so Needle's setting goes off instead of
        // taking it back next run.
        try { if (saver?.Restore(broadcast: true) == ScreenSaverRestore.Replaced) MarkScreenSaverOff("changed"); }
        catch (Exception e) { Log.Error("screen saver: Windows' own not put back at quit", e); }
        ForgetHost();
    }

    /// <summary>
    /// The session ends, and this run may not get to quit: unless Needle starts again at login,
    /// Windows' own screen saver is put back as at quit.
    /// </summary>
    void SessionEnds()
    {
        bool login = false;
        try { login = LoginItem.IsOn(); }
        catch (Exception e) { Log.Warn("screen saver: Open at Login not read (" + e.Message + ")"); }
        if (!login) StopScreenSaver();
    }

    /// <summary>
    /// At uninstall, puts the account's screen saver back the way it was. It reads the saved settings
    /// without writing them.
    /// </summary>
    internal static void RestoreScreenSaverForUninstall()
    {
        try
        {
            // The settings are read only, so uninstall leaves the file as it is, and KeptMemory
            // gives the keeper the saver that was there before.
            NeedleSettings s = new SettingsStore(SettingsStore.DefaultPath, readOnly: true).Load();
            ScreenSaverRestore outcome = new ScreenSaverKeeper(new ScreenSaverSystem(), new KeptMemory(s)).Restore(broadcast: true);
            Log.Info($"uninstall: the screen saver — {outcome}");
        }
        catch (Exception e) { Log.Error("uninstall: the screen saver", e); }
    }
}
