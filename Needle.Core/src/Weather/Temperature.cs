namespace Needle.Weather
{
    /// <summary>°C to °F when the user asks for it.</summary>
    public static class Temperature
    {
        // Regions like POSIX or C._UTF-8 have no country and throw. Metric is the default, so fall back to it.
        private static bool SafeMetric()
        {
            try { return System.Globalization.RegionInfo.CurrentRegion.IsMetric; }
            catch (ArgumentException) { return true; }
        }

        public static bool Fahrenheit { get; set; } = !SafeMetric();

        /// <summary>
        /// Rounds half away from zero: 20.5 °C shows 21°, -0.5 °C shows -1°, and 20 °C in
        /// Fahrenheit 68°.
        /// </summary>
        public static string Text(double celsius) =>
            $"{(int)Math.Round(Fahrenheit ? celsius * 9 / 5 + 32 : celsius, MidpointRounding.AwayFromZero)}°";
    }
}
