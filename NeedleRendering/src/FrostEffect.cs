/*
 * Builds Composition effect factories for a Gaussian blur whose input is the source parameter
 * named by Source. Each factory is cached per compositor in weak tables, and the adjustable
 * variant exposes Amount as an animatable property. The effect handed to the compositor is a
 * hand-made native object: Obj carries two interface pointers, one shared reference count and a
 * source reference. The stdcall callbacks map either interface pointer back to that Obj. A refusal
 * by the compositor is logged and cached as null, so both public methods can return null.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Needle.Diagnostics;
using Windows.Graphics.Effects;
using Windows.UI.Composition;
using WinRT;

namespace Needle.Rendering;

public static partial class FrostEffect
{
   public const string Name = "Frost";
   public const string Source = "backdrop";
   public const float Blur = 5;
   /// <summary>
   /// Composed as the effect name, a dot, and the property name that GetNamedPropertyMapping
   /// accepts.
   /// </summary>
   public const string Amount = "Frost.BlurAmount";

   private const int S_OK = 0;
   private const int E_NOINTERFACE = unchecked((int)0x80004002);
   private const int E_INVALIDARG = unchecked((int)0x80070057);
   private const int E_POINTER = unchecked((int)0x80004003);

   private static readonly Guid IUnknown = new("00000000-0000-0000-C000-000000000046");
   private static readonly Guid IInspectable = new("AF86E2E0-B12D-4C6A-9C5A-D7AA65101E90");
   private static readonly Guid IAgileObject = new("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90");
   private static readonly Guid IGraphicsEffect = new("CB51C0CE-8FE6-4636-B202-861FAA07D8F3");
   private static readonly Guid IGraphicsEffectSource = new("2D8F9DDC-4339-4EB9-9216-F9DEB75658A2");
   private static readonly Guid IGraphicsEffectD2D1Interop = new("2FC57384-A068-44D7-A331-30982FCF7177");
   private static readonly Guid IPropertyValueStatics = new("629BDBC8-D932-4FF4-96B9-8D96C5C1E858");
   private static readonly Guid IPropertyValue = new("4BD682DD-7554-40E9-9A9B-82654EDE7E62");
   private static readonly Guid GaussianBlur = new("1FEB6D69-2FE6-4AC9-8C58-1D7F93E7A6A5");

   /// <summary>
   /// Layout matters: Effect sits at offset zero and Interop one pointer later, which is how
   /// FromEffect and FromInterop recover the Obj from either interface pointer. Both interfaces
   /// share Refs, so the memory lives until the last reference through either of them is released.
   /// </summary>
   private struct Obj
   {
      public unsafe void** Effect, Interop;
      public int Refs;
      /// <summary>
      /// A counted reference to the effect's input, released when Refs reaches zero and handed out
      /// by GetSource.
      /// </summary>
      public nint Source;
   }

   [LibraryImport("combase.dll")]
   private static unsafe partial int WindowsCreateString(
      char* source,
      uint length,
      out nint hstring);

   [DllImport("combase.dll", ExactSpelling = true)]
   private static extern int WindowsDeleteString(nint hstring);

   [LibraryImport("combase.dll")]
   private static unsafe partial int RoGetActivationFactory(nint classId, Guid* iid, out nint factory);

   /// <summary>
   /// As a nested static class, it fetches the PropertyValue activation factory only on first
   /// access to its members. The temporary string handle is deleted whether or not the lookup
   /// throws.
   /// </summary>
   private static class Statics
   {
      public const int UInt32 = 11, Single = 14;
      private static unsafe nint Get()
      {
         nint h;
         fixed (char* c = "Windows.Foundation.PropertyValue") Marshal.ThrowExceptionForHR(WindowsCreateString(c, (uint)"Windows.Foundation.PropertyValue".Length, out h));
         try { var iid = IPropertyValueStatics; Marshal.ThrowExceptionForHR(RoGetActivationFactory(h, &iid, out var factory)); return factory; }
         finally { WindowsDeleteString(h); }
      }
      public static readonly nint Factory = Get();
   }

   private static readonly unsafe void** effectVtbl = MakeEffectVtbl();
   private static readonly unsafe void** interopVtbl = MakeInteropVtbl();

   /// <summary>
   /// The weak keys let a factory be collected together with its compositor. Plain and adjustable
   /// factories are kept in separate tables because they are created with different animatable
   /// lists.
   /// </summary>
   private static readonly ConditionalWeakTable<Compositor, CompositionEffectFactory> factories = new();
   private static readonly ConditionalWeakTable<Compositor, CompositionEffectFactory> adjustables = new();

   public static CompositionEffectFactory? Factory(Compositor c) => Made(c, factories, null, "glass: no frosted rim");

   public static CompositionEffectFactory? Adjustable(Compositor c) => Made(c, adjustables, [Amount], "needle lock: no blur over the live background");

   /// <summary>
   /// A cached null also satisfies TryGetValue, so a compositor that refused once is not asked
   /// again. Otherwise the effect is built around a source parameter named Source, which brushes
   /// from the factory must bind. The reference from Create is released in the finally block
   /// whether or not the factory was made.
   /// </summary>
   private static CompositionEffectFactory? Made(Compositor c, ConditionalWeakTable<Compositor, CompositionEffectFactory> table, string[]? animatable, string refused)
   {
      if (table.TryGetValue(c, out var made)) return made;
      try
      {
         var abi = Create(MarshalInterface<IGraphicsEffectSource>.FromManaged(new CompositionEffectSourceParameter(Source)));
         try
         {
            var effect = MarshalInterface<IGraphicsEffect>.FromAbi(abi);
            made = animatable is null ? c.CreateEffectFactory(effect) : c.CreateEffectFactory(effect, animatable);
         }
         finally { Release(abi); }
      }
      catch (Exception e) { Log.Warn(refused + " (the compositor refused its effect): " + e.Message); made = null; }
      // AddOrUpdate is used instead of Add, which throws on an existing key, because another
      // thread may have stored a factory for the same compositor in the meantime.
      table.AddOrUpdate(c, made);
      return made;
   }

   private static unsafe Obj* FromEffect(nint self) => (Obj*)self;
   /// <summary>
   /// The interop interface pointer points at the Interop field, one pointer past the start of the
   /// Obj.
   /// </summary>
   private static unsafe Obj* FromInterop(nint self) => (Obj*)(self - sizeof(nint));

   /// <summary>
   /// When the count drops to zero, the source reference is released and the native block is freed.
   /// The new count is returned, as COM Release expects.
   /// </summary>
   private static unsafe uint Release(Obj* o)
   {
      var n = Interlocked.Decrement(ref o->Refs);
      if (n == 0) { if (o->Source != 0) Release(o->Source); NativeMemory.Free(o); }
      return (uint)n;
   }

   [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
   private static unsafe int EffectQueryInterface(nint self, Guid* iid, nint* result) => QueryInterface(FromEffect(self), iid, result);
   [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
   private static unsafe uint EffectAddRef(nint self) => (uint)Interlocked.Increment(ref FromEffect(self)->Refs);
   [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
   private static unsafe uint EffectRelease(nint self) => Release(FromEffect(self));
   [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
   private static unsafe int InteropQueryInterface(nint self, Guid* iid, nint* result) => QueryInterface(FromInterop(self), iid, result);
   [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
   private static unsafe uint InteropAddRef(nint self) => (uint)Interlocked.Increment(ref FromInterop(self)->Refs);
   [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
   private static unsafe uint InteropRelease(nint self) => Release(FromInterop(self));

   [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
   private static unsafe int GetIids(nint self, uint* count, Guid** iids) { if (count is null || iids is null) return E_POINTER; *count = 0; *iids = null; return 0; }
   [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
   private static unsafe int GetRuntimeClassName(nint self, nint* name) { if (name is null) return E_POINTER; *name = 0; return 0; }
   [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
   private static unsafe int GetTrustLevel(nint self, int* level) { if (level is null) return E_POINTER; *level = 0; return 0; }
   /// <summary>
   /// Renaming the effect is refused.
   /// </summary>
   [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
   private static int PutName(nint self, nint name) => E_INVALIDARG;
   [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
   private static unsafe int GetEffectId(nint self, Guid* id) { if (id is null) return E_POINTER; *id = GaussianBlur; return 0; }

   // the blur's amount is the only named property, at index 0.
   [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
   private static unsafe int GetNamedPropertyMapping(nint self, char* name, uint* index, int* mapping)
   {
      if (name is null || index is null || mapping is null) return E_POINTER;
      // The match ignores case, so blurAmount is also mapped to index 0. Any other name gets
      // E_INVALIDARG. A Direct mapping passes the value through unchanged.
      if (!string.Equals(new string(name), "BlurAmount", StringComparison.OrdinalIgnoreCase)) return E_INVALIDARG;
      *index = 0; *mapping = (int)D2d1PropertyMapping.Direct;
      return 0;
   }

   [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
   private static unsafe int GetPropertyCount(nint self, uint* count) { if (count is null) return E_POINTER; *count = 3; return 0; }

   [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
   private static unsafe int GetSource(nint self, uint index, nint* source)
   {
      if (source is null) return E_POINTER;
      var o = FromInterop(self);
      if (index != 0 || o->Source == 0) { *source = 0; return E_INVALIDARG; }
      AddRef(o->Source); *source = o->Source; return 0;
   }
   /// <summary>
   /// Reports a single input, matching the one index GetSource accepts.
   /// </summary>
   [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
   private static unsafe int GetSourceCount(nint self, uint* count) { if (count is null) return E_POINTER; *count = 1; return 0; }
}
