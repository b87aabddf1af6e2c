/*
 * Declares COM interop interfaces for Windows composition, window capture and reaching the DXGI
 * object behind a Direct3D surface. Each uses the IUnknown layout, so methods bind to vtable slots
 * in the order they are declared. Pointers come back as raw nint values.
 */
using static Needle.Platform.Native;
using System.Runtime.InteropServices;
using Windows.Graphics;

// Composition interop interfaces.
namespace Needle.Rendering;

[ComImport, Guid("29E691FA-4567-4DCA-B319-D0F207EB6807"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICompositorDesktopInterop
{
    void CreateDesktopWindowTarget(nint hwnd, [MarshalAs(UnmanagedType.Bool)] bool isTopmost, out nint target);
    void EnsureOnThread(uint threadId);
}

[ComImport, Guid("25297D5C-3AD4-4C9C-B5CF-E36A38512330"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICompositorInterop
{
    void CreateCompositionSurfaceForHandle(nint handle, out nint surface);
    void CreateCompositionSurfaceForSwapChain(nint swapChain, out nint surface);
    void CreateGraphicsDevice(nint renderingDevice, out nint device);
}

[ComImport, Guid("FD04E6E3-FE0C-4C3C-AB19-A07601A576EE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICompositionDrawingSurfaceInterop
{
    void BeginDraw(nint updateRect, ref Guid iid, out nint updateObject, out POINT offset);
    void EndDraw();
    void Resize(SizeInt32 size);
    void Scroll(nint scrollRect, nint clipRect, int offsetX, int offsetY);
    void ResumeDraw();
    void SuspendDraw();
}

/// <summary>
/// A C# ComImport interface can't inherit slots from another, so every method of the first
/// drawing-surface interface is declared again in the same order, and CopySurface takes the next
/// slot.
/// </summary>
[ComImport, Guid("41E64AAE-98C0-4239-8E95-A330DD6AA18B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICompositionDrawingSurfaceInterop2
{
    void BeginDraw(nint updateRect, ref Guid iid, out nint updateObject, out POINT offset);
    void EndDraw();
    void Resize(SizeInt32 size);
    void Scroll(nint scrollRect, nint clipRect, int offsetX, int offsetY);
    void ResumeDraw();
    void SuspendDraw();
    void CopySurface(nint destination, int x, int y, nint sourceRect);
}

[ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IGraphicsCaptureItemInterop
{
    /// <summary>
    /// Without PreserveSig the runtime turns a failing HRESULT into an exception, and the returned
    /// nint is the interface pointer for the requested iid.
    /// </summary>
    nint CreateForWindow(nint window, in Guid iid);
    nint CreateForMonitor(nint monitor, in Guid iid);
}

[ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDirect3DDxgiInterfaceAccess
{
    nint GetInterface(in Guid iid);
}
