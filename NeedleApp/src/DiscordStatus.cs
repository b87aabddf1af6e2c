using System.Threading.Tasks;
using Needle.Media;
using Windows.Foundation;
using Windows.System;

namespace Needle.App;

/// <summary>
/// Puts Needle's activity to the Discord client, and keeps whatever it shows true.
///
/// <para>
/// Discord shows only what the client on this desktop reports, so the report has to
/// come from the machine that plays. That also makes the feature free of logins and
/// of anyone else's rate limits: the client does the hosting.
/// </para>
///
/// <para>
/// Nothing here waits on the pipe on the window thread: one pump task on the thread
/// pool does the sending, and a report that meets a dead connection is kept and sent
/// again when the client comes back.
/// </para>
/// </summary>
internal sealed class DiscordStatus
{
    private readonly DispatcherQueue aei;
    private readonly Needle.Platform.DiscordIpc ipc = new();
    private readonly Needle.Media.CoverFinder finder = Needle.Platform.ArtworkLookup.Finder(null);
    private Track? track;
    private string coverFor = string.Empty;
    private string? coverUrl;
    private bool coverSought;

    #region mutable state

    /// <summary>
    /// Guards everything below, which the window thread, the pump and the retry all touch.
    ///
    /// <para>
    /// <see cref="want"/> is the last report that was asked for, <see cref="sent"/> is
    /// the last one the client confirmed, and <see cref="pump"/> is the task sending.
    /// </para>
    /// <para>
    /// Turning the feature off drops the connection and clears what the client shows.
    /// </para>
    /// </summary>
    private readonly object gate = new();
    private bool enabled;
    private bool dirty;
    private bool retrying;
    private Needle.Social.DiscordPresence.Status? want;
    private Needle.Social.DiscordPresence.Status? sent;
    private Task? pump;
    private DateTimeOffset lastSend = DateTimeOffset.MinValue;
    private DateTimeOffset nextTry = DateTimeOffset.MinValue;
    #endregion

    public DiscordStatus(DispatcherQueue queue)
    {
        aei = queue;
    }

    /// <summary>
    /// Switches the presence on and off. Stored first and the sending second, so
    /// nothing here depends on who reads the setting.
    /// </summary>
    public void Enable(bool on)
    {
        // A feature the platform cannot offer is treated as off, whatever was asked.
        on &= Needle.Social.DiscordPresence.Available;
        lock (gate)
        {
            if (on == enabled)
                return;

            enabled = on;
            // Switching clears the retry wait, so turning it on tries the client at once.
            nextTry = DateTimeOffset.MinValue;
        }
        Needle.Diagnostics.Log.Info("discord: " + (on ? "on" : "off"));

        // Sent at once, so the listener need not play a second track for the status
        // the first one should show.
        Follow(track);
    }

    /// <summary>
    /// Reports what is playing. Called on every player change.
    /// </summary>
    public void Follow(Track? t)
    {
        track = t;
        bool on;
        lock (gate)
            on = enabled;
        if (on)
        {
            // The cover is looked up once per track, and only for music that plays.
            var key = t is null ? "" : $"{t.Artist}\n{t.Title}\n{t.Album}";
            if (key != coverFor)
            {
                coverFor = key;
                coverUrl = null;
                // A new track clears the retry wait, so its report is not held back by a miss for
                // the last one.
                lock (gate)
                    nextTry = DateTimeOffset.MinValue;
                coverSought = false;
            }

            if (!coverSought && t is { Playing: true, Video: false, NotMusic: false })
            {
                coverSought = true;
                _ = LookUpCover(t.Artist, t.Title, t.Album, key);
            }
        }

        Want(on ? Needle.Social.DiscordPresence.For(t, DateTimeOffset.Now, coverUrl) : null);
    }

    /// <summary>
    /// Asks the cover sources for an address, taking the first candidate found.
    /// A failed lookup only means the status shows no image.
    /// </summary>
    private async Task LookUpCover(string artist, string title, string album, string key)
    {
        string? url = null;
        try
        {
            foreach (var source in new[] { CoverSource.Deezer, CoverSource.Apple })
            {
                var candidate = (await finder.NominateAsync(source, artist, title, album,
                        CancellationToken.None)
                    .ConfigureAwait(false)).Found.FirstOrDefault();
                if (candidate is null)
                    continue;

                url = candidate.BigUrl ?? candidate.ArtworkUrl;
                break;
            }
        }
        catch (Exception e)
        {
            // The status stays with no image: nothing about it turns on a lookup failing.
            Needle.Diagnostics.Log.Info("discord: no cover address (" + e.Message + ")");
        }

        if (url is null)
            return;
        // The result goes back through the window thread, where coverFor and track are written.
        aei.TryEnqueue(() =>
        {
            // A track that moved on while the lookup was out: its address is stale.
            if (key != coverFor)
                return;

            coverUrl = url;
            // The same track will not come around again to carry it.
            Follow(track);
        });
    }

    // ===== the wire =====

    /// <summary>
    /// Asks for the pipe's contents to become <paramref name="status"/> (or nothing).
    /// Cheap enough to ask often: the pump owns the connection, and a report that
    /// hits a dead one is kept rather than lost.
    /// </summary>
    private void Want(Needle.Social.DiscordPresence.Status? status)
    {
        lock (gate)
        {
            want = status;
            var connected = ipc.Connected;
            // Off: only a live connection needs the pump, to close it. On with nothing to show:
            // only a report the client holds needs clearing. On and disconnected: only once the
            // retry time has come. Otherwise only a report that differs from the confirmed one.
            var needed = enabled
                ? status is null ? connected && sent is not null
                    : !connected ? DateTimeOffset.Now >= nextTry
                    : Needle.Social.DiscordPresence.Differs(status, sent)
                : connected;
            if (!needed)
                return;

            // A running pump rereads want before it stops, so marking it dirty is enough.
            if (pump is { IsCompleted: false })
            {
                dirty = true;
                return;
            }
            dirty = false;
            pump = Task.Run(Pump);
        }
    }

    /// <summary>
    /// The one task that writes to the pipe. Reports are compared against what was
    /// last confirmed, so the steady stream of "still playing" calls costs nothing;
    /// the settle lets a skip land as one report rather than three.
    /// </summary>
    private async Task Pump()
    {
        try
        {
            // Asks during the settle only change want; the pump reads the last of them.
            await Task.Delay(Settle).ConfigureAwait(false);
            while (true)
            {
                Needle.Social.DiscordPresence.Status? target;
                Needle.Social.DiscordPresence.Status? beforeWait;
                bool on, dueToRetry;
                TimeSpan paceWait;
                lock (gate)
                {
                    // Cleared under the same lock as the read of want, so a later ask is seen by
                    // the loop's last check.
                    dirty = false;
                    target = want;
                    beforeWait = sent;
                    on = enabled;
                    dueToRetry = DateTimeOffset.Now >= nextTry;
                    paceWait = lastSend + RateGap - DateTimeOffset.Now;
                }
                if (!on)
                {
                    // Closing the connection takes down what Discord shows.
                    ipc.Close();
                    lock (gate)
                        sent = null;
                    break;
                }
                if (ipc.Connected ? Needle.Social.DiscordPresence.Differs(target, beforeWait)
                    : target is not null && dueToRetry)
                {
                    // Sends are kept at least RateGap apart: a send 1 second after the last waits
                    // 3 more.
                    if (paceWait > TimeSpan.Zero)
                        await Task.Delay(paceWait).ConfigureAwait(false);

                    // Reread after the pace wait, so the report sent is the newest one.
                    lock (gate)
                        target = want;
                    var connected = ipc.Connected;
                    if (!connected)
                        connected = await ipc.ConnectAsync().ConfigureAwait(false);
                    if (!connected)
                    {
                        lock (gate)
                        {
                            // The report missed the socket, so whatever it left
                            // behind is not there either: forget it, and try again
                            // after the retry gap.
                            sent = null;
                            nextTry = DateTimeOffset.Now + RetryGap;
                            // Only one retry is pending at a time, however many sends miss.
                            if (!retrying)
                            {
                                retrying = true;
                                _ = Task.Delay(RetryGap)
                                    .ContinueWith(_ => Retry(), TaskScheduler.Default);
                            }
                        }
                        break;
                    }
                    var confirmed = await ipc.SetAsync(target).ConfigureAwait(false);
                    lock (gate)
                    {
                        lastSend = DateTimeOffset.Now;
                        // Null on failure so the whole report is re-sent next time.
                        sent = confirmed ? target : null;
                    }
                }

                lock (gate)
                {
                    // The loop only ends once no ask has come in since want was last read.
                    if (!dirty)
                        break;
                }
            }
        }
        catch (Exception e)
        {
            Needle.Diagnostics.Log.Warn("discord: " + e.Message);
        }
    }

    /// <summary>
    /// Once the retry gap has passed, asks again for the last wanted report, if the
    /// feature is still on and the client is still not connected.
    /// </summary>
    private void Retry()
    {
        Needle.Social.DiscordPresence.Status? target;
        lock (gate)
        {
            retrying = false;
            // A connection or nothing wanted makes the retry pointless; a later ask starts its own
            // pump.
            if (!enabled || want is null || ipc.Connected)
                return;
            target = want;
        }
        Want(target);
    }

    /// <summary>The least time between two sends.</summary>
    private static readonly TimeSpan RateGap = TimeSpan.FromSeconds(4);

    /// <summary>A skip's three ticks arrive inside this, so only the last one counts.</summary>
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(0.8);
    private static readonly TimeSpan RetryGap = TimeSpan.FromSeconds(60);
}
