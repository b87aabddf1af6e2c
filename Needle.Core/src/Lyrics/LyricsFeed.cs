using Needle.Media;

namespace Needle.Lyrics;

/// <summary>
/// The lyrics of the song playing: kept ones from the disk cache, else looked up, with the words
/// timed over each line. A lookup that could not reach any host is tried again after a while;
/// a newer song cancels the lookup for the one before.
/// </summary>
public sealed class LyricsFeed(LyricsFeed.Finder find, LyricsCache? cache, Func<TimeSpan, Action, IDisposable> later)
{
    /// <summary>Looks up the lyrics of one song.</summary>
    public delegate Task<LyricsLookup.Result> Finder(string title, string artist, double duration, CancellationToken cancel);

    /// <summary>How long after an unreachable lookup it is tried again.</summary>
    public static readonly TimeSpan RetryIn = TimeSpan.FromMinutes(1);

    private CancellationTokenSource? running;
    private IDisposable? retry;

    public event Action? Changed;

    public IReadOnlyList<LyricLine> Lines { get; private set; } = [];
    public IReadOnlyList<LyricWord> Words { get; private set; } = [];
    public LyricsStatus Status { get; private set; } = LyricsStatus.None;
    /// <summary>The song these lyrics are for, as <see cref="KeyOf"/> gives it.</summary>
    public string Key { get; private set; } = "";
    public string Step { get; private set; } = "";

    /// <summary>Which song a track is, for lyrics: its title and artist.</summary>
    public static string KeyOf(Track? track) => track is null ? "" : track.Title + "\n" + track.Artist;

    /// <summary>Whether an answer found again replaces the kept one: lyrics over a not-found mark, timed over plain.</summary>
    public static bool TakesOver(LyricsLookup.Result held, LyricsLookup.Result found) =>
        found.Status is LyricsStatus.Synced or LyricsStatus.Plain or LyricsStatus.Instrumental && held.Status is LyricsStatus.NotFound
        || found.Status is LyricsStatus.Synced && held.Status is LyricsStatus.Plain;

    /// <summary>Follows the song playing; the same song again changes nothing.</summary>
    public void Follow(Track? track, bool lengthKnown = true)
    {
        var key = KeyOf(track);
        if (key == Key) return;
        running?.Cancel();
        retry?.Dispose();
        retry = null;
        Key = key;
        if (track is null || track.Title.Length == 0)
        {
            Show(key, new LyricsLookup.Result([], LyricsStatus.None, ""));
            return;
        }
        if (cache?.Load(track.Title, track.Artist) is { } kept)
        {
            Show(key, kept);
            return;
        }
        Show(key, new LyricsLookup.Result([], LyricsStatus.Loading, ""));
        running = new CancellationTokenSource();
        _ = Look(track, key, lengthKnown ? track.Duration : 0, running.Token);
    }

    private async Task Look(Track track, string key, double duration, CancellationToken cancel)
    {
        LyricsLookup.Result found;
        try
        {
            found = await find(track.Title, track.Artist, duration, cancel);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            found = new LyricsLookup.Result([], LyricsStatus.Unavailable, "unreachable: " + ex.Message);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (cancel.IsCancellationRequested || key != Key) return;
        cache?.Save(found, track.Title, track.Artist);
        Show(key, found);
        if (found.Status == LyricsStatus.Unavailable)
            retry = later(RetryIn, () =>
            {
                if (Key != key) return;
                Key = "";
                Follow(track, duration > 0);
            });
    }

    private void Show(string key, LyricsLookup.Result result)
    {
        Key = key;
        Lines = result.Lines;
        Words = result.Status == LyricsStatus.Synced ? WordTiming.Words(result.Lines) : [];
        Status = result.Status;
        Step = result.Step;
        Changed?.Invoke();
    }
}
