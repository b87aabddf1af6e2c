/*
 * Picks the session to show: playing music first, by rank then recency; then a video that is
 * playing or was paused under twenty seconds ago; otherwise the most recent paused music.
 */
using System.Linq;

namespace Needle.Media;

public static class SessionPicker
{
    public static readonly TimeSpan PausedVideoMemory = TimeSpan.FromSeconds(20);

    public static MediaSession? Pick(IEnumerable<MediaSession> sessions, DateTimeOffset now)
    {
        // An untitled session stays only while playing at a priority below 5, so an untitled one
        // playing at priority 3 is kept and one at priority 5 is dropped.
        var list = sessions.Where(s => s.Track.Title.Length > 0 || s.Track.Playing && s.Priority < 5).ToList();

        // Playing music wins over video.
        var music = list.Where(s => !IsVideo(s));
        var playing = music.Where(s => s.Track.Playing).OrderBy(Rank).ThenByDescending(s => s.LastPlayed).FirstOrDefault();
        if (playing is not null)
            return playing;

        // A paused video keeps its place for a while, after which
        // paused music is better than nothing.
        var video = list.Where(IsVideo)
            .OrderByDescending(s => s.Track.Playing)
            .ThenByDescending(s => s.LastPlayed).FirstOrDefault();
        if (video is not null && (video.Track.Playing || now - video.LastPlayed < PausedVideoMemory))
            return video;

        return music.OrderByDescending(s => s.LastPlayed).ThenBy(Rank).FirstOrDefault();
    }

    static bool IsVideo(MediaSession s) => s.Kind == PlayerKind.Browser && s.Track.Video;

    /// <summary>
    /// Lower ranks win. Browsers count as 5, so any other player with priority below 5 beats a
    /// browser that is playing.
    /// </summary>
    static int Rank(MediaSession s) => s.Kind == PlayerKind.Browser ? 5 : s.Priority;
}
