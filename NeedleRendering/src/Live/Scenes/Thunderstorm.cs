/*
 * Animates a thunderstorm over a still picture. Each frame, Step follows the music's bass, middle
 * and treble and builds a charge. On strong beats, or now and then in silence, it starts a bolt or
 * a sheet of light, then turns their ageing pulses into light levels and advances the clocks that
 * drive the shader's clouds, wind and rain. A bolt's channel is built once, when it strikes:
 * Fractal makes jagged paths, Channel and Branch turn them into up to 320 lit segments, and box
 * bounds them. Draw packs all of this into one constant buffer and draws the picture, then adds
 * the bolt's light over the box when it is lit. The HLSL in Source shares its uniform layout with
 * Uniforms and its storm_base with Base, so each pair must change together.
 */
using System.Numerics;
using Needle.Live;
using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace Needle.Rendering.Live.Scenes;

/// <summary>The Live painting "Thunderstorm": the cloud over the prairie
///   (a picture from the wallpapers: `LiveStorm.jpg`).</summary>
/// <remarks>
/// The picture is a shelf cloud over a wheat field with a dirt road across it, a gap of sunset under the
/// cloud and a band of heavy rain to the right. The live scene moves what a storm moves: the clouds churn
/// and slide along the shelf's bands, the rain curtains sway and streak, the wheat bends in gusts that rise
/// with the bass. The music charges the sky: a strong beat on a charged sky strikes a bolt (then rests
/// 4–7 s), a lesser one may light a sheet inside the cloud; in silence a distant flash comes now and then.
/// A bolt is a forked channel from the cloud's base to the ground, drawn as a core and a glow over the
/// picture, hidden behind the far tree line; it lights the cloud from inside, the rain round it and the land.
/// </remarks>
public sealed class Thunderstorm : LivePainting
{
	/// <summary>
	/// Each segment takes two float4 in segments and in the GPU buffer: first its ends (p.x, p.y,
	/// q.x, q.y), then its light at both ends, how far down the channel it lies and its kind (0
	/// main, 1 branch). Add drops anything past this count.
	/// </summary>
	const int MaxSegments = 320;
	/// <summary>the horizon line in the picture (share of the height): the rain stops there, the bolts reach it</summary>
	const float Horizon = 0.8395f;
	/// <summary>the leader's time: the channel creeps down towards the ground for this long before the first stroke</summary>
	const float LeaderTime = 0.034f;

	/// <summary>
	/// One constant buffer serves both passes: the picture's storm_fragment and the bolt's vertex
	/// and pixel shaders all read register b0 from it.
	/// </summary>
	readonly ID3D11Buffer      uniforms;
	/// <summary>
	/// A dynamic structured buffer of float4 that holds the segments for bolt_fragment; it is
	/// rewritten only when a new channel has been built.
	/// </summary>
	readonly ID3D11Buffer      segmentBuffer;
	readonly ID3D11ShaderResourceView segmentView;
	readonly ID3D11VertexShader boltVertex;
	readonly ID3D11PixelShader  boltPixel;
	/// <summary>
	/// A fixed seed, so given the same music and frame times the sequence of strikes, places and
	/// shapes repeats.
	/// </summary>
	readonly Random random = new(1126);
	readonly Vector4[] segments = new Vector4[MaxSegments * 2];
	/// <summary>
	/// Only the first segmentCount pairs in segments are valid; Channel resets the count to 0
	/// before filling them again.
	/// </summary>
	int     segmentCount;
	/// <summary>
	/// Set by Channel and cleared by Draw after the upload, so a channel is copied to the GPU once
	/// rather than every frame.
	/// </summary>
	bool    segmentsChanged;
	/// <summary>the bolt's box (picture-uv: left, top, right, bottom), where its geometry can be</summary>
	Vector4 box;
	/// <summary>the picture's clock (wall seconds × Speed); Time is it wrapped by 4096 s</summary>
	double clock;

	/// <summary>
	/// The shader's four clocks: flow wraps at 1 and is the phase of the flow-map crossfade; churn,
	/// wind and rain wrap at 4096, where liveDrift's angle completes a whole turn, so the drifting
	/// noise continues without a jump when they come round.
	/// </summary>
	double churn, wind, rain, flow;
	/// <summary>
	/// bass, middle and top follow the music's levels; flare is a quickly fading response to hits;
	/// loud is a slowly fading peak used to tell music from silence.
	/// </summary>
	float bass, bassAverage, middle, top, flare, loud;
	/// <summary>
	/// Starts at the calm value that wantGusts falls back to when the bass is silent.
	/// </summary>
	float gusts = 0.85f;
	/// <summary>
	/// The last beat counter seen; a beat is any frame where levels.Beats differs from it.
	/// </summary>
	int   beats;
	/// <summary>the sky's charge: builds with the music, spent by a strike (and a little by a sheet)</summary>
	float charge = 0.2f, rest = 3f, sinceBolt = 99f, sinceFlash = 99f, idleIn = 7f;
	/// <summary>
	/// Starts at -1, so the first strike's spacing test always passes: every x it draws is at least
	/// 0.36.
	/// </summary>
	float lastX = -1;
	/// <summary>
	/// Starts off the picture, so the first sheet's place passes its distance test, since every
	/// drawn place is at least 0.38 from it in y.
	/// </summary>
	Vector2 lastSheet = new(-1, -1);
	readonly Discharge bolt = new();
	readonly Discharge sheet = new();
	/// <summary>
	/// Results of Step for Draw: mainLight and branchLight go to Bolt.x and Bolt.y, reach to
	/// Bolt.z, cloudA and cloudB to the two cloud lights' strengths, and landLight to Strike.w.
	/// </summary>
	float mainLight, branchLight, reach = 1, cloudA, cloudB, landLight;

	/// <summary>the scene's shaders: the picture with its clouds, rain, wheat and the lightning's light, and the bolt drawn over it</summary>
	const string Source = @"struct FilmOut { float4 position : SV_Position; float2 uv : TEXCOORD0; };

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
cbuffer StormU : register(b0) {
    float4 view, music, air, weather, lightA, lightB, strike, boltBox, bolt;
};
StructuredBuffer<float4> segments : register(t1);

static const float Horizon = 0.8395;
// what a screen of another shape keeps: the shelf cloud, the rain and the horizon under them
static const float4 Subject = float4(0.30, 0.36, 0.97, 0.90);
// lightning's light: white with a little blue in it
static const float3 Flash = float3(0.78, 0.85, 1.0);

// the cloud's base over a place across the picture (as Thunderstorm.Base)
float storm_base(float x) { return 0.755 - 0.13 * max(x - 0.47, 0.0); }

// the rain curtains: under the base, right of the clear gap over the sunset, down to the horizon
float storm_rain(float2 uv) {
    float base = storm_base(uv.x);
    return smoothstep(0.455, 0.53, uv.x) * smoothstep(base - 0.005, base + 0.03, uv.y)
         * smoothstep(Horizon - 0.0005, Horizon - 0.006, uv.y);
}

// the dirt road, from the horizon down to the bottom right
float storm_road(float2 uv) {
    float t = saturate((uv.y - 0.845) / 0.155);
    float left = lerp(0.851, 0.732, t), right = lerp(0.859, 1.08, t);
    return smoothstep(left - 0.004, left + 0.003, uv.x) * smoothstep(right + 0.004, right - 0.003, uv.x);
}

// a light inside the cloud: brightest at its middle, spread wider across than up and down (as the cloud is),
// patchy (it comes out where the cloud is thinner), the patches another pattern for each place
float storm_light(float2 uv, float4 l) {
    float2 d = (uv - l.xy) * float2(view.y, 1.0) / (l.z * float2(1.6, 1.0));
    float r2 = dot(d, d);
    if (l.w <= 0.0 || r2 > 9.0) return 0.0;
    float2 q = uv * float2(view.y, 1.0) * 6.0 + l.xy * 53.0;
    float patchy = 0.3 + 1.4 * (noise(q) * 0.65 + noise(q * 2.3 + 7.1) * 0.35);
    return l.w * exp(-r2) * patchy;
}

float4 storm_fragment(FilmOut i) : SV_Target {
    float2 uv = painting_cover(i.uv, view.x, view.y, Subject);
    float2 gx = ddx(uv), gy = ddy(uv);
    float2 asp = float2(view.y, 1.0);
    float reaction = view.w, top = music.w;
    float sky = smoothstep(Horizon - 0.004, Horizon - 0.04, uv.y);
    float land = smoothstep(Horizon + 0.003, Horizon + 0.012, uv.y);
    float rain = storm_rain(uv);
    float road = storm_road(uv);

    // The clouds. They churn a little in place (a slow warp, two sizes of it, drifting through its noise) and
    // their layers slide along the shelf's bands, up and to the right, the low near ones fastest: the picture
    // read twice, each copy sliding a little and fading out as the other fades in (a flow map), the copies'
    // turns out of step from place to place so no moment shows all of it fading at once. The rain doesn't
    // slide with them.
    float2 q1 = uv * asp * float2(2.6, 4.2);
    float2 w1 = float2(noise(q1 + liveDrift(air.y, 0.04, 0.4)), noise(q1 + float2(5.2, 1.3) + liveDrift(air.y, 0.035, 2.3))) - 0.5;
    float2 q2 = uv * asp * float2(8.0, 12.0);
    float2 w2 = float2(noise(q2 + liveDrift(air.y, 0.12, 1.1)), noise(q2 + float2(3.7, 8.1) + liveDrift(air.y, 0.11, 3.9))) - 0.5;
    float2 warp = (w1 * 0.005 + w2 * 0.0015) / asp * (1.0 - 0.7 * rain);
    float2 dir = normalize(float2(1.0, -0.30 + 0.35 * (uv.x - 0.3)));
    float lower = 0.35 + 0.65 * smoothstep(0.2, 0.72, uv.y);
    // (the rain's own streaks flow down instead, their denser and thinner stretches falling slowly)
    float2 flow = lerp(dir * lower / asp, float2(0.0, 2.2), rain);
    float phase = air.x + noise(uv * asp * 1.7 + 11.0);
    float p0 = frac(phase), p1 = frac(phase + 0.5), w0 = 1.0 - abs(2.0 * p0 - 1.0);
    const float Span = 0.008;
    float2 at0 = uv + (warp - flow * (p0 - 0.5) * Span) * sky;
    float2 at1 = uv + (warp - flow * (p1 - 0.5) * Span) * sky;

    // The rain curtains sway, more at their feet, where the wind under the storm pushes them.
    float base = storm_base(uv.x);
    float fall = saturate((uv.y - base) / (Horizon - base));
    float2 rq = float2(uv.x * view.y * 5.0, uv.y * 3.0) + liveDrift(air.w, 0.03, 0.2);
    float sway = (noise(rq) - 0.5) * 0.005 * rain * (0.25 + 0.75 * fall);
    at0.x += sway;
    at1.x += sway;

    // The wheat: gusts rolling across the field from the right, towards the left and the viewer (a pattern
    // on the ground itself, so it is big near and small far off), bending the ears to the left and a little
    // down — further near the viewer, as a lean of the same size looks — and each ear trembling.
    float near = saturate((uv.y - Horizon) / (1.0 - Horizon));
    float depth = 1.0 / max(near, 0.02);
    float2 ground = float2((uv.x - 0.5) * view.y * depth, min(depth, 40.0));
    float gust = fbm(ground * float2(0.16, 0.11) + liveDrift(air.z, 0.9, 0.6));
    float2 fq = float2(uv.x * view.y * 150.0, uv.y * 70.0) + liveDrift(air.z, 3.0, 2.0);
    float tremble = noise(fq) - 0.5;
    float bend = (gust - 0.35) * weather.x;
    float field = land * (1.0 - road);
    float2 lean = float2(-(bend * 0.009 + tremble * 0.002 * weather.x), abs(bend) * 0.002) * near / asp * field;
    at0 -= lean;
    at1 -= lean;

    float3 c = pic.SampleGrad(ps, at0, gx, gy).rgb * w0 + pic.SampleGrad(ps, at1, gx, gy).rgb * (1.0 - w0);
    // the bent patches catch the light
    c *= 1.0 + (gust - 0.45) * 0.12 * weather.x * field * smoothstep(0.05, 0.3, near);

    // The rain's streaks drifting down and shimmering (two layers at different paces, so they change as they
    // go rather than slide), patchy across the curtains.
    float2 sq = float2(uv.x * view.y * 240.0, uv.y * 9.0);
    float streak = noise(sq + liveDrift(air.w, 0.08, -1.5707963)) * 0.6 + noise(sq * float2(1.9, 1.4) + 4.1 + liveDrift(air.w, 0.14, -1.45)) * 0.4;
    float patch = noise(float2(uv.x * view.y * 7.0, uv.y * 3.0) + liveDrift(air.w, 0.04, 0.3));
    c *= 1.0 + rain * (streak - 0.5) * (0.012 + 0.02 * patch) * (1.0 + 0.4 * top * reaction);

    float3 lin = painting_unfilm(c);

    // The lightning's light. The cloud lit from inside round each light, brighter where the cloud is thin
    // and pale in the picture (its own pattern, so its billows show), a little even in its darkest folds;
    // the upper left, under the desktop's clock, kept calmer.
    float albedo = saturate(painting_luma(pic.SampleLevel(ps, at0, 1.5).rgb) * 2.0);
    float calm = 1.0 - 0.55 * smoothstep(0.42, 0.15, uv.x) * smoothstep(0.45, 0.15, uv.y);
    float la = storm_light(uv, lightA), lb = storm_light(uv, lightB);
    // the base's underside right over the bolt, lit from below by its channel
    float under = exp(-pow((uv.x - strike.x) * view.y / 0.08, 2.0)) * smoothstep(strike.y - 0.06, strike.y - 0.004, uv.y)
                * smoothstep(strike.y + 0.015, strike.y, uv.y) * bolt.x * 0.6;
    float lit = (la + lb + under) * calm * (1.0 - land);
    // (the sunset's clear sky glows with the sun's light, not the bolt's: it isn't made brighter as the cloud
    // is — review, 26.11.2026, a bolt over the gap turned the orange band under it red-hot)
    float sunset = smoothstep(0.08, 0.25, c.r - c.b);
    lin += lit * (Flash * (0.02 + 0.55 * albedo * albedo) + lin * 2.2 * (1.0 - sunset));
    // the rain round the bolt glows with it, the rest of the rain a little with the cloud's light
    float column = exp(-pow((uv.x - strike.x) * view.y / 0.035, 2.0)) * smoothstep(strike.y - 0.01, strike.y + 0.02, uv.y);
    lin += Flash * rain * (column * bolt.x * (0.04 + 0.22 * strike.z) + lit * 0.04);
    // the land flashes, more towards the bolt
    float toward = 0.6 + 0.4 * exp(-abs(uv.x - strike.x) * 2.5);
    lin += land * strike.w * toward * (lin * Flash * 0.45 + Flash * 0.002);
    // and the whole sky a little with a big flash
    lin += (1.0 - land) * (lightA.w + lightB.w) * 0.02 * calm * (lin + Flash * 0.01);
    return float4(lin, 1.0);
}

struct BoltOut { float4 position : SV_Position; float2 at : TEXCOORD0; };

// the bolt's box, on the picture, put where the picture is on the screen
BoltOut bolt_vertex(uint vid : SV_VertexID) {
    float2 corner = float2(vid & 1, vid >> 1);
    float2 at = lerp(boltBox.xy, boltBox.zw, corner);
    float2 s = painting_uncover(at, view.x, view.y, Subject);
    BoltOut o;
    o.position = float4(s.x * 2.0 - 1.0, 1.0 - s.y * 2.0, 0.0, 1.0);
    o.at = at;
    return o;
}

// The channel: a thin core far past white and a glow round it (wider and softer through the rain), each
// pixel lit by its brightest segment. Hidden behind the far tree line where it meets the ground.
float4 bolt_fragment(BoltOut i) : SV_Target {
    float2 at = i.at;
    float pixel = abs(ddy(at.y)) + 1e-7;
    float2 p = at * float2(view.y, 1.0);
    float haze = strike.z;
    // the core about 1.5 px across on a 1080p screen; never thinner than a pixel, its light kept
    float want = 0.00085 * (1.0 + 0.8 * haze) / pixel;
    float width = max(want, 0.8);
    float thin = want / width;
    float glowWidth = 0.0035 * (1.0 + 1.2 * haze) / pixel;
    float core = 0.0, glow = 0.0;
    // how far round a segment its light can be seen (its glow down to a thousandth): a segment whose box
    // grown by that is away from this pixel is passed over at the cost of a test
    float reach = glowWidth * 7.0 * pixel;
    uint n = (uint)bolt.w;
    for (uint k = 0; k < n; k++) {
        float4 s = segments[k * 2];
        float2 halfway = (s.zw - s.xy) * 0.5;
        if (any(abs(p - s.xy - halfway) > abs(halfway) + reach)) continue;
        float4 q = segments[k * 2 + 1];
        if (q.z > bolt.z) continue;
        float2 ab = s.zw - s.xy, ap = p - s.xy;
        float h = saturate(dot(ap, ab) / max(dot(ab, ab), 1e-12));
        float d = length(ap - ab * h) / pixel;
        float own = lerp(q.x, q.y, h);
        float light = own * (q.w < 0.5 ? bolt.x : bolt.y);
        float w = width * (q.w < 0.5 ? 1.0 : 0.5 + 0.5 * saturate(own));
        core = max(core, light * exp(-d * d / (w * w)));
        glow = max(glow, light * exp(-d / glowWidth));
    }
    // the far tree line in front of where it strikes
    float near = smoothstep(Horizon - 0.0035, Horizon - 0.001, at.y);
    float above = painting_luma(pic.SampleLevel(ps, float2(at.x, Horizon - 0.007), 0.0).rgb);
    float here = painting_luma(pic.SampleLevel(ps, at, 0.0).rgb);
    float hidden = max(near * smoothstep(0.8, 0.6, here / max(above, 0.02)), step(Horizon + 0.001, at.y));
    float3 colour = float3(0.92, 0.94, 1.0) * core * thin * 10.0 * (1.0 - 0.5 * haze)
                  + float3(0.55, 0.60, 1.0) * glow * (0.3 + 0.4 * haze);
    return float4(colour * (1.0 - hidden), 1.0);
}";

	public static LiveScene Make(LiveGpu gpu) => new Thunderstorm(gpu);

	/// <summary>
	/// The base class gets the same Source with storm_fragment as its pixel entry; the bolt's two
	/// shaders are compiled from that same text.
	/// </summary>
	Thunderstorm(LiveGpu gpu) : base(gpu, "storm", "LiveStorm.jpg", Source, "storm_fragment")
	{
		uniforms   = gpu.Constants<Uniforms>();
		boltVertex = gpu.Vertex("storm", Source, "bolt_vertex");
		boltPixel  = gpu.Pixel("storm", Source, "bolt_fragment");
		ID3D11Device device = gpu.Device;
		// 640 float4 of 16 bytes each (10240 bytes), with CPU-write dynamic usage so Draw can map
		// it with WriteDiscard, and a structure stride of 16 to match StructuredBuffer<float4>.
		var description = new BufferDescription(MaxSegments * 2 * 16, BindFlags.ShaderResource, ResourceUsage.Dynamic,
			CpuAccessFlags.Write, ResourceOptionFlags.BufferStructured, 16);
		segmentBuffer = device.CreateBuffer(description);
		// A structured buffer's view takes the Unknown format; it spans all 640 elements, while
		// the shader reads only the first Bolt.w segments.
		segmentView   = gpu.Device.CreateShaderResourceView(segmentBuffer,
			new ShaderResourceViewDescription(segmentBuffer, Vortice.DXGI.Format.Unknown, 0, MaxSegments * 2));
	}

	//──────── sheets, bolts ────────

	public override FilmLook Look { get { FilmLook look = base.Look; look.Glow = 0.6f; look.GlowFrom = 0.55f; return look; } }

	/// <summary>
	/// Uniform in [0, 1); every random choice in the scene comes from this one seeded generator.
	/// </summary>
	float Rand() => random.NextSingle();
	/// <summary>a normal random number (Box–Muller)</summary>
	float Gauss() { float a = MathF.Max(1e-6f, Rand()), b = Rand(); return MathF.Sqrt(-2f * MathF.Log(a)) * MathF.Cos(6.28318530718f * b); }

	/// <summary>the cloud's base over a place across the picture (as storm_base in the shader)</summary>
	static float Base(float x) => 0.755f - 0.13f * MathF.Max(x - 0.47f, 0f);

	/// <summary>
	/// The order inside Step matters: the music is followed first, then the charge and the triggers
	/// that may restart bolt or sheet, then their light is read at the new age, and the clocks come
	/// last.
	/// </summary>
	public override void Step(LiveLevels levels, float dt)
	{
		// The step's length for the frame-based rates below, where it serves both as an exponent
		// on decay factors and as a multiplier on follow rates.
		float a = Frames(dt);
		// Levels are capped at 1.3, so a loud spike can't push the gusts, charge or hit far past
		// their usual range.
		LiveMath.Follow(ref bass, MathF.Min(levels.Bass, 1.3f), 0.95f, a);
		LiveMath.Follow(ref middle, MathF.Min(levels.Mid, 1.3f), 0.96f, a);
		LiveMath.Follow(ref top, MathF.Min(levels.Treble, 1.3f), 0.90f, a);
		bool beat = levels.Beats != beats; beats = levels.Beats;
		// A slow average of the followed bass, moving 2% of the way per frame unit (capped at all
		// of it), that hit compares against.
		bassAverage += (bass - bassAverage) * MathF.Min(1f, 0.02f * a);
		// A hit is bass rising above 105% of its average, boosted and curved, plus half the beat's
		// strength on a beat. For example, bass 0.6 over an average of 0.4 gives (0.6−0.42)·2.4 =
		// 0.432, and 0.432^1.2 ≈ 0.365; a 0.8 beat adds 0.4, so hit ≈ 0.765 (never more than 1.3).
		float hit = MathF.Min(1.3f, MathF.Pow(MathF.Max(0, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + (beat ? levels.BeatStrength * 0.5f : 0));
		// flare jumps to a hit at once and then loses 10% per frame unit, so it marks the last
		// strong moment briefly.
		flare = MathF.Max(flare * MathF.Pow(0.9f, a), hit);
		// loud decays slowly (1.5% per frame unit) from the loudest band, so short pauses in the
		// music still count as sound.
		loud = MathF.Max(loud * MathF.Pow(0.985f, a), MathF.Max(bass, MathF.Max(middle, top)));
		bool sounds = loud > 0.06f;

		// The wheat's gust strength rises with bass and flare, scaled by Reaction, from the calm
		// 0.85.
		float wantGusts = 0.85f + (0.45f * bass + 0.25f * flare) * Reaction;
		// Gusts build at 1.1 per second and settle at 0.5 per second, so the wind picks up faster
		// than it dies down.
		gusts += (wantGusts - gusts) * MathF.Min(1f, dt * (wantGusts > gusts ? 1.1f : 0.5f));

		float vigour = MathF.Min(1.2f, 0.6f * bass + 0.4f * middle);
		// The charge fills at 0.05 to 0.29 per second with Reaction 1. In silence it takes 16 s to
		// go from 0.2 to 1, at full vigour about 2.8 s. The cap of 1.6 means at most 0.6 is left
		// over after a strike.
		charge = MathF.Min(1.6f, charge + dt * (0.05f + 0.20f * vigour) * (0.6f + 0.4f * Reaction));
		// Both timers stop at 99 s, which also marks "long ago" for their starting values.
		sinceBolt = MathF.Min(99f, sinceBolt + dt); sinceFlash = MathF.Min(99f, sinceFlash + dt);

		if (beat && sounds)
		{
			// For example, beat strength 0.8, bass 1 and Reaction 1 give 0.8·1·1 = 0.8. That
			// passes the strike threshold, and the strike's strength is min(1.25, 0.7 + 0.4) =
			// 1.1.
			float force = levels.BeatStrength * (0.55f + 0.45f * MathF.Min(1.2f, levels.Bass)) * (0.75f + 0.25f * Reaction);
			// A strike needs a strong beat, a full charge and the rest since the last bolt to have
			// passed; failing any of these, a weaker test below may light a sheet instead.
			if (force >= 0.62f && charge >= 1f && sinceBolt >= rest)
			{
				Strike(MathF.Min(1.25f, 0.7f + 0.5f * force), false);
				// The next strike must wait 4 to 7 s, and spends one whole unit of charge.
				charge -= 1f; rest = 4f + 3f * Rand();
			}
			else if (force >= 0.45f && sinceFlash >= 3f && !bolt.Live && Rand() < 0.18f * Reaction)
			{
				// A sheet comes only on a fairly strong beat, at least 3 s after any flash, with
				// no bolt still lit, and then only with chance 0.18·Reaction.
				Sheet(MathF.Min(1f, 0.45f + 0.5f * force), false);
				// A sheet spends a little charge; its own test doesn't look at the charge, so it
				// may take the charge under zero.
				charge -= 0.1f;
			}
		}
		// In silence, a countdown brings a faint distant flash, a quarter of them bolts and the
		// rest sheets. While music plays the countdown is held at 6 s or more, so a flash comes at
		// least 6 s into a silence.
		if (!sounds)
		{
			idleIn -= dt;
			if (idleIn <= 0)
			{
				if (Rand() < 0.25f) Strike(0.45f + 0.15f * Rand(), true);
				else                Sheet(0.3f + 0.2f * Rand(), true);
				// The next distant flash is 9 to 23 s later, if the silence lasts.
				idleIn = 9f + 14f * Rand();
			}
		}
		else idleIn = MathF.Max(idleIn, 6f);

		// Ages stop at 99 s. A discharge is lit while its Age is under End, so a new one begins
		// just by setting Age to 0.
		bolt.Age = MathF.Min(99, bolt.Age + dt);
		sheet.Age = MathF.Min(99, sheet.Age + dt);
		if (bolt.Live)
		{
			// reach grows from 0 to 1 over the leader's time; bolt_fragment skips every segment
			// whose "down" is past it, so the channel is drawn creeping from the cloud to the
			// ground.
			reach = LiveMath.Saturate(bolt.Age / LeaderTime);
			// During the leader, a faint light of 0.05 to 0.15 shows the growing channel before
			// the first stroke (which starts at LeaderTime) lights it.
			float q = bolt.Age < LeaderTime ? 0.05f + 0.10f * reach : 0f;
			// The channel and branch lights follow their own pulse shapes, scaled by the bolt's
			// strength; the cloud light around the bolt uses all its pulses.
			mainLight = (bolt.ChannelLight(dt) + q) * bolt.Strength;
			branchLight = (bolt.BranchLight(dt) + q) * bolt.Strength;
			cloudA = bolt.CloudLight(dt) * bolt.Strength;
		}
		else { mainLight = branchLight = cloudA = 0f; }
		// The sheet's light is a second light in the cloud, independent of the bolt, so both may
		// glow at once.
		cloudB = sheet.Live ? sheet.CloudLight(dt) * sheet.Strength : 0f;
		// The land flashes mostly with a bolt's cloud light and only weakly with a sheet's.
		landLight = cloudA * 0.85f + cloudB * 0.3f;

		// Every clock runs on picture time, wall seconds times Speed, so changing the speed
		// changes the whole scene's pace alike.
		double g = dt * Speed;
		// One flow turn takes 4 s of picture time; the shader reads the picture twice, half a turn
		// apart, and crossfades.
		flow = (flow + g / 4.0) % 1.0;
		churn = (churn + g) % 4096.0;
		// The wind clock runs at 0.6 to 1 times picture time (more with stronger gusts), so the
		// wheat's patterns move faster in a gusty spell.
		wind = (wind + g * (0.6 + 0.4 * gusts)) % 4096.0;
		// The rain falls faster with the middle band, by up to 30% times middle times Reaction.
		rain = (rain + g * (1.0 + 0.3 * middle * Reaction)) % 4096.0;
		// clock wraps at a million seconds, well before a double loses precision; Time wraps it
		// again at 4096, the period the shader's twinkle and drift rates complete.
		clock = (clock + g) % 1e6;
		Time = (float)(clock % 4096.0);
	}

	/// <summary>a sheet of light inside the cloud: a few flickers round a place away from the last one
	/// (farther right and smaller when distant)</summary>
	void Sheet(float strength, bool distant)
	{
		Vector2 light;
		for (int tries = 0; ; tries++)
		{
			// A distant sheet sits to the right (x 0.58 to 0.96) and low (y 0.60 to 0.70); a near
			// one anywhere over x 0.42 to 0.96, y 0.38 to 0.70.
			light = distant ? new Vector2(0.58f + 0.38f * Rand(), 0.60f + 0.10f * Rand()) : new Vector2(0.42f + 0.54f * Rand(), 0.38f + 0.32f * Rand());
			// Up to twelve places are drawn, looking for one at least 0.18 from the last sheet;
			// after the eleventh retry the last draw is kept.
			if (Vector2.Distance(light, lastSheet) >= 0.18f || tries >= 11) break;
		}

		lastSheet = light;
		// Restarting Age at 0 makes the sheet live again and replaces any sheet still lit.
		sheet.Age = 0f; sheet.Strength = strength; sheet.Light = light;
		sheet.Radius = distant ? 0.09f + 0.05f * Rand() : 0.14f + 0.10f * Rand();
		// Two to five flickers; the Discharge arrays hold ten, so this never overflows.
		sheet.Count = 2 + random.Next(4);
		// Flickers start at 0 s and follow 0.05 to 0.18 s apart. With three flickers and gaps
		// 0.10, 0.12 and 0.08, they fall at 0, 0.10 and 0.22 s, at ends at 0.30, and End is 1.10
		// s, leaving the last pulses time to fade.
		float at = 0f;
		for (int i = 0; i < sheet.Count; i++)
		{
			sheet.At[i] = at;
			// The first flicker is the brightest (0.7 to 1), so the sheet opens with its main
			// flash; the later ones are 0.35 to 1.
			sheet.Amp[i] = i == 0 ? 0.7f + 0.3f * Rand() : 0.35f + 0.65f * Rand();
			sheet.Channel[i] = false;
			at += 0.05f + 0.13f * Rand();
		}
		sheet.End = at + 0.8f;
		sinceFlash = 0f;
	}

	/// <summary>a bolt: a place away from the last one (farther right and hazier when distant), its strokes
	/// down the channel and its glows after, its light in the cloud, and the channel itself</summary>
	void Strike(float strength, bool distant)
	{
		float x;
		for (int tries = 0; ; tries++)
		{
			// A distant bolt lands to the right (x 0.60 to 0.92); up to sixteen tries look for one
			// at least 0.14 across from the last bolt.
			x = distant ? 0.60f + 0.32f * Rand() : 0.36f + 0.56f * Rand();
			if (MathF.Abs(x - lastX) >= 0.14f || tries >= 15) break;
		}

		lastX = x;
		// The requested strength varies by ±15% from bolt to bolt.
		bolt.Age = 0f; bolt.Strength = strength * (0.85f + 0.30f * Rand());
		// Haze grows as the ground point moves from x 0.46 to 0.60, into the rain on the right,
		// and by 0.25 more for a distant bolt; it widens and softens the glow and dims the core in
		// bolt_fragment.
		bolt.Haze = LiveMath.Saturate(LiveMath.Smoothstep(0.46f, 0.60f, x) * (0.55f + 0.30f * Rand()) + (distant ? 0.25f : 0f));
		bolt.GroundX = x;
		bolt.TopY = Base(x);
		// The bolt's light in the cloud sits near its x, 0.04 to 0.07 above the cloud's base.
		bolt.Light = new Vector2(x + (Rand() - 0.5f) * 0.04f, Base(x) - 0.04f - 0.03f * Rand());
		bolt.Radius = 0.09f + 0.06f * Rand();

		//Several strokes quickly after each other down the channel, then a few fainter glows in the cloud.
		int strokes = Rand() < 0.3f ? 2 : Rand() < 0.6f ? 3 : 4;
		// The first stroke comes when the leader has reached the ground.
		float at = LeaderTime; int n = 0;

		// Two, three or four strokes (30%, 42% and 28% of bolts), 0.04 to 0.11 s apart; the first
		// at full strength, the rest at 0.5 to 1.
		for (int i = 0; i < strokes; i++)
		{
			bolt.At[n] = at; bolt.Amp[n] = i == 0 ? 1f : 0.5f + 0.5f * Rand(); bolt.Channel[n] = true;
			n++; at += 0.04f + 0.07f * Rand();
		}
		// Zero to two later glows, 0.08 to 0.23 s apart; they aren't marked as channel, so they
		// light only the cloud and the land. At most six pulses go into the ten slots.
		int glows = random.Next(3);
		for (int i = 0; i < glows; i++)
		{
			at += 0.08f + 0.15f * Rand();
			bolt.At[n] = at; bolt.Amp[n] = 0.2f + 0.3f * Rand(); bolt.Channel[n] = false;
			n++;
		}
		// End leaves 0.7 s after the last pulse starts, so its light can fade before the bolt
		// counts as over.
		bolt.Count = n; bolt.End = at + 0.7f;
		sinceBolt = 0f; sinceFlash = 0f;

		Channel(x, distant);
	}

	/// <summary>a jagged path from a to b by midpoint displacement: at each level every piece gets a point
	/// pushed off its middle, a little less at each level</summary>
	List<Vector2> Fractal(Vector2 a, Vector2 b, int depth, float rough)
	{
		// Each level splits every piece in two: depth 5 turns 2 points into 33 (32 pieces), depth
		// 4 into 17, depth 3 into 9.
		var points = new List<Vector2> { a, b };
		for (int level = 0; level < depth; level++)
		{
			var next = new List<Vector2>(points.Count * 2);
			// The push shrinks by 0.1·rough per level, from 1.25·rough at the first; since it also
			// scales with the piece's length, the finer levels make smaller kinks.
			float amp = rough * (1.25f - 0.10f * level);
			for (int i = 0; i < points.Count - 1; i++)
			{
				Vector2 p = points[i], q = points[i + 1];
				Vector2 d = q - p; float len = d.Length();
				// The unit normal to the piece; a piece of near-zero length gets none, so its
				// midpoint is not pushed sideways.
				Vector2 perp = len > 1e-6f ? new Vector2(-d.Y, d.X) / len : Vector2.Zero;
				// A normal push clamped to ±2.2 keeps a rare large draw from throwing a point far
				// off the line.
				float shift = Math.Clamp(Gauss(), -2.2f, 2.2f) * len * amp;
				next.Add(p);
				// The midpoint also slides up to 7.5% of the piece along it, so the new points are
				// not evenly spaced.
				next.Add((p + q) / 2 + perp * shift + d * ((Rand() - 0.5f) * 0.15f));
			}
			// The loop adds each piece's start and midpoint; the path's last point is added once
			// here.
			next.Add(points[^1]);
			points = next;
		}
		return points;
	}

	/// <summary>
	/// Rotates v by the angle; a negative angle rotates it the other way.
	/// </summary>
	static Vector2 Turn(Vector2 v, float radians)
	{
		float s = MathF.Sin(radians), c = MathF.Cos(radians);
		return new Vector2(v.X * c - v.Y * s, v.X * s + v.Y * c);
	}

	/// <summary>how much of a point of the channel shows: none above the cloud's base, all under it (the point's x
	/// in picture-aspect units)</summary>
	float Shows(Vector2 p) => LiveMath.Smoothstep(Base(p.X / PictureAspect) - 0.008f, Base(p.X / PictureAspect) + 0.008f, p.Y);

	/// <summary>The channel from the cloud's base down to the horizon at x, its forks (fewer when distant) and
	/// their own forks, now and then a few short forks along the base or a second channel, and the box round all of it.</summary>
	void Channel(float x, bool distant)
	{
		// The channel is built with x in picture-aspect units (x times PictureAspect) and y in the
		// picture's height, so lengths and angles are even in both directions; bolt_fragment
		// measures in the same units.
		float aspect = PictureAspect;
		segmentCount = 0;
		// The channel starts 0.02 to 0.055 above the cloud's base, where Shows is 0, so it fades
		// in as it comes out of the cloud.
		Vector2 a = new((x + (Rand() - 0.5f) * 0.03f) * aspect, Base(x) - 0.020f - 0.035f * Rand());
		// The ground point is just past the horizon, where bolt_fragment hides everything below
		// it, so the channel's foot reads as behind the far tree line.
		Vector2 end = new((x + (Rand() - 0.5f) * 0.07f) * aspect, 0.8415f);
		List<Vector2> main = Fractal(a, end, 5, 0.25f);

		//The main channel: how far down it each point is (0 at the cloud, 1 at the ground) and its light there.
		float[] t = new float[main.Count];
		float total = 0f;
		for (int i = 1; i < main.Count; i++) total += Vector2.Distance(main[i - 1], main[i]);
		for (int i = 1; i < main.Count; i++) t[i] = t[i - 1] + Vector2.Distance(main[i - 1], main[i]) / total;
		var shows = new float[main.Count];
		// The main channel's light is 0.72 to 0.86 plus up to 0.14 more towards the ground, times
		// how much of the point is under the cloud's base.
		for (int i = 0; i < main.Count; i++) shows[i] = (0.72f + 0.14f * Rand() + 0.14f * t[i]) * Shows(main[i]);
		for (int i = 0; i < main.Count - 1; i++) Add(main[i], main[i + 1], shows[i], shows[i + 1], t[i], 0f);

		Vector2 fell = Vector2.Normalize(end - a);
		// A distant bolt has two to four forks, a near one three to eight.
		int forks = (distant ? 2 : 3) + random.Next(distant ? 3 : 6);
		for (int k = 0; k < forks; k++)
		{
			// A fork starts 4% to 76% of the way down (the power draws more of them near the top).
			// With 33 points, the index runs from 1 to 22.
			int on = (int)((main.Count - 4) * (0.04f + 0.72f * MathF.Pow(Rand(), 1.4f)));
			Vector2 from = main[on];
			float side = Rand() < 0.5f ? -1f : 1f;
			// Each fork turns 0.30 to 0.87 radians from the channel's direction, to one side or
			// the other.
			Vector2 aim = Turn(fell, side * (0.30f + 0.57f * Rand()));
			// Dividing by the turned direction's y makes the fork drop 25% to 75% of the height
			// left above 0.8335, whatever its angle.
			float span = (0.8335f - from.Y) * (0.25f + 0.50f * Rand()) / aim.Y;
			Vector2 toward = from + aim * span;
			// Forks end no lower than 0.8335, above the horizon, so only the main channel (and a
			// second one) reaches the ground.
			toward = new Vector2(toward.X, MathF.Min(toward.Y, 0.8335f));
			// A fork starts at a quarter to a half of the main channel's light where it leaves it.
			float light = (0.25f + 0.25f * Rand()) * shows[on];
			List<Vector2> path = Fractal(from, toward, 4, 0.24f);
			Branch(path, light, t[on], total, 1.3f);
			//The branch's own fork.
			if (Rand() < 0.55f && path.Count > 8)
			{
				// The fork's own fork starts between a quarter and just under seven twelfths of
				// the way along it (a fork of depth 4 has 17 points, so index 4 to 8).
				int at = path.Count / 4 + random.Next(path.Count / 3);
				Vector2 aim2 = Turn(aim, side * (0.15f + 0.35f * Rand()));
				// If the second turn leaves the path too flat (y under 0.35), it turns the other
				// way instead, so sub-forks still head downwards.
				if (aim2.Y < 0.35f) aim2 = Turn(aim, -side * (0.15f + 0.35f * Rand()));
				Vector2 toward2 = path[at] + aim2 * span * (0.25f + 0.30f * Rand());
				toward2 = new Vector2(toward2.X, MathF.Min(toward2.Y, 0.8335f));
				// A sub-fork has half the fork's light, less the further along it starts; its
				// "down" is set 0.05 later, so the leader reaches it a little after its parent.
				Branch(Fractal(path[at], toward2, 3, 0.26f), light * 0.5f * (1f - (float)at / path.Count), t[on] + 0.05f, total, 1.5f);
			}
		}
		//Now and then a few short forks along the cloud's base, from where the channel comes out of it.
		if (!distant && Rand() < 0.20f)
		{
			// Finds the first point of the channel at least half below the cloud's base, so these
			// forks leave where the channel shows.
			int start = 0;
			while (start < main.Count - 1 && Shows(main[start]) < 0.5f) start++;
			int pouts = 1 + random.Next(2);
			for (int k = 0; k < pouts; k++)
			{
				Vector2 from = main[start];
				float sign = Rand() < 0.5f ? -1f : 1f, dx = sign * (0.06f + 0.12f * Rand());
				// Each ends 0.06 to 0.18 across and just under the cloud's base there, so it runs
				// along the base's underside.
				Vector2 toward = new(from.X + dx, Base((from.X + dx) / aspect) + 0.006f + 0.01f * Rand());
				Branch(Fractal(from, toward, 4, 0.16f), 0.22f + 0.12f * Rand(), t[start], total, 1f);
			}
		}

		//Now and then a second channel to the ground from partway down the first.
		if (!distant && Rand() < 0.20f)
		{
			// The second channel leaves the first 35% to 65% of the way down its points.
			int at = (int)(main.Count * (0.35f + 0.30f * Rand()));
			Vector2 from = main[at];
			// It lands beside the first, by 35% to 85% of the height left above the horizon, on
			// either side, and ends just past the horizon like the main channel.
			Vector2 toward = new(from.X + (Rand() < 0.5f ? -1f : 1f) * (0.35f + 0.50f * Rand()) * (Horizon - from.Y), 0.8415f);
			List<Vector2> path = Fractal(from, toward, 5, 0.22f);
			// Counts the distance walked along the new path, so each segment's "down" continues
			// from the branch point at the main channel's pace.
			float light = 0f;
			for (int i = 0; i < path.Count - 1 && segmentCount < MaxSegments; i++)
			{
				float step = Vector2.Distance(path[i], path[i + 1]);
				// An even light of 0.6 at both ends, marked kind 1 so it shines with the branch
				// light (the first stroke only) and takes the branch width.
				Add(path[i], path[i + 1], 0.6f, 0.6f, t[at] + light / total, 1f);
				light += step;
			}
		}

		//The rectangle.
		Vector2 low = new(float.MaxValue), high = new(float.MinValue);
		// Finds the bounds of every stored segment's two ends, in aspect units.
		for (int i = 0; i < segmentCount; i++)
		{
			Vector4 p = segments[i * 2];
			low = Vector2.Min(low, Vector2.Min(new Vector2(p.X, p.Y), new Vector2(p.Z, p.W)));
			high = Vector2.Max(high, Vector2.Max(new Vector2(p.X, p.Y), new Vector2(p.Z, p.W)));
		}
		// The box is padded by 0.03 for the glow, its x turned back into picture uv, and its
		// bottom capped at 0.8495, below the horizon where the bolt is hidden anyway. With no
		// segments the box is left inverted, but Draw then skips the bolt.
		box = new Vector4((low.X - 0.03f) / aspect, low.Y - 0.03f, (high.X + 0.03f) / aspect, MathF.Min(high.Y + 0.03f, 0.8495f));
		segmentsChanged = true;
	}

	/// <summary>
	/// Stores a fork's path. Its light fades along its length as (1 − walked/length)^fade, and each
	/// end is also dimmed by Shows. Its "down" is from plus the distance walked over the main
	/// channel's length. With fade 1.3, halfway along keeps 0.5^1.3 ≈ 41% of the light.
	/// </summary>
	void Branch(List<Vector2> path, float light, float from, float total, float fade)
	{
		float length = 0f;
		for (int i = 0; i < path.Count - 1; i++) length += Vector2.Distance(path[i], path[i + 1]);
		float walked = 0f;
		for (int i = 0; i < path.Count - 1 && segmentCount < MaxSegments; i++)
		{
			float step = Vector2.Distance(path[i], path[i + 1]);
			float lp = light * MathF.Pow(1f - walked / length, fade) * Shows(path[i]);
			// The max with zero keeps the power's base from going below zero at the last step,
			// where rounding in the summed lengths could push walked + step past length.
			float lq = light * MathF.Pow(MathF.Max(0f, 1f - (walked + step) / length), fade) * Shows(path[i + 1]);
			Add(path[i], path[i + 1], lp, lq, from + walked / total, 1f);
			walked += step;
		}
	}

	void Add(Vector2 p, Vector2 q, float lp, float lq, float down, float kind)
	{
		// Segments dark at both ends (under 0.01) are not stored, such as parts above the cloud's
		// base, so the buffer's room goes to what shows.
		if (segmentCount >= MaxSegments || (lp < 0.01f && lq < 0.01f)) return;
		segments[segmentCount * 2]     = new Vector4(p, q.X, q.Y);
		segments[segmentCount * 2 + 1] = new Vector4(lp, lq, down, kind);
		segmentCount++;
	}

	//──────── drawing ────────

	public override unsafe void Draw(in LiveDraw d)
	{
		// The fields follow the cbuffer StormU in the shader in the same order (view, music, air,
		// weather, lightA, lightB, strike, boltBox, bolt); the count of segments goes in as a
		// float, and the shader turns it back into a whole number.
		var u = new Uniforms
		{
			View    = new Vector4(d.Aspect, PictureAspect, Time, Reaction),
			Music   = new Vector4(flare, bass, middle, top),
			Air     = new Vector4((float)flow, (float)churn, (float)wind, (float)rain),
			Weather = new Vector4(gusts, 0f, 0f, 0f),
			LightA  = new Vector4(bolt.Light, bolt.Radius, cloudA),
			LightB  = new Vector4(sheet.Light, sheet.Radius, cloudB),
			Strike  = new Vector4(bolt.GroundX, bolt.TopY, bolt.Haze, landLight),
			BoltBox = box,
			Bolt    = new Vector4(mainLight, branchLight, reach, segmentCount),
		};
		// The uniforms are written before the picture is drawn, since storm_fragment reads the
		// lightning's light and the clocks from them.
		Gpu.Set(uniforms, in u);
		DrawPicture(in d, uniforms);
		// The bolt pass is skipped when the channel's light is nearly gone or there is nothing to
		// draw; the cloud and land light are in the picture pass already.
		if (mainLight + branchLight < 0.002f || segmentCount == 0) return;

		ID3D11DeviceContext context = d.Context;
		if (segmentsChanged)
		{
			// WriteDiscard replaces the whole buffer, and only the segments in use are copied, two
			// float4 per segment.
			var target = (Vector4*)context.Map(segmentBuffer, MapMode.WriteDiscard, MapFlags.None).DataPointer;
			for (int i = 0; i < segmentCount * 2; i++) target[i] = segments[i];
			context.Unmap(segmentBuffer, 0);
			segmentsChanged = false;
		}
		// Additive blending puts the bolt's light on top of the drawn picture.
		context.OMSetBlendState(Gpu.Additive);
		context.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
		context.VSSetShader(boltVertex);
		context.VSSetConstantBuffer(0, uniforms);
		context.PSSetShader(boltPixel);
		context.PSSetConstantBuffer(0, uniforms);
		// The picture is bound too, because bolt_fragment reads it to hide the channel behind the
		// tree line.
		context.PSSetShaderResource(0, Picture);
		context.PSSetShaderResource(1, segmentView);
		context.PSSetSampler(0, Gpu.Mip);
		// Four vertices make a triangle strip over the bolt's box: bolt_vertex takes the corners
		// from the vertex id's two bits and puts them where the picture is on the screen.
		context.Draw(4, 0);
		// Puts back list topology and opaque blending after the pass.
		context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
		context.OMSetBlendState(Gpu.Opaque);
	}

	public override void Dispose()
	{
		// The view is released before the buffer it reads from.
		segmentView.Dispose();
		segmentBuffer.Dispose();
		uniforms.Dispose();
		base.Dispose();
	}

	/// <summary>
	/// Nine float4, 144 bytes, a whole number of 16-byte registers, as a constant buffer requires.
	/// </summary>
	struct Uniforms
	{
		public Vector4 View, Music, Air, Weather, LightA, LightB, Strike, BoltBox, Bolt;
	}

	/// <summary>one of the scene's flashes: its pulses (strokes down the channel, or glows in the cloud) and
	/// where its light is in the cloud</summary>
	sealed class Discharge
	{
		/// <summary>
		/// End is when the discharge stops being lit. Strength scales all its light. Haze, GroundX
		/// and TopY are used only for bolts.
		/// </summary>
		public float End, Strength, Haze, GroundX, TopY;
		public Vector2 Light;
		public float Radius;
		/// <summary>the pulses' times, strengths and whether each is a stroke down the channel</summary>
		public readonly float[] At = new float[10], Amp = new float[10];
		public readonly bool[] Channel = new bool[10];
		public int Count;
		/// <summary>
		/// Starts far past any End, so neither discharge is lit before its first start.
		/// </summary>
		public float Age = 99f;
		public bool Live => Age < End;

		/// <summary>the channel's light: its strokes, fading out after the last one</summary>
		public float ChannelLight(float dt)
		{
			// last ends up as the start of the latest stroke that has begun, so the fade below
			// counts from it.
			float sum = 0f, last = 0f;
			for (int i = 0; i < Count; i++)
			{
				if (!Channel[i]) continue;
				sum += Amp[i] * Pulse(Age - At[i], dt, 0.026f, 0.10f, 0.20f);
				if (At[i] <= Age) last = At[i];
			}
			// The channel fades out between 0.05 and 0.2 s after the latest stroke began, even
			// while later glows in the cloud are still due.
			return sum * (1f - LiveMath.Smoothstep(0.05f, 0.2f, Age - last));
		}

		/// <summary>the branches' light: the first stroke only</summary>
		public float BranchLight(float dt) => Count <= 0 ? 0f : Amp[0] * Pulse(Age - At[0], dt, 0.02f, 0.06f, 0.12f) * (1f - LiveMath.Smoothstep(0.04f, 0.14f, Age - At[0]));
		/// <summary>
		/// A pulse is zero before it starts. Taking dt off its age makes a pulse that began within
		/// this frame count at its peak of 1. The value is a fast and a slow exponential, weighted
		/// by share. For the channel, 0.05 s in gives 0.8·e^(−1.92) + 0.2·e^(−0.5) ≈ 0.117 + 0.121
		/// = 0.238.
		/// </summary>
		static float Pulse(float tau, float dt, float fast, float slow, float share)
		{
			if (tau < 0) return 0f;
			tau = MathF.Max(0f, tau - dt);
			return (1f - share) * MathF.Exp(-tau / fast) + share * MathF.Exp(-tau / slow);
		}

		/// <summary>the cloud's light: all of the pulses at once (the cloud brightens for each stroke)</summary>
		public float CloudLight(float dt)
		{
			float sum = 0f;
			// The cloud's light adds every pulse, strokes and glows alike, with a slower fall
			// (0.04 s and 0.18 s) than the channel's. It has no fade of its own and goes out when
			// the pulses have decayed.
			for (int i = 0; i < Count; i++) sum += Amp[i] * Pulse(Age - At[i], dt, 0.04f, 0.18f, 0.3f);
			return sum;
		}
	}
}
