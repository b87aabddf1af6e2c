using System.Security.Cryptography;
using Needle.Diagnostics;

namespace Needle.Media;

/// <summary>
/// Looks up a larger version of a song's small cover on Deezer, Apple Music and MusicBrainz, keeping only a
/// picture that looks the same; one search per song and picture at a time, one search after another.
/// </summary>
public sealed class CoverFinder
{
    /// <summary>The least time between two MusicBrainz requests.</summary>
    public static readonly TimeSpan MusicBrainzGap = TimeSpan.FromSeconds(1.1);

    private CoverCache? cache;
    private Io io;

    public CoverFinder(CoverCache? cache, Io io, Func<DateTimeOffset>? clock = null)
    {
        this.cache = cache;
        this.io = io;
        Store = "us";
        now = clock ?? (() => DateTimeOffset.UtcNow);
        gate = new object();
        running = [];
        newest = [];
        failed = [];
        turn = new SemaphoreSlim(1, 1);
        apple = new Pace(ApplePerMinute, TimeSpan.FromMinutes(1));
        deezer = new Pace(DeezerPerFiveSeconds, TimeSpan.FromSeconds(5));
        musicBrainz = new Pace(1, MusicBrainzGap);
    }

    /// <summary>How long a song whose search couldn't ask, or whose enlargement failed, isn't searched again.</summary>
    public static readonly TimeSpan QuietAfterFailure = TimeSpan.FromMinutes(10);

    /// <summary>The Apple Music storefront ("us" by default).</summary>
    public string Store { get; set; }

    /// <summary>Enlarges the small cover when no source has a larger one; the result is kept only if it is
    /// bigger and looks the same.</summary>
    public Func<byte[], CancellationToken, Task<byte[]?>>? Enlarge { get; set; }

    /// <summary>Nobody is waiting for the result: every turn is waited for however long it takes, and
    /// MusicBrainz is tried twice as often.</summary>
    public bool Patient { get; set; }

    /// <summary>The most one search, its wait for a turn included, may take.</summary>
    public static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    /// <summary>Apple Music requests per minute.</summary>
    public const int ApplePerMinute = 18;

    /// <summary>Deezer requests per five seconds.</summary>
    public const int DeezerPerFiveSeconds = 40;

    /// <summary>Tries per MusicBrainz request (twice as many when <see cref="Patient"/>).</summary>
    public const int Tries = 3;

    /// <summary>The cache key of a song's cover: its album's when there is one, else the song's.</summary>
    public static string CoverKey(string artist, string title, string? album)
    {
        var main = CoverMatch.Fold(CoverMatch.MainArtist(artist));
        var loose = CoverMatch.Loose(album);
        return loose.Length > 0 ? "album|" + main + "|" + loose : "song|" + main + "|" + CoverMatch.Loose(title);
    }

    public static string SongKey(string artist, string title) =>
        "song|" + CoverMatch.Fold(CoverMatch.MainArtist(artist)) + "|" + CoverMatch.Loose(title);

    public static string MissKey(string artist, string title) =>
        "miss2|" + CoverMatch.Fold(CoverMatch.MainArtist(artist)) + "|" + CoverMatch.Loose(title);

    /// <returns>The larger cover another search keeps for this song, waiting for one for at most
    /// <paramref name="most"/>; nothing when none comes or <paramref name="cancel"/> is cancelled.</returns>
    public async Task<byte[]?> KeptByAnotherAsync(string artist, string title, string? album, byte[] local, TimeSpan most, CancellationToken cancel = default)
    {
        if (cache is null) return null;
        try
        {
            var kept = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Watching starts before the cache is checked, so a save landing between the check and
            // the wait still completes the wait.
            using (cache.WatchFor(CoverKey(artist, title, album), () => kept.TrySetResult()))
            {
                var (ready, _) = await KeptAsync(artist, title, album, local);
                if (ready is not null) return ready;
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                timeout.CancelAfter(most);
                try { await kept.Task.WaitAsync(timeout.Token); }
                catch (OperationCanceledException) { return null; }
            }
            // Loaded again after the signal, since a save under the key may not be larger or
            // alike.
            return (await KeptAsync(artist, title, album, local)).Bytes;
        }
        catch (Exception ex)
        {
            Log.Warn($"sharper cover for \"{title}\": waiting for the running Needle's: {ex.Message}");
            return null;
        }
    }

    private readonly Func<DateTimeOffset> now;
    private readonly object gate;
    /// <summary>Running searches, keyed by <see cref="SongKey"/> and the local picture's hash.</summary>
    private readonly Dictionary<string, Task<byte[]?>> running;
    /// <summary>The latest search asked for each song; an older one neither marks it missing nor enlarges.</summary>
    private readonly Dictionary<string, string> newest;
    /// <summary>When a song's search couldn't ask or its enlargement failed (see <see cref="QuietAfterFailure"/>).</summary>
    private readonly Dictionary<string, DateTimeOffset> failed;
    private readonly SemaphoreSlim turn;
    /// <summary>How often each source may be asked, across every search.</summary>
    private readonly Pace apple, deezer;
    /// <summary>One request per <see cref="MusicBrainzGap"/>, across every search.</summary>
    private readonly Pace musicBrainz;

    /// <summary>How long a song stays marked missing when only MusicBrainz couldn't be asked.</summary>
    public static readonly TimeSpan MissingWithoutLastSource = TimeSpan.FromHours(2);

    /// <returns>A kept cover larger than the local one that looks the same, and whether a search (or an
    /// enlargement) is still worth asking for.</returns>
    public async Task<(byte[]? Bytes, bool Ask)> KeptAsync(string artist, string title, string? album, byte[] local)
    {
        try
        {
            var mine = await Small(artist, title, local);
            if (mine is null) return (null, false);
            if (cache is null) return (null, true);
            var key = CoverKey(artist, title, album);
            var cached = await Same(cache.Load(key, now()), mine);
            if (cached is not null) return (cached, false);
            var bigger = await Same(cache.LoadEnlarged(key, now()), mine);
            // While the song isn't marked missing a search is still worth asking for, even with an
            // enlargement already kept.
            if (!cache.Missing(MissKey(artist, title), now())) return (bigger, true);
            if (bigger is not null) return (bigger, false);
            // Marked missing: only an enlargement is left to ask for, and not right after one failed.
            return (null, Enlargeable(mine) && !Quiet(SongKey(artist, title)));
        }
        catch (Exception ex) { Log.Warn($"sharper cover: {ex.Message}"); return (null, false); }
    }

    /// <summary>Starts a search for a larger cover, or joins the one already running for this song and picture.</summary>
    public Task<byte[]?> FindAsync(string artist, string title, string? album, byte[] local)
    {
        var song = SongKey(artist, title);
        // The run key is the song key plus the first 8 bytes of the local picture's SHA-256 as 16
        // lowercase hex characters, so the same song with a different embedded picture gets its
        // own search.
        var run = song + "|" + Convert.ToHexStringLower(SHA256.HashData(local).AsSpan(0, 8));
        lock (gate)
        {
            // A song quieted by a recent failure gets no search at all for QuietAfterFailure;
            // callers get null right away.
            if (Quiet(song)) return Task.FromResult<byte[]?>(null);
            // Set before joining or starting, so the latest caller's picture decides which search
            // may mark the song missing or enlarge.
            newest[song] = run;
            if (running.TryGetValue(run, out var task)) return task;
            task = Run(song, run, artist, title, album, local);
            running[run] = task;
            return task;
        }
    }

    private async Task<byte[]?> Run(string song, string run, string artist, string title, string? album, byte[] local)
    {
        // Yielding first makes Run return its task before any work, so the task is stored in
        // running while the lock is still held and a throw inside is caught by the try below.
        await Task.Yield();
        try
        {
            var mine = await Small(artist, title, local);
            if (mine is null) return null;
            // A song already marked missing goes straight to enlargement, without taking a turn or
            // asking any source.
            if (cache?.Missing(MissKey(artist, title), now()) ?? false)
                return await Enlarged(song, run, artist, title, album, local, mine);
            Outcome outcome;
            // Patience covers both the wait for the single search turn and every request of the
            // search; on expiry WaitAsync or a request throws and the catch below quiets the song.
            using (var cancel = new CancellationTokenSource(Patience))
            {
                // Searches run one after another: turn has a single slot and is released even when
                // Ask throws.
                await turn.WaitAsync(cancel.Token);
                try { outcome = await Ask(artist, title, album, mine, cancel.Token); }
                finally { turn.Release(); }
            }
            switch (outcome.Ending)
            {
                case Ending.Found:
                    cache?.Save(CoverKey(artist, title, album), outcome.Bytes, now());
                    return outcome.Bytes;
                case Ending.None or Ending.NoneForNow:
                    // An older search for a song whose picture has since changed leaves marking
                    // and enlarging to the newest one.
                    if (!Newest(song, run)) return null;
                    // Null means the cache's own lifetime for a miss; NoneForNow keeps the miss
                    // only MissingWithoutLastSource, so MusicBrainz gets another chance after two
                    // hours.
                    cache?.SaveMissing(MissKey(artist, title), now(), outcome.Ending != Ending.None ? MissingWithoutLastSource : null);
                    return await Enlarged(song, run, artist, title, album, local, mine);
                default:
                    // CouldNotAsk saves no miss, so the song is searched again once
                    // QuietAfterFailure has passed.
                    Failed(song);
                    return null;
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"sharper cover for \"{title}\": {ex.Message}");
            Failed(song);
            return null;
        }
        finally
        {
            // Runs however the search ended, so a later FindAsync for the same picture starts
            // afresh instead of joining a finished task.
            lock (gate)
            {
                running.Remove(run);
                // The entry is dropped only when it is still this run's; a newer run's mark is
                // left for that run to check.
                if (newest.TryGetValue(song, out var latest) && latest == run) newest.Remove(song);
            }
        }
    }

    /// <summary>Deezer and Apple Music first; Deezer by title and MusicBrainz too when they found nothing of
    /// at least 1000 pixels.</summary>
    private async Task<Outcome> Ask(string artist, string title, string? album, Picture mine, CancellationToken cancel)
    {
        var plain = CoverMatch.Plain(mine.Print);
        // Shared by both rounds, so a picture already looked at in the first round isn't
        // downloaded again in the second.
        var looked = new HashSet<string>();
        var counts = new Dictionary<CoverSource, int>();
        var asked = new List<(SourceAnswer Answer, bool Required)>();
        var first = await Task.WhenAll(AskDeezer(artist, title, false, cancel), AskApple(artist, title, album, cancel));
        asked.AddRange(first.Select(a => (a, true)));
        var pick = await Pick(artist, title, album, mine, plain, first, looked, counts, cancel);
        // 1000 pixels on the longer side counts as large enough; anything smaller, or nothing,
        // brings in the second round.
        if (pick is null || Side(pick.Picture) < 1000)
        {
            var byTitle = AskDeezer(artist, title, true, cancel);
            var more = await Task.WhenAll(byTitle, AskMusicBrainz(artist, title, album, cancel));
            // The title-only Deezer search is a fallback, so whether it answered doesn't decide
            // the ending; MusicBrainz does.
            asked.Add((more[0], false));
            asked.Add((more[1], true));
            var better = await Pick(artist, title, album, mine, plain, more, looked, counts, cancel);
            // The second round's pick replaces the first only when strictly larger, so on a tie
            // the first round's stays.
            if (better is not null && (pick is null || Side(better.Picture) > Side(pick.Picture))) pick = better;
        }
        var total = counts.Values.Sum();
        if (pick is not null)
        {
            Log.Info($"sharper cover for \"{title}\": {pick.Picture.Width}×{pick.Picture.Height} from {pick.Candidate.Source} ({total} candidates)");
            return new Outcome(Ending.Found, pick.Bytes);
        }
        var required = asked.Where(a => a.Required).ToList();
        // All required answered gives None; only MusicBrainz unanswered gives NoneForNow; any
        // other required source unanswered gives CouldNotAsk.
        var ending = required.All(a => a.Answer.Answered) ? Ending.None
            : required.Where(a => a.Answer.Source != CoverSource.MusicBrainz).All(a => a.Answer.Answered) ? Ending.NoneForNow
            : Ending.CouldNotAsk;
        var sources = string.Join(", ", new[] { CoverSource.Deezer, CoverSource.Apple, CoverSource.MusicBrainz }.Select(s =>
            required.Any(a => a.Answer.Source == s && !a.Answer.Answered) ? $"{s} couldn't ask" : $"{s} {counts.GetValueOrDefault(s)}"));
        Log.Info($"sharper cover for \"{title}\": none that looks the same ({sources})"
            + (ending == Ending.NoneForNow ? $"; asked again in {MissingWithoutLastSource.TotalHours:0} h" : ""));
        return new Outcome(ending);
    }

    /// <summary>Per source, the first of its three best new candidates whose picture looks like the local one;
    /// of those, the largest one whose big picture is larger and looks the same too.</summary>
    private async Task<Found?> Pick(string artist, string title, string? album, Picture mine, bool plain, SourceAnswer[] answers, HashSet<string> looked, Dictionary<CoverSource, int> counts, CancellationToken cancel)
    {
        // The likeness tolerance depends on how well the candidate's metadata agrees with the
        // song, so a close metadata match may differ more in looks.
        double Tolerance(CoverCandidate c) => CoverMatch.Limit(CoverMatch.Agree(artist, title, album, c));
        var lists = new List<List<CoverCandidate>>();
        foreach (var group in answers.GroupBy(a => a.Source))
        {
            var nominated = CoverMatch.Nominate(artist, title, album, group.SelectMany(a => a.Found), plain)
                .DistinctBy(c => c.ArtworkUrl).Where(c => !looked.Contains(c.ArtworkUrl)).ToList();
            counts[group.Key] = counts.GetValueOrDefault(group.Key) + nominated.Count;
            // At most three candidates per source are downloaded, in Nominate's order, to bound
            // requests per search.
            var top = nominated.Take(3).ToList();
            foreach (var c in top) looked.Add(c.ArtworkUrl);
            if (top.Count > 0) lists.Add(top);
        }
        var alike = await Task.WhenAll(lists.Select(async list =>
        {
            // Sources are checked side by side, but within one source the candidates are tried in
            // order and the first that looks alike wins.
            foreach (var c in list)
            {
                var got = await PictureAsync(c.ArtworkUrl, cancel);
                if (got is { } small && CoverMatch.LooksAlike(mine.Print, small.Picture.Print, Tolerance(c))) return c;
            }
            return null;
        }));
        // Ordered by Compilation first, then by the largest advertised big side, so the loop below
        // can stop at the first picture of at least 1000 pixels.
        var ranked = alike.OfType<CoverCandidate>().OrderBy(c => CoverMatch.Compilation(c)).ThenByDescending(c => c.BigSide).ToList();
        Found? best = null;
        foreach (var c in ranked)
        {
            // A candidate without a big address, or whose big picture can't be fetched or read, is
            // skipped.
            if (c.BigUrl is null || await PictureAsync(c.BigUrl, cancel) is not { } big) continue;
            // The big picture is compared with the local print again, since the big address can
            // serve a different picture from the small one.
            if (!Larger(big.Picture, mine) || !CoverMatch.LooksAlike(mine.Print, big.Picture.Print, Tolerance(c))) continue;
            if (best is null || Side(big.Picture) > Side(best.Picture)) best = new Found(c, big.Bytes, big.Picture);
            if (Side(big.Picture) >= 1000) break;
        }
        return best;
    }

    /// <summary>Downloads and reads a picture from an allowed address; nothing when it can't.</summary>
    public async Task<(byte[] Bytes, Picture Picture)?> PictureAsync(string url, CancellationToken cancel)
    {
        // Only addresses CoverSources allows are downloaded; any other yields nothing without a
        // request.
        if (!CoverSources.Allowed(url)) return null;
        var bytes = await io.Bytes(url, cancel);
        if (bytes is null) return null;
        var picture = await io.Read(bytes);
        return picture is null ? null : (bytes, picture);
    }

    /// <summary>One source's candidates for a song, nominated and without duplicates.</summary>
    public async Task<SourceAnswer> NominateAsync(CoverSource source, string artist, string title, string? album, CancellationToken cancel)
    {
        var fetched = source switch
        {
            CoverSource.Apple => await AskApple(artist, title, album, cancel),
            CoverSource.Deezer => await AskDeezer(artist, title, false, cancel),
            _ => await AskMusicBrainz(artist, title, album, cancel)
        };
        var candidates = CoverMatch.Nominate(artist, title, album, fetched.Found, false).DistinctBy(c => c.ArtworkUrl).ToList();
        var answered = fetched.Answered;
        // When Deezer's search with the artist finds nothing that fits, the title alone is searched.
        if (source == CoverSource.Deezer && candidates.Count == 0)
        {
            var again = await AskDeezer(artist, title, true, cancel);
            candidates = CoverMatch.Nominate(artist, title, album, again.Found, false).DistinctBy(c => c.ArtworkUrl).ToList();
            // The answer counts as answered when either Deezer search got through.
            answered = answered || again.Answered;
        }
        return new SourceAnswer(source, answered, candidates);
    }

    /// <summary>Deezer's candidates found by the title alone, nominated and without duplicates.</summary>
    public async Task<SourceAnswer> NominateByTitleAsync(string artist, string title, string? album, CancellationToken cancel)
    {
        var fetched = await AskDeezer(artist, title, true, cancel);
        return fetched with { Found = CoverMatch.Nominate(artist, title, album, fetched.Found, false).DistinctBy(c => c.ArtworkUrl).ToList() };
    }

    /// <summary>Deezer's search for artist and title, or for the title alone.</summary>
    private async Task<SourceAnswer> AskDeezer(string artist, string title, bool titleOnly, CancellationToken cancel)
    {
        var words = titleOnly ? CoverMatch.Bare(title) : CoverMatch.Words(artist, title);
        // Nothing to search with, or a title-only search that is the same as the full one, isn't sent.
        if (words.Length == 0 || (titleOnly && words == CoverMatch.Words(artist, title)))
            return new SourceAnswer(CoverSource.Deezer, true, []);
        // Without a turn within two seconds Deezer counts as not asked.
        if (!await Turn(deezer, TimeSpan.FromSeconds(2), cancel)) return new SourceAnswer(CoverSource.Deezer, false, []);
        var page = await io.Text(CoverSources.DeezerUrl(words), cancel);
        var found = page is null ? null : CoverSources.ParseDeezer(page);
        return new SourceAnswer(CoverSource.Deezer, found is not null, found ?? new List<CoverCandidate>());
    }

    private async Task<SourceAnswer> AskApple(string artist, string title, string? album, CancellationToken cancel)
    {
        var words = CoverMatch.Words(artist, title);
        var store = CoverSources.Store(Store);
        var urls = new List<string> { CoverSources.AppleUrl(words, store, albums: false) };
        // Another storefront is asked in the "us" one too.
        if (store != "us") urls.Add(CoverSources.AppleUrl(words, "us", albums: false));
        // …and the album's name with the main artist, when there is an album.
        var bare = CoverMatch.Bare(album);
        if (bare is { Length: > 0 }) urls.Add(CoverSources.AppleUrl($"{CoverMatch.MainArtist(artist)} {bare}".Trim(), store, albums: true));
        // Turns are taken in order; what gets none isn't sent, and the answer then counts as incomplete.
        var go = new List<string>();
        foreach (var u in urls)
        {
            // TimeSpan.Zero means Apple is never waited for unless Patient; the first refused turn
            // stops the rest, since later queries would be refused too.
            if (!await Turn(apple, TimeSpan.Zero, cancel)) break;
            go.Add(u);
        }
        var pages = await Task.WhenAll(go.Select(async u =>
        {
            var page = await io.Text(u, cancel);
            return page is null ? null : CoverSources.ParseApple(page);
        }));
        // Apple counts as answered only when every planned query was sent and every page parsed.
        var answered = go.Count == urls.Count && pages.All(p => p is not null);
        return new SourceAnswer(CoverSource.Apple, answered, pages.OfType<List<CoverCandidate>>().SelectMany(x => x).ToList());
    }

    private async Task<SourceAnswer> AskMusicBrainz(string artist, string title, string? album, CancellationToken cancel)
    {
        List<CoverCandidate>? more = null;
        var found = await MusicBrainz(CoverSources.MusicBrainzUrl(artist, title), cancel);
        if (found is null) return new SourceAnswer(CoverSource.MusicBrainz, false, []);
        // When nothing the artist's search found is nominated, the title alone is searched too.
        if (CoverMatch.Nominate(artist, title, album, found, false).Count == 0 && (more = await MusicBrainz(CoverSources.MusicBrainzUrl("", title), cancel)) is not null) found.AddRange(more);
        return new SourceAnswer(CoverSource.MusicBrainz, true, found);
    }

    /// <summary>A MusicBrainz search, tried again after a growing wait when it gets no answer.</summary>
    private async Task<List<CoverCandidate>?> MusicBrainz(string url, CancellationToken cancel)
    {
        // With Tries at 3 there are 3 attempts, 6 when Patient; waits between them grow as 1 s, 2
        // s, and so on.
        for (var attempt = 0; attempt < (Patient ? 2 * Tries : Tries); attempt++)
        {
            if (attempt > 0) await io.Sleep(TimeSpan.FromSeconds(attempt), cancel);
            // A turn refused within three seconds ends the retries at once and MusicBrainz counts
            // as not asked.
            if (!await Turn(musicBrainz, TimeSpan.FromSeconds(3), cancel)) return null;
            var page = await io.Text(url, cancel);
            if (page is not null) return CoverSources.ParseMusicBrainz(page);
        }
        return null;
    }

    /// <summary>Waits for the source's turn; false when that would take longer than <paramref name="most"/>
    /// and the finder isn't <see cref="Patient"/>.</summary>
    private async Task<bool> Turn(Pace pace, TimeSpan most, CancellationToken cancel)
    {
        // Take is asked again after sleeping, because another search may have taken the freed slot
        // meanwhile.
        while (true)
        {
            var wait = pace.Take(now());
            if (wait <= TimeSpan.Zero) return true;
            // most bounds only the wait for a single turn; a Patient finder waits however long it
            // takes.
            if (!Patient && wait > most) return false;
            await io.Sleep(wait, cancel);
        }
    }

    /// <summary>The kept enlargement, or a new one when it's worth it; a failed one quiets the song.</summary>
    private async Task<byte[]?> Enlarged(string song, string run, string artist, string title, string? album, byte[] local, Picture mine)
    {
        // Only the newest search for the song may enlarge, so two pictures of one song don't both
        // spend an enlargement.
        if (!Newest(song, run)) return null;
        var key = CoverKey(artist, title, album);
        var kept = await Same(cache?.LoadEnlarged(key, now()), mine);
        if (kept is not null) return kept;
        if (!Enlargeable(mine)) return null;
        try
        {
            using var cancel = new CancellationTokenSource(EnlargePatience);
            // Enlargeable checked that Enlarge is set, so it isn't null here; EnlargePatience
            // cancels its token after 60 s.
            var big = await Enlarge!(local, cancel.Token);
            if (big is not null)
            {
                var picture = await io.Read(big);
                // 0.06 is the fixed likeness tolerance for enlarged and cached pictures, which
                // carry no metadata to loosen it.
                if (picture is not null && Larger(picture, mine) && CoverMatch.LooksAlike(mine.Print, picture.Print, 0.06))
                {
                    Log.Info($"sharper cover for \"{title}\": none found, the player's enlarged to {picture.Width}×{picture.Height}");
                    cache?.SaveEnlarged(key, big, now());
                    return big;
                }
                Log.Warn($"sharper cover for \"{title}\": the enlarged one isn't bigger, or not the same picture");
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"sharper cover for \"{title}\": enlarging: {ex.Message}");
        }
        // Reached when the enlargement is null, throws, or isn't larger and alike; the song then
        // stays quiet for QuietAfterFailure.
        Failed(song);
        return null;
    }

    private bool Enlargeable(Picture mine) => Enlarge is not null && CoverEnlargement.Worth(mine.Width, mine.Height);

    /// <summary>The local picture, when the song can be searched for and the picture is small enough to want a larger one.</summary>
    private async Task<Picture?> Small(string artist, string title, byte[] local)
    {
        // An artist or title that folds to nothing, or an empty picture, can't be searched, so the
        // search is skipped.
        if (CoverMatch.Fold(artist).Length == 0 || CoverMatch.Loose(title).Length == 0 || local.Length == 0) return null;
        var picture = await io.Read(local);
        // Only pictures under 600 pixels on the longer side are worth enlarging; a larger one ends
        // the search.
        return picture is not null && Side(picture) < 600 ? picture : null;
    }

    /// <summary><paramref name="bytes"/> when they're a larger picture that looks like <paramref name="mine"/>.</summary>
    private async Task<byte[]?> Same(byte[]? bytes, Picture mine)
    {
        if (bytes is null) return null;
        var picture = await io.Read(bytes);
        // A cached cover is used only if it still matches the current local picture, since the
        // same key serves different embedded pictures.
        return picture is not null && CoverMatch.LooksAlike(mine.Print, picture.Print, 0.06) && Larger(picture, mine) ? bytes : null;
    }

    private static int Side(Picture p) => Math.Max(p.Width, p.Height);

    private static bool Larger(Picture big, Picture small) => Side(big) > Side(small);

    private void Failed(string song)
    {
        lock (gate) failed[song] = now();
    }

    private bool Quiet(string song)
    {
        lock (gate) return failed.TryGetValue(song, out var at) && now() - at < QuietAfterFailure;
    }

    private bool Newest(string song, string run)
    {
        lock (gate) return newest.TryGetValue(song, out var latest) && latest == run;
    }

    /// <summary>The most an enlargement may take.</summary>
    public static readonly TimeSpan EnlargePatience = TimeSpan.FromSeconds(60);

    /// <summary>How long to wait for another's search: a search, an enlargement and ten seconds more.</summary>
    public static readonly TimeSpan WaitForAnother = Patience + EnlargePatience + TimeSpan.FromSeconds(10);

    /// <summary>A read picture's size and its print, the fingerprint that pictures are compared by.</summary>
    public sealed record Picture(int Width, int Height, float[] Print);

    private sealed record Found(CoverCandidate Candidate, byte[] Bytes, Picture Picture);

    /// <summary>Downloading and reading pictures, handed in; <see cref="Sleep"/> waits between tries and turns.</summary>
    public sealed record Io(Func<string, CancellationToken, Task<string?>> Text, Func<string, CancellationToken, Task<byte[]?>> Bytes, Func<byte[], Task<Picture?>> Read)
    {
        /// <summary>
        /// Sleeping is handed in so waits between tries and turns can be replaced; by default it is
        /// Task.Delay.
        /// </summary>
        public Func<TimeSpan, CancellationToken, Task> Sleep { get; init; } = Task.Delay;
    }

    /// <summary>What one source answered: whether it could be asked, and what it found.</summary>
    public sealed record SourceAnswer(CoverSource Source, bool Answered, IReadOnlyList<CoverCandidate> Found);

    /// <summary>How a search ended, with the picture's bytes when one was found.</summary>
    private sealed record Outcome(Ending Ending, byte[]? Bytes = null);

    /// <summary><see cref="None"/>: every source was asked and none had it; <see cref="NoneForNow"/>: only
    /// MusicBrainz couldn't be asked; <see cref="CouldNotAsk"/>: another source couldn't be asked.</summary>
    private enum Ending { Found, None, NoneForNow, CouldNotAsk }
}
