using System.Numerics;
using Needle.Live;

namespace Needle.Rendering.Live;

/// <summary>
/// How the whole picture is finished: focus first, then light spilled off whatever is too bright, then
/// exposure and colour, vignette and grain. Every finished picture on this path goes through its one
/// shader, so none of this can skip a scene.
///
/// Film grain is added after the tone curve because that is where film puts it.
/// </summary>
public record struct FilmLook(
    float Glow        = 1.0f,   // light spilled off whatever is brighter than white
    float Focus       = 0.56f,  // where the picture is sharp — top = 0, bottom = 1 (set to nudge it)
    float Softness    = 1.0f,   // how much it blurs away from that band
    float Vignette    = 0.55f,  // darkening into the edges
    float Grain       = 0.022f, // film grain
    float Exposure    = 1.05f,
    float Saturation  = 1.12f,
    float GlowFrom    = 0.0f,   // how far above white light starts to spill (a bright, pale scene
                                //  lifts this: only its brightest parts then glow)
    float RenderScale = 1.0f)   // the picture is drawn into an offscreen buffer this fraction of the
                                //  screen's size, then finished
{
    /// <summary>The defaults above, also for <c>new FilmLook()</c>.</summary>
    public FilmLook() : this(1.0f, 0.56f, 1.0f, 0.55f, 0.022f, 1.05f, 1.12f, 0.0f, 1.0f) { }
}
