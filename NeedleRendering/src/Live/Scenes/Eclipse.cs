/*
 * Brings a still eclipse painting to life from the music levels. Step eases the bass, mids and
 * treble, picks out kicks and beats, and advances the silk phase, the rim angle, the clock and
 * four reusable wave slots. Draw packs that state into one constant buffer and hands it to the
 * base painting's draw, whose pixel shader is the HLSL in Source. The shader maps the screen onto
 * the picture and re-reads the ring with a sideways crossfade. It adds the rim, wave and halo
 * light after undoing the film curve, and copies the ring's change into the plain below Ground.
 * Draw only reads what Step last left, so the image moves only as often as Step runs.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using Needle.Live;
using Vortice.Direct3D11;

namespace Needle.Rendering.Live.Scenes;

/// <summary>
/// Eclipse — the painted eclipse, brought to life by the music. The surface inside the ring drifts sideways
/// and slowly swells, and it drifts faster the heavier the music. A highlight runs round the rim and flares
/// with each kick. Each beat sends a wave across the surface and out through the halo, and the halo
/// brightens on bass. The plain below the ring mirrors it, so what moves over the ring also moves in its
/// reflection.</summary>
public sealed class Eclipse : LivePainting
{
    /// <summary>
    /// The shader is handed to the base class together with its entry point, eclipse_fragment.
    /// film_fullscreen turns vertex IDs 0, 1, 2 into (0,0), (2,0), (0,2), one triangle reaching
    /// clip space -1…3 that covers the screen. The silk's two reads are weighted by w0 = 1 −
    /// |2·ring.x − 1|, so each copy is invisible at the moment its phase wraps. A wave of age t
    /// crosses the ring at q.x = −1 + 1.6t and leaves through the halo at r = 1 + 0.6t, fading
    /// linearly to nothing at t = 2; at t = 1 that is q.x = 0.6 and r = 1.6, at half strength.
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
        cbuffer EclipseU : register(b0) {
            float4 view, music, ring, waveAge, waveSize;
        };

        static const float2 Centre = float2(0.4975, 0.34);
        static const float Radius = 0.183;
        static const float Ground = 0.705, Squeeze = 2.3;
        static const float4 Subject = float4(0.30, 0.0, 0.70, 0.80);

        // The ring as it moves, at a place on the picture: the silk drifting sideways and waving (the picture read
        // twice, each copy sliding along and fading out as the other fades in), and the light added to it — the
        // rim's running highlight, the beats' waves across the silk and out through the halo, the halo's glow.
        // `light` comes back as light past the picture's (added after the film's curve is undone).
        float3 eclipse_ring(float2 uv, float2 gx, float2 gy, out float3 light) {
            float clock = view.z, reaction = view.w, flare = music.x;
            float2 q = (uv - Centre) * float2(1.0, 1.0 / view.y) / Radius;
            float r = length(q), angle = atan2(q.y, q.x);
            float face = 1.0 - smoothstep(0.86, 0.92, r);
            float2 at = uv;
            // the silk's waving: a slow swell along it
            at.y += face * 0.004 * sin(uv.x * 14.0 - clock * 0.8 + uv.y * 6.0);
            float p0 = ring.x, p1 = frac(ring.x + 0.5), w0 = 1.0 - abs(2.0 * p0 - 1.0);
            float span = 0.03 * face;
            float3 c = pic.SampleGrad(ps, at - float2((p0 - 0.5) * span, 0.0), gx, gy).rgb * w0
                     + pic.SampleGrad(ps, at - float2((p1 - 0.5) * span, 0.0), gx, gy).rgb * (1.0 - w0);
            float luma = painting_luma(c);
            float ages[4] = { waveAge.x, waveAge.y, waveAge.z, waveAge.w };
            float sizes[4] = { waveSize.x, waveSize.y, waveSize.z, waveSize.w };
            float across = 0.0, outward = 0.0;
            [unroll] for (int k = 0; k < 4; k++) {
                float t = ages[k];
                if (t >= 2.0) continue;
                float fade = sizes[k] * (1.0 - t / 2.0) * reaction;
                float d1 = (q.x - (-1.0 + t * 1.6)) / 0.18;
                across += exp(-d1 * d1) * fade;
                float d2 = (r - (1.0 + t * 0.6)) / 0.06;
                outward += exp(-d2 * d2) * fade;
            }
            float rimZone = smoothstep(0.88, 0.95, r) * (1.0 - smoothstep(1.0, 1.08, r));
            float haloZone = smoothstep(0.97, 1.05, r) * (1.0 - smoothstep(1.1, 1.7, r));
            // the rim's highlight running round (and a fainter one across), flaring with each kick
            float spot = pow(0.5 + 0.5 * cos(angle - ring.y), 12.0) + 0.4 * pow(0.5 + 0.5 * cos(angle - ring.y + 3.1415927), 12.0);
            float lit = smoothstep(0.02, 0.25, luma);
            light = float3(0.92, 0.95, 1.0) * (rimZone * spot * (0.3 + 0.8 * flare * reaction)
                  + face * across * smoothstep(0.08, 0.35, luma) * 1.2
                  + haloZone * outward * 0.25 * lit
                  + haloZone * (0.05 * ring.z * reaction + 0.06 * flare * reaction) * lit);
            return c;
        }

        float4 eclipse_fragment(FilmOut i) : SV_Target {
            float2 uv = painting_cover(i.uv, view.x, view.y, Subject);
            float2 gx = ddx(uv), gy = ddy(uv);
            float3 light;
            float3 c = eclipse_ring(uv, gx, gy, light);
            float3 colour = painting_unfilm(c) + light;
            // the plain mirrors the ring: what moves over it moves in it (the change from the picture's own
            // reflection added to the plain, so its own wet texture stays)
            if (uv.y > Ground) {
                float2 up = float2(uv.x, Ground - (uv.y - Ground) * Squeeze);
                float3 mirrorLight;
                float3 moving = eclipse_ring(up, gx, gy * Squeeze, mirrorLight);
                float3 still = pic.SampleGrad(ps, up, gx, gy * Squeeze).rgb;
                float wet = 0.35 * smoothstep(Ground, Ground + 0.02, uv.y);
                colour += (painting_unfilm(moving) - painting_unfilm(still)) * wet + mirrorLight * wet;
            }
            return float4(max(colour, 0.0), 1.0);
        }
        """;

    /// <summary>
    /// Filled on every Draw and passed to DrawPicture; this class owns it and releases it in
    /// Dispose.
    /// </summary>
    readonly ID3D11Buffer uniforms;

    /// <summary>
    /// clock counts scene seconds (dt times Speed). silk is a phase in 0…1 and rim an angle in
    /// radians; both are wrapped in Step and kept as double so long runs add up without losing
    /// precision.
    /// </summary>
    double clock, silk, rim;
    /// <summary>
    /// bassAverage is a slow running mean of bass that each kick is measured against.
    /// </summary>
    float bass, bassAverage, middle, top;   // the music as the scene reads it
    float flare;                            // the ring's brief brightening when the music kicks
    float halo;                             // the halo's brightening, eased
    /// <summary>
    /// Starting at 10 lets the very first trigger spawn a wave at once.
    /// </summary>
    float sinceBeat = 10;                   // since the last beat — the waves spawn at most one per 0.22 s
    /// <summary>
    /// beats is compared with levels.Beats, so any change in the counter, not only a step of one,
    /// counts as a single new beat.
    /// </summary>
    int beats, nextWave;                    // beats seen; which wave to respawn next
    /// <summary>
    /// Ages start at 10, past the 2 s a wave lives in the shader, so all four slots begin idle;
    /// waveSize stays 0 until its slot fires.
    /// </summary>
    readonly float[] waveAge = [10, 10, 10, 10];
    readonly float[] waveSize = new float[4];

    /// <summary>
    /// The base takes the scene's name, its picture file, the shader source and the fragment entry
    /// point.
    /// </summary>
    public Eclipse(LiveGpu gpu) : base(gpu, "eclipse", "LiveEclipse.jpg", Source, "eclipse_fragment")
    {
        uniforms = gpu.Constants<Uniforms>();
    }

    /// <summary>
    /// Only glow, glow threshold and vignette are changed; every other setting comes from the base
    /// look.
    /// </summary>
    public override FilmLook Look
    {
        get => base.Look with { Glow = 0.5f, GlowFrom = 0.7f, Vignette = 0.1f };
    }

    public override void Step(LiveLevels levels, float dt)
    {
        // The per-frame rates below (0.88, 0.02) are raised to or multiplied by f, so the easing
        // keeps pace when dt varies.
        float f = Frames(dt);
        const float held = 1.3f;    // the levels are held to this ceiling
        LiveMath.Follow(ref bass, MathF.Min(levels.Bass, held), 0.94f, f);
        LiveMath.Follow(ref middle, MathF.Min(levels.Mid, held), 0.96f, f);
        LiveMath.Follow(ref top, MathF.Min(levels.Treble, held), 0.90f, f);

        // A new beat's strength, halved, becomes fire, which adds to kick and can trigger a wave.
        bool newBeat = levels.Beats != beats;
        float fire = 0;
        if (newBeat) { fire = levels.BeatStrength * 0.5f; beats = levels.Beats; }
        // The mean closes 2% of its gap per unit of f, capped at the whole gap so a large f can't
        // overshoot.
        bassAverage += (bass - bassAverage) * MathF.Min(1, 0.02f * f);

        // Only bass more than 5% above its running mean counts. For example, bass 0.8 over a mean
        // of 0.5 gives (0.8 − 0.525)·2.4 = 0.66, and 0.66^1.2 ≈ 0.61, plus any fire, capped at
        // 1.3.
        float kick = MathF.Min(1.3f, MathF.Pow(MathF.Max(0, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + fire);
        float before = flare;
        // flare decays geometrically by 0.88 per unit of f but jumps straight up to any larger
        // kick, so a kick is felt at once and fades slowly.
        flare = MathF.Max(flare * MathF.Pow(0.88f, f), kick);
        // halo rises toward bass at 6 per second and falls at 2 per second. At dt = 1/60 that
        // closes 10% of the gap going up and about 3% going down.
        halo += (bass - halo) * MathF.Min(1, dt * (bass > halo ? 6 : 2));

        sinceBeat += dt;
        // A wave spawns on a new beat, or when flare·Reaction crosses 0.3 upward in this step. It
        // also needs at least 0.22 s since the last spawn and a slot that has finished (age ≥ 2).
        if ((fire > 0 || (flare * Reaction > 0.3f && before * Reaction <= 0.3f)) && sinceBeat > 0.22f && waveAge[nextWave] >= 2)
        {
            // The wave's strength follows the flare, held to 0.25…1.3 so even a weak trigger
            // leaves a visible wave.
            sinceBeat = 0; waveAge[nextWave] = 0; waveSize[nextWave] = MathF.Min(1.3f, MathF.Max(0.25f, flare));
            // If the next slot is still busy, nothing spawns and nextWave stays put, waiting for
            // that slot to finish.
            nextWave = (nextWave + 1) % waveAge.Length;
        }
        // Ages are capped at 10 so idle slots don't grow without end; the shader skips any age of
        // 2 or more.
        for (int k = 0; k < waveAge.Length; k++) waveAge[k] = MathF.Min(10, waveAge[k] + dt * Speed);

        // At Speed 1 the calm rate of 0.28 turns a second takes about 3.6 s per cycle. With mids
        // and flare both at 1 and Reaction at 1, the rate is 0.88 and a cycle takes about 1.1 s.
        silk = (silk + dt * Speed * (0.28 + 0.3 * middle * Reaction + 0.3 * flare * Reaction)) % 1;   // the silk flows past: calm slowest, faster the heavier the music
        // Calm, the highlight moves 0.35 rad/s, about 18 s a turn; the shader reads it through a
        // cosine, so wrapping at 2π is seamless.
        rim = (rim + dt * Speed * (0.35 + 0.8 * flare * Reaction)) % (2 * Math.PI);
        clock = (clock + dt * Speed) % 1_000_000;
        // The shader gets the clock modulo 4096 s, the period in which the star twinkle rates
        // complete whole turns.
        Time = (float)(clock % 4096);
    }

    public override void Draw(in LiveDraw d)
    {
        // The five vectors are packed in the order of the shader's EclipseU block: view, music,
        // ring, waveAge, waveSize. view.y, the picture's aspect, also squares up the ring in the
        // shader.
        Gpu.Set(uniforms, new Uniforms
        {
            View = new Vector4(d.Aspect, PictureAspect, Time, Reaction),
            Music = new Vector4(flare, bass, middle, top),
            Ring = new Vector4((float)silk, (float)rim, halo, 0),
            WaveAge = new Vector4(waveAge[0], waveAge[1], waveAge[2], waveAge[3]),
            WaveSize = new Vector4(waveSize[0], waveSize[1], waveSize[2], waveSize[3])
        });
        // The buffer is handed to the base draw, which runs eclipse_fragment over the picture.
        DrawPicture(in d, uniforms);
    }

    public override void Dispose()
    {
        // The owned buffer is released before the base disposes its own resources.
        uniforms.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Sequential layout keeps the five Vector4 fields in the shader block's order. That makes 80
    /// bytes, a multiple of the 16 bytes a Direct3D 11 constant buffer needs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Uniforms
    {
        public Vector4 View, Music, Ring, WaveAge, WaveSize;   // the screen's aspect, the picture's aspect, the clock, how strong the music reads as here; the flare, the bass, the mids, the treble; the silk's phase, the rim highlight's angle, the halo; then the waves: how long each has run (10 = idle) and how strong each is
    }
}
