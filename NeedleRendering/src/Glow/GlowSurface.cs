using System.Runtime.InteropServices;
using Needle.Glow;

using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.UI.Composition;
using WinRT;

namespace Needle.Rendering.Glow;

/// <summary>
/// One retained light image per display.
///
/// The image is a swap chain for composition, turned into an <c>ICompositionSurface</c>
/// through <c>ICompositorInterop</c> and handed out as a surface brush, so the shader
/// draws straight into the chain's backbuffer.
///
/// Every present first waits on the chain's frame-latency waitable object.
/// </summary>
public sealed class GlowSurface : IDisposable
{
	readonly GlowDevice owner;
	readonly ID3D11Device device;
	readonly GlowShader shader;
	readonly IDXGISwapChain1 chain;
	readonly IntPtr frameReady;

	ID3D11RenderTargetView? view;
	int width, height;
	readonly System.Threading.Lock gate = new();

	/// <summary>
	/// <c>WaitForSingleObjectEx</c> on the chain's frame-latency waitable, reached directly;
	/// the handle stays the chain's to hand out and ours to close.
	/// </summary>
	[DllImport("kernel32.dll")]
	static extern uint WaitForSingleObjectEx(IntPtr handle, uint ms, bool alertable);

	[DllImport("kernel32.dll")]
	static extern bool CloseHandle(IntPtr handle);

	/// <summary>The brush the caller puts on its visual behind the caption.</summary>
	public CompositionSurfaceBrush Brush { get; }

	public GlowSurface(Compositor compositor, GlowDevice on, int width, int height)
	{
		owner = on;
		device = on.Device;
		shader = on.Shader;
		// Both sides are held at one pixel or more, since a swap chain cannot have a zero-sized
		// buffer.
		this.width = Math.Max(1, width);
		this.height = Math.Max(1, height);

		using var dxgi = device.QueryInterface<IDXGIDevice>();
		using var adapter = dxgi.GetAdapter();
		using var factory = adapter.GetParent<IDXGIFactory2>();

		chain = factory.CreateSwapChainForComposition(device, new SwapChainDescription1
		{
			Width = (uint)this.width,
			Height = (uint)this.height,
			Format = Format.B8G8R8A8_UNorm,
			BufferCount = 2,
			BufferUsage = Usage.RenderTargetOutput,
			SampleDescription = new SampleDescription(1, 0),
			SwapEffect = SwapEffect.FlipSequential,
			// premultiplied alpha: the shader writes light already carrying it
			AlphaMode = AlphaMode.Premultiplied,
			Scaling = Scaling.Stretch,
			// so that a present can wait for the chain instead of polling it
			Flags = SwapChainFlags.FrameLatencyWaitableObject,
		}, null);

		try
		{
			using (var dxgi2 = chain.QueryInterface<IDXGISwapChain2>())
			{
				// one frame in flight at a time
				dxgi2.MaximumFrameLatency = 1;
				// The waitable handle belongs to this surface from here on and is closed in
				// Dispose, or in the catch below if setup fails.
				frameReady = dxgi2.FrameLatencyWaitableObject;
			}

			// the swap chain as a composition surface, for the brush
			var interop = compositor.As<ICompositorInterop>();
			interop.CreateCompositionSurfaceForSwapChain(chain.NativePointer, out var surfaceAbi);
			var surface = MarshalInspectable<ICompositionSurface>.FromAbi(surfaceAbi);
			// FromAbi takes its own reference, so the one returned by
			// CreateCompositionSurfaceForSwapChain is released here to keep the count balanced.
			Marshal.Release(surfaceAbi);

			Brush = compositor.CreateSurfaceBrush(surface);
			Brush.Stretch = CompositionStretch.Fill;
		}
		catch
		{
			// On failure the handle and chain are let go before rethrowing, since a constructor
			// that throws leaves no object for Dispose to be called on.
			if (frameReady != 0) CloseHandle(frameReady);
			chain.Dispose();
			throw;
		}
	}

	/// <summary>
	/// The view into the current backbuffer is dropped here and remade on the next present.
	/// </summary>
	public void Resize(int w, int h)
	{
		using var _ = gate.EnterScope();
		// An unchanged size returns early; otherwise the view must be dropped before
		// ResizeBuffers, which fails while any reference to a backbuffer is held.
		if (w == width && h == height) return;
		width = Math.Max(1, w);
		height = Math.Max(1, h);
		view?.Dispose();
		view = null;
		// The flags must repeat FrameLatencyWaitableObject, the flag the chain was created with,
		// or the resize fails.
		chain.ResizeBuffers(2, (uint)width, (uint)height, Format.B8G8R8A8_UNorm, SwapChainFlags.FrameLatencyWaitableObject);
	}

	/// <summary>
	/// Waits for the chain, draws the frame into its backbuffer and presents it. A lost
	/// device comes out as <see cref="GlowDeviceLostException"/>, carrying the device's reason.
	/// </summary>
	public void Present(GlowFrame frame, double scale)
	{
		// waits at most a second for the chain to take another frame
		if (frameReady != 0) WaitForSingleObjectEx(frameReady, 1000, true);

		using var _ = gate.EnterScope();
		try
		{
			if (view is null)
			{
				using var buffer = chain.GetBuffer<ID3D11Texture2D>(0);
				view = device.CreateRenderTargetView(buffer);
			}
			shader.Draw(view, width, height, frame, scale);
			var result = chain.Present(1);
			if (result == Vortice.DXGI.ResultCode.DeviceRemoved || result == Vortice.DXGI.ResultCode.DeviceReset)
				throw new GlowDeviceLostException((int)device.DeviceRemovedReason.Code);
		}
		// a COM call that throws while the device is gone is the device's loss
		catch (SharpGen.Runtime.SharpGenException) when (Removed)
		{
			throw new GlowDeviceLostException((int)device.DeviceRemovedReason.Code);
		}
		finally
		{
			// The view is dropped after every present, whether it worked or not, because with a
			// flip chain buffer 0 names a different backbuffer after each present; it is rebuilt
			// next time.
			view?.Dispose();
			view = null;
		}
	}

	bool Removed => owner.Removed;

	/// <summary>Presents a fully transparent frame.</summary>
	public void Clear() => Present(new GlowFrame(GlowStyle.Off, 0, 0, 0, default, default, default), 1);

	public void Dispose()
	{
		using var _ = gate.EnterScope();
		view?.Dispose();
		Brush.Dispose();
		if (frameReady != 0) CloseHandle(frameReady);
		chain.Dispose();
	}
}

/// <summary>
/// Thrown out of a present when the GPU device is gone, so the caller can replace it.
/// </summary>
public sealed class GlowDeviceLostException(int reason) : Exception("the GPU device is gone")
{
	/// <summary>The device's removed reason, read when the loss was seen.</summary>
	public int Reason { get; } = reason;
}
