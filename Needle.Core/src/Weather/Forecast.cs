/*
 * Holds one provider's hourly forecast and answers questions about it relative to a given moment.
 * Parse builds it from MET Norway compact JSON, Demo builds fixed hours, and ToJson/FromJson
 * round-trip it. Now, Upcoming, Range and Summary all filter the same Hours list by time and rely
 * on it being in ascending time order. Summary combines Now with each hour's Wet flag and the
 * Clock formatter. Parse and FromJson return null on the malformed input they catch instead of
 * throwing.
 */
using System.Text.Json;

namespace Needle.Weather
{
    /// <summary>A forecast: ONE provider, kept whole, assembled at request time. No merging, no resampling.</summary>
    public sealed record Forecast(string Place, DateTimeOffset Fetched, IReadOnlyList<ForecastHour> Hours)
    {
        /// <summary>The hour containing <paramref name="date"/> (or the last before it). Never invents data.</summary>
        public ForecastHour? Now(DateTimeOffset date) =>
            Hours.LastOrDefault(h => h.Time <= date) ?? Hours.FirstOrDefault();

        /// <summary>
        /// Only hours strictly after from count, so the hour Now returns is left out; a count of
        /// zero or less gives an empty list.
        /// </summary>
        public IReadOnlyList<ForecastHour> Upcoming(int count, DateTimeOffset from) =>
            Hours.Where(h => h.Time > from).Take(count).ToList();

        public (double High, double Low)? Range(DateTimeOffset from)
        {
            // The window starts an hour early so the hour already under way is included: from
            // 14:30 keeps hours stamped 14:00 today through 14:00 tomorrow.
            var day = Hours.Where(h => h.Time >= from.AddHours(-1) && h.Time < from.AddDays(1))
                           .Select(h => h.Temp).ToList();
            // Null when no hour falls in the window; otherwise the tuple is (max, min).
            return day.Count == 0 ? null : (day.Max(), day.Min());
        }

        /// <summary>One plain line about *now*: "Rain until 3 PM" or "No rain soon".</summary>
        public string Summary(DateTimeOffset date, bool hour24)
        {
            // Now falls back to the first hour, so this returns an empty string only when Hours is
            // empty.
            if (Now(date) is not { } now) return "";
            // Looks ahead up to 12 hours, excluding both the current moment and the 12-hour mark.
            var ahead = Hours.Where(h => h.Time > date && h.Time < date.AddHours(12)).ToList();
            if (now.Wet)
            {
                var kind = Kind(now.Symbol);
                // While wet, the first dry hour ends the spell: rain at 13:00 and 14:00 and dry at
                // 15:00 gives "Rain until 3:00 PM" in 12-hour mode, and no dry hour within 12
                // hours gives "Rain for hours".
                return ahead.Where(h => !h.Wet).Cast<ForecastHour?>().FirstOrDefault() is { } stop
                    ? $"{kind} until {Clock(stop.Time, hour24)}"
                    : $"{kind} for hours";
            }
            // While dry, the kind comes from the first wet hour ahead, not from the current hour.
            return ahead.Where(h => h.Wet).Cast<ForecastHour?>().FirstOrDefault() is { } start
                ? $"{Kind(start.Symbol)} at {Clock(start.Time, hour24)}"
                : "No rain soon";
        }

        /// <summary>
        /// The checks run in order, so a symbol containing both "snow" and "thunder" yields "Snow",
        /// and any symbol matching none of them yields "Rain".
        /// </summary>
        private static string Kind(string symbol) => symbol switch
        {
            _ when symbol.Contains("snow") => "Snow",
            _ when symbol.Contains("sleet") => "Sleet",
            _ when symbol.Contains("thunder") => "Storms",
            _ when symbol.Contains("showers") => "Showers",
            _ => "Rain",
        };

        /// <summary>
        /// Converts to the machine's local zone first; invariant culture keeps the AM/PM markers in
        /// English whatever the user's locale.
        /// </summary>
        public static string Clock(DateTimeOffset t, bool hour24) =>
            hour24 ? t.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                   : t.ToLocalTime().ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Hour only, such as "15" or "3 PM".
        /// </summary>
        public static string Hour(DateTimeOffset t, bool hour24) =>
            hour24 ? t.ToLocalTime().ToString("HH", System.Globalization.CultureInfo.InvariantCulture)
                   : t.ToLocalTime().ToString("h tt", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Deterministic data for screenshots.</summary>
        public static Forecast Demo(DateTimeOffset now)
        {
            // Truncates to the start of the current hour and keeps the offset, so the demo hours
            // fall on the hour.
            var start = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, 0, 0, now.Offset);
            var plan = new (double Temp, string Symbol)[]
            {
                (14, "partlycloudy_day"), (15, "partlycloudy_day"), (15, "cloudy"), (13, "lightrain"),
                (12, "rain"), (12, "rain"), (12, "cloudy"), (11, "fair_day"),
                (10, "clearsky_night"), (9, "clearsky_night"), (8, "clearsky_night"), (8, "partlycloudy_night"),
            };
            // Symbols containing "rain" get 0.8 of precipitation, which is enough to make those
            // hours Wet.
            var hours = plan.Select((s, i) =>
                new ForecastHour(start.AddHours(i), s.Temp, s.Symbol, s.Symbol.Contains("rain") ? .8 : 0)).ToList();
            return new Forecast("Berlin", now, hours);
        }

        /// <summary>MET Norway's locationforecast/2.0/compact, one hour at a time, untouched.</summary>
        public static Forecast? Parse(string json, string place, DateTimeOffset fetched)
        {
            // Only the four caught exception types turn into null; any other exception propagates.
            try
            {
                using var doc = JsonDocument.Parse(json);
                var hours = new List<ForecastHour>();
                foreach (var s in doc.RootElement.GetProperty("properties").GetProperty("timeseries").EnumerateArray())
                {
                    var time = s.GetProperty("time").GetString();
                    // A time without an offset is read as UTC; entries whose time does not parse
                    // are skipped.
                    if (!DateTimeOffset.TryParse(time, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AssumeUniversal, out var t)) continue;
                    var data = s.GetProperty("data");
                    // Entries without an air temperature are skipped.
                    if (!data.GetProperty("instant").GetProperty("details").TryGetProperty("air_temperature", out var temp)) continue;
                    // Entries without next_1_hours are skipped, so every kept hour has a one-hour
                    // symbol.
                    if (!data.TryGetProperty("next_1_hours", out var next)) continue;
                    var symbol = next.GetProperty("summary").GetProperty("symbol_code").GetString() ?? "";
                    // Missing precipitation counts as 0.
                    var rain = next.TryGetProperty("details", out var d) && d.TryGetProperty("precipitation_amount", out var r)
                        ? r.GetDouble() : 0;
                    hours.Add(new ForecastHour(t, temp.GetDouble(), symbol, rain));
                }
                // Null when no entry survived the filters.
                return hours.Count == 0 ? null : new Forecast(place, fetched, hours);
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or
                                          InvalidOperationException or FormatException) { return null; }
        }

        public string ToJson() => JsonSerializer.Serialize(this, ForecastJson.Default.Forecast);

        public static Forecast? FromJson(string json)
        {
            // Only a JsonException becomes null; other exceptions propagate.
            try { return JsonSerializer.Deserialize(json, ForecastJson.Default.Forecast); }
            catch (JsonException) { return null; }
        }
    }

    public sealed record ForecastHour(DateTimeOffset Time, double Temp, string Symbol, double Rain)
    {
        /// <summary>
        /// Either test is enough: "lightrain" with 0 precipitation is wet, while "cloudy" with 0.05
        /// is dry.
        /// </summary>
        public bool Wet => Rain >= .1 || new[] { "rain", "snow", "sleet", "drizzle" }.Any(Symbol.Contains);
    }
}
