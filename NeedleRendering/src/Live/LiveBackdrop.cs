/*
 * A fallback scene that fills the target with a dim blue-grey glow centred slightly above the
 * middle. The constructor takes two entry points from one embedded shader source, and Draw binds
 * them and issues one three-vertex draw. Step only advances Time, wrapped at 4096, and Look
 * returns a fixed film setting. The same source also holds the downsample and composite entry
 * points, but this class takes neither of them.
 */
using System.Numerics;
using Needle.Live;
using Vortice.Direct3D11;

namespace Needle.Rendering.Live;

/// <summary>
/// What a scene that couldn't be made falls back to: a plain dark backdrop, faintly lit in the middle.
/// Dark, not black, and still finished through the film pass like every other scene.
/// </summary>
public sealed class LiveBackdrop : LiveScene
{
    // One oversized triangle covers the whole target; the vertex shader makes it from the vertex id,
    // so no vertex buffer is needed.
    private const string Film = """
        struct FilmOut { float4 position : SV_Position; float2 uv : TEXCOORD0; };

        FilmOut film_fullscreen(uint vid : SV_VertexID) {
            float2 p = float2((vid << 1) & 2, vid & 2);
            FilmOut o;
            o.position = float4(p * 2.0 - 1.0, 0.0, 1.0);
            o.uv = float2(p.x, 1.0 - p.y);
            return o;
        }
        Texture2D src : register(t0);
        SamplerState s : register(s0);
        cbuffer Texel : register(b0) { float4 texel; };

        // dual-filter halving: the middle and four diagonal neighbours a texel out
        float4 film_downsample(FilmOut i) : SV_Target {
            float2 o = texel.xy;
            float4 c = src.Sample(s, i.uv) * 4.0;
            c += src.Sample(s, i.uv + float2(-o.x, -o.y));
            c += src.Sample(s, i.uv + float2( o.x, -o.y));
            c += src.Sample(s, i.uv + float2(-o.x,  o.y));
            c += src.Sample(s, i.uv + float2( o.x,  o.y));
            return c / 8.0;
        }

        Texture2D l1 : register(t1);
        Texture2D l2 : register(t2);
        Texture2D l3 : register(t3);
        Texture2D l4 : register(t4);
        Texture2D l5 : register(t5);
        cbuffer Film : register(b1) {
            float4 fa;     // time, glow strength, focus band's centre (0 top … 1 bottom), how soft away from it
            float4 fb;     // vignette, grain, exposure, saturation
            float4 fsize;  // width, height, how far above white glow starts
        };

        float filmHash(float2 p) {
            p = frac(p * float2(443.897, 441.423));
            p += dot(p, p.yx + 19.19);
            return frac((p.x + p.y) * p.x);
        }

        float3 aces(float3 x) {
            const float a = 2.51, b = 0.03, c = 2.43, d = 0.59, e = 0.14;
            return saturate((x * (a * x + b)) / (x * (c * x + d) + e));
        }

        float4 film_composite(FilmOut i) : SV_Target {
            float2 uv = i.uv;
            float3 sharp = src.Sample(s, uv).rgb;
            float3 soft1 = l1.Sample(s, uv).rgb, soft2 = l2.Sample(s, uv).rgb;
            // like a lens focused on the middle band: softer above and below it
            float away = smoothstep(0.1, 0.55, abs(uv.y - fa.z)) * fa.w;
            float3 colour = lerp(sharp, soft1, saturate(away * 2.0));
            colour = lerp(colour, soft2, saturate(away * 2.0 - 1.0));
            // glow: what's brighter than white spills light around it, wide and soft
            // (a bright, pale scene lifts where glow starts, so only its brightest things glow: fsize.z)
            float from = fsize.z;
            float3 glow = max(l2.Sample(s, uv).rgb - 0.9 - from, 0.0) * 0.35
                        + max(l3.Sample(s, uv).rgb - 0.8 - from, 0.0) * 0.55
                        + max(l4.Sample(s, uv).rgb - 0.7 - from, 0.0) * 0.8
                        + max(l5.Sample(s, uv).rgb - 0.6 - from, 0.0) * 1.0;
            colour += glow * fa.y;
            colour = aces(colour * fb.z);
            float luma = dot(colour, float3(0.2126, 0.7152, 0.0722));
            colour = max(lerp(float3(luma, luma, luma), colour, fb.w), 0.0);
            float2 q = uv - 0.5;
            colour *= 1.0 - fb.x * dot(q, q) * 1.8;
            colour += (filmHash(uv * fsize.xy + fa.x * 61.0) - 0.5) * fb.y;
            return float4(colour, 1.0);
        }

        // a scene that couldn't be made (or isn't ported yet): a plain dark backdrop, faintly lit in the middle
        float4 film_backdrop(FilmOut i) : SV_Target {
            float2 q = i.uv - float2(0.5, 0.45);
            float glow = exp(-dot(q, q) * 5.0) * 0.05;
            return float4(float3(0.5, 0.6, 0.8) * glow + 0.006, 1.0);
        }
        """;

    /// <summary>
    /// Created once in the constructor and reused for every frame.
    /// </summary>
    private readonly ID3D11VertexShader vertex;
    private readonly ID3D11PixelShader pixel;

    public LiveBackdrop(LiveGpu gpu) : base(gpu)
    {
        vertex = gpu.Vertex("film", Film, "film_fullscreen");
        // The backdrop entry point, traced at its centre: q is zero, so glow is 0.05 and the
        // colour is (0.5, 0.6, 0.8) × 0.05 + 0.006 = (0.031, 0.036, 0.046). The falloff lowers the
        // glow toward the edges but never below the 0.006 floor, so the picture stays dark but
        // never black.
        pixel = gpu.Pixel("film", Film, "film_backdrop");
    }

    /// <summary>
    /// In field order: Glow 0.5, Focus 0.56, Softness 0, Vignette 0.6, Grain 0.02, Exposure 1,
    /// Saturation 1, GlowFrom 0, RenderScale 0.5.
    /// </summary>
    public override FilmLook Look => new(0.5f, 0.56f, 0f, 0.6f, 0.02f, 1f, 1f, 0f, 0.5f);   // faint glow, no focus blur, half size

    public override bool UsesMultisampling => false;             // no geometry to anti-alias

    /// <summary>
    /// The levels are ignored, so the sound never moves this scene. The wrap keeps Time bounded so
    /// float precision does not decay as it grows. For example, 4095.99 + 0.02 becomes 4096.01, and
    /// % 4096 gives 0.01.
    /// </summary>
    public override void Step(LiveLevels levels, float dt) => Time = (Time + dt * Speed) % 4096f;

    public override void Draw(in LiveDraw d)
    {
        // Draw sets only the two shaders. The target, viewport and triangle-list topology must
        // already be bound, as LiveDraw.Bind does.
        d.Context.VSSetShader(vertex);
        d.Context.PSSetShader(pixel);
        // No vertex buffer is bound; vertex ids 0, 1 and 2 alone build the triangle. Traced
        // through film_fullscreen, they map to clip positions (-1,-1), (3,-1) and (-1,3), with uv
        // (0,1), (2,1) and (0,-1). The triangle therefore covers the whole clip square, and uv
        // runs from 0 to 1 across the visible part.
        d.Context.Draw(3, 0);
    }
}
