using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace Needle.Rendering;

/// <summary>
/// The other half of the frost: the object's making, its two vtables, its properties and the COM plumbing
/// they share.
/// </summary>
public static partial class FrostEffect
{
   /// <summary>GRAPHICS_EFFECT_PROPERTY_MAPPING: how a named property reaches the D2D effect.</summary>
   private enum D2d1PropertyMapping { Direct = 1 }

   /// <summary>A new object with one reference, taking over the caller's reference to the source.</summary>
   private static unsafe nint Create(nint source)
   {
      var o = (Obj*)NativeMemory.AllocZeroed((nuint)sizeof(Obj));
      o->Effect = effectVtbl;
      o->Interop = interopVtbl;
      o->Refs = 1;
      o->Source = source;
      return (nint)o;
   }

   private static unsafe int QueryInterface(Obj* o, Guid* iid, nint* result)
   {
      if (result is null) return E_POINTER;
      var id = *iid;
      if (id == IUnknown || id == IInspectable || id == IAgileObject || id == IGraphicsEffect || id == IGraphicsEffectSource) *result = (nint)(&o->Effect);
      else if (id == IGraphicsEffectD2D1Interop) *result = (nint)(&o->Interop);
      else { *result = 0; return E_NOINTERFACE; }
      Interlocked.Increment(ref o->Refs);
      return S_OK;
   }

   [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
   private static unsafe int GetName(nint self, nint* name)
   {
      if (name is null) return E_POINTER;
      fixed (char* c = Name) return WindowsCreateString(c, (uint)Name.Length, out *name);
   }

   // the blur's properties in D2D's order: its amount, its optimization (balanced) and its border (hard)
   [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
   private static unsafe int GetProperty(nint self, uint index, nint* value)
   {
      if (value is null) return E_POINTER;
      *value = 0;
      try
      {
         switch (index)
         {
            case 0: *value = Box(Blur); return S_OK;
            case 1: *value = Box(1u); return S_OK;
            case 2: *value = Box(1u); return S_OK;
            default: return E_INVALIDARG;
         }
      }
      catch (Exception e) { return e.HResult != 0 ? e.HResult : E_INVALIDARG; }
   }

   private static unsafe void** MakeEffectVtbl() => EffectVtbl.Of(
      (nint)(delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)&EffectQueryInterface,
      (nint)(delegate* unmanaged[Stdcall]<nint, uint>)&EffectAddRef,
      (nint)(delegate* unmanaged[Stdcall]<nint, uint>)&EffectRelease,
      (nint)(delegate* unmanaged[Stdcall]<nint, uint*, Guid**, int>)&GetIids,
      (nint)(delegate* unmanaged[Stdcall]<nint, nint*, int>)&GetRuntimeClassName,
      (nint)(delegate* unmanaged[Stdcall]<nint, int*, int>)&GetTrustLevel,
      (nint)(delegate* unmanaged[Stdcall]<nint, nint*, int>)&GetName,
      (nint)(delegate* unmanaged[Stdcall]<nint, nint, int>)&PutName);

   private static unsafe void** MakeInteropVtbl() => EffectVtbl.Of(
      (nint)(delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)&InteropQueryInterface,
      (nint)(delegate* unmanaged[Stdcall]<nint, uint>)&InteropAddRef,
      (nint)(delegate* unmanaged[Stdcall]<nint, uint>)&InteropRelease,
      (nint)(delegate* unmanaged[Stdcall]<nint, Guid*, int>)&GetEffectId,
      (nint)(delegate* unmanaged[Stdcall]<nint, char*, uint*, int*, int>)&GetNamedPropertyMapping,
      (nint)(delegate* unmanaged[Stdcall]<nint, uint*, int>)&GetPropertyCount,
      (nint)(delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)&GetProperty,
      (nint)(delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)&GetSource,
      (nint)(delegate* unmanaged[Stdcall]<nint, uint*, int>)&GetSourceCount);

   /// <summary>
   /// A value as a Windows.Foundation.PropertyValue; the type code is also the slot of its Create method on
   /// IPropertyValueStatics.
   /// </summary>
   private static unsafe nint Box(float value)
   {
      var f = Statics.Factory;
      nint boxed;
      Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, float, nint*, int>)(*(void***)f)[Statics.Single])(f, value, &boxed));
      return boxed;
   }

   private static unsafe nint Box(uint value)
   {
      var f = Statics.Factory;
      nint boxed;
      Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)(*(void***)f)[Statics.UInt32])(f, value, &boxed));
      return boxed;
   }

   private static void AddRef(nint unknown) => Marshal.AddRef(unknown);

   private static void Release(nint unknown) => Marshal.Release(unknown);
}
