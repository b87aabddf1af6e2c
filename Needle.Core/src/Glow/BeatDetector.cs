using Needle.Live;

namespace Needle.Glow;

/// <summary>
/// The glow's ear: it listens to what the PC is playing and says <i>now</i>
/// when the music hits, so the screen can pulse in time with it. The
/// measuring a <see cref="BeatDetector"/> does has to be something that
/// runs the same everywhere; the capture around it is per platform.
///
/// Every sample is read, measured and dropped here, and nothing about what
/// was heard but counts and peaks reaches the log.
/// </summary>
public sealed class BeatDetector
{
    public BeatDetector(double sampleRate)
    {
        // A zero or negative rate falls back to 48 kHz so the coefficients below stay finite.
        SampleRate = sampleRate > 0 ? sampleRate : 48000;
        // One-pole low pass near 120 Hz; at 48 kHz the coefficient is about 0.0156.
        coefficient = (float)(1 - Math.Exp(-2 * Math.PI * 120 / SampleRate));
        midCoefficient = (float)(1 - Math.Exp(-2 * Math.PI * 2000 / SampleRate));
    }

    public double SampleRate { get; }
    readonly float coefficient;
    readonly float midCoefficient;
    float low1, low2;
    float average;
    float mid1, mid2;
    float loudestBass, loudestMid, loudestTop;
    int beatCount;
    float beatStrength;
    LiveLevels levels;
    int slices, beats;
    float loudest, peak;
    double lastBeat = double.NegativeInfinity;
    double lastNote = double.NaN;
    double silentFor;

    /// <summary>The bass low pass's coefficient — how far each sample moves the filter.</summary>
    public float Coefficient => coefficient;

    /// <summary>What the tone's been riding at — zero until the first slice of it is heard.</summary>
    public float Average => average;

    /// <summary>Where the tone is now — the three bands and the beat counter, exactly what a scene reads.</summary>
    public LiveLevels Levels => levels;

    /// <summary>Reads one slice of audio — <c>interleaved</c> is <paramref name="channels"/> floats per frame — and says when a beat falls in it.</summary>
    public double? Process(ReadOnlySpan<float> interleaved, int channels, double now)
    {
        // Zero or negative channels are treated as mono so the division and stride below never
        // fail.
        channels = Math.Max(channels, 1);
        // A trailing partial frame is ignored; fewer than one whole frame returns no beat and
        // leaves every figure untouched.
        int frames = interleaved.Length / channels;
        if (frames <= 0)
        {
            return null;
        }

        float meanSquare = 0f;
        float mid = 0f, top = 0f;
        for (int i = 0; i < frames; i++)
        {
            float sample = interleaved[i * channels];
            if (channels > 1)
            {
                // Fold the first two channels to mono — the beat tone is
                // drawn from the low frequencies, which sit in both.
                sample = (sample + interleaved[i * channels + 1]) * 0.5f;
            }
            peak = Math.Max(peak, Math.Abs(sample));
            low1 += coefficient * (sample - low1);
            // Two one-pole stages in a row give a steeper roll-off than one, so the bass measure
            // carries less of the mids.
            low2 += coefficient * (low1 - low2);
            meanSquare += low2 * low2;
            // The mid and top bands ride the same sample, also one-pole low
            // passes: the mid one at a couple of kilohertz to divide the
            // spectrum, the residual above it the top one. They're what
            // gives a reaching scene something to follow besides the beat.
            mid1 += midCoefficient * (sample - mid1);
            mid2 += midCoefficient * (mid1 - mid2);
            // Mid is what passes the 2 kHz filter but not the bass one; top is what the 2 kHz
            // filter removes.
            float band = mid2 - low2;
            float highs = sample - mid2;
            mid += band * band;
            top += highs * highs;
        }
        meanSquare /= frames;
        slices++;
        loudest = Math.Max(loudest, meanSquare);
        MeasureLevels(meanSquare, mid / frames, top / frames, frames);
        // The first slice seeds the average directly, so it doesn't climb from zero and fire a
        // beat on every early slice.
        average = average == 0 ? meanSquare : average * 0.985f + meanSquare * 0.015f;
        // A beat needs 45% over the running average, a floor above near silence, and more than 0.2
        // s since the last one.
        if (meanSquare <= average * 1.45f || meanSquare <= 2e-6f || now - lastBeat <= 0.2)
        {
            return null;
        }
        lastBeat = now;
        beats++;
        // Strength starts at 0.4 just past the threshold and reaches 1 at 1.8 above it, for
        // example 3.25 times the average.
        double strength = Math.Min(1, 0.4 + (meanSquare / Math.Max(average, 1e-9f) - 1.45) / 3);
        beatCount++;
        beatStrength = (float)strength;
        levels = levels with { Beats = beatCount, BeatStrength = beatStrength };
        return strength;
    }

    void MeasureLevels(float bass, float mid, float treble, int frames)
    {
        // How much each band's "loudest so far" gives back over this slice —
        // a quarter percent for every 512 frames' worth of time at 48 kHz.
        float sink = (float)Math.Pow(0.9975, frames / (SampleRate * 512 / 48000));
        float b = Level(bass, ref loudestBass, sink);
        float m = Level(mid, ref loudestMid, sink);
        float t = Level(treble, ref loudestTop, sink);
        levels = new LiveLevels(b, m, t, beatCount, beatStrength);
        return;

        // Each level is a band's loudness against the biggest it's been,
        // which slowly gives that up when nothing reaches it.
        static float Level(float meanSquare, ref float most, float sink)
        {
            float loudness = MathF.Sqrt(meanSquare);
            most = Math.Max(most * sink, loudness);
            // The floor stops near-silence from reading as full level, and the 1.4 cap bounds a
            // sudden jump over a decayed peak.
            return Math.Min(1.4f, loudness / Math.Max(most, 0.0002f));
        }
    }

    public (string, bool?)? Note(double now)
    {
        // The first call only starts the five-second window, so the first note always covers a
        // whole interval.
        if (double.IsNaN(lastNote))
        {
            lastNote = now;
            return null;
        }
        if (now - lastNote < 5)
        {
            return null;
        }
        string text = $"{slices} slices of sound, peak {peak:F3}, loudest bass {loudest:G2}, {beats} beats{(loudest == 0 ? " — all silence" : "")}";
        // The change is given only on the note that crosses the ten-second silence mark either
        // way, and null otherwise.
        bool was = silentFor >= 10;
        silentFor = loudest == 0 ? silentFor + (now - lastNote) : 0;
        bool deaf = silentFor >= 10;
        slices = 0;
        loudest = 0;
        beats = 0;
        lastNote = now;
        peak = 0;
        bool? change = deaf != was ? deaf : null;
        return (text, change);
    }

    /// <summary>Whether it's been all silence for ten seconds — answered beside a note, so a scene that comes off because there's no audio at all is said as such in the log.</summary>
    public bool Deaf => silentFor >= 10;

    /// <summary>Forgets what it's loudest at, for when the loopback is opened again.</summary>
    public void Reset()
    {
        low1 = low2 = average = 0;
        mid1 = mid2 = 0;
        loudestBass = loudestMid = loudestTop = 0;
        beatCount = 0;
        beatStrength = 0;
        levels = default;
        // lastBeat isn't cleared, so the 0.2 s gap from the last beat still holds after a reset.
        lastNote = double.NaN;
        silentFor = 0;
        slices = 0;
        loudest = 0;
        beats = 0;
        peak = 0;
    }
}
