/*
 * Looks up lyrics for a title, artist and length, first on LRCLIB and then on an optional mirror.
 * FindAsync tries each host in turn, and FindOn runs the steps on one host: an exact "get" with
 * the raw names, a "get" with cleaned names, then "search", upgrading plain lyrics only to timed
 * lyrics judged to be the same recording. Every request passes through Ask, which admits one
 * request at a time per instance, and Send, which retries once, waits out per-host quiet periods
 * and records failures. The quiet times, remembered failures, log times and app ID flag are shared
 * by all calls on an instance and are touched only while that single permit is held.
 */
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Needle.Lyrics;

/// <summary>Fetches lyrics from LRCLIB, falling back to a mirror, with retries, per-host back-off and throttled logging of failures.</summary>
public sealed partial class LyricsLookup
{
    /// <summary>LRCLIB's own address.</summary>
    public const string Lrclib = "https://lrclib.net";

    /// <summary>The application ID sent to LRCLIB unless another one is given.</summary>
    public const string DefaultAppId = "YOUR_LRCLIB_APP_ID";

    /// <summary>The LRCLIB mirror tried after LRCLIB itself.</summary>
    public const string DefaultMirror = "https://lyrics-mirror.example/lrclib";

    /// <summary>
    /// When a host's remaining quiet time is above this, Send fails at once instead of sleeping
    /// through it.
    /// </summary>
    private static readonly TimeSpan LongestWait = TimeSpan.FromSeconds(6);
    /// <summary>
    /// Quiet period set on a host after both attempts fail without the server giving its own
    /// back-off; being above LongestWait, it makes later requests to that host fail immediately
    /// until it passes.
    /// </summary>
    private static readonly TimeSpan DownFor = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Smallest gap between two log lines under the same key in loggedAt.
    /// </summary>
    private static readonly TimeSpan LogEvery = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Shared by TagWords and TagBrackets; the alternatives have no word boundaries, so "remix"
    /// matches through "mix", and "from " needs a following space.
    /// </summary>
    private const string Tags = "remaster|version|edit|live|mono|stereo|mix|edition|acoustic|single|bonus|demo|deluxe|anniversary|from ";
    /// <summary>
    /// Single words that Featuring treats like "&amp;" between two artists.
    /// </summary>
    private const string Ands = "и|і|та|y|et|und|e|i|ve|och|og";

    /// <summary>LRCLIB first, then the mirror when one is set.</summary>
    public IReadOnlyList<string> Hosts => mirror.Length > 0
        ? [Lrclib, mirror.EndsWith('/') ? mirror[..^1] : mirror]
        : [Lrclib];

    private readonly HttpClient http;
    private readonly string userAgent, appId, mirror;
    /// <summary>
    /// Expected to give values in [0, 1), like Random.NextDouble, since Jitter scales it into a 1
    /// to 1.3 factor.
    /// </summary>
    private readonly Func<double> random;
    private readonly Func<TimeSpan, CancellationToken, Task> sleep;
    private readonly Func<DateTimeOffset> now;
    private readonly Action<string> log;
    /// <summary>
    /// A single permit, so only one request is in flight per instance, whichever host it goes to.
    /// </summary>
    private readonly SemaphoreSlim turn = new(1, 1);
    /// <summary>
    /// Keyed by origin (scheme, host and any non-default port); requests to that origin wait until
    /// the stored time.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> quietUntil = new();
    /// <summary>
    /// The last failure per origin, handed back when a request is skipped because the host is quiet
    /// for too long.
    /// </summary>
    private readonly Dictionary<string, Failure> lastFailure = new();
    /// <summary>
    /// Holds both origin keys for failures and "name refused" keys for refusals, so each kind is
    /// throttled on its own.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> loggedAt = new();
    /// <summary>Set once LRCLIB has refused the app ID; later requests go without it.</summary>
    private bool appIdRefused;

    /// <summary>
    /// Each optional dependency falls back to the real clock, random source, delay and logger, so
    /// these can be replaced. An empty mirror leaves LRCLIB as the only host.
    /// </summary>
    public LyricsLookup(HttpClient http, string userAgent, string mirror = DefaultMirror,
        string? appId = null, Func<double>? random = null,
        Func<TimeSpan, CancellationToken, Task>? sleep = null, Func<DateTimeOffset>? now = null,
        Action<string>? log = null)
    {
        this.http = http;
        this.userAgent = userAgent;
        this.mirror = mirror;
        // Only null takes the default; an empty string turns the app ID header off, since Send
        // checks its length.
        this.appId = appId ?? DefaultAppId;
        this.random = random ?? Random.Shared.NextDouble;
        this.sleep = sleep ?? Task.Delay;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.log = log ?? Needle.Diagnostics.Log.Info;
    }

    /// <summary>Largest gap in seconds between the requested length and a candidate's for it to count as the same recording.</summary>
    public const double SameRecording = 2,
        SameStart = 1.5;

    /// <summary>Share of the untimed words that a timed candidate must also contain.</summary>
    private const double WordsFound = 0.6;

    /// <summary>Share of the timed candidate's words that the untimed lyrics must also contain.</summary>
    private const double WordsTheirs = 0.5;

    /// <summary>
    /// Hosts always holds LRCLIB, so the loop runs at least once and the initial result is always
    /// overwritten.
    /// </summary>
    public async Task<Result> FindAsync(string title, string artist, double duration,
        CancellationToken cancel = default)
    {
        Result result = new([], LyricsStatus.Unavailable, "unreachable");
        var hosts = Hosts;
        for (var i = 0; i < hosts.Count; i++)
        {
            result = await FindOn(hosts[i], title, artist, duration, cancel);
            // Results from the mirror are marked, e.g. "exact" becomes "exact (mirror)", including
            // an unreachable mirror's result.
            if (i > 0) result = result with { Step = result.Step + " (mirror)" };
            // Only an unreachable host sends the question on to the next one.
            if (result.Status != LyricsStatus.Unavailable) break;
        }
        // When every host is unreachable, the last host's failure is the one reported.
        return result;
    }

    /// <summary>
    /// Returns at the first timed or instrumental answer; plain lyrics only end the lookup when no
    /// length was sent or no same-recording timed match turns up in search.
    /// </summary>
    private async Task<Result> FindOn(string host, string title, string artist, double duration,
        CancellationToken cancel)
    {
        var cleanTitle = CleanTitle(title);
        var cleanArtist = MainArtist(artist);
        // Set only by a failed search; a failed get just supplies a reason, so failed gets
        // followed by an empty search give NotFound.
        var any = false;
        Failure? why = null;
        // Whether the length fell in the range sent to the API; get results carry this as
        // LengthMatched.
        var sent = SentLength(duration).HasValue;

        var reply = await Get(host, title, artist, duration, cancel);
        // Handle drops NotFound parses, so a non-null result here is Synced, Instrumental or
        // Plain.
        var found = Handle(reply, ref why);
        // Plain lyrics are kept while a timed version of the same recording is looked for.
        Result? plain = null;
        if (found is not null)
        {
            // Synced or instrumental answers end the lookup; plain ones are held back.
            found = found with { Step = "exact", LengthMatched = sent };
            if (found.Status != LyricsStatus.Plain) return found;
            plain = found;
        }
        else if (cleanTitle != title || cleanArtist != artist)
        {
            // Runs only when the raw get found nothing and cleaning changed the title or artist.
            reply = await Get(host, cleanTitle, cleanArtist, duration, cancel);
            found = Handle(reply, ref why);
            if (found is not null) found = found with { Step = "cleaned title", LengthMatched = sent };
            if (found is not null && found.Status != LyricsStatus.Plain) return found;
            plain ??= found;
        }

        // Without a length there is nothing to match a timed candidate against.
        if (plain is not null && !sent)
        {
            return plain;
        }

        var candidates = new List<JsonElement>();
        // Free-text form for the second search shape, e.g. "Song Artist".
        var queries = string.Concat(cleanTitle, " ", cleanArtist);
        // Field search first, free-text search only if the first gave no object results.
        Dictionary<string, string>[] shapes =
        [
            new() { ["track_name"] = cleanTitle, ["artist_name"] = cleanArtist },
            new() { ["q"] = queries },
        ];
        foreach (var shape in shapes)
        {
            if (candidates.Count > 0) break;
            // A Missing answer leaves the list empty, so the next shape is tried.
            reply = await Ask(Request(host, "search", shape), JsonValueKind.Array, cancel);
            switch (reply.Answer)
            {
                case Answer.Found:
                    // Non-object entries are dropped here, which is why Parse never returns null
                    // for a picked candidate.
                    candidates = reply.Json
                        .EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.Object)
                        .ToList();
                    break;
                case Answer.Failed:
                    any = true;
                    // A failure without a reason keeps the earlier one.
                    why = reply.Why ?? why;
                    break;
            }
        }

        // With plain lyrics in hand, search only serves to find a timed version; failing that, the
        // plain result keeps its get step name.
        if (plain is not null)
        {
            return SameRecordingTimed(candidates, plain.Lines, cleanTitle, cleanArtist, duration)
                is { } same
                ? same with { Step = "search, same recording", LengthMatched = true }
                : plain;
        }
        // PickBest gets the cleaned title, which it compares with each candidate's raw trackName.
        var best = PickBest(candidates, cleanTitle, duration);
        if (best is JsonElement json)
        {
            var parsed = Parse(json);
            // Returns even when the synced text yields no lines, giving NotFound with step
            // "search".
            if (parsed is not null) return parsed with { Step = "search" };
        }
        // Example: a search that failed with a 503 gives "unreachable: 503"; a search that
        // answered with nothing gives NotFound.
        return any
            ? new Result([], LyricsStatus.Unavailable, why is { } f ? "unreachable: " + f.Short : "unreachable")
            : new Result([], LyricsStatus.NotFound);
    }

    /// <summary>The lyrics in a reply worth keeping, remembering the failure of a failed one.</summary>
    private static Result? Handle(Reply reply, ref Failure? why)
    {
        // The reason is only overwritten when the failure carries one.
        if (reply.Answer == Answer.Failed && reply.Why is not null) why = reply.Why;
        if (reply.Answer != Answer.Found) return null;
        var result = Parse(reply.Json);
        // A NotFound parse counts as nothing found, so FindOn moves on to its next step.
        return result is not null && result.Status != LyricsStatus.NotFound ? result : null;
    }

    /// <summary>
    /// Matches from the first " - " to the end of the title.
    /// </summary>
    [GeneratedRegex(@"\s+-\s+.*$")]
    private static partial Regex DashTail();

    [GeneratedRegex(Tags, RegexOptions.IgnoreCase)]
    private static partial Regex TagWords();

    /// <summary>
    /// A round or square bracket group, without nesting, holding a guest marker or tag word: "Song
    /// (feat. X) [Live]" becomes "Song".
    /// </summary>
    [GeneratedRegex(@"\s*[\(\[][^\)\]]*(feat\.?|ft\.|with |" + Tags + @")[^\)\]]*[\)\]]", RegexOptions.IgnoreCase)]
    private static partial Regex TagBrackets();

    /// <summary>
    /// Cuts from the first whitespace-surrounded "&amp;", guest marker or "and" word to the end.
    /// </summary>
    [GeneratedRegex(@"\s+(&|feat\.?|ft\.|featuring|" + Ands + @")\s+.*$", RegexOptions.IgnoreCase)]
    private static partial Regex Featuring();

    /// <summary>The title without a " - " tail naming a version and without brackets holding a guest or a version word.</summary>
    public static string CleanTitle(string title)
    {
        var cleaned = title;
        var dash = DashTail().Match(cleaned);
        // The tail goes only if it holds a tag word: "Song - 2011 Remaster" becomes "Song", while
        // "Song - Part Two" stays.
        if (dash.Success && TagWords().IsMatch(dash.Value))
            cleaned = cleaned.Remove(dash.Index, dash.Length);
        cleaned = TagBrackets().Replace(cleaned, "");
        // Only spaces and tabs are trimmed, not other whitespace.
        return cleaned.Trim(' ', '\t');
    }

    /// <summary>The first artist of a comma list, without guests or anyone joined by "&amp;" or an "and" word.</summary>
    public static string MainArtist(string artist)
    {
        // Splits only on a comma followed by a space: "A, B feat. C" gives "A", and "A & B" then
        // gives "A" at the next step.
        var first = artist.Split([", "], StringSplitOptions.None)[0];
        var match = Featuring().Match(first);
        return (match.Success ? first[..match.Index] : first).Trim(' ', '\t');
    }

    /// <summary>
    /// The host must have no trailing slash, which Hosts ensures for the mirror. Send never sends
    /// this message itself; it copies the URI and headers into a fresh one for each attempt.
    /// </summary>
    private HttpRequestMessage Request(string host, string path, IReadOnlyDictionary<string, string> query)
    {
        var encoded = string.Join('&', query.Select(kv =>
            Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        var request = new HttpRequestMessage(HttpMethod.Get, $"{host}/api/{path}?{encoded}");
        request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
        return request;
    }

    private Task<Reply> Get(string host, string title, string artist, double duration, CancellationToken cancel)
    {
        // A blank title or artist, e.g. one that cleaning emptied, counts as Missing without a
        // request.
        if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(artist))
            return Task.FromResult(new Reply(Answer.Missing));
        var query = new Dictionary<string, string> { ["track_name"] = title, ["artist_name"] = artist };
        if (SentLength(duration) is long seconds)
            query["duration"] = seconds.ToString(CultureInfo.InvariantCulture);
        return Ask(Request(host, "get", query), JsonValueKind.Object, cancel);
    }

    /// <summary>The length in whole seconds sent with a request, or none when it is outside 1 s to an hour.</summary>
    private static long? SentLength(double duration)
    {
        // Half seconds round up: 0.5 s sends 1, 3600.4 s sends 3600, 3600.5 s sends nothing. NaN
        // fails both comparisons and sends nothing.
        var rounded = Math.Round(duration, MidpointRounding.AwayFromZero);
        return rounded >= 1 && rounded <= 3600 ? (long)rounded : null;
    }

    private async Task<Reply> Ask(HttpRequestMessage request, JsonValueKind kind, CancellationToken cancel)
    {
        // A cancelled wait throws OperationCanceledException out of FindAsync rather than
        // producing a Failed reply.
        await turn.WaitAsync(cancel);
        try
        {
            return await Send(request, kind, cancel);
        }
        finally
        {
            // Released in finally so a throwing send cannot hold the permit forever.
            turn.Release();
        }
    }

    /// <summary>
    /// Goes negative once the quiet time is past, which Send treats as no wait.
    /// </summary>
    private TimeSpan QuietLeft(string host)
        => quietUntil.TryGetValue(host, out var until) ? until - now() : TimeSpan.Zero;

    private void Quiet(string host, TimeSpan time)
    {
        var until = now() + time;
        // Quiet times only grow: a later 1.5 s pause cannot cut short a running 15 s one.
        if (!quietUntil.TryGetValue(host, out var current) || until > current)
            quietUntil[host] = until;
    }

    private double Jitter() => 1 + random() * 0.3;

    /// <summary>
    /// Makes at most two attempts. It fails at once on a non-JSON mirror success, an unexpected
    /// body or a too-long quiet time; it answers Missing on a 404 or a validation refusal; anything
    /// else retries and, unless the server set a back-off, leaves the host quiet for DownFor.
    /// </summary>
    private async Task<Reply> Send(HttpRequestMessage original, JsonValueKind kind, CancellationToken cancel)
    {
        var uri = original.RequestUri!;
        // Origin only, so a mirror with a path shares its key with anything else on the same
        // origin.
        var host = uri.Scheme + "://" + uri.Host + (uri.IsDefaultPort ? "" : ":" + uri.Port);
        var withId = host == Lrclib && appId.Length > 0 && !appIdRefused;
        // Any host but LRCLIB must label its answers as JSON for a 200 or 404 to count.
        var fromMirror = host != Lrclib;
        // True when the last attempt ended on the server's own back-off (429 or 503), which
        // replaces the final DownFor quiet.
        var told = false;
        Failure? why = null;

        for (var attempt = 0; attempt < 2; attempt++)
        {
            var wait = QuietLeft(host);
            if (cancel.IsCancellationRequested)
                return new Reply(Answer.Failed, default, why);
            // Example: after a Retry-After of 10, the quiet time is at least 10 s, so the second
            // attempt fails here without sending.
            if (wait > LongestWait)
                return new Reply(Answer.Failed, default,
                    why is not null ? Failed(host, uri.Host, why) : lastFailure.GetValueOrDefault(host));
            if (wait > TimeSpan.Zero)
                await sleep(wait, cancel);

            // A new message each attempt, since HttpClient will not send the same
            // HttpRequestMessage twice.
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            foreach (var header in original.Headers)
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            if (withId)
                request.Headers.TryAddWithoutValidation("Lrclib-App-Id", appId);

            HttpResponseMessage response;
            try
            {
                // Each attempt gets 8 s on top of the caller's own cancellation.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                timeout.CancelAfter(TimeSpan.FromSeconds(8));
                response = await http.SendAsync(request, timeout.Token);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException)
            {
                // Caller cancellation gives a Failed reply with no reason; only the 8 s timeout
                // counts as a host failure.
                if (cancel.IsCancellationRequested)
                    return new Reply(Answer.Failed);
                why = Describe(e);
                told = false;
                // After a transport error the host is quiet for 1.5 to 1.95 s (1.5 times
                // Jitter), which the second attempt then sleeps through.
                Quiet(host, TimeSpan.FromSeconds(1.5 * Jitter()));
                continue;
            }

            using (response)
            {
                var json = IsJson(response);
                var refusal = response.StatusCode == HttpStatusCode.BadRequest && json
                    ? await Refusal(response, cancel)
                    : null;
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        // An HTML page or other non-JSON body from the mirror fails at once, with
                        // no retry and no DownFor quiet.
                        if (fromMirror && !json)
                            return new Reply(Answer.Failed, default, Failed(host, uri.Host, Describe(response)));
                        try
                        {
                            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel));
                            if (document.RootElement.ValueKind == kind)
                                return new Reply(Answer.Found, document.RootElement.Clone());
                            // A well-formed body of the wrong kind (e.g. an array from "get")
                            // fails without a retry.
                            return new Reply(Answer.Failed, default,
                                Failed(host, uri.Host, Describe(response, "unexpected JSON")));
                        }
                        catch (JsonException)
                        {
                            return new Reply(Answer.Failed, default,
                                Failed(host, uri.Host, Describe(response, "not JSON")));
                        }
                    case HttpStatusCode.NotFound:
                        // A mirror 404 that is not JSON falls through to the retry path below.
                        if (!fromMirror || json)
                            return new Reply(Answer.Missing);
                        break;
                    case HttpStatusCode.BadRequest:
                        if (refusal is not null)
                        {
                            // A validation refusal is logged, throttled, and treated as no answer
                            // rather than as a host failure.
                            Refused(uri.Host, refusal);
                            return new Reply(Answer.Missing);
                        }
                        break;
                    case HttpStatusCode.Unauthorized:
                        if (withId)
                        {
                            why = Describe(response, "app ID refused");
                            // Kept for the instance, so later LRCLIB requests go without the ID;
                            // the next attempt starts at once, with no quiet time.
                            appIdRefused = true;
                            withId = false;
                            continue;
                        }
                        break;
                    case HttpStatusCode.TooManyRequests:
                    case HttpStatusCode.ServiceUnavailable:
                        why = Describe(response);
                        told = true;
                        // Only a number of seconds is read; an HTTP-date or absent header counts
                        // as 1 s.
                        var retryAfter = response.Headers.TryGetValues("Retry-After", out var values)
                            && double.TryParse(values.FirstOrDefault(), NumberStyles.Float,
                                CultureInfo.InvariantCulture, out var seconds)
                            ? seconds
                            : 1;
                        // At least 1 s, scaled by Jitter: a Retry-After of 4 gives 4 to 5.2 s.
                        Quiet(host, TimeSpan.FromSeconds(Math.Max(retryAfter, 1) * Jitter()));
                        continue;
                }
                // Any other status, e.g. 500, a plain 400 or a 401 without the app ID, is retried
                // after a 1.5 to 1.95 s quiet time.
                why = Describe(response);
                told = false;
                Quiet(host, TimeSpan.FromSeconds(1.5 * Jitter()));
            }
        }

        // Leaves the host quiet for 15 s after two failures that carried no back-off of the
        // server's own.
        if (!told)
            Quiet(host, DownFor);
        return new Reply(Answer.Failed, default, why is not null ? Failed(host, uri.Host, why) : null);
    }

    /// <summary>Remembers the failure for the host and logs it at most once per <see cref="LogEvery"/>.</summary>
    private Failure Failed(string host, string name, Failure why)
    {
        // Stored even when the log line is suppressed, so quiet-time skips can still report a
        // reason.
        lastFailure[host] = why;
        var at = now();
        if (!loggedAt.TryGetValue(host, out var last) || at - last >= LogEvery)
        {
            loggedAt[host] = at;
            // Adds what LyricsHttp.FamilyOf gives for the host name, when it gives anything.
            var family = LyricsHttp.FamilyOf(name);
            var over = family is not null ? " (last reached over " + family + ")" : "";
            log($"lyrics: {name} gave no answer: {why.Detail}{over}");
        }
        return why;
    }

    /// <summary>The message of a JSON validation error, or null for any other answer.</summary>
    private static async Task<string?> Refusal(HttpResponseMessage response, CancellationToken cancel)
    {
        // Reads the body of a JSON 400 and gives its message, or "" when that is missing, only
        // when the body is an object whose name is "ValidationError".
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel));
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object && Text(root, "name") == "ValidationError"
                ? Text(root, "message") ?? ""
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void Refused(string name, string message)
    {
        // Separate from the origin key, so refusals and failures are throttled independently.
        var key = name + " refused";
        var at = now();
        if (loggedAt.TryGetValue(key, out var last) && at - last < LogEvery)
            return;
        loggedAt[key] = at;
        // The message is put on one line and cut to 100 characters.
        log("lyrics: " + name + " turned a question down: " + Clip(message.ReplaceLineEndings(" "), 100));
    }

    private static bool IsJson(HttpResponseMessage response)
    {
        // No content type counts as not JSON; any "+json" type counts as JSON.
        var type = response.Content.Headers.ContentType?.MediaType;
        return type is not null
            && (type.Equals("application/json", StringComparison.OrdinalIgnoreCase)
                || type.EndsWith("+json", StringComparison.OrdinalIgnoreCase));
    }

    private static Failure Describe(HttpResponseMessage response, string? note = null)
    {
        // Example brief: "429 Retry-After 30", or "503 HTML" for an HTML body; the HTML mark takes
        // the place of any note.
        var retry = response.Headers.TryGetValues("Retry-After", out var retries) ? retries.FirstOrDefault() : null;
        var type = response.Content.Headers.ContentType?.MediaType;
        var html = type?.Contains("html", StringComparison.OrdinalIgnoreCase) ?? false;
        var server = response.Headers.TryGetValues("Server", out var servers) ? string.Join(' ', servers) : null;
        var brief = $"{(int)response.StatusCode}"
            + (retry is not null ? " Retry-After " + Clip(retry, 40) : "")
            + (html ? " HTML" : note is not null ? " " + note : "");
        // The detail adds the media type, the Server header and whether a CF-RAY header was
        // present.
        var detail = brief + ", type " + (type ?? "none")
            + (server is { Length: > 0 } ? ", server " + Clip(server, 40) : "")
            + (response.Headers.Contains("CF-RAY") ? ", cf-ray" : "");
        return new Failure(brief, detail);
    }

    /// <summary>
    /// Checks run from most to least specific: timeout, socket error, native TLS code, TLS
    /// exception, stream error during TLS, then the request error kind.
    /// </summary>
    private static Failure Describe(Exception e)
    {
        var httpError = e as HttpRequestException ?? Inner<HttpRequestException>(e);
        var socket = Inner<SocketException>(e);
        var auth = Inner<AuthenticationException>(e);
        // SocketException derives from Win32Exception, so it is excluded here to find a native TLS
        // error code instead.
        var win32 = Chain(e).OfType<Win32Exception>().FirstOrDefault(x => x is not SocketException);
        var io = Inner<IOException>(e);
        var root = Chain(e).Last();
        var duringTls = httpError?.HttpRequestError == HttpRequestError.SecureConnectionError;

        string what;
        // TaskCanceledException is an OperationCanceledException; caller cancellation is handled
        // before this call, so only the 8 s timeout reaches here.
        if (e is OperationCanceledException)
        {
            what = "timed out";
        }
        else if (socket is not null)
        {
            what = socket.SocketErrorCode switch
            {
                SocketError.ConnectionReset => "connection reset",
                SocketError.ConnectionRefused => "connection refused",
                SocketError.ConnectionAborted => "connection aborted",
                SocketError.TimedOut => "connect timed out",
                SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => "name not resolved",
                SocketError.NetworkDown or SocketError.NetworkUnreachable => "network unreachable",
                SocketError.HostUnreachable => "host unreachable",
                var other => $"socket {other}",
            };
            if (duringTls) what += " during TLS";
        }
        else if (win32 is not null && (auth is not null || duringTls))
        {
            what = $"TLS failed 0x{win32.NativeErrorCode:X8}";
        }
        else if (auth is not null)
        {
            what = "TLS failed";
        }
        else if (io is not null && duringTls)
        {
            // Only the message text tells a closed connection apart from another bad stream during
            // TLS.
            what = io.Message.Contains("EOF", StringComparison.Ordinal)
                || io.Message.Contains("0 bytes", StringComparison.Ordinal)
                || io.Message.Contains("closed", StringComparison.OrdinalIgnoreCase)
                ? "connection closed during TLS"
                : "bad TLS answer";
        }
        else
        {
            // With no HttpRequestException in the chain, the exception's type name is used.
            what = httpError?.HttpRequestError switch
            {
                HttpRequestError.NameResolutionError => "name not resolved",
                HttpRequestError.SecureConnectionError => "TLS failed",
                HttpRequestError.ConnectionError => "connection failed",
                HttpRequestError.ResponseEnded => "connection closed",
                HttpRequestError.ProxyTunnelError => "proxy failed",
                HttpRequestError.HttpProtocolError or HttpRequestError.InvalidResponse => "bad HTTP answer",
                HttpRequestError error => error.ToString(),
                null => e.GetType().Name,
            };
        }

        var detail = what + " (" + e.GetType().Name
            + (httpError is not null ? $" {httpError.HttpRequestError}" : "")
            + (socket is not null ? $", SocketException {socket.SocketErrorCode}" : "")
            + (auth is not null ? ", " + auth.GetType().Name + ": " + Clip(auth.Message.ReplaceLineEndings(" "), 160) : "")
            + (root == e || root == auth || root is SocketException
                ? ""
                : $", {root.GetType().Name}{(root is Win32Exception native ? $" 0x{native.NativeErrorCode:X8}" : "")}: {Clip(root.Message.ReplaceLineEndings(" "), 160)}")
            + ")";
        return new Failure(what, detail);
    }

    /// <summary>
    /// Searches inner exceptions only, never e itself, which is why Describe checks e separately
    /// for HttpRequestException.
    /// </summary>
    private static T? Inner<T>(Exception e) where T : Exception
    {
        for (var inner = e.InnerException; inner is not null; inner = inner.InnerException)
        {
            if (inner is T found) return found;
        }
        return null;
    }

    /// <summary>
    /// Yields e first and the innermost exception last.
    /// </summary>
    private static IEnumerable<Exception> Chain(Exception e)
    {
        for (Exception? x = e; x is not null; x = x.InnerException)
            yield return x;
    }

    /// <summary>
    /// Example: a 200-character message with most 160 keeps 160 characters plus "…".
    /// </summary>
    private static string Clip(string s, int most)
        => s.Length > most ? s[..most] + "…" : s;

    /// <summary>The candidate with the best lyrics for the title and length; failing that, an instrumental within ten seconds of the length.</summary>
    internal static JsonElement? PickBest(IReadOnlyList<JsonElement> candidates, string title,
        double duration)
    {
        // Synced lyrics score 4 and plain 2, with no lyrics excluded; within 3 s of the length
        // adds 3, within 10 s adds 1, and a missing duration counts as 0; a case-insensitive title
        // match adds 2. A synced match 2 s off with the same title scores 9.
        int Score(JsonElement k)
        {
            int score;
            if (Text(k, "syncedLyrics") is { Length: > 0 }) score = 4;
            else if (Text(k, "plainLyrics") is { Length: > 0 }) score = 2;
            else return -1;
            var off = Math.Abs((Number(k, "duration") ?? 0) - duration);
            if (off <= 3) score += 3;
            else if (off <= 10) score += 1;
            if (Text(k, "trackName")?.ToLowerInvariant() == title.ToLowerInvariant()) score += 2;
            return score;
        }

        // OrderByDescending is stable, so tied candidates keep their search order.
        return candidates
            .Select(k => (elem: k, score: Score(k)))
            .Where(x => x.score >= 0)
            .OrderByDescending(x => x.score)
            .Select(x => (JsonElement?)x.elem)
            .FirstOrDefault()
            ?? candidates
                .Where(e => Bool(e, "instrumental") is true
                    && Math.Abs((Number(e, "duration") ?? 0) - duration) <= 10)
                .Select(e => (JsonElement?)e)
                .FirstOrDefault();
    }

    /// <summary>Timed lyrics of the same recording as the untimed ones: same title, main artist and length, mostly the same words, and all matches starting to sing at about the same time.</summary>
    internal static Result? SameRecordingTimed(IReadOnlyList<JsonElement> candidates,
        IReadOnlyList<LyricLine> untimed, string title, string artist, double duration)
    {
        var wantTitle = Words(CleanTitle(title));
        var wantArtist = Words(MainArtist(artist));
        // Without a sendable length or any words in the wanted title or artist, nothing can match.
        if (SentLength(duration) is not long sent || wantTitle.Length == 0 || wantArtist.Length == 0)
            return null;

        var matches = new List<JsonElement>();
        var starts = new List<double>();
        foreach (var candidate in candidates)
        {
            // Compared with the rounded length: for 200 s sent, 201.7 s passes and 202.5 s does
            // not.
            if (Number(candidate, "duration") is not double length || Math.Abs(length - sent) > SameRecording)
                continue;
            if (Words(MainArtist(Text(candidate, "artistName") ?? "")) != wantArtist)
                continue;
            // Titles and artists are compared as lower-cased word lists after cleaning, so
            // punctuation and version tags do not matter.
            if (Words(CleanTitle(Text(candidate, "trackName") ?? "")) != wantTitle)
                continue;
            var parsed = Parse(candidate);
            if (parsed is null || parsed.Status != LyricsStatus.Synced || !SameWords(untimed, parsed.Lines))
                continue;
            if (FirstSung(parsed.Lines) is not double start)
                continue;
            matches.Add(candidate);
            starts.Add(start);
        }

        // All matches must start singing within 1.5 s of each other: starts of 12.0 s and 14.0 s
        // reject every match.
        if (matches.Count == 0 || starts.Max() - starts.Min() > SameStart)
            return null;
        // Every match is synced, so PickBest decides on length and title.
        return PickBest(matches, title, duration) is { } best ? Parse(best) : null;
    }

    /// <summary>
    /// Example: 50 distinct untimed words, 60 timed ones and 35 shared pass (35 ≥ 30 and 35 ≥ 30);
    /// 29 shared fail.
    /// </summary>
    internal static bool SameWords(IReadOnlyList<LyricLine> untimed, IReadOnlyList<LyricLine> timed)
    {
        var mine = WordSet(untimed);
        var theirs = WordSet(timed);
        if (mine.Count == 0 || theirs.Count == 0) return false;
        var shared = mine.Count(theirs.Contains);
        return shared >= WordsFound * mine.Count && shared >= WordsTheirs * theirs.Count;
    }

    /// <summary>
    /// Distinct words only, so repeated lines do not add weight; lines that are just "♪" are
    /// skipped.
    /// </summary>
    private static HashSet<string> WordSet(IReadOnlyList<LyricLine> lines)
        => lines.Where(l => l.Text != "♪").SelectMany(l => Tokens(l.Text)).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The time of the first line with a letter or digit that is not a "♪" line, or null when no
    /// such line exists.
    /// </summary>
    private static double? FirstSung(IReadOnlyList<LyricLine> lines)
        => lines.FirstOrDefault(l => l.Text != "♪" && Tokens(l.Text).Any())?.Time;

    private static string Words(string s) => string.Join(' ', Tokens(s));

    /// <summary>
    /// Splits on every character that is not a letter or digit and lower-cases the rest, so "Don't"
    /// gives "don" and "t".
    /// </summary>
    private static IEnumerable<string> Tokens(string s)
    {
        var word = new StringBuilder();
        foreach (var c in s)
        {
            if (char.IsLetterOrDigit(c))
            {
                word.Append(char.ToLowerInvariant(c));
            }
            else if (word.Length > 0)
            {
                yield return word.ToString();
                word.Clear();
            }
        }
        if (word.Length > 0)
            yield return word.ToString();
    }

    internal static Result? Parse(JsonElement json)
    {
        if (json.ValueKind != JsonValueKind.Object) return null;
        // The instrumental flag wins over any lyrics text the entry also carries.
        if (Bool(json, "instrumental") == true)
            return new Result([], LyricsStatus.Instrumental);
        var synced = Text(json, "syncedLyrics");
        if (synced is { Length: > 0 })
        {
            var parsed = Lrc.Parse(synced);
            // Synced text that yields no lines counts as not found.
            return new Result(parsed, parsed.Count == 0 ? LyricsStatus.NotFound : LyricsStatus.Synced);
        }
        var plain = Text(json, "plainLyrics");
        if (plain is { Length: > 0 })
        {
            // Word tags are stripped and empty lines dropped before each line is built from its
            // position, -1 and its text.
            var lines = Lrc.SplitLines(plain)
                .Select(Lrc.WithoutWordTags).Where(l => l.Length > 0)
                .Select((l, i) => new LyricLine(i, -1, l)).ToList();
            return new Result(lines, LyricsStatus.Plain);
        }
        return new Result([], LyricsStatus.NotFound);
    }

    /// <summary>
    /// A missing property or one of another JSON kind gives null rather than throwing.
    /// </summary>
    private static string? Text(JsonElement e, string name)
        => e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static double? Number(JsonElement e, string name)
        => e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : null;

    private static bool? Bool(JsonElement e, string name)
        => e.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    /// <summary>
    /// Step names the lookup step that produced the result; LengthMatched says whether the length
    /// was part of the match.
    /// </summary>
    public sealed record Result(IReadOnlyList<LyricLine> Lines, LyricsStatus Status, string Step = "none",
        bool LengthMatched = false);

    /// <summary>
    /// Short goes into results after "unreachable: "; Detail goes only into the log.
    /// </summary>
    private sealed record Failure(string Short, string Detail);

    /// <summary>
    /// Json holds a value only when Answer is Found.
    /// </summary>
    private readonly record struct Reply(Answer Answer, JsonElement Json = default, Failure? Why = null);

    /// <summary>
    /// Missing covers a 404, a refusal or a request not sent for blank input; Failed covers
    /// everything else that gave no usable answer.
    /// </summary>
    private enum Answer
    {
        Found,
        Missing,
        Failed,
    }
}
