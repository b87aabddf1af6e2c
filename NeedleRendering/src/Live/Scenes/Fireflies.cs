/*
 * Draws a music-driven night-forest painting in two passes: the picture pass (forest_fragment,
 * drawn through the base class) moves the stream, blinks the painted fireflies, stirs the moon's
 * rays and the mist and lights the moon's halo, and then one instanced draw adds firefly sprites,
 * their reflections on the stream and dust motes on top. Scatter fixes each firefly's place, sway,
 * flash rate and flags once, in a structured buffer the vertex shader reads by instance. Step
 * turns the audio levels into smoothed values, beat-triggered waves and swarm turns, and advances
 * several clocks. Draw packs whatever Step last left into one constant buffer that both passes
 * read.
 */
using System;
using System.Numerics;
using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace Needle.Rendering.Live.Scenes;

public sealed class Fireflies : LivePainting {
    /// <summary>
    /// The shader keeps its own copy of this value (`static const uint Count`), and the two must
    /// stay equal: instances 0…259 are fireflies, 260…519 are their reflections, and the vertex
    /// shader takes every instance from 520 on as a mote.
    /// </summary>
    const int Count = 260;
    const int Motes = 220;   // the specks of dust in the moon's rays (`mote_vertex`)

    /// <summary>
    /// `uniforms` is the one constant buffer bound at b0 for the picture pass and both sprite
    /// shaders; `flies` holds Scatter's 4 × Count vectors, which are fixed once the scene is built.
    /// </summary>
    readonly Vortice.Direct3D11.ID3D11Buffer uniforms, flies;
    /// <summary>
    /// Bound at t1 of the vertex shader, where it is read as `swarm`, four float4 per firefly.
    /// </summary>
    readonly Vortice.Direct3D11.ID3D11ShaderResourceView flyView;
    /// <summary>
    /// Compiled from the same Source as the picture pass, created in the constructor and released
    /// in Dispose.
    /// </summary>
    readonly Vortice.Direct3D11.ID3D11VertexShader flyVertex;
    readonly Vortice.Direct3D11.ID3D11PixelShader flyPixel;

    /// <summary>
    /// Running clocks in seconds, kept as doubles and wrapped in Step. wander and blink drive the
    /// sway paths and the flashes (flies.x, flies.y), fog drives the mist (forest.x), and rays
    /// drives the moon's rays and the motes (forest.y). pools and falls are the stream's two flow
    /// phases (water.x, water.y), glint drives the glints and streaks (water.z), and clock is the
    /// scene time.
    /// </summary>
    double clock, wander, blink, fog, rays, pools, falls, glint;
    /// <summary>
    /// Smoothed music values. bass, middle and top follow the levels capped at 1.3, and bassAverage
    /// is a slow mean of bass. flare leaps up with each swell and then decays, surge trails flare,
    /// and gather is how far the fireflies are drawn into their swarms.
    /// </summary>
    float bass, bassAverage, middle, top, flare, surge, gather;
    float swarmSize;                              // how strongly the current swarm flashes (the flare when its turn came)
    /// <summary>
    /// `beats` is the last beat counter seen, so a beat counts only once however many steps it
    /// stays; waveCount numbers the waves for their seeds; swarmTurn is which of the shader's four
    /// swarms flashes next.
    /// </summary>
    int beats, waveCount, swarmTurn;
    /// <summary>
    /// Starting at 10 means no wave or swarm flash shows at first: the shader skips wave ages of
    /// 2.2 and over, and a swarm flash is scaled by exp(−3 × 10), which is nothing. It also lets
    /// the very first trigger start a wave or a swarm turn at once.
    /// </summary>
    float sinceWave = 10, swarmAge = 10;
    readonly float[] waveAge = { 10, 10, 10, 10 };   // seconds since each wave set off
    readonly float[] waveSeed = new float[4];        // where in the forest each one sets off
    readonly float[] waveSize = new float[4];        // how strong a wave is (the flare when it set off)
    /// <summary>
    /// Slot in the four-slot ring that the next wave takes, moving round 0, 1, 2, 3, 0.
    /// </summary>
    int nextWave;

    /// <summary>
    /// Nine Vector4s whose order must match the nine float4s of the shader's cbuffer FirefliesU
    /// (view, music, forest, water, flies, waveAge, waveSeed, waveSize, swarmBeat); Swarm lands in
    /// swarmBeat as its age, turn and size.
    /// </summary>
    struct Uniforms { public Vector4 View, Music, Forest, Water, Flies, WaveAge, WaveSeed, WaveSize, Swarm; };

    /// <summary>
    /// One HLSL source compiled three ways: forest_fragment shades the full-screen picture,
    /// fly_vertex builds a four-corner sprite per instance from SV_VertexID with no vertex buffer,
    /// and fly_fragment shades that sprite. A sprite that should draw nothing gets all four corners
    /// at (2, 2), outside the clip volume, so its quad collapses. Every time-driven rate in the
    /// source is a whole number of turns in 4096 s, which is why Step wraps its clocks at 4096.
    /// </summary>
    const string Source = """
struct FilmOut { float4 position : SV_Position; float2 uv : TEXCOORD0; };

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
Texture2D pic : register(t0);
SamplerState ps : register(s0);

// the screen's uv (0…1 from the top left) to the picture's: the picture fills the screen (aspect: the
// screen's width for its height; picture: the picture's), cut at the sides or at the top and bottom round
// its middle — moved only as far as it takes to keep `subject` (its corners: left, top, right, bottom) on
// the screen, never past the picture's edges (25.11.2026, review: cut round the middle, a portrait monitor
// lost the moon and half the black hole; on a usual monitor the painting stays as it was composed)
void painting_window(float aspect, float picture, float4 subject, out float2 middle, out float2 size) {
    size = aspect > picture ? float2(1.0, picture / aspect) : float2(aspect / picture, 1.0);
    middle = max(0.5, subject.zw - size * 0.5);
    middle = min(middle, subject.xy + size * 0.5);
    // a subject bigger than the screen: its middle
    middle = (subject.zw - subject.xy > size) ? (subject.xy + subject.zw) * 0.5 : middle;
    middle = clamp(middle, size * 0.5, 1.0 - size * 0.5);
}
float2 painting_cover(float2 uv, float aspect, float picture, float4 subject) {
    float2 middle, size;
    painting_window(aspect, picture, subject, middle, size);
    return middle + (uv - 0.5) * size;
}
// and back: where a place on the picture is on the screen (for what a scene draws over its picture)
float2 painting_uncover(float2 at, float aspect, float picture, float4 subject) {
    float2 middle, size;
    painting_window(aspect, picture, subject, middle, size);
    return (at - middle) / size + 0.5;
}

// the film's ACES curve (LiveShaders.Film, `aces`) run backwards: the value the film turns into `c` on the
// screen, so the picture comes out as it was painted (what is added after this is light past it: it glows)
float3 painting_unfilm(float3 c) {
    c = clamp(c, 0.0, 0.985);
    const float a = 2.51, b = 0.03, cc = 2.43, d = 0.59, e = 0.14;
    float3 qa = a - cc * c, qb = b - d * c, qc = -e * c;
    return (-qb + sqrt(qb * qb - 4.0 * qa * qc)) / (2.0 * qa);
}

float painting_luma(float3 c) { return dot(c, float3(0.2126, 0.7152, 0.0722)); }

// the picture's stars: small points brighter than what is round them (the mip four steps down is the
// picture 16 times smaller — a star is gone from it), each twinkling at its own pace. Its rates are whole
// turns in the clock's 4096 s, so it doesn't jump when the clock comes round. `where`: 0…1, where to look
// for them; `lively`: how much they twinkle.
float3 painting_stars(float3 c, float2 at, float clock, float where, float lively) {
    float blur = painting_luma(pic.SampleLevel(ps, at, 4.0).rgb);
    float star = saturate((painting_luma(c) - blur - 0.05) * 5.0) * where;
    if (star <= 0.0) return c;
    float2 size = float2(2688.0, 1520.0) / 3.0;
    float h = liveHash(int2(floor(at * size)));
    float rate = (6.2831853 / 4096.0) * (600.0 + floor(h * 1400.0));
    float twinkle = 0.5 + 0.5 * sin(clock * rate + h * 40.0);
    return c * (1.0 + star * (twinkle * 1.7 - 0.75) * lively);
}
cbuffer FirefliesU : register(b0) {
    float4 view, music, forest, water, flies, waveAge, waveSeed, waveSize, swarmBeat;
};
StructuredBuffer<float4> swarm : register(t1);

// (Fireflies.Count: the instances past twice this are the motes)
static const uint Count = 260;
// one turn of the clock's 4096 s, in radians: every rate below is a whole number of these
static const float Turn = 6.2831853 / 4096.0;
static const float2 Moon = float2(0.728, 0.139);
static const float MoonR = 0.022;
// what a screen of another shape keeps: the moon, its rays and the stream down to its big step (a 21:9 screen
// keeps the whole moon and loses the nearest pool)
static const float4 Subject = float4(0.50, 0.09, 0.84, 0.82);
// the eye's level on the picture, the camera's height above the forest floor (m), its focal length (in
// picture heights)
static const float Horizon = 0.565, Eye = 1.5, Focal = 1.25;

// the stream's steps, where its water falls (left, top, right, bottom on the picture)
static const float4 Falls[4] = {
    float4(0.682, 0.703, 0.722, 0.722), float4(0.618, 0.733, 0.718, 0.757),
    float4(0.675, 0.798, 0.775, 0.862), float4(0.598, 0.800, 0.632, 0.832) };
// the white water under the big step
static const float4 Foam = float4(0.630, 0.852, 0.735, 0.888);
// the trunks a firefly can pass behind: their left and right edges, where they meet the undergrowth (all on
// the picture) and how far away they stand (m)
static const float4 Trunks[5] = {
    float4(0.035, 0.170, 0.70, 4.6), float4(0.283, 0.312, 0.60, 12.0), float4(0.563, 0.592, 0.62, 13.0),
    float4(0.815, 0.858, 0.64, 10.0), float4(0.645, 0.660, 0.60, 16.0) };
// the painting's own fireflies: their glow's middle on the picture and how far it reaches (in picture heights)
static const float3 Painted[16] = {
    float3(0.0669, 0.3685, 0.0173), float3(0.1779, 0.4226, 0.0123), float3(0.3593, 0.4638, 0.0072),
    float3(0.3987, 0.4675, 0.0105), float3(0.0141, 0.4692, 0.0140), float3(0.7768, 0.5102, 0.0066),
    float3(0.0758, 0.5341, 0.0137), float3(0.2466, 0.5501, 0.0098), float3(0.5063, 0.5586, 0.0064),
    float3(0.9230, 0.5682, 0.0076), float3(0.8437, 0.5926, 0.0145), float3(0.2199, 0.6011, 0.0205),
    float3(0.1377, 0.6133, 0.0098), float3(0.5370, 0.6154, 0.0095), float3(0.9309, 0.6601, 0.0239),
    float3(0.4295, 0.7116, 0.0095) };

float forest_box(float2 uv, float4 b, float soft) {
    return smoothstep(b.x - soft, b.x + soft, uv.x) * smoothstep(b.z + soft, b.z - soft, uv.x)
         * smoothstep(b.y - soft, b.y + soft, uv.y) * smoothstep(b.w + soft, b.w - soft, uv.y);
}

// How much of the picture here is the stream's water: in its bed, bluish and lit (its rocks and the moss
// are darker and greener, the mist above it isn't blue).
float stream_wet(float2 uv) {
    float bed = smoothstep(0.648, 0.675, uv.y) * smoothstep(0.50, 0.545, uv.x) * smoothstep(0.86, 0.815, uv.x);
    if (bed <= 0.0) return 0.0;
    float3 m = pic.SampleLevel(ps, uv, 2.0).rgb;
    return bed * smoothstep(0.012, 0.035, m.b - m.g) * smoothstep(0.05, 0.10, painting_luma(m));
}

// value noise that repeats every 1024 cells down its y (the glints' run comes round in 1024 cells)
float noise_run(float2 p) {
    float2 i = floor(p), f = p - i;
    int2 c = int2(i);
    float2 u = f * f * (3.0 - 2.0 * f);
    int y0 = c.y & 1023, y1 = (c.y + 1) & 1023;
    return lerp(lerp(liveHash(int2(c.x, y0)), liveHash(int2(c.x + 1, y0)), u.x),
                lerp(liveHash(int2(c.x, y1)), liveHash(int2(c.x + 1, y1)), u.x), u.y);
}

// The picture slid along the water's course by a two-phase flow map: two copies, each sliding `span` along
// `dir` and fading out as the other fades in, the phase offset by `jitter` from place to place so the
// whole stream never pulses together.
float3 stream_slide(float2 uv, float2 gx, float2 gy, float phase, float jitter, float2 dir, float span) {
    float p0 = frac(phase + jitter), p1 = frac(phase + jitter + 0.5);
    float w0 = 1.0 - abs(2.0 * p0 - 1.0);
    float3 a = pic.SampleGrad(ps, uv - dir * (p0 - 0.5) * span, gx, gy).rgb;
    float3 b = pic.SampleGrad(ps, uv - dir * (p1 - 0.5) * span, gx, gy).rgb;
    return a * w0 + b * (1.0 - w0);
}

// how strongly the moon's rays light the haze at `at` on the picture: brighter than the forest round it
float forest_shaft(float2 at) {
    float haze = painting_luma(pic.SampleLevel(ps, at, 3.0).rgb);
    return saturate((haze - painting_luma(pic.SampleLevel(ps, at, 6.0).rgb) * 0.85) * 8.0) * smoothstep(0.08, 0.2, haze);
}

float4 forest_fragment(FilmOut i) : SV_Target {
    float2 uv = painting_cover(i.uv, view.x, view.y, Subject);
    float2 gx = ddx(uv), gy = ddy(uv);
    float pixelV = abs(gy.y) + 1e-6;
    float clock = view.z, reaction = view.w;
    float flare = music.x, bass = music.y, middle = music.z, top = music.w, surge = forest.z;
    float3 c = pic.SampleGrad(ps, uv, gx, gy).rgb;
    float3 glints = 0.0;

    // the stream: its water slid down its course (towards the viewer, spreading a little from its middle,
    // quicker near than far), faster down its steps; its white water churning; the moon glittering on it
    float wet = stream_wet(uv);
    if (wet > 0.001) {
        float near = saturate((uv.y - Horizon) / (1.0 - Horizon));
        float jitter = noise(uv * float2(36.0 * view.y, 70.0));
        float2 dir = normalize(float2((uv.x - 0.70) * 0.5, 1.0));
        float3 slid = stream_slide(uv, gx, gy, water.x, jitter, dir, 0.012 * near);
        float fall = 0.0;
        [unroll] for (int k = 0; k < 4; k++) fall = max(fall, forest_box(uv, Falls[k], 0.006));
        if (fall > 0.0) {
            float3 down = stream_slide(uv, gx, gy, water.y, jitter, float2(0.0, 1.0), 0.02 * near);
            // the falling water's streaks, running down about a third of the picture's height a second
            float streak = noise_run(float2(uv.x * 900.0, uv.y * 60.0 - water.z));
            down *= 1.0 + (streak - 0.5) * 0.7 * smoothstep(0.08, 0.3, painting_luma(down));
            slid = lerp(slid, down, fall);
        }
        float foam = forest_box(uv, Foam, 0.01);
        if (foam > 0.0) {
            float2 boil = float2(uv.x * view.y * 90.0, uv.y * 160.0);
            float churn = noise(boil + liveDrift(clock, 1.1, 1.2)) * 0.6 + noise(boil * 2.1 + liveDrift(clock, 1.7, -2.0)) * 0.4;
            slid *= 1.0 + foam * (churn - 0.5) * 0.6;
        }
        c = lerp(c, slid, wet);
        // the moon's glints: ripples' crests catching its light, a few centimetres long across the stream and a
        // couple deep, carried down the stream; two layers running against each other, so they twinkle
        // as well as move (where they'd be finer than a pixel, far up the stream, they fade)
        float depth = Focal * Eye / max(uv.y - Horizon, 0.02);
        float across = (uv.x - 0.5) * view.y / Focal * depth;
        float2 g1 = float2(across * 14.0, depth * 40.0 + water.z);
        float2 g2 = float2(across * 9.0 + 3.7, depth * 26.0 - water.z);
        float sparkle = smoothstep(0.30, 0.62, noise_run(g1) * noise_run(g2));
        float fine = 40.0 * depth * depth / (Focal * Eye) * pixelV;
        float lit = smoothstep(0.08, 0.32, painting_luma(pic.SampleLevel(ps, uv, 3.0).rgb));
        // (on the pools only: down the steps the streaks are the water's light)
        glints = float3(0.80, 0.88, 1.0) * sparkle * lit * wet * (1.0 - fall) * (1.0 - smoothstep(0.35, 0.9, fine))
               * (0.35 + 1.1 * flare * reaction + 0.45 * top * reaction);
    }

    // the painting's own fireflies blink, each at its own pace (its glow brought down to the leaves round it
    // between flashes), and flare with the beat (found by where they are: the moss's lit edges are warm too)
    if (uv.y > 0.34 && uv.y < 0.74) {
        float2 sq = float2(view.y, 1.0);
        float best = 1e3;
        int which = 0;
        [unroll] for (int k = 0; k < 16; k++) {
            float2 dd = (uv - Painted[k].xy) * sq;
            float d2 = dot(dd, dd) / (Painted[k].z * Painted[k].z);
            if (d2 < best) { best = d2; which = k; }
        }
        float m = 1.0 - smoothstep(0.5, 1.0, sqrt(best));
        if (m > 0.0) {
            float o = Painted[which].z * 1.25;
            float3 ring = 0.25 * (pic.SampleLevel(ps, uv + float2(o / view.y, 0.0), 3.0).rgb
                                + pic.SampleLevel(ps, uv - float2(o / view.y, 0.0), 3.0).rgb
                                + pic.SampleLevel(ps, uv + float2(0.0, o), 3.0).rgb
                                + pic.SampleLevel(ps, uv - float2(0.0, o), 3.0).rgb);
            float h = liveHash(int2(which, 911));
            float turns = 620.0 + floor(h * 900.0);
            float since = frac(turns / 4096.0 * flies.y + h * 7.0) * 4096.0 / turns;
            float flash = smoothstep(0.0, 0.16, since) * exp(-max(0.0, since - 0.16) * 2.0);
            float on = (0.1 + 1.05 * flash) * (1.0 + 0.9 * flare * reaction);
            c = ring + (c - ring) * lerp(1.0, on, m);
        }
    }

    // the moon's rays: the light slanting down through the haze from the moon brightening and dimming
    // softly, beam by beam, as if branches stirred high up between it and the forest
    float2 fromMoon = (uv - Moon) * float2(view.y, 1.0);
    float moonAway = length(fromMoon);
    float ang = atan2(fromMoon.x, fromMoon.y);
    float fan = smoothstep(-0.9, -0.62, ang) * smoothstep(0.25, 0.04, ang)
              * smoothstep(0.08, 0.2, moonAway) * smoothstep(0.95, 0.55, moonAway);
    if (fan > 0.0) {
        float shaft = forest_shaft(uv);
        float2 beam = float2(ang * 24.0, moonAway * 1.2) + liveDrift(forest.y, 0.22, 0.25);
        float flick = noise(beam) * 0.65 + noise(beam * float2(2.3, 1.0) + 7.7) * 0.35;
        c *= 1.0 + fan * shaft * ((flick - 0.5) * 0.55 + 0.16 * flare * reaction + 0.06 * bass * reaction);
    }

    // the mist drifting slowly through the trees (two layers, the far one slower), stirring with the middle
    // of the sound: patches of it thicken and thin where the painting is misty, its light kept as painted
    float band = smoothstep(0.26, 0.45, uv.y) * smoothstep(0.9, 0.66, uv.y);
    if (band > 0.0) {
        float misty = smoothstep(0.04, 0.2, painting_luma(pic.SampleLevel(ps, uv, 5.0).rgb));
        float2 f1 = float2(uv.x * view.y * 2.0, uv.y * 6.0) + liveDrift(forest.x, 0.035, 0.08);
        float2 f2 = float2(uv.x * view.y * 3.6, uv.y * 10.0) + liveDrift(forest.x, 0.06, 3.0);
        float m = fbm(f1) * 0.6 + fbm(f2) * 0.4;
        float3 mist = float3(0.26, 0.36, 0.40);
        c = max(c + mist * (m - 0.47) * band * (0.15 + 0.85 * misty) * (0.55 + 0.25 * middle * reaction), 0.0);
    }

    float3 colour = painting_unfilm(c) + glints;
    // the moon's halo breathing with the kick
    float halo = exp(-max(0.0, moonAway - MoonR * view.y) / (MoonR * view.y * 2.0));
    colour += float3(0.75, 0.82, 0.95) * halo * (0.02 + 0.22 * flare * reaction + 0.05 * bass * reaction);
    return float4(colour, 1.0);
}

// ---- the fireflies ----

struct FlyOut {
    float4 position : SV_Position;
    float2 q : TEXCOORD0;       // −1…1 across the sprite
    float4 light : TEXCOORD1;   // its colour times how bright it is now; how bright
    float4 shape : TEXCOORD2;   // the sprite's half-size in core radii, the halo's radius in core radii,
                                // the out-of-focus disc's radius in core radii (0: in focus), 1 for a reflection
};

// the four swarms' middles, wandering slowly through the middle distance
static const float4 Swarms[4] = {
    float4(-2.6, 1.3, 8.0, 0.0), float4(1.1, 0.9, 6.5, 1.0), float4(3.6, 1.6, 11.0, 2.0), float4(-0.4, 2.0, 14.0, 3.0) };

float3 swarm_middle(int g, float t) {
    float4 s = Swarms[g];
    return s.xyz + float3(1.4 * sin((60.0 + 11.0 * s.w) * Turn * t + s.w * 2.1),
                          0.4 * sin((90.0 + 7.0 * s.w) * Turn * t + s.w),
                          1.2 * sin((47.0 + 5.0 * s.w) * Turn * t + s.w * 1.3));
}

// how far a firefly at `at` on the picture, `z` metres away, is hidden behind a trunk
float fly_hidden(float2 at, float z) {
    float hide = 0.0;
    [unroll] for (int k = 0; k < 5; k++) {
        float4 t = Trunks[k];
        float inside = smoothstep(t.x - 0.004, t.x + 0.006, at.x) * smoothstep(t.y + 0.004, t.y - 0.006, at.x)
                     * smoothstep(t.z + 0.03, t.z - 0.03, at.y);
        hide = max(hide, inside * smoothstep(t.w - 0.4, t.w + 0.4, z));
    }
    return hide;
}

// A speck of dust in the moon's rays: drifting down its beam over a minute and a half to four minutes (whole
// turns of the clock, round again from the top), swaying a little, seen only where the rays light the haze,
// glinting now and then as it turns.
FlyOut mote_vertex(uint vid, uint m) {
    FlyOut o;
    o.position = float4(2.0, 2.0, 0.0, 1.0);
    o.q = 0.0;
    o.light = 0.0;
    o.shape = 0.0;
    float h1 = liveHash(int2(int(m), 31)), h2 = liveHash(int2(int(m), 47)), h3 = liveHash(int2(int(m), 59)), h4 = liveHash(int2(int(m), 73));
    float t = forest.y;
    float along = frac(h1 + (18.0 + floor(h2 * 30.0)) * (1.0 / 4096.0) * t);
    float ang = lerp(-0.8, 0.12, h3) + 0.015 * sin((40.0 + floor(h4 * 40.0)) * Turn * t + h1 * 6.2831853);
    float dist = lerp(0.14, 0.85, along);
    float2 at = Moon + float2(sin(ang) / view.y, cos(ang)) * dist
              + float2(0.004 * sin((150.0 + floor(h3 * 90.0)) * Turn * t + h4 * 6.2831853) / view.y, 0.0);
    float glint = pow(0.5 + 0.5 * sin((300.0 + floor(h4 * 500.0)) * Turn * t + h2 * 6.2831853), 6.0);
    float glow = sin(3.1415927 * along) * forest_shaft(at) * (0.05 + 1.3 * glint) * (1.0 + 0.6 * music.x * view.w) * 0.55;
    if (glow < 0.003) return o;
    float2 middle, size;
    painting_window(view.x, view.y, Subject, middle, size);
    float2 screen = (at - middle) / size + 0.5;
    // (a speck a pixel across on a 1080-line screen, as big for the picture on a bigger one)
    float core = 0.75 * max(1.0, flies.w / 1080.0), half = core * 2.5 * 2.3;
    float2 corner = float2((vid & 1) ? 1.0 : -1.0, (vid & 2) ? 1.0 : -1.0);
    float2 pos = screen + corner * half / flies.zw;
    o.position = float4(pos.x * 2.0 - 1.0, 1.0 - pos.y * 2.0, 0.0, 1.0);
    o.q = corner;
    o.light = float4(float3(0.78, 0.86, 1.0) * glow, glow);
    o.shape = float4(half / core, 2.5, 0.0, 0.0);
    return o;
}

FlyOut fly_vertex(uint vid : SV_VertexID, uint iid : SV_InstanceID) {
    if (iid >= Count * 2) return mote_vertex(vid, iid - Count * 2);
    bool mirror = iid >= Count;
    uint id = mirror ? iid - Count : iid;
    float4 a = swarm[id * 4], b = swarm[id * 4 + 1], c = swarm[id * 4 + 2], d = swarm[id * 4 + 3];
    float t = flies.x, s = d.x, reaction = view.w;
    FlyOut o;
    o.position = float4(2.0, 2.0, 0.0, 1.0);
    o.q = 0.0;
    o.light = 0.0;
    o.shape = 0.0;
    // its lazy path: a slow sway across (two turns, one twice the other), up and down and away, and a small
    // quick hover
    float3 p = a.xyz;
    p.x += c.x * (0.75 * sin(b.x * Turn * t + s * 19.0) + 0.25 * sin((b.x * 2.0 + 7.0) * Turn * t + s * 41.0));
    p.y += c.y * sin(b.y * Turn * t + s * 23.0);
    p.z += c.z * sin(b.z * Turn * t + s * 29.0);
    p += 0.05 * float3(sin(b.w * Turn * t + s * 53.0), sin((b.w + 61.0) * Turn * t + s * 67.0), sin((b.w + 13.0) * Turn * t + s * 71.0));
    // while the music goes on, those that join a swarm drift to it and circle its middle
    float flags = d.w;
    int group = int(fmod(flags, 4.0));
    float join = step(4.0, fmod(flags, 8.0));
    float around = (150.0 + floor(frac(s * 7.7) * 220.0)) * Turn * t + s * 6.2831853;
    float radius = 0.35 + 0.75 * frac(s * 13.3);
    float3 circling = swarm_middle(group, t) + float3(cos(around) * radius, 0.3 * radius * sin(around * 2.0), sin(around) * radius);
    p = lerp(p, circling, forest.w * join * (0.6 + 0.4 * frac(s * 3.1)));
    p.y = max(p.y, 0.08);
    p.z = max(p.z, 1.2);

    // its flashes: up in a seventh of a second, gone over a third, each at its own pace (whole flashes in the
    // clock's 4096 s); some flash twice; between them a faint glow, or none
    float bt = flies.y;
    float since = frac(c.w * (1.0 / 4096.0) * bt + s * 5.0) * 4096.0 / c.w;
    float flash = smoothstep(0.0, 0.14, since) * exp(-max(0.0, since - 0.14) * 3.2);
    if (flags >= 8.0) flash += 0.8 * smoothstep(0.5, 0.62, since) * exp(-max(0.0, since - 0.62) * 4.0);
    // (some flash brighter than others)
    float bright = 0.55 + 0.9 * frac(s * 17.3) * frac(s * 17.3);
    float glow = d.y * (1.0 + 0.4 * music.y * reaction) + flash * bright * (1.0 + 0.8 * music.x * reaction);
    // the beats' waves of flashes rolling out through the forest, each lighting some of them as it passes
    float ages[4] = { waveAge.x, waveAge.y, waveAge.z, waveAge.w };
    float seeds[4] = { waveSeed.x, waveSeed.y, waveSeed.z, waveSeed.w };
    float sizes[4] = { waveSize.x, waveSize.y, waveSize.z, waveSize.w };
    [unroll] for (int k = 0; k < 4; k++) {
        if (ages[k] >= 2.2) continue;
        float3 from = float3(lerp(-3.0, 4.5, frac(seeds[k] * 7.31)), 1.3, lerp(5.0, 14.0, frac(seeds[k] * 3.71)));
        float after = ages[k] - length(p - from) / 8.0;
        float take = step(liveHash(int2(int(id), int(seeds[k] * 4096.0))), 0.4);
        glow += take * sizes[k] * reaction * 1.5 * smoothstep(0.0, 0.07, after) * exp(-max(after, 0.0) * 3.5);
    }
    // and the swarm whose turn the beat is flashes together
    float together = saturate(forest.w * 1.6) * join * step(abs(float(group) - swarmBeat.y), 0.5);
    glow += together * swarmBeat.z * reaction * 1.6 * smoothstep(0.0, 0.05, swarmBeat.x) * exp(-swarmBeat.x * 3.0);
    // the mist between it and the camera
    glow *= exp(-max(0.0, p.z - 4.0) * 0.035);

    float2 at = float2(0.5 + Focal * p.x / (p.z * view.y), Horizon + Focal * (Eye - p.y) / p.z);
    if (mirror) {
        // its reflection: as deep under the water (a little under the floor) as it is above it, fainter the
        // higher it flies; only over the stream (the rest draws nothing)
        at.y = Horizon + Focal * (Eye + 0.15 + p.y) / p.z;
        if (at.x < 0.5 || at.x > 0.86 || at.y < 0.65 || at.y > 1.02 || p.y > 2.0) return o;
        glow *= 0.5 * exp(-p.y * 0.7);
    } else {
        glow *= 1.0 - fly_hidden(at, p.z);
    }
    if (glow < 0.003) return o;

    float2 middle, size;
    painting_window(view.x, view.y, Subject, middle, size);
    float2 screen = (at - middle) / size + 0.5;
    // its core's radius in pixels (never under one: a far one is fainter instead — a little over one where the
    // picture is drawn small, the picker's card or Performance › Light, so they don't dwindle to specks), its
    // halo wider in the mist
    float px = Focal * a.w / p.z / size.y * flies.w;
    float core = max(px, 0.85 * pow(max(1.0, 1080.0 / flies.w), 0.6));
    glow *= pow(min(1.0, px / 0.85), 1.4);
    float haloR = 5.0 + p.z * 0.14;
    // the nearest are out of focus (the camera's focus some six metres off): a soft disc
    float blur = 0.08 * max(0.0, 1.0 / p.z - 1.0 / 6.0) / size.y * flies.w;
    float disc = 0.0, half = core * haloR * 2.3;
    if (blur > core * 2.5) {
        disc = blur / core;
        half = blur * 1.3;
        glow *= 0.5;
    }
    float2 corner = float2((vid & 1) ? 1.0 : -1.0, (vid & 2) ? 1.0 : -1.0);
    float2 stretch = mirror ? float2(1.0, 1.8) : float2(1.0, 1.0);
    float2 pos = screen + corner * stretch * half / flies.zw;
    o.position = float4(pos.x * 2.0 - 1.0, 1.0 - pos.y * 2.0, 0.0, 1.0);
    o.q = corner;
    float3 tint = lerp(float3(0.62, 1.0, 0.22), float3(1.0, 0.80, 0.26), d.z);
    o.light = float4(tint * glow, glow);
    o.shape = float4(half / core, haloR, disc, mirror ? 1.0 : 0.0);
    return o;
}

float4 fly_fragment(FlyOut i) : SV_Target {
    float2 q = i.q;
    float wet = 1.0;
    if (i.shape.w > 0.5) {
        // the reflection trembles on the water, and is only where the water lies still enough to mirror (not
        // down its steps, not in the white water). 26.11.2026 (review): 4563 turns of the clock's 4096 s
        // (about 7 a second, as before) — a whole number, as every other rate here, so it doesn't jump when
        // the clock comes round (7 a second left 0.38 of a turn over, every 68 minutes); the turns taken
        // first, so sin's argument stays small
        q.x += 0.12 * sin(q.y * 5.0 + frac(view.z * (4563.0 / 4096.0)) * 6.2831853 + i.light.w * 3.0);
        float2 uv = painting_cover(i.position.xy / flies.zw, view.x, view.y, Subject);
        float rough = forest_box(uv, Foam, 0.01);
        [unroll] for (int k = 0; k < 4; k++) rough = max(rough, forest_box(uv, Falls[k], 0.006));
        wet = stream_wet(uv) * (1.0 - rough);
        if (wet <= 0.0) discard;
    }
    float r = length(q);
    float d = r * i.shape.x;
    float edge = saturate((1.0 - r) * 5.0);
    float3 c;
    if (i.shape.z > 0.0) {
        // out of focus: a soft disc, a little brighter at its rim
        float k = d / i.shape.z;
        c = i.light.rgb * 0.22 * saturate((1.0 - k) * i.shape.z * 0.35) * (0.75 + 0.35 * k * k);
    } else {
        float core = exp(-d * d);
        float halo = exp(-d * d / (i.shape.y * i.shape.y));
        // the core paler than the glow round it, still yellow-green (white cores read as street lamps)
        c = lerp(i.light.rgb, i.light.www * float3(1.0, 1.0, 0.7), 0.28) * core * 2.1 + i.light.rgb * halo * 0.12;
    }
    return float4(c * edge * wet, 0.0);
}
""";

    /// <summary>
    /// Each call builds a new scene, compiling its shaders and creating its buffers afresh.
    /// </summary>
    public static LiveScene Make(LiveGpu gpu) => new Fireflies(gpu);

    /// <summary>
    /// Scatter reads PictureAspect after the base constructor has run, so the fireflies' layout is
    /// fixed for the picture's shape. The 16 handed over with that data is the size in bytes of one
    /// Vector4, the element the shader reads as float4.
    /// </summary>
    public Fireflies(LiveGpu gpu) : base(gpu, "fireflies", "LiveFireflies.jpg", Source, "forest_fragment") {
        // Sized for Uniforms and filled again on every Draw.
        uniforms = gpu.Constants<Uniforms>();
        flyVertex = gpu.Vertex("fireflies", Source, "fly_vertex");
        flyPixel = gpu.Pixel("fireflies", Source, "fly_fragment");
        (flies, flyView) = gpu.StructuredBuffer(Scatter(PictureAspect), 16);
    }

    // each firefly's four points: where it is (across, up, how far, its size), its sway's rates, its sway
    // (across, up, away) and its flash rate, and its seed, its glow between flashes, its tint and its flags
    static System.Numerics.Vector4[] Scatter(float pictureAspect) {
        // A fixed seed gives the same forest on every run. Each R() call below draws the next
        // number, and C# evaluates arguments left to right, so adding, removing or reordering any
        // call moves every firefly that comes after it.
        var r = new System.Random(26112026);
        float R() { return r.NextSingle(); }
        // Four vectors per firefly, in the order fly_vertex reads them as swarm[id × 4 + 0…3].
        var p = new System.Numerics.Vector4[Count * 4];
        // Three groups by index: the first nine are near, 9…54 follow the stream, and 55…259 fill
        // the forest.
        for (int i = 0; i < Count; i++) {
            // three groups: a few near the camera, some along the stream, the rest spread through the forest
            float mood, dx, dy, x, y, by, sx, sy;
            // The nine near fireflies are placed on the picture first (dx across, dy down) at a
            // distance `mood` of 1.7 to 3.3 m. They are then carried back into metres by inverting
            // fly_vertex's projection, using the same horizon (0.565), eye height (1.5) and focal
            // length (1.25). These three numbers must stay equal to the shader's Horizon, Eye and
            // Focal.
            if (i < 9)         { mood = 1.7f + 1.6f * R(); dx = 0.04f + 0.92f * R(); dy = 0.28f + 0.55f * R();
                                 // The height comes from inverting at.y = Horizon + Focal × (Eye −
                                 // y) / z. For example, dy 0.7 at 2.5 m gives 1.5 − 0.135 × 2.5 /
                                 // 1.25 = 1.23 m. No firefly is put below 0.2 m.
                                 y = MathF.Max(0.2f, 1.5f - (dy - 0.565f) * mood / 1.25f);
                                 // The across position comes from inverting at.x = 0.5 + Focal × x
                                 // / (z × aspect), so dx 0.5 lands on the picture's middle at any
                                 // distance.
                                 x = (dx - 0.5f) * pictureAspect / 1.25f * mood;
                                 by = 0.25f + 0.3f * R(); sx = 0.1f + 0.15f * R(); sy = 0.2f + 0.3f * R(); }
            else if (i < 55)   { mood = 4.8f + 8.5f * MathF.Pow(R(), 1.2f);
                                 // For the stream group (4.8 to 13.3 m away), x grows with
                                 // distance at 0.26 m per metre. On the picture they therefore
                                 // gather round the column 0.5 + 1.25 × 0.26 / aspect, spread by a
                                 // random offset that widens with distance.
                                 x = 0.26f * mood + (R() - 0.5f) * (0.9f + 0.06f * mood);
                                 // They fly low over the water, 0.12 to 0.97 m up, and the power
                                 // of 1.6 pushes most of them down.
                                 y = 0.12f + 0.85f * MathF.Pow(R(), 1.6f);
                                 by = 0.2f + 0.35f * R(); sx = 0.05f + 0.12f * R(); sy = 0.4f + 0.8f * R(); }
            else               { mood = 4.2f + 20f * MathF.Pow(R(), 1.35f);
                                 // The forest group (4.2 to 24.2 m away) is spread from 0.08 of
                                 // the picture's width past its left edge to 0.08 past its right
                                 // edge, so some start just off the picture.
                                 x = (-0.08f + 1.16f * R() - 0.5f) * pictureAspect / 1.25f * mood;
                                 // They fly 0.15 to 2.85 m up, again weighted towards the ground.
                                 y = 0.15f + 2.7f * MathF.Pow(R(), 1.5f);
                                 by = 0.4f + 1f * R(); sx = 0.12f + 0.35f * R(); sy = 0.5f + 1f * R(); }
            // The core's radius in metres. fly_vertex turns it into pixels as Focal × size / z ×
            // screen height, so 0.015 at 5 m on a 1080-line screen that shows the whole picture
            // height gives about 4 px.
            float sz = 0.011f + 0.008f * R();
            // its flashes: whole ones in the clock's 4096 s, one every 2.6 to 8 seconds
            float freq = MathF.Round(4096f / (2.6f + 5.4f * R()));
            // The others become d.y and glow at 0.03 to 0.19 at every moment, flashing or not; the
            // shader raises that glow with the bass.
            float ph = R() < 0.25f ? 0f : 0.03f + 0.16f * R();    // a quarter have no glow between flashes
            // The shader splits these bits apart. flags mod 4 is the swarm group, flags mod 8 ≥ 4
            // means the firefly joins its swarm (forest fireflies only, about 55 %), and flags ≥ 8
            // adds a second, fainter flash about half a second after the first. The R() in the
            // middle term is drawn before the index test, so it is drawn for every firefly.
            float flags = MathF.Floor(R() * 4f) + (R() < 0.55f && i >= 55 ? 4 : 0) + (R() < 0.25f ? 8 : 0);
            // a: the place in metres (across, up, away) and the core radius.
            p[i * 4]     = new System.Numerics.Vector4(x, y, mood, sz);
            // b: the sway rates across, up and away and the quick hover's rate, each a whole
            // number of turns per 4096 s.
            p[i * 4 + 1] = new System.Numerics.Vector4(MathF.Round(90f + 170f * R()), MathF.Round(120f + 210f * R()),
                                                       MathF.Round(70f + 130f * R()), MathF.Round(700f + 800f * R()));
            // c: the sway's sizes in metres (`by` across, `sx` up, `sy` away) and the flash count
            // from above.
            p[i * 4 + 2] = new System.Numerics.Vector4(by, sx, sy, freq);
            // d: the seed (`s` in the shader, which spreads phases and choices), the steady glow,
            // the tint from green (0) to yellow (1), and the flags.
            p[i * 4 + 3] = new System.Numerics.Vector4(R(), ph, R(), flags);
        }
        return p;
    }

    public override FilmLook Look { get { var film = base.Look; film.Glow = 0.6f; film.GlowFrom = 0.5f; return film; } }

    /// <summary>
    /// `frames` is how many frames dt counts for. flare's decay is 0.88 raised to it, and it is
    /// handed to Follow for the three bands.
    /// </summary>
    public override void Step(Needle.Live.LiveLevels levels, float dt) {
        float frames = LiveScene.Frames(dt);
        // Each band is capped at 1.3 before it is followed.
        LiveMath.Follow(ref bass, Math.Min(levels.Bass, 1.3f), 0.95f, frames);
        LiveMath.Follow(ref middle, Math.Min(levels.Mid, 1.3f), 0.96f, frames);
        LiveMath.Follow(ref top, Math.Min(levels.Treble, 1.3f), 0.9f, frames);
        // A kick is half the beat's strength, and only on the step where the counter changes. A
        // counter that stays the same adds nothing, and one that jumps by several still gives a
        // single kick.
        float kick = 0;
        if (levels.Beats != beats) { kick = levels.BeatStrength * 0.5f; beats = levels.Beats; }
        // A slow mean of bass that moves 2 % of the gap per frame, never more than the whole gap,
        // for the swell to be measured against.
        bassAverage += (bass - bassAverage) * Math.Min(1f, 0.02f * frames);
        // The swell is bass above 105 % of its mean, scaled and bent, plus the kick, capped at
        // 1.3. For example, bass 0.8 over a mean of 0.5 gives (0.275 × 2.4)^1.2 ≈ 0.61, or about
        // 0.91 with a kick of 0.3.
        var swell = Math.Min(1.3f, MathF.Pow(MathF.Max(0f, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + kick);
        // Kept so that `fire` below can tell whether flare crossed its threshold on this step.
        var lastFlare = flare;
        // Flare jumps straight up to a larger swell and otherwise falls by 12 % a frame.
        flare = Math.Max(flare * MathF.Pow(0.88f, frames), swell);
        // Surge trails flare, rising at 5 per second and falling at 1.5. The step is capped at the
        // whole gap, so it never overshoots.
        surge += (flare - surge) * Math.Min(1f, dt * (flare > surge ? 5f : 1.5f));
        // The pull into the swarms (forest.w) comes from surge and the middle band and is capped
        // at 0.75. It is approached more slowly than surge and let go at half that speed.
        var want = Math.Min(0.75f, (0.9f * surge + 0.45f * middle) * Reaction);
        gather += (want - gather) * Math.Min(1f, dt * (want > gather ? 0.6f : 0.3f));
        sinceWave += dt;
        // A trigger is a new beat, or flare × Reaction passing 0.3 upward on this step; a flare
        // held above 0.3 triggers only once.
        bool fire = kick > 0 || (flare * Reaction > 0.3f && lastFlare * Reaction <= 0.3f);
        // Swarm and wave ages run in scene time (dt × Speed) and stop at 10, while sinceWave runs
        // in plain seconds.
        swarmAge = Math.Min(10f, swarmAge + dt * Speed);
        // At most one swarm turn per 0.2 s of scene time. The turns go round the four groups, and
        // the swarm flash's strength is the flare at that moment, held between 0.35 and 1.3.
        if (fire && swarmAge > 0.2f) {
            swarmAge = 0;
            swarmTurn = (swarmTurn + 1) % 4;
            swarmSize = Math.Min(1.3f, Math.Max(0.35f, flare));
        }
        // a new wave of flashes, when the next of the four has run out
        if (fire && sinceWave > 0.4f && waveAge[nextWave] >= 2.2f) {
            // A wave needs a trigger, 0.4 s since the last wave, and its slot to have run out (the
            // shader ignores ages of 2.2 and over). A busy beat therefore skips waves rather than
            // cutting one short.
            sinceWave = 0;
            waveAge[nextWave] = 0;
            // Seeds step by 0.618034 and wrap at 1, so successive waves start far apart: 0, 0.618,
            // 0.236, 0.854 and so on. The shader turns a seed into the wave's starting point and
            // into which fireflies, about 40 %, it lights.
            waveSeed[nextWave] = (waveCount++ * 0.618034f) % 1f;
            waveSize[nextWave] = Math.Min(1.3f, Math.Max(0.35f, flare));
            // waveCount is kept below 4096, so the product above stays a small float.
            waveCount %= 4096;
            nextWave = (nextWave + 1) % waveAge.Length;
        }
        // Every slot ages here, the new one included, so a new wave starts its first step at dt ×
        // Speed.
        for (int i = 0; i < waveAge.Length; i++) waveAge[i] = Math.Min(10, waveAge[i] + dt * Speed);

        // Swaying and flashing speed up with surge and the middle band. Wrapping at 4096 is
        // seamless because every rate that reads these clocks is a whole number of turns per 4096
        // s.
        wander = (wander + dt * Speed * (1 + 0.35 * surge * Reaction)) % 4096;
        blink = (blink + dt * Speed * (1 + 0.15 * middle * Reaction)) % 4096;
        fog = (fog + dt * Speed * (1 + 0.6 * middle * Reaction)) % 4096;
        rays = (rays + dt * Speed) % 4096;
        var against = dt * Speed * (1 + 0.35 * surge * Reaction);
        // pools and falls are phases the shader only takes frac of, so they wrap at 1; falls runs
        // nearly three times as fast as pools.
        pools = (pools + against * 0.45) % 1;
        falls = (falls + against * 1.25) % 1;
        // glint is a position along noise_run's y, which repeats every 1024 cells, so wrapping it
        // at 1024 changes nothing on screen.
        glint = (glint + against * 22) % 1024;
        clock = (clock + dt * Speed) % 1_000_000;
        // The scene time (view.z) is clock's place within the 4096 s turn.
        Time = (float)(clock % 4096);
    }

    /// <summary>
    /// Uploads the constants, draws the picture pass, then draws every sprite in one call.
    /// </summary>
    public override void Draw(in LiveDraw d) {
        Gpu.Set(uniforms, new Uniforms {
            View = new Vector4(d.Aspect, PictureAspect, Time, Reaction),
            Music = new Vector4(flare, bass, middle, top),
            Forest = new Vector4((float)fog, (float)rays, surge, gather),
            Water = new Vector4((float)pools, (float)falls, (float)glint, 0),
            Flies = new Vector4((float)wander, (float)blink, d.Width, d.Height),
            WaveAge = new Vector4(waveAge[0], waveAge[1], waveAge[2], waveAge[3]),
            WaveSeed = new Vector4(waveSeed[0], waveSeed[1], waveSeed[2], waveSeed[3]),
            WaveSize = new Vector4(waveSize[0], waveSize[1], waveSize[2], waveSize[3]),
            Swarm = new Vector4(swarmAge, swarmTurn, swarmSize, 0) });
        // DrawPicture gets the same buffer; the picture pass reads its view, music, forest, water
        // and flies.
        DrawPicture(d, uniforms);
        var ctx = d.Context;
        ctx.OMSetBlendState(Gpu.Additive);   // each one over the picture, brighter where they gather
        // Four vertices per instance make a quad as a strip, and fly_vertex picks each corner from
        // the two low bits of the vertex id.
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
        ctx.VSSetShader(flyVertex);
        ctx.VSSetConstantBuffer(0, uniforms);
        // The picture is bound to the vertex shader too, because the motes call forest_shaft
        // there, which samples the picture's mips to find the lit haze.
        ctx.VSSetShaderResource(0, Picture!);
        ctx.VSSetShaderResource(1, flyView);
        ctx.VSSetSampler(0, Gpu.Mip);
        ctx.PSSetShader(flyPixel);
        ctx.PSSetConstantBuffer(0, uniforms);
        // The reflections sample the picture in the pixel shader to find where the stream's still
        // water lies.
        ctx.PSSetShaderResource(0, Picture!);
        ctx.PSSetSampler(0, Gpu.Mip);
        // 2 × 260 + 220 = 740 instances of four vertices each: the fireflies, their reflections,
        // then the motes.
        ctx.DrawInstanced(4, Count * 2 + Motes, 0, 0);
        // Topology and blending are set back so that the next drawing on this context doesn't
        // inherit the additive strip.
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.OMSetBlendState(Gpu.Opaque);
    }

    /// <summary>
    /// The view is released before the buffer it views, then the base class releases its own
    /// resources.
    /// </summary>
    public override void Dispose() { flyView.Dispose(); flies.Dispose(); uniforms.Dispose(); base.Dispose(); }
}
