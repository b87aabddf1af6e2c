/*
 * Serves as the base for scenes that fill the screen with a loaded painting and draw the music
 * over it. Shared holds HLSL helpers for a subclass's shader: fitting the picture to the screen
 * and back, inverting the film's tone curve and twinkling the picture's stars. The constructor
 * compiles film_fullscreen and a named pixel entry from the subclass's source, then loads the
 * picture or falls back to a one-pixel dark texture at 16:9. A subclass fills its own constant
 * buffer and hands it to DrawPicture, which binds everything and draws one fullscreen triangle.
 */
using System.Numerics;
using Needle.Live;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Needle.Rendering.Live.Scenes;

/// <summary>
/// A scene built on a painting: the picture fills the screen, and each scene draws the music over it.
/// </summary>
public abstract class LivePainting : LiveScene
{
    // the shader code the painting scenes share: fitting the picture to the screen and back, undoing the
    // film's curve, and the picture's twinkling stars
    public const string Shared = @"Texture2D pic : register(t0);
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
";

    /// <summary>
    /// Either the loaded picture's view or a view over empty; subclasses bind it through
    /// DrawPicture.
    /// </summary>
    protected ID3D11ShaderResourceView Picture { get; }
    /// <summary>
    /// Passed to painting_window as picture. For example, a 16:9 screen (1.778) showing a 1.5
    /// picture gets size (1, 1.5 / 1.778 ≈ 0.844): the full width and about 84% of the height, cut
    /// at the top and bottom.
    /// </summary>
    protected float PictureAspect { get; }
    readonly ID3D11VertexShader vertex;
    readonly ID3D11PixelShader pixel;
    /// <summary>
    /// Non-null only for the fallback slot; it and the view over it are released in Dispose.
    /// </summary>
    readonly ID3D11Texture2D? empty;

    /// <summary>
    /// The source must itself provide film_fullscreen and the entry function, and pic and ps at t0
    /// and s0 if it uses Shared.
    /// </summary>
    protected LivePainting(LiveGpu gpu, string unit, string file, string source, string entry) : base(gpu)
    {
        vertex = gpu.Vertex(unit, source, "film_fullscreen");
        pixel = gpu.Pixel(unit, source, entry);
        // Null when the picture cannot be had, which leads to the fallback below.
        LiveTexture? picture = gpu.Picture(file);
        if (picture is not null)
        {
            Picture = picture.View;
            PictureAspect = (float)picture.Width / picture.Height;
        }
        else
        {
            // no picture: a plain dark slot (then the film alone shows, and the call keeps its shape)
            empty = gpu.Device.CreateTexture2D(new byte[] { 4, 6, 12, 255 }, Format.R8G8B8A8_UNorm, 1, 1, 1, 1,
                BindFlags.ShaderResource);
            Picture = gpu.Device.CreateShaderResourceView(empty);
            // A 16:9 aspect makes painting_window show the whole one-pixel slot on a 16:9 screen,
            // and any crop of a uniform colour looks the same.
            PictureAspect = 16f / 9;
        }
    }

    // the picture is drawn over a little of itself: a touch of mist, and grain
    public override FilmLook Look => new(0.45f, 0.5f, 0f, 0.12f, 0.008f,
        1, 1, 0.6f);
    public override bool UsesMultisampling => false;

    /// <summary>
    /// The caller fills and passes its own constant buffer, bound at b0 for the pixel stage only.
    /// The picture goes to t0 and the sampler to s0, the registers Shared declares for pic and ps.
    /// </summary>
    protected void DrawPicture(in LiveDraw d, ID3D11Buffer uniforms)
    {
        ID3D11DeviceContext context = d.Context;
        context.VSSetShader(vertex);
        context.PSSetShader(pixel);
        context.PSSetConstantBuffer(0, uniforms);
        context.PSSetShaderResource(0, Picture);
        // painting_stars samples mip 4 through this sampler, so its mips are what make the blur
        // that stars are compared against.
        context.PSSetSampler(0, Gpu.Mip);
        // One fullscreen triangle from SV_VertexID, with no vertex buffer.
        context.Draw(3, 0);
    }

    /// <summary>
    /// Picture is released only when it is the view made here over empty; a loaded picture's view
    /// is left to whatever loaded it.
    /// </summary>
    public override void Dispose()
    {
        if (empty is not null)
        {
            Picture.Dispose();
            empty.Dispose();
        }
        base.Dispose();
    }
}
