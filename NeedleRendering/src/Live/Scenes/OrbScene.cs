/*
 * Animates a noise-shaped sphere of points from audio levels and draws it with Direct3D 11. Step
 * runs once per frame: it smooths the bass, mid and treble, derives a kick envelope (bloom), and
 * advances two clocks. Draw then packs those values into one constant buffer that every shader
 * stage reads. Draw paints a fullscreen backdrop, then expands one vertex per point into a quad
 * with a geometry shader. Both passes depend on Step having run first, because Draw only reads the
 * state that Step leaves behind.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Needle.Live;
using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace Needle.Rendering.Live.Scenes;

/// <summary>
/// A ball of points you look at: rings of points round a sphere, pushed in and out by
/// layered noise that flows with the music, thrown outwards on a kick and flickering with
/// the treble. The points are drawn as billboard quads, sized by their distance away, over
/// a dark backdrop with a soft white light in the middle that swells on a kick.
/// </summary>
public sealed class OrbScene : LiveScene
{
    /// <summary>
    /// The point grid is Rings × PerRing vertex slots, so 135,000 vertices are sent each frame.
    /// Each ring uses only about PerRing × sin(theta) of its slots, and the rest are discarded on
    /// the GPU.
    /// </summary>
    public const int Rings = 150;
    public const int PerRing = 900;

    /// <summary>
    /// Both values are doubles and wrap, so long sessions keep float precision once they are cast
    /// for the shader.
    /// </summary>
    double flow, clock;
    /// <summary>
    /// Smoothed levels, each capped at 1.3 before smoothing; bloom is the kick envelope that swells
    /// and decays.
    /// </summary>
    float bass, bassAverage, middle, top, bloom;
    /// <summary>
    /// The last beat count seen, compared each Step to detect a new beat.
    /// </summary>
    int beats;

    readonly ID3D11VertexShader backdropVertex, pointVertex;
    readonly ID3D11PixelShader backdrop, pointPixel;
    readonly ID3D11GeometryShader pointQuads;
    readonly ID3D11Buffer uniforms;

    /// <summary>
    /// All five shaders are compiled from the single HLSL Source, and their entry names must match
    /// the functions in it.
    /// </summary>
    public OrbScene(LiveGpu gpu) : base(gpu)
    {
        backdropVertex = gpu.Vertex("orb", Source, "film_fullscreen");
        backdrop = gpu.Pixel("orb", Source, "orb_backdrop");
        pointVertex = gpu.Vertex("orb", Source, "orb_vertex");
        pointQuads = gpu.Geometry("orb", Source, "orb_points");
        pointPixel = gpu.Pixel("orb", Source, "orb_fragment");
        uniforms = gpu.Constants<Uniforms>();
    }

    public override FilmLook Look => new(
        1.1f, 0.5f, 0.25f, 0.9f, 0.02f,
        1f, 1f, 0f, 1f);

    public override void Step(LiveLevels levels, float dt)
    {
        // Follow takes a frame count rather than seconds, so smoothing rates stay the same at any
        // frame rate.
        float frames = Frames(dt);
        LiveMath.Follow(ref bass, MathF.Min(levels.Bass, 1.3f), 0.9f, frames);
        LiveMath.Follow(ref middle, MathF.Min(levels.Mid, 1.3f), 0.96f, frames);
        LiveMath.Follow(ref top, MathF.Min(levels.Treble, 1.3f), 0.9f, frames);
        float spike = 0;
        // A beat adds its strength only on the frame where the beat count changes.
        if (levels.Beats != beats) { spike = levels.BeatStrength * 0.5f; beats = levels.Beats; }
        // the kick reads off the bass rising above its own waterline
        bassAverage += (bass - bassAverage) * MathF.Min(1, 0.02f * frames);
        // For example, with bass 0.8 and average 0.5: (0.8 − 0.525) × 2.4 = 0.66, and 0.66^1.2 ≈
        // 0.61 before any spike, which is capped at 1.3.
        float kick = MathF.Min(1.3f, MathF.Pow(MathF.Max(0, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + spike);
        // Bloom rises quickly toward a larger kick (45% of the gap per frame) and otherwise decays
        // by 0.92 per frame.
        if (kick > bloom)
            bloom += (kick - bloom) * MathF.Min(1, 0.45f * frames);
        else
            bloom *= MathF.Pow(0.92f, frames);
        // wraps up high up instead of growing without limit
        clock = (clock + dt * Speed) % 1_000_000;
        // Time and flow both wrap at 4096, the period after which the shader's orbDrift circle
        // closes, so the drift meets itself at the wrap.
        Time = (float)(clock % 4096);
        // The folds run faster with louder mids and during a kick: at rest 0.6, and up to 2.2 with
        // middle and bloom at 1 and Reaction at 1.
        flow = (flow + dt * Speed * (0.6f + 0.8f * middle * Reaction + 0.8f * bloom)) % 4096;
    }

    public override void Draw(in LiveDraw d)
    {
        var eye = new Vector3(0, 0.15f, 4.9f);
        // The camera is fixed 4.9 units out, with a 40° vertical field of view and depth running
        // from 0.1 to 50.
        var projection = Float4x4.Perspective(40 * MathF.PI / 180, d.Aspect, 0.1f, 50);
        var look = Float4x4.LookAt(eye, Vector3.Zero, Vector3.UnitY);
        // the ball turns slowly about two axes
        var spin = Float4x4.Rotation((float)(clock * 0.12 % (2 * Math.PI)), Vector3.UnitY);
        // The tilt rocks between 0.13 and 0.37 radians.
        var tilt = Float4x4.Rotation(0.25f + (float)Math.Sin(clock * 0.07) * 0.12f, Vector3.UnitX);

        var c = new Uniforms
        {
            ViewProjection = projection * look,
            Model = tilt * spin,
            A = new((float)flow, bloom, middle, top),
            B = new(Reaction, Rings, PerRing, d.Height / 1900f * 15),
            C = new(d.Aspect, Time, d.Width, d.Height)
        };
        // The buffer is uploaded once and shared by the backdrop's pixel stage and all three point
        // stages.
        Gpu.Set(uniforms, in c);

        var ctx = d.Context;
        ctx.VSSetShader(backdropVertex);
        ctx.PSSetShader(backdrop);
        ctx.PSSetConstantBuffer(0, uniforms);
        // No vertex buffer is bound. Three vertex ids make one triangle that covers the screen.
        ctx.Draw(3, 0);

        // With additive blending, overlapping points add their light instead of hiding one
        // another, so draw order among points does not matter.
        ctx.OMSetBlendState(Gpu.Additive);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.PointList);
        ctx.VSSetShader(pointVertex);
        ctx.VSSetConstantBuffer(0, uniforms);
        ctx.GSSetShader(pointQuads);
        ctx.GSSetConstantBuffer(0, uniforms);
        ctx.PSSetShader(pointPixel);
        // Each vertex finds its ring and slot from its id alone. Slots past a ring's count get
        // size −1, and the geometry stage drops them.
        ctx.Draw(Rings * PerRing, 0);
        // The geometry stage is unbound again so it does not carry over into later draws on this
        // context.
        ctx.GSSetShader(null);
    }

    public override void Dispose()
    {
        // The constant buffer is released before the base class's cleanup.
        uniforms.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Field order must match cbuffer OrbU exactly: two matrices and three float4s, 176 bytes, a
    /// multiple of 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Uniforms
    {
        public Float4x4 ViewProjection;
        public Float4x4 Model;
        public Vector4 A;   // the folds' clock, bloom, middle, top
        public Vector4 B;   // reaction, rings, points a ring, point size scale
        public Vector4 C;   // aspect, time; Windows: the drawn width and height
    }

    /// <summary>
    /// orb_vertex places a point on ring j at theta = (j + 0.5)/rings × π. For example, ring 0 gets
    /// floor(900 × sin 0.0105) = 9 points and the equator about 900. Three fbm layers, drifting
    /// along orbDrift, push the radius out, and a softplus keeps it above 0.4: r = 0.4 gives about
    /// 0.49. orb_points turns each visible point into a square size pixels wide. orb_fragment fades
    /// it with the squared distance from the centre, and its zero alpha leaves the additive blend's
    /// total untouched.
    /// </summary>
    static readonly string Source = """
struct FilmOut { float4 position : SV_Position; float2 uv : TEXCOORD0; };

FilmOut film_fullscreen(uint vid : SV_VertexID) {
    float2 p = float2((vid << 1) & 2, vid & 2);
    FilmOut o;
    o.position = float4(p * 2.0 - 1.0, 0.0, 1.0);
    o.uv = float2(p.x, 1.0 - p.y);
    return o;
}
cbuffer OrbU : register(b0) {
    float4x4 viewProjection;
    float4x4 model;
    float4 a;   // the folds' clock, bloom, middle, top
    float4 b;   // reaction, rings, points a ring, point size scale
    float4 c;   // aspect, time; Windows: the drawn width and height
};
struct OrbPoint {
    float4 clip : TEXCOORD0;
    float size : TEXCOORD1;
    float light : TEXCOORD2;
};
struct OrbOut {
    float4 position : SV_Position;
    float2 pc : TEXCOORD0;      // Metal's [[point_coord]]: 0…1 across the point, from its top left
    float light : TEXCOORD1;
};

float hash31(float3 p) {
    p = frac(p * 0.3183099 + 0.1);
    p *= 17.0;
    return frac(p.x * p.y * p.z * (p.x + p.y + p.z));
}
float noise3(float3 x) {
    float3 i = floor(x), f = frac(x);
    f = f * f * (3.0 - 2.0 * f);
    return lerp(lerp(lerp(hash31(i + float3(0, 0, 0)), hash31(i + float3(1, 0, 0)), f.x),
                     lerp(hash31(i + float3(0, 1, 0)), hash31(i + float3(1, 1, 0)), f.x), f.y),
                lerp(lerp(hash31(i + float3(0, 0, 1)), hash31(i + float3(1, 0, 1)), f.x),
                     lerp(hash31(i + float3(0, 1, 1)), hash31(i + float3(1, 1, 1)), f.x), f.y), f.z);
}
float fbm3(float3 p) {
    float v = 0.0, w = 0.5;
    [unroll] for (int i = 0; i < 4; i++) { v += w * noise3(p); p = p * 2.02 + float3(5.1, 1.7, 9.3); w *= 0.5; }
    return v;
}
// Windows (16.11.2026): a drift at velocity `v` that comes round when the clock does (after 4096 s), along
// a circle so big it looks straight (the later Mac scenes' `aurDrift`, in three dimensions): the Mac's
// straight `t * v` grows without end
float3 orbDrift(float t, float3 v) {
    float k = length(v);
    float3 d = v / k;
    float3 n = normalize(cross(d, abs(d.y) < 0.9 ? float3(0.0, 1.0, 0.0) : float3(1.0, 0.0, 0.0)));
    float an = t * (6.2831853 / 4096.0), r = k * 4096.0 / 6.2831853;
    return d * (r * sin(an)) + n * (r * (1.0 - cos(an)));
}

OrbPoint orb_vertex(uint vid : SV_VertexID) {
    OrbPoint o;
    uint per = uint(b.z), rings = uint(b.y);
    uint i = vid % per, j = vid / per;
    // rings from pole to pole, every other one half a step round, so the points don't line up in columns
    float theta = (float(j) + 0.5) / float(rings) * 3.14159265;
    // a ring has as many points as its length wants, so they don't crowd at the poles
    float count = max(6.0, floor(float(per) * sin(theta)));
    if (float(i) >= count) {
        o.clip = float4(2.0, 2.0, 2.0, 1.0);
        o.size = -1.0;    // not drawn (the Mac puts it outside the screen)
        o.light = 0.0;
        return o;
    }
    float phi = (float(i) + 0.5 * float(j & 1)) / count * 6.2831853;
    float3 dir = float3(sin(theta) * cos(phi), cos(theta), sin(theta) * sin(phi));
    float t = a.x, bloom = a.y * b.x, middle = a.z * b.x;
    // big slow folds, with smaller ripples riding on them; a kick throws the folds far out
    float big = fbm3(dir * 1.35 + orbDrift(t, float3(0.11, -0.07, 0.05))) - 0.5;
    float lobes = fbm3(dir * 2.3 + float3(4.0, 0.0, 0.0) + orbDrift(t, float3(0.0, 0.09, -0.06))) - 0.5;
    float small = fbm3(dir * 4.2 + float3(0.0, 0.0, 3.0) + orbDrift(t, float3(-0.16, 0.12, 0.0))) - 0.5;
    // the shape at rest, then the kick: it throws the folds outwards only, like petals opening
    float r = 1.0 + big * (0.95 + 0.3 * middle) + lobes * 0.55 + small * 0.14
            + bloom * (max(big, 0.0) * 1.9 + max(lobes, 0.0) * 0.9 + small * 0.25);
    // never pulled into a knot in the middle: a soft floor
    r = 0.4 + log(1.0 + exp((r - 0.4) * 8.0)) / 8.0;
    float3 world = mul(model, float4(dir * r, 1.0)).xyz;
    o.clip = mul(viewProjection, float4(world, 1.0));
    o.size = max(1.0, b.w / o.clip.w);
    // the far side dimmer; what's pushed out a little brighter; the top end makes points flicker
    float near = saturate(world.z * 0.45 + 0.6);
    float flicker = 1.0 + (hash31(float3(float(i), float(j), floor(c.y * 10.0))) - 0.5) * 0.9 * a.w * b.x;
    o.light = (0.5 + 0.5 * saturate((big + lobes) * 1.6 + 0.6)) * lerp(0.28, 1.0, near) * flicker;
    return o;
}

// each point a square `size` pixels wide round where it falls (Metal draws points that big)
[maxvertexcount(4)]
void orb_points(point OrbPoint p[1], inout TriangleStream<OrbOut> strip) {
    float4 at = p[0].clip;
    if (p[0].size <= 0.0 || at.w <= 0.0 || any(abs(at.xyz) > at.w * float3(1.0, 1.0, 1.0)) || at.z < 0.0) return;
    // half the square in clip units: `size` pixels of the drawn width are 2 × size / width of clip space
    float2 extent = p[0].size / c.zw * at.w;
    [unroll] for (int k = 0; k < 4; k++) {
        float2 corner = float2(k & 1 ? 1.0 : -1.0, k & 2 ? -1.0 : 1.0);
        OrbOut o;
        o.position = float4(at.xy + corner * extent, at.z, at.w);
        o.pc = float2(corner.x * 0.5 + 0.5, 0.5 - corner.y * 0.5);
        o.light = p[0].light;
        strip.Append(o);
    }
}

float4 orb_fragment(OrbOut i) : SV_Target {
    float d = length(i.pc - 0.5) * 2.0;
    float w = saturate(1.0 - d);
    w *= w;
    float3 white = float3(0.96, 0.98, 1.0);
    return float4(white * i.light * w * 0.85, 0.0);
}

// the dark, with a soft white light in the orb's middle that swells on a kick
float4 orb_backdrop(FilmOut i) : SV_Target {
    float2 q = (i.uv - 0.5) * float2(c.x, 1.0);
    float d2 = dot(q, q);
    float glow = exp(-d2 * 40.0) * (0.06 + 0.07 * a.y * b.x) + exp(-d2 * 6.0) * 0.012;
    return float4(float3(0.92, 0.95, 1.0) * glow, 1.0);
}
""";
}
