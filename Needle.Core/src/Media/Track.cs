using System;
using System.Collections.Generic;

namespace Needle.Media;

/// <summary>
/// Playback state for one source. App names the player. Title and Artist describe the track, and Playing is the play state.
/// Position and Duration are in seconds. ArtworkKey is a cache key for the artwork.
/// Album, AlbumArtist, Video, Site, Controls, Shuffle and NotMusic are filled in when the backend knows them.
/// </summary>
public sealed record Track(string App, string Title, string Artist, bool Playing, double Position, double Duration,
    string ArtworkKey, string Album = "", string AlbumArtist = "", bool Video = false, string Site = "",
    bool Controls = true, bool? Shuffle = null, bool NotMusic = false)
{
    public static Track Demo => new( "Spotify", "Golden Hour", "Nova Lane", true, 74, 214, "demo:golden-hour", "Night Signals", "Nova Lane", Shuffle: false );
}

/// <summary>
/// Turns occasional whole-second position samples into a live position between updates.
/// A run of samples counts as learned once at least Learn consistent samples span LearnSpan. After that, the estimate
/// is taken from the window the run allows and clamped to the current whole second. The profile decides two things:
/// whether the lower edge or the middle of that window is used, and how much lag is added.
/// A whole-second paused sample followed by a playing sample one second later is treated as a resume. That resume keeps
/// the paused phase. A fractional sample, a gap longer than Stale, or a change of track or rate resets the run.
/// </summary>
public sealed class WholeSecondClock
{
    private readonly Profile profile;

    public WholeSecondClock( Profile? profile = null ) => this.profile = profile ?? WholeSecondClock.Plain;

    public static WholeSecondClock For( string aumid ) => new( AppleMusicSeek.IsAppleMusic( aumid ) ? WholeSecondClock.AppleMusic : WholeSecondClock.Plain );

    public static readonly Profile Plain = new( false, 0 );
    public static readonly Profile AppleMusic = new( true, 0.95 );
    public readonly record struct Profile( bool LowerEdge, double Behind );

    public const int Learn = 3;
    public static readonly TimeSpan LearnSpan = TimeSpan.FromSeconds( 1.5 );
    public static readonly TimeSpan Stale = TimeSpan.FromSeconds( 10 );
    public const double Slack = 0.001;
    public const int Kept = 64;

    private (string track, double position, DateTimeOffset updated, bool playing, double rate)? last;
    private bool learned;
    private (string track, double position)? paused;
    private (DateTimeOffset updated, double position)? resumed;
    private readonly List<(DateTimeOffset updated, double position)> run = new();
    private string runTrack = "";
    private double runRate = 1.0;

    public bool Learned => learned;

    public double Position( string track, double position, DateTimeOffset updated, bool playing, double rate, DateTimeOffset now )
    {
        // A timestamp at or before year 2000 (including default) counts as no timestamp, so the
        // sample is not extrapolated or learned from.
        bool valid = updated.Year > 2000;
        var key = (track, position, updated, playing, rate);
        // Only a changed sample is fed to the run; repeated polls with the same report must not
        // add duplicate points.
        if( last == null || last.Value != key )
        {
            last = key;
            Take( track, position, updated, playing, rate, valid );
        }

        double elapsed = playing && valid ? Math.Max( 0, (now - updated).TotalSeconds ) * rate : 0;
        if( !playing || !valid || !learned )
            return position + elapsed;

        // After a resume the paused whole second is reused, so the phase learned before the pause
        // carries over instead of restarting at the new report.
        if( resumed is (var at, var value) && at == updated )
            return value + (profile.LowerEdge ? 0 : 0.5) + profile.Behind + elapsed;

        // The window only describes the newest sample in the run; any other report falls back to
        // its own value plus lag.
        if( run.Count == 0 || run[run.Count - 1] != (updated, position) )
            return position + profile.Behind + elapsed;

        var (lower, upper) = Window();
        // Clamping keeps the estimate inside the reported whole second, e.g. position 74 gives a
        // result between 74 and 75 before lag and elapsed time.
        return Math.Clamp( profile.LowerEdge ? lower : (lower + upper) / 2, position, position + 1 ) + profile.Behind + elapsed;
    }

    private void Take( string track, double position, DateTimeOffset updated, bool playing, double rate, bool valid )
    {
        resumed = null;

        if( !playing || !valid || rate <= 0 )
        {
            run.Clear();
            // Only a whole-second paused position can later be recognised as a resume.
            paused = !playing && valid && IsWhole( position ) ? (track, position) : null;
            return;
        }

        var wasPaused = paused;
        paused = null;
        if( !IsWhole( position ) )
        {
            learned = false;
            run.Clear();
            return;
        }

        // A playing sample exactly one second after the paused one is read as the player ticking
        // on resume, not as a new measurement.
        if( learned && wasPaused is (var pausedTrack, var pausedPosition) && pausedTrack == track && Math.Abs( position - (pausedPosition + 1) ) < 1e-6 )
        {
            run.Clear();
            resumed = (updated, pausedPosition);
            return;
        }

        // Samples out of order or older than Stale cannot share a phase with the run, so it starts
        // over.
        if( track != runTrack || rate != runRate || run.Count > 0 && (updated <= run[run.Count - 1].updated || updated - run[run.Count - 1].updated > Stale) )
            run.Clear();

        runTrack = track;
        runRate = rate;
        run.Add( (updated, position) );
        if( run.Count > Kept )
            run.RemoveAt( 0 );

        // Oldest samples are dropped until the windows of all kept samples overlap again.
        while( run.Count > 1 && !Steady() )
            run.RemoveAt( 0 );

        if( run.Count >= Learn && run[run.Count - 1].updated - run[0].updated >= LearnSpan )
            learned = true;
    }

    private (double lower, double upper) Window()
    {
        var now = run[run.Count - 1].updated;
        double lower = double.MinValue, upper = double.MaxValue;
        foreach( (var updated, var position) in run )
        {
            // Each sample claims the true position was in [position, position + 1) at its time;
            // moving that forward by elapsed time and intersecting gives the window at the newest
            // sample.
            double elapsed = (now - updated).TotalSeconds * runRate;
            lower = Math.Max( lower, position + elapsed );
            upper = Math.Min( upper, position + 1 + elapsed );
        }

        return (lower, upper);
    }

    private bool Steady()
    {
        var (lower, upper) = Window();
        // Slack tolerates rounding so samples on the exact boundary still count as consistent.
        return lower < upper + Slack;
    }

    public static bool IsWhole( double seconds ) => Math.Abs( seconds - Math.Round( seconds ) ) < 1e-6;
}
