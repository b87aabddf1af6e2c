/*
 * Draws a curtain of threads running over the rounded lip of a block, traced entirely in a pixel
 * shader over one fullscreen triangle. Step turns the audio levels into smoothed bass, mid and
 * treble values and a decaying flare. A rising flare starts a swell, and Step keeps at most four
 * swells with their ages. It also advances the scaled clock and the wrapped flow offset. Draw
 * reads that state, packs it with a slowly swaying camera into the constant buffer, and issues the
 * draw, so each Draw shows whatever the last Step left.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Needle.Live;

namespace Needle.Rendering.Live.Scenes;

/// <summary>
/// Silk: a curtain of fine threads flows over the rounded lip of a black block and falls down its face. The
/// whole of it is traced per pixel in one pixel shader. The threads waver with three layers of noise, bulge
/// with the swells that the kicks raise, glint where they bend, sparkle with the treble, and fray into pieces,
/// drops and mist as they fall. The flow speeds up with the mids and on kicks, and wraps round without a jump.
/// </summary>
public sealed class Silk(LiveGpu gpu) : LiveScene(gpu)
{
    /// <summary>
    /// One HLSL source holds both entry points. The vertex stage builds the triangle from the
    /// vertex id alone: ids 0, 1 and 2 give p = (0,0), (2,0) and (0,2), which is clip space
    /// (-1,-1), (3,-1) and (-1,3), enough to cover the screen. The block's top is the plane y = 0
    /// for x ≤ -R and its face is x = 0 for y ≤ -R. The lip is a cylinder of radius R about (-R,-R)
    /// running along z. silkAlong measures arc length over these three parts, so a top point at x =
    /// -1 gives along = -0.95.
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
        struct SilkU {
            float4 eye, forward, right, up;
            float4 a;   // aspect, time, flow, flare
            float4 b;   // middle, top, reaction
            float4 view;  // the view's shift
            float4 swellAge, swellPower;
        };
        cbuffer SilkB : register(b0) { SilkU u; };

        static const float SILK_R = 0.05;        // the lip's radius
        static const int SILK_PERIOD = 512;      // the flow wraps round this many noise cells

        // value noise with an integer hash; its first coordinate repeats every SILK_PERIOD cells, so the flow can
        // wrap round without a jump. (The Mac's ((x % 512) + 512) % 512 is x & 511 for a power of two: HLSL's %
        // on a negative int isn't defined.)
        float silkHash(int2 c) {
            c.x = c.x & (SILK_PERIOD - 1);
            uint2 q = asuint(c) * uint2(1597334673u, 3812015801u);
            uint n = (q.x ^ q.y) * 1597334673u;
            return float(n) * (1.0 / 4294967295.0);
        }
        float silkNoise(float2 p) {
            float2 i = floor(p), f = p - i;
            int2 c = int2(i);
            float2 w = f * f * (3.0 - 2.0 * f);
            return lerp(lerp(silkHash(c), silkHash(c + int2(1, 0)), w.x),
                        lerp(silkHash(c + int2(0, 1)), silkHash(c + int2(1, 1)), w.x), w.y);
        }

        // where along the flow (metres past the start of the lip; negative upstream) a point of the sheet is
        float silkAlong(float3 p) {
            if (p.x < -SILK_R) return p.x + SILK_R;
            if (p.y < -SILK_R) return SILK_R * 1.5707963 + (-SILK_R - p.y);
            return SILK_R * atan2(p.x + SILK_R, p.y + SILK_R);
        }
        // the ray's first meeting with the block's top, lip or face (1e9: it misses)
        float silkHit(float3 ro, float3 rd, inout float3 n) {
            float best = 1e9;
            if (rd.y < 0.0) {
                float t = -ro.y / rd.y;
                float3 p = ro + rd * t;
                if (t > 0.0 && p.x <= -SILK_R && t < best) { best = t; n = float3(0, 1, 0); }
            }
            if (rd.x < 0.0) {
                float t = -ro.x / rd.x;
                float3 p = ro + rd * t;
                if (t > 0.0 && p.y <= -SILK_R && t < best) { best = t; n = float3(1, 0, 0); }
            }
            float2 o = ro.xy + SILK_R, d = rd.xy;
            float a = dot(d, d), b = dot(o, d), c = dot(o, o) - SILK_R * SILK_R;
            float h = b * b - a * c;
            if (h > 0.0 && a > 1e-8) {
                float t = (-b - sqrt(h)) / a;
                float3 p = ro + rd * t;
                if (t > 0.0 && p.x >= -SILK_R && p.y >= -SILK_R && t < best) {
                    best = t;
                    n = float3(normalize(p.xy + SILK_R), 0.0);
                }
            }
            return best;
        }

        // how far a thread is pushed sideways at (along, across): calm upstream, wavering more towards the lip and
        // more again as it falls; the kicks' swells bulge it as they pass
        float silkWaver(float along, float across, float flow, out float swell) {
            float calm = smoothstep(-2.5, 0.0, along);
            float wild = smoothstep(-0.1, 0.5, along);
            float2 p = float2(along * 1.6 - flow * 1.6, across * 0.9);
            float slow = silkNoise(p) - 0.5;
            float quick = silkNoise(float2(along * 4.5 - flow * 4.5, across * 2.3 + 7.0)) - 0.5;
            float ripple = silkNoise(float2(along * 11.0 - flow * 9.0, across * 4.0 + 3.0)) - 0.5;
            swell = 0.0;
            [unroll] for (int i = 0; i < 4; i++) {
                float age = u.swellAge[i];
                float at = -2.6 + age * 2.2;
                float x = (along - at) / 0.45;
                swell += exp(-x * x) * u.swellPower[i] * exp(-age * 0.45);
            }
            return 0.02 * slow + calm * (0.06 * slow + 0.035 * quick + 0.012 * ripple)
                 + wild * (0.06 * slow + 0.05 * quick + 0.035 * ripple)
                 + swell * 0.05 * sin(across * 9.0);
        }

        float4 silk_fragment(FilmOut pin) : SV_Target {
            float aspect = u.a.x, tanH = u.up.w;
            float3 rd = normalize(u.forward.xyz + ((pin.uv.x * 2.0 - 1.0) * aspect * tanH + u.view.x) * u.right.xyz
                                                + ((1.0 - pin.uv.y * 2.0) * tanH + u.view.y) * u.up.xyz);
            float3 ro = u.eye.xyz;
            float3 n = float3(0, 1, 0);
            float t = silkHit(ro, rd, n);
            // (Windows: the Mac returns black here at once; a ray that misses is followed on to a stand-in point
            // instead and blacked out at the end, so its neighbours' ddx/ddy below never read a pixel that has
            // stopped — every ray of this camera meets the block anyway)
            bool missed = t > 1e8;
            if (missed) t = 1.0;
            float3 p = ro + rd * t;
            float along = silkAlong(p);
            float flow = u.a.z, flare = u.a.w;

            // the threads: lines of the sheet a fixed distance apart across the flow, each pushed about
            float spacing = 0.07;
            float swell;
            float across = p.z + silkWaver(along, p.z, flow, swell);
            float q = across / spacing;
            float k = floor(q + 0.5);
            float fw = max(fwidth(q), 1e-4);
            float dist = abs(q - k);
            // each thread a few millimetres wide, never thinner than a pixel; where threads crowd closer than a
            // couple of pixels apart they melt into a faint grey
            float lineHalf = max(0.05, fw * 0.55);
            float stroke = (1.0 - smoothstep(lineHalf - fw * 0.6, lineHalf + fw * 0.6, dist)) * min(1.0, 0.05 / lineHalf * 1.6);
            float crowd = smoothstep(0.35, 0.9, fw);
            stroke = lerp(stroke, 0.12, crowd);

            // light: a soft light from above and in front, so the top is lit evenly, the lip catches it and the
            // face is dimmer; along each thread, glints that ride the flow, brightest where the thread bends
            float3 L = normalize(float3(0.6, 0.8, 0.45));
            float facing = 0.7 + 0.3 * saturate(dot(n, L));
            float3 h = normalize(L - rd);
            float spec = pow(saturate(dot(n, h)), 30.0);
            // (how fast the push changes along the flow, from how both change across the screen)
            float pushed = across - p.z;
            float2 gp = float2(ddx(pushed), ddy(pushed)), ga = float2(ddx(along), ddy(along));
            float bend = min(abs(dot(gp, ga)) / max(dot(ga, ga), 1e-8), 1.0) * smoothstep(0.6, 0.2, fw);
            float ride = silkNoise(float2(along * 3.5 - flow * 3.8, k * 0.61 + 11.0));
            float glint = smoothstep(0.5, 0.9, ride) * (0.4 + 2.4 * smoothstep(0.05, 0.5, bend))
                        * (0.6 + 0.8 * exp(-along * along * 4.0));
            float sparkle = 1.0 + u.b.y * 0.8 * (silkNoise(float2(along * 9.0 - flow * 9.0, k * 1.3 + u.a.y * 6.0)) - 0.4);
            float bright = facing * (0.75 + 0.35 * smoothstep(-2.0, 0.0, along)) + spec * 1.2 + glint * sparkle * 1.4;
            bright *= 1.0 + swell * 1.6 + flare * 0.25;

            // as it falls the sheet frays: threads break into lengths, then into drops, and fade into mist below
            float fall = smoothstep(2.2, 5.5, along);
            float pieces = silkNoise(float2(along * (3.0 + 5.0 * fall) - flow * 5.5, k * 1.7 + 3.0));
            stroke *= lerp(1.0, smoothstep(0.35, 0.5, pieces), fall * 0.85);
            float3 colour = float3(0.93, 0.96, 1.0) * stroke * bright;
            // drops thrown off the falling sheet: small sparks between the threads, falling with it
            {
                float dq = q + 0.5;
                float dk = floor(dq);
                float2 cell = float2(along * 5.0 - flow * 6.5, dk);
                int2 ic = int2(floor(cell));
                float lucky = silkHash(ic + int2(0, 977));
                float at = silkHash(ic + int2(0, 31)) * 0.8 + 0.1;
                float da = (frac(cell.x) - at) * 0.2;
                float dx = (frac(dq) - 0.5) * spacing;
                float drop = exp(-(da * da + dx * dx) / (0.00012 + fw * fw * spacing * spacing * 0.3));
                float many = 0.93 - 0.06 * u.b.y - 0.05 * flare;
                colour += float3(0.9, 0.95, 1.0) * drop * step(many, lucky) * smoothstep(0.15, 0.8, along) * (1.0 - crowd) * 1.3;
            }
            float mist = smoothstep(4.0, 9.0, along);
            colour = lerp(colour, float3(0.1, 0.11, 0.13) * (0.5 + silkNoise(float2(p.z * 3.0, along * 1.5 - flow * 3.0))), mist * 0.6);
            // far away, into the dark
            colour *= exp(-max(t - 5.0, 0.0) * 0.07);
            return missed ? float4(0.0, 0.0, 0.0, 1.0) : float4(colour, 1.0);
        }
        """;

    /// <summary>
    /// Nine Vector4s, 144 bytes, laid out in the same order as the shader's SilkU. Keeping the size
    /// a multiple of 16 bytes suits a constant buffer, and reordering the fields would scramble
    /// every value the shader reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Uniforms
    {
        public Vector4 Eye;
        public Vector4 Forward;
        public Vector4 Right;
        public Vector4 Up;     // (up.xyz, tan of the half vertical field of view)
        public Vector4 A;      // (aspect, time, flow, flare)
        public Vector4 B;      // (middle, top, reaction, -)
        public Vector4 View;   // (horizontal shift, vertical shift, -, -)
        public Vector4 SwellAge;     // the last four swells' ages (99: none)
        /// <summary>
        /// Each swell's peak flare times Reaction. It is zero in unused slots, so those add nothing
        /// to the bulge.
        /// </summary>
        public Vector4 SwellPower;
    }

    /// <summary>
    /// Both shaders compile from the same Source, and the entry-point names must match its HLSL
    /// functions.
    /// </summary>
    readonly ID3D11VertexShader vertex = gpu.Vertex("silk", Source, "film_fullscreen");
    readonly ID3D11PixelShader pixel = gpu.Pixel("silk", Source, "silk_fragment");
    readonly ID3D11Buffer uniforms = gpu.Constants<Uniforms>();
    /// <summary>
    /// clock counts time scaled by Speed. flow is the noise offset that the threads drift by, kept
    /// in [0, Period).
    /// </summary>
    double clock, flow;
    /// <summary>
    /// For example, the factor 1.6 on flow in silkWaver gives 1.6 × 5120 = 8192, which is exactly
    /// 16 × 512 cells. The wrap therefore lands on a repeat of the hashed noise.
    /// </summary>
    const double Period = 512 * 10; // a whole number of the noise's 512-cell repeats at every flow rate the shader uses

    /// <summary>
    /// bass, middle and top are smoothed levels clipped at 1.3. bassAverage trails bass slowly, and
    /// flare is a peak that jumps up and decays.
    /// </summary>
    float bass, bassAverage, middle, top, flare;
    /// <summary>
    /// Last beat counter seen; a change means a new beat has arrived.
    /// </summary>
    int beats;
    /// <summary>
    /// Holds at most four swells, oldest first, matching the shader's four slots.
    /// </summary>
    readonly List<Vector2> swells = []; // (age, power)
    /// <summary>
    /// Starts high so the first swell is not held back by the 0.25 s gap.
    /// </summary>
    float sinceSwell = 10;

    public override FilmLook Look => new(0.6f, 0.5f, 0.06f, 0.45f, 0.018f, 1, 1, 0, 1);
    public override bool UsesMultisampling => false; // the sheet's edges are anti-aliased in the shader

    public override void Step(LiveLevels levels, float dt)
    {
        // The per-frame factors below are raised to or scaled by this count, so the decay rates
        // follow the length of the step.
        float frames = Frames(dt);
        LiveMath.Follow(ref bass, MathF.Min(levels.Bass, 1.3f), 0.9f, frames);
        LiveMath.Follow(ref middle, MathF.Min(levels.Mid, 1.3f), 0.97f, frames);
        LiveMath.Follow(ref top, MathF.Min(levels.Treble, 1.3f), 0.9f, frames);
        float kick = 0;
        // However many beats pass between two steps, they count as one kick of half the latest
        // strength.
        if (levels.Beats != beats)
        {
            kick = levels.BeatStrength * 0.5f;
            beats = levels.Beats;
        }
        // The rate is capped at 1 so a long step can reach the current bass but never overshoot
        // it.
        bassAverage += (bass - bassAverage) * MathF.Min(1, 0.02f * frames);
        // Bass above 1.05 × its average counts as a kick. For example, bass 0.8 with average 0.5
        // gives (0.275 × 2.4)^1.2 ≈ 0.61, plus any beat kick, capped at 1.3.
        float kicked = MathF.Min(1.3f, MathF.Pow(MathF.Max(0, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + kick);
        // The previous flare is kept so that only an upward crossing of the threshold starts a
        // swell.
        float older = flare;
        // Flare decays by 0.88 per frame but never falls below this step's kick.
        flare = MathF.Max(flare * MathF.Pow(0.88f, frames), kicked);
        sinceSwell += dt;
        // A swell starts only when the Reaction-scaled flare rises through 0.3 and at least 0.25 s
        // has passed since the last one. With Reaction at zero none ever start.
        if (flare * Reaction > 0.3f && older * Reaction <= 0.3f && sinceSwell > 0.25f)
        {
            swells.Add(new(0, flare));
            if (swells.Count > 4) swells.RemoveAt(0);
            sinceSwell = 0;
        }
        else if (sinceSwell < 0.12f && swells.Count > 0)
            swells[^1] = new(swells[^1].X, MathF.Max(swells[^1].Y, flare));
        // Ages advance in scaled time. The shader centres a swell at along = -2.6 + 2.2 × age, so
        // it rides down the sheet as it ages.
        for (int i = 0; i < swells.Count; i++)
            swells[i] += new Vector2(dt * Speed, 0);
        // At age 6 the centre sits at along = 10.6, past the mist, and its strength has fallen to
        // exp(-2.7) ≈ 0.07.
        swells.RemoveAll(swell => swell.X > 6); // long gone
        clock += dt * Speed;
        // Wrapping at 4096 keeps the float precise enough for the sparkle noise that reads it.
        Time = (float)(clock % 4096);
        // The rate rises with mids and flare. For example, middle 0.5, no flare and Reaction 1
        // give 0.55 + 0.225 = 0.775 flow units per scaled second.
        flow = (flow + dt * Speed * (0.55f + 0.45f * middle * Reaction + 0.5f * flare * Reaction)) % Period;
    }

    public override void Draw(in LiveDraw d)
    {
        // The clock is wrapped before the trig so large values do not lose precision in the camera
        // sway.
        double t = clock % 100_000;
        // The eye sways by a few centimetres around (0.85, 0.56, 0), above and downstream of the
        // lip at the origin.
        var eye = new Vector3(0.85f + (float)Math.Sin(t * 0.05) * 0.04f, 0.56f + (float)Math.Sin(t * 0.07 + 1) * 0.03f, 0);
        var forward = new Vector3((float)Math.Sin(t * 0.04) * 0.01f, 0, -1);
        // Passed in Up.w, where the shader reads it as the half-field tangent.
        float tanH = MathF.Tan(0.40142572f);
        // Empty slots get age 99 and power 0, so they add no swell.
        var ages = new Vector4(99);
        var powers = Vector4.Zero;
        // This copies the newest four swells, oldest into slot 0. Step already keeps no more than
        // four.
        for (int i = Math.Max(0, swells.Count - 4); i < swells.Count; i++)
        {
            ages[i - Math.Max(0, swells.Count - 4)] = swells[i].X;
            powers[i - Math.Max(0, swells.Count - 4)] = swells[i].Y * Reaction;
        }
        // View shifts the image centre by 1.22 half-widths left and 1.3 half-heights down, framing
        // the block off-centre. Middle, top and flare reach the shader already scaled by Reaction.
        Gpu.Set(uniforms, new Uniforms { Eye = LiveMath.V4(eye, 1), Forward = LiveMath.V4(forward, 0), Right = Vector4.UnitX, Up = new(0, 1, 0, tanH),
            A = new(d.Aspect, Time, (float)flow, flare * Reaction), B = new(middle * Reaction, top * Reaction, Reaction, 0),
            View = new(-d.Aspect * tanH * 1.22f, -tanH * 1.3f, 0, 0), SwellAge = ages, SwellPower = powers });
        var context = d.Context;
        context.VSSetShader(vertex);
        context.PSSetShader(pixel);
        context.PSSetConstantBuffer(0, uniforms);
        // Three vertices and no vertex buffer, since the vertex shader derives positions from the
        // vertex id.
        context.Draw(3, 0);
    }

    public override void Dispose()
    {
        // The constant buffer is released before the base class disposes.
        uniforms.Dispose();
        base.Dispose();
    }
}
