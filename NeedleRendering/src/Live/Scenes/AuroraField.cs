namespace Needle.Rendering.Live.Scenes;

using System;
using System.Collections.Generic;
using System.Numerics;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using Needle.Live;

/// <summary>
/// A field that moves like a calm lake, and a sky of light above it. The field is low and wide, so that its edge meets
/// the aurora, low on the horizon, far away.
///
/// Both the lake and the aurora are made of soft, slowly changing things: hills, and rays. You can see where a hill stops
/// being a clear line, and turns into something like a shimmer on the water; and where a lake covers a wide place, it is
/// simply darker. It moves gently all the time. A kick makes ripples in the lake, and raises the aurora up for a moment.
/// </summary>
public sealed class AuroraField : LiveScene
{
	private double clock;
	private double flow;
	private double sway;

	private float bass;
	private float bassAverage;
	private float middle;
	private float top;
	private float flare;
	private int beats;

	private readonly ID3D11VertexShader vertex;
	private readonly ID3D11PixelShader fieldsPixel;
	private readonly ID3D11PixelShader pixel;
	private readonly ID3D11Buffer uniforms;
	private ID3D11Texture2D? fields;
	private ID3D11RenderTargetView? fieldsTarget;
	private ID3D11ShaderResourceView? fieldsView;
	private int fieldsWidth, fieldsHeight;

	// the fields, a third of the size -- the ground is soft and the aurora is soft, so this costs nothing to the eye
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
#define aurHash liveHash
#define aurNoise noise
#define aurFbm fbm
#define aurDrift liveDrift

cbuffer AurU : register(b0) {
    float4 eye;
    float4 a;   // aspect, time, the ground's clock, the aurora's clock
    float4 b;   // flare, middle, top, reaction
    float4 c;   // tan of half the field of view, the view's shift up, a pixel's angle
    float4 ringAge, ringPower;
};
Texture2D fields : register(t0);
SamplerState fs : register(s0);

static const float3 AUR_POOL = float3(0.0, 0.0, -4.2);   // where the rings spread from

float3 aurRay(float2 uv) {
    float tanH = c.x;
    return normalize(float3((uv.x * 2.0 - 1.0) * a.x * tanH, (1.0 - uv.y * 2.0) * tanH + c.y, -1.0));
}

// the aurora seen along a direction: a band of green light along the horizon, and over it soft curtains of
// rays, mostly in one or two places, drifting
float3 aurAurora(float3 dir) {
    float e = dir.y;                               // how high above the horizon (about its angle)
    float az = atan2(dir.x, -dir.z);               // which way round
    float t = a.w, flare = b.x;
    float2 drift = aurDrift(t, 0.04, 1.3);
    // where the curtains hang: a slow field across the sky, so they gather in places and leave others dark
    float hang = aurNoise(float2(az * 1.6 + drift.x, 3.0 + drift.y * 0.3)) * 0.7
               + aurNoise(float2(az * 3.3 - drift.x * 0.7, 8.0)) * 0.3;
    hang = smoothstep(0.42, 0.85, hang);
    // their rays: soft upright streaks
    float rays = aurNoise(float2(az * 22.0 + drift.x * 5.0, t * 0.1 + 1.0)) * 0.65
               + aurNoise(float2(az * 55.0 - drift.x * 3.0, t * 0.17 + 5.0)) * 0.35;
    rays = lerp(0.3, 1.0, smoothstep(0.3, 0.85, rays));
    // each ray reaches its own height; the curtain is brightest at its foot
    float reach = 0.1 + 0.3 * aurNoise(float2(az * 9.0 + drift.x * 2.0, 9.0)) * (0.4 + 0.6 * hang);
    float up = max(e, 0.0);
    float body = exp(-up / max(reach, 0.02) * 2.0) * smoothstep(0.0, 0.03, up) * hang * rays;
    float band = exp(-up * 14.0) * smoothstep(-0.003, 0.004, e) * (0.45 + 0.35 * hang + 0.2 * rays);
    float shiver = 1.0 + flare * 0.4 * (aurNoise(float2(az * 40.0, a.y * 10.0)) - 0.3);
    float glow = body * 0.95 * (1.0 + 0.7 * flare) * shiver + band * 1.0 * (1.0 + 0.45 * flare);
    // green at the foot, teal, then violet at the tops
    float h = saturate(up / max(reach, 0.02));
    float3 green = float3(0.1, 0.85, 0.5), teal = float3(0.07, 0.5, 0.62), violet = float3(0.32, 0.1, 0.55);
    float3 col = lerp(green, teal, smoothstep(0.1, 0.5, h));
    col = lerp(col, violet, smoothstep(0.55, 1.0, h) * 0.7);
    return col * glow * (1.0 - 0.45 * smoothstep(0.4, 1.0, h));
}

// The smooth, slowly changing fields, at a third of the size: the ground's height, the aurora (or, on the
// ground, the aurora mirrored in it), and the tint of the ground's lines
float4 aurora_fields(FilmOut i) : SV_Target {
    float3 rd = aurRay(i.uv), ro = eye.xyz;
    if (rd.y >= 0.0) {
        float3 au = aurAurora(rd);
        return float4(0.0, dot(au, float3(0.3, 0.6, 0.1)), au.r, au.b);
    }
    float t = -ro.y / rd.y;
    float2 p = (ro + rd * min(t, 160.0)).xz;
    // the ground: soft hills of a field, folded on themselves, slowly flowing
    float2 q = p * 0.42 + aurDrift(a.z, 0.05, 0.4);
    float2 warp = float2(aurFbm(q * 0.7 + 3.1), aurFbm(q * 0.7 + 8.7)) - 0.5;
    float height = lerp(aurFbm(q + warp * 1.6), 0.5, smoothstep(14.0, 30.0, t));
    // the aurora in it: the mirrored direction, rippled by the field
    float3 m = float3(rd.x + (warp.x) * 0.04, -rd.y, rd.z);
    float3 mirrored = aurAurora(normalize(m));
    float tint = aurNoise(float2(p.x * 0.08, p.y * 0.15) + float2(5.0, 1.0) + aurDrift(a.z, 0.01, 2.0));
    return float4(height, dot(mirrored, float3(0.3, 0.6, 0.1)), tint, mirrored.g);
}

// the rings on the water at p: a pool that keeps rippling, and the kicks' rings running out across the plain
float aurRings(float2 p) {
    float dd = length(p - AUR_POOL.xz);
    // a shallow crater: a raised rim, a hollow inside, and rings that keep running out of it
    float rim = (dd - 1.1) / 0.3;
    float rings = 0.2 * exp(-rim * rim) - 0.12 * exp(-dd * dd / 0.35)
                + 0.05 * sin(dd * 9.0 - a.y * 2.2) * exp(-dd * 0.55);
    [unroll] for (int k = 0; k < 4; k++) {
        float age = ringAge[k];
        float x = (dd - age * 2.2) / 0.35;
        rings += exp(-x * x) * ringPower[k] * exp(-age * 0.45) * 0.09 * sin(x * 3.0 + 1.2);
    }
    return rings;
}

float4 aurora_fragment(FilmOut i) : SV_Target {
    float3 rd = aurRay(i.uv), ro = eye.xyz;
    float4 f = fields.Sample(fs, i.uv);
    float flare = b.x;
    if (rd.y >= 0.0) {
        // the sky: a deep night, stars, the aurora
        float3 sky = lerp(float3(0.004, 0.006, 0.016), float3(0.0, 0.0, 0.004), saturate(rd.y * 2.0));
        float3 au = aurAurora(rd);
        float2 grid = float2(atan2(rd.x, -rd.z), rd.y) * 260.0;
        int2 cell = int2(floor(grid));
        float lucky = aurHash(cell + int2(0, 911));
        float2 at = float2(aurHash(cell + int2(3, 0)), aurHash(cell + int2(0, 5))) * 0.7 + 0.15;
        float twinkle = 0.6 + 0.4 * sin(a.y * (2.0 + 4.0 * lucky) + lucky * 40.0) * (0.4 + b.z);
        float2 off = frac(grid) - at;
        float star = step(0.985, lucky) * exp(-dot(off, off) * 260.0) * twinkle
                   * smoothstep(0.01, 0.08, rd.y);
        return float4(sky + au + float3(0.75, 0.8, 1.0) * star * 0.8, 1.0);
    }
    float t = -ro.y / rd.y;
    float3 p = ro + rd * min(t, 160.0);
    // the far shore: a dark band along the horizon
    float shore = smoothstep(150.0, 110.0, t);
    // the ground's lines: levels of its height, plus the rings, a couple of pixels wide wherever they are
    float v = (f.x + aurRings(p.xz)) * 22.0;
    float fw = max(fwidth(v), 1e-4);
    float dl = abs(frac(v + 0.5) - 0.5) / fw;
    float ln = 1.0 - smoothstep(1.0, 2.1, dl);
    float halo = exp(-dl * dl / 16.0) * (1.0 - ln);
    float crowd = max(smoothstep(0.25, 0.6, fw), smoothstep(13.0, 26.0, t));
    float near = smoothstep(26.0, 3.0, t);
    // their colour: silver, with violet and gold running through the far lines, and the aurora's green
    // where it shines in the water
    float3 silver = float3(0.86, 0.88, 1.0);
    float3 violet = float3(0.58, 0.4, 1.0), gold = float3(1.0, 0.78, 0.42), cyan = float3(0.45, 0.95, 0.85);
    float far = smoothstep(4.0, 16.0, t);
    float3 tint = lerp(silver, violet, smoothstep(0.5, 0.7, f.z) * far);
    tint = lerp(tint, gold, smoothstep(0.3, 0.15, f.z) * far * 0.85);
    tint = lerp(tint, cyan, saturate(f.y * 2.0) * far * 0.35);
    float bright = (0.75 + 0.55 * near) * (1.0 + 0.6 * flare * exp(-length(p.xz - AUR_POOL.xz) * 0.15));
    // far off, where the lines are too close to draw, they run together into thin bright streaks
    float streaks = aurNoise(float2(p.x * 0.35, p.z * 2.6) + aurDrift(a.z, 0.1, 0.9));
    streaks = 0.12 + 0.55 * smoothstep(0.45, 0.85, streaks);
    float3 lines = tint * ((ln + halo * 0.3) * (1.0 - crowd) + crowd * streaks) * bright;
    // between the lines, dark water with the aurora in it, faint
    float3 water = float3(0.004, 0.008, 0.016) + float3(0.04, 0.35, 0.28) * f.y * 0.3 * far;
    float3 colour = water + lines;
    colour *= shore;
    return float4(colour, 1.0);
}
""";

	// the rings a kick makes, so the aurora above and the water below can both begin at the moment of the beat
	private readonly List<Vector2> rings = new(5);
	/// <summary>
	/// It begins well past the 0.25 second gap, so the first kick can raise a ring at once.
	/// </summary>
	private float sinceRing = 10f;

	public AuroraField(LiveGpu gpu) : base(gpu)
	{
		vertex = gpu.Vertex("aurora", Source, "film_fullscreen");
		fieldsPixel = gpu.Pixel("aurora", Source, "aurora_fields");
		pixel = gpu.Pixel("aurora", Source, "aurora_fragment");
		uniforms = gpu.Constants<Uniforms>();
	}

	public override FilmLook Look => new(1.0f, 0.5f, 0.25f, 0.7f, 0.02f, 1.0f, 1.05f, 0f, 1f);
	public override bool UsesMultisampling => false;

	// How bright a moment has to be for it to raise the aurora and the ripple: this is the scene's own measure, so a
	// quiet, spread-out moment does not, whatever the greatest energy is set to
	private const float RingMoment = 0.3f;

	public override void Step(LiveLevels levels, float dt)
	{
		var frames = Frames(dt);
		LiveMath.Follow(ref bass, MathF.Min(levels.Bass, 1.3f), 0.9f, frames);
		LiveMath.Follow(ref middle, MathF.Min(levels.Mid, 1.3f), 0.97f, frames);
		LiveMath.Follow(ref top, MathF.Min(levels.Treble, 1.3f), 0.9f, frames);
		float beat = 0f;
		// A beat counts once, on the frame where the counter changes; every other frame adds
		// nothing.
		if (levels.Beats != beats) { beat = levels.BeatStrength * 0.5f; beats = levels.Beats; }
		// The average follows the bass slowly, about 2 percent of the way each frame, so a kick
		// rises well above it before the average catches up.
		bassAverage += (bass - bassAverage) * MathF.Min(1f, 0.02f * frames);
		// Kick is how far the bass stands above its own slow average, not the bass itself, so a
		// steady loud bass gives little. With bass 0.6 and average 0.4 it is (0.6 - 0.42) * 2.4 =
		// 0.432, raised to 1.2 gives about 0.37, plus any beat, capped at 1.3.
		var kick = MathF.Min(1.3f, MathF.Pow(MathF.Max(0f, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + beat);

		// A rise in what the sound is doing: the aurora becomes brighter, and the ripple begins -- once, however many
		// frames the rise takes.
		var before = flare;
		// The flare decays by 0.9 for each frame's worth of time and is pushed up at once by a
		// stronger kick. At 60 frames a second it falls to about a third in ten frames.
		flare = MathF.Max(flare * MathF.Pow(0.9f, frames), kick);

		// A kick raises a ring: a moment starts, the ring runs out across the water, and time carries it away
		sinceRing += dt;
		// Fires only on the frame where flare crosses RingMoment upward, so a kick that stays loud
		// for several frames makes one ring, not one per frame. The 0.25 second gap stops two
		// kicks close together from stacking rings on top of each other.
		if (flare * Reaction > RingMoment && before * Reaction <= RingMoment && sinceRing > 0.25f)
		{
			rings.Add(new Vector2(0f, flare));
			// The shader has room for four rings; the oldest goes first. With five in the list the
			// earliest is dropped, leaving the four newest.
			if (rings.Count > 4) rings.RemoveAt(0);
			sinceRing = 0f;
		}
		else if (sinceRing < 0.12f && rings.Count > 0)
		{
			// more of the same moment makes the ring it began with that little bit brighter
			var last = rings[^1];
			rings[^1] = last with { Y = MathF.Max(last.Y, flare) };
		}
		for (var i = 0; i < rings.Count; i++) rings[i] += new Vector2(dt * Speed, 0f);
		// X is the ring's age in scene seconds; the shader fades it by exp(-age * 0.45), so at 8
		// it is down to about 3 percent and is let go.
		rings.RemoveAll(r => r.X > 8f);

		clock += dt * Speed;
		// Time and the two clocks wrap at 4096 because the shader's drift makes one full turn
		// every 4096, so the wrap leaves no jump. Kept in double so that small steps are not lost
		// as the clocks grow.
		Time = (float)(clock % 4096.0);
		// The ground flows at half speed in silence and faster with the middle. The aurora sways
		// faster still with the middle and with the flare.
		flow = (flow + dt * Speed * (0.5f + 0.5f * middle * Reaction)) % 4096.0;
		sway = (sway + dt * Speed * (0.5f + 0.6f * middle * Reaction + 0.8f * flare * Reaction)) % 4096.0;
	}

	public override void Draw(in LiveDraw d)
	{
		// The eye's wobble takes sines of this; wrapping at 100000 keeps it from growing, at the
		// cost of one jump when it wraps.
		var slow = clock % 100000.0;

		// the eye drifts slowly from side to side, and rises and sinks a little
		var eye = new Vector4((float)Math.Sin(slow * 0.03) * 0.3f,
		                      1.5f + (float)Math.Sin(slow * 0.05) * 0.05f, 0f, 1f);
		// half of a 48 degree field of view
		var tanH = MathF.Tan(0.41887903f);
		// The view is tipped down by about a tenth of the half field, which lowers the horizon.
		// The third value is the angle one pixel covers in height, for a 1080 pixel frame about
		// 0.00041.
		var view = new Vector4(tanH, -0.12f * tanH, 2f * tanH / d.Height, 0f);
		// Rings not in use get an age of 99 and power 0, so exp(-99 * 0.45) makes them vanish in
		// the shader.
		Span<float> ages = stackalloc float[4] { 99f, 99f, 99f, 99f };
		Span<float> powers = stackalloc float[4];
		// Only the four newest rings are sent, matching the four slots in the shader.
		var at = Math.Max(0, rings.Count - 4);
		for (var i = at; i < rings.Count; i++) { ages[i - at] = rings[i].X; powers[i - at] = rings[i].Y * Reaction; }

			Gpu.Set(uniforms, new Uniforms
			{
				Eye = eye,
				A = new Vector4(d.Aspect, Time, (float)flow, (float)sway),
			B = new Vector4(flare * Reaction, middle * Reaction, top * Reaction, Reaction),
			C = view,
			RingAge = new Vector4(ages),
			RingPower = new Vector4(powers)
		});

		// the fields: the ground's height, the aurora, the tint of its lines -- soft things, a third of the size
		var width = (d.Width + 2) / 3;
		// Rounds up, so that 1080 becomes 360 and 1081 becomes 361, and every pixel of the frame
		// has a field cell over it.
		var height = (d.Height + 2) / 3;
		// The field texture is made again only when its size changes, such as on a resize or at
		// first use.
		if (fields is null || fieldsWidth != width || fieldsHeight != height)
		{
			ReleaseFields();
			// The size is kept at least 1 by 1, because a texture cannot be made with no width or
			// height.
			fields = Gpu.Device.CreateTexture2D(new Texture2DDescription(
				Vortice.DXGI.Format.R32G32B32A32_Float, (uint)Math.Max(width, 1), (uint)Math.Max(height, 1),
				1, 1, BindFlags.RenderTarget | BindFlags.ShaderResource));
			fieldsTarget = Gpu.Device.CreateRenderTargetView(fields);
			fieldsView = Gpu.Device.CreateShaderResourceView(fields);
			fieldsWidth = width;
			fieldsHeight = height;
		}
		var context = d.Context;
		// The fields are drawn first, into their own target, and the frame then reads them; this
		// order has to hold.
		context.OMSetRenderTargets(fieldsTarget);
		context.RSSetViewport(new Viewport(0, 0, Math.Max(width, 1), Math.Max(height, 1)));
		context.VSSetShader(vertex);
		context.PSSetShader(fieldsPixel);
		context.PSSetConstantBuffer(0, uniforms);
		// Three vertices make one triangle that covers the whole view; film_fullscreen builds it
		// from the vertex number, with no vertex buffer.
		context.Draw(3, 0);

		// the frame as usual
		d.Bind();
		context.PSSetShader(pixel);
		// The sampler filters linearly, so the third-size fields blend smoothly into the full-size
		// frame.
		context.PSSetShaderResource(0, fieldsView);
		context.PSSetSampler(0, Gpu.Linear);
		context.Draw(3, 0);
		// The fields are unbound once drawn, so the next frame can render to the texture without
		// it still being bound as an input.
		context.PSSetShaderResource(0, null);
	}

	private void ReleaseFields()
	{
		// Views are released before the texture they were made from.
		fieldsView?.Dispose();
		fieldsTarget?.Dispose();
		fields?.Dispose();
		fieldsView = null;
		fieldsTarget = null;
		fields = null;
	}

	public override void Dispose()
	{
		ReleaseFields();
		uniforms.Dispose();
		base.Dispose();
	}

	/// <summary>
	/// The order and size of these must match the shader's AurU block: six float4 values, 96 bytes.
	/// </summary>
	private struct Uniforms
	{
		public Vector4 Eye; // x is how far along, y is how high up, z is how far ahead
		public Vector4 A; // the aspect, the time, the ground's clock, the aurora's clock
		public Vector4 B; // the flare, the middle, the top, how much the sound takes here
		public Vector4 C; // tan of half the view's width, the view's shift up, a pixel's angle in it
		public Vector4 RingAge; // how old the rings on the water are, up to four
		public Vector4 RingPower; // and how bright each one is
	}
}
