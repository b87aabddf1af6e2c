/*
 * Compiles the embedded HLSL into a vertex and a pixel shader when it is constructed, then draws
 * one frame of light per call with no vertex buffer. Draw copies a GlowFrame's values into a
 * constant buffer whose layout mirrors the shader's cbuffer U, sets every pipeline state it relies
 * on, and draws three vertices that the vertex shader turns into a triangle covering the viewport.
 * The pixel shader then picks one of four looks from the style value. Picture runs the same Draw
 * into an offscreen texture and copies it through a staging texture so the CPU can read the
 * pixels. All work goes through the device's immediate context.
 */
using System.Runtime.InteropServices;
using System.Text;
using Needle.Glow;

using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Needle.Rendering.Glow;

/// <summary>
/// Draws a display's light in one full-screen triangle, with its HLSL compiled when the
/// shader is made.
/// </summary>
public sealed partial class GlowShader : IDisposable
{
	/// <summary>
	/// Kept so that Draw and Picture can reach the immediate context and create textures. It is
	/// passed in and is not disposed here; GlowDevice disposes it after this shader.
	/// </summary>
	private readonly ID3D11Device device;
	private readonly ID3D11VertexShader vs;
	private readonly ID3D11PixelShader ps;
	/// <summary>
	/// Holds one Uniforms value. It is dynamic with CPU write access, which is what the
	/// WriteDiscard map in Draw requires.
	/// </summary>
	private readonly ID3D11Buffer constants;
	/// <summary>
	/// Blending is off, so each pixel the triangle covers is replaced by the shader's premultiplied
	/// output rather than mixed with what was there.
	/// </summary>
	private readonly ID3D11BlendState blend;

	/// <summary>
	/// The rim and the three other looks (edges, corners, sides), picked by <c>style</c>.
	/// </summary>
	const string Source =
		"struct Out { float4 pos : SV_Position; };\r\n" +
		"\r\n" +
		"Out rim_v(uint id : SV_VertexID)\r\n" +
		"{\r\n" +
		"    float2 p = float2((id << 1) & 2, id & 2);\r\n" +
		"    Out o;\r\n" +
		"    o.pos = float4(p * float2(2, -2) + float2(-1, 1), 0, 1);\r\n" +
		"    return o;\r\n" +
		"}\r\n" +
		"\r\n" +
		"cbuffer U : register(b0)\r\n" +
		"{\r\n" +
		"    float2 size; float corner; float stroke;\r\n" +
		"    float2 notch; float notchRound; float reach;\r\n" +
		"    float power; float phase; float arc; float time;\r\n" +
		"    float4 first; float4 second;\r\n" +
		"    float style; float wash; float depth; float strength;\r\n" +
		"    float scale; float join; float2 pad;\r\n" +
		"};\r\n" +
		"\r\n" +
		"static const float TAU = 6.28318;\r\n" +
		"\r\n" +
		"float box(float2 p, float2 half_, float r)\r\n" +
		"{\r\n" +
		"    float2 q = abs(p) - half_ + r;\r\n" +
		"    return length(max(q, float2(0, 0))) + min(max(q.x, q.y), 0.0) - r;\r\n" +
		"}\r\n" +
		"\r\n" +
		"float softMin(float a, float b, float k)\r\n" +
		"{\r\n" +
		"    float h = clamp(0.5 + 0.5 * (b - a) / k, 0.0, 1.0);\r\n" +
		"    return lerp(b, a, h) - k * h * (1 - h);\r\n" +
		"}\r\n" +
		"\r\n" +
		"// Metal's fract: always 0…1, also for negative numbers\r\n" +
		"float fract_(float x) { return x - floor(x); }\r\n" +
		"\r\n" +
		"// GlowRim.swift rim_f, unchanged but for the language\r\n" +
		"float4 rim(float2 p)\r\n" +
		"{\r\n" +
		"    float screen = box(p, size * 0.5, corner);\r\n" +
		"    float inside = -screen;\r\n" +
		"    float2 edges = size * 0.5 - abs(p);\r\n" +
		"    float k = max(reach, 1.0);\r\n" +
		"    float soft = softMin(edges.x, edges.y, k);\r\n" +
		"    if (notch.x > 0)\r\n" +
		"    {\r\n" +
		"        float r = notchRound;\r\n" +
		"        float2 middle = float2(0, -size.y * 0.5 + (notch.y - r) * 0.5);\r\n" +
		"        float n = box(p - middle, float2(notch.x * 0.5, (notch.y + r) * 0.5), r);\r\n" +
		"        // the Mac's join is r × 1.3; it's the island's flare's here (GlowNotch)\r\n" +
		"        float h = clamp(0.5 + 0.5 * (screen + n) / join, 0.0, 1.0);\r\n" +
		"        inside = -(lerp(-n, screen, h) + join * h * (1 - h));\r\n" +
		"        soft = softMin(soft, n, max(reach * 0.6, 1.0));\r\n" +
		"    }\r\n" +
		"    if (inside < -1) return float4(0, 0, 0, 0);\r\n" +
		"\r\n" +
		"    float W = size.x * 0.5, H = size.y * 0.5;\r\n" +
		"    float fromLeft = p.x + W, fromRight = W - p.x, fromTop = p.y + H, fromBottom = H - p.y;\r\n" +
		"    float nearest = min(min(fromLeft, fromRight), min(fromTop, fromBottom));\r\n" +
		"    float along;\r\n" +
		"    if (nearest == fromTop) along = fromLeft;\r\n" +
		"    else if (nearest == fromRight) along = 2 * W + fromTop;\r\n" +
		"    else if (nearest == fromBottom) along = 2 * W + 2 * H + fromRight;\r\n" +
		"    else along = 4 * W + 2 * H + fromBottom;\r\n" +
		"    along /= 4 * (W + H);\r\n" +
		"\r\n" +
		"    float taper = 1, blend;\r\n" +
		"    if (arc < 1)\r\n" +
		"    {\r\n" +
		"        float x = fract_(along - phase);\r\n" +
		"        float tip = 0.1;\r\n" +
		"        taper = smoothstep(0.0, tip, x) * (1 - smoothstep(arc - tip, arc, x));\r\n" +
		"        if (x > arc) taper = 0;\r\n" +
		"        taper = pow(max(taper, 0.0), 0.7);\r\n" +
		"        blend = smoothstep(0.15, 0.85, x / arc);\r\n" +
		"    }\r\n" +
		"    else\r\n" +
		"    {\r\n" +
		"        blend = smoothstep(0.3, 0.72, 0.5 + 0.5 * cos(atan2(p.y, p.x) + phase * TAU));\r\n" +
		"    }\r\n" +
		"    float3 colour = lerp(first.rgb, second.rgb, blend);\r\n" +
		"\r\n" +
		"    float T = time, turn = along * TAU;\r\n" +
		"    float waves = 0.5 * sin(turn * 3.0 + T * 2.3) + 0.3 * sin(turn * 7.0 - T * 3.4 + 1.3) + 0.2 * sin(turn * 13.0 + T * 5.1 + 4.0);\r\n" +
		"    float width = stroke * taper * (0.62 + 0.5 * waves);\r\n" +
		"\r\n" +
		"    float line_ = 1 - smoothstep(width - 0.9, width + 0.9, inside);\r\n" +
		"    if (taper <= 0) line_ = 0;\r\n" +
		"    float near_ = exp(-max(soft - width, 0.0) / (reach * 0.22));\r\n" +
		"    float far_ = exp(-max(soft - width, 0.0) / reach);\r\n" +
		"    float a = saturate(line_ * 0.96 + (near_ * 0.5 + far_ * 0.2) * saturate(taper * 1.4)) * power;\r\n" +
		"    float3 rgb = lerp(colour, float3(1, 1, 1), line_ * 0.2);\r\n" +
		"    return float4(rgb * a, a);\r\n" +
		"}\r\n" +
		"\r\n" +
		"// a CAGradientLayer's alpha along its axis: four stops (location, alpha), clamped at both ends\r\n" +
		"float ramp(float t, float4 at, float4 alpha)\r\n" +
		"{\r\n" +
		"    t = saturate(t);\r\n" +
		"    if (t <= at.y) return lerp(alpha.x, alpha.y, (t - at.x) / (at.y - at.x));\r\n" +
		"    if (t <= at.z) return lerp(alpha.y, alpha.z, (t - at.y) / (at.z - at.y));\r\n" +
		"    return lerp(alpha.z, alpha.w, (t - at.z) / (at.w - at.z));\r\n" +
		"}\r\n" +
		"\r\n" +
		"float4 over(float4 top, float4 under) { return top + under * (1 - top.a); }\r\n" +
		"float4 ink(float3 c, float a) { return float4(c * a, a); }\r\n" +
		"\r\n" +
		"// EdgeGlow's bands, top-left origin, `d` = how far the light reaches in (pixels)\r\n" +
		"float4 edgesStyle(float2 q)\r\n" +
		"{\r\n" +
		"    float4 at = float4(0, 0.18, 0.45, 1), alpha = float4(1, 0.55, 0.2, 0);\r\n" +
		"    float d = depth;\r\n" +
		"    float4 c = float4(0, 0, 0, 0);\r\n" +
		"    // top and bottom in the first colour, the sides in the second; drawn top, bottom, left, right\r\n" +
		"    if (q.y < d) c = over(ink(first.rgb, ramp(q.y / d, at, alpha)), c);\r\n" +
		"    if (size.y - q.y < d) c = over(ink(first.rgb, ramp((size.y - q.y) / d, at, alpha)), c);\r\n" +
		"    if (q.x < d) c = over(ink(second.rgb, ramp(q.x / d, at, alpha)), c);\r\n" +
		"    if (size.x - q.x < d) c = over(ink(second.rgb, ramp((size.x - q.x) / d, at, alpha)), c);\r\n" +
		"    return c * wash;\r\n" +
		"}\r\n" +
		"\r\n" +
		"// round glows out of each corner, reaching 2.6 times as far, each a quarter in its r×r square\r\n" +
		"float4 cornersStyle(float2 q)\r\n" +
		"{\r\n" +
		"    float4 at = float4(0, 0.22, 0.52, 1), alpha = float4(1, 0.72, 0.38, 0);\r\n" +
		"    float r = depth * 2.6;\r\n" +
		"    float4 c = float4(0, 0, 0, 0);\r\n" +
		"    float2 pts[4] = { float2(0, 0), float2(size.x, 0), float2(0, size.y), size };\r\n" +
		"    [unroll] for (int i = 0; i < 4; i++)\r\n" +
		"    {\r\n" +
		"        float2 v = abs(q - pts[i]);\r\n" +
		"        if (v.x < r && v.y < r)\r\n" +
		"        {\r\n" +
		"            float3 colour = (i == 0 || i == 3) ? first.rgb : second.rgb;\r\n" +
		"            c = over(ink(colour, ramp(length(v) / r, at, alpha)), c);\r\n" +
		"        }\r\n" +
		"    }\r\n" +
		"    return c * wash;\r\n" +
		"}\r\n" +
		"\r\n" +
		"// a line of light down each side: a soft glow inward and the line itself, near white at its heart;\r\n" +
		"// longer the stronger the beat, fading out towards both ends\r\n" +
		"float4 sidesStyle(float2 q)\r\n" +
		"{\r\n" +
		"    float len = size.y * (0.5 + 0.48 * strength);\r\n" +
		"    float deep = depth * 0.8;\r\n" +
		"    float top = (size.y - len) * 0.5;\r\n" +
		"    float v = (q.y - top) / len;\r\n" +
		"    if (v < 0 || v > 1) return float4(0, 0, 0, 0);\r\n" +
		"    float ends = v < 0.3 ? v / 0.3 : v > 0.7 ? (1 - v) / 0.3 : 1;\r\n" +
		"    float lineW = 7 * scale;\r\n" +
		"    float4 c = float4(0, 0, 0, 0);\r\n" +
		"    [unroll] for (int i = 0; i < 2; i++)\r\n" +
		"    {\r\n" +
		"        float x = i == 0 ? q.x : size.x - q.x;\r\n" +
		"        if (x >= deep) continue;\r\n" +
		"        float3 colour = i == 0 ? first.rgb : second.rgb;\r\n" +
		"        float4 glow = ink(colour, ramp(x / deep, float4(0, 0.18, 0.5, 1), float4(0.9, 0.42, 0.14, 0)));\r\n" +
		"        float4 side = glow;\r\n" +
		"        if (x < lineW)\r\n" +
		"        {\r\n" +
		"            float t = x / lineW;\r\n" +
		"            float3 heart = lerp(colour, float3(1, 1, 1), 0.45);\r\n" +
		"            float4 l = t < 0.45 ? lerp(float4(heart, 1), float4(colour, 0.85), t / 0.45)\r\n" +
		"                                : lerp(float4(colour, 0.85), float4(colour, 0), (t - 0.45) / 0.55);\r\n" +
		"            side = over(ink(l.rgb, l.a), glow);\r\n" +
		"        }\r\n" +
		"        c = over(side * ends, c);\r\n" +
		"    }\r\n" +
		"    return c * wash;\r\n" +
		"}\r\n" +
		"\r\n" +
		"float4 rim_f(Out i) : SV_Target\r\n" +
		"{\r\n" +
		"    float2 q = i.pos.xy;\r\n" +
		"    if (style < 0.5) return rim(q - size * 0.5);\r\n" +
		"    if (style < 1.5) return edgesStyle(q);\r\n" +
		"    if (style < 2.5) return cornersStyle(q);\r\n" +
		"    return sidesStyle(q);\r\n" +
		"}";

	public GlowShader(ID3D11Device device)
	{
		this.device = device;
		// Both entry points come from the same Source string but are compiled separately, because
		// each needs its own profile.
		var vsBytes = Compile(Source, "rim_v", "vs_4_0");
		var psBytes = Compile(Source, "rim_f", "ps_4_0");

		vs = device.CreateVertexShader(vsBytes);
		ps = device.CreatePixelShader(psBytes);
		// The size comes from the marshalled Uniforms struct: 28 floats, or 112 bytes. Direct3D 11
		// requires a constant buffer's size to be a multiple of 16.
		constants = device.CreateBuffer(new BufferDescription((uint)Marshal.SizeOf<Uniforms>(),
			BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));

		var b = new BlendDescription();
		b.RenderTarget[0] = new RenderTargetBlendDescription
		{
			BlendEnable = false,
			RenderTargetWriteMask = ColorWriteEnable.All,
		};
		blend = device.CreateBlendState(b);
	}

	/// <summary>
	/// Clears the target and draws the frame's light into it.
	/// </summary>
	public void Draw(ID3D11RenderTargetView target, int width, int height, GlowFrame f, double scale)
	{
		// Draw sets the render target, blend, viewport, topology, input layout, shaders and
		// constant buffer on every call, so it does not depend on state left by earlier calls.
		var context = device.ImmediateContext;
		var r = f.Rim;
		var s = (float)scale;

		// Lengths given in points are multiplied by scale to get pixels; Power, Phase, Arc, Time,
		// Wash and Strength pass through unscaled. For example, Corner 10 at scale 1.5 becomes 15
		// pixels.
		var u = new Uniforms
		{
			SizeX = width,
			SizeY = height,
			Corner = (float)r.Corner * s,
			Stroke = (float)r.Stroke * s,
			NotchX = (float)r.NotchWidth * s,
			NotchY = (float)r.NotchHeight * s,
			NotchRound = (float)r.NotchRound * s,
			Reach = (float)r.Reach * s,

			Power = (float)r.Power,
			Phase = (float)r.Phase,
			Arc = (float)r.Arc,
			Time = (float)r.Time,

			FirstR = (float)f.First.R, FirstG = (float)f.First.G, FirstB = (float)f.First.B, FirstA = 1,
			SecondR = (float)f.Second.R, SecondG = (float)f.Second.G, SecondB = (float)f.Second.B, SecondA = 1,

			Style = (int)f.Style,
			Wash = (float)f.Wash,
			Depth = (float)f.Reach * s,
			Strength = (float)f.Strength,

			Scale = s,
			Join = (float)Math.Max(r.NotchJoin, 0.5) * s,
		};

		// WriteDiscard hands back fresh memory, so the write does not have to wait for the GPU to
		// finish with the previous contents.
		var mapped = context.Map(constants, 0, MapMode.WriteDiscard);
		// The struct holds only floats, so there is nothing to free in the old memory, and false
		// is passed for that.
		Marshal.StructureToPtr(u, mapped.DataPointer, false);
		context.Unmap(constants, 0);

		context.OMSetRenderTargets(target, null);
		// The target is first cleared to transparent black, with alpha 0.
		context.ClearRenderTargetView(target, new Color4(0, 0, 0, 0));
		context.OMSetBlendState(blend);
		context.RSSetViewport(0, 0, width, height);
		context.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleList);
		// No input layout and no vertex buffer are bound; the vertex shader builds positions from
		// SV_VertexID alone.
		context.IASetInputLayout(null);
		context.VSSetShader(vs);
		context.PSSetShader(ps);
		context.PSSetConstantBuffer(0, constants);
		// Ids 0, 1 and 2 give p = (0,0), (2,0) and (0,2), which map to clip positions (-1,1),
		// (3,1) and (-1,-3). That one triangle covers the whole -1…1 square.
		context.Draw(3, 0);
	}

	/// <summary>
	/// The same picture the display gets, as BGRA rows read back from the GPU.
	/// </summary>
	public byte[] Picture(int width, int height, GlowFrame f, double scale)
	{
		// BGRA with 8 bits per channel, one mip level and no multisampling. The staging copy below
		// reuses this description, because CopyResource needs matching size and format.
		var description = new Texture2DDescription
		{
			Width = (uint)width,
			Height = (uint)height,
			MipLevels = 1,
			ArraySize = 1,
			Format = Format.B8G8R8A8_UNorm,
			SampleDescription = new SampleDescription(1, 0),
			Usage = ResourceUsage.Default,
			BindFlags = BindFlags.RenderTarget,
		};
		using var surface = device.CreateTexture2D(description);
		using var view = device.CreateRenderTargetView(surface);
		Draw(view, width, height, f, scale);

		// A staging texture is the kind the CPU may map for reading. The render target itself
		// cannot be mapped.
		description.Usage = ResourceUsage.Staging;
		description.BindFlags = BindFlags.None;
		description.CPUAccessFlags = CpuAccessFlags.Read;
		using var staging = device.CreateTexture2D(description);
		var context = device.ImmediateContext;
		context.CopyResource(staging, surface);
		// A Read map waits until the GPU has finished the draw and the copy before returning.
		var mapped = context.Map(staging, 0, MapMode.Read);
		try
		{
			var picture = new byte[width * height * 4];
			// RowPitch can be larger than width × 4, so each row is copied on its own into a
			// tightly packed array. At width 100 that is 400 bytes per row, placed at offset row ×
			// 400.
			for (var row = 0; row < height; row++)
				Marshal.Copy(mapped.DataPointer + row * (nint)mapped.RowPitch, picture, row * width * 4, width * 4);
			return picture;
		}
		finally
		{
			// Unmap runs even if the copy throws. The textures and view are released by their
			// using declarations when the method returns.
			context.Unmap(staging, 0);
		}
	}

	public void Dispose()
	{
		// Releases only the four objects this shader created.
		blend.Dispose();
		constants.Dispose();
		ps.Dispose();
		vs.Dispose();
	}

	// the runtime HLSL compiler, reached directly
	[LibraryImport("d3dcompiler_47.dll", StringMarshalling = StringMarshalling.Utf8)]
	internal static partial int
		D3DCompile(nint source, nuint size, string name, nint defines, nint include,
			string entry, string target, uint flags1, uint flags2, out nint code, out nint errors);

	/// <summary>
	/// The methods below must stay in this order, since COM calls go by slot position after
	/// IUnknown's three methods.
	/// </summary>
	[ComImport, Guid("8BA5FB08-5195-40e2-AC58-0D989C3A0102"),
	 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface ID3DBlob
	{
		[PreserveSig] nint GetBufferPointer();
		[PreserveSig] nuint GetBufferSize();
	}

	/// <summary>
	/// Returns the compiled bytecode for the given entry point and profile. Compile errors are
	/// reported as an InvalidOperationException that carries the compiler's log.
	/// </summary>
	static byte[] Compile(string source, string entry, string target)
	{
		var text = Encoding.UTF8.GetBytes(source);
		// The UTF-8 bytes are pinned so the garbage collector cannot move them while native code
		// reads them. The explicit length means no terminating zero is needed.
		var handle = GCHandle.Alloc(text, GCHandleType.Pinned);
		try
		{
			var result = D3DCompile(handle.AddrOfPinnedObject(), (nuint)text.Length,
				"glow.hlsl", 0, 0, entry, target, 2048u, 0,
				out var code, out var errors);

			string? log = null;
			// The compiler can return an error blob even when it succeeds, for example with
			// warnings, so its text is read whenever the blob is present. The log may still be
			// null when the exception is built.
			if (errors != 0)
			{
				var blob = (ID3DBlob)Marshal.GetObjectForIUnknown(errors);
				log = Marshal.PtrToStringAnsi(blob.GetBufferPointer(), (int)blob.GetBufferSize());
				// Releases the reference that D3DCompile handed out for the error blob.
				Marshal.Release(errors);
			}
			if (result < 0 || code == 0)
				throw new InvalidOperationException("the glow shader didn't compile: " + log);

			// The bytecode is copied into managed memory before the blob's reference is released,
			// so the array stays valid after release.
			var blob2 = (ID3DBlob)Marshal.GetObjectForIUnknown(code);
			var bytes = new byte[(int)blob2.GetBufferSize()];
			Marshal.Copy(blob2.GetBufferPointer(), bytes, 0, bytes.Length);
			Marshal.Release(code);
			return bytes;
		}
		finally
		{
			handle.Free();
		}
	}

	/// <summary>
	/// Field order and size must match cbuffer U in Source exactly, four floats to each 16-byte
	/// register: size, corner, stroke, then the notch and reach, and so on. Reordering fields here
	/// without changing the HLSL would feed the shader the wrong values.
	/// </summary>
	struct Uniforms
	{
		public float SizeX, SizeY;
		public float Corner, Stroke;
		public float NotchX, NotchY, NotchRound;
		public float Reach;

		public float Power, Phase, Arc, Time;

		public float FirstR, FirstG, FirstB, FirstA;
		public float SecondR, SecondG, SecondB, SecondA;

		public float Style, Wash, Depth, Strength;
		public float Scale, Join;
		/// <summary>
		/// These two fields fill out the last register to match the HLSL's float2 pad.
		/// </summary>
		public float Pad1, Pad2;
	}
}
