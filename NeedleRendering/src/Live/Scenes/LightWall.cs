/*
 * Renders a hall lit by one glowing panel, with a flat cut-out figure standing in front of it,
 * using a single fullscreen triangle whose pixel shader traces every ray. Step turns the music
 * levels into smoothed bands, a beat-driven flare and two clocks that wrap at 4096. Draw derives a
 * slowly orbiting eye and camera basis from the clock, packs them with the hall's fixed geometry
 * into one constant buffer, and issues the draw. The shader reads that buffer and the figure
 * texture, which the constructor loads or replaces with a one-pixel black slot. Draw only reads
 * what Step last left.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Needle.Live;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Needle.Rendering.Live.Scenes;

/// <summary>
/// A dark wall with a single recessed rectangular panel in it: the panel lights the hall. Rays go out from
/// the eye and meet the wall, the panel, a glossy floor, the side walls or the ceiling. The tune shows on the
/// panel (drifting ridges), and its brightness follows the bass and the beats, so it runs to whiter white.
/// A person seen from behind (models/LiveFigure.png, a cut-out silhouette) stands in front of the panel,
/// nearly black against the light, with only its edge towards the panel caught faintly by it. The eye drifts
/// slowly, so the room changes without flashing.
/// </summary>
public sealed class LightWall : LiveScene
{
    /// <summary>
    /// The relief's own clock, wrapped at 4096 and sent as Wall.w, where the shader's relief reads
    /// it as its time. It runs faster when the middle band is loud.
    /// </summary>
    double flow;
    /// <summary>
    /// Scene time scaled by Speed and wrapped at 1,000,000 so the double stays bounded; it drives
    /// the eye's drift and Time.
    /// </summary>
    double clock;
    float bass;
    /// <summary>
    /// A slow mean of bass: the flare reacts only to bass above 1.05 times this, so a steadily loud
    /// track does not keep the panel flared.
    /// </summary>
    float bassAverage;
    float middle;
    float top;
    /// <summary>
    /// Peak-hold value: it jumps up to each new energy and then decays by 0.86 per frame.
    /// </summary>
    float flare;
    /// <summary>
    /// The last beat count seen; a different count in Step means at least one new beat.
    /// </summary>
    int beats;
    /// <summary>
    /// HLSL compiled twice, once for each entry point. wall_fragment builds a ray from the camera
    /// vectors, and hall intersects the wall at z = 0 (kind 0), the floor (1), the ceiling (2) and
    /// the side walls (3). It then blends in the figure's plane at z = figure.y by its coverage,
    /// reporting kind 4 where coverage is over 0.5. A floor hit traces one reflected ray with
    /// mirror set, which drops the panel's relief from 5 octaves to 3, before the haze is added.
    /// </summary>
    const string Source = @"struct FilmOut { float4 position : SV_Position; float2 uv : TEXCOORD0; };

FilmOut film_fullscreen(uint vid : SV_VertexID) {
    float2 p = float2((vid << 1) & 2, vid & 2);
    FilmOut o;
    o.position = float4(p * 2.0 - 1.0, 0.0, 1.0);
    o.uv = float2(p.x, 1.0 - p.y);
    return o;
}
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
cbuffer WallU : register(b0) {
    float4 eye, forward, right, up, tint, wall, music, panel, figure;
};
Texture2D fig : register(t0);
SamplerState fs : register(s0);

static const float HALL_W = 13.0;   // half the hall's width
static const float HALL_H = 10.0;   // its height

float ridges(float2 p, int octaves) {
    float v = 0.0, a = 0.55;
    for (int i = 0; i < octaves; i++) {
        float n = 1.0 - abs(noise(p) * 2.0 - 1.0);
        v += a * n * n;
        p = p * 2.07 + float2(11.3, 7.1);
        a *= 0.5;
    }
    return v;
}

// the panel's relief at q (0…1 across, 0 at the bottom … 1 at the top). Windows (16.11.2026): the Mac's
// straight drifts (t·0.045 across, −t·0.038 down, t·0.02 up) go round liveDrift's big circles, so the
// ridges' clock can come round after 4096 s without a jump (LiveShaders.VoxelNoise)
float relief(float2 q, int octaves) {
    float t = wall.w;
    float2 p = q * 3.4;
    float2 w = float2(fbm(p * 0.6 + liveDrift(t, 0.045, -1.5707963) + float2(0.0, 1.3)),
                      fbm(p * 0.6 + float2(4.1, 0.0) + liveDrift(t, 0.038, 3.1415927)));
    p += (w - 0.5) * 2.2;
    return ridges(p + liveDrift(t, 0.02, 0.0), octaves);
}

// the light leaving the panel at q
float3 panelLight(float2 q, int octaves) {
    float flare = music.x * music.w;
    float e = 0.0022;
    float h = relief(q, octaves);
    float hx = relief(q + float2(e, 0.0), octaves), hy = relief(q + float2(0.0, e), octaves);
    float amp = 0.045 * (1.0 + 1.1 * flare);
    float3 n = normalize(float3(-(hx - h) / e * amp, -(hy - h) / e * amp, 1.0));
    float3 rake = normalize(float3(-0.55, 0.62, 0.56));
    float lit = 0.3 + 0.85 * max(dot(n, rake), 0.0);
    float2 c = q - float2(0.4, 0.62);
    float hot = 0.72 + 0.5 * exp(-dot(c, c) * 3.5);
    // (the shimmer's own clock kept small, 16.11.2026: a flicker, so its wrap can't be seen)
    float shimmer = 1.0 + (noise(q * 220.0 + fmod(wall.w * 40.0, 1024.0)) - 0.5) * 0.1 * music.z * music.w;
    float emission = 1.05 * (1.0 + 0.65 * flare);
    // the shaded parts of the relief a little cool, the lit ones the light's own colour
    float3 colour = lerp(tint.rgb * float3(0.82, 0.88, 1.0), tint.rgb, saturate(lit));
    return colour * emission * lit * hot * shimmer;
}

// how bright the panel is overall (for the light it throws)
float panelPower() { return 1.05 * (1.0 + 0.65 * music.x * music.w) * 0.8; }

// the figure: a person seen from behind, from a picture of their silhouette (models/LiveFigure.png,
// 512 px tall with 6 px of space above and below). p: metres across its middle and up from its feet.
float2 figureUV(float2 p) {
    float h = figure.z * 512.0 / 500.0;
    float w = h * figure.w;
    return float2(p.x / w + 0.5, 1.0 - (p.y + h * 6.0 / 512.0) / h);
}
float figureAt(float2 p, float lod) {
    float2 uv = figureUV(p);
    if (uv.x < 0.0 || uv.y < 0.0 || uv.x > 1.0 || uv.y > 1.0) return 0.0;
    return fig.SampleLevel(fs, uv, lod).r;
}

// light from the panel arriving at p (normal n), from five spots across it
float panelIrradiance(float3 p, float3 n) {
    float4 pn = panel;
    float sum = 0.0;
    for (int i = 0; i < 5; i++) {
        float2 o = i == 0 ? float2(0.0, 0.0) : float2(i == 1 || i == 3 ? -0.3 : 0.3, i < 3 ? -0.3 : 0.3);
        float3 s = float3(pn.x + o.x * pn.z, pn.y + (0.5 + o.y) * pn.w, 0.0);
        float3 l = s - p;
        float d2 = max(dot(l, l), 0.5);
        float3 dir = l * rsqrt(d2);
        float cosP = max(dot(n, dir), 0.0);
        float cosL = max(-dir.z, 0.0);
        sum += cosP * cosL / d2;
    }
    return sum / 5.0 * pn.z * pn.w / 3.14159 * panelPower();
}

float3 hallSurface(float3 ro, float3 rd, float3 p, float t, int kind, bool mirror) {
    float4 pn = panel;
    float3 wallC = wall.rgb;
    float fz = figure.y;
    if (kind == 0) {
        float2 q = float2((p.x - (pn.x - pn.z * 0.5)) / pn.z, (p.y - pn.y) / pn.w);
        float2 m = min(q, 1.0 - q);            // distance in from the panel's nearest edge (panel units)
        float inPanel = min(m.x, m.y);
        float aa = 0.0012 * t / pn.z;
        if (inPanel > -0.03) {
            float3 light = panelLight(saturate(q), mirror ? 3 : 5);
            // a soft bevel at the panel's rim, then a dark recessed frame
            float bevel = smoothstep(0.0, 0.012, inPanel);
            light *= lerp(0.55, 1.0, bevel);
            float frame = smoothstep(-aa, aa, inPanel);
            float3 recess = wallC * 0.08 + tint.rgb * 0.06 * panelPower() * smoothstep(-0.03, 0.0, inPanel);
            return lerp(recess, light, frame);
        }
        // the wall round it: dim, its glow fading out from the panel's edges
        float away = -inPanel * pn.z;      // metres from the panel
        float spill = exp(-away * 0.55) * 0.09 * panelPower();
        return wallC * (0.55 + spill * 7.0) + tint.rgb * spill * 0.1;
    }
    if (kind == 1) {
        float3 n = float3(0.0, 1.0, 0.0);
        float light = panelIrradiance(p, n);
        // the figure's shadow: does the way from here to the panel's middle pass through it?
        float3 c = float3(pn.x, pn.y + pn.w * 0.5, 0.0);
        float s = (fz - p.z) / (c.z - p.z);
        if (s > 0.0 && s < 1.0) {
            float3 q = p + (c - p) * s;
            // a blurred copy of the figure: a soft shadow
            light *= 1.0 - 0.72 * figureAt(float2(q.x - figure.x, q.y), 3.5);
        }
        return wallC * 0.5 * (0.12 + light);
    }
    // side walls and the ceiling
    float3 n = kind == 2 ? float3(0.0, -1.0, 0.0) : float3(rd.x > 0.0 ? -1.0 : 1.0, 0.0, 0.0);
    return wallC * (0.22 + panelIrradiance(p, n) * 1.6);
}

// follows one ray to the first thing it meets; `mirror` is the floor's reflection (cheaper)
float3 hall(float3 ro, float3 rd, bool mirror, out int hitKind, out float3 hitPoint, float lod) {
    float t = 1e9;
    int kind = -1;
    if (rd.z < 0.0) { float s = -ro.z / rd.z; if (s > 0.0 && s < t) { t = s; kind = 0; } }
    if (rd.y < 0.0) { float s = -ro.y / rd.y; if (s > 0.0 && s < t) { t = s; kind = 1; } }
    if (rd.y > 0.0) { float s = (HALL_H - ro.y) / rd.y; if (s > 0.0 && s < t) { t = s; kind = 2; } }
    if (abs(rd.x) > 1e-5) { float s = ((rd.x > 0.0 ? HALL_W : -HALL_W) - ro.x) / rd.x; if (s > 0.0 && s < t) { t = s; kind = 3; } }
    float3 p = ro + rd * t;
    hitKind = kind;
    hitPoint = p;
    float3 wallC = wall.rgb;

    // the figure, a flat cut-out facing us: how much of this pixel it covers, and its colour
    float fz = figure.y;
    float cover = 0.0;
    float3 body = float3(0.0, 0.0, 0.0);
    if (abs(rd.z) > 1e-5) {
        float s = (fz - ro.z) / rd.z;
        if (s > 0.0 && s < t) {
            float3 q = ro + rd * s;
            float2 at = float2(q.x - figure.x, q.y);
            cover = figureAt(at, lod);
            // nearly black against the light; only the edge towards the panel faintly caught by it
            float beside = figureAt(at + float2(0.025, 0.0), lod);
            float rim = saturate(cover - beside);
            body = wallC * 0.025 + tint.rgb * rim * 0.09 * panelPower();
            if (cover > 0.5) hitKind = 4;
        }
    }
    float3 surface = hallSurface(ro, rd, p, t, kind, mirror);
    return lerp(surface, body, cover);
}

float4 wall_fragment(FilmOut i) : SV_Target {
    float aspect = tint.w, tanH = up.w;
    float3 rd = normalize(forward.xyz + (i.uv.x * 2.0 - 1.0) * aspect * tanH * right.xyz
                                      + (1.0 - i.uv.y * 2.0) * tanH * up.xyz);
    float3 ro = eye.xyz;
    // how much of the figure's picture a pixel spans, worked out here where every pixel runs alike
    float sF = (figure.y - ro.z) / min(rd.z, -1e-4);
    float2 fuv = figureUV(float2(ro.x + rd.x * sF - figure.x, ro.y + rd.y * sF)) * 512.0;
    float2 dx = ddx(fuv), dy = ddy(fuv);
    float lod = max(0.0, 0.5 * log2(max(dot(dx, dx), dot(dy, dy))));
    int kind; float3 p;
    float3 colour = hall(ro, rd, false, kind, p, lod);
    if (kind == 1) {
        // the polished floor: a mirror, a little rippled, stronger at grazing angles
        float3 r = reflect(rd, float3(0.0, 1.0, 0.0));
        r.x += (noise(p.xz * 2.5) - 0.5) * 0.012;
        r.z += (noise(p.xz * 2.5 + 7.0) - 0.5) * 0.012;
        r = normalize(r);
        int k2; float3 p2;
        float3 mirrored = hall(p + r * 0.01, r, true, k2, p2, lod + 0.7);
        float fresnel = 0.38 + 0.5 * pow(1.0 - abs(rd.y), 5.0);
        colour += mirrored * fresnel;
    }
    // a faint haze lit by the panel: light gathered along the ray near its middle
    float4 pn = panel;
    float3 c = float3(pn.x, pn.y + pn.w * 0.5, 0.0);
    float3 v = c - ro;
    float along = max(dot(v, rd), 0.0);
    float miss = length(v - rd * along);
    colour += tint.rgb * exp(-miss * 0.22) * 0.035 * panelPower();
    return float4(colour, 1.0);
}";

    /// <summary>
    /// SetPalette only sets target; Step eases colours toward it, so a palette change blends in
    /// over time.
    /// </summary>
    LivePalette colours = LivePalette.Plain, target = LivePalette.Plain;
    readonly ID3D11VertexShader vertex;
    readonly ID3D11PixelShader pixel;
    readonly ID3D11Buffer uniforms;
    /// <summary>
    /// Either the loaded picture's view or a view over empty; Dispose tells the two apart by
    /// whether empty is null.
    /// </summary>
    readonly ID3D11ShaderResourceView figure;
    /// <summary>
    /// Non-null only when the constructor made the fallback texture. It and the view over it are
    /// then released here.
    /// </summary>
    readonly ID3D11Texture2D? empty;
    /// <summary>
    /// Width over height, sent as Figure.w so figureUV scales the picture's width from the figure's
    /// height.
    /// </summary>
    readonly float figureAspect;

    /// <summary>
    /// Both entry points come from the same Source under the unit name "wall". The constant buffer
    /// is sized from Uniforms.
    /// </summary>
    public LightWall(LiveGpu gpu) : base(gpu)
    {
        vertex = gpu.Vertex("wall", Source, "film_fullscreen");
        pixel = gpu.Pixel("wall", Source, "wall_fragment");
        uniforms = gpu.Constants<Uniforms>();
        // Null when the picture cannot be had, which leads to the fallback below.
        LiveTexture? picture = gpu.Picture("LiveFigure.png");
        if (picture is not null)
        {
            figure = picture.View;
            figureAspect = (float)picture.Width / picture.Height;
        }
        else
        {
            // no picture: a black slot (the figure then never shows, and the call keeps its shape)
            empty = gpu.Device.CreateTexture2D(new byte[] { 0, 0, 0, 255 }, Format.R8G8B8A8_UNorm, 1, 1, 1, 1,
                BindFlags.ShaderResource);
            figure = gpu.Device.CreateShaderResourceView(empty);
            // Only shapes a figure that samples as zero: the slot's red channel is 0, so figureAt
            // returns 0 and the cover stays 0.
            figureAspect = 0.34f;
        }
    }

    public override FilmLook Look => new(1.25f, 0.42f, 0.4f, 0.8f,
        0.026f, 1f, 1f);
    public override bool UsesMultisampling => false;

    /// <summary>
    /// Blending happens in Step, 2% of the remaining gap per frame.
    /// </summary>
    public override void SetPalette(LivePalette palette) => target = palette;

    public override void Step(LiveLevels levels, float dt)
    {
        // The per-frame rates below (0.02, 0.86 and the follow factors) are scaled by frames, so
        // they hold at any frame rate.
        float frames = Frames(dt);
        // Each band is capped at 1.3 before smoothing, so a loud peak cannot push the shader's
        // flare, ripple or shimmer past that bound.
        LiveMath.Follow(ref bass, MathF.Min(levels.Bass, 1.3f), 0.9f, frames);
        LiveMath.Follow(ref middle, MathF.Min(levels.Mid, 1.3f), 0.97f, frames);
        LiveMath.Follow(ref top, MathF.Min(levels.Treble, 1.3f), 0.92f, frames);
        float beatKick = 0;
        // Comparing counts catches a beat once, however many frames pass. Several beats between
        // two steps still give only one kick.
        if (levels.Beats != beats)
        {
            // an extra flare on each new beat, so the panel runs to whiter white
            beatKick = levels.BeatStrength * 0.5f;
            beats = levels.Beats;
        }

        // Moves 2% of the gap per frame. The factor is capped at 1, so from 50 frames up it lands
        // exactly on bass and never overshoots.
        bassAverage += (bass - bassAverage) * MathF.Min(1, 0.02f * frames);
        // With bass 0.6 and average 0.4: 0.6 − 0.42 = 0.18, times 2.4 gives 0.432, and 0.432^1.2 ≈
        // 0.365. Any beat kick is added, and the total is capped at 1.3.
        float energy = MathF.Min(1.3f, MathF.Pow(MathF.Max(0, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + beatKick);
        // Keeps the larger of the decayed flare and the new energy. After 5 quiet frames a flare
        // of 1 has fallen to 0.86^5 ≈ 0.47.
        flare = MathF.Max(flare * MathF.Pow(0.86f, frames), energy);
        clock = (clock + dt * Speed) % 1_000_000.0;
        // Wraps with the 4096 s period of the shader's liveDrift circles, so anything driven by it
        // comes round without a jump.
        Time = (float)(clock % 4096);
        // Runs at 0.55 s per second in silence and 1.45 with the middle band and Reaction both at
        // 1. The 4096 wrap matches liveDrift, so the relief loops seamlessly.
        flow = (flow + dt * Speed * (0.55f + 0.9f * middle * Reaction)) % 4096;
        colours = colours.Ease(target, MathF.Min(1, 0.02f * frames));
    }

    public override void Draw(in LiveDraw d)
    {
        // The panel's colour, which the shader also uses as the tint of all the light the panel
        // throws, the haze and the figure's rim.
        Vector3 panelColour = new(0.9f, 0.95f, 1f);
        // One colour for the wall, floor, ceiling and side walls, and the base of the figure's
        // near-black body.
        Vector3 wall = new(0.045f, 0.075f, 0.13f);
        double c = clock;
        // The eye drifts on independent sines: x from −1.6 to 0.4, y from 1.63 to 1.87, z from
        // 19.7 to 22.3. With periods of about 126, 90 and 203 clock seconds, the view never jumps.
        Vector3 eye = new(-0.6f + (float)Math.Sin(c * 0.05) * 1.0f, 1.75f + (float)Math.Sin(c * 0.07) * 0.12f,
            21f - (float)Math.Sin(c * 0.031) * 1.3f);
        // Aims at (0.5, 3.5) on the wall plane, inside the panel, which spans x −3.1…4.3 and y
        // 0.35…7.75.
        Vector3 forward = Vector3.Normalize(new Vector3(0.5f, 3.5f, 0f) - eye);
        // Eye z stays at 19.7 or more, so forward is never vertical and this cross product never
        // vanishes.
        Vector3 right = Vector3.Normalize(Vector3.Cross(forward, Vector3.UnitY));
        // Already unit length, since right and forward are unit and perpendicular.
        Vector3 up = Vector3.Cross(right, forward);
        // the panel: 7.4 m across round x 0.6, from 0.35 m up and 7.4 m tall; the figure: 3.75 m to the
        // left, 3.2 m in front of the wall and 1.8 m tall
        Gpu.Set(uniforms, new Uniforms
        {
            Eye = LiveMath.V4(eye, 1f),
            Forward = LiveMath.V4(forward, 0f),
            Right = LiveMath.V4(right, 0f),
            Up = LiveMath.V4(up, MathF.Tan(23f * MathF.PI / 180)),
            Tint = LiveMath.V4(panelColour, d.Aspect),
            Wall = LiveMath.V4(wall, (float)flow),
            Music = new Vector4(flare, middle, top, Reaction),
            Panel = new Vector4(0.6f, 0.35f, 7.4f, 7.4f),
            Figure = new Vector4(-3.75f, 3.2f, 1.8f, figureAspect),
        });

        // Three vertices with no buffers: film_fullscreen turns SV_VertexID 0, 1 and 2 into clip
        // corners (−1,−1), (3,−1) and (−1,3), one triangle covering the screen.
        ID3D11DeviceContext context = d.Context;
        context.VSSetShader(vertex);
        context.PSSetShader(pixel);
        // Bound to the pixel stage only, since the vertex shader reads no constants.
        context.PSSetConstantBuffer(0, uniforms);
        context.PSSetShaderResource(0, figure);
        // The shader picks its own mip with SampleLevel (from the ddx/ddy footprint, plus 0.7 for
        // the reflection and 3.5 for the shadow), so the sampler's mips are what soften the
        // figure.
        context.PSSetSampler(0, Gpu.Mip);
        context.Draw(3, 0);
    }

    /// <summary>
    /// The figure view is released only when it was made here over empty; a loaded picture's view
    /// is not released here.
    /// </summary>
    public override void Dispose()
    {
        uniforms.Dispose();
        if (empty is not null)
        {
            figure.Dispose();
            empty.Dispose();
        }
        base.Dispose();
    }

    /// <summary>
    /// Nine Vector4s laid out in sequence, 144 bytes in all, in the same order as the shader's
    /// cbuffer WallU. Reordering the fields shifts every value the shader reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Uniforms
    {
        public Vector4 Eye;         // .xyz
        public Vector4 Forward;     // .xyz
        public Vector4 Right;       // .xyz
        /// <summary>
        /// tan 23° ≈ 0.424, a 46° vertical field of view.
        /// </summary>
        public Vector4 Up;          // .xyz, .w = tan(half the vertical field of view)
        /// <summary>
        /// The shader takes .w as the aspect and multiplies it into the horizontal ray offset.
        /// </summary>
        public Vector4 Tint;        // .rgb = the panel's colour, .aspect
        /// <summary>
        /// The shader reads .w as the relief's time.
        /// </summary>
        public Vector4 Wall;        // .rgb = the wall and floor, .flow
        /// <summary>
        /// The shader multiplies flare and top by .w, so with Reaction at 0 the panel neither
        /// flares nor shimmers.
        /// </summary>
        public Vector4 Music;       // .x flare, .y middle, .z top, .w reaction
        /// <summary>
        /// With 0.6, 0.35, 7.4 and 7.4 the panel spans x −3.1…4.3 and y 0.35…7.75, so its across
        /// coordinate is (x + 3.1) / 7.4.
        /// </summary>
        public Vector4 Panel;       // .x centre x, .y bottom, .z width, .w height
        /// <summary>
        /// The shader reads .y as the depth of the figure's flat plane in front of the wall (fz).
        /// figureUV makes the picture 1.8 × 512 / 500 ≈ 1.843 m tall, so the 500 px body is exactly
        /// 1.8 m.
        /// </summary>
        public Vector4 Figure;      // .xy where she stands (x across, y up), .z her height, .w the
        // picture's width for its height
    }
}
