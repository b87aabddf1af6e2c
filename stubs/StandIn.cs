// Replacement for the Vortice bindings that NuGet does not serve here (Vortice.Direct2D1, Vortice.DirectWrite,
// Vortice.WIC): the base of every object. It holds the real COM pointer (NativePointer) and hands each call on to
// DirectNAot's interop, which is served. A query for another interface is a real QueryInterface on the class's IID.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice;

public abstract class StandIn(nint nativePointer) : ComObject(nativePointer)
{
	object? real;

	// DirectNAot's view of this object's pointer, made once; calls are handed on through it.
	internal T Real<T>() where T : class => (T)(real ??= DirectN.Extensions.Com.ComObject.FromPointer(NativePointer, CreateObjectFlags.UniqueInstance)!);

	// A Vortice-shaped object around a pointer that a real call handed out; it owns that reference.
	internal static T Wrap<T>(nint pointer) where T : ComObject => pointer == 0 ? null! : (T)Activator.CreateInstance(typeof(T), pointer)!;

	// The same around an object DirectNAot handed out, as its interface TReal.
	internal static T Wrap<T, TReal>(TReal? real) where T : ComObject where TReal : class =>
		real is null ? null! : Wrap<T>(DirectN.Extensions.Com.ComObject.ToComInstanceOfType<TReal>(real));

	// The pointer to hand to DirectNAot for an argument (no reference is added), or 0 for none.
	internal static nint Ptr(ComObject? o) => o?.NativePointer ?? 0;

	internal static T Make<T>() => (T)Activator.CreateInstance(typeof(T), (nint)0)!;
}
