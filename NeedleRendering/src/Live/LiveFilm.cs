/*
 * Renders a LiveScene into a half-float HDR texture, multisampled when the scene asks and the
 * device allows, then resolves it to a single-sample scene texture. It then builds five
 * successively halved blur levels with a five-tap downsample shader and composites everything onto
 * the caller's render target. The composite step blends the sharp scene with the blur levels, adds
 * glow and applies exposure, the ACES curve, saturation, vignette and grain. Frame drives the
 * whole sequence each call, and Prepare rebuilds the textures only when size, sample count or
 * depth needs change. Release and Trim drop them, so the next Frame recreates them; the shaders
 * and two constant buffers are made once and shared by every frame.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using DxFormat = Vortice.DXGI.Format;

namespace Needle.Rendering.Live;

/// <summary>
/// Draws a scene in MSAA into an HDR target and gives it its film look: a stack of soft blurs, so the
/// band of the picture the scene focuses on stays sharp and everything above and below it falls away.
///
/// Everything that's brighter than white also spills a little glow around it: the brightest parts of
/// the wider blurs are added back, widened by having been blurred.
///
/// Downsampling takes the centre of the texel plus its four diagonal neighbours — the dual-filter
/// pass.
/// </summary>
public sealed class LiveFilm : IDisposable
{
    /// <summary>
    /// Every colour target uses this 8-byte-per-texel format, which is why Bytes multiplies by 8.
    /// </summary>
    const DxFormat Hdr = DxFormat.R16G16B16A16_Float;

    readonly LiveGpu gpu;
    readonly ID3D11VertexShader fullscreen;
    readonly ID3D11PixelShader downsample, composite;
    readonly ID3D11Buffer texel, film;

    /// <summary>
    /// Records what the current targets were built for; Release zeroes them so Prepare's comparison
    /// fails and everything is rebuilt.
    /// </summary>
    int width, height, samples;
    /// <summary>
    /// Stays set until Release, so a scene without depth can reuse targets that have it, while a
    /// scene needing depth forces a rebuild when none exists.
    /// </summary>
    bool depthMade;
    ID3D11Texture2D? msaa, depth, scene;
    ID3D11RenderTargetView? msaaTarget, sceneTarget;
    ID3D11DepthStencilView? depthView;
    ID3D11ShaderResourceView? sceneView;
    /// <summary>
    /// Level l is the size shifted right by l+1, clamped to 1: 1920x1080 gives 960x540, 480x270,
    /// 240x135, 120x67 and 60x33.
    /// </summary>
    readonly ID3D11Texture2D?[] levels = new ID3D11Texture2D?[5];
    readonly ID3D11RenderTargetView?[] levelTargets = new ID3D11RenderTargetView?[5];
    readonly ID3D11ShaderResourceView?[] levelViews = new ID3D11ShaderResourceView?[5];
    /// <summary>
    /// Maps each clamped requested count to the count found, so the device is queried once per
    /// request.
    /// </summary>
    readonly Dictionary<int, int> supported = new();

    public LiveFilm(LiveGpu gpu)
    {
        this.gpu = gpu;

        // The vertex shader turns vertex ids 0, 1, 2 into clip positions (-1,-1), (3,-1) and
        // (-1,3), one triangle covering the screen, with uv's y flipped. The downsample weights
        // the centre 4 and each diagonal 1, divided by 8. In the composite, softness example:
        // focus 0.5, softness 1, uv.y 0.9 gives smoothstep 0.741, so the result is fully level 1
        // blended 48% toward level 2. Vignette darkens corners by up to 0.9 times the vignette
        // strength, because a corner's dot(q,q) is 0.5.
        const string source = """
            struct FilmOut { float4 position : SV_Position; float2 uv : TEXCOORD0; };

            FilmOut film_fullscreen(uint vid : SV_VertexID) {
                float2 p = float2((vid << 1) & 2, vid & 2);
                FilmOut o;
                o.position = float4(p * 2.0 - 1.0, 0.0, 1.0);
                o.uv = float2(p.x, 1.0 - p.y);
                return o;
            }
            Texture2D src : register(t0);
            SamplerState s : register(s0);
            cbuffer Texel : register(b0) { float4 texel; };

            // dual-filter halving: the middle and four diagonal neighbours a texel out
            float4 film_downsample(FilmOut i) : SV_Target {
                float2 o = texel.xy;
                float4 c = src.Sample(s, i.uv) * 4.0;
                c += src.Sample(s, i.uv + float2(-o.x, -o.y));
                c += src.Sample(s, i.uv + float2( o.x, -o.y));
                c += src.Sample(s, i.uv + float2(-o.x,  o.y));
                c += src.Sample(s, i.uv + float2( o.x,  o.y));
                return c / 8.0;
            }

            Texture2D l1 : register(t1);
            Texture2D l2 : register(t2);
            Texture2D l3 : register(t3);
            Texture2D l4 : register(t4);
            Texture2D l5 : register(t5);
            cbuffer Film : register(b1) {
                float4 fa;     // time, glow strength, focus band's centre (0 top … 1 bottom), how soft away from it
                float4 fb;     // vignette, grain, exposure, saturation
                float4 fsize;  // width, height, how far above white glow starts
            };

            float filmHash(float2 p) {
                p = frac(p * float2(443.897, 441.423));
                p += dot(p, p.yx + 19.19);
                return frac((p.x + p.y) * p.x);
            }

            float3 aces(float3 x) {
                const float a = 2.51, b = 0.03, c = 2.43, d = 0.59, e = 0.14;
                return saturate((x * (a * x + b)) / (x * (c * x + d) + e));
            }

            float4 film_composite(FilmOut i) : SV_Target {
                float2 uv = i.uv;
                float3 sharp = src.Sample(s, uv).rgb;
                float3 soft1 = l1.Sample(s, uv).rgb, soft2 = l2.Sample(s, uv).rgb;
                // like a lens focused on the middle band: softer above and below it
                float away = smoothstep(0.1, 0.55, abs(uv.y - fa.z)) * fa.w;
                float3 colour = lerp(sharp, soft1, saturate(away * 2.0));
                colour = lerp(colour, soft2, saturate(away * 2.0 - 1.0));
                // glow: what's brighter than white spills light around it, wide and soft
                // (a bright, pale scene lifts where glow starts, so only its brightest things glow: fsize.z)
                float from = fsize.z;
                float3 glow = max(l2.Sample(s, uv).rgb - 0.9 - from, 0.0) * 0.35
                            + max(l3.Sample(s, uv).rgb - 0.8 - from, 0.0) * 0.55
                            + max(l4.Sample(s, uv).rgb - 0.7 - from, 0.0) * 0.8
                            + max(l5.Sample(s, uv).rgb - 0.6 - from, 0.0) * 1.0;
                colour += glow * fa.y;
                colour = aces(colour * fb.z);
                float luma = dot(colour, float3(0.2126, 0.7152, 0.0722));
                colour = max(lerp(float3(luma, luma, luma), colour, fb.w), 0.0);
                float2 q = uv - 0.5;
                colour *= 1.0 - fb.x * dot(q, q) * 1.8;
                colour += (filmHash(uv * fsize.xy + fa.x * 61.0) - 0.5) * fb.y;
                return float4(colour, 1.0);
            }

            // a scene that couldn't be made (or isn't ported yet): a plain dark backdrop, faintly lit in the middle
            float4 film_backdrop(FilmOut i) : SV_Target {
                float2 q = i.uv - float2(0.5, 0.45);
                float glow = exp(-dot(q, q) * 5.0) * 0.05;
                return float4(float3(0.5, 0.6, 0.8) * glow + 0.006, 1.0);
            }
            """;

        // All three shaders come from the one source string; the entry-point name picks the
        // function.
        fullscreen = gpu.Vertex("film", source, "film_fullscreen");
        downsample = gpu.Pixel("film", source, "film_downsample");
        composite = gpu.Pixel("film", source, "film_composite");

        // Holds one Vector4 whose xy is one texel of the level being read.
        texel = gpu.Constants<Vector4>();
        // Sized from FilmBlock, whose three Vector4s line up with fa, fb and fsize in cbuffer
        // Film.
        film = gpu.Constants<FilmBlock>();
    }

    /// <summary>Largest number of MSAA samples the device takes for this format, at most <paramref name="wanted"/>.</summary>
    public int Supported(int wanted)
    {
        // Out-of-range requests become 1 to 8 before the cache lookup, so 0 and 12 share entries
        // with 1 and 8.
        wanted = Math.Clamp(wanted, 1, 8);
        if (supported.TryGetValue(wanted, out int found)) return found;
        int result = 1;
        // Tries the request, then halves it: 8, 4, 2; a request of 6 tries 6 then 3, and returns 1
        // if neither has quality levels.
        for (int s = wanted; s > 1; s /= 2)
        {
            try
            {
                // Zero quality levels means the format cannot be multisampled at that count.
                if (gpu.Device.CheckMultisampleQualityLevels(Hdr, (uint)s) > 0)
                {
                    // Stops at the first count that works; that count is the largest tried.
                    result = s;
                    break;
                }
            }
            catch (SharpGen.Runtime.SharpGenException) { }
        }
        supported[wanted] = result;
        return result;
    }

    /// <summary>Releases the targets; they are made again on the next frame.</summary>
    public void Trim() => Release();

    void Prepare(int w, int h, int s, bool wantDepth)
    {
        // Reuses the current targets when nothing relevant changed.
        if (w == width && h == height && s == samples && sceneTarget != null && (!wantDepth || depthMade)) return;
        // Disposes every old texture and view before new ones are made at the new size.
        Release();
        ID3D11Device device = gpu.Device;

        // The multisampled colour texture exists only when more than one sample is used; otherwise
        // the scene texture is drawn into directly.
        if (s > 1)
        {
            msaa = device.CreateTexture2D(new Texture2DDescription(Hdr, (uint)w, (uint)h, 1, 1, BindFlags.RenderTarget, ResourceUsage.Default, 0, (uint)s, 0, ResourceOptionFlags.None));
            msaaTarget = device.CreateRenderTargetView(msaa);
        }
        if (wantDepth)
        {
            // Depth gets the same sample count as the colour target it is bound with.
            depth = device.CreateTexture2D(new Texture2DDescription(DxFormat.D32_Float, (uint)w, (uint)h, 1, 1, BindFlags.DepthStencil, ResourceUsage.Default, 0, (uint)s, 0, ResourceOptionFlags.None));
            depthView = device.CreateDepthStencilView(depth);
            depthMade = true;
        }

        // Single-sample and shader-readable, so it can feed both the downsample and the composite.
        scene = device.CreateTexture2D(new Texture2DDescription(Hdr, (uint)w, (uint)h, 1, 1, BindFlags.RenderTarget | BindFlags.ShaderResource, ResourceUsage.Default, 0, 1, 0, ResourceOptionFlags.None));
        sceneTarget = device.CreateRenderTargetView(scene);
        sceneView = device.CreateShaderResourceView(scene);

        for (int l = 0; l < 5; l++)
        {
            int lw = Math.Max(1, w >> (l + 1)), lh = Math.Max(1, h >> (l + 1));
            levels[l] = device.CreateTexture2D(new Texture2DDescription(Hdr, (uint)lw, (uint)lh, 1, 1, BindFlags.RenderTarget | BindFlags.ShaderResource, ResourceUsage.Default, 0, 1, 0, ResourceOptionFlags.None));
            levelTargets[l] = device.CreateRenderTargetView(levels[l]);
            levelViews[l] = device.CreateShaderResourceView(levels[l]);
        }

        width = w;
        height = h;
        samples = s;
    }

    /// <summary>
    /// Draws the scene into the HDR scene, then carries it down the stack of blurs and
    /// composites it onto <paramref name="target"/>. The film is <paramref name="drawWidth"/> by
    /// <paramref name="drawHeight"/> texels, but the camera's aspect comes from the target's size.
    /// </summary>
    public void Frame(LiveScene field, ID3D11RenderTargetView target, int targetWidth, int targetHeight,
                      int drawWidth, int drawHeight, int wantedSamples)
    {
        FilmLook look = field.Look;
        int s = field.UsesMultisampling ? Supported(wantedSamples) : 1;
        // Clamps the film to at least 16x16 texels, so each level stays at least 1 texel wide.
        Prepare(Math.Max(16, drawWidth), Math.Max(16, drawHeight), s, field.UsesDepth);
        ID3D11DeviceContext c = gpu.Context;

        // Starts from a blank pipeline so bindings from earlier work do not reach the scene's
        // draw.
        c.ClearState();
        Common(c);
        ID3D11RenderTargetView view = s > 1 ? msaaTarget! : sceneTarget!;
        ID3D11DepthStencilView? depth = field.UsesDepth ? depthView : null;
        c.OMSetRenderTargets(view, depth);
        c.RSSetViewport(new Viewport(0, 0, width, height));
        c.ClearRenderTargetView(view, new Color4(field.Clear.X, field.Clear.Y, field.Clear.Z, 1));
        if (depth != null) c.ClearDepthStencilView(depth, DepthStencilClearFlags.Depth, 1, 0);

        // Uses the target's proportions, not the draw size, so the film can be scaled without
        // distorting the camera.
        float aspect = (float)targetWidth / Math.Max(targetHeight, 1);
        field.Draw(new LiveDraw(gpu, c, aspect, width, height, s, view, depth));
        // Drops whatever the scene bound before the post-processing passes start.
        c.ClearState();

        // Shaders read the texture as a plain Texture2D, so multisampled pixels are first averaged
        // into the scene texture.
        if (s > 1) c.ResolveSubresource(scene!, 0, msaa!, 0, Hdr);

        // the stack: each level is the one above it, halved
        Common(c);
        c.VSSetShader(fullscreen);
        c.PSSetShader(downsample);
        c.PSSetSampler(0, gpu.Linear);

        // The first pass reads the full-size scene; each later pass reads the level written just
        // before it.
        ID3D11ShaderResourceView? source = sceneView;
        int sourceWidth = width, sourceHeight = height;
        for (int l = 0; l < 5; l++)
        {
            int lw = Math.Max(1, width >> (l + 1)), lh = Math.Max(1, height >> (l + 1));
            // The offset is one texel of the source, not the destination, so the taps land on the
            // source's diagonal neighbours.
            gpu.Set(texel, new Vector4(1f / sourceWidth, 1f / sourceHeight, 0, 0));
            c.PSSetConstantBuffer(0, texel);
            c.OMSetRenderTargets(levelTargets[l]!, (ID3D11DepthStencilView?)null);
            c.RSSetViewport(new Viewport(0, 0, lw, lh));
            c.PSSetShaderResource(0, source);
            c.Draw(3, 0);
            // Clears the input slot, so a texture is not left bound as input while a later pass
            // binds it as output.
            c.PSSetShaderResource(0, null);
            source = levelViews[l];
            sourceWidth = lw;
            sourceHeight = lh;
        }

        // composited onto the target
        c.OMSetRenderTargets(target, (ID3D11DepthStencilView?)null);
        c.RSSetViewport(new Viewport(0, 0, targetWidth, targetHeight));
        c.PSSetShader(composite);
        // Keeps the grain seed within 16 units of zero, so the grain pattern repeats every 16 time
        // units.
        float time = field.Time % 16;
        gpu.Set(film, new FilmBlock
        {
            A = new Vector4(time, look.Glow, look.Focus, look.Softness),
            B = new Vector4(look.Vignette, look.Grain, look.Exposure, look.Saturation),
            Size = new Vector4(targetWidth, targetHeight, look.GlowFrom, 0),
        });
        c.PSSetConstantBuffer(1, film);
        c.PSSetShaderResource(0, sceneView);
        for (int l = 0; l < 5; l++) c.PSSetShaderResource((uint)(l + 1), levelViews[l]);
        c.Draw(3, 0);
        // Unbinds the scene and all five levels, so next frame's passes can write to them again.
        for (uint i = 0; i < 6; i++) c.PSSetShaderResource(i, null);
        c.OMSetRenderTargets((ID3D11RenderTargetView?)null, (ID3D11DepthStencilView?)null);
    }

    /// <summary>
    /// No input layout is needed because the vertex shader builds positions from vertex ids. With
    /// culling off, the triangle's winding does not matter.
    /// </summary>
    void Common(ID3D11DeviceContext c)
    {
        c.RSSetState(gpu.CullNone);
        c.OMSetBlendState(gpu.Opaque);
        c.OMSetDepthStencilState(gpu.DepthOff, 0);
        c.IASetInputLayout(null);
        c.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
    }

    /// <summary>What this film's targets add up to, in bytes.</summary>
    public long Bytes => (long)width * height * 8 * (1 + (samples > 1 ? samples : 0))
             + (depthMade ? (long)width * height * 4 * samples : 0)
             + (long)width * height * 8 / 3;

    void Release()
    {
        // Each view is disposed before the texture it views.
        foreach (IDisposable? d in new IDisposable?[] { msaaTarget, msaa, depthView, depth, sceneView, sceneTarget, scene })
            d?.Dispose();
        msaaTarget = null;
        msaa = null;
        depthView = null;
        depth = null;
        sceneView = null;
        sceneTarget = null;
        scene = null;
        depthMade = false;
        for (int i = 0; i < 5; i++)
        {
            levelViews[i]?.Dispose();
            levelTargets[i]?.Dispose();
            levels[i]?.Dispose();
            levelViews[i] = null;
            levelTargets[i] = null;
            levels[i] = null;
        }
        // Zero sizes make the next Prepare rebuild even at an unchanged size.
        width = height = samples = 0;
    }

    public void Dispose()
    {
        Release();
        texel.Dispose();
        film.Dispose();
    }

    /// <summary>
    /// Sequential layout keeps A, B and Size in the order the shader's Film buffer reads them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct FilmBlock
    {
        public Vector4 A, B, Size;
    }
}
