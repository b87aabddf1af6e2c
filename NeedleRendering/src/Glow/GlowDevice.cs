using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Needle.Rendering.Glow;

/// <summary>
/// The hardware Direct3D device every display's light is drawn on, with its shader and,
/// when asked for, a registration that signals the device's removal.
/// </summary>
public sealed class GlowDevice : IDisposable
{
	internal ID3D11Device Device { get; }
	internal GlowShader Shader { get; }

	readonly ID3D11Device4? watcher;
	readonly int cookie;

	/// <summary>
	/// <paramref name="removed"/> is an event handle that is signaled when the device is
	/// removed (<c>ID3D11Device4::RegisterDeviceRemovedEvent</c>). Without it nothing is
	/// registered; if the registration cannot be had, <see cref="Watched"/> stays <c>false</c>.
	/// </summary>
	public GlowDevice(WaitHandle? removed = null)
	{
		D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
			null, out var device).CheckError();
		this.Device = device;

		// GpuBlock.Saw is given the device before the shader is built.
		GpuBlock.Saw(this.Device);
		Shader = new GlowShader(this.Device);

		if (removed is null) return;   // asked for no watch — Watched stays false
		try
		{
			watcher = this.Device.QueryInterfaceOrNull<ID3D11Device4>();
			if (watcher is null) return;
			// The cookie from this call is what Dispose needs to undo the registration; the event
			// handle itself stays owned by the caller.
			cookie = watcher.RegisterDeviceRemovedEvent(removed.SafeWaitHandle.DangerousGetHandle());
			Watched = true;
		}
		catch (SharpGen.Runtime.SharpGenException)
		{
			// A failed registration leaves no watcher behind, so Dispose does not try to
			// unregister a cookie that was never issued.
			watcher?.Dispose();
			watcher = null;
			// Watched stays false
		}
	}

	/// <summary>
	/// Whether this device is registered to signal its removal.
	/// </summary>
	public bool Watched { get; }

	/// <summary>
	/// Whether the device reports a removed reason that is a failure.
	/// </summary>
	public bool Removed => Device.DeviceRemovedReason.Failure;

	public void Dispose()
	{
		if (watcher is not null)
		{
			if (Watched)
			{
				// a device that was never watched has nothing to unregister
				try { watcher.UnregisterDeviceRemoved(cookie); }
				catch (SharpGen.Runtime.SharpGenException) { }
			}
			watcher.Dispose();
		}
		// The shader's objects belong to this device, so they are released before the device
		// itself.
		Shader.Dispose();
		Device.Dispose();
	}
}
