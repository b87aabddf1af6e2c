using Needle.Media;

namespace Needle.Live;

// Each platform reports a picture at its own pace, switch flags before the new title, late read (macOS): a
// lock's song would be a beat ahead of the picture, and the scene would hold its pictureless idle the whole
// wait. The song travels with the flag — it counts only when it matches the cover the flag would answer for.
// A lockscreen test only ever sets the flag, so its own song is whatever the next real cover says.
public sealed class LiveCoverSong
{
    private bool picture;

    // false when the picture came first and is still waiting for its song
    public bool Cover(bool cover, Track? track)
    {
        // An empty song (no track or blank title) never matches, so the answer is false.
        var song = Of(track);
        var answer = cover && picture && song.Length > 0 && song == this.song;
        picture = cover;
        // Empty marks no cover; null marks a cover still waiting for its song, which Song can
        // later fill.
        this.song = !cover ? "" : song.Length > 0 ? song : null;
        return answer;
    }

    // a song that landed on its own (another surface asked) fills the waiting slot
    public void Song(Track? track)
    {
        // Fills only the waiting slot; a song already set is never overwritten.
        if (song == null && picture && Of(track) is { Length: > 0 } s) song = s;
    }

    // a waiting flag dies with the wait that set it: its song rode along; a picture that arrived clears it
    public static bool Merged(bool waiting, bool waitingSame, bool sameSong) =>
        sameSong && (!waiting || waitingSame);

    /// <summary>
    /// All four fields take part, so the same title from another app or album counts as a different
    /// song.
    /// </summary>
    public static string Of(Track? track) =>
        track == null || string.IsNullOrWhiteSpace(track.Title) ? ""
            : $"{track.App}\n{track.Artist}\n{track.Title}\n{track.Album}";

    private string? song = "";
}
