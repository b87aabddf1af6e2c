using Needle.Diagnostics;
using Needle.Island;
using Needle.Platform;
using Needle.Rendering;
using Needle.Settings;

namespace Needle.App;

/// <summary>
/// The app's notifications: the island shows each one for a while, then the next one or none.
/// App icons load in the background.
/// </summary>
sealed partial class App
{
    /// <summary>
    /// Shows a notification at once, replacing any on screen, and gives it a full turn of
    /// NotificationQueue.ShownFor.
    /// </summary>
    void ShowNotification(IslandNotification n)
    {
        // The layer only needs a redraw when one notification replaces another; a first one is
        // drawn by the reshape below.
        bool changed = state.Notification != null;
        state.Notification = n;
        notificationShown = DateTimeOffset.Now;
        island.SetNotificationIcon(notificationIcons.GetValueOrDefault(n.AppId));
        if (changed) island.RedrawLayer();                // icon in hand, before the band widens onto it
        island.Update(open: true);                    // reshape…
        UpdateVisibility();
        // The timer is made once and reused, so each arrival only resets it.
        notificationEnd ??= Timer(NotificationQueue.ShownFor, false, NotificationTimeUp);
        notificationEnd.Stop();                           // each arrival gives a full turn
        notificationEnd.Interval = NotificationQueue.ShownFor;
        notificationEnd.Start();
    }

    /// <summary>A notification's time is up. It is kept while the cursor is on it, or while the
    /// island is open and the notification is under a minute old. Otherwise the next one is shown,
    /// or none.</summary>
    void NotificationTimeUp()
    {
        if (state.Notification == null) return;
        // Open holds a notification for at most a minute from when it was shown, while hovering
        // holds it with no limit.
        bool held = state.Hovered || (state.Open && DateTimeOffset.Now - notificationShown < TimeSpan.FromMinutes(1));
        if (held && notificationEnd != null)
        {
            // While open it waits another full turn, otherwise only the shorter hover hold, so it
            // leaves soon after the cursor does.
            notificationEnd.Interval = state.Open ? NotificationQueue.ShownFor : NotificationQueue.HoverHold;
            notificationEnd.Start();
            return;
        }
        NextNotification();
    }

    /// <summary>
    /// Moves the queue on: the next notification takes the island, or the band closes when the
    /// queue is empty.
    /// </summary>
    void NextNotification()
    {
        IslandNotification? next = notificationQueue.Next();
        if (next != null) ShowNotification(next);
        else HideNotification();
    }

    void HideNotification()
    {
        // The timer stops even when nothing shows, so a stale tick can't fire into a later
        // notification.
        notificationEnd?.Stop();
        if (state.Notification == null) return;
        state.Notification = null;
        island.Update(open: false);
        UpdateVisibility();
    }

    /// <summary>The notification opens its app, then shows the next one if there is one.</summary>
    void NotificationClicked()
    {
        IslandNotification? shown = state.Notification;
        if (shown == null) return;
        Log.Info($"notification: {shown.AppName} opened");
        string id = shown.AppId;
        // A demo has no app to open.
        if (!id.StartsWith("Demo.", StringComparison.Ordinal)) Task.Run(() => NotificationListener.OpenApp(id));
        // The next one shows at once, without waiting for the app to open, since opening runs off
        // this thread.
        NextNotification();
    }

    /// <summary>Loads an app's icon once, in the background. A miss leaves the placeholder.</summary>
    void LoadNotificationIcon(string appId, string appName)
    {
        if (notificationIcons.ContainsKey(appId) || appId.StartsWith("Demo.", StringComparison.Ordinal)) return;
        // A null entry marks the ask as made, so a second arrival for the same app doesn't load
        // again, even when the load misses.
        notificationIcons[appId] = null;                  // once
        Guard.RunAsync("notifications: an app's icon", () => desktop.Quiet(async () =>
        {
            Artwork? art = await AppIcons.TileAsync(appId, appName) is { } png ? await Artwork.DecodeAsync(png, "icon:" + appId) : null;
            if (art == null) return;
            notificationIcons[appId] = art;
            // Only the notification on screen takes the icon now; later ones pick it up in
            // ShowNotification.
            if (state.Notification?.AppId == appId)       // it is on screen now
            {
                island.SetNotificationIcon(art);
                island.RedrawLayer();
                island.Update(open: state.Notification != null);
            }
        }));
    }

    /// <summary>Plays the demo notifications, one every second and a half.</summary>
    void NotificationDemo()
    {
        Log.Info("notification demo");
        IslandNotification[] demo = NotificationRules.Demo;
        for (int i = 0; i < demo.Length; i++)
        {
            IslandNotification n = demo[i];
            // The first one plays at once; the rest follow at 1.5 s, 3 s, 4.5 s and so on, each
            // timer counting from now.
            if (i == 0) Offer(n, demoToo: true);
            else Timer(TimeSpan.FromSeconds(1.5 * i), false, () => Offer(n, demoToo: true)).Start();
        }
    }

    /// <summary>
    /// A while after start, checks that the app's own files are signed as they should be. Files
    /// that don't check out are looked at again a moment later. If the install still looks tampered
    /// with, the licence's grants stop counting for this run.
    /// </summary>
    void CheckOwnFiles()
    {
        After(OwnFilesAfter, "licence: Needle's files", () => Guard.RunAsync("licence: Needle's files", async () =>
        {
            // A null survey means signing isn't enforced, so nothing is checked or distrusted.
            if (await Slowly(() => Survey()) is not { } found) return;
            if (found.Bad.Count + found.Unreadable.Count > 0)
            {
                await Task.Delay(OwnFilesAgain);
                // Only the files that failed are surveyed again; the running exe and hooks results
                // are kept from the first survey.
                if (await Slowly(() => Survey(found.Bad.Concat(found.Unreadable).ToList())) is not { } again) return;
                found = found with { Bad = again.Bad, Unreadable = again.Unreadable };
            }
            // Set aside are files it couldn't open this time: what it couldn't read it can't hold
            // against the code, so they go to the log, not to the tally.
            if (found.Unreadable.Count > 0)
                Log.Warn($"licence: the signature of {string.Join(", ", found.Unreadable.Take(8))} couldn't be read: not counted against the code");
            // Unreadable files alone never make the install count as tampered; Tampered decides.
            if (!found.Tampered) return;

            List<string> why = [];
            if (found.Exe) why.Add("Needle.exe isn't signed by this build's publisher");
            if (found.Hooks) why.Add("the startup hooks are switched on");
            if (found.Bad.Count > 0) why.Add($"not signed as they should be: {string.Join(", ", found.Bad.Take(8))}" +
                                              (found.Bad.Count > 8 ? $" (+{found.Bad.Count - 8})" : ""));
            Log.Warn($"licence: {string.Join("; ", why)} — the code doesn't count this run");
            licence.DistrustGrants();
            // The licence is worked out again now that its grants no longer count.
            ScheduleLicence();
        }));
    }

    /// <summary>
    /// Reads the signatures of the install, or of only the named files. Null when signing isn't
    /// enforced, since there's nothing to check against then.
    /// </summary>
    static OwnFiles? Survey(IReadOnlyList<string>? only = null)
    {
        Needle.Licensing.SigningPolicy policy = CodeSigning.Policy;
        if (!policy.Enforced) return null;
        (IReadOnlyList<string> bad, IReadOnlyList<string> unreadable) = policy.Sort(CodeSigning.CheckInstall(only));
        return new OwnFiles(policy.RunningTampered, policy.StartupHooksTampered(CodeSigning.StartupHooksSwitch()), bad, unreadable);
    }

    /// <summary>
    /// Runs <paramref name="work"/> on a thread that sits below the interactive threads, so reopening
    /// a signature on disk can't stall the island or the rendering.
    /// </summary>
    static Task<T> Slowly<T>(Func<T> work)
    {
        // Continuations run asynchronously, so the awaiting code never runs on this
        // lowest-priority thread.
        TaskCompletionSource<T> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            // A throw reaches the awaiter as a faulted task instead of ending the thread unseen.
            try { done.SetResult(work()); }
            catch (Exception e) { done.SetException(e); }
        })
        { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "Needle: own files" }.Start();
        return done.Task;
    }

    /// <summary>A preview was asked for: answer it through the preview maker, or log a question that
    /// can't be answered.</summary>
    void AskedForPreview(Needle.Ipc.UiMessage m)
    {
        Needle.Ipc.PreviewMessage? ask = Needle.Ipc.Previews.Asked(m);
        if (ask == null) { Log.Info($"preview: a question that can't be answered ({m.Preview?.Kind}/{m.Preview?.Part})"); return; }
        // The preview maker is made on the first answerable ask and kept for later ones.
        previews ??= new Needle.App.Preview.PreviewMaker(graphics, fonts, PreviewWorldNow,
            a => ui?.Tell(a));
        previews.Ask(ask);
    }

    /// <summary>What the world looks like right now, for the previews to be drawn over.</summary>
    Needle.App.Preview.PreviewWorld PreviewWorldNow()
    {
        DateTimeOffset now = DateTimeOffset.Now;
        // The track's position is moved to now; with no music there is no track, and so no cover
        // either.
        Needle.Media.Track? track = state.HasMusic && model.Track is { } real ? real with { Position = model.PositionAt(now) } : null;
        return new Needle.App.Preview.PreviewWorld(settings, track, track == null ? null : previewCover,
            LicenceNow().Status, settings.Weather ? weather?.Forecast : null, desktop.LiveSupport.CanMake);
    }
}
