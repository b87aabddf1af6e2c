/*
 * Renders an audio-reactive fall down a spiralling tunnel, with a 3D astronaut tumbling in it, on
 * Direct3D 11. Step runs once per frame: it smooths the bass, mid and treble levels and derives a
 * flare from bass kicks and beats. It also advances the clock, fall, twist and somersault
 * accumulators that Draw then reads. Draw works in three passes: the tunnel's smooth noise into a
 * third-size float texture, the full-size tunnel sampling that texture, and the astronaut model
 * drawn with depth testing. All shaders come from the one HLSL string, with the tunnel passes on
 * constant buffer b0 and the model on b1.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Needle.Live;

namespace Needle.Rendering.Live.Scenes;

public sealed class Freefall : LiveScene
{
    /// <summary>
    /// clock accumulates dt scaled by Speed and drives every drifting sine in Draw; fallen and
    /// turned go to the shader as the tunnel's travel and rotation.
    /// </summary>
    private double clock;
    private double fallen;
    private double turned;
    /// <summary>
    /// Extra somersault speed, added when the flare crosses its threshold and then decaying.
    /// </summary>
    private float flipBoost;
    /// <summary>
    /// Smoothed audio levels, each capped at 1.3 on input; bassAverage is a slower running mean of
    /// bass that each strike is measured against.
    /// </summary>
    private float bass;
    private float bassAverage;
    private float middle;
    private float top;
    /// <summary>
    /// The decaying kick envelope, at most 1.3, used by both tunnel shaders and the model lighting.
    /// </summary>
    private float flare;
    /// <summary>
    /// The last beat count seen in LiveLevels, so each new beat adds its bump once.
    /// </summary>
    private int beats;
    /// <summary>
    /// All five entry points compile from Source; fullscreen serves both tunnel passes.
    /// </summary>
    private ID3D11VertexShader fullscreen, modelVertex;
    private ID3D11PixelShader fieldsPixel, tunnelPixel, modelPixel;
    private ID3D11Buffer uniforms, modelUniforms;
    /// <summary>
    /// Loaded once here; Draw still copies it to a local and checks it for null before drawing.
    /// </summary>
    private readonly LiveModel astronaut;
    public Freefall(LiveGpu gpu) : base(gpu)
    {
        fullscreen = gpu.Vertex("fall", Source, "film_fullscreen");
        fieldsPixel = gpu.Pixel("fall", Source, "fall_fields");
        tunnelPixel = gpu.Pixel("fall", Source, "fall_fragment");
        modelVertex = gpu.Vertex("fall", Source, "fall_model_vertex");
        modelPixel = gpu.Pixel("fall", Source, "fall_model_fragment");
        uniforms = gpu.Constants<Uniforms>();
        modelUniforms = gpu.Constants<ModelUniforms>();
        astronaut = gpu.Model("LiveAstronaut.glb");
    }
    public override FilmLook Look => new(
        1.0f,
        0.45f,
        0.55f,
        0.9f,
        0.02f,
        1.0f,
        1.05f,
        0.2f,
        0.85f);
    /// <summary>
    /// True because the astronaut pass tests against depth with DepthLess.
    /// </summary>
    public override bool UsesDepth => true;
    public override void Step(LiveLevels levels, float dt)
    {
        float frames = Frames(dt);
        // Each level is capped at 1.3 before it is followed, so a loud spike cannot lift the
        // smoothed value past that; middle uses the slower 0.97 rate.
        LiveMath.Follow(ref bass, Math.Min(levels.Bass, 1.3f), 0.9f, frames);
        LiveMath.Follow(ref middle, Math.Min(levels.Mid, 1.3f), 0.97f, frames);
        LiveMath.Follow(ref top, Math.Min(levels.Treble, 1.3f), 0.9f, frames);
        float bump = 0;
        // Comparing counts rather than a flag means a beat is noticed once, however many frames
        // report it; its bump is half its strength.
        if (levels.Beats != beats) { bump = levels.BeatStrength * 0.5f; beats = levels.Beats; }
        // Running mean of bass; Math.Min keeps the step from overshooting when a long frame makes
        // 0.02·frames exceed 1.
        bassAverage += (bass - bassAverage) * Math.Min(1, 0.02f * frames);
        // Measures how far bass rises above 1.05 times its mean: bass 0.8 over a mean of 0.5 gives
        // (0.8 − 0.525)·2.4 = 0.66, and 0.66^1.2 ≈ 0.61; with no beat bump that is the strike,
        // capped at 1.3.
        float strike = Math.Min(1.3f, MathF.Pow(Math.Max(0, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + bump);
        // The flare from before this frame, kept so the threshold test below can see a rising
        // crossing.
        float before = flare;
        // Flare decays by 0.9 to the power of frames but jumps straight to any larger strike: a
        // fast attack and a slow release.
        flare = Math.Max(flare * MathF.Pow(0.9f, frames), strike);
        // Wrapped at a million so the double stays bounded; Time, handed on as a float, is wrapped
        // again at 4096 to keep float precision.
        clock = (clock + dt * Speed) % 1_000_000.0;
        Time = (float)(clock % 4096);
        // The fall speeds up with the mid level and more with the flare, both scaled by Reaction;
        // at rest it advances 0.55 per unit of dt·Speed.
        fallen = (fallen + dt * Speed * (0.55f + 0.3f * middle * Reaction + 1.8f * flare * Reaction)) % 10_000.0;
        // Wrapped at a thousand full turns (1000·2π), so the angle added in the shader keeps sin
        // and cos continuous across the wrap.
        turned = (turned + dt * Speed * (0.22f + 0.25f * middle * Reaction + 0.5f * flare * Reaction)) % 6283.185307179586;
        // Only on the frame the scaled flare first rises above 0.35 does the somersault get a kick
        // in proportion to the flare.
        if (flare * Reaction > 0.35f && before * Reaction <= 0.35f) flipBoost += 0.35f * flare * Reaction;
        // The boost shrinks to a tenth for each whole unit of dt, however dt is split into frames.
        flipBoost *= MathF.Pow(0.1f, dt);
        // Same 1000·2π wrap as turned; the base rate of 1.35 keeps the astronaut turning over even
        // in silence.
        flip = (flip + dt * Speed * (1.35f + 0.25f * middle * Reaction + flipBoost)) % 6283.185307179586;
    }
    /// <summary>
    /// Somersault angle accumulated by Step, starting from 2.4 radians rather than zero.
    /// </summary>
    private double flip = 2.4;
    public override void Draw(in LiveDraw d)
    {
        // The drifts take the double clock, not the float Time, before each sine.
        double angle = clock;
        // the vanishing point, drifting about its middle
        Vector2 centre = new(0.52f + (float)Math.Sin(angle * 0.07) * 0.03f,
                             0.43f + (float)Math.Sin(angle * 0.05 + 1.0) * 0.025f);
        // The frame's height in pixels, used to give c.z a pixel's size in uv.
        float px = d.Height;
        // Packed in the order the HLSL cbuffer FallU reads: a holds aspect, time, fallen and
        // turned; b holds flare, middle, top and Reaction; c holds the vanishing point and a
        // pixel's size.
        Gpu.Set(uniforms, new Uniforms
        {
            A = new(d.Aspect, Time, (float)fallen, (float)turned),
            B = new(flare, middle, top, Reaction),
            C = new(centre.X, centre.Y, 1f / px, 0)
        });
        var context = d.Context;
        // the smooth noise at a third of the size
        int width = (d.Width + 2) / 3, rows = (d.Height + 2) / 3;
        // The noise texture is rebuilt only when the third size changes; (w + 2) / 3 rounds up, so
        // 1920 gives 640 and 1921 gives 641, and Math.Max keeps a zero size at one texel.
        if (fields == null || fieldsWidth != width || fieldsHeight != rows)
            MakeFields(Math.Max(width, 1), Math.Max(rows, 1));
        // First pass: no depth target, a viewport set to the small texture, and three vertices
        // that film_fullscreen expands into one triangle covering it.
        context.OMSetRenderTargets(fieldsTarget!, null);
        context.RSSetViewport(new Vortice.Mathematics.Viewport(0, 0, fieldsWidth, fieldsHeight));
        context.VSSetShader(fullscreen);
        context.PSSetShader(fieldsPixel);
        context.PSSetConstantBuffer(0, uniforms);
        context.Draw(3, 0);

        // d.Bind switches back to the frame's own target for the full-size tunnel pass, which
        // reuses the fullscreen vertex shader and the b0 buffer still bound.
        d.Bind();
        context.PSSetShader(tunnelPixel);
        context.PSSetShaderResource(0, fieldsView!);
        // Linear filtering smooths the third-size noise as it is stretched to full size.
        context.PSSetSampler(0, Gpu.Linear);
        context.Draw(3, 0);
        // Unbinding slot 0 matters because Direct3D 11 does not allow one texture as an input and
        // a render target at once, and the next frame renders into it; the model's texture also
        // uses t0.
        context.PSSetShaderResource(0, null);

        // the astronaut, turning over as he falls, floating off to one side of the throat, drawn with depth
        LiveModel? body = astronaut;
        if (body != null)
        {
            // Field of view in radians; half below is the tangent of half of it, the view's
            // half-height at distance 1, so pickup lands on the screen point at z = −1.
            Float4x4 projection = Float4x4.Perspective(0.6632251f, d.Aspect, 0.1f, 100.0f);
            Float4x4 view = Float4x4.LookAt(Vector3.Zero, new(0, 0, -1), Vector3.UnitY);
            float half = MathF.Tan(0.6632251f * 0.5f);
            // out at his own distance along the line to the vanishing point, drifting a little
            float range = 5.4f + (float)Math.Sin(angle * 0.09) * 0.3f;
            // Maps the vanishing point from uv onto the plane z = −1: a centre of (0.5, 0.5) gives
            // (0, 0, −1), and 1 − 2y flips uv's downward y.
            Vector3 pickup = new((centre.X * 2 - 1) * d.Aspect * half, (1 - centre.Y * 2) * half, -1);
            // Scaling pickup by range keeps him on the line of sight to the vanishing point, 5.1
            // to 5.7 away; the offset and wobble then shift him down and to the left of it.
            Vector3 position = pickup * range + new Vector3(-0.12f + (float)Math.Sin(angle * 0.23) * 0.08f, -0.32f + (float)Math.Sin(angle * 0.17 + 2) * 0.07f, 0);
            // Scales the model to 1.45 units tall, whatever its own height; somersault folds flip
            // into one turn.
            float size = 1.45f / body.Height, somersault = (float)(flip % (Math.PI * 2));
            // his posture changing slowly as he falls: rolling, somersaulting and leaning
            float roll = 0.45f * (float)Math.Sin(angle * 0.21) + 0.15f * (float)Math.Sin(angle * 0.53 + 1);
            float lean = MathF.PI * 0.5f + 0.3f * (float)Math.Sin(angle * 0.17 + 1);
            Float4x4 turn = Float4x4.Rotation(roll, Vector3.UnitZ) * Float4x4.Rotation(somersault, Vector3.UnitX) * Float4x4.Rotation(lean, Vector3.UnitY);
            // Translation by −Centre brings the model's centre to the origin, so scaling and the
            // turn pivot there before the model moves to position.
            Float4x4 model = Float4x4.Translation(position) * turn * Float4x4.Scale(size) * Float4x4.Translation(-body.Centre);
            // the light comes from far down the throat, behind him
            Vector3 sun = Vector3.Normalize(pickup * 40 - position);
            // Laid out as FallModelU at b1; the x of Light carries the scaled flare, and the w of
            // Core the scaled top.
            Gpu.Set(modelUniforms, new ModelUniforms
            {
                ViewProjection = projection * view,
                Model = model,
                Light = new(flare * Reaction, d.Aspect, centre.X, centre.Y),
                Core = LiveMath.V4(sun, top * Reaction)
            });
            // Depth testing and back-face culling are set only for the model; the tunnel passes
            // draw first and cover the whole screen.
            context.OMSetDepthStencilState(Gpu.DepthLess);
            context.RSSetState(Gpu.CullBack);
            context.VSSetShader(modelVertex);
            context.VSSetConstantBuffer(1, modelUniforms);
            context.PSSetShader(modelPixel);
            context.PSSetConstantBuffer(1, modelUniforms);
            // The mip sampler for the model's textures in slot 0 replaces the linear one the
            // tunnel used.
            context.PSSetSampler(0, Gpu.Mip);
            body.Draw(Gpu, 0);
        }
    }
    /// <summary>
    /// Third-size four-channel noise (bands, torn edges, glow, hairs), written by fall_fields and
    /// read by fall_fragment; fieldsWidth and fieldsHeight record the size it was made at.
    /// </summary>
    private ID3D11Texture2D? fields;
    private ID3D11RenderTargetView? fieldsTarget;
    private ID3D11ShaderResourceView? fieldsView;
    private int fieldsWidth, fieldsHeight;
    /// <summary>
    /// Frees any earlier texture first, then makes a single-mip 16-bit float texture that can be
    /// both a render target and a shader input, with one view for each use.
    /// </summary>
    private void MakeFields(int width, int rows)
    {
        ReleaseFields();
        fields = Gpu.Device.CreateTexture2D(new Vortice.Direct3D11.Texture2DDescription(
            Vortice.DXGI.Format.R16G16B16A16_Float, (uint)width, (uint)rows, 1, 1,
            BindFlags.RenderTarget | BindFlags.ShaderResource));
        fieldsTarget = Gpu.Device.CreateRenderTargetView(fields);
        fieldsView = Gpu.Device.CreateShaderResourceView(fields);
        fieldsWidth = width; fieldsHeight = rows;
    }
    /// <summary>
    /// The views are disposed before the texture they refer to, and all three are nulled, so Draw's
    /// null check rebuilds them and a second release does nothing.
    /// </summary>
    private void ReleaseFields()
    {
        fieldsView?.Dispose(); fieldsTarget?.Dispose(); fields?.Dispose();
        fieldsView = null; fieldsTarget = null; fields = null;
    }
    public override void Dispose() { ReleaseFields(); uniforms.Dispose(); modelUniforms.Dispose(); base.Dispose(); }
    /// <summary>
    /// Three Vector4s in order make 48 bytes, a multiple of 16 as Direct3D constant buffers
    /// require.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Uniforms { public Vector4 A, B, C; }
    /// <summary>
    /// The matrices come first, then two float4s, in the order FallModelU declares them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ModelUniforms
    {
        public Float4x4 ViewProjection, Model;
        public Vector4 Light;
        public Vector4 Core; // the light's direction, and the top
    }
    /// <summary>
    /// HLSL for all five entry points. film_fullscreen builds one oversized triangle from the
    /// vertex id: ids 0, 1 and 2 give clip points (−1, −1), (3, −1) and (−1, 3), covering the
    /// screen. fallTunnel turns a pixel into a point on a cylinder, its angle twisted by the log of
    /// the distance from the vanishing point and its depth shifted by fallen, so 3D noise reads as
    /// walls. fall_model_vertex reads three float4s per vertex from a structured buffer, and
    /// fall_model_fragment builds its tangent frame from screen derivatives of position and uv.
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
        cbuffer FallU : register(b0) {
            float4 a;   // aspect, time, how far fallen, how far turned
            float4 b;   // flare, middle, top, reaction
            float4 c;   // the vanishing point (uv), a pixel's size
        };

        // value noise in 3D with an integer hash, so it keeps its quality far from the origin
        float fallHash(int3 cc) {
            uint3 q = asuint(cc) * uint3(1597334673u, 3812015801u, 2798796415u);
            uint n = (q.x ^ q.y ^ q.z) * 1597334673u;
            return float(n) * (1.0 / 4294967295.0);
        }
        float fallNoise(float3 p) {
            float3 i = floor(p), f = p - i;
            int3 cc = int3(i);
            float3 w = f * f * (3.0 - 2.0 * f);
            return lerp(lerp(lerp(fallHash(cc), fallHash(cc + int3(1, 0, 0)), w.x),
                             lerp(fallHash(cc + int3(0, 1, 0)), fallHash(cc + int3(1, 1, 0)), w.x), w.y),
                        lerp(lerp(fallHash(cc + int3(0, 0, 1)), fallHash(cc + int3(1, 0, 1)), w.x),
                             lerp(fallHash(cc + int3(0, 1, 1)), fallHash(cc + int3(1, 1, 1)), w.x), w.y), w.z);
        }
        float fallFbm(float3 p) {
            float v = 0.0, am = 0.5;
            [unroll] for (int i = 0; i < 4; i++) { v += am * fallNoise(p); p = p * 2.05 + float3(7.1, 3.3, 5.7); am *= 0.5; }
            return v;
        }

        // where a pixel is in the tunnel: round it (an angle bent into a spiral) and down it (the log of how far
        // from the vanishing point; the fall moves it). 3D, so the angle wraps round without a seam.
        float3 fallTunnel(float2 uv, out float r) {
            float2 dd = (uv - c.xy) * float2(a.x, 1.0);
            r = max(length(dd), 1e-4);
            float depth = log(r);
            float twist = 1.35 + 0.35 * b.x * b.w;
            float around = atan2(dd.y, dd.x) + depth * twist + a.w;
            return float3(cos(around) * 1.6, sin(around) * 1.6, depth * 1.1 + a.z);
        }

        // The smooth noise of the tunnel, at a third of the size: the bands' field, a field of torn edges, and a
        // slow field for which bands glow
        float4 fall_fields(FilmOut i) : SV_Target {
            float r;
            float3 p = fallTunnel(i.uv, r);
            // stretched along the arms of the spiral: streaks
            float3 q = p * float3(1.0, 1.0, 0.45);
            float3 warp = float3(fallFbm(q * 0.9 + 3.1), fallFbm(q * 0.9 + 8.4), fallFbm(q * 0.9 + 1.7)) - 0.5;
            float bands = fallFbm(q * 1.1 + warp * 1.6);
            float torn = fallNoise(p * float3(4.5, 4.5, 2.2) + warp * 3.0);
            float glow = fallNoise(p * float3(0.7, 0.7, 0.3) + 11.0);
            // fine streaks drawn out along the arms, like brush hairs or motion
            float hairs = fallNoise(p * float3(7.0, 7.0, 0.55) + warp * 1.5) * 0.6 + fallNoise(p * float3(15.0, 15.0, 1.1)) * 0.4;
            return float4(bands, torn, glow, hairs);
        }

        Texture2D fields : register(t0);
        SamplerState fs : register(s0);

        float4 fall_fragment(FilmOut i) : SV_Target {
            float r;
            float3 p = fallTunnel(i.uv, r);
            float flare = b.x * b.w;
            // the walls rush past: near the edges (close to us) their marks are smeared along the fall
            float2 toCentre = c.xy - i.uv;
            float4 f = fields.Sample(fs, i.uv) * 0.4 + fields.Sample(fs, i.uv + toCentre * 0.05) * 0.35
                     + fields.Sample(fs, i.uv + toCentre * 0.1) * 0.25;
            // the bands cut sharp far off and softer close by, with torn edges: ink, navy, deep blue, steel, white
            float v = f.x + (f.y - 0.5) * 0.16;
            float w = max(fwidth(v), 1e-4) * 0.8 + r * 0.035;
            float3 ink = float3(0.002, 0.004, 0.012), navy = float3(0.006, 0.016, 0.055), deep = float3(0.02, 0.05, 0.16);
            float3 steel = float3(0.12, 0.22, 0.48), white = float3(1.0, 1.08, 1.25);
            float3 col = ink;
            col = lerp(col, navy, smoothstep(0.38 - w, 0.38 + w, v));
            col = lerp(col, deep, smoothstep(0.47 - w, 0.47 + w, v));
            col = lerp(col, steel, smoothstep(0.56 - w, 0.56 + w, v) * (0.5 + 0.5 * f.z));
            col = lerp(col, white, smoothstep(0.6 - w, 0.6 + w, v) * smoothstep(0.3, 0.65, f.z));
            // inside each band, streaks drawn out along the arms
            col *= 0.55 + 0.9 * smoothstep(0.25, 0.8, f.w);
            // the throat's ribs: rings evenly spaced down the hole, so closer together the deeper they are, coming
            // up past us as we fall
            float depth = log(r) * 1.7 + a.z * 1.55;
            float rib = 0.5 + 0.5 * cos(depth * 6.2831853);
            col *= lerp(1.0, 0.5 + 0.8 * rib * rib, smoothstep(0.1, 0.22, r) * smoothstep(0.8, 0.3, r));
            // light: the walls are lit most around the hole's throat, where a light shines up out of it (it flares
            // on a kick); out at the edges they fall dark
            // (16.11.2026: the Mac's `pow(x, 2.0)` written as x · x: inside the throat x is negative, where HLSL's
            // pow, an exp2 of a log2, may give NaN; Metal's compiler squares it — the preview's bright middle)
            float th = (r - 0.14) / 0.09;
            float throat = exp(-th * th);
            float lit = 0.4 + 1.0 * smoothstep(0.95, 0.15, r) + throat * (2.4 + 2.8 * flare);
            col = col * lit + float3(0.5, 0.66, 1.0) * throat * (0.22 + 0.4 * flare);
            // and down in the throat the walls go on winding in, smaller and smaller, into the dark: no bottom
            col *= smoothstep(0.015, 0.11, r);
            col += float3(0.02, 0.05, 0.16) * smoothstep(0.1, 0.0, r) * smoothstep(0.0, 0.03, r);
            // sparks streaking past: one at most in each cell of the tunnel, drawn out along the fall, longer the
            // closer they come
            float around = atan2(p.y, p.x);
            float many = 0.76 - 0.12 * b.z * b.w;
            [unroll] for (int layer = 0; layer < 2; layer++) {
                float2 cell = float2(around * (9.0 + 8.0 * float(layer)), p.z * (2.2 + 1.3 * float(layer)) + 0.37 * float(layer));
                int2 ic = int2(floor(cell));
                float lucky = fallHash(int3(ic, 7 + layer * 11));
                float2 at = float2(fallHash(int3(ic, 3 + layer * 11)), fallHash(int3(ic, 5 + layer * 11))) * 0.8 + 0.1;
                float2 off = frac(cell) - at;
                float streak = exp(-off.x * off.x * 1100.0 * r - off.y * off.y * 22.0);
                col += float3(0.7, 0.85, 1.0) * streak * step(many, lucky) * (0.5 + 1.1 * lucky) * smoothstep(0.08, 0.25, r)
                     * (layer == 0 ? 1.0 : 0.6);
            }
            return float4(col, 1.0);
        }

        // the astronaut: LiveModel's vertices, three float4 each (position, normal, texture place)
        StructuredBuffer<float4> vertices : register(t0);
        cbuffer FallModelU : register(b1) {
            float4x4 viewProjection;
            float4x4 model;
            float4 light;   // flare, aspect, vanishing point
            float4 core;    // the light's direction, top
        };
        struct FallOut {
            float4 position : SV_Position;
            float3 normal : TEXCOORD0;
            float3 world : TEXCOORD1;
            float2 uv : TEXCOORD2;
        };
        FallOut fall_model_vertex(uint vid : SV_VertexID) {
            float4 position = vertices[vid * 3], normal = vertices[vid * 3 + 1], uv = vertices[vid * 3 + 2];
            float4 world = mul(model, float4(position.xyz, 1.0));
            FallOut o;
            o.position = mul(viewProjection, world);
            o.world = world.xyz;
            o.normal = normalize(mul(model, float4(normal.xyz, 0.0)).xyz);
            o.uv = uv.xy;
            return o;
        }

        Texture2D tex : register(t0);
        Texture2D bumps : register(t1);

        float4 fall_model_fragment(FallOut i) : SV_Target {
            float3 albedo = tex.Sample(fs, i.uv).rgb;
            // the suit's own colours mostly drained, so it stays white and blue in the blue light
            albedo = lerp(dot(albedo, float3(0.3, 0.55, 0.15)).xxx, albedo, 0.3);
            albedo = pow(albedo, 2.2);
            // the fabric's folds from its normal map, set on the surface by how its texture runs across the screen
            float3 n = normalize(i.normal);
            float3 dp1 = ddx(i.world), dp2 = ddy(i.world);
            float2 duv1 = ddx(i.uv), duv2 = ddy(i.uv);
            float3 dp2perp = cross(dp2, n), dp1perp = cross(n, dp1);
            float3 T = dp2perp * duv1.x + dp1perp * duv2.x;
            float3 B = dp2perp * duv1.y + dp1perp * duv2.y;
            float invmax = rsqrt(max(max(dot(T, T), dot(B, B)), 1e-12));
            float3 tn = bumps.Sample(fs, i.uv).xyz * 2.0 - 1.0;
            n = normalize(T * invmax * tn.x + B * invmax * tn.y + n * tn.z);
            float3 v = normalize(-i.world);
            float flare = light.x;
            // lit from the light ahead (behind it, from where we look), by the blue tunnel all round, and a little
            // from in front, so the suit reads
            float3 toCore = core.xyz;
            float back = saturate(dot(n, toCore));
            float rim = pow(1.0 - saturate(dot(n, v)), 2.5);
            float3 ambient = lerp(float3(0.03, 0.07, 0.22), float3(0.12, 0.22, 0.5), saturate(n.y * 0.5 + 0.5));
            float3 front = float3(0.7, 0.8, 1.0) * (0.3 + 0.7 * saturate(dot(n, normalize(float3(0.3, 0.5, 1.0)))));
            float3 lightSum = ambient + front * 0.75 + float3(0.9, 0.95, 1.0) * back * (1.2 + 1.5 * flare);
            float3 col = albedo * lightSum;
            col += float3(0.55, 0.75, 1.0) * rim * (0.6 + 0.8 * back + 0.6 * flare);
            // a sheen on the visor and the suit's smooth parts
            float3 h = normalize(toCore + v);
            col += float3(0.8, 0.9, 1.0) * pow(saturate(dot(n, h)), 40.0) * 0.6 * (1.0 + flare);
            return float4(col, 1.0);
        }
        """;
}
