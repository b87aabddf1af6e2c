namespace Needle.Rendering.Lyrics;

static class LyricsFx
{
    public const float GlassFx = 1;
    public const float ChromeFx = 2;
    public const float ParticlesFx = 3;
    public const float RevealFx = 4;
    public const float BreathFx = 5;
    public const float FlyThroughFx = 6;
    public const float PosterFx = 7;
    public const float HologramFx = 8;
    public const float ShatterFx = 9;
    public const float GlowFx = 10;
    public const float TunnelFx = 11;
    public const float SpiralFx = 12;
    public const float GlobeFx = 13;
    public const float SlotFx = 14;
    public const float ZoomFx = 15;
    public const float SplitFx = 16;
    public const float WallFx = 17;
    public const float MetroFx = 18;
    public const float WaveformFx = 19;
    public const float CollageFx = 20;
    public const float LinesFx = 21;

    /// <summary>The newest effect's number.</summary>
    public const int Last = 21;

    public const string Glass = """
        float4 fx_glass(float4 o, float2 uv, float shapeA, float halo) {
            if (stroke > 0.5) {
                float slot = uv.x * 4;
                if (slot < 1) return float4(ink.rgb, 1);
                if (slot < 2) return float4(barInk.rgb, 1);
                if (slot < 3) return float4(barText.rgb, 1);
                return float4(fx.rgb, 1);
            }
            float4 g = t.Sample(s, uv);
            float2 lean = g.ba * 2 - 1;
            float ca = cos(angle), sa = sin(angle);
            lean = clamp(float2(ca * lean.x - sa * lean.y, sa * lean.x + ca * lean.y) * fx.x, -1, 1);
            float glassA = shapeA * alpha;
            float fall = t.Sample(s, uv - float2(0, fx.z)).g * fx.y * alpha;
            float lit = fx.w > 0.5 ? 0.5 : 0;
            return float4(glassA * (0.25 + 0.24 * lean.x + lit), glassA * (0.5 + 0.5 * lean.y), glassA, glassA + fall * (1 - glassA));
        }
        """;

    public const string Chrome = """
        // a soft bump, 1 at 0 (pow's base must not be negative in HLSL, so not exp(-pow(x, 2)))
        float chrome_bump(float x) { return exp(-x * x); }

        // the studio the metal mirrors, by elevation e (1 straight up, 0 the horizon, -1 the floor)
        float3 chrome_room(float e, float aa, float3 skyTop, float3 skyLow, float3 floorNear, float3 floorFar) {
            float3 sky = lerp(skyLow, skyTop, smoothstep(0.0, 0.75, e));
            // the studio's far wall, a darker band high up: the tops of the curves carry a second line
            sky *= 1 - 0.5 * chrome_bump((e - 0.52) / 0.1);
            float3 below = lerp(floorNear, floorFar, smoothstep(0.03, 0.7, -e));
            // a strip of light on the floor
            below += chrome_bump((e + 0.66) / 0.08) * 0.3;
            return lerp(below, sky, smoothstep(-aa, aa, e));
        }

        // the height, always from the full-size texture: its mips keep 8 bits (each byte averaged on its own), and their
        // steps fray the horizon again; the height is a blur of ChromeRound (≥ 4 texels), so skipping the mips doesn't
        // shimmer at the at most 2× (3× on the smallest bucket) a word is drawn below its glyph's size
        float chrome_height(float2 uv) {
            float2 x = t.SampleLevel(s, uv, 0).ba;
            return sqrt(saturate(x.x + x.y / 255));
        }

        float4 fx_chrome(float4 o, float2 uv, float shapeA, float halo) {
            const float TAU = 6.2831853;
            float tw, th, levels;
            t.GetDimensions(0, tw, th, levels);
            float2 texSize = float2(tw, th);

            // the tube's slope, over a screen pixel (at least two texels); the height is blue + alpha / 255 (16 bits)
            float2 e = max(fwidth(uv), 2.0 / texSize);
            float hR = chrome_height(uv + float2(e.x, 0)), hL = chrome_height(uv - float2(e.x, 0));
            float hD = chrome_height(uv + float2(0, e.y)), hU = chrome_height(uv - float2(0, e.y));
            float tall = 0.09 * fx.x;
            float2 slope = float2(hR - hL, hD - hU) * tall / (2 * e * texSize);
            // on the flat tops a slope this small is only the height's last steps: none, or the horizon frays
            slope *= smoothstep(0.01, 0.04, length(slope));
            float3 n = normalize(float3(-slope, 1));
            // into the screen's frame: the studio stays put while the word leans
            float ca = cos(angle), sa = sin(angle);
            n.xy = float2(ca * n.x - sa * n.y, sa * n.x + ca * n.y);

            // where this point is on the word, in the screen's frame, in heights of its line
            float2 middle = textRect.xy + textRect.zw * 0.5;
            float2 local = (uv - middle) * halfSize * 2;
            float2 onScreen = float2(ca * local.x - sa * local.y, sa * local.x + ca * local.y);
            float lineH = max(textRect.w * halfSize.y * 2, 1);
            float2 q = onScreen / lineH;

            // what the surface mirrors: the view reflected off it, and a little perspective across the word, so a flat
            // face shows the sky above the horizon and the floor below it
            float3 r = float3(2 * n.z * n.x, 2 * n.z * n.y, 2 * n.z * n.z - 1);
            float clock = fx.y;
            float roll = TAU * frac(clock * 5);
            float elevation = -r.y - (q.y + 0.05) * 1.5;
            // liquid: the horizon rolls slowly along the word (by place on the screen, not by the surface's lean: that
            // changes fast across a rim, and a wave of it there frayed the horizon into spikes)
            elevation += 0.05 * sin(q.x * 2.2 + roll) + 0.025 * sin(q.x * 5.1 - roll * 2);

            // the studio's colours: tinted by the word's ink when it has a colour, a cool sky and a neutral floor when not
            float3 inkC = ink.rgb;
            float top = max(inkC.r, max(inkC.g, inkC.b)), bottom = min(inkC.r, min(inkC.g, inkC.b));
            float tinted = smoothstep(0.08, 0.3, top - bottom);
            float3 hue = inkC / max(top, 0.001);
            bool dark = fx.w > 0.5;
            float3 skyTop, skyLow, floorNear, floorFar;
            if (!dark) {
                skyTop = lerp(float3(0.13, 0.2, 0.36), hue * 0.36, tinted);
                skyLow = lerp(float3(0.97, 0.98, 1.0), lerp(float3(1, 1, 1), hue, 0.28), tinted);
                floorNear = lerp(float3(0.045, 0.045, 0.055), hue * 0.06, tinted);
                floorFar = lerp(float3(0.8, 0.8, 0.83), lerp(hue, float3(1, 1, 1), 0.45) * 0.8, tinted);
            } else {
                skyTop = lerp(float3(0.05, 0.055, 0.07), hue * 0.1, tinted);
                skyLow = lerp(float3(0.62, 0.64, 0.68), lerp(float3(0.62, 0.62, 0.62), hue * 0.8, 0.4), tinted);
                floorNear = float3(0.012, 0.012, 0.016);
                floorFar = lerp(float3(0.3, 0.3, 0.32), hue * 0.34, tinted);
            }
            float aa = max(fwidth(elevation) * 1.5, 0.012);
            float3 c = chrome_room(elevation, aa, skyTop, skyLow, floorNear, floorFar);
            // a bright seam of haze just over the horizon
            c += chrome_bump((elevation - 0.03) / 0.025) * (dark ? 0.3 : 0.45);

            // a thin film's colours on the curves, faint: the Y2K sheen
            float bend = saturate(1 - n.z);
            float3 film = 0.5 + 0.5 * cos(TAU * (bend * 1.6 + q.x * 0.25 + clock * 2) + float3(0, 2.1, 4.2));
            float onCurve = smoothstep(0.05, 0.3, bend) * (1 - smoothstep(0.55, 0.9, bend));
            c = lerp(c, c * (0.6 + 0.8 * lerp(film, hue, tinted)), 0.22 * onCurve);

            // the key light, going slowly round: a gleam that glides along each tube
            float orbit = TAU * frac(clock * 3);
            float3 light = normalize(float3(cos(orbit) * 0.75, -0.5 + 0.25 * sin(orbit), 0.55));
            float gleam = pow(saturate(dot(r, light)), 40);
            // the studio's flash: a soft band that crosses the screen every 7.5 s, bent by the surface
            float2 pixel = center + onScreen;
            float wide = viewport.x / viewport.y;
            float sweep = lerp(-0.8, wide + 0.8, frac(clock * 8));
            float band = (pixel.x + pixel.y * 0.45) / viewport.y + n.x * 0.08 - n.y * 0.04;
            float flash = chrome_bump((band - sweep) / 0.07);
            float lit = fx.z;
            c += (gleam * 1.2 + flash * 0.7) * lit;
            // the rim catches light on a dark backdrop, and darkens to an outline on White
            float rim = pow(bend, 2.5);
            c = dark ? c * (1 - 0.6 * rim) : c + rim * 0.16;
            // a word not being sung is duller metal
            c *= lerp(0.68, 1.0, saturate(lit));

            float shadowA = (1 - shapeA) * halo * shadow;
            float shine = (1 - shapeA) * halo * glow;
            float3 rgb = saturate(c) * shapeA + skyLow * shine;
            return float4(rgb, saturate(shapeA + shadowA + shine)) * alpha;
        }
        """;

    public const string Particles = """
        float pt_seed(float2 cellIndex) { return frac(sin(dot(cellIndex, float2(12.9898, 78.233))) * 43758.5453); }

        float4 fx_particles(float4 o, float2 uv, float shapeA, float halo) {
            float form = fx.x;
            float2 cell = fx.zw;
            float2 uvDx = ddx(uv), uvDy = ddy(uv);
            float2 grid, local;
            // a moving piece's quad is centred on its streak (barInk.xy, in cells, tail to head): `head` is the
            // cell's own place on it
            float2 streak = float2(0, 0);
            if (form > 1.5) {
                float2 g = (uv - textRect.xy) / cell;
                grid = floor(g);
                local = g - grid - 0.5;
            } else {
                float2 middle = (uvRect.xy + uvRect.zw) * 0.5;
                grid = floor((middle - textRect.xy) / cell);
                local = (uv - middle) / cell;
                streak = barInk.xy;
            }
            float2 head = local - streak * 0.5;
            if (form < 1.5 && form > 0.001 && dot(streak, streak) > 1e-6) {
                float4 x = t.SampleGrad(s, uv - streak * 0.5 * cell, uvDx, uvDy);
                shapeA = x.r;
                halo = x.g;
            }
            float2 home = textRect.xy + (grid + 0.5) * cell;
            float seed = pt_seed(grid);
            float twinkle = 0.5 + 0.5 * sin(fx.y * (1 + floor(seed * 3)) + seed * 6.2831853);

            // its piece of the letters, with a soft round spot in the middle of the cell that pulses on its own slow
            // beat (round, so the settled word shows grains of light, not a grid of squares); one cell in nine now and
            // then catches the light
            float3 rgb = ink.rgb * shapeA;
            // a piece's own shadow would show its square: only the whole word has one (eased in after it settles); a dot
            // in flight keeps a soft dark ring instead, so it reads over a busy picture
            float a = shapeA + (1 - shapeA) * halo * (form > 1.5 ? shadow : 0);
            float shine = (1 - shapeA) * halo * glow;
            float spot = exp(-dot(head, head) * 9);
            float glint = pow(twinkle, 12) * step(0.89, frac(seed * 7.13)) * exp(-dot(head, head) * 10);
            rgb = rgb * (0.93 + 0.16 * spot * twinkle * twinkle) + barText.rgb * shapeA * glint * 0.9 + ink.rgb * shine;
            float4 piece = float4(rgb, saturate(a + shine));
            if (form > 1.5) return piece * alpha;
            piece *= step(abs(head.x), 0.5) * step(abs(head.y), 0.5);
            if (form > 0.999) return piece * alpha;

            // in flight: a glowing dot, as bright as its cell is full (four samples of the mip a cell wide)
            float texW, texH, levels;
            t.GetDimensions(0, texW, texH, levels);
            float lod = max(log2(max(cell.x * texW, cell.y * texH)) - 1, 0);
            float2 q = cell * 0.25;
            float full = 0.25 * (t.SampleLevel(s, home + float2(-q.x, -q.y), lod).r + t.SampleLevel(s, home + float2(q.x, -q.y), lod).r
                               + t.SampleLevel(s, home + float2(-q.x, q.y), lod).r + t.SampleLevel(s, home + float2(q.x, q.y), lod).r);
            // the nearest point of its streak, dimmer toward the tail, and the whole a little dimmer the longer it is
            float length2 = dot(streak, streak);
            float along = length2 > 1e-6 ? saturate(dot(local + streak * 0.5, streak) / length2) : 1;
            float r = length(local - streak * (along - 0.5));
            float trail = along * along / (1 + 0.1 * sqrt(length2));
            float core = (1 - smoothstep(0.12, 0.42 * (0.4 + 0.6 * along), r)) * saturate(full * 1.7) * trail;
            float haze = exp(-r * r * 4.5) * full * 0.55 * trail;
            float3 dotRgb = (barText.rgb * core + ink.rgb * haze) * (0.75 + 0.5 * twinkle);
            float dark = exp(-r * r * 2.2) * saturate(full * 1.5) * 0.55 * shadow * trail;
            float4 glowDot = float4(dotRgb, saturate(core + haze * 0.6 + dark));
            return lerp(glowDot, piece, form) * alpha;
        }
        """;
    public const string Reveal = """
        static const float2 reveal_taps[12] = {
            float2(0.2041, 0.0000), float2(-0.2607, 0.2388), float2(0.0399, -0.4547), float2(0.3286, 0.4286),
            float2(-0.6030, -0.1067), float2(0.5712, -0.3634), float2(-0.1911, 0.7107), float2(-0.3644, -0.7016),
            float2(0.7906, 0.2887), float2(-0.8224, 0.3395), float2(0.3965, -0.8472), float2(0.2930, 0.9341) };

        float4 fx_reveal(float4 o, float2 uv, float shapeA, float halo) {
            float2 pxPerUv = 2 * halfSize / (uvRect.zw - uvRect.xy);
            float across = (uv.x - textRect.x) * pxPerUv.x;
            float edge = max(stroke, 0.5);
            float behind = 1 - smoothstep(fx.y - edge, fx.y + edge, across);
            float reach = lerp(fx.x, fx.z, behind);
            float2 c = float2(shapeA, halo);
            if (reach > 0.4) {
                uint tw, th, levels;
                t.GetDimensions(0, tw, th, levels);
                float2 r = reach / pxPerUv;
                float coarsest = log2(max(textRect.x * tw, 2)) - 0.25;
                float lod = clamp(log2(max(r.x * tw * 0.5, 1)), 0, coarsest);
                float2 sum = 0;
                float total = 0;
                [unroll] for (int tap = 0; tap < 12; tap++) {
                    float2 d = reveal_taps[tap];
                    float g = exp(-2 * dot(d, d));
                    sum += t.SampleLevel(s, uv + d * r, lod).rg * g;
                    total += g;
                }
                c = lerp(c, sum / total, saturate(reach - 0.4));
            }
            float a = c.x;
            float3 tint = lerp(barInk.rgb, ink.rgb, behind);
            float shine = (1 - a) * c.y * glow;
            float covered = saturate(a + (1 - a) * c.y * shadow + shine);
            float af = alpha * lerp(fx.w, 1, behind);
            float role = barText.x, mixed = barText.y;
            float share = af;
            if (role > 3.5) { share = alpha * behind; tint = ink.rgb; }
            else if (role > 2.5) { share = alpha * fx.w * (1 - behind * behind); tint = barInk.rgb; }
            else if (role > 1.5) share = af * mixed;
            else if (role > 0.5) share = af * (1 - mixed) / max(1 - af * mixed, 0.001);
            return float4(tint * (a + shine), covered) * share;
        }
        """;
    public const string Breath = """
        float4 fx_breath(float4 o, float2 uv, float shapeA, float halo) {
            if (fx.w <= 0.001) return o;
            float across = (uv.x - textRect.x) / max(textRect.z, 0.001);
            float feather = 0.26;
            float edge = lerp(-feather, 1 + feather, fx.z);
            float ahead = smoothstep(edge - feather, edge + feather, across);
            return o * (1 - fx.w * ahead);
        }
        """;
    public const string FlyThrough = """
        float4 fx_flythrough(float4 o, float2 uv, float shapeA, float halo) {
            if (fx.z > 0.5) {
                float2 q = (uv - 0.5) * 2;
                float r2 = dot(q, q);
                float light = exp(-r2 * 4.0) * saturate(1 - r2);
                float2 px = uv * 2 * halfSize;
                float n = frac(52.9829189 * frac(dot(px, float2(0.06711056, 0.00583715)))) - 0.5;
                float lit = saturate(light * alpha + n * (1.5 / 255.0) * smoothstep(0.0, 0.05, light));
                return float4(ink.rgb * lit, lit);
            }
            float amount = fx.x;
            if (amount < 0.01) return o;
            float tw, th;
            t.GetDimensions(tw, th);
            float2 pixel = (uvRect.zw - uvRect.xy) / max(2 * halfSize, float2(1, 1));
            float radius = max(fx.y, 0.5);
            float texels = radius * max(pixel.x * tw, pixel.y * th);
            float level = log2(max(texels * 0.55, 1.0));
            float2 a = pixel * radius * float2(0.66, 0.26), b = pixel * radius * float2(-0.26, 0.66);
            float2 x = t.SampleLevel(s, uv, level).rg * 0.2
                     + t.SampleLevel(s, uv + a, level).rg * 0.2 + t.SampleLevel(s, uv - a, level).rg * 0.2
                     + t.SampleLevel(s, uv + b, level).rg * 0.2 + t.SampleLevel(s, uv - b, level).rg * 0.2;
            float c = lerp(shapeA, x.r, amount), g = lerp(halo, x.g, amount);
            float cover = c + (1 - c) * g * shadow;
            float3 rgb = ink.rgb * c;
            float shine = (1 - c) * g * glow;
            rgb += ink.rgb * shine;
            return float4(rgb, saturate(cover + shine)) * alpha;
        }
        """;
    public const string Poster = """
        float poster_box(float2 p, float2 half, float r) {
            float2 d = abs(p) - half + r;
            return length(max(d, float2(0, 0))) + min(max(d.x, d.y), 0.0) - r;
        }
        float4 fx_poster(float4 o, float2 uv, float shapeA, float halo) {
            int m = (int)(glow + 0.5);
            float2 p = (uv - 0.5) * 2 * halfSize;
            if (m == 1 || m == 2) {
                float2 plateHalf = max(halfSize - 1.5, float2(0, 0));
                float plate = saturate(0.5 - poster_box(p, plateHalf, min(stroke, min(plateHalf.x, plateHalf.y))));
                float cover = 0;
                if (m == 1) {
                    float2 g = 0.5 + (p - fx.zw) / (2 * fx.xy);
                    cover = t.Sample(s, g).r;
                }
                float3 rgb = ink.rgb * (1 - cover) + barText.rgb * cover * bar;
                float a = (1 - cover) + cover * bar;
                return float4(rgb, a) * (plate * alpha);
            }
            float3 col = ink.rgb;
            float inBlock = 0;
            if (fx.z > 0) {
                float ca = cos(angle), sa = sin(angle);
                float2 sp = center + float2(ca * p.x - sa * p.y, sa * p.x + ca * p.y);
                inBlock = saturate(0.5 - poster_box(sp - fx.xy, fx.zw, 0));
                col = lerp(ink.rgb, barInk.rgb, inBlock);
            }
            float a = shapeA;
            if (m == 3) {
                // hollow: the letter less its middle, where the lightly blurred shape (blue: PosterHollowGlyph) is still
                // nearly whole — the outline moved in by a stroke's width, cut sharp
                float inner = t.Sample(s, uv).b;
                float middle = saturate((inner - 0.86) / max(fwidth(inner), 0.0001) + 0.5);
                a = saturate(shapeA - middle);
            }
            float clip = 1;
            if (bar > 0.5) clip = saturate(p.y - barText.x + 0.5) * saturate(barText.y - p.y + 0.5);
            // the soft shadow a word takes over a picture; none over the block, which is solid
            float sh = (1 - a) * halo * shadow * (1 - inBlock);
            return float4(col * a, a + sh) * (alpha * clip);
        }
        """;
    public const string Hologram = """
        float holo_hash(float2 p) {
            p = frac(p * float2(233.34, 851.73));
            p += dot(p, p + 23.45);
            return frac(p.x * p.y);
        }

        float4 fx_hologram(float4 o, float2 uv, float shapeA, float halo) {
            float2 span = uvRect.zw - uvRect.xy;
            float2 q = (uv - uvRect.xy) / span;
            // where this pixel is on the screen: the quad's own pixels, turned by its angle
            float2 local = (q - 0.5) * halfSize * 2;
            float ca = cos(angle), sa = sin(angle);
            float2 screen = center + float2(ca * local.x - sa * local.y, sa * local.x + ca * local.y);
            float2 texel = span / max(halfSize * 2, 1);
            float lit = barInk.x;
            float flick = fx.y;
            float rollAt = (screen.y - barText.z) / (viewport.y * 0.09);
            float roll = exp(-rollAt * rollAt);

            if (fx.w < 0) {
                // the projector's fan: light rising from a narrow edge at the bottom, opening and fading upward, in
                // faint rays that shimmer slowly
                float across = q.x * 2 - 1;
                float open = lerp(1.0, 0.55, q.y);
                float ray = across / open;
                float inside = 1 - smoothstep(0.6, 1.0, abs(ray));
                float rise = pow(q.y, 2.2);
                float rays = 0.6 + 0.4 * sin(ray * 21 + 6.2831853 * fx.x) * sin(ray * 9.3 - 6.2831853 * fx.x + 1.7);
                float k = inside * rise * rays * 0.13 * flick * alpha * (1 + 0.6 * roll);
                return float4(ink.rgb * k, k * 0.3);
            }

            float depth = fx.w;
            // a tear: a band of rows slips sideways for a moment
            float band = 1 - smoothstep(barText.y - 1, barText.y + 1, abs(screen.y - barText.x));
            float slip = fx.z * band;
            float2 at = uv - float2(slip * texel.x, 0);
            // further back, a little out of focus (the glyph's next mip, part way)
            float4 c = t.SampleBias(s, at, depth);
            float body = c.r;

            // the colour comes apart a hair, more inside a tear
            float pixelScale = max(viewport.y / 1080, 0.5);
            float apart = (1.6 + 2.6 * saturate(abs(slip) * 0.2)) * (1 - 0.5 * depth) * pixelScale;
            float left = t.Sample(s, at - float2(apart * texel.x, 0)).r;
            float right = t.Sample(s, at + float2(apart * texel.x, 0)).r;
            // the letters' edges: the shape against a blurred copy of itself (the glyph's smaller mips), blurred by a
            // twentieth of the letters' size, so the edge is as wide on small words as on large ones
            uint texW, texH, mips;
            t.GetDimensions(0, texW, texH, mips);
            float blurred = t.SampleLevel(s, at, log2(max(0.05 * textRect.w * texH, 1.0))).r;
            float rim = body * saturate((1 - blurred) * 2.4);

            // fine scanlines drifting slowly down the screen, the same for every word
            float period = max(3.0, viewport.y / 330);
            float rows = 0.5 + 0.5 * cos(6.2831853 * (screen.y / period - fx.x));

            // scanned in from the top down: what's above the bright line is there, what's below only faintly
            float down = (uv.y - textRect.y) / textRect.w;
            float front = lerp(-0.12, 1.12, barInk.y);
            float done = smoothstep(front + 0.05, front - 0.05, down);
            float fromFront = (down - front) / 0.028;
            float scanning = barInk.y > 0.001 && barInk.y < 0.999 ? exp(-fromFront * fromFront) : 0;
            float there = lerp(barInk.z, 1, done);
            float solid = lerp(0.3, 1, done);

            // the light comes up from the projector under the line: a little stronger toward the letters' feet
            float fill = body * solid * lerp(0.5, 1, rows) * (0.86 + 0.28 * saturate(down));
            float edgeL = saturate(left - body), edgeR = saturate(right - body);
            float3 rgb;
            float a;
            if (lit > 0.5) {
                // light: the fill translucent, the edges brighter and whiter, the glow spilling round, the fringes
                // red one side and blue the other
                float3 hot = lerp(ink.rgb, float3(1, 1, 1), 0.55);
                // the word being sung (more glow) is a touch whiter inside
                rgb = lerp(ink.rgb, hot, 0.18 * saturate(glow - 0.3)) * fill * 0.92 + hot * rim * 0.9;
                a = fill * 0.72 + rim * 0.5;
                rgb += float3(1.0, 0.22, 0.5) * edgeL * 0.55 + float3(0.2, 0.55, 1.0) * edgeR * 0.55;
                a += (edgeL + edgeR) * 0.16;
                float spill = c.g * (1 - body) * glow;
                rgb += ink.rgb * spill * 0.5;
                a += spill * 0.18;
                rgb *= 1 + 0.4 * roll;
                // now and then a scanline in the letters flares for a moment, here and there across the projection
                float flare = holo_hash(float2(floor(screen.y / period - fx.x), floor(fx.x * 37)));
                rgb += ink.rgb * fill * (flare > 0.985 ? 0.6 : 0);
                rgb += hot * scanning * (body * 0.85 + c.g * 0.25);
                a += scanning * body * 0.4;
                // further back: dimmer, and a little deeper in colour
                rgb *= 1 - 0.3 * depth;
                // over a moving picture, a soft dark halo keeps the light words apart from it
                a += (1 - saturate(a)) * c.g * (1 - body) * shadow * done;
            } else {
                // on White: the same picture in a deep ink, the scanlines thinning it, the fringes faint
                a = fill * 0.85 + rim * 0.45;
                rgb = ink.rgb * a;
                float fringe = (edgeL + edgeR) * 0.25;
                rgb += (float3(0.85, 0.1, 0.4) * edgeL + float3(0.1, 0.45, 0.95) * edgeR) * 0.25;
                a += fringe;
                float spill = c.g * (1 - body) * glow * 0.14;
                rgb += ink.rgb * spill;
                a += spill;
                rgb += ink.rgb * scanning * body * 0.4;
                a += scanning * body * 0.4;
                a *= 1 - 0.25 * depth;
                rgb *= 1 - 0.25 * depth;
            }
            float k = there * flick * alpha;
            return float4(rgb, saturate(a)) * k;
        }
        """;
    public const string Shatter = """
        float4 fx_shatter(float4 o, float2 uv, float shapeA, float halo) {
            float2 span = max(uvRect.zw - uvRect.xy, float2(1e-6, 1e-6));
            float2 p = (uv - (uvRect.xy + uvRect.zw) * 0.5) / span * 2 * halfSize;
            float2 own = max(halfSize - barText.z, float2(0.5, 0.5));
            float2 q = p / (2 * own) * float2(barText.y, 1);
            float px = 2 * own.y;
            float d1 = (dot(q, float2(cos(fx.x), sin(fx.x))) - fx.y) * px;
            float d2 = (dot(q, float2(cos(fx.z), sin(fx.z))) - fx.w) * px;
            float2 side = own - abs(p);
            float edge = min(min(d1, d2), min(side.x, side.y));
            float keep = saturate(edge - barText.x + 0.5);
            float rim = (1 - smoothstep(barText.x + 1.2, barText.x + 3.0, edge)) * shapeA * saturate(stroke);
            o.rgb += (barInk.rgb - ink.rgb) * rim * alpha;
            return o * keep;
        }
        """;
    public const string Glow = """
        float3 glow_rgb(float3 lab) {
            float3 lms = float3(lab.x + 0.3963377774 * lab.y + 0.2158037573 * lab.z,
                                lab.x - 0.1055613458 * lab.y - 0.0638541728 * lab.z,
                                lab.x - 0.0894841775 * lab.y - 1.2914855480 * lab.z);
            lms = lms * lms * lms;
            float3 lin = saturate(float3(dot(lms, float3(4.0767416621, -3.3077115913, 0.2309699292)),
                                         dot(lms, float3(-1.2684380046, 2.6097574011, -0.3413193965)),
                                         dot(lms, float3(-0.0041960863, -0.7034186147, 1.7076147010))));
            return lerp(lin * 12.92, 1.055 * pow(lin, 1.0 / 2.4) - 0.055, step(0.0031308, lin));
        }

        float glow_blob(float2 q, float2 at, float2 reach) {
            float2 d = (q - at) / reach;
            return exp(-dot(d, d)) + 1e-5;
        }

        // the sheet's colour (Oklab) at a place on the screen (-1 to 1 across, -1 to 1 down)
        float3 glow_sheet(float2 m, float sing) {
            float t1 = fx.y, t2 = fx.z, t3 = fx.w;
            float2 q = m + 0.12 * float2(sin(m.y * 2.7 + t1 + 1.6 * sin(m.x * 1.4 - t2)),
                                         sin(m.x * 2.2 - t2 + 1.4 * sin(m.y * 2.0 + t1)));
            q += sing * 0.06 * float2(sin(m.y * 8.0 + m.x * 3.0 - t3), sin(m.x * 6.5 - m.y * 2.5 + t3 + 1.3));
            // four blobs that each keep to their own stretch of the line (so it always shows all three colours) and a
            // fifth that roams across them all
            float2 r = float2(0.44, 0.5);
            float w0 = glow_blob(q, float2(-0.78 + 0.28 * sin(t1 + 0.3), -0.05 + 0.30 * sin(t2 * 2.0 + 1.9)), r);
            float w1 = glow_blob(q, float2(-0.26 + 0.28 * sin(t1 * 2.0 + 2.4), 0.12 + 0.30 * cos(t2 + 0.7)), r);
            float w2 = glow_blob(q, float2(0.26 + 0.28 * cos(t1 + 4.1), -0.12 + 0.30 * sin(t2 * 3.0 + 5.2)), r);
            float w3 = glow_blob(q, float2(0.78 + 0.28 * sin(t2 * 2.0 + 0.6), 0.10 + 0.30 * cos(t1 + 3.3)), r);
            float w4 = glow_blob(q, float2(0.9 * sin(t1 + t2 + 1.0), 0.45 * sin(t2 * 2.0 + t1 + 4.4)), r * 0.85);
            float3 a = ink.rgb, b = barInk.rgb, c = barText.rgb;
            float3 lab = (a * w0 + b * w1 + c * w2 + a * w3 + b * w4) / (w0 + w1 + w2 + w3 + w4);
            // the word being sung: a slow wave of hue and light running through it along the line, as if its colours flowed on
            float wave = sin(m.x * 5.0 + m.y * 2.0 - t3);
            float turn = sing * 0.3 * wave, ct = cos(turn), st = sin(turn);
            lab.yz = float2(ct * lab.y - st * lab.z, st * lab.y + ct * lab.z);
            lab.x += sing * 0.03 * wave;
            return lab;
        }

        float4 fx_glow(float4 o, float2 uv, float shapeA, float halo) {
            float sing = fx.x, defocus = bar, bloom = stroke;
            bool onWhite = glow > 0.5;
            // where this pixel is on the screen
            float2 span = uvRect.zw - uvRect.xy;
            float2 off = ((uv - uvRect.xy) / span * 2 - 1) * halfSize;
            float ca = cos(angle), sa = sin(angle);
            float2 at = center + float2(ca * off.x - sa * off.y, sa * off.x + ca * off.y);
            float2 m = (at / viewport - 0.5) * 2;

            // the texture's mip that matches the quad's size on the screen, and an em in the texture
            float tw, th, levels;
            t.GetDimensions(0, tw, th, levels);
            float2 texels = abs(span) * float2(tw, th);
            float lod = clamp(log2(max(max(texels.x / (2 * halfSize.x), texels.y / (2 * halfSize.y)), 1e-4)), 0, levels - 1);
            float2 em = corner * 20 * abs(span) / (2 * halfSize);

            // twelve taps on two rings, a little blurrier mip: the halo spread wider (g), the letters out of focus (r)
            // (the rings turned by a fixed random angle at each pixel, so twelve taps blur as a smooth disc, not twelve ghosts)
            float jitter = frac(sin(dot(floor(at), float2(39.3468, 11.1357))) * 24634.6345) * 6.2831853;
            float2 ring = 0;
            float inner = 0;
            [unroll] for (int k = 0; k < 12; k++) {
                float turn = jitter + k * 0.5235988 + (k & 1) * 0.2617994;
                float reach = (k & 1) ? 0.115 : 0.06;
                float2 tap = t.SampleLevel(s, uv + float2(cos(turn), sin(turn)) * em * reach, lod + 1).rg;
                ring += tap;
                if (!(k & 1)) inner += tap.r;
            }
            ring /= 12;
            inner /= 6;
            float inside = lerp(shapeA, ring.r, saturate(defocus * 1.25));

            float3 lab = glow_sheet(m, sing);
            lab.x += sing * (onWhite ? -0.03 : 0.07);
            // lit from within: the middle of each stroke a touch lighter (more while it's sung), so the letters read as
            // light rather than paint; kept faint, or it turns into a neon sign's tube
            float core = saturate((inner - 0.6) * 2.5);
            lab.x += (onWhite ? 0.01 : 0.015 + 0.03 * sing) * core;
            lab.yz *= 1 + 0.2 * sing;
            float3 fill = glow_rgb(lab);

            float spread = 0.25 * halo + 0.75 * ring.g;
            float b = spread * bloom * (1 - inside);

            float3 rgb;
            float a;
            if (onWhite) {
                // on paper a glow is a pale haze of the colour, laid over
                float3 haze = glow_rgb(float3(max(lab.x, 0.72), lab.yz * 1.15));
                float hazeA = b * 0.6;
                rgb = fill * inside + haze * hazeA;
                a = inside + hazeA;
            } else {
                // light added around the letters (alpha untouched), over the soft shadow a picture gets
                float3 light = glow_rgb(float3(lab.x, lab.yz * 1.3));
                rgb = fill * inside + light * b * 0.75;
                a = inside + (1 - inside) * halo * shadow;
            }
            // a touch of fixed grain keeps the soft bloom from banding
            float grain = frac(sin(dot(floor(at), float2(12.9898, 78.233))) * 43758.5453) - 0.5;
            rgb = max(rgb + grain * (1.5 / 255.0) * saturate(a + b), 0);
            return float4(rgb, saturate(a)) * alpha;
        }
        """;
    public const string Tunnel = """
        float4 fx_tunnel(float4 o, float2 uv, float shapeA, float halo) {
            if (fx.w > 1.5) {
                float2 p = (uv - 0.5) * 2 * halfSize;
                float d = abs(length(p) - fx.x);
                float core = 1 - smoothstep(stroke - 0.8, stroke + 0.8, d);
                float light = exp(-d * d / max(glow * glow, 0.01)) * 0.42;
                float off = abs(atan2(p.y, p.x) - fx.y);
                off = min(off, 6.2831853 - off);
                float under = exp(-pow(max(off - fx.z, 0) / 0.85, 2));
                float a = saturate(core + light) * lerp(0.3, 1.0, under);
                return float4(ink.rgb * a, a) * alpha;
            }
            if (fx.w > 0.5) {
                float2 g = (uv - 0.5) * 2;
                float r2 = dot(g, g);
                float light = exp(-r2 * 3.2) * saturate(1 - r2);
                float2 px = uv * 2 * halfSize;
                float n = frac(52.9829189 * frac(dot(px, float2(0.06711056, 0.00583715)))) - 0.5;
                float lit = saturate(light * alpha + n * (1.5 / 255.0) * smoothstep(0.0, 0.05, light));
                return float4(ink.rgb * lit, lit);
            }
            float2 size = 2 * halfSize / max(uvRect.zw - uvRect.xy, float2(0.0001, 0.0001));
            float2 p = (uv - 0.5) * size;
            float r = max(fx.x, 1.0);
            float tw, th;
            t.GetDimensions(tw, th);
            float level = log2(max(tw / max(size.x, 1.0), 1.0));
            float zoom = fx.y, turn = fx.z;
            float2 from = float2(p.x, p.y + r);
            // how far this pixel's word moved over the shutter (pixels): as many taps as keep them some 3.5 px apart (20 at most), each
            // read from a softer mip so the taps run together into a streak instead of showing as copies
            float smear = length(from) * (zoom + abs(turn));
            int taps = (int)clamp(ceil(smear / 3.5), 1.0, 20.0);
            float lvl = max(level, log2(max(smear / taps * tw / max(size.x, 1.0), 1.0)));
            // the taps weigh less the further back they are: a streak that trails off behind the word, not a box
            float2 x = float2(0, 0);
            float weights = 0;
            [loop] for (int i = 0; i < taps; i++) {
                float k = taps > 1 ? (i + 0.5) / taps : 0;
                float wk = 1 - 0.65 * k;
                float a = turn * k;
                float ca = cos(a), sa = sin(a);
                float2 q = float2(ca * from.x - sa * from.y, sa * from.x + ca * from.y) / max(1 - zoom * k, 0.05);
                float2 at = float2(atan2(q.x, q.y) * r, length(q) - r) / size + 0.5;
                // nothing from past the glyph's edge: a soft mip's edge texel holds some of the word, and clamped it
                // would streak out across the box
                float2 inside = step(0, at) * step(at, 1);
                x += t.SampleLevel(s, at, lvl).rg * (wk * inside.x * inside.y);
                weights += wk;
            }
            x /= weights;
            float c = x.r, g = x.g;
            float cover = c + (1 - c) * g * shadow;
            float3 rgb = ink.rgb * c;
            float shine = (1 - c) * g * glow;
            rgb += ink.rgb * shine;
            return float4(rgb, saturate(cover + shine)) * alpha;
        }
        """;
    public const string Spiral = """
        // (the names t and s are the word shader's texture and sampler: here the turns are `turn`)
        float2 spiral_at(float turn) {
            float th = barInk.z + 6.2831853 * turn;
            return float2((barInk.x + barText.x * turn) * cos(th), (barInk.y + barText.y * turn) * sin(th));
        }

        float4 fx_spiral(float4 o, float2 uv, float shapeA, float halo) {
            if (fx.x > 1.5) {
                float2 X = (uv - 0.5) * 2 * halfSize;
                float ax = barInk.x, ay = barInk.y, th0 = barInk.z, gx = barText.x, gy = barText.y, turns = barText.z;
                float best = 1e9, bestT = 0;
                // where round a turn the pixel is, in the inner turn's proportions; each turn's own guess is wrapped next
                // to it, so that by the inner end's angle (where a turn's t runs on into the next's) no two guesses fall
                // on either side of it and both miss the ring the pixel is on
                float f0 = frac((atan2(X.y / ay, X.x / ax) - th0) / 6.2831853);
                [loop] for (int n = 0; n <= 4; n++) {
                    if (n > turns + 0.5) break;
                    float rx = ax + gx * (n + 0.5), ry = ay + gy * (n + 0.5);
                    float fn = (atan2(X.y / ry, X.x / rx) - th0) / 6.2831853 - f0;
                    float turn = n + f0 + fn - round(fn);
                    [unroll] for (int k = 0; k < 2; k++) {
                        float th = th0 + 6.2831853 * turn;
                        float cs = cos(th), sn = sin(th);
                        float qx = ax + gx * turn, qy = ay + gy * turn;
                        float2 e = float2(qx * cs, qy * sn) - X;
                        float2 d1 = float2(gx * cs - qx * 6.2831853 * sn, gy * sn + qy * 6.2831853 * cs);
                        turn = clamp(turn - dot(e, d1) / max(dot(d1, d1), 1e-3), 0, turns);
                    }
                    float d = length(spiral_at(turn) - X);
                    if (d < best) { best = d; bestT = turn; }
                }
                float core = 1 - smoothstep(fx.w - 0.8, fx.w + 0.8, best);
                float light = exp(-best * best / max(glow * glow, 0.01)) * 0.42;
                float swell = 0.5 + 0.5 * cos(6.2831853 * (bestT * stroke + fx.z));
                float there = smoothstep(fx.y, fx.y + 0.05, bestT) * (1 - 0.55 * bestT / turns) * smoothstep(turns, turns * 0.6, bestT);
                float a = saturate(core + light) * there * (0.35 + 0.65 * swell * swell) * alpha;
                return float4(ink.rgb * a, a);
            }
            if (fx.x > 0.5) {
                float a = saturate(halo * shadow) * alpha;
                return float4(0, 0, 0, a);
            }
            return o;
        }
        """;
    public const string Globe = """
        float4 fx_globe(float4 o, float2 uv, float shapeA, float halo) {
            float eye = barText.z;
            float3 ray = normalize(float3(uv.x, -uv.y, -1.0));
            float rb = eye * ray.z;
            float disc = rb * rb - (eye * eye - 1.0);
            float3 hit = float3(0, 0, eye) + ray * (-rb - sqrt(max(disc, 0.0)));
            float facing = saturate(-dot(hit, ray));
            if (fx.w > 0.5) {
                // the outline's radius is 1 here: the camera's coordinates times the focal length over the globe's radius
                float rr = length(uv) * sqrt(eye * eye - 1.0);
                float px = max(fx.y, 0.0005);
                float inside = 1.0 - smoothstep(1.0 - px, 1.0 + px, rr);
                float2 toward = normalize(float2(hit.x, hit.y) + float2(0.00001, 0));
                float side = 0.4 + 0.6 * saturate(dot(toward, float2(-0.5, 0.866)) * 0.5 + 0.5);
                float edge = pow(1.0 - facing, fx.z > 0.5 ? 6.0 : 3.5) * inside;
                float outside = max(rr - 1.0, 0.0);
                float spill = exp(-outside * outside / (fx.z > 0.5 ? 0.0004 : 0.0018)) * (1.0 - inside);
                float light = (edge * (fx.z > 0.5 ? 0.3 : 0.36) + spill * (fx.z > 0.5 ? 0.1 : 0.15)) * side;
                // the pixel, counted from the globe's middle (interleaved gradient noise)
                float2 pix = uv * sqrt(eye * eye - 1.0) / px;
                float n = frac(52.9829189 * frac(dot(pix, float2(0.06711056, 0.00583715)))) - 0.5;
                float lit = saturate(light * alpha + n * (1.5 / 255.0) * smoothstep(0.0, 0.02, light));
                float dark = fx.x * inside * (0.75 + 0.25 * facing);
                return float4(ink.rgb * lit, saturate(lit + dark * (1.0 - lit)));
            }
            float3 axis = barInk.xyz, place = fx.xyz;
            float3 meridian = normalize(place - dot(place, axis) * axis);
            float3 east = cross(axis, meridian);
            float lat = asin(clamp(dot(hit, axis), -1.0, 1.0));
            float lon = atan2(dot(hit, east), dot(hit, meridian));
            float2 g = float2(0.5 + lon * barText.x, 0.5 - (lat - stroke) * barText.y);
            float4 c = t.Sample(s, g);
            float inBox = step(0.0, g.x) * step(g.x, 1.0) * step(0.0, g.y) * step(g.y, 1.0);
            float body = c.r * inBox, haze = c.g * inBox;
            float seen = smoothstep(0.03, 0.34, facing) * (0.62 + 0.38 * facing) * step(0.0, disc);
            float a = body + (1.0 - body) * haze * shadow;
            float3 rgb = ink.rgb * body;
            float shine = (1.0 - body) * haze * glow;
            rgb += ink.rgb * shine;
            a = saturate(a + shine);
            return float4(rgb, a) * alpha * seen;
        }
        """;
    public const string Slot = """
        float4 fx_slot(float4 o, float2 uv, float shapeA, float halo) {
            float2 P = center + (uv * 2 - 1) * halfSize;
            float R = fx.z, E = fx.w;
            float2 off = P - barInk.xy;
            float dy = off.y / R;
            float sv = dy * (E + 1) / sqrt(E * E + dy * dy);
            if (abs(sv) >= 1) return float4(0, 0, 0, 0);
            float phi = asin(sv) - atan2(dy, E);
            float c = cos(phi), sn = sin(phi);
            float k = E / (E + 1 - c);
            // how squarely the drum's face meets the eye here: 1 in front, 0 at the rim it's seen to turn away at
            float facing = saturate(c - sn * sn / (E + 1 - c));
            if (stroke > 0.5) {
                // the window: a rectangle with round corners, cut sharp (a pixel's antialiasing)
                float r = barText.x;
                float2 q = abs(off) - float2(barText.z, barText.y) + r;
                float d = length(max(q, float2(0, 0))) + min(max(q.x, q.y), 0.0) - r;
                float inside = saturate(0.5 - d);
                float lit = fx.x * (0.3 + 0.7 * pow(saturate(c), 6.0));
                float shade = fx.y * pow(1 - facing, 1.5) + barInk.z;
                return float4(ink.rgb * lit, saturate(lit + shade)) * (inside * alpha);
            }
            float side = saturate(barText.z - abs(off.x) + 0.5) * saturate(barInk.z - abs(off.y) + 0.5);
            float X = off.x / k;
            float u = 0.5 + X / (2 * barText.x);
            float Hy = barText.y;
            float v = 0.5 + (phi - fx.x) * R / (2 * Hy);
            float tw, th;
            t.GetDimensions(tw, th);
            float across = tw / (2 * barText.x * k);
            float along = th / (2 * Hy * k * max(facing, 0.04));
            float streak = fx.y * R / (2 * Hy);
            // the streak read at 24 points, from a mip level no softer than a third of their spacing (trilinear blurs
            // across as much as along: a level as soft as the spacing smeared the stream sideways too); each pixel's
            // points shifted by its own fraction of a step (interleaved gradient noise), so they blend into one smear
            // rather than standing as copies
            const int taps = 24;
            float level = log2(max(max(across, along), 1.0));
            float2 x = float2(0, 0);
            if (abs(streak) * th < 1.5) {
                x = t.SampleLevel(s, float2(u, v), level).rg;
            } else {
                level = max(level, min(log2(max(abs(streak) * th / taps * 0.34, 1.0)), 3.0));
                float jitter = frac(52.9829189 * frac(dot(P, float2(0.06711056, 0.00583715))));
                [unroll] for (int i = 0; i < taps; i++)
                    x += t.SampleLevel(s, float2(u, v + streak * ((i + jitter) / taps)), level).rg;
                x /= taps;
            }
            float cov = x.r, hal = x.g;
            float a = cov + (1 - cov) * hal * shadow;
            float3 rgb = ink.rgb * cov;
            float shine = (1 - cov) * hal * glow;
            rgb += ink.rgb * shine;
            a = saturate(a + shine);
            // the drum's face turns from the light toward its rim
            float lit = pow(saturate(c), 2.0) * smoothstep(0.0, 0.12, facing) * side;
            return float4(rgb, a) * (alpha * lit);
        }
        """;
    public const string Zoom = """
        // white noise per pixel of the word's own frame (an integer hash: interleaved gradient noise's diagonal grain
        // showed as hatching in a long smear)
        float zoom_noise(float2 p) {
            uint2 q = (uint2)(int2)floor(p + 65536.0);
            uint h = q.x * 1664525u + q.y * 1013904223u;
            h ^= h >> 16;
            h *= 0x7feb352du;
            h ^= h >> 15;
            h *= 0x846ca68bu;
            h ^= h >> 16;
            return (h & 0xFFFFFFu) / 16777216.0;
        }

        float4 fx_zoom(float4 o, float2 uv, float shapeA, float halo) {
            float defocus = barInk.x;
            float2 span = uvRect.zw - uvRect.xy;
            float2 p = ((uv - uvRect.xy) / span * 2 - 1) * halfSize;
            float2 grow = fx.xy;
            float2 was = p + float2(grow.x * p.x - grow.y * p.y, grow.x * p.y + grow.y * p.x) + fx.zw;
            float travel = length(was - p);
            if (travel < 0.75 && defocus < 0.75) return o;
            float tw, th;
            t.GetDimensions(tw, th);
            float2 perPixel = span / max(2 * halfSize, float2(1, 1));
            float texels = max(perPixel.x * tw, perPixel.y * th);
            // the lens's blur: the samples spread over a disc of the blur's radius (a golden-angle spiral, turned per
            // pixel), each from a mip a little softer than a pixel — a single read of the mip as wide as the blur showed
            // that mip's texels, magnified, as facets along a big letter's curve
            bool lens = defocus >= 0.75;
            // nothing of the word anywhere the smear and the blur reach from here (one read of a mip whose texels span
            // three times that): clear at once. A word blowing out covers the screen for a few frames, most of it the
            // space between its huge letters, and every sample there would read nothing
            float reach = (travel * 1.5 + defocus + 2) * texels;
            float2 around = t.SampleLevel(s, uv, log2(max(reach * 3, 1.0))).rg;
            if (max(around.x, around.y) < 0.002) return float4(0, 0, 0, 0);
            float level = log2(max(texels * max(defocus * 0.3, 1.0), 1.0));
            // a step of a pixel or less between samples is smooth as it is; only longer steps (a word rushing past) are
            // jittered, which turns their ghosts into a fine grain (on a slow word it frayed the edges)
            int n = (int)clamp(ceil(travel), lens ? 12 : 1, 24);
            float noise = zoom_noise(p);
            float jitter = travel / n > 1.25 || lens ? noise : 0.5;
            float2 sum = float2(0, 0);
            float weight = 0;
            [loop] for (int k = 0; k < n; k++) {
                float back = (k + jitter) / n;
                // the point of the word that lay here `back` of the shutter ago: p = q + back·((S − 1)q + shift), so
                // q = (p − back·shift) / (1 + back·(S − 1)), a division of complex numbers
                float2 num = p - back * fx.zw;
                float2 den = float2(1 + back * grow.x, back * grow.y);
                float2 q = float2(num.x * den.x + num.y * den.y, num.y * den.x - num.x * den.y) / max(dot(den, den), 1e-6);
                if (lens) {
                    float turn = k * 2.39996323 + noise * 6.2831853;
                    q += float2(cos(turn), sin(turn)) * defocus * sqrt((k + 0.5) / n);
                }
                float2 at = uvRect.xy + (q / max(halfSize, float2(1e-3, 1e-3)) * 0.5 + 0.5) * span;
                // the trail fades toward the past: a shutter that opens at once and closes slowly (26.11.2026: an even
                // one drew a fast zoom's trail as hard-edged copies of the word, one at each end)
                float w = 1 - 0.85 * back;
                sum += t.SampleLevel(s, at, level).rg * w;
                weight += w;
            }
            sum /= weight;
            float c = sum.x, g = sum.y;
            float cover = c + (1 - c) * g * shadow;
            float3 rgb = ink.rgb * c;
            float shine = (1 - c) * g * glow;
            rgb += ink.rgb * shine;
            return float4(rgb, saturate(cover + shine)) * alpha;
        }
        """;
    public const string Split = """
        float4 fx_split(float4 o, float2 uv, float shapeA, float halo) {
            float2 span = uvRect.zw - uvRect.xy;
            float2 q = (uv - uvRect.xy) / span;
            // where this pixel is on the screen (the halves are never turned) and how much of the texture a pixel takes
            float2 screen = center + (q - 0.5) * halfSize * 2;
            float2 texel = span / max(halfSize * 2, 1);
            float side = stroke;
            float vCut = barInk.y;

            // the letters' cut edge, smooth: read them at the nearest row on this side of the cut, and cover as much of the
            // pixel as lies on this side
            float2 base = uv;
            float cutCover = 1;
            if (side > 0.5) { cutCover = saturate((vCut - uv.y) / texel.y + 0.5); base.y = min(uv.y, vCut - 0.5 * texel.y); }
            else if (side < -0.5) { cutCover = saturate((uv.y - vCut) / texel.y + 0.5); base.y = max(uv.y, vCut + 0.5 * texel.y); }

            // a moving half is blurred along its way: the letters as they were across the shutter, never across the cut.
            // Each of the sixteen reads is softened by the step between them (a smaller mip, by the texture's own slope
            // scaled up), so the trail is smooth instead of sixteen sharp copies
            float body = 0, haloSum = 0;
            float2 slopeX = ddx(uv), slopeY = ddy(uv);
            if (dot(barText.yz, barText.yz) > 0.25) {
                float2 trail = barText.yz * texel;
                float soften = max(length(barText.yz) / 15, 1);
                [unroll] for (int k = 0; k < 16; k++) {
                    float2 at = base + trail * (k / 15.0);
                    float keep = side > 0.5 ? step(at.y, vCut) : side < -0.5 ? step(vCut, at.y) : 1;
                    float4 c = t.SampleGrad(s, at, slopeX * soften, slopeY * soften);
                    body += c.r * keep;
                    haloSum += c.g * keep;
                }
                body /= 16;
                haloSum /= 16;
            } else {
                float4 c = t.Sample(s, base);
                body = c.r;
                haloSum = c.g;
            }
            body *= cutCover;

            // how far from the cut, in the line's heights
            float fromCut = abs(base.y - vCut) / max(textRect.w, 0.0001);
            float seam = lerp(1, smoothstep(0.0, 0.16, fromCut), barInk.z);
            float3 rgb = ink.rgb * body;
            float a = body + (1 - body) * haloSum * shadow * seam * cutCover;
            float shine = (1 - body) * haloSum * glow;
            rgb += ink.rgb * shine;
            a += shine;
            // while the rule flashes, the letters' cut edge catches its light: a glow spilling from the edge
            float hot = barInk.x * exp(-fromCut / 0.05) * cutCover;
            float3 hotInk = lerp(ink.rgb, float3(1, 1, 1), 0.6);
            float spill = hot * haloSum * (1 - body) * 0.8;
            rgb += hotInk * (spill + hot * body * 0.35);
            a = saturate(a + spill);

            // the band: soft at its outer edges, where the halves go out and come in; sharp at the cut, the clip line
            float f = max(barText.x, 1);
            float across = smoothstep(fx.x, fx.x + f, screen.x) * (1 - smoothstep(fx.z - f, fx.z, screen.x));
            float above = side < -0.5 ? saturate(screen.y - fx.y + 0.5) : smoothstep(fx.y, fx.y + f, screen.y);
            float below = side > 0.5 ? saturate(fx.w - screen.y + 0.5) : 1 - smoothstep(fx.w - f, fx.w, screen.y);
            return float4(rgb, a) * (alpha * across * above * below);
        }
        """;
    public const string Wall = """
        float4 fx_wall(float4 o, float2 uv, float shapeA, float halo) {
            if (fx.x < 0.5) return o;
            float2 perPx = (uvRect.zw - uvRect.xy) / (2 * halfSize);
            float sum = 0;
            [unroll] for (int k = 0; k < 16; k++) {
                float r = sqrt((k + 0.5) / 16.0) * fx.y;
                float a = k * 2.3999632;
                float2 q = uv + float2(cos(a), sin(a)) * r * perPx;
                float inside = step(0.0, q.x) * step(q.x, 1.0) * step(0.0, q.y) * step(q.y, 1.0);
                sum += t.SampleLevel(s, q, fx.z).g * inside;
            }
            float a = sum / 16.0 * alpha;
            return float4(ink.rgb * a, a);
        }
        """;
    public const string Metro = """
        float4 fx_metro(float4 o, float2 uv, float shapeA, float halo) {
            int m = (int)(glow + 0.5);
            float2 p = (uv - 0.5) * 2 * halfSize;
            if (m <= 2) {
                float len = fx.y, along, across;
                if (m == 1) {
                    along = p.x + len * 0.5;
                    across = abs(p.y);
                } else {
                    float rad = abs(bar);
                    float ang = atan2(p.y, p.x) * (bar < 0 ? -1.0 : 1.0);
                    // just before the start is a little under 0, not nearly a whole turn (a bend is at most a quarter)
                    if (ang < -1.5) ang += 6.2831853;
                    along = ang * rad;
                    across = abs(length(p) - rad);
                }
                float s = fx.x + along;
                float d = across - stroke;
                if (s > fx.z) d = length(float2(s - fx.z, across)) - stroke;
                float inside = (along >= 0 && along < len) ? 1.0 : 0.0;
                float lead = corner > 0 ? smoothstep(0, corner * 20, s) : 1;
                float cov = saturate(0.5 - d) * inside * lead;
                float passed = saturate(fx.w - s + 0.5);
                float3 col = lerp(ink.rgb, barInk.rgb, passed);
                float dd = max(d, 0);
                float sigma = stroke * 0.9 + 2;
                float sh = shadow * 0.5 * exp(-dd * dd / (sigma * sigma)) * inside * lead * (1 - cov);
                return float4(col * cov, cov + sh) * alpha;
            }
            float dist = length(p);
            if (m == 3) {
                float r0 = fx.x, ring = fx.y;
                float outer = saturate(r0 - dist + 0.5);
                float inner = saturate(r0 - ring - dist + 0.5);
                float lit = saturate(fx.z - dist + 0.5);
                float3 col = ink.rgb * (outer - inner) + lerp(barInk.rgb, barText.rgb, lit) * inner;
                float dd = max(dist - r0, 0);
                float sh = shadow * 0.5 * exp(-dd * dd / (r0 * r0 * 0.5 + 4)) * (1 - outer);
                return float4(col, saturate(outer + sh)) * alpha;
            }
            if (m == 6) {
                // light: added to what's under it (the track, the picture), covering nothing
                float dd = max(dist - fx.x, 0);
                return float4(ink.rgb * bar * exp(-dd * dd / max(fx.y * fx.y, 0.01)), 0) * alpha;
            }
            if (m == 4) {
                float d = abs(dist - fx.x) - fx.y;
                float cov = saturate(0.5 - d);
                float dd = max(d, 0);
                float g = 0.5 * exp(-dd * dd / max(fx.z * fx.z, 0.01)) * (1 - cov);
                return float4(ink.rgb * (cov + g), cov) * alpha;
            }
            if (m == 5) {
                float hx = fx.x, rad = fx.y;
                float2 q = float2(max(abs(p.x) - hx, 0), p.y);
                float d = length(q) - rad;
                // full at the head, fading to nothing at the end of the trail
                float trail = hx > 0.5 ? pow(saturate((p.x + hx) / (2 * hx)), 1.6) : 1;
                float cov = saturate(0.5 - d) * trail;
                float dd = max(d, 0);
                float g = bar * exp(-dd * dd / max(fx.z * fx.z, 0.01)) * (0.3 + 0.7 * trail);
                float3 col = ink.rgb * cov + barInk.rgb * g;
                return float4(col, cov) * alpha;
            }
            return o;
        }
        """;
    public const string Waveform = """
        static const float3 WFORM_K = float3(1.31, 2.63, 6.1);
        static const float3 WFORM_MAIN = float3(1, 1, 0.35);
        static const float3 WFORM_M[3] = { float3(0.72, 1.3, 1.6), float3(1.22, 0.62, 0.9), float3(-0.58, 0.95, 2.1) };
        static const float3 WFORM_D[3] = { float3(0.55, -0.9, 1.7), float3(-0.48, 1.25, -2.1), float3(1.35, 0.4, 0.9) };
        static const float WFORM_A[3] = { 0.55, 0.36, 0.24 };

        float wform_unit() { return min(viewport.x, viewport.y * 1.9); }

        float wform_offset(float x, float3 m, float3 shift) {
            float sx = (x - viewport.x * 0.5) / wform_unit();
            float env = 0.22 + 0.78 * exp(-7.0 * sx * sx);
            float3 a = 6.2831853 * sx * WFORM_K + barInk + shift;
            return env * dot(m * fx.xyz, sin(a));
        }

        float4 fx_waveform(float4 o, float2 uv, float shapeA, float halo) {
            if (fx.w < -0.5) {
                float2 p = uv;
                float sx = (p.x - viewport.x * 0.5) / wform_unit();
                float ends = smoothstep(0.0, viewport.x * 0.09, p.x) * smoothstep(viewport.x, viewport.x * 0.91, p.x);
                float middle = 0.55 + 0.45 * exp(-5.0 * sx * sx);
                float thick = corner * 20.0, reach = max(glow, 0.5);
                bool bright = fx.w > -1.5;
                float lit = 0, dark = 0;
                [unroll] for (int i = 0; i < 3; i++) {
                    float3 m = bright ? WFORM_MAIN : WFORM_M[i];
                    float3 shift = bright ? float3(0, 0, 0) : WFORM_D[i];
                    float strength = bright ? 1.0 : WFORM_A[i];
                    float y = barText.x + wform_offset(p.x, m, shift);
                    float slope = (wform_offset(p.x + 1, m, shift) - wform_offset(p.x - 1, m, shift)) * 0.5;
                    float d = abs(p.y - y) / sqrt(1 + slope * slope);
                    float core = 1 - smoothstep(thick - 0.7, thick + 0.7, d);
                    float r2 = d * d / (reach * reach);
                    float light = exp(-r2) * 0.32 + exp(-r2 / 9.0) * 0.07;
                    lit += saturate(core * 0.95 + light * (barText.y > 0.5 ? 1.0 : 0.25)) * strength;
                    dark = max(dark, exp(-r2 / 16.0) * strength);
                    if (bright) break;
                }
                float2 px = p;
                float n = frac(52.9829189 * frac(dot(px, float2(0.06711056, 0.00583715)))) - 0.5;
                float k = saturate(lit * ends * middle * alpha);
                k = saturate(k + n * (1.5 / 255.0) * smoothstep(0.0, 0.03, k));
                float a = k + (1 - k) * dark * shadow * 0.55 * ends * alpha;
                return float4(ink.rgb * k, a);
            }
            // a word on the wave: its letters bent along the line
            float2 span = uvRect.zw - uvRect.xy;
            float2 q = (uv - uvRect.xy) / span;
            float2 local = (q - 0.5) * halfSize * 2;
            float c = cos(angle);
            float bx = barText.y;
            float along = local.x * c;
            float off = wform_offset(bx + along, WFORM_MAIN, float3(0, 0, 0)) - wform_offset(bx, WFORM_MAIN, float3(0, 0, 0)) - tan(angle) * along;
            float bend = off * c * fx.w;
            float2 at = uv - float2(0, bend) * span / max(halfSize * 2, float2(1, 1));
            float2 g = t.Sample(s, at).rg;
            float body = g.r, soft = g.g;
            float3 rgb = ink.rgb * body;
            float cover = body + (1 - body) * soft * shadow;
            float shine = (1 - body) * soft * glow;
            rgb += ink.rgb * shine;
            return float4(rgb, saturate(cover + shine)) * alpha;
        }
        """;
    public const string Collage = """
        float collage_hash(float n) { return frac(sin(n) * 43758.5453); }
        // how far p is outside the edge from a to b (the corners run clockwise on the screen)
        float collage_edge(float2 p, float2 a, float2 b) {
            float2 e = normalize(b - a);
            return (p.x - a.x) * e.y - (p.y - a.y) * e.x;
        }
        // the paper's edge: a box whose corners the scissors each missed by a hair, so no side runs quite parallel
        float collage_paper(float2 p, float2 h, float seed) {
            float j = min(h.y * 0.07, h.x * 0.05);
            float k = seed * 61.7;
            float2 c0 = float2(-h.x, -h.y) + (float2(collage_hash(k + 1.3), collage_hash(k + 2.9)) - 0.5) * 2 * j;
            float2 c1 = float2(h.x, -h.y) + (float2(collage_hash(k + 4.1), collage_hash(k + 0.7)) - 0.5) * 2 * j;
            float2 c2 = float2(h.x, h.y) + (float2(collage_hash(k + 3.3), collage_hash(k + 5.6)) - 0.5) * 2 * j;
            float2 c3 = float2(-h.x, h.y) + (float2(collage_hash(k + 6.2), collage_hash(k + 1.8)) - 0.5) * 2 * j;
            return max(max(collage_edge(p, c0, c1), collage_edge(p, c1, c2)), max(collage_edge(p, c2, c3), collage_edge(p, c3, c0)));
        }
        float4 fx_collage(float4 o, float2 uv, float shapeA, float halo) {
            float2 span = uvRect.zw - uvRect.xy;
            float2 p = ((uv - uvRect.xy) / span - 0.5) * 2 * halfSize;
            // the shadow's offset is the light's, on the screen: turned into the piece's own frame
            float ca = cos(angle), sa = sin(angle);
            float2 off = float2(ca * fx.z + sa * fx.w, -sa * fx.z + ca * fx.w);
            float blur = max(glow, 0.75);
            float2 inG = step(float2(0, 0), uv) * step(uv, float2(1, 1));
            float text = shapeA * inG.x * inG.y;
            float2 su = uv - off / (2 * halfSize) * span;
            float2 inS = step(float2(0, 0), su) * step(su, float2(1, 1));
            float cast = t.SampleBias(s, su, max(stroke, 0)).g * inS.x * inS.y;
            if (bar > 0.5) {
                float d = collage_paper(p, fx.xy, stroke);
                float paper = saturate(0.5 - d);
                float ds = collage_paper(p - off, fx.xy, stroke);
                float sh = (1 - smoothstep(-blur, blur, ds)) * shadow;
                float3 rgb = lerp(barInk.rgb, ink.rgb, text);
                return float4(rgb * paper, paper + (1 - paper) * sh) * alpha;
            }
            float a = text + (1 - text) * saturate(cast * shadow + halo * inG.x * inG.y * barText.x);
            return float4(ink.rgb * text, a) * alpha;
        }
        """;
    public const string Lines = """
        float4 fx_lines(float4 o, float2 uv, float shapeA, float halo) {
            float2 pxPerUv = 2 * halfSize / (uvRect.zw - uvRect.xy);
            float soft = abs(fx.y);
            float across = (fx.y < 0 ? textRect.x + textRect.z - uv.x : uv.x - textRect.x) * pxPerUv.x;
            float lit = 1 - smoothstep(fx.x - soft, fx.x + soft, across);
            float share = lerp(fx.z, fx.w, lit);
            float3 tint = lerp(barInk.rgb, ink.rgb, lit);
            float shine = (1 - shapeA) * halo * glow * lit;
            float covered = saturate(shapeA + (1 - shapeA) * halo * shadow + shine);
            return float4(tint * (shapeA + shine), covered) * alpha * share;
        }
        """;
    public const string Front = """
        // a soft copy of the cover: back_f's `soft` isn't bound here, so the picture's own small mips, read at four
        // points around the spot so their blocks don't show; `spread`: how soft, as a share of the picture
        float3 glass_soft(float2 p, float spread, float side) {
            float lod = log2(max(spread * side, 1));
            float d = spread * 0.3;
            return (art.SampleLevel(s, p + float2(d, d * 0.4), lod).rgb + art.SampleLevel(s, p + float2(-d * 0.4, d), lod).rgb
                  + art.SampleLevel(s, p + float2(-d, -d * 0.4), lod).rgb + art.SampleLevel(s, p + float2(d * 0.4, -d), lod).rgb) * 0.25;
        }

        float glass_vignette(float2 q) {
            float2 v = q - 0.5;
            return 1 - 0.34 * smoothstep(0.32, 0.86, length(v * float2(1.05, 1.15)));
        }

        struct GlassPool { float2 bent; float amount; float shine; };

        // back_f's pools of liquid glass on Cover (mode 0), worked out the same way for this spot
        GlassPool glass_pool(float2 q) {
            float2 p = q * float2(frontAspect, 1) * 1.05;
            float m = frontTime * 0.2;
            float e = 0.008;
            float f = flow(p, m);
            float2 grad = float2(flow(p + float2(e, 0), m) - f, flow(p + float2(0, e), m) - f) / e;
            GlassPool pool;
            pool.amount = smoothstep(0.3, 0.5, f);
            float rim = 1 - abs(2 * pool.amount - 1);
            pool.bent = grad * 0.05 * (0.3 + rim);
            float2 toward = grad / max(length(grad), 0.001);
            pool.shine = pow(rim, 5.0) * saturate(dot(toward, float2(-0.6, -0.8))) * 0.17;
            return pool;
        }

        // what lies behind the glass at `q` (on the screen, 0…1): the backdrop as back_f draws it on Cover and Aura;
        // on Black and White (and Live, where the scene can't be read) a soft copy of the cover only the glass shows,
        // or without a cover a soft cloud of the inks
        // `frost`: on Cover, a sung word's glass is a little frosted, so a busy picture behind it doesn't break up the
        // letter (Liquid Glass does the same for legibility)
        float3 glass_behind(float2 q, int code, float2 scale, float side, float lod0, GlassPool pool, float2 warp, float3 inkA, float3 inkB, float frost) {
            float2 fill = (q - 0.5) * scale + 0.5;
            if (code == 2) {
                float3 sharp = art.SampleLevel(s, fill + pool.bent * pool.amount, lod0 + 2.6 * frost).rgb;
                float3 blurred = glass_soft(fill + pool.bent * 1.5, 0.1, side);
                return (lerp(sharp, blurred, pow(pool.amount, 0.65)) + pool.shine) * 0.86 * glass_vignette(q);
            }
            if (code == 3) {
                float3 c = glass_soft(fill + warp, 0.12, side);
                float grey = dot(c, float3(0.3, 0.59, 0.11));
                return lerp(float3(grey, grey, grey), c, 1.3) * 0.62 * glass_vignette(q);
            }
            if (side > 1.5) {
                // the cover inside the words (CoverInWords) is sharp; else soft
                return fillAmount > 0 ? art.SampleLevel(s, fill, lod0 + 0.5).rgb : glass_soft(fill, 0.018, side);
            }
            float v = fbm(q * float2(frontAspect, 1) * 2.4 + float2(3.7, 1.3));
            float3 deep = inkA * 0.42, light = lerp(inkA, inkB, 0.3) * 0.92 + 0.06;
            return lerp(deep, light, smoothstep(0.2, 0.8, v));
        }

        float4 front_fx(float4 o, float2 uv) {
            if (abs(frontStyle - 5) > 0.5) return o;
            uint lw, lh;
            layer.GetDimensions(lw, lh);
            float4 p0 = layer.Load(int3(0, 0, 0)), p1 = layer.Load(int3(1, 0, 0)), p2 = layer.Load(int3(2, 0, 0)), p3 = layer.Load(int3(3, 0, 0));
            // not Glass's own layer (a message drawn in its place): front_f's colours stand
            if (p3.a < 0.99 || abs(p3.b - 0.5) > 0.02) return o;
            int2 px = int2(uv * float2(lw, lh));
            if (px.y == 0 && px.x < 4) return float4(0, 0, 0, 0);
            float4 g = layer.Load(int3(px, 0));
            if (g.a < 0.002) return float4(0, 0, 0, 0);
            float glassA = g.b;
            float under = g.a - glassA;
            // only the shadow here: black, premultiplied
            if (glassA < 0.004) return float4(0, 0, 0, g.a);
            float red = g.r / glassA;
            float lit = red > 0.5 ? 1 : 0;
            float2 n = float2((red - 0.5 * lit - 0.25) / 0.24, g.g / glassA * 2 - 1);
            // the dome made flatter on top and steeper at the edge: a slab of glass with a rounded rim, not a cushion
            float raw = length(n);
            n *= pow(saturate(raw), 0.6);

            int code = (int)(p2.r * 4 + 0.5);
            uint aw, ah, levels;
            art.GetDimensions(0, aw, ah, levels);
            bool hasArt = art.SampleLevel(s, float2(0.5, 0.5), 16).a > 0.5;
            // Cover and Aura without a cover are black, as back_f draws them
            if (!hasArt && (code == 2 || code == 3)) code = 0;
            float side = hasArt ? (float)max(aw, ah) : 1;
            float2 scale = frontAspect >= 1 ? float2(1, 1 / frontAspect) : float2(frontAspect, 1);
            float lod0 = hasArt ? max(0, log2(max(aw * scale.x / lw, ah * scale.y / lh))) : 0;
            GlassPool pool;
            pool.bent = float2(0, 0); pool.amount = 0; pool.shine = 0;
            float2 warp = float2(0, 0);
            if (code == 2) pool = glass_pool(uv);
            if (code == 3) {
                float2 p = uv * float2(frontAspect, 1) * 1.2;
                float m = frontTime * 0.05;
                warp = (float2(fbm(p + m), fbm(p + float2(4.0, 2.0) - m)) - 0.5) * 0.3;
            }

            // what's behind, bent by the surface (the Glass slider: how far), each colour a touch apart from the others
            float bend = lh * (0.01 + 0.034 * p2.g);
            float2 off = n * bend / float2(lw, lh);
            float3 inkA = p0.rgb, inkB = p1.rgb;
            float3 seen;
            float frost = 0.85 * lit;
            seen.r = glass_behind(uv + off * 0.93, code, scale, side, lod0, pool, warp, inkA, inkB, frost).r;
            seen.g = glass_behind(uv + off, code, scale, side, lod0, pool, warp, inkA, inkB, frost).g;
            seen.b = glass_behind(uv + off * 1.08, code, scale, side, lod0, pool, warp, inkA, inkB, frost).b;

            // the surface: flat on top, leaning out toward the edge
            float m = length(n);
            float2 inward = n / max(m, 0.0001);
            float3 normal = normalize(float3(-n * 1.6, 1));
            float2 toLight = normalize(float2(-0.55, -0.83));
            float facing = dot(-inward, toLight);
            float bevel = smoothstep(0.08, 0.9, m);
            float edge = smoothstep(0.55, 1.0, m);
            float3 key = normalize(normalize(float3(-0.42, -0.62, 0.66)) + float3(0, 0, 1));
            float3 through = normalize(normalize(float3(0.5, 0.7, 0.5)) + float3(0, 0, 1));
            float spec = pow(saturate(dot(normal, key)), 36);
            float spec2 = pow(saturate(dot(normal, through)), 24);
            float sky = saturate(0.5 - normal.y * 1.6);

            // the light's slow sweep, across the screen on a slant, the first part of each round
            float phase = p3.r + p3.g / 255;
            float along = dot(float2(uv.x * frontAspect, uv.y), float2(0.91, 0.42));
            float from = -0.45, to = frontAspect * 0.91 + 0.42 + 0.45;
            float at = lerp(from, to, saturate(phase / 0.42));
            float d = (along - at) / 0.2;
            float sweep = exp(-d * d);

            // the rim: a fine bright line all round, brightest where it faces the light and right opposite it
            float rim = edge * (0.3 + 0.7 * abs(facing)) * (0.6 + 0.4 * sky);
            float3 light = (spec * 0.45 + spec2 * 0.2) * (1 + 2.5 * sweep) + rim * 0.8 * (1 + 2 * sweep) + sweep * 0.12 * (0.4 + bevel);
            // just inside the rim the glass turns the light away: a dark band that sets the letter off what's behind
            float band = smoothstep(0.3, 0.7, m) * (1 - edge);

            if (code == 4) {
                // Live: the scene under the stage can't be read, so a sung word's glass is smoked — a little darker
                // than what's behind it, a breath of the ink in it — and a word to come is clear but for its edges
                float3 tint = inkA * (0.26 + 0.2 * bevel) * lit;
                float smoke = lerp(0.06, 0.26, lit) + 0.3 * bevel + 0.25 * band;
                return float4((tint + light * lerp(0.8, 1.25, lit)) * glassA, glassA * smoke + under);
            }

            float3 body;
            if (code >= 2) {
                // Cover, Aura: the picture itself, bent; a sung word's glass gathers light — brighter, a touch more
                // colourful, a whisper of the ink — so it stands out of the picture it's made of
                float grey = dot(seen, float3(0.2126, 0.7152, 0.0722));
                float3 vivid = lerp(float3(grey, grey, grey), seen, 1.25) * 1.22 + 0.06;
                body = lerp(seen * 1.02, vivid * lerp(float3(1, 1, 1), inkA, 0.12), lit);
            } else {
                // Black, White: the glass is clear — the backdrop's own colour behind it — until the word is sung and
                // it fills with the soft cover's light (the inks' without one)
                float3 empty = code == 1 ? float3(1, 1, 1) : seen * 0.1 + 0.035;
                // on Black a dark corner of the cover mustn't leave a sung word dark: the ink lifts it
                float3 full = code == 1 ? seen : seen * 0.86 + inkA * 0.16;
                body = lerp(empty, full, lit);
            }
            // the far bevel a little darker inside, the near one lit, and the dark band
            body *= 1 - 0.3 * bevel * saturate(-facing);
            body += 0.05 * bevel * saturate(facing);
            body *= 1 - 0.38 * band;
            float3 rgb;
            if (code == 1) {
                // White: glass on white reads by its darker edges, and a lit word by its colour
                float3 onWhite = lerp(float3(1, 1, 1), body, lerp(0.35, 0.85, lit));
                rgb = onWhite * (1 - 0.5 * bevel * (0.55 + 0.45 * saturate(-facing))) * (1 - 0.35 * edge) + spec * 0.3 * (1 + sweep);
            } else {
                rgb = body + light;
            }
            return float4(rgb * glassA, g.a);
        }
        """;

    public static int Variant(float effect)
    {
        int variant = (int)(effect + 0.5f);
        return variant < 1 || variant > Last ? 0 : variant;
    }

    public static readonly string Word = Glass + "\n" + Chrome + "\n" + Particles + "\n" + Reveal + "\n" + Breath + "\n" + FlyThrough
        + "\n" + Poster + "\n" + Hologram + "\n" + Shatter + "\n" + Glow + "\n" + Tunnel + "\n" + Spiral + "\n" + Globe + "\n" + Slot
        + "\n" + Zoom + "\n" + Split + "\n" + Wall + "\n" + Metro + "\n" + Waveform + "\n" + Collage + "\n" + Lines + "\r\n" + """
        float4 word_fx(float4 o, float2 uv, float shapeA, float halo) {
        #if WORD_FX == 1
            return fx_glass(o, uv, shapeA, halo);
        #elif WORD_FX == 2
            return fx_chrome(o, uv, shapeA, halo);
        #elif WORD_FX == 3
            return fx_particles(o, uv, shapeA, halo);
        #elif WORD_FX == 4
            return fx_reveal(o, uv, shapeA, halo);
        #elif WORD_FX == 5
            return fx_breath(o, uv, shapeA, halo);
        #elif WORD_FX == 6
            return fx_flythrough(o, uv, shapeA, halo);
        #elif WORD_FX == 7
            return fx_poster(o, uv, shapeA, halo);
        #elif WORD_FX == 8
            return fx_hologram(o, uv, shapeA, halo);
        #elif WORD_FX == 9
            return fx_shatter(o, uv, shapeA, halo);
        #elif WORD_FX == 10
            return fx_glow(o, uv, shapeA, halo);
        #elif WORD_FX == 11
            return fx_tunnel(o, uv, shapeA, halo);
        #elif WORD_FX == 12
            return fx_spiral(o, uv, shapeA, halo);
        #elif WORD_FX == 13
            return fx_globe(o, uv, shapeA, halo);
        #elif WORD_FX == 14
            return fx_slot(o, uv, shapeA, halo);
        #elif WORD_FX == 15
            return fx_zoom(o, uv, shapeA, halo);
        #elif WORD_FX == 16
            return fx_split(o, uv, shapeA, halo);
        #elif WORD_FX == 17
            return fx_wall(o, uv, shapeA, halo);
        #elif WORD_FX == 18
            return fx_metro(o, uv, shapeA, halo);
        #elif WORD_FX == 19
            return fx_waveform(o, uv, shapeA, halo);
        #elif WORD_FX == 20
            return fx_collage(o, uv, shapeA, halo);
        #elif WORD_FX == 21
            return fx_lines(o, uv, shapeA, halo);
        #else
            return o;
        #endif
        }
        """;
}
