/*
 * Animates a flocking shoal of fish on the CPU and draws it over a full-screen underwater
 * backdrop, with both passes compiled from one HLSL source. Step smooths the audio levels into
 * bass, middle, top and a decaying flare, starts a wave from a random fish when the scaled flare
 * rises past 0.3, then advances Simulate in short sub-steps. Simulate sorts the fish into a hashed
 * grid, steers each one by its neighbours, a wandering lead point, screen-edge walls and any
 * passing wave, and writes into a second velocity array that is then swapped in. Draw sets up the
 * camera and the shared constant buffer, draws the water as one triangle, then writes three float4
 * per fish into a dynamic buffer and draws the model once per part, instanced for every fish.
 */
namespace Needle.Rendering.Live.Scenes;

using System.Numerics;
using System.Runtime.InteropServices;

using Vortice.Direct3D11;
using Vortice.DXGI;

/// <summary>A shoal of seven hundred silver fish flocking through sunlit water, a ripple of flashes running through it when the bass hits.</summary>
public sealed class Shoal : LiveScene
{
    /// <summary>
    /// Nine fixed film-look settings, built anew on each read.
    /// </summary>
    public override FilmLook Look => new(0.9f, 0.45f, 0.35f, 0.75f,
                                 0.02f, 1.0f, 1.0f, 0.0f, 0.8f);

    /// <summary>
    /// True because Draw depth-tests the fish with Gpu.DepthLess, so nearer fish hide farther ones.
    /// </summary>
    public override bool UsesDepth => true;

    /// <summary>
    /// Sizes every per-fish array, the instance buffer and the instance count of each draw.
    /// </summary>
    public const int FishCount = 700;

    /// <summary>
    /// Scene time scaled by Speed and kept modulo 1e9; Simulate and the camera read it directly,
    /// while the shader gets Time, which wraps at 4096.
    /// </summary>
    double clock;
    /// <summary>
    /// bass, middle and top follow the levels, each capped at 1.3; bassAverage trails bass slowly;
    /// flare jumps on a kick and then decays.
    /// </summary>
    float bass, bassAverage, middle, top, flare;
    /// <summary>
    /// The beat counter last seen; a different value from the levels means a new beat.
    /// </summary>
    int beats;

    /// <summary>
    /// State of NextFloat's generator, passed by ref so each call advances it.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    struct SeedState { public ulong seed; }
    /// <summary>
    /// Current positions; with velocity they are read for every neighbour while newVelocity is
    /// written, so all fish in one step see the same velocities.
    /// </summary>
    readonly Vector3[] position;
    Vector3[] velocity, newVelocity;
    /// <summary>
    /// phase drives the tail's wave; bank is the roll into a turn; size scales each fish between
    /// 0.85 and 1.15.
    /// </summary>
    readonly float[] phase, bank, size;
    /// <summary>
    /// Each fish's own offset from the lead point, times 2.4 in Simulate, which spreads the shoal
    /// out.
    /// </summary>
    readonly Vector3[] lean;
    Vector4 wave;     // where the wave started, and how long it has been going
    /// <summary>
    /// waveStrength is capped at 1.1; sinceWave keeps waves at least 0.25 s apart.
    /// </summary>
    float waveStrength, sinceWave;
    /// <summary>
    /// waveNumber counts the waves, and reached[i] records the last wave that hit fish i, so each
    /// fish reacts once per wave; since both start at 0, no fish reacts before the first wave.
    /// </summary>
    int waveNumber;
    readonly int[] reached;
    readonly float[] flash, rollWay, wobble;   // six numbers of slow wander for each fish
    /// <summary>
    /// Unseeded; used only to pick the fish where a wave starts, while birth places come from
    /// NextFloat.
    /// </summary>
    readonly Random rng;
    /// <summary>
    /// The aspect from the last Draw (1.54 until the first one); Simulate uses it for the
    /// screen-edge walls.
    /// </summary>
    float aspect;

    /// <summary>
    /// A power of two, so &amp; (Buckets - 1) in Bucket acts as a modulo that is never negative.
    /// </summary>
    const int Buckets = 4096;
    /// <summary>
    /// Counting-sort arrays: bucketStart holds start offsets (Buckets + 1 entries so bucket b ends
    /// at b + 1), fill holds write cursors, sorted holds fish indices grouped by bucket, and
    /// fishBucket holds each fish's bucket.
    /// </summary>
    readonly int[] bucketStart, fill, sorted, fishBucket;

    /// <summary>
    /// film_fullscreen makes one triangle from vertex ids 0, 1, 2, at p = (0,0), (2,0), (0,2),
    /// which covers the screen. shoalDrift moves a point round a circle of radius k·4096/2π at
    /// speed k; at t = 0 and at t = 4096 the angle is heading or heading + 2π, so the offset is
    /// zero at both and nothing jumps when Time wraps. Water rays are built from forward, right and
    /// up, with up.w as the tangent of half the field of view.
    /// </summary>
    const string Source = @"struct FilmOut { float4 position : SV_Position; float2 uv : TEXCOORD0; };

FilmOut film_fullscreen(uint vid : SV_VertexID) {
    float2 p = float2((vid << 1) & 2, vid & 2);
    FilmOut o;
    o.position = float4(p * 2.0 - 1.0, 0.0, 1.0);
    o.uv = float2(p.x, 1.0 - p.y);
    return o;
}
struct ShoalU {
    float4x4 viewProjection;
    float4 eye, forward, right, up;
    float4 a;        // aspect, time
    float4 b;        // flare, middle, top, reaction
    float4x4 model;  // the fish model's space to a fish one long, nose +x, back +y
};
cbuffer ShoalB : register(b0) { ShoalU u; };

static const float SHOAL_SURFACE = 2.6;   // how far above us the surface is
static const float SHOAL_ROUND = 6.2831853 / 4096.0;   // a whole turn while the clock goes round

float shoalHash(int2 c) {
    uint2 q = asuint(c) * uint2(1597334673u, 3812015801u);
    uint n = (q.x ^ q.y) * 1597334673u;
    return float(n) * (1.0 / 4294967295.0);
}
float shoalNoise(float2 p) {
    float2 i = floor(p), f = p - i;
    int2 c = int2(i);
    float2 w = f * f * (3.0 - 2.0 * f);
    return lerp(lerp(shoalHash(c), shoalHash(c + int2(1, 0)), w.x),
                lerp(shoalHash(c + int2(0, 1)), shoalHash(c + int2(1, 1)), w.x), w.y);
}
float2 shoalDrift(float t, float k, float heading) {
    float a = t * (6.2831853 / 4096.0) + heading;
    float r = k * 4096.0 / 6.2831853;
    return (float2(cos(a), sin(a)) - float2(cos(heading), sin(heading))) * r;
}

static const float3 SHOAL_SUN = float3(0.33, 0.9, 0.28);   // towards the sun, above and a little to the right

// the water seen along a direction: what light is scattered towards us, bright teal looking up, deep blue
// looking down, and brightest towards the sun
float3 shoalWater(float3 d) {
    float3 deep = float3(0.004, 0.02, 0.045), mid = float3(0.016, 0.11, 0.155), high = float3(0.05, 0.3, 0.37);
    float3 col = lerp(deep, mid, smoothstep(-0.7, 0.0, d.y));
    col = lerp(col, high, smoothstep(-0.05, 0.6, d.y));
    float sun = saturate(dot(d, normalize(SHOAL_SUN)));
    return col + float3(0.06, 0.25, 0.28) * pow(sun, 5.0) * 0.6;
}

// the sea's surface, height above its rest at p: long swells from a few ways, and finer chop over them
// (the swells' speeds 1.1, 1.45, 1.9 as whole turns in the clock's round: 717, 945, 1239)
float shoalWave(float2 p, float t) {
    float h = sin(dot(p, float2(0.45, 0.89)) * 1.6 + t * (717.0 * SHOAL_ROUND)) * 0.12
            + sin(dot(p, float2(-0.7, 0.71)) * 2.3 + t * (945.0 * SHOAL_ROUND)) * 0.07
            + sin(dot(p, float2(0.95, -0.3)) * 3.4 + t * (1239.0 * SHOAL_ROUND)) * 0.04;
    h += (shoalNoise(p * 1.7 + shoalDrift(t, 0.4, 0.3)) - 0.5) * 0.08
       + (shoalNoise(p * 4.1 - shoalDrift(t, 0.7, 2.0)) - 0.5) * 0.035
       + (shoalNoise(p * 9.0 + shoalDrift(t, 1.1, 4.0)) - 0.5) * 0.012;
    return h;
}
// where the sun's light, bent by the waves, gathers into bright threads: the caustics, at a point under the
// surface (looked up along the sun)
float shoalCaustic(float2 p, float t) {
    float a = shoalNoise(p * 1.3 + shoalDrift(t, 0.35, 1.0));
    float b = shoalNoise(p * 1.3 * float2(1.0, -1.0) + float2(7.3, 2.1) - shoalDrift(t, 0.3, 3.0));
    float ridge = 1.0 - abs(a - b) * 2.4;
    return pow(saturate(ridge), 6.0);
}

// the surface from below: where its waves face us steeply enough the sky shines through (bright, rippling);
// elsewhere it's a mirror of the water below it
float3 shoalSurface(float3 s, float3 rd) {
    float t = u.a.y;
    float e = 0.05;
    float h = shoalWave(s.xz, t);
    float hx = (shoalWave(s.xz + float2(e, 0.0), t) - h) / e, hz = (shoalWave(s.xz + float2(0.0, e), t) - h) / e;
    float3 n = normalize(float3(-hx, 1.0, -hz));
    float3 N = -n;
    float3 mirror = shoalWater(reflect(rd, N)) * 1.6 + float3(0.01, 0.05, 0.06);
    // how much gets through, by Fresnel's law from water into air: none past the critical angle, and it fades
    // smoothly to none as it nears it, so the bright patches have soft edges
    float ci = saturate(-dot(rd, N)), eta = 1.33;
    float st2 = eta * eta * (1.0 - ci * ci);
    if (st2 >= 1.0) return mirror;
    float ct = sqrt(1.0 - st2);
    float rs = (eta * ci - ct) / (eta * ci + ct), rp = (eta * ct - ci) / (eta * ct + ci);
    float F = saturate(0.5 * (rs * rs + rp * rp));
    // (and a little more softly still, so the patches glow at their edges rather than end)
    float through = (1.0 - F) * smoothstep(0.0, 0.35, 1.0 - st2);
    float3 leaving = normalize(eta * rd + (eta * ci - ct) * N);
    float3 sky = lerp(float3(0.28, 0.58, 0.66), float3(0.62, 0.84, 0.88), smoothstep(0.2, 0.9, leaving.y));
    sky *= 0.8 + 0.4 * shoalNoise(s.xz * 3.0 + shoalDrift(t, 0.5, 1.0));
    sky += float3(1.0, 0.95, 0.85) * pow(saturate(dot(leaving, normalize(SHOAL_SUN))), 60.0) * 2.5;
    return lerp(mirror, sky * (1.0 + 0.6 * u.b.x), through);
}

// the light coming down through the water along a ray: sun shafts, sampled at a few depths along it, each
// looked up along the sun to the caustics on the surface above it
float shoalShafts(float3 ro, float3 rd, float jitter) {
    float t = u.a.y;
    float3 sun = normalize(SHOAL_SUN);
    float sum = 0.0;
    [loop] for (int i = 0; i < 5; i++) {
        float d = 1.0 + (float(i) + jitter) * 2.6;
        float3 x = ro + rd * d;
        if (x.y > SHOAL_SURFACE) break;
        float rise = (SHOAL_SURFACE - x.y) / sun.y;
        float2 at = (x + sun * rise).xz;
        float beam = smoothstep(0.42, 0.85, shoalNoise(at * 0.55 + shoalDrift(t, 0.08, 1.7)));
        sum += beam * exp(-rise * 0.22) * exp(-d * 0.07);
    }
    return sum / 5.0;
}

float4 shoal_water(FilmOut i) : SV_Target {
    float aspect = u.a.x, tanH = u.up.w;
    float3 rd = normalize(u.forward.xyz + (i.uv.x * 2.0 - 1.0) * aspect * tanH * u.right.xyz
                                        + (1.0 - i.uv.y * 2.0) * tanH * u.up.xyz);
    float3 ro = u.eye.xyz;
    float t = u.a.y, flare = u.b.x;
    float3 col = shoalWater(rd);
    // the surface, the water's haze closing over it far off
    if (rd.y > 0.0) {
        float dist = (SHOAL_SURFACE - ro.y) / rd.y;
        float3 s = ro + rd * dist;
        float haze = 1.0 - exp(-dist * 0.085);
        col = lerp(shoalSurface(s, rd), col, haze);
    }
    // the shafts of sunlight in the water, flaring on a kick
    // (the samples start a little further in for each pixel, hiding their steps; only a little, so it doesn't
    // turn to grain)
    float jitter = 0.5 + (shoalHash(int2(i.position.xy)) - 0.5) * 0.35;
    col += float3(0.15, 0.5, 0.54) * shoalShafts(ro, rd, jitter) * (1.15 + 0.9 * flare);
    // specks drifting in the water, near and far (Windows: their drift, the Mac's t·(0.6, 0.35) and
    // t·(0.35, 0.35), round shoalDrift's circle: the same speed and way, and no jump when the clock comes round)
    [unroll] for (int layer = 0; layer < 2; layer++) {
        float scale = layer == 0 ? 90.0 : 170.0;
        float2 g = i.uv * float2(aspect, 1.0) * scale
                 + (layer == 0 ? shoalDrift(t, 0.69462, 0.52807 - 1.5707963) : shoalDrift(t, 0.49497, 0.78540 - 1.5707963));
        int2 c = int2(floor(g));
        float lucky = shoalHash(c + int2(layer * 7919, 31));
        float2 at = float2(shoalHash(c + int2(5, layer)), shoalHash(c + int2(layer, 9))) * 0.7 + 0.15;
        float2 o = frac(g) - at;
        float speck = exp(-dot(o, o) * (layer == 0 ? 160.0 : 400.0)) * step(0.93, lucky);
        col += float3(0.25, 0.45, 0.5) * speck * (layer == 0 ? 0.3 : 0.18);
    }
    return float4(col, 1.0);
}

// the fish: the model's vertices (three float4 each: position, normal, texture place), and this frame's
// fish (three float4 each: where and its tail's phase; its way and size; its bank and flash)
StructuredBuffer<float4> mesh : register(t0);
StructuredBuffer<float4> fish : register(t1);
Texture2D tex : register(t2);
SamplerState ms : register(s0);
struct FishOut {
    float4 position : SV_Position;
    float3 normal : TEXCOORD0;
    float3 world : TEXCOORD1;
    float2 uv : TEXCOORD2;
    float back : TEXCOORD3;      // how much this point faces up the fish's back (dark) or down its belly (bright)
    float flash : TEXCOORD4;     // the beat's wave passing through it
};

FishOut shoal_fish_vertex(uint vid : SV_VertexID, uint iid : SV_InstanceID) {
    float4 vp = mesh[vid * 3], vn = mesh[vid * 3 + 1], vt = mesh[vid * 3 + 2];
    float4 a = fish[iid * 3], b = fish[iid * 3 + 1], c = fish[iid * 3 + 2];
    float3 p = a.xyz, vel = b.xyz;
    float phase = a.w, size = b.w, bank = c.x;
    // the model, in a fish's own space: one long, nose along +x, back up +y
    float3 q = mul(u.model, float4(vp.xyz, 1.0)).xyz;
    float3 nq = normalize(mul(u.model, float4(vn.xyz, 0.0)).xyz);
    // the body bends side to side in a wave running back to the tail, more towards the tail
    float tail = smoothstep(0.2, -0.5, q.x);
    float bend = sin(phase - q.x * 6.0) * 0.09 * tail * tail + sin(phase - q.x * 6.0) * 0.012;
    q.z += bend;
    // its frame: nose along its way, rolled into its turn
    float3 fwd = normalize(vel);
    float3 side = normalize(cross(fwd, float3(0.0, 1.0, 0.0)));
    float3 upv = cross(side, fwd);
    float cb = cos(bank), sb = sin(bank);
    float3 up2 = upv * cb + side * sb, side2 = side * cb - upv * sb;
    float len = 0.36 * size;
    float3 world = p + (fwd * q.x + up2 * q.y + side2 * q.z) * len;
    FishOut o;
    o.position = mul(u.viewProjection, float4(world, 1.0));
    o.world = world;
    o.normal = normalize(fwd * nq.x + up2 * nq.y + side2 * nq.z);
    o.uv = vt.xy;
    o.back = nq.y;
    o.flash = c.y;
    return o;
}

float4 shoal_fish(FishOut i) : SV_Target {
    float3 n = normalize(i.normal);
    float3 eye = u.eye.xyz;
    float3 I = normalize(i.world - eye);
    if (dot(n, I) > 0.0) n = -n;
    float3 albedo = pow(tex.Sample(ms, i.uv).rgb, 2.2);
    float lum = dot(albedo, float3(0.3, 0.55, 0.15));
    // a silver fish: mostly a mirror of the water round it, tinted by its own colouring (dark back, stripes,
    // pale belly), with the light from above on its back
    float3 r = reflect(I, n);
    // what a fish mirrors: the bright water towards the surface above, the dark below
    float3 mirror = lerp(float3(0.06, 0.16, 0.2), float3(0.42, 0.68, 0.72), smoothstep(-0.55, 0.5, r.y));
    float3 lit = albedo * (float3(0.25, 0.55, 0.6) * (0.35 + 0.65 * saturate(n.y * 0.5 + 0.5)) + 0.04);
    float silver = smoothstep(0.02, 0.3, lum);
    float3 col = lerp(lit * 1.6, mirror * (0.6 + 0.9 * lum) + albedo * 0.12, silver);
    // the caustics play over its back: the surface's threads of light, looked up along the sun
    float3 sun = normalize(SHOAL_SUN);
    float rise = max(SHOAL_SURFACE - i.world.y, 0.0) / sun.y;
    float caustic = shoalCaustic((i.world + sun * rise).xz, u.a.y) * exp(-rise * 0.25);
    col *= 0.85 + caustic * 1.4 * saturate(n.y + 0.4);
    // flashes where its side catches the sun, and as the beat's wave rolls it
    float F = 0.2 + 0.8 * pow(1.0 - saturate(dot(n, -I)), 4.0);
    float flash = pow(saturate(dot(r, sun)), 30.0) * (0.8 + 1.4 * u.b.z) * silver;
    col += float3(0.65, 0.88, 0.92) * flash * 1.8 + mirror * F * 0.15;
    col += mirror * i.flash * 0.9 * silver;
    // far fish fade into the blue
    float dist = length(i.world - eye);
    col = lerp(col, shoalWater(I), saturate(1.0 - exp(-max(dist - 6.5, 0.0) * 0.12)));
    return float4(col, 1.0);
}";

    /// <summary>
    /// Sequential so it matches ShoalU field for field: a matrix, six float4, then a matrix, 224
    /// bytes in all, a multiple of 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Uniforms
    {
        public Float4x4 ViewProjection;
        /// <summary>
        /// Up.W carries tan(fov / 2), which the water shader reads as tanH.
        /// </summary>
        public Vector4 Eye, Forward, Right, Up;
        /// <summary>
        /// A holds aspect and time; B holds flare, middle and top, each times Reaction, and
        /// Reaction itself.
        /// </summary>
        public Vector4 A, B;
        public Float4x4 Model;   // the fish model's space to a fish one long, nose +x, back +y
    }

    /// <summary>
    /// Four entry points compiled from Source: a full-screen triangle and the water, then the
    /// instanced fish and their surface.
    /// </summary>
    readonly ID3D11VertexShader waterVertex, fishVertex;
    readonly ID3D11PixelShader water, fishPixel;
    /// <summary>
    /// One constant buffer, bound to b0 for both the water pixel shader and the fish vertex shader.
    /// </summary>
    readonly ID3D11Buffer uniforms;

    /// <summary>
    /// A dynamic structured buffer of 16-byte elements, three per fish, rewritten whole in every
    /// Draw.
    /// </summary>
    readonly ID3D11Buffer instances;
    readonly ID3D11ShaderResourceView instanceView;
    /// <summary>
    /// Null when the model can't be had; Draw then draws only the water.
    /// </summary>
    readonly LiveModel? fish;
    /// <summary>
    /// Takes model vertices into fish space; the shader applies it before bending and placing each
    /// fish.
    /// </summary>
    readonly Float4x4 fishSpace;

    public Shoal(LiveGpu gpu) : base(gpu)
    {
        position = new Vector3[FishCount];
        velocity = new Vector3[FishCount];
        newVelocity = new Vector3[FishCount];
        phase = new float[FishCount];
        bank = new float[FishCount];
        size = new float[FishCount];
        lean = new Vector3[FishCount];
        // W is the wave's age; reached and waveNumber both start at zero, so this starting wave
        // reaches no fish.
        wave = new Vector4(0f, 0f, 0f, 99f);
        // Starts above 0.25 so the first kick can start a wave at once.
        sinceWave = 10f;
        reached = new int[FishCount];
        flash = new float[FishCount];
        rollWay = new float[FishCount];
        // Six per fish: sine and cosine of three per-fish angles.
        wobble = new float[FishCount * 6];
        this.rng = new Random();
        aspect = 1.54f;
        bucketStart = new int[Buckets + 1];
        fill = new int[Buckets + 1];
        sorted = new int[FishCount];
        fishBucket = new int[FishCount];
        waterVertex = gpu.Vertex("shoal", Source, "film_fullscreen");
        water = gpu.Pixel("shoal", Source, "shoal_water");
        fishVertex = gpu.Vertex("shoal", Source, "shoal_fish_vertex");
        fishPixel = gpu.Pixel("shoal", Source, "shoal_fish");
        uniforms = gpu.Constants<Uniforms>();
        // FishCount × 3 × 16 = 33,600 bytes, written only by the CPU and read only as a shader
        // resource.
        instances = gpu.Device.CreateBuffer(new BufferDescription(FishCount * 3 * 16,
            BindFlags.ShaderResource, ResourceUsage.Dynamic, CpuAccessFlags.Write, ResourceOptionFlags.BufferStructured, 16));
        // Format.Unknown because the element type comes from the structured stride; 2,100
        // elements, the whole buffer.
        instanceView = gpu.Device.CreateShaderResourceView(instances, new ShaderResourceViewDescription(instances, Format.Unknown, 0, FishCount * 3));
        fish = gpu.Model("LiveFish.glb");
        // the model's own space to a fish's: one long, nose along +x, back up +y, its middle at the origin
        float scale = MathF.Max(fish?.Height ?? 1f, .001f);
        Vector3 c = fish?.Centre ?? Vector3.Zero;
        // A uniform scale by 1 / height with the x and z axes exchanged, combined with a
        // translation by -Centre.
        fishSpace = new Float4x4(new Vector4(0, 0, 1 / scale, 0),
                                 new Vector4(0, 1 / scale, 0, 0),
                                 new Vector4(1 / scale, 0, 0, 0), Vector4.UnitW) * Float4x4.Translation(-c);
        // born in a ball around the point they follow, drifting the way they go
        SeedState rng = new() { seed = 0x9E3779B97F4A7C15UL };
        // All fish are born round where the lead point is at time zero.
        Vector3 lead = Lead(0);
        for (int i = 0; i < FishCount; i++)
        {
            // A random direction with its height squeezed to 0.6; the small 1e-4 offset keeps
            // Normalize away from a zero vector.
            Vector3 od = Vector3.Normalize(new Vector3(NextFloat(ref rng) - .5f, (NextFloat(ref rng) - .5f) * .6f, NextFloat(ref rng) - .5f) + new Vector3(1e-4f));
            // Radius sqrt(u) × 1.6, at most 1.6 and biased outwards: u = 0.25 gives 0.8.
            position[i] = lead + od * MathF.Pow(NextFloat(ref rng), .5f) * 1.6f;
            // Around (1.4, 0, -0.2), up to ±0.2 in x and z and ±0.04 in y.
            velocity[i] = new Vector3(1.4f, 0f, -.2f) + new Vector3(NextFloat(ref rng) - .5f, (NextFloat(ref rng) - .5f) * .2f, NextFloat(ref rng) - .5f) * .4f;
            phase[i] = NextFloat(ref rng) * 6.28f;
            size[i] = .85f + .3f * NextFloat(ref rng);
            lean[i] = new Vector3(NextFloat(ref rng) - .5f, (NextFloat(ref rng) - .5f) * .5f, NextFloat(ref rng) - .5f) * .9f;
            // The way an extra flash roll turns, -1 or 1, flipped by each wave that reaches the
            // fish.
            rollWay[i] = NextFloat(ref rng) < .5f ? -1 : 1;
            // Fixed by index, so Simulate can shift each fish's wander in phase: s1·cos(i·0.71) +
            // c1·sin(i·0.71) = sin(clock·1.3 + i·0.71).
            wobble[i * 6] = MathF.Sin(i * .71f); wobble[i * 6 + 1] = MathF.Cos(i * .71f);
            wobble[i * 6 + 2] = MathF.Sin(i * 1.37f); wobble[i * 6 + 3] = MathF.Cos(i * 1.37f);
            wobble[i * 6 + 4] = MathF.Sin(i * .53f); wobble[i * 6 + 5] = MathF.Cos(i * .53f);
        }
    }

    /// <summary>The point the shoal is drawn towards, wandering slowly in front of the camera.</summary>
    static Vector3 Lead(double t) => new((float)(Math.Sin(t * .083) * 1.5 + Math.Sin(t * .047 + 1.3) * .7 + .4),
                                         (float)(Math.Sin(t * .061 + 2.1) * .4 + Math.Sin(t * .13) * .15 - .35),
                                         (float)(-6.2 + Math.Sin(t * .053 + .7) * .9));

    public override void Step(Needle.Live.LiveLevels levels, float dt)
    {
        float frames = Frames(dt);
        LiveMath.Follow(ref bass, MathF.Min(levels.Bass, 1.3f), 0.9f, frames);
        LiveMath.Follow(ref middle, MathF.Min(levels.Mid, 1.3f), 0.97f, frames);
        LiveMath.Follow(ref top, MathF.Min(levels.Treble, 1.3f), 0.9f, frames);
        float beat = 0f;
        // Each new beat adds half its strength to this frame's kick, and only once.
        if (levels.Beats != beats) { beat = levels.BeatStrength * 0.5f; beats = levels.Beats; }
        // Moves 2% of the gap per frame, never more than the whole gap.
        bassAverage += (bass - bassAverage) * MathF.Min(1f, 0.02f * frames);
        // How far bass is above 1.05 times its average, times 2.4, raised to 1.2, plus the beat,
        // capped at 1.3; bass 0.8 over an average of 0.5 gives 0.66^1.2 ≈ 0.61.
        float kick = MathF.Min(1.3f, MathF.Pow(MathF.Max(0f, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + beat),
              before = flare;
        // Decays by 0.9 per frame, but a new kick lifts it at once.
        flare = MathF.Max(flare * MathF.Pow(0.9f, frames), kick);
        clock = (clock + dt * Speed) % 1e9;
        Time = (float)(clock % 4096.0);   // wraps round every 4096, as the shader's drifts expect
        sinceWave += dt;
        wave.W += dt;
        // Fires only when the scaled flare rises across 0.3 (0.25 → 0.6 with Reaction 1 does;
        // staying at 0.6 does not), and no sooner than 0.25 s after the last wave.
        if (flare * Reaction > .3f && before * Reaction <= .3f && sinceWave > .25f)
        {
            // The wave starts where a random fish is now, and its age W restarts at zero.
            Vector3 hit = position[rng.Next(FishCount)];
            wave = new Vector4(hit, 0f);
            waveStrength = MathF.Min(1.1f, flare * Reaction);
            waveNumber++;
            sinceWave = 0f;
        }
        // The simulation in steps of at most a sixtieth of a second, and no more than a tenth of a second in all per frame.
        float t = MathF.Min(dt * Speed, .1f);
        // Leftovers under 1e-4 are dropped. A scaled 0.05 s runs three steps of 1/60, and 0.3 s is
        // cut to 0.1 s, six steps, so a slow frame slows the shoal instead of taking large steps.
        while (t > 1e-4f)
        {
            float step = MathF.Min(t, 1f / 60f);
            Simulate(step);
            t -= step;
        }
    }

    /// <summary>
    /// Three large multipliers XORed and masked; distant cells can share a bucket, so the neighbour
    /// search still checks distances.
    /// </summary>
    static int Bucket(int x, int y, int z) => (x * 73856093 ^ y * 19349663 ^ z * 83492791) & (Buckets - 1);
    /// <summary>
    /// Rounds down, so -0.5 falls in cell -1 rather than in cell 0 as a cast would give.
    /// </summary>
    static int Floor(float x) => (int)MathF.Floor(x);

    void Simulate(float dt)
    {
        // Zeroes the counts; bucket b's count goes in slot b + 1 so the prefix sum leaves start
        // offsets.
        Array.Clear(bucketStart);
        for (int i = 0; i < FishCount; i++)
        {
            // The cells are 1.2 across, the same as the neighbour radius, so the 3×3×3 cells round
            // a fish hold every fish within reach.
            Vector3 c = position[i] * (1f / 1.2f);
            int b = Bucket(Floor(c.X), Floor(c.Y), Floor(c.Z));
            fishBucket[i] = b;
            bucketStart[b + 1]++;
        }
        // Now bucket b's fish lie from bucketStart[b] up to bucketStart[b + 1].
        for (int i = 0; i < Buckets; i++) bucketStart[i + 1] += bucketStart[i];
        // Copied into write cursors so bucketStart stays intact for the search.
        Array.Copy(bucketStart, fill, Buckets + 1);
        for (int i = 0; i < FishCount; i++) sorted[fill[fishBucket[i]]++] = i;

        // Uses the unwrapped clock, so the lead point keeps wandering after Time wraps.
        Vector3 ahead = Lead(clock);
        // 0.75 at rest, and 1.125 when middle × Reaction is 1.
        float cruise = 0.75f * (1f + 0.5f * middle * Reaction);
        // Computed once per step and shared by every fish's wander.
        float s1 = (float)Math.Sin(clock * 1.3), c1 = (float)Math.Cos(clock * 1.3);
        float s2 = (float)Math.Sin(clock * 1.7), c2 = (float)Math.Cos(clock * 1.7);
        float s3 = (float)Math.Sin(clock * 1.1), c3 = (float)Math.Cos(clock * 1.1);
        Vector3 epicentre = new(wave.X, wave.Y, wave.Z);
        // The wave front grows 5.5 units per second from its epicentre.
        float reach = wave.W * 5.5f;

        for (int i = 0; i < FishCount; i++)
        {
            Vector3 p = position[i], v = velocity[i];
            float speed = v.Length();
            Vector3 separation = Vector3.Zero, visible = Vector3.Zero, centre = Vector3.Zero;
            int neighbours = 0, close = 0;
            Vector3 c = p * (1f / 1.2f);
            int bx = Floor(c.X), by = Floor(c.Y), bz = Floor(c.Z);
            // The search stops at 24 neighbours, so which ones count depends on bucket order.
            for (int dx = -1; dx <= 1 && neighbours < 24; dx++)
                for (int dy = -1; dy <= 1 && neighbours < 24; dy++)
                    for (int dz = -1; dz <= 1 && neighbours < 24; dz++)
                    {
                        int b = Bucket(bx + dx, by + dy, bz + dz);
                        for (int j = bucketStart[b], end = bucketStart[b + 1]; j < end && neighbours < 24; j++)
                        {
                            int o = sorted[j];
                            // Skips the fish itself.
                            if (o == i) continue;
                            Vector3 offset = position[o] - p;
                            float dist2 = offset.LengthSquared();
                            // Ignores fish beyond 1.2, including any a bucket collision brings
                            // from far away.
                            if (dist2 > 1.2f * 1.2f) continue;
                            // A blind spot behind: skipped when the cosine between offset and
                            // heading is below -0.3; with zero speed nothing is skipped.
                            if (Vector3.Dot(offset, v) < -0.3f * MathF.Sqrt(dist2) * speed) continue;
                            neighbours++;
                            visible += velocity[o];
                            centre += position[o];
                            // Within 0.44 the push has size 1 / distance, growing as fish close
                            // in; the 0.004 floor bounds it for fish that nearly overlap.
                            if (dist2 < 0.44f * 0.44f) { separation -= offset / MathF.Max(dist2, 0.004f); close++; }
                        }
                    }

            Vector3 desired = Vector3.Zero;
            if (neighbours > 0)
            {
                // Alignment towards the neighbours' mean velocity weighs 2; cohesion towards their
                // mean position weighs 1.
                desired += (visible / neighbours - v) * 2f;
                desired += (centre / neighbours - p) * 1f;
            }
            if (close > 0) desired += separation * 0.08f;
            Vector3 from = ahead + lean[i] * 2.4f - p;
            // Steady 0.55 towards its own spot by the lead point when 0.5 or more away; closer
            // than that it fades linearly to zero.
            desired += from / MathF.Max(from.Length(), 0.5f) * 0.55f;
            // Kept inside what the camera sees, and between the far wall at z = -9 and z = -4.6.
            float depth = MathF.Max(-p.Z, 0.5f);
            // 0.425 is about tan 23°, half the 46° field of view in Draw, so sx and sy run roughly
            // from -1 to 1 across the screen; sy takes away 0.08 for the camera's upward tilt.
            float sx = p.X / (depth * 0.425f * aspect);
            float sy = (p.Y / depth - 0.08f) / 0.425f;
            // Pushes back only past |sx| = 0.78, harder with depth: sx = 0.9 at depth 6 gives 0.12
            // × 6 × 2.2 ≈ 1.58.
            desired.X -= (MathF.Max(sx - 0.78f, 0f) - MathF.Max(-0.78f - sx, 0f)) * depth * 2.2f;
            // Uneven limits: up to 0.45 above the middle of the screen, 0.72 below it.
            desired.Y -= (MathF.Max(sy - 0.45f, 0f) - MathF.Max(-0.72f - sy, 0f)) * depth * 2.2f;
            desired.Z += MathF.Max(-9f - p.Z, 0f) * 1.5f - MathF.Max(p.Z + 4.6f, 0f) * 1.5f;
            if (reached[i] != waveNumber)
            {
                Vector3 off = p - epicentre;
                float fromHit = off.Length();
                // Reached once the growing front passes the fish; each wave hits a fish only once.
                if (fromHit <= reach)
                {
                    reached[i] = waveNumber;
                    // Weaker with distance: ten units out gets exp(-1.5) ≈ 22% of the strength.
                    float pop = waveStrength * MathF.Exp(-fromHit * 0.15f);
                    Vector3 outward = Vector3.Normalize(v);
                    // A push away from the epicentre (0.4) and along its way (0.9), both times
                    // pop; the 0.2 floor bounds the division at the epicentre.
                    newVelocity[i] = v + (off / MathF.Max(fromHit, 0.2f) * 0.4f + outward * 0.9f) * pop;
                    flash[i] = MathF.Max(flash[i], pop);
                    rollWay[i] = -rollWay[i];
                    // This step's steering, speed limits and banking are skipped; the kicked
                    // velocity stands as it is.
                    continue;
                }
            }
            float glow = flash[i];
            int k = i * 6;
            // Sine and cosine sums turn the shared clock sines into each fish's own wander, using
            // the angle-addition rule; y is scaled by 0.4.
            Vector3 roam = new(s1 * wobble[k + 1] + c1 * wobble[k],
                               (s2 * wobble[k + 3] + c2 * wobble[k + 2]) * 0.4f,
                               c3 * wobble[k + 5] - s3 * wobble[k + 4]);
            desired += roam * 0.25f;
            Vector3 next = v + desired * dt;
            float hor = MathF.Sqrt(next.X * next.X + next.Z * next.Z);
            // Climbing and diving are held to 30% of horizontal speed, and damped slightly.
            next.Y = Math.Clamp(next.Y, -0.3f * hor, 0.3f * hor) * (1f - 0.5f * dt);
            float most = cruise * (1f + 1.2f * glow);
            float after = next.Length(), speed2 = MathF.Min(MathF.Max(after, cruise * 0.7f), most * 1.3f);
            // Speed moves 3·dt of the way into [0.7·cruise, 1.3·most]; with cruise 0.75, no glow
            // and dt = 1/60, a speed of 1.2 moves 5% towards 0.975, to about 1.189.
            next = next / MathF.Max(after, 1e-4f) * (after + (speed2 - after) * MathF.Min(1f, 3f * dt));
            newVelocity[i] = next;
            // The y part of the cross product of the old and new headings, per second, is about
            // the turning rate.
            float turn = Vector3.Cross(Vector3.Normalize(v), Vector3.Normalize(next)).Y / MathF.Max(dt, 1e-4f);
            // Banks against the turn, 0.35 per unit of turning rate, at most 0.9 radians, easing
            // in at 4·dt.
            bank[i] += (Math.Clamp(-turn * 0.35f, -0.9f, 0.9f) - bank[i]) * MathF.Min(1f, 4f * dt);
        }
        (velocity, newVelocity) = (newVelocity, velocity);
        // Once the buffers are swapped, velocity holds the new velocities; flashes keep 3% after
        // one second, about 0.943 per 1/60 step.
        float fade = MathF.Pow(0.03f, dt);
        for (int i = 0; i < FishCount; i++)
        {
            position[i] += velocity[i] * dt;
            flash[i] *= fade;
            // 9 rad/s plus 9 per unit of speed, wrapped at 100 whole turns, so the shader's sines
            // don't change but float precision is kept.
            phase[i] = (phase[i] + dt * (9f + 9f * velocity[i].Length())) % 628.31854f;
        }
    }

    public override unsafe void Draw(in LiveDraw draw)
    {
        // The camera sways a little, looking out and slightly up.
        double t = clock;
        // Sways up to 0.2 side to side and 0.1 up and down.
        Vector3 eye = new((float)Math.Sin(t * 0.03) * 0.2f, (float)Math.Sin(t * 0.05) * 0.1f, 0f);
        // The 0.08 upward tilt matches the 0.08 that Simulate takes away from sy.
        Vector3 dir = Vector3.Normalize(new Vector3(0.02f, 0.08f, -1f));
        // The right and up vectors the water shader builds its view rays from.
        Vector3 r = Vector3.Normalize(Vector3.Cross(dir, Vector3.UnitY)), u = Vector3.Cross(r, dir);
        float fov = 46f * MathF.PI / 180f;
        Float4x4 proj = Float4x4.Perspective(fov, draw.Aspect, 0.1f, 100f);
        Float4x4 view = Float4x4.LookAt(eye, eye + dir, Vector3.UnitY);
        // Kept for Simulate's screen walls, which use the aspect from the frame before.
        aspect = draw.Aspect;

        // Audio values go in already scaled by Reaction; Up.W carries the tangent the water shader
        // needs.
        Gpu.Set(uniforms, new Uniforms
        {
            ViewProjection = proj * view,
            Eye = LiveMath.V4(eye, 1f),
            Forward = LiveMath.V4(dir, 0f),
            Right = LiveMath.V4(r, 0f),
            Up = LiveMath.V4(u, MathF.Tan(fov / 2)),
            A = new Vector4(draw.Aspect, Time, 0, 0),
            B = new Vector4(flare * Reaction, middle * Reaction, top * Reaction, Reaction),
            Model = fishSpace
        });
        ID3D11DeviceContext c = draw.Context;
        c.VSSetShader(waterVertex);
        c.PSSetShader(water);
        c.PSSetConstantBuffer(0, uniforms);
        // Three vertices with no vertex buffer; film_fullscreen makes them from their ids.
        c.Draw(3, 0);

        if (fish == null) return;
        // WriteDiscard drops the old contents, so every element is written below.
        Vector4* data = (Vector4*)c.Map(instances, 0, MapMode.WriteDiscard).DataPointer;
        for (int i = 0; i < FishCount; i++)
        {
            data[i * 3] = LiveMath.V4(position[i], phase[i]);
            data[i * 3 + 1] = LiveMath.V4(velocity[i], size[i]);
            // Extra roll from a flash: bank 0.2, flash 0.5 and rollWay -1 give 0.2 - 0.55 = -0.35;
            // y carries the flash for the pixel shader.
            data[i * 3 + 2] = new Vector4(bank[i] + flash[i] * rollWay[i] * 1.1f, flash[i], 0, 0);
        }
        c.Unmap(instances, 0);
        c.OMSetDepthStencilState(Gpu.DepthLess, 0);
        c.VSSetShader(fishVertex);
        c.VSSetConstantBuffer(0, uniforms);
        // The model's vertices as a structured buffer, three float4 per vertex, indexed by vertex
        // id.
        c.VSSetShaderResource(0, fish.Vertices);
        c.VSSetShaderResource(1, instanceView);
        c.PSSetShader(fishPixel);
        c.PSSetSampler(0, Gpu.Mip);
        // 32-bit indices, which index the mesh buffer through SV_VertexID.
        c.IASetIndexBuffer(fish.Indices, Format.R32_UInt, 0);
        foreach (LiveModel.Part part in fish.Parts)
        {
            // White when a part has no texture, so the albedo sample still works.
            c.PSSetShaderResource(2, part.Texture ?? Gpu.White);
            // Each part is drawn once for every fish, using its own range of the index buffer.
            c.DrawIndexedInstanced((uint)part.Count, FishCount, (uint)part.Offset, 0, 0);
        }
    }

    public override void Dispose()
    {
        // The view is released before its buffer, then the constant buffer.
        instanceView.Dispose(); instances.Dispose(); uniforms.Dispose();
        base.Dispose();
    }

    /// <summary>A small seeded generator, so the fish are born in the same places every time.</summary>
    static float NextFloat(ref SeedState h)
    {
        // A 64-bit multiply-add whose overflow wraps, as ulong arithmetic does by default.
        h.seed = h.seed * 6364136223846793005UL + 1442695040888963407UL;
        // The top 24 bits over 2^24, a value in [0, 1) that a float holds exactly.
        return (h.seed >> 40) / (float)(1 << 24);
    }
}
