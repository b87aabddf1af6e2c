/*
 * Animates a night-sea painting from live audio levels. Each frame, Step smooths the bass, middle
 * and treble levels and picks out kicks, either where the bass rises above its own running average
 * or where the beat counter changes. A kick launches a swell into one of four slots and advances
 * twelve wave phases. Draw packs that state into a constant buffer whose field order matches the
 * shader's SeaU block, then draws the picture through sea_fragment. The shader casts rays from the
 * camera onto a sum of Gerstner waves below the horizon and drifts the clouds above it. Draw only
 * sends what the last Step computed, so Step runs first each frame.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;

namespace Needle.Rendering.Live.Scenes
{
	/// <summary>A calm sea at night: swells rolling in with the beats, the moon's path on the water flaring
	/// with the kick, the clouds above drifting.</summary>
	public sealed class MoonlitSea : LivePainting
	{
		// the wave trains' lengths, as the shader's own list
		private static readonly float[] Lengths = { 9.0f, 6.1f, 4.3f, 2.9f, 2.0f, 1.4f, 0.95f, 0.66f, 0.45f, 0.31f, 0.21f, 0.14f };

		// each train's pace: the deep-water rule with a third of gravity, so the sea rolls slower
		private static readonly double[] Rates = Lengths.Select(l => Math.Sqrt(2 * Math.PI * 9.81 / 3 / l)).ToArray();
		/// <summary>
		/// One phase per wave train, in radians, advanced in Step by Rates and sent as PhaseA to
		/// PhaseC. For example, with a third of gravity the 9.0 train's rate is sqrt(2π·9.81/3/9) ≈
		/// 1.51 rad/s and the 0.14 train's is ≈ 12.1 rad/s.
		/// </summary>
		private readonly double[] phases = new double[12];
		/// <summary>
		/// Starts at 10 so that the first trigger is not held back by the 0.22 s gap between
		/// swells.
		/// </summary>
		private float sinceSwell = 10;
		/// <summary>
		/// A ring of four swells. An age of 1.5 or more means the slot is free and the shader skips
		/// it, so the starting value of 10 leaves every slot empty. A swell's size is written only
		/// when it is launched.
		/// </summary>
		private readonly float[] swellAge = { 10, 10, 10, 10 }, swellSize = new float[4];
		/// <summary>
		/// Constant buffer sized for Uniforms; it is refilled in every Draw and released in
		/// Dispose.
		/// </summary>
		private readonly ID3D11Buffer uniforms;
		/// <summary>
		/// Doubles, so that long runs keep their precision. clock wraps at 1e6 and is cut to 4096
		/// for Time, mist wraps at 4096, and clouds wraps at 1 as the flow map's phase.
		/// </summary>
		private double clock, mist, clouds;
		/// <summary>
		/// flare jumps to each kick and decays per frame, surge trails flare, and seaBass trails
		/// bass more slowly.
		/// </summary>
		private float bass, bassAverage, middle, top, flare, surge, seaBass;
		/// <summary>
		/// beats is the last beat count seen from the levels; nextSwell is the ring slot to try
		/// next, always 0 to 3.
		/// </summary>
		private int beats, nextSwell;

		public MoonlitSea(LiveGpu gpu) : base(gpu, "moonsea", "LiveMoonSea.jpg", Source, "sea_fragment")
		{
			// The buffer is created for Uniforms' layout, which the shader reads as SeaU in
			// register b0.
			uniforms = gpu.Constants<Uniforms>();
			// The starting phases run past 2π (phases[11] is 26.39) and are brought back into
			// range by the modulo in the first Step.
			for (int i = 0; i < phases.Length; i++) phases[i] = i * 2.399; // the golden angle: nothing repeats
		}

		public override void Step(Needle.Live.LiveLevels levels, float dt)
		{
			// The frame count is the exponent of the per-frame factors below, such as flare's 0.9,
			// so the decay depends on elapsed time rather than on how often Step runs.
			float frames = LiveScene.Frames(dt);
			// the bands' levels, capped and smoothed
			LiveMath.Follow(ref bass, MathF.Min(levels.Bass, 1.3f), 0.95f, frames);
			LiveMath.Follow(ref middle, MathF.Min(levels.Mid, 1.3f), 0.96f, frames);
			LiveMath.Follow(ref top, MathF.Min(levels.Treble, 1.3f), 0.90f, frames);
			// impulse is nonzero only in the Step that sees a new beat.
			float impulse = 0;
			// Any change in the count counts as a beat, including a drop in the count, so a
			// counter that is reset still triggers.
			if (levels.Beats != beats)
			{
				impulse = levels.BeatStrength * 0.5f;
				beats = levels.Beats;
			}
			// how much the bass sticks out of what it has lately been: a kick
			bassAverage += (bass - bassAverage) * MathF.Min(1, 0.020f * frames);
			// The 1.05 margin keeps a steady bass from reading as a kick. For example, with bass
			// 0.8 and an average of 0.5 the excess is 0.275, times 2.4 gives 0.66, and raised to
			// 1.2 gives ≈ 0.61; a beat's impulse is added on top, and the result is capped at 1.3.
			float kick = MathF.Min(1.3f, MathF.Pow(MathF.Max(0, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + impulse);
			// the kick's flare, fading; `surge` follows it, quick up and slow down
			float flareBefore = flare;
			// The flare loses 10% per frame and is lifted at once to any larger kick.
			flare = MathF.Max(flare * MathF.Pow(0.9f, frames), kick);
			// The surge rises at 7 per second and falls at 2.2 per second. The cap at 1 keeps a
			// long frame from moving it past the flare.
			surge += (flare - surge) * MathF.Min(1, dt * (flare > surge ? 7 : 2.2f));
			// the slow bass, which the sea's speed follows
			seaBass += (bass - seaBass) * MathF.Min(1, dt * (bass > seaBass ? 5 : 2));
			// Counts the seconds since the last swell was launched; it is zeroed when one is sent.
			sinceSwell += dt;
			// a beat, or the flare crossing its threshold, sends a swell in: if the last one left a moment ago
			// and its slot is free
			if (impulse > 0 || (flare * Reaction > 0.3f && flareBefore * Reaction <= 0.3f))
			{
				// If the next slot is still busy or the last swell left less than 0.22 s ago, the
				// trigger is dropped rather than queued. The 1.5 limit matches the shader's swell
				// lifetime: the crest runs from 24 to 1.5 away as its age goes from 0 to 1.5.
				if (sinceSwell > 0.22f && swellAge[nextSwell] >= 1.5f)
				{
					sinceSwell = 0;
					swellAge[nextSwell] = 0;
					// Clamped to 0.25–1.3, so a beat arriving while the flare is low still raises
					// a visible swell.
					swellSize[nextSwell] = MathF.Min(1.3f, MathF.Max(0.25f, flare * Reaction));
					nextSwell = (nextSwell + 1) % swellAge.Length;
				}
			}
			// every swell keeps rolling in
			for (int i = 0; i < swellAge.Length; i++) swellAge[i] = MathF.Min(10, swellAge[i] + dt * Speed);
			// the trains run on at their own pace, quicker with the surge and the middle of the sound
			double push = dt * Speed * (0.85 + 0.45 * surge * Reaction + 0.15 * middle * Reaction);
			// With no music and a Speed of 1, push is 0.85·dt, so the longest train turns about
			// 1.28 rad/s. The modulo keeps phases small, so the float casts in Draw lose no
			// precision.
			for (int i = 0; i < phases.Length; i++) phases[i] = (phases[i] + push * Rates[i]) % (2 * Math.PI);
			// The clock wraps at 1e6 but the shader gets it modulo 4096. Its drifts and star
			// twinkles make whole turns in 4096 s, so the wrap does not jump.
			clock = (clock + dt * Speed) % 1e6;
			Time = (float)(clock % 4096);
			// The mist moves faster with the middle band. Its 4096 wrap matches liveDrift's
			// period, where it drives the mist's path round a closed circle.
			mist = (mist + dt * Speed * (0.6 + 0.8 * middle * Reaction)) % 4096;
			// The clouds' flow-map phase. The shader's cross-fade weight, 1 − |2p − 1|, is zero at
			// both 0 and 1, so the wrap does not show.
			clouds = (clouds + dt * Speed * 0.55) % 1;
		}

		public override void Draw(in LiveDraw draw)
		{
			// Reaction scales every musical influence here and, through view.w, in the shader.
			float reaction = Reaction;
			// the waves' height: a calm sea moves by itself, the slow bass and the kick's surge raise it
			float tempo = MathF.Min(2.6f, 0.85f + 0.45f * seaBass * reaction + 0.9f * surge * reaction);
			// The initialiser follows the struct's field order, which must match SeaU in the
			// shader.
			Gpu.Set(uniforms, new Uniforms
			{
				View = new Vector4(draw.Aspect, PictureAspect, Time, reaction), // the screen's and the picture's shape, the clock, the reaction
				Music = new Vector4(flare, bass, middle, top),   // the kick's flare, the bass's, middle's and top's level
				Sea = new Vector4(tempo, (float)mist, surge, (float)clouds), // the waves' height, the mist's stir, the kick's lift while it lasts, and the clouds' drift (0…1)
				PhaseA = new Vector4((float)phases[0], (float)phases[1], (float)phases[2], (float)phases[3]),
				PhaseB = new Vector4((float)phases[4], (float)phases[5], (float)phases[6], (float)phases[7]),
				PhaseC = new Vector4((float)phases[8], (float)phases[9], (float)phases[10], (float)phases[11]),
				SwellAge = new Vector4(swellAge[0], swellAge[1], swellAge[2], swellAge[3]),
				SwellSize = new Vector4(swellSize[0], swellSize[1], swellSize[2], swellSize[3])
			});
			// Draws the picture with the buffer just filled, so the fragment shader reads this
			// frame's values.
			DrawPicture(draw, uniforms);
		}

		public override void Dispose()
		{
			// The buffer is this scene's own, so it is released here before the base class
			// disposes its resources.
			uniforms.Dispose();
			base.Dispose();
		}

		/// <summary>
		/// Eight float4 values, 128 bytes in all, in the same order as view, music, sea, phaseA to
		/// phaseC, swellAge and swellSize in the shader's cbuffer. Reordering either side
		/// mismatches them.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct Uniforms
		{
			public Vector4 View;
			public Vector4 Music;
			/// <summary>
			/// x is the wave height, y the mist's stir, z the surge and w the clouds' phase.
			/// </summary>
			public Vector4 Sea;
			public Vector4 PhaseA, PhaseB, PhaseC;
			/// <summary>
			/// A value of 1.5 or more tells the shader to skip that swell.
			/// </summary>
			public Vector4 SwellAge;
			public Vector4 SwellSize;
		}

		#region Shader source
		/// <summary>
		/// sea_fragment first maps the screen to the picture, keeping Subject in view. Below the
		/// horizon it treats each pixel as a ray from a camera one height above the water: the
		/// ray's distance starts at 1/below and is corrected twice, moving 70% of the way towards
		/// the distance after the waves' rise each time. It then reflects the ray to sample the
		/// painting's sky, blurred by roughness, and adds the moon's glints. Above the horizon it
		/// cross-fades two sliding reads of the clouds and makes the stars twinkle. The mist band
		/// and the moon's halo are added last, after painting_unfilm.
		/// </summary>
		private const string Source = """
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
			cbuffer SeaU : register(b0) {
			    float4 view, music, sea, phaseA, phaseB, phaseC, swellAge, swellSize;
			};

			static const float Horizon = 0.575;
			static const float2 Moon = float2(0.168, 0.214);
			static const float MoonR = 0.026;
			// what a screen of another shape keeps: the moon, its path on the water and the horizon
			static const float4 Subject = float4(0.10, 0.145, 0.36, 0.64);
			// the camera's focal length in the picture's heights (about 40° from top to bottom)
			static const float Focal = 1.4;

			static const float WaveL[12] = { 9.0, 6.1, 4.3, 2.9, 2.0, 1.4, 0.95, 0.66, 0.45, 0.31, 0.21, 0.14 };
			static const float WaveA[12] = { 0.16, 0.12, 0.085, 0.055, 0.035, 0.022, 0.014, 0.009, 0.006, 0.0038, 0.0024, 0.0015 };
			static const float WaveH[12] = { 0.17, -0.44, 0.61, -0.26, 0.87, -0.70, 0.35, -0.96, 1.13, -0.52, 0.09, -1.22 };
			static const float WaveQ[12] = { 0.35, 0.35, 0.35, 0.4, 0.4, 0.4, 0.4, 0.4, 0.35, 0.35, 0.35, 0.35 };

			// The sea at a point of its surface (x across, z away from the viewer, in the camera's heights): its rise,
			// its normal and how rough it is finer than a pixel. Each train is Gerstner's wave running towards the
			// viewer (its normal as GPU Gems has it); one smaller than a few pixels here (`pixel`: the world's size of
			// a pixel at this distance) is left out of the shape and counted in the roughness instead, so the far sea
			// doesn't shimmer and its glints spread into the moon's path. Then the beats' swells, each a long crest
			// running in from the distance.
			void sea_surface(float2 p, float pixel, out float rise, out float3 normal, out float rough) {
			    float phase[12] = { phaseA.x, phaseA.y, phaseA.z, phaseA.w, phaseB.x, phaseB.y, phaseB.z, phaseB.w,
			                        phaseC.x, phaseC.y, phaseC.z, phaseC.w };
			    float h = 0.0, nx = 0.0, ny = 0.0, nz = 0.0, r = 0.0;
			    [unroll] for (int i = 0; i < 12; i++) {
			        float k = 6.2831853 / WaveL[i], a = WaveA[i] * sea.x;
			        float2 d = float2(sin(WaveH[i]), -cos(WaveH[i]));
			        float keep = smoothstep(3.5, 8.0, WaveL[i] / pixel);
			        float s, c;
			        sincos(k * dot(d, p) - phase[i], s, c);
			        float wa = k * a * keep;
			        h += a * keep * s;
			        nx -= d.x * wa * c;
			        nz -= d.y * wa * c;
			        ny -= WaveQ[i] * wa * s;
			        // what is left out, and the slope a kept train turns through within one pixel (review: the near
			        // glints and the sky in the water were sharper than a pixel can hold, so they shimmered)
			        r += (1.0 - keep) * (k * a) * (k * a) + keep * (k * k * a * pixel) * (k * k * a * pixel);
			    }
			    float ages[4] = { swellAge.x, swellAge.y, swellAge.z, swellAge.w };
			    float sizes[4] = { swellSize.x, swellSize.y, swellSize.z, swellSize.w };
			    [unroll] for (int j = 0; j < 4; j++) {
			        float t = ages[j];
			        if (t >= 1.5) continue;
			        float at = 24.0 - 15.0 * t, wide = 1.0 + 0.1 * at;
			        float x = (p.y - at) / wide;
			        float g = exp(-x * x) * sizes[j] * view.w * 0.09 * smoothstep(0.0, 0.2, t) * (1.0 - t / 1.5)
			                * (0.8 + 0.2 * sin(p.x * 0.7 + j * 2.1));
			        h += g;
			        nz -= -2.0 * x / wide * g;
			    }
			    rise = h;
			    normal = normalize(float3(nx, 1.0 + ny, nz));
			    rough = r;
			}

			// The sky the painting has, seen in a direction (x right, y up, z ahead): where that direction lands on the
			// picture, blurred by `blur` mip steps. Below the horizon there is none: the sky just above it.
			float3 sea_sky(float3 r, float blur) {
			    float ahead = max(r.z, 0.05);
			    float2 at = float2(0.5 + Focal * r.x / ahead / view.y, Horizon - Focal * max(r.y, 0.0) / ahead);
			    at = clamp(at, float2(0.001, 0.002), float2(0.999, Horizon - 0.004));
			    return pic.SampleLevel(ps, at, blur).rgb;
			}

			float4 sea_fragment(FilmOut i) : SV_Target {
			    float2 uv = painting_cover(i.uv, view.x, view.y, Subject);
			    float pixelV = abs(ddy(uv.y)) + 1e-6;
			    float clock = view.z, reaction = view.w;
			    float flare = music.x, bass = music.y, middle = music.z, top = music.w, surge = sea.z;
			    float below = uv.y - Horizon;
			    float2 fromMoon = (uv - Moon) * float2(1.0, 1.0 / view.y);
			    float moonAway = length(fromMoon);
			    float3 c = pic.Sample(ps, uv).rgb;
			    float3 glints = 0.0;
			    if (below > 0.0015) {
			        // the sea: the camera one height above the water; the ray's point on the surface found by two
			        // steps (the waves' rise taken into account, less of it near the horizon where it would swim)
			        // (only near, where the step converges: further off the waves' rise can't be seen against their
			        // distance, and taking it there made the point jump between unrelated waves from frame to frame —
			        // review, 25.11.2026)
			        float steady = smoothstep(0.15, 0.40, below) / max(1.0, sea.x);
			        float across = (uv.x - 0.5) * view.y;
			        float far = 1.0 / below;
			        float2 p = float2(across, Focal) * far;
			        float pixel = Focal * far * far * pixelV;
			        float rise, rough;
			        float3 n;
			        [unroll] for (int it = 0; it < 2; it++) {
			            sea_surface(p, pixel, rise, n, rough);
			            far = lerp(far, (1.0 - rise * steady) / below, 0.7);
			            p = float2(across, Focal) * far;
			        }
			        sea_surface(p, pixel, rise, n, rough);
			        float3 eye = normalize(float3(across, -below, Focal));
			        float3 r = reflect(eye, n);
			        r.y = abs(r.y);
			        // the sky in the water: sharper near, blurred as the sea gets rough far off
			        // (never sharper than two mip steps: the clouds mirrored crisply in the near waves read as oil)
			        float blur = clamp(2.2 + log2(1.0 + sqrt(rough) * 80.0 + pixel * 6.0), 0.0, 7.0);
			        float3 sky = pow(sea_sky(r, blur), 2.2);
			        float facing = saturate(dot(n, -eye));
			        float fresnel = 0.02 + 0.98 * pow(1.0 - facing, 5.0);
			        // the body of the water: deep navy, lighter through the crests, darker in the troughs
			        float3 body = float3(0.004, 0.010, 0.024) * (0.55 + 2.2 * saturate(0.5 + rise * 3.0));
			        float3 water = sky * fresnel * 1.35 + body * (1.0 - fresnel);
			        // far off, where every wave is smaller than a pixel, the water still moves: thin wavelets running
			        // across, their light rising and falling a little
			        float distant = 1.0 - smoothstep(0.004, 0.07, below);
			        float2 wavelets = float2(uv.x * 260.0, below * 2600.0) + liveDrift(clock, 1.6, -1.45);
			        water *= 1.0 + distant * (noise(wavelets) - 0.5) * 0.35;
			        // the drawn water right up to the horizon's line (25.11.2026, the owner: "сзади осталась часть
			        // неподвижного моря" — the painting's own water showed in a strip under the horizon)
			        float3 drawn = pow(saturate(water), 1.0 / 2.2);
			        float sea_in = smoothstep(0.0015, 0.005, below);
			        c = lerp(c, drawn, sea_in);
			        // the moon's glints: its light off each facet turned to the eye (a sharp lobe near, spread wider by
			        // the roughness far off), flaring with the kick and sparkling with the top end
			        float3 moon = normalize(float3((Moon.x - 0.5) * view.y, Horizon - Moon.y, Focal));
			        float3 between = normalize(moon - eye);
			        float sharp = clamp(2.0 / (0.00035 + rough * 0.6), 60.0, 1500.0);
			        // (and a wide one, twenty times softer, for the path's glow between the glints)
			        float nh = saturate(dot(n, between)), wide = sharp * 0.05;
			        float lobe = pow(nh, sharp) * (sharp + 8.0) / 60.0 + pow(nh, wide) * (wide + 8.0) / 60.0 * 0.35;
			        glints = float3(0.82, 0.9, 1.0) * lobe * fresnel * (0.25 + 1.0 * surge * reaction + 0.4 * top * reaction) * sea_in;
			    } else if (below < -0.004) {
			        // The sky (25.11.2026, the owner: "надо оживить облака"): the clouds drift across, the high ones
			        // quicker than those down by the horizon, and change shape as they go; the moon, its halo and the
			        // stars between the clouds stay where they are. The drift is the picture read twice, each copy
			        // sliding a little and fading out as the other fades in (a flow map), only where there's cloud:
			        // what is lighter than the sky round it, far enough from the moon.
			        float2 drift = liveDrift(clock, 0.006, 0.35);
			        float2 cl = uv * float2(4.0, 9.0) + drift;
			        float2 warp = float2(noise(cl), noise(cl + 5.2)) - 0.5;
			        float clear = smoothstep(MoonR * 1.6, MoonR * 4.5, moonAway) * smoothstep(0.0, 0.02, -below);
			        float skyBase = painting_luma(pic.SampleLevel(ps, uv, 6.0).rgb);
			        float cloud = smoothstep(0.02, 0.10, painting_luma(pic.SampleLevel(ps, uv, 2.0).rgb) - skyBase * 0.8) * clear;
			        float2 at = uv + warp * 0.006 * clear;
			        float high = 0.35 + 0.65 * saturate(-below / Horizon);
			        float span = 0.012 * high * cloud;
			        float p0 = sea.w, p1 = frac(sea.w + 0.5), w0 = 1.0 - abs(2.0 * p0 - 1.0);
			        float2 gx = ddx(at), gy = ddy(at);
			        c = pic.SampleGrad(ps, at - float2((p0 - 0.5) * span, 0.0), gx, gy).rgb * w0
			          + pic.SampleGrad(ps, at - float2((p1 - 0.5) * span, 0.0), gx, gy).rgb * (1.0 - w0);
			        // the clouds round the moon catch more of its light with the kick
			        c *= 1.0 + cloud * exp(-moonAway / (MoonR * 6.0)) * 0.25 * flare * reaction;
			        // its stars, away from the moon, the clouds and the horizon's haze
			        float sky = smoothstep(0.0, 0.05, -below) * smoothstep(MoonR * 2.0, MoonR * 5.0, moonAway) * (1.0 - cloud);
			        c = painting_stars(c, at, clock, sky, 0.7 + 0.6 * top * reaction);
			    }
			    // the mist on the horizon, stirring with the middle of the sound (its drift round a circle that closes
			    // when the clock comes round)
			    float band = (uv.y - (Horizon - 0.012)) / 0.022;
			    float2 mistAt = float2(uv.x * 5.0, uv.y * 40.0) + liveDrift(sea.y, 0.04, -1.2);
			    float m = exp(-band * band) * fbm(mistAt);
			    c = lerp(c, float3(0.40, 0.48, 0.60), saturate(m * (0.16 + 0.12 * middle * reaction)));
			    float3 colour = painting_unfilm(c) + glints;
			    // the moon's halo breathing with the kick
			    float halo = exp(-max(0.0, moonAway - MoonR) / (MoonR * 1.6));
			    colour += float3(0.75, 0.82, 0.95) * halo * (0.04 + 0.3 * flare * reaction + 0.08 * bass * reaction);
			    return float4(colour, 1.0);
			}
			""";
		#endregion
	}
}
