using System.Runtime.InteropServices;

namespace Needle.Rendering;

/// <summary>
/// A vtable for the hand-built composition effects (CrossFadeEffect, FrostEffect): the methods in slot
/// order, in native memory that is never freed, since every object of the effect points at it.
/// </summary>
static unsafe class EffectVtbl
{
	public static void** Of(params ReadOnlySpan<nint> slots)
	{
		var v = (void**)NativeMemory.Alloc((nuint)slots.Length, (nuint)sizeof(nint));
		for (var i = 0; i < slots.Length; i++) v[i] = (void*)slots[i];
		return v;
	}
}
