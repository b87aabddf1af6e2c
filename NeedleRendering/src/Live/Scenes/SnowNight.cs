/*
 * Animates a snowfall over a painted night picture and draws it with Direct3D 11 through Vortice.
 * The constructor compiles every shader stage from the embedded HLSL Source and builds a
 * premultiplied blend state, a mipmapped soft map, two static structured buffers (per-flake kinds
 * and far-speck parameters) and one dynamic buffer that the CPU rewrites. Each frame Step smooths
 * the audio levels, turns beats or bass onsets into gusts held in a ring of four slots, and
 * advances wrapped clocks, the breeze and the window glow. It then has FlakesStep move the near
 * flakes and SortFlakes order them back to front. Draw renders the soft map on its first call
 * only, uploads the uniforms with the gusts youngest first, draws the picture, copies the sorted
 * flake states to the GPU and issues instanced quads for powder, far specks and near flakes, in
 * that order.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using Needle.Live;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Needle.Rendering.Live.Scenes;

/// <summary>
/// Snowfall over a snowy night by a frozen lake, a log cabin by the ice with its windows lit by a fire.
/// <para/>
/// The near flakes (852) are moved on the processor: each falls at its own speed, is carried by the breeze and
/// the air's slow rolls, tumbles, and settles when it reaches the ground. The far specks (9000) are moved on the
/// graphics card alone: each falls a whole number of times down its band in the clock's 4096 s and drifts across
/// a band of the far width, so the pattern comes round with the clock.
/// <para/>
/// A beat or a rise of the bass over its average sets off a gust (at most every 1.8 s, four at a time): it blows
/// along the ice from its front, swirls the near flakes round its centre, pushes the far specks along their bands,
/// tears powder off the snowy crowns, the banks and the cabin's roof, and sends snow snakes over the ice.
/// The windows' light flickers and draws brighter with the music.
/// </summary>
public sealed class SnowNight : LivePainting
{
    // --- the flakes ---

    const int Far = 9000;               // the far specks, moved on the graphics card
    /// <summary>
    /// Indices below this are middle flakes and get a home depth of 2.6–8.5 m; the constructor
    /// makes no other use of it.
    /// </summary>
    const int Middle = 800;             // the near flakes from 2.6 m out
    /// <summary>
    /// The indices from Middle up to Flakes get a home depth of 0.8–2.6 m, so Middle + Near is
    /// expected to equal Flakes (800 + 52 = 852).
    /// </summary>
    const int Near = 52;                // the nearest flakes, under 2.6 m
    /// <summary>
    /// Sizes every per-flake array, the kinds buffer (two float4 each), the dynamic buffer (Flakes
    /// × 32 bytes) and the instance count of the near-flake draw.
    /// </summary>
    const int Flakes = 852;             // the flakes the processor moves
    /// <summary>
    /// The uniforms pack one gust per Vector4 component and the shader loops run to 4, so this
    /// count is tied to that layout as well as to the arrays below.
    /// </summary>
    const int Gusts = 4;                // gusts blowing at once
    /// <summary>
    /// Must equal PuffsEach in the shader: the puff draw issues Gusts × Puffs instances (3600), and
    /// puff_vertex finds the gust slot as iid / PuffsEach.
    /// </summary>
    const int Puffs = 900;              // each gust's puffs of powder

    /// <summary>
    /// The shaders project a point as Horizon + Focal·(Eye − y)/z in picture heights; their own
    /// copies of Focal, Eye and Horizon must match these for the CPU and GPU bands to agree.
    /// </summary>
    const float Focal = 1.2f;           // the screen half height at 1 m away
    /// <summary>
    /// In metres above the ice; TopAt, BottomAt and the shader's projection all measure heights
    /// from the ice up.
    /// </summary>
    const float Eye = 1.6f;             // the camera's height
    /// <summary>
    /// Measured from the top of the picture as a fraction of its height; TopAt and BottomAt use it
    /// to find where the screen's edges cut each depth.
    /// </summary>
    const float Horizon = 0.755f;       // the horizon line's height on the picture

    /// <summary>
    /// A gust reaches world x at age x/15 s, and anything at x ≤ 0 is reached at once: a flake at x
    /// = 3 m first feels it 0.2 s after it starts.
    /// </summary>
    const float FrontSpeed = 15f;       // how fast a gust's front runs along the ice
    /// <summary>
    /// GustShape is zero from here on and Travel clamps here, so past this age a gust adds no wind
    /// and its carry stays at Travel(GustLife).
    /// </summary>
    const float GustLife = 3.6f;        // how long a gust blows from its front
    /// <summary>
    /// Compared with sinceGust in Step; a trigger that comes sooner is dropped, not queued.
    /// </summary>
    const float GustEvery = 1.8f;       // the least time between two gusts
    /// <summary>
    /// Kept above GustLife so a gust's whole carry is over before it is added to pushed; from here
    /// on far_vertex skips the slot and Step may reuse it.
    /// </summary>
    const float GustSettled = 5.4f;     // past this a gust's push on the far specks is put by

    // the far specks' bands' width
    const double FarWidth = 48;

    // the picture's soft map
    const int MapWidth = 672;
    /// <summary>
    /// The map is 672 × 380 with six mip levels; the shaders sample it at level 0 for the sky mask
    /// and at level 1.5 for the soft snow mask.
    /// </summary>
    const int MapHeight = 380;

    /// <summary>
    /// Holds one Uniforms struct, bound to b0 for both vertex and pixel stages; its field order
    /// must match the cbuffer SnowU declaration.
    /// </summary>
    readonly ID3D11Buffer uniforms;
    /// <summary>
    /// fullscreen is used only to render the soft map on the first Draw; the other three draw
    /// instanced quads without vertex buffers.
    /// </summary>
    readonly ID3D11VertexShader flakeVertex, farVertex, puffVertex, fullscreen;
    readonly ID3D11PixelShader flakePixel, puffPixel, mapPixel;
    /// <summary>
    /// Premultiplied-alpha blending for the flakes and the powder, set in the constructor.
    /// </summary>
    readonly ID3D11BlendState over;

    /// <summary>
    /// Written once as a render target, then read as a texture (t3 in the pixel stage, t5 in the
    /// vertex stage) with mips made from the first level.
    /// </summary>
    readonly ID3D11Texture2D map;
    readonly ID3D11RenderTargetView mapTarget;
    readonly ID3D11ShaderResourceView mapView;
    /// <summary>
    /// False until the first Draw has rendered and mip-mapped the map.
    /// </summary>
    bool mapped;

    // the near flakes' kinds (a structured buffer, two per flake: [size, flutter rate, flutter amount, flutter
    // phase] and [opacity, plate, seed, shade])
    readonly ID3D11Buffer kinds;
    /// <summary>
    /// Bound as t1; flake_vertex reads it by each flake's original index, carried in the dynamic
    /// buffer, not by draw order.
    /// </summary>
    readonly ID3D11ShaderResourceView kindView;   // its structured-buffer reader in the vertex shader

    // where the processor has the near flakes now, back to near (two per flake: [position, turn] and
    // [velocity.x, velocity.y, shown, index])
    readonly ID3D11Buffer now;
    /// <summary>
    /// Bound as t2; the buffer is filled with WriteDiscard on every Draw, so its contents from the
    /// previous frame are not kept.
    /// </summary>
    readonly ID3D11ShaderResourceView nowView;

    // the far specks (two per speck: [x, y, depth, size] and [falls, bands, flutter rate, seed])
    readonly ID3D11Buffer farKinds;
    /// <summary>
    /// Bound as t4 and built once; far_vertex derives each speck's position from these values and
    /// the clocks in the uniforms.
    /// </summary>
    readonly ID3D11ShaderResourceView farView;

    /// <summary>
    /// Spawn places a flake within ±4 % of this depth and FlakesStep pulls its depth back toward it
    /// at 5 % a second.
    /// </summary>
    readonly float[] home = new float[Flakes];          // each one's depth
    /// <summary>
    /// A permutation of 0…Flakes−1 ordered by depth, farthest first; Draw writes flakes in this
    /// order so the blended quads overlap back to front.
    /// </summary>
    readonly int[] order = new int[Flakes];             // the flakes back to near, each frame

    // the clocks
    double clock, flutter, fire, breezeClock, fallClock;
    /// <summary>
    /// Wrapped at FarWidth; the shader reads it as drift / FarWidth, a fraction of the band width.
    /// </summary>
    double drift;                       // the breeze's drift across the far bands
    /// <summary>
    /// The total carry of the gusts that have settled, wrapped at FarWidth; far_vertex adds it to
    /// the drift so a retired gust's displacement stays in place.
    /// </summary>
    double pushed;                      // the settled gusts' pushes along them

    // the air's slow rolls and how fast they turn
    readonly double[] roll = { 0, 2.1, 4.4 };
    /// <summary>
    /// Radians a second, scaled by lively in Step; the phases are wrapped at 2π there.
    /// </summary>
    static readonly double[] RollRate = { 0.13, 0.27, 0.55 };

    /// <summary>
    /// Metres: x across (0 at the picture's middle), y up from the ice, z away from the camera.
    /// </summary>
    readonly Vector3[] position = new Vector3[Flakes];
    readonly Vector3[] velocity = new Vector3[Flakes];
    /// <summary>
    /// Combined with the air's vertical speed into the target velocity that FlakesStep relaxes
    /// toward.
    /// </summary>
    readonly float[] fall = new float[Flakes];    // each one's speed down (m/s)
    /// <summary>
    /// Per second: FlakesStep moves velocity toward the air by k/(1+k) of the gap, with k = step ×
    /// response.
    /// </summary>
    readonly float[] response = new float[Flakes];  // how fast it takes up the air's speed

    readonly float[] turn = new float[Flakes];       // each one's turn (radians)
    readonly float[] turnRate = new float[Flakes];   // and how fast it tumbles

    /// <summary>
    /// When it reaches 0.6 the flake is respawned above the screen; Draw fades it out over the same
    /// 0.6 s.
    /// </summary>
    readonly float[] landed = new float[Flakes];     // how long a flake has lain (-1 while falling)
    /// <summary>
    /// Moves toward the summed gust effect (capped at 2) at 3 per second and speeds up the tumble
    /// by up to 1 + 1.5 × 2 = 4 times.
    /// </summary>
    readonly float[] stirred = new float[Flakes];    // how much the gusts have stirred it, smoothed
    /// <summary>
    /// A fixed seed, so the flakes, the far specks and the gusts' random choices come out the same
    /// on every run.
    /// </summary>
    readonly Random random = new(26112026);

    /// <summary>
    /// Uniform in [0, 1), so 2·Rand() − 1 lies in [−1, 1).
    /// </summary>
    float Rand() => random.NextSingle();

    /// <summary>
    /// Starting at 10, above GustSettled and above the 7 s powder cutoff, so every slot starts idle
    /// and free; Step caps the age at 10.
    /// </summary>
    readonly float[] gustAge = { 10f, 10f, 10f, 10f };
    readonly float[] gustSize = new float[Gusts];      // 0.35…1.3
    readonly float[] gustSpeed = new float[Gusts];     // its wind's speed (m/s)
    /// <summary>
    /// Set from the slot's parity, so slots 0 and 2 swirl one way and slots 1 and 3 the other.
    /// </summary>
    readonly float[] gustTurn = new float[Gusts];      // which way its swirl turns
    readonly float[] gustSeed = new float[Gusts];      // its powder's clouds
    readonly Vector3[] gustCentre = new Vector3[Gusts];
    /// <summary>
    /// A unit vector with x fixed at 1 before normalising, so every gust blows toward +x.
    /// </summary>
    readonly Vector3[] gustPush = new Vector3[Gusts];  // which way it pushes (a blow along the ice)
    /// <summary>
    /// The slot the next gust will take, stepped round the ring 0…3.
    /// </summary>
    int nextGust;
    /// <summary>
    /// Filled in Draw with the slot indices sorted by age, youngest first.
    /// </summary>
    readonly int[] byAge = new int[Gusts];

    /// <summary>
    /// Smoothed levels and envelopes: flare is the decaying onset, surge and pulse follow it at
    /// different rates, warmBass follows bass, and lively scales the air's motion.
    /// </summary>
    float bass, bassAverage, middle, top, flare, surge, pulse, warmBass, lively = 1f;
    /// <summary>
    /// Starts at 10 so the first onset can start a gust at once.
    /// </summary>
    float sinceGust = 10f;              // since the last gust
    float glowLeft = 1f, glowRight = 1f;  // the windows' brightness (1 = as lit)
    /// <summary>
    /// The last seen value of the beat counter; a change in levels.Beats counts as a new beat.
    /// </summary>
    int beats;
    /// <summary>
    /// Set in Step before FlakesStep reads it through Air; still zero when the constructor spawns
    /// the first flakes.
    /// </summary>
    Vector3 breeze;

    /// <summary>
    /// Factory for the scene list.
    /// </summary>
    public static LiveScene Make(LiveGpu gpu) => new SnowNight(gpu);

    /// <summary>
    /// The base receives the scene name, the picture file, the shader source and snow_fragment as
    /// the pixel shader that draws the picture.
    /// </summary>
    public SnowNight(LiveGpu gpu) : base(gpu, "snow", "LiveSnow.jpg", Source, "snow_fragment")
    {
        uniforms = gpu.Constants<Uniforms>();
        flakeVertex = gpu.Vertex("snow", Source, "flake_vertex");
        farVertex = gpu.Vertex("snow", Source, "far_vertex");
        flakePixel = gpu.Pixel("snow", Source, "flake_fragment");
        puffVertex = gpu.Vertex("snow", Source, "puff_vertex");
        puffPixel = gpu.Pixel("snow", Source, "puff_fragment");
        fullscreen = gpu.Vertex("snow", Source, "film_fullscreen");
        mapPixel = gpu.Pixel("snow", Source, "map_fragment");

        // default gives zeroed blend settings for every render target; only target 0 is filled in
        // below.
        BlendDescription blend = default;
        // Colour is src + dst·(1 − srcA), so the pixel shaders return colour already multiplied by
        // alpha; the alpha factors Zero and One leave the target's alpha untouched.
        blend.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.One, DestinationBlend = Blend.InverseSourceAlpha, BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.Zero, DestinationBlendAlpha = Blend.One, BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All,
        };
        over = gpu.Device.CreateBlendState(blend);

        // the picture's soft map: the snow a gust can lift, the sky where the stars may twinkle, and the band
        // where the powder may blow
        map = gpu.Device.CreateTexture2D(new Texture2DDescription { Format = Format.R8G8B8A8_UNorm, Width = MapWidth, Height = MapHeight, MipLevels = 6, ArraySize = 1, BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource, Usage = ResourceUsage.Default, CPUAccessFlags = CpuAccessFlags.None, SampleDescription = new SampleDescription(1, 0), MiscFlags = ResourceOptionFlags.GenerateMips });
        // The view used only when the map is rendered on the first Draw.
        mapTarget = gpu.Device.CreateRenderTargetView(map);
        // The view that both the picture pass and the sprite passes sample, covering all six mips.
        mapView = gpu.Device.CreateShaderResourceView(map);
        {
            // Two float4 per flake, in the layout described at the kinds field, uploaded once
            // below.
            var v4 = new Vector4[2 * Flakes];
            for (int i = 0; i < Flakes; i++)
            {
                // Middle indices get 2.6–8.5 m and near ones 0.8–2.6 m: with Rand() = 0.5 that is
                // 5.55 m and 1.7 m.
                home[i] = (i < Middle ? 2.6f + 5.9f * Rand() : 0.8f + 1.8f * Rand());
                // Size in metres, 4–14 mm; the product of two uniforms averages 0.25, so most
                // flakes sit near the small end (about 6.5 mm).
                var extentX = 0.004f + 0.01f * Rand() * Rand();
                // its flutter: a whole number of 64ths of a turn a second, so it comes round with the clock
                v4[i * 2] = new Vector4(extentX, MathF.Floor((1.6f + 2.6f * Rand()) * 64) / 64f, 0.010f + 0.03f * Rand(), Rand() * 6.2831855f);
                // Opacity 0.62–0.92, then three uniforms: flake_sprite makes a flake a glinting
                // plate when the second is over 0.8, and uses the third as its outline seed and
                // the fourth as its shade.
                v4[i * 2 + 1] = new Vector4(0.62f + 0.3f * Rand(), Rand(), Rand(), Rand());
                // Uniform between 0.5 and 0.9 m/s.
                fall[i] = 0.5f + 0.4f * Rand();                               // up to 0.9 m/s
                // 3 to 6 per second; larger values follow the air more tightly.
                response[i] = 3f + 3f * Rand();

                // A tumble of 0.6–3 rad/s, its direction chosen by a coin flip.
                turnRate[i] = (0.6f + 2.4f * Rand()) * (Rand() < 0.5f ? -1 : 1);
                // anywhere: true spreads the flakes over the whole visible height, so the first
                // frame is not empty at the bottom.
                Spawn(i, anywhere: true);
                // The identity order; the SortFlakes call below puts it back to front.
                order[i] = i;
            }

            (kinds, kindView) = gpu.StructuredBuffer(v4, 16);

            // Dynamic with CPU write access so Draw can Map it with WriteDiscard; 32 bytes per
            // flake is two 16-byte structured elements.
            now = gpu.Device.CreateBuffer(new BufferDescription { ByteWidth = Flakes * 32, BindFlags = BindFlags.ShaderResource, Usage = ResourceUsage.Dynamic, CPUAccessFlags = CpuAccessFlags.Write, MiscFlags = ResourceOptionFlags.BufferStructured, StructureByteStride = 16 });
            // Format.Unknown with element count 2 × Flakes, as a structured buffer view needs.
            nowView = gpu.Device.CreateShaderResourceView(now, new ShaderResourceViewDescription(now, Format.Unknown, 0, 2 * Flakes, BufferExtendedShaderResourceViewFlags.None));

            // Draw reads order, so it is sorted before the first frame.
            SortFlakes();   // back to near

            // the far specks: 8.5 m to 27 m off, each falling a whole number of times down its band in the
            // clock's 4096 s and across a whole number of bands in the far width
            var far = new Vector4[2 * Far];
            // Each far speck gets two float4, in the layout described at the farKinds field.
            for (int i = 0; i < Far; i++)
            {
                // sqrt of a uniform between 8.5² = 72.25 and 27² = 729 makes the density grow in
                // proportion to depth, as the visible width does, so the specks spread evenly over
                // the ground: Rand() = 0 gives 8.5 m, Rand() = 1 gives 27 m.
                var depth = MathF.Sqrt(72.25f + 656.75f * Rand());
                // At depth 10: keepY = 7.89 + 0.15 − 0 = 8.04 m; a speed of 0.7 m/s gives
                // round(0.7 × 4096 / 8.04) = 357 falls a cycle; HalfWidth(10) = 7.825 gives
                // floor(48 / 15.65) = 3 bands, so far_vertex uses a band 16 m wide.
                float keepY = TopAt(depth) + 0.15f - MathF.Max(0f, BottomAt(depth)),
                    rateN = MathF.Max(1, MathF.Round((0.5f + 0.4f * Rand()) * 4096f / keepY)),
                    rateS = MathF.Max(1, MathF.Floor((float)FarWidth / (2f * HalfWidth(depth))));
                // x and y are phases within the band (0…1); the size is 7–16 mm, skewed small by
                // the product of two uniforms.
                far[i * 2] = new Vector4(Rand(), Rand(), depth, 0.007f + 0.009f * Rand() * Rand());
                // Both rates are clamped to at least 1, and the flutter rate is a whole number of
                // 64ths, so the fall, the drift and the flutter all repeat with the clock.
                far[i * 2 + 1] = new Vector4(rateN, rateS, MathF.Floor((1.6f + 2.6f * Rand()) * 64) / 64f, Rand());
            }

            (farKinds, farView) = gpu.StructuredBuffer(far, 16);
        }
    }

    /// <summary>
    /// Starts from the base look and overrides three settings for this scene.
    /// </summary>
    public override FilmLook Look
    {
        get
        {
            var look = base.Look;
            // GlowFrom is set just below; 0.7 is a threshold passed to the film settings, whose
            // use is not in this class.
            look.Glow = 0.5f;                      // a little warm halo round the lit windows
            look.GlowFrom = 0.7f;
            // A light vignette, passed to the film settings with the glow.
            look.Vignette = 0.14f;
            return look;
        }
    }

    // the half width of the band the flakes fill at depth z
    static float HalfWidth(float z) => 0.885f * z / Focal + 0.25f + 0.02f * z;
    /// <summary>
    /// Solving Horizon + Focal·(Eye − y)/z = 0 for y: at z = 10 the top edge is at 1.6 + 0.755 × 10
    /// / 1.2 ≈ 7.89 m.
    /// </summary>
    static float TopAt(float z) => Eye + Horizon * z / Focal;                  // the top of the screen at depth z
    /// <summary>
    /// Solving the projection for the bottom edge: it reaches the ice at z = 1.6 × 1.2 / 0.245 ≈
    /// 7.84 m and is negative beyond that, which is why callers clamp it to 0.
    /// </summary>
    static float BottomAt(float z) => Eye - (1f - Horizon) * z / Focal;        // the bottom of the screen at depth z

    // (re)starts a flake near its own depth: above the screen, or anywhere on it for the first frame
    void Spawn(int i, bool anywhere)
    {
        // The spawn depth is within ±4 % of the flake's home, so flakes do not all sit on one
        // depth sheet.
        float xH = home[i] * (0.96f + 0.08f * Rand()), w = HalfWidth(xH);
        // top lies above the screen's top edge by 0.1 m plus 3 % of the depth, so new flakes fall
        // into view instead of appearing in it.
        float top = TopAt(xH) + 0.1f + 0.03f * xH, bottom = MathF.Max(0f, BottomAt(xH));

        // On the first frame the height is anywhere between the ice (or the screen bottom) and
        // top; afterwards it is up to 0.3 + 0.02·z above top.
        var y = anywhere ? bottom + Rand() * (top - bottom) : top + Rand() * (0.3f + 0.02f * xH);

        // x is spread over the full band width HalfWidth(depth) on either side of the middle.
        position[i] = new Vector3((Rand() * 2f - 1f) * w, y, xH);
        // Starts moving with the breeze and at its own fall speed, so there is no jolt while
        // response catches up.
        velocity[i] = new Vector3(breeze.X, -fall[i], 0f);
        // A random starting tumble phase.
        turn[i] = Rand() * 6.2831855f;
        // Marks the flake as falling again, which also stops the fade-out in Draw.
        landed[i] = -1f;
        // Clears the gust history, so the new flake tumbles at its base rate.
        stirred[i] = 0f;
    }

    /// <summary>
    /// The steps run in order: smooth the levels, detect an onset, update the envelopes and clocks,
    /// start and age gusts, set the breeze and window glow, then move the flakes, which read all of
    /// these.
    /// </summary>
    public override void Step(LiveLevels levels, float dt)
    {
        // Turns dt into a count of reference frames for the per-frame factors below.
        var frames = LiveScene.Frames(dt);
        // Each band is capped at 1.3 before smoothing, so one loud spike cannot drive the
        // envelopes far beyond their usual range.
        LiveMath.Follow(ref bass, MathF.Min(levels.Bass, 1.3f), 0.95f, frames);
        LiveMath.Follow(ref middle, MathF.Min(levels.Mid, 1.3f), 0.96f, frames);
        LiveMath.Follow(ref top, MathF.Min(levels.Treble, 1.3f), 0.90f, frames);

        float beat = 0f;
        // Only the frame on which the beat counter changes gives a beat, at half of its reported
        // strength.
        if (levels.Beats != beats) { beat = levels.BeatStrength * 0.5f; beats = levels.Beats; }

        // the bass's rise over its own slow average
        bassAverage += (bass - bassAverage) * MathF.Min(1f, 0.02f * frames);

        // Bass above 105 % of its average, times 2.4, raised to 1.2, plus any beat, capped at 1.3:
        // bass 0.6 over an average of 0.4 gives (0.18 × 2.4)^1.2 ≈ 0.365.
        float onset = MathF.Min(1.3f, MathF.Pow(MathF.Max(0f, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + beat);
        // The value from the previous frame, kept to detect flare crossing 0.3 on this frame.
        var flaring = flare;
        // flare jumps to a new onset at once and otherwise decays by 0.88 per reference frame.
        flare = MathF.Max(flare * MathF.Pow(0.88f, frames), onset);

        // surge rises at 6/s and falls at 1.4/s; pulse is quicker at 7/s and 2/s; the Min keeps
        // one long frame from overshooting.
        surge += (flare - surge) * MathF.Min(1f, dt * (flare > surge ? 6f : 1.4f));
        pulse += (flare - pulse) * MathF.Min(1f, dt * (flare > pulse ? 7f : 2f));

        // A slow envelope of the bass (3/s rising, 1.2/s falling) that brightens the windows.
        warmBass += (bass - warmBass) * MathF.Min(1f, dt * (bass > warmBass ? 3f : 1.2f));

        // the air livelier with the music up
        lively = 1f + 0.5f * middle * Reaction + 1.4f * surge * Reaction;

        // Capped at 1/15 s, so a long frame moves the simulation at most that far; the display
        // clock below still takes the whole dt.
        float step = MathF.Min(dt, 1f / 15f) * Speed;
        // Wrapped at a million seconds to keep the double precise; the shaders only see it modulo
        // 4096.
        clock = (clock + dt * Speed) % 1000000;
        Time = (float)(clock % 4096);
        // the flutter's clock: its rates are whole 64ths of a turn a second
        flutter = (flutter + step * (1.0 + 0.25 * surge * Reaction)) % (64 * 2 * Math.PI);
        // These three clocks wrap at 4096 s; every frequency used with them is a whole number of
        // turns per 4096 s, so the wrap is seamless.
        fire = (fire + step) % 4096;
        breezeClock = (breezeClock + step) % 4096;
        fallClock = (fallClock + step) % 4096;

        for (int i = 0; i < roll.Length; i++)
        {
            // Each roll's phase advances at its own rate, faster when the music makes the air
            // livelier.
            roll[i] = (roll[i] + step * RollRate[i] * lively) % (2 * Math.PI);
        }
        // Counts real time, not the capped step, for the cooldown between gusts.
        sinceGust += dt;
        // Fires on a beat, or on the frame flare × Reaction crosses 0.3 upward; staying above 0.3
        // does not fire again.
        if (beat > 0f || (flare * Reaction > 0.3f && flaring * Reaction <= 0.3f))   // on a beat or an onset, a gust
        {
            // Also needs the next slot in the ring to have settled; if it has not, the trigger is
            // dropped.
            if (sinceGust > GustEvery && gustAge[nextGust] >= GustSettled)
            {
                // Resetting the age to 0 makes the slot active for both the CPU flakes and every
                // shader stage.
                int g = nextGust; sinceGust = 0; gustAge[g] = 0;
                // The size is the onset's strength clamped to 0.35…1.3, giving a wind speed of
                // 0.6–2.2 m/s.
                gustSize[g] = MathF.Min(1.3f, MathF.Max(0.35f, flare * Reaction));
                gustSpeed[g] = gustSize[g] * 1.7f;

                // The swirl centre: x from −1.4 to 0.6 m, y from 1.1 to 2.4 m, z from 1.8 to 4.2
                // m.
                gustCentre[g] = new Vector3(-1.4f + 2f * Rand(), 1.1f + 1.3f * Rand(), 1.8f + 2.4f * Rand());
                gustTurn[g] = ((g & 1) == 0) ? 1f : -1f;

                // Before normalising, y lies in −0.135…0.315 and z in −0.125…0.125, so the push is
                // mostly along +x with a slight upward bias.
                gustPush[g] = Vector3.Normalize(new Vector3(1f, (Rand() - 0.3f) * 0.45f, (Rand() - 0.5f) * 0.25f));   // mostly along the ice
                // The seed that picks this gust's powder clouds and snake patterns in the shaders.
                gustSeed[g] = Rand();
                // Steps the ring; the slot after it must settle before another gust can start.
                nextGust = (nextGust + 1) % Gusts;
            }
        }
        // All four slots age every frame, capped at 10 so the floats stay small.
        for (int g = 0; g < Gusts; g++)
        {
            // A crossing of GustSettled on this frame adds the gust's full carry to pushed, after
            // which far_vertex ignores the slot, so the far specks keep their place.
            var aBefore = gustAge[g]; gustAge[g] = MathF.Min(10, gustAge[g] + step);
            // a gust just settled: its push on the far specks is put by
            if (aBefore < GustSettled && gustAge[g] >= GustSettled)
                pushed = (pushed + gustSpeed[g] * Travel(GustLife)) % FarWidth;
        }
        // The breeze clock as an angle that makes one turn per 4096 s; the multipliers 61, 157 and
        // 43 below are whole turns per cycle.
        var bc = breezeClock * (2.0 * Math.PI / 4096);
        // the breeze, whole turns in the clock's 4096 s, stronger with the music up (m/s)
        breeze = new Vector3((float)(0.04 + 0.07 * Math.Sin(bc * 61) + 0.03 * Math.Sin(bc * 157 + 1)) + 0.12f * middle * Reaction, 0f, (float)(0.03 * Math.Sin(bc * 43 + 2)));
        // The far bands drift by the breeze's x speed, wrapped at the band width.
        drift = (drift + breeze.X * step) % FarWidth;
        // After warmBass and pulse have been updated for this frame.
        LightWindows();
        // Last, so the flakes see this frame's breeze, rolls, gust ages and lively.
        FlakesStep(step);
    }

    /// <summary>
    /// Every frequency is a whole number of turns per 4096 s, so the flicker has no seam when the
    /// fire clock wraps.
    /// </summary>
    void LightWindows()
    {
        // The fire clock as an angle of one turn per 4096 s.
        var pw = fire * (2.0 * Math.PI / 4096);
        var left = (float)(0.45 * Math.Sin(pw * 1500 + 0.3) + 0.3 * Math.Sin(pw * 3900 + 1.7) + 0.2 * Math.Sin(pw * 8300 + 4.1)
                           + (0.15 * Math.Sin(pw * 17100 + 2.2) * Math.Max(0, Math.Sin(pw * 700 + 0.5))));
        // The right window flickers with two sines, the left with four (one of them gated by a
        // slow positive sine).
        var right = (float)(0.5 * Math.Sin(pw * 1700 + 2) + 0.3 * Math.Sin(pw * 4300 + 0.4));
        // The music's added brightness: with warmBass 0.5, pulse 0.5 and Reaction 1 it is 0.11 +
        // 0.21 = 0.32.
        float drawBoth = (0.22f * warmBass + 0.42f * pulse) * Reaction;
        // Without music the left glow varies by at most about ±0.1 round 1; the music adds
        // drawBoth on top.
        glowLeft = 1f + 0.09f * left + drawBoth;
        glowRight = 1f + 0.04f * right + 0.8f * drawBoth;   // both fires draw together with the music
    }

    // the air at a place: the breeze and three of the slow rolls
    Vector3 Air(Vector3 p)
    {
        // Three travelling waves with different directions and phases; each cosine below turns one
        // phase into a speed.
        var p1 = 0.55f * p.X + 0.42f * p.Y + 0.13f * p.Z + (float)roll[0];
        var p2 = -1.1f * p.X + 0.9f * p.Y + 0.31f * p.Z + (float)roll[1];
        var p3 = 2.3f * p.X + 1.9f * p.Y - 0.5f * p.Z + (float)roll[2];
        // The amplitudes 0.13, 0.09 and 0.06 m/s grow with lively.
        var u = MathF.Cos(p1) * 0.13f * lively;
        var v = MathF.Cos(p2) * 0.09f * lively;
        var w = MathF.Cos(p3) * 0.06f * lively;
        var base_ = breeze;
        // The three waves are mixed into x and y; z comes only from the breeze.
        return base_ + new Vector3(u * 0.61f + v * 0.63f + w * 0.64f, -u * 0.8f + v * 0.77f - w * 0.77f, 0f);
    }

    // how hard a gust blows (0…1) t seconds after its front passed
    static float GustShape(float t)
    {
        // Zero before the front arrives and after GustLife, so callers can pass negative ages.
        if (t <= 0f || t >= GustLife)
        {
            return 0f;
        }

        // A fast rise (1 − e^(−8t)), a slow decay e^(−0.9t) and a linear taper to zero at
        // GustLife: t = 0.5 gives 0.982 × 0.638 × 0.861 ≈ 0.54.
        return (1f - MathF.Exp(-8f * t)) * MathF.Exp(-0.9f * t) * (1f - t / GustLife);
    }

    // how far a gust's wind carries the air t seconds after its front (metres for a push of 1 m/s: the shape
    // above added up), in closed form
    static float Travel(float t)
    {
        // The integral of e^(−ks)(1 − s/GustLife) from 0 to t; GustShape equals (e^(−0.9t) −
        // e^(−8.9t))(1 − t/GustLife), so the difference of two Swept terms is its exact integral.
        static float Swept(float k, float t) => (1f - MathF.Exp(-k * t)) / k - (1f - MathF.Exp(-k * t) * (1f + k * t)) / (k * k * GustLife);
        // Below 0 there is no carry, and past GustLife the carry stays at its full value, which is
        // what Step adds to pushed.
        t = Math.Clamp(t, 0f, GustLife);
        // The same formula as snow_travel in the shader, so the CPU's settled total matches what
        // far_vertex applied while the gust blew.
        return Swept(0.9f, t) - Swept(8.9f, t);
    }

    /// <summary>
    /// Moves every near flake one step through the air, the gusts and the landing rules, then
    /// re-sorts the draw order.
    /// </summary>
    void FlakesStep(float step)
    {
        // each gust's centre, carried along its course
        Span<Vector3> centres = stackalloc Vector3[Gusts];
        // True while any gust is young enough to matter; when it is false the inner gust loop is
        // skipped for every flake.
        bool blowing = false;
        for (int g = 0; g < Gusts; g++)
        {
            // The swirl centre moves along the push at 1.1 m/s of age.
            centres[g] = gustCentre[g] + gustPush[g] * (gustAge[g] * 1.1f);
            // Two seconds past GustLife, which covers the front's delay to flakes farther along
            // +x.
            blowing |= gustAge[g] < GustLife + 2f;
        }

        for (int i = 0; i < Flakes; i++)
        {
            // A copy of the position, updated and written back only for falling flakes.
            var bf = position[i];

            if (landed[i] >= 0f)
            {
                // A lying flake does not move; it only ages toward its respawn.
                landed[i] += step;                                // lying: fades out, then starts over
                // Respawned above the screen, not in view, once the 0.6 s fade in Draw is over.
                if (landed[i] > 0.6f) Spawn(i, anywhere: false);
            }
            else
            {
                // The ambient wind at the flake; gusts are added to it.
                var air = Air(bf);
                // The total gust effect on this flake, which drives stirred and so the tumble.
                float help = 0f;
                if (blowing)
                {
                    for (int g = 0; g < Gusts; g++)
                    {
                        // its push from when its front reached the flake
                        var uGust = bf.X;

                        // The gust's age when its front reached this flake; flakes at x ≤ 0 are
                        // reached at once.
                        var sheet = GustShape(gustAge[g] - MathF.Max(0f, uGust) / FrontSpeed);
                        // Skips gusts that are too weak at this flake to change anything visible.
                        if (sheet <= 0.003f) continue;
                        // The push uses the unscaled shape times the gust's wind speed; the swirl
                        // and help below use the shape scaled by gust size.
                        air += gustPush[g] * (sheet * gustSpeed[g]);
                        sheet *= gustSize[g];
                        help += sheet;
                        // its swirl round its centre
                        var off = bf - centres[g];
                        // The distance from the centre in the x–y plane; the added 0.0001 keeps
                        // the inverse below finite at the centre.
                        var offSquared = off.X * off.X + off.Y * off.Y + 0.0001f;
                        var inverse = 1f / MathF.Sqrt(offSquared);

                        // The swirl's speed: for sheet 0.5, an x–y distance of 1 m and no depth
                        // offset it is 0.5 × 6 × 0.632 ≈ 1.9 m/s; it falls toward 0 at the centre,
                        // and with depth offset as e^(−0.12 dz²).
                        var tilt = sheet * 6 * 1 * inverse * (1f - MathF.Exp(-offSquared / 1f)) * MathF.Exp(-off.Z * off.Z * 0.12f) * gustTurn[g];
                        // (−off.Y, off.X)/r is the offset turned a quarter turn in the x–y plane,
                        // so the air circles the centre; gustTurn sets the direction.
                        air += new Vector3(-off.Y * inverse * tilt, off.X * inverse * tilt, 0f);
                        // The swirl's speed also counts toward how stirred the flake is.
                        help += MathF.Abs(tilt);
                    }
                }

                var vel = velocity[i];
                // The air's velocity with the flake's own fall added downward.
                var target = new Vector3(air.X, air.Y - fall[i], air.Z);
                var k = step * response[i];
                // For a positive step, k/(1+k) stays below 1, so even a long step cannot overshoot
                // the target: step 1/60 with response 4.5 gives k = 0.075 and closes 7 % of the
                // gap.
                vel += (target - vel) * (k / (1f + k));
                // Moves the flake with its new velocity.
                bf += vel * step;
                velocity[i] = vel;
                // Follows help (capped at 2) at 3 per second, clamped so a long step lands on the
                // target.
                stirred[i] += (MathF.Min(help, 2f) - stirred[i]) * MathF.Min(1f, step * 3);
                // The tumble speeds up with stirring, up to four times its base rate; the phase is
                // kept within one turn.
                turn[i] = (turn[i] + turnRate[i] * step * (1f + 1.5f * stirred[i])) % 6.2831855f;
                // Undoes the drift in depth from the gusts' z push, slowly enough that the swirl
                // still shows.
                bf.Z += (home[i] - bf.Z) * MathF.Min(1f, step * 0.05f); // back to its own depth, slowly
                var w = HalfWidth(bf.Z);
                // Wraps at the band width for the flake's current depth, so a flake carried off
                // one side comes in at the other.
                if (bf.X > w) bf.X -= 2 * w;                // sideways wrap (the breeze carries everything one way)
                else if (bf.X < -w) bf.X += 2 * w;
                // Stored before the checks below, which may overwrite it by respawning or landing.
                position[i] = bf;

                // too near, blown far above the screen or fallen well below its bottom: start over; on the
                // ground: it lies
                var flo = BottomAt(bf.Z);
                // Flakes closer than 0.4 m, or blown more than 2.5 m (plus 5 % of depth) above the
                // screen top, start over.
                if (bf.Z < 0.4f || bf.Y > TopAt(bf.Z) + 2.5f + 0.05f * bf.Z) Spawn(i, anywhere: false);
                else if (flo > 0f && bf.Y < flo - 0.2f) Spawn(i, anywhere: false);
                else if (bf.Y <= 0f)
                {
                    // Clamped onto the ice; with landed at 0 the flake stops moving and starts its
                    // fade.
                    position[i].Y = 0f;
                    landed[i] = 0f;
                    velocity[i] = Vector3.Zero;
                }
            }
        }
        // Depths have changed slightly, so the order is restored before Draw uses it.
        SortFlakes();
    }

    /// <summary>
    /// Insertion sort by descending depth: from one frame to the next few flakes change places, so
    /// each element moves only a few slots and the pass is close to linear.
    /// </summary>
    void SortFlakes()
    {
        // insertion sort, farthest back first (almost sorted already)
        for (int i = 1; i < Flakes; i++)
        {
            // The element to insert and its depth; j scans toward the front of the list.
            int current = order[i]; float z = position[current].Z; int j = i - 1;
            // Shifts nearer flakes up until one at least as far back is found; equal depths keep
            // their order.
            while (j >= 0 && position[order[j]].Z < z) { order[j + 1] = order[j]; j--; }
            order[j + 1] = current;
        }
    }

    /// <summary>
    /// unsafe for writing the mapped buffer through a Vector4 pointer.
    /// </summary>
    public override unsafe void Draw(in LiveDraw d)
    {
        // Packs one per-gust array into a Vector4, youngest gust in x.
        Vector4 Of(float[] v) => new(v[byAge[0]], v[byAge[1]], v[byAge[2]], v[byAge[3]]);   // the gusts, newest first

        // the picture's soft map, made once; the mips give the blur
        var ctx = d.Context;

        // The map depends only on the picture, so it is built once and kept.
        if (!mapped)
        {
            // Renders into the map with no depth buffer.
            ctx.OMSetRenderTargets(mapTarget, null);
            // The map's own size; the viewport for this frame is restored by d.Bind below.
            ctx.RSSetViewport(new Viewport(0, 0, MapWidth, MapHeight));
            ctx.VSSetShader(fullscreen);
            ctx.PSSetShader(mapPixel);
            // map_fragment reads the picture at level 1.5, so the picture's mip sampler is bound
            // with it.
            ctx.PSSetShaderResource(0, Picture);
            ctx.PSSetSampler(0, Gpu.Mip);
            // Three vertices with no buffers: film_fullscreen makes one triangle from the vertex
            // id that covers the whole target.
            ctx.Draw(3, 0);
            // Unbinds the map as a target so it can be read and mip-mapped.
            ctx.OMSetRenderTargets((ID3D11RenderTargetView)null, null);
            // Fills the five smaller levels from the first; the shaders sample these levels for
            // the blur.
            ctx.GenerateMips(mapView);
            // Restores the frame's own target, viewport and bindings before the passes below.
            d.Bind();              // and the picture goes back for this frame's own passes
            mapped = true;
        }

        // Resets to the identity before sorting, since the gusts' ages change every frame.
        for (int i = 0; i < Gusts; i++) byAge[i] = i;

        // the gusts in order of their age, youngest first
        for (int k = 1; k < Gusts; k++)
            for (int m = k; m > 0 && gustAge[byAge[m]] > gustAge[byAge[m - 1]]; m--)
                (byAge[m], byAge[m - 1]) = (byAge[m - 1], byAge[m]);

        // The Uniforms field order matches the shader's cbuffer; Of puts each gust's values in the
        // same component across GustAge, GustSize, GustSpeed and GustSeed.
        Gpu.Set(uniforms, new Uniforms
        {
            View = new Vector4(d.Aspect, PictureAspect, Time, Reaction),
            Music = new Vector4(flare, bass, middle, top),
            Glow = new Vector4(glowLeft, glowRight, surge, (float)flutter),  // .w: the flutter's clock
            GustAge = Of(gustAge), GustSize = Of(gustSize), GustSpeed = Of(gustSpeed),
            GustSeed = Of(gustSeed),
            Air = new Vector4((float)roll[0], (float)roll[1], (float)roll[2], lively),
            Fall = new Vector4((float)(fallClock / 4096), (float)(drift / FarWidth), (float)(pushed / FarWidth), 0),
            Screen = new Vector4(d.Width, d.Height, pulse, 0)
        });

        // The map as t3 for snow_fragment, which reads its sky mask for the stars.
        ctx.PSSetShaderResource(3, mapView);
        // Draws the picture with snow_fragment: stars, snow snakes, window light and halos.
        DrawPicture(in d, uniforms);

        // the near flakes as they are now, back to near
        var mapped_ = (Vector4*)ctx.Map(now, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None).DataPointer;
        // Slot i holds the i-th flake back to front, so the instance id is also the draw order.
        for (int i = 0; i < Flakes; i++)
        {
            // The flake's original index, stored in n1.w so flake_vertex can read its kind; small
            // integers are exact in a float.
            var j = order[i];
            float fade = landed[j] >= 0f ? 1f - LiveMath.Smoothstep(0f, 0.6f, landed[j]) : 1f;   // a lying flake fades out over 0.6 s
            // Position and tumble phase in one float4, as flake_vertex reads them.
            mapped_[i * 2] = LiveMath.V4(position[j], turn[j]);
            // Velocity x and y, the fade as shown (0 hides the sprite), and the original index.
            mapped_[i * 2 + 1] = new Vector4(velocity[j].X, velocity[j].Y, fade, j);
        }

        // Unmaps before any draw reads the buffer.
        ctx.Unmap(now, 0);

        // the flakes, one instanced triangle strip per flake (no geometry: the corners come from the vertex id)
        ctx.OMSetBlendState(over);
        // Four vertices per instance make a quad; each sprite shader picks its corner from bits 0
        // and 1 of the vertex id.
        ctx.IASetPrimitiveTopology(global::Vortice.Direct3D.PrimitiveTopology.TriangleStrip);
        // flake_vertex, far_vertex and puff_vertex all read the uniforms.
        ctx.VSSetConstantBuffer(0, uniforms);
        // flake_sprite samples the picture's coarse mip behind a far flake to tint it.
        ctx.VSSetShaderResource(0, Picture);
        ctx.VSSetShaderResource(1, kindView);
        ctx.VSSetShaderResource(2, nowView);
        // far_vertex reads the specks' constants from t4.
        ctx.VSSetShaderResource(4, farView);
        // The same map as t5 for puff_vertex, which reads its snow mask to decide where powder can
        // lift.
        ctx.VSSetShaderResource(5, mapView);
        ctx.VSSetSampler(0, Gpu.Mip);
        ctx.PSSetShader(flakePixel);
        // flake_fragment and puff_fragment read the uniforms too.
        ctx.PSSetConstantBuffer(0, uniforms);

        // the gusts' powder first, the flakes in front of it
        bool blowingNow = false; foreach (var m in gustAge) blowingNow |= m < 7f;
        // Uses the same 7 s cutoff as puff_vertex, so the draw is skipped only when every puff
        // would be discarded.
        if (blowingNow)
        {
            ctx.VSSetShader(puffVertex); ctx.PSSetShader(puffPixel);
            // 3600 instances; puff_vertex culls the ones not yet released or already gone by
            // placing them outside the clip range.
            ctx.DrawInstanced(4, Gusts * Puffs, 0, 0);
            // Switches the pixel shader back for the two flake passes below.
            ctx.PSSetShader(flakePixel);
        }

        ctx.VSSetShader(farVertex);
        // Far specks before near flakes, so the near ones blend over them.
        ctx.DrawInstanced(4, Far, 0, 0);

        ctx.VSSetShader(flakeVertex);
        // Near flakes last, in the sorted order written above.
        ctx.DrawInstanced(4, Flakes, 0, 0);

        // Restores the list topology and the opaque blend that the following passes expect.
        ctx.IASetPrimitiveTopology(global::Vortice.Direct3D.PrimitiveTopology.TriangleList);
        ctx.OMSetBlendState(Gpu.Opaque);            // back for the next scene's pass
    }

    /// <summary>
    /// Releases this scene's own resources, views before the resources they view, then the base
    /// class's.
    /// </summary>
    public override void Dispose()
    {
        mapView.Dispose(); mapTarget.Dispose(); map.Dispose();
        over.Dispose();
        farView.Dispose(); farKinds.Dispose();
        nowView.Dispose(); now.Dispose();
        kindView.Dispose(); kinds.Dispose();
        uniforms.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Ten Vector4 fields, 160 bytes in all, a multiple of 16 as constant buffers need, laid out in
    /// order to match cbuffer SnowU.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Uniforms
    {
        /// <summary>
        /// x: screen aspect, y: picture aspect, z: the 4096 s clock, w: how strongly the scene
        /// reacts to music.
        /// </summary>
        public Vector4 View;
        public Vector4 Music;       // flare · bass · mid · treble
        public Vector4 Glow;        // the windows' glow, surge, the flutter's clock
        public Vector4 GustAge, GustSize, GustSpeed;
        public Vector4 GustSeed;    // the gusts' powder clouds
        public Vector4 Air;         // the air's rolls and how lively
        public Vector4 Fall;        // the far specks' fall clock, the breeze's drift, the settled pushes
        public Vector4 Screen;      // pixel size and the pulse
    }

    /// <summary>
    /// The HLSL for every stage. snow_fragment recolours the picture; flake_sprite projects a
    /// flake, sizes it for focus and shutter smear, lights it by sky and windows, and computes how
    /// opaque it is; flake_vertex adds flutter to the CPU positions; far_vertex rebuilds each speck
    /// from fall.x, the drift plus the settled pushes (fall.y + fall.z) and the unsettled gusts'
    /// live carry; puff_vertex places crown, bank, roof and ice-snake puffs per gust slot; the
    /// fragment shaders return premultiplied colour for the over blend.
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
cbuffer SnowU : register(b0) {
    float4 view, music, glow, gustAge, gustSize, gustSpeed, gustSeed, air, fall, screen;
};
StructuredBuffer<float4> flakeKind : register(t1);
StructuredBuffer<float4> flakeNow : register(t2);
StructuredBuffer<float4> farKind : register(t4);
Texture2D snowMap : register(t3);
Texture2D powderMap : register(t5);   // the same map, for the powder's puffs

// what a screen of another shape keeps: the cabin, its windows and their light on the ice
static const float4 Subject = float4(0.62, 0.52, 0.90, 0.97);
static const float Horizon = 0.755, Focal = 1.2, Eye = 1.6;
// the windows' glass: middles and half sizes (of the picture's width and height); the cabin's distance (metres)
static const float2 WinAt[2] = { float2(0.7295, 0.690), float2(0.8251, 0.6951) };
static const float2 WinHalf[2] = { float2(0.0137, 0.020), float2(0.0090, 0.0135) };
static const float Cabin = 28.0;
// the camera's focus (on the cabin) and its aperture: how wide a point at a depth is drawn, out of focus (picture
// heights, times |1/z − 1/focus|); its shutter (seconds: what a moving flake smears over)
static const float FocusAt = 26.0, Aperture = 0.012, Shutter = 1.0 / 140.0;
// a gust's front: how fast it runs (m/s; across the far trees, picture widths a second), how long it blows, when
// its push on the far specks is put by; the far specks' bands' width (SnowNight)
static const float FrontSpeed = 15.0, FrontU = 0.25, GustLife = 3.6, GustSettled = 5.4, FarWidth = 48.0;
// each gust's puffs of powder (SnowNight.Puffs)
static const uint PuffsEach = 900, CrownPuffs = 660;
// the snow as the night lights it (the picture's brightest snow, as painted)
static const float3 SnowLit = float3(0.50, 0.58, 0.72);
static const float3 FireLight = float3(1.0, 0.60, 0.28);
// the tree tops: the first row from the top that isn't sky, in 64 columns across
static const float Sky[64] = { 0.596, 0.593, 0.598, 0.595, 0.602, 0.602, 0.597, 0.600, 0.590, 0.601, 0.590, 0.603, 0.601,
    0.584, 0.583, 0.580, 0.573, 0.549, 0.550, 0.551, 0.526, 0.522, 0.537, 0.529, 0.502, 0.487, 0.445, 0.476, 0.439, 0.384,
    0.402, 0.347, 0.320, 0.311, 0.349, 0.409, 0.349, 0.282, 0.301, 0.364, 0.273, 0.245, 0.301, 0.327, 0.324, 0.287, 0.295,
    0.340, 0.296, 0.268, 0.216, 0.111, 0.157, 0.247, 0.108, 0.068, 0.047, 0.075, 0.133, 0.217, 0.099, 0.054, 0.113, 0.063 };

// the tree tops' line at `u` (`strict`: the lowest of its neighbours too, so a spruce's tip narrower than a
// column never counts as sky)
float snow_skyline(float u, bool strict) {
    float f = saturate(u) * 64.0 - 0.5;
    int k = clamp((int)floor(f), 0, 63), k1 = min(k + 1, 63);
    float tops = lerp(Sky[k], Sky[k1], saturate(f - k));
    return strict ? min(tops, min(min(Sky[max(k - 1, 0)], Sky[k]), min(Sky[k1], Sky[min(k + 2, 63)]))) : tops;
}
// where the snow on the shore meets the ice
float snow_shore(float u) { return 0.787 + 0.04 * smoothstep(0.3, 0.95, u); }

// how hard a gust blows (0…1) `t` seconds after its front passed (SnowNight.GustShape)
float snow_gust(float t) {
    return (t <= 0.0 || t >= GustLife) ? 0.0 : (1.0 - exp(-8.0 * t)) * exp(-0.9 * t) * (1.0 - t / GustLife);
}
// and how far it has carried the air (metres for a push of 1 m/s: snow_gust added up, SnowNight.Travel)
float snow_travel_part(float k, float s) {
    return (1.0 - exp(-k * s)) / k - (1.0 - exp(-k * s) * (1.0 + k * s)) / (k * k * GustLife);
}
float snow_travel(float t) {
    t = clamp(t, 0.0, GustLife);
    return snow_travel_part(0.9, t) - snow_travel_part(8.9, t);
}

// The picture's soft map, made once (SnowNight.Draw): the snow a gust can lift (what's light among the trees, on
// the cabin's roof and on the banks), the sky where stars may twinkle (above the tree tops), and the band the
// powder may blow in (from a little above the tree tops down to the shore).
float4 map_fragment(FilmOut i) : SV_Target {
    float2 uv = i.uv;
    float l = painting_luma(pic.SampleLevel(ps, uv, 1.5).rgb);
    float tops = snow_skyline(uv.x, false), shore = snow_shore(uv.x);
    float trees = smoothstep(tops - 0.01, tops + 0.03, uv.y) * smoothstep(shore + 0.02, shore - 0.004, uv.y);
    float strict = snow_skyline(uv.x, true);
    float sky = smoothstep(strict - 0.012, strict - 0.04, uv.y);
    float band = smoothstep(tops - 0.14, tops - 0.02, uv.y) * smoothstep(shore + 0.05, shore + 0.005, uv.y);
    return float4(smoothstep(0.16, 0.42, l) * trees, sky, band, 1.0);
}

float4 snow_fragment(FilmOut i) : SV_Target {
    float2 uv = painting_cover(i.uv, view.x, view.y, Subject);
    float pixelV = abs(ddy(uv.y)) + 1e-6;
    float clock = view.z, reaction = view.w, top = music.w;
    float2 heights = float2(view.y, 1.0);
    float3 c = pic.Sample(ps, uv).rgb;
    float3 painted = c;
    float shore = snow_shore(uv.x);
    float4 m = snowMap.SampleLevel(ps, uv, 0.0);

    // the stars, above the tree tops: twinkling faintly
    c = painting_stars(c, uv, clock, m.g, 0.4 + 0.25 * top * reaction);

    // Snow snakes: with each gust the loose snow on the ice streams along it in thin wisps, low over the surface
    // (drawn on the ice as the camera sees it: long across, thin away, finer further off), at the wind's speed.
    float below = uv.y - Horizon;
    float ice = smoothstep(shore + 0.003, shore + 0.016, uv.y);
    if (ice > 0.0 && below > 0.01) {
        float z = Eye * Focal / below;
        float x = (uv.x - 0.5) * view.y * z / Focal;
        // one pixel's depth on the ice here: the streaks (some 0.4 m wide) finer than a few of them blur into a
        // thin even veil instead of shimmering
        float deep = z * z / (Eye * Focal) * pixelV;
        float fine = saturate(deep / 0.3);
        float drift = 0.0;
        [unroll] for (int gs = 0; gs < 4; gs++) {
            float e = snow_gust(gustAge[gs] - max(0.0, x) / FrontSpeed) * gustSize[gs];
            if (e <= 0.003) continue;
            float2 ws = float2((x - 5.0 * gustAge[gs]) * 0.32, z * 2.2) + gustSeed[gs] * 57.0;
            ws.y += 1.4 * noise(float2(x * 0.12, z * 0.25) + gustSeed[gs] * 41.0);
            float n = noise(ws) * 0.65 + noise(ws * float2(2.1, 2.4) + 3.7) * 0.35;
            drift += lerp(smoothstep(0.5, 0.82, n), 0.2, fine) * e;
        }
        c = lerp(c, SnowLit * 1.2, saturate(drift * 1.1 * reaction) * ice);
    }

    float3 colour = painting_unfilm(c);

    // The fire's light: the windows' glass, what it lights round them (the frames, the snow under the eaves) and
    // its light on the ice, brighter or dimmer as the fire draws (yellower as it flares). The warm and light
    // parts of the picture only (the log walls are brown, not lit), each with its own window's light.
    float luma = painting_luma(painted);
    float warm = saturate((painted.r - painted.b + 0.04) * 3.0);
    float right = smoothstep(0.765, 0.79, uv.x);
    float fireGlow = lerp(glow.x, glow.y, right);
    float lit = warm * smoothstep(0.2, 0.55, luma);
    [unroll] for (int wi = 0; wi < 2; wi++) {
        float2 dw = (uv - WinAt[wi]) / (WinHalf[wi] * 3.0);
        lit = max(lit, warm * exp(-dot(dw, dw)) * 0.8);
    }
    colour *= 1.0 + (fireGlow - 1.0) * lit * float3(1.0, 0.92, 0.75);
    // and the snowy air round each window lit by it: a soft halo
    [unroll] for (int hi = 0; hi < 2; hi++) {
        float gw = hi == 0 ? glow.x : glow.y;
        float2 dw = (uv - WinAt[hi]) * heights;
        float dist = length(max(abs(dw) - WinHalf[hi] * heights * 0.7, 0.0));
        float halo = exp(-dist / 0.012) * 0.06 + exp(-dist / 0.04) * 0.025;
        colour += FireLight * halo * gw * (1.0 + 2.5 * (gw - 1.0)) * (hi == 0 ? 1.0 : 0.6);
    }
    return float4(colour, 1.0);
}

// --- the flakes ---

struct FlakeOut {
    float4 position : SV_Position;
    float2 q : TEXCOORD0;        // where in it: along its smear and across, in its drawn radii
    float4 colour : TEXCOORD1;   // its colour as lit (the picture's terms) and how opaque it is
    float4 shape : TEXCOORD2;    // its smear's half length, its own outline's radius, how out of focus (0…1), a pixel (all in drawn radii)
    float3 form : TEXCOORD3;     // its outline's turn against the smear, how foreshortened, its seed
    float3 extra : TEXCOORD4;    // light past white on it: a glint
};

float3 snow_world(float2 at, float depth) {
    return float3((at.x - 0.5) * view.y * depth / Focal, Eye + (Horizon - at.y) * depth / Focal, depth);
}

// A flake at `centre` (metres: across, up from the ice, away), moving at `motion` (m/s, across and up), `size`
// across, tumbled to `turn`; `kind`: how opaque it is, whether it is a plate that glints (over 0.8), its
// outline's seed and its shade. Drawn as a little sprite round where the camera sees it — as big as the flake
// itself and its blur out of focus together, stretched along the path it moves over while the shutter is open.
// Lit by the night sky (as the picture's snow is), warmly by the windows when it is near them, and glowing
// through when seen against one; the far ones a little lost in the snowy air.
FlakeOut flake_sprite(uint vid, float3 centre, float2 motion, float size, float turn, float4 kind, float shown) {
    FlakeOut o = (FlakeOut)0;
    o.position = float4(0.0, 0.0, -1.0, 1.0);
    float z = centre.z;
    if (z < 0.3 || shown <= 0.002) return o;
    float2 at = float2(0.5 + Focal * centre.x / (z * view.y), Horizon + Focal * (Eye - centre.y) / z);
    float2 middle, span;
    painting_window(view.x, view.y, Subject, middle, span);
    float2 s = (at - middle) / span + 0.5;
    if (any(abs(s - 0.5) > 0.6)) return o;
    // the screen's pixels in a picture height, and in a metre at this depth
    float pxPerHeight = screen.y / span.y, pxPerMetre = Focal / z * pxPerHeight;
    // where the picture is drawn small (the picker's card, Performance › Light) the flakes a little larger than
    // their share of it, so the snowfall doesn't dwindle to nothing there
    float small = sqrt(max(1.0, 1080.0 / screen.y));
    float rPx = 0.5 * size * pxPerMetre * small;
    float cocPx = 0.5 * Aperture * abs(1.0 / z - 1.0 / FocusAt) * pxPerHeight * small;
    float blurR = sqrt(rPx * rPx + cocPx * cocPx);
    // drawn at least about a pixel across (a speck finer than that is fainter instead)
    float drawnR = max(blurR, 0.75);
    float R = drawnR + 0.75;
    // its smear while the shutter is open
    float2 v = float2(motion.x, -motion.y) * pxPerMetre * Shutter;
    float len = length(v);
    float2 e = len > 1e-3 ? v / len : float2(1.0, 0.0);
    float h = 0.5 * len;
    float2 corner = float2((vid & 1) ? 1.0 : -1.0, (vid & 2) ? 1.0 : -1.0);
    float2 off = e * corner.x * (R + h) + float2(-e.y, e.x) * corner.y * R;
    float2 p = s + off / screen.xy;
    o.position = float4(p.x * 2.0 - 1.0, 1.0 - p.y * 2.0, 0.0, 1.0);
    o.q = float2(corner.x * (R + h), corner.y * R) / R;
    float focus = saturate(cocPx / (cocPx + rPx + 1e-4) * 1.4 - 0.2);
    o.shape = float4(h / R, drawnR / R, focus, 1.0 / R);
    // its light, spread over what is drawn (out of focus or smeared, the same light over more pixels)
    float energy = rPx * rPx / (drawnR * drawnR);
    energy *= 3.14159 / (3.14159 + 4.0 * h / drawnR);
    float opacity = kind.x * saturate(pow(energy, 0.7)) * shown;

    // the light on it: the night sky's (its shade a little each its own)
    float3 lit = SnowLit * (0.9 + 0.2 * kind.w);
    float warm = 0.0;
    float rHeights = blurR / pxPerHeight;
    float2 heights = float2(view.y, 1.0);
    [unroll] for (int w = 0; w < 2; w++) {
        float gw = w == 0 ? glow.x : glow.y * 0.6;
        // near the cabin, the window's light falling out over the snow (its glass faces the viewer)
        float3 to = snow_world(WinAt[w], Cabin) - centre;
        float d2 = dot(to, to);
        float facing = saturate(to.z * rsqrt(d2));
        warm += gw * facing * facing * 20.0 / (d2 + 4.0);
        // seen against a window, its light comes through the flake
        float2 hw = WinHalf[w] * heights;
        float2 dw = (at - WinAt[w]) * heights / (hw * 2.0 + rHeights);
        warm += gw * exp(-dot(dw, dw)) * 1.0;
    }
    lit += FireLight * warm * 0.45;
    // far off, a little of what's behind it shows through the snowy air
    float3 behind = pic.SampleLevel(ps, saturate(at), 4.0).rgb;
    lit = lerp(lit, behind, (1.0 - exp(-z * 0.03)) * 0.55);
    // a plate turned just so to the light glints (as it tumbles: now and then, briefly)
    float plate = smoothstep(0.8, 0.85, kind.y) * (1.0 - focus);
    float glint = plate * pow(saturate(cos(turn * 2.0 + kind.z * 6.2831853)), 90.0);
    o.colour = float4(lit, opacity);
    o.form = float3(turn - atan2(e.y, e.x), lerp(0.55 + 0.45 * abs(cos(turn * 0.7 + kind.z * 9.0)), 1.0, smoothstep(0.1, 0.4, focus)), kind.z);
    o.extra = glint * (float3(0.30, 0.34, 0.42) + FireLight * warm * 0.8);
    return o;
}

// A near flake, as the processor moved it, its flutter added (side to side and to and fro, at its own pace).
FlakeOut flake_vertex(uint vid : SV_VertexID, uint iid : SV_InstanceID) {
    float4 n0 = flakeNow[iid * 2], n1 = flakeNow[iid * 2 + 1];
    uint index = (uint)n1.w;
    float4 k0 = flakeKind[index * 2], k1 = flakeKind[index * 2 + 1];
    float phase = glow.w * k0.y + k0.w;
    float sp, cp;
    sincos(phase, sp, cp);
    float3 centre = n0.xyz + float3(sp, 0.0, 0.6 * cp) * k0.z;
    float2 motion = float2(n1.x + cp * k0.z * k0.y, n1.y);
    return flake_sprite(vid, centre, motion, k0.x, n0.w, k1, n1.z);
}

// A far speck: down its own fall (its height a whole number of times in the clock's 4096 s), across its band (the
// breeze's drift, then each gust's push from when its front reached it, oldest first, so a gust put by moves
// nothing), carried to and fro with its neighbours by the air's slow rolls, fluttering a little.
FlakeOut far_vertex(uint vid : SV_VertexID, uint iid : SV_InstanceID) {
    float4 a = farKind[iid * 2], b = farKind[iid * 2 + 1];
    float z = a.z;
    float topY = Eye + Horizon * z / Focal + 0.15, bottom = max(0.0, Eye - (1.0 - Horizon) * z / Focal);
    float span = topY - bottom;
    float y = topY - span * frac(a.y + frac(b.x * fall.x));
    float width = FarWidth / b.y;
    float x = (frac(a.x + b.y * (fall.y + fall.z)) - 0.5) * width;
    float blowing = 0.0;
    [unroll] for (int g = 0; g < 4; g++) {
        if (gustAge[g] >= GustSettled) continue;
        float t = gustAge[g] - max(0.0, x) / FrontSpeed;
        x = (frac((x + gustSpeed[g] * snow_travel(t)) / width + 0.5) - 0.5) * width;
        blowing += gustSpeed[g] * snow_gust(t);
    }
    float r0 = 0.55 * x + 0.42 * y + 0.13 * z + air.x, r1 = -1.1 * x + 0.9 * y + 0.31 * z + air.y;
    x += (sin(r0) * 0.28 + sin(r1) * 0.1) * air.w;
    y += (cos(r0) * 0.1 - cos(r1) * 0.06) * air.w;
    float seed = b.w;
    float phase = glow.w * b.z + seed * 6.2831853;
    float sp, cp;
    sincos(phase, sp, cp);
    float amp = 0.008 + 0.014 * frac(seed * 7.31);
    float3 centre = float3(x + sp * amp, y, z + 0.6 * cp * amp);
    float2 motion = float2(blowing + cp * amp * b.z, -b.x * span / 4096.0);
    float4 kind = float4(0.62 + 0.3 * frac(seed * 3.17), frac(seed * 13.7), frac(seed * 29.1), frac(seed * 5.3));
    return flake_sprite(vid, centre, motion, a.w, phase * 0.5, kind, 1.0);
}

// --- the powder ---

// where a puff off the trees has got to (on the picture) `tau` seconds after it left: carried downwind as the
// gust dies away under it, lifted, swirled (each its own way: h3…h5), settling
float2 snow_powder_path(float tau, float h3, float h4, float h5) {
    float carried = (1.0 - exp(-tau * 0.8)) / 0.8 * (0.055 + 0.05 * h3);
    float lift = (0.02 + 0.035 * h4) * tau * exp(-tau * 0.6) - 0.003 * tau * tau;
    float swirl = 6.2831853 * h5;
    return float2(carried + 0.008 * tau * sin(2.6 * tau + swirl), -lift + 0.006 * tau * cos(2.2 * tau + swirl));
}

struct PuffOut {
    float4 position : SV_Position;
    float2 q : TEXCOORD0;       // across and along it (−1…1)
    float4 colour : TEXCOORD1;  // its colour (lit) and how dense at its heart
    float3 seed : TEXCOORD2;    // where its wisps are; 1 for a grain (no wisps)
};

// A puff of powder a gust tore off the snow, one of a cloud. Most clouds come off the snow-laden crowns (twelve
// places a gust, picked anew each gust, more of them among the big spruces on the right, each as dense as the map
// says the snow there is): when the gust's front reaches a crown, its puffs burst off one after another over
// half a second and stream away downwind, rising and swirling, then settling, swelling and thinning out, so each
// cloud is drawn out into a plume. The rest skim along the ice in six lanes, eight to twenty-odd metres off, low
// and fast, drawn long (the ice's snow snakes). Each gust's clouds are its own (its seed).
PuffOut puff_vertex(uint vid : SV_VertexID, uint iid : SV_InstanceID) {
    PuffOut o = (PuffOut)0;
    o.position = float4(0.0, 0.0, -1.0, 1.0);
    uint slot = iid / PuffsEach, j = iid % PuffsEach;
    float age = gustAge[slot];
    if (age >= 7.0) return o;
    int seed = (int)(gustSeed[slot] * 65521.0);
    float h0 = liveHash(int2(j, seed)), h1 = liveHash(int2(j + 7919, seed)), h2 = liveHash(int2(j + 15881, seed)),
          h3 = liveHash(int2(j + 23753, seed)), h4 = liveHash(int2(j + 31667, seed)), h5 = liveHash(int2(j + 39581, seed));
    float2 at;           // where on the picture
    float radius;        // how big, in picture heights
    float stretch = 1.0, density, grain = 0.0;
    float2 heading = float2(1.0, 0.0);   // which way it is drawn out (on the picture)
    if (j < CrownPuffs) {
        // where its cloud comes off: mostly a crown somewhere along the tree tops (more to the right), in the
        // upper part of the crowns; one cloud a bank on the shore, and every other gust or so the cabin's roof
        uint cloud = j / (CrownPuffs / 12);
        float c0 = liveHash(int2(cloud + 101, seed)), c1 = liveHash(int2(cloud + 211, seed));
        float2 crown, spread = float2(0.05, 0.07);
        if (cloud == 11 && c1 > 0.4) {
            // the roof's snow, up its slope to the gable
            crown = float2(lerp(0.68, 0.82, c0), lerp(0.64, 0.578, c0));
            spread = float2(0.05, 0.02);
        } else if (cloud == 10) {
            crown = float2(0.05 + 0.93 * c0, 0.0);
            crown.y = snow_shore(crown.x) - 0.006 - 0.02 * c1;
            spread = float2(0.06, 0.015);
        } else {
            crown = float2(1.02 - 0.9 * c0 * c0, 0.0);
            float tops = snow_skyline(crown.x, false);
            crown.y = tops + 0.015 + (snow_shore(crown.x) - tops) * 0.45 * c1 * c1;
        }
        // the puff: somewhere in that crown, as snowy as the map says
        float2 b = crown + (float2(h0, h1) - 0.5) * spread;
        float snowy = powderMap.SampleLevel(ps, b, 1.5).r;
        if (snowy < 0.06) return o;
        float tau = age - max(0.0, crown.x - 0.5) / FrontU - 0.5 * h2;
        if (tau <= 0.0 || tau >= 3.4) return o;
        // carried downwind (the gust dying away under it), lifted and swirled, settling; and a moment later,
        // for the way it is going
        at = b + snow_powder_path(tau, h3, h4, h5);
        heading = snow_powder_path(tau + 0.05, h3, h4, h5) - snow_powder_path(tau, h3, h4, h5);
        // drawn out along its way into streamers (round, the clouds read as steam; all lying flat, as a smear
        // laid over the trees — review, 26.11.2026)
        radius = (0.005 + 0.009 * tau) * (0.6 + 0.8 * h3);
        stretch = 1.6 + 1.2 * h5 + 0.3 * tau;
        density = snowy * (1.0 - smoothstep(0.9, 3.4, tau)) * smoothstep(0.0, 0.2, tau) * 0.42;
        // nearly half of them grains of it (clumps catching the light): specks, so the cloud reads as snow
        if (h4 > 0.55) { radius = 0.0004; stretch = 1.0; density *= 2.6; grain = 1.0; }
    } else {
        // a snake on the ice: its lane some 8 to 25 m off, skimming along it with the wind from up wind of the
        // picture's left edge
        uint lane = (j - CrownPuffs) / ((PuffsEach - CrownPuffs) / 6);
        float l0 = liveHash(int2(lane + 307, seed)), l1 = liveHash(int2(lane + 401, seed));
        float z = 8.5 + 16.0 * l0 * l0 + 0.8 * (h1 - 0.5);
        float half = 0.5 * view.y * z / Focal;
        float x0 = lerp(-half - 4.0, half, h0);
        float tau = age - max(0.0, x0) / FrontSpeed - 0.4 * h2;
        if (tau <= 0.0 || tau >= 2.8) return o;
        float x = x0 + gustSpeed[slot] * (1.0 + 0.8 * h3) * snow_travel(tau + 0.2) * 2.4;
        float y = 0.02 + (0.05 + 0.3 * h4 * h4) * (1.0 - exp(-tau * 1.5));
        at = float2(0.5 + Focal * x / (z * view.y), Horizon + Focal * (Eye - y) / z);
        if (at.y < snow_shore(at.x) + 0.006) return o;
        radius = (0.06 + 0.16 * tau) * (0.5 + h5) * Focal / z;
        stretch = 4.0 + 3.0 * h4;
        density = (1.0 - smoothstep(0.7, 2.8, tau)) * smoothstep(0.0, 0.25, tau) * 0.10 * (0.4 + l1);
    }
    density *= gustSize[slot] * view.w;
    float2 middle, span;
    painting_window(view.x, view.y, Subject, middle, span);
    float2 s = (at - middle) / span + 0.5;
    float px = radius / span.y * screen.y + 1.0;
    float2 corner = float2((vid & 1) ? 1.0 : -1.0, (vid & 2) ? 1.0 : -1.0);
    float2 e = heading * screen.xy / span;
    e = dot(e, e) > 1e-12 ? normalize(e) : float2(1.0, 0.0);
    float2 p = s + (e * corner.x * stretch + float2(-e.y, e.x) * corner.y) * px / screen.xy;
    o.position = float4(p.x * 2.0 - 1.0, 1.0 - p.y * 2.0, 0.0, 1.0);
    o.q = corner;
    o.seed = float3(float2(h4, h5) * 40.0 + float2(0.0, age * 0.7), grain);
    // lit as the snow is; warmly near the windows
    float3 lit = SnowLit * 1.08;
    [unroll] for (int w = 0; w < 2; w++) {
        float2 dw = (at - WinAt[w]) * float2(view.y, 1.0);
        lit += FireLight * exp(-dot(dw, dw) / 0.004) * 0.35 * (w == 0 ? glow.x : glow.y * 0.6);
    }
    o.colour = float4(lit, saturate(density));
    return o;
}

// a soft cloud of it, its edge broken into wisps
float4 puff_fragment(PuffOut i) : SV_Target {
    float r2 = dot(i.q, i.q);
    if (r2 >= 1.0) discard;
    // fibres along it (the wind combs the powder out), not the round billows of steam
    float fibres = noise(float2(i.q.x * 1.1, i.q.y * 3.2) + i.seed.xy) * 0.7 + noise(float2(i.q.x * 2.6, i.q.y * 6.5) + i.seed.yx) * 0.3;
    float wisps = i.seed.z > 0.5 ? 1.0 : 0.25 + 0.75 * smoothstep(0.25, 0.75, fibres);
    float a = exp(-r2 * 2.4) * (1.0 - r2) * wisps * i.colour.a;
    return float4(painting_unfilm(saturate(i.colour.rgb)) * a, a);
}

// Its shape: in focus, a crumpled flake (its edge lobed, each its own) turned and foreshortened as it tumbles; out
// of focus, the camera's soft disc of it, a little brighter at its rim; smeared along its path either way.
float4 flake_fragment(FlakeOut i) : SV_Target {
    float h = i.shape.x, radius = i.shape.y, focus = i.shape.z, px = i.shape.w;
    float2 q = i.q;
    float2 d = float2(q.x - clamp(q.x, -h, h), q.y);
    float sn, cs;
    sincos(i.form.x, sn, cs);
    float2 o = float2(cs * d.x + sn * d.y, -sn * d.x + cs * d.y);
    o.y /= i.form.y;
    float r = length(o);
    float ang = atan2(o.y, o.x), seed = i.form.z * 6.2831853;
    // (only a flake in focus and a few pixels across shows its outline: half out of focus, a lobed one read as a
    // pebble — review, 26.11.2026)
    float rough = (1.0 - smoothstep(0.1, 0.35, focus)) * saturate(radius / px * 0.25 - 0.4) / (1.0 + h * 2.0);
    float edge = radius * (1.0 + rough * (0.15 * sin(3.0 * ang + seed) + 0.09 * sin(5.0 * ang + seed * 2.7) + 0.06 * sin(8.0 * ang + seed * 4.3)));
    float soft = px * 0.85 + focus * radius * 0.18;
    float a = 1.0 - smoothstep(edge - soft, edge + soft, r);
    if (a <= 0.002) discard;
    // the disc a little brighter at its rim; a flake in focus a little denser in its heart
    a *= lerp(1.0 - 0.25 * rough * saturate(r / max(edge, 1e-3)), 0.82 + 0.3 * smoothstep(0.35, 1.0, r / max(edge, 1e-3)), focus);
    float shown = a * i.colour.a;
    float3 colour = painting_unfilm(saturate(i.colour.rgb)) + i.extra;
    return float4(colour * shown, shown);
}
""";
}
