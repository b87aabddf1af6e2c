using System.Linq;

namespace Needle.Media;

/// <summary>
/// What the panel shows as "now": one chosen session at a time, with
/// the commands still expected to show in it.
/// </summary>
public sealed class NowPlayingModel
{
    public Track? Track { get; private set; }

    /// <summary>
    /// What the chosen session last reported, with our expectations
    /// applied - including changes of position alone, which
    /// <see cref="Track"/> does not take up.
    /// </summary>
    public Track? Latest { get; private set; }

    /// <summary>
    /// When the visible music stopped, or <see cref="DateTimeOffset.MinValue"/>
    /// for a pause that counts as long over.
    /// </summary>
    public DateTimeOffset? PausedSince { get; private set; }

    /// <summary>How long paused music still counts as music.</summary>
    public static readonly TimeSpan LongPause = TimeSpan.FromMinutes(10);

    /// <summary>How long our own command dominates what sessions report.</summary>
    public static readonly TimeSpan Expectation = TimeSpan.FromSeconds(1.5);

    /// <summary>How close a report has to come to our seek before we let go of it.</summary>
    public const double SeekAgreement = 2;

    /// <summary>How close a new song's position has to be to the old one's for it to count as carried over.</summary>
    public const double CarriedTolerance = 1.5;

    double anchorPosition;
    DateTimeOffset anchorDate;
    (bool Value, DateTimeOffset Until)? expectedPlaying, expectedShuffle;
    (DateTimeOffset Until, bool PastOwnUse)? expectedSeek;

    /// <summary>
    /// The length carried over from the song we just left, kept until
    /// the song or its length changes or the time runs out.
    /// </summary>
    (double Duration, DateTimeOffset Until)? carried;

    /// <summary>
    /// Whether <see cref="Track"/>'s length can be trusted, rather than
    /// being carried over from the previous song.
    /// </summary>
    public bool LengthKnown => carried is null;

    /// <summary>
    /// Takes what the picker chose, discounting an action that has not
    /// shown in it yet, then makes that the thing on screen.  Returns
    /// true when the track changed.
    /// </summary>
    public bool Apply(Track? chosen, DateTimeOffset now)
    {
        // An expectation lapses once the report agrees or its time is up; a null choice is left
        // null either way.
        if (expectedPlaying is ({ } expected) && now <= expected.Until &&
            chosen?.Playing != expected.Value)
        {
            // Until the player catches up, show what we asked for, at
            // the position we reckon.
            if (chosen is not null)
                chosen = chosen with { Playing = expected.Value, Position = PositionAt(now) };
        }
        else
        {
            expectedPlaying = null;
        }

        if (expectedShuffle is ({ } mode) && now <= mode.Until && chosen?.Shuffle != mode.Value)
        {
            // A session that does not report shuffle is never given one.
            if (chosen?.Shuffle is not null)
                chosen = chosen with { Shuffle = mode.Value };
        }
        else
        {
            expectedShuffle = null;
        }

        var old = Track;
        // Taken before Track changes, so it is where the shown song should be now.
        var was = PositionAt(now);

        // Our own seek dominates until a report agrees with it or it
        // expires.  Players may go on reporting where the song was
        // before the seek for a while; believing them would put the
        // position right back.
        if (expectedSeek is ({ } move))
        {
            // A report within two seconds of our reckoning counts as having caught up; seeking to
            // 90 and hearing 91.5 is agreement.
            bool moved = chosen is not null && Math.Abs(chosen.Position - was) <= SeekAgreement;
            // With a hold, an agreeing report does not end the seek early; only expiry, a new song
            // or no choice does.
            if (chosen is null || now > move.Until || !SameSong(chosen, old) ||
                moved && !move.PastOwnUse)
                expectedSeek = null;
            else if (!moved)
                chosen = chosen with { Position = was };
        }

        // A length carried over from the song that just ended stays
        // while the same song reports it, and only until it expires;
        // meanwhile the position is our own.
        if (carried is ({ } remembered))
        {
            // A carried length ends as soon as the song reports a different one, even before its
            // time runs out.
            if (chosen is null || now > remembered.Until ||
                !SameSong(chosen, old) || chosen.Duration != remembered.Duration)
                carried = null;
            else
                chosen = chosen with { Position = was };
        }
        else if (chosen is not null && old is not null && !SameSong(chosen, old) &&
                 chosen.Duration > 0 && chosen.Duration == old.Duration &&
                 Math.Abs(chosen.Position - was) < CarriedTolerance)
        {
            // A new song still reporting the old song's length and where
            // the old one had got to: start it at zero and treat the
            // length as carried over for a moment.
            carried = (chosen.Duration, now + Expectation);
            // Reckoned from zero, the new song's position then advances from its own start rather
            // than the old song's.
            chosen = chosen with { Position = 0 };
        }

        Latest = chosen;
        // Position alone never counts as a change, so Track is not replaced on every tick.
        bool changed = !Same(chosen, old);
        if (changed)
            Track = chosen;

        if (chosen is not null)
        {
            // Every report, even one that changed nothing on screen, becomes the new base for
            // PositionAt.
            anchorPosition = chosen.Position;
            anchorDate = now;
        }

        // A pause is dated from when it was first seen.  One that
        // follows a video, or music playing in another app, was not
        // the music stopping here and counts as long over.
        if (chosen?.Playing == false)
            PausedSince ??= old is { } o && (o.Video || o.Playing && o.App != chosen.App)
                ? DateTimeOffset.MinValue : now;
        else
            PausedSince = null;

        return changed;
    }

    /// <summary>
    /// Equal apart from position; two nulls are equal, a null and a track are not.
    /// </summary>
    static bool Same(Track? a, Track? b) =>
        a is not null && b is not null ? a with { Position = 0 } == b with { Position = 0 } : a == b;

    /// <summary>Same app and same song, whatever the position.</summary>
    static bool SameSong(Track? a, Track? b) => b is not null && a!.Title == b.Title && a.Artist == b.Artist
        && a.App == b.App && a.Video == b.Video;

    /// <summary>Where the music is at <paramref name="now"/>, by what was last reported.</summary>
    public double PositionAt(DateTimeOffset now) => Track switch
    {
        null => 0,
        { Playing: false } => anchorPosition,
        var t => Math.Min(t.Duration > 0 ? t.Duration : double.MaxValue,
                            anchorPosition + (now - anchorDate).TotalSeconds)
    };

    /// <summary>
    /// Whether there is music worth treating as current.  A video paused
    /// is over at once; music gets the benefit of the doubt for ten
    /// minutes.
    /// </summary>
    public bool HasMusic(DateTimeOffset now) => Track switch
    {
        null => false,
        { Playing: true } => true,
        { Video: true } => false,
        _ => now - (PausedSince ?? now) < LongPause
    };

    /// <summary>
    /// How long until paused music stops counting as music: ten minutes
    /// after the pause, and a second more so that the moment has surely
    /// passed.  Null when not this situation.
    /// </summary>
    public TimeSpan? LongPauseIn(DateTimeOffset now)
    {
        // MinValue marks a pause that is already long over, so no wait is reported for it.
        if (Track is { Playing: false } && PausedSince is { } since && since != DateTimeOffset.MinValue
            && since + LongPause - now is { } left && left > TimeSpan.Zero)
            return left + TimeSpan.FromSeconds(1);
        return null;
    }

    /// <summary>
    /// Play becomes pause before the round trip has ended; the expiry is
    /// what keeps a command that failed from showing as success forever.
    /// </summary>
    public void BeginPlayPause(DateTimeOffset now)
    {
        if (Track is null)
            return;
        // Freezes the reckoned position at the moment of the command so a pause shows where the
        // music stopped.
        anchorPosition = PositionAt(now);
        anchorDate = now;
        var playing = !Track.Playing;
        Track = Track with { Playing = playing, Position = anchorPosition };
        // A pause we asked for counts from now, never as long over.
        PausedSince = playing ? null : now;
        expectedPlaying = (playing, now + Expectation);
    }

    public void BeginShuffle(DateTimeOffset now)
    {
        // Only music that reports a shuffle mode can toggle it.
        if (Track is not { Shuffle: { } mode, Video: false })
            return;
        Track = Track with { Shuffle = !mode };
        expectedShuffle = (!mode, now + Expectation);
    }

    /// <summary>
    /// A seek we asked for.  With a <paramref name="hold"/>, it stands
    /// for that long even once a report agrees with it.
    /// </summary>
    public void BeginSeek(double seconds, DateTimeOffset now, TimeSpan? hold = null)
    {
        // Negative targets are clamped to the start.
        anchorPosition = Math.Max(0, seconds);
        anchorDate = now;
        // The flag records whether a hold was given, which keeps the seek standing past agreement.
        expectedSeek = (now + (hold ?? Expectation), hold is not null);
    }

    /// <summary>Seeks 15 seconds forward or back within the song and returns the new place.</summary>
    public double VideoJump(bool forward, DateTimeOffset now)
    {
        var at = PositionAt(now);
        // Within a known length the jump stops at the end; with no length only the start bounds
        // it.
        var to = Math.Max(0, Track?.Duration > 0 ? Math.Min(Track.Duration, at + (forward ? 15 : -15)) : at + (forward ? 15 : -15));
        BeginSeek(to, now);
        return to;
    }
}

/// <summary>
/// What the panel keeps of a session that just stopped reporting: which
/// one, where it had got to, and until when to go on showing it.
/// </summary>
public sealed class SessionHold
{
    /// <summary>How long a session that is gone may still hold the display up.</summary>
    public static readonly TimeSpan For = TimeSpan.FromSeconds(5);

    readonly Dictionary<string, (MediaSession Session, DateTimeOffset Shown, DateTimeOffset Until)> held = new();

    /// <summary>
    /// Worth holding once it stops showing: a browser's music track,
    /// since a browser drops its session for a moment between one song
    /// and the next.  Videos are not held.
    /// </summary>
    public static bool Worth(MediaSession last) =>
        last is { Kind: PlayerKind.Browser, Track: { Video: false, Title.Length: > 0 } };

    /// <summary>
    /// Holds a session that has just gone; false when there was nothing
    /// to hold or the track is not worth it.
    /// </summary>
    public bool Gone(MediaSession? last, DateTimeOffset shown, DateTimeOffset now)
    {
        if (last is null || !Worth(last))
            return false;
        // One hold per id; holding the same id again replaces its position, time and expiry.
        held[last.Aumid] = (last, shown, now + For);
        return true;
    }

    public void Back(string aumid) => held.Remove(aumid);

    public bool Holds(string aumid, DateTimeOffset now) =>
        held.TryGetValue(aumid, out var h) && now < h.Until;

    /// <summary>Expired holds removed, the rest moved on to now.</summary>
    public List<MediaSession> At(DateTimeOffset now)
    {
        // Ids are copied out before removing, since the dictionary cannot change while it is
        // enumerated.
        foreach (var aumid in held.Where(h => now >= h.Value.Until).Select(h => h.Key).ToList())
            held.Remove(aumid);
        return held.Values.Select(h => Moved(h.Session, h.Shown, now)).ToList();
    }

    /// <summary>When the next hold lapses, for the clock to look then.</summary>
    public DateTimeOffset? Next => held.Count > 0 ? held.Values.Min(h => h.Until) : null;

    /// <summary>
    /// A held session that was playing, moved on by the time since it
    /// was shown.  A paused player never advances: its position stands.
    /// </summary>
    static MediaSession Moved(MediaSession s, DateTimeOffset shown, DateTimeOffset now)
    {
        if (!s.Track.Playing)
            return s;
        var position = s.Track.Position + Math.Max(0, (now - shown).TotalSeconds);
        if (s.Track.Duration > 0)
            position = Math.Min(position, s.Track.Duration);
        // Dated now so the picker sees it as the music most recently played.
        return s with { Track = s.Track with { Position = position }, LastPlayed = now };
    }
}

/// <summary>
/// One reading of the sessions, by id: whether every session could be
/// read, and the first failure if not.  A failed read is kept apart from
/// a session being gone.
/// </summary>
public sealed record SessionListing<T>(
    IReadOnlyDictionary<string, T> Sessions, bool Complete, Exception? Failure) where T : class;

public static class SessionListing
{
    /// <summary>
    /// Reads the sessions and their ids; a missing list, a missing
    /// session or id, or anything that throws makes the reading
    /// incomplete.
    /// </summary>
    public static SessionListing<T> Read<T>(Func<IEnumerable<T>?> list, Func<T, string?> id) where T : class
    {
        var read = new Dictionary<string, T>();
        bool complete = true;
        Exception? failure = null;
        try
        {
            // No list at all is an incomplete reading, not an empty one.
            if (list() is not { } items)
                return new(read, false, null);
            foreach (var s in items)
            {
                if (s is null) { complete = false; continue; }
                string? aumid;
                // Only the first failure is kept; later ones still mark the reading incomplete.
                try { aumid = id(s); } catch (Exception e) { failure ??= e; complete = false; continue; }
                if (aumid is null) { complete = false; continue; }
                // A repeated id keeps the first session read under it.
                read.TryAdd(aumid, s);
            }
        }
        catch (Exception e)
        {
            failure ??= e;
            complete = false;
        }
        return new(read, complete, failure);
    }
}

/// <summary>
/// Decides when readings of the sessions are trusted enough to drop
/// what is shown.
/// </summary>
public sealed class SessionLooks
{
    /// <summary>Whether the last reading was incomplete.</summary>
    public bool LastIncomplete { get; private set; }

    /// <summary>
    /// Whether a reading may drop sessions: a complete one, or any
    /// reading after an incomplete one.
    /// </summary>
    public bool MayDrop(bool complete) => complete || LastIncomplete;

    /// <summary>Records a reading; true for an incomplete one that does not follow another incomplete one.</summary>
    public bool Done(bool complete)
    {
        // Only the first of a run of incomplete readings is reported, so a lasting failure is
        // signalled once.
        bool done = !complete && !LastIncomplete;
        LastIncomplete = !complete;
        return done;
    }
}
