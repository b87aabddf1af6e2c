/*
 * Owns one hardware Direct3D 11 device and context, plus fixed render states, samplers, one-pixel
 * textures and a cube buffer, exposed as properties for drawing code to bind. Shaders, pictures
 * and models are made on first request and cached per instance, each under a lock on its own
 * dictionary. Compiled HLSL bytecode sits in a static dictionary that outlives any one instance.
 * Failed picture or model loads are logged and cached as null. Dispose releases the caches first,
 * then the fixed objects, and clears and flushes the context before releasing it and the device.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.WIC;

namespace Needle.Rendering.Live;

public sealed partial class LiveGpu : IDisposable
{
	// Compiled bytecode per (unit, entry, target, source hash).
	private static readonly ConcurrentDictionary<(string Unit, string Entry, string Target, int Hash), byte[]> compiled = new();
	// Shader objects, made once each.
	private readonly Dictionary<(string Unit, string Entry, string Target), ID3D11DeviceChild> shaders = new();
	// File → texture, one decode each.
	private readonly Dictionary<string, LiveTexture?> pictures = [];
	// File → loaded model.
	private readonly Dictionary<string, LiveModel?> models = [];
	/// <summary>
	/// Backing buffer of the Cube view, kept so Dispose can release it after the view.
	/// </summary>
	private readonly ID3D11Buffer cubeBuffer;
	/// <summary>
	/// Textures behind White and FlatNormal, held beside the views made from them so Dispose can
	/// release both.
	/// </summary>
	private readonly ID3D11Texture2D white;
	private readonly ID3D11Texture2D flat;


	public LiveGpu()
	{
		// Asks for feature level 11.1 and falls back to 11.0; CheckError turns a failing HRESULT
		// into an exception, so a machine offering neither level fails here.
		D3D11.D3D11CreateDevice(nint.Zero, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
			[FeatureLevel.Level_11_1, FeatureLevel.Level_11_0], out var device, out var context).CheckError();
		Device = device;
		Context = context;
		Software = GpuBlock.Software(Device, out var adapter);
		AdapterName = adapter;
		GpuBlock.Saw(Software, adapter);

		CullNone = Device.CreateRasterizerState(RasterizerDescription.CullNone);
		// Counter-clockwise faces are the front.
		CullBack = Device.CreateRasterizerState(new RasterizerDescription(CullMode.Back, FillMode.Solid)
		{
			FrontCounterClockwise = true, DepthClipEnable = true, MultisampleEnable = true,
		});
		Opaque = Device.CreateBlendState(BlendDescription.Opaque);
		var blend = new BlendDescription();
		// Colour is summed with what is already in the target (One plus One); alpha takes none of
		// the source and all of the destination, so the target's alpha is left as it was.
		blend.RenderTarget[0] = new()
		{
			BlendEnable = true,
			SourceBlend = Blend.One, DestinationBlend = Blend.One, BlendOperation = BlendOperation.Add,
			SourceBlendAlpha = Blend.Zero, DestinationBlendAlpha = Blend.One, BlendOperationAlpha = BlendOperation.Add,
			RenderTargetWriteMask = ColorWriteEnable.All,
		};
		Additive = Device.CreateBlendState(blend);
		DepthOff = Device.CreateDepthStencilState(DepthStencilDescription.None);
		DepthLess = Device.CreateDepthStencilState(new DepthStencilDescription(true, DepthWriteMask.All, ComparisonFunction.Less));
		// Tests depth like DepthLess but writes nothing, so drawing with it never changes the
		// depth buffer.
		DepthReadOnly = Device.CreateDepthStencilState(new DepthStencilDescription(true, DepthWriteMask.Zero, ComparisonFunction.Less));
		// A maximum LOD of 0 pins sampling to the top mip level; Mip and Wrap allow every level
		// and differ only in clamping versus repeating coordinates.
		Linear = Device.CreateSamplerState(new SamplerDescription(Filter.MinMagLinearMipPoint,
			TextureAddressMode.Clamp, 0, 1, ComparisonFunction.Never, 0, 0));
		Mip = Device.CreateSamplerState(new SamplerDescription(Filter.MinMagMipLinear,
			TextureAddressMode.Clamp, 0, 1, ComparisonFunction.Never, 0, float.MaxValue));
		Wrap = Device.CreateSamplerState(new SamplerDescription(Filter.MinMagMipLinear,
			TextureAddressMode.Wrap, 0, 1, ComparisonFunction.Never, 0, float.MaxValue));

		// One-pixel RGBA textures: sampling either at any coordinate returns its single colour.
		white = Pixel([255, 255, 255, 255]);
		flat = Pixel([128, 128, 255, 255]);
		White = Device.CreateShaderResourceView(white);
		FlatNormal = Device.CreateShaderResourceView(flat);
		(cubeBuffer, Cube) = MakeCube();
	}

	public ID3D11Device Device { get; }

	public ID3D11DeviceContext Context { get; }

	public bool Software { get; }

	public string AdapterName { get; } = "";

	public ID3D11RasterizerState CullNone { get; }

	public ID3D11RasterizerState CullBack { get; }

	public ID3D11BlendState Opaque { get; }

	public ID3D11BlendState Additive { get; }

	public ID3D11DepthStencilState DepthOff { get; }

	public ID3D11DepthStencilState DepthLess { get; }

	public ID3D11DepthStencilState DepthReadOnly { get; }

	public ID3D11SamplerState Linear { get; }

	public ID3D11SamplerState Mip { get; }

	public ID3D11SamplerState Wrap { get; }

	public ID3D11ShaderResourceView White { get; }

	public ID3D11ShaderResourceView FlatNormal { get; }

	public ID3D11ShaderResourceView Cube { get; }

	/// <summary>Where model files live, on each machine — NEEDLE_RESOURCES, the app's own Assets.</summary>
	public static string ModelsFolder
	{
		get
		{
			// Explicitly set wins; otherwise the installed app's own Assets.
			var set = Environment.GetEnvironmentVariable("NEEDLE_RESOURCES");
			// An unset or empty NEEDLE_RESOURCES both fall back to Assets/Live/Models beside the
			// app's binaries.
			return string.IsNullOrEmpty(set) ? Path.Combine(AppContext.BaseDirectory, "Assets", "Live", "Models") : set;
		}
	}

	/// <summary>
	/// Declared by hand against d3dcompiler_47; code and errors come back as COM blob pointers that
	/// the caller must release.
	/// </summary>
	[DllImport("d3dcompiler_47.dll", EntryPoint = "D3DCompile", CharSet = CharSet.Ansi)]
	private static extern int D3DCompile(byte[] data, nuint size, string? file,
		nint defines, nint include, string entry, string target, uint flags, uint flagsTwo,
		out nint code, out nint errors);

	/// <summary>Stopwatch ticks spent compiling HLSL and making shader objects.</summary>
	public long ShaderTicks { get; private set; }
	
	/// <summary>
	/// Looks up the object by unit, entry and target; only on a miss is bytecode taken from the
	/// static cache, keyed also by the source's ordinal hash, or compiled, and then passed to make.
	/// Because the object key leaves the source out, a later call with different source for the
	/// same unit, entry and target returns the first object.
	/// </summary>
	private ID3D11DeviceChild Shader(string unit, string source, string entry, string target,
		Func<byte[], ID3D11DeviceChild> make)
	{
		// A shader is an object, made once.
		lock (shaders)
		{
			if (shaders.TryGetValue((unit, entry, target), out var shader)) return shader;
			// Only misses are timed, and the finally adds the time even when compiling or make
			// throws.
			long begin = Stopwatch.GetTimestamp();
			try
			{
				// Since compiled is static, another LiveGpu instance asking for the same key
				// reuses the bytecode and only runs make.
				shader = make(compiled.GetOrAdd((unit, entry, target, source.GetHashCode(StringComparison.Ordinal)), _ => Compile(unit, source, entry, target)));
				shaders[(unit, entry, target)] = shader;
				return shader;
			}
			finally { ShaderTicks += Stopwatch.GetTimestamp() - begin; }
		}
	}
		
	/// <summary>
	/// Each wrapper fixes the shader model 5.0 target of its stage, so the target in the key also
	/// keeps vertex, pixel and geometry objects apart.
	/// </summary>
	public ID3D11VertexShader Vertex(string unit, string source, string entry) =>
		(ID3D11VertexShader)Shader(unit, source, entry, "vs_5_0", b => Device.CreateVertexShader(b));

	public ID3D11PixelShader Pixel(string unit, string source, string entry) =>
		(ID3D11PixelShader)Shader(unit, source, entry, "ps_5_0", b => Device.CreatePixelShader(b));

	public ID3D11GeometryShader Geometry(string unit, string source, string entry) =>
		(ID3D11GeometryShader)Shader(unit, source, entry, "gs_5_0", b => Device.CreateGeometryShader(b));

	/// <summary>
	/// Compiles UTF-8 HLSL named unit.hlsl in messages; a negative HRESULT throws with the
	/// compiler's error text, or the HRESULT in hex when no error blob came back, and on success
	/// the bytecode is copied into a managed array.
	/// </summary>
	public static byte[] Compile(string unit, string source, string entry, string target)
	{
		var bytes = System.Text.Encoding.UTF8.GetBytes(source);
		var result = D3DCompile(bytes, (uint)bytes.Length, $"{unit}.hlsl", nint.Zero, nint.Zero,
			entry, target, 1u << 15, 0, out var code, out var errors);
		try
		{
			if (result < 0)
			{
				var message = errors != 0
					? Marshal.PtrToStringAnsi(Lyrics.LyricsShaders.BlobPointer(errors), (int)Lyrics.LyricsShaders.BlobSize(errors)) ?? ""
					: $"0x{result:X8}";
				throw new InvalidOperationException($"live shader {unit}/{entry} didn't compile: {message}");
			}
			var output = new byte[(int)Lyrics.LyricsShaders.BlobSize(code)];
			Marshal.Copy(Lyrics.LyricsShaders.BlobPointer(code), output, 0, output.Length);
			return output;
		}
		finally
		{
			// Both blobs are released whether or not compiling succeeded, after their contents
			// have been copied out.
			if (code != 0) Marshal.Release(code);
			if (errors != 0) Marshal.Release(errors);
		}
	}

	/// <summary>An image file, decoded (WIC) and uploaded once. Null when it won't open.</summary>
	public LiveTexture? Picture(string file)
	{
		lock (pictures)
		{
			// A file is decoded at most once: a failure stores null, so a bad file is logged once
			// and later calls return null without retrying.
			if (pictures.TryGetValue(file, out var picture)) return picture;
			try { picture = LiveTexture.FromFile(this, Path.Combine(ModelsFolder, file)); }
			catch (Exception exception) { Needle.Diagnostics.Log.Warn($"live wallpaper: {file}: {exception.Message}"); }
			pictures[file] = picture;
			return picture;
		}
	}

	/// <summary>A model file, loaded once. Null when it won't load — never a crash.</summary>
	public LiveModel? Model(string file)
	{
		lock (models)
		{
			if (models.TryGetValue(file, out var model)) return model;
			// Same once-only rule as Picture, with a failed load cached as null.
			try { model = LiveModel.Load(this, Path.Combine(ModelsFolder, file)); }
			catch (Exception exception) { Needle.Diagnostics.Log.Warn($"live wallpaper: {file}: {exception.Message}"); }
			models[file] = model;
			return model;
		}
	}

	/// <summary>Whether the device has been lost, as after sleep or a driver reset.</summary>
	public bool Removed
	{
		get
		{
			// Failure is set when the removed reason is a failing HRESULT; if even the query
			// throws, the device is treated as gone.
			try { return Device.DeviceRemovedReason.Failure; }
			catch (SharpGen.Runtime.SharpGenException) { return true; }
		}
	}
	/// <summary>
	/// Releases caches before shared objects and each view before the texture or buffer it was made
	/// from; ClearState and Flush unbind everything before the context and device are released.
	/// </summary>
	public void Dispose()
	{
		lock (models)
		{
			foreach (var model in models.Values) model?.Dispose();
			models.Clear();
		}
		lock (pictures)
		{
			foreach (var picture in pictures.Values) picture?.Dispose();
			pictures.Clear();
		}
		lock (shaders)
		{
			foreach (var shader in shaders.Values) shader.Dispose();
			shaders.Clear();
		}
		Cube.Dispose();
		cubeBuffer.Dispose();
		White.Dispose();
		FlatNormal.Dispose();
		white.Dispose();
		flat.Dispose();
		foreach (var disposable in new IDisposable[] { Wrap, Mip, Linear, DepthReadOnly, DepthLess, DepthOff, Additive, Opaque, CullBack, CullNone })
			disposable.Dispose();
		Context.ClearState();
		Context.Flush();
		Context.Dispose();
		Device.Dispose();
	}

	// 12 triangles, two per face: 36 corners of {position, normal}, eight floats to the corner.
	private (ID3D11Buffer Buffer, ID3D11ShaderResourceView View) MakeCube()
	{
		var corners = new List<System.Numerics.Vector4>();
		// Each face as two triangles
		foreach (var (normal, right, up) in new (System.Numerics.Vector3, System.Numerics.Vector3, System.Numerics.Vector3)[]
			 {
				 (System.Numerics.Vector3.UnitX, -System.Numerics.Vector3.UnitZ, System.Numerics.Vector3.UnitY),
				 (-System.Numerics.Vector3.UnitX, System.Numerics.Vector3.UnitZ, System.Numerics.Vector3.UnitY),
				 (System.Numerics.Vector3.UnitY, -System.Numerics.Vector3.UnitX, System.Numerics.Vector3.UnitZ),
				 (-System.Numerics.Vector3.UnitY, System.Numerics.Vector3.UnitX, System.Numerics.Vector3.UnitZ),
				 (System.Numerics.Vector3.UnitZ, System.Numerics.Vector3.UnitX, System.Numerics.Vector3.UnitY),
				 (-System.Numerics.Vector3.UnitZ, -System.Numerics.Vector3.UnitX, System.Numerics.Vector3.UnitY),
			 })
		{
			// The y offset lifts the cube to span 0 to 1 in y and −0.5 to 0.5 in x and z: for the
			// +X face the centre is (0.5, 0.5, 0).
			var centre = normal * 0.5f + new System.Numerics.Vector3(0, 0.5f, 0);
			var winding = new[]
			{
				centre - right * 0.5f - up * 0.5f, centre + right * 0.5f - up * 0.5f,
				centre + right * 0.5f + up * 0.5f, centre - right * 0.5f + up * 0.5f,
			};
			// Splits the quad into triangles 0-1-2 and 0-2-3; right × up equals the normal for all
			// six faces, so each triangle turns counter-clockwise seen from outside in a
			// right-handed frame, the front side under CullBack.
			foreach (var i in new[] { 0, 1, 2, 0, 2, 3 })
			{
				// Position with w = 1, then normal with w = 0: two Vector4s per corner.
				corners.Add(new System.Numerics.Vector4(winding[i], 1));
				corners.Add(new System.Numerics.Vector4(normal, 0));
			}
		}
		// 72 Vector4s of 16 bytes make 1152 bytes, which at a 32-byte stride gives a view of 36
		// elements.
		return StructuredBuffer(corners.ToArray(), 32);
	}

	/// <summary>Typed so a view's element count and a buffer's stride can't disagree.</summary>
	public (ID3D11Buffer Buffer, ID3D11ShaderResourceView View) StructuredBuffer<T>(T[] data, int stride)
		where T : unmanaged
	{
		// The view's element count is bytes / stride, so a stride that doesn't divide the total
		// drops the remainder from the view.
		var bytes = data.Length * Marshal.SizeOf<T>();
		// Immutable: the contents are fixed at creation and can't be mapped or updated later.
		var buffer = Device.CreateBuffer<T>(data, new BufferDescription((uint)bytes,
			BindFlags.ShaderResource, ResourceUsage.Immutable, 0, ResourceOptionFlags.BufferStructured, (uint)stride));
		var view = Device.CreateShaderResourceView(buffer, new ShaderResourceViewDescription(
			buffer, Vortice.DXGI.Format.Unknown, 0, (uint)(bytes / stride)));
		return (buffer, view);
	}

	/// <summary>
	/// Rounds the size up to a multiple of 16, as D3D11 requires for constant buffers: a 20-byte
	/// struct gets (20 + 15) / 16 * 16 = 32 bytes. Dynamic with CPU write so Set can map it.
	/// </summary>
	public ID3D11Buffer Constants<T>() where T : unmanaged => Device.CreateBuffer(new BufferDescription(
		(uint)((Marshal.SizeOf<T>() + 15) / 16 * 16), BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));

	/// <summary>Uploads a struct into a dynamic buffer, discarding what it held.</summary>
	public unsafe void Set<T>(ID3D11Buffer buffer, in T value) where T : unmanaged
	{
		*(T*)Context.Map(buffer, MapMode.WriteDiscard).DataPointer = value;
		// Map with WriteDiscard needs a dynamic, CPU-writable buffer such as Constants makes;
		// Unmap hands the new contents to the GPU.
		Context.Unmap(buffer);
	}

	/// <summary>
	/// A 1×1 RGBA texture with one array slice and one mip level, filled from the four bytes given.
	/// </summary>
	private ID3D11Texture2D Pixel(byte[] rgba) => Device.CreateTexture2D(rgba,
		Vortice.DXGI.Format.R8G8B8A8_UNorm, 1, 1, 1, 1, BindFlags.ShaderResource);
}
