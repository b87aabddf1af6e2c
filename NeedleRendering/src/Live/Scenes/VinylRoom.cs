/*
 * Paints a music-driven room around a turntable photograph. Step turns the audio levels into
 * smoothed followers, a kick-driven lamp pulse and a platter speed that spins up with sound and
 * winds down after silence, and it advances the record's angle and the clocks. Draw packs these
 * values into one constant buffer and lets the base class paint the picture with vinyl_fragment.
 * It then draws 84 additive dust sprites from the same buffer. Draw only reads what Step last left
 * in the fields, and it puts back the blend state and topology it changes.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using Needle.Live;
using Vortice.Direct3D11;

namespace Needle.Rendering.Live.Scenes;

// The record player room: a photograph of a turntable under a hanging lamp. While music sounds the record turns
// at 33⅓ rpm, and it slows to a stop after a silence. Its label's print, the music cut into its grooves and the
// dust on it turn with it. The lamp swells with the music, and motes of dust drift in its light.
public sealed class VinylRoom : LivePainting
{
	    /// <summary>
	    /// Builds the room as a LiveScene; the constructor compiles its shaders and creates its
	    /// constant buffer.
	    /// </summary>
	    public static LiveScene Make(LiveGpu gpu) => new VinylRoom(gpu);

/// <summary>
/// HLSL for both passes, compiled from this one string. vinyl_fragment paints the picture and is
/// the entry point given to the base class; mote_vertex and mote_fragment draw the dust. The
/// fragment fits the picture to the screen around vinyl_subject and maps each picture pixel onto
/// the record's plane through PlaneOf, where the label's edge is at LabelR and, through RimOf, the
/// rim is at 1. It turns the label's paper and print by spin.x and adds the grooves' shimmer,
/// smudges and specks beyond the label. It then undoes the film curve and brightens near the lamp
/// by spin.w.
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
cbuffer VinylU : register(b0) {
    float4 view, music, spin, air;
};

static const float2 PicSize = float2(2688.0, 1520.0);
// what a screen of another shape keeps: the record whole, and the lamp where it can (a 4:3 screen keeps both);
// a portrait screen has room for the record alone, so it keeps the record in its middle (with the lamp in the
// subject the window went to the middle of both, cutting the record's left side)
float4 vinyl_subject() {
    return view.x < 1.0 ? float4(0.555, 0.24, 0.862, 0.80) : float4(0.55, 0.24, 1.0, 0.80);
}

// The record's plane (measured on the picture, 26.11.2026): the label's ellipse fitted to its edge, 720 points
// to a tenth of a pixel; the grooves' rings unrolled round its middle lie straight to a pixel or two, so the
// record turns round it. `PlaneOf` takes the picture's pixels (from the middle) to the record's plane, where the
// label's edge is a circle of 0.318 and the record's about 1; `PictureOf` takes them back.
static const float2 Centre = float2(1904.25, 768.38);
static const float2x2 PlaneOf = float2x2(-0.00248599, 0.00033772, -0.00032570, -0.00239746);
static const float2x2 PictureOf = float2x2(-394.965, -55.6379, 53.6565, -409.550);
static const float LabelR = 0.3184;
// the rim's own ellipse (its middle 16 px lower: the painter drew the record a little off its middle), the
// record's edge at 1
static const float2 RimCentre = float2(1903.62, 784.43);
static const float2x2 RimOf = float2x2(-0.00061128, -0.00234179, 0.00242670, -0.00063344);
// the label's light (a plane fitted to its luma): brighter towards the lamp
static const float LabelLuma = 0.3236;
static const float2 LabelSlope = float2(6.307e-4, 2.31e-5);
// the lamp's bulb, behind its shade at the top right (uv)
static const float2 Lamp = float2(2660.0 / 2688.0, 170.0 / 1520.0);

// the tonearm (picture px): its tube's bends, and the headshell with the cartridge as one convex outline
static const float2 Tube[5] = { float2(2121, 893), float2(2148, 880), float2(2170, 866), float2(2188, 836), float2(2352, 570) };
static const float2 Head[7] = { float2(1997, 944), float2(2086, 881), float2(2131, 900), float2(2136, 944),
                                float2(2094, 1010), float2(2027, 1006), float2(1999, 986) };

float2 vinyl_turn(float2 q, float a) {
    float s, c;
    sincos(a, s, c);
    return float2(c * q.x - s * q.y, s * q.x + c * q.y);
}

float vinyl_segment(float2 p, float2 a, float2 b) {
    float2 v = b - a;
    float t = saturate(dot(p - a, v) / dot(v, v));
    return length(p - a - t * v);
}

// how far `p` (picture px) is from the tonearm: under 0 on it
float vinyl_arm(float2 p) {
    if (p.x < 1975.0 || p.y < 550.0 || p.y > 1030.0) return 1e3;
    float d = -1e9;
    [unroll] for (int i = 0; i < 7; i++) {
        float2 a = Head[i], e = Head[(i + 1) % 7] - a;
        d = max(d, dot(p - a, normalize(float2(e.y, -e.x))));
    }
    [unroll] for (int k = 0; k < 4; k++) d = min(d, vinyl_segment(p, Tube[k], Tube[k + 1]) - 11.0);
    return d;
}

// how much of the lamp's light reaches `uv`: an inverse square softened over its shade's size
float vinyl_lamp(float2 uv, float reach) {
    float2 d = (uv - Lamp) * float2(view.y, 1.0);
    return 1.0 / (1.0 + dot(d, d) / (reach * reach));
}

// ---- the label's print ----

// the cover of an upright stripe from a to b across `u` (letter heights), its edges a pixel (`fw`) soft, a stripe
// thinner than a pixel greyed by how much of it there is
float vinyl_band(float u, float a, float b, float fw) {
    return saturate(min(u - a, b - u) / fw + 0.5) * saturate((b - a) / fw);
}

// One made-up letter (the print says nothing: no words to translate, no names): `u` across it, `v` up it, both
// in letter heights (the letter 0.45 wide); stems and bars from its hash, the way a typeface's letters are
// made of them; `s` the stroke's width.
float vinyl_letter(float u, float v, float h, float s, float fw) {
    uint bits = uint(h * 4095.0);
    float w = 0.45;
    float inside = vinyl_band(u, 0.0, w, fw) * vinyl_band(v, 0.0, 1.0, fw);
    if (inside <= 0.0) return 0.0;
    float c = 0.0;
    bool left = (bits & 1u) != 0, right = (bits & 2u) != 0, mid = (bits & 4u) != 0 && !(left && right), diag = (bits & 64u) != 0;
    if (!left && !right && !mid && !diag) left = true;
    if (left) c = max(c, vinyl_band(u, 0.0, s, fw));
    if (right) c = max(c, vinyl_band(u, w - s, w, fw));
    if (mid) c = max(c, vinyl_band(u, (w - s) * 0.5, (w + s) * 0.5, fw));
    if ((bits & 8u) != 0) c = max(c, vinyl_band(v, 1.0 - s, 1.0, fw));
    if ((bits & 16u) != 0) c = max(c, vinyl_band(v, 0.5 - s * 0.5, 0.5 + s * 0.5, fw));
    if ((bits & 32u) != 0 || (!left && !right)) c = max(c, vinyl_band(v, 0.0, s, fw));
    if (diag) {
        float dd = abs(u * 0.9138 - v * 0.4112) ;  // distance to the diagonal (0,0)–(0.45,1), its normal unit
        c = max(c, saturate((s * 0.5 - dd) / fw + 0.5) * saturate(s / fw));
    }
    return c * inside;
}

// A line of print: `p` from its middle (x along, y up, in label radii), `h` the letters' height, `width` the
// line's, `bold` the strokes' width in letter heights, `seed` which letters; spaces between words now and then.
float vinyl_line(float2 p, float h, float width, float bold, float seed, float fw) {
    if (abs(p.x) > width * 0.5 + fw || abs(p.y) > h * 0.5 + fw) return 0.0;
    float adv = 0.6 * h;
    float x = (p.x + width * 0.5) / adv;
    float cell = floor(x);
    float k = liveHash(int2(int(cell) + 31, int(seed)));
    if (k < 0.17) return 0.0;
    float u = (x - cell) * 0.6 - 0.075, v = p.y / h + 0.5;
    return vinyl_letter(u, v, liveHash(int2(int(cell) + 977, int(seed) + 7)), bold, fw / h);
}

// The label's print in its own frame (`l` in label radii, up +y), as a record's label has it: a round emblem and
// the label's name above the spindle, the side and the speed either side of it, four songs below, the small
// print round the bottom; black ink, as on an orange label.
float vinyl_print(float2 l, float fw) {
    float r = length(l);
    if (r > 0.9 || r < 0.18) return 0.0;
    float ink = 0.0;
    // the emblem: a ring round a dot
    float e = length(l - float2(0.0, 0.62));
    ink = max(ink, saturate(min(e - 0.058, 0.084 - e) / fw + 0.5) + saturate((0.022 - e) / fw + 0.5));
    ink = max(ink, vinyl_line(l - float2(0.0, 0.445), 0.085, 0.47, 0.17, 7.0, fw));
    ink = max(ink, vinyl_line(l - float2(0.0, 0.335), 0.036, 0.22, 0.12, 9.0, fw));
    ink = max(ink, vinyl_line(l - float2(-0.50, 0.0), 0.058, 0.21, 0.15, 3.0, fw));
    ink = max(ink, vinyl_line(l - float2(0.50, 0.0), 0.058, 0.17, 0.15, 5.0, fw));
    ink = max(ink, vinyl_line(l - float2(0.0, -0.265), 0.042, 0.56, 0.12, 11.0, fw));
    ink = max(ink, vinyl_line(l - float2(0.0, -0.355), 0.042, 0.66, 0.12, 12.0, fw));
    ink = max(ink, vinyl_line(l - float2(0.0, -0.445), 0.042, 0.60, 0.12, 13.0, fw));
    ink = max(ink, vinyl_line(l - float2(0.0, -0.535), 0.042, 0.40, 0.12, 14.0, fw));
    // the small print round the bottom, reading along the edge, its letters upright towards the middle
    if (l.y < -0.35 && r > 0.74) {
        float a = atan2(l.x, -l.y);
        ink = max(ink, vinyl_line(float2(a * 0.795, 0.795 - r), 0.036, 1.5, 0.12, 21.0, fw));
    }
    return saturate(ink);
}

// ---- the dust on the record ----

// Specks of dust lying on the vinyl, turning with it: a speck or none in each cell of rings 0.03 of the record's
// radius wide (about 12 px of the picture) and as long round them; each smeared along its ring by the turn the
// shutter sees (`smear`, radians), never smaller than its pixel (`pix`, on the record's plane) but fainter.
// `rho` how far out on the record, `turned` the angle in the record's own frame; the cover 0…1.
float vinyl_specks(float rho, float turned, float smear, float pix) {
    float band = floor(rho / 0.03);
    float ringR = (band + 0.5) * 0.03;
    float count = floor(6.2831853 * ringR / 0.03);
    float at = frac(turned / 6.2831853) * count;
    float cell = floor(at);
    float cover = 0.0;
    [unroll] for (int k = -1; k <= 1; k++) {
        float idx = cell + k;
        idx -= count * floor(idx / count);
        int2 key = int2(int(band), int(idx));
        float h = liveHash(key + int2(0, 7919));
        // one in sixty cells (some fifty specks), a few of them bigger
        if (h > 0.017) continue;
        float h2 = liveHash(key + int2(101, 17)), h3 = liveHash(key + int2(211, 29));
        float r0 = ringR + (h2 - 0.5) * 0.02;
        float a0 = idx + 0.2 + 0.6 * h3;
        // along its ring from the middle of its smear (it trails behind where it is now), in the plane's units
        float da = at - (a0 - smear * 0.5 * count / 6.2831853);
        da -= count * round(da / count);
        float along = da * 6.2831853 / count * rho, across = rho - r0;
        float size = lerp(0.0011, 0.0032, pow(h / 0.017, 3.0));
        float sigma = max(size, pix * 0.55);
        float sigmaA = sqrt(sigma * sigma + 0.08 * (smear * r0) * (smear * r0));
        float g = exp(-0.5 * (along * along / (sigmaA * sigmaA) + across * across / (sigma * sigma)));
        cover = max(cover, g * (size / sigma) * (size / sigma) * (sigma / sigmaA) * 1.6);
    }
    return saturate(cover);
}

// The music cut into the grooves, as the lamp's reflection shows it: a value noise in rings (220 to the record's
// radius, a couple of pixels each) and round them (56 cells a turn, so it closes on itself where the angle comes
// round; at the rim a cell is about twice what the record turns in a frame, so it is seen moving, not
// flickering), louder in some bands of the record than others — the way the light on a real record is finely
// uneven round each ring and turns with it. 0…1, about 0.5.
float vinyl_cut(float turned, float rho) {
    float2 p = float2(frac(turned / 6.2831853) * 56.0, rho * 220.0);
    float2 i = floor(p), f = p - i;
    float2 u = f * f * (3.0 - 2.0 * f);
    int x0 = int(i.x) % 56, x1 = (x0 + 1) % 56, y = int(i.y);
    float n = lerp(lerp(liveHash(int2(x0, y)), liveHash(int2(x1, y)), u.x),
                   lerp(liveHash(int2(x0, y + 1)), liveHash(int2(x1, y + 1)), u.x), u.y);
    float loud = noise(float2(rho * 22.0, 4.7));
    return 0.5 + (n - 0.5) * (0.35 + 0.9 * loud);
}

// ---- the room ----

float4 vinyl_fragment(FilmOut i) : SV_Target {
    float2 uv = painting_cover(i.uv, view.x, view.y, vinyl_subject());
    float2 gx = ddx(uv), gy = ddy(uv);
    float3 c = pic.SampleGrad(ps, uv, gx, gy).rgb;
    float2 px = uv * PicSize;
    float2 q = mul(PlaneOf, px - Centre);
    // a pixel's size on the record's plane
    float2 qx = mul(PlaneOf, gx * PicSize), qy = mul(PlaneOf, gy * PicSize);
    float pix = sqrt(abs(qx.x * qy.y - qx.y * qy.x)) + 1e-6;
    float rho = length(q);
    float theta = spin.x, smear = spin.y;
    float rim = length(mul(RimOf, px - RimCentre));
    float lit = vinyl_lamp(uv, 0.45);
    // how much of this pixel is the lamp's own reflection (the record's sheen): it swells with the lamp whole
    float mirrored = 0.0;

    if (rim < 1.01) {
        float arm = vinyl_arm(px);
        if (rho < LabelR + 0.004) {
            // the label: its paper turned in the record's plane (its light kept where the lamp puts it), its
            // print with it, smeared by the shutter; the spindle and the label's edge stay as painted
            float2 qs = vinyl_turn(q, -theta);
            float2 from = Centre + mul(PictureOf, qs);
            float3 paper = pic.SampleGrad(ps, from / PicSize, gx, gy).rgb;
            paper *= (LabelLuma + dot(LabelSlope, px - Centre)) / (LabelLuma + dot(LabelSlope, from - Centre));
            // (the print's edges as soft as the photograph's own: a pixel and a half)
            float fw = 1.5 * pix / LabelR;
            float ink = 0.0;
            [unroll] for (int k = 0; k < 3; k++) ink += vinyl_print(vinyl_turn(q, smear * 0.5 * k - theta) / LabelR, fw);
            paper *= lerp(float3(1.0, 1.0, 1.0), float3(0.13, 0.10, 0.09), ink * (0.92 / 3.0));
            float turnIn = smoothstep(0.05, 0.068, rho) * (1.0 - smoothstep(LabelR - 0.010, LabelR - 0.004, rho));
            c = lerp(c, paper, turnIn);
        } else {
            float inside = 1.0 - smoothstep(0.972, 0.99, rim);
            float clear = smoothstep(0.0, 1.5, arm);
            float2 qs = vinyl_turn(q, -theta);
            // where this place is in the record's own frame (radians round from its plane's x)
            float turned = atan2(q.y, q.x) - theta;
            // The painting's grooves are left where they are (26.11.2026): unrolled round the label's middle
            // they lie straight to a pixel or two — circles, which turning lays onto themselves — and taking
            // them round with the record (the picture where this place was a moment ago, relit by the sheen
            // here) only set the painter's small unevenness buzzing and smeared the dark vinyl's noise into the
            // lamp's reflection. What turns is what a real record shows turning: the music cut into the
            // grooves, catching the lamp a little differently all round each ring, the dust and the smudges.
            // The record's slight warp swings the lamp's reflection a little as it comes round (twice a turn).
            float swingIn = smoothstep(4.0, 12.0, arm) * (1.0 - smoothstep(0.95, 0.975, rim)) * smoothstep(LabelR + 0.01, LabelR + 0.05, rho);
            if (swingIn > 0.0) {
                float swing = 0.006 * rho * sin(2.0 * turned + 0.9);
                float2 qw = vinyl_turn(q, -swing);
                c = lerp(c, pic.SampleGrad(ps, (Centre + mul(PictureOf, qw)) / PicSize, gx, gy).rgb, swingIn);
            }
            // the lamp's light on the record (what a speck of dust shows), and its reflection here
            float sheen = smoothstep(0.05, 0.45, painting_luma(pic.SampleLevel(ps, uv, 2.5).rgb));
            mirrored = sheen * inside * clear;
            float irr = 0.55 + 0.9 * lit;
            // the cut: each ring's reflection a little brighter or duller round it, smeared by the shutter
            float cut = 0.5 * (vinyl_cut(turned + smear * 0.25, rho) + vinyl_cut(turned + smear * 0.75, rho));
            c *= 1.0 + (cut - 0.5) * 0.24 * sheen * swingIn;
            // faint smudges (a record is held by its edge): duller where the lamp's reflection is, a grey haze
            // where it isn't
            float smudge = smoothstep(0.56, 0.82, fbm(qs * 2.7 + 3.1)) * (0.6 + 0.4 * noise(qs * 21.0)) * smoothstep(0.75, 0.95, rho + 0.2 * noise(qs * 3.0));
            c += smudge * clear * inside * (float3(0.018, 0.014, 0.011) * irr - c * 0.12 * sheen);
            // the specks of dust
            float dust = vinyl_specks(rho, turned, smear, pix) * clear * inside;
            c = lerp(c, float3(0.36, 0.30, 0.25) * irr, dust);
        }
    }

    float3 colour = painting_unfilm(c);
    // the lamp: its shade glows brighter and everything it lights brightens with it, less the further off
    float near = vinyl_lamp(uv, 0.42);
    float shade = smoothstep(0.45, 0.75, painting_luma(c)) * smoothstep(0.34, 0.24, length((uv - Lamp) * float2(view.y, 1.0)));
    float weight = max(lerp(0.18 + 0.82 * near, 1.0, shade), mirrored);
    colour *= 1.0 + spin.w * weight * float3(1.0, 0.93, 0.82);
    // its bloom: the shade's light spilling softly round it (the picture blurred some 60 px), a trace of it
    // always, more as the lamp swells
    float glare = smoothstep(0.45, 0.9, painting_luma(pic.SampleLevel(ps, uv, 5.5).rgb)) * smoothstep(0.5, 0.3, length((uv - Lamp) * float2(view.y, 1.0)));
    colour += float3(1.0, 0.70, 0.40) * glare * (1.0 - 0.6 * shade) * (0.03 + 0.9 * spin.w);
    return float4(colour, 1.0);
}

// ---- the dust in the air ----

struct MoteOut {
    float4 position : SV_Position;
    float2 q : TEXCOORD0;       // −1…1 across the sprite
    float4 light : TEXCOORD1;   // its colour times how bright; the sprite's half-size in its radii
    float disc : TEXCOORD2;     // 1: out of focus (a soft disc), 0: a point
};

// one turn of the clock's 4096 s, in radians: every rate below is a whole number of these
static const float Turn = 6.2831853 / 4096.0;

// A mote of dust in the lamp's light: hanging over the turntable and round the lamp (more of them near it),
// drifting slowly along a heading of its own — across a fifth of the picture in two to five minutes, round
// again (unseen) at the end — and swaying in the air's currents; lit by the lamp (fading with the distance from
// it), glinting as it tumbles. The camera is focused on the record: a mote at its height is a point, one nearer
// the camera a soft disc.
MoteOut mote_vertex(uint vid : SV_VertexID, uint m : SV_InstanceID) {
    MoteOut o;
    o.position = float4(2.0, 2.0, 0.0, 1.0);
    o.q = 0.0;
    o.light = 0.0;
    o.disc = 0.0;
    float h1 = liveHash(int2(int(m), 11)), h2 = liveHash(int2(int(m), 23)), h3 = liveHash(int2(int(m), 37)),
          h4 = liveHash(int2(int(m), 41)), h5 = liveHash(int2(int(m), 53)), h6 = liveHash(int2(int(m), 67)),
          h7 = liveHash(int2(int(m), 79));
    float t = air.x;
    float depth = h3 * h3 * h3;
    float2 home = float2(0.60 + 0.40 * sqrt(h1), 0.06 + 0.78 * h2);
    float along = frac(h4 + (14.0 + floor(h5 * 22.0)) * (1.0 / 4096.0) * t);
    float head = h6 * 6.2831853;
    float2 dir = float2(cos(head), 0.8 * sin(head) - 0.3);
    float2 at = home + dir * (along - 0.5) * 0.2 * (1.0 + 1.5 * depth);
    at += float2(0.011 * sin((52.0 + floor(h7 * 60.0)) * Turn * t + h1 * 6.2831853),
                 0.008 * sin((41.0 + floor(h2 * 50.0)) * Turn * t + h3 * 6.2831853)) * (1.0 + depth);
    at += 0.0015 * float2(sin((700.0 + floor(h6 * 500.0)) * Turn * t + h2 * 9.0), sin((830.0 + floor(h1 * 400.0)) * Turn * t + h7 * 7.0));
    float tumble = pow(0.5 + 0.5 * sin((2600.0 + floor(h5 * 3800.0)) * Turn * t + h4 * 6.2831853), 4.0);
    float glow = sin(3.1415927 * along) * vinyl_lamp(at, 0.4) * (0.25 + 0.75 * tumble) * (1.0 + spin.w);
    if (glow < 0.004) return o;
    float2 middle, size;
    painting_window(view.x, view.y, vinyl_subject(), middle, size);
    float2 screen = (at - middle) / size + 0.5;
    // a point a pixel across on a 1080-line screen (as big for the picture on a bigger one), a mote near the
    // camera blurred up to some 20 px
    float scale = air.z / 1080.0;
    float core = 0.75 * max(1.0, scale);
    float blur = 14.0 * pow(depth, 1.5) * scale;
    float radius = max(core, blur);
    float half = radius * (blur > core * 2.0 ? 1.15 : 2.6);
    float2 corner = float2((vid & 1) ? 1.0 : -1.0, (vid & 2) ? 1.0 : -1.0);
    float2 pos = screen + corner * half / air.yz;
    o.position = float4(pos.x * 2.0 - 1.0, 1.0 - pos.y * 2.0, 0.0, 1.0);
    o.q = corner;
    // its light spread over its disc: the nearer, the more of it reaches the camera (and on a picture drawn
    // smaller than 1080 lines — the picker's card — a speck smaller than its pixel, so dimmer, not a dot as
    // bright as on the desktop)
    float nearer = 1.0 / (1.0 - 0.75 * depth);
    float energy = glow * 6.0 * nearer * nearer * (core / radius) * (core / radius) * (blur > core * 2.0 ? 1.2 : 1.0) * min(1.0, scale);
    o.light = float4(float3(1.0, 0.80, 0.58) * energy, half / radius);
    o.disc = blur > core * 2.0 ? 1.0 : 0.0;
    return o;
}

float4 mote_fragment(MoteOut i) : SV_Target {
    float d = length(i.q) * i.light.w;
    float3 c;
    if (i.disc > 0.5) {
        // out of focus: a soft disc, a little brighter at its rim
        c = i.light.rgb * smoothstep(1.0, 0.62, d) * (0.85 + 0.2 * d * d);
    } else {
        c = i.light.rgb * exp(-d * d * 1.6);
    }
    return float4(c * saturate((1.0 - length(i.q)) * 6.0), 0.0);
}
""";
	/// <summary>
	/// The number of dust sprites Draw instances; each one gets its own hashes from its
	/// SV_InstanceID in mote_vertex.
	/// </summary>
	const int Motes = 84;
	/// <summary>
	/// 100/3 turns a minute ÷ 60 × 2π = 3.4907 rad/s. Step scales it by platter, so it is only
	/// reached at full speed.
	/// </summary>
	const double Turning = 3.4906585039886595; // 33⅓ rpm in radians a second
	/// <summary>
	/// Step keeps the platter spinning up while silentFor is under this value, and lets it slow
	/// only once the silence has lasted longer.
	/// </summary>
	const float Hold = 3.5f;                    // how long a silence may last, in seconds, before the record stops
	/// <summary>
	/// A single constant buffer feeds both the picture's pixel shader and the mote stages, so one
	/// Gpu.Set per frame serves both passes.
	/// </summary>
	readonly ID3D11Buffer uniforms; readonly ID3D11VertexShader moteVertex; readonly ID3D11PixelShader motePixel;
	/// <summary>
	/// Step wraps this to 0…2π, so the float it becomes in the shader stays small and keeps its
	/// precision however long the scene runs.
	/// </summary>
	double angle;                               // the record's turn, radians
	double air;                                 // the clock for the dust in the air (round every 4096 s)
	/// <summary>
	/// bass, middle and top follow the capped levels, and bassAverage is their slow baseline for
	/// kick detection. flare holds the last kick, decaying; pulse chases it and breath chases the
	/// bass and mid swell. platter is the record's speed as a fraction of 33⅓ rpm (0…1), shutter is
	/// the angle the shader smears across, and beats is the last beat count seen.
	/// </summary>
	double clock; float bass, bassAverage, middle, top, flare, pulse, breath, platter, shutter; int beats;
	/// <summary>
	/// Starting at 60 (past Hold), with platter at 0, means the record begins at rest and only
	/// starts turning with the first sound.
	/// </summary>
	float silentFor = 60f;                      // how long there has been no sound, in seconds

	/// <summary>
	/// Passes the photograph's file and the fragment entry point to the base class, which draws the
	/// picture; the mote entry points are compiled here from the same Source.
	/// </summary>
	public VinylRoom(LiveGpu gpu) : base(gpu, "vinyl", "LiveVinyl.jpg", Source, "vinyl_fragment")
	{
		// The buffer is sized from the Uniforms struct, whose four Vector4s must match VinylU's
		// view, music, spin and air in order.
		uniforms = gpu.Constants<Uniforms>();
		// The same source string is compiled twice more, once for each mote entry point, so both
		// passes share its hashes, lamp falloff and painting_window.
		moteVertex = gpu.Vertex("vinyl", Source, "mote_vertex");
		motePixel = gpu.Pixel("vinyl", Source, "mote_fragment");
	}

	/// <summary>
	/// The base film look with its glow set to zero, because vinyl_fragment draws its own bloom
	/// around the lamp shade (glare).
	/// </summary>
	public override FilmLook Look { get { var l = base.Look; l.Glow = 0f; return l; } }

	/// <summary>
	/// Turns this frame's audio levels into the values Draw uploads. First come the followers and
	/// the kick, then the lamp's pulse and breath, then the platter speed and the record's angle,
	/// and last the clocks.
	/// </summary>
	public override void Step(LiveLevels levels, float dt)
	{
		// The number of frames dt spans; per-frame decays such as flare's ×0.88 are raised to this
		// power, so they fade at the same pace at any frame rate.
		float frames = LiveScene.Frames(dt);
		// Each level is capped at 1.3 before it is followed, so one loud spike can't carry the
		// followers past that.
		LiveMath.Follow(ref bass, Math.Min(levels.Bass, 1.3f), 0.95f, frames);
		LiveMath.Follow(ref middle, Math.Min(levels.Mid, 1.3f), 0.96f, frames);
		LiveMath.Follow(ref top, Math.Min(levels.Treble, 1.3f), 0.90f, frames);
		float beat = 0f;
		// Beats is a running count; a change since the last Step means a new beat, and half its
		// strength is added to this frame's kick once.
		if (levels.Beats != beats) { beat = levels.BeatStrength * 0.5f; beats = levels.Beats; }
		// A slow mean of bass at 0.02 per frame, with the factor capped at 1 so a very long frame
		// lands on bass instead of overshooting.
		bassAverage += (bass - bassAverage) * Math.Min(1f, 0.02f * frames);
		// The kick is how far bass rises above 1.05 times its mean. For example, with bass 0.8 and
		// a mean of 0.5 it is (0.275 × 2.4)^1.2 ≈ 0.61, plus any beat, capped at 1.3.
		float kick = Math.Min(1.3f, MathF.Pow(MathF.Max(0f, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + beat);
		// Holds the strongest recent kick and lets it fall ×0.88 a frame: ten frames later a kick
		// of 1 is down to about 0.28 unless a new one replaces it.
		flare = Math.Max(flare * MathF.Pow(0.88f, frames), kick);
		// Rises towards flare at 11/s and falls at 3/s, so the lamp snaps up on a kick and eases
		// down. The factor is capped at 1 so a long frame can't overshoot.
		pulse += (flare - pulse) * Math.Min(1f, dt * (flare > pulse ? 11f : 3f));
		float swell = 0.5f * (bass + middle);
		// A slow swell (1.1/s) of the bass and mid average, the steady part of the lamp's
		// brightening in Draw.
		breath += (swell - breath) * Math.Min(1f, dt * 1.1f);
		// The raw levels decide silence, not the smoothed ones, so a quiet gap is noticed at once;
		// their sum must pass 0.03.
		bool sounding = levels.Bass + levels.Mid + levels.Treble > 0.03f;
		// Any sound resets the silence; otherwise it grows, capped at 60 s, a value well past Hold
		// that keeps the float from growing without end.
		silentFor = sounding ? 0f : Math.Min(silentFor + dt, 60f);
		// Spinning up closes 2.2/s of the gap to full speed, reaching about 0.89 after one second.
		// Once the silence passes Hold, the speed drops at 0.2 + 0.6 × platter per second: from
		// full speed it starts at 0.8/s and stops after about 2.3 s.
		if (silentFor < Hold) platter += (1f - platter) * Math.Min(1f, dt * 2.2f);
		else platter = Math.Max(0f, platter - dt * (0.2f + 0.6f * platter));   // the turn slows to a stop over a couple of seconds
		// The angle advances by the rim's rate times the platter's speed. At 60 fps and full speed
		// that is 0.058 rad a frame, so shutter comes to 0.029 rad, the arc the shader spreads the
		// label's print and the groove cut over.
		angle = (angle + Turning * platter * dt) % (2 * Math.PI);
		// what the shutter sees of it: half the angle it turned over this frame, a long frame counted as 0.05 s
		shutter = (float)(Turning * platter * Math.Min((double)dt, 0.05) * 0.5);
		// The motes' clock, scaled by Speed. It wraps at 4096 s because every rate in mote_vertex
		// is a whole number of Turn (2π/4096), so the motes don't jump when it comes round.
		air = (air + dt * Speed) % 4096.0;
		// The main clock wraps far later; Time is it folded into the 4096 s period the shader's
		// rates are written in.
		clock = (clock + dt * Speed) % 1000000.0;
		Time = (float)(clock % 4096.0);
	}

	/// <summary>
	/// Uploads this frame's uniforms, paints the picture with them, then adds the motes over it
	/// with the same buffer.
	/// </summary>
	public override void Draw(in LiveDraw drawn)
	{
		// The lamp's swell for the shader (spin.w). For example, with breath 0.5, pulse 1 and
		// Reaction 1 it is 0.03 + 0.40 = 0.43, just under the 0.45 cap, so the shade can brighten
		// by up to 43%.
		float reaction = Math.Min(0.45f, (0.06f * breath + 0.40f * pulse) * Reaction);
		// In the shader, view.x and view.y size the painting's window and its lamp distances.
		// spin.x turns the label, spin.y is the smear and spin.w is the lamp's swell. air.x is the
		// motes' clock, and air.y and air.z are the target's size in pixels, used for the sprites'
		// size and offset.
		Gpu.Set(uniforms, new Uniforms
		{
			View = new(drawn.Aspect, PictureAspect, Time, Reaction),
			Music = new(pulse, bass, middle, top),
			Spin = new((float)angle, shutter, platter, reaction),
			Air = new((float)air, drawn.Width, drawn.Height, 0),
		});
		// The picture is drawn first with these uniforms; the motes come after, so they add their
		// light on top of the finished painting.
		DrawPicture(drawn, uniforms);

		// the dust in the lamp's light
		var c = drawn.Context;
		// mote_fragment returns its light with alpha 0, so with additive blending the motes only
		// brighten what is under them.
		c.OMSetBlendState(Gpu.Additive);
		// Each mote is a four-vertex strip: mote_vertex reads its quad's corners from the two low
		// bits of SV_VertexID.
		c.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleStrip);
		c.VSSetShader(moteVertex);
		// The buffer is bound at b0 for both stages: the vertex stage reads view, spin and air to
		// place and light each mote, and the pixel stage shares the same layout.
		c.VSSetConstantBuffer(0, uniforms);
		c.PSSetShader(motePixel);
		c.PSSetConstantBuffer(0, uniforms);
		// Draws 84 instances of four vertices. A mote dimmer than 0.004 has all four vertices set
		// to (2, 2), outside the screen, so it covers no pixels.
		c.DrawInstanced(4, Motes, 0, 0);
		// Puts back the list topology and opaque blending, so whatever is drawn next doesn't
		// inherit the motes' state.
		c.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleList);
		c.OMSetBlendState(Gpu.Opaque);
	}

	/// <summary>
	/// Releases the constant buffer made in the constructor, then whatever the base class holds.
	/// </summary>
	public override void Dispose() { uniforms.Dispose(); base.Dispose(); }

	/// <summary>
	/// Sequential layout puts the four Vector4s at 0, 16, 32 and 48 bytes, the offsets of view,
	/// music, spin and air in VinylU; reordering the fields would feed the shader the wrong values.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	struct Uniforms { public Vector4 View, Music, Spin, Air; }
}
