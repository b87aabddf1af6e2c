/*
 * Drives a flight down a corridor from the audio levels and draws it in four passes. Step turns
 * the bass, mid and treble levels and the beat count into a decaying flare and surge, swerves the
 * ship on a spring, and advances a clock and a travel distance. Draw builds a camera that trails
 * the ship and packs that state into one constant buffer laid out like the shader's LaneU. It then
 * draws a fullscreen sky and mirrored floor, 1700 instanced slabs from one 36-vertex unit box, the
 * ship if its model loaded, and additive engine ribbons and glows. The slabs carry no per-instance
 * data: each instance id is hashed into shape, place and kind, and only depth moves with travel.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using Needle.Live;

namespace Needle.Rendering.Live.Scenes;

/// <summary>
/// A flight down a hazy corridor towards a white-hot core. The floor is pale and polished, mirroring the core,
/// with thin violet lines running along it and little pulses racing back.
///
/// Along it, slabs in graphite stand out from the walls or hang as fins: catching the light on top, falling dark
/// and cool underneath, the faces turned to the core brighter; some with light trapped inside, some with light
/// running along the long edges in violet or ice blue, pulses along them towards us. The haze closes over them
/// far away and the glow of the core spills round them.
///
/// The ship weaves and banks ahead of us, swerving on the beats; the glows of its two engines and a ribbon where
/// each was a moment ago stream back towards us, brighter in the flares.
/// </summary>
public sealed class Hyperlane : LiveScene
{
    /// <summary>
    /// Each pair is compiled from the same Source, one vertex and one pixel entry point per pass:
    /// sky, slabs, ship and trails.
    /// </summary>
    private readonly ID3D11VertexShader skyVertex, slabVertex, shipVertex, trailVertex;
    private readonly ID3D11PixelShader sky, slab, shipPixel, trail;
    /// <summary>
    /// One constant buffer of the Uniforms layout, filled once per Draw and bound to b0 for both
    /// stages, so every pass reads the same values.
    /// </summary>
    private readonly ID3D11Buffer uniforms;
    /// <summary>
    /// The unit box's vertices, bound as t0; the slab vertex shader reads them by SV_VertexID
    /// rather than through an input layout.
    /// </summary>
    private readonly ID3D11Buffer boxBuffer;
    private readonly ID3D11ShaderResourceView box;
    /// <summary>
    /// Checked for null before the ship pass and before building its model matrix; without it the
    /// ribbons and glows still draw at the ship's position.
    /// </summary>
    private readonly LiveModel ship;

    /// <summary>
    /// clock is scaled seconds, wrapped at a million; travel is distance flown, wrapped at 170000,
    /// a whole multiple of Corridor, so the slab pattern does not jump when it wraps.
    /// </summary>
    private double clock, travel;
    /// <summary>
    /// Smoothed band levels, a slow bass baseline, and two decaying boosts: flare for brightness
    /// and surge for speed and field of view.
    /// </summary>
    private float bass, bassAverage, middle, top, flare, surge;
    /// <summary>
    /// The last beat count seen, so each change in it is taken once.
    /// </summary>
    private int beats;
    /// <summary>
    /// The ship's spring position and velocity on each axis, the swerve offsets it chases, and the
    /// lagging point the ribbons bend towards.
    /// </summary>
    private float shipX, shipV, shipY, shipYV, dodge, dodgeY, trailX, trailY;

    /// <summary>How many slabs are about at any moment.</summary>
    public const int Slabs = 1700;
    /// <summary>How far the corridor runs before the slabs repeat.</summary>
    public const float Corridor = 170;

    /// <summary>The sky and floor, the slabs, the ship and the engines' trails, in one shader source.</summary>
    private const string Source = @"struct FilmOut { float4 position : SV_Position; float2 uv : TEXCOORD0; };

FilmOut film_fullscreen(uint vid : SV_VertexID) {
    float2 p = float2((vid << 1) & 2, vid & 2);
    FilmOut o;
    o.position = float4(p * 2.0 - 1.0, 0.0, 1.0);
    o.uv = float2(p.x, 1.0 - p.y);
    return o;
}
struct LaneU {
    float4x4 viewProjection;
    float4 eye;
    float4 a;       // time, travel, surge, flare
    float4 b;       // middle, top, reaction, corridor length
    float4 ship;    // x, y, z, bank
    float4 trail;   // where its engines were (x, y), engine half spacing, engine height
    float4x4 model;
    float4 core;
    float4x4 inverse;
};
cbuffer LaneB : register(b0) { LaneU u; };

float laneHash(uint i, uint k) {
    uint n = i * 1597334673u ^ (k + 0x9E3779B9u) * 3812015801u;
    n = (n ^ (n >> 15)) * 2246822519u;
    n = n ^ (n >> 13);
    return float(n) * (1.0 / 4294967295.0);
}

// the light ahead and the haze, seen along a direction: white-hot at the core, the corridor's glow round it
float3 laneHaze(float3 d, float flare) {
    float ahead = saturate(-d.z);
    float c = acos(min(ahead, 1.0));
    float3 col = float3(0.75, 0.78, 0.9) * exp(-c * 2.4) * 1.1
               + float3(1.0, 1.0, 1.05) * exp(-c * 14.0) * (2.0 + 2.5 * flare)
               + float3(0.55, 0.42, 0.95) * exp(-c * 4.0) * 0.18;
    return col + float3(0.02, 0.022, 0.035);
}

static const float LANE_FLOOR = -2.0;

float4 lane_sky(FilmOut i) : SV_Target {
    float4 w = mul(u.inverse, float4(i.uv.x * 2.0 - 1.0, 1.0 - i.uv.y * 2.0, 1.0, 1.0));
    float3 d = normalize(w.xyz / w.w - u.eye.xyz);
    float3 col = laneHaze(d, u.a.w);
    if (d.y < 0.0) {
        // the floor: pale, polished, mirroring the core; thin violet lines run along it, pulses racing back
        float t = (LANE_FLOOR - u.eye.y) / d.y;
        float3 p = u.eye.xyz + d * t;
        float3 r = float3(d.x, -d.y, d.z);
        float3 floorCol = float3(0.32, 0.33, 0.38) + laneHaze(r, u.a.w) * 0.45;
        float lane = abs(frac(p.x * 0.25 + 0.5) - 0.5) / 0.25;
        float fw = fwidth(p.x * 0.25) / 0.25 + 1e-4;
        float edgeLine = 1.0 - smoothstep(0.0, max(0.012, fw * 1.2), lane);
        float pulse = pow(saturate(1.0 - abs(frac((p.z + u.a.y) * 0.04) - 0.5) * 5.0), 2.0);
        floorCol += float3(0.6, 0.35, 1.0) * edgeLine * (0.4 + pulse * (1.2 + 3.0 * u.a.z)) * (1.0 - smoothstep(0.3, 1.0, fw));
        col = lerp(floorCol, col, 1.0 - exp(-t * 0.016));
    }
    return float4(col, 1.0);
}

struct SlabVertex { float4 position; float4 normal; };
StructuredBuffer<SlabVertex> box : register(t0);
struct SlabOut {
    float4 position : SV_Position;
    float3 world : TEXCOORD0;
    float3 normal : TEXCOORD1;
    float3 local : TEXCOORD2;     // where on the box (−0.5…0.5 each way)
    float3 size : TEXCOORD3;
    nointerpolation float kind : TEXCOORD4;       // 0 graphite, 1 lit edges, 2 glowing
    nointerpolation float seed : TEXCOORD5;
};

SlabOut lane_slab_vertex(uint vid : SV_VertexID, uint iid : SV_InstanceID) {
    SlabVertex v = box[vid];
    float h1 = laneHash(iid, 1), h2 = laneHash(iid, 2), h3 = laneHash(iid, 3), h4 = laneHash(iid, 4);
    float h5 = laneHash(iid, 5), h6 = laneHash(iid, 6), h7 = laneHash(iid, 7);
    float L = u.b.w;
    float len = 6.0 + 34.0 * h3 * h3;
    float z = -frac(h4 - u.a.y / L) * L + 10.0;
    float3 c, size;
    if (h1 < 0.72) {
        // a plate sticking out from the left or right wall
        float side = h2 < 0.5 ? -1.0 : 1.0;
        float wide = 0.6 + 3.5 * h5;
        float thick = 0.1 + 0.7 * h6 * h6;
        c = float3(side * (1.9 + pow(h7, 1.4) * 10.0 + wide * 0.5), -1.6 + pow(h6, 0.8) * 9.0 + (h2 - 0.5) * 0.6, z);
        size = float3(wide, thick, len);
    } else {
        // a fin hanging from above or standing up from below
        float tall = 0.6 + 2.8 * h5;
        float thick = 0.12 + 0.5 * h6 * h6;
        c = float3((h7 * 2.0 - 1.0) * 11.0, 2.0 + pow(h6, 1.3) * 6.0 + tall * 0.5, z);
        size = float3(thick, tall, len);
    }
    SlabOut o;
    o.world = c + v.position.xyz * size;
    o.position = mul(u.viewProjection, float4(o.world, 1.0));
    o.normal = v.normal.xyz;
    o.local = v.position.xyz;
    o.size = size;
    float k = laneHash(iid, 9);
    o.kind = k < 0.07 ? 2.0 : (k < 0.42 ? 1.0 : 0.0);
    o.seed = laneHash(iid, 11);
    return o;
}

float4 lane_slab_fragment(SlabOut i) : SV_Target {
    float3 n = normalize(i.normal);
    float3 eye = u.eye.xyz;
    float3 toEye = eye - i.world;
    float dist = length(toEye);
    float3 v = toEye / dist;
    float flare = u.a.w;
    // graphite, lit by the haze round it: tops catch the light from above and ahead, undersides fall dark
    // and cool, the faces turned to the core glow
    float3 col;
    if (n.y > 0.5) col = float3(0.52, 0.54, 0.6);
    else if (n.y < -0.5) col = float3(0.03, 0.035, 0.06);
    else if (n.z < -0.5) col = float3(1.4, 1.42, 1.5);      // the far end, facing the core
    else if (n.z > 0.5) col = float3(0.1, 0.1, 0.13);       // the near end, its back to the light
    else col = float3(0.16, 0.17, 0.21);
    // the glossy faces mirror the core a little
    float3 r = reflect(-v, n);
    col += laneHaze(r, flare) * 0.08;
    // some slabs are lit from inside
    if (i.kind > 1.5) col = float3(1.6, 1.62, 1.75) * (0.8 + 0.4 * i.seed);
    // light lines along the long edges of some, violet or ice blue, with pulses running back along them
    if (i.kind > 0.5 && i.kind < 1.5) {
        // on each long face, how near this point is to that face's long edges (across the face only)
        float2 across = abs(i.local.xy) * i.size.xy;
        float2 edge = i.size.xy * 0.5 - across;
        float e = abs(n.x) > 0.5 ? edge.y : edge.x;
        float w = 0.03 + dist * 0.0015;
        float edgeLine = (1.0 - smoothstep(0.0, w, e)) * step(abs(n.z), 0.5);
        float along = i.world.z * 0.06 + u.a.y * 0.06;
        float pulse = pow(saturate(1.0 - abs(frac(along * 0.5 + i.seed) - 0.5) * 6.0), 2.0);
        float3 hue = lerp(float3(0.62, 0.32, 1.0), float3(0.55, 0.85, 1.0), step(0.5, i.seed));
        col += hue * edgeLine * (0.9 + 1.2 * u.b.y + pulse * (1.5 + 4.0 * u.a.z));
    }
    // the haze closes over it far away, and the glow of the core spills round it
    float3 d = -v;
    float fog = 1.0 - exp(-dist * 0.016);
    col = lerp(col, laneHaze(d, flare), fog);
    return float4(col, 1.0);
}

// the ship: its vertices three float4 each (position, normal, texture place), read by index
StructuredBuffer<float4> mesh : register(t1);
Texture2D tex : register(t2);
SamplerState s : register(s0);
struct ShipOut {
    float4 position : SV_Position;
    float3 world : TEXCOORD0;
    float3 normal : TEXCOORD1;
    float2 uv : TEXCOORD2;
    float3 local : TEXCOORD3;
};
ShipOut lane_ship_vertex(uint vid : SV_VertexID) {
    float4 position = mesh[vid * 3], normal = mesh[vid * 3 + 1], uv = mesh[vid * 3 + 2];
    float4 w = mul(u.model, float4(position.xyz, 1.0));
    ShipOut o;
    o.position = mul(u.viewProjection, w);
    o.world = w.xyz;
    o.normal = normalize(mul(u.model, float4(normal.xyz, 0.0)).xyz);
    o.uv = uv.xy;
    o.local = position.xyz;
    return o;
}
float4 lane_ship_fragment(ShipOut i) : SV_Target {
    float3 n = normalize(i.normal);
    float3 v = normalize(u.eye.xyz - i.world);
    if (dot(n, v) < 0.0) n = -n;
    float3 albedo = pow(tex.Sample(s, i.uv).rgb, 2.2);
    albedo = lerp(dot(albedo, float3(0.3, 0.55, 0.15)).xxx, albedo, 0.25) * 0.6;
    float3 r = reflect(-v, n);
    // glossy graphite: the corridor's light mirrored in it (bright above and ahead), a cool fill from the sides
    float3 env = laneHaze(r, u.a.w) * 0.35 + float3(0.32, 0.34, 0.4) * saturate(r.y * 0.8 + 0.3) * 0.5;
    float F = 0.06 + 0.94 * pow(1.0 - saturate(dot(n, v)), 5.0);
    float3 col = albedo * (0.12 + 0.6 * saturate(n.y * 0.5 + 0.5)) + env * (0.25 + 0.75 * F);
    // violet light from the slabs' lines along its flanks
    col += float3(0.45, 0.25, 0.9) * pow(saturate(abs(n.x)), 3.0) * 0.06;
    return float4(col, 1.0);
}

// the engines' ribbons (streaming back towards us from where the engines were) and their glow
struct TrailOut {
    float4 position : SV_Position;
    float along : TEXCOORD0;
    float across : TEXCOORD1;
    nointerpolation float glow : TEXCOORD2;
};
TrailOut lane_trail_vertex(uint vid : SV_VertexID) {
    const uint segs = 48;
    TrailOut o;
    uint ribbon = vid / (segs * 6);
    uint rest = vid - ribbon * segs * 6;
    float sideOf = ribbon == 0 ? -1.0 : 1.0;
    float3 engine = float3(u.ship.x + sideOf * u.trail.z * cos(u.ship.w), u.ship.y + u.trail.w + sideOf * u.trail.z * sin(u.ship.w),
                           u.ship.z + 0.9);
    if (ribbon < 2) {
        uint seg = rest / 6, corner = rest % 6;
        float s0 = float(seg) / float(segs), s1 = float(seg + 1) / float(segs);
        // the quad's corners: (s0,−1) (s1,−1) (s1,+1), (s0,−1) (s1,+1) (s0,+1)
        float sCorner = (corner == 1 || corner == 2 || corner == 4) ? s1 : s0;
        float acrossSide = (corner == 2 || corner == 4 || corner == 5) ? 1.0 : -1.0;
        // from the engine back towards us; further back it follows where the engines were
        float zz = lerp(engine.z, 2.0, sCorner);
        float lag = smoothstep(0.0, 1.0, sCorner);
        float xx = lerp(engine.x, u.trail.x + sideOf * u.trail.z * 1.4, lag);
        float yy = lerp(engine.y, u.trail.y + u.trail.w - 0.3, lag);
        float width = 0.035 + 0.07 * sCorner;
        float3 p = float3(xx + acrossSide * width, yy, zz);
        o.position = mul(u.viewProjection, float4(p, 1.0));
        o.along = sCorner;
        o.across = acrossSide;
        o.glow = 0.0;
    } else {
        // the two glows at the engines: a square each, facing us
        uint which = rest / 6, corner = rest % 6;
        float sx = which == 0 ? -1.0 : 1.0;
        float3 e = float3(u.ship.x + sx * u.trail.z * cos(u.ship.w), u.ship.y + u.trail.w + sx * u.trail.z * sin(u.ship.w), u.ship.z + 0.9);
        float2 q = float2((corner == 1 || corner == 2 || corner == 4) ? 1.0 : -1.0, (corner == 2 || corner == 4 || corner == 5) ? 1.0 : -1.0);
        float size = 0.16 + 0.12 * u.a.w;
        o.position = mul(u.viewProjection, float4(e + float3(q * size, 0.0), 1.0));
        o.along = q.x;
        o.across = q.y;
        o.glow = 1.0;
    }
    return o;
}
float4 lane_trail_fragment(TrailOut i) : SV_Target {
    float flare = u.a.w;
    if (i.glow > 0.5) {
        float d = length(float2(i.along, i.across));
        float g = exp(-d * d * 9.0) * (0.6 + 1.2 * flare) + exp(-d * d * 60.0) * 2.0;
        return float4(float3(0.75, 0.88, 1.0) * g, 0.0);
    }
    // white-ice at the core of the ribbon, violet at its edges, fading as it nears us
    float core = exp(-i.across * i.across * 6.0);
    float fade = pow(1.0 - i.along, 1.6);
    float3 col = lerp(float3(0.55, 0.3, 1.0), float3(0.75, 0.92, 1.0), core) * (0.3 + 1.0 * core) * core;
    return float4(col * fade * (1.0 + 0.8 * flare + 0.5 * u.a.z), 0.0);
}";

    public Hyperlane(LiveGpu gpu) : base(gpu)
    {
        skyVertex = gpu.Vertex("lane", Source, "film_fullscreen");
        sky = gpu.Pixel("lane", Source, "lane_sky");
        slabVertex = gpu.Vertex("lane", Source, "lane_slab_vertex");
        slab = gpu.Pixel("lane", Source, "lane_slab_fragment");
        shipVertex = gpu.Vertex("lane", Source, "lane_ship_vertex");
        shipPixel = gpu.Pixel("lane", Source, "lane_ship_fragment");
        trailVertex = gpu.Vertex("lane", Source, "lane_trail_vertex");
        trail = gpu.Pixel("lane", Source, "lane_trail_fragment");
        uniforms = gpu.Constants<Uniforms>();

        // the unit box: 36 vertices, position then normal
        var cube = new List<Vector4>();
        // Each face is (outward normal, u, v) with u × v equal to the normal, so all six list
        // their corners with the same turn seen from outside and back-face culling treats them
        // alike.
        var faces = new[]
        {
            (new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1)),
            (new Vector3(-1, 0, 0), new Vector3(0, 0, 1), new Vector3(0, 1, 0)),
            (new Vector3(0, 1, 0), new Vector3(0, 0, 1), new Vector3(1, 0, 0)),
            (new Vector3(0, -1, 0), new Vector3(1, 0, 0), new Vector3(0, 0, 1)),
            (new Vector3(0, 0, 1), new Vector3(1, 0, 0), new Vector3(0, 1, 0)),
            (new Vector3(0, 0, -1), new Vector3(0, 1, 0), new Vector3(1, 0, 0)),
        };
        foreach (var (n, u, v) in faces)
        {
            // The face centre sits half a unit out along the normal, so the box spans −0.5 to 0.5
            // on each axis, the range the slab shaders take as local.
            var c = n * 0.5f;
            Vector3[] corners = { c - u * 0.5f - v * 0.5f, c + u * 0.5f - v * 0.5f, c + u * 0.5f + v * 0.5f, c - u * 0.5f + v * 0.5f };
            // Two triangles per face, 0-1-2 and 0-2-3, so 6 faces × 6 = 36 vertices, the count
            // DrawInstanced uses.
            foreach (var k in new[] { 0, 1, 2, 0, 2, 3 })
            {
                // Position with w 1, then normal with w 0: two Vector4s per vertex, hence the
                // 32-byte stride of sizeof(float) * 8.
                cube.Add(new Vector4(corners[k], 1));
                cube.Add(new Vector4(n, 0));
            }
        }
        (boxBuffer, box) = gpu.StructuredBuffer(cube.ToArray(), sizeof(float) * 8);

        // May come back null; Draw checks it before every use.
        ship = gpu.Model("LiveShip.glb");
    }

    public override FilmLook Look => new(1, 0.62f, 0.55f, 0.8f, 0.014f,
        1, 1, 0);
    public override bool UsesDepth => true;

    /// <summary>
    /// Starts above the 0.22 s gap so the first beat can swerve at once.
    /// </summary>
    private float sinceBeat = 10;
    /// <summary>
    /// Flipped on each swerve so the ship alternates sides.
    /// </summary>
    private float side = 1;
    private readonly Random random = new();

    public override void Step(LiveLevels levels, float dt)
    {
        var frames = Frames(dt);
        // Each band level is clamped at 1.3 before smoothing, so one loud spike cannot push flare,
        // speed or brightness far beyond that.
        LiveMath.Follow(ref bass, MathF.Min(levels.Bass, 1.3f), 0.9f, frames);
        LiveMath.Follow(ref middle, MathF.Min(levels.Mid, 1.3f), 0.97f, frames);
        LiveMath.Follow(ref top, MathF.Min(levels.Treble, 1.3f), 0.9f, frames);
        var beat = 0f;
        // Levels keep a running count of beats; a change in it counts as one beat worth half its
        // strength, and beats is updated so it is not taken again.
        if (levels.Beats != beats) { beat = levels.BeatStrength * 0.5f; beats = levels.Beats; }
        // Closes 2% of the gap per unit of frames, capped at the whole gap, giving a slow baseline
        // against which surges are measured.
        bassAverage += (bass - bassAverage) * MathF.Min(1, 0.02f * frames);
        // Only bass above 1.05 × its baseline counts: with bass 0.8 and baseline 0.5, (0.8 −
        // 0.525) × 2.4 = 0.66, raised to 1.2 gives about 0.61; a beat adds to that, and the sum
        // stops at 1.3.
        var surgeAmount = MathF.Min(1.3f, MathF.Pow(MathF.Max(0, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + beat);
        var was = flare;
        // flare fades by 0.9 per unit of frames but jumps at once to any larger surge amount, so
        // it rises sharply and falls slowly.
        flare = MathF.Max(flare * MathF.Pow(0.9f, frames), surgeAmount);

        // swerving: a fresh lateral offset on each beat or rising flare, eased back; the ship's own path
        // is a damped spring towards it, plus a slow wander of its own
        sinceBeat = MathF.Min(sinceBeat + dt, 1000);
        // A swerve starts on a beat, or when flare scaled by Reaction rises through 0.3 (at or
        // under it the step before), but never within 0.22 s of the last; the cap at 1000 above
        // only keeps sinceBeat from growing without end.
        if (beat > 0 || (flare * Reaction > 0.3f && was * Reaction <= 0.3f)) if (sinceBeat > 0.22f)
        {
            sinceBeat = 0;
            // surge only rises here, to 0.5 plus the scaled flare, at most 1.2.
            surge = MathF.Max(surge, MathF.Min(1.2f, 0.5f + flare * Reaction));
            side = -side;
            // Offsets the ship 0.25 to 0.6 towards the new side, and vertically by −0.18 to 0.22.
            dodge = side * (0.25f + 0.35f * random.NextSingle());
            dodgeY = -0.18f + 0.4f * random.NextSingle();
        }
        // Per-second decay: after one second 18% of surge remains, whatever the frame rate.
        surge *= MathF.Pow(0.18f, dt);
        var wander = (double)clock;
        // The swerve plus two slow sines of clock, so the ship still drifts with no beats.
        var target = dodge * Reaction + (float)Math.Sin(wander * 0.37) * 0.35f + (float)Math.Sin(wander * 0.91 + 1) * 0.12f;
        var targetY = dodgeY * Reaction + (float)Math.Sin(wander * 0.53 + 2) * 0.1f;
        var substep = dt;
        // Integrates in slices of at most 1/120 s so the spring stays stable on long frames; at dt
        // = 1/30 it runs four slices.
        while (substep > 0)
        {
            var s = MathF.Min(substep, 1f / 120f);
            // Stiffness 40 with damping 8.82, below the critical 2√40 ≈ 12.6, so the sideways
            // spring overshoots a little; the vertical one (30 and 8.8, critical about 11)
            // overshoots less.
            shipV += (40f * (target - shipX) - 8.82f * shipV) * s;
            shipX += shipV * s;
            shipYV += (30f * (targetY - shipY) - 8.8f * shipYV) * s;
            shipY += shipYV * s;
            substep -= s;
        }
        // The swerve offsets fade to 40% per second, easing the target back to the wander.
        dodge *= MathF.Pow(0.4f, dt);
        dodgeY *= MathF.Pow(0.4f, dt);
        // The trail point chases the ship at a rate of 2.5 per second; the cap at 1 stops a long
        // frame from overshooting it.
        trailX += (shipX - trailX) * MathF.Min(1, 2.5f * dt);
        trailY += (shipY - trailY) * MathF.Min(1, 2.5f * dt);

        clock = (clock + dt * Speed) % 1_000_000;
        // Time stays below 4096 so the float the shaders get keeps fine steps.
        Time = (float)(clock % 4096);
        // Speed in world units per second: with middle 0.5, Reaction 1 and no surge, 34 × 0.975 ≈
        // 33; surge at its 1.2 cap adds about 74.
        var rate = 34 * (0.75f + 0.45f * middle * Reaction) + 62 * surge;
        travel = (travel + dt * Speed * rate) % 170_000;
    }

    // the ship's own space: a quarter turn about +y
    private static readonly Float4x4 ShipSpace = Float4x4.Rotation(MathF.PI / 2, Vector3.UnitY);

    public override void Draw(in LiveDraw d)
    {
        // The camera sits at z 0, following the ship's offset at about half strength, and looks 20
        // units down the corridor.
        var eyePosition = new Vector3(shipX * 0.55f, 0.55f + shipY * 0.5f, 0);
        var target = new Vector3(shipX * 0.3f + (float)Math.Sin(clock * 0.11) * 0.08f, 0.1f + shipY * 0.3f, -20);
        // Field of view widens from 62° by 9° per unit of surge, about 73° at surge's 1.2 cap.
        var projection = Float4x4.Perspective((62 + 9 * surge) * MathF.PI / 180, d.Aspect, 0.1f, 400);
        // The up vector leans against the ship's sideways speed, tilting the view into each
        // swerve.
        var view = Float4x4.LookAt(eyePosition, target, new Vector3(MathF.Sin(-shipV * 0.02f), 1, 0));
        var viewProjection = projection * view;

        // Bank follows sideways velocity and roll follows vertical velocity, so the ship's
        // attitude tracks the spring.
        var bank = -shipV * 0.16f + (float)Math.Sin(clock * 0.7) * 0.03f;
        var roll = -shipYV * 0.08f;
        var shipModel = Float4x4.Identity;
        var trailEngineHalf = 0.3f;
        var trailEngineHeight = 0f;
        if (ship != null)
        {
            // 2.3 divided by ship.Height, so the ship is drawn 2.3 units tall whatever the model's
            // own units.
            var scale = 2.3f / ship.Height;
            // Read right to left, as the ship shader applies it to column vectors: shift by
            // −Centre, scale, a quarter turn about y, roll, bank, then place at z −3.9, the same z
            // sent in Ship for the trails.
            shipModel = Float4x4.Translation(new Vector3(shipX, -0.75f + shipY, -3.9f))
                * Float4x4.Rotation(bank, Vector3.UnitZ)
                * Float4x4.Rotation(roll, Vector3.UnitX)
                * ShipSpace
                * Float4x4.Scale(scale)
                * Float4x4.Translation(-ship.Centre);
            trailEngineHalf = 0.3f;
            // The engines sit 0.75 below the ship's centre line, matching the −0.75 in its
            // translation.
            trailEngineHeight = -0.75f;
        }

        // travel goes out modulo 1700, ten corridors: both the slab wrap (period 170) and the
        // floor pulses (period 25) divide it evenly, so nothing jumps and the float stays small.
        Gpu.Set(uniforms, new Uniforms
        {
            ViewProjection = viewProjection, Eye = LiveMath.V4(eyePosition, 1), Model = shipModel,
            A = new Vector4(Time, (float)(travel % 1700), surge, flare * Reaction),
            B = new Vector4(middle * Reaction, top * Reaction, Reaction, Corridor),
            Ship = new Vector4(shipX, shipY, -3.9f, bank),
            Trail = new Vector4(trailX, trailY, trailEngineHalf, trailEngineHeight),
            Core = new Vector4(0, 0, -1, 0),
            Inverse = Invert(viewProjection),
        });

        var context = d.Context;
        context.VSSetShader(skyVertex);
        context.PSSetShader(sky);
        context.VSSetConstantBuffer(0, uniforms);
        context.PSSetConstantBuffer(0, uniforms);
        // One oversized triangle covers the screen; the sky shader unprojects each pixel through
        // Inverse to get its view ray.
        context.Draw(3, 0);

        context.OMSetDepthStencilState(Gpu.DepthLess);
        context.RSSetState(Gpu.CullBack);
        context.VSSetShader(slabVertex);
        context.PSSetShader(slab);
        context.VSSetShaderResource(0, box);
        // 1700 instances of the box; each slab's depth runs over (−160, 10] and it returns every
        // 170 units of travel with the same size, place and kind.
        context.DrawInstanced(36, Slabs, 0, 0);

        if (ship != null)
        {
            // No culling: the ship shader flips any normal facing away from the eye, so both sides
            // of thin parts are shaded.
            context.RSSetState(Gpu.CullNone);
            context.VSSetShader(shipVertex);
            context.PSSetShader(shipPixel);
            context.PSSetSampler(0, Gpu.Mip);
            // The ship shader reads the mesh from t1 and its texture from t2, sampled with Mip at
            // s0.
            ship.Draw(Gpu, 1, 2);
        }

        context.RSSetState(Gpu.CullNone);
        // Depth is tested but not written, and blending is additive, so the ribbons hide behind
        // slabs and ship but brighten each other.
        context.OMSetDepthStencilState(Gpu.DepthReadOnly);
        context.OMSetBlendState(Gpu.Additive);
        context.VSSetShader(trailVertex);
        context.PSSetShader(trail);
        // 588 vertices: two ribbons of 48 segments × 6 corners, then 12 for the two glow squares;
        // 48 must match segs in the trail shader, which sends vertex 576 onward to the glows.
        context.Draw(2 * (48 * 6) + 12, 0);
    }

    /// <summary>The inverse of a view-projection (4x4, columns as rows of a Float4x4), for the sky ray.</summary>
    private static Float4x4 Invert(Float4x4 m)
    {
        // The inverse of a transpose is the transpose of the inverse, so feeding columns in as
        // rows and reading rows back as columns gives the inverse in Float4x4's layout; a singular
        // matrix falls back to identity.
        if (!Matrix4x4.Invert(new Matrix4x4(
            m.C0.X, m.C0.Y, m.C0.Z, m.C0.W,
            m.C1.X, m.C1.Y, m.C1.Z, m.C1.W,
            m.C2.X, m.C2.Y, m.C2.Z, m.C2.W,
            m.C3.X, m.C3.Y, m.C3.Z, m.C3.W), out var inv))
            return Float4x4.Identity;
        return new Float4x4(new Vector4(inv.M11, inv.M12, inv.M13, inv.M14), new Vector4(inv.M21, inv.M22, inv.M23, inv.M24),
                            new Vector4(inv.M31, inv.M32, inv.M33, inv.M34), new Vector4(inv.M41, inv.M42, inv.M43, inv.M44));
    }

    public override void Dispose()
    {
        // Releases what the constructor created through gpu: the constant buffer and the box's
        // view and buffer.
        uniforms.Dispose();
        box.Dispose();
        boxBuffer.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Uploaded as is into LaneB; its fields must keep LaneU's order (matrix, eye, a, b, ship,
    /// trail, model, core, inverse), so any change is made in both.
    /// </summary>
    private struct Uniforms
    {
        public Float4x4 ViewProjection;
        public Vector4 Eye;
        public Vector4 A, B, Ship, Trail;
        public Float4x4 Model;
        public Vector4 Core;
        public Float4x4 Inverse;
    }
}
