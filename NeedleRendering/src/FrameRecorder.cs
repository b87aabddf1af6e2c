/*
 * Captures a fixed rectangle of one monitor and hands each frame's pixels to a callback as
 * CPU-readable memory. The constructor builds a hardware Direct3D device, a staging texture the
 * size of the rectangle, and a free-threaded Windows.Graphics.Capture pool and session on that
 * device. Each arriving frame is handled under one lock, which is shared with Start, Stop and
 * Dispose. The handler copies the rectangle into the staging texture, maps it, and calls the
 * callback. Start must be called before any frame is delivered, and Stop only discards frames
 * while capture keeps running.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using WinRT;

namespace Needle.Rendering;

public sealed partial class FrameRecorder : IDisposable
{
   private readonly ID3D11Device device;
   /// <summary>
   /// Holds the copied rectangle and is reused for every frame, so its contents are only valid
   /// inside one callback.
   /// </summary>
   private readonly ID3D11Texture2D staging;
   private readonly Direct3D11CaptureFramePool pool;
   private readonly GraphicsCaptureSession session;
   private readonly int left, top, width, height;
   private readonly Action<CapturedFrame> onFrame;
   /// <summary>
   /// Serialises the frame handler against Start, Stop and Dispose, because the free-threaded pool
   /// raises FrameArrived off the caller's thread.
   /// </summary>
   private readonly object gate = new();
   private bool running, disposed;

   public int Dropped { get; private set; }

   public FrameRecorder(nint monitor, int left, int top, int width, int height, Action<CapturedFrame> onFrame)
   {
      this.left = left;
      this.top = top;
      this.width = width;
      this.height = height;
      this.onFrame = onFrame;

      D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, null, out device).CheckError();
      staging = device.CreateTexture2D(new Texture2DDescription
      {
         Width = (uint)width,
         Height = (uint)height,
         MipLevels = 1,
         ArraySize = 1,
         Format = Format.B8G8R8A8_UNorm,
         SampleDescription = new(1, 0),
         Usage = ResourceUsage.Staging,
         CPUAccessFlags = CpuAccessFlags.Read,
      });

      var item = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem").AsInterface<IGraphicsCaptureItemInterop>();
      // Interface id requested from CreateForMonitor.
      var idItem = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
      var abi = item.CreateForMonitor(monitor, in idItem);
      var cap = MarshalInspectable<GraphicsCaptureItem>.FromAbi(abi);
      // The wrapper from FromAbi holds the item now, so the raw reference returned by the interop
      // call is released here.
      Marshal.Release(abi);

      using var dxgi = device.QueryInterface<IDXGIDevice>();
      Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var abiDev));
      var winrtDev = MarshalInspectable<Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice>.FromAbi(abiDev);
      Marshal.Release(abiDev);

      // The pool keeps four buffers sized to the whole monitor, not to the rectangle, so the
      // content check in the handler compares against the full surface.
      pool = Direct3D11CaptureFramePool.CreateFreeThreaded(winrtDev, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 4, cap.Size);
      session = pool.CreateCaptureSession(cap);
      // Any exception from turning off the cursor is swallowed, so construction still succeeds and
      // keeps the default cursor setting.
      try { session.IsCursorCaptureEnabled = false; } catch (Exception) { }
      pool.FrameArrived += (p, _) => Arrived(p);
   }

   public void Start()
   {
      // Running is set before StartCapture so that the first frame is not discarded.
      lock (gate) running = true;
      session.StartCapture();
   }

   public void Stop() { lock (gate) running = false; }

   private unsafe void Arrived(Direct3D11CaptureFramePool p)
   {
      // The frame is disposed when the method returns, after the lock is released, including on
      // every early return.
      using var frame = p.TryGetNextFrame();

      lock (gate)
      {
         // Frames that arrive while stopped or disposed are thrown away without counting them as
         // dropped.
         if (!running || disposed) return;

         if (frame is null) { Dropped++; return; }

         // the content is smaller than the region asked for: copy nothing rather than part of it.
         var content = frame.ContentSize;
         // For example, with left 100 and width 800, the content must be at least 900 pixels wide,
         // or the frame is counted as dropped.
         if (content.Width < left + width || content.Height < top + height) { Dropped++; return; }

         var access = frame.Surface.As<IDirect3DDxgiInterfaceAccess>();
         var id = typeof(ID3D11Texture2D).GUID;
         using var got = new ID3D11Texture2D(access.GetInterface(in id));

         var ctx = device.ImmediateContext;
         // Copies the box from (left, top) to (left + width, top + height) of the captured texture
         // into the staging texture at its origin.
         ctx.CopySubresourceRegion(staging, 0, 0, 0, 0, got, 0, new(left, top, 0, left + width, top + height, 1));

         var m = ctx.Map(staging, 0, MapMode.Read, 0);
         // The pointer and row pitch are only valid until Unmap in the finally block, so the
         // callback must copy or finish with the pixels before it returns.
         try { onFrame(new CapturedFrame(frame.SystemRelativeTime.Ticks, width, height, (byte*)m.DataPointer, (int)m.RowPitch)); }
         finally { ctx.Unmap(staging, 0); }
      }
   }

   /// <summary>
   /// Setting the flags under the lock waits for any frame handler already running and makes later
   /// ones return early. After that, the session, pool, staging texture and device are released in
   /// that order. A second call returns at the flag check.
   /// </summary>
   public void Dispose()
   {
      lock (gate)
      {
         if (disposed) return;
         disposed = true;
         running = false;
      }

      session.Dispose();
      pool.Dispose();
      staging.Dispose();
      device.Dispose();
   }

   [LibraryImport("d3d11.dll")]
   private static partial int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);
}
