/*
 * Maps a weather symbol code to an SF Symbols name, using the day or night suffix and the part of
 * the code before the first underscore. Sunny checks one of these output names.
 */
namespace Needle.Weather
{
    /// <summary>MET symbol_code → SF Symbols name.</summary>
    public static class WeatherSymbol
    {
        public static string Of(string code)
        {
            // Polar twilight counts as night; a code with neither suffix gets the day icon.
            var night = code.EndsWith("_night") || code.EndsWith("_polartwilight");
            // For example, "lightrain_day" becomes "lightrain".
            var kind = code.Split('_')[0];                            // strip any modifier
            // Order matters: thunder beats sleet, sleet beats snow, and showers beats heavy rain,
            // so a kind containing "heavyrainshowers" gets the sun or moon shower icon. The exact
            // names are matched only after all the substring tests.
            return kind switch
            {
                _ when kind.Contains("thunder") => "cloud.bolt.rain.fill",
                _ when kind.Contains("sleet") => "cloud.sleet.fill",
                _ when kind.Contains("snow") => kind.Contains("showers")
                    ? (night ? "cloud.moon.rain.fill" : "cloud.sun.rain.fill")
                    : "cloud.snow.fill",
                _ when kind.Contains("showers") => night ? "cloud.moon.rain.fill" : "cloud.sun.rain.fill",
                _ when kind.Contains("heavyrain") => "cloud.heavyrain.fill",
                _ when kind.Contains("rain") => kind.StartsWith("light") ? "cloud.drizzle.fill" : "cloud.rain.fill",
                "clearsky" => night ? "moon.stars.fill" : "sun.max.fill",
                "fair" => night ? "moon.fill" : "sun.min.fill",
                "partlycloudy" => night ? "cloud.moon.fill" : "cloud.sun.fill",
                "fog" => "cloud.fog.fill",
                _ => "cloud.fill",                                                 // cloudy, and the honest fallback
            };
        }

        /// <summary>Whether the symbol name shows the sun.</summary>
        public static bool Sunny(string sf) => sf is "sun.max.fill" or "sun.min.fill";
    }
}
