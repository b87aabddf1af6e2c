/*
 * Renders an audio-driven scene in two full-screen passes that share one constant buffer. Step
 * turns the audio levels into smoothed values, a decaying flare and up to four expanding echoes,
 * and advances several wrapped clocks. Draw packs all of that into the uniforms and first fills
 * two low-resolution float textures with noise fields. It then draws the full picture, which
 * samples those textures and marches rays through a glass bust in its pixel shader. The field
 * textures are made on demand at a third of the output size, rebuilt only when that size changes,
 * and released on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Vortice.Direct3D11;
using Needle.Live;

namespace Needle.Rendering.Live.Scenes;

/// <summary>
/// A glass bust standing in a pool of liquid before a backdrop of contour lines, drawn by marching rays through
/// its shape. Behind the bust's visor is a compartment of swirling colour; the liquid pours over the pool's
/// wandering oval rim and falls away into mist; bass notes send rings out through the backdrop and the pool.
/// The noisy, smooth fields are worked out first at a third of the picture's size, and the picture reads them.
/// </summary>
public sealed class Daydream : LiveScene {
    /// <summary>
    /// The period every clock is wrapped to. It has to equal DREAM_LOOP in the shader. There each
    /// drift runs round a circle that closes after 4096 units and each turning makes a whole number
    /// of turns per 4096, so wrapping here lands on the same picture. For example, dreamTurns(4096,
    /// 196) is 196 whole turns, the same angle as at 0.
    /// </summary>
    const double Loop = 4096;

    /// <summary>
    /// Unwrapped scene time and three wrapped clocks, held as doubles so the sums keep their
    /// precision before they are reduced and cast to float. swirl drives the visor's fluid (A.z),
    /// drift drives the backdrop's lines (A.w) and travel drives the liquid's streams (C.x).
    /// </summary>
    double clock, swirl, drift, travel;
    /// <summary>
    /// Smoothed audio state. bass, middle and top follow the capped levels, and bassAverage trails
    /// bass slowly as the baseline for onsets. flare is the decaying onset strength; it also
    /// reaches the shader as B.x, brightening the visor and its glow.
    /// </summary>
    float bass, bassAverage, middle, top, flare;
    /// <summary>
    /// The beat counter last seen in LiveLevels; a different value on a later Step means at least
    /// one new beat arrived.
    /// </summary>
    int beats;

    /// <summary>
    /// Both passes use this one full-screen vertex shader.
    /// </summary>
    readonly ID3D11VertexShader vertex;
    /// <summary>
    /// fieldsPixel fills the low-resolution fields; pixel draws the picture from them.
    /// </summary>
    readonly ID3D11PixelShader fieldsPixel, pixel;
    /// <summary>
    /// One constant buffer, bound to b0 and refilled once per Draw before either pass runs.
    /// </summary>
    readonly ID3D11Buffer uniforms;

    // the backdrop's and the liquid's noisy fields: a third of the picture's size (they're smooth, so they
    // don't need the full resolution, and the picture reads them between texels)
    ID3D11Texture2D? fieldsA, fieldsB;
    /// <summary>
    /// The render-target views write the fields in the first pass; the shader-resource views of the
    /// same textures are read at t0 and t1 in the second.
    /// </summary>
    ID3D11RenderTargetView? fieldsATarget, fieldsBTarget;
    ID3D11ShaderResourceView? fieldsAView, fieldsBView;
    /// <summary>
    /// Bound together as two render targets, so one draw writes SV_Target0 (the a member of
    /// DreamFields) into fieldsA and SV_Target1 (b) into fieldsB; the order of these entries must
    /// match.
    /// </summary>
    readonly ID3D11RenderTargetView[] fieldTargets = new ID3D11RenderTargetView[2];
    /// <summary>
    /// The same textures as inputs, in register order: fieldsA at t0, fieldsB at t1.
    /// </summary>
    readonly ID3D11ShaderResourceView[] fieldViews = new ID3D11ShaderResourceView[2];
    /// <summary>
    /// Two null slots, set after the picture is drawn so neither field texture stays bound as a
    /// shader input. Direct3D 11 does not allow one resource to be an input and a render target at
    /// once, and the next frame's first pass binds them as targets.
    /// </summary>
    readonly ID3D11ShaderResourceView[] noViews = new ID3D11ShaderResourceView[2];
    /// <summary>
    /// The size the current textures were made at; zeroed on release so the next Fields call
    /// rebuilds them.
    /// </summary>
    int fieldsWidth, fieldsHeight;

    #region the shader

    // The colours are chosen as they should look and turned back through the film's tone curve, so they come
    // out as listed.
    const string Source = """
        struct FilmOut { float4 position : SV_Position; float2 uv : TEXCOORD0; };

        FilmOut film_fullscreen(uint vid : SV_VertexID) {
            float2 p = float2((vid << 1) & 2, vid & 2);
            FilmOut o;
            o.position = float4(p * 2.0 - 1.0, 0.0, 1.0);
            o.uv = float2(p.x, 1.0 - p.y);
            return o;
        }
        struct DreamU {
            float4 eye, forward, right, up;
            float4 a;   // aspect, time, the visor's clock, the lines' clock
            float4 b;   // flare, middle, top, reaction
            float4 c;   // the liquid's travel, the bust's lift, its turn, a pixel's angle
            float4 d;   // cos and sin of the turn
            float4 echoAge, echoPower;
        };
        cbuffer DreamB : register(b0) { DreamU u; };
        Texture2D fieldsA : register(t0);
        Texture2D fieldsB : register(t1);
        SamplerState fs : register(s0);

        static const float DREAM_WALL = 1.2;                    // how far behind the bust the backdrop stands
        static const float3 DREAM_HEAD = float3(0.0, 0.76, 0.0);  // the head's middle; the liquid is at y = 0

        float dreamSq(float x) { return x * x; }

        // colours are chosen as they should look; this turns them back through the film's tone curve
        float3 dreamScene(float3 y) {
            y = clamp(y, 0.0, 0.985);
            const float a = 2.51, b = 0.03, c = 2.43, d = 0.59, e = 0.14;
            float3 A = y * c - a, B = y * d - b, C = y * e;
            return (-B - sqrt(max(B * B - 4.0 * A * C, 0.0))) / (2.0 * A);
        }

        // MARK: the bust's shape

        float dreamEll(float3 p, float3 r) {
            float k0 = length(p / r), k1 = length(p / (r * r));
            return k0 * (k0 - 1.0) / max(k1, 1e-5);
        }
        float dreamSmin(float a, float b, float k) {
            float h = saturate(0.5 + 0.5 * (b - a) / k);
            return lerp(b, a, h) - k * h * (1.0 - h);
        }
        float dreamCapsule(float3 p, float3 a, float3 b, float r) {
            float3 pa = p - a, ba = b - a;
            float h = saturate(dot(pa, ba) / dot(ba, ba));
            return length(pa - ba * h) - r;
        }
        // world to the head's own frame (it breathes and turns a little)
        float3 dreamLocal(float3 p) {
            float3 q = p - DREAM_HEAD - float3(0.0, u.c.y, 0.0);
            float cs = u.d.x, sn = u.d.y;
            return float3(cs * q.x + sn * q.z, q.y, -sn * q.x + cs * q.z);
        }
        float3 dreamWorld(float3 q) {
            float cs = u.d.x, sn = u.d.y;
            return float3(cs * q.x - sn * q.z, q.y, sn * q.x + cs * q.z) + DREAM_HEAD + float3(0.0, u.c.y, 0.0);
        }
        // the head: an egg, wide at the temples, narrowing to a round chin
        float dreamSkull(float3 q) {
            float cran = dreamEll(q - float3(0.0, 0.08, -0.04), float3(0.37, 0.40, 0.46));
            float jaw = dreamEll(q - float3(0.0, -0.18, 0.03), float3(0.31, 0.36, 0.37));
            return dreamSmin(cran, jaw, 0.12);
        }
        // the visor's oval on the face: its middle and its half width and height
        static const float2 DREAM_OVAL_C = float2(0.0, -0.13);
        static const float2 DREAM_OVAL_R = float2(0.30, 0.385);

        // the whole bust; `glassNear` comes back above 0 where the visor's glass is the nearer surface
        float dreamBust(float3 q, out float glassNear) {
            float skull = dreamSkull(q);
            float ear = dreamEll(float3(abs(q.x), q.y, q.z) - float3(0.36, -0.06, -0.02), float3(0.035, 0.085, 0.055));
            float d = dreamSmin(skull, ear, 0.04);
            // a long neck going straight down into the liquid, the shoulders only just under it
            float neck = dreamCapsule(q, float3(0.0, -0.2, -0.06), float3(0.0, -1.1, -0.06), 0.235);
            float shoulders = dreamEll(q - float3(0.0, -1.14, -0.08), float3(0.68, 0.5, 0.5));
            d = dreamSmin(d, dreamSmin(neck, shoulders, 0.2), 0.09);
            // the visor: an oval of glass set into the face, domed a little proud of where the skin was in its
            // middle and a little below it at its edge, so a soft lip of skin runs round it
            float2 e = (q.xy - DREAM_OVAL_C) / DREAM_OVAL_R;
            float e2 = dot(e, e);
            float oval = (sqrt(e2) - 1.0) * DREAM_OVAL_R.x;
            float prism = max(oval, 0.02 - q.z);
            float glass = skull + 0.014 - 0.038 * saturate(1.0 - e2);
            float skin = -dreamSmin(-d, max(prism, -glass), 0.012);
            float pane = max(glass, prism);
            glassNear = skin - pane;
            return min(skin, pane);
        }
        float dreamMap(float3 p) {
            float g;
            return dreamBust(dreamLocal(p), g);
        }
        float3 dreamNormal(float3 p) {
            const float2 k = float2(1.0, -1.0);
            const float h = 0.0015;
            return normalize(k.xyy * dreamMap(p + k.xyy * h) + k.yyx * dreamMap(p + k.yyx * h)
                           + k.yxy * dreamMap(p + k.yxy * h) + k.xxx * dreamMap(p + k.xxx * h));
        }

        // MARK: the visor's colour

        // value noise with an integer hash of the lattice, so it keeps its quality far from the origin
        float dreamHash(int2 c) {
            uint2 q = asuint(c) * uint2(1597334673u, 3812015801u);
            uint n = (q.x ^ q.y) * 1597334673u;
            return float(n) * (1.0 / 4294967295.0);
        }
        float dreamNoise(float2 p) {
            float2 i = floor(p), f = p - i;
            int2 c = int2(i);
            float2 w = f * f * (3.0 - 2.0 * f);
            return lerp(lerp(dreamHash(c), dreamHash(c + int2(1, 0)), w.x),
                        lerp(dreamHash(c + int2(0, 1)), dreamHash(c + int2(1, 1)), w.x), w.y);
        }
        float dreamFbm(float2 p) {
            float v = 0.0, a = 0.5;
            [unroll] for (int i = 0; i < 4; i++) { v += a * dreamNoise(p); p = p * 2.03 + 17.1; a *= 0.5; }
            return v;
        }
        // smooth noise of two octaves: big soft shapes, no grain
        float dreamSoft(float2 p) { return dreamNoise(p) * 0.68 + dreamNoise(p * 2.03 + 7.7) * 0.32; }

        // the clocks come round after DREAM_LOOP: a drift at speed k goes round a circle so big it looks straight,
        // and a turning goes round a whole number of times, so neither jumps when the clock does
        static const float DREAM_LOOP = 4096.0;
        float2 dreamDrift(float t, float k, float heading) {
            float a = t * (6.2831853 / DREAM_LOOP) + heading;
            float r = k * DREAM_LOOP / 6.2831853;
            return (float2(cos(a), sin(a)) - float2(cos(heading), sin(heading))) * r;
        }
        float dreamTurns(float t, float n) { return t * (6.2831853 * n / DREAM_LOOP); }

        // e: where in the oval (the unit disc); t: the visor's clock
        float3 dreamFluid(float2 e, float t) {
            float r = length(e);
            // the fluid turns slowly, the middle more than the edge, and the turning wavers
            float ang = dreamTurns(t, 196.0) + (1.0 - r) * 1.1 * sin(dreamTurns(t, 137.0));
            float cs = cos(ang), sn = sin(ang);
            float2 p = float2(cs * e.x - sn * e.y, sn * e.x + cs * e.y);
            float2 w1 = float2(dreamSoft(p * 1.1 + dreamDrift(t, 0.21, 2.5)), dreamSoft(p * 1.1 + float2(5.2, 1.3) + dreamDrift(t, 0.16, 4.0)));
            float2 w2 = float2(dreamSoft(p * 1.4 + w1 * 1.8 + float2(1.7, 9.2)), dreamSoft(p * 1.4 + w1 * 1.8 + float2(8.3, 2.8)));
            float f = dreamSoft(p * 0.9 + w2 * 2.2 + dreamDrift(t, 0.07, 1.0));
            // cyan keeps to one side and pink to the other; the sides trade places slowly
            float2 tilt = float2(cos(dreamTurns(t, 59.0) + 0.6), sin(dreamTurns(t, 59.0) + 0.6));
            float h = saturate(0.5 + dot(e, tilt) * 0.55 + (f - 0.5) * 1.5);
            // magenta, violet, pale lilac, aqua, mint
            float3 c0 = float3(0.98, 0.25, 0.85), c1 = float3(0.72, 0.45, 1.0), c2 = float3(0.88, 0.84, 1.0);
            float3 c3 = float3(0.55, 0.92, 0.96), c4 = float3(0.38, 0.96, 0.84);
            float3 col = lerp(c0, c1, smoothstep(0.05, 0.32, h));
            col = lerp(col, c2, smoothstep(0.32, 0.48, h));
            col = lerp(col, c3, smoothstep(0.52, 0.66, h));
            col = lerp(col, c4, smoothstep(0.66, 0.9, h));
            // deeper and darker towards the rim, a thin dark line right at it
            col = lerp(col, col * float3(0.86, 0.62, 0.92), smoothstep(0.84, 1.0, r) * 0.55);
            col *= 1.0 - 0.45 * smoothstep(0.95, 1.02, r);
            return col;
        }

        // MARK: the backdrop and the liquid

        // the backdrop's field at w (metres across, up); its lines are this field's levels: a gentle slope across
        // (so the lines run roughly side by side, like grain in wood) bent by big slow waves, which now and then
        // fold far enough to close a line into an island
        float dreamField(float2 w, float t) {
            float2 r = w * float2(0.5, 0.36) + dreamDrift(t, 0.031, 5.6);
            float2 bend = float2(dreamSoft(r * 0.8 + 3.1), dreamSoft(r * 0.8 + 7.7)) - 0.5;
            r += bend * 1.4;
            float wave = (dreamSoft(r) - 0.5) * 0.75 + (dreamSoft(w * float2(2.6, 1.9) + bend * 2.0 + dreamDrift(t, 0.03, 0.3)) - 0.5) * 0.24;
            return w.x * 0.2 + w.y * 0.13 + wave;
        }
        // the backdrop's colour under its lines: rose, periwinkle drifting through it, deep lavender above, haze below
        float3 dreamWallBase(float2 w, float n) {
            float3 rose = float3(0.93, 0.62, 0.70), blue = float3(0.58, 0.60, 0.88);
            float3 deep = float3(0.52, 0.46, 0.78), haze = float3(0.92, 0.77, 0.85);
            float3 col = lerp(rose, blue, smoothstep(0.42, 0.66, n) * 0.85);
            col = lerp(col, deep, smoothstep(1.2, 2.6, w.y) * 0.55);
            col = lerp(col, haze, smoothstep(0.7, 0.0, w.y) * 0.45);
            return col;
        }
        static const float3 DREAM_PEARL = float3(0.99, 0.95, 0.94);
        static const float3 DREAM_HAZE = float3(0.90, 0.79, 0.89);

        // the echoes: rings going out from c, each pushing what it passes; returns the push
        float dreamEchoes(float2 at, float2 c, float pace, float width) {
            float d = length(at - c), sum = 0.0;
            [unroll] for (int i = 0; i < 4; i++) {
                float age = u.echoAge[i];
                float x = (d - age * pace) / width;
                sum += exp(-x * x) * u.echoPower[i] * exp(-age * 0.9) * smoothstep(0.0, 0.15, age);
            }
            return sum;
        }

        // the pool: the liquid lies flat round the bust out to a wide oval rim, then pours over it and falls
        static const float DREAM_RIM = 1.4;       // the rim's distance in front of the bust
        static const float DREAM_RIM_WIDE = 3.0;  // how many times wider than deep the pool is
        static const float DREAM_DROP = 1.5;      // how fast the falling sheet bends down
        // (the rim isn't a clean line: it wanders in and out a little, so the liquid tips over unevenly)
        float dreamRimOut(float3 p) {
            float2 e = float2(p.x / DREAM_RIM_WIDE, p.z + 0.1);
            float a = atan2(e.x, e.y);
            float r = DREAM_RIM + 0.08 * sin(a * 5.0 + 1.3) + 0.05 * sin(a * 11.0 - 0.4) + 0.03 * sin(a * 23.0 + 2.0);
            return length(e) - r;
        }
        float dreamSurface(float3 p) { float s = max(dreamRimOut(p), 0.0); return -DREAM_DROP * s * s; }
        // how far along a ray the liquid is (1e9: the ray misses it, down into the mist). Coming in from beyond
        // the rim towards the bust, the sheet rises as the ray sinks, so between where the ray crosses the rim's
        // level and where it comes closest to the bust there is at most one meeting, found by halving.
        float dreamLiquidHit(float3 ro, float3 rd) {
            if (rd.y > -1e-4) return 1e9;
            float t0 = -ro.y / rd.y;
            if (dreamRimOut(ro + rd * t0) <= 0.0) return t0;
            float2 o = float2(ro.x / DREAM_RIM_WIDE, ro.z + 0.1), d = float2(rd.x / DREAM_RIM_WIDE, rd.z);
            float t1 = -dot(o, d) / max(dot(d, d), 1e-6);
            if (t1 <= t0) return 1e9;
            float3 p1 = ro + rd * t1;
            if (p1.y > dreamSurface(p1)) return 1e9;
            [loop] for (int i = 0; i < 11; i++) {
                float tm = 0.5 * (t0 + t1);
                float3 pm = ro + rd * tm;
                if (pm.y > dreamSurface(pm)) t0 = tm; else t1 = tm;
            }
            return t1;
        }

        // MARK: the picture

        float3 dreamRay(float2 uv) {
            float aspect = u.a.x, tanH = u.up.w;
            return normalize(u.forward.xyz + (uv.x * 2.0 - 1.0) * aspect * tanH * u.right.xyz
                                           + (1.0 - uv.y * 2.0) * tanH * u.up.xyz);
        }
        // where on the screen a point is (for looking things up in the fields)
        float2 dreamProject(float3 x) {
            float3 d = x - u.eye.xyz;
            float z = max(dot(d, u.forward.xyz), 1e-3);
            float sx = dot(d, u.right.xyz) / z / (u.a.x * u.up.w);
            float sy = dot(d, u.up.xyz) / z / u.up.w;
            return saturate(float2(sx * 0.5 + 0.5, 0.5 - sy * 0.5));
        }
        // where the liquid's pattern is for a point on it: streams flowing out from under the bust; over the rim
        // the sheet falls faster and faster, so its pattern is drawn out downwards
        float2 dreamStreams(float3 pf) {
            float2 d = pf.xz - float2(0.0, -0.1);
            float rho = length(d);
            float s = max(dreamRimOut(pf), 0.0);
            float fall = s + DREAM_DROP * s * s;
            float along = rho - s + fall / (1.0 + 0.8 * fall);
            float ripple = dreamEchoes(pf.xz, float2(0.0, -0.1), 0.85, 0.16);
            return float2(atan2(d.x, d.y) * 6.0, along * 0.6 - u.c.x * 1.4 - ripple * 0.08);
        }

        struct DreamFields { float4 a : SV_Target0; float4 b : SV_Target1; };

        // The noisy, slowly changing fields, at a third of the size (they're smooth, so the picture can read them
        // between texels and still draw its lines sharp): the backdrop's field; the liquid's pattern and the two
        // fields that bend it; the backdrop's slow tint, where its fine lines are, and the falling sheet's streaks.
        DreamFields dream_fields(FilmOut pin) {
            float3 rd = dreamRay(pin.uv), ro = u.eye.xyz;
            float3 pw = ro + rd * ((-DREAM_WALL - ro.z) / min(rd.z, -1e-4));
            float3 pf = ro + rd * min(dreamLiquidHit(ro, rd), 60.0);
            float2 p = dreamStreams(pf);
            float2 q = float2(dreamSoft(p * float2(0.8, 1.2) + float2(0.0, 2.0)), dreamSoft(p * float2(0.8, 1.2) + float2(4.3, 7.1)));
            float g = dreamFbm(p * float2(0.75, 1.0) + q * 1.7 + dreamDrift(u.a.y, 0.015, 0.7));
            DreamFields o;
            o.a = float4(dreamField(pw.xy, u.a.w), g, q.x, q.y);
            o.b = float4(dreamSoft(pw.xy * float2(0.32, 0.45) + float2(0.0, 3.0) + dreamDrift(u.a.w, 0.012, 2.0)),
                         dreamNoise(pw.xy * float2(0.9, 0.5) + 3.0 + dreamDrift(u.a.w, 0.02, 1.2)),
                         // threads in the falling sheet (broad and fine), and spray rising up the screen
                         dreamSoft(float2(p.x * 16.0, p.y * 2.5)) * 0.6 + dreamNoise(float2(p.x * 47.0, p.y * 7.0 + 3.0)) * 0.4,
                         dreamSoft(float2(pin.uv.x * 5.0, pin.uv.y * 3.0 + u.c.x * 1.5)));
            return o;
        }

        // the backdrop's colour where a line of its field is v (lines and their glow drawn `fw` wide)
        float3 dreamWallColour(float3 pw, float v, float fw, float lineHalf, float echoW, float tint, float where) {
            float3 wall = dreamWallBase(pw.xy, tint);
            // the pearl contour lines, and finer faint ones between them in places; where lines crowd closer
            // than a few pixels they melt into a tint
            float dl = abs(frac(v + 0.5) - 0.5) / fw;
            float stroke = 1.0 - smoothstep(lineHalf - 1.0, lineHalf + 1.0, dl);
            float halo = exp(-dreamSq(dl / (lineHalf * 3.5 + 1.0))) * (1.0 - stroke);
            float crowd = saturate(fw * 2.2 - 0.5);
            // an echo lights the lines it passes, and a soft band of light goes with it
            wall = lerp(wall, DREAM_PEARL, saturate(lerp(stroke * 0.82 + halo * 0.12, 0.24, crowd) * (1.0 + 0.45 * echoW)));
            wall += float3(1.0, 0.92, 0.95) * echoW * 0.1;
            float v4 = v * 4.0, fw4 = fw * 4.0;
            float dl4 = abs(frac(v4 + 0.5) - 0.5) / fw4;
            float fine = (1.0 - smoothstep(0.0, 1.0, dl4)) * (1.0 - saturate(fw4 * 2.0 - 0.4));
            wall = lerp(wall, DREAM_PEARL, fine * smoothstep(0.30, 0.62, where) * 0.30 * (1.0 - stroke));
            // a haze where the backdrop meets the liquid
            return lerp(wall, DREAM_HAZE, exp(-max(pw.y, 0.0) * 5.0) * 0.6);
        }
        // the liquid's own colour: periwinkle and rose streams, pearl edges and veins, aqua drifts
        // (fg, fv, fv2: how much each pattern changes across a pixel)
        float3 dreamLiquidColour(float g, float2 q, float fg, float fv, float fv2) {
            float3 blue = float3(0.56, 0.60, 0.92), rose = float3(0.95, 0.64, 0.74), aqua = float3(0.56, 0.86, 0.92);
            float3 liquid = lerp(blue, rose, smoothstep(0.4, 0.52, g));
            liquid = lerp(liquid, aqua, smoothstep(0.62, 0.76, q.y) * 0.45);
            float edge = exp(-dreamSq((g - 0.46) / max(0.03, fg)));
            liquid = lerp(liquid, DREAM_PEARL, edge * 0.6);
            float vein = abs(frac(g * 9.0 + q.x * 2.5) - 0.5);
            float veins = (1.0 - smoothstep(0.05 - fv, 0.05 + fv, vein)) * (1.0 - saturate(fv * 3.0 - 0.3));
            liquid = lerp(liquid, DREAM_PEARL, veins * 0.45);
            float vein2 = abs(frac(q.y * 7.0 - g * 3.0) - 0.5);
            return lerp(liquid, DREAM_PEARL, (1.0 - smoothstep(0.04 - fv2, 0.04 + fv2, vein2)) * (1.0 - saturate(fv2 * 3.0 - 0.3)) * 0.3);
        }
        // the room the glass reflects: a pale lilac room, darker below; and its two soft lights (a big one up to
        // the left, a tall strip to the right, both behind us), which make the glints
        float3 dreamRoom(float3 r) {
            float3 col = lerp(float3(0.6, 0.54, 0.8), float3(0.95, 0.88, 0.97), smoothstep(-0.35, 0.6, r.y));
            return lerp(col, float3(0.93, 0.66, 0.76), smoothstep(0.0, -0.6, r.z) * 0.35);
        }
        float dreamGlints(float3 r) {
            float big = smoothstep(0.84, 0.95, dot(r, normalize(float3(-0.55, 0.65, 0.52))));
            float strip = smoothstep(0.08, 0.02, abs(r.x - 0.58)) * smoothstep(-0.3, 0.0, r.y) * smoothstep(0.75, 0.5, r.y)
                        * step(0.0, r.z);
            float top = smoothstep(0.05, 0.015, abs(r.z - 0.12)) * smoothstep(0.9, 0.97, r.y);
            return big * 1.4 + strip * 1.0 + top * 0.6;
        }

        // what's behind the glass along a bent ray from x: the backdrop or the liquid, looked up in the fields
        float3 dreamBehind(float3 x, float3 d) {
            // from under the liquid's surface: the liquid, seen from below, a little darker
            if (x.y < 0.0) {
                float4 a = fieldsA.SampleLevel(fs, dreamProject(float3(x.x, 0.0, x.z)), 0.0);
                return dreamLiquidColour(a.y, a.zw, 0.03, 0.04, 0.04) * 0.88;
            }
            float tW = d.z < -1e-4 ? (-DREAM_WALL - x.z) / d.z : 1e9;
            float tF = d.y < -1e-4 ? -x.y / d.y : 1e9;
            if (min(tW, tF) > 1e8) return dreamRoom(d) * 0.9;
            float3 at = x + d * min(tW, tF);
            float2 uv = dreamProject(at);
            float4 a = fieldsA.SampleLevel(fs, uv, 0.0), b = fieldsB.SampleLevel(fs, uv, 0.0);
            if (tW < tF) {
                float echoW = dreamEchoes(at.xy, DREAM_HEAD.xy, 1.7, 0.17);
                float3 sharp = dreamWallColour(at, a.x * 50.0 + echoW * 2.4, 0.05, 2.0, echoW, b.x, b.y);
                return lerp(sharp, dreamWallBase(at.xy, b.x) * 1.04, 0.35);
            }
            return dreamLiquidColour(a.y, a.zw, 0.03, 0.04, 0.04);
        }

        float4 dream_fragment(FilmOut pin) : SV_Target {
            float tanH = u.up.w;
            float3 rd = dreamRay(pin.uv);
            float3 ro = u.eye.xyz;
            float time = u.a.y, flare = u.b.x * u.b.w;
            float4 fa = fieldsA.Sample(fs, pin.uv), fb = fieldsB.Sample(fs, pin.uv);

            // the backdrop and the liquid are worked out for every pixel alike (their lines need the
            // neighbouring pixels' values), then the nearer one is used
            float tWall = (-DREAM_WALL - ro.z) / min(rd.z, -1e-4);
            float3 pw = ro + rd * tWall;
            float echoW = dreamEchoes(pw.xy, DREAM_HEAD.xy, 1.7, 0.17);
            float v = fa.x * 50.0 + echoW * 2.4;
            float fw = max(fwidth(v), 1e-4);
            float screenScale = 2.0 * tanH / u.c.w / 1900.0;
            // a line is about two pixels wide wherever it is, never a blob where the field flattens out
            float3 wall = dreamWallColour(pw, v, fw, min(0.16 / fw, 2.9 * screenScale), echoW, fb.x, fb.y);

            float tFloor = dreamLiquidHit(ro, rd);
            float3 pf = ro + rd * min(tFloor, 60.0);
            float g = fa.y;
            float2 q = fa.zw;
            float3 liquid = dreamLiquidColour(g, q, fwidth(g), fwidth(g * 9.0 + q.x * 2.5), fwidth(q.y * 7.0 - g * 3.0));
            {
                float rim = dreamRimOut(pf);
                float s = max(rim, 0.0);
                float sheet = smoothstep(0.0, 0.22, s);
                float depth = max(-pf.y, 0.0);
                float ripple = dreamEchoes(pf.xz, float2(0.0, -0.1), 0.85, 0.16);
                liquid = lerp(liquid, DREAM_PEARL, saturate(ripple) * 0.35 * (1.0 - sheet));
                // on the flat: a sheen, the backdrop seen in it at a slant, and the visor's glow mirrored below it
                float3 r = float3(rd.x, -rd.y, rd.z);
                float t2 = (-DREAM_WALL - pf.z) / min(r.z, -1e-4);
                float seenY = pf.y + r.y * t2;
                float3 seen = lerp(lerp(float3(0.92, 0.74, 0.82), float3(0.9, 0.62, 0.72), smoothstep(0.0, 0.8, seenY)),
                                   float3(0.52, 0.46, 0.78), smoothstep(1.2, 2.6, seenY));
                float fresnel = 0.12 + 0.5 * pow(1.0 - abs(rd.y), 6.0);
                liquid = lerp(liquid, seen * 1.05, fresnel * 0.4 * (1.0 - sheet));
                float3 vc = dreamWorld(float3(0.0, -0.1, 0.36));
                float3 vm = float3(vc.x, -vc.y, vc.z);
                float along = max(dot(vm - pf, r), 0.0);
                float miss = length(vm - pf - r * along);
                liquid += float3(0.85, 0.55, 1.0) * exp(-miss * miss * 9.0) * (0.12 + 0.18 * flare) * fresnel * (1.0 - sheet);
                // over the rim the liquid is pulled into threads and turns paler as it falls, with darker gaps
                // between the threads; where it tips over, broken foam; further down, spray
                float3 falling = lerp(liquid, DREAM_PEARL, 0.22);
                falling = lerp(falling, DREAM_PEARL, smoothstep(0.5, 0.78, fb.z) * 0.65);
                falling *= lerp(1.0, 0.9, smoothstep(0.45, 0.2, fb.z));
                liquid = lerp(liquid, falling, sheet);
                liquid = lerp(liquid, float3(1.0, 0.97, 1.0), exp(-s * 6.0) * sheet * 0.22);
                float foam = exp(-dreamSq((rim - 0.07) / 0.08)) * smoothstep(0.32, 0.7, fb.z * 0.55 + fb.w * 0.55 - 0.05);
                liquid = lerp(liquid, float3(1.0, 0.98, 1.0), foam * 0.75);
                liquid = lerp(liquid, DREAM_HAZE * 1.08, smoothstep(0.05, 0.6, depth) * 0.8);
                // the far liquid fades into the haze; past the rim where the ray finds no liquid, only mist
                liquid = lerp(liquid, DREAM_HAZE, smoothstep(4.0, 6.5, tFloor) * 0.55 * (1.0 - sheet));
                if (tFloor > 1e8 && rd.y < 0.0) liquid = DREAM_HAZE * 1.06;
            }
            bool floorFirst = tFloor < tWall;
            float3 display = floorFirst ? liquid : wall;
            {
                // spray: soft mist drifting up from the fall, thickest low down and just over the rim, so the edge
                // is never one clean line
                float rim = floorFirst ? dreamRimOut(pf) : -1.0;
                float spray = smoothstep(0.66, 1.0, pin.uv.y) * 0.55 + smoothstep(-0.3, 0.12, rim) * 0.4;
                float wisps = smoothstep(0.30, 0.75, fb.w);
                display = lerp(display, float3(0.96, 0.92, 0.98), saturate(spray * (0.25 + 0.75 * wisps)) * 0.7);
            }
            {
                float3 base = float3(0.0, 0.06, -0.05);
                float along = max(dot(base - ro, rd), 0.0);
                float3 miss = base - ro - rd * along;
                display = lerp(display, float3(0.93, 0.84, 0.94), exp(-dot(miss.xz, miss.xz) * 2.2 - miss.y * miss.y * 40.0) * 0.45);
            }
            float3 colour = dreamScene(display);

            // the bust: marched through its shape, only where the ray passes through a sphere round the head or
            // a box round the neck and shoulders
            float tIn = 1e9, tOut = -1e9;
            {
                float3 oc = ro - float3(0.0, 0.73, -0.04);
                float bq = dot(oc, rd), hq = bq * bq - (dot(oc, oc) - 0.62 * 0.62);
                if (hq > 0.0) { hq = sqrt(hq); tIn = -bq - hq; tOut = -bq + hq; }
                float3 lo = float3(-0.72, -0.01, -0.62), hi = float3(0.72, 0.58, 0.48);
                float3 inv = 1.0 / rd;
                float3 ta = (lo - ro) * inv, tb = (hi - ro) * inv;
                float3 tmin = min(ta, tb), tmax = max(ta, tb);
                float enter = max(max(tmin.x, tmin.y), tmin.z), leave = min(min(tmax.x, tmax.y), tmax.z);
                if (leave > max(enter, 0.0)) { tIn = min(tIn, enter); tOut = max(tOut, leave); }
            }
            if (tOut > 0.0) {
                float t = max(tIn, 0.0), tEnd = min(tOut, min(tWall, tFloor));
                float pixel = u.c.w;
                float best = 1e9, tBest = t;
                bool hit = false;
                [loop] for (int i = 0; i < 60 && t < tEnd; i++) {
                    float d = dreamMap(ro + rd * t);
                    float ratio = d / (pixel * t);
                    if (ratio < best) { best = ratio; tBest = t; }
                    if (d < 0.0006 * t) { hit = true; tBest = t; break; }
                    t += d * 0.92;
                }
                // how much of this pixel the bust covers: all of it, or along its edge some
                float cover = hit ? 1.0 : saturate(1.0 - best);
                if (cover > 0.0) {
                    // the bust is glass. It shows the room in it (most at a slant, with glints from the room's two
                    // lights), and through it, bent, what's behind; in its head, behind the visor, a compartment of
                    // swirling colour
                    float3 p = ro + rd * tBest;
                    float3 n = dreamNormal(p);
                    float3 q = dreamLocal(p);
                    float glassNear;
                    dreamBust(q, glassNear);
                    float visor = smoothstep(-0.0008, 0.0008, glassNear);
                    float facing = saturate(dot(n, -rd));
                    float3 refl = reflect(rd, n);
                    float F = 0.04 + 0.96 * pow(1.0 - facing, 5.0);

                    // into the glass and across it. Where it comes out is worked out on simpler shapes (an egg for
                    // the head, an upright cylinder for the neck), which is close enough for what's seen through it
                    float3 dIn = refract(rd, n, 1.0 / 1.25);
                    float cs = u.d.x, sn = u.d.y;
                    float3 ql = dreamLocal(p);
                    float3 dl = float3(cs * dIn.x + sn * dIn.z, dIn.y, -sn * dIn.x + cs * dIn.z);
                    float crossed;
                    float3 outNormal;
                    if (ql.y > -0.42) {
                        float3 hc = float3(0.0, -0.04, -0.01), hr = float3(0.37, 0.53, 0.45);
                        float3 o = (ql - hc) / hr, dd = dl / hr;
                        float a2 = dot(dd, dd), b2 = dot(o, dd), c2 = dot(o, o) - 1.0;
                        crossed = max((-b2 + sqrt(max(b2 * b2 - a2 * c2, 0.0))) / a2, 0.0);
                        float3 at = ql + dl * crossed;
                        outNormal = normalize((at - hc) / (hr * hr));
                    } else {
                        float2 o = ql.xz - float2(0.0, -0.06), dd = dl.xz;
                        float a2 = max(dot(dd, dd), 1e-5), b2 = dot(o, dd), c2 = dot(o, o) - 0.24 * 0.24;
                        crossed = max((-b2 + sqrt(max(b2 * b2 - a2 * c2, 0.0))) / a2, 0.0);
                        float3 at = ql + dl * crossed;
                        outNormal = normalize(float3(at.x, 0.0, at.z + 0.06));
                    }
                    crossed = min(crossed, 1.2);
                    float3 x = p + dIn * crossed;
                    float3 cc = float3(DREAM_OVAL_C, 0.12), cr = float3(DREAM_OVAL_R * 0.98, 0.25);
                    float3 oe = (ql - cc) / cr, de = dl / cr;
                    float ea = dot(de, de), eb = dot(oe, de), ec = dot(oe, oe) - 1.0;
                    float eh = eb * eb - ea * ec;
                    float tc = eh > 0.0 ? (-eb - sqrt(eh)) / ea : -1.0;
                    bool inCompartment = eh > 0.0 && tc < crossed + 0.01 && (-eb + sqrt(max(eh, 0.0))) / ea > 0.0;
                    float3 through;
                    float3 tint = exp(-crossed * float3(0.22, 0.28, 0.1));
                    if (inCompartment) {
                        float3 at = ql + dl * max(tc, 0.0);
                        float2 e = (at.xy - DREAM_OVAL_C) / DREAM_OVAL_R;
                        float3 fluid = dreamFluid(e, u.a.z);
                        // the top end: sparks in it
                        float2 grid = e * 30.0;
                        int2 ic = int2(floor(grid));
                        float lit = dreamHash(ic + int2(int(floor(time * 7.0)) * 7, 0));
                        float2 spot = float2(dreamHash(ic + int2(911, 3)), dreamHash(ic + int2(17, 577))) * 0.6 + 0.2;
                        float spark = step(0.992, lit) * smoothstep(0.22, 0.0, length(frac(grid) - spot));
                        through = dreamScene(fluid * 0.97) * (1.3 + 0.9 * flare) * lerp(float3(1.0, 1.0, 1.0), tint, 0.5)
                                + spark * u.b.z * u.b.w * 1.2;
                    } else {
                        // out the far side, bent again (or turned back inside, if it meets the glass too flat)
                        float3 nOut = float3(cs * outNormal.x - sn * outNormal.z, outNormal.y, sn * outNormal.x + cs * outNormal.z);
                        float3 dOut = refract(dIn, -nOut, 1.25);
                        if (dot(dOut, dOut) < 0.5) dOut = reflect(dIn, -nOut);
                        float3 behind = dreamBehind(x, dOut);
                        // the compartment's colours glow faintly in the glass round it
                        float3 vc = dreamWorld(float3(DREAM_OVAL_C, 0.12));
                        float near = exp(-dreamSq(length(x - vc)) * 9.0);
                        through = dreamScene(behind * tint * 0.95 + float3(0.8, 0.6, 1.0) * near * (0.12 + 0.15 * flare));
                        // its edges, where the glass is seen side-on, a little darker
                        through *= lerp(1.0, 0.72, pow(1.0 - facing, 2.5));
                    }
                    // the room in the glass: more of it on the visor's dome, which is polished
                    float shine = visor > 0.5 ? 0.10 : 0.05;
                    float reflected = saturate(F + shine);
                    float3 glassColour = through * (1.0 - reflected) + dreamScene(dreamRoom(refl)) * reflected;
                    float3 L = normalize(float3(-0.4, 0.75, 0.55));
                    float glintScale = visor > 0.5 ? 1.4 : lerp(0.35, 1.0, smoothstep(0.3, 0.6, p.y));
                    glassColour += (dreamGlints(refl) * glintScale + pow(saturate(dot(refl, L)), 140.0) * 3.0)
                                 * (0.35 + 0.65 * reflected / max(F + shine, 1e-3));
                    // a thin bright line round the visor, where its glass meets the head's
                    glassColour += float3(1.0, 0.95, 1.0) * exp(-abs(glassNear) / 0.0025) * (0.45 + 0.25 * flare);
                    // just above the liquid the glass takes on its haze
                    glassColour = lerp(glassColour, dreamScene(DREAM_HAZE), exp(-max(p.y, 0.0) * 9.0) * 0.45);
                    colour = lerp(colour, glassColour, cover);
                }
            }
            return float4(colour, 1.0);
        }
        """;

    #endregion

    // the echoes the bass notes send out, up to four: how old each is and how strong it was
    readonly List<Vector2> echoes = [];
    /// <summary>
    /// Seconds since the last echo began (each echo in the list is a Vector2: X its age, Y its
    /// strength). It starts above the 0.25 s gap Step requires, so the first strong onset makes an
    /// echo at once.
    /// </summary>
    float sinceEcho = 10;

    /// <summary>
    /// Compiles the one HLSL source for its three entry points and makes a constant buffer sized
    /// for Uniforms. The field textures are not made here, since their size depends on the output,
    /// which is known only in Draw.
    /// </summary>
    public Daydream(LiveGpu gpu) : base(gpu) {
        // film_fullscreen needs nothing but vertex IDs. IDs 0, 1 and 2 give p = (0,0), (2,0) and
        // (0,2), a triangle spanning clip space from -1 to 3 that covers the whole target. uv then
        // runs from 0 to 1 across the screen, with y flipped so that uv.y = 0 is the top.
        vertex = gpu.Vertex("dream", Source, "film_fullscreen");
        // dream_fields casts the same camera ray as the picture for each low-resolution pixel and
        // meets it with the backdrop plane z = -1.2 and with the liquid. In fieldsA it stores the
        // backdrop field, the liquid's pattern g and its two bending fields. In fieldsB it stores
        // the backdrop's tint, where fine lines appear, the falling sheet's threads and the spray.
        fieldsPixel = gpu.Pixel("dream", Source, "dream_fields");
        // dream_fragment samples the fields at its own uv and uses fwidth so each backdrop line
        // stays about two pixels wide. It then shades the liquid, rim and spray, and marches the
        // bust only inside a bounding sphere and box, up to 60 steps of 0.92 times the distance.
        // On a miss, the smallest distance over pixel angle × t gives partial coverage. dreamScene
        // solves x(2.51x + 0.03) / (x(2.43x + 0.59) + 0.14) = y for x by the quadratic formula,
        // with y clamped to 0.985.
        pixel = gpu.Pixel("dream", Source, "dream_fragment");
        uniforms = gpu.Constants<Uniforms>();
    }

    public override FilmLook Look => new(0.8f, 0.36f, 0.32f, 0.3f, 0.014f, 1f, 1f, 1.4f, 0.8f);
    /// <summary>
    /// No multisampling: the bust's outline is smoothed by the coverage estimate in dream_fragment,
    /// and the lines by their fwidth-based widths.
    /// </summary>
    public override bool UsesMultisampling => false;

    /// <summary>
    /// Advances the audio state and the clocks once per update. dt is treated as seconds, since
    /// echo ages and sinceEcho are compared against second-sized limits. Speed scales all four
    /// clocks and part of the echo ageing, while Reaction scales how much the audio changes the
    /// rates.
    /// </summary>
    public override void Step(LiveLevels levels, float dt) {
        // The decays below are given per frame and raised to this count, so the smoothing follows
        // elapsed time rather than how often Step runs.
        float frames = Frames(dt);
        // Each level is capped at 1.3 before smoothing, so one loud spike can push neither the
        // smoothed values nor the flare built from bass far beyond that.
        LiveMath.Follow(ref bass, MathF.Min(levels.Bass, 1.3f), 0.9f, frames);
        LiveMath.Follow(ref middle, MathF.Min(levels.Mid, 1.3f), 0.97f, frames);
        LiveMath.Follow(ref top, MathF.Min(levels.Treble, 1.3f), 0.9f, frames);
        float newFlare = 0;
        // Only a change in the beat counter counts, so a beat adds half of BeatStrength to this
        // Step's onset just once. If several beats arrive between Steps, a single strength is
        // used.
        if (levels.Beats != beats) { newFlare = levels.BeatStrength * 0.5f; beats = levels.Beats; }
        // A slow baseline that closes 2% of the gap per frame, capped at the whole gap. At frames
        // = 1 it moves 0.02 of the way; at 50 frames or more it jumps straight to bass instead of
        // overshooting.
        bassAverage += (bass - bassAverage) * MathF.Min(1f, 0.02f * frames);
        // Onset strength is how far bass rises above 105% of its baseline, scaled by 2.4, raised
        // to the power 1.2 so small rises count less, plus any beat, capped at 1.3. For bass 0.6
        // over a baseline of 0.4: 0.6 - 0.42 = 0.18, × 2.4 = 0.432, and 0.432^1.2 ≈ 0.365.
        float bassOnset = MathF.Min(1.3f, MathF.Pow(MathF.Max(0, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + newFlare);
        // Kept to find the Step on which flare first crosses the echo threshold.
        float previous = flare;
        // The flare falls by 12% a frame and jumps at once to any larger onset. From 1.0, ten
        // frames with no onset leave 0.88^10 ≈ 0.28.
        flare = MathF.Max(flare * MathF.Pow(0.88f, frames), bassOnset);

        // the bass notes go in as echoes in the backdrop
        sinceEcho += dt;
        // An echo begins only when the reaction-scaled flare rises through 0.3, not while it stays
        // above it, and no sooner than 0.25 s after the previous one. A long loud passage
        // therefore makes one echo rather than one per Step.
        if (flare * Reaction > 0.3f && previous * Reaction <= 0.3f && sinceEcho > 0.25f) {
            // Age 0; strength is the current flare, before Reaction is applied in Draw.
            echoes.Add(new Vector2(0, flare));
            // Drops the oldest echo beyond four, the number of echo slots the shader has.
            if (echoes.Count > 4) echoes.RemoveAt(0);
            // Restarting here makes both the 0.12 s merge window and the 0.25 s gap count from
            // this echo.
            sinceEcho = 0;
        } else if (sinceEcho < 0.12f && echoes.Count > 0) {
            // During an echo's first 0.12 s the flare may keep climbing after it crossed 0.3. The
            // newest echo's strength is raised to the highest flare seen in that window.
            Vector2 last = echoes[^1];
            echoes[^1] = last with { Y = MathF.Max(last.Y, flare) };
        }
        // Ages grow by 0.7 + 0.3 × Speed per second, so rings still spread when Speed is 0. The
        // shader moves them 1.7 per unit of age on the backdrop and 0.85 on the pool, so at age 2
        // a backdrop ring is about 3.4 out from the head.
        for (int i = 0; i < echoes.Count; i++)
            echoes[i] = echoes[i] + new Vector2(dt * (0.7f + 0.3f * Speed), 0);
        // An echo is dropped past age 7, when the shader's exp(-0.9 × age) has already cut its
        // weight to about 0.002.
        echoes.RemoveAll(e => e.X > 7);

        // clock is never wrapped; the camera sway and the bust's turn in Draw read it.
        clock += dt * Speed;
        // Reduced before the cast, so the float the shader reads as A.y stays below 4096 and still
        // moves in steps of about 0.0005. dreamDrift and dreamTurns, built on the same period,
        // pass the wrap without a jump.
        Time = (float)(clock % Loop);
        // The visor's clock runs at 0.45 per unit of scene time, faster with the middle level and
        // much faster under a flare. With middle 0.5, flare 1 and Reaction 1 the rate is 0.45 +
        // 0.3 + 1.6 = 2.35. Because only the rate changes, the fluid's turning speeds up and slows
        // down but never jumps.
        swirl = (swirl + dt * Speed * (0.45f + 0.6f * middle * Reaction + 1.6f * flare * Reaction)) % Loop;
        // The backdrop lines' clock (A.w) moves the field, its tint and the fine lines through
        // dreamDrift; only the middle level speeds it.
        drift = (drift + dt * Speed * (0.5f + 0.55f * middle * Reaction)) % Loop;
        // dreamStreams subtracts 1.4 × travel from each point's distance along the streams, so the
        // liquid's pattern flows outward from under the bust; travel is kept below 10000 by its
        // own modulus.
        travel = (travel + dt * Speed * (0.09f + 0.09f * middle * Reaction + 0.08f * flare * Reaction)) % 10000;
    }

    /// <summary>
    /// Uploads this frame's uniforms, then draws twice: first the fields at a third of the output
    /// size, then the full picture reading them. Each pass is a draw of three vertex IDs forming
    /// the full-screen triangle.
    /// </summary>
    public override void Draw(in LiveDraw d) {
        // the camera drifts a little
        double a = clock % 100000;
        // The eye sways on three sines of different periods: sideways by up to 0.16, up and down
        // by 0.02 around 0.42, and in and out by 0.08 around 4.2, always in front of the bust at
        // the origin. a is clock reduced so these sine arguments stay moderate.
        Vector3 eye = new((float)Math.Sin(a * 0.045) * 0.16f, 0.42f + (float)Math.Sin(a * 0.06) * 0.02f, 4.2f - (float)Math.Sin(a * 0.03) * 0.08f);
        // The camera looks at a point a little below the eye's height. Its basis is built from
        // world up: with forward near (0, 0, -1), right = forward × Y comes out as +x and up =
        // right × forward as +y, which matches dreamRay and dreamProject.
        Vector3 forward = Vector3.Normalize(new Vector3(0, 0.376f, 0) - eye);
        Vector3 right = Vector3.Normalize(Vector3.Cross(forward, Vector3.UnitY));
        Vector3 up = Vector3.Cross(right, forward);
        // Half of a 30° vertical field of view, tan 15° ≈ 0.268. It goes to the shader as Up.w,
        // where the aspect multiplies it for the horizontal extent.
        float tanH = MathF.Tan(0.5f * 30 * MathF.PI / 180);

        // Empty slots get age 99 and power 0, so their term in dreamEchoes is zero.
        Vector4 ages = new(99, 99, 99, 99), powers = Vector4.Zero;
        // Copies at most the four newest echoes; first stays 0 as long as Step holds the list to
        // four.
        int first = Math.Max(0, echoes.Count - 4);
        // Reaction is applied to the powers here, so the shader's echoes need no further scaling
        // by it.
        for (int i = first; i < echoes.Count; i++) { ages[i - first] = echoes[i].X; powers[i - first] = echoes[i].Y * Reaction; }

        // the bust turns towards one side a little, very slowly, so it stops looking still
        float tip = (float)(Math.Sin(a * 0.05) * 0.07 + Math.Sin(a * 0.13 + 1.0) * 0.02);
        // The field order must match DreamU in the shader, ten float4 in a row. C.w, a pixel's
        // angle, is 2 tanH / height, about 0.000496 at 1080 rows; the bust's march uses it to turn
        // a distance into a fraction of a pixel. C.y lifts the bust by at most 0.004. D carries
        // cos and sin of tip, so dreamLocal and dreamWorld rotate without evaluating them per
        // pixel.
        Gpu.Set(uniforms, new Uniforms {
            Eye = LiveMath.V4(eye, 1), Forward = LiveMath.V4(forward, 0), Right = LiveMath.V4(right, 0), Up = LiveMath.V4(up, tanH),
            A = new Vector4(d.Aspect, Time, (float)swirl, (float)drift),
            B = new Vector4(flare, middle, top, Reaction),
            // the liquid's travel, the bust's lift, its turn, a pixel's angle
            C = new Vector4((float)travel, (float)Math.Sin(a * 0.4) * 0.004f, tip, 2 * tanH / d.Height),
            D = new Vector4(MathF.Cos(tip), MathF.Sin(tip), 0, 0),
            EchoAge = ages, EchoPower = powers
        });

        // two things are worked out once, at a third of the picture's size in each direction (they're smooth, so
        // the picture can read them between texels and still draw its lines sharp): the backdrop's field, and
        // the liquid's field bent by a second and a third. The lines and everything else read these fields.
        Fields((d.Width + 2) / 3, (d.Height + 2) / 3);
        var context = d.Context;
        // Both field targets are bound at once with no depth buffer; the first pass writes every
        // texel of both.
        context.OMSetRenderTargets(fieldTargets, null);
        // The viewport matches the field textures, whose size rounds a third of the output up.
        // 1920 × 1080 gives 640 × 360 and a width of 1921 gives 641, so the low-resolution grid
        // reaches the picture's edge.
        context.RSSetViewport(new Vortice.Mathematics.Viewport(0, 0, fieldsWidth, fieldsHeight));
        context.VSSetShader(vertex);
        context.PSSetShader(fieldsPixel);
        // The vertex shader and the constant buffer are set only here; the second pass does not
        // set them again.
        context.PSSetConstantBuffer(0, uniforms);
        // Three vertex IDs make the full-screen triangle.
        context.Draw(3, 0);

        // d.Bind() comes between the passes: the field textures must no longer be bound as render
        // targets when their views are bound as inputs at t0 and t1 below.
        d.Bind();
        context.PSSetShader(pixel);
        // fieldsA at t0 and fieldsB at t1, the same order as fieldTargets.
        context.PSSetShaderResources(0, fieldViews);
        // Linear filtering interpolates between the low-resolution texels, so the values the
        // picture reads vary smoothly, and their fwidth stays usable for drawing lines at full
        // resolution.
        context.PSSetSampler(0, Gpu.Linear);
        context.Draw(3, 0);
        // Clears t0 and t1, so the textures are not still bound as inputs when the next frame
        // renders into them or Fields disposes them.
        context.PSSetShaderResources(0, noViews);
    }

    // the two field targets, made anew only when the size they need changes
    void Fields(int width, int height) {
        // At least 1 in each direction, since Direct3D 11 cannot create a texture with a zero
        // dimension.
        width = Math.Max(width, 1);
        height = Math.Max(height, 1);
        // Nothing to do if textures of this size exist; fieldsA is null before the first call and
        // after a release, which forces creation.
        if (fieldsA != null && width == fieldsWidth && height == fieldsHeight) return;
        // The old views and textures are disposed first, so two sets are never held at once.
        ReleaseFields();
        (fieldsA, fieldsATarget, fieldsAView) = Field(Vortice.DXGI.Format.R32G32B32A32_Float);
        (fieldsB, fieldsBTarget, fieldsBView) = Field(Vortice.DXGI.Format.R16G16B16A16_Float);
        // fieldsA is 32-bit float because the picture multiplies its first channel by 50 and draws
        // a line at each whole number. In 16-bit float a value near 2 moves in steps of about
        // 0.002, a tenth of the gap between lines once × 50. fieldsB holds only values in 0 to 1,
        // so 16 bits suffice. The arrays Draw binds are refilled with the new objects.
        fieldTargets[0] = fieldsATarget!;
        fieldTargets[1] = fieldsBTarget!;
        fieldViews[0] = fieldsAView!;
        fieldViews[1] = fieldsBView!;
        // Recorded last, so the early return above matches only a complete set.
        fieldsWidth = width;
        fieldsHeight = height;

        (ID3D11Texture2D, ID3D11RenderTargetView, ID3D11ShaderResourceView) Field(Vortice.DXGI.Format format) {
            // A local function that reads width and height from Fields. It makes one mip level and
            // one array slice, bindable both as a render target for the first pass and as a shader
            // input for the second.
            var texture = Gpu.Device.CreateTexture2D(new Vortice.Direct3D11.Texture2DDescription(format, (uint)width, (uint)height, 1, 1,
                Vortice.Direct3D11.BindFlags.RenderTarget | Vortice.Direct3D11.BindFlags.ShaderResource));
            // Returns the texture with its two views; ReleaseFields disposes all three.
            return (texture, Gpu.Device.CreateRenderTargetView(texture), Gpu.Device.CreateShaderResourceView(texture));
        }
    }

    /// <summary>
    /// Disposes the views before the textures they view, and ?. skips null fields, so a call before
    /// any Fields does nothing to them. Clearing the arrays and the size leaves no handle to a
    /// disposed object and makes the next Fields call rebuild.
    /// </summary>
    void ReleaseFields() {
        foreach (IDisposable? thing in new IDisposable?[] { fieldsAView, fieldsATarget, fieldsA, fieldsBView, fieldsBTarget, fieldsB }) thing?.Dispose();
        fieldsAView = null; fieldsATarget = null; fieldsA = null;
        fieldsBView = null; fieldsBTarget = null; fieldsB = null;
        Array.Clear(fieldTargets);
        Array.Clear(fieldViews);
        fieldsWidth = fieldsHeight = 0;
    }

    /// <summary>
    /// Frees the field textures and the constant buffer, then whatever the base scene holds.
    /// </summary>
    public override void Dispose() {
        ReleaseFields();
        uniforms.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// The CPU copy of DreamU: ten Vector4 fields in the same order, 160 bytes, a multiple of 16 as
    /// a Direct3D 11 constant buffer requires. A field added here has to be added to DreamU at the
    /// same place.
    /// </summary>
    struct Uniforms {
        public Vector4 Eye, Forward, Right, Up;
        public Vector4 A;   // aspect, time, the visor's clock, the lines' clock
        public Vector4 B;   // flare, middle, top, reaction
        public Vector4 C;   // the liquid's travel, the bust's lift, its turn, a pixel's angle
        public Vector4 D;   // cos and sin of the turn
        public Vector4 EchoAge, EchoPower;
    }
}
