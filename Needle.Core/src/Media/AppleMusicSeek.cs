using System;

namespace Needle.Media;

// After the slider is dragged, Apple Music can write back a moment other than the one asked.
public static class AppleMusicSeek
{
  /// <summary>
  /// The automation id of the slider that gets moved when the player's own position setting is off.
  /// </summary>
  public const string ScrubberId = "LCDScrubber";

  /// <summary>
  /// Seconds the scrubber's maximum may differ from the song length and still count as this song.
  /// </summary>
  public const double LengthTolerance = 3;
  /// <summary>
  /// Seconds a written-back position may be off from the expected spot and still count as arrived.
  /// </summary>
  public const double ArrivedTolerance = 2;
  public const int MaxMoves = 3;

  // Length differing by at most this means the same song, wherever the slider left it.
  public const double SameSongLength = 0.5;

  public static readonly TimeSpan ArrivalWait = TimeSpan.FromSeconds(2);
  public static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(400);
  public static readonly TimeSpan Hold = TimeSpan.FromSeconds(3);

  public static bool IsAppleMusic(string aumid) => aumid.Contains("AppleInc.AppleMusicWin", StringComparison.OrdinalIgnoreCase) || aumid.Equals("AppleMusic.exe", StringComparison.OrdinalIgnoreCase) || aumid.EndsWith("\\AppleMusic.exe", StringComparison.OrdinalIgnoreCase);

  public static bool ThroughScrubber(string aumid, bool positionEnabled) => !positionEnabled && IsAppleMusic(aumid);

  // The writable end of the scrubber, null when the length does not belong to this song.
  public static double? Target(double seconds, double minimum, double maximum, bool readOnly, double length)
  {
    if (readOnly || !double.IsFinite(seconds) || !double.IsFinite(minimum) || !double.IsFinite(maximum) || maximum <= minimum)
    {
      return null;
    }

    // A non-positive or NaN length fails the first test, so an unknown length never yields a
    // target.
    if (!(length > 0) || Math.Abs(maximum - (length)) > LengthTolerance)
    {
      return null;
    }

    // A target outside the slider's range is pulled to its nearest end, for example 250 on a
    // 0..240 slider gives 240.
    return Math.Clamp(seconds, minimum, maximum);
  }

  // The track is the one at target once the client passes the new position or places it where the song should be.
  public static SeekCheck Check(double target, DateTimeOffset movedAt, double position, DateTimeOffset updated, bool playing, DateTimeOffset now)
  {
    if (now - movedAt < Settle)
    {
      return SeekCheck.Wait;
    }

    var fresh = updated > movedAt;

    // A paused track with no newer reading counts as arrived when it already reports the second
    // holding the target, for example position 60 with target 60.7.
    if (!fresh && !playing && position <= target && target < position + 1)
    {
      return SeekCheck.Arrived;
    }

    // While playing, the expected spot moves on with the time since the move, so target 60 read
    // 1.5 s later expects 61.5, give or take two seconds.
    var placed = fresh && Math.Abs(position - (target + (playing ? (updated - movedAt).TotalSeconds : 0))) <= ArrivedTolerance;

    // A paused reading decides at once, a playing one only once it is at least Settle after the
    // move, and after ArrivalWait any reading decides.
    if (fresh && (!playing || updated - movedAt >= Settle) || now - movedAt >= ArrivalWait)
    {
      return placed ? SeekCheck.Arrived : SeekCheck.Missed;
    }

    return SeekCheck.Wait;
  }

  // Where the song is by now, for judging whether a miss came more than a second short.
  public static double Again(double target, bool playing, TimeSpan since) => target + (playing ? Math.Max(0, since.TotalSeconds) : 0);

  // Sending the position again is safe only while it still asks the song at hand.
  // If the song changed, position would start that song at the old spot.
  public static bool MayResend(double target, double length, double readingLength, bool playing, TimeSpan since) => Math.Abs(readingLength - length) <= SameSongLength && (!playing || Again(target, true, since) < length - ArrivedTolerance);
}
