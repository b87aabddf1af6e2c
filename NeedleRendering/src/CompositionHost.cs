using System.Runtime.InteropServices;
using Needle.Platform;
using Windows.System;
using Windows.UI.Composition;
using Windows.UI.Composition.Desktop;
using WinRT;

namespace Needle.Rendering;

/// <summary>Wires a <see cref="Windows.UI.Composition.Compositor" /> up to a plain Win32 window, which has no host of its own to
///     provide one, so this is done manually.</summary>
public static class CompositionHost
{
    /// <summary>Holds the dispatcher queue controller alive for the life of the process.</summary>
    private static nint queueController;

    /// <summary>Create the DispatcherQueue this thread (presumably the UI thread) needs to run a <see cref="Compositor" />, if it doesn't already
    ///     have one. A no-op otherwise, so it's safe to call once per window.</summary>
    public static void EnsureDispatcherQueue()
    {
        // Returns early when the thread already has a queue, so repeated calls create it only
        // once.
        if (DispatcherQueue.GetForCurrentThread() is not null) return;
        // A failing HRESULT is thrown as an exception. The handle is kept in the static so the
        // controller is never released.
        Marshal.ThrowExceptionForHR(Native.CreateDispatcherQueueController(new()
        {
            dwSize = Marshal.SizeOf<Native.DispatcherQueueOptions>(),
            threadType = 2, // the current thread
            apartmentType = 2, // a single-threaded COM apartment
        }, out queueController));
    }

    /// <summary>Hook a <see cref="ContainerVisual" /> tree up to <paramref name="hwnd" />, drawn on top of the window's content.
    ///     Returns the target, already with its <c>Root</c> set to <paramref name="root" />.</summary>
    public static DesktopWindowTarget Attach(Compositor compositor, nint hwnd, ContainerVisual root)
    {
        // true places the target topmost, above the window's own content. The out pointer carries
        // a reference this method owns.
        compositor.As<ICompositorDesktopInterop>().CreateDesktopWindowTarget(hwnd, true, out nint targetAbi);
        DesktopWindowTarget target = WinRT.MarshalInspectable<DesktopWindowTarget>.FromAbi(targetAbi);
        // FromAbi takes its own reference, so releasing the out pointer's reference avoids leaking
        // the target.
        Marshal.Release(targetAbi);
        target.Root = root;
        return target;
    }
}
