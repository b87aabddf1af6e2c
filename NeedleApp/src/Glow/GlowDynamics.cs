using Needle.Desktop;
using Needle.Rendering.Glow;

namespace Needle.Glow;

/// <summary>
/// How the beat glow moves, stepped at 60 a second: a beat lifts the light, which then falls away until the next;
/// a steady glow eases to one level and rests there. Each step gives the frame the shader draws.
/// </summary>
public sealed class GlowDynamics
{
    /// <summary>A step's length: the dynamics always move at 60 steps a second, whatever the pacing.</summary>
    private const double Step = 1.0 / 60;
    /// <summary>Seconds for a beat's light to fall to about a third.</summary>
    private const double Fall = 0.35;
    /// <summary>Below this the light draws nothing a screen can show.</summary>
    private const double Unseen = 1.0 / 255;

    private double time, phase;

    /// <summary>The light now, 0 (none) to 1 (a full beat).</summary>
    public double Intensity { get; set; }

    /// <summary>A beat of the given strength (0 to 1): the light rises to it, never falls to it.</summary>
    public void Beat(double strength)
    {
        if (double.IsFinite(strength)) Intensity = Math.Max(Intensity, Math.Clamp(strength, 0, 1));
    }

    /// <summary>Whether the glow draws nothing now.</summary>
    public bool Dark(GlowStyle style) => style == GlowStyle.Off || Intensity < Unseen;

    /// <summary>Whether a further step would draw the same frame: a steady glow at its level, or a beat glow gone dark.</summary>
    public bool Settled(GlowMotion motion) => motion == GlowMotion.Steady ? Math.Abs(1 - Intensity) < Unseen : Intensity < Unseen;

    /// <summary>One step of 1/60 s, and the frame it gives for the style, thickness and brightness (each 0 to 1), the two
    /// colours and the notch (width, height and rounding; zero for none).</summary>
    public GlowFrame Tick(GlowStyle style, GlowMotion motion, double thickness, double brightness, Rgb first, Rgb second,
                          double notchWidth, double notchHeight, double notchRound)
    {
        if (motion == GlowMotion.Steady)
        {
            // Eases to the full level and snaps there, so it comes to rest.
            Intensity += (1 - Intensity) * 0.08;
            if (Math.Abs(1 - Intensity) < Unseen) Intensity = 1;
        }
        else
        {
            Intensity *= Math.Exp(-Step / Fall);
            if (Intensity < Unseen) Intensity = 0;
            // The ribbon and its waves move only while there is light, so a dark glow is a still one.
            time += Step * (0.5 + Intensity);
            phase = (phase + Step * 0.12 * Intensity) % 1;
        }
        double thick = Math.Clamp(thickness, 0, 1), bright = Math.Clamp(brightness, 0, 1), level = Intensity;
        var rim = new GlowRimLook(first, second,
            Stroke: 4 + 12 * thick,
            Reach: 10 + 30 * thick,
            Power: bright * (motion == GlowMotion.Steady ? 1 : 0.35 + 0.65 * level) * (level > 0 ? 1 : 0),
            Phase: phase,
            Arc: motion == GlowMotion.Steady ? 1 : 0.48,
            Time: time,
            Corner: 0,
            NotchWidth: notchWidth,
            NotchHeight: notchHeight) { NotchRound = notchRound, NotchJoin = notchRound * 1.3 };
        return new GlowFrame(style, Wash: bright * level, Reach: (20 + 100 * thick) * (0.6 + 0.4 * level), Strength: level,
                             rim, first, second);
    }
}
