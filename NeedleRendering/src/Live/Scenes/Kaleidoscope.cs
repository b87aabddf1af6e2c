using System;
using System.Numerics;
using Needle.Diagnostics;
using Needle.Live;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

using ID3D11Buffer = Vortice.Direct3D11.ID3D11Buffer;

namespace Needle.Rendering.Live.Scenes;

/// <summary>
/// A kaleidoscope: the cover's picture, folded by six mirror pairs, at three distances — the near layer sharp
/// in the middle (read with a cubic filter and a little unsharp masking), a middle layer round it and a far
/// one, large and soft, at the corners, each turning, tumbling and drifting at its own pace. The cover is run
/// backwards through the film's curve first, so it comes out on the screen in its own colours; glints flash on
/// its brightest points, and a round eyepiece darkens the corners. When a song changes, the new cover blooms
/// out from the middle over the old one. On a beat the pictures spring in a little and the spin quickens for
/// a moment. When no cover could be got, it's a construction of coloured glass in the palette's colours,
/// drawn once into a texture (again when the palette changes) and turned like a cover.
/// </summary>
public sealed class Kaleidoscope : LiveScene
{
    /// <summary>
    /// Side of the drawn construction's square texture. The plain shader assumes a pixel is 1/1024
    /// of it, so the two must change together.
    /// </summary>
    private const int PlainSide = 1024;

    /// <summary>
    /// Seconds for one bloom. The shader's edge is swap × 1.75 − 0.3, so at swap 1 the new cover
    /// covers everything out to about 1.45 screen heights from the middle, past any corner.
    /// </summary>
    private const float SwapTime = 2.6f; // the cover's bloom from the middle replacing the old one

    private readonly ID3D11VertexShader vertex;
    private readonly ID3D11PixelShader pixel;
    private readonly ID3D11PixelShader plainPixel;
    private readonly ID3D11Buffer uniforms;
    private readonly ID3D11SamplerState mirror;

    private readonly ID3D11Texture2D plainTexture;
    private readonly ID3D11RenderTargetView plainTarget;
    private readonly ID3D11ShaderResourceView plainView;
    /// <summary>
    /// Starts true so the construction is drawn on its first showing. It is set again on every
    /// palette change.
    /// </summary>
    private bool plainStale = true;

    private Picture shown;
    private Picture? leaving;
    /// <summary>
    /// At 1 no bloom is running and the old picture is neither read nor kept.
    /// </summary>
    private float swap = 1; // 0…1: how far the new cover has bloomed

    /// <summary>
    /// Stays false until the first Step. Until then a cover change swaps at once, since nothing has
    /// been on screen to bloom from.
    /// </summary>
    private bool stepped;
    private LivePalette palette = LivePalette.Plain;
    private LivePalette paletteNow = LivePalette.Plain;
    /// <summary>
    /// Seconds of scene time, scaled by Speed. It is wrapped in Step so it stays a small double.
    /// </summary>
    private double clock;

    private float bass, bassAverage, middle, top; // the levels followed, and the bass's slow average
    private float flare, breath, sinceTap = 10;   // the kick's flare, the volume's swell, the time since the last tap
    private float zoom, zoomSpeed, spin;          // the tap's spring, and the spin it leaves
    /// <summary>
    /// The last beat count seen. A beat is a change in the counter, not its value.
    /// </summary>
    private int beats;

    // the three layers' turns (as seen from the front), tumbles (toward and away) and drifts, each at its own pace
    private static readonly double[] TurnRate = [0.021, -0.013, 0.008]; // radians a second, at speed 1
    /// <summary>
    /// Each layer has its own rate and sign, so the three never line up into one rigid picture.
    /// </summary>
    private static readonly double[] TumbleRate = [-0.034, 0.027, -0.019];
    /// <summary>
    /// Periods in seconds at speed 1. They are different odd numbers so the drifts rarely repeat
    /// together.
    /// </summary>
    private static readonly double[] DriftA = [131, 149, 167]; // seconds for each drift's full circle
    private static readonly double[] DriftB = [97, 113, 103];
    /// <summary>
    /// The middle layer takes the tap's spin backwards and the far layer only a little of it, so a
    /// beat twists the layers against each other.
    /// </summary>
    private static readonly double[] SpinShare = [1.0, -0.6, 0.3]; // how much of the shared spin goes into each layer's turn
    /// <summary>
    /// Phases in radians, advanced in Step and wrapped to one turn.
    /// </summary>
    private readonly double[] turn = new double[3], tumble = new double[3], driftA = new double[3], driftB = new double[3];

    /// <summary>
    /// Laid out as sixteen float4s, in the order of the shader's KalU cbuffer. Fields must not be
    /// reordered or resized without changing the shader to match.
    /// </summary>
    private struct Uniforms
    {
        public Vector4 View;   // aspect, clock (seconds, 0…4096), reaction, screen height in pixels
        public Vector4 Music;  // zoom, breathing, middle, top
        public Vector4 Near;   // yaw, tumble, scale, mirrors (layer 0: in focus)
        public Vector4 NearAt; // drift x, y, blur, light
        public Vector4 Mid;    // yaw, tumble, scale, mirrors (layer 1)
        public Vector4 MidAt;  // drift x, y, blur (more with distance), light
        public Vector4 Far;    // yaw, tumble, scale, mirrors (layer 2)
        public Vector4 FarAt;  // drift x, y, blur, light
        public Vector4 Heart;  // where the cover's main pieces are, and how spread out they are (x, y, spread x, spread y)
        public Vector4 HeartOld; // the same, of the cover leaving the middle
        public Vector4 Zoom;   // zoom, the leaving cover's zoom, the new one's size (texels across), the old one's
        public Vector4 Swap;   // swap (0…1), new cover's extra mip over the screen's, leaving cover's extra mip over the screen's, unused
        public Vector4 Deep, Base, Second, Light;
    }

    /// <summary>How one cover sits on the chip: what it shows, how big and where its main pieces are.</summary>
    private sealed class Picture(ID3D11Texture2D? texture, ID3D11ShaderResourceView view, int side, Artwork? cover,
                                 Vector4 heart, float zoom) : IDisposable
    {
        /// <summary>Its main pieces, found cheaply when this cover is put on the chip: where, and how spread out
        /// (both in 0…1, image-x then image-y).</summary>
        public Vector4 Heart { get; } = heart;

        /// <summary>How far to look in on this cover (0.5…0.9, from how busy it is).</summary>
        public float Zoom { get; } = zoom;

        private readonly ID3D11Texture2D? texture = texture; // null when it's the drawn-once construction, which never goes away

        public ID3D11ShaderResourceView View { get; } = view;
        public int Side { get; } = side;        // texels across its square copy
        public Artwork? Cover { get; } = cover; // whose it is

        /// <summary>
        /// Used to tell a real cover from the plain construction, both when disposing and when
        /// deciding whether the construction needs drawing.
        /// </summary>
        public bool Owned => texture != null; // false for the plain construction, which must not be disposed

        public void Dispose()
        {
            // The plain construction's view belongs to the scene and is disposed in the scene's
            // own Dispose.
            if (texture == null) return;
            View.Dispose();
            texture.Dispose();
        }
    }

    public static LiveScene Make(LiveGpu gpu)
    {
        return new Kaleidoscope(gpu);
    }

    private Kaleidoscope(LiveGpu gpu) : base(gpu)
    {
        // Starting phases differ per layer so the layers don't begin aligned.
        plainStale = true;
        swap = 1;
        for (int i = 0; i < 3; i++) { turn[i] = i * 1.7; tumble[i] = i * 2.3 + 0.4; driftA[i] = i * 2.1; driftB[i] = i * 1.3 + 0.9; }

        const string source = @"struct FilmOut { float4 position : SV_Position; float2 uv : TEXCOORD0; };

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
Texture2D cover : register(t0);
Texture2D before : register(t1);
SamplerState ms : register(s0);

cbuffer KalU : register(b0) {
    float4 view, music, nearL, nearAt, midL, midAt, farL, farAt, heartNew, heartOld, zooms, swap, deep, baseC, secondC, lightC;
};

static const float PI = 3.14159265;

float kal_luma(float3 c) { return dot(c, float3(0.2126, 0.7152, 0.0722)); }

// the film's ACES curve run backwards (LivePainting's painting_unfilm): the cover comes out on the screen in
// its own colours, and what is added after this is light past it
float3 kal_unfilm(float3 c) {
    c = clamp(c, 0.0, 0.985);
    const float a = 2.51, b = 0.03, cc = 2.43, d = 0.59, e = 0.14;
    float3 qa = a - cc * c, qb = b - d * c, qc = -e * c;
    return (-qb + sqrt(qb * qb - 4.0 * qa * qc)) / (2.0 * qa);
}

float2 kal_rot(float2 v, float a) { float c = cos(a), s = sin(a); return float2(c * v.x - s * v.y, s * v.x + c * v.y); }

// a place on the screen (in screen heights from the mirrors' meeting line) as the two mirrors show it: folded
// into the first wedge (`n` mirror pairs round, turned by `turn`), and how many reflections brought it there
float2 kal_fold(float2 p, float n, float turn, out float bounces) {
    float w = PI / n;
    float a = atan2(p.y, p.x) - turn;
    float k = floor(a / w);
    float f = a - k * w;
    float odd = k - 2.0 * floor(k * 0.5);
    f = lerp(f, w - f, odd);
    float m = k - 2.0 * n * floor(k / (2.0 * n));
    bounces = min(m, 2.0 * n - m);
    return length(p) * float2(cos(f), sin(f));
}

// the cover at `uv` with Catmull-Rom's cubic (five bilinear reads, the corners left out: Jimenez's and
// Pettineo's way) — sharper than bilinear where the cover is looked at larger than it is (`size`: its side)
float3 kal_bicubic(Texture2D t, float2 uv, float size) {
    float2 at = uv * size;
    float2 p1 = floor(at - 0.5) + 0.5;
    float2 f = at - p1;
    float2 w0 = f * (-0.5 + f * (1.0 - 0.5 * f));
    float2 w1 = 1.0 + f * f * (-2.5 + 1.5 * f);
    float2 w2 = f * (0.5 + f * (2.0 - 1.5 * f));
    float2 w3 = f * f * (-0.5 + 0.5 * f);
    float2 w12 = w1 + w2;
    float2 p0 = (p1 - 1.0) / size, p3 = (p1 + 2.0) / size, p12 = (p1 + w2 / w12) / size;
    float3 c = t.SampleLevel(ms, float2(p12.x, p0.y), 0.0).rgb * (w12.x * w0.y)
             + t.SampleLevel(ms, float2(p0.x, p12.y), 0.0).rgb * (w0.x * w12.y)
             + t.SampleLevel(ms, p12, 0.0).rgb * (w12.x * w12.y)
             + t.SampleLevel(ms, float2(p3.x, p12.y), 0.0).rgb * (w3.x * w12.y)
             + t.SampleLevel(ms, float2(p12.x, p3.y), 0.0).rgb * (w12.x * w3.y);
    float sum = w12.x * w0.y + w0.x * w12.y + w12.x * w12.y + w3.x * w12.y + w12.x * w3.y;
    return max(c / sum, 0.0);
}

// one layer: the place folded, laid over the cover (turned, scaled, where the cell has drifted to), the cover
// read there — at the mip its scale wants (no screen derivatives: they jump at the mirrors' seams, and a
// hairline of the smallest mip would run along every seam), softer by `blur`
float3 kal_layer(Texture2D t, float2 p, float4 L, float4 at, float4 heart, float zoom, float lodBase, float blur, out float2 q) {
    float bounces;
    float2 f = kal_fold(p, L.w, L.x, bounces);
    float scale = L.z * zoom;
    // (the drift in the layer's own scale, a little less for the further ones: on the screen the far layers
    // move slower than the near one, as further things do)
    q = heart.xy + heart.zw * at.xy * pow(L.z / nearL.z, 1.4) + kal_rot(f, L.y) * scale;
    float lod = max(lodBase + log2(scale) + blur, 0.0);
    float3 c = t.SampleLevel(ms, q, lod).rgb;
    // each reflection loses a little light, as a real mirror's does
    return c * pow(0.972, bounces) * at.w;
}

// the near layer, in focus: as kal_layer, but read with the cubic where the cover is looked at larger than it
// is (most covers are 600–1600 pixels, the screen's height a cover's quarter or less) and a little unsharp
// masking, so its pieces keep their edges
float3 kal_near(Texture2D t, float2 p, float4 heart, float zoom, float lodBase, float size, float blur, out float2 q) {
    float bounces;
    float2 f = kal_fold(p, nearL.w, nearL.x, bounces);
    float scale = nearL.z * zoom;
    q = heart.xy + heart.zw * nearAt.xy + kal_rot(f, nearL.y) * scale;
    float lod = max(lodBase + log2(scale) + blur, 0.0);
    float3 c = t.SampleLevel(ms, q, lod).rgb;
    if (lod < 1.0) c = lerp(kal_bicubic(t, q, size), c, lod);
    c = max(c + (c - t.SampleLevel(ms, q, lod + 1.6).rgb) * 0.3, 0.0);
    return c * pow(0.972, bounces) * nearAt.w;
}

// the three layers of one picture: the far one large and soft, the middle one, the near one sharp
float3 kal_picture(Texture2D t, float4 heart, float zoom, float size, float2 p, float r, float lodBase, out float2 q, out float lightness) {
    float2 qf, qm;
    float3 far = kal_layer(t, p, farL, farAt, heart, zoom, lodBase, farAt.z, qf);
    float3 mid = kal_layer(t, p, midL, midAt, heart, zoom, lodBase, midAt.z + smoothstep(0.5, 1.2, r), qm);
    // (the near layer softens away from the middle, as a lens focused on it would)
    float3 near = kal_near(t, p, heart, zoom, lodBase, size, smoothstep(0.45, 1.15, r) * 1.8, q);
    lightness = kal_luma(near);
    // the near rosette in focus in the middle; round it the middle layer, then the far one at the corners,
    // softer and larger, as a lens focused on the middle sees what lies deeper (26.11.2026: the three laid
    // one over another by their light, the near one hid the others wherever the cover is light, and glass
    // over glass made every cover busy and murky; this way the depth shows on any cover, and the screen's
    // edges — the desktop's icons, its clock — stay calm). The rosette's edge follows its own light (its
    // bright pieces reach further), so it's petals, not a circle
    float3 avg = max(t.SampleLevel(ms, float2(0.5, 0.5), 16.0).rgb, 0.05);
    float petal = 0.16 * (lightness - kal_luma(avg));
    float3 back = lerp(mid, far, smoothstep(0.82, 1.12, r + 0.6 * petal));
    float3 c = lerp(near, back, smoothstep(0.5, 0.78, r + petal));
    // and the far layer is the light behind it all: its colour tints what passes
    return c * lerp(1.0, saturate(far / avg), 0.25);
}

// glints: a few of the near layer's brightest points (brighter than what's round them) flash for a moment,
// each at its own pace — found in the cover's own place, so the mirrors repeat each one as they would a real
// glint in the cell. A point a couple of pixels across whatever the zoom; the film's glow spreads it. The
// flashes' rates are whole turns in the clock's 4096 s, so nothing jumps when it comes round.
float3 kal_glints(Texture2D t, float2 q, float scale, float lodBase, float clock, float lively) {
    const float g = 90.0;
    float2 cq = q * g;
    int2 cell = int2(floor(cq));
    float h = liveHash(cell + int2(911, 37));
    float2 at = (float2(cell) + 0.2 + 0.6 * float2(h, liveHash(cell + int2(13, 771)))) / g;
    float lod = max(lodBase + log2(scale), 0.0);
    float3 here = t.SampleLevel(ms, at, lod).rgb;
    // (only some points can glint at all: a cell of glass has a few facets that catch the light, not every speck)
    if (liveHash(cell + int2(41, 67)) > 0.4) return 0.0;
    float stand = saturate((kal_luma(here) - kal_luma(t.SampleLevel(ms, at, lod + 3.0).rgb)) * 5.0) * smoothstep(0.4, 0.85, kal_luma(here));
    float rate = (6.2831853 / 4096.0) * (700.0 + floor(liveHash(cell + int2(5, 3)) * 1800.0));
    float flash = pow(saturate(sin(clock * rate + h * 50.0)), 24.0);
    float px = scale * g / view.w;
    float d = length(cq - at * g) / max(px * 1.4, 0.02);
    return lerp(here, 1.0, 0.6) * (exp(-d * d) * flash * stand * lively * 3.0);
}

float4 kal_fragment(FilmOut i) : SV_Target {
    float aspect = view.x, clock = view.y, reaction = view.z;
    float2 p = (i.uv - 0.5) * float2(aspect, 1.0);
    float r = length(p);
    float2 q;
    float lightness;
    float3 c = kal_picture(cover, heartNew, zooms.x, zooms.z, p, r, swap.y, q, lightness);
    float fresh = 1.0;
    if (swap.x < 1.0) {
        // the new cover blooms out from the middle over the old one
        float2 q0;
        float l0;
        float3 old = kal_picture(before, heartOld, zooms.y, zooms.w, p, r, swap.z, q0, l0);
        float edge = swap.x * 1.75 - 0.3;
        fresh = smoothstep(edge + 0.3, edge - 0.05, r);
        c = lerp(old, c, fresh);
    }
    // lit from behind, as glass is: the colours a little deeper and richer than a print of the cover, its
    // light parts lighter
    c = saturate(c);
    float l = kal_luma(c);
    c = max(lerp(l, c, 1.18), 0.0);
    c = pow(c, 1.12);
    // the eyepiece's round field: the corners darken into the cover's deep colour
    float2 v = (i.uv - float2(0.515, 0.52)) * float2(aspect, 1.0);
    float field = smoothstep(1.2, 0.3, length(v));
    c = lerp(deep.rgb * 0.35, c, field * 0.85 + 0.15);
    float3 colour = kal_unfilm(c);
    // the light behind the cell, strongest on the axis; a tap brightens it for a moment
    colour *= (0.92 + 0.22 * exp(-r * r * 3.0)) * (1.0 + 0.35 * music.x * reaction);
    // the glass's glints: the top end makes them flash more often and brighter
    colour += kal_glints(cover, q, nearL.z * zooms.x, swap.y, clock, (0.25 + 1.4 * music.w * reaction)) * (field * fresh);
    return float4(colour, 1.0);
}

// THE PLAIN PICTURE (nothing playing), drawn once into a texture and turned like a cover: what a real
// kaleidoscope's cell holds, on its light — shards of coloured glass in the palette's colours (and a few warm
// ones, as a real box of glass has), in two layers whose colours multiply where they overlap, the frosted
// light showing in the gaps; each shard darker at its rim (its edge bends the light away), a bevel catching
// the light along one side, a little thicker here and thinner there; round beads among them, each a lens —
// a dark rim, a bright focus, a small highlight.

float2 kal_hash2(int2 c) { return float2(liveHash(c), liveHash(c + int2(17, 59))); }

// the shards of one layer at `uv` (cells across), as a Voronoi's cells: the nearest shard's id and middle,
// the distance to its border (Quílez's exact border distance) and the way out to it
float kal_shard(float2 uv, int seed, out float id, out float2 middle, out float2 outward) {
    int2 cell = int2(floor(uv));
    float2 f = uv - floor(uv);
    float best = 9.0;
    int2 bc = 0;
    float2 br = 0;
    [unroll] for (int y = -1; y <= 1; y++)
    [unroll] for (int x = -1; x <= 1; x++) {
        int2 c = cell + int2(x, y);
        float2 r = float2(x, y) + 0.1 + 0.8 * kal_hash2(c + seed) - f;
        float d = dot(r, r);
        if (d < best) { best = d; bc = c; br = r; }
    }
    float edge = 9.0;
    outward = float2(1, 0);
    [unroll] for (int y2 = -2; y2 <= 2; y2++)
    [unroll] for (int x2 = -2; x2 <= 2; x2++) {
        int2 c = bc + int2(x2, y2);
        float2 r = float2(c - cell) + 0.1 + 0.8 * kal_hash2(c + seed) - f;
        float2 w = r - br;
        if (dot(w, w) > 1e-5) {
            float e = dot(0.5 * (br + r), normalize(w));
            if (e < edge) { edge = e; outward = normalize(w); }
        }
    }
    id = liveHash(bc + seed + int2(101, 7));
    middle = uv + br;
    return edge;
}

// one layer of shards over the light: what it lets through (rgb) and how much of it is glass (a)
float4 kal_glass(float2 uv, int seed, float gaps, float3 colours[6], float px) {
    float id;
    float2 middle, outward;
    float edge = kal_shard(uv, seed, id, middle, outward);
    if (id < gaps) return float4(1, 1, 1, 0);
    int pick = id < gaps + (1.0 - gaps) * 0.3 ? 0 : id < gaps + (1.0 - gaps) * 0.55 ? 1 : id < gaps + (1.0 - gaps) * 0.72 ? 2
             : id < gaps + (1.0 - gaps) * 0.86 ? 3 : id < gaps + (1.0 - gaps) * 0.94 ? 4 : 5;
    float3 glass = colours[pick];
    float k = frac(id * 13.7);
    // thicker here, thinner there: deeper colour where thicker
    float thick = 0.75 + 0.5 * fbm((uv + k * 31.0) * 2.3);
    glass = pow(saturate(glass), thick * (0.85 + 0.4 * k));
    // the gap between shards (a hair, a pixel at least), the rim that bends the light away, the bevel on the
    // side that faces the light
    float gap = 0.035;
    float cover = smoothstep(gap - px, gap + px, edge);
    float rim = smoothstep(gap, gap + 0.07, edge);
    float bevel = (1.0 - smoothstep(gap + 0.01, gap + 0.06, edge)) * saturate(dot(-outward, normalize(float2(-0.6, -0.8))));
    float3 c = glass * (0.35 + 0.65 * rim) + bevel * 0.55;
    return float4(c, cover);
}

float4 kal_plain(FilmOut i) : SV_Target {
    float px = 1.0 / 1024.0;
    float3 warm = float3(1.0, 0.66, 0.3);
    float3 colours[6] = { baseC.rgb, secondC.rgb, saturate(lightC.rgb * 0.72), lerp(baseC.rgb, secondC.rgb, 0.5), warm, float3(0.95, 0.4, 0.5) };
    // the frosted light behind: milky, a little uneven (not white: the desktop's icons and words stay readable
    // over it, as over the other scenes)
    float3 light = lerp(float3(1, 1, 1), saturate(lightC.rgb), 0.35) * (0.7 + 0.16 * fbm(i.uv * 5.0 + 3.1));
    // two layers of shards, a coarse one and a finer one turned against it; where both lie, their colours
    // multiply, as light through two pieces of glass does
    float4 a = kal_glass(i.uv * 6.0, 0, 0.0, colours, 6.0 * px);
    float2 tuv = float2(i.uv.x * 0.8 - i.uv.y * 0.6, i.uv.x * 0.6 + i.uv.y * 0.8) * 9.5 + 4.2;
    float4 b = kal_glass(tuv, 977, 0.35, colours, 9.5 * px);
    float3 c = light * lerp(1.0, a.rgb, a.a) * lerp(1.0, b.rgb, b.a * 0.85);
    // beads, here and there: clear glass lenses, faintly tinted — a dark rim, the light focused in the middle,
    // a small highlight
    float2 bu = i.uv * 9.0;
    int2 bc = int2(floor(bu));
    float bh = liveHash(bc + int2(311, 5));
    if (bh > 0.84) {
        float2 bat = float2(bc) + 0.3 + 0.4 * float2(liveHash(bc + int2(3, 91)), bh);
        float br = 0.12 + 0.12 * liveHash(bc + int2(77, 13));
        float bd = length(bu - bat) / br;
        float bead = 1.0 - smoothstep(1.0 - 9.0 * px / br, 1.0 + 9.0 * px / br, bd);
        float3 tint = lerp(1.0, colours[int(floor(liveHash(bc + int2(5, 5)) * 5.99))], 0.45);
        float lens = lerp(0.3, 1.1, smoothstep(1.0, 0.4, bd)) + 0.45 * exp(-bd * bd * 5.0);
        float2 hs = bu - bat - float2(-0.35, -0.4) * br;
        float spec = exp(-dot(hs, hs) / (br * br * 0.01));
        // what lies under it, seen through it upside down and smaller: its colours, dimmer
        c = lerp(c, lerp(light, c, 0.5) * tint * lens + spec * 0.7, bead);
    }
    return float4(saturate(c), 1.0);
}";
        // All three entry points are compiled from the same source under one name.
        vertex = gpu.Vertex("kaleidoscope", source, "film_fullscreen");
        pixel = gpu.Pixel("kaleidoscope", source, "kal_fragment");
        plainPixel = gpu.Pixel("kaleidoscope", source, "kal_plain");
        uniforms = gpu.Constants<Uniforms>();
        // Trilinear filtering with Mirror addressing, and a max LOD of float.MaxValue. The shaders
        // ask for explicit levels up to 16 (the whole-cover average), so nothing is allowed to cap
        // them.
        mirror = gpu.Device.CreateSamplerState(new SamplerDescription(
            Filter.MinMagMipLinear,    // trilinear: the shaders pick the mip themselves
            TextureAddressMode.Mirror, // the reflections meet; nothing is clamped against an edge
            0, 1, ComparisonFunction.Never, 0, float.MaxValue));
        // MipLevels 0 asks for a full mip chain. GenerateMips needs both the RenderTarget bind and
        // the GenerateMips flag.
        plainTexture = gpu.Device.CreateTexture2D(new Texture2DDescription
        {
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            Format = Format.R8G8B8A8_UNorm, Width = PlainSide, Height = PlainSide,
            MipLevels = 0, ArraySize = 1, SampleDescription = new(1, 0),
            MiscFlags = ResourceOptionFlags.GenerateMips
        });
        plainTarget = gpu.Device.CreateRenderTargetView(plainTexture);
        plainView = gpu.Device.CreateShaderResourceView(plainTexture);
        // The scene always starts on the construction. SetCover replaces it once a cover arrives.
        shown = Plain();
    }

    /// <summary>The drawn-once construction, put on the chip like a cover (and turned the same way).</summary>
    private Picture Plain()
    {
        // The construction has no measured heart. It uses the middle, a fixed spread of 0.22 (the
        // largest Heart allows), and zoom 0.8.
        return new Picture(null, plainView, PlainSide, null, new Vector4(0.5f, 0.5f, 0.22f, 0.22f), 0.8f);
    }

    public override FilmLook Look => new(0.55f, 0.5f, 0f, 0.25f, 0.012f, 1f, 1.04f, 0.2f, 1f);

    public override bool UsesMultisampling => false; // the pictures read the cover's square copy themselves (per layer, at the mip it wants): a multisampled render would average away what that smooths

    public override void SetPalette(LivePalette p)
    {
        // An unchanged palette must not force a redraw of the construction.
        if (p == palette) return;
        palette = p;
        plainStale = true; // the construction is drawn again in the new colours
    }

    public override void SetCover(Artwork? cover, bool sameSong = false)
    {
        // Compared by reference, so an equal but separate Artwork still counts as a new cover. A
        // null cover while the construction shows returns here too.
        if (ReferenceEquals(cover, shown.Cover)) return;
        // the same song's cover coming on again: the new picture goes up at the old one's placement and zoom,
        // and no bloom runs over them
        bool quiet = sameSong && cover != null && shown.Owned;
        // By the end this holds a picture the scene now owns, or the construction.
        Picture next;
        if (cover == null)
        {
            next = Plain();
        }
        else
        {
            try
            {
                // A quiet change reuses the shown cover's heart and zoom, so the new copy lands
                // exactly where the old one sat.
                next = Upload(cover, quiet ? (shown.Heart, shown.Zoom) : null);
            }
            catch (Exception e) when (e is SharpGenException or ArgumentException or InvalidOperationException)
            {
                // the cover couldn't be put on the chip (a bad download, or the display adapter's limits):
                // say so, and keep going without it
                Log.Warn($"live wallpaper: kaleidoscope: the cover couldn't be put on the chip ({e.Message})");
                // A failed quiet change keeps the picture already up. A failure while the
                // construction shows has nothing to change either.
                if (quiet || shown.Cover == null) return;
                next = Plain(); // back to the construction, as if nothing had been got
            }
        }

        // Exactly one of three cases holds. Either the shown picture is dropped at once, or it
        // becomes the leaving one and a bloom starts. In every case, at most two owned pictures
        // are alive.
        if (!stepped || quiet) shown.Dispose(); // nothing's on screen yet, or the two pictures are one picture
        else if (swap < 1 && leaving != null) shown.Dispose(); // it never got to be shown: a newer cover replaced it before it had bloomed over the last one
        else
        {
            // Only one leaving picture is ever kept. A bloom interrupted before it finished loses
            // its old picture here.
            leaving?.Dispose(); // an older cover that never finished leaving
            leaving = shown;
            swap = 0; // the new one blooms out over the old one
        }
        shown = next;
    }

    /// <summary>Puts a cover down on the chip as its square middle crop, with its mips, and finds where its main
    /// pieces are (once, as the cover comes on, not every frame).</summary>
    private Picture Upload(Artwork cover, (Vector4 heart, float zoom)? look = null)
    {
        // The largest square that fits. A 1200×800 cover gives side 800, cropped 200 pixels in
        // from the left.
        int side = Math.Min(cover.Width, cover.Height);
        // Four bytes per pixel are needed (BGRA). A shorter buffer would be read past its end by
        // the crop and by Heart.
        if (side < 1 || cover.Pixels.Length < cover.Width * cover.Height * 4) throw new ArgumentException("an empty cover");
        byte[] pixels = cover.Pixels;
        // Square covers are used as they come, without a copy.
        if (cover.Width != cover.Height)
        {
            pixels = new byte[side * side * 4];
            int x = (cover.Width - side) / 2, y = (cover.Height - side) / 2;
            for (int row = 0; row < side; row++)
                Buffer.BlockCopy(cover.Pixels, ((y + row) * cover.Width + x) * 4, pixels, row * side * 4, side * 4);
        }
        (Vector4 heart, float zoom) =
            look ?? Heart(pixels, side);
        ID3D11Texture2D texture = Gpu.Device.CreateTexture2D(new Texture2DDescription
        {
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource, Format = Format.B8G8R8A8_UNorm, Width = (uint)side, Height = (uint)side,
            MipLevels = 0, ArraySize = 1, SampleDescription = new(1, 0),
            MiscFlags = ResourceOptionFlags.GenerateMips
        });
        try
        {
            // Row pitch is side × 4 bytes, matching the tightly packed BGRA copy and the B8G8R8A8
            // format.
            Gpu.Context.UpdateSubresource<byte>(pixels, texture, 0, (uint)(side * 4));
            ID3D11ShaderResourceView view = Gpu.Device.CreateShaderResourceView(texture);
            // Only the top level was uploaded. The rest of the chain is built from it before the
            // picture is used.
            Gpu.Context.GenerateMips(view);
            return new Picture(texture, view, side, cover, heart, zoom);
        }
        catch
        {
            // Disposed here because no Picture took ownership of it yet.
            texture.Dispose(); // a cover that wouldn't go up stays off the chip, and the caller keeps the previous one on
            throw;
        }
    }

    /// <summary>Where a cover's main pieces are, and how spread out (both in 0…1, image-x then image-y): on a
    /// 32×32 grid of its light, how much each cell differs from its neighbours either side, the busiest cells
    /// weighted most; the middle is nudged toward the image's centre. Also the zoom, from the smaller of the
    /// two spreads.</summary>
    private static (Vector4 heart, float zoom) Heart(byte[] bgra, int side)
    {
        float[] light = new float[1024];
        for (int cy = 0; cy < 32; cy++)
        for (int cx = 0; cx < 32; cx++)
        {
            float sum = 0;
            for (int y = 0; y < 6; y++)
            for (int x = 0; x < 6; x++)
            {
                // The 32×32 grid is read as 192×192 evenly spaced samples, six per cell each way.
                // For side 600, sample 191 lands on pixel 191 × 600 / 192 = 596, always inside the
                // image.
                int px = (cx * 6 + x) * side / 192;
                int i = ((cy * 6 + y) * side / 192 * side + px) * 4;
                sum += 0.2126f * bgra[i + 2] + 0.7152f * bgra[i + 1] + 0.0722f * bgra[i];
            }
            // Average luma per cell, in 0…1.
            light[cy * 32 + cx] = sum / (6 * 6 * 255);
        }
        // Only the inner 30×30 cells get a difference, since each needs a neighbour on every side.
        // The border cells stay 0 and carry no weight.
        float[] edge = new float[32 * 32];
        double average = 0;
        for (int y = 1; y < 31; y++)
        for (int x = 1; x < 31; x++)
        {
            int i = y * 32 + x;
            edge[i] = MathF.Abs(light[i + 1] - light[i - 1]) + MathF.Abs(light[i + 32] - light[i - 32]);
            average += edge[i];
        }
        average /= 30 * 30;
        double total = 0, mx = 0, my = 0, sx = 0, sy = 0;
        for (int y = 1; y < 31; y++)
        for (int x = 1; x < 31; x++)
        {
            // Cells busier than 0.6 of the average count most, squared. The +0.002 keeps every
            // weight above zero, so total is never 0. On a flat cover all weights are equal,
            // giving a middle of 0.5 and a spread of about 0.27.
            double weight = Math.Pow(Math.Max(0, edge[y * 32 + x] - average * 0.6) + 0.002, 2);
            double cx = (x + 0.5) / 32, cy = (y + 0.5) / 32;
            total += weight;
            mx += weight * cx;
            my += weight * cy;
            sx += weight * cx * cx;
            sy += weight * cy * cy;
        }
        mx /= total;
        my /= total;
        // Standard deviation from the weighted second moments. The Max guards against rounding
        // making the variance slightly negative.
        double spreadX = Math.Sqrt(Math.Max(0, sx / total - mx * mx)), spreadY = Math.Sqrt(Math.Max(0, sy / total - my * my));
        // For example, mx 0.9 becomes 0.9 − 0.1 = 0.8, then clamps to 0.75, so the rosette's
        // centre stays off the cover's edge.
        float cx2 = (float)Math.Clamp(mx + (0.5 - mx) * 0.25, 0.25, 0.75); // nudged a quarter of the way to the middle
        float cy2 = (float)Math.Clamp(my + (0.5 - my) * 0.25, 0.25, 0.75);
        // and how busy the cover is, for the pictures' zoom
        float zoom = (float)Math.Clamp(Math.Min(spreadX, spreadY) * 3.6, 0.5, 0.9);
        // The spreads scale the drift in the shader, so the clamp to 0.05…0.22 bounds how far a
        // layer wanders over the cover.
        return (new Vector4(cx2, cy2, (float)Math.Clamp(spreadX * 0.7, 0.05, 0.22), (float)Math.Clamp(spreadY * 0.7, 0.05, 0.22)), zoom);
    }

    public override void Step(LiveLevels levels, float dt)
    {
        stepped = true;
        float frames = Frames(dt);
        // Levels are capped at 1.3 so a burst can't throw the followed values far.
        LiveMath.Follow(ref bass, MathF.Min(levels.Bass, 1.3f), 0.93f, frames);
        LiveMath.Follow(ref middle, MathF.Min(levels.Mid, 1.3f), 0.97f, frames);
        LiveMath.Follow(ref top, MathF.Min(levels.Treble, 1.3f), 0.9f, frames);
        float hit = 0; // a beat this frame adds to the kick
        // Any change of the counter is taken as a beat, even if several arrived since the last
        // frame.
        if (levels.Beats != beats) { hit = levels.BeatStrength * 0.5f; beats = levels.Beats; }
        // About 2% of the gap closed per frame, a slow baseline for the kick to stand out against.
        bassAverage += (bass - bassAverage) * MathF.Min(1, 0.02f * frames);
        // The kick is bass above 1.05 of its average. For example, bass 0.8 over an average of 0.5
        // gives (0.275 × 2.4)^1.2 ≈ 0.61, plus any beat, capped at 1.3.
        float kick = MathF.Min(1.3f, MathF.Pow(MathF.Max(0, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + hit);
        float before = flare;
        // Jumps straight up to a stronger kick and otherwise decays by 0.9 per frame.
        flare = MathF.Max(flare * MathF.Pow(0.9f, frames), kick);
        breath += (bass - breath) * MathF.Min(1, dt * (bass > breath ? 5 : 2)); // the volume's own breath, in faster than out
        sinceTap += dt;
        // A tap comes from an announced beat, or from the flare rising through 0.3 this frame.
        // Only the crossing counts, not staying above it.
        if (hit > 0 || (flare * Reaction > 0.3f && before * Reaction <= 0.3f))
        {
            if (sinceTap > 0.22f) // one tap at a time — not twice if a strong beat and the kick both say it
            {
                sinceTap = 0;
                // At least 0.25, so even a faint beat is seen, and at most 1.3.
                float bang = MathF.Min(1.3f, MathF.Max(0.25f, flare * Reaction));
                zoomSpeed += 4.4f * bang; // the zoom's kick, which the spring brings back
                spin += 0.05f * bang;     // radians per second, decaying away as the centre settles
            }
        }
        // the zoom is a little spring (about 8.9 rad/s, damped to 0.6 of critical), run in fixed steps of a
        // 120th of a second so a slow frame doesn't blow it up
        for (float rest = dt; rest > 0; rest -= 1f / 120)
        {
            float part = MathF.Min(rest, 1f / 120);
            // Stiffness 80 gives ω = √80 ≈ 8.94 rad/s. Critical damping would be 2ω ≈ 17.89, and
            // 10.728 is 0.6 of that.
            zoomSpeed += (-80 * zoom - 10.728f * zoomSpeed) * part;
            zoom += zoomSpeed * part;
        }
        spin *= MathF.Exp(-2.6f * dt); // the spin dies away within a second or two
        // Mid levels and the flare speed up the turning, tumbling and drifting, but only as far as
        // Reaction allows.
        double speed = dt * Speed * (1 + 0.35 * middle * Reaction + 0.4 * flare * Reaction);
        for (int i = 0; i < 3; i++)
        {
            // The % keeps each phase within one turn. Negative rates leave phases in (−2π, 0],
            // which the sines and the shader's angles take just the same.
            turn[i] = (turn[i] + speed * TurnRate[i] + dt * spin * SpinShare[i]) % (Math.PI * 2);
            tumble[i] = (tumble[i] + speed * TumbleRate[i]) % (Math.PI * 2);
            driftA[i] = (driftA[i] + speed * Math.PI * 2 / DriftA[i]) % (Math.PI * 2);
            driftB[i] = (driftB[i] + speed * Math.PI * 2 / DriftB[i]) % (Math.PI * 2);
        }
        clock = (clock + dt * Speed) % 1000000; // kept from growing without end
        // The shader only sees the clock within 0…4096 s, the period its flash rates fit whole
        // turns into.
        Time = (float)(clock % 4096); // the shader's flashes come round whole in 4096 s
        if (swap < 1)
        {
            swap = MathF.Min(1, swap + dt / SwapTime);
            // The old picture is freed the moment the bloom completes. Draw falls back to the
            // shown picture for slot 1 afterwards.
            if (swap >= 1) { leaving?.Dispose(); leaving = null; }
        }
        // Only Deep is taken from the eased palette. Base, Second and Light come straight from the
        // target, since the construction is drawn once in them.
        paletteNow = paletteNow.Ease(palette, MathF.Min(1, dt * 1.5f));
    }

    public override void Draw(in LiveDraw d)
    {
        ID3D11DeviceContext c = d.Context;
        // Both are scaled by Reaction, so at Reaction 0 the pictures neither spring nor swell.
        float tap = zoom * Reaction, swell = breath * Reaction; // the tap's spring, and the volume's swell
        // Depth sets how much a layer springs in. The near layer (1) takes all of it and the far
        // one a quarter, as nearer things move more.
        Vector4 Layer(int i, float scale, float mirrors, float depth) => new((float)turn[i], (float)tumble[i],
            scale * (1 - depth * (0.22f * tap + 0.035f * swell)), mirrors);
        Vector4 At(int i, float blur, float light) => new((float)Math.Sin(driftA[i]), (float)Math.Sin(driftB[i] + 1.1), blur, light);
        // At least one pixel, so the mip offsets below stay finite.
        float side = MathF.Max(1, d.Height);
        Uniforms u = new()
        {
            View = new Vector4(d.Aspect, Time, Reaction, side),
            Music = new Vector4(MathF.Max(zoom, 0) /* the spring's overshoot left out */, breath, middle, top),
            Near = Layer(0, 0.95f, 6, 1), NearAt = At(0, 0, 1),
            Mid = Layer(1, 0.5f, 6, 0.55f), MidAt = At(1, 1.6f, 0.85f),
            Far = Layer(2, 0.3f, 6, 0.25f), FarAt = At(2, 3.4f, 0.6f),
            Heart = shown.Heart, HeartOld = leaving?.Heart ?? shown.Heart,
            Zoom = new Vector4(shown.Zoom, leaving?.Zoom ?? 1, shown.Side, leaving?.Side ?? PlainSide),
            Swap = new Vector4(swap, MathF.Log2(shown.Side / side), MathF.Log2((leaving?.Side ?? PlainSide) / side), 0),
            Deep = LiveMath.V4(paletteNow.Deep, 0), Base = LiveMath.V4(palette.Base, 0),
            Second = LiveMath.V4(palette.Second, 0), Light = LiveMath.V4(palette.Light, 0)
        };
        // The constants go up before the construction's pass as well, since kal_plain reads the
        // palette from them.
        Gpu.Set(uniforms, u);

        c.VSSetShader(vertex);
        c.PSSetConstantBuffer(0, uniforms);

        // Drawn only while the construction is on screen. A palette change during a cover leaves
        // it stale until the construction is next shown.
        if (plainStale && !shown.Owned)
        {
            // the construction is drawn again only when the palette changes (and shown like a cover); then its
            // mips are made
            plainStale = false;
            // The construction's texture becomes the target for this one pass, with a viewport
            // covering its 1024×1024.
            c.OMSetRenderTargets(plainTarget, null);
            c.RSSetViewport(new Viewport(0, 0, PlainSide, PlainSide));
            c.PSSetShader(plainPixel);
            c.Draw(3, 0);
            // Puts the screen's target and viewport back before the main pass.
            d.Bind();
            c.GenerateMips(plainView);
        }

        c.PSSetShader(pixel);
        c.PSSetShaderResource(0, shown.View);
        // Slot 1 always gets a view, so the shader's second texture is never unbound while swap is
        // below 1.
        c.PSSetShaderResource(1, leaving?.View ?? shown.View);
        c.PSSetSampler(0, mirror);
        c.Draw(3, 0);
        // Unbound after drawing, so the construction's texture isn't still bound as an input the
        // next time it is drawn into or its mips are made.
        c.PSSetShaderResource(0, null);
        c.PSSetShaderResource(1, null);
    }

    public override void Dispose()
    {
        // Picture.Dispose does nothing for the construction. Its view and texture are freed just
        // below instead.
        leaving?.Dispose();
        shown.Dispose();
        plainView.Dispose();
        plainTarget.Dispose();
        plainTexture.Dispose();
        mirror.Dispose();
        uniforms.Dispose();
        base.Dispose();
    }
}
