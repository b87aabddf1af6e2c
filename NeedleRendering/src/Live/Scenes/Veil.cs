/*
 * Renders a satin height field over a fixed rectangle of ground, pushed up by up to eight skull
 * reliefs, and draws it as a lit triangle grid. At construction BakeFace bakes the skull model
 * once into a two-channel picture of its height, blurred at two widths, and every frame reads that
 * picture. Step turns the music's levels into a flare, a springy press and beats. Beat moves
 * skulls between Under, Rising, Up and Sinking in the shared slot array. Draw packs that state
 * into one constant block, renders the height picture with its mips, then draws the cloth grid
 * displaced by it.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Needle.Rendering.Live.Scenes {

    // A black veil seen from above at an angle. It lies over skulls that rise up under it and sink back
    // again, so it takes their shapes. The satin rolls slowly with the music. Beats bring skulls up, up to
    // seven at a time, and when no beat comes for a while a soft swell lifts one on its own.
    //
    // The skulls' shape comes from one bake of the model. It is drawn face up with its height kept as its
    // colour, then blurred into a soft copy. Both are kept in one picture that the cloth's height reads.
    public sealed class Veil : LiveScene {

        // How many skulls there can be, and the grid's width and length.
        public const int Slots = 8;
        /// <summary>
        /// These must equal the 760 and 700 written into veil_cloth_vertex, which divides the
        /// column and row numbers by them; over the area's 15 by 13.5 units that is about 51 grid
        /// points per unit each way.
        /// </summary>
        private const int Columns = 760, Rows = 700;
        // The size of the cloth's height picture.
        private const int HeightWidth = 1536, HeightHeight = 1408;
        /// <summary>
        /// Every shader stage used here is compiled from this one text under the name veil.
        /// film_fullscreen with veil_height makes the height picture, veil_cloth_vertex with
        /// veil_cloth draws the grid, and veil_skull_vertex, veil_skull_fragment and veil_blur run
        /// only in BakeFace. Registers b0 to b2, t0 to t2 and s0 to s2 are the slots bound below,
        /// so renumbering one side means changing the other.
        /// </summary>
        private const string Source = @"struct FilmOut { float4 position : SV_Position; float2 uv : TEXCOORD0; };

FilmOut film_fullscreen(uint vid : SV_VertexID) {
    float2 p = float2((vid << 1) & 2, vid & 2);
    FilmOut o;
    o.position = float4(p * 2.0 - 1.0, 0.0, 1.0);
    o.uv = float2(p.x, 1.0 - p.y);
    return o;
}
struct VeilU {
    float4x4 viewProjection;
    float4 eye;
    float4 area;     // x from, z from, x to, z to
    float4 a;        // time, roll, press, flare
    float4 b;        // middle, top, reaction
    float4 ripple;   // where (x, z), how long ago, how strong
    float4 skulls[8];   // x, z, size, how far up
    float4 turns[8];    // cos, sin of its turn
};
cbuffer VeilB : register(b0) { VeilU u; };
Texture2D skull : register(t0);
Texture2D height : register(t1);
SamplerState linearSampler : register(s0);
SamplerState mipSampler : register(s1);

float veilHash(int2 c) {
    uint2 q = asuint(c) * uint2(1597334673u, 3812015801u);
    uint n = (q.x ^ q.y) * 1597334673u;
    return float(n) * (1.0 / 4294967295.0);
}
float veilNoise(float2 p) {
    float2 i = floor(p), f = p - i;
    int2 c = int2(i);
    float2 w = f * f * (3.0 - 2.0 * f);
    return lerp(lerp(veilHash(c), veilHash(c + int2(1, 0)), w.x),
                lerp(veilHash(c + int2(0, 1)), veilHash(c + int2(1, 1)), w.x), w.y);
}
float2 veilDrift(float t, float k, float heading) {
    float a = t * (6.2831853 / 4096.0) + heading;
    float r = k * 4096.0 / 6.2831853;
    return (float2(cos(a), sin(a)) - float2(cos(heading), sin(heading))) * r;
}
float veilSmax(float a, float b, float k) {
    float h = saturate(0.5 + 0.5 * (a - b) / k);
    return lerp(b, a, h) + k * h * (1.0 - h);
}

// The cloth's height over the area: long slow swells of satin, the skulls pressed up under it, folds round them
float4 veil_height(FilmOut i) : SV_Target {
    float2 p = lerp(u.area.xy, u.area.zw, i.uv);
    float roll = u.a.y;
    // the satin: long rolls lying mostly across, bent and drifting
    float2 q = float2(p.x * 0.35, p.y * 0.9);
    float2 bend = float2(veilNoise(q * 0.6 + 3.1 + veilDrift(roll, 0.05, 0.4)), veilNoise(q * 0.6 + 8.3)) - 0.5;
    float h = (veilNoise(q + bend * 1.6 + veilDrift(roll, 0.12, 1.1)) - 0.5) * 0.22
            + (veilNoise(q * 2.1 - bend + veilDrift(roll, 0.2, 2.6)) - 0.5) * 0.1
            + (veilNoise(p * float2(0.9, 2.4) + bend * 2.0 + veilDrift(roll, 0.3, 0.2)) - 0.5) * 0.045;
    // the ripple from a kick
    float rd = length(p - u.ripple.xy), ra = u.ripple.z;
    float rx = (rd - ra * 2.4) / 0.35;
    h += exp(-rx * rx) * sin(rx * 2.5) * 0.05 * u.ripple.w * exp(-ra * 0.8);
    // the skulls: each its face picture, scaled, turned, sunk by how far it is still under; the cloth lies over
    // them and is drawn into folds round them
    float folds = 0.0;
    [loop] for (int k8 = 0; k8 < 8; k8++) {
        float4 k = u.skulls[k8];
        if (k.w < 0.002) continue;
        float2 d = p - k.xy;
        float r = length(d);
        if (r > k.z * 3.2) continue;
        float2 tu = u.turns[k8].xy;
        float2 l = float2(tu.x * d.x + tu.y * d.y, -tu.y * d.x + tu.x * d.y) / k.z;
        // the face picture: across, and from the crown (far) to the chin (near); the skull fills two thirds of it
        float2 uv = float2(l.x * 0.34 + 0.5, l.y * 0.34 + 0.5);
        float face = 0.0, soft = 0.0;
        if (all(uv > 0.0) && all(uv < 1.0)) {
            float2 both = skull.SampleLevel(mipSampler, uv, 0.0).rg;
            face = both.r;
            soft = both.g;
        }
        // only its front pokes up through the cloth; the cloth is stretched from its sides down to the rest,
        // like a tent (the blurred picture), never a cliff
        float up = k.w * (1.0 + 0.12 * u.a.z);
        // rising, it shows first as a soft swelling that grows, its features coming through as it presses up
        // (the whole relief grows, rather than being cut by the cloth, so it never shows a cut edge)
        // (the tent a little above the face's own edges, joined smoothly, so the cloth falls from it gently
        // and never in a sheer drop)
        float body = veilSmax(lerp(soft * 1.02, face, smoothstep(0.35, 0.95, up)), soft + 0.06, 0.12);
        // its relief: its front above the cloth's level, the rest below, and further below away from it (over the
        // width of its blurred copy, so smoothly); as it rises the relief grows from under the cloth, its highest
        // points coming through first, with no flat top and no edge anywhere
        float relief = (body - 0.42) * 0.62 * k.z - 0.3 * k.z * (1.0 - smoothstep(0.0, 0.35, soft));
        float crest = relief * up - (1.0 - up) * 0.32 * k.z;
        h = veilSmax(h, crest, 0.13 * k.z);
        // folds: the cloth pulled towards it in creases radiating out, strongest just outside its face
        // (round the skull without a seam: the angle's waves are whole, the wobble read from where round it is)
        float ang = atan2(d.y, d.x);
        float2 dir = d / max(r, 1e-4);
        float wav = sin(ang * 7.0 + veilNoise(dir * 1.6 + float2(float(k8) * 7.0, 3.0)) * 4.0);
        float near = exp(-pow(max(r / k.z - 1.25, 0.0) / 0.7, 1.6)) * smoothstep(0.85, 1.3, r / k.z)
                   * smoothstep(3.1, 2.3, r / k.z);
        folds += wav * near * smoothstep(0.35, 0.9, up) * 0.045 * k.z;
    }
    return float4(h + folds, 0.0, 0.0, 1.0);
}

struct VeilOut {
    float4 position : SV_Position;
    float3 world : TEXCOORD0;
    float2 uv : TEXCOORD1;
};

// (the grid's point from its number in its row's strip: down and across, (c, r + 1), (c, r), (c + 1, r + 1),
// (c + 1, r) …, so each square is cut corner (c, r) to (c + 1, r + 1), as the Mac's indices cut it)
VeilOut veil_cloth_vertex(uint vid : SV_VertexID, uint row : SV_InstanceID) {
    uint column = vid >> 1, r = row + 1u - (vid & 1u);
    float2 uv = float2(float(column) / 760.0, float(r) / 700.0);
    float2 p = lerp(u.area.xy, u.area.zw, uv);
    float h = height.SampleLevel(linearSampler, uv, 0.0).r;
    VeilOut o;
    o.world = float3(p.x, h, p.y);
    o.position = mul(u.viewProjection, float4(o.world, 1.0));
    o.uv = uv;
    return o;
}

float4 veil_cloth(VeilOut i) : SV_Target {
    float w, hgt, levels;
    height.GetDimensions(0, w, hgt, levels);
    float2 size = float2(w, hgt);
    // the slope from a little way either side (a texel and a half), so the texels' grid never shows in the light
    float2 texel = 1.5 / size;
    float2 cell = (u.area.zw - u.area.xy) * texel;
    float hl = height.SampleLevel(mipSampler, i.uv - float2(texel.x, 0.0), 0.4).r;
    float hr = height.SampleLevel(mipSampler, i.uv + float2(texel.x, 0.0), 0.4).r;
    float hd = height.SampleLevel(mipSampler, i.uv - float2(0.0, texel.y), 0.4).r;
    float hu = height.SampleLevel(mipSampler, i.uv + float2(0.0, texel.y), 0.4).r;
    float3 n = normalize(float3(-(hr - hl) / (2.0 * cell.x), 1.0, -(hu - hd) / (2.0 * cell.y)));
    float h = height.SampleLevel(mipSampler, i.uv, 0.0).r;
    // hollows (eye sockets, the folds' valleys) darker: lower than the cloth round them
    float around = height.SampleLevel(mipSampler, i.uv, 4.0).r * 0.5 + height.SampleLevel(mipSampler, i.uv, 2.5).r * 0.5;
    float ao = saturate(1.0 - max(around - h, 0.0) * 3.0);
    float3 v = normalize(u.eye.xyz - i.world);
    // black satin: a dark body, a soft wide sheen from a big light above and behind, a cooler one from the front
    float3 L1 = normalize(float3(-0.3, 0.75, -0.6)), L2 = normalize(float3(0.5, 0.6, 0.65));
    // (the light mostly from in front and above, as in a studio, so faces turned to us are lit)
    float3 albedo = float3(0.11, 0.114, 0.124);
    float3 L3 = normalize(float3(0.0, 0.8, 0.6));
    float diff = 0.25 + 0.45 * saturate(dot(n, L1)) + 0.5 * saturate(dot(n, L3)) + 0.15 * saturate(dot(n, L2));
    float3 col = albedo * diff;
    float3 h1 = normalize(L1 + v), h2 = normalize(L2 + v);
    float sheen = pow(saturate(dot(n, h1)), 26.0) * 0.3 + pow(saturate(dot(n, h1)), 6.0) * 0.04
                + pow(saturate(dot(n, h2)), 30.0) * 0.12;
    float F = 0.04 + 0.96 * pow(1.0 - saturate(dot(n, v)), 5.0);
    float3 sky = lerp(float3(0.03, 0.035, 0.042), float3(0.13, 0.14, 0.16), saturate(reflect(-v, n).y));
    col += float3(0.6, 0.64, 0.7) * sheen * (1.0 + 0.6 * u.b.y + 0.3 * u.a.w) + sky * F * 0.5;
    col *= lerp(0.45, 1.0, ao);
    // into the dark far away and at the edges of the cloth
    float far = length(i.world - u.eye.xyz);
    col *= exp(-max(far - 9.0, 0.0) * 0.09);
    float2 edge = min(i.uv, 1.0 - i.uv);
    col *= smoothstep(0.0, 0.06, min(edge.x, edge.y));
    return float4(col, 1.0);
}

// the skull's face picture: its model drawn face up, height kept as colour (its vertices three float4
// each: position, normal, texture place)
StructuredBuffer<float4> skullMesh : register(t3);
cbuffer SkullM : register(b2) { float4x4 m; };
struct SkullOut { float4 position : SV_Position; float height : TEXCOORD0; };
SkullOut veil_skull_vertex(uint vid : SV_VertexID) {
    float4 p = mul(m, float4(skullMesh[vid * 3].xyz, 1.0));
    SkullOut o;
    o.position = float4(p.xy, 1.0 - p.z, 1.0);
    o.height = p.z;
    return o;
}
float4 veil_skull_fragment(SkullOut i) : SV_Target { return float4(i.height, 0.0, 0.0, 1.0); }

// one way of a Gaussian blur, two at once: way.xy one pixel along the way, way.z and .w the two sigmas (in
// pixels); the first way reads one picture for both, the second reads each its own
Texture2D src : register(t2);
SamplerState nearestSampler : register(s2);
cbuffer Blur : register(b1) { float4 way; float4 first; };
float4 veil_blur(FilmOut i) : SV_Target {
    float2 sum = 0.0, weight = 0.0;
    int reach = int(ceil(way.w * 3.0));
    [loop] for (int k = -reach; k <= reach; k++) {
        float x = float(k);
        float2 w = float2(exp(-x * x / (2.0 * way.z * way.z)), exp(-x * x / (2.0 * way.w * way.w)));
        float4 v = src.SampleLevel(nearestSampler, i.uv + way.xy * x, 0.0);
        float2 pair = first.x > 0.5 ? float2(v.r, v.r) : v.rg;
        sum += pair * w;
        weight += w;
    }
    return float4(sum / weight, 0.0, 1.0);
}";

        /// <summary>
        /// Under is the first member and so the default, so a fresh Skull and every slot of a new
        /// array start under the cloth.
        /// </summary>
        private enum Phase { Under, Rising, Up, Sinking }

        /// <summary>
        /// At is its place on the ground plane as (x, z), Turn its turn in radians, T the seconds
        /// since Beat last set it rising or sinking, and BeatsLeft how many more beats it stays Up
        /// before it may be chosen to sink.
        /// </summary>
        private struct Skull { public Vector2 At; public float Size, Turn; public Phase Phase; public float T; public int BeatsLeft; }

        /// <summary>
        /// Sequential layout makes this match VeilU byte for byte: a 64-byte matrix, five float4s
        /// and two arrays of eight float4s, 400 bytes in all, a multiple of 16 as constant buffers
        /// need.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private unsafe struct Uniforms {
            public Float4x4 ViewProjection;
            public Vector4 Eye, Area, A, B, Ripple;
            /// <summary>
            /// Each array holds four floats per slot at i * 4: Skulls as x, z, size and how far up;
            /// Turns with the cosine and sine first and the last two left zero.
            /// </summary>
            public fixed float Skulls[32], Turns[32];
        }

        /// <summary>
        /// Way and First mirror the Blur block's two float4s, 32 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct BlurBlock { public Vector4 Way, First; }

        /// <summary>
        /// The ground rectangle as x from, z from, x to, z to: 15 units across and 13.5 long, from
        /// z = 2.5 nearest the camera to z = -11.
        /// </summary>
        private static readonly Vector4 Area = new Vector4(-7.5f, -11f, 7.5f, 2.5f);
        private double clock, roll;
        /// <summary>
        /// flare is the decaying beat bump; press and pressSpeed are the cloth spring's position
        /// and speed, which the shader reads as a.z.
        /// </summary>
        private float bass, bassAverage, middle, top, flare, press, pressSpeed;
        /// <summary>
        /// The last value of levels.Beats seen, so any change in it marks a new beat of the music.
        /// </summary>
        private int beats;
        /// <summary>
        /// Read by the shader as centre x, centre z, age in seconds and strength; a strength of 0
        /// makes the ripple term vanish.
        /// </summary>
        private Vector4 ripple = new Vector4(0, 0, 99, 0);
        /// <summary>
        /// The slots live as long as the scene; skulls change phase in place and are never added or
        /// removed.
        /// </summary>
        private readonly Skull[] skulls = new Skull[Slots];
        private readonly Random rng = new Random();
        /// <summary>
        /// Starting sinceBeat at 10 lets the first swell come as soon as sinceOwnBeat passes 1.6
        /// seconds. popTime and dropTime are shared by every skull, so changing them also retimes
        /// any skull already rising or sinking.
        /// </summary>
        private float sinceBeat = 10f, sinceOwnBeat, popTime = 0.16f, dropTime = 0.22f;
        private readonly Vortice.Direct3D11.ID3D11VertexShader fullscreen, clothVertex;
        private readonly Vortice.Direct3D11.ID3D11PixelShader heightPixel, clothPixel;
        private readonly Vortice.Direct3D11.ID3D11Buffer uniforms;
        /// <summary>
        /// The height picture is one 32-bit float channel, 1536 by 1408, about 102 texels per unit
        /// across and 104 along; it is both drawn into and read, hence both a target view and a
        /// shader view.
        /// </summary>
        private readonly Vortice.Direct3D11.ID3D11Texture2D height;
        private readonly Vortice.Direct3D11.ID3D11RenderTargetView heightTarget;
        private readonly Vortice.Direct3D11.ID3D11ShaderResourceView heightView;
        /// <summary>
        /// face and faceView stay null when no model is loaded, which Draw and Dispose both allow
        /// for.
        /// </summary>
        private readonly Vortice.Direct3D11.ID3D11Texture2D face;
        private readonly Vortice.Direct3D11.ID3D11ShaderResourceView faceView;

        public Veil(LiveGpu gpu) : base(gpu) {
            fullscreen = gpu.Vertex("veil", Source, "film_fullscreen");
            heightPixel = gpu.Pixel("veil", Source, "veil_height");
            clothVertex = gpu.Vertex("veil", Source, "veil_cloth_vertex");
            clothPixel = gpu.Pixel("veil", Source, "veil_cloth");
            // One block sized to Uniforms, filled by gpu.Set once per Draw and read by the height
            // pass and both cloth stages.
            uniforms = gpu.Constants<Uniforms>();
            // The cloth's height over the whole area, and the skull's face baked once with its soft copy
            // beside it.
            height = gpu.Device.CreateTexture2D(new Vortice.Direct3D11.Texture2DDescription(Vortice.DXGI.Format.R32_Float, HeightWidth, HeightHeight, 1, 0,
                Vortice.Direct3D11.BindFlags.ShaderResource | Vortice.Direct3D11.BindFlags.RenderTarget,
                Vortice.Direct3D11.ResourceUsage.Default, Vortice.Direct3D11.CpuAccessFlags.None, 1, 0, Vortice.Direct3D11.ResourceOptionFlags.GenerateMips));
            // The texture was described with 0 mip levels, which asks Direct3D for the full chain,
            // and with GenerateMips so Draw can refill that chain each frame.
            heightTarget = gpu.Device.CreateRenderTargetView(height);
            heightView = gpu.Device.CreateShaderResourceView(height);
            // A null model means no bake, and face and faceView stay null.
            var model = gpu.Model("LiveSkull.glb");
            if (model != null) (face, faceView) = BakeFace(gpu, model);
            // Every slot gets a place; the first four start up.
            for (int i = 0; i < Slots; i++) { var s = new Skull { Size = 1f }; Place(ref s); if (i < 4) { s.Phase = Phase.Up; s.BeatsLeft = 2 + i * 2; }; skulls[i] = s; }
        }

        public override FilmLook Look => new FilmLook(0.6f, 0.5f, 0.25f, 0.9f, 0.012f, 1f, 1f, 0, 1f);
        /// <summary>
        /// The cloth pass draws with DepthLess, which needs a depth buffer.
        /// </summary>
        public override bool UsesDepth => true;

        /// <summary>
        /// A uniform float in [from, to), since NextDouble stays below 1.
        /// </summary>
        private float Uniform(float from, float to) => from + (float) rng.NextDouble() * (to - from);

        // A place for a new skull: a few tries for one clear of those already showing (by both their sizes
        // and a little more), the row wider as z falls, and a small turn.
        private void Place(ref Skull s) {
            // If none of the 24 tries is clear, the last one is kept anyway, so in a crowded area
            // a skull can overlap another.
            for (int tries = 0; tries < 24; tries++) {
                // z runs from -0.5 near the camera to -8.5 away; reach grows with distance, from
                // 2.475 at the near end to 6.875 at the far end, spreading far rows wider.
                float z = Uniform(-8.5f, -0.5f), reach = 2.2f + -z * 0.55f;
                var at = new Vector2(Uniform(-reach, reach), z);
                float size = Uniform(0.72f, 1.12f);
                bool clear = true;
                foreach (var o in skulls) {
                    // Under skulls are ignored, including the slot Beat is placing, since that
                    // slot is still Under at this point.
                    if (o.Phase == Phase.Under) continue;
                    // Two skulls of size 1 must be more than 2.3 apart.
                    if (Vector2.Distance(o.At, at) <= (o.Size + size) * 1.15f) { clear = false; break; }
                }
                s.At = at;
                s.Size = size;
                if (clear) break;
            }
            // At most about 26 degrees either way; Draw sends it as its cosine and sine.
            s.Turn = Uniform(-0.45f, 0.45f);
        }

        // How far it has come up, 0 under, 1 fully up: an overshooting ease on the way up, a smooth one on
        // the way down.
        private float Emergence(in Skull s) {
            // Rising uses u = T / popTime and v = u - 1. The curve 1 + 1.7v³ + 0.7v² is 0 at u = 0
            // and 1 at u = 1, and passes above 1 in between: at u = 0.8 it is 1.014. Sinking is
            // one minus a smoothstep over dropTime.
            switch (s.Phase) {
                case Phase.Rising: { float u = MathF.Min(s.T / popTime, 1f), v = u - 1f;
                        float eased = 1f + 1.7f * v * v * v + 0.7f * v * v; return u >= 1f ? 1f : MathF.Max(0f, eased); }
                case Phase.Sinking: { float u = MathF.Min(s.T / dropTime, 1f); return 1f - u * u * (3f - 2 * u); }
                case Phase.Up: return 1f;
                default: return 0f;
            }
        }

        // A beat: the skulls that are up count down, the most overdue one sinks when more than three are
        // showing, and one rises from those under (two on a strong beat).
        private void Beat(float strength) {
            // actual counts Rising and Up skulls but not Sinking ones; each Up skull loses one
            // beat in the same loop.
            int actual = 0;
            for (int i = 0; i < Slots; i++) {
                if (skulls[i].Phase == Phase.Up) skulls[i].BeatsLeft--;
                if (skulls[i].Phase is Phase.Rising or Phase.Up) actual++;
            }
            if (actual > 3) {
                int pick = -1;
                // Among Up skulls at zero or fewer beats left, the one with the fewest sinks. Only
                // one sinks per beat, and none does when no Up skull is overdue.
                for (int i = 0; i < Slots; i++) if (skulls[i].Phase == Phase.Up && skulls[i].BeatsLeft <= 0) if (pick < 0 || skulls[i].BeatsLeft < skulls[pick].BeatsLeft) pick = i;
                if (pick >= 0) { skulls[pick].Phase = Phase.Sinking; skulls[pick].T = 0; }
            }
            // Two rise only on a strong beat, over 0.9, with fewer than six showing, three times
            // in ten; a soft swell passes 0 and so always asks for one.
            int need = actual < 6 && strength > 0.9f && rng.NextDouble() < 0.3 ? 2 : 1;
            // actual is not recounted in this loop, yet Rising and Up together stay at seven or
            // fewer: two are asked for only when at most five show, one when six, none when seven.
            for (int n = 0; n < need && actual < 7; n++) {
                int under = 0; for (int i = 0; i < Slots; i++) if (skulls[i].Phase == Phase.Under) under++;
                if (under == 0) break;
                // pick is a random index among the Under slots only, and the next loop counts down
                // through them to find its slot, so each Under slot is equally likely.
                int pick = rng.Next(under), slot = 0;
                for (int i = 0; i < Slots; i++) if (skulls[i].Phase == Phase.Under) { if (pick-- == 0) { slot = i; break; } }
                // Skull is a struct, so it is copied out, changed and written back.
                var s = skulls[slot];
                Place(ref s);
                // Next(3, 8) gives 3 to 7 beats before this skull may be sunk.
                s.Phase = Phase.Rising; s.T = 0; s.BeatsLeft = rng.Next(3, 8);
                skulls[slot] = s;
            }
        }

        public override void Step(Needle.Live.LiveLevels levels, float dt) {
            float frames = LiveScene.Frames(dt);
            // Each level is capped at 1.3 before LiveMath.Follow smooths it with the factor given:
            // 0.97 for mid and 0.9 for bass and treble.
            LiveMath.Follow(ref bass, MathF.Min(levels.Bass, 1.3f), 0.9f, frames);
            LiveMath.Follow(ref middle, MathF.Min(levels.Mid, 1.3f), 0.97f, frames);
            LiveMath.Follow(ref top, MathF.Min(levels.Treble, 1.3f), 0.9f, frames);
            // The music's own beat pushes at once; the bass rising over its average adds its own bump.
            float own = 0f;
            // own is half the beat's strength on the frame levels.Beats changes and zero on every
            // other frame.
            if (levels.Beats != beats) { own = levels.BeatStrength * 0.5f; beats = levels.Beats; }
            // The average closes 2% of its gap per frame, scaled by frames and never past the
            // whole gap.
            bassAverage += (bass - bassAverage) * MathF.Min(1f, 0.02f * frames);
            // Only bass above 105% of its average counts. Bass 0.8 over an average of 0.5 gives
            // (0.8 - 0.525) × 2.4 = 0.66, raised to 1.2 about 0.61, plus own, capped at 1.3.
            float bump = MathF.Min(1.3f, MathF.Pow(MathF.Max(0f, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + own);
            // Kept so the test below fires only on the frame the flare crosses 0.3 upward, not on
            // every frame it stays above.
            float before = flare;
            // The flare decays by 0.9 per frame and jumps at once to any larger bump.
            flare = MathF.Max(flare * MathF.Pow(0.9f, frames), bump);
            sinceBeat += dt;
            sinceOwnBeat += dt;
            // A beat of the music, or the flare crossing its mark, no sooner than a quarter second apart;
            // failing both for long, a soft swell of the scene's own.
            if ((own > 0f || (flare * Reaction > 0.3f && before * Reaction <= 0.3f)) && sinceBeat > 0.24f) {
                // A beat resets sinceBeat but not sinceOwnBeat.
                sinceBeat = 0f;
                // The kick to the spring grows with the flare, so strong beats press the cloth
                // further.
                pressSpeed += 1.2f * flare * Reaction;
                // After a beat a skull pops up in 0.16 s and sinks in 0.22 s.
                popTime = 0.16f; dropTime = 0.22f;
                Beat(flare * Reaction);
            } else if (sinceBeat > 2.5f && sinceOwnBeat > 1.6f) {
                // The swell needs 2.5 s with no beat and 1.6 s since the last swell; it does not
                // reset sinceBeat, so in a long quiet spell swells come every 1.6 s.
                sinceOwnBeat = 0f;
                popTime = 0.7f; dropTime = 0.8f;   // a soft swell's rise and sink are over no beat: slower
                Beat(0f);
            }
            // The cloth's own light spring: settles back, overshooting a little when it is kicked.
            float left = dt;
            // Substeps of at most 1/120 s keep the spring steady on long frames; speed is updated
            // before position in each.
            while (left > 0f) {
                float h = MathF.Min(left, 1f / 120f);
                // Stiffness 36 and damping 11.4 give a natural rate of 6 per second and a damping
                // ratio of 0.95, just under critical, hence the small overshoot.
                pressSpeed += (-36f * press - 11.4f * pressSpeed) * h;
                press += pressSpeed * h;
                left -= h;
            }
            // The ripple's age, held at a limit.
            ripple.Z = MathF.Min(ripple.Z + dt, 1000f);
            // clock wraps at 1e9 seconds; Time is its remainder modulo 4096.
            clock = (clock + dt * Speed) % 1_000_000_000d;
            Time = (float) (clock % 4096d);
            // roll speeds up with the mid level and while the spring moves upward. It wraps at
            // 4096 because veilDrift turns through exactly one circle every 4096 units of roll, so
            // its offsets are equal on both sides of the wrap.
            roll = (roll + dt * Speed * (0.22f + 0.25f * middle * Reaction + 1.1f * MathF.Max(pressSpeed, 0f))) % 4096d;
            for (int i = 0; i < Slots; i++) {
                skulls[i].T += dt;
                // Phases advance by time alone; T is not reset here, so an Up skull's T keeps
                // counting until Beat sets it rising or sinking again.
                if (skulls[i].Phase == Phase.Rising && skulls[i].T >= popTime) skulls[i].Phase = Phase.Up;
                if (skulls[i].Phase == Phase.Sinking && skulls[i].T >= dropTime) skulls[i].Phase = Phase.Under;
            }
        }

        public override unsafe void Draw(in LiveDraw d) {
            // The camera stands over the near edge of the cloth and looks down along it.
            var eye = new Vector3(0f, 7f, 7f);
            // The eye at (0, 7, 7) looks at (0, 0, -3.5), about 34 degrees below level, over the
            // cloth's near edge at z = 2.5.
            var view = Float4x4.LookAt(eye, new Vector3(0f, 0f, -3.5f), Vector3.UnitY);
            // A 40 degree vertical field, with near 0.1 and far 60.
            var projection = Float4x4.Perspective(40f * MathF.PI / 180f, d.Aspect, 0.1f, 60f);
            // ViewProjection is projection * view, which the shader applies as mul(viewProjection,
            // position).
            var u = new Uniforms {
                ViewProjection = projection * view,
                Eye = LiveMath.V4(eye, 1),
                Area = Area,
                A = new Vector4(Time, (float)roll, press, flare),
                B = new Vector4(middle, top, Reaction, 0),
                Ripple = ripple,
            };
            for (int i = 0; i < Slots; i++) {
                var k = skulls[i];
                // up grows linearly over popTime or dropTime. The shader skips a slot below 0.002
                // and scales up by (1 + 0.12 × press), so the spring lifts every showing skull.
                float up = k.Phase switch {
                    Phase.Rising => MathF.Min(1f, k.T / popTime),
                    Phase.Up => 1f,
                    Phase.Sinking => MathF.Max(0f, 1f - k.T / dropTime),
                    _ => 0f,
                };
                u.Skulls[i * 4] = k.At.X; u.Skulls[i * 4 + 1] = k.At.Y; u.Skulls[i * 4 + 2] = k.Size; u.Skulls[i * 4 + 3] = up;
                u.Turns[i * 4] = MathF.Cos(k.Turn); u.Turns[i * 4 + 1] = MathF.Sin(k.Turn);
            }
            var gpu = Gpu;
            // Written once, then bound to both passes below.
            gpu.Set(uniforms, u);
            var context = d.Context;
            // the cloth's height, with the skulls pressing up under it, and its mips for the slopes
            context.OMSetRenderTargets(heightTarget);
            // The viewport is the height picture's own size, not the screen's.
            context.RSSetViewport(new Vortice.Mathematics.Viewport(0f, 0f, HeightWidth, HeightHeight));
            context.RSSetState(gpu.CullNone);
            context.OMSetBlendState(gpu.Opaque);
            context.OMSetDepthStencilState(gpu.DepthOff);
            context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            context.VSSetShader(fullscreen);
            context.PSSetShader(heightPixel);
            context.PSSetConstantBuffer(0, uniforms);
            // faceView is null when no model was baked, and gpu.White is bound in that case so t0
            // is never empty.
            context.PSSetShaderResource(0, faceView ?? gpu.White);
            context.PSSetSampler(0, gpu.Linear);
            context.PSSetSampler(1, gpu.Mip);
            // Three vertices make film_fullscreen's single triangle, which covers the whole
            // viewport with uv from 0 to 1.
            context.Draw(3, 0);
            // Mips must be rebuilt after the height draw and before the cloth draw, which samples
            // levels 0.4, 2.5 and 4 for slopes and hollows.
            context.GenerateMips(heightView);
            // the cloth: a strip of grid points for each row, lit and tested against depth
            d.Bind();
            // The cloth depth-tests, while the height pass above ran with depth off.
            context.OMSetDepthStencilState(gpu.DepthLess);
            context.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
            context.VSSetShader(clothVertex);
            context.VSSetConstantBuffer(0, uniforms);
            // The height is read in the vertex stage for position and in the pixel stage for slope
            // and shading, so it goes to t1 in both.
            context.VSSetShaderResource(1, heightView);
            context.VSSetSampler(0, gpu.Linear);
            context.PSSetShader(clothPixel);
            context.PSSetConstantBuffer(0, uniforms);
            context.PSSetShaderResource(0, faceView ?? gpu.White);
            context.PSSetShaderResource(1, heightView);
            context.PSSetSampler(0, gpu.Linear);
            context.PSSetSampler(1, gpu.Mip);
            // There is one instance per row, 700 in all, each a strip of (760 + 1) × 2 = 1522
            // vertices, so the column number reaches 760 and uv.x exactly 1.
            context.DrawInstanced((Columns + 1) * 2, Rows, 0, 0);
            // The height is a target again next frame, so it is unbound from both stages.
            context.VSSetShaderResource(1, null);
            context.PSSetShaderResource(1, null);
            // The topology goes back to a triangle list and depth is left off.
            context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            context.OMSetDepthStencilState(gpu.DepthOff);
        }

        // The picture the cloth reads: the skull's front made its height, and that height made soft at two
        // sigmas (a horizontal way and then a vertical one, so three render targets, none of them reused).
        private static (Vortice.Direct3D11.ID3D11Texture2D, Vortice.Direct3D11.ID3D11ShaderResourceView) BakeFace(LiveGpu gpu, LiveModel model) {
            // ClearState at the start and end means the bake neither depends on nor leaves any
            // bound state on gpu.Context.
            var device = gpu.Device;
            var context = gpu.Context;
            // any receives the raw heights in one float channel; using releases it and the other
            // scratch resources when the bake returns.
            using var any = device.CreateTexture2D(new Vortice.Direct3D11.Texture2DDescription(Format.R32_Float, 1024, 1024, 1, 1, Vortice.Direct3D11.BindFlags.ShaderResource | Vortice.Direct3D11.BindFlags.RenderTarget));
            using var anyTarget = device.CreateRenderTargetView(any);
            using var anyView = device.CreateShaderResourceView(any);
            // The depth buffer keeps the nearest surface, which veil_skull_vertex makes the
            // highest point by writing depth as 1 - height.
            using var depthTexture = device.CreateTexture2D(new Vortice.Direct3D11.Texture2DDescription(Format.D32_Float, 1024, 1024, 1, 1, Vortice.Direct3D11.BindFlags.DepthStencil));
            using var depth = device.CreateDepthStencilView(depthTexture);
            // across holds the horizontal pass, already two channels: red blurred at sigma 8,
            // green at sigma 17.
            using var across = device.CreateTexture2D(new Vortice.Direct3D11.Texture2DDescription(Format.R32G32_Float, 1024, 1024, 1, 1, Vortice.Direct3D11.BindFlags.ShaderResource | Vortice.Direct3D11.BindFlags.RenderTarget));
            using var acrossTarget = device.CreateRenderTargetView(across);
            using var acrossView = device.CreateShaderResourceView(across);
            // second and secondView are not in using declarations because they are returned and
            // kept as face and faceView, which Dispose releases.
            var second = device.CreateTexture2D(new Vortice.Direct3D11.Texture2DDescription(Format.R32G32_Float, 1024, 1024, 1, 1, Vortice.Direct3D11.BindFlags.ShaderResource | Vortice.Direct3D11.BindFlags.RenderTarget));
            using var secondTarget = device.CreateRenderTargetView(second);
            var secondView = device.CreateShaderResourceView(second);
            using var drawing = gpu.Constants<Float4x4>();
            using var blurring = gpu.Constants<BlurBlock>();
            // Point sampling with a zero border: taps beyond the picture read as height 0, the
            // same as the cleared background.
            using var sampler = device.CreateSamplerState(new Vortice.Direct3D11.SamplerDescription(Vortice.Direct3D11.Filter.MinMagMipPoint,
                Vortice.Direct3D11.TextureAddressMode.Border, 0f, 1u, Vortice.Direct3D11.ComparisonFunction.Never, 0f, 0f) { BorderColor = new Vortice.Mathematics.Color4(0f, 0f, 0f, 0f), });
            // A model 2 units tall gives x = 0.65, so its height spans 1.3 of clip space's 2
            // units, about two thirds of the picture, which is what veil_height assumes when it
            // reads it.
            float x = 1.3f / model.Height;
            // Read right to left: the model's centre is moved to the origin, turned a quarter turn
            // about y, then scaled, with depth scaled by 1 / model.Height.
            var transform = new Float4x4(new Vector4(x, 0, 0, 0), new Vector4(0, x, 0, 0), new Vector4(0, 0, x / 1.3f, 0), new Vector4(0, 0, 0.5f, 1))
                * Float4x4.Rotation(-MathF.PI / 2f, Vector3.UnitY) * Float4x4.Translation(-model.Centre);
            gpu.Set(drawing, transform);
            context.ClearState();
            context.OMSetRenderTargets(anyTarget, depth);
            // Cleared to 0, so pixels the model does not cover read as zero height.
            context.ClearRenderTargetView(anyTarget, new Vortice.Mathematics.Color4(0, 0, 0, 1));
            context.ClearDepthStencilView(depth, Vortice.Direct3D11.DepthStencilClearFlags.Depth, 1f, 0);
            context.RSSetViewport(new Vortice.Mathematics.Viewport(0f, 0f, 1024f, 1024f));
            context.RSSetState(gpu.CullNone);
            context.OMSetDepthStencilState(gpu.DepthLess);
            context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            context.VSSetShader(gpu.Vertex("veil", Source, "veil_skull_vertex"));
            context.VSSetConstantBuffer(2, drawing);
            context.PSSetShader(gpu.Pixel("veil", Source, "veil_skull_fragment"));
            model.Draw(gpu, 3, -1, -1);   // the model, its heights only
            // The blur passes draw a fullscreen triangle and need no depth.
            context.OMSetDepthStencilState(gpu.DepthOff);
            context.VSSetShader(gpu.Vertex("veil", Source, "film_fullscreen"));
            context.PSSetShader(gpu.Pixel("veil", Source, "veil_blur"));
            context.PSSetSampler(2, sampler);
            context.PSSetConstantBuffer(1, blurring);
            // the height, and that made soft at two sigmas (8 and 17 pixels on the skull's picture), across
            // and then down
            foreach (var (source, target, way) in new (Vortice.Direct3D11.ID3D11ShaderResourceView, Vortice.Direct3D11.ID3D11RenderTargetView, Vector4)[] {
                (anyView, acrossTarget, new Vector4(1f, 0, 8, 17)), (acrossView, secondTarget, new Vector4(0, 1f, 8, 17)),
            })
            {
                // Binding the new target first also unbinds across as a target before the second
                // pass reads it.
                context.OMSetRenderTargets(target);
                // The step is one texel, 1 / 1024, along x first and y second. First is 1 only in
                // the first pass, where the single-channel heights feed both sigmas. With sigma 17
                // each pass takes 51 texels each way, 103 taps, and divides each channel by its
                // own weight sum.
                gpu.Set(blurring, new BlurBlock { Way = new Vector4(way.X / 1024f, way.Y / 1024f, way.Z, way.W), First = new Vector4(way.X > 0 ? 1 : 0, 0, 0, 0) });
                context.PSSetShaderResource(2, source);
                context.Draw(3, 0);
                // The source is unbound after each pass so it is not still bound when it becomes a
                // target or is released.
                context.PSSetShaderResource(2, null);
            }
            // ClearState then Flush leaves nothing bound and submits the bake's commands before
            // the scratch resources are released on return.
            context.ClearState();
            context.Flush();
            // Red holds the heights blurred at sigma 8 and green at sigma 17; veil_height reads
            // them as face and soft.
            return (second, secondView);
        }

        /// <summary>
        /// Views are released before their textures; faceView and face may be null when no model
        /// was baked.
        /// </summary>
        public override void Dispose() {
            faceView?.Dispose();
            face?.Dispose();
            heightView.Dispose();
            heightTarget.Dispose();
            height.Dispose();
            uniforms.Dispose();
            base.Dispose();
        }
    }
}
