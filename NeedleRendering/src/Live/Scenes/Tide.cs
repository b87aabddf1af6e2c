using System.Numerics;
using Needle.Live;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Needle.Rendering.Live.Scenes;

// A landscape seen from above, its surface drawn as 60,800 tiny luminous points, each one's size and
// colour read off a height function, with the beat throwing ripples across it. As the Mac: a Metal
// vertex shader, which works out where each point falls on the landscape and sets its size and colours
// it, lit where the terrain is high.
/// <summary>The landscape of dots, a height function read off the vertices.</summary>
public sealed class Tide : LiveScene
{
    public const int Lines = 80, PerLine = 760, GridX = 240, GridZ = 150;

    private struct Uniforms
    {
        public Float4x4 ViewProjection;
        public Vector4 Eye, A, B, C, D, E;
    }

    private double clock;
    private double flow;
    private float bass, bassAverage, middle, top, flare;
    private int beats;

    // the height caught in its breathing, which carries the land's dips and swells ON TOP of the
    // mountains rather than as a rippling lake over them
    private float heave, heaveSpeed;

    // where the land isn't level: a point it settles on and a nudge that ramps away
    private Vector2 focus, jolt, joltTarget;
    private bool lastDown;

    private float sinceBeat = 10;
    private readonly ID3D11VertexShader surfaceVertex, pointVertex;
    private readonly ID3D11PixelShader surfacePixel, pointPixel;
    private readonly ID3D11GeometryShader pointQuads;
    private readonly ID3D11Buffer uniforms, gridIndices;
    private readonly int gridCount;
    private readonly Random rng = new();

    public Tide(LiveGpu gpu) : base(gpu)
    {
        surfaceVertex = gpu.Vertex("tide", Source, "tide_surface_vertex");
        surfacePixel = gpu.Pixel("tide", Source, "tide_surface_fragment");
        pointVertex = gpu.Vertex("tide", Source, "tide_vertex");
        pointQuads = gpu.Geometry("tide", Source, "tide_points");
        pointPixel = gpu.Pixel("tide", Source, "tide_fragment");
        uniforms = gpu.Constants<Uniforms>();

        // the land is its own mesh of squares over the slab: a triangle list into a second, depth-testing
        // pass ahead of the lines, so that the crests cover the centre lines and the beach and the far end
        // leave them bright
        uint[] indices = new uint[GridX * GridZ * 6];
        int n = 0;
        for (int r = 0; r < GridZ; r++)
        {
            for (int c = 0; c < GridX; c++)
            {
                // Vertices are numbered row by row with GridX + 1 to a row, matching the surface
                // vertex shader's vid % (gridX + 1); a and b are one square's near corners, e and
                // f the same corners one row further along.
                uint a = (uint)(r * (GridX + 1) + c), b = a + 1, e = a + (uint)(GridX + 1), f = e + 1;
                indices[n++] = a; indices[n++] = b; indices[n++] = f;
                indices[n++] = a; indices[n++] = f; indices[n++] = e;
            }
        }
        // GridX * GridZ * 6 indices, 216,000 for a 240 by 150 grid; the vertex count this reaches
        // is (GridX + 1) * (GridZ + 1), which must stay below uint's range.
        gridCount = (int)indices.Length;
        // No vertex buffer is bound: both shaders build their positions from SV_VertexID, so this
        // index buffer is the surface's only input.
        gridIndices = gpu.Device.CreateBuffer(indices, new BufferDescription((uint)(indices.Length * sizeof(uint)), BindFlags.IndexBuffer, ResourceUsage.Immutable));
    }
    public override FilmLook Look => new(0.8f, 0.5f, 0.3f, 0.7f, 0.012f, 1f, 1.1f, 0.5f, 1f);
    public override bool UsesDepth => true;

    public override void Step(LiveLevels levels, float dt)
    {
        float fr = Frames(dt);
        LiveMath.Follow(ref bass, MathF.Min(levels.Bass, 1.3f), 0.92f, fr);
        LiveMath.Follow(ref middle, MathF.Min(levels.Mid, 1.3f), 0.95f, fr);
        LiveMath.Follow(ref top, MathF.Min(levels.Treble, 1.3f), 0.9f, fr);

        float beat = 0;
        if (levels.Beats != beats) { beat = levels.BeatStrength * 0.5f; beats = levels.Beats; }
        bassAverage += (bass - bassAverage) * MathF.Min(1f, 0.02f * fr);
        // The kick is only what bass rises above 1.05 times its slow average, so a steady loud
        // bass gives nothing; a new beat adds half its strength, and the sum is capped at 1.3.
        float kick = MathF.Min(1.3f, MathF.Pow(MathF.Max(0f, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + beat);
        float was = flare;
        // The flare decays by 0.9 a 60th-of-a-second frame but jumps straight up to any larger
        // kick.
        flare = MathF.Max(flare * MathF.Pow(0.9f, fr), kick);

        sinceBeat += dt;
        // A pulse fires on a counted beat or when the flare first crosses 0.3, but never within
        // 0.22 s of the last one, so clustered beats can't pile up momentum in the spring.
        if ((beat > 0 || flare * Reaction > 0.3f && was * Reaction <= 0.3f) && sinceBeat > 0.22f)
        {
            // The Mac's Float.random(in:) draws: each bound is inclusive for a continuous draw
            sinceBeat = 0;
            // The strength is held to between 0.15 and 1.3 before the power, so even a faint
            // trigger gives a visible heave.
            float hard = MathF.Pow(MathF.Min(1.3f, MathF.Max(0.15f, flare * Reaction)), 1.4f) * Between(0.4f, 1.4f);
            // A downward pulse can't follow another downward pulse; otherwise about a third of
            // pulses go down, and up pulses are slightly stronger, so the land mostly lifts.
            bool down = !lastDown && Between(0f, 1f) < 0.32f;
            lastDown = down;
            heaveSpeed += (down ? -6.5f : 7.5f) * hard;
            // The shader's hit term reads this as a noise offset, which moves where the heave
            // lands hardest.
            focus = new Vector2(Between(-40f, 40f), Between(-40f, 40f));
            joltTarget += new Vector2(Between(-1f, 1f), Between(-1f, 1f)) * 0.24f * Reaction * MathF.Min(1.2f, 0.35f + hard);
        }

        // the breathing: a damped spring, driven by these little pulses, so the whole land heaves up and
        // down a little over a second or two and the lines ride it, rising and settling back. A little finer
        // stepping than the Mac gets, because here a single over-large frame can kick the spring visibly
        float stepLeft = dt;
        while (stepLeft > 0)
        {
            // Sub-steps of at most 1/120 s keep the explicit spring stable; one 1/15 s frame, for
            // example, becomes eight steps.
            float step = MathF.Min(stepLeft, 1f / 120f);
            // Stiffness 90 with damping 7.98 is slightly underdamped, about 1.5 oscillations a
            // second, dying out over a second or two.
            heaveSpeed += (-90f * heave - 7.98f * heaveSpeed) * step;
            heave += heaveSpeed * step;
            stepLeft -= step;
        }

        // the nudge ramps away and dies out, so it slides the land aside and lets it settle
        jolt += (joltTarget - jolt) * MathF.Min(1f, 18f * dt);
        // The target only accumulates, so once it is far out both values are shifted back by the
        // same amount; the gap between them, and so the motion still to come, is kept.
        if (joltTarget.Length() > 400f) { jolt -= joltTarget; joltTarget = Vector2.Zero; }

        // clock is kept in double and wrapped at a million so the camera's sines stay precise; the
        // shader only gets a float wrapped at 4096.
        clock = (clock + dt * Speed) % 1_000_000;
        Time = (float)(clock % 4096);
        // The wrap at 4096 matches the shader's tideDrift, whose angle makes exactly one turn over
        // 4096, so the wrap causes no jump.
        flow = (flow + dt * Speed * (0.5f + 0.5f * middle * Reaction)) % 4096;
    }

    // Float.random(in:) bounds are inclusive; NextSingle is [0, 1).
    private float Between(float lower, float upper) => lower + (upper - lower) * rng.NextSingle();

    public override void Draw(in LiveDraw d)
    {
        // one look at the land, from above its middle
        double t = clock;
        // The camera sways by about ±0.4 rad around -0.86 on two slow, unrelated periods, so its
        // path takes a long time to repeat.
        float angle = -0.86f + (float)Math.Sin(t * 0.11) * 0.32f + (float)Math.Sin(t * 0.047 + 1) * 0.08f;
        var eye = new Vector3(MathF.Sin(angle) * 17f,
                              7.8f + (float)Math.Sin(t * 0.07) * 0.5f,
                              MathF.Cos(angle) * 17f);

        var view = Float4x4.LookAt(eye, new Vector3(-0.2f, -0.1f, 0.2f), Vector3.UnitY);
        // The far plane at 120 holds the whole slab from a distance of 17 with room to spare, and
        // the near plane at 0.1 keeps depth precision for the ridges.
        Float4x4 projection = Float4x4.Perspective(38f * MathF.PI / 180f, d.Aspect, 0.1f, 120f);

        var u = new Uniforms
        {
            ViewProjection = projection * view,
            Eye = LiveMath.V4(eye, 1),
            A = new Vector4(Time, (float)flow, heave, flare * Reaction),
            B = new Vector4(jolt.X, jolt.Y, top * Reaction, Reaction),
            C = new Vector4(Lines, PerLine, GridX, GridZ),
            D = new Vector4(d.Height / 1900f, middle * Reaction, focus.X, focus.Y),
            E = new Vector4(d.Width, d.Height, 0, 0),
        };
        Gpu.Set(uniforms, u);

        var context = d.Context;
        context.VSSetConstantBuffer(0, uniforms);
        context.PSSetConstantBuffer(0, uniforms);

        // the land, drawn first, so the lines that skim over it afterwards keep their own glitter on the
        // top of the ridges
        context.OMSetDepthStencilState(Gpu.DepthLess);
        context.VSSetShader(surfaceVertex);
        context.PSSetShader(surfacePixel);
        // The topology is never set here, so this pass relies on a triangle list already being
        // bound when Draw runs; the PointList set below stays bound afterwards.
        context.IASetIndexBuffer(gridIndices, Format.R32_UInt, 0);
        context.DrawIndexed((uint)gridCount, 0, 0);

        // Points test against the surface's depth but don't write it, so overlapping additive
        // points don't hide one another.
        context.OMSetDepthStencilState(Gpu.DepthReadOnly);
        context.OMSetBlendState(Gpu.Additive);
        context.IASetPrimitiveTopology(PrimitiveTopology.PointList);
        context.VSSetShader(pointVertex);
        context.GSSetShader(pointQuads);
        context.GSSetConstantBuffer(0, uniforms);
        context.PSSetShader(pointPixel);
        // One point a vertex, 60,800 in all; the vertex shader splits the vertex number into line
        // and position with the same Lines and PerLine sent in C.
        context.Draw(Lines * PerLine, 0);
        // The geometry shader is unbound so later scenes' draws don't run through it.
        context.GSSetShader(null);
    }

    public override void Dispose() { uniforms.Dispose(); gridIndices.Dispose(); base.Dispose(); }

    private const string Source = """
cbuffer TideU : register(b0) {
    float4x4 viewProjection;
    float4 eye;
    float4 a;   // time, flow, heave, flare
    float4 b;   // jolt (x, y), top, reaction
    float4 c;   // lines, points a line, grid x, grid z
    float4 d;   // point size scale, middle, where the beat lands hardest
    float4 e;   // Windows: the drawn width and height
};

static const float TIDE_W = 4.7;   // the slab's half width (x); each line runs across it
static const float TIDE_D = 7.2;   // its half length (z); the lines are spaced along it

float tideHash(uint i, uint k) {
    uint n = i * 1597334673u ^ (k + 0x9E3779B9u) * 3812015801u;
    n = (n ^ (n >> 15)) * 2246822519u;
    n = n ^ (n >> 13);
    return float(n) * (1.0 / 4294967295.0);
}
float tideHash2(int2 cc) {
    uint2 q = asuint(cc) * uint2(1597334673u, 3812015801u);
    uint n = (q.x ^ q.y) * 1597334673u;
    return float(n) * (1.0 / 4294967295.0);
}
float tideNoise(float2 p) {
    float2 i = floor(p), f = p - i;
    int2 cc = int2(i);
    float2 w = f * f * (3.0 - 2.0 * f);
    return lerp(lerp(tideHash2(cc), tideHash2(cc + int2(1, 0)), w.x),
                lerp(tideHash2(cc + int2(0, 1)), tideHash2(cc + int2(1, 1)), w.x), w.y);
}
float2 tideDrift(float t, float k, float heading) {
    float an = t * (6.2831853 / 4096.0) + heading;
    float r = k * 4096.0 / 6.2831853;
    return (float2(cos(an), sin(an)) - float2(cos(heading), sin(heading))) * r;
}

// the land's height at (x, z): flat round the edges, a range of craggy peaks in the middle
float tideHeight(float2 q) {
    float2 p = q * 0.62 + b.xy + tideDrift(a.y, 0.09, 0.4);
    // lumpy: big rounded masses with smaller bumps on them and a few sharper crests
    float v = 0.0, amp = 0.6;
    float2 s = p * 1.05;
    [unroll] for (int i = 0; i < 5; i++) {
        float n = tideNoise(s);
        v += (i < 2 ? n : lerp(n, 1.0 - abs(n * 2.0 - 1.0), 0.5)) * amp;
        s = s * 2.03 + float2(13.1, 7.7);
        amp *= 0.52;
    }
    // where the range stands: a broad, uneven swell in the middle, nothing near the edges
    float2 ee = q / float2(TIDE_W, TIDE_D);
    float edge = pow(pow(abs(ee.x), 4.0) + pow(abs(ee.y), 4.0), 0.25);
    float range = smoothstep(0.95, 0.35, edge) * (0.65 + 0.35 * tideNoise(q * 0.22 + 3.0 + tideDrift(a.y, 0.03, 1.5)));
    // the beat's throw, harder in some parts of the land than others
    float hit = 0.3 + 1.1 * tideNoise(q * 0.3 + d.zw);
    float lift = max(0.2, 0.85 + a.z * 0.6 * hit + d.y * 0.15);
    // (the tallest peaks rounded off, so the range is many bumps rather than one spire)
    float h = max(v - 0.34, 0.0) * 6.4 * range;
    return 2.6 * tanh(h / 2.6) * lift;
}

// the hologram's colour at a point: patches of violet and pink drifting through ice cyan, more violet up high
float3 tideColour(float2 q, float h) {
    float k = tideNoise(q * 0.45 + tideDrift(a.y, 0.05, 2.2)) * 0.55 + tideNoise(q * 1.6 - 4.0 + tideDrift(a.y, 0.12, 0.7)) * 0.45;
    k = saturate(k + h * 0.14 - 0.02);
    float3 cyan = float3(0.32, 0.78, 1.0), violet = float3(0.62, 0.42, 1.0), pink = float3(0.98, 0.5, 0.9);
    float3 col = lerp(cyan, violet, smoothstep(0.35, 0.6, k));
    return lerp(col, pink, smoothstep(0.62, 0.85, k));
}

// the dark land, which hides the lines behind its ridges. Its grid's place (0…1 across and along) from
// the vertex's number, as the Mac's buffer holds it: Float(c) / gridX, Float(r) / gridZ
struct TideSurfaceOut { float4 position : SV_Position; float3 world : TEXCOORD0; };
TideSurfaceOut tide_surface_vertex(uint vid : SV_VertexID) {
    uint across = uint(c.z) + 1u;
    float2 g = float2(float(vid % across) / c.z, float(vid / across) / c.w);
    float2 q = float2((g.x - 0.5) * 2.0 * TIDE_W, (g.y - 0.5) * 2.0 * TIDE_D);
    float3 p = float3(q.x, tideHeight(q), q.y);
    TideSurfaceOut o;
    o.position = mul(viewProjection, float4(p, 1.0));
    o.world = p;
    return o;
}
float4 tide_surface_fragment(TideSurfaceOut i) : SV_Target {
    // a faint violet sheen where it faces up, nearly black elsewhere
    float3 n = normalize(cross(ddx(i.world), ddy(i.world)));
    if (n.y < 0.0) n = -n;
    float3 col = float3(0.012, 0.01, 0.035) + float3(0.03, 0.02, 0.07) * saturate(n.y) * saturate(i.world.y * 0.6);
    return float4(col, 1.0);
}

struct TidePoint {
    float4 clip : TEXCOORD0;
    float size : TEXCOORD1;
    float3 colour : TEXCOORD2;
};
struct TideOut {
    float4 position : SV_Position;
    float2 pc : TEXCOORD0;      // Metal's [[point_coord]]: 0…1 across the point, from its top left
    float3 colour : TEXCOORD1;
};

TidePoint tide_vertex(uint vid : SV_VertexID) {
    uint lines = uint(c.x), per = uint(c.y);
    uint row = vid / per, i = vid % per;     // (the Mac's `line`: a word of HLSL's)
    float time = a.x;
    float z = ((float(row) + 0.5) / float(lines) - 0.5) * 2.0 * TIDE_D;
    float x = ((float(i) + tideHash(vid, 3)) / float(per) - 0.5) * 2.0 * TIDE_W;
    float2 q = float2(x, z);
    float h = tideHeight(q);
    float3 p = float3(x, h, z);
    // a quarter of the points scatter a little off the line, as a glittering dust round it
    float dust = step(0.75, tideHash(vid, 13));
    p += dust * (float3(tideHash(vid, 14), tideHash(vid, 15), tideHash(vid, 16)) - 0.5) * float3(0.05, 0.08, 0.1);
    // a little towards us, so the land under the line doesn't hide it
    p += normalize(eye.xyz - p) * 0.03;
    TidePoint o;
    o.clip = mul(viewProjection, float4(p, 1.0));
    float sparkleSeed = tideHash(vid, uint(time * 9.0) + 7u);
    float sparkle = step(0.992 - 0.012 * b.z, sparkleSeed);
    o.size = max(2.4, d.x * (dust > 0.5 ? 90.0 : 190.0) / o.clip.w * (0.8 + 0.4 * tideHash(vid, 9)));
    float twinkle = 0.6 + 0.4 * sin(time * (2.5 + 4.0 * tideHash(vid, 5)) + tideHash(vid, 7) * 40.0);
    float3 col = tideColour(q, h);
    // brighter up on the peaks, and on a beat
    float bright = (0.9 + 0.4 * saturate(h * 0.4)) * twinkle * (1.0 + 0.3 * a.w) + sparkle * (1.2 + 1.2 * b.z);
    o.colour = (col * bright * 1.9 + float3(0.9, 1.0, 1.0) * sparkle * 0.5) * (dust > 0.5 ? 1.5 : 1.0);
    return o;
}

// each point a square `size` pixels wide round where it falls (Metal draws points that big; a point whose
// middle is off the screen isn't drawn)
[maxvertexcount(4)]
void tide_points(point TidePoint p[1], inout TriangleStream<TideOut> strip) {
    float4 at = p[0].clip;
    if (at.w <= 0.0 || any(abs(at.xyz) > at.w * float3(1.0, 1.0, 1.0)) || at.z < 0.0) return;
    float2 extent = p[0].size / e.xy * at.w;
    [unroll] for (int k = 0; k < 4; k++) {
        float2 corner = float2(k & 1 ? 1.0 : -1.0, k & 2 ? -1.0 : 1.0);
        TideOut o;
        o.position = float4(at.xy + corner * extent, at.z, at.w);
        o.pc = float2(corner.x * 0.5 + 0.5, 0.5 - corner.y * 0.5);
        o.colour = p[0].colour;
        strip.Append(o);
    }
}

float4 tide_fragment(TideOut i) : SV_Target {
    float dd = length(i.pc - 0.5) * 2.0;
    float al = saturate(1.0 - dd);
    return float4(i.colour * al * al, 0.0);
}
""";
}
