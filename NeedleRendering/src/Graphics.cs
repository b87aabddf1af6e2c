/*
 * Sets up the device chain that the compositor needs for custom drawing: a hardware Direct3D
 * device, a Direct2D device on top of it, and a CompositionGraphicsDevice over that Direct2D
 * device. Surface creates a drawing surface and runs the caller's drawing on the context that
 * BeginDraw returns, after resetting DPI, blend and transform and clearing it. DPI or blend
 * settings that a previous drawer left behind are logged once per distinct combination. Dispose
 * releases the composition device first and the Direct3D device last.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Needle.Diagnostics;
using Needle.Platform;
using Vortice.Direct2D1;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Windows.Graphics.DirectX;
using Windows.UI.Composition;
using WinRT;

namespace Needle.Rendering;

public sealed class Graphics : IDisposable
{
   public Compositor Compositor { get; }
   public ID3D11Device D3D { get; }
   public ID2D1Device D2D { get; }
   public CompositionGraphicsDevice Device { get; }

   public IDWriteFactory DWrite { get; } = Vortice.DirectWrite.DWrite.DWriteCreateFactory<IDWriteFactory>();

   /// <summary>
   /// Names the previous Surface caller. It is used only in the warning text and the deduplication
   /// key.
   /// </summary>
   private string lastDrawer = "nobody";
   /// <summary>
   /// Keys of the leftover states already logged, guarded by a lock on itself.
   /// </summary>
   private readonly HashSet<string> told = [];

   public Graphics(Compositor compositor)
   {
      Compositor = compositor;

      // BgraSupport is required for Direct2D to draw on this device.
      D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, null, out var d3d).CheckError();
      D3D = d3d;
      // Tells GpuBlock whether this device landed on a software adapter.
      GpuBlock.Saw(D3D);
      using var dxgi = D3D.QueryInterface<IDXGIDevice>();
      using var d2dFactory = D2D1.D2D1CreateFactory<ID2D1Factory1>();
      D2D = d2dFactory.CreateDevice(dxgi);

      compositor.As<ICompositorInterop>().CreateGraphicsDevice(D2D.NativePointer, out var abi);
      Device = MarshalInspectable<CompositionGraphicsDevice>.FromAbi(abi);
      // The raw reference is released after FromAbi wraps it.
      Marshal.Release(abi);
   }

   public CompositionDrawingSurface Surface(Vector2 pixels, Action<ID2D1DeviceContext> draw, string drawer = "other")
   {
      var s = Device.CreateDrawingSurface(new(pixels.X, pixels.Y), DirectXPixelFormat.B8G8R8A8UIntNormalized, DirectXAlphaMode.Premultiplied);
      var interop = s.As<ICompositionDrawingSurfaceInterop>();
      var iid = typeof(ID2D1DeviceContext).GUID;
      // A null update rectangle covers the whole surface. The offset returned is where the
      // drawable area sits inside the backing texture.
      interop.BeginDraw(0, ref iid, out var abi, out Native.POINT offset);

      try
      {
         using var ctx = new ID2D1DeviceContext(abi);

         var c = ctx.Dpi;
         var blend = ctx.PrimitiveBlend;

         if (c.Width != 96f || c.Height != 96f || blend != PrimitiveBlend.SourceOver)
         {
            // log once per distinct thing found, to the drawer that found it.
            bool fresh;
            // The key names the state and the drawer that left it. For example, "tray 120x120
            // Copy" is logged once, however many later drawers find that state.
            lock (told) fresh = told.Add($"{lastDrawer} {c.Width}x{c.Height} {blend}");
            if (fresh) Log.Warn($"graphics: {drawer} got the shared Direct2D context at {c.Width:0.##}x{c.Height:0.##} DPI, blend {blend}, as {lastDrawer} left it");
         }

         // Recorded before drawing, so the next caller's warning names this drawer.
         lastDrawer = drawer;
         // At 96 DPI, one device-independent unit equals one pixel, so the callback works in the
         // pixels passed in.
         ctx.Dpi = new(96f, 96f);
         ctx.PrimitiveBlend = PrimitiveBlend.SourceOver;

         // Shifts drawing by the BeginDraw offset so that the callback can draw from its own
         // origin.
         ctx.Transform = Matrix3x2.CreateTranslation(offset.X, offset.Y);
         ctx.Clear(new(0f, 0f, 0f, 0f));   // needed: the surface hands back undefined contents
         draw(ctx);
      }
      finally { interop.EndDraw(); }

      return s;
   }

   public void Dispose()
   {
      // The composition device goes before the Direct2D device it wraps, and CoverBitmaps is told
      // about D2D while D2D is still alive.
      Device.Dispose();
      CoverBitmaps.Forget(D2D);
      D2D.Dispose();
      DWrite.Dispose();
      D3D.Dispose();
   }
}
