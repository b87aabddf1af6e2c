/*
 * Each frame, Step turns the music levels into capped, smoothed bands, a flare that jumps to the
 * kick and then decays, a damped spring called the throb, up to four ripples, and several wrapped
 * phases. Most of those phases advance by a logical time that runs faster with the middle band and
 * the flare. Draw packs that state, plus a slow sinusoidal sway for the stars, into one constant
 * buffer and has the base draw the picture once with the fragment shader. The fragment shader
 * warps the picture's uv round the hole, then adds the flow, clumps, strands, streaks, moved stars
 * and the photon ring. Step must run before Draw for the values to be current, and the buffer
 * lives from the constructor to Dispose.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using Needle.Live;
using Vortice.Direct3D11;

namespace Needle.Rendering.Live.Scenes;

/// <summary>
/// LiveBlackHole.jpg, alive (one HLSL pass): the gas going round the hole (the picture read twice, drifting
/// round it near and along the flat disk further out, the second faded in as the first fades out), brighter
/// clumps and fine strands of gas turning round the ring (the inner ones faster), streaks running along the
/// flat disk, the picture's stars (skipped where its gas is and at its edges) drifting — faster near the hole,
/// swung round it the way its lens bends their light — and twinkling with the treble; the photon ring at the
/// shadow's edge, a bright spot on it and a fainter one across it, flaring with each kick; the coming side
/// brighter with the middle and the kick, the whole disk glowing with the bass; beats ripple out from the
/// hole (`reaction` turns the ripples and the flashes off), and the camera breathes in towards the hole
/// across a minute. What a screen of another shape keeps: the shadow and its ring.
/// </summary>
public sealed class BlackHole : LivePainting
{
    /// <summary>
    /// The vertex shader builds one screen-covering triangle from SV_VertexID: ids 0, 1 and 2 give
    /// p = (0,0), (2,0) and (0,2). The fragment shader works in q, measured in shadow radii, so r =
    /// 1 is the shadow's edge and the photon ring peaks at 1.07. A ripple's crest sits at radius
    /// 1.15 + 4.5·age and is dropped once its age reaches 1.6, at about 8.35 radii. The flow's two
    /// reads are half a cycle apart, and each is weighted by a triangle on its phase. At p0 = 0 or
    /// 1 the weight w0 is 0, so the read whose offset jumps when the flow wraps is hidden.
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
        """ + LiveShaders.VoxelNoise + LivePainting.Shared + """
        cbuffer HoleU : register(b0) {
            float4 view, music, hole, spin, sway, rippleAge, rippleSize;
        };

        static const float2 Centre = float2(0.6548, 0.5434);
        static const float Shadow = 0.1027;
        static const float Band = 0.5822;
        // what a screen of another shape keeps: the shadow and its ring
        static const float4 Subject = float4(0.505, 0.30, 0.815, 0.79);

        // the picture's uv to a place round the hole (in the shadow's radii, x and y alike) and back
        float2 hole_q(float2 uv) { return (uv - Centre) * float2(1.0, 1.0 / view.y) / Shadow; }
        float2 hole_uv(float2 q) { return Centre + q * Shadow * float2(1.0, view.y); }

        // where there is gas (the picture's light, blurred)
        float hole_gas(float2 uv) { return smoothstep(0.03, 0.14, painting_luma(pic.SampleLevel(ps, uv, 5.0).rgb)); }

        // the picture's stars at `uv` alone: what is brighter than round it (the mip three steps down is the picture
        // 8 times smaller, a star gone from it), away from the gas and from the picture's edges
        float3 hole_stars(float2 uv) {
            float3 here = pic.Sample(ps, uv).rgb, around = pic.SampleLevel(ps, uv, 3.0).rgb;
            float2 edge = min(uv, 1.0 - uv);
            float keep = (1.0 - smoothstep(0.01, 0.06, hole_gas(uv))) * smoothstep(0.0, 0.01, min(edge.x, edge.y));
            return max(here - around - 0.02, 0.0) * keep;
        }

        // value noise that comes round after `period` cells along x (so a pattern laid round the hole by its angle
        // has no seam where atan2 jumps)
        float hole_noise(float2 p, int period) {
            float2 i = floor(p), f = p - i;
            int2 c = int2(i);
            int x0 = ((c.x % period) + period) % period, x1 = (x0 + 1) % period;
            float2 u = f * f * (3.0 - 2.0 * f);
            return lerp(lerp(liveHash(int2(x0, c.y)), liveHash(int2(x1, c.y)), u.x),
                        lerp(liveHash(int2(x0, c.y + 1)), liveHash(int2(x1, c.y + 1)), u.x), u.y);
        }

        // fine strands of gas laid round the hole, long along the orbit and thin across it, turned by `turn`
        float hole_strands(float angle, float r, float turn) {
            float a = (angle + turn) * (28.0 / 6.2831853);
            return hole_noise(float2(a, r * 22.0), 28) * 0.65 + hole_noise(float2(a * 2.0 + 7.0, r * 47.0), 56) * 0.35;
        }

        float4 hole_fragment(FilmOut i) : SV_Target {
            float2 uv = painting_cover(i.uv, view.x, view.y, Subject);
            float clock = view.z, reaction = view.w;
            float flare = music.x, bass = music.y, middle = music.z, top = music.w;
            float2 q = hole_q(uv);
            // the camera breathes in towards the hole and back over a minute; each beat swells space round it
            // (what is near the hole is drawn from nearer still: it bulges out and settles back)
            float r0 = length(q);
            float breathe = 0.012 * (1.0 - cos(clock * 6.2831853 / 64.0));
            q *= 1.0 - breathe - hole.w * 0.03 * exp(-r0 * r0 / 9.0) * reaction;
            // the beats' ripples running out from the hole: space pushed out and in as each crest passes
            float ages[4] = { rippleAge.x, rippleAge.y, rippleAge.z, rippleAge.w };
            float sizes[4] = { rippleSize.x, rippleSize.y, rippleSize.z, rippleSize.w };
            float r1 = length(q), push = 0.0, crest = 0.0;
            [unroll] for (int j = 0; j < 4; j++) {
                float t = ages[j];
                if (t >= 1.6) continue;
                float d = (r1 - (1.15 + 4.5 * t)) / 0.35;
                float a = sizes[j] * (1.0 - t / 1.6) * reaction * exp(-d * d);
                push += d * a;
                crest += a;
            }
            q -= q / max(r1, 0.5) * push * 0.15;
            float r = length(q);
            float angle = atan2(q.y, q.x);
            // where the gas runs: round the hole near it (over the top to the left, under it to the right), along
            // the flat disk further out — its near edge to the right, its far edge to the left
            float bandQ = (Band - Centre.y) / view.y / Shadow;
            float across = q.y - bandQ;
            float band = exp(-across * across / 0.09);
            float2 circling = float2(q.y, -q.x) / max(r, 0.001);
            float2 along = float2(tanh(across / 0.12), 0.0);
            float near = smoothstep(2.3, 1.5, r) * (1.0 - 0.7 * band);
            // (not normalised: the blend slows to nothing where the two runs meet, on the disk's midline and in
            // front of the shadow, instead of flipping there — 25.11.2026, review: a seam and a swirl)
            float2 run = lerp(along, circling, near) / sqrt(max(r, 1.0));
            // only the gas flows: the stars stay where they are (they move on their own below)
            float2 here = hole_uv(q);
            float gas = hole_gas(here);
            float span = 0.11 * gas;
            // the flow: the picture read twice, each drifting along the run, each faded in as the other fades out
            float p0 = hole.x, p1 = frac(hole.x + 0.5);
            float w0 = 1.0 - abs(2.0 * p0 - 1.0);
            float2 at0 = hole_uv(q - run * (p0 - 0.5) * span), at1 = hole_uv(q - run * (p1 - 0.5) * span);
            // (with the place's own gradients: a fast change of the run between two pixels never picks a blurry mip)
            float2 gx = ddx(here), gy = ddy(here);
            float3 c = pic.SampleGrad(ps, at0, gx, gy).rgb * w0 + pic.SampleGrad(ps, at1, gx, gy).rgb * (1.0 - w0);
            // brighter clumps going round the ring
            float clump = pow(0.5 + 0.5 * cos(angle + hole.y), 8.0) + 0.6 * pow(0.5 + 0.5 * cos(2.0 * angle - hole.z + 1.3), 10.0);
            float onRing = exp(-(r - 1.35) * (r - 1.35) / 0.12) * (1.0 - 0.5 * band);
            c *= 1.0 + clump * onRing * gas * (0.25 + 0.35 * middle * reaction);
            // the strands turning round the ring, the inner ones faster
            float ringZone = smoothstep(0.98, 1.15, r) * smoothstep(2.7, 1.7, r) * (1.0 - 0.6 * band) * gas;
            float strands = lerp(hole_strands(angle, r, spin.x), hole_strands(angle, r, spin.y), smoothstep(1.25, 1.8, r));
            c *= 1.0 + ringZone * (strands - 0.45) * (0.75 + 0.3 * middle * reaction);
            // streaks running along the flat disk: its near edge (below the line) to the right, its far edge left
            float diskZone = band * smoothstep(1.05, 1.8, abs(q.x)) * gas;
            float2 streak = float2(q.x * 3.0, across * 28.0);
            float toRight = noise(streak - liveDrift(spin.w, 0.9, -1.5707963));
            float toLeft = noise(streak - liveDrift(spin.w, 0.9, 1.5707963) + 31.7);
            c *= 1.0 + diskZone * (lerp(toLeft, toRight, 0.5 + 0.5 * tanh(across / 0.12)) - 0.45) * 0.6;
            // the stars: taken out where the picture has them and put back where they've drifted to — the drift
            // faster near the hole and swung round it, as its lens bends their light; behind the shadow and the gas
            // they're gone
            c = max(c - hole_stars(here), 0.0);
            float lens = 1.0 + 1.8 / (r * r + 0.4);
            float s = sway.z * exp(-(r - 1.2) * (r - 1.2) / 2.5), cs = cos(s), sn = sin(s);
            float2 from = float2(q.x * cs - q.y * sn, q.x * sn + q.y * cs) - sway.xy * lens;
            float2 there = hole_uv(from);
            float h = liveHash(int2(floor(there * float2(2688.0, 1520.0) / 3.0)));
            float twinkle = 0.5 + 0.5 * sin(clock * (6.2831853 / 4096.0) * (600.0 + floor(h * 1400.0)) + h * 40.0);
            c += hole_stars(there) * (1.0 + (twinkle * 1.7 - 0.75) * (0.7 + 0.6 * top * reaction));
            float3 colour = painting_unfilm(c);
            // the coming side brighter with the middle and the kick, the whole disk glowing with the bass — as light,
            // past the picture's, so the film's curve rolls it off instead of the picture's whites flattening
            colour *= 1.0 + gas * (smoothstep(0.5, -3.0, q.x) * (0.08 * middle + 0.14 * flare) + 0.08 * bass) * reaction;
            // the ripples' crests light the gas they pass (as light too: no flat white)
            colour *= 1.0 + crest * gas * 0.22;
            // the photon ring at the shadow's edge, thin, a bright spot (and a fainter one across) running round it,
            // flaring with each kick
            float ring = exp(-(r - 1.07) * (r - 1.07) / 0.0012);
            float spot = pow(0.5 + 0.5 * cos(angle + spin.z), 6.0) + 0.5 * pow(0.5 + 0.5 * cos(angle + spin.z + 3.1415927), 6.0);
            colour += float3(1.0, 0.72, 0.42) * ring * (0.1 + 0.55 * spot + 1.0 * flare * reaction + 0.15 * bass * reaction);
            return float4(colour, 1.0);
        }
        """;

    /// <summary>
    /// The constant buffer is created in the constructor and released in Dispose.
    /// </summary>
    readonly ID3D11Buffer uniforms;
    /// <summary>
    /// Each phase is wrapped as it advances, so the float it becomes in Draw stays small and keeps
    /// its precision.
    /// </summary>
    double clock, flow, swirl, swirl2, innerTurn, outerTurn, ringTurn, diskClock;
    /// <summary>
    /// The bands are capped at 1.3 before smoothing. The flare decays every frame but never falls
    /// below the current kick.
    /// </summary>
    float bass, bassAverage, middle, top, flare;
    /// <summary>
    /// The throb is a spring's displacement and velocity; the shader reads it as hole.w to swell
    /// space near the hole.
    /// </summary>
    float throb, throbSpeed;
    /// <summary>
    /// beats holds the last beat count seen, to detect a new beat. nextRipple cycles through 0 to 3
    /// over the four ripple slots.
    /// </summary>
    int beats, nextRipple;
    // the beats' ripples: each running out from the hole and settling (`reaction` lets them out or keeps them in)
    float sinceThrob = 10;
    /// <summary>
    /// Ages start at 10, which is past the shader's 1.6 cutoff, so no ripple shows until a beat
    /// throws one.
    /// </summary>
    readonly float[] rippleAge = { 10, 10, 10, 10 }, rippleSize = new float[4];

    /// <summary>
    /// The layout is sequential so the fields land in the cbuffer's float4 order. Seven Vector4s
    /// make 112 bytes, a multiple of 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Uniforms
    {
        public Vector4 View, Music, Hole, Spin, Sway;
        public Vector4 RippleAge, RippleSize;
    }

    /// <summary>
    /// The base is given the scene's name, its picture, the shader source and the fragment entry
    /// point.
    /// </summary>
    public BlackHole(LiveGpu gpu) : base(gpu, "blackhole", "LiveBlackHole.jpg", Source, "hole_fragment")
    {
        // The buffer is sized from the Uniforms struct and filled fresh in every Draw.
        uniforms = gpu.Constants<Uniforms>();
    }

    public override FilmLook Look
    {
        // Starts from the base look and changes only the glow settings.
        get { var look = base.Look; look.Glow = 0.4f; look.GlowFrom = 0.9f; return look; }
    }

    public override void Step(Needle.Live.LiveLevels levels, float dt)
    {
        // f is dt expressed in frames, and it scales the per-frame rates below.
        float f = LiveScene.Frames(dt);
        // The bands are capped at 1.3 so that a loud passage can't run the effects away.
        LiveMath.Follow(ref bass, MathF.Min(levels.Bass, 1.3f), 0.92f, f);
        LiveMath.Follow(ref middle, MathF.Min(levels.Mid, 1.3f), 0.96f, f);
        LiveMath.Follow(ref top, MathF.Min(levels.Treble, 1.3f), 0.9f, f);
        // the kick: the bass over its slow average, plus a fresh beat
        float fresh = 0f;
        // A change in the beat count marks a new beat. Half its strength is added to the kick on
        // that one frame only.
        if (levels.Beats != beats) { fresh = levels.BeatStrength * 0.5f; beats = levels.Beats; }
        // The slow bass average moves 2% of the way per frame. The rate is capped at 1, so a very
        // long frame sets it equal rather than overshooting.
        bassAverage += (bass - bassAverage) * MathF.Min(1, 0.02f * f);
        // Example: with bass 0.6 and average 0.4, 0.6 − 0.42 = 0.18, times 2.4 is 0.432, and
        // 0.432^1.2 ≈ 0.365. Any fresh beat is added to that, and the sum is capped at 1.3.
        float kick = MathF.Min(1.3f, MathF.Pow(MathF.Max(0, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + fresh);
        float lastFlare = flare;
        // The flare keeps 88% per frame and jumps straight up whenever the kick is higher.
        flare = MathF.Max(flare * MathF.Pow(0.88f, f), kick);
        // a beat throws a ripple out from the hole (no more often than every 0.22 s)
        sinceThrob += dt;
        // A ripple is thrown on a fresh beat, or when flare times Reaction rises through 0.3.
        // Either way it waits until at least 0.22 s have passed since the last throw.
        if ((fresh > 0 || (flare * Reaction > 0.3f && lastFlare * Reaction <= 0.3f)) && sinceThrob > 0.22f)
        {
            sinceThrob = 0;
            // The size is clamped to 0.2 to 1.3. With Reaction at 0 the size is still 0.2, but the
            // shader multiplies it by reaction, so the ripple stays hidden.
            float size = MathF.Min(1.3f, MathF.Max(0.2f, flare * Reaction));
            // Each throw kicks the spring's velocity, so bigger beats swell space further.
            throbSpeed += 7.5f * size;
            // The newest ripple overwrites the oldest slot in turn.
            rippleAge[nextRipple] = 0;
            rippleSize[nextRipple] = size;
            nextRipple = (nextRipple + 1) % rippleAge.Length;
        }
        // Ages run in scene time, scaled by Speed, and stop at 10 so they never grow without
        // bound.
        for (int i = 0; i < rippleAge.Length; i++) rippleAge[i] = MathF.Min(10, rippleAge[i] + dt * Speed);
        // the crest settles with a spring (in small steps, so a long frame doesn't over-fly it)
        float left = dt;
        // The spring has stiffness 55 and damping 7.4: about 7.4 rad/s, with a damping ratio near
        // 0.5, so it overshoots once and settles. Steps of at most 1/120 s keep it stable; a 0.05
        // s frame takes about six steps.
        while (left > 0)
        {
            float s = MathF.Min(left, 1f / 120);
            // Velocity is updated before position, which keeps the small-step integration steady.
            throbSpeed += (-55 * throb - 7.4f * throbSpeed) * s;
            throb += throbSpeed * s;
            left -= s;
        }
        // by logical time, so a beat makes the gas flow on, not jump
        var logical = dt * Speed * (1 + 0.9 * middle * Reaction + 2.2 * flare * Reaction);
        // flow stays in 0 to 1; the shader reads it as p0 and offsets it by half for the second
        // read.
        flow = (flow + logical * 0.3) % 1;
        // The two clump phases turn at different rates, so the clumps drift against each other.
        swirl = (swirl + logical * 0.32) % (2 * Math.PI);
        swirl2 = (swirl2 + logical * 0.21) % (2 * Math.PI);
        // The inner strands turn faster than the outer ones, and the shader blends between the two
        // across r from 1.25 to 1.8.
        innerTurn = (innerTurn + logical * 0.5) % (2 * Math.PI);
        outerTurn = (outerTurn + logical * 0.3) % (2 * Math.PI);
        // The ring's spot runs on scene time plus the flare, not on logical time, so the middle
        // band doesn't speed it up.
        ringTurn = (ringTurn + dt * Speed * (0.9 + 3.0 * flare * Reaction)) % (2 * Math.PI);
        // the disk's clock runs by logical time (drift speeds are in turns per its 4096 s wrap)
        diskClock = (diskClock + logical) % 4096;
        // The clock wraps at 1e6 to stay bounded.
        clock = (clock + dt * Speed) % 1e6;
        // Time wraps every 4096 s. The shader's twinkle uses a whole number of cycles per 4096 s,
        // and the breathing period of 64 s divides 4096, so both run on without a jump at the
        // wrap.
        Time = (float)(clock % 4096);
    }

    public override void Draw(in LiveDraw d)
    {
        // The star sway runs on the unwrapped clock, with periods of 97, 131 and 73 s, so its
        // pattern seldom repeats.
        double t = clock;
        // The sky offset is in shadow radii. The shader scales it by the lens factor 1 + 1.8/(r² +
        // 0.4), which is about 2.29 at r = 1, so stars near the hole move furthest.
        Vector2 sky = new Vector2((float)(0.35 * Math.Sin(t * 2 * Math.PI / 97)),
                                  (float)(0.12 * Math.Sin(t * 2 * Math.PI / 131 + 1)));
        // This is the swing angle in radians, ±0.22. The shader weights it most near r = 1.2.
        float sway = (float)(0.22 * Math.Sin(t * 2 * Math.PI / 73 + 0.4));
        // The fields go in the same order as the cbuffer's float4s. View carries the screen's
        // aspect, the picture's aspect, the wrapped Time and Reaction.
        Gpu.Set(uniforms, new Uniforms
        {
            View = new Vector4(d.Aspect, PictureAspect, Time, Reaction),
            Music = new Vector4(flare, bass, middle, top),
            Hole = new Vector4((float)flow, (float)swirl, (float)swirl2, throb),
            Spin = new Vector4((float)innerTurn, (float)outerTurn, (float)ringTurn, (float)diskClock),
            Sway = new Vector4(sky.X, sky.Y, sway, 0),
            RippleAge = new Vector4(rippleAge[0], rippleAge[1], rippleAge[2], rippleAge[3]),
            RippleSize = new Vector4(rippleSize[0], rippleSize[1], rippleSize[2], rippleSize[3]),
        });
        // The filled buffer is handed to the base to draw with.
        DrawPicture(d, uniforms);
    }

    public override void Dispose()
    {
        // The scene's own buffer is released first, then the base's resources.
        uniforms.Dispose();
        base.Dispose();
    }
}
