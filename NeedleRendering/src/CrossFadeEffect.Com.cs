using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Needle.Diagnostics;
using Windows.Graphics.Effects;
using Windows.UI.Composition;
using WinRT;

namespace Needle.Rendering;

/// <summary>
/// The other half of the cross-fade: the factory callers ask for, the object's making, its two vtables and
/// the COM plumbing they share.
/// </summary>
public static partial class CrossFadeEffect
{
	/// <summary>
	/// The cross-fade's factory for this compositor, with <see cref="Weight"/> animatable; null when the
	/// compositor refuses the effect (then callers fade without it). A refusal is kept, so it is told once.
	/// </summary>
	public static CompositionEffectFactory? Factory(Compositor c)
	{
		if (factories.TryGetValue(c, out var made)) return made;
		try
		{
			var abi = Create();
			try { made = c.CreateEffectFactory(MarshalInterface<IGraphicsEffect>.FromAbi(abi), [Weight]); }
			finally { Release(abi); }
		}
		catch (Exception e) { Log.Warn("cross-fade: the compositor refused its effect: " + e.Message); made = null; }
		factories.AddOrUpdate(c, made);
		return made;
	}

	/// <summary>A new object with one reference, holding the two named sources.</summary>
	unsafe static nint Create()
	{
		var o = (Obj*)NativeMemory.AllocZeroed((nuint)sizeof(Obj));
		o->Effect = effectVtbl;
		o->Interop = interopVtbl;
		o->Refs = 1;
		o->A = MarshalInterface<IGraphicsEffectSource>.FromManaged(new CompositionEffectSourceParameter(First));
		o->B = MarshalInterface<IGraphicsEffectSource>.FromManaged(new CompositionEffectSourceParameter(Second));
		return (nint)o;
	}

	unsafe static int QueryInterface(Obj* o, Guid* iid, nint* result)
	{
		if ((nuint)result == 0) return E_POINTER;
		var id = *iid;
		if (id == IUnknown || id == IInspectable || id == IAgileObject || id == IGraphicsEffect || id == IGraphicsEffectSource)
			*result = (nint)(&o->Effect);
		else if (id == IGraphicsEffectD2D1Interop)
			*result = (nint)(&o->Interop);
		else
		{
			*result = 0;
			return E_NOINTERFACE;
		}
		Interlocked.Increment(ref o->Refs);
		return S_OK;
	}

	[UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
	unsafe static int GetName(nint self, nint* name)
	{
		if ((nuint)name == 0) return E_POINTER;
		fixed (char* c = Name) return WindowsCreateString(c, (uint)Name.Length, out *name);
	}

	unsafe static void** MakeEffectVtbl() => EffectVtbl.Of(
		(nint)(delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)&EffectQueryInterface,
		(nint)(delegate* unmanaged[Stdcall]<nint, uint>)&EffectAddRef,
		(nint)(delegate* unmanaged[Stdcall]<nint, uint>)&EffectRelease,
		(nint)(delegate* unmanaged[Stdcall]<nint, uint*, Guid**, int>)&GetIids,
		(nint)(delegate* unmanaged[Stdcall]<nint, nint*, int>)&GetRuntimeClassName,
		(nint)(delegate* unmanaged[Stdcall]<nint, int*, int>)&GetTrustLevel,
		(nint)(delegate* unmanaged[Stdcall]<nint, nint*, int>)&GetName,
		(nint)(delegate* unmanaged[Stdcall]<nint, nint, int>)&PutName);

	unsafe static void** MakeInteropVtbl() => EffectVtbl.Of(
		(nint)(delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)&InteropQueryInterface,
		(nint)(delegate* unmanaged[Stdcall]<nint, uint>)&InteropAddRef,
		(nint)(delegate* unmanaged[Stdcall]<nint, uint>)&InteropRelease,
		(nint)(delegate* unmanaged[Stdcall]<nint, Guid*, int>)&GetEffectId,
		(nint)(delegate* unmanaged[Stdcall]<nint, char*, uint*, int*, int>)&GetNamedPropertyMapping,
		(nint)(delegate* unmanaged[Stdcall]<nint, uint*, int>)&GetPropertyCount,
		(nint)(delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)&GetProperty,
		(nint)(delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)&GetSource,
		(nint)(delegate* unmanaged[Stdcall]<nint, uint*, int>)&GetSourceCount);

	/// <summary>A float as a Windows.Foundation.PropertyValue (IPropertyValueStatics.CreateSingle, slot 14).</summary>
	unsafe static nint Box(float value)
	{
		var f = Statics.Factory;
		nint boxed;
		Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, float, nint*, int>)(*(void***)f)[14])(f, value, &boxed));
		return boxed;
	}

	static void AddRef(nint unknown) => Marshal.AddRef(unknown);

	static void Release(nint unknown) => Marshal.Release(unknown);
}
