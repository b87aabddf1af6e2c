using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Needle.Live;
using Vortice.Direct3D11;
using Vortice.DXGI;
using D3D = Vortice.Direct3D;

namespace Needle.Rendering.Live.Scenes;

/// <summary>
/// the tron sea: neon violet waves with a grid over them, a little wire sailboat riding them and
/// a dark violet sky. the waves, the grid, the wake and the sail's billowing are worked out on the
/// gpu; this class only runs the clock, the waves' phases and the boat's motion. the eight waves
/// (each with its own group) roll by all the time, so the sea has shape in the quiet; the music
/// swells their height and hurries the sea along under the boat, and a kick rolls up a fuller
/// swell. the boat pitches, heaves and rolls with the sea under it, eased by damped springs
/// </summary>
public sealed class WireSea : LiveScene
{
	#region setup
	// the boat's heading now: Yaw with a slow sway of its own (see MoveBoat)
	private float yawNow = Yaw;
	/// <summary>
	/// Both arrays are filled by Phases and read by Height and Draw, one entry per wave in Waves
	/// and Groups, so all three must stay eight long.
	/// </summary>
	private readonly float[] wavePhase = new float[8];
	private readonly float[] groupPhase = new float[8];
	/// <summary>the sea grid's cell size</summary>
	private const float Spacing = 0.85f;
	/// <summary>
	/// The boat's base heading in radians. Heading and the direction the water flows are built from
	/// it, so turning the boat turns the sea's flow with it.
	/// </summary>
	private const float Yaw = 1.45f;
	const float BoatScale = 0.8f;
	private readonly ID3D11VertexShader seaVertex, boatVertex, rigVertex;
	private readonly ID3D11PixelShader seaPixel, boatPixel, rigPixel;
	private readonly ID3D11Buffer uniforms, seaPoints, seaIndices, boatPoints, boatIndices, rigBuffer;
	private readonly ID3D11ShaderResourceView seaView, boatView, rigView;
	private readonly uint seaCount, boatCount, rigCount;
	private readonly ID3D11RasterizerState lineState;

	/// <summary>
	/// The shader entry names must match the functions in Source. The structured buffer strides
	/// must match the HLSL element types: float2 is 8 bytes, BoatIn is three float4s or 48 bytes,
	/// and float4 is 16 bytes.
	/// </summary>
	public WireSea(LiveGpu gpu): base(gpu)
	{
		seaVertex = gpu.Vertex("sea", Source, "sea_vertex");
		seaPixel = gpu.Pixel("sea", Source, "sea_fragment");
		boatVertex = gpu.Vertex("sea", Source, "boat_vertex");
		boatPixel = gpu.Pixel("sea", Source, "boat_fragment");
		rigVertex = gpu.Vertex("sea", Source, "rig_vertex");
		rigPixel = gpu.Pixel("sea", Source, "rig_fragment");
		uniforms = gpu.Constants<Uniforms>();
		lineState = gpu.Device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid) { DepthClipEnable = true, MultisampleEnable = true });
		var (seaVertexPoints, seaTriangles) = MakeSea();
		(seaPoints, seaView) = gpu.StructuredBuffer(seaVertexPoints, 8);
		seaIndices = Indices(gpu, seaTriangles);
		seaCount = (uint)seaTriangles.Length;
		var (boatVertexPoints, boatTriangles) = MakeBoat();
		(boatPoints, boatView) = gpu.StructuredBuffer(boatVertexPoints, 48);
		boatIndices = Indices(gpu, boatTriangles);
		boatCount = (uint)boatTriangles.Length;
		var rigPoints = MakeRig();
		(rigBuffer, rigView) = gpu.StructuredBuffer(rigPoints, 16);
		rigCount = (uint)rigPoints.Length;
		// the waves' starting phases, for the first frame
		Phases();
	}

	/// <summary>an immutable index buffer over the given indices</summary>
	static ID3D11Buffer Indices(LiveGpu gpu, uint[] indices) =>
		gpu.Device.CreateBuffer<uint>(indices, new BufferDescription((uint)(indices.Length * 4), BindFlags.IndexBuffer, ResourceUsage.Immutable));

	public override FilmLook Look => new(0.9f, 0.5f, 0.55f, 0.85f, 0.02f, 1f, 1f, 0f, 1f);
	public override bool UsesDepth => true;
	#endregion

	#region update

	/// <summary>follows the music and moves the sea and the boat on by dt</summary>
	public override void Step(LiveLevels levels, float dt)
	{
		// Frames turns dt into a frame count, so the follow rates and decays below behave the same
		// at any frame rate.
		var atFrame = Frames(dt);
		// Each level is capped at 1.3, so a loud spike cannot push the followed value past that
		// cap.
		LiveMath.Follow(ref bass, MathF.Min(levels.Bass, 1.3f), 0.9f, atFrame);
		LiveMath.Follow(ref middle, MathF.Min(levels.Mid, 1.3f), 0.97f, atFrame);
		LiveMath.Follow(ref top, MathF.Min(levels.Treble, 1.3f), 0.9f, atFrame);
		var kick = 0f;
		// A kick counts only on the step where the beat counter changes, so a beat adds at most
		// once. Its strength is halved.
		if (levels.Beats != beats) { kick = levels.BeatStrength * 0.5f; beats = levels.Beats; }
		// A slow running mean of the bass. The swell reacts only to bass rising above it, so a
		// steady loud bass does not keep the sea high.
		bassAverage += (bass - bassAverage) * MathF.Min(1f, 0.02f * atFrame);
		// Only bass above 1.05 times the mean counts. For example, bass 0.8 with mean 0.5 gives
		// (0.8 - 0.525) * 2.4 = 0.66, and 0.66^1.2 is about 0.61, plus any kick. The result is
		// capped at 1.3.
		var target = MathF.Min(1.3f, MathF.Pow(MathF.Max(0f, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + kick);
		// The swell rises quickly towards a higher target but falls back by 0.965 per frame. After
		// 20 frames it keeps about 0.49 of its height.
		if (target > swell) swell += (target - swell) * MathF.Min(1f, 0.18f * atFrame);
		else swell *= MathF.Pow(0.965f, atFrame);
		// the sea always moves, the music hurries it: how long the waves have run (flow) and how
		// far the water has flowed past under the boat (travel)
		clock = (clock + dt * Speed) % 1e6;
		// The clock wraps at 1e6 and Time at 4096, so the float sent to the shader keeps enough
		// precision for smooth motion over long runs.
		Time = (float)(clock % 4096);
		// The flow always advances at 0.75 of Speed even in silence. Mid levels add up to 0.6 *
		// middle * Reaction on top.
		flow += dt * Speed * (0.75f + 0.6f * middle * Reaction);
		// The travel advances about four times faster than the flow. It sets where the water sits
		// under the boat, and Flowed and Phases depend on it.
		travel += dt * Speed * (3f + 1.6f * middle * Reaction);
		// Phases must run before MoveBoat, so Height reads the waves at this frame's positions
		// rather than last frame's.
		Phases();
		// the boat pitches, heaves and rolls with the sea under it
		MoveBoat(dt);
	}

	/// <summary>where the boat is this frame, as the music left the sea</summary>
	void MoveBoat(float dt)
	{
		// A slow sway of 0.04 radians either way about Yaw.
		yawNow = Yaw + (float)Math.Sin(clock * 0.37) * 0.04f;
		var ahead = new Vector2(MathF.Sin(yawNow), MathF.Cos(yawNow));
		var beam = new Vector2(MathF.Cos(yawNow), -MathF.Sin(yawNow));
		// The bow and stern samples sit 3.36 out from the centre along the heading.
		var foot = 3.36f;
		var bow = Height(ahead * foot);
		var stern = Height(-ahead * foot);
		var midline = Height(Vector2.Zero);
		var right = Height(beam * 1.1f);
		var left = Height(-beam * 1.1f);
		// the sea's height under the boat, and its slopes along and across the hull, turned into
		// the boat's heave, pitch and roll
		var targetHeave = (bow + stern + 2f * midline) / 4f;
		// The slope across the 6.72 between the bow and stern samples. If bow and stern are at the
		// same height, the pitch is zero.
		var targetPitch = MathF.Atan2(bow - stern, 2f * foot);
		// The roll samples sit 1.1 either side, so 2.2 apart. The roll is scaled down with the
		// boat.
		var targetRoll = MathF.Atan2(right - left, 2.2f) * BoatScale;
		// substeps, so the springs move the same however long the frame is
		var steps = Math.Max(1, (int)MathF.Ceiling(dt * 120f));
		var h = dt / steps;
		for (var i = 0; i < steps; i++)
		{
			tn(ref heave, ref heaveSpeed, targetHeave, 2.6f, 0.5f, h);
			tn(ref pitch, ref pitchSpeed, targetPitch * BoatScale, 1.9f, 0.42f, h);
			tn(ref roll, ref rollSpeed, targetRoll, 1.9f, 0.22f, h);
		}
	}

	double clock, flow, travel;
	float bass, bassAverage, middle, top, swell, heave, heaveSpeed, pitch, pitchSpeed, roll, rollSpeed;
	int beats;

	/// <summary>the boat's course over the sea, so the water's direction is that too</summary>
	static readonly Vector2 Heading = new(MathF.Sin(Yaw), MathF.Cos(Yaw));

	/// <summary>how much higher the waves are, in stillness and in the music's swells</summary>
	float Amplitude => 1 + 0.45f * MathF.Min(swell, 1f) * Reaction + 0.15f * middle * Reaction;

	/// <summary> the distance the water has flowed past under the boat so far, along the course
	/// (x and z): what the waves' phases follow</summary>
	(double X, double Z) Flowed => (Heading.X * travel, Heading.Y * travel);

	/// <summary>the sea's height at a point, the same sum of waves the shader draws, so the boat
	/// can read the sea under it (see MoveBoat)</summary>
	float Height(Vector2 p)
	{
		// This must stay the same sum as seaHeight in Source: the same grouping constants 0.35 and
		// 0.9, the same wave order, and the same scaling by Amplitude. If the two differ, the boat
		// floats off the drawn water.
		var height = 0f;
		for (var i = 0; i < 8; i++)
		{
			var wave = Waves[i];
			var group = Groups[i];
			var wavelength = 2 * MathF.PI / wave.Z;
			var grouping = 0.35f + 0.9f * (0.5f + 0.5f * MathF.Sin((group.X * p.X + group.Y * p.Y) * group.Z + groupPhase[i]));
			height += wave.W * grouping * MathF.Sin(wavelength * (wave.X * p.X + wave.Y * p.Y) + wavePhase[i]);
		}
		// Amplitude is 1 in silence. It reaches 1 + 0.45R + 0.195R at full swell and mid, where R
		// is Reaction.
		return height * Amplitude;
	}
	#endregion

	#region draw
	/// <summary>
	/// The uniforms are set once and shared by all three passes, so every field must be filled
	/// before Gpu.Set.
	/// </summary>
	public override void Draw(in LiveDraw d)
	{
		// the boat, riding just above its heave, turned to its heading and tipped by its pitch and roll
		var under = heave + 0.08f;
		// The transforms are composed as translation, then scale and yaw, then pitch and roll, so
		// the tilt happens about the boat's own axes before it is turned and raised.
		var boat = Float4x4.Translation(new Vector3(0f, under, 0f))
			* Float4x4.Scale(BoatScale) * Float4x4.Rotation(yawNow, Vector3.UnitY)
			* Float4x4.Rotation(-pitch, Vector3.UnitX) * Float4x4.Rotation(roll, Vector3.UnitZ);
		// the eye behind and above the boat, drifting slowly
		var time = clock;
		var eye = new Vector3((float)Math.Sin(time * 0.04) * 1.5f, 7.5f + (float)Math.Sin(time * 0.06) * 0.2f, 22f);
		// A vertical field of view of about 46 degrees, with the eye looking at a point 2 above
		// the boat.
		var projection = Float4x4.Perspective(0.80285144f, d.Aspect, 0.2f, 600f) * Float4x4.LookAt(eye, new Vector3(0, 2f, 0), Vector3.UnitY);
		var (tx, tz) = Flowed;
		// The flowed distance in grid cells. The whole-cell count and the fraction are sent to the
		// shader separately, because a single float would lose the fraction after long travel. For
		// example, 10000 units flowed along x is about 11765 cells: 11765 goes into Cells and the
		// remainder goes into C.
		var (fx, fz) = (tx / Spacing, tz / Spacing);
		double whole = Math.Floor(fx), wholeZ = Math.Floor(fz);
		var u = new Uniforms
		{
			ViewProjection = projection, Boat = boat, Eye = LiveMath.V4(eye, 1f), A = new Vector4((float)(flow % 4096), Amplitude, swell * Reaction, top * Reaction),
			B = new Vector4(Reaction, Spacing, 95f, Time), C = new Vector4((float)(fx - whole), (float)(fz - wholeZ), Heading.X, Heading.Y), D = new Vector4(4f, 1.08f, 0.45f * (1f + 0.6f * swell * Reaction), 0.6f),
			WavePhase0 = new Vector4(wavePhase[0], wavePhase[1], wavePhase[2], wavePhase[3]), WavePhase1 = new Vector4(wavePhase[4], wavePhase[5], wavePhase[6], wavePhase[7]),
			// the whole grid cells flowed (mod 4096) and the glints' tick
			Cells = new Vector4((float)(whole - Math.Floor(whole / 4096.0) * 4096.0), (float)(wholeZ - Math.Floor(wholeZ / 4096.0) * 4096.0), (float)(Math.Floor(time * 8) % 1048576), 0),
			// the wake's two flow cycles and the sail's flapping and bowing
			Cycles = new Vector4(Turn(time * 5), Turn(time * 7), Turn(time * 3.2), Turn(time * 2.4)),
			// the wind, how hard the sail flaps and its swing
			Sail = new Vector4((float)(0.65 + 0.25 * Math.Sin(time * 0.7) + 0.12 * Math.Sin(time * 1.9 + 1)), (float)(0.7 + 0.3 * Math.Sin(time * 0.9)), (float)(0.14 * Math.Sin(time * 0.45) + 0.06 * Math.Sin(time * 1.2 + 0.7)), 0),
			// the colour field's three phases
			Hue = new Vector4(Turn(0.043 * tx + 0.021 * tz + time * 0.06), Turn(-0.017 * tx + 0.034 * tz - time * 0.045), Turn(0.11 * tx - 0.07 * tz + time * 0.1), 0)
		};
		// the waves, and the groups with their phases now
		var groups = MemoryMarshal.CreateSpan(ref u.W0, 8);
		var groupsNow = MemoryMarshal.CreateSpan(ref u.G0, 8);
		// Each group is sent with its current phase in W, which replaces its starting phase. The
		// shader reads that component as gv.w.
		for (var i = 0; i < 8; i++) { groups[i] = Waves[i]; groupsNow[i] = Groups[i] with { W = groupPhase[i] }; }
		// The field order in Uniforms must match cbuffer SeaU exactly. Every field is a Vector4 or
		// a matrix, so none of them straddles a 16-byte register.
		Gpu.Set(uniforms, u);
		var context = d.Context;
		// The sea and boat share one depth buffer, so the hull hides the water behind it and the
		// wave crests can hide parts of the hull.
		context.OMSetDepthStencilState(Gpu.DepthLess);
		context.VSSetConstantBuffer(0, uniforms);
		context.PSSetConstantBuffer(0, uniforms);
		context.VSSetShader(seaVertex);
		context.PSSetShader(seaPixel);
		// Slots 0, 1 and 2 match t0, t1 and t2 in Source.
		context.VSSetShaderResource(0, seaView);
		context.IASetIndexBuffer(seaIndices, Format.R32_UInt, 0);
		context.DrawIndexed(seaCount, 0, 0);
		context.VSSetShader(boatVertex);
		context.PSSetShader(boatPixel);
		context.VSSetShaderResource(1, boatView);
		context.IASetIndexBuffer(boatIndices, Format.R32_UInt, 0);
		context.DrawIndexed(boatCount, 0, 0);
		// The line state and topology are set only after the two triangle passes, so the sea and
		// boat draw under whatever state was already current.
		context.RSSetState(lineState);
		context.IASetPrimitiveTopology(D3D.PrimitiveTopology.LineList);
		context.VSSetShader(rigVertex);
		context.PSSetShader(rigPixel);
		context.VSSetShaderResource(2, rigView);
		context.Draw(rigCount, 0);
	}

	public override void Dispose()
	{
		foreach (var d in new IDisposable[] { uniforms, lineState, seaView, seaPoints, seaIndices, boatView, boatPoints, boatIndices, rigView, rigBuffer })
			d.Dispose();
		base.Dispose();
	}
	#endregion

	#region the geometry
	/// <summary>
	/// The base direction, in radians in the x-z plane, that each wave's D is measured from.
	/// </summary>
	const float MainWay = -0.6f;
	/// <summary>where the mast stands along the hull</summary>
	const float MastZ = 0.6f;
	/// <summary>the masthead's height</summary>
	const float MastTop = 9.6f;
	/// <summary>the height of the sail's foot at the mast</summary>
	const float SailFoot = 1.8f;
	/// <summary>the height of the sail's head</summary>
	const float SailHead = 9.1f;
	/// <summary>how far the sail is swung about the mast</summary>
	const float SailSwing = -0.3f;

	/// <summary>the boat's lines, the way a nimble little hull is drawn: rising at both ends.
	/// everything else about the boat follows from these</summary>
	static class Hull
	{
		/// <summary>it's 10 hull units front to back</summary>
		public const float Length = 10f;
		/// <summary>2.7 wide at the middle of its length</summary>
		public const float Beam = 2.7f;

		/// <summary>half the beam at a station u (0 to 1 along the hull), narrowing towards both ends</summary>
		public static float Half(float u) => Beam / 2 * MathF.Max(0, 1 - MathF.Pow(MathF.Abs(2 * u - 1), 1.7f)) + 0.03f;

		/// <summary>the height of the gunwale (the tops of the topsides), rising towards both ends</summary>
		public static float Gunwale(float u) => 0.85f + 0.6f * MathF.Pow(MathF.Abs(2 * u - 1), 3);

		/// <summary>the height of the keel</summary>
		public static float Keel(float u) => -0.55f * (1 - MathF.Pow(MathF.Abs(2 * u - 1), 3)) - 0.05f;

		/// <summary>the station u's place along the hull's length, centred on the hull's middle</summary>
		public static float Z(float u) => (u - 0.5f) * Length;
	}
	#endregion

	#region shaders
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
cbuffer SeaU : register(b0) {
    float4x4 viewProjection;
    float4x4 boat;
    float4 eye;
    float4 a;   // the waves' clock (wrapped, unused: its phases are below), amplitude, swell, top
    float4 b;   // reaction, grid spacing, fade distance, time (wrapped)
    float4 c;   // the fraction of a grid cell the sea has flowed (x, z), the course (x, z)
    float4 d;   // the boat's half length, half beam, wake height, where the mast stands
    float4 w[8];        // direction (x, z), wavelength, height
    float4 g[8];        // the groups' direction (x, z), 2π / their length, their phase now
    float4 wavePhase[2];// the eight waves' phases now
    float4 cells;       // the whole grid cells flowed (x, z; mod 4096), the glints' tick
    float4 cycles;      // phases of t·5, t·7 (the wake), t·3.2, t·2.4 (the sail)
    float4 sail;        // the wind, the flapping's strength, the sail's swing
    float4 hue;         // the colour field's three phases
};

// (the Mac's `seaHeight` at q = p + the flowed offset; its growing terms come in as phases)
float seaHeight(float2 p) {
    float h = 0.0;
    [unroll] for (int i = 0; i < 8; i++) {
        float4 wv = w[i], gv = g[i];
        float k = 6.2831853 / wv.z;
        float group = 0.35 + 0.9 * (0.5 + 0.5 * sin(dot(gv.xy, p) * gv.z + gv.w));
        h += wv.w * group * sin(k * dot(wv.xy, p) + wavePhase[i >> 2][i & 3]);
    }
    return h * a.y;
}

// a thin, smooth line wherever `coord` crosses a whole number, fading out where they'd crowd together
float gridLines(float2 coord, float width) {
    float2 fw = max(fwidth(coord), float2(1e-5, 1e-5));
    float2 gl = abs(frac(coord - 0.5) - 0.5) / fw;
    float2 ln = 1.0 - saturate(gl - width + 0.5);
    // each way on its own: where one set of lines would crowd, it fades to a faint even light
    ln = lerp(ln, float2(0.06, 0.06), smoothstep(0.18, 0.5, fw));
    return max(ln.x, ln.y);
}

struct SeaOut {
    float4 position : SV_Position;
    float3 world : TEXCOORD0;
    float2 grid : TEXCOORD1;
    float height : TEXCOORD2;
    float foam : TEXCOORD3;
};

// the water the boat stirs, in its own frame: a bow wave hugging the hull, two arms spreading behind it
// in a V, and a churned trail right behind the stern
float wake(float2 p, inout float foam) {
    float2 fwd = c.zw, side = float2(fwd.y, -fwd.x);
    float along = dot(p, fwd), across = dot(p, side);
    float halfLength = d.x, beam = d.y;
    float wk = 0.0;
    // the bow wave: a raised rim round the hull, higher at the bow
    float r = length(float2(across / beam, along / halfLength));
    float x = (r - 1.5) / 0.32;
    float rim = exp(-x * x) * lerp(0.3, 1.2, saturate(along / halfLength * 0.6 + 0.5));
    wk += rim * 0.55;
    float behind = -(along + halfLength * 0.6);
    if (behind > 0.0) {
        // the two arms, each about 19 degrees off the course (a ship's wake, whatever its speed)
        float arm = abs(abs(across) - (beam * 0.9 + behind * 0.34));
        float width = 1.1 + behind * 0.06;
        float arms = exp(-arm * arm / (width * width)) * exp(-behind / 45.0);
        wk += arms * (0.7 + 0.3 * sin(behind * 1.1 - cycles.x));
        // the churned water straight behind, fading fast
        float trail = exp(-across * across / (beam * beam)) * exp(-behind / 18.0);
        wk += trail * 0.55 * (0.6 + 0.4 * sin(behind * 2.3 - cycles.y));
        foam = max(foam, arms * 0.9 + trail);
    }
    foam = max(foam, rim);
    return wk * d.z;
}

StructuredBuffer<float2> seaPoints : register(t0);

SeaOut sea_vertex(uint vid : SV_VertexID) {
    // the sea flows past the boat as it sails: the waves and the grid are where the boat has got to
    float2 p = seaPoints[vid];
    float foam = 0.0;
    float h = seaHeight(p) + wake(p, foam);
    SeaOut o;
    o.world = float3(p.x, h, p.y);
    o.position = mul(viewProjection, float4(o.world, 1.0));
    o.grid = p / b.y + c.xy;
    o.height = h;
    o.foam = saturate(foam);
    return o;
}

float4 sea_fragment(SeaOut i) : SV_Target {
    float ln = gridLines(i.grid, 1.1);
    float dist = distance(i.world, eye.xyz);
    // brighter on the crests, fading into the dark with distance; a kick brightens it all for a moment
    float crest = 0.28 + 0.72 * saturate(i.height / (1.6 * a.y) + 0.45);
    float fade = exp(-dist / b.z) * (1.0 + 0.6 * smoothstep(40.0, 110.0, dist));
    // (the glints: the integer hash of the whole cell and the tick, for long runs)
    int2 cell = int2(floor(i.grid * 2.0)) + int2(cells.xy) * 2;
    int tick = int(cells.z);
    float glint = 1.0 + a.w * 0.6 * step(0.985, liveHash(cell + int2(tick * 7919, tick * 104729)));
    float bright = ln * crest * fade * (0.9 + 0.55 * a.z) * glint;
    // dark violet in the troughs; the crests in neon whose hue changes from place to place across the
    // sea (cyan here, lime there, magenta, pink), the patches of colour drifting slowly; further off the
    // crests catch more colour, so a bright band runs along the horizon
    float2 q = i.world.xz;
    float field = 0.5 + 0.5 * sin(q.x * 0.043 + q.y * 0.021 + hue.x) * cos(q.y * 0.034 - q.x * 0.017 + hue.y)
                + 0.18 * sin(q.x * 0.11 - q.y * 0.07 + hue.z);
    // the video's hues only (no reds or oranges): magenta, violet, blue, cyan, lime, and back
    float sweep = 1.0 - abs(2.0 * frac(field * 1.2) - 1.0);
    float3 stops[5] = { float3(1.0, 0.25, 0.8), float3(0.58, 0.25, 1.0), float3(0.25, 0.45, 1.0),
                        float3(0.2, 0.9, 1.0), float3(0.68, 1.0, 0.3) };
    float at = sweep * 4.0;
    int i0 = min(int(floor(at)), 3);
    float3 neon = lerp(stops[i0], stops[i0 + 1], at - float(i0)) * 1.1;
    float crestness = smoothstep(-0.15, 0.85, i.height / (1.4 * a.y)) + 0.35 * smoothstep(25.0, 90.0, dist);
    float3 violet = float3(0.45, 0.2, 1.0);
    float3 deep = float3(0.36, 0.16, 0.85);
    float3 colour = lerp(deep, neon, saturate(crestness));
    colour = lerp(colour, float3(0.92, 1.0, 1.0), i.foam * 0.5);
    bright *= 1.0 + i.foam * 0.35;
    // a faint glow of colour filling the highest crests and the foam, so they shine through the grid
    float fill = i.foam * 0.025 * fade;
    // a breath of colour low over the far water, so the horizon is felt, not seen
    float haze = smoothstep(120.0, 300.0, dist) * 0.02;
    return float4(colour * (bright * 1.15 + fill) + violet * haze, 1.0);
}

struct BoatIn { float4 position; float4 uvPart; float4 normal; };
StructuredBuffer<BoatIn> boatVertices : register(t1);

float3 swingAround(float3 p, float an, float mastZ) {
    float x = p.x, z = p.z - mastZ;
    return float3(x * cos(an) - z * sin(an), p.y, mastZ + x * sin(an) + z * cos(an));
}
struct BoatOut {
    float4 position : SV_Position;
    float2 uv : TEXCOORD0;
    float part : TEXCOORD1;
    float3 world : TEXCOORD2;
};

BoatOut boat_vertex(uint vid : SV_VertexID) {
    BoatIn bv = boatVertices[vid];
    float3 p = bv.position.xyz;
    if (bv.uvPart.z > 1.5) {
        // the sail fills with the wind on its own (not with the music, the user's wish): a belly
        // deepest in its middle, the wind gusting slowly; its free edge flutters, a ripple running back
        float2 q = bv.uvPart.xy;
        float3 n = bv.normal.xyz;
        float3 aft = float3(n.z, 0.0, -n.x);
        float wind = sail.x;
        // the belly, breathing with the gusts
        float belly = sin(3.14159 * q.x) * (0.5 + 0.5 * sin(3.14159 * min(q.y * 1.15, 1.0)));
        // waves running back over the cloth, growing towards its free edge, so it flaps
        float flap = 0.32 * sin(q.x * 6.5 - cycles.z + q.y * 2.2) * pow(q.x, 1.4) * sail.y;
        // the free edge bows in and out as it fills and spills
        float bow = 0.55 * sin(3.14159 * q.y) * q.x * (wind - 0.55) + 0.12 * sin(cycles.w + q.y * 3.0) * q.x;
        p += n * (belly * wind * 1.5 + flap) + aft * bow;
        p = swingAround(p, sail.z, d.w);
    }
    BoatOut o;
    float4 world = mul(boat, float4(p, 1.0));
    o.world = world.xyz;
    o.position = mul(viewProjection, world);
    o.uv = bv.uvPart.xy;
    o.part = bv.uvPart.z;
    return o;
}

float4 boat_fragment(BoatOut i) : SV_Target {
    // ribs across the hull and its planks along (four a side); the deck's boards; the sail's seams
    float2 counts = i.part < 0.5 ? float2(26.0, 8.0) : (i.part < 1.5 ? float2(26.0, 3.0) : float2(9.0, 13.0));
    float ln = gridLines(i.uv * counts, 1.05);
    // the edges always drawn
    float2 e = min(i.uv, 1.0 - i.uv) / max(fwidth(i.uv), float2(1e-5, 1e-5));
    ln = max(ln, 1.0 - saturate(min(e.x, e.y) - 0.6));
    float dist = distance(i.world, eye.xyz);
    float bright = ln * exp(-dist / 120.0) * (0.95 + 0.4 * a.z);
    if (i.part > 1.5 && ln < 0.04) discard;   // the sail is only its lines
    return float4(float3(0.95, 0.97, 1.0) * bright, 1.0);
}

StructuredBuffer<float4> rigPoints : register(t2);

float4 rig_vertex(uint vid : SV_VertexID) : SV_Position {
    float4 p = rigPoints[vid];
    float3 at = p.w > 1.5 ? swingAround(p.xyz, sail.z, d.w) : p.xyz;
    return mul(viewProjection, mul(boat, float4(at, 1.0)));
}

float4 rig_fragment() : SV_Target {
    return float4(0.85, 0.88, 0.92, 1.0);
}
""";

	/// <summary>the sea's grid points (index i*260+j, z from 45 to -300 along i, closer together near
	/// the boat, x from -170 to 170 along j) and the triangles over them</summary>
	static (Vector2[] Points, uint[] Triangles) MakeSea()
	{
		// This makes 83,200 points and 319 * 259 * 6 = 495,726 indices, well within 32-bit
		// indices.
		const int rows = 320, columns = 260;
		var points = new Vector2[rows * columns];
		for (var i = 0; i < rows; i++)
		{
			var t = i / (float)(rows - 1);
			// The spacing is quadratic in t, so the rows are close together near the boat and
			// spread out towards the horizon. At t = 0, z is 45. At t = 1, z is 45 - 345 = -300.
			var z = 45 - (t * t * 0.65f + t * 0.35f) * 345;
			for (var j = 0; j < columns; j++) points[i * columns + j] = new Vector2((j / (float)(columns - 1) - 0.5f) * 340, z);
		}
		var triangles = new uint[(rows - 1) * (columns - 1) * 6];
		var count = 0;
		for (var i = 0; i < rows - 1; i++) for (var j = 0; j < columns - 1; j++)
		{
			var k = (uint)(i * columns + j);
			// The two triangles of each cell have the same winding as those in Patch.
			foreach (var t in new[] { k, k + 1, k + (uint)columns, k + 1, k + (uint)columns + 1, k + (uint)columns }) triangles[count++] = t;
		}
		return (points, triangles);
	}

	/// <summary>a point on the sail's cloth before its swing about the mast: u out along the foot
	/// (0 at the mast, 1 at the clew), v up the luff (0 at the foot, 1 at the head); the foot
	/// grows longer towards the head</summary>
	static Vector3 SailPoint(float u, float v)
	{
		// The foot is 1.6 long at the bottom of the sail and 6.2 at the head.
		var foot = 1.6f + 4.6f * MathF.Pow(v, 1.1f);
		var height = SailFoot + 7.3f * v - 0.35f * u * v;
		return new Vector3(0.12f, height, MastZ - 0.15f - foot * u);
	}

	/// <summary>a point swung about the mast by the sail's swing</summary>
	static Vector3 Swung(Vector3 p)
	{
		var x = p.X;
		var z = p.Z - MastZ;
		return new Vector3(x * MathF.Cos(SailSwing) - z * MathF.Sin(SailSwing), p.Y, MastZ + x * MathF.Sin(SailSwing) + z * MathF.Cos(SailSwing));
	}

	/// <summary>the boat's body, deck and sail, as one list of points (position, uv and part, normal)
	/// and the triangles over them</summary>
	static (Vector4[] Vertices, uint[] Indices) MakeBoat()
	{
		var vertices = new List<Vector4>();
		var indices = new List<uint>();
		void Patch(int nu, int nv, float part, Vector3 normal, Func<float, float, Vector3> point)
		{
			// Each vertex is three Vector4s (position, uv with part, normal), so the vertex index
			// is Count / 3. This must match the stride of 48 and BoatIn.
			var first = (uint)(vertices.Count / 3);
			for (var j = 0; j <= nv; j++) for (var i = 0; i <= nu; i++)
			{
				var u = i / (float)nu;
				var v = j / (float)nv;
				vertices.Add(new Vector4(point(u, v), 1));
				// z holds the part: 0 for the hull, 1 for the deck, 2 for the sail. Both shaders
				// test it against 0.5 and 1.5.
				vertices.Add(new Vector4(u, v, part, 0));
				vertices.Add(new Vector4(normal, 0));   // the direction the sail billows along
			}
			var row = (uint)(nu + 1);
			for (uint j = 0; j < (uint)nv; j++) for (uint i = 0; i < (uint)nu; i++)
			{
				var k = first + j * row + i;
				foreach (var t in new[] { k, k + 1, k + row, k + 1, k + row + 1, k + row }) indices.Add(t);
			}
		}
		// the hull: from the gunwale on one side down to the keel and up to the gunwale on the other
		Patch(48, 16, 0, Vector3.UnitY, (u, v) =>
		{
			// v runs from the gunwale on one side (v = 0), through the keel (v = 0.5, where r =
			// 0), to the gunwale on the other side (v = 1).
			var side = v < 0.5f ? -1 : 1;
			var r = MathF.Abs(2 * v - 1);
			var across = side * Hull.Half(u) * MathF.Pow(MathF.Sin(r * MathF.PI / 2), 0.35f);
			var height = Hull.Keel(u) + (Hull.Gunwale(u) - Hull.Keel(u)) * MathF.Pow(r, 1.6f);
			return new Vector3(across, height, Hull.Z(u));
		});
		// the deck, a little under the gunwale
		Patch(48, 2, 1, Vector3.UnitY, (u, v) => new Vector3((v * 2 - 1) * Hull.Half(u) * 0.96f, Hull.Gunwale(u) - 0.25f, Hull.Z(u)));
		// the sail's cloth, swung about the mast, its normal swung with it
		var normal = Swung(new Vector3(1, 0, MastZ)) - new Vector3(0, 0, MastZ);
		// The cloth is swung here once by SailSwing. The shader swings it again each frame by
		// sail.z about d.w, so d.w must stay at MastZ.
		Patch(10, 14, 2, normal, (u, v) => Swung(SailPoint(u, v)));
		return (vertices.ToArray(), indices.ToArray());
	}

	/// <summary>the rigging as line pairs: the mast, the stays to the bow and stern, the leads to
	/// the deck, the gaff and the sheet, the braces and the rails along the gunwales. points that
	/// swing with the sail carry w = 2 (the vertex shader swings them), the others w = 1</summary>
	static Vector4[] MakeRig()
	{
		Vector4 Fixed(Vector3 p) => new(p, 1);
		Vector4 Moves(Vector3 p) => new(p, 2);
		var masthead = new Vector3(0, MastTop, MastZ);                                                     // where the mast ends
		// The stern post below is found from the hull ends the same way: u = 1 is the bow and u =
		// 0 is the stern.
		var bar = new Vector3(0, Hull.Gunwale(1) + 0.6f, Hull.Z(1) + 0.15f);                              // the post at the bow
		var stern = new Vector3(0, Hull.Gunwale(0) + 0.6f, Hull.Z(0) - 0.15f);                            // the post at the stern
		const float umid = 0.56f;   // the station beside the mast
		var legs = new List<(Vector4 A, Vector4 B)>
		{
			(Fixed(new Vector3(0, Hull.Keel(umid) + 0.3f, MastZ)), Fixed(masthead)),                           // up the mast
			(Fixed(masthead), Fixed(bar)),                                                                     // the stay to the bow
			(Fixed(masthead), Fixed(stern)),                                                                   // and back down to the stern
			(Fixed(masthead), Fixed(new Vector3(-Hull.Half(umid) * 0.95f, Hull.Gunwale(umid), MastZ - 0.5f))), // the port lead down to the deck
			(Fixed(masthead), Fixed(new Vector3(Hull.Half(umid) * 0.95f, Hull.Gunwale(umid), MastZ - 0.5f))),  // and the starboard one
			(Moves(Swung(SailPoint(0, 1) + new Vector3(0, 0.06f, 0.15f))),                                     // the gaff, from the mast
			 Moves(Swung(SailPoint(1, 1) + new Vector3(0, 0.06f, 0)))),                                        // out along the head
			(Moves(Swung(SailPoint(1, 0))),                                                                    // the sheet, from the clew
			 Fixed(new Vector3(0.6f, Hull.Gunwale(0.12f) + 0.3f, Hull.Z(0.12f)))),                            // to the deck near the stern
			(Fixed(new Vector3(0, Hull.Gunwale(1), Hull.Z(1))), Fixed(bar)),                                   // the bow post
			(Fixed(new Vector3(0, Hull.Gunwale(0), Hull.Z(0))), Fixed(stern)),                                 // and the stern one
		};
		// the rails along both gunwales: a post at each station, joined at their tops
		foreach (var side in new[] { -1f, 1f })
		{
			Vector4? last = null;
			for (var i = 0; i <= 14; i++)
			{
				// There are 15 stations running from u = 0.07 to u = 0.93, keeping clear of the
				// pointed ends.
				var u = 0.07f + 0.86f * i / 14;
				var at = new Vector3(side * Hull.Half(u), Hull.Gunwale(u), Hull.Z(u));
				var top = Fixed(at + new Vector3(0, 0.32f, 0));
				legs.Add((Fixed(at), top));
				if (last.HasValue) legs.Add((last.Value, top));   // the rail from the last station's post
				last = top;
			}
		}
		// The output is flattened to A, B, A, B and so on. Each pair is one line in the line list.
		return legs.SelectMany(s => new[] { s.A, s.B }).ToArray();
	}
	#endregion

	/// <summary>one step of a damped spring towards a target value, semi-implicit euler
	/// (the Mac's `BoatBody.tn`)</summary>
	internal static void tn(ref float x, ref float v, float target, float w, float damping, float dt)
	{
		// The velocity is updated first and the position then uses the new velocity. Swapping the
		// two lines makes the spring gain energy over time.
		v += (w * w * (target - x) - 2 * damping * w * v) * dt;
		x += v * dt;
	}

	/// <summary>the eight waves: direction off the main way, wavelength, height and the length of
	/// their group</summary>
	static readonly (float D, float L, float H, float P)[] WaveSpecs =
	{
		(0.00f, 60.00f, 0.75f, 230), (0.44f, 38.00f, 0.55f, 170), (-0.61f, 26.00f, 0.40f, 125), (1.05f, 17.00f, 0.24f, 95),
		(-1.22f, 11.00f, 0.13f, 70), (0.26f, 7.00f, 0.07f, 52), (-0.35f, 4.60f, 0.035f, 40), (1.40f, 3.20f, 0.020f, 31),
	};

	/// <summary>per wave: its direction (x, z), its wavelength and its height</summary>
	static readonly Vector4[] Waves = WaveSpecs.Select(s => new Vector4(MathF.Cos(MainWay + s.D), MathF.Sin(MainWay + s.D), s.L, s.H)).ToArray();

	/// <summary>per wave, its group: a direction 1.3 off its wave's and 0.7 more for each wave on,
	/// 2π over the group's length, and its starting phase</summary>
	static readonly Vector4[] Groups = WaveSpecs.Select((s, i) => { var angle = MainWay + s.D + 1.3f + i * 0.7f; return new Vector4(MathF.Cos(angle), MathF.Sin(angle), 2 * MathF.PI / s.P, i * 2.1f); }).ToArray();

	/// <summary>an angle wrapped into [0, 2π), so the shaders' phases stay small</summary>
	static float Turn(double x) => (float)(x - Math.Floor(x / (2 * Math.PI)) * (2 * Math.PI));

	/// <summary>the waves' phases, at where the water has flowed (travel) and for how long
	/// the sea has run (flow): a wave moves along its direction at its deep-water speed, and
	/// each group drifts at its own rate, so the shapes breathe</summary>
	void Phases()
	{
		var (x, z) = Flowed;
		for (var i = 0; i < 8; i++)
		{
			var wave = Waves[i];
			var group = Groups[i];
			var kWave = 2 * Math.PI / wave.Z;
			// The deep-water speed is sqrt(g / k), slowed to 0.55 of it. For the 60-long wave, k
			// is about 0.105, so the speed is about 9.68 * 0.55 = 5.3.
			var speed = Math.Sqrt(9.8 / kWave) * 0.55;
			// The phase is the travel projected on the wave's direction, minus the wave's own
			// motion over the flow. An offset of 1.7 per wave keeps the crests from lining up at
			// the start.
			wavePhase[i] = Turn(kWave * (wave.X * x + wave.Y * z) - speed * kWave * flow + i * 1.7);
			// Group i drifts at 0.08 * (i + 1) radians per unit of flow, so no two groups keep
			// step.
			groupPhase[i] = Turn((group.X * x + group.Y * z) * group.Z + flow * 0.08 * (i + 1) + group.W);
		}
	}

	/// <summary>
	/// This is sent as cbuffer SeaU. The field order and count must match it one for one, with W0
	/// to W7 and G0 to G7 each kept contiguous.
	/// </summary>
	struct Uniforms
	{
		public Float4x4 ViewProjection;
		public Float4x4 Boat;
		public Vector4 Eye;
		public Vector4 A;
		public Vector4 B;
		public Vector4 C;
		public Vector4 D;
		public Vector4 W0;
		public Vector4 W1;
		public Vector4 W2;
		public Vector4 W3;
		public Vector4 W4;
		public Vector4 W5;
		public Vector4 W6;
		public Vector4 W7;
		public Vector4 G0;
		public Vector4 G1;
		public Vector4 G2;
		public Vector4 G3;
		public Vector4 G4;
		public Vector4 G5;
		public Vector4 G6;
		public Vector4 G7;
		public Vector4 WavePhase0;
		public Vector4 WavePhase1;
		public Vector4 Cells;
		public Vector4 Cycles;
		public Vector4 Sail;
		public Vector4 Hue;
	}
}
