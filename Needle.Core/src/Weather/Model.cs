using System.Globalization;

namespace Needle.Weather;

/// <summary>Where the panel is in its life. Failed means no cache and no answer.</summary>
public enum WeatherStatus { Idle, Locating, NoLocation, Loading, Ready, Failed }

/// <summary>A resolved location and the name it is shown under.</summary>
public sealed record Place(double Latitude, double Longitude, string Name);

public static class WeatherNames
{
    /// <summary>
    /// Shared as a constant so callers can compare against the caption without retyping it.
    /// </summary>
    public const string NoLocation = "noLocation";

    public static string Of(WeatherStatus s) => s switch
    {
        WeatherStatus.Locating   => "locating",
        WeatherStatus.NoLocation => NoLocation,
        WeatherStatus.Loading    => "loading",
        WeatherStatus.Ready      => "ready",
        WeatherStatus.Failed     => "failed",
        _ => "idle",
    };
}

/// <summary>
/// Keeps the forecast the panel shows: resolves the place from the typed city or the
/// device location, fetches met.no's forecast for it, and reports every status change.
/// </summary>
public sealed class WeatherModel
{
    /// <summary>
    /// A held forecast younger than this is not refetched unless the refresh is forced.
    /// </summary>
    public static readonly TimeSpan Fresh = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(10);

    private readonly IWeatherPlatform source;
    private readonly Func<DateTimeOffset> clock;

    /// <summary>
    /// Bumped on every city change; a run compares its captured value to this to know it has been
    /// superseded.
    /// </summary>
    private int round;

    public WeatherModel(IWeatherPlatform platform, Func<DateTimeOffset> now)
    {
        source = platform;
        clock = now;
        City = "";
        // Requests to met.no must carry an identifying user agent.
        UserAgent = NeedleIdentity.UserAgent;
    }

    public Forecast? Forecast { get; private set; }
    public WeatherStatus Status { get; private set; }
    
    /// <summary>
    /// A saved city, else empty for the device location.
    /// </summary>
    public string City { get; set; }
    
    public string UserAgent { get; set; }

    /// <summary>
    /// Raised on every status change: a fetch can run for seconds, and without this the
    /// panel would sit on its last caption until the next drawn frame happened to notice.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// What makes the last fetch outlive this process. Set by the caller, not called by
    /// <see cref="Restore"/>, so it does not fire for what it restores.
    /// </summary>
    public Action<Forecast>? Save { get; set; }

    /// <summary>
    /// A saved forecast. Whatever it holds is shown at once and the refresh replaces it.
    /// </summary>
    public void Restore(Forecast? kept)
    {
        // A null saved forecast leaves what is shown untouched and raises nothing.
        if (kept is null) return;
        Forecast = kept;
        Changed?.Invoke();
    }

    /// <summary>
    /// The city changed. A new round starts, so a fetch still in flight for the old city
    /// can no longer change what is shown, and the new city is fetched at once.
    /// </summary>
    public Task CityChanged(string city)
    {
        City = city;
        // Status is reset first so the Locating/Loading guard in Refresh does not block the forced
        // fetch for the new city.
        Status = WeatherStatus.Idle;
        round++;
        return Refresh(force: true);
    }

    /// <summary>
    /// Resolve, then fetch, unless a forecast younger than <see cref="Fresh"/> is held.
    /// One run at a time, and only the latest round may change what is shown.
    /// </summary>
    public async Task Refresh(bool force = false, CancellationToken cancel = default)
    {
        if (!force
            && Forecast is { } held
            && clock() - held.Fetched < Fresh)
            return;
        // A Task per second would stack while the network is slow and then show
        // whichever answer is slowest: the round alone cannot cancel in-flight work.
        if (Status is WeatherStatus.Locating or WeatherStatus.Loading) return;

        // Captured before any await so every later check compares against the round this run
        // started in.
        int mine = round;
        // An empty or blank City means use the device location.
        string typed = City.Trim();  // a name first, the device location otherwise

        Set(WeatherStatus.Locating);

        try
        {
            // A geocoder or locator failure is recoverable like a fetch failure: what
            // is already shown stays. OperationCanceledException is the one that must
            // still propagate, and OperationCanceledException IS-A Exception: an
            // unconditional catch would swallow the caller's cancellation.
            Place? place;
            try { place = typed.Length > 0 ? await source.GeocodeAsync(typed, cancel) : await source.LocateAsync(cancel); }
            catch (Exception e) when (e is not OperationCanceledException) { place = null; }

            // A city change during the lookup means this result belongs to the old city and must
            // not be shown.
            if (mine != round) return;  // superseded while it was looked up
            if (place is null)
            {
                // Auto that cannot locate keeps what is shown; otherwise there is no
                // place to show weather for.
                Set(typed.Length == 0 && Forecast is not null ? WeatherStatus.Ready : WeatherStatus.NoLocation);
                return;
            }

            // What the typed name is called, title-cased, rather than the provider's reply.
            string name = typed.Length > 0
                ? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(typed.ToLowerInvariant())
                : place.Name;

            // The round is passed on so the fetch can make the same superseded check after its own
            // await.
            await Fetch(place, name, mine, cancel);
        }
        finally
        {
            // Only the round that started may decide the outcome. A run that ends still
            // Locating or Loading, as a cancelled one does, settles on Ready or Failed;
            // every recoverable early return sets its own status.
            if (mine == round && Status is WeatherStatus.Locating or WeatherStatus.Loading)
                Set(Forecast is null ? WeatherStatus.Failed : WeatherStatus.Ready);
        }
    }

    /// <summary>
    /// The forecast URL for a place, coordinates at two decimals in invariant text.
    /// </summary>
    public static Uri Url(double lat, double lon) =>
        new (FormattableString.Invariant(
            $"https://api.met.no/weatherapi/locationforecast/2.0/compact?lat={lat:0.00}&lon={lon:0.00}"));

    private async Task Fetch(Place place, string name, int mine, CancellationToken cancel)
    {
        Set(WeatherStatus.Loading);

        // A throttle or outage is exactly when the cache earns its keep; any link fault
        // otherwise. OperationCanceledException still propagates, same reasoning as above.
        string? body;
        try { body = await source.GetAsync(Url(place.Latitude, place.Longitude), UserAgent, cancel); }
        catch (Exception e) when (e is not OperationCanceledException) { body = null; }

        // Checked after the await for the same reason as in Refresh: a newer round owns the
        // screen.
        if (mine != round) return;

        // The fetch time stamped on the forecast comes from the injected clock, which drives the
        // Fresh check.
        Forecast? got = body is null ? null : Forecast.Parse(body, name, clock());
        if (got is null)
        {
            // Nothing usable came back: keep what is shown, or fail when there is none.
            Set(Forecast is null ? WeatherStatus.Failed : WeatherStatus.Ready);

            return;
        }

        // The forecast is replaced before Save runs, so a failing Save can never undo what is
        // shown.
        Forecast = got;

        // Persisting is best-effort: the answer is already on screen.
        try { Save?.Invoke(got); }
        catch (Exception) { }

        Set(WeatherStatus.Ready);
    }

    private void Set(WeatherStatus s)
    {
        // Every status change raises Changed, even a repeat of the same status.
        Status = s;
        Changed?.Invoke();
    }
}
