namespace Needle.Rendering.Live.Scenes;

using System.Numerics;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Needle.Live;

/// <summary>
/// INK BLOOM: ink blooming in a thin layer of dark water on black.
///
/// The water is a 2D grid fluid in the manner of Stam's "Real-Time Fluid Dynamics for Games". Each step
/// keeps its curls up (vorticity confinement) and pulls it towards a drifting curl-noise current. Heavy ink
/// sinks, and each bloom adds its push. Jacobi iterations of the pressure make the water divergence-free,
/// with walls at the edges, and then the water carries itself. The ink is carried by the water plus a fine
/// curl noise. It is MacCormack-sharpened and kept within its neighbours' range, spreads a little, fades,
/// and is poured in by the blooms.
///
/// The music: blooms open on beats and on flares of the bass, at most one every 0.3 s, and a quiet page
/// still gets one every few seconds. Each opens away from where the last few opened. Now and then one falls
/// down the sheet as a drop. Its size follows its strength and shrinks as the page fills with ink.
/// </summary>
public sealed partial class InkBloom : LiveScene
{
    const int GridHeight = 160; // the water's grid, in cells down the screen
    const int DyeMaxHeight = 900; // the ink's texture height at most
    const int JacobiSteps = 20; // pressure iterations per water step
    const float MaxStep = 1.0f / 30f; // the water's step
    const int MaxCatchUp = 600; // water steps at most per frame
    const float SoftwareStep = 1f / 15f; // the water's step on a software renderer
    const int StepsPerFrame = 3; // play time banked per frame at most, in water steps

    const int Slots = 8; // blooms the shaders read
    const float PushTime = 0.5f; // a bloom's push into the water, in seconds
    const float PourTime = 0.55f; // and the ink it pours

    const float InkLife = 7f; // the ink load's decay time
    const float FreshLife = 1.3f; // the cap on the music's levels
    const float LoadTarget = 5f; // the ink load above which new blooms come smaller

    /// <summary>
    /// The shader source is compiled once per entry point in the constructor. The cbuffer InkU
    /// layout must match Uniforms field for field, and the 8-slot bloom arrays must match Slots and
    /// the 32-float fixed buffers (8 slots of four floats each).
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
    cbuffer InkU : register(b0) {
        float4 grid, dyeSize, flow, keep, music, inkA, inkB, inkC, more;
        float4 bloomA[8], bloomB[8], bloomC[8];
    };

    static const float PushTime = 0.5, PourTime = 0.55;

    Texture2D vel : register(t0);
    Texture2D ink : register(t1);
    Texture2D aux : register(t2);
    Texture2D aux2 : register(t3);
    SamplerState ls : register(s0);
    SamplerState ms : register(s1);

    // a place on the screen in screen heights (x across, y down) and back
    float2 ink_q(float2 uv) { return float2(uv.x * grid.z, uv.y); }
    // a velocity (screen heights a second) as a step in uv over `h` seconds
    float2 ink_step(float2 v, float h) { return v * h * float2(1.0 / grid.z, 1.0); }

    // gradient noise (-0.7…0.7) on liveHash's integer corners, so it stays as random however far it drifts
    float2 ink_dir(int2 c) { float a = liveHash(c) * 6.2831853; return float2(cos(a), sin(a)); }
    float ink_noise(float2 p) {
        float2 i = floor(p), f = p - i;
        int2 c = int2(i);
        float2 u = f * f * f * (f * (f * 6.0 - 15.0) + 10.0);
        float a = dot(ink_dir(c), f), b = dot(ink_dir(c + int2(1, 0)), f - float2(1, 0));
        float d = dot(ink_dir(c + int2(0, 1)), f - float2(0, 1)), e = dot(ink_dir(c + int2(1, 1)), f - 1.0);
        return lerp(lerp(a, b, u.x), lerp(d, e, u.x), u.y);
    }

    // The current: the curl of three layers of noise drifting different ways (so it changes shape, not only
    // slides), round circles that close when its clock comes round. Divergence-free, so the pressure leaves it be.
    float ink_stream(float2 q) {
        float t = flow.x;
        return ink_noise(q * 1.3 + liveDrift(t, 0.013, 0.6))
             + 0.5 * ink_noise(q * 2.7 + liveDrift(t, 0.021, 2.9) + 7.3)
             + 0.25 * ink_noise(q * 5.3 + liveDrift(t, 0.034, 4.4) + 2.1);
    }
    float2 ink_current(float2 q) {
        const float e = 0.01;
        float n = ink_stream(q + float2(0, e)) - ink_stream(q - float2(0, e));
        float m = ink_stream(q + float2(e, 0)) - ink_stream(q - float2(e, 0));
        return float2(n, -m) / (2.0 * e) * flow.z;
    }

    // The small eddies (26.11.2026): a 2D fluid's own curls grow into big spirals (its energy runs to large
    // scales, the other way from water's), which read as marbled paint; ink in real water frays into fine wisps
    // and silky threads. So the ink is carried by the grid's motion plus a fine curl noise — stronger where the
    // water moves, as Kim et al.'s wavelet turbulence scales it, so still water stays still.
    float ink_fine_stream(float2 q) {
        float t = flow.x;
        return ink_noise(q * 9.0 + liveDrift(t, 0.22, 1.7)) + 0.3 * ink_noise(q * 17.0 + liveDrift(t, 0.37, 3.9) + 5.5);
    }
    float2 ink_swirl(FilmOut i) : SV_Target {
        float2 v = vel.SampleLevel(ls, i.uv, 0).xy;
        float2 q = ink_q(i.uv);
        const float e = 0.004;
        float n = ink_fine_stream(q + float2(0, e)) - ink_fine_stream(q - float2(0, e));
        float m = ink_fine_stream(q + float2(e, 0)) - ink_fine_stream(q - float2(e, 0));
        float2 fine = float2(n, -m) / (2.0 * e) / 15.0;
        return v + fine * (0.015 + 0.35 * length(v)) * more.x;
    }

    // the curl of the water's motion, per cell
    float ink_curl(FilmOut i) : SV_Target {
        float2 t = grid.xy, uv = i.uv;
        float L = vel.SampleLevel(ls, uv - float2(t.x, 0), 0).y, R = vel.SampleLevel(ls, uv + float2(t.x, 0), 0).y;
        float T = vel.SampleLevel(ls, uv - float2(0, t.y), 0).x, B = vel.SampleLevel(ls, uv + float2(0, t.y), 0).x;
        return 0.5 * ((R - L) - (B - T));
    }

    // The forces on the water this step: the curls kept up (vorticity confinement), the pull towards the
    // current, heavy ink sinking, and each bloom's push — out along its petals and on along its way.
    float2 ink_force(FilmOut i) : SV_Target {
        float2 uv = i.uv, t = grid.xy;
        float h = grid.w;
        float2 v = vel.SampleLevel(ls, uv, 0).xy;
        float L = aux.SampleLevel(ls, uv - float2(t.x, 0), 0).x, R = aux.SampleLevel(ls, uv + float2(t.x, 0), 0).x;
        float T = aux.SampleLevel(ls, uv - float2(0, t.y), 0).x, B = aux.SampleLevel(ls, uv + float2(0, t.y), 0).x;
        float C = aux.SampleLevel(ls, uv, 0).x;
        float2 n = 0.5 * float2(abs(R) - abs(L), abs(B) - abs(T));
        n /= length(n) + 1e-5;
        v += float2(n.y, -n.x) * C * flow.y * h;
        float2 q = ink_q(uv);
        v = lerp(v, ink_current(q), keep.z);
        float4 here = ink.SampleLevel(ms, uv, 2.0);
        v.y += flow.w * (here.r + here.g + here.b) * h;
        // A bloom pushes as a fan of two to four jets out of its middle, round its way: each jet is a blob of
        // moving water, which the pressure turns into a pair of curls running on — a mushroom cap, as a drop of
        // ink makes — so the bloom unfolds in rolled petals. (A push straight out all round would be squeezed
        // away by the pressure; lobes of one drew the ink out into a star.)
        [loop] for (int k = 0; k < 8; k++) {
            float4 a = bloomA[k], b = bloomB[k], c = bloomC[k];
            if (a.z < 0.0 || a.z >= PushTime) continue;
            float r = b.z;
            float x = a.z / PushTime;
            // (a falling drop's push goes with it, slowing as it goes)
            float2 d = q - a.xy - b.xy * a.w * (1.0 - (1.0 - x) * (1.0 - x));
            if (dot(d, d) > r * r * 4.0) continue;
            float env = smoothstep(0.0, 0.1, x) * (1.0 - x) * (1.0 - x) * 3.4 / PushTime;
            float way = atan2(b.y, b.x);
            int jets = (int)c.w;
            [loop] for (int j = 0; j < jets; j++) {
                float f = jets > 1 ? j / (jets - 1.0) - 0.5 : 0.0;
                float ang = way + f * 2.3 + (liveHash(int2(int(c.z * 97.0), j)) - 0.5) * 0.6;
                float2 dir = float2(cos(ang), sin(ang));
                float2 at = d - dir * r * 0.35;
                float g = exp(-dot(at, at) / (r * r * 0.12));
                v += dir * g * b.w * (0.75 + 0.5 * liveHash(int2(int(c.z * 31.0), j + 7))) * env * h;
            }
        }
        return v;
    }

    // how much the water would squeeze, per cell (walls at the screen's edges)
    float ink_divergence(FilmOut i) : SV_Target {
        float2 t = grid.xy, uv = i.uv;
        float2 C = vel.SampleLevel(ls, uv, 0).xy;
        float L = vel.SampleLevel(ls, uv - float2(t.x, 0), 0).x, R = vel.SampleLevel(ls, uv + float2(t.x, 0), 0).x;
        float T = vel.SampleLevel(ls, uv - float2(0, t.y), 0).y, B = vel.SampleLevel(ls, uv + float2(0, t.y), 0).y;
        if (uv.x - t.x < 0.0) L = -C.x;
        if (uv.x + t.x > 1.0) R = -C.x;
        if (uv.y - t.y < 0.0) T = -C.y;
        if (uv.y + t.y > 1.0) B = -C.y;
        return 0.5 * ((R - L) + (B - T));
    }

    float ink_jacobi_at(float2 uv, float scale) {
        float2 t = grid.xy;
        float L = aux.SampleLevel(ls, uv - float2(t.x, 0), 0).x, R = aux.SampleLevel(ls, uv + float2(t.x, 0), 0).x;
        float T = aux.SampleLevel(ls, uv - float2(0, t.y), 0).x, B = aux.SampleLevel(ls, uv + float2(0, t.y), 0).x;
        return ((L + R + T + B) * scale - aux2.SampleLevel(ls, uv, 0).x) * 0.25;
    }
    float ink_jacobi_first(FilmOut i) : SV_Target { return ink_jacobi_at(i.uv, keep.w); }
    float ink_jacobi(FilmOut i) : SV_Target { return ink_jacobi_at(i.uv, 1.0); }

    // the pressure's push taken off: what's left doesn't squeeze
    float2 ink_project(FilmOut i) : SV_Target {
        float2 t = grid.xy, uv = i.uv;
        float L = aux.SampleLevel(ls, uv - float2(t.x, 0), 0).x, R = aux.SampleLevel(ls, uv + float2(t.x, 0), 0).x;
        float T = aux.SampleLevel(ls, uv - float2(0, t.y), 0).x, B = aux.SampleLevel(ls, uv + float2(0, t.y), 0).x;
        return vel.SampleLevel(ls, uv, 0).xy - 0.5 * float2(R - L, B - T);
    }

    // the water carried by itself
    float2 ink_advect(FilmOut i) : SV_Target {
        float2 v = vel.SampleLevel(ls, i.uv, 0).xy;
        return vel.SampleLevel(ls, i.uv - ink_step(v, grid.w), 0).xy;
    }

    // the ink carried a step
    float4 ink_dye_forward(FilmOut i) : SV_Target {
        float2 v = vel.SampleLevel(ls, i.uv, 0).xy;
        return ink.SampleLevel(ls, i.uv - ink_step(v, grid.w), 0);
    }

    // What the blooms pour this step at `q`: each a soft round pour with a grain of fine noise in it (which the
    // water then draws out into silky threads), its inks shading across it.
    float4 ink_source(float2 q) {
        float4 s = 0.0;
        [loop] for (int k = 0; k < 8; k++) {
            float4 a = bloomA[k], b = bloomB[k], c = bloomC[k];
            if (a.z < 0.0 || a.z >= PourTime) continue;
            float x = a.z / PourTime;
            // a drop that opens out as it goes on its way, longer along it (a falling drop's shape), not a ball
            // of ink set down at once
            float fall = saturate(a.z / PushTime);
            float2 d = q - a.xy - b.xy * (b.z * 0.4 * x + a.w * (1.0 - (1.0 - fall) * (1.0 - fall)));
            // (a falling drop thin as it goes, leaving its stem, opening only as it slows)
            float r = b.z * (a.w > 0.0 ? 0.22 + 0.78 * x * x : 0.3 + 0.7 * sqrt(x));
            float along = dot(d, b.xy), across = dot(d, float2(-b.y, b.x));
            float dd = (along * along * 0.45 + across * across * 1.3) / (r * r);
            if (dd > 6.0) continue;
            float env = smoothstep(0.0, 0.06, x) * (1.0 - x) * (1.0 - x) * 3.1 / PourTime;
            float g = exp(-dd * 2.2);
            float2 p = (q - a.xy) / b.z * 2.0 + c.z;
            float grain = saturate(0.6 + 1.1 * (ink_noise(p) + 0.45 * ink_noise(p * 2.3 + 3.3)));
            float hue = clamp(c.x + 0.9 * ink_noise(p * 0.45 + 11.0), 0.0, 2.0);
            float3 w = float3(saturate(1.0 - hue), saturate(1.0 - abs(hue - 1.0)), saturate(hue - 1.0));
            float m = c.y * g * grain * env * grid.w;
            s += float4(w * m, m);
        }
        return s;
    }

    // The ink's step (MacCormack, as Selle et al. have it): the forward step's error, measured by stepping its
    // result back, half taken off; kept within the four values it came from, so it can't ring. Then it fades
    // (fresh ink's glow faster), the edges take it away, and the blooms pour.
    float4 ink_dye(FilmOut i) : SV_Target {
        float2 uv = i.uv;
        float2 s = ink_step(vel.SampleLevel(ls, uv, 0).xy, grid.w);
        float4 ahead = aux.SampleLevel(ls, uv, 0);
        float4 back = aux.SampleLevel(ls, uv + s, 0);
        float4 now = ink.SampleLevel(ls, uv, 0);
        float4 r = ahead + 0.5 * (now - back);
        float2 at = (uv - s) * dyeSize.zw - 0.5;
        int2 c = int2(floor(at)), top = int2(dyeSize.zw) - 1;
        float4 a = ink.Load(int3(clamp(c, 0, top), 0)), b = ink.Load(int3(clamp(c + int2(1, 0), 0, top), 0));
        float4 d = ink.Load(int3(clamp(c + int2(0, 1), 0, top), 0)), e = ink.Load(int3(clamp(c + int2(1, 1), 0, top), 0));
        r = clamp(r, min(min(a, b), min(d, e)), max(max(a, b), max(d, e)));
        // ink spreads a little as it goes (it diffuses): the four neighbours a texel and a half out, mixed in slowly
        float2 o = dyeSize.xy * 1.5;
        float4 round_ = (ink.SampleLevel(ls, uv + float2(o.x, 0), 0) + ink.SampleLevel(ls, uv - float2(o.x, 0), 0)
                       + ink.SampleLevel(ls, uv + float2(0, o.y), 0) + ink.SampleLevel(ls, uv - float2(0, o.y), 0)) * 0.25;
        r = lerp(r, round_, saturate(more.z * grid.w));
        r *= float4(keep.xxx, keep.y);
        float2 q = ink_q(uv);
        // (the bottom's band wider: ink sinks, and the taskbar sits there)
        float edge = min(min(q.x, grid.z - q.x), min(q.y * 1.6, (1.0 - q.y) * 0.8));
        r *= lerp(1.0 - 2.5 * grid.w, 1.0, smoothstep(0.0, 0.1, edge));
        // ink that drifts far from the middle fades sooner: the cloud keeps black water round it, as the
        // picture has it, however long the music goes on
        float away = length((uv - float2(0.5, 0.46)) / float2(0.46, 0.5));
        r *= 1.0 - smoothstep(0.62, 1.1, away) * 1.4 * grid.w;
        return max(r + ink_source(q), 0.0);
    }

    // a field of the old screen's shape carried into the new one's (InkBloom.Carry): the middles together, the
    // same size in screen heights; clear water beyond the old screen's sides
    float4 ink_carry(FilmOut i) : SV_Target {
        float2 uv = float2((i.uv.x - 0.5) * more.w + 0.5, i.uv.y);
        if (uv.x < 0.0 || uv.x > 1.0) return 0.0;
        return ink.SampleLevel(ls, uv, 0);
    }

    float ink_total(float2 uv, float level) { return dot(ink.SampleLevel(ms, uv, level).rgb, 1.0); }

    float3 ink_hue(float4 d) {
        return (d.r * inkA.rgb + d.g * inkB.rgb + d.b * inkC.rgb) / max(d.r + d.g + d.b, 1e-4);
    }

    // The picture: each ink's colour by how much of it there is, thin ink dim and see-through, thick ink deep.
    // Older ink is seen softer (it has spread, and reads as further back), fresh ink crisp and a little
    // brighter. Light comes from above and to the left: what lies between a point and the light shades it (the
    // ink's density summed a few steps towards the light), so the billows' tops are lit and their undersides
    // dark, as a cloud in water is; behind it all a soft haze of its own light in the water.
    float4 ink_show(FilmOut i) : SV_Target {
        float2 uv = i.uv;
        float4 d0 = ink.SampleLevel(ms, uv, 0.0), d1 = ink.SampleLevel(ms, uv, 1.0), d2 = ink.SampleLevel(ms, uv, 2.0);
        float rho2 = d2.r + d2.g + d2.b;
        float fresh = saturate(d2.a / max(rho2, 1e-3) * 1.4);
        float4 d = lerp(d1, d0, 0.55 + 0.45 * fresh);
        float rho = d.r + d.g + d.b;
        float3 hue = ink_hue(d);
        // the fine threads a little stronger than the haze round them
        float detail = clamp((d0.r + d0.g + d0.b) / max(rho2, 1e-3), 0.0, 1.8);
        float2 toLight = float2(-0.45, -0.75) * float2(1.0 / grid.z, 1.0) * 0.022;
        float between = 0.0;
        [unroll] for (int k = 1; k <= 5; k++) between += ink_total(uv + toLight * k, 2.0 + k * 0.3);
        float shade = exp(-between * more.y);
        float light = 0.3 + 0.95 * shade;
        float dens = 1.0 - exp(-rho * 1.2);
        // the folds inside the cloud, where a sheet of ink turns and is seen edge on: a little lighter (not at its
        // outer edge, which would draw an outline)
        float2 t = dyeSize.xy * 2.0;
        float gx = ink_total(uv + float2(t.x, 0), 1.0) - ink_total(uv - float2(t.x, 0), 1.0);
        float gy = ink_total(uv + float2(0, t.y), 1.0) - ink_total(uv - float2(0, t.y), 1.0);
        float fold = (1.0 - exp(-length(float2(gx, gy)) * 1.5)) * smoothstep(0.3, 0.75, dens);
        float3 c = hue * (dens * light * (0.85 + 0.25 * detail) * 1.3 + fold * 0.3 * shade) * (1.0 + 0.7 * fresh + 0.12 * music.y);
        // the light inside the cloud, scattered: its soft body under the sharp threads
        float rhoSoft = d2.r + d2.g + d2.b;
        c += ink_hue(d2) * (1.0 - exp(-rhoSoft * 1.1)) * (0.25 + 0.2 * shade);
        c += lerp(hue, 1.0, 0.35) * pow(dens, 4.0) * 0.15 * shade;
        // light scattered in the water round the thick of it, near and far
        float4 near = ink.SampleLevel(ms, uv, 3.0), far = ink.SampleLevel(ms, uv, 4.6);
        c += ink_hue(near) * (1.0 - exp(-(near.r + near.g + near.b) * 0.9)) * 0.16;
        c += ink_hue(far) * (1.0 - exp(-(far.r + far.g + far.b) * 0.8)) * 0.1;
        // the water: black, the faintest blue where light comes down from above
        c += float3(0.002, 0.004, 0.010) * (1.2 - uv.y);
        return float4(c, 1.0);
    }
    """;

    readonly ID3D11VertexShader fullscreen;
    readonly ID3D11PixelShader curlPixel, forcePixel, divergencePixel, jacobiFirstPixel, jacobiPixel, projectPixel;
    readonly ID3D11PixelShader advectPixel, swirlPixel, dyeForwardPixel, dyePixel, showPixel, carryPixel;
    readonly ID3D11Buffer uniforms;
    Water? water;
    /// <summary>
    /// This starts at 16:9 so that blooms seeded before the first Draw can be stretched to the real
    /// aspect in Prepare.
    /// </summary>
    float aspect = 16f / 9f; // the screen this water was prepared for (Prepare rebuilds on a change)
    /// <summary>
    /// This holds more blooms than the shaders read (Slots). A bloom banked ahead of the water
    /// waits here with a negative age until its time comes.
    /// </summary>
    readonly Bloom[] blooms = new Bloom[64];
    int bloomCount;
    readonly Vector2[] lastAt = new Vector2[3]; // where the last few blooms opened (choosing the next)
    int lastIndex;
    /// <summary>
    /// The fixed seed makes the same levels give the same sequence of blooms.
    /// </summary>
    readonly System.Random rng = new(26);
    float sinceBeat = 10f;
    int sinceDrop;          // blooms since a falling one
    float sinceOwnBeat = 10f;
    double clock, flowClock; // play seconds and the current's
    float pending;            // play seconds of water still to step
    float bass, bassAverage, middle, top, flare;
    int beats;
    float inkLoad;
    Vector3 inkColourA, inkColourB, inkColourC;
    Vector3 targetA, targetB, targetC; // and what SetPalette says they should reach, so a change eases
                                       // across about a second instead of stepping

    public static LiveScene Make(LiveGpu gpu) => new InkBloom(gpu);

    public InkBloom(LiveGpu gpu) : base(gpu)
    {
        fullscreen = gpu.Vertex("inkbloom", Source, "film_fullscreen");
        curlPixel = gpu.Pixel("inkbloom", Source, "ink_curl");
        forcePixel = gpu.Pixel("inkbloom", Source, "ink_force");
        divergencePixel = gpu.Pixel("inkbloom", Source, "ink_divergence");
        jacobiFirstPixel = gpu.Pixel("inkbloom", Source, "ink_jacobi_first");
        jacobiPixel = gpu.Pixel("inkbloom", Source, "ink_jacobi");
        projectPixel = gpu.Pixel("inkbloom", Source, "ink_project");
        advectPixel = gpu.Pixel("inkbloom", Source, "ink_advect");
        swirlPixel = gpu.Pixel("inkbloom", Source, "ink_swirl");
        dyeForwardPixel = gpu.Pixel("inkbloom", Source, "ink_dye_forward");
        dyePixel = gpu.Pixel("inkbloom", Source, "ink_dye");
        showPixel = gpu.Pixel("inkbloom", Source, "ink_show");
        carryPixel = gpu.Pixel("inkbloom", Source, "ink_carry");
        uniforms = gpu.Constants<Uniforms>();
        (targetA, targetB, targetC) = Inks(LivePalette.Plain);
        (inkColourA, inkColourB, inkColourC) = (targetA, targetB, targetC);
        // Seed runs after the palette is set because Spawn reads nothing from the colours, but it
        // does need aspect, clock and rng ready.
        Seed();
    }

    /// <summary>
    /// Each first bloom is spawned with pending set to its delay, so its Age starts at minus that
    /// many seconds. With pending = 6, the first Draw then steps six seconds of water, which is 180
    /// steps at 1/30 s and under MaxCatchUp. The blooms open 0, 1.4, 2.9, 4.1 and 5.3 s into it.
    /// </summary>
    void Seed()
    {
        // the first blooms, opening over the first few seconds of water (stepped at the first Draw)
        bloomCount = 0;
        inkLoad = 0;
        foreach (var (ago, strength) in new[] { (0f, 1f), (1.4f, 0.7f), (2.9f, 0.9f), (4.1f, 0.55f), (5.3f, 0.8f) })
        {
            pending = ago;
            Spawn(strength);
        }
        // This must be more than the last delay (5.3), or that bloom would still be waiting when
        // the first frame is shown.
        pending = 6;
    }

    /// <summary>
    /// The film look's values are positional and only read by the base scene; the first one is the
    /// pour time, so the film's own timing follows each bloom's pour.
    /// </summary>
    public override FilmLook Look => new(
        PourTime, 0.5f, 0.18f, 0.6f, 0.016f, 1f,
        1.06f,
        0.15f, 0.85f);

    public override bool UsesMultisampling => false;

    public override void SetPalette(LivePalette palette)
    {
        (targetA, targetB, targetC) = Inks(palette);
    }

    static (Vector3 a, Vector3 b, Vector3 c) Inks(LivePalette p)
    {
        // Each colour is scaled so its largest channel equals `to`, so that every palette's inks
        // are equally bright. The 0.05 floor keeps a black colour from dividing by zero. For
        // example, (0.2, 0.4, 0.1) scaled to 0.9 becomes (0.45, 0.9, 0.225).
        static Vector3 Even(Vector3 c, float to) =>
            c * (to / MathF.Max(0.05f, MathF.Max(c.X, MathF.Max(c.Y, c.Z))));
        return p == LivePalette.Plain
            ? (new(0.64f, 0.20f, 0.92f), new(0.14f, 0.26f, 0.95f), new(0.08f, 0.74f, 0.7f))
            : (Even(p.Second, 0.88f), Even(p.Base, 0.9f), Even(Vector3.Lerp(p.Base, p.Light, 0.35f), 0.82f));
    }

    float Uniform(float from, float to) => from + (float)rng.NextDouble() * (to - from);
    /// <summary>
    /// This is the sum of three uniforms, which is roughly bell-shaped, divided by 1.7, so it stays
    /// within about ±1.76.
    /// </summary>
    float Gauss() => (Uniform(-1, 1) + Uniform(-1, 1) + Uniform(-1, 1)) / 1.7f;

    /// <summary>
    /// This keeps a place at least `margin` screen heights from either side. When the screen is
    /// narrower than two margins, no such place exists, so the middle is used instead.
    /// </summary>
    float Across(float x, float margin) => aspect > 2 * margin
        ? Math.Clamp(x, margin, aspect - margin) : aspect / 2; // a screen narrower than the margins: its middle

    void Spawn(float strength)
    {
        // A strength of 1.4 (the most Step passes) gives strong = 1.
        float strong = LiveMath.Saturate(strength / 1.4f);
        double play = clock;
        // the middle the blooms open round, drifting slowly
        Vector2 at = new(aspect * (0.5f + 0.08f * (float)Math.Sin(play * 2 * Math.PI / 83)),
            0.43f + 0.04f * (float)Math.Sin(play * 2 * Math.PI / 61 + 1));
        // of a few candidates, the one furthest from the last few places a bloom opened
        Vector2 opening = at;
        Vector2 direction = Vector2.UnitY;
        float bestDistance = -1;
        for (int attempt = 0; attempt < 5; attempt++)
        {
            Vector2 opens, way;
            if (rng.NextDouble() < 0.65)
            {
                // on a ring round the middle, heading out
                float angle = Uniform(0, 6.2831855f);
                way = new(MathF.Cos(angle), MathF.Sin(angle));
                // The ring is stretched to 1.25 across and 0.8 down, so on a 0.14 to 0.22 radius
                // it reaches about 0.28 wide and 0.18 tall.
                opens = at + way * Uniform(0.14f, 0.22f) * new Vector2(1.25f, 0.8f); // rows are shorter than columns
            }
            else
            {
                // near the middle, heading away from it and a little down
                opens = at + new Vector2(Gauss() * 0.14f, Gauss() * 0.07f);
                way = opens - at + new Vector2(0, 0.05f);
                // The 0.0001 floor keeps a place right on the middle, where way is (0, 0.05), from
                // dividing by zero.
                way /= MathF.Max(0.0001f, way.Length());
            }
            opens = new(Across(opens.X, 0.30f), Math.Clamp(opens.Y, 0.2f, 0.64f));
            float clear = float.MaxValue; // the nearest of the last few places
            // lastAt starts at (0,0) for unused entries, so early candidates are scored against
            // the top-left corner as well.
            foreach (var place in lastAt) clear = MathF.Min(clear, Vector2.Distance(place, opens));
            if (clear > bestDistance) { bestDistance = clear; opening = opens; direction = way; }
        }
        // lastAt is a ring buffer, so the oldest of the three places is overwritten.
        lastAt[lastIndex] = opening; lastIndex = (lastIndex + 1) % lastAt.Length;
        Vector2 heading = direction + new Vector2(0, 0.7f); // tilted a touch downwards: the ink falls through water
        // Atan2 takes (X, Y) here, and Way below is built as (sin, cos), so this swap is
        // consistent and the angle is measured from straight down. The jitter is Gaussian, at most
        // about ±0.88 rad.
        float heading2 = MathF.Atan2(heading.X, heading.Y) + Gauss() * 0.5f;
        float travel = 0;
        int petals = rng.Next(2, 5);
        // A drop comes only after at least four ordinary blooms, and then with a 1-in-4 chance on
        // each, so drops stay rare. Its heading is near straight down, with one or two jets.
        if (sinceDrop >= 4 && rng.NextDouble() < 0.25)
        {
            // now and then a drop, falling down the sheet from above the middle
            sinceDrop = 0;
            travel = Uniform(0.16f, 0.24f);
            opening = new(Across(at.X + Gauss() * 0.25f, 0.4f), MathF.Max(0.1f, at.Y - 0.3f));
            heading2 = Gauss() * 0.25f; petals = rng.Next(1, 3);
        }
        else sinceDrop++;
        // This is the ratio of LoadTarget to the current load, clamped to 0.2 to 1. A load of 10
        // gives 0.5, so the radius factor falls to 0.8 and the amount factor to 0.7. The 0.01
        // floor keeps an empty page from dividing by zero.
        float loadFacing = Math.Clamp(LoadTarget / MathF.Max(0.01f, inkLoad), 0.2f, 1f); // smaller on an inky page
        float radius = (0.06f + 0.1f * strong) * (0.6f + 0.4f * loadFacing);
        float amount = (1.4f + 0.8f * strong) * (0.4f + 0.6f * loadFacing);
        // The load counts ink by amount times area. A full-strength bloom on an empty page has
        // amount 2.2 and radius 0.16, which adds 2.2 × 0.0256 / 0.01 ≈ 5.6, already past
        // LoadTarget. This is what makes the next few blooms come smaller.
        inkLoad += amount * radius * radius / 0.01f; // what its ink adds to the page's load
        // the hue by where it opens, across a slowly turning way through the middle
        float facing = (float)(play * 2 * Math.PI / 237) + 0.35f;
        Vector2 wayAhead = new(MathF.Cos(facing), MathF.Sin(facing) * 0.6f);
        // This is 1 at the middle and moves by 1 for every 0.12 screen heights along wayAhead.
        // Clamped to 0 to 2, it picks among the three inks.
        float ahead = Math.Clamp(1 + Vector2.Dot(opening - at, wayAhead) / 0.12f, 0, 2);
        float hue = rng.NextDouble() < 0.8 ? MathF.Round(ahead) : rng.Next(3); // mostly that one, sometimes a random one
        hue = Math.Clamp(hue + Uniform(-0.25f, 0.25f), 0, 2);
        var bloom = new Bloom
        {
            At = opening,
            Way = new(MathF.Sin(heading2), MathF.Cos(heading2)),
            Age = -pending,
            Radius = radius,
            Push = 0.25f + 0.4f * strong,
            Hue = hue,
            Amount = amount,
            Seed = Uniform(0, 50),
            Petals = petals,
            Travel = travel
        };
        // Dropping the oldest keeps the array in order of creation, which the compaction at the
        // end of Substep relies on.
        if (bloomCount == blooms.Length)
        {
            // full: the oldest goes
            Array.Copy(blooms, 1, blooms, 0, blooms.Length - 1);
            bloomCount--;
        }
        blooms[bloomCount++] = bloom;
    }

    public override void Step(LiveLevels levels, float dt)
    {
        // Frames converts dt into a count of frames, so that the per-frame follow rates below hold
        // at any frame rate.
        float frames = Frames(dt);
        LiveMath.Follow(ref bass, MathF.Min(levels.Bass, FreshLife), 0.92f, frames);
        LiveMath.Follow(ref middle, MathF.Min(levels.Mid, FreshLife), 0.97f, frames);
        LiveMath.Follow(ref top, MathF.Min(levels.Treble, FreshLife), 0.9f, frames);
        float beatPush = 0f; // the music's own beat
        // A beat is detected as a change in the beat counter, not by its value, so a beat is never
        // counted twice and none is lost between frames.
        if (levels.Beats != beats) { beatPush = levels.BeatStrength * 0.5f; beats = levels.Beats; }
        bassAverage += (bass - bassAverage) * MathF.Min(1f, 0.02f * frames);
        // A flare is bass more than 5% above its slow average, scaled and raised to the power 1.2.
        // For example, a bass excess of 0.2 gives 0.48^1.2 ≈ 0.41, to which a beat's push is
        // added. The result is capped at FreshLife.
        float next = MathF.Min(FreshLife, MathF.Pow(MathF.Max(0, bass - bassAverage * 1.05f) * 2.4f, 1.2f)
                                          + beatPush);
        float before = flare;
        flare = MathF.Max(flare * MathF.Pow(0.9f, frames), next);
        float playSeconds = dt * Speed;
        // play time banked for Draw's water steps: a few steps a frame, and no more than Draw can catch up
        float step = Gpu.Software ? SoftwareStep : StepsPerFrame * MaxStep;
        // The bank never holds more than MaxCatchUp steps (20 s), since Draw steps at most that
        // many and then drops the rest.
        float headroom = MathF.Max(0, MaxCatchUp * MaxStep - pending);
        float buy = MathF.Min(MathF.Min(playSeconds, step), headroom);
        pending += buy;
        // The clocks wrap at 4096 s, which is where liveDrift's circles close (its angle is
        // t·2π/4096). The current therefore keeps the same shape across the wrap, instead of
        // jumping.
        clock = (clock + playSeconds) % 4096;
        Time = (float)clock;
        flowClock = (flowClock + playSeconds * (1 + 0.6 * middle * Reaction)) % 4096; // the current hurries with the middle
        // The ink load decays with the water time actually banked, not with dt, so that it tracks
        // the ink the fading shaders take away.
        float step2 = MathF.Exp(-buy / InkLife);
        inkLoad *= step2;
        sinceBeat += dt; sinceOwnBeat += dt;
        // A bloom is triggered either by a beat or by the flare rising through 0.3 on this frame,
        // not by the flare staying above it. Both triggers share the 0.3 s spacing.
        if (beatPush > 0 || (flare * Reaction > 0.3f && before * Reaction <= 0.3f))
        {
            if (sinceBeat > 0.3f)
            {
                sinceBeat = 0;
                Spawn(Math.Clamp(flare * Reaction, 0.25f, 1.4f));
            }
        }
        else if (sinceBeat > 3 && sinceOwnBeat > 2.6f)
        {
            // a quiet page still gets a bloom every few seconds
            sinceOwnBeat = 0;
            Spawn(Uniform(0.45f, 0.8f));
        }
        // The colours ease by a fraction of the remaining gap each frame, about 2.5%, so they
        // close most of a palette change within about a second.
        float follow = MathF.Min(1, 0.025f * frames); // about a second to change
        inkColourA += (targetA - inkColourA) * follow;
        inkColourB += (targetB - inkColourB) * follow;
        inkColourC += (targetC - inkColourC) * follow;
    }

    // The water's fields follow the screen's size and shape — the filmed ink shows each screen entire:
    // the other dimensions scale with the height, the width with the aspect. A width that moves resamples
    // the fields' middles to the new one (bleeding out past the old screen's sides is clear water)
    Water Prepare(in LiveDraw d)
    {
        const int dyeMax = DyeMaxHeight;
        // The grid is 160 cells high and its width follows the aspect: 16:9 gives 284 cells. The
        // 16-cell floor keeps a tall, thin screen usable.
        int gridWidth = Math.Max(16, (int)MathF.Round(GridHeight * d.Aspect));
        // The ink's height follows the screen, clamped to 200 to 900 texels. Only a change in
        // these sizes rebuilds the water, not a change in the screen's pixel size alone.
        int dyeHeight = Math.Clamp(d.Height, 200, dyeMax);
        int dyeWidth = Math.Max(16, (int)MathF.Round(dyeHeight * d.Aspect));
        if (water != null && water.GridWidth == gridWidth && water.DyeWidth == dyeWidth
                && water.DyeHeight == dyeHeight) return water;
        var old = water;
        var fresh = new Water(Gpu.Device, gridWidth, dyeWidth, dyeHeight);
        // New textures start undefined, so every field is cleared to zero (still water, no
        // pressure, no ink) before anything reads it.
        foreach (var field in fresh.All) d.Context.ClearRenderTargetView(field.Target, new Color4());
        float wider = d.Aspect / aspect;
        if (old == null)
        {
            // the first fields: the places chosen for the old aspect stretched across the new one
            for (int b = 0; b < bloomCount; b++) blooms[b].At.X *= wider;
            for (int b = 0; b < lastAt.Length; b++) lastAt[b].X *= wider;
        }
        else
        {
            Carry(d.Context, old, fresh, wider);
            // This is half the change in width, in screen heights. Going from 16:9 to 4:3 gives
            // (1.333 − 1.778) / 2 ≈ −0.22, matching the carry shader's centred remap.
            float shift = (d.Aspect - aspect) / 2; // the centre stays (the old screen's shape sits in the new one)
            for (int b = 0; b < bloomCount; b++) blooms[b].At.X += shift;
            for (int b = 0; b < lastAt.Length; b++) lastAt[b].X += shift;
            // The old fields are disposed only after Carry has drawn from them.
            old.Dispose();
        }
        aspect = d.Aspect;
        // Render targets are unbound before GenerateMips, so the ink texture is not also bound for
        // output. The mips are built now so that the sinking and the picture read valid levels,
        // even if no step runs.
        d.Context.OMSetRenderTargets((ID3D11RenderTargetView?)null);
        d.Context.GenerateMips(fresh.InkA.View);
        water = fresh;
        return fresh;
    }

    // A field of the old screen's shape carried into the new one's: its middle in the new one's middle,
    // the same size in screen heights; clear water where the new one reaches beyond the old one's sides.
    void Carry(ID3D11DeviceContext c, Water from, Water to, float wider)
    {
        // Block is built with a step of 0 and the old aspect, because the carry samples the old
        // field in the old field's own coordinates.
        var block = Block(to, 0, aspect);
        // The shader maps the new u to (u − 0.5) × wider + 0.5 in the old field. With wider = 1.5,
        // the new edge lands at −0.25 and is read as clear water.
        block.More.W = wider; // how much wider the new screen is
        Gpu.Set(uniforms, in block);
        c.VSSetShader(fullscreen);
        c.PSSetShader(carryPixel);
        c.PSSetConstantBuffer(0, uniforms);
        c.PSSetSampler(0, Gpu.Linear);
        // Velocity and pressure are carried at grid size, and ink at its own size. Curl,
        // divergence and swirl are remade every step, so they are not carried.
        var port = new Viewport(0, 0, to.GridWidth, GridHeight);
        foreach (var (source, target, viewport) in new (Field f, Field t, Viewport p)[]
        { (from.VelocityA, to.VelocityA, port), (from.PressureA, to.PressureA, port),
          (from.InkA, to.InkA, new Viewport(0, 0, to.DyeWidth, to.DyeHeight)) })
        {
            // The source is bound to slot 1 (ink) for all three fields, because that is the only
            // texture ink_carry reads.
            Into(c, target, viewport); c.PSSetShaderResource(1, source.View);
            c.Draw(3, 0);
        }
        // This unbinds the fields, so none is still bound for reading when it next becomes a
        // render target.
        Unbind(c);
    }

    /// <summary>
    /// One water step. The order matters: the curl reads the velocity before forces are added; the
    /// forces write VelocityB, so VelocityA can still be read; the projection writes back into
    /// VelocityA; the ink is carried by that divergence-free velocity; and the water advects itself
    /// last.
    /// </summary>
    void Substep(ID3D11DeviceContext c, Water water, float dt)
    {
        var block = Block(water, dt, aspect);
        Gpu.Set(uniforms, in block);
        var port = new Viewport(0, 0, water.GridWidth, GridHeight);
        var dyePort = new Viewport(0, 0, water.DyeWidth, water.DyeHeight);
        // the curl
        Into(c, water.Curl, port);
        c.PSSetShader(curlPixel);
        c.PSSetShaderResource(0, water.VelocityA.View);
        c.Draw(3, 0);
        // the forces
        Into(c, water.VelocityB, port);
        c.PSSetShader(forcePixel);
        c.PSSetShaderResource(0, water.VelocityA.View);
        c.PSSetShaderResource(1, water.InkA.View);
        c.PSSetShaderResource(2, water.Curl.View);
        c.Draw(3, 0);
        // VelocityB is read next as a texture, so it is unbound from the pixel slots before the
        // divergence pass.
        Unbind(c);
        // the squeeze, and the pressure relaxed against it
        Into(c, water.Divergence, port);
        c.PSSetShader(divergencePixel);
        c.PSSetShaderResource(0, water.VelocityB.View);
        c.Draw(3, 0);
        // The pressure is never cleared between steps. The first iteration starts from the last
        // step's pressure, scaled by keep.w, so 20 iterations go further than they would from
        // zero. After each pass the pair is swapped, so PressureA always holds the newest
        // pressure.
        for (int i = 0; i < JacobiSteps; i++)
        {
            Into(c, water.PressureB, port);
            c.PSSetShader(i == 0 ? jacobiFirstPixel : jacobiPixel);
            c.PSSetShaderResource(2, water.PressureA.View);
            c.PSSetShaderResource(3, water.Divergence.View);
            c.Draw(3, 0);
            (water.PressureA, water.PressureB) = (water.PressureB, water.PressureA);
        }
        // Here VelocityA is overwritten while VelocityB, already holding the forces, is read. This
        // is why the forces went into B.
        Into(c, water.VelocityA, port);
        c.PSSetShader(projectPixel);
        c.PSSetShaderResource(0, water.VelocityB.View);
        c.PSSetShaderResource(2, water.PressureA.View);
        c.Draw(3, 0);
        Unbind(c);
        // the velocity the ink is carried by, with the fine eddies
        Into(c, water.Swirl, new Viewport(0, 0, water.GridWidth * 2, GridHeight * 2));
        c.PSSetShader(swirlPixel);
        c.PSSetShaderResource(0, water.VelocityA.View);
        c.Draw(3, 0);
        Unbind(c);
        // the ink: a forward step, then the corrected one
        Into(c, water.InkHalf, dyePort);
        c.PSSetShader(dyeForwardPixel);
        c.PSSetShaderResource(0, water.Swirl.View);
        c.PSSetShaderResource(1, water.InkA.View);
        c.Draw(3, 0);
        Into(c, water.InkB, dyePort);
        c.PSSetShader(dyePixel);
        c.PSSetShaderResource(0, water.Swirl.View);
        c.PSSetShaderResource(1, water.InkA.View);
        c.PSSetShaderResource(2, water.InkHalf.View);
        c.Draw(3, 0);
        Unbind(c);
        (water.InkA, water.InkB) = (water.InkB, water.InkA);
        // the ink's mips, read by the sinking and the picture
        c.OMSetRenderTargets((ID3D11RenderTargetView?)null);
        c.GenerateMips(water.InkA.View);
        // the water carries itself
        Into(c, water.VelocityB, port);
        c.PSSetShader(advectPixel);
        c.PSSetShaderResource(0, water.VelocityA.View);
        c.Draw(3, 0);
        Unbind(c);
        (water.VelocityA, water.VelocityB) = (water.VelocityB, water.VelocityA);
        // the blooms age; the spent ones go
        for (int i = 0; i < bloomCount; i++) blooms[i].Age += dt;
        int kept = 0;
        // A bloom is kept until PourTime (0.55 s), which is past PushTime (0.5 s), so both its
        // push and its pour complete. The survivors keep their order.
        for (int i = 0; i < bloomCount; i++) if (blooms[i].Age < PourTime) blooms[kept++] = blooms[i];
        bloomCount = kept;
    }

    static void Into(ID3D11DeviceContext c, Field field, Viewport port)
    {
        c.OMSetRenderTargets(field.Target);
        c.RSSetViewport(port);
    }

    static void Unbind(ID3D11DeviceContext c)
    {
        // This clears slots t0 to t3, all that the shaders bind, so no field is bound for reading
        // when it next becomes a render target.
        for (uint i = 0; i < 4; i++) c.PSSetShaderResource(i, null);
    }

    public override void Draw(in LiveDraw d)
    {
        var water = Prepare(in d);
        var c = d.Context;
        c.VSSetShader(fullscreen);
        c.PSSetConstantBuffer(0, uniforms);
        c.PSSetSampler(0, Gpu.Linear);
        c.PSSetSampler(1, Gpu.Mip);
        int steps = 0;
        // Draw's step must be the same one Step banked for, or the banked time would take a
        // different number of passes.
        float step = Gpu.Software ? SoftwareStep : MaxStep;
        while (pending > 0.0001f && steps < MaxCatchUp)
        {
            float dt = MathF.Min(pending, step);
            Substep(c, water, dt);
            pending -= dt;
            steps++;
        }
        // Any time left after MaxCatchUp steps is dropped rather than carried over, so one slow
        // frame cannot snowball into more steps the next.
        pending = 0;
        d.Bind();
        // The picture uses the screen's actual aspect and a step of 0. The state is set again
        // after d.Bind, because the substeps changed the targets, shaders and resources.
        var block = Block(water, 0, d.Aspect);
        Gpu.Set(uniforms, in block);
        c.VSSetShader(fullscreen);
        c.PSSetShader(showPixel);
        c.PSSetConstantBuffer(0, uniforms);
        c.PSSetSampler(0, Gpu.Linear);
        c.PSSetSampler(1, Gpu.Mip);
        c.PSSetShaderResource(1, water.InkA.View);
        c.Draw(3, 0);
        Unbind(c);
    }

    public override void Dispose()
    {
        // The water's textures are freed here. The compiled shaders belong to the LiveGpu that
        // made them.
        water?.Dispose();
        water = null;
        uniforms.Dispose();
        base.Dispose();
    }

    sealed class Field : IDisposable
    {
        public readonly ID3D11Texture2D Texture;
        public readonly ID3D11RenderTargetView Target;
        public readonly ID3D11ShaderResourceView View;

        public Field(ID3D11Device device, Format format, int width, int height, bool mips)
        {
            // The mip count is 1 + log2(max − 1). For an ink height of 900 and a width of 1600,
            // that is 1 + log2(1599) = 11 levels.
            Texture = device.CreateTexture2D(new Texture2DDescription(format, (uint)width, (uint)height, 1,
                (uint)(mips ? 1 + BitOperations.Log2((uint)(Math.Max(width, height) - 1)) : 1),
                BindFlags.ShaderResource | BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None, 1, 0,
                mips ? ResourceOptionFlags.GenerateMips : ResourceOptionFlags.None));
            Target = device.CreateRenderTargetView(Texture);
            View = device.CreateShaderResourceView(Texture);
        }

        /// <summary>
        /// The views are released before the texture they refer to.
        /// </summary>
        public void Dispose() { View.Dispose(); Target.Dispose(); Texture.Dispose(); }
    }

    /// <summary>
    /// The constants for one pass over <paramref name="water"/>: a step of <paramref name="dt"/> seconds (0 for
    /// the passes that only read), the screen's aspect, the current, the inks and the newest blooms.
    /// </summary>
    unsafe Uniforms Block(Water water, float dt, float screenAspect)
    {
        var u = new Uniforms
        {
            Grid = new Vector4(1f / water.GridWidth, 1f / GridHeight, screenAspect, dt),
            Dye = new Vector4(1f / water.DyeWidth, 1f / water.DyeHeight, water.DyeWidth, water.DyeHeight),
            Flow = new Vector4((float)flowClock, 0.35f, 0.25f, 0.02f),
            // the ink's colour fades over about a minute and its freshness over a second and a half
            Keep = new Vector4(MathF.Exp(-dt / 60f), MathF.Exp(-dt / 1.5f), MathF.Min(1, 0.05f * dt), 0.8f),
            Music = new Vector4(flare, bass, middle, top),
            InkA = new Vector4(inkColourA, 1), InkB = new Vector4(inkColourB, 1), InkC = new Vector4(inkColourC, 1),
            More = new Vector4(1, 1.5f, 0.5f, 1),
        };
        // the newest blooms; a slot without one is skipped by its negative age
        int first = Math.Max(0, bloomCount - Slots);
        for (int k = 0; k < Slots; k++)
        {
            bool has = first + k < bloomCount;
            var b = has ? blooms[first + k] : default;
            u.BloomA[k * 4] = b.At.X; u.BloomA[k * 4 + 1] = b.At.Y; u.BloomA[k * 4 + 2] = has ? b.Age : -1; u.BloomA[k * 4 + 3] = b.Travel;
            u.BloomB[k * 4] = b.Way.X; u.BloomB[k * 4 + 1] = b.Way.Y; u.BloomB[k * 4 + 2] = b.Radius; u.BloomB[k * 4 + 3] = b.Push;
            u.BloomC[k * 4] = b.Hue; u.BloomC[k * 4 + 1] = b.Amount; u.BloomC[k * 4 + 2] = b.Seed; u.BloomC[k * 4 + 3] = b.Petals;
        }
        return u;
    }

    /// <summary>
    /// The A/B fields are plain fields, not readonly, because Substep swaps them after each pass.
    /// All is rebuilt on every call, so it always lists the current objects, and Dispose frees each
    /// texture once.
    /// </summary>
    sealed class Water(ID3D11Device device, int gridWidth, int dyeWidth, int dyeHeight) : IDisposable
    {
        public Field VelocityA = new(device, Format.R16G16_Float, gridWidth, GridHeight, false);
        public Field VelocityB = new(device, Format.R16G16_Float, gridWidth, GridHeight, false);
        public Field PressureA = new(device, Format.R32_Float, gridWidth, GridHeight, false);
        public Field PressureB = new(device, Format.R32_Float, gridWidth, GridHeight, false);
        public readonly Field Divergence = new(device, Format.R32_Float, gridWidth, GridHeight, false);
        public readonly Field Curl = new(device, Format.R16_Float, gridWidth, GridHeight, false);
        public readonly Field Swirl = new(device, Format.R16G16_Float, gridWidth * 2, GridHeight * 2, false);
        public Field InkA = new(device, Format.R16G16B16A16_Float, dyeWidth, dyeHeight, true);
        public Field InkB = new(device, Format.R16G16B16A16_Float, dyeWidth, dyeHeight, true);
        public readonly Field InkHalf = new(device, Format.R16G16B16A16_Float, dyeWidth, dyeHeight, false);
        public readonly int GridWidth = gridWidth, DyeWidth = dyeWidth, DyeHeight = dyeHeight;
        public Field[] All => [VelocityA, VelocityB, PressureA, PressureB, Divergence, Curl, Swirl,
            InkA, InkB, InkHalf];
        public void Dispose() { foreach (var field in All) field.Dispose(); }
    }

    struct Bloom
    {
        public Vector2 At;   // where it opens, in screen heights
        public Vector2 Way;  // the way it pushes and pours
        /// <summary>
        /// A negative age is skipped by both shader loops (a.z &lt; 0), so a waiting bloom neither
        /// pushes nor pours.
        /// </summary>
        public float Age;    // seconds since it opened (negative: still to open)
        public float Radius; // of its ink (in screen heights)
        public float Push;   // the force it puts into the water
        public float Hue;    // its ink's hue, 0…2 across the three inks
        public float Amount; // how much ink it pours
        public float Seed;
        public float Petals; // its jets
        public float Travel; // a falling drop's fall (0 for any other bloom)
    }

    /// <summary>
    /// The field order and sizes must match the cbuffer InkU in the shader: nine float4s, then
    /// three arrays of 8 float4s.
    /// </summary>
    unsafe struct Uniforms
    {
        public Vector4 Grid;  // texel size, the screen's aspect, the step
        public Vector4 Dye;   // ink texel size, width and height in pixels
        public Vector4 Flow;  // the current's clock, curl confinement, the current's strength, sinking
        public Vector4 Keep;  // the ink's fade (colour, freshness), the pull to the current, the first Jacobi scale
        public Vector4 Music;
        public Vector4 InkA, InkB, InkC; // the three inks' colours
        public Vector4 More;  // fine eddies, shading, spreading, the carry's widening
        public fixed float BloomA[32]; // per bloom: place, age, fall
        public fixed float BloomB[32]; // way, radius, push
        public fixed float BloomC[32]; // hue, amount, seed, jets
    }
}
