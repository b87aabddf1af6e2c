/*
 * Holds HLSL source as C# constants, ready to be compiled by the renderer. The fullscreen vertex
 * program draws one oversized triangle from vertex IDs 0, 1 and 2. Those IDs give p = (0,0), (2,0)
 * and (0,2), which become clip positions (-1,-1), (3,-1) and (-1,3), so the triangle covers the
 * screen; uv flips y so the top row reads uv.y 0. The noise sums four octaves weighted 0.5, 0.25,
 * 0.125 and 0.0625, for a maximum near 0.94. The drift moves along a circle, starting at offset
 * zero with speed k, and returns to zero every 4096 seconds. Loop must stay equal to that 4096.
 */
namespace Needle.Rendering.Live;

/// <summary>
/// Programs for the fullscreen effects: the fullscreen pass, the voxel noise and its drift,
/// and the film finish over the picture.
/// </summary>
public static class LiveShaders
{
	/// <summary>The shared picture renderer's first pass: just the picture.</summary>
	public const string Fullscreen = """
struct FilmOut { float4 position : SV_Position; float2 uv : TEXCOORD0; };

FilmOut film_fullscreen(uint vid : SV_VertexID) {
    float2 p = float2((vid << 1) & 2, vid & 2);
    FilmOut o;
    o.position = float4(p * 2.0 - 1.0, 0.0, 1.0);
    o.uv = float2(p.x, 1.0 - p.y);
    return o;
}

""";

	/// <summary>
	/// The voxel noise: hashed value noise summed over four octaves, and a drift that loops every
	/// 4096 seconds, so a long session has no seam.
	/// </summary>
	public const string VoxelNoise = """
float hash21(float2 p) {
    p = frac(p * float2(123.34, 456.21));
    p += dot(p, p + 45.32);
    return frac(p.x * p.y);
}
float liveHash(int2 c) {
    uint2 q = asuint(c) * uint2(1597334673u, 3812015801u);
    uint n = (q.x ^ q.y) * 1597334673u;
    return float(n) * (1.0 / 4294967295.0);
}
float noise(float2 p) {
    float2 i = floor(p), f = p - i;
    int2 c = int2(i);
    float2 u = f * f * (3.0 - 2.0 * f);
    return lerp(lerp(liveHash(c), liveHash(c + int2(1, 0)), u.x),
                lerp(liveHash(c + int2(0, 1)), liveHash(c + int2(1, 1)), u.x), u.y);
}
float fbm(float2 p) {
    float v = 0.0, a = 0.5;
    [unroll] for (int i = 0; i < 4; i++) { v += a * noise(p); p = p * 2.03 + 17.1; a *= 0.5; }
    return v;
}
float2 liveDrift(float t, float k, float heading) {
    float a = t * (6.2831853 / 4096.0) + heading;
    float r = k * 4096.0 / 6.2831853;
    return (float2(cos(a), sin(a)) - float2(cos(heading), sin(heading))) * r;
}

""";

	/// <summary>Seam period of the noise drift, in seconds.</summary>
	public const double Loop = 4096;

	/// <summary>
	/// Film carries its own copy of the fullscreen vertex program. Its downsample weights the
	/// centre by 4 and four diagonal neighbours by 1, then divides by 8. The composite blurs away
	/// from the focus band: with fa.w 1 and uv.y at least 0.55 from fa.z, away is 1, so the result
	/// is all l2. Under 0.5 it blends sharp into l1. Glow takes what lies above falling thresholds
	/// in l2 to l5, raised by fsize.z. Exposure, the ACES curve, saturation, a vignette (darkest at
	/// the corners at 1 - 0.9*fb.x) and grain follow. The backdrop is a faint glow centred slightly
	/// above the middle.
	/// </summary>
	public const string Film = """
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
}
