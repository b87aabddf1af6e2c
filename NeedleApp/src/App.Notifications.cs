using Needle.Diagnostics;
using Needle.Island;
using Needle.Platform;

namespace Needle.App;

// M9.6: Windows notifications in the island: spring in from the corner, leave quietly.
partial class App
{
    // The one switch behind all of this: on and allowed, and the locks decide.
    void ApplyNotifications()
    {
        // Access is probed once per run. A lost access sets it to None later, and that stays.
        if (!notificationProbed)
        {
            notificationProbed = true;
            notificationAccess = NotificationListener.Probe(ref notificationBannersOnly);
            Log.Info($"notifications: {notificationAccess} on this PC" + (notificationBannersOnly ? " (banners only)" : ""));
        }
        var want = !demo && settings.Island && settings.IslandNotifications
                   && EffectiveAllowed && notificationAccess != NotificationListener.Access.Unavailable;
        if (want && notifications == null)
        {
            notifications = new NotificationListener();
            notifications.Arrived += w => queue.TryEnqueue(() =>
                Guard.Run("notifications: arrived", () => NotificationArrived(w)));
            var listener = notifications;
            // The listener is captured, so a late signal from a listener that was replaced can be
            // recognized.
            listener.BellBlown += () => NotificationBellBlown(listener);
            _ = Guard.RunAsync("notifications: listening", () => listener.StartAsync());
        }
        else if (!want && notifications != null)
        {
            // Turning off also drops queued notifications and hides the one showing.
            notifications.Stop();
            notifications = null;
            notificationQueue.Clear();
            HideNotification();
        }
    }

    // The current listener lost its access: the feature switches itself off and the
    // settings page hears of it. A listener already replaced is ignored.
    void NotificationBellBlown(NotificationListener listener)
    {
        if (!ReferenceEquals(listener, notifications)) return;
        notificationAccess = NotificationListener.Access.Unavailable;
        ApplyNotifications();
        ui?.Publish();
    }

    // When Explorer restarts, the listener is told to set itself up again; whatever
    // handled the restart before still runs first. Marshalled like every UI reaction.
    void WatchNotificationsExplorer()
    {
        if (tray is not { } t) return;
        // The handler is chained rather than replaced. Calling this twice would run the listener's
        // restart twice.
        var before = t.ExplorerRestarted;
        t.ExplorerRestarted = () =>
        {
            before?.Invoke();
            queue.TryEnqueue(() => Guard.Run("notifications: explorer back", () => notifications?.ExplorerRestarted()));
        };
    }

    // A Windows notification arrived: its lines, as the settings want them, are offered to the island.
    void NotificationArrived(WindowsNotification w)
    {
        if (notifications is null) return;
        var shown = NotificationRules.Lines(w.Lines, settings.IslandNotificationText);
        // Rules may leave nothing to show, and then nothing is offered.
        if (shown is not (var title, var second)) return;
        // An empty app name falls back to the app id.
        var app = w.AppName.Length > 0 ? w.AppName : w.AppId;
        Offer(new(w.AppId, app, title, second, w.Id));
    }

    // What the OS silences gets nothing from us either (Focus Assist and the like), and
    // nothing shows while locked or over a full-screen app (f-041).
    void Offer(IslandNotification n, bool demoToo = false)
    {
        var hereLocked = needleLock.Up || state.Lock != LockIndicator.None || state.ScreenLocked || !desktop.ScreenSeen;
        var quiet = NotificationListener.Quiet() || island.HiddenByFullScreen;
        if (!NotificationRules.Shows(settings, n, hereLocked, quiet, demoToo) || !EffectiveAllowed) return;
        Log.Info("notification: from " + n.AppName);
        LoadNotificationIcon(n.AppId, n.AppName);
        // The queue decides: it shows at once only when Add returns true.
        if (notificationQueue.Add(n)) ShowNotification(n);
    }
}
