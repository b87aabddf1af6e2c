using Needle.Diagnostics;
using Needle.Keys;
using Needle.Platform.Input;

namespace Needle.App;

// M15: the keyboard sounds, the typing speed and the buddy.
partial class App
{
    // ----- typing speed + buddy (f-040) -----
    // ----- M9: keys, typing, notifications, the desk (f-049) -----

    // The keyboard hook lives while one of its parts is wanted.
    void ApplyKeys()
    {
        // Each part turns off when the app isn't allowed, even if the setting is on.
        var wantSounds = settings.KeySounds && EffectiveAllowed;
        var wantSpeed = settings.SpeedShown && EffectiveAllowed;
        if (wantSounds)                                 // the recorded keys once, at turn-on (f-049 §2)
        {
            // The key sets are read from disk only when sounds are on. The warm-up runs off the UI
            // thread.
            keySets = KeySet.All(KeySet.Recorded(KeySetFolders.All()));
            keySet = KeySet.Find(settings.KeyProfile, keySets);
            keyPlayer ??= new Needle.Platform.Input.KeySoundPlayer();
            keyPlayer.SetLoudness(settings.KeyVolume);
            _ = Task.Run(() => keyPlayer.Warm(keySet));
        }
        if (wantSounds || wantSpeed)
        {
            keyHook ??= new KeyboardHook();
            keyHook.Listen("keys", OnKey);
            // Pausing is decided once, at apply time.
            keyHook.Paused = Needle.Platform.Monitors.FullScreenInFront();  // games get nothing of ours
        }
        else keyHook?.Listen("keys", null);            // nobody wants the keyboard → leave it alone
        speed.ColorId = settings.SpeedColor;
        speed.Best = settings.SpeedBest;
        if (wantSpeed)
        {
            if (buddy == null)
            {
                // The buddy and its timers are made once. Later turn-offs only hide and stop them.
                buddy = new BuddyWindow(graphics, fonts, speed, () => keyClock.Elapsed.TotalSeconds);
                buddy.Moved = xy => { settings.BuddyOrigin = xy; Persist(); };
                dozeOff = Timer(TimeSpan.FromSeconds(120), false, () =>
                {
                    speed.Sleepy = true;
                    buddy?.Redraw();
                });
                burstEnd = Timer(TimeSpan.FromSeconds(2), false, BurstEnded);
                celebrateEnd = Timer(TimeSpan.FromSeconds(4), false, () =>
                {
                    speed.NewBest = false;
                    buddy?.Redraw();
                });
                pressUp = Timer(TimeSpan.FromMilliseconds(70), false, () => buddy?.Redraw());
            }
            speed.Music = state.HasMusic && model.Track?.Playing == true;
            buddy.Show(settings.BuddyOrigin);
            dozeOff.Start();
        }
        else if (buddy != null)
        {
            buddy.Hide();
            speed.Stop();
            speed.NewBest = false;
            // Any of these may be null if the buddy was never made, hence the null checks.
            foreach (var t in new[] { dozeOff, burstEnd, celebrateEnd, pressUp })
                t?.Stop();
        }
    }

    // The hook's own thread: the sound says the truth immediately, the count hops
    // to the UI thread (the DispatcherQueue pattern from f-015).
    void OnKey(KeyStroke k)
    {
        // Runs on the hook's thread. The settings are read live, so toggles take effect on the
        // next key.
        if (settings.KeySounds && keyPlayer != null)    // a press sound, and a release sound when wanted (f-049)
        {
            var kind = KeyKinds.Of(k.Vk);
            if (k.Down) keyPlayer.Press(kind, keySet, settings.KeyVolume);
            else if (settings.KeyRelease) keyPlayer.Release(kind, keySet, settings.KeyVolume);
        }
        // Only key presses that aren't shortcuts and that have a stroke kind count. The time is
        // taken here, before the hop, so UI delay doesn't skew the speed.
        if (!k.Down || k.Shortcut || !settings.SpeedShown || SpeedCounter.KindOf(k.Vk) is not { } stroke) return;
        var at = keyClock.Elapsed.TotalSeconds;
        queue.TryEnqueue(() => Guard.Run("buddy: key", () => Stroke(stroke, at)));
    }

    /// <summary>
    /// Each stroke restarts the 70 ms press redraw, the 2 s burst end and the 120 s doze, so they
    /// measure time since the last key.
    /// </summary>
    void Stroke(StrokeKind kind, double at)
    {
        if (buddy == null) return;
        speed.Sleepy = false;
        speed.Music = state.HasMusic && model.Track?.Playing == true;  // the background song is a factor
        speed.Stroke(kind, at);
        buddy.Redraw(true);
        pressUp?.Stop();
        pressUp?.Start();
        burstEnd?.Stop();
        burstEnd?.Start();
        dozeOff?.Stop();
        dozeOff?.Start();
    }

    void BurstEnded()
    {
        // True means a new record. Its celebration lasts 4 seconds.
        if (speed.BurstEnded(keyClock.Elapsed.TotalSeconds))
        {
            Log.Info($"buddy: a new record, {speed.Best} wpm");
            settings.SpeedBest = speed.Best;  // new record: saved, and the settings window shows it
            Persist();
            celebrateEnd?.Stop();
            celebrateEnd?.Start();
            buddy?.Celebrate();
            return;
        }
        if (settings.SpeedBest != speed.Best)  // the record changed without a celebration: still saved (f-049 §1.2)
        {
            settings.SpeedBest = speed.Best;
            Persist();
        }
        buddy?.Redraw();
    }

    void BuddyMusic()                                  // every change of music playing is a factor too
    {
        var playing = state.HasMusic && model.Track?.Playing == true;
        if (speed.Music == playing) return;
        speed.Music = playing;
        buddy?.Redraw();
    }

    // ----- M9 commands (settings page) -----

    void M9Command(Needle.Ipc.UiMessage m)
    {
        switch (m.Name)
        {
            case "keys.preview":                         // each key in two steps: pressed, released
                if (m.Text is not { } name) break;
                // The key sets are read fresh, so a preview works even while key sounds are off.
                var set = KeySet.Find(name, KeySet.All(KeySet.Recorded(KeySetFolders.All())));
                keyPlayer ??= new Needle.Platform.Input.KeySoundPlayer();
                keyPlayer.SetLoudness(settings.KeyVolume);
                // Player and volume are captured now, so later changes don't reach a preview
                // already playing.
                var player = keyPlayer;
                var volume = settings.KeyVolume;
                // Each key makes a press at its time and a release 75 ms later, all in time order.
                var steps = PreviewKeys
                    .SelectMany(k => new[] { (k.Seconds, press: true, k.Kind), (Seconds: k.Seconds + .075, press: false, k.Kind) })
                    .OrderBy(k => k.Seconds)
                    .ToList();
                _ = Task.Run(async () =>
                {
                    var started = System.Diagnostics.Stopwatch.StartNew();
                    foreach (var (seconds, press, kind) in steps)
                    {
                        // Waits are measured from the start, so a late step doesn't delay the
                        // steps after it.
                        var wait = TimeSpan.FromSeconds(seconds) - started.Elapsed;
                        if (wait > TimeSpan.Zero) await Task.Delay(wait);
                        if (press) player.Press(kind, set, volume); else player.Release(kind, set, volume);
                    }
                });
                break;
            case "speed.reset":
                speed.Best = 0;
                settings.SpeedBest = 0;
                Persist();
                buddy?.Redraw();
                break;
            case "desktop.arrange": Arrange(m.Text); break;
        }
    }
}
