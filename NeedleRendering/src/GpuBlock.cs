using Needle.Diagnostics;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Needle.Rendering;

/// <summary>
/// Tracks whether any hardware device was seen, and warns once when a software device follows one.
/// </summary>
public static class GpuBlock
{
   private static int real, told;

   public static event Action<string>? Suspected;

   public static bool Software(Vortice.Direct3D11.ID3D11Device device, out string name)
   {
      name = "";
      using var dxgi = device.QueryInterface<IDXGIDevice>();
      using var adapter = dxgi.GetAdapter();
      using var a1 = adapter.QueryInterfaceOrNull<IDXGIAdapter1>();
      if (a1 is null) return false;

      var d = a1.Description1;
      name = d.Description;
      // Either the adapter flags software, or it matches this vendor and device id pair.
      return (d.Flags & AdapterFlags.Software) != 0 || d.VendorId == 0x1414u && d.DeviceId == 0x8Cu;
   }

   public static void Saw(Vortice.Direct3D11.ID3D11Device device)
   {
      bool software;
      string name;
      // A query failure counts as nothing seen.
      try { software = Software(device, out name); } catch { return; }
      Saw(software, name);
   }

   public static void Saw(bool software, string name)
   {
      // A software device alone, with no real one first, never warns.
      if (!software) { Volatile.Write(ref real, 1); return; }
      if (Volatile.Read(in real) == 0 || Interlocked.Exchange(ref told, 1) == 1) return;   // fired once, whoever looked first
      try { Suspected?.Invoke(name); }
      catch (Exception e) { Log.Error("graphics: suspected", e); }
   }

   /// <summary>
   /// Asks again on a new hardware device: true while Windows still hands out the software adapter. Throws
   /// when no device can be made to ask with.
   /// </summary>
   public static bool StillSoftware()
   {
      D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, null, out var device).CheckError();
      using (device) return Software(device!, out _);
   }

   /// <summary>
   /// Lets the warning fire again after the next software device.
   /// </summary>
   public static void Clear() => Volatile.Write(ref told, 0);
}
