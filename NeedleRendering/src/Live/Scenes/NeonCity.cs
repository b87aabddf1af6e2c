/*
 * Drives and renders a music-reactive flight over a city. Step turns audio levels into smoothed
 * bands, beat triggers and two sub-stepped springs (the car's sideways swing and the houses'
 * jump), and advances a wrapped clock and travel distance. Draw derives the car, camera and model
 * matrix from that state and packs everything into one constant buffer. It then issues four passes
 * in order: a full-screen ground ray-cast, instanced boxes for the towers, the car mesh if it
 * loaded, and additive light quads. The HLSL in Source rebuilds the whole city from hashes of lot
 * coordinates, so the only vertex data built here is one five-faced box.
 */
using System.Numerics;
using Needle.Live;
using Vortice.Direct3D11;

namespace Needle.Rendering.Live.Scenes;

/// <summary>
/// A night flight low over a city: the car weaves ahead of the view and dodges to one side on the beat; below, dark
/// streets with streams of traffic light; the blocks jump on the beat and a wave of light runs out from under the car;
/// towers with lit windows, neon edges and billboards, flying traffic and searchlights, all in a haze of teal below and
/// deep violet above.
/// </summary>
public sealed class NeonCity : LiveScene
{
    /// <summary>
    /// The city is a grid of lots, Cell metres on a side, Columns wide and Rows deep. Draw issues
    /// Columns × Rows × 2 tower instances (a house and a storey per lot), and travel / Cell gives
    /// the number of rows flown past.
    /// </summary>
    public const int Columns = 44, Rows = 60;
    public const float Cell = 2;

    /// <summary>
    /// clock is scene time scaled by Speed and wrapped at 1e6; travel is distance flown in metres,
    /// also wrapped at 1e6, which at Cell 2 is 500 000 rows.
    /// </summary>
    double clock, travel;
    /// <summary>
    /// bass, middle and top are smoothed band levels capped at 1.3. bassAverage is a much slower
    /// mean of bass; flare is a decaying peak of the detected jumps; surge is a speed boost that
    /// falls to a quarter each second.
    /// </summary>
    float bass, bassAverage, middle, top, flare, surge;
    /// <summary>
    /// The last beat count seen in LiveLevels; a change in the count marks a new beat.
    /// </summary>
    int beats;
    /// <summary>
    /// carX/carV and pop/popSpeed are positions and velocities of two springs. popCount numbers the
    /// triggers so the shader throws a different set of houses on each beat, and dodge is the car's
    /// decaying sideways kick.
    /// </summary>
    float carX, carV, pop, popSpeed, popCount, dodge;
    float cameraX;
    /// <summary>
    /// Starts well above the 0.22 s refractory gap, so the very first beat can trigger.
    /// </summary>
    float sinceBeat = 10;
    /// <summary>
    /// An age of 99 makes the shader's exp(−age × 0.8) fade vanish, and the strength is 0, so no
    /// wave shows before the first trigger.
    /// </summary>
    Vector2 wave = new(99, 0);    // the wave of light: its age, its strength
    float dodgeSide = 1;
    readonly Random random = new();

    readonly ID3D11VertexShader groundVertex, towerVertex, carVertex, lightVertex;
    readonly ID3D11PixelShader ground, tower, carPixel, light;
    readonly ID3D11Buffer uniforms, boxBuffer;
    readonly ID3D11ShaderResourceView box;
    readonly LiveModel? car;

    public NeonCity(LiveGpu gpu) : base(gpu)
    {
        // The ground is a single full-screen triangle. The pixel shader casts a ray per pixel
        // through the inverse view-projection and hits the plane y = 0 itself.
        groundVertex = gpu.Vertex("city", Source, "film_fullscreen");
        ground = gpu.Pixel("city", Source, "city_ground");
        towerVertex = gpu.Vertex("city", Source, "city_tower_vertex");
        tower = gpu.Pixel("city", Source, "city_tower_fragment");
        carVertex = gpu.Vertex("city", Source, "city_car_vertex");
        carPixel = gpu.Pixel("city", Source, "city_car_fragment");
        lightVertex = gpu.Vertex("city", Source, "city_light_vertex");
        light = gpu.Pixel("city", Source, "city_light_fragment");
        uniforms = gpu.Constants<Uniforms>();

        // one house's worth of geometry: position, normal per vertex; drawn once per lot and storey
        // (a unit box from 0 to 1 high; the shader positions it, and gives the upper storeys their look)
        var vertices = new List<Vector4>();
        // Each entry is a face normal and two axes spanning the face. There are five faces; no
        // face points down along −Y, so the box has no floor.
        foreach (var (n, u, v) in new[]
        {
            (Vector3.UnitX, new Vector3(0, 0, 1), new Vector3(0, 1, 0)),
            (-Vector3.UnitX, new Vector3(0, 0, 1), new Vector3(0, 1, 0)),
            (Vector3.UnitY, Vector3.UnitX, new Vector3(0, 0, 1)),
            (Vector3.UnitZ, Vector3.UnitX, new Vector3(0, 1, 0)),
            (-Vector3.UnitZ, Vector3.UnitX, new Vector3(0, 1, 0)),
        })
        {
            // The face centre sits half a unit out along the normal from (0, 0.5, 0). For UnitY
            // this gives (0, 1, 0), the roof, so the box spans −0.5…0.5 in x and z and 0…1 in y.
            var centre = n * 0.5f + new Vector3(0, 0.5f, 0);
            var quad = new[] { centre - u * 0.5f - v * 0.5f, centre + u * 0.5f - v * 0.5f, centre + u * 0.5f + v * 0.5f, centre - u * 0.5f + v * 0.5f };
            // Two triangles per quad, corners 0-1-2 and 0-2-3. Five faces × 6 gives the 30
            // vertices that DrawInstanced asks for.
            foreach (var corner in new[] { 0, 1, 2, 0, 2, 3 })
            {
                // Position with w = 1, then the normal with w = 0. Each vertex is two Vector4s,
                // matching the 32-byte stride and the shader's TowerVertex { position; normal }.
                vertices.Add(new Vector4(quad[corner], 1));
                vertices.Add(new Vector4(n, 0));
            }
        }
        (boxBuffer, box) = gpu.StructuredBuffer(vertices.ToArray(), 32);
        // May be null; Draw then skips the car pass and leaves the model matrix as identity.
        car = gpu.Model("LiveCar.glb");
    }

    public override FilmLook Look => new(1.05f, 0.5f, 0.55f, 0.85f, 0.02f, 1, 1.1f, 0, 1);
    /// <summary>
    /// The towers and the car write depth, and the additive lights test against it.
    /// </summary>
    public override bool UsesDepth => true;

    public override void Step(LiveLevels levels, float dt)
    {
        // frames scales per-frame rates: the decay factors below are raised to this power, so they
        // behave the same at any frame rate.
        var frames = Frames(dt);
        LiveMath.Follow(ref bass, MathF.Min(levels.Bass, 1.3f), 0.9f, frames);
        LiveMath.Follow(ref middle, MathF.Min(levels.Mid, 1.3f), 0.97f, frames);
        LiveMath.Follow(ref top, MathF.Min(levels.Treble, 1.3f), 0.9f, frames);
        var beat = 0f;
        // A new beat adds half its strength to this frame's jump. Remembering the count means each
        // beat is used only once.
        if (levels.Beats != beats) { beat = levels.BeatStrength * 0.5f; beats = levels.Beats; }
        // The average moves 2% of the way per frame (capped at all of it), so it tracks the bass
        // level over many frames while bass itself moves quickly.
        bassAverage += (bass - bassAverage) * MathF.Min(1, 0.02f * frames);
        // The excess of bass over 105% of its average, scaled by 2.4, raised to 1.2, plus the
        // beat, capped at 1.3. Example: bass 0.8, average 0.5 gives (0.8 − 0.525) × 2.4 = 0.66,
        // and 0.66^1.2 ≈ 0.61.
        var jump = MathF.Min(1.3f, MathF.Pow(MathF.Max(0, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + beat);
        var previousFlare = flare;
        // flare decays by 0.9 per frame, but a new jump raises it at once to the jump's value.
        flare = MathF.Max(flare * MathF.Pow(0.9f, frames), jump);
        sinceBeat = MathF.Min(sinceBeat + dt, 1e3f);
        // on the beat a wave of light runs out from under the car and the houses jump
        if ((beat > 0 || (flare * Reaction > 0.3f && previousFlare * Reaction <= 0.3f)) && sinceBeat > 0.22f)
        {
            sinceBeat = 0;
            // For example, flare × Reaction = 0.5 gives strength 0.85: the wave starts at 0.425,
            // surge reaches at least 0.85, and the houses' spring gets a kick of 3.57 in speed.
            var strength = MathF.Min(1.2f, 0.35f + flare * Reaction);
            wave = new Vector2(0, strength * 0.5f);
            surge = MathF.Max(surge, strength);
            popSpeed += 4.2f * strength;
            // Kept below 1e4 so the float stays an exact whole number; the shader mixes it into a
            // hash seed to pick which houses jump.
            popCount = (popCount + 1) % 1e4f;
            // most beats the car jumps to the other side; sometimes it dodges the same way again
            if (random.NextSingle() < 0.75f) dodgeSide = -dodgeSide;
            // The kick's size is 0.5 to 1 times strength (capped at 1) times Reaction, in the side
            // dodgeSide now holds.
            dodge = dodgeSide * (0.5f + 0.5f * random.NextSingle()) * MathF.Min(1, strength) * Reaction;
        }
        // The wave's age only grows; the cap keeps the float bounded long after the wave has
        // faded.
        wave.X = MathF.Min(wave.X + dt, 1e3f);
        surge *= MathF.Pow(0.25f, dt);

        // the view settles into the turn
        var simple = clock;
        // The dodge falls to 12% per second, so the car drifts back to the sine path after each
        // kick.
        dodge *= MathF.Pow(0.12f, dt);
        // Two slow, out-of-step sines give a weave of at most ±0.6 around the street's centre
        // line, plus the current dodge.
        var target = (float)Math.Sin(simple * 0.13) * 0.45f + (float)Math.Sin(simple * 0.31 + 1) * 0.15f + dodge;
        // the car eases to its place; each house jumps on the beat and falls back under a spring that overshoots
        var remaining = dt;
        // Integrates both springs in sub-steps of at most 1/120 s, so the stiff springs stay
        // stable even when dt is large. For example, dt = 1/30 runs four steps.
        while (remaining > 0)
        {
            var mini = MathF.Min(remaining, 1 / 120f);
            // Semi-implicit Euler: the velocity is updated first, then the position uses the new
            // velocity. Stiffness 28 and damping 6.572 give a damping ratio near 0.62, so the car
            // overshoots its target slightly.
            carV += (28f * (target - carX) - 6.5720005f * carV) * mini;
            carX += carV * mini;
            // The houses' spring is stiffer (70) and looser (damping ratio near 0.42). After a
            // kick, pop rises, then swings below zero before it settles, which makes the houses
            // dip.
            popSpeed += (-70f * pop - 7.0559993f * popSpeed) * mini;
            pop += popSpeed * mini;
            remaining -= mini;
        }

        // Time is further wrapped at 4096 so the shaders' float time keeps enough precision for
        // their sines and fracs.
        clock = (clock + dt * Speed) % 1e6;
        Time = (float)(clock % 4096);
        // The camera follows the car's x at 2.2 per second, so it lags behind each dodge.
        cameraX += (carX - cameraX) * MathF.Min(1, 2.2f * dt);
        // Metres per second: 12 × (0.8 + 0.5 × middle × Reaction) plus 14 × surge. With both bands
        // silent that is 9.6 m/s (times Speed).
        travel += dt * Speed * (12 * (0.8f + 0.5f * middle * Reaction) + 14 * surge);
        if (travel > 1e6) travel -= 1e6;
    }

    public override void Draw(in LiveDraw d)
    {
        var gpu = Gpu;
        var simple = clock;
        // the car's centre; it looks ahead down the street, leaning into the banks
        var car0 = new Vector3(carX, 9 + (float)Math.Sin(simple * 0.4) * 0.12f, -8.2f);
        var eye = new Vector3(cameraX + (float)Math.Sin(simple * 0.05) * 0.3f, 14.2f + (float)Math.Sin(simple * 0.07) * 0.3f, 2.2f);
        var projection = Float4x4.Perspective(50 * MathF.PI / 180, d.Aspect, 0.2f, 300);
        // Aims just below and beyond the car. The up vector tilts against carV, so the view rolls
        // with the car's sideways speed.
        var view = Float4x4.LookAt(eye, new Vector3(cameraX, car0.Y - 0.9f, car0.Z - 2.2f), new Vector3(-carV * 0.02f, 1, 0));
        // the car's own orientation into the world (and its meshes' extent and centre for their own frames)
        const float wheelbase = 2.9f; // metres from nose to tail
        var model = Float4x4.Identity;
        if (car is { } m)
        {
            // Scales the model so that its Height spans the 2.9 m wheelbase.
            var scale = wheelbase / m.Height;
            // Read right to left: centre the mesh, scale it, turn it with CarSpace, pitch it a
            // little, bank it by −carV × 0.22 about Z, yaw it by −carV × 0.05 about Y, and move it
            // to car0. The same yaw and bank go to the shader in E.z and E.w, so the beams and
            // thruster glows follow the car.
            model = Float4x4.Translation(car0) * Float4x4.Rotation(-carV * 0.05f, Vector3.UnitY) * Float4x4.Rotation(-carV * 0.22f, Vector3.UnitZ) *
                Float4x4.Rotation(0.06f, Vector3.UnitX) * CarSpace * Float4x4.Scale(scale) * Float4x4.Translation(-m.Centre);
        }
        var viewProjection = projection * view;
        // The whole part of period is the number of rows flown past, sent wrapped at 1e6. The
        // fraction is how far into the current row the city has scrolled, which the shaders use to
        // slide the grid smoothly between row steps.
        var period = travel / Cell;

        // The field order must match CityU in the shader. Inverse lets the ground pass turn screen
        // positions back into world rays.
        gpu.Set(uniforms, new Uniforms
        {
            ViewProjection = viewProjection, Inverse = Invert(viewProjection), Eye = LiveMath.V4(eye, 1),
            A = new Vector4(Time, (float)(Math.Floor(period) % 1e6), (float)(period - Math.Floor(period)), surge),
            B = new Vector4(flare * Reaction, middle * Reaction, top * Reaction, Reaction),
            C = new Vector4(Columns, Rows, Cell, wave.X),
            D = new Vector4(wave.Y, car0.X, car0.Y, car0.Z),
            E = new Vector4(pop, popCount, -carV * 0.05f, -carV * 0.22f),
            Model = model,
        });
        var context = d.Context;

        context.VSSetShader(groundVertex);
        context.PSSetShader(ground);
        context.VSSetConstantBuffer(0, uniforms);
        context.PSSetConstantBuffer(0, uniforms);
        // Three vertices make the one triangle film_fullscreen builds from SV_VertexID.
        context.Draw(3, 0);

        // the towers: two instances per lot (the house and the storey on top), stepping forward a row at a time
        context.OMSetDepthStencilState(Gpu.DepthLess);
        // Culling is off, so every face of the box is drawn whichever way its triangles wind.
        context.RSSetState(Gpu.CullNone);
        context.VSSetShader(towerVertex);
        context.PSSetShader(tower);
        context.VSSetShaderResource(0, box);
        // Instance ids below Columns × Rows are houses; the rest are the storeys on top of the
        // same lots. Instances with no height are moved behind the near plane by the vertex
        // shader.
        context.DrawInstanced(30, Columns * Rows * 2, 0, 0);

        if (car is not null)
        {
            context.VSSetShader(carVertex);
            context.PSSetShader(carPixel);
            // The car's pixel shader samples its texture (t2) through s0 and reads the mesh
            // vertices from t1.
            context.PSSetSampler(0, Gpu.Mip);
            car.Draw(gpu, 1, 2);
        }

        // Lights test against the depth written above but do not write it, so towers and the car
        // hide them. Additive blending makes their drawing order irrelevant.
        context.OMSetDepthStencilState(Gpu.DepthReadOnly);
        context.OMSetBlendState(Gpu.Additive);
        context.VSSetShader(lightVertex);
        context.PSSetShader(light);
        // 147 quads of six vertices each: 0–1 headlight beams, 2–3 thruster glows, 4–143 the 140
        // flying-traffic streaks, and 144–146 three searchlights.
        context.Draw(147 * 6, 0);
    }

    // the car isn't modelled facing −Z; turn it a quarter round to its direction of travel
    static readonly Float4x4 CarSpace = Float4x4.Rotation(MathF.PI / 2, Vector3.UnitY);

    /// <summary>
    /// Inverts a Float4x4 through System.Numerics. The columns go in as rows and the result's rows
    /// are read back as columns; since the inverse of a transpose is the transpose of the inverse,
    /// the result matches the original layout. A singular matrix yields identity.
    /// </summary>
    static Float4x4 Invert(Float4x4 m)
    {
        if (!Matrix4x4.Invert(new Matrix4x4(m.C0.X, m.C0.Y, m.C0.Z, m.C0.W, m.C1.X, m.C1.Y, m.C1.Z, m.C1.W, m.C2.X, m.C2.Y, m.C2.Z, m.C2.W, m.C3.X, m.C3.Y, m.C3.Z, m.C3.W), out var inverse)) return Float4x4.Identity;
        return new Float4x4(new Vector4(inverse.M11, inverse.M12, inverse.M13, inverse.M14), new Vector4(inverse.M21, inverse.M22, inverse.M23, inverse.M24),
            new Vector4(inverse.M31, inverse.M32, inverse.M33, inverse.M34), new Vector4(inverse.M41, inverse.M42, inverse.M43, inverse.M44));
    }

    public override void Dispose()
    {
        // The shader view is released before the buffer it was made from.
        uniforms.Dispose(); box.Dispose(); boxBuffer.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Mirrors CityU: two matrices, six float4s, then a matrix, 288 bytes in all, a whole number of
    /// 16-byte registers, as a constant buffer needs.
    /// </summary>
    struct Uniforms
    {
        public Float4x4 ViewProjection, Inverse;
        public Vector4 Eye, A, B, C, D, E;
        public Float4x4 Model;
    }

    #region Shader

    /// <summary>
    /// In the tower vertex shader a lot's row is iz + rows passed − 1, so its hashes (height, kind,
    /// hue, windows) stay with it as the grid steps forward, while a.z slides the grid within the
    /// row. Avenue rows and columns get zero height, and lots within 6 m of x = 0 are capped so the
    /// car clears the roofs. Zero-height instances are placed at clip z = −2 so they are dropped.
    /// The ground and traffic wrap the rows passed at 50 and 60, which leaves their patterns
    /// unchanged while keeping their float inputs small.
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
        struct CityU {
            float4x4 viewProjection;
            float4x4 inverse;
            float4 eye;
            float4 a;   // time, rows passed, the part of a row passed, surge
            float4 b;   // flare, middle, top, reaction
            float4 c;   // columns, rows, cell, wave's age
            float4 d;   // wave's strength, car x, car y, car z
            float4 e;   // the houses' jump, which beat it is, the car's turn and bank
            float4x4 model;
        };
        cbuffer CityB : register(b0) { CityU u; };

        float cityHash(int2 c, uint k) {
            uint2 q = asuint(c) * uint2(1597334673u, 3812015801u);
            uint n = (q.x ^ q.y ^ (k * 2654435761u)) * 1597334673u;
            n = (n ^ (n >> 15)) * 2246822519u;
            return float(n ^ (n >> 13)) * (1.0 / 4294967295.0);
        }

        // the haze: deep teal near the ground, violet and dark up high, a faint magenta glow over the far city
        float3 cityHaze(float3 d) {
            float3 low = float3(0.1, 0.17, 0.19), high = float3(0.03, 0.03, 0.07);
            float3 col = lerp(low, high, smoothstep(-0.05, 0.45, d.y));
            // a violet-magenta glow hanging over the far city, as from its neon
            col += float3(0.26, 0.08, 0.24) * exp(-abs(d.y - 0.02) * 7.0) * 0.45;
            return col;
        }
        float3 cityFog(float3 col, float3 d, float dist) {
            return lerp(col, cityHaze(d), 1.0 - exp(-dist * 0.022));
        }

        // a wave of light from under the car, out through the city
        float cityWave(float3 p) {
            float r = length(p.xz - u.d.yw);
            float x = (r - u.c.w * 38.0) / 5.0;
            return exp(-x * x) * u.d.x * exp(-u.c.w * 0.8);
        }

        // the ground: dark streets, avenues of traffic light streaming along them
        float4 city_ground(FilmOut i) : SV_Target {
            float4 w = mul(u.inverse, float4(i.uv.x * 2.0 - 1.0, 1.0 - i.uv.y * 2.0, 1.0, 1.0));
            float3 d = normalize(w.xyz / w.w - u.eye.xyz);
            if (d.y >= -0.001) return float4(cityHaze(d), 1.0);
            float t = -u.eye.y / d.y;
            float3 p = u.eye.xyz + d * t;
            float cell = u.c.z;
            float3 col = float3(0.008, 0.012, 0.018);
            // the streets between the blocks (avenues every sixth row and column a little wider), and on them light
            // moving: white coming, red going
            float zs = p.z - u.a.z * cell;             // in the city's own frame
            // Windows (16.11.2026): the rows passed taken round 50 (exact: a.y is a whole number), the same flow to the
            // last digit — (50 rows × cell) × 0.09 is a whole 9 — but kept small, so the streams don't grow grainy
            // after many hours of flight as the Mac's (whose rows run up to 500 000)
            float rowAbs = fmod(u.a.y, 50.0) * cell;
            float gx = abs(frac(p.x / cell + 0.5) - 0.5) * cell;
            float gz = abs(frac(zs / cell + 0.5) - 0.5) * cell;
            float street = smoothstep(0.32, 0.28, min(gx, gz));
            col += float3(0.02, 0.03, 0.04) * street;
            float laneX = frac(p.x / cell + 0.5) - 0.5;
            float flowA = frac((zs - rowAbs) * 0.09 + u.a.x * 0.6 + floor(p.x / cell) * 0.37);
            float carsA = smoothstep(0.85, 1.0, frac(flowA * 7.0)) * step(gx, 0.3);
            float3 lane = laneX > 0.0 ? float3(1.0, 0.9, 0.75) : float3(1.0, 0.15, 0.1);
            col += lane * carsA * 0.9 * exp(-t * 0.01);
            col += float3(0.4, 0.8, 1.0) * cityWave(p) * 0.15 * street;
            return float4(cityFog(col, d, t), 1.0);
        }

        struct TowerVertex { float4 position; float4 normal; };
        StructuredBuffer<TowerVertex> box : register(t0);
        struct TowerOut {
            float4 position : SV_Position;
            float3 world : TEXCOORD0;
            float3 normal : TEXCOORD1;
            float3 local : TEXCOORD2;       // −0.5…0.5 across, 0…1 up
            float3 size : TEXCOORD3;
            nointerpolation float seed : TEXCOORD4;
            nointerpolation float kind : TEXCOORD5;         // 0 plain, 1 neon edges, 2 a billboard
            nointerpolation float hue : TEXCOORD6;
        };

        TowerOut city_tower_vertex(uint vid : SV_VertexID, uint iid : SV_InstanceID) {
            TowerVertex v = box[vid];
            uint cols = uint(u.c.x), houses = cols * uint(u.c.y);
            bool upper = iid >= houses;               // the set-back storey on top of a house
            uint hid = upper ? iid - houses : iid;
            int ix = int(hid % cols) - int(cols / 2);
            int iz = int(hid / cols);
            int row = iz + int(u.a.y) - 1;          // its row in the city, so it keeps its look as it passes
            int2 id = int2(ix, row);
            float cell = u.c.z;
            float h1 = cityHash(id, 1), h2 = cityHash(id, 2), h3 = cityHash(id, 3);
            // the blocks: most mid-rise, some low, a few towers far above the rest; avenues leave gaps
            bool avenue = (ix % 6 == 0) || (row % 7 == 0);
            bool tower = h2 > 0.985;
            float height = 0.9 + 3.4 * h1 * h1 + (tower ? 3.5 + 6.0 * h3 : 0.0);
            if (avenue) height = 0.0;
            // nothing tall along the car's way, so it always flies clear over the roofs
            if (abs(float(ix) * cell) < 6.0) height = min(height, 5.5);
            // on the beat the houses jump up and fall back: each beat throws a different lot of them, some high, some
            // hardly at all (the spring overshoots, so they dip a little below before they settle)
            float throwBy = cityHash(int2(ix, row + int(u.e.y) * 7919), 31);
            throwBy = throwBy * throwBy * 1.4;
            height = max(height * (1.0 + u.e.x * throwBy), height > 0.0 ? 0.3 : 0.0);
            if (abs(float(ix) * cell) < 6.0) height = min(height, 6.5);
            float wide = cell * (0.72 + 0.12 * h3);
            float deep = cell * (0.72 + 0.12 * h2);
            float3 c = float3(float(ix) * cell, 0.0, -(float(iz) - 1.0) * cell + u.a.z * cell);
            float3 size = float3(wide, max(height, 0.001), deep);
            if (upper) {
                // about half the houses have one, smaller and off-centre a little, a quarter to half as tall again
                float h4 = cityHash(id, 41), h5 = cityHash(id, 42), h6 = cityHash(id, 43);
                bool has = h4 < 0.5 && height > 1.4;
                float topH = height * (0.18 + 0.3 * h5);
                if (abs(float(ix) * cell) < 6.0) topH = min(topH, max(6.8 - height, 0.0));
                c += float3((h6 - 0.5) * wide * 0.2, height, (h5 - 0.5) * deep * 0.2);
                size = float3(wide * (0.5 + 0.2 * h6), has ? max(topH, 0.001) : 0.0, deep * (0.5 + 0.2 * h5));
                if (!has || topH < 0.05) height = 0.0;
            }
            TowerOut o;
            o.world = c + v.position.xyz * size;
            o.position = mul(u.viewProjection, float4(o.world, 1.0));
            if (height < 0.01) o.position = float4(0.0, 0.0, -2.0, 1.0);
            o.normal = v.normal.xyz;
            o.local = v.position.xyz;
            o.size = size;
            o.seed = cityHash(id, 9);
            o.kind = tower ? (cityHash(id, 10) < 0.55 ? 1.0 : 2.0) : (cityHash(id, 10) < 0.025 ? 1.0 : 0.0);
            if (upper) o.kind = min(o.kind, 1.0);
            o.hue = cityHash(id, 11);
            return o;
        }

        float4 city_tower_fragment(TowerOut i) : SV_Target {
            float3 n = normalize(i.normal);
            float3 eye = u.eye.xyz;
            float3 toEye = eye - i.world;
            float dist = length(toEye);
            float3 d = -toEye / dist;
            float time = u.a.x;
            float flare = u.b.x;
            float3 magenta = float3(1.0, 0.18, 0.62), cyan = float3(0.15, 0.85, 1.0);
            float3 neonHue = i.hue < 0.5 ? magenta : cyan;
            // the walls: dark teal-grey stone and glass, lit by the haze from above and one side, so the blocks read
            float side = n.y > 0.5 ? 1.0 : (n.x > 0.5 ? 0.62 : (n.z > 0.5 ? 0.45 : 0.32));
            float3 col = float3(0.3, 0.42, 0.44) * side * (0.8 + 0.35 * i.seed);
            // (a little darker near the ground, where the light doesn't reach)
            if (n.y < 0.5) col *= 0.55 + 0.45 * smoothstep(0.0, 3.0, i.world.y);
            float wave = cityWave(i.world);
            if (n.y < 0.5) {
                // the windows: a grid across each face, a quarter or so lit, warm mostly, some cool
                float across = (abs(n.x) > 0.5 ? i.local.z * i.size.z : i.local.x * i.size.x);
                float up = i.local.y * i.size.y;
                float2 g = float2(across / 0.2, up / 0.26);
                int2 wi = int2(floor(g));
                float face = abs(n.x) > 0.5 ? (n.x > 0.0 ? 1.0 : 2.0) : (n.z > 0.0 ? 3.0 : 4.0);
                int2 key = wi + int2(int(i.seed * 9973.0), int(face) * 131);
                float lit = cityHash(key, 21);
                float2 f = frac(g);
                float2 fw = fwidth(g);
                float2 inner = smoothstep(0.18 - fw, 0.18 + fw, f) * smoothstep(0.82 + fw, 0.82 - fw, f);
                float shape = inner.x * inner.y;
                // far away the grid is finer than a pixel: an even glow of the lit share instead
                float farOff = smoothstep(0.35, 0.8, max(fw.x, fw.y));
                float on = step(0.88 - 0.04 * u.b.z * sin(time * 3.0 + lit * 30.0), lit);
                float3 warm = float3(1.0, 0.72, 0.38), cool = float3(0.75, 0.9, 1.0);
                float3 glass = cityHash(key, 22) < 0.8 ? warm : (cityHash(key, 23) < 0.5 ? cool : cyan);
                float bright = 1.6 + 0.8 * cityHash(key, 24) + wave * 2.5;
                col += glass * lerp(on * shape, 0.1 * 0.45, farOff) * bright;
                // billboards: a glowing panel on the tower's side facing us, scrolling stripes and a scan line
                if (i.kind > 1.5 && n.z > 0.5) {
                    float2 b = float2(i.local.x, i.local.y);
                    float panel = step(abs(b.x), 0.38) * step(0.45, b.y) * step(b.y, 0.82);
                    float stripes = 0.6 + 0.4 * sin((b.y * 40.0 - time * 3.0));
                    float scan = exp(-pow(frac(b.y * 2.0 - time * 0.4) - 0.5, 2.0) * 300.0);
                    float3 bc = lerp(magenta, cyan, smoothstep(0.3, 0.7, frac(b.x + time * 0.05 + i.hue)));
                    col = lerp(col, bc * (1.3 * stripes + scan * 1.5) * (1.0 + 1.2 * flare), panel * 0.9);
                }
            } else {
                // roofs: a raised lip round the edge, a darker deck inside it with rooftop units on it (vents, tanks,
                // plant rooms), a few small lights, and a red beacon blinking on the tall ones
                float2 rq = i.local.xz;
                float2 metres = rq * i.size.xz;
                float2 fromEdge = i.size.xz * 0.5 - abs(metres);
                float edgeDist = min(fromEdge.x, fromEdge.y);
                float lip = smoothstep(0.1, 0.06, edgeDist);
                col = lerp(col * 0.72, col * 1.25, lip);
                float2 ug = metres / 0.42 + i.seed * 13.0;
                int2 uc = int2(floor(ug));
                float2 uf = frac(ug) - 0.5;
                float unit = step(0.72, cityHash(uc, 51)) * step(max(abs(uf.x), abs(uf.y)), 0.32) * step(0.16, edgeDist);
                col = lerp(col, col * 1.45 + float3(0.01, 0.015, 0.018), unit);
                float spot = step(0.93, cityHash(uc, 52)) * exp(-dot(uf, uf) * 90.0) * step(0.16, edgeDist);
                col += float3(1.0, 0.85, 0.6) * spot * 0.8;
                if (i.size.y > 5.0) {
                    float blink = step(0.7, frac(time * 0.8 + i.seed * 7.0));
                    col += float3(1.0, 0.1, 0.08) * exp(-dot(metres, metres) * 30.0) * blink * 4.0;
                }
            }
            // neon strips along the top edges and the corners of some towers
            if (i.kind > 0.5) {
                float2 e = abs(i.local.xz);
                float topEdge = smoothstep(0.985, 1.0, i.local.y) * (n.y < 0.5 ? 1.0 : 0.0);
                float corner = smoothstep(0.47, 0.5, max(e.x, e.y)) * step(max(e.x, e.y) - min(e.x, e.y), 0.04) * (n.y < 0.5 ? 1.0 : 0.0);
                float rim = (n.y > 0.5) ? smoothstep(0.46, 0.5, max(e.x, e.y)) : 0.0;
                col += neonHue * (topEdge + corner * 0.7 + rim) * (1.2 + 2.5 * flare + 2.0 * wave);
            }
            return float4(cityFog(col, d, dist), 1.0);
        }

        // the car: its vertices three float4 each (position, normal, texture place), read by index
        StructuredBuffer<float4> mesh : register(t1);
        Texture2D tex : register(t2);
        SamplerState s : register(s0);
        struct CarOut {
            float4 position : SV_Position;
            float3 world : TEXCOORD0;
            float3 normal : TEXCOORD1;
            float2 uv : TEXCOORD2;
        };
        CarOut city_car_vertex(uint vid : SV_VertexID) {
            float4 position = mesh[vid * 3], normal = mesh[vid * 3 + 1], uv = mesh[vid * 3 + 2];
            float4 w = mul(u.model, float4(position.xyz, 1.0));
            CarOut o;
            o.position = mul(u.viewProjection, w);
            o.world = w.xyz;
            o.normal = normalize(mul(u.model, float4(normal.xyz, 0.0)).xyz);
            o.uv = uv.xy;
            return o;
        }
        float4 city_car_fragment(CarOut i) : SV_Target {
            float3 n = normalize(i.normal);
            float3 v = normalize(u.eye.xyz - i.world);
            if (dot(n, v) < 0.0) n = -n;
            float3 albedo = pow(tex.Sample(s, i.uv).rgb, 2.2);
            float3 r = reflect(-v, n);
            // glossy black: the city's glow below and the haze above mirrored in it
            float3 env = lerp(float3(0.2, 0.15, 0.12), float3(0.2, 0.28, 0.33), saturate(r.y * 0.5 + 0.5));
            float F = 0.05 + 0.95 * pow(1.0 - saturate(dot(n, v)), 5.0);
            float3 col = albedo * 0.45 * (0.3 + 0.7 * saturate(n.y * 0.5 + 0.5)) + env * (0.3 + 0.7 * F);
            col += float3(0.35, 0.75, 1.0) * pow(1.0 - saturate(dot(n, v)), 3.0) * 0.35;
            col += float3(1.0, 0.95, 0.9) * pow(saturate(dot(r, normalize(float3(-0.3, 1.0, 0.4)))), 40.0) * 0.8;
            // its own light strips glow (the bright, saturated parts of its paint)
            float glow = smoothstep(0.35, 0.8, max(albedo.g, albedo.b) - albedo.r * 0.5);
            col += float3(0.2, 0.85, 1.0) * glow * (1.5 + 1.5 * u.b.x);
            return float4(col, 1.0);
        }

        // light added on top: the two headlight beams (long, from the car ahead into the haze), the two thruster
        // glows, and the flying traffic: little lights in lanes at different heights
        struct LightOut {
            float4 position : SV_Position;
            float2 q : TEXCOORD0;
            nointerpolation float kind : TEXCOORD1;
            float3 colour : TEXCOORD2;
        };
        LightOut city_light_vertex(uint vid : SV_VertexID) {
            uint quad = vid / 6, corner = vid % 6;
            float2 q = float2((corner == 1 || corner == 2 || corner == 4) ? 1.0 : -1.0,
                              (corner == 2 || corner == 4 || corner == 5) ? 1.0 : -1.0);
            float3 car = u.d.yzw;
            LightOut o;
            o.q = q;
            float flare = u.b.x;
            float3 eye = u.eye.xyz;
            if (quad < 2) {
                // a beam: from the headlight forward and a little down, widening, faced towards us
                float side = quad == 0 ? -1.0 : 1.0;
                float yaw = u.e.z, bank = u.e.w;
                float3 fwd = float3(-sin(yaw), 0.0, -cos(yaw));
                float3 rightV = float3(cos(yaw), -sin(bank), -sin(yaw));
                float3 a = car + rightV * side * 0.32 + fwd * 1.45 + float3(0.0, -0.02, 0.0);
                float3 dir = normalize(fwd + float3(0.0, -0.05, 0.0) + rightV * side * 0.015);
                float len = 18.0;
                float along = q.y * 0.5 + 0.5;
                float3 p = a + dir * len * along;
                float3 across = normalize(cross(dir, normalize(eye - p)));
                p += across * q.x * (0.1 + 1.6 * along);
                o.position = mul(u.viewProjection, float4(p, 1.0));
                o.kind = 0.0;
                o.colour = float3(0.75, 0.88, 1.0) * (0.55 + 0.4 * flare) * (1.0 - along * 0.2);
                o.q = float2(q.x, along);
            } else if (quad < 4) {
                // a thruster's glow at the back
                float side = quad == 2 ? -1.0 : 1.0;
                float yawT = u.e.z;
                float3 p = car + float3(cos(yawT) * side * 0.42, 0.05, 1.3) ;
                float3 right = normalize(cross(float3(0.0, 1.0, 0.0), eye - p));
                float3 up = normalize(cross(eye - p, right));
                float size = 0.14 + 0.1 * flare + 0.08 * u.a.w;
                p += (right * q.x + up * q.y) * size;
                o.position = mul(u.viewProjection, float4(p, 1.0));
                o.kind = 1.0;
                o.colour = float3(0.3, 0.8, 1.0) * (1.0 + 1.2 * flare);
            } else if (quad >= 144) {
                // searchlights: three beams from far off sweeping the sky slowly, flaring on the beat
                uint k = quad - 144;
                float3 base = float3((float(k) - 1.0) * 22.0, 0.0, -70.0 - float(k % 2) * 25.0);
                float a = u.a.x * (0.18 + 0.05 * float(k)) + float(k) * 2.1;
                float3 dir = normalize(float3(sin(a) * 0.45, 1.0, cos(a * 0.7) * 0.25 - 0.1));
                float len = 70.0;
                float along = q.y * 0.5 + 0.5;
                float3 p = base + dir * len * along;
                float3 across = normalize(cross(dir, normalize(eye - p)));
                p += across * q.x * (0.4 + 3.5 * along);
                o.position = mul(u.viewProjection, float4(p, 1.0));
                o.kind = 0.0;
                float3 hue = k == 1 ? float3(1.0, 0.35, 0.8) : float3(0.45, 0.85, 1.0);
                o.colour = hue * (0.35 + 0.6 * flare);
                o.q = float2(q.x, along);
            } else {
                // flying traffic: lanes along the city's length at a few heights; each light a short streak
                uint n = quad - 4;
                int2 id = int2(int(n), 77);
                float laneX = (floor(cityHash(id, 1) * 18.0) - 9.0) * 2.0 * u.c.z * 0.5 + 0.5;
                float laneY = 11.0 + floor(cityHash(id, 2) * 3.0) * 2.0;
                float way = cityHash(id, 3) < 0.5 ? 1.0 : -1.0;
                float speed = 10.0 + 8.0 * cityHash(id, 4);
                float L = 120.0;
                // Windows (16.11.2026): the rows passed taken round 60 (exact: a.y is a whole number), the same place
                // to the last digit — (60 rows × cell) / L is a whole 1 — but kept small for long flights (as the ground)
                float z = -frac(cityHash(id, 5) + (u.a.x * speed * way + (fmod(u.a.y, 60.0) + u.a.z) * u.c.z) / L) * L - 22.0;
                float3 c = float3(laneX, laneY, z);
                float3 dir = float3(0.0, 0.0, 1.0);
                float3 across = normalize(cross(dir, normalize(eye - c)));
                float3 p = c + dir * q.y * 0.45 + across * q.x * 0.035;
                o.position = mul(u.viewProjection, float4(p, 1.0));
                o.kind = 2.0;
                float3 col = way > 0.0 ? float3(1.0, 0.92, 0.8) : float3(1.0, 0.2, 0.15);
                if (cityHash(id, 6) < 0.15) col = float3(0.2, 0.9, 1.0);
                o.colour = col * (0.9 + 0.6 * flare) * exp(-length(c - eye) * 0.012);
            }
            return o;
        }
        float4 city_light_fragment(LightOut i) : SV_Target {
            float a;
            if (i.kind < 0.5) {
                // a soft beam: brightest along its middle and near the car
                a = exp(-i.q.x * i.q.x * 3.0) * (1.0 - i.q.y) * smoothstep(0.0, 0.05, i.q.y) * 0.35;
            } else if (i.kind < 1.5) {
                float d = length(i.q);
                a = exp(-d * d * 6.0) + exp(-d * d * 40.0) * 1.5;
            } else {
                a = exp(-i.q.x * i.q.x * 2.0) * (1.0 - abs(i.q.y)) * 1.6;
            }
            return float4(i.colour * a, 0.0);
        }
        """;

    #endregion
}
