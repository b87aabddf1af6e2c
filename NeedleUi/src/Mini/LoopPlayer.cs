using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Needle.Diagnostics;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace Needle.Ui.Mini;

// One mini-app loop on its own media player.
//
// The player is stopped and taken off its panel first. Its source is freed a
// little later, and the player itself is disposed on a later turn, so it is
// never disposed under a running callback.
sealed class LoopPlayer
{
    /// <summary>
    /// Settle waits the caller can pass to Show; Settle may stretch any of them so a new element
    /// stays AfterRemoval past the last removal.
    /// </summary>
    public static readonly TimeSpan PickSettle = TimeSpan.FromSeconds(0.3);
    public static readonly TimeSpan HoverSettle = TimeSpan.FromSeconds(0.15);
    // Soon, for the caller that means no settle at all. A close holds a small
    // positive wait.
    public static readonly TimeSpan Soon = TimeSpan.FromSeconds(0.02);
    // How long a new element waits after the last one was taken off.
    static readonly TimeSpan AfterRemoval = TimeSpan.FromSeconds(0.15);
    // How long after a removal the source is freed.
    static readonly TimeSpan ClearAfter = TimeSpan.FromSeconds(0.5);
    // How long a player that was let go lives on before it is disposed.
    static readonly TimeSpan DisposeAfter = TimeSpan.FromSeconds(0.5);
    readonly DispatcherQueue uw;
    readonly string ux;
    MediaPlayer? player;
    MediaSource? source;
    MediaPlayerElement? element;
    Panel? holder;
    string? path;
    Action? opened;
    // Whether the loop has actually begun.
    bool open;
    // When this one last had its element taken off a panel.
    long removedAt;
    // Set by Hold: a settle still running has no business building a player.
    bool held;
    // Restarted for every Show.
    DispatcherQueueTimer? settle;
    // Frees the source a while after a removal.
    DispatcherQueueTimer? clear;
    public bool Attached => element is not null;
    // Whether a player has been made at all.
    public bool Made => player is not null;
    // The files whose failure already went to the log, so each is logged once.
    readonly System.Collections.Generic.HashSet<string> failedLogged = new();
    // What this one is waiting on while out of its panel: the panel's Loaded,
    // for a panel not yet in the tree; null while there is nothing to wait.
    Panel? waiting;
    RoutedEventHandler? waitingLoaded;

    // The timers carrying players that were let go and are not yet disposed.
    static readonly System.Collections.Generic.HashSet<DispatcherQueueTimer> disposing = new();

    public LoopPlayer(DispatcherQueue ui, string who)
    {
        uw = ui;
        ux = who;
    }

    // Puts the loop for `file` into `holder` after `wait`, and calls `opened`
    // once it has begun. Showing the same file at the same panel again keeps
    // the loop, and a settle still running stays too.
    public void Show(Panel holder, string file, TimeSpan wait, Action opened)
    {
        if (held)
        {
            return;
        }
        // Same panel by reference and same file by value: the running loop or pending settle is
        // kept and only the callback is swapped, so a repeated Show never restarts playback.
        if (ReferenceEquals(holder, this.holder) && file == path)
        {
            this.opened = opened;
            if (open)
            {
                // Already open, so SourceOpened will not fire again for this source; the new
                // callback is run here instead.
                opened();
            }
            return;
        }
        // Any other panel or file drops the current element first, which also stops a pending
        // settle and a pending Loaded wait.
        Detach();
        this.holder = holder;
        path = file;
        this.opened = opened;
        Settle(wait);
    }

    // Stops the loop, runs nothing.
    public void Stop() => Detach();

    // Lets the player go, if one was made so far: it is put away and disposed a turn later.
    public void LetGo()
    {
        // Detach runs first so the element is off its panel before the player is taken away;
        // stopping clear keeps a later tick from reaching a player that is gone.
        Detach();
        clear?.Stop();
        source = null;
        if (player is not { } gone)
        {
            return;
        }
        player = null;
        DisposeLater(gone);
    }

    // No Show goes any further from here on, and a settle still running stops.
    public void Hold()
    {
        held = true;
        settle?.Stop();
        Unwait();
    }

    void Settle(TimeSpan wait)
    {
        // Only a player that has already had an element removed is held back; removedAt is zero
        // until the first removal.
        if (player is not null && removedAt != 0)
        {
            // A new element waits out AfterRemoval past the last removal.
            TimeSpan since = TimeSpan.FromMilliseconds(Environment.TickCount64 - removedAt);
            // Example: removed 50 ms ago with a 20 ms wait gives since 50 ms, so the wait becomes
            // 150 - 50 = 100 ms; a 300 ms wait is left as it is.
            if (since < AfterRemoval && wait < AfterRemoval - since)
            {
                wait = AfterRemoval - since;
            }
        }
        if (settle is null)
        {
            settle = uw.CreateTimer();
            settle.IsRepeating = false;
            // The tick stops the one-shot timer before attaching, so an Attach that settles again
            // can restart it cleanly.
            settle.Tick += (_, _) => { settle?.Stop(); Attach(); };
        }
        settle.Stop();
        settle.Interval = wait;
        settle.Start();
    }

    void Attach()
    {
        // Everything is checked afresh at the tick, since Hold, Detach or a second Show may have
        // run during the settle.
        if (held || holder is not { } into || path is not { } source || element is not null)
        {
            return;
        }
        if (!into.IsLoaded)
        {
            // A panel not yet in the tree: set the element in once it is there.
            WaitFor(into);
            return;
        }
        // A player is made lazily on the first real attach and then reused for every later
        // element.
        MediaPlayer player = this.player ?? (this.player = Make());
        if (this.source is not null)
        {
            // The player still has a source: it is cleared first, and the
            // attach settles again a turn further on.
            clear?.Stop();
            Clear();
            // The attach is retried through a fresh settle rather than at once, so the new source
            // is set on a later turn after the old one was cleared.
            Settle(Soon);
            return;
        }
        clear?.Stop();
        open = false;
        MediaSource media = MediaSource.CreateFromUri(new Uri(source));
        this.source = media;
        // The handlers run off the UI thread, so what is decided is handed back.
        media.OpenOperationCompleted += (_, e) =>
        {
            // ExtendedError may be null; then 0 is written as the code.
            string? why = e.Error is { } bad ? $"open, 0x{bad.ExtendedError?.HResult ?? 0:X8}" : null;
            // The handler's thread is not the UI thread, so state is only touched in SourceOpened
            // on the dispatcher.
            uw.TryEnqueue(() => SourceOpened(media, why));
        };
        MediaPlayerElement cartouche = new() { Stretch = Stretch.UniformToFill, AreTransportControlsEnabled = false, IsHitTestVisible = false };
        // The element is recorded before the try, so Detach in the catch can take it off again
        // whichever step threw.
        element = cartouche;
        try
        {
            player.Source = media;
            cartouche.SetMediaPlayer(player);
            into.Children.Add(cartouche);
            player.Play();
        }
        catch (Exception e)
        {
            Log.Warn($"{ux}: the loop didn't start", e);
            Detach();
        }
    }

    // Takes the element off its panel and pauses the player, keeping the player.
    void Detach()
    {
        settle?.Stop();
        Unwait();
        MediaPlayerElement? gone = element;
        Panel? from = holder;
        element = null;
        holder = null;
        path = null;
        opened = null;
        // Clearing path and opened makes any late SourceOpened or Failed for the old source do
        // nothing.
        open = false;
        if (gone is null)
        {
            return;
        }
        try
        {
            player?.Pause();
        }
        catch (Exception e)
        {
            Log.Warn($"{ux}: the loop didn't stop", e);
        }
        gone.SetMediaPlayer(null);
        from?.Children.Remove(gone);
        // Stamped only when an element really came off; Settle measures AfterRemoval from here.
        removedAt = Environment.TickCount64;
        // The source is freed a while later if a Show hasn't come since.
        ClearLater();
    }

    void ClearLater()
    {
        // Nothing to free without both a player and a source still set on it.
        if (player is null || source is null)
        {
            return;
        }
        if (clear is null)
        {
            try
            { clear = uw.CreateTimer(); }
            catch (Exception)
            { return; }
            clear.IsRepeating = false;
            clear.Interval = ClearAfter;
            clear.Tick += (_, _) => { clear?.Stop(); Clear(); };
        }
        clear.Stop();
        clear.Start();
    }

    // Points the player at nothing while no element shows it.
    void Clear()
    {
        // A Show that attached again before the tick makes element non-null, so the source in use
        // is kept.
        if (element is not null || player is not { } freed || source is null)
        {
            return;
        }
        // Nulled before the call, so a throwing Source setter still leaves the player counted as
        // cleared.
        source = null;
        try
        {
            freed.Source = null;
        }
        catch (Exception e)
        {
            Log.Warn($"{ux}: the loop's source didn't close", e);
        }
    }

    // Waits on a panel's Loaded before settling again.
    void WaitFor(Panel into)
    {
        // Waiting on the same panel again keeps the existing handler, so Loaded is never
        // subscribed twice.
        if (ReferenceEquals(waiting, into))
        {
            return;
        }
        Unwait();
        waiting = into;
        waitingLoaded = (_, _) =>
        {
            Unwait();
            // By the time Loaded fires the panel may have been swapped or the element already set;
            // only a still-wanted attach settles again.
            if (!held && ReferenceEquals(holder, into) && element is null)
            {
                Settle(Soon);
            }
        };
        into.Loaded += waitingLoaded;
    }

    void Unwait()
    {
        if (waiting is { } from && waitingLoaded is { } loaded)
        {
            from.Loaded -= loaded;
        }
        waiting = null;
        waitingLoaded = null;
    }

    // The one player: looping, muted, autoplaying, and with no media commands.
    MediaPlayer Make()
    {
        MediaPlayer made = new() { IsLoopingEnabled = true, IsMuted = true, AutoPlay = true, CommandManager = { IsEnabled = false } };
        made.MediaFailed += (m, e) =>
        {
            string why = $"{e.Error}, 0x{e.ExtendedErrorCode?.HResult ?? 0:X8}";
            // The player's current source is captured so Failed can ignore errors from a source
            // already replaced.
            MediaSource? media = m.Source as MediaSource;
            uw.TryEnqueue(() => Failed(media, why));
        };
        Log.Info($"{ux}: loop player made");
        return made;
    }

    // A loop is reported to have opened only while it still stands for the
    // same source and is still shown.
    void SourceOpened(MediaSource opened, string? why)
    {
        if (why is not null)
        {
            Failed(opened, why);
            return;
        }
        if (!ReferenceEquals(opened, source) || element is null)
        {
            return;
        }
        open = true;
        this.opened?.Invoke();
    }

    // Logged once per file, and only for the source still in use.
    void Failed(MediaSource? from, string why)
    {
        if (from is null || !ReferenceEquals(from, source) || path is not { } fell)
        {
            return;
        }
        // HashSet.Add returns false for a file already logged, so a looping failure does not flood
        // the log.
        if (!failedLogged.Add(fell))
        {
            return;
        }
        Log.Info($"{ux}: the loop {System.IO.Path.GetFileName(fell)} failed ({why})");
    }

    // Disposes the player a while later; where no timer can be made, at once.
    void DisposeLater(MediaPlayer gone)
    {
        DispatcherQueueTimer timer;
        try
        { timer = uw.CreateTimer(); }
        catch (Exception)
        {
            Dispose(gone);
            return;
        }
        // The set is static and shared by every LoopPlayer, so changes go under its lock.
        lock (disposing)
        {
            // The pending timer is kept in the set until its tick, which holds both the timer and
            // the player it will dispose.
            disposing.Add(timer);
        }
        timer.IsRepeating = false;
        timer.Interval = DisposeAfter;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            lock (disposing)
            {
                disposing.Remove(timer);
            }
            Dispose(gone);
        };
        timer.Start();
    }

    void Dispose(MediaPlayer gone)
    {
        Log.Info($"{ux}: loop player let go");
        try
        {
            gone.Dispose();
        }
        catch (Exception e)
        {
            Log.Warn($"{ux}: loop player not disposed", e);
        }
    }
}
