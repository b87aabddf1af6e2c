using Needle.Animation;
using Needle.Audio;
using Needle.Diagnostics;
using Needle.Island;
using Needle.Platform;

namespace Needle.App;

// The Island's commands and all its live streams: time, timer, headphones.
partial class App
{
    /// <summary>
    /// Routes an island command by name. Cases that return handle all their own persistence; the
    /// timer cases break instead, so they fall through to the shared "timer." tail below, which
    /// saves the duration and refreshes the tick.
    /// </summary>
    void IslandCommand(string what)
    {
        switch (what)
        {
            // The state already holds the new style, and only the big style needs its content
            // refreshed.
            case "style":
                settings.IslandBig = state.BigStyle;
                Persist();
                if (state.BigStyle) RefreshBig();
                return;
            case "opened":
                if (state.Mode == IslandMode.Big) RefreshBig();
                return;
            case "widget":
                // The switcher: swipe, toolbar, or the click in the middle.
                settings.IslandWidget = BigWidgets.Key(state.Widget);
                Persist();
                RefreshBig();
                return;
            // One minute and five minutes, in seconds. The new duration is saved by the "timer."
            // tail below.
            case "timer.1": islandTimer?.Set(60); break;
            case "timer.5": islandTimer?.Set(300); break;
            case "timer.play":
                // Play toggles the timer: a running timer pauses, and anything else starts. With
                // no timer at all, nothing happens.
                if (islandTimer is { Running: true }) islandTimer.Pause();
                else islandTimer?.Start();
                break;
            case "timer.reset": islandTimer?.Reset(true); break;
            case "alarm.sound":
            case "alarm.volume":
                settings.TimerSound = state.AlarmSound;
                settings.TimerVolume = state.AlarmVolume;
                Persist();
                TimerAlarm.Ring(state.AlarmSound, state.AlarmVolume); // hear the change on the spot
                return;
            case "notes":
                settings.IslandNotes = state.Notes;
                Persist();
                return;
            case "tasks.clear": // tick-marked entries vanish; unticked ones stay put
                // The state gets the same list as the settings, so the island and the saved tasks
                // never disagree. The sweep is re-armed because the tick marks may have changed.
                settings.IslandTasks = Needle.Island.TaskTicks.Unticked(settings.IslandTasks);
                state.Tasks = settings.IslandTasks;
                Persist();
                ArmTaskSweep();
                return;
            case "trial.code":
            case "trial.close":
            case "trial.buy":
                TrialNoticeCommand(what);
                return;
            case "sale.later":
            case "sale.buy":
                TrialNoticeCommand(what);
                return;
            case "notification.open":
                NotificationClicked();
                return;
            case "calendar.today":
                state.CalendarDay = DateTime.Today;
                LoadCalendar();
                return;
            case "calendar.show":
                LoadCalendar(ask: true);
                return;                                  // the Calendar widget's button
            case "ley.clear":                          // the shelf's Clear: every file laid down
                state.Shelf?.Clear();
                return;
            case "ley.shareall":                       // the shelf's Share: Windows' share sheet, over the island
                Needle.Platform.Shell.ShareSheet.Show(island.Handle, state.LeyFiles);
                return;
            case "circle": // one click cycles the three options; the state's the truth
                // The settings take the keys of whatever the state now holds, so the cycling
                // itself stays in the state.
                settings.IslandCircle = Needle.Hardware.Readouts.FaceKey(state.Face);
                settings.IslandReadout = Needle.Hardware.Readouts.Key(state.Readout);
                Persist();
                return;
        }
        // Reached only by the timer cases that break out of the switch. With no timer, the saved
        // duration is kept as it was.
        if (what.StartsWith("timer.", StringComparison.Ordinal))
        {
            settings.IslandTimer = islandTimer?.Duration ?? settings.IslandTimer;
            Persist();
            island.UpdateTimerTick();
        }
        else if (what.StartsWith("task.add:", StringComparison.Ordinal))
        {
            // New tasks go to the front of the list. The title is everything after the prefix and
            // may be empty.
            settings.IslandTasks = [new() { Title = what["task.add:".Length..] }, .. settings.IslandTasks];
            state.Tasks = settings.IslandTasks;
            Persist();
            island.Redraw();
        }
        else if (what.StartsWith("task.open.", StringComparison.Ordinal) || what.StartsWith("task.acted.", StringComparison.Ordinal))
        {
            // A row's tap: an open task is ticked, a ticked one (acted) has its tick taken back.
            // The rest of the command names the task. The current time is passed along, presumably
            // so the mark can carry when it was made, which drives the sweep below.
            settings.IslandTasks = Needle.Island.TaskTicks.Toggle(settings.IslandTasks,
                what[(what.IndexOf('.', "task.".Length) + 1)..], DateTimeOffset.Now);
            state.Tasks = settings.IslandTasks;
            Persist();
            island.Redraw();
            ArmTaskSweep();
        }
        else if (what.StartsWith("ley.remove.", StringComparison.Ordinal) &&
                 int.TryParse(what["ley.remove.".Length..], out var file) && file < state.LeyFiles.Count)
        {
            // The number is the tile's place on the shelf as it was drawn; the shelf's Changed redraws it.
            state.Shelf.Remove(state.LeyFiles[file]);
        }
        else if (what.StartsWith("calendar.day.", StringComparison.Ordinal) &&
                 int.TryParse(what["calendar.day.".Length..], out var step))
        {
            state.CalendarDay = state.CalendarDay.AddDays(step);
            LoadCalendar();
        }
    }

    // One shot for the next linger, taken from the earliest tick-mark: a tick sweeps
    // its task away after the linger. Re-armed after every command that changes
    // whether anything is marked, and after a sweep that takes some.
    void ArmTaskSweep()
    {
        // With nothing due, any pending sweep is cancelled.
        if (Needle.Island.TaskTicks.Wait(settings.IslandTasks, DateTimeOffset.Now) is not { } wait)
        {
            taskSweep?.Stop();
            return;
        }
        // The timer is created once and reused. Its first interval is replaced right away.
        taskSweep ??= Timer(Needle.Island.TaskTicks.Linger, false, SweepTasks);
        taskSweep.Stop();
        // The interval has a floor of 1 ms, so a wait of zero or less still fires promptly instead
        // of never.
        taskSweep.Interval = wait > TimeSpan.FromMilliseconds(1) ? wait : TimeSpan.FromMilliseconds(1);
        taskSweep.Start();
    }

    void SweepTasks()
    {
        // All tasks whose linger has run out are taken at once.
        var swept = Needle.Island.TaskTicks.Due(settings.IslandTasks, DateTimeOffset.Now);
        if (swept.Count > 0)
        {
            settings.IslandTasks = Needle.Island.TaskTicks.Without(settings.IslandTasks, swept);
            state.Tasks = settings.IslandTasks;
            Persist();                                   // settings window updates
            island.TasksGone(swept);
        }
        // Always re-armed, even when nothing was swept, so a sweep that fired a little early is
        // retried.
        ArmTaskSweep();                                  // rounding earlier than now sweeps on the next beat
    }

    /// <summary>
    /// Replaces the stored settings now and pushes back the delayed save, so a burst of changes is
    /// written once. The settings window is told every time.
    /// </summary>
    void Persist()
    {
        store.Replace(settings, false);
        saveSoon.Stop();
        saveSoon.Start();
        ui?.Publish();
    }

    /// <summary>
    /// Refreshing the shelf may be costly, so it happens only when the big island is shown or
    /// switched.
    /// </summary>
    void RefreshBig()
    {
        state.Shelf?.Refresh();                        // thumbnails cost CPU: only when looked at
        // With calendar access, the day's events are fetched whenever the Calendar is shown.
        if (state.Widget == BigWidget.Calendar && state.CalendarAccess == CalendarAccess.Granted) LoadCalendar();
        else island.Redraw();
    }

    // One day's agenda. Without access, paging only redraws; the widget's button asks
    // again and, when access is still refused, opens the calendar.
    async Task LoadCalendar(bool ask = false)
    {
        // Without access, only the button's request ("ask") calls the calendar source.
        if (state.CalendarAccess != CalendarAccess.Granted && !ask) { island.Redraw(); return; }
        var (access, events) = await Needle.Platform.M9.CalendarSource.DayAsync(state.CalendarDay);
        state.CalendarAccess = access == Needle.Platform.M9.CalendarSource.Access.Physical
            ? CalendarAccess.Granted : CalendarAccess.Denied;
        state.CalendarEvents = events;
        // When the request still gets no access, the calendar is opened so access can be granted
        // there.
        if (ask && access != Needle.Platform.M9.CalendarSource.Access.Physical)
            Needle.Platform.M9.CalendarSource.OpenCalendar();
        island.Redraw();
    }

    void ArmTimer()                                    // (re)aim the DispatcherQueueTimer at EndsAt
    {
        // Both timers are needed: before either exists, there is nothing to aim.
        if (timerEnd == null || islandTimer == null) return;
        timerEnd.Stop();
        timerTick.Stop();   // restarted with each start, so its seconds fall with a new countdown's
        if (islandTimer.EndsAt is { } end)
        {
            timerTick.Start();
            var wait = end - DateTimeOffset.Now;
            // The wait has a floor of 50 ms: an end that is close or already past still fires
            // shortly after instead of never.
            timerEnd.Interval = wait < TimeSpan.FromMilliseconds(50) ? TimeSpan.FromMilliseconds(50) : wait;
            timerEnd.Start();
        }
        island.Redraw();                                // the dot's state changed
    }

    void TimerFinished()                               // the timer reached zero, on the UI thread
    {
        Log.Info("timer: time's up");
        // The alarm ALWAYS sounds, whichever window happens to be in front: it is a
        // sound, not a notification (f-035). With it, the other apps' own sounds are
        // turned down for this one alarm (M20, f-036), and the ramp-back is due once
        // the ringing ends.
        var ring = TimerAlarm.Ring(state.AlarmSound, state.AlarmVolume);
        // Ducking happens only when a ducker exists. The next ramp step is armed from the ring's
        // hold time.
        if (ducker != null)
            DuckNext(ducker.Ring(mixer.KeyForProcess(Environment.ProcessId), state.AlarmVolume,
                Needle.Audio.TimerDuck.Hold(ring)));
        if (needleLock.Up) return;                      // app lock: nothing on anyone's screen
        var again = state.Mode == IslandMode.Caption;   // a notice already up: its words are drawn again
        state.TimerNotice = TimeSpan.FromSeconds(islandTimer?.Duration ?? 0);
        CheckTrialNotice();
        if (again) island.RedrawLayer();
        island.Update(true);                            // the island announces the finished timer
        UpdateVisibility();                             // a collapsed island needs its window revealed
        // The notice timer is created once and restarted, so a second finish within the notice
        // shows it for the full time again.
        timerNoticeEnd ??= Timer(Needle.Island.Island.TimerSeconds, false, EndTimerNotice);
        timerNoticeEnd.Stop();
        timerNoticeEnd.Start();
    }

    // Arms the next step of the ducker's ramp, if it has one.
    void DuckNext(TimeSpan? next)
    {
        duckStep?.Stop();
        // The pending step is always stopped, so a Release or a new Ring replaces the ramp rather
        // than stacking on it.
        if (next is not { } wait || duckStep == null) return;
        duckStep.Interval = wait < TimeSpan.FromMilliseconds(1) ? TimeSpan.FromMilliseconds(1) : wait;
        duckStep.Start();
    }

    // The audio sessions changed while the ducker waits: let it recover.
    void DuckAppsChanged()
    {
        if (ducker is { Waiting: true }) ducker.Recover();
    }

    void EndTimerNotice()
    {
        timerNoticeEnd?.Stop();
        // The notice may already be gone (the caption was clicked), so ending twice does nothing.
        if (state.TimerNotice == null) return;
        state.TimerNotice = null;
        island.Update(false);
        UpdateVisibility();
        CheckTrialNotice();
    }

    void CaptionClicked()
    {
        if (state.TimerNotice == null) return;          // only while the timer's notice shows
        TimerAlarm.Stop();                              // dismissing the notice silences the alarm too
        if (ducker != null) DuckNext(ducker.Release());  // the other apps' sound comes back
        islandTimer?.Reset(true);
        EndTimerNotice();
    }

    void ShowCharging(double level)
    {
        // The charging HUD never covers an opened island.
        if (!settings.Island || !settings.Charging || state.Open) return;
        var opening = state.Hud == null || hudLeaving;  // a HUD on its way out opens anew
        hudLeaving = false;
        hudClear.Stop();
        // The level is clamped to 0..1 for the bar.
        state.Hud = new LevelHud(LevelKind.Charging, Math.Clamp(level, 0, 1), false, "bolt.fill", false);
        // A fresh HUD opens with the full spring. A HUD already showing only springs softly and
        // redraws its layer.
        island.Apply(opening ? Needle.Island.Island.Open : new Spring(0.25, 0.9));
        if (!opening) island.RedrawLayer();
        UpdateVisibility();
        // Each charging event restarts the 3-second display.
        hudEnd.Stop();
        hudEnd.Interval = TimeSpan.FromSeconds(3);
        hudEnd.Start();
    }

    // Any connected pair of headphones is the idle pair, and whether it is the default
    // output is noted too. A pair that wasn't there before gets its moment (f-031.2).
    void HeadphonesChanged()
    {
        var outputsNow = outputs.Outputs.ToList();
        // The first headphones with a known symbol count. Other outputs are ignored.
        var pair = outputsNow.FirstOrDefault(d => d.Kind == OutputKind.Headphones && HeadphoneSymbol(d) != null);
        var ids = outputsNow.Select(d => d.Id).ToHashSet();
        // The previous set is kept to spot new ids. On the first call it is null, so headphones
        // present at start get no moment.
        var known = knownOutputs;
        knownOutputs = ids;
        state.HeadphonesPlaying = pair != null && pair.Id == outputs.DefaultId;
        if (pair == null)
        {
            if (state.IdleHeadphones != null)
            {
                state.IdleHeadphones = null;
                state.PinnedHeadphones = false;
                state.ForceHeadphones = false;
                batteryTimer?.Stop();
                island.Update(false);
                UpdateVisibility();
            }
            return;
        }
        var symbol = HeadphoneSymbol(pair)!;
        // Only a different pair restarts the battery reads: one read now, then every 120 seconds.
        if (state.IdleHeadphones?.Name != pair.Name)
        {
            state.IdleHeadphones = new HeadphonesInfo(pair.Name, symbol, null, null, null, null);
            ReadBattery(pair.Name, symbol, false);
            batteryTimer ??= Timer(TimeSpan.FromSeconds(120), true,
                () => { if (state.IdleHeadphones is { } h) _ = ReadBattery(h.Name, h.Symbol, false, false); });
            batteryTimer.Stop();
            batteryTimer.Start();
        }
        if (known != null && !known.Contains(pair.Id) && settings.HeadphonesMoment && EffectiveAllowed)
            ShowHeadphones(pair.Name, symbol);
    }

    // "The headphone moment" (f-031.2): a newly connected pair shows on the island
    // for a while, and its battery is read in.
    void ShowHeadphones(string name, string symbol)
    {
        if (state.Mode == IslandMode.Notification) return;
        Log.Info($"headphones: {symbol} connected");
        var again = state.Mode == IslandMode.Device;    // another pair's moment up: drawn again for this one
        state.Headphones = new HeadphonesInfo(name, symbol, null, null, null, null);
        if (again) island.RedrawLayer();
        island.Update(true);
        UpdateVisibility();
        // The moment lasts DeviceSeconds plus 6 seconds of extra display.
        EndHeadphones(Needle.Island.Island.DeviceSeconds + TimeSpan.FromSeconds(6));
        _ = ReadBattery(name, symbol, true);
    }

    void EndHeadphones(TimeSpan after)
    {
        headphonesEnd ??= Timer(after, false, HeadphonesLeave);
        // The leaving flag is cleared too, so a send-off timer that still fires does nothing.
        headphonesClear?.Stop();               // a reconnect may cancel a running send-off
        headphonesLeaving = false;
        headphonesEnd.Stop();
        headphonesEnd.Interval = after;
        headphonesEnd.Start();
    }

    // The moment ended. If something else is already waiting for the stage,
    // the headphones give it up immediately (one island, not two).
    void HeadphonesLeave()
    {
        if (state.Headphones is null) return;
        // When other content is waiting, the island switches straight to it without a fade.
        if (IslandWanted(EffectiveAllowed && model.HasMusic(DateTimeOffset.Now), state.Headphones))
        {
            state.Headphones = null;                    // the next content takes the stage at once
            island.Update(false);
            UpdateVisibility();
            return;
        }
        headphonesLeaving = true;                        // fade the island out first (f-042)
        island.SetVisible(false);
        // The clear step waits for the fade plus 50 ms, so the close starts only after the island
        // is invisible.
        headphonesClear ??= Timer(
            Needle.Island.Island.FadeDuration + TimeSpan.FromSeconds(.05), false, () =>
            {
                // A reconnect during the fade resets the flag, and the headphones then stay.
                if (state.Headphones is null || !headphonesLeaving) return;
                headphonesLeaving = false;
                state.Headphones = null;
                island.Apply(Needle.Island.Island.Close);
                UpdateVisibility();
            });
        headphonesClear.Stop();
        headphonesClear.Start();
    }

    // The tray's shortcut to the headphones: opens the island on them; a second click,
    // while they are pinned over music or already showing, closes it again.
    void HeadphonesFromTray()
    {
        // Works only when headphones are connected and no lock is shown.
        if (state.IdleHeadphones is null || state.Lock != LockIndicator.None) return;
        if ((state.PinnedHeadphones && state.HasMusic) || state.Mode == IslandMode.HeadphonesOpen)
        {
            state.PinnedHeadphones = false;
            state.ForceHeadphones = false;
            state.Open = false;
            state.ShowDevices = false;
            island.Update(false);
            UpdateVisibility();
            return;
        }
        // Without music there is nothing to pin over, so the second-click test above then relies
        // on the Set mode.
        state.PinnedHeadphones = state.HasMusic;         // pinned only while music plays
        state.ForceHeadphones = true;
        state.ShowDevices = false;
        state.Page = IslandPage.Home;
        state.Hovered = true;
        state.Open = true;
        UpdateVisibility();
        island.Update(true);
        // Held open for 5 seconds, so the hover that was faked here doesn't close it at once.
        island.HoldOpen(TimeSpan.FromSeconds(5));
        _ = ReadBattery(state.IdleHeadphones.Name, state.IdleHeadphones.Symbol, false);
    }

    IEnumerable<Needle.Platform.MenuItem> HeadphonesMenu()
    {
        if (state.IdleHeadphones is not { } h) yield break;
        // The battery is shown only once it has been read, as in " (name, 80%)".
        var name = h.Battery is { } level ? $" ({h.Name}, {level}%)" : $" ({h.Name})";
        yield return new(Localization.Strings.Get("M9.Menu.ShowHeadphones") + name, HeadphonesFromTray);
    }
}
