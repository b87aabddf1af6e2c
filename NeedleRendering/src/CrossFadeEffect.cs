/*
 * Exposes D2D's cross-fade to Windows Composition through a COM object laid out by hand in native
 * memory rather than as a managed class. Each Obj allocation starts with two vtable pointers side
 * by side, so a pointer to the first answers as the graphics effect and a pointer to the second as
 * its D2D interop view. Both views share one reference count and the two source pointers, which
 * are released along with the memory when the count reaches zero. The unmanaged-callable methods
 * fill those vtables and check each out pointer before writing to it. Statics.Factory fetches the
 * PropertyValue activation factory through combase on first use, and a weak table keeps one effect
 * factory per compositor.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Threading;
using Windows.UI.Composition;

namespace Needle.Rendering;

/// <summary>
/// D2D's cross-fade between two sources, as an effect Composition can
/// draw.  The object is built by hand: one allocation that answers as
/// the graphics effect and as its D2D interop view, with a single
/// named property for the weight of the fade.
/// </summary>
public static partial class CrossFadeEffect
{
	/// <summary>
	/// One effect factory for each compositor, living as long as it does.
	/// </summary>
	static readonly ConditionalWeakTable<Compositor, CompositionEffectFactory> factories = new();

	/// <summary>
	/// Weight below is this Name, a dot, and the property name that GetNamedPropertyMapping
	/// accepts.
	/// </summary>
	public const string Name = "Fade";
	public const string First = "a";
	public const string Second = "b";

	/// <summary>
	/// How far from <see cref="First"/> to <see cref="Second"/> the
	/// result is, 0 to 1.
	/// </summary>
	public const string Weight = "Fade.Weight";

	#region C-callable surface
	/// <summary>
	/// E_POINTER answers a null out pointer; E_INVALIDARG answers an unknown property, a bad index
	/// or an empty source slot.
	/// </summary>
	const int S_OK = 0;
	const int E_NOINTERFACE = unchecked((int)0x80004002);
	const int E_INVALIDARG = unchecked((int)0x80070057);
	const int E_POINTER = unchecked((int)0x80004003);

	static readonly Guid IUnknown = new("00000000-0000-0000-C000-000000000046");
	static readonly Guid IInspectable = new("AF86E2E0-B12D-4C6A-9C5A-D7AA65101E90");
	static readonly Guid IAgileObject = new("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90");
	static readonly Guid IGraphicsEffect = new("CB51C0CE-8FE6-4636-B202-861FAA07D8F3");
	static readonly Guid IGraphicsEffectSource = new("2D8F9DDC-4339-4EB9-9216-F9DEB75658A2");
	static readonly Guid IGraphicsEffectD2D1Interop = new("2FC57384-A068-44D7-A331-30982FCF7177");
	static readonly Guid IPropertyValueStatics = new("629BDBC8-D932-4FF4-96B9-8D96C5C1E858");
	static readonly Guid IPropertyValue = new("4BD682DD-7554-40E9-9A9B-82654EDE7E62");
	static readonly Guid CrossFade = new("12F575E8-4DB1-485F-9A84-03A07DD3829F");

	/// <summary>
	/// Built once and shared by every Obj, which stores only pointers to these tables.
	/// </summary>
	unsafe static readonly void** effectVtbl = MakeEffectVtbl();
	unsafe static readonly void** interopVtbl = MakeInteropVtbl();

	/// <summary>
	/// The object behind both views: a vtable pointer for each, one
	/// reference count for the whole allocation, and the two sources.
	/// </summary>
	unsafe struct Obj
	{
		/// <summary>
		/// Field order matters: Effect sits at offset 0 and Interop one pointer width later, which
		/// is what FromInterop undoes.
		/// </summary>
		public void** Effect;
		public void** Interop;
		public int Refs;
		public nint A, B;
	}

	/// <summary>
	/// On 64-bit, an Obj at 0x1000 hands out 0x1000 as its effect view and 0x1008 as its interop
	/// view; FromInterop subtracts 8 to get back to 0x1000.
	/// </summary>
	unsafe static Obj* FromEffect(nint self) => (Obj*)self;
	unsafe static Obj* FromInterop(nint self) => (Obj*)(self - sizeof(nint));

	/// <summary>
	/// Both views' Release land here, so the count is decremented atomically, and the new count is
	/// returned as COM expects.
	/// </summary>
	unsafe static uint Release(Obj* o)
	{
		var r = Interlocked.Decrement(ref o->Refs);
		if (r == 0)
		{
			// Either slot may be empty, so zero pointers are skipped before the memory is freed.
			if (o->A != 0) Release(o->A);
			if (o->B != 0) Release(o->B);
			NativeMemory.Free(o);
		}
		return (uint)r;
	}

	/// <summary>
	/// The two QueryInterface entries differ only in how self maps back to the Obj, so both views
	/// answer the same interfaces.
	/// </summary>
	[UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
	unsafe static int EffectQueryInterface(nint self, Guid* iid, nint* result) =>
		QueryInterface(FromEffect(self), iid, result);
	/// <summary>
	/// Both views bump one counter, so an AddRef through one view can be balanced by a Release
	/// through the other.
	/// </summary>
	[UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
	unsafe static uint EffectAddRef(nint self) =>
		(uint)Interlocked.Increment(ref FromEffect(self)->Refs);
	[UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
	unsafe static uint EffectRelease(nint self) => Release(FromEffect(self));

	[UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
	unsafe static int InteropQueryInterface(nint self, Guid* iid, nint* result) =>
		QueryInterface(FromInterop(self), iid, result);
	[UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
	unsafe static uint InteropAddRef(nint self) =>
		(uint)Interlocked.Increment(ref FromInterop(self)->Refs);
	[UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
	unsafe static uint InteropRelease(nint self) => Release(FromInterop(self));

	/// <summary>
	/// Reports no interface ids, with a null array and a count of zero.
	/// </summary>
	[UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
	unsafe static int GetIids(nint self, uint* count, Guid** iids)
	{
		if ((nuint)count == 0 || (nuint)iids == 0) return E_POINTER;
		*count = 0; *iids = null;
		return S_OK;
	}

	[UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
	unsafe static int GetRuntimeClassName(nint self, nint* name)
	{
		if ((nuint)name == 0) return E_POINTER;
		*name = 0;
		return S_OK;
	}

	[UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
	unsafe static int GetTrustLevel(nint self, int* level)
	{
		if ((nuint)level == 0) return E_POINTER;
		*level = 0;
		return S_OK;
	}

	/// <summary>
	/// The name cannot be set, so every call fails.
	/// </summary>
	[UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
	unsafe static int PutName(nint self, nint name) => E_INVALIDARG;

	[UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
	unsafe static int GetEffectId(nint self, Guid* id)
	{
		if ((nuint)id == 0) return E_POINTER;
		*id = CrossFade;
		return S_OK;
	}

	/// <summary>
	/// Only "Weight", compared ordinally and ignoring case, is known: "weight" maps to index 0 with
	/// direct mapping, so an animated value goes unchanged into D2D property 0.
	/// </summary>
	[UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
	unsafe static int GetNamedPropertyMapping(nint self, char* name, uint* index, int* mapping)
	{
		if ((nuint)name == 0 || (nuint)index == 0 || (nuint)mapping == 0) return E_POINTER;
		if (!string.Equals(new string(name), "Weight", StringComparison.OrdinalIgnoreCase))
			return E_INVALIDARG;
		*index = 0;
		*mapping = 1; // GRAPHICS_EFFECT_PROPERTY_MAPPING_DIRECT
		return S_OK;
	}

	[UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
	unsafe static int GetPropertyCount(nint self, uint* count)
	{
		if ((nuint)count == 0) return E_POINTER;
		*count = 1;
		return S_OK;
	}

	/// <summary>
	/// The out value is cleared first so that any failure leaves it null. An exception may not
	/// cross back into unmanaged code, so it becomes its HResult, or E_INVALIDARG when that is
	/// zero.
	/// </summary>
	[UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
	unsafe static int GetProperty(nint self, uint index, nint* value)
	{
		if ((nuint)value == 0) return E_POINTER;
		*value = 0;
		if (index != 0) return E_INVALIDARG;
		try
		{
			*value = Box(0.5f);
			return S_OK;
		}
		catch (Exception ex)
		{
			return ex.HResult != 0 ? ex.HResult : E_INVALIDARG;
		}
	}

	/// <summary>
	/// Index 0 gives A and index 1 gives B. The pointer is AddRef'd because the caller receives its
	/// own reference.
	/// </summary>
	[UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
	unsafe static int GetSource(nint self, uint index, nint* source)
	{
		if ((nuint)source == 0) return E_POINTER;
		var o = FromInterop(self);
		nint src = index == 0 ? o->A : index == 1 ? o->B : 0;
		if (src == 0)
		{
			*source = 0;
			return E_INVALIDARG;
		}

		AddRef(src);
		*source = src;
		return S_OK;
	}

	[UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
	unsafe static int GetSourceCount(nint self, uint* count)
	{
		if ((nuint)count == 0) return E_POINTER;
		*count = 2;
		return S_OK;
	}
	#endregion

	/// <summary>
	/// Creates a value once, the first time it is asked for.
	/// </summary>
	static class Statics
	{
		/// <summary>
		/// The nested class delays Get until Factory is first read, and the runtime runs that
		/// initializer only once.
		/// </summary>
		public static readonly nint Factory = CrossFadeEffect.Get();
	}

	#region Runtime glue
	/// <summary>
	/// Wraps the class name in a string handle, asks for the factory with the IPropertyValueStatics
	/// interface, and throws on any failed HRESULT. The finally deletes the handle whether
	/// activation succeeds or throws.
	/// </summary>
	unsafe static nint Get()
	{
		nint className;
		// The length passed counts characters only, with no terminator.
		fixed (char* c = $"Windows.Foundation.PropertyValue")
			Marshal.ThrowExceptionForHR(WindowsCreateString(
				c, (uint)$"Windows.Foundation.PropertyValue".Length, out className));

		try
		{
			var iid = IPropertyValueStatics;
			Marshal.ThrowExceptionForHR(RoGetActivationFactory(className, &iid, out var factory));
			return factory;
		}
		finally
		{
			WindowsDeleteString(className);
		}
	}

	[LibraryImport("combase.dll")]
	private static partial int WindowsDeleteString(nint hstring);

	[LibraryImport("combase.dll")]
	private static unsafe partial int WindowsCreateString(
		char* source, uint length, out nint hstring);

	[LibraryImport("combase.dll")]
	private static unsafe partial int RoGetActivationFactory(nint classId, Guid* iid, out nint factory);
	#endregion
}
