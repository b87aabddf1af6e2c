/*
 * Animates one painting to the music. Step smooths the bass, middle and treble levels and builds a
 * flare from bass kicks and counted beats, with a slower glow beside it. It also starts light
 * waves in a ring of four slots and advances the phases the shader moves by. Draw packs that state
 * into one constant buffer each frame and draws the picture with it, so Step's values reach the
 * screen only at the next Draw. The buffer belongs to this class and is freed before the base.
 */
using System;
using System.Numerics;
using Needle.Rendering.Live;
using Vortice.Direct3D11;
using Needle.Live;

namespace Needle.Rendering.Live.Scenes;

/// <summary>
/// _Glass hand_ — one film drawn over <c>LiveGlassHand.jpg</c> by a full-screen HLSL fragment. Inside the
/// sphere its light swirls round, seen twice turned a little apart. On the beats, waves of light run out
/// from the sphere and from the wrist, and the sky's lines and the lake's ripples catch them. The sphere's
/// light on the glass round it and its own glow breathe with the bass. On the glass hand and arm the
/// background stands still.
/// </summary>
public sealed class GlassHand : LivePainting
{
    private struct Uniforms
    {
        /// <summary>
        /// These are five Vector4s in the same order as the shader's cbuffer HandU (view, music,
        /// hand, waveAge, waveSize). Reordering fields here without changing the HLSL changes what
        /// each register means.
        /// </summary>
        public Vector4 View, Music, Hand;
        public Vector4 WaveAge, WaveSize;
    }

    private readonly ID3D11Buffer uniforms;
    private double clock, swirl, flow, drift;
    /// <summary>
    /// sinceBeat starts at 10 so the first wave is not held back by the .22 second gap between
    /// waves.
    /// </summary>
    private float bass, bassAverage, middle, top, flare, glow, sinceBeat = 10;
    private int beats, nextWave;
    /// <summary>
    /// Ages start at 10, past the 2.2 lifetime both Step and the shader use, so every slot starts
    /// free and the shader skips it.
    /// </summary>
    private readonly float[] waveAge = [10, 10, 10, 10];
    /// <summary>
    /// Each slot's strength, set when its wave starts and scaling that wave's brightness in the
    /// shader.
    /// </summary>
    private readonly float[] waveSize = new float[4];

    public GlassHand(LiveGpu gpu) : base(gpu, "glasshand", "LiveGlassHand.jpg", Source, "hand_fragment") =>
        uniforms = gpu.Constants<Uniforms>();

    public override FilmLook Look { get { var look = base.Look; look.Glow = .5f; look.GlowFrom = .7f; look.Vignette = .15f; return look; } }

    public override void Step(LiveLevels levels, float dt)
    {
        var frames = LiveScene.Frames(dt);
        // Each level is capped at 1.3 before it is followed, so a loud spike cannot push the
        // shader's inputs further.
        LiveMath.Follow(ref bass, MathF.Min(levels.Bass, 1.3f), .94f, frames);
        LiveMath.Follow(ref middle, MathF.Min(levels.Mid, 1.3f), .96f, frames);
        LiveMath.Follow(ref top, MathF.Min(levels.Treble, 1.3f), .9f, frames);
        var isBeat = 0f;
        // Beats is a running count. Any change, even by more than one, counts as a single beat
        // this step, worth half its strength.
        if (levels.Beats != beats)
        {
            isBeat = levels.BeatStrength * .5f;
            beats = levels.Beats;
        }
        // A slow mean of the bass, closing 2% of the gap per frame, that a kick has to rise above.
        bassAverage += (bass - bassAverage) * MathF.Min(1f, .02f * frames);
        // The kick is bass above 105% of its mean, scaled by 2.4 and raised to 1.2, plus the beat.
        // For example, bass .8 against a mean of .5 gives (.8 − .525) × 2.4 = .66, then .66^1.2 ≈
        // .61; with a beat of strength 1 that becomes 1.11, still under the 1.3 cap.
        var kick = MathF.Min(1.3f, MathF.Pow(MathF.Max(0, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + isBeat);
        var was = flare;
        // Flare jumps up to any larger kick and otherwise decays by .88 per frame, so after 10
        // frames a flare of 1 has fallen to about .28.
        flare = MathF.Max(flare * MathF.Pow(.88f, frames), kick);
        // Glow rises at rate 6 but falls at rate 2, so it swells quickly with the bass and fades
        // slowly.
        glow += (bass - glow) * MathF.Min(1f, dt * (bass > glow ? 6 : 2));
        sinceBeat += dt;
        // A wave starts on a beat, or when the flare times Reaction first crosses .3 upward. It
        // also needs .22 seconds since the last wave and a free next slot. Only the next slot is
        // checked, so if that slot's wave is still running, no wave starts.
        if (isBeat > 0 || (flare * Reaction > .3f && was * Reaction <= .3f))
            if (sinceBeat > .22f && waveAge[nextWave] >= 2.2f)
            {
                sinceBeat = 0;
                waveAge[nextWave] = 0;
                // The size is clamped to .25–1.3, so even a weak trigger gives a visible ring.
                waveSize[nextWave] = MathF.Min(1.3f, MathF.Max(.25f, flare));
                // The slots are used in turn, 0 to 3 and round again.
                nextWave = (nextWave + 1) % waveAge.Length;
            }
        // Ages stop at 10 instead of growing without end; anything at 2.2 or more counts as
        // finished.
        for (var i = 0; i < waveAge.Length; i++) waveAge[i] = MathF.Min(10f, waveAge[i] + dt * (float)Speed);
        // Swirl wraps at 1. The shader reads the picture at phase swirl and at swirl + .5,
        // weighting the first by 1 − |2·swirl − 1|. That weight is 0 at the wrap, so the jump from
        // 1 to 0 is not seen.
        swirl = (swirl + dt * Speed * (.32 + .35 * middle * Reaction + .4 * flare * Reaction)) % 1;
        // Flow and drift wrap at 4096 so that, once cast to float for the shader, they keep enough
        // precision for smooth motion.
        flow = (flow + dt * Speed) % 4096.0;
        drift = (drift + dt * Speed * (1 + .5 * middle * Reaction)) % 4096.0;
        clock = (clock + dt * Speed) % 1000000.0;
        // Time is the clock folded to 4096, which is the float the shader receives as view.z.
        Time = (float)(clock % 4096.0);
    }

    public override void Draw(in LiveDraw draw)
    {
        var gpu = Gpu;
        var state = uniforms;
        var uniform = new Uniforms
        {
            View = new Vector4(draw.Aspect, PictureAspect, Time, Reaction),
            Music = new Vector4(flare, bass, middle, top),
            Hand = new Vector4((float)swirl, (float)flow, (float)drift, glow),
            WaveAge = new Vector4(waveAge[0], waveAge[1], waveAge[2], waveAge[3]),
            WaveSize = new Vector4(waveSize[0], waveSize[1], waveSize[2], waveSize[3])
        };
        // The buffer is filled before DrawPicture binds and uses it.
        gpu.Set(state, in uniform);
        DrawPicture(in draw, uniforms);
    }

    public override void Dispose()
    {
        // The buffer is released here, before the base class tears down the rest.
        uniforms.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// The shader takes up to four rings for each wave. A sky ring grows from the sphere's rim at
    /// .45 picture widths per second of age, and a lake ring grows from the wrist at .35 with its
    /// height squeezed 3.2 times. Each ring fades linearly to nothing at age 2.2. Inside the sphere
    /// the pixel returns early, so the rings never brighten the sphere itself. The near glow is
    /// added only above the lake line.
    /// </summary>
    private const string Source = LiveShaders.Fullscreen + LiveShaders.VoxelNoise + LivePainting.Shared + /* language=hlsl */ """
        cbuffer HandU : register(b0) {
            float4 view, music, hand, waveAge, waveSize;
        };

        static const float2 Sphere = float2(0.507, 0.295);
        static const float SphereR = 0.124;
        static const float Lake = 0.655;
        static const float2 Wrist = float2(0.33, 0.655);
        static const float4 Subject = float4(0.25, 0.05, 0.75, 0.75);

        // how far from the segment a→b a point is (in the picture's width), for the hand's outline
        float hand_capsule(float2 p, float2 a, float2 b) {
            float2 ab = b - a, ap = p - a;
            float t = saturate(dot(ap, ab) / dot(ab, ab));
            return length((ap - ab * t) * float2(1.0, 1.0 / view.y));
        }

        // 1 on the glass hand and arm (round capsules along them), 0 off it
        float hand_on(float2 uv) {
            float d = min(min(hand_capsule(uv, float2(0.28, 0.66), float2(0.40, 0.45)),
                              hand_capsule(uv, float2(0.40, 0.45), float2(0.57, 0.47))),
                          min(hand_capsule(uv, float2(0.52, 0.45), float2(0.70, 0.27)),
                              hand_capsule(uv, float2(0.46, 0.38), float2(0.61, 0.30))));
            return 1.0 - smoothstep(.035, .06, d);
        }

        float4 hand_fragment(FilmOut i) : SV_Target {
            float2 uv = painting_cover(i.uv, view.x, view.y, Subject);
            float clock = view.z, reaction = view.w;
            float flare = music.x, bass = music.y, middle = music.z;
            float2 fromSphere = (uv - Sphere) * float2(1.0, 1.0 / view.y);
            float r = length(fromSphere) / SphereR;
            float onHand = hand_on(uv);
            float2 at = uv;
            // the picture's own gradients, taken before any branch (a read in one then picks the right mip)
            float2 gx = ddx(uv), gy = ddy(uv);
            // the beats' waves: rings running out from the sphere (over the sky's lines) and from the wrist
            // (over the lake, flattened by its perspective)
            float ages[4] = { waveAge.x, waveAge.y, waveAge.z, waveAge.w };
            float sizes[4] = { waveSize.x, waveSize.y, waveSize.z, waveSize.w };
            float2 fromWrist = (uv - Wrist) * float2(1.0, 3.2 / view.y);
            float skyWave = 0.0, lakeWave = 0.0, lakePush = 0.0;
            [unroll] for (int k = 0; k < 4; k++) {
                float t = ages[k];
                if (t >= 2.2) continue;
                float fade = sizes[k] * (1.0 - t / 2.2) * reaction;
                float d1 = (r * SphereR - (SphereR + t * .45)) / .03;
                skyWave += exp(-d1 * d1) * fade;
                float d2 = (length(fromWrist) - t * .35) / .025;
                lakeWave += exp(-d2 * d2) * fade;
                lakePush += d2 * exp(-d2 * d2) * fade;
            }
            if (r < 1.0) {
                // inside the sphere: its light swirling round (the picture read twice, each turned a little
                // further round the middle and fading out as the other fades in), only where the light is,
                // not the glass fingers in front of it
                float3 here = pic.SampleGrad(ps, uv, gx, gy).rgb;
                float light = smoothstep(.03, .12, max(here.g, here.b) - here.r)
                            * (1.0 - smoothstep(.88, .99, r)) * (1.0 - onHand);
                float p0 = hand.x, p1 = frac(hand.x + .5), w0 = 1.0 - abs(2.0 * p0 - 1.0);
                float turn0 = (p0 - .5) * .5 * light * (1.2 - r), turn1 = (p1 - .5) * .5 * light * (1.2 - r);
                float2 q = fromSphere;
                float2 q0 = float2(q.x * cos(turn0) - q.y * sin(turn0), q.x * sin(turn0) + q.y * cos(turn0));
                float2 q1 = float2(q.x * cos(turn1) - q.y * sin(turn1), q.x * sin(turn1) + q.y * cos(turn1));
                float2 a0 = Sphere + q0 * float2(1.0, view.y), a1 = Sphere + q1 * float2(1.0, view.y);
                float3 c = pic.SampleGrad(ps, a0, gx, gy).rgb * w0 + pic.SampleGrad(ps, a1, gx, gy).rgb * (1.0 - w0);
                float3 colour = painting_unfilm(c);
                // its glow with the bass and the kick
                colour *= 1.0 + light * (.25 * hand.w + .6 * flare) * reaction;
                colour += float3(.1, .55, .6) * light * .25 * flare * reaction;
                return float4(colour, 1.0);
            }
            if (uv.y < Lake - .01) {
                // the sky: its contour lines flowing slowly (not the hand, not the sphere's rim)
                float2 cl = uv * float2(3.0, 5.0) + liveDrift(hand.y, .02, .6);
                float2 warp = float2(noise(cl), noise(cl + 7.3)) - .5;
                float keep = (1.0 - onHand) * smoothstep(1.02, 1.15, r);
                at += warp * .006 * keep;
            } else {
                // the lake: its reflections rippling, more near, and pushed by the wrist's rings
                float below = uv.y - Lake;
                float2 p = float2(uv.x * 4.0, 60.0 / (below + .05)) + liveDrift(hand.z, .6, -1.4);
                float ripple = fbm(p) - .5;
                at.x += ripple * (.004 + .02 * below) * (1.0 - onHand * .6);
                at.y += lakePush * .004;
            }
            float3 c = pic.SampleGrad(ps, at, gx, gy).rgb;
            float luma = painting_luma(c);
            float3 colour = painting_unfilm(c);
            // the waves of light: the sky's lines and the lake's ripples catching them
            float lines = smoothstep(.08, .3, luma) * (1.0 - onHand);
            colour *= 1.0 + lines * (skyWave * 1.6 + lakeWave * 1.2);
            colour += float3(.12, .45, .5) * (skyWave * .04 + lakeWave * .05) * (1.0 - onHand);
            // the sphere's light on the glass round it and in the lake, breathing with the bass
            float near = exp(-max(0.0, r - 1.0) * 3.0) * (uv.y < Lake ? 1.0 : 0.0);
            colour += float3(.05, .4, .45) * near * (.03 + .12 * hand.w + .2 * flare) * reaction;
            return float4(colour, 1.0);
        }
        """;
}
