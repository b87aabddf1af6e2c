using Needle.Diagnostics;
using Needle.Island;
using Needle.Licensing;
using Needle.Settings;

namespace Needle.App;

/// <summary>
/// The seasonal discount (<c>Needle.Licensing.Sale</c>). The server's promo file decides whether the
/// sale is switched on: it is asked at launch, at regular intervals and after a wake. A missed answer
/// is asked again soon.
/// </summary>
sealed partial class App
{
    /// <summary>The zone the sale's days run in: the local wall clock.</summary>
    static TimeZoneInfo SaleZone => TimeZoneInfo.Local;

    /// <summary>When the sale the app would tell of ends, else null. During the demo this is the
    /// demo's end, if it hasn't passed yet; a bought licence never sees a sale.</summary>
    DateTimeOffset? SaleEnds()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (saleDemoUntil is { } demo && now < demo)
            return saleDemoEnds is { } at && at > now ? saleDemoEnds : null;          // the demo's end, if it didn't just pass
        if (!saleSwitchedOn || licence.Status == LicenceStatus.Activated) return null;
        TimeSpan? left = sale.Left(now, SaleZone);
        return left is { } t ? now + t : null;
    }

    /// <summary>The demo is still running.</summary>
    bool SaleDemoRuns => saleDemoUntil is { } demo && DateTimeOffset.UtcNow < demo;

    /// <summary>Whether a sale runs for this app now: the demo's, or the real one while its switch
    /// is on and no code is in.</summary>
    bool SaleRuns() => SaleDemoRuns
        || saleSwitchedOn && licence.Status != LicenceStatus.Activated && sale.Runs(DateTimeOffset.UtcNow, SaleZone);

    /// <summary>
    /// The slot the app shows the sale in now, or -1. It is -1 during the demo, while no sale runs,
    /// and while the slot is held aside (<see cref="saleHeld"/>, <see cref="saleHeldForSheet"/>).
    /// </summary>
    int SaleSlotNow()
    {
        // The demo shows no real slot, so a real slot is never spent by the demo.
        if (SaleDemoRuns || !SaleRuns()) return -1;
        int wave = sale.SlotDue(DateTimeOffset.UtcNow, SaleZone, settings.SaleSlotsShownFor(sale.Id));
        // Slots are numbered upwards, so any slot at or below the higher hold stays hidden; -1
        // from SlotDue is also hidden by a hold of -1.
        return wave <= Math.Max(saleHeld, saleHeldForSheet) ? -1 : wave;
    }

    /// <summary>Whether the sale's notice is owed: the demo's notice, or the real sale's next slot.</summary>
    bool SaleNoticeDue() => SaleDemoRuns ? saleDemoNotice && SaleRuns() : SaleSlotNow() >= 0;

    /// <summary>
    /// Starts the sale's loop at boot. The clock is armed for the next change, and the server is
    /// asked now and then periodically, unless the sale is over for this run.
    /// </summary>
    void StartSale()
    {
        ScheduleSale();
        // Arms the clock first, so a sale that is over still has its end state shown; only the
        // server asks stop.
        if (SaleOver()) return;                                        // nothing to ask after
        AskSaleSwitch();                                               // once now, on launch
        // The periodic ask stops itself once the sale is over, so it can't poll for the rest of
        // the run.
        saleSwitchTimer = Timer(Sale.SwitchEvery, repeat: true, () =>
        {
            if (SaleOver()) { saleSwitchTimer?.Stop(); return; }
            AskSaleSwitch();
        });
        saleSwitchTimer.Start();
    }

    /// <summary>
    /// Whether the sale is over for this run. That holds when no demo runs, no sale runs now and no
    /// change is still to come.
    /// </summary>
    bool SaleOver()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        return !SaleDemoRuns && !sale.Runs(now, SaleZone) && sale.UntilNextChange(now, SaleZone) == null;
    }

    /// <summary>A sale started or ended: the window's check and the clock's schedule look again.</summary>
    void SaleChanged()
    {
        // Order matters: the notice is checked against the new state before the clock is armed for
        // the following change.
        ui?.Publish();                                                  // the preview's set-top says so too
        CheckTrialNotice();                                             // the window joins or leaves
        ScheduleSale();
    }

    /// <summary>
    /// Arms the clock for the next change, either the sale's or the end of the demo, at most a day
    /// ahead. With nothing to come, the clock stops.
    /// </summary>
    void ScheduleSale()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        List<TimeSpan> due = [];
        if (sale.UntilNextChange(now, SaleZone) is { } boundary) due.Add(boundary);
        if (saleDemoUntil is { } demo && demo > now) due.Add(demo - now);
        if (due.Count == 0) { saleTimer?.Stop(); return; }

        saleTimer ??= Timer(TimeSpan.FromSeconds(1), false, () =>
        {
            // The demo is cleared here when its end passes, so SaleRuns and SaleEnds no longer see
            // it.
            if (saleDemoUntil is { } until && until <= DateTimeOffset.UtcNow)
            {
                saleDemoUntil = saleDemoEnds = null;
                saleDemoNotice = false;
                Log.Info("sale demo: over");
            }
            Log.Info(SaleRuns() ? "sale: on" : "sale: not on now");
            SaleChanged();
        });
        // For example, a boundary 2 h away arms the clock for 2 h and 50 ms; anything over a day
        // waits a day, then arms again.
        TimeSpan left = due.Min() + TimeSpan.FromMilliseconds(50);  // past the boundary, not on it
        saleTimer.Stop();
        saleTimer.Interval = left > TimeSpan.FromDays(1) ? TimeSpan.FromDays(1) : left;
        saleTimer.Start();
    }

    /// <summary>
    /// Asks the server whether the sale is switched on (its promo file). The answer, or the lack of
    /// one, is handed to <see cref="SwitchAnswered"/> on the UI queue.
    /// </summary>
    async Task AskSaleSwitch()
    {
        // The flag is set and read on the UI thread before the first await, and cleared only in
        // SwitchAnswered, also on the UI queue.
        if (saleAsking) return;                                        // one at a time: the launch ask and a later one can overlap
        saleAsking = true;
        saleAskedAt = DateTimeOffset.UtcNow;
        int? status = null;
        string? body = null;
        try
        {
            using HttpResponseMessage answer = await saleHttp.GetAsync("https://downloads.example/download/windows/promo.json").ConfigureAwait(false);
            if (answer.IsSuccessStatusCode) body = await answer.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A status is kept even for a failure, so a 404 is told apart from no answer at all; a
            // throw leaves both null.
            status = (int)answer.StatusCode;
        }
        catch (Exception) { status = null; body = null; }
        // The answer is handed back to the UI queue, since the awaits ran without the context.
        queue.TryEnqueue(() => Guard.Run("sale: the server's switch", () => SwitchAnswered(status, body)));
    }

    /// <summary>The server's switch was heard from, or didn't come. A miss keeps what's shown and
    /// asks again after a retry delay. An answer changes the sale only when its switch differs.</summary>
    void SwitchAnswered(int? status, string? body)
    {
        saleAsking = false;
        // A miss never touches saleSwitchedOn, so what's shown stays until a real answer comes.
        if (Sale.AskMissed(status))
        {
            saleAskMisses++;
            TimeSpan? retry = Sale.SwitchRetry(saleAskMisses);
            if (!saleAskMissTold)
            {
                // Told once per run, with what came.
                saleAskMissTold = true;
                Log.Info("sale: the server's switch didn't answer (" + (status is { } s ? $"HTTP {s}" : "nothing came") +
                    "); " + (retry is { } r ? $"asking again in {r.TotalSeconds:F0} s" : "asking again with the 6 h ask"));
            }
            // A null retry leaves the periodic ask to try again.
            if (retry is { } wait && !SaleOver())
            {
                saleRetry ??= Timer(wait, false, () =>
                {
                    if (!SaleOver()) AskSaleSwitch();
                });
                saleRetry.Stop();                                   // an early launch ask may have one queued
                saleRetry.Interval = wait;
                saleRetry.Start();
            }
            return;
        }
        saleAskMisses = 0;
        saleRetry?.Stop();                                            // an answer came (a 404 is one): the rhythm is back to SwitchEvery
        // A body the sale can't read as a switch leaves the state as it was, like an answer with
        // the same switch.
        if (sale.SwitchedOn(body) is not { } on || on == saleSwitchedOn) return;
        saleSwitchedOn = on;
        Log.Info($"sale: {sale.Id} switched {(on ? "on" : "off")} by the server");
        SaleChanged();
    }

    /// <summary>
    /// After a wake, asks the server again whether the sale's still on. This is skipped while the
    /// sale is over, while an ask is running, or when the last ask is recent.
    /// </summary>
    void SaleWoke()
    {
        // Duration covers a clock that went back across the wake.
        if (SaleOver() || saleAsking || (DateTimeOffset.UtcNow - saleAskedAt).Duration() < Sale.SwitchAfterWake) return;
        AskSaleSwitch();
    }

    /// <summary>
    /// The sale's notice is showing: the demo's notice or the real sale's slot. It counts down to
    /// the sale's end.
    /// </summary>
    void SaleNoticeShowing()
    {
        bool demo = saleDemoUntil is { } until && DateTimeOffset.UtcNow < until && saleDemoNotice;
        // -1 marks the demo's notice, so SaleThrough spends no real slot for it.
        saleShowing = demo ? -1 : SaleSlotNow();
        Log.Info(demo ? "sale notice: the demo's" : $"sale notice: {saleShowing + 1} of {sale.SlotCount}");
        state.SaleLeft = SaleEnds() is { } end ? end - DateTimeOffset.UtcNow : null;
    }

    /// <summary>Ticks the sale notice's countdown while the trial notice shows the sale. At the sale's
    /// end the clock stops and the window checks again what it owes.</summary>
    void TickSaleClock()
    {
        if (state.TrialNotice != TrialNoticeKind.Sale)
        {
            saleClock?.Stop();
            return;
        }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (SaleEnds() is not { } end || end <= now)
        {
            saleClock?.Stop();
            CheckTrialNotice();
            return;
        }
        TimeSpan time = end - now;
        state.SaleLeft = time;
        island.UpdateSaleClock();
        saleClock ??= Timer(TimeSpan.FromSeconds(1), false, TickSaleClock);
        saleClock.Stop();
        // The timer ticks at the next change the display shows instead of every second.
        saleClock.Interval = Sale.UntilNextTick(time);
        saleClock.Start();
    }

    /// <summary>The sale's notice was seen through. The slot it showed is spent and saved, and a grace
    /// notice is marked done along with it.</summary>
    void SaleThrough()
    {
        saleDemoNotice = false;
        if (saleShowing >= 0)
        {
            // Shown folds the slot into the count already saved, so a slot seen through is not
            // owed again this sale.
            settings.SetSaleSlotsShown(sale.Id, Sale.Shown(settings.SaleSlotsShownFor(sale.Id), saleShowing));  // once, then thin;
            Persist();                                                                                    // the next sale brings its own path
        }
        saleShowing = -1;
        if (licence.Status == LicenceStatus.TrialOver) trialNotices.Done(TrialNoticeKind.Over, -1);
    }

    /// <summary>
    /// The owed slot gives way to something else on screen. Nothing is spent: the demo's notice is
    /// dropped, and the real sale's slot is held aside, either until the sheet goes
    /// (<see cref="saleHeldForSheet"/>) or for the rest of the slot (<see cref="saleHeld"/>).
    /// </summary>
    void SaleGaveWay(bool untilSheetGoes)
    {
        if (SaleDemoRuns && saleDemoNotice) { saleDemoNotice = false; return; }
        // When nothing is showing, the slot due now is the one held aside.
        int addressed = saleShowing >= 0 ? saleShowing : SaleSlotNow();
        // Max keeps the hold from moving back to an earlier slot.
        if (untilSheetGoes) saleHeldForSheet = Math.Max(saleHeldForSheet, addressed);
        else saleHeld = Math.Max(saleHeld, addressed);
        saleShowing = -1;
    }

    /// <summary>A slot is held aside until a sheet goes (<see cref="SaleSheetGone"/>).</summary>
    bool SaleHeldForSheet => saleHeldForSheet >= 0;

    /// <summary>The sheet has gone: no slot is held for it any more.</summary>
    void SaleSheetGone() => saleHeldForSheet = -1;

    /// <summary>
    /// Watches for full-screen apps while the sale's notice is due. Each time a full screen comes or
    /// goes, the window checks again what it owes.
    /// </summary>
    void WatchFullScreenForSale(bool due)
    {
        if (due)
        {
            saleFullScreen ??= FullScreenWatch.Join(
                () => Guard.Run("sale: full screen", CheckTrialNotice),
                () => Guard.Run("sale: full screen", CheckTrialNotice));
        }
        else
        {
            saleFullScreen?.Dispose();
            saleFullScreen = null;
        }
    }

    /// <summary>
    /// Opens the store page with the sale's code attached. Outside the demo, and when the trial notice
    /// isn't the sale's own, the slot due now is spent as if the notice had been seen.
    /// </summary>
    void OpenSale(string from)
    {
        Log.Info($"sale: the store at {sale.Percent}% off ({from})");
        DateTimeOffset now = DateTimeOffset.UtcNow;
        int wave = settings.SaleSlotsShownFor(sale.Id);
        // A notice already showing the sale is left to SaleThrough, so the slot isn't spent twice.
        if (!SaleDemoRuns && state.TrialNotice != TrialNoticeKind.Sale && sale.SlotDue(now, SaleZone, wave) is { } spent && spent >= 0)
        {
            settings.SetSaleSlotsShown(sale.Id, Sale.Shown(wave, spent));
            // The held-for-sheet mark is cleared along with the slot, so a later slot isn't hidden
            // by it.
            saleHeldForSheet = -1;                                     // the slot's owed no more: none's held for it either
            Persist();
            if (licence.Status == LicenceStatus.TrialOver)
                trialNotices.Done(TrialNoticeKind.Over, -1);
        }
        try
        {
            // The store link is built with the time now, and the shell opens it in the default
            // browser.
            System.Diagnostics.ProcessStartInfo start = new(Licence.SaleStore(sale, licence.Device, DateTimeOffset.UtcNow))
            { UseShellExecute = true };
            System.Diagnostics.Process.Start(start)?.Dispose();
        }
        catch (Exception e) { Log.Error("sale: the store page didn't open", e); }   // no browser: just the click
    }

    /// <summary>
    /// Starts the sale demo. It runs for 10 minutes, shows a sale that ends 11:42:07 from now, and
    /// owes its notice.
    /// </summary>
    void SaleDemo()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        Log.Info("sale demo");
        saleDemoUntil = now + TimeSpan.FromMinutes(10);
        // The demo's sale runs past the demo's end, so the countdown is still going when the demo
        // stops.
        saleDemoEnds = now + new TimeSpan(11, 42, 7);
        saleDemoNotice = true;
        // An open trial notice is hidden, so the next check can show the demo's sale in its place.
        if (state.TrialNotice != TrialNoticeKind.None) HideTrialNotice();
        SaleChanged();
    }
}
