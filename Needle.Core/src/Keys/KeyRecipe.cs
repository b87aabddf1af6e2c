namespace Needle.Keys;

/// <summary>
/// A recipe for synthesising a key sound: sums of exponentially-decaying partials plus
/// short coloured-noise bursts, rendered into one float buffer. Same inputs give the same
/// buffer.
/// </summary>
/// <param name="Tones">Enduring partials: frequency, decay time, amplitude at onset.</param>
/// <param name="Bursts">Noise gusts: amplitude, decay, colour filters, onset.</param>
/// <param name="Length">Rendered length in seconds.</param>
/// <param name="Gain">Peak amplitude after normalisation.</param>
public sealed record KeyRecipe(
    IReadOnlyList<KeyRecipe.Tone> Tones,
    IReadOnlyList<KeyRecipe.Burst> Bursts,
    double Length,
    double Gain)
{
    public sealed record Tone(double Freq, double Decay, double Amp, double At = 0);

    /// <param name="Low">Low-pass corner for this burst, or null for no low-pass.</param>
    /// <param name="High">High-pass corner for this burst, or null for no high-pass.</param>
    public sealed record Burst(double Amp, double Tau, double? Low = null, double? High = null, double At = 0);

    /// <summary>Five pitch rungs, 2.5% apart.</summary>
    public static readonly double[] Pitches = [0.95, 0.975, 1.0, 1.025, 1.05];

    /// <summary>
    /// Every sample index and filter coefficient assumes this rate, and recordings are read at it
    /// too.
    /// </summary>
    public const int Rate = 48000;

    /// <summary>
    /// The recipe played faster or slower, softer or louder, without being re-picked.
    /// </summary>
    public KeyRecipe Scaled(double pitch, double decay = 1, double gain = 1) => this with
    {
        Tones = [.. Tones.Select(t => t with { Freq = t.Freq * pitch, Decay = t.Decay * decay })],
        Length = Length * decay,
        Gain = Gain * gain,
    };

    /// <summary>
    /// The press sound: a body, a few struck-plate partials, and a short noise burst.
    /// <see cref="For"/> gives the wide and space keys their own recipe.
    /// </summary>
    public static KeyRecipe Press(KeyProfile p) => p == KeyProfile.Thocky
        ? new([
            new Tone(150, 0.020, 1.0),
            new Tone(330, 0.013, 0.55),
            new Tone(780, 0.007, 0.30),
            new Tone(2100, 0.003, 0.15),
        ], [new Burst(0.6, 0.0015, Low: 3000)], 0.09, 0.55)
        : new([
            new Tone(3800, 0.003, 0.5),
            new Tone(620, 0.008, 0.35),
            new Tone(1900, 0.004, 0.25),
            new Tone(4600, 0.0025, 0.4, At: 0.009),
        ], [new Burst(0.8, 0.0007, High: 2500), new Burst(0.55, 0.0006, High: 3000, At: 0.009)],
            0.06, 0.5);

    /// <summary>
    /// The release sound. Lighter by design: the release is the quieter event.
    /// </summary>
    public static KeyRecipe Release(KeyProfile p) => p == KeyProfile.Thocky
        ? new([
            new Tone(420, 0.006, 0.4),
            new Tone(1300, 0.004, 0.3),
        ], [new Burst(0.35, 0.0009, Low: 4500)], 0.04, 0.22)
        : new([new Tone(4200, 0.002, 0.3)], [new Burst(0.45, 0.0006, High: 3000)], 0.03, 0.3);

    /// <summary>
    /// The recipe a key actually plays. The space bar is longer and deeper; wide keys sit
    /// between the letters and space.
    /// </summary>
    public static KeyRecipe For(KeyProfile p, KeyKind kind, bool press)
    {
        var recipe = press ? Press(p) : Release(p);
        switch (kind)
        {
            case KeyKind.Space:
            {
                {
                    // Pitch 0.75 and decay 1.4 stretch Length too, so a 0.09 s press becomes 0.126
                    // s.
                    var body = recipe.Scaled(0.75, 1.4, 1.15);
                    if (press)
                    {
                        // Only the press gains the extra thud; the space release is just the
                        // scaled release.
                        body = body with
                        {
                            // The bar's own material: a band-limited thud under the plate.
                            Bursts = [.. body.Bursts, new Burst(0.25, 0.0012, Low: 3000, High: 800, At: 0.006)],
                        };
                    }
                    return body;
                }
            }
            case KeyKind.Wide:
                return recipe.Scaled(0.88, 1.15, 1.1);
            default:
                return recipe;
        }
    }

    /// <summary>
    /// Deterministic render. <paramref name="seed"/> keeps the noise identical between runs.
    /// </summary>
    public float[] Render(double pitch, uint seed)
    {
        // Length is truncated, so 0.09 s gives 4320 samples; a zero or negative length renders an
        // empty buffer.
        int n = (int)(Length * Rate);
        if (n <= 0) return [];
        var signal = new double[n];

        foreach (var t in Tones)
        {
            // A tone starting after Length adds nothing because the loop never runs.
            int start = (int)(t.At * Rate);
            // Radians per sample; the pitch rung multiplies frequency here, so one recipe renders
            // all five takes.
            double w = 2 * Math.PI * t.Freq * pitch / Rate;
            for (int i = start; i < n; i++)
            {
                double age = (i - start) / (double)Rate;
                signal[i] += t.Amp
                    * Math.Sin(w * (i - start))
                    * Math.Exp(-age / t.Decay);
            }
        }

        // Linear congruential noise: deterministic everywhere, statistical quality not needed.
        uint state = seed;
        foreach (var b in Bursts)
        {
            int start = (int)(b.At * Rate);
            // One-pole colour filters, coefficient = 1 - e^(-2*pi*f/fs).
            double? a1 = b.Low is double lo ? 1 - Math.Exp(-2 * Math.PI * lo / Rate) : null;
            double? a2 = b.High is double hi ? 1 - Math.Exp(-2 * Math.PI * hi / Rate) : null;
            // Filter state restarts per burst, so one burst's colour never bleeds into the next.
            double y1 = 0, lp = 0;

            for (int i = start; i < n; i++)
            {
                double age = (i - start) / (double)Rate;
                // Stop ten time constants in, when the envelope e^-10 is under 0.005% of onset, so
                // long recipes skip inaudible noise.
                if (age > b.Tau * 10) break;

                state = state * 1664525u + 1013904223u;
                // The top 23 bits of the state divided by 2^23 give [0,1), then mapped to [-1,1);
                // the low LCG bits repeat too quickly to use.
                double x = (state >> 9) / 8388608.0 * 2 - 1;

                if (a1 is double c1) { lp += c1 * (x - lp); x = lp; }
                // Subtracting the one-pole output turns it into a high-pass; with both corners
                // set, the low-pass runs first, giving a band.
                if (a2 is double c2) { y1 += c2 * (x - y1); x -= y1; }

                signal[i] += b.Amp * x * Math.Exp(-age / b.Tau);
            }
        }

        // Scaling by the peak makes Gain the absolute peak regardless of how many partials sum up.
        double peak = signal.Max(Math.Abs);
        // The floor stops a silent render from dividing by zero; such a buffer stays all zeros.
        double scale = Gain / Math.Max(peak, 1e-6);
        var output = new float[n];
        for (int i = 0; i < n; i++)
        {
            // Linear attack over 12 samples: the cheapest possible de-clicker.
            output[i] = (float)(signal[i] * scale * Math.Min(1, i / 12.0));
        }
        return output;
    }
}
