/*
 * Holds the two sound recipes and turns each into WAV bytes on demand. SoundRecipe.Render turns a
 * recipe into float samples, and SoundRecipe.Wav wraps them as WAV data. The result is stored in a
 * static field, so later reads skip the rendering. The unlock sound passes seed 11 to its noise
 * generator, and the lock sound keeps the default seed.
 */
namespace Needle.Lock;
/// <summary>
/// The lock and unlock sounds, synthesized from a <see cref="SoundRecipe"/> each instead of read from a file.
/// </summary>
public static class LockSounds
{
    /// <summary>
    /// The lock sound is 0.22 seconds long and is scaled so its loudest sample reaches 0.5. Its
    /// tones and bursts are listed in order of start time.
    /// </summary>
    public static readonly SoundRecipe Lock = new(
        new SoundRecipe.Tone[]
        {
            T(0.003, 3800, 0.0018, 1.1), T(0.003, 6100, 0.001, 0.5), T(0.003, 1800, 0.003, 0.4),
            T(0.014, 3600, 0.0008, 0.12),
            T(0.027, 3600, 0.002, 0.5), T(0.027, 6100, 0.0012, 0.3), T(0.027, 1520, 0.005, 0.45), T(0.027, 640, 0.008, 0.18),
            T(0.066, 540, 0.006, 0.55), T(0.066, 3600, 0.0012, 0.3), T(0.066, 1600, 0.002, 0.25),
            T(0.069, 270, 0.02, 0.55), T(0.069, 430, 0.013, 0.42), T(0.069, 340, 0.015, 0.32),
            T(0.076, 430, 0.006, 0.3), T(0.083, 270, 0.008, 0.28), T(0.089, 380, 0.006, 0.2), T(0.090, 160, 0.030, 0.15),
        },
        new[] { B(0.003, 0.9, 0.0008, high: 2500), B(0.027, 0.5, 0.0012, 7000, 1200), B(0.029, 0.12, 0.004, 5000, 1000),
                B(0.066, 0.50, 0.0012, 4000, 300),
                B(0.076, 0.32, 0.001, 2500, 200), B(0.083, 0.28, 0.001, 2500, 200), B(0.089, 0.18, 0.001, 2500, 200) },
        0.22, 0.50);

    /// <summary>
    /// The unlock sound has three tone and burst pairs, starting at 0, 0.048 and 0.094 seconds. It
    /// is 0.14 seconds long with a peak of 0.30.
    /// </summary>
    public static readonly SoundRecipe Unlock = new(
        new SoundRecipe.Tone[]
        {
            T(0.000, 3300, 0.0016, 0.35), T(0.048, 3900, 0.0014, 0.3), T(0.094, 4600, 0.0011, 0.12),
        },
        new[] { B(0.000, 0.30, 0.0005, high: 2500), B(0.048, 0.26, 0.00045, high: 2800), B(0.094, 0.10, 0.0004, high: 3200) },
        0.14, 0.30);

    static SoundRecipe.Tone T(double at, double freq, double decay, double amp) => new(at, freq, decay, amp);
    /// <summary>
    /// A null cutoff leaves that filter off. Most unlock bursts set only the high-pass.
    /// </summary>
    static SoundRecipe.Burst B(double at, double amp, double tau, double? low = null, double? high = null) => new(at, amp, tau, low, high);

    // Rendered once, on first use.
    static byte[] lockWav, unlockWav;
    /// <summary>
    /// Each read after the first returns the same cached array.
    /// </summary>
    public static byte[] LockWav => lockWav ??= SoundRecipe.Wav(Lock.Render());
    public static byte[] UnlockWav => unlockWav ??= SoundRecipe.Wav(Unlock.Render(seed: 11));
}
