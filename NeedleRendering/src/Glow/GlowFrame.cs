using Needle.Desktop;
using Needle.Glow;

namespace Needle.Rendering.Glow;

/// <summary>
/// One frame of the beat glow as GlowShader draws it: the style, how washed out, how far and how strong the
/// light is, the rim's look and the two colours. Equal frames draw the same picture.
/// </summary>
public readonly record struct GlowFrame(GlowStyle Style, double Wash, double Reach, double Strength, GlowRimLook Rim, Rgb First, Rgb Second);
