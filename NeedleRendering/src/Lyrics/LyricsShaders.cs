/*
 * Compiles the lyrics page's HLSL into bytecode at runtime with d3dcompiler_47's D3DCompile, and
 * caches it per (entry, target, variant). One shared source string holds every pass: the
 * fullscreen and word vertex shaders, and the word, cover and front pixel shaders. Compile splices
 * in the word-style code from LyricsFx.Word, plus either an identity front_fx or the Glass
 * surface, and then compiles one entry point. Bytecode serves cached results and builds missing
 * ones through a Lazy; Warm walks All once per process on a background thread to fill the same
 * cache before the first draw. A compile error is thrown with the compiler's message, and because
 * failures aren't cached, a later Bytecode call compiles again.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Needle.Rendering.Lyrics;

/// <summary>The lyrics page's shaders (HLSL, compiled at runtime): the words (a bar shape behind the next one,
/// with its glow and cut-out text, and a word style's own touch), the cover placed behind everything, and the
/// layer of words seen through the glass lens, with the Glass style's surface over it. Compiled once at first
/// use.</summary>
static partial class LyricsShaders
{
    /// <summary>The plain variant of the front pass: the layer of words as the lens bends it, with no glass
    /// surface over it.</summary>
    public const int FrontPlain = 0;

    /// <summary>The front pass with the Glass surface on: the words as glass over what lies behind them.</summary>
    public const int FrontGlass = 1;

    /// <summary>
    /// Passed as D3DCompile's first flags word, the compiler's highest optimisation level; the
    /// second flags word is left 0.
    /// </summary>
    const uint OptimizationLevel3 = 1u << 15;

    /// <summary>
    /// 0 until Warm first runs, then 1; it is swapped atomically, so at most one warm-up thread is
    /// ever started.
    /// </summary>
    static int warmed;

    /// <summary>fxc's compiler, loaded by name; the exported name is the ANSI D3DCompile.</summary>
    [DllImport("d3dcompiler_47.dll", CharSet = CharSet.Ansi)]
    static extern int D3DCompile(byte[] source, nuint length, string name, nint defines, nint include, string entry, string target, uint flags1, uint flags2, out nint code, out nint errors);

    /// <summary>ID3DBlob::GetBufferPointer, slot 3 of the blob's vtable (after IUnknown's three).</summary>
    internal static unsafe nint BlobPointer(nint blob) => ((delegate* unmanaged[Stdcall]<nint, nint>)(*(void***)blob)[3])(blob);

    /// <summary>ID3DBlob::GetBufferSize, slot 4.</summary>
    internal static unsafe nuint BlobSize(nint blob) => ((delegate* unmanaged[Stdcall]<nint, nuint>)(*(void***)blob)[4])(blob);

    /// <summary>
    /// Cache keyed by (entry, target, variant). Under a race GetOrAdd may build a spare Lazy, but
    /// only one is stored, and a Lazy compiles only when its Value is read. With PublicationOnly,
    /// callers racing on a new key may each run Compile; the first result to finish is stored and
    /// returned to all. An exception is not stored, so the next read compiles again.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<(string, string, int), Lazy<byte[]>> compiled = new();

    /// <summary>The compiled bytecode for an entry point (variant: the word pass's style id, the entry's
    /// #define WORD_FX, 0 the style with no word-space touch; for the front pass <see cref="FrontGlass"/> puts the
    /// glass surface on) — compiled on first use; a failed compile isn't kept, so it is tried again.</summary>
    public static byte[] Bytecode(string entry, string target, int variant = 0) => compiled.GetOrAdd((entry, target, variant), key =>
        new(() => Compile(key.Item1, key.Item2, key.Item3), LazyThreadSafetyMode.PublicationOnly)).Value;

    /// <summary>Every (entry, target, variant) the lyrics passes draw with: the static, variant-0 list plus the
    /// word pass's one shader per word style (1…21) and the front pass's glass.</summary>
    public static IEnumerable<(string Entry, string Target, int Variant)> All()
    {
        // Shared vertex stage for back_f and front_f: three vertices, drawn with no vertex buffer.
        yield return ("fullscreen", "vs_5_0", 0);
        // Word quads: each corner comes from SV_VertexID, with no vertex buffer.
        yield return ("word_v", "vs_5_0", 0);
        // The cover backdrop; BackU's mode picks its look.
        yield return ("back_f", "ps_5_0", 0);
        // Variant 0 of word_f: WORD_FX 0, the style with no word-space touch.
        yield return ("word_f", "ps_5_0", 0);
        // Variant 0 of front_f, which gets the identity front_fx.
        yield return ("front_f", "ps_5_0", 0);
        // One word_f per style id, each built with its own WORD_FX define, so 21 keys beyond the
        // static list.
        for (var style = 1; style <= 21; style++) yield return ("word_f", "ps_5_0", style);
        // The front pass with GlassFrontFx spliced in; this is the only key that compiles the
        // Glass surface.
        yield return ("front_f", "ps_5_0", 1);
    }

    /// <summary>Ahead-of-time pass: every shader of <see cref="All"/> compiled on one low-priority background
    /// thread, so the first draw doesn't wait on fxc. Once per process; concurrent Bytecode lookups of the same
    /// key share its Lazy; a failed compile is logged, ends the pass, and is retried on demand by that draw.</summary>
    public static void Warm()
    {
        // Exchange returns the old value, so only the very first call sees 0 and goes on. Every
        // later call returns at once, even if that first pass failed.
        if (Interlocked.Exchange(ref warmed, 1) != 0) return;
        // A dedicated thread at lowest priority, so the warm-up yields to drawing; as a background
        // thread it doesn't keep the process alive at exit.
        new Thread(() =>
        {
            // Started before the first compile, so the logged time covers the whole pass.
            var clock = Stopwatch.StartNew();
            // Goes through Bytecode, not Compile, so each result lands in the shared cache that
            // the draws read. The first exception is logged and ends the loop; shaders after it in
            // All are compiled when a draw asks for them.
            foreach (var (entry, target, variant) in All())
                try { Bytecode(entry, target, variant); }
                catch (Exception ex) { Needle.Diagnostics.Log.Error($"lyrics shaders: {entry} ({variant}) ahead", ex); return; }
            // Reached only when every shader compiled; the time includes keys that were already
            // cached.
            Needle.Diagnostics.Log.Info($"lyrics shaders: made ahead in {clock.ElapsedMilliseconds} ms");
        })
        { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "Needle: lyrics shaders" }.Start();
    }

    /// <summary>
    /// Builds the full source for one entry point and compiles it. Every entry compiles the whole
    /// Source, so both markers are replaced on every compile: word_f calls word_fx and front_f
    /// calls front_fx, and the HLSL must define both for any entry to compile. Returns a fresh
    /// managed copy of the bytecode; on failure it throws InvalidOperationException.
    /// </summary>
    internal static byte[] Compile(string entry, string target, int variant = 0)
    {
        // Only front_f with variant 1 gets the Glass surface; every other compile, whatever its
        // entry, gets a front_fx that returns its input unchanged. GlassFrontFx uses art, layer,
        // s, flow, fbm and the FrontU fields, all declared above the @FRONTFX marker, which is why
        // it is spliced in there.
        var frontEntry = entry == "front_f" && variant == 1
            ? GlassFrontFx
            : "float4 front_fx(float4 o, float2 uv) { return o; }";
        var wordDefine = entry == "word_f" ? $"#define WORD_FX {variant}\n#line 1\n" : "";
        // Replace swaps each marker comment for code. The text is passed as UTF-8 bytes with an
        // explicit length.
        var source = System.Text.Encoding.UTF8.GetBytes(wordDefine + Source
            .Replace("// @WORDFX", LyricsFx.Word)
            .Replace("// @FRONTFX", frontEntry));
        // No defines and no include handler (both 0); "lyrics.hlsl" is only the name the compiler
        // uses in its messages. Both out blobs are COM objects that this method owns and must
        // release.
        var hr = D3DCompile(source, (nuint)source.Length, "lyrics.hlsl", 0, 0, entry, target, OptimizationLevel3, 0, out var code, out var errors);
        // The try starts right after the call, so the finally releases the blobs both on success
        // and on the throw below.
        try
        {
            // A negative HRESULT means failure, per COM convention.
            if (hr < 0)
            {
                // The errors blob holds the compiler's text, read as ANSI over its exact size.
                // Without one, the HRESULT is shown as eight hex digits.
                var message = errors != 0
                    ? Marshal.PtrToStringAnsi(BlobPointer(errors), (int)BlobSize(errors)) ?? ""
                    : $"0x{hr:X8}";
                // Thrown to the caller through the Lazy in Bytecode, which keeps no failed result,
                // so the same key is compiled again on the next request.
                throw new InvalidOperationException($"lyrics shader {entry} ({variant}) didn't compile: {message}");
            }
            // The bytecode is copied out of the blob into a managed array, because the blob is
            // released in the finally before the array is used.
            var bytes = new byte[BlobSize(code)];
            Marshal.Copy(BlobPointer(code), bytes, 0, bytes.Length);
            return bytes;
        }
        finally
        {
            // Marshal.Release drops the reference that D3DCompile handed out; each blob is checked
            // because either one can be absent.
            if (code != 0) Marshal.Release(code);
            // The errors blob can carry warnings even when the compile succeeds, so it is released
            // on both paths.
            if (errors != 0) Marshal.Release(errors);
        }
    }

    /// <summary>
    /// Glass surface for front_f. It acts only when frontStyle is 5 and the layer's pixel (3,0)
    /// carries the marker (alpha ≈1, blue ≈0.5); otherwise the colour passes through. Pixels
    /// (0…3,0) hold settings: inks in p0 and p1, backdrop code round(p2.r×4) (0 Black, 1 White, 2
    /// Cover, 3 Aura, 4 Live), bend strength in p2.g and sweep phase p3.r + p3.g/255; these pixels
    /// draw transparent. Elsewhere blue is glass alpha, and red/blue holds a sung flag plus the
    /// normal's x: red/blue of 0.8 gives lit 1 and n.x = (0.8−0.5−0.25)/0.24 ≈ 0.21.
    /// </summary>
    const string GlassFrontFx = """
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

    /// <summary>
    /// Every pass lives in one HLSL text, and each compile picks one entry point. fullscreen maps
    /// vertex ids 0, 1, 2 to uv (0,0), (2,0), (0,2): one triangle whose visible part spans uv 0…1.
    /// word_v maps ids 0…3 to corners c (0,0), (1,0), (0,1), (1,1), rotated by angle about center
    /// in pixels. back_f picks its look by mode: 2 black, 3 white, 6 film, 4 soft cover, 5 grey, 0
    /// glass pools, anything else aura. front_f magnifies the layer about (0.5, centre) when lens ≥
    /// 0, by 1/0.8 = 1.25× at the middle. WordU, BackU and FrontU all sit in b0, and each entry
    /// reads only its own.
    /// </summary>
    public const string Source = """
        struct FullOut { float4 pos : SV_Position; float2 uv : TEXCOORD0; };

        FullOut fullscreen(uint id : SV_VertexID) {
            float2 p = float2((id << 1) & 2, id & 2);
            FullOut o;
            o.uv = p;
            o.pos = float4(p * float2(2, -2) + float2(-1, 1), 0, 1);
            return o;
        }

        // MARK: words

        cbuffer WordU : register(b0) {
            float2 center, halfSize, viewport, barPad;
            float4 ink, barInk, textRect, barText;
            float shadow, alpha, bar, corner;
            float angle, glow, shape, stroke;
            float4 uvRect;
            float effect, fxTime, fxPad0, fxPad1;
            float4 fx;
        };
        struct WordOut { float4 pos : SV_Position; float2 uv : TEXCOORD0; };

        Texture2D t : register(t0);
        SamplerState s : register(s0);

        WordOut word_v(uint id : SV_VertexID) {
            float2 c = float2(id & 1, (id >> 1) & 1);
            float2 cornerAt = (c * 2 - 1) * halfSize;
            float ca = cos(angle), sa = sin(angle);
            float2 p = center + float2(ca * cornerAt.x - sa * cornerAt.y, sa * cornerAt.x + ca * cornerAt.y);
            WordOut o;
            o.uv = lerp(uvRect.xy, uvRect.zw, c);
            o.pos = float4(p.x / viewport.x * 2 - 1, 1 - p.y / viewport.y * 2, 0, 1);
            return o;
        }

        // @WORDFX

        float4 word_f(WordOut i) : SV_Target {
            if (shape > 0.5) {
                // lines and rings are worked out exactly for every pixel, so they stay smooth at any angle
                float along = 1;
                float d;
                if (shape < 1.5) {
                    d = abs(i.uv.y - 0.5) * 2 * halfSize.y;
                    if (barPad.x > 0.5) { along = pow(abs(1 - abs(i.uv.x - 0.5) * 2), 1.6); }
                } else {
                    d = abs(length((i.uv - 0.5) * 2 * halfSize) - textRect.x);
                }
                float core = 1 - smoothstep(stroke - 0.8, stroke + 0.8, d);
                float light = exp(-d * d / max(glow * glow, 0.01)) * 0.42;
                float a = saturate(core + light) * along;
                return float4(ink.rgb * a, a) * alpha;
            }
            float4 x = t.Sample(s, i.uv);
            float shapeA = x.r, halo = x.g;

            // the label behind the next word: a rounded bar around the text, the text cut out of it dark
            float2 middle = textRect.xy + textRect.zw * 0.5;
            float2 p = (i.uv - middle) * halfSize * 2;
            float2 box = textRect.zw * halfSize + barPad;
            float2 d = abs(p) - box + corner;
            float edgeDistance = length(max(d, float2(0, 0))) + min(max(d.x, d.y), 0.0) - corner;
            float barA = (1 - smoothstep(-1.0, 1.0, edgeDistance)) * bar;

            float3 text = lerp(ink.rgb, barText.rgb, bar);
            float3 rgb = text * shapeA + barInk.rgb * barA * (1 - shapeA);
            float a = shapeA + barA * (1 - shapeA);
            a += (1 - a) * halo * shadow * (1 - bar);
            // a shining word or star: its own colour, spilling out around it
            float shine = (1 - shapeA) * halo * glow;
            rgb += ink.rgb * shine;
            a = saturate(a + shine);
            float4 o = float4(rgb, a) * alpha;
            // a style's own touch (LyricsFx, 26.11.2026)
            if (effect > 0.5) o = word_fx(o, i.uv, shapeA, halo);
            return o;
        }

        // MARK: the cover

        cbuffer BackU : register(b0) {
            float aspect, time;
            int mode;
            float backAlpha, width, height;
        };

        Texture2D cover : register(t0);
        Texture2D soft : register(t1);

        float hash21(float2 p) {
            p = frac(p * float2(123.34, 456.21));
            p += dot(p, p + 45.32);
            return frac(p.x * p.y);
        }
        float noise(float2 p) {
            float2 i = floor(p), f = frac(p);
            float2 w = f * f * f * (f * (f * 6 - 15) + 10);
            return lerp(lerp(hash21(i), hash21(i + float2(1, 0)), w.x),
                        lerp(hash21(i + float2(0, 1)), hash21(i + float2(1, 1)), w.x), w.y);
        }
        float fbm(float2 p) {
            float v = 0, a = 0.5;
            [unroll] for (int k = 0; k < 3; k++) { v += a * noise(p); p = p * 2.02 + float2(17.1, 9.2); a *= 0.5; }
            return v;
        }
        // the shape of the glass: broad and slow, each layer drifting its own way, so it changes as it moves
        float flow(float2 p, float m) {
            return 0.56 * noise(p + float2(m, -m * 0.7))
                 + 0.3 * noise(p * 2.1 + float2(-m * 0.8, m * 0.5) + float2(3.1, 7.7))
                 + 0.14 * noise(p * 4.3 + float2(m * 0.6, m * 0.9) + float2(9.4, 1.2));
        }

        float4 back_f(FullOut i) : SV_Target {
            if (mode == 2) { return float4(0, 0, 0, backAlpha); }
            if (mode == 3) { return float4(1, 1, 1, backAlpha); }
            if (mode == 6) {
                // Windows, Live (26.11.2026): a dark film over the clear stage, premultiplied (black, so only its
                // alpha), backAlpha in the middle (the scene's own, LiveCatalog.LyricsFilm: 32% on most) and a little
                // darker toward the edges (LiveCatalog.LyricsFilmEdge); the Live scene under the stage shows through
                // it. A touch of fixed grain keeps its gradient from banding over a smooth sky
                float2 fromMiddle = i.uv - 0.5;
                float edge = smoothstep(0.3, 0.9, length(fromMiddle * float2(1.05, 1.15)));
                float filmGrain = (hash21(i.uv * float2(width, height)) - 0.5) * 0.006;
                return float4(0, 0, 0, saturate(backAlpha + 0.24 * edge + filmGrain));
            }
            float t = time;
            float2 scale = aspect >= 1 ? float2(1, 1 / aspect) : float2(aspect, 1);
            float2 fill = (i.uv - 0.5) * scale + 0.5;
            float3 c = float3(0, 0, 0);
            float dim = 0.86;

            if (mode == 4) {
                // Windows: "Lines"' backdrop (WordBackdrop): the cover very soft, a touch more colourful, and
                // a black veil of 22% over it
                c = soft.Sample(s, fill).rgb;
                float g = dot(c, float3(0.2126, 0.7152, 0.0722));
                c = lerp(float3(g, g, g), c, 1.25);
                return float4(saturate(c) * 0.78, backAlpha);
            }
            if (mode == 5) { return float4(0.16 * 0.78, 0.16 * 0.78, 0.16 * 0.78, backAlpha); }

            if (mode == 0) {
                // liquid glass: pools of thick clear glass slide over the cover; under them the picture
                // is soft and bent, and their edges catch the light
                float2 p = i.uv * float2(aspect, 1) * 1.05;
                float m = t * 0.2;
                float e = 0.008;
                float f = flow(p, m);
                float2 grad = float2(flow(p + float2(e, 0), m) - f, flow(p + float2(0, e), m) - f) / e;
                float amount = smoothstep(0.3, 0.5, f);
                float rim = 1 - abs(2 * amount - 1);
                float2 bent = grad * 0.05 * (0.3 + rim);
                float3 sharp = cover.Sample(s, fill + bent * amount).rgb;
                float3 blurred = soft.Sample(s, fill + bent * 1.5).rgb;
                c = lerp(sharp, blurred, pow(amount, 0.65));
                float2 toward = grad / max(length(grad), 0.001);
                c += pow(rim, 5.0) * saturate(dot(toward, float2(-0.6, -0.8))) * 0.17;
            } else {
                // aura: only the cover's colours, as a very soft light that moves slowly
                float2 p = i.uv * float2(aspect, 1) * 1.2;
                float m = t * 0.05;
                float2 warp = (float2(fbm(p + m), fbm(p + float2(4.0, 2.0) - m)) - 0.5) * 0.3;
                c = soft.Sample(s, fill + warp).rgb;
                float grey = dot(c, float3(0.3, 0.59, 0.11));
                c = lerp(float3(grey, grey, grey), c, 1.3) * 0.62;
                dim = 1;
            }

            // a little darker toward the corners, and just enough fine grain to keep gradients from banding
            float2 v = i.uv - 0.5;
            float vignette = 1 - 0.34 * smoothstep(0.32, 0.86, length(v * float2(1.05, 1.15)));
            float grain = (hash21(i.uv * float2(width, height) + frac(t * 7.3)) - 0.5) * 0.012;
            c = c * dim * vignette + grain;
            return float4(c, backAlpha);
        }

        // MARK: the layer of words, seen through the lens

        cbuffer FrontU : register(b0) { float frontAspect, lens, centre, fillAmount; float frontStyle, frontTime, frontPad0, frontPad1; };

        Texture2D layer : register(t0);
        Texture2D art : register(t1);

        // @FRONTFX

        float4 front_f(FullOut i) : SV_Target {
            float4 o;
            if (lens < 0) {
                o = layer.Sample(s, i.uv);
            } else {
                // the words are on the inside of a bulge of glass: the middle comes closest, and the rows
                // above and below roll away from it
                float2 middle = float2(0.5, centre);
                float2 p = i.uv - middle;
                p.x *= frontAspect;
                float bend = dot(p * float2(0.62, 1.0), p * float2(0.62, 1.0));
                float2 q = p * (0.8 + lens * bend);
                q.x /= frontAspect;
                float2 uv = q + middle;
                // the colours part very slightly toward the rim, as in real glass
                float2 apart = (uv - middle) * 0.006 * bend * 4.0;
                float4 g = layer.Sample(s, uv);
                o = float4(layer.Sample(s, uv + apart).r, g.g, layer.Sample(s, uv - apart).b, g.a);
            }
            if (fillAmount > 0 && o.a > 0) {
                // the words as windows onto the cover
                float2 scale = frontAspect >= 1 ? float2(1, 1 / frontAspect) : float2(frontAspect, 1);
                float3 a = art.Sample(s, (i.uv - 0.5) * scale + 0.5).rgb;
                o.rgb = lerp(o.rgb, a * o.a, fillAmount);
            }
            // a style's own touch on the whole layer of words (LyricsFx.Front, 26.11.2026)
            o = front_fx(o, i.uv);
            return o;
        }
        """;
}
