namespace Needle.Weather;

/// <summary>What is falling. Listed in severity order.</summary>
public enum PrecipKind { None = 0, Rain = 1, Snow = 2, Sleet = 3 }

/// <summary>
/// What is falling now, in the form the drawing engine uses.
/// </summary>
public sealed record Precip(PrecipKind Kind, double Intensity, bool Thunder)
{
    /// <summary>
    /// The shared "nothing falling" value that every fail-closed path returns, so callers can test
    /// Falling or compare against it.
    /// </summary>
    public static readonly Precip Dry = new(PrecipKind.None, 0, false);

    /// <summary>A Kind that falls at no intensity is not falling.</summary>
    public bool Falling => Kind != PrecipKind.None && Intensity > 0;
}

/// <summary>
/// met.no writes symbols such as "lightrain" and "heavysnowshowersandthunder_day": how big a
/// drop, and what it does. <c>Now</c> fails closed: a forecast we can no longer vouch for
/// must not keep drawing rain on the screen, so anything two hours old or more falls back
/// to <c>Dry</c>.
/// </summary>
public static class Precipitation
{
    public const double Light = 0.45;
    public const double Plain = 0.70;
    public const double Heavy = 1.00;

    public static readonly TimeSpan Stale = TimeSpan.FromHours(2);

    /// <summary>Snow together with rain or drizzle on one symbol counts as sleet.</summary>
    public static Precip Of(string? symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol)) return Precip.Dry;
        // Only the part before the first underscore is kept, so "heavysnowshowersandthunder_day"
        // and "heavysnowshowersandthunder_night" read alike.
        string s = symbol.Trim().ToLowerInvariant().Split('_')[0];  // drop day/night/polar

        bool snow = s.Contains("snow");
        bool sleet = s.Contains("sleet");
        bool water = s.Contains("rain") || s.Contains("drizzle");

        // Sleet wins over snow and snow over rain, so a symbol naming both snow and rain never
        // draws as pure snow.
        PrecipKind kind = sleet || (snow && water) ? PrecipKind.Sleet : snow ? PrecipKind.Snow : water ? PrecipKind.Rain : PrecipKind.None;
        bool thunder = s.Contains("thunder");
        // A symbol that names only thunder still draws rain rather than dry.
        if (kind == PrecipKind.None && thunder) kind = PrecipKind.Rain;   // thunder implies water
        if (kind == PrecipKind.None) return Precip.Dry;

        // Drizzle always counts as light, whatever its prefix, while "heavy" needs to be the
        // prefix, so "lightrainshowers" is 0.45 and "rainshowers" is 0.70.
        double intensity = s.StartsWith("light", StringComparison.Ordinal) || s.Contains("drizzle") ? Light
                         : s.StartsWith("heavy", StringComparison.Ordinal)                           ? Heavy
                         : Plain;

        return new Precip(kind, intensity, thunder);
    }

    /// <summary>
    /// What the engine asks every frame: the symbol of the hour <c>Forecast.Now</c> reports,
    /// or <c>Dry</c> when there is none or it is <c>Stale</c>.
    /// </summary>
    public static Precip Now(Forecast? forecast, DateTimeOffset now)
    {
        // The age is measured from the start of the held hour, so an hour that began at 10:00 is
        // dropped at 12:00 sharp.
        if (forecast?.Now(now) is not { } h || now - h.Time >= Stale) return Precip.Dry;
        return Of(h.Symbol);
    }

    /// <summary>
    /// When the reading stops being current: the next hour on the list, or when
    /// <c>Stale</c> drops this one, whichever comes first, or null when nothing is
    /// coming. The engine wakes at this moment so the drops start and stop where the
    /// report says, not between ticks.
    /// </summary>
    public static DateTimeOffset? NextLook(Forecast? forecast, DateTimeOffset now)
    {
        if (forecast is null) return null;
        // The first hour strictly after now; an hour starting exactly now is the held one, not the
        // next.
        DateTimeOffset? next = forecast.Hours.FirstOrDefault(h => h.Time > now)?.Time;

        // Staleness matters only while the held hour has started and is not yet stale.
        if (forecast.Now(now) is { } held && held.Time <= now && held.Time + Stale > now
            && (next is null || held.Time + Stale < next))
            next = held.Time + Stale;

        // Null only when no later hour is listed and the held hour is absent or already stale.
        return next;
    }
}

/// <summary>
/// One drop or one flake at one moment: where it is and how it looks. Everything here
/// is a pure function of its inputs, so two machines agree pixel for pixel.
/// </summary>
public readonly record struct Particle(
    bool Flake,
    double X0,        // horizontal anchor, pixels
    double Phase,     // 0..1, where in its own fall the particle is at time 0
    double Rate,      // descent, whole falls per second
    double Length,    // a drop's streak or a flake's size, pixels
    double Width,     // stroke, pixels (0 for a flake)
    double Opacity,
    double Sway,      // a flake's side-to-side amplitude, pixels
    double SwayRate,  // whole waves per second
    double SwayPhase);

/// <summary>
/// Where every drop of a precipitation is, at any moment in the loop.
///
/// The whole loop is deterministic: a SplitMix64 stream seeded by a seed number lays out
/// every particle, and every rate is a whole number of cycles per <see cref="Loop"/>, so
/// X(0) and X(600) are the same frame. Drops fall along <see cref="Slant"/>; flakes fall
/// straight and sway.
///
/// Never Random, never the wall clock: the same report draws the same storm on every
/// machine.
/// </summary>
public static class WeatherParticles
{
    public const double Loop = 600;
    public const double Fps = 30;

    /// <summary>Horizontal travel per pixel of fall.</summary>
    public const double Slant = 0.20;

    // Drops and flakes per 1920x1080 screen, at intensity 1.
    public const int RainPerScreen = 190;
    public const int SnowPerScreen = 220;

    /// <summary>The time one frame of the loop draws at.</summary>
    public static double Frame(double t) => Math.Floor(t * Fps) / Fps;

    /// <summary>How many drops and flakes the screen gets.</summary>
    public static (int Rain, int Snow) Count(Precip p, double width, double height)
    {
        // Area-proportional, capped at four screens.
        if (!p.Falling || width <= 0 || height <= 0) return (0, 0);
        
        // Scale is screen area over one 1920x1080 screen, so 3840x2160 gives 4 and anything larger
        // still gives 4.
        double scale = Math.Min(width * height / (1920.0 * 1080.0), 4);
        double strength = Math.Clamp(p.Intensity, 0, 1);
        // At intensity 0.70 on one screen: rain 133 drops, snow 154 flakes.
        int rain = (int)Math.Round(RainPerScreen * strength * scale);
        int snow = (int)Math.Round(SnowPerScreen * strength * scale);

        // The clamp floors keep even light weather visible on a small window; sleet gets fewer of
        // each, 60% rain and 45% snow, so the mix is not denser than either alone.
        return p.Kind switch
        {
            PrecipKind.Rain => (Math.Clamp(rain, 12, 400), 0),
            PrecipKind.Snow => (0, Math.Clamp(snow, 12, 320)),
            PrecipKind.Sleet => (Math.Clamp((int)Math.Round(rain * 0.6), 8, 260),
                                 Math.Clamp((int)Math.Round(snow * 0.45), 6, 160)),
            _ => (0, 0),
        };
    }

    public static IReadOnlyList<Particle> Make(Precip p, double width, double height, int seed = 1)
    {
        (int rain, int snow) = Count(p, width, height);

        var list = new List<Particle>(rain + snow);
        // Seeds are spread by the golden-ratio multiplier so neighbouring seeds start far apart in
        // the stream; the ulong product wraps rather than overflowing.
        var r = new SplitMix((ulong)seed * 0x9E3779B97F4A7C15UL + 7);

        // The draw order below is part of the layout: adding or reordering a Next call moves every
        // later particle.
        for (int i = 0; i < rain; i++)
        {
            // One draw sets the drop: longer drops fall faster, draw wider and show brighter.
            double f = r.Next();
            double size = 14 + 26 * f;
            double speed = (1100 + 900 * f) * (0.85 + 0.30 * p.Intensity);
            // A drop travels its own length past the bottom so it leaves fully before reappearing
            // above the top.
            double yTravel = height + size;                        // off-screen at both ends
            // Rounded to whole cycles per Loop so the drop is back at its phase when the loop
            // wraps.
            double cycle = Whole(speed / yTravel);
            list.Add(new Particle(
                false,
                r.Next() * (width + Slant * yTravel) - Slant * yTravel,
                r.Next(),
                cycle,
                size,
                1 + 1.2 * f,
                0.20 + 0.38 * f,
                0, 0, 0));
        }

        for (int i = 0; i < snow; i++)
        {
            // Size grows as k to the power 1.5, so most flakes are small and few are large.
            double k = r.Next();
            double size = 5 + 10 * k * Math.Sqrt(k);

            // Bigger flakes sink faster, show brighter and sway wider.
            double speed = 34 + 70 * k;
            list.Add(new Particle(
                true,
                r.Next() * width,
                r.Next(),
                Whole(speed / (height + size)),
                size,
                0,
                0.55 + 0.40 * k,
                6 + 18 * k,
                Whole(1.0 / (2.6 + 2.4 * r.Next())),   // sway is a whole number of cycles too
                r.Next()));
        }

        return list;
    }

    /// <summary>Where one particle is drawn at time <paramref name="t"/>, in pixels.</summary>
    public static (double X, double Y) At(Particle q, double t, double height)
    {
        // For drops, X follows the fall with the slant, so X moves Slant pixels for every pixel of
        // Y.
        if (!q.Flake)
        {
            double yTravel = height + q.Length;
            // Fraction keeps the position in 0..1 whatever t is, so the loop wraps without a jump.
            double fall = Fraction(q.Phase + t * q.Rate);      // 0..1, falling forward in time
            return (q.X0 + Slant * fall * yTravel, fall * yTravel - q.Length);
        }

        double flightLength = height + q.Length;
        double drift = Fraction(q.Phase + t * q.Rate);
        double waver = q.Sway * Math.Sin(2 * Math.PI * (t * q.SwayRate + q.SwayPhase));
        // The flake's X is its centre, so half its size is taken off to get the drawing corner.
        return (q.X0 + waver - q.Length / 2, drift * flightLength - q.Length);
    }

    /// <summary>The fall direction as degrees from straight down: the slant.</summary>
    public static double RainAngle => -Math.Atan(Slant) * 180.0 / Math.PI;

    /// <summary>The per-second rate rounded to a whole number of cycles per loop, at least
    /// one, so every particle ends the loop exactly where it began.</summary>
    public static double Whole(double perSecond) => Math.Max(1, Math.Round(perSecond * Loop)) / Loop;

    /// <summary>
    /// Unlike a cast, Floor keeps this in [0,1) for negative v too.
    /// </summary>
    private static double Fraction(double v) => v - Math.Floor(v);

    /// <summary>
    /// SplitMix64. Used directly rather than through System.Random so the layout is
    /// <b>identical on every machine and every runtime</b>: a published algorithm
    /// whose 64-bit wraparound is specified.
    /// </summary>
    private struct SplitMix(ulong state)
    {
        private ulong s = state;

        public double Next()
        {
            unchecked
            {
                // State advances before mixing, so the first value already comes from seed plus
                // one step.
                ulong z = s += 0x9E3779B97F4A7C15UL;                 // steps by the odd 64-bit golden ratio
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                // 53 bits fill a double's mantissa exactly, so the result is never 1.0.
                return ((z ^ (z >> 31)) >> 11) * (1.0 / (1UL << 53));   // top 53 bits read as a fraction in [0,1)
            }
        }
    }
}
