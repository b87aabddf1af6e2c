// Replacement for the Vortice bindings that NuGet does not serve here (Vortice.Direct2D1, Vortice.DirectWrite,
// Vortice.WIC): the base of every object. It holds the real COM pointer (NativePointer) and hands each call on to
// DirectNAot's interop, which is served. A query for another interface is a real QueryInterface on the class's IID,
// which only the Direct2D classes and the DirectWrite classes asked for by type carry ([Guid]); the rest are never queried for.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice;

public abstract class StandIn(nint nativePointer) : ComObject(nativePointer)
{
	object? real;

	// What this object handed out and keeps (an effect's Output, a resource's Factory): it goes with this object.
	private protected ComObject? kept;

	// DirectNAot's view of this object's pointer, made once; calls are handed on through it.
	internal T Real<T>() where T : class => (T)(real ??= View(NativePointer));

	// DirectNAot's own object for a pointer. FromPointer takes over the reference it is given, so it gets one of
	// its own: the pointer's holder keeps its reference.
	internal static object View(nint pointer)
	{
		Marshal.AddRef(pointer);
		return DirectN.Extensions.Com.ComObject.FromPointer(pointer, CreateObjectFlags.UniqueInstance)!;
	}

	// A Vortice-shaped object around a pointer that a real call handed out; it owns that reference.
	internal static T Wrap<T>(nint pointer) where T : ComObject => pointer == 0 ? null! : (T)Activator.CreateInstance(typeof(T), pointer)!;

	// The same around an object DirectNAot handed out, as its interface TReal.
	internal static T Wrap<T, TReal>(TReal? real) where T : ComObject where TReal : class => real is null ? null! : Wrap<T>(Take(real));

	// The pointer, with a reference of its own, of an object DirectNAot handed out (its out-parameters are unique
	// instances, in no cache); DirectNAot's reference goes now, so the object goes when its holder is disposed.
	internal static nint Take<TReal>(TReal real) where TReal : class
	{
		var pointer = DirectN.Extensions.Com.ComObject.ToComInstanceOfType<TReal>(real);
		(real as System.Runtime.InteropServices.Marshalling.ComObject)?.FinalRelease();
		return pointer;
	}

	// The pointer to hand to DirectNAot for an argument (no reference is added), or 0 for none.
	internal static nint Ptr(ComObject? o) => o?.NativePointer ?? 0;

	// DirectNAot's view holds a reference of its own: it goes when this object is disposed, not at a later collection.
	protected override void DisposeCore(nint nativePointer, bool disposing)
	{
		if (disposing && Interlocked.Exchange(ref real, null) is System.Runtime.InteropServices.Marshalling.ComObject view) view.FinalRelease();
		if (disposing) kept?.Dispose();
		base.DisposeCore(nativePointer, disposing);
	}
}
