using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System;
using Needle.Audio;
using Needle.Desktop;
using Needle.App.Desktop;
using Needle.App.Lock;
using Needle.Diagnostics;
using Needle.Wallpapers;
using Needle.Ipc;
using Needle.Launch;
using Needle.Island;
using Needle.Licensing;
using Needle.Localization;
using Needle.Platform;
using Needle.Platform.Taskbar;
using Needle.Rendering;
using Needle.Settings;
using Needle.Taskbar;
using Needle.Updates;
using System.Text.Json;
using System.Text.Json.Serialization;
using Licence = Needle.Licensing.Licence;

namespace Needle.App;

internal sealed partial class App
{
  /// <summary>
  /// The uninstall's taskbar: its hidden windows shown again and the auto-hide put back as the
  /// frozen settings kept it; the records go from settings.json once they're done with.
  /// </summary>
  internal static void RestoreTaskbarHideForUninstall()
  {
    // Any failure below is logged and swallowed, so the rest of the uninstall goes on.
    try
    {
      // The settings are opened read-only; keys are removed only through SettingsStore.RemoveKey,
      // one at a time.
      var kept = new SettingsStore(SettingsStore.DefaultPath, readOnly: true).Load();
      if (kept.Other?.ContainsKey("taskbarVanished") ?? false)
      {
        // The "taskbarVanished" key is removed only after ShowAll returns. If it throws, the
        // record stays for a later try.
        TaskbarVanish.ShowAll(true, false);
        if (SettingsStore.RemoveKey(SettingsStore.DefaultPath, "taskbarVanished"))
          Log.Info("uninstall: the taskbar's windows shown, the note gone from settings.json");
      }
      // Without a kept auto-hide record there is nothing to put back, and "taskbarHideBefore"
      // stays untouched.
      if (TaskbarHide.Kept(kept.Other) is null) return;
      var outcome = new TaskbarHideKeeper(new TaskbarAutoHide(), new KeptTaskbarHide(kept)).Apply(false);
      Log.Info($"uninstall: the taskbar's auto-hide — {outcome}");
      // The record is dropped only when the taskbar's state now matches it: Restored, or
      // Nothing. Any other outcome keeps it so a later run can still restore.
      if (outcome is HideOutcome.Restored or HideOutcome.Nothing
          && SettingsStore.RemoveKey(SettingsStore.DefaultPath, "taskbarHideBefore"))
        Log.Info("uninstall: the taskbar's auto-hide record is gone from settings.json");
    }
    catch (Exception error) { Log.Error("uninstall: the taskbar's auto-hide", error); }
  }

  /// <summary>The mixer's tray icon: its glyph, tip, click, hover and context menu.</summary>
  void SetUpTrayIcons(TrayIcon tray)
  {
    // The glyph is drawn on demand for the asked size and light or dark theme.
    tray.MixerGlyph = (size, light) => TrayGlyphs.MusicNote(graphics, fonts, size, light);
    tray.MixerTip = Strings.Get("Tray.MixerTip");
    tray.MixerClick = OpenMixer;
    tray.MixerHover = () => ui.Prestart(false);
    tray.BuildMixerMenu = () =>
    [
      new MenuItem(Strings.Get("Mixer.SoundSettings"), OpenSoundSettings),
      new MenuItem(Strings.Get("Tray.HideMixerIcon"), () => ShowMixerIcon(false)),
    ];
    // A hidden icon stays hidden across starts, because the flag lives in settings.
    tray.MixerShown = !MixerIconHidden;
    // Looks at the icons a few times, and then the tip as a fallback.
    trayLook = queue.CreateTimer();
    // The timer is one-shot; each look sets the next wait through LookAgain.
    trayLook.IsRepeating = false;
    // The timer is stopped first so that a look re-arming it from inside the tick starts a fresh
    // wait.
    trayLook.Tick += (_, _) => { trayLook.Stop(); Guard.Run("tray: icons on the taskbar", LookAtTrayIcons); };
    LookAgain(restart: true);
  }

  /// <summary>The built-in icon's eye — off for good only through the menu's Hide Mixer Icon.</summary>
  bool MixerIconHidden
  {
    // Only a JSON true counts as hidden. A missing key, false or any other kind means shown.
    get => (settings.Other?.TryGetValue(MixerIconHiddenKey, out var hidden) ?? false)
      && hidden.ValueKind == JsonValueKind.True;
  }

  /// <summary>On or off, for good — the settings file is the memory.</summary>
  void ShowMixerIcon(bool on)
  {
    if (tray is null) return;
    // The flag is stored as "hidden", so the inverse of on.
    SetFlag(MixerIconHiddenKey, !on);
    tray.MixerShown = on;
    Log.Info("tray: the mixer's icon " + (on ? "shown" : "hidden"));
    // A shown icon starts the looks over from the first wait, since it may land under the arrow.
    if (on) LookAgain(restart: true);
  }

  /// <summary>The next look at the icons, after the wait its count names.</summary>
  void LookAgain(bool restart)
  {
    // Before SetUpTrayIcons there is no timer, and nothing is scheduled.
    if (trayLook is null) return;
    if (restart) trayLooks = 0;
    // Once every wait in TrayLooks is used, no more looks are scheduled.
    if (trayLooks >= TrayLooks.Length) return;
    trayLook.Interval = TrayLooks[trayLooks];
    trayLook.Start();
  }

  /// <summary>
  /// One look at Needle's icons on the taskbar. Once they're all there the tip is moot;
  /// unresolved after a while, the tip instead. Without promotion the first look is checked
  /// once more before the tip.
  /// </summary>
  void LookAtTrayIcons()
  {
    if (tray is null) return;
    // The count rises before the checks below, so "first" is true only on the very first look.
    var first = trayLooks++ == 0;
    // Needle's own icon is always counted, plus the mixer's when it is shown.
    var want = tray.MixerShown ? 2 : 1;
    if (TrayPromote.Supported && Environment.ProcessPath is { } own)
    {
      // Promote returns how many icons are on the taskbar; reaching want ends the looks with no
      // tip.
      if (TrayPromote.Promote(own) >= want) return;             // all on the taskbar
      // While waits remain, this tries again rather than tipping.
      if (trayLooks < TrayLooks.Length) { LookAgain(restart: false); return; }
      Log.Info("tray: Windows 11 doesn't list Needle's icons — the tip instead");
    }
    else if (first) { LookAgain(restart: false); return; }               // recheck once
    TipOnce();
  }

  /// <summary>
  /// The one balloon about the taskbar's arrow — only when Needle's icons are indeed under it.
  /// Shows once, across versions: shown or not, it's over.
  /// </summary>
  void TipOnce()
  {
    if (tray is null) return;
    // Only a stored true stops the tip; any other value lets it through.
    if (settings.Other is { } known && known.TryGetValue(TrayTipKey, out var seen) && seen.ValueKind == JsonValueKind.True)
      return;
    var hidden = !tray.OnTaskbar(1)
      || (tray.MixerShown && !tray.OnTaskbar(2));
    // The flag is written before the hidden check, so the tip is decided once, whether or not it
    // shows.
    SetFlag(TrayTipKey, true);
    if (!hidden) { Log.Info("tray: the icons are on the taskbar already — no tip"); return; }
    // Build 22000 and above gets the Windows 11 wording.
    var windows11 = Environment.OSVersion.Version.Build >= 22000;
    Log.Info("tray: the icons are under ^ — the tip");
    tray.Notify(Strings.Get("Tray.KeepTitle"), Strings.Get(windows11 ? "Tray.KeepText11" : "Tray.KeepText10"), false);
  }

  static void OpenSoundSettings()
  {
    try
    {
      using var process = System.Diagnostics.Process.Start(
        new System.Diagnostics.ProcessStartInfo("ms-settings:sound") { UseShellExecute = true });
    }
    catch (Exception error) { Log.Error("tray: sound settings", error); }
  }

  void StartTrialNotices()
  {
    After(TrialNotices.StartDelay, "trial notice: the start", () =>
    {
      // Until this delay passes, CheckTrialNotice does nothing.
      trialNoticesReady = true;
      CheckTrialNotice();
    });
  }

  /// <summary>
  /// The free days are over: with the island on, the notice check; with it off, the ended
  /// notice's one show goes to the code sheet instead.
  /// </summary>
  void TrialTurnedOver()
  {
    trialNotices.TurnedOver();
    After(TimeSpan.FromSeconds(1.5), "licence: after the free days", () =>
    {
      // With the island off, only the ended notice has a place to go, namely the code sheet.
      if (settings.Island) CheckTrialNotice();
      else if (TrialOwnDue() == TrialNoticeKind.Over)
      {
        // Marking it done first keeps the ended notice from showing again on the island later.
        trialNotices.Done(TrialNoticeKind.Over);
        ui?.Show("code", island.SheetAnchor());
      }
    });
  }

  /// <summary>The notice due now — the sale first, the trial's own otherwise.</summary>
  TrialNoticeKind TrialNoticeDue() => SaleNoticeDue() ? TrialNoticeKind.Sale : TrialOwnShows();

  /// <summary>The trial's own due — though a running sale holds the offer back.</summary>
  TrialNoticeKind TrialOwnShows()
  {
    var due = TrialOwnDue();
    // The offer gives way to a running sale. Over or None pass through unchanged.
    return due == TrialNoticeKind.Offer && SaleRuns() ? TrialNoticeKind.None : due;
  }

  TrialNoticeKind TrialOwnDue() => trialNotices.Due(
    licence.Status, licence.DaysLeft, licence.TrialEnds, DateTimeOffset.UtcNow, OffersShown());

  /// <summary>The offer's show count for the day the trial's end names.</summary>
  int OffersShown() =>
    licence.TrialEnds is { } end ? settings.TrialOffersShownFor(TrialNotices.Key(end)) : 0;

  /// <summary>
  /// -1 means no trial end is known, so there is no offer index.
  /// </summary>
  int OfferNow() =>
    licence.TrialEnds is { } end
      ? TrialNotices.OfferDue(end, licence.DaysLeft, DateTimeOffset.UtcNow, OffersShown())
      : -1;

  /// <summary>
  /// Shows the due notice, or hides it while the island is taken — Needle Lock, full screen, a
  /// timer, the lock indicator, a locked or unseen screen, or a sheet over it.
  /// </summary>
  void CheckTrialNotice()
  {
    if (!trialNoticesReady) return;
    // Any of these conditions keeps every notice off the island for now.
    var takenToo = needleLock.Up || island.HiddenByFullScreen || state.TimerNotice is not null
      || state.Lock != LockIndicator.None || state.ScreenLocked || !desktop.ScreenSeen || islandHiddenBySheet;
    var kind = settings.Island ? TrialNoticeDue() : TrialNoticeKind.None;
    // Only a due sale keeps the full-screen watch running.
    WatchFullScreenForSale(kind == TrialNoticeKind.Sale);
    // Only the sale also yields to a full-screen app in front; the trial notices don't check it.
    if (kind == TrialNoticeKind.Sale && !takenToo && Monitors.FullScreenInFront()) takenToo = true;
    var effective = takenToo ? TrialNoticeKind.None : kind;
    // An unchanged notice returns early, so repeated checks cause no redraw and no restart of its
    // timer.
    if (effective == state.TrialNotice) return;
    if (effective == TrialNoticeKind.None) HideTrialNotice();
    else ShowTrialNotice(effective);
  }

  void ShowTrialNotice(TrialNoticeKind kind)
  {
    Log.Info($"trial notice: {kind}");
    var wasShowing = state.TrialNotice != TrialNoticeKind.None;     // a transition — one redraw, never per tick
    if (kind == TrialNoticeKind.Offer)
    {
      // The index of the offer being shown is kept so that OfferThrough and SheetShown record that
      // one.
      offerShowing = OfferNow();
      Log.Info($"trial offer: {offerShowing + 1} of {TrialNotices.OfferLeft.Length}");
    }
    if (kind == TrialNoticeKind.Sale) SaleNoticeShowing();
    // Null when the licence has no trial end.
    state.TrialNoticeLeft = licence.TrialEnds is { } end ? end - DateTimeOffset.UtcNow : null;
    state.TrialNotice = kind;
    if (wasShowing) island.RedrawLayer();     // the notice's plain pill and the offered case differ
    island.Update(open: true);
    UpdateVisibility();
    // The end timer is created once and reused for every later notice.
    trialNoticeEnd ??= Timer(TrialNotices.ShownFor, repeat: false, () =>
      {
        Log.Info("trial notice: its 30 s are up");
        if (state.TrialNotice == TrialNoticeKind.Offer) OfferThrough();
        else if (state.TrialNotice == TrialNoticeKind.Sale) SaleThrough();
        else trialNotices.Done(state.TrialNotice); // the trial notices: their 30 s count, gone or not
        HideTrialNotice();
      });
    // Stop then Start gives each new notice its full ShownFor span.
    trialNoticeEnd.Stop();
    trialNoticeEnd.Start();
    if (kind == TrialNoticeKind.Sale) TickSaleClock();
    else saleClock?.Stop();
  }

  void HideTrialNotice()
  {
    trialNoticeEnd?.Stop();
    saleClock?.Stop();
    // The timers are stopped even when no notice is up.
    if (state.TrialNotice == TrialNoticeKind.None) return;
    state.TrialNotice = TrialNoticeKind.None;
    island.Update(open: false);
    UpdateVisibility();
  }

  void TrialNoticeCommand(string what)
  {
    var notice = state.TrialNotice;
    // A command arriving after the notice is gone is ignored.
    if (notice == TrialNoticeKind.None) return;
    Log.Info("trial notice: " + what);
    if (notice == TrialNoticeKind.Sale)
    {
      SaleThrough();
      HideTrialNotice();
      if (what == "sale.buy") OpenSale("the island's Get 50% Off");
      return;
    }
    var offer = notice == TrialNoticeKind.Offer;
    // The show is counted before hiding, whichever button was used.
    if (offer) OfferThrough(); else trialNotices.Done(notice);
    HideTrialNotice();
    if (what == "trial.buy")
    {
      if (offer) OpenOffer(); else OpenStore("the ended notice's Buy Now");
    }
    else if (what == "trial.code") ui?.Show("code", island.SheetAnchor());
  }

  /// <summary>
  /// A sheet opened while a trial notice was up or due counts as its show. An offered moment's
  /// photograph is the offer's even if the state moved on in between.
  /// </summary>
  void SheetShown(string name)
  {
    // Only these sheets stand in for a notice's show.
    if (name is not ("code" or "welcome" or "whatsnew")) return;
    var notice = state.TrialNotice is not TrialNoticeKind.None
      ? state.TrialNotice : TrialNoticeDue();
    if (notice == TrialNoticeKind.None) return;
    // A sale counts the trial's own notice due under it; an offer held back by the sale then
    // counts nothing.
    var counted = notice == TrialNoticeKind.Sale ? TrialOwnShows() : notice;
    if (counted != TrialNoticeKind.None)
      trialNotices.Done(counted, counted == TrialNoticeKind.Offer
        ? (offerShowing >= 0 ? offerShowing : OfferNow()) : -1);
    offerShowing = -1;
    // True when the sheet was the code sheet.
    if (notice == TrialNoticeKind.Sale) SaleGaveWay(name == "code");
    HideTrialNotice();
  }

  /// <summary>
  /// The island, hidden under a sheet for its show and back after its closing.
  /// </summary>
  void IslandHiddenBySheet(bool hidden)
  {
    // Returns on no change, except that a repeated un-hide still runs while the sale is held for
    // the sheet.
    if (hidden == islandHiddenBySheet && (hidden || !SaleHeldForSheet)) return;
    islandHiddenBySheet = hidden;
    UpdateVisibility();
    if (hidden) CheckTrialNotice();
    else
    {
      SaleSheetGone();
      // The check waits SheetShrinks so the notice doesn't come up under a closing sheet.
      After(SheetShrinks, "trial notice: the code window gone", CheckTrialNotice);
    }
  }

  void OfferThrough()
  {
    // No offer index, or no trial end, means there is nothing to record.
    if (offerShowing < 0 || licence.TrialEnds is not { } end) return;
    var key = TrialNotices.Key(end);
    settings.SetTrialOffersShown(key, TrialNotices.Shown(settings.TrialOffersShownFor(key), offerShowing));
    offerShowing = -1;
    Persist();
    // After recording, the next offer's time is scheduled again.
    ScheduleLicence();   // tomorrow's trigger
  }

  void OpenOffer()
  {
    try
    {
      using var process = System.Diagnostics.Process.Start(
        new System.Diagnostics.ProcessStartInfo(Licence.OfferStore(licence.Device, DateTimeOffset.UtcNow))
          { UseShellExecute = true });
    }
    catch (Exception error) { Log.Error("buy: the offer's store page didn't open", error); }
  }

  void OpenStore(string from)
  {
    // While a sale runs, every store button leads to the sale.
    if (SaleRuns()) { OpenSale(from); return; }  // the sale owns the door
    try
    {
      using var process = System.Diagnostics.Process.Start(
        new System.Diagnostics.ProcessStartInfo("https://store.example/?os=win#get") { UseShellExecute = true });
    }
    catch (Exception error) { Log.Error("buy: the store page didn't open", error); }
  }

  void OfferUpdate(OfferMoment moment)
  {
    if (demo || ui == null) return;
    var lockUp = needleLock.Up;
    if (lockUp || Monitors.FullScreenInFront())
    {
      // Waits while Needle Lock is up or an app is full-screen in front; a Ready show that
      // waits stays the one that waits.
      if (updateWaiting is null) Log.Info($"update: {(moment == OfferMoment.Ready ? "the update" : "the window")} waits for {(lockUp ? "Needle Lock" : "the full-screen app in front")} to go");
      // A Ready wait is never replaced by a lesser moment, so the install still happens after
      // the wait.
      if (updateWaiting != OfferMoment.Ready) updateWaiting = moment;
      // A single full-screen watch is joined at a time; both of its events recheck.
      updateWait ??= FullScreenWatch.Join(
        new Action(UpdateWaitOver),      // some window full-screen
        new Action(UpdateWaitOver));     // and released
      return;
    }
    // Reaching here means nothing blocks the show, so any pending wait is dropped.
    StopUpdateWait();                    // nothing's waiting once the foreground turns away
    switch (moment)
    {
      case OfferMoment.Ready:
        if (updater.Ready) { ShowUpdate("ready to go in"); Guard.RunAsync("update: going in", async () =>
        {
          // After a 2 s pause, Needle Lock and full screen are checked again. If either is up,
          // this goes back to waiting as Ready.
          await Task.Delay(TimeSpan.FromSeconds(2));
          if (needleLock.Up || Monitors.FullScreenInFront()) OfferUpdate(OfferMoment.Ready);
          else updater.GoIn();
        }); }
        break;
      case OfferMoment.Asked:
        if (UpdateOffer.Offered(updater.State.Phase)) ShowUpdate("the install didn't get through");
        break;
      default:
        if (updater.ShowsByItself(moment)) ShowUpdate(moment == OfferMoment.Start ? "at the start" : "the six-hour check");
        break;
    }
  }

  /// <summary>Clicked off or closed — only a Ready show keeps waiting.</summary>
  void UpdateLater()
  {
    // A Ready wait survives the window being dismissed.
    if (updateWaiting is { } waiting && waiting != OfferMoment.Ready) StopUpdateWait();
  }

  void ShowUpdate(string why)
  {
    Log.Info($"update: shown ({why}; {updater.State.Phase}{(updater.State.Release is { } r ? ", " + r.Version : "")})");
    ui?.Show("update");
  }

  void UpdateWaitOver()
  {
    // This returns without acting when nothing is waiting. It also returns while Needle Lock
    // or full screen still blocks.
    if (updateWaiting is not { } moment || needleLock.Up || Monitors.FullScreenInFront()) return;
    Log.Info("update: nothing full-screen in front any more");
    OfferUpdate(moment);     // re-decide: shows now or waits on a still-up window
  }

  void StopUpdateWait()
  {
    updateWaiting = null;
    updateWait?.Dispose();
    updateWait = null;
  }

  /// <summary>The tray menu's stop at an update that's available, failed, downloading or installing.</summary>
  IEnumerable<MenuItem> UpdateMenu()
  {
    var u = updater.State;
    return u is { Release: { } rel } && u.Phase is "available" or "failed" or "downloading" or "installing"
      ? [new MenuItem(Strings.Format("Menu.UpdateTo", rel.Version), () => ShowUpdate("the tray menu"), Emphasized: true), MenuItem.Separator]
      : [];
  }

  /// <summary>The watches that keep the wallpaper spanned: the licence's changes and the explorer restart.</summary>
  void StartSpan()
  {
    var desktops = new DesktopWallpaper();
    span = new WallpaperSpanKeeper(desktops, desktops, new SpanMemory(this))
    {
      Changing = () =>
      {
        // Needle's windows step aside before Windows changes the picture.
        if (desktop.StepAside().Count > 0) Log.Info("wallpaper span: Needle's windows out of explorer's way while Windows changes the picture");
      },
    };
    // The licence's verdict reaches the span's own gates — a ban or an expiry puts the wallpaper back.
    licence.Changed += () => Guard.Run("wallpaper span: the licence", () => ApplySpan(byHand: false));
    // A new explorer: span again after it, when the last apply was held.
    if (tray is { } t)
    {
      // The earlier ExplorerRestarted handler is chained, so it still runs first.
      var coinsFirst = t.ExplorerRestarted;
      t.ExplorerRestarted = () =>
      {
        coinsFirst?.Invoke();
        queue.TryEnqueue(() => Guard.Run("wallpaper span: explorer back", () =>
        {
          // spanApplied is null only after a Held apply. Only then is the span retried.
          if (spanApplied is null) ApplySpan(byHand: false);
        }));
      };
    }
    ApplySpan(byHand: false);
  }

  /// <summary>
  /// Whether the incoming settings turn Span on — the fuse's rule lives in TaskbarFuse.
  /// </summary>
  bool SpanIncoming(NeedleSettings s)
  {
    // "asked" reflects the current settings; the incoming settings' fuse key is checked
    // separately.
    var asked = settings.Other?.ContainsKey("wallpaperSpanFuse") ?? false;
    // TaskbarFuse may force the incoming switch off while the fuse stands.
    if (TaskbarFuse.KeepOff(s.WallpaperSpan, s.Other?.ContainsKey("wallpaperSpanFuse") ?? false, settings.WallpaperSpan, asked)) s.WallpaperSpan = false;
    // True only for an off-to-on change.
    if (!s.WallpaperSpan || settings.WallpaperSpan) return false;
    // A turn-on by the user clears the fuse and resets the keeper.
    if (asked) settings.Other.Remove("wallpaperSpanFuse");   // a deliberate turn-on forgives it
    span?.Reset();
    return true;     // and span again
  }

  /// <summary>
  /// Makes the desktop equal settings — the entitlement gates here. By hand it applies either
  /// way; otherwise only on a change.
  /// </summary>
  void ApplySpan(bool byHand)
  {
    if (span is null) return;
    // The switch, the entitlement and the licence lock must all agree for the span to apply.
    var want = settings.WallpaperSpan && EffectiveAllowed && !WallpaperFxLock.Locked(LicenceNow().Status);
    // Automatic applies skip an unchanged wish; applies by hand always go through.
    if (want == spanApplied && !byHand) return;
    var outcome = span.Apply(want, byHand);
    // NotYet leaves the state unknown (null), so the next automatic apply or an explorer restart
    // retries.
    spanApplied = outcome is SpanOutcome.NotYet ? null : want;
    // A fused outcome turns the switch off only if it is still on. The balloon shows only for
    // Tripped, not for ChangedOutside.
    if (outcome is SpanOutcome.Tripped or SpanOutcome.ChangedOutside && settings.WallpaperSpan)
    {
      MarkSpanOff(span.Problem ?? "set");
      spanApplied = false;
      ui?.Publish();
      if (outcome is SpanOutcome.Tripped)
        tray?.Notify(Strings.Get("Wallpapers.SpanFuseTitle"), Strings.Get("Wallpapers.SpanFuseText"), true);
    }
  }

  /// <summary>
  /// Span switched off by Windows — recorded in settings so it doesn't turn back on by itself.
  /// </summary>
  void MarkSpanOff(string why)
  {
    Log.Warn(why == "changed"
      ? "wallpaper span: another position was picked in Windows — the switch is off"
      : "wallpaper span: Windows refused Span twice — the switch is off");
    settings.WallpaperSpan = false;
    (settings.Other ??= new Dictionary<string, JsonElement>())["wallpaperSpanFuse"] = JsonSerializer.SerializeToElement(why);
    // Written at once so the fuse survives a crash or quit.
    store.Replace(settings, true);
  }

  /// <summary>Span back at Windows' position for quit.</summary>
  void StopSpan()
  {
    if (span is null) return;
    try
    {
      // LeftAsIs is a pick, not a failure — the file's truth moves with it.
      if (span.PutBack() == SpanRestore.LeftAsIs && settings.WallpaperSpan) MarkSpanOff("changed");
    }
    catch (Exception error) { Log.Error("wallpaper span: Windows' position not put back at quit", error); }
  }

  /// <summary>
  /// The restore at uninstall — the wallpaper's position as the frozen settings keep it.
  /// </summary>
  internal static void RestoreSpanForUninstall()
  {
    try
    {
      // Read-only, so the uninstall leaves settings.json as it was.
      var kept = new SettingsStore(SettingsStore.DefaultPath, readOnly: true).Load();
      var desktops = new DesktopWallpaper();
      var outcome = new WallpaperSpanKeeper(desktops, desktops, new KeptSpanMemory(kept)).PutBack();
      Log.Info($"uninstall: the wallpaper's span — {outcome}");
    }
    catch (Exception error) { Log.Error("uninstall: the wallpaper's span", error); }
  }
}
