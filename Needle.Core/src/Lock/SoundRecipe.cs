/*
 * Renders a recipe into normalized mono samples and packs the samples into 16-bit WAV data. Render
 * first adds every tone into a double buffer and then every burst. All bursts draw from one
 * pseudo-random generator whose state carries over from one burst to the next, so the same seed
 * and recipe always give the same sound. The mix is then scaled so its loudest sample equals Gain
 * and faded in over its first 12 samples.
 */
namespace Needle.Lock;

/// <summary>
/// A short sound made of decaying sine tones and filtered noise bursts, rendered to mono samples.
/// </summary>
public sealed record SoundRecipe(SoundRecipe.Tone[] Tones, SoundRecipe.Burst[] Bursts, double Length, double Gain)
{
    /// <summary>A sine tone starting at <c>At</c> seconds that decays exponentially with time constant <c>Decay</c>.</summary>
    public readonly record struct Tone(double At, double Freq, double Decay, double Amp);

    /// <summary>A noise burst, optionally low-passed at <c>Low</c> and high-passed at <c>High</c> hertz.</summary>
    public readonly record struct Burst(double At, double Amp, double Tau, double? Low = null, double? High = null);

    public float[] Render(double pitch = 1, uint seed = 7, double rate = 48000)
    {
        // For example, 0.22 seconds at 48000 Hz gives 10560 samples. A length of zero or less
        // returns an empty array.
        int count = (int)(Length * rate);
        if (count <= 0) return Array.Empty<float>();

        var mix = new double[count];
        foreach (var tone in Tones)
        {
            // A tone runs to the end of the buffer. A start time past the end adds nothing.
            int start = (int)(tone.At * rate);
            // This is the phase advance per sample, and pitch scales every frequency. For example,
            // 3800 Hz at 48000 Hz gives about 0.497 radians per sample.
            double step = 2 * Math.PI * tone.Freq * pitch / rate;
            for (int i = start; i < count; i++)
            {
                double t = (i - start) / rate;
                mix[i] += tone.Amp * Math.Sin(step * (i - start)) * Math.Exp(-t / tone.Decay);
            }
        }

        // One state for all bursts, so the order of the bursts changes the noise each one gets.
        uint state = seed;
        foreach (var burst in Bursts)
        {
            int start = (int)(burst.At * rate);
            double? lowCoef = burst.Low is { } low ? 1 - Math.Exp(-2 * Math.PI * low / rate) : null;
            double? highCoef = burst.High is { } high ? 1 - Math.Exp(-2 * Math.PI * high / rate) : null;
            double lowState = 0, highState = 0;
            for (int i = start; i < count; i++)
            {
                double t = (i - start) / rate;
                // After ten time constants the envelope is below 0.00005, so the rest is skipped.
                if (t > burst.Tau * 10) break;
                state = state * 1664525u + 1013904223u;
                // Takes the top 23 bits as a fraction in [0, 1) and maps it to [-1, 1).
                double noise = (state >> 9) / 8388608.0 * 2 - 1;
                if (lowCoef is { } lc)
                {
                    // A one-pole low-pass moves a fraction of the way toward each input. At 2500
                    // Hz and 48000 Hz the coefficient is about 0.28.
                    lowState += lc * (noise - lowState);
                    noise = lowState;
                }
                if (highCoef is { } hc)
                {
                    highState += hc * (noise - highState);
                    // Subtracting a low-passed copy leaves the part above the cutoff.
                    noise -= highState;
                }
                mix[i] += burst.Amp * noise * Math.Exp(-t / burst.Tau);
            }
        }

        double peak = mix.Max(Math.Abs);
        // The 1e-6 floor keeps a silent mix from dividing by zero.
        double scale = Gain / Math.Max(peak, 1e-6);
        var samples = new float[count];
        for (int i = 0; i < count; i++)
        {
            // A short fade-in keeps the first samples from clicking.
            double fade = Math.Min(1, i / 12.0);
            // Sample 0 is silent and sample 12 is at full level.
            samples[i] = (float)(mix[i] * scale * fade);
        }
        return samples;
    }

    /// <summary>Mono 16-bit PCM WAV data of the samples.</summary>
    public static byte[] Wav(float[] samples, int rate = 48000)
    {
        int count = samples.Length;
        using var stream = new MemoryStream(44 + count * 2);
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        // The RIFF size is the 36 header bytes after this field plus the data bytes.
        writer.Write(36 + count * 2);
        writer.Write("WAVEfmt "u8);
        // A 16-byte fmt chunk follows: PCM format, one channel.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(rate);
        // The byte rate and block align both follow from 2 bytes per mono sample.
        writer.Write(rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(count * 2);
        foreach (float sample in samples)
            writer.Write((short)(Math.Max(-1f, Math.Min(1f, sample)) * 32767f));
        writer.Flush();
        return stream.ToArray();
    }
}
