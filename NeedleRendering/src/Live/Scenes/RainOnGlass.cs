/*
 * Paints rain running down a window over a picture, with the per-pixel work done by the shader in
 * Source and the CPU side keeping only sound levels, clocks and the drops the beats throw. Step
 * smooths the bass, middle and treble levels, tracks a slow bass average and a decaying flare,
 * advances two clocks, and on a beat or a rising flare calls Land, which puts a drop into the
 * oldest free slot of a 32-slot array whose ages Step also advances. Draw packs the clocks, the
 * levels and every slot into one constant buffer laid out like the shader's RainU and hands it to
 * DrawPicture. In the shader the column drops, the beat drops and the tiny fresh droplets add up
 * to one metaball field, and where that field is high enough the pixel is shaded as a lens showing
 * the picture upside down. OnPicture puts a drop in the same picture-height coordinates as the
 * shader's p, which is uv with x scaled by the picture's aspect.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Needle.Live;
using Vortice.Direct3D11;

namespace Needle.Rendering.Live.Scenes;

// Rain on a window at night: the painting seen through the glass, with drops of water running down it.
// A drop's edge bends the city behind it, its face catches the light, it draws a thread of water out behind
// it and leaves beads, and it wipes a lane through the painted droplets that fills in again after it; tiny
// new droplets land now and then and vanish again.
// A beat, or a strike of the bass, throws a drop (or two) on the glass, which runs down, meeting others
// on the way; the bass makes the lights behind swell.
public sealed class RainOnGlass : LivePainting
{
    // the scene's shader
    private const string Source = """
        struct FilmOut { float4 position : SV_Position; float2 uv : TEXCOORD0; };

        FilmOut film_fullscreen(uint vid : SV_VertexID) {
            float2 p = float2((vid << 1) & 2, vid & 2);
            FilmOut o;
            o.position = float4(p * 2.0 - 1.0, 0.0, 1.0);
            o.uv = float2(p.x, 1.0 - p.y);
            return o;
        }
        """ + LiveShaders.VoxelNoise + LivePainting.Shared + """
        cbuffer RainU : register(b0) {
            float4 view, music, rain;
            float4 drops[32];
        };

        // what a screen of another shape keeps: the street's lights and the neon (RainOnGlass.Subject)
        static const float4 Subject = float4(0.28, 0.18, 0.82, 0.82);
        // the running drops' columns across the glass (in the picture's heights): one or two drops each at a time
        static const float Col = 0.08;
        // how many of a column's turns bring a drop
        static const float Density = 0.5;
        // the water's surface in the field the drops add up to (a drop's field reaches 1.35 of its radius)
        static const float Surface = 0.2;
        // a beat's drop's seconds on the glass (RainOnGlass.Life)
        static const float Life = 6.5;

        // The drops are a field (metaballs): each adds (1 − d²)² round its centre, so drops and beads that come
        // close run together as water does. `f`: the field, `g`: its slope, `c`: the centres and radii weighted by
        // what each adds (the lens is reckoned round them).
        struct Field { float f; float2 g; float4 c; };

        // one drop: centre `c`, radius `r` (picture heights), drawn out upwards `tail` times as it runs
        void rain_ball(inout Field fl, float2 p, float2 c, float r, float tail) {
            float R = r * 1.35;
            float2 q = (p - c) / R;
            float sy = q.y < 0.0 ? 1.0 / tail : 1.0;
            q.y *= sy;
            float d2 = dot(q, q);
            if (d2 >= 1.0 || r <= 0.0) return;
            float k = 1.0 - d2, f = k * k;
            fl.f += f;
            fl.g += -4.0 * k * q * float2(1.0, sy) / R;
            fl.c += float4(c, r, 1.0) * f;
        }

        // a running drop's way across: it wanders from side to side as it goes down, in long sways and small
        // kinks, as the painted rivulets do (`h` its own pattern; within its column, which is all a pixel looks at)
        float rain_wobble(float y, float h) {
            return (sin(y * 21.0 + h * 6.2831853) * 0.5 + sin(y * 53.0 + h * 17.0) * 0.35 + sin(y * 120.0 + h * 41.0) * 0.15)
                 * Col * 0.12;
        }

        // the painted droplets coming back into a lane, patch by patch at their own moments, over `span` seconds
        // (patches bigger than a droplet, each back within a tenth of the span: a droplet comes back whole, not
        // fading in as a ghost)
        float rain_refill(float2 p, float since, float span) {
            float n = noise(p * 45.0) * 1.3 - 0.15;
            return smoothstep(n * 0.85, n * 0.85 + 0.1, since / span);
        }

        // Where a drop has run, from `top` down to it at `yd`, starting from x0 (plus its wobble): the painted
        // droplets wiped off a lane as wide as the drop, coming back over the next seconds (`since`: seconds since
        // it passed, at its average `speed`); the thread of water it draws out behind it, thinning and breaking up
        // within a second or so; and the beads it leaves. `fade`: its lane filled in and its beads gone before the
        // drop is forgotten.
        void rain_lane(inout Field fl, inout float wipe, float2 p, float x0, float h, float top, float yd, float r,
                       float speed, float span, float fade) {
            if (p.y < top - r || p.y > yd) return;
            float xw = x0 + rain_wobble(p.y, h);
            float dx = abs(p.x - xw);
            if (dx > r * 1.6) return;
            float since = (yd - p.y) / speed;
            float lane = (1.0 - smoothstep(r * 0.7, r * 1.05, dx)) * smoothstep(top - r * 0.5, top + r, p.y);
            wipe = max(wipe, lane * (1.0 - max(rain_refill(p, since, span), fade)));
            // the thread: a rivulet as wide as a third of the drop behind it, narrowing, its thin places parting first
            float thread = r * 0.3 * (1.0 - since / 1.4) * (0.78 + 0.22 * sin(p.y * 260.0 + h * 50.0))
                         * smoothstep(top, top + r * 2.0, p.y);
            if (thread > 0.0) {
                float R = thread * 1.35, q = (p.x - xw) / R;
                if (abs(q) < 1.0) {
                    float k = 1.0 - q * q, f = k * k;
                    fl.f += f;
                    fl.g += float2(-4.0 * k * q / R, 0.0);
                    fl.c += float4(xw, p.y, thread, 1.0) * f;
                }
            }
            // the beads: one in every stretch of about two radii, some missing
            float sb = r * 2.1;
            float j = floor((p.y - top) / sb);
            float hb = liveHash(int2(int(h * 65521.0), int(j) + 4099));
            float yb = top + (j + 0.5 + (hb - 0.5) * 0.4) * sb;
            if (hb > 0.5 && yb < yd - r * 1.5) {
                float rb = r * (0.18 + 0.28 * frac(hb * 13.7)) * (1.0 - fade);
                rain_ball(fl, p, float2(x0 + rain_wobble(yb, h) + (frac(hb * 7.31) - 0.5) * r * 0.5, yb), rb, 1.0);
            }
        }

        // One of a column's running drops, in one of its turns (`cyc`), `t` seconds into it (a turn `period` long):
        // it gathers at its start, then runs down — stopping and starting as a real drop does — off the glass.
        void rain_runner(inout Field fl, inout float wipe, float2 p, float column, int id, int cyc, float t, float period) {
            float h1 = liveHash(int2(id, cyc));
            if (h1 > Density) return;
            float way = h1 / Density;
            float h2 = liveHash(int2(id + 7919, cyc)), h3 = liveHash(int2(id + 15887, cyc)), h4 = liveHash(int2(id + 23831, cyc));
            float r = 0.0075 + 0.006 * h4;
            float top = -0.06 + 0.62 * h3 * h3;
            if (p.y < top - r * 2.0) return;
            float x0 = (column + 0.36 + 0.28 * h2) * Col;
            float gather = 0.8 + 1.6 * frac(h4 * 31.7);
            float v = 0.11 + 0.2 * frac(h2 * 17.3);
            float w = 6.2831853 / (0.6 + 0.9 * frac(h3 * 23.1));
            float ts = max(t - gather, 0.0);
            // its speed comes and goes (to a sixth of its average and back) each `w`
            float yd = top + v * (ts - 0.85 * sin(w * ts) / w);
            float speed = t > gather ? v * (1.0 - 0.85 * cos(w * ts)) : 0.0;
            float fade = smoothstep(1.5 * period, 1.95 * period, t);
            if (yd < 1.12 && abs(p.y - yd) < r * 3.0) {
                float grown = smoothstep(0.0, gather, t);
                rain_ball(fl, p, float2(x0 + rain_wobble(yd, way), yd), r * sqrt(grown), 1.0 + 0.8 * saturate(speed / 0.3));
            }
            rain_lane(fl, wipe, p, x0, way, top + r, yd - r * 0.4, r, v, 5.0, fade);
        }

        // Tiny new droplets landing on the glass all the time, one at most in each small cell a turn, gone again
        // (run into a bigger one) at the turn's end; none in a fresh lane until it fills in.
        void rain_fresh(inout Field fl, float2 p, float clock, float wipe) {
            const float S = 0.03;
            float2 cell = floor(p / S);
            int2 ic = int2(cell) + int2(4096, 4096);
            float h0 = liveHash(ic + int2(911, 37));
            float n = 160.0 + floor(h0 * 200.0);
            float k = clock * n / 4096.0 + frac(h0 * 7.13);
            int cyc = int(floor(k)) % int(n);
            float ph = frac(k);
            float h1 = liveHash(ic * 3 + int2(cyc, 5));
            if (h1 > 0.3) return;
            float born = 0.05 + 1.5 * h1;
            if (ph < born) return;
            float h2 = liveHash(ic * 5 + int2(cyc, 11)), h3 = liveHash(ic * 7 + int2(cyc, 13));
            float age = (ph - born) * 4096.0 / n;
            float2 c = (cell + 0.25 + 0.5 * float2(h2, h3)) * S;
            float r = 0.0022 + 0.0028 * frac(h2 * 9.1 + h3);
            float pop = smoothstep(0.0, 0.07, age) * (1.0 + 0.25 * exp(-age * 14.0) * sin(age * 45.0));
            float end = 1.0 - smoothstep(0.9, 1.0, ph);
            rain_ball(fl, p, c, r * pop * end * (1.0 - wipe), 1.0);
        }

        // The city behind with the painted droplets gone: the picture three mip steps down, read at four points
        // round here a texel apart (one bilinear read of so small a copy shows its texels' grid), a shade darker,
        // as glass with no droplets on it scatters less light.
        float3 rain_city(float2 uv) {
            const float2 t = float2(5.0 / 2688.0, 5.0 / 1520.0);
            float3 c = pic.SampleLevel(ps, uv + float2(t.x, t.y * 0.3), 2.8).rgb + pic.SampleLevel(ps, uv - float2(t.x, t.y * 0.3), 2.8).rgb
                     + pic.SampleLevel(ps, uv + float2(-t.x * 0.3, t.y), 2.8).rgb + pic.SampleLevel(ps, uv + float2(t.x * 0.3, -t.y), 2.8).rgb;
            return c * (0.25 * 0.9);
        }

        // the bokeh behind: how much of a light is here (0…1) and its soft halo
        float rain_light(float2 uv, out float3 halo) {
            halo = pic.SampleLevel(ps, uv, 4.5).rgb;
            return smoothstep(0.08, 0.42, painting_luma(halo));
        }

        // how bright the lights are now: each breathing at its own pace (whole turns in the clock's 4096 s), all
        // swelling with the bass
        float rain_breath(float2 uv, float light) {
            float phase = noise(uv * float2(7.0, 4.0)) * 12.566;
            float slow = sin(view.z * (6.2831853 / 4096.0) * 330.0 + phase);
            float slower = sin(view.z * (6.2831853 / 4096.0) * 190.0 + phase * 1.7 + 1.3);
            return 1.0 + light * (0.07 * slow + 0.05 * slower + 0.55 * music.y * view.w);
        }

        float4 rain_fragment(FilmOut i) : SV_Target {
            float2 uv = painting_cover(i.uv, view.x, view.y, Subject);
            float2 p = uv * float2(view.y, 1.0);
            float px = abs(ddx(p.x)) + 1e-6;
            float reaction = view.w, top = music.w, surge = rain.y;

            Field fl;
            fl.f = 0.0; fl.g = 0.0; fl.c = 0.0;
            float wipe = 0.0;

            // the running drops: two in each column, each in this turn and the one before (whose lane is still filling)
            float column = floor(p.x / Col);
            [unroll] for (int k = 0; k < 2; k++) {
                int id = int(column) * 2 + k + 8192;
                float h = liveHash(int2(id, 977));
                float n = 300.0 + floor(h * 260.0);
                float period = 4096.0 / n;
                float turns = rain.x * n / 4096.0 + frac(h * 5.37);
                int cyc = int(floor(turns)) % int(n);
                float ph = frac(turns);
                [unroll] for (int back = 0; back < 2; back++)
                    rain_runner(fl, wipe, p, column, id, (cyc - back + int(n)) % int(n), (ph + back) * period, period);
            }

            // the drops the beats landed
            float splash = 0.0;
            [loop] for (int s = 0; s < 32; s++) {
                float4 d = drops[s];
                if (d.w >= Life) continue;
                float2 c = d.xy;
                float r = d.z, age = d.w;
                if (abs(p.x - c.x) > r * 4.5 || p.y < c.y - r * 4.0) continue;
                float h = frac(c.x * 91.7 + c.y * 53.3);
                float hold = 0.7 + 1.3 * h;
                float ts = max(age - hold, 0.0);
                // it runs off quickly, as a big drop does: from still to 0.55 of the picture's height a second
                float yd = c.y + 0.55 * (ts - 0.6 * (1.0 - exp(-ts / 0.6)));
                // (nothing of it below the drop and its crown: the pixels there go on at once)
                if (p.y > max(yd, c.y) + r * 4.0) continue;
                float speed = 0.55 * (1.0 - exp(-ts / 0.6));
                float fade = smoothstep(Life - 1.6, Life, age);
                float x0 = c.x - rain_wobble(c.y, h);
                // the crown flung out on landing (quick, then slowing), staying where it fell: eight droplets, every
                // other one with a smaller one further out along its way, as a broken streak of spray
                float land = smoothstep(0.0, 0.03, age);
                // (the crown and the spray only round where it landed; further down only its way, a few radii wide)
                if (p.y < c.y + r * 4.0) {
                    float fly = 1.0 - exp(-age * 45.0);
                    [unroll] for (int m = 0; m < 8; m++) {
                        float hm = frac(h * 37.1 + m * 0.1373);
                        float a = (m + hm * 0.8) * (6.2831853 / 8.0);
                        float2 out_ = float2(cos(a), sin(a) * 0.8);
                        float reach = r * (1.35 + 1.5 * frac(hm * 11.3)) * fly;
                        float size = r * (0.13 + 0.2 * frac(hm * 5.7)) * (1.0 - fade) * step(0.004, age);
                        rain_ball(fl, p, c + out_ * reach, size, 1.0);
                        if ((m & 1) == 0) rain_ball(fl, p, c + out_ * (reach + r * 0.55 * fly), size * 0.55, 1.0);
                    }
                    // the thin sheet of spray thrown out at the hit, a ring of light out and gone in a tenth of a second
                    float ring = length((p - c) * float2(1.0, 1.2)) - r * (1.15 + age * 16.0);
                    splash += exp(-age * 24.0) * exp(-ring * ring / (r * r * 0.06)) * land;
                } else if (abs(p.x - c.x) > r * 2.8) continue;
                // the drop: flattened by the hit for a moment, then pulled round, quivering, then running
                float quiver = 1.0 + 0.3 * exp(-age * 8.0) * sin(age * 40.0 + 1.2);
                if (yd < 1.12 && abs(p.y - yd) < r * 3.0)
                    rain_ball(fl, p, float2(x0 + rain_wobble(yd, h), yd), r * land * quiver, 1.0 + 0.6 * saturate(speed / 0.4));
                rain_lane(fl, wipe, p, x0, h, c.y + r * 0.5, yd - r * 0.4, r, 0.4, 3.5, fade);
            }

            rain_fresh(fl, p, rain.x, wipe);

            // the glass: the painting, and in the lanes the city with its droplets wiped off
            float3 painted = pic.Sample(ps, uv).rgb;
            float3 glass = wipe > 0.0 ? lerp(painted, rain_city(uv), wipe) : painted;
            float3 halo;
            float light = rain_light(uv, halo);
            float breath = rain_breath(uv, light);

            float3 colour = glass;
            float inside = 0.0, glint = 0.0;
            if (fl.f > Surface * 0.12) {
                float gl = length(fl.g) + 1e-5;
                inside = saturate((fl.f - Surface) / (gl * px) + 0.5);
                float depth = saturate((fl.f - Surface) / (1.0 - Surface));
                float2 c = fl.c.xy / fl.f;
                float r = fl.c.z / fl.f;
                // a soft shadow round it, more below
                float near = smoothstep(Surface * 0.12, Surface, fl.f) * (1.0 - inside);
                colour *= 1.0 - near * (0.1 + 0.2 * saturate(-fl.g.y / gl));
                // the lens: the city behind upside down and smaller, more so towards the rim (as through a bead)
                float2 rho = (p - c) / r;
                float m = 2.6 * (1.0 + 0.7 * dot(rho, rho));
                float2 seenAt = (c - (p - c) * m) / float2(view.y, 1.0);
                float lod = clamp(log2(px * 1520.0 * m) + 1.0, 0.0, 6.0);
                float3 seen = pic.SampleLevel(ps, seenAt, lod).rgb;
                float3 seenHalo;
                float seenLight = rain_light(seenAt, seenHalo);
                // its lights gather into points; its rim is dark, where the light goes out through the side — most
                // at the top (as the painted droplets have it)
                float under = saturate(-fl.g.y / gl);
                // (a thread or a bead is too thin to gather the lights: it only shows them, or it glows like a filament)
                float3 lens = (seen * 1.05 + seen * seen * 0.9 * smoothstep(0.004, 0.008, r))
                            * lerp(lerp(0.12, 0.45, under), 1.0, smoothstep(0.0, 0.5, depth));
                // and the bottom of the rim catches the light round it, a thin bright crescent (a little even where
                // the city is dark: the sky's glow)
                lens += (halo * 1.1 + seenHalo * 0.4 + 0.035) * under * under * (1.0 - smoothstep(0.0, 0.3, depth));
                colour = lerp(colour, lens, inside);
                breath = lerp(breath, rain_breath(seenAt, seenLight), inside);
                // the glint of a light up and to the left, on its curve (the drop's face taken as a bead's)
                float3 nrm = float3(rho * 0.9, sqrt(max(1.0 - dot(rho, rho) * 0.81, 0.02)));
                float spec = pow(saturate(dot(nrm, normalize(float3(-0.24, -0.36, 1.0)))), 220.0);
                glint = spec * inside * (0.9 + 0.5 * top * reaction);
            }

            float3 result = painting_unfilm(colour) * breath;
            // the bass's swell spills a little light round the bokeh
            result += halo * halo * light * (0.5 * surge * reaction);
            result += float3(1.0, 0.96, 0.9) * glint * 1.3;
            result += (halo * 0.8 + 0.12) * min(splash, 1.0) * 0.9;
            return float4(result, 1.0);
        }
        """;

    /// <summary>
    /// The constructor is private, so this factory is the only way to build the scene from outside.
    /// </summary>
    public static LiveScene Make(LiveGpu gpu) => new RainOnGlass(gpu);

    // what a screen of another shape keeps of the picture (its corners: left, top, right, bottom)
    private static readonly Vector4 Subject = new(0.28f, 0.18f, 0.82f, 0.82f);

    // The shader's constants: view: the screen's aspect, the picture's, the time (0…4096) and the reaction;
    // music: the levels (y the bass, w the top); rain: the drops' clock (0…4096) and the bass's surge;
    // drops: the 32 drops the beats landed (picture x and y, radius, age)
    private unsafe struct Uniforms
    {
        /// <summary>
        /// The field order has to match the cbuffer: view, music, rain, then drops, each a float4.
        /// Music goes up as (flare, glow, middle, top), so music.y, which the shader reads as the
        /// bass, is glow.
        /// </summary>
        public Vector4 View, Music, Rain;
        /// <summary>
        /// 128 floats, read by the shader as float4 drops[32], so each slot fills one float4; Slots
        /// and the shader's 32 have to agree.
        /// </summary>
        public fixed float Drops[Slots * 4];
    }

    /// <summary>
    /// Made once in the constructor, refilled on every Draw and released in Dispose.
    /// </summary>
    private readonly ID3D11Buffer uniforms;
    /// <summary>
    /// A fixed seed, so the landing places and sizes follow the same sequence on every run.
    /// </summary>
    private readonly Random random = new(2611);
    /// <summary>
    /// The shader splits rain into turns of period 4096 / n for a whole n, so wrapping rain at 4096
    /// lands on the same turn and phase; for n = 300 a turn is about 13.65 s.
    /// </summary>
    private double clock, rain;                  // seconds: the clock; the drops' own clock (0…4096)
    /// <summary>
    /// The screen's shape that OnPicture fits the picture into; it starts at 16:9.
    /// </summary>
    private float aspect = 16f / 9f;
    /// <summary>
    /// bass, middle and top are the capped, smoothed levels. bassAverage drifts slowly after bass,
    /// and flare jumps to each strike and then decays. glow follows bass and surge follows flare,
    /// each rising faster than it falls.
    /// </summary>
    private float bass, bassAverage, middle, top, flare, glow, surge;
    /// <summary>
    /// The beat count last seen; any change in levels.Beats counts as one new beat, however many
    /// beats were missed.
    /// </summary>
    private int beats;
    /// <summary>
    /// A slot whose age is Life or more is free: the shader skips it and Land may reuse it.
    /// </summary>
    private readonly Vector4[] drops = new Vector4[Slots];  // x, y, size, age: at most 32 — a beat's drop(s)
    private const int Slots = 32;
    /// <summary>
    /// Starts well above the 0.3 s gap, so the very first trigger is not held back.
    /// </summary>
    private float sinceDrop = 10f;               // seconds since the last drop a beat landed
    /// <summary>
    /// Must match the shader's Life, which stops drawing a drop at this age and fades its lane and
    /// beads over the last 1.6 s.
    /// </summary>
    private const float Life = 6.5f;             // seconds a drop lasts on the glass

    /// <summary>
    /// Hands the base class the scene's name, its picture, the shader source and the fragment entry
    /// point.
    /// </summary>
    private RainOnGlass(LiveGpu gpu)
        : base(gpu, "rain", "LiveRain.jpg", Source, "rain_fragment")
    {
        // A constant buffer for Uniforms, set up once here and refilled on every Draw.
        uniforms = gpu.Constants<Uniforms>();
        // Age 100 is far beyond Life, so every slot starts free and unseen.
        for (int i = 0; i < Slots; i++) drops[i] = new(0, 0, 0, 100);
    }

    public override FilmLook Look
    {
        get
        {
            // The base look, with only its glow settings changed for this scene.
            var look = base.Look;
            look.Glow = 0.55f;
            look.GlowFrom = 0.5f;
            return look;
        }
    }

    /// <summary>
    /// Advances the scene by dt seconds from the current sound levels.
    /// </summary>
    public override void Step(LiveLevels levels, float dt)
    {
        // The elapsed time in frames, used as the exponent for the per-frame rates below (0.88 per
        // frame for flare, the Follow rates, the 2% for the average).
        float frames = Frames(dt);
        // a beat, or a strike of the bass above its average, throws a drop on the glass; the middle speeds the drops up
        LiveMath.Follow(ref bass, MathF.Min(levels.Bass, 1.3f), 0.94f, frames);
        // Each level is capped at 1.3 before smoothing, so a loud spike cannot push the smoothed
        // value past it.
        LiveMath.Follow(ref middle, MathF.Min(levels.Mid, 1.3f), 0.96f, frames);
        LiveMath.Follow(ref top, MathF.Min(levels.Treble, 1.3f), 0.9f, frames);

        float beat = 0;
        // A beat adds half its strength to this step's strike and can trigger a drop on its own.
        if (levels.Beats != beats) { beat = levels.BeatStrength * 0.5f; beats = levels.Beats; }

        // flare before this step's update, so the threshold test below can see an upward crossing.
        var last = flare;
        // Moves 2% of the way toward bass per frame, with the step capped at the whole way, so
        // only a sudden rise stands clear of it.
        bassAverage += (bass - bassAverage) * MathF.Min(1, 0.02f * frames);
        // Only bass above 105% of its average counts. For bass 0.6 and average 0.4 that is 0.18,
        // times 2.4 gives 0.432, and 0.432^1.2 is about 0.365, plus any beat, capped at 1.3.
        var strike = MathF.Min(1.3f, MathF.Pow(MathF.Max(0, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + beat);
        // Holds the larger of the decayed flare (12% lost per frame) and the new strike, so a
        // strike shows at once and fades over a few frames.
        flare = MathF.Max(flare * MathF.Pow(0.88f, frames), strike);
        // Rises at a rate of 10 per second and falls at 2.5; the Min(1, …) keeps a long dt from
        // overshooting the target.
        glow += (bass - glow) * MathF.Min(1, dt * (bass > glow ? 10 : 2.5f));
        // Follows flare the same way, at 12 up and 3 down; the shader uses it to swell the bokeh.
        surge += (flare - surge) * MathF.Min(1, dt * (flare > surge ? 12 : 3));

        sinceDrop += dt;
        // A drop comes on a beat, or when flare times Reaction crosses 0.3 going up (last at or
        // below it, now above), and never less than 0.3 s after the previous one.
        if ((beat > 0 || (flare * Reaction > 0.3f && last * Reaction <= 0.3f)) && sinceDrop > 0.3f)
        {
            sinceDrop = 0;
            // A beat and a flare do not add here; the larger one sets how hard the drop lands.
            var loud = MathF.Max(flare, beat) * Reaction;
            // The floor of 0.2 gives even a faint trigger a drop of fair size, and the cap 1.3
            // limits how big one can be.
            var amount = Math.Clamp(loud, 0.2f, 1.3f);
            Land(amount);
            // Only loud above 1.05 lands a second drop. Each Land takes its own free slot and does
            // nothing if none is left.
            if (amount > 1.05f) Land(amount);          // 2 drops on a heavy beat
        }
        // Ages grow at the scene's Speed and stop at 100, so free slots stay at the same large age
        // instead of growing without end.
        for (int i = 0; i < Slots; i++) drops[i].W = MathF.Min(100, drops[i].W + dt * Speed);

        // The middle level runs the column drops faster, by up to 25% of middle times Reaction.
        // Keeping rain under 4096 also keeps it precise once it is cast to a float for the shader.
        rain = (rain + dt * Speed * (1 + 0.25 * middle * Reaction)) % 4096;   // the drops' turns
        clock = (clock + dt * Speed) % 1e6;
        // The shader's breathing lights go through whole turns (330 and 190) in 4096 s, so
        // wrapping Time at 4096 shows no jump.
        Time = (float)(clock % 4096);                                         // the seconds (0…4096)
    }

    /// <summary>
    /// Puts one beat drop on the glass with a size that grows with loud, or does nothing when every
    /// slot is in use.
    /// </summary>
    private void Land(float loud)
    {
        // the oldest slot, once its drop is gone, takes a new one at a random place, its size with how hard
        int slot = 0;
        // Finds the slot with the greatest age, the first one on ties; free slots hold 100 and so
        // win over any live drop.
        for (int i = 1; i < Slots; i++) if (drops[i].W > drops[slot].W) slot = i;
        // If even the oldest drop is younger than Life, every slot is still on the glass and this
        // drop is dropped.
        if (drops[slot].W < Life) return;               // all still on the glass
        // Lands across 4% to 96% of the screen's width and in its top 3% to 65%, leaving room to
        // run down; OnPicture turns the screen point into picture coordinates.
        var at = OnPicture(new(0.04f + 0.92f * random.NextSingle(),
                               0.03f + 0.62f * random.NextSingle()));
        // A base of 0.0072 to 0.012, scaled by 0.894 at loud 0.2 up to 1.136 at loud 1.3, so radii
        // run from about 0.0064 to 0.0136 picture heights.
        var r = (0.0072f + 0.0048f * random.NextSingle()) * (0.85f + 0.22f * loud);
        // Age 0 starts the crown, the quiver and the shader's hold of 0.7 to 2 s before the drop
        // runs.
        drops[slot] = new(at, r, 0);
    }

    // where a point (0…1 on the screen) is on the picture, in the picture's heights (as painting_cover in the shader)
    private Vector2 OnPicture(Vector2 screen)
    {
        // The picture's width over its height.
        float picture = PictureAspect;
        // The share of the picture the screen shows. For a 16:9 screen over a 1.5 picture that is
        // (1, 0.844): full width, cropped height.
        Vector2 size = aspect > picture ? new(1, picture / aspect) : new(aspect / picture, 1);
        // Subject's corners as two points: a is left-top, b is right-bottom.
        Vector2 a = new(Subject.X, Subject.Y), b = new(Subject.Z, Subject.W);
        // Starts from the picture's centre and moves the window only as far as needed to take in
        // Subject. With size (1, 0.844), y is pulled into [0.82 − 0.422, 0.18 + 0.422] = [0.398,
        // 0.602], which leaves 0.5 where it is.
        Vector2 window = Vector2.Min(Vector2.Max(new(0.5f), b - size * 0.5f), a + size * 0.5f);
        // When Subject is wider than the window it cannot all be shown, and the clamp above would
        // be out of order, so the window is centred on it instead.
        if (b.X - a.X > size.X) window.X = (a.X + b.X) * 0.5f;
        if (b.Y - a.Y > size.Y) window.Y = (a.Y + b.Y) * 0.5f;
        // Keeps the window inside the picture, so no screen point maps outside 0…1.
        window = Vector2.Clamp(window, size * 0.5f, Vector2.One - size * 0.5f);
        // Scales the screen point about the screen's centre by the visible share and moves it to
        // the window's centre.
        Vector2 uv = window + (screen - new Vector2(0.5f)) * size;
        // x goes into picture heights by the aspect, the same units as the shader's p, where drop
        // centres and radii are compared.
        return new(uv.X * picture, uv.Y);
    }

    /// <summary>
    /// Uploads this frame's state and draws the picture through the scene's shader.
    /// </summary>
    public override unsafe void Draw(in LiveDraw draw)
    {
        // Time and rain reach the shader already wrapped at 4096, which is what its whole-turn
        // phases rely on.
        var uniform = new Uniforms
        {
            View = new Vector4(draw.Aspect, PictureAspect, Time, Reaction),
            Music = new Vector4(flare, glow, middle, top),
            Rain = new Vector4((float)rain, surge, 0, 0)
        };
        // Copies each slot as x, y, radius, age, the order the shader reads as d.xy, d.z and d.w.
        for (int i = 0; i < Slots; i++)
        {
            uniform.Drops[i * 4] = drops[i].X; uniform.Drops[i * 4 + 1] = drops[i].Y;
            uniform.Drops[i * 4 + 2] = drops[i].Z; uniform.Drops[i * 4 + 3] = drops[i].W;
        }
        // The buffer has to be filled before DrawPicture binds it for this frame.
        Gpu.Set(uniforms, in uniform);
        DrawPicture(in draw, uniforms);
    }

    /// <summary>
    /// Releases this scene's buffer before the base class releases its own resources.
    /// </summary>
    public override void Dispose() { uniforms.Dispose(); base.Dispose(); }
}
