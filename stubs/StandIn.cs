// Stand-in (not the real Vortice): the base of every Direct2D/DirectWrite/WIC stand-in object.
// Vortice.Direct2D1, Vortice.DirectWrite and Vortice.WIC are not served here. Nothing is drawn; a query
// for another interface hands back an empty object of that type, so callers chain on it and nothing throws.
using SharpGen.Runtime;

namespace Vortice;

public abstract class StandIn(nint nativePointer) : ComObject(nativePointer)
{
	public new T QueryInterface<T>() where T : ComObject => Make<T>();

	public new T? QueryInterfaceOrNull<T>() where T : ComObject => Make<T>();

	internal static T Make<T>() => (T)Activator.CreateInstance(typeof(T), (nint)0)!;
}
