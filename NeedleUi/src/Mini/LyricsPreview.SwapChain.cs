using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Controls;
using WinRT;

namespace Needle.Ui.Mini;

public sealed partial class LyricsPreview
{
    /// <summary>Hands the panel the stage's swap chain (0 lets go of it); false when the panel's native side refuses it.</summary>
    private static unsafe bool SetSwapChain(SwapChainPanel panel, nint swapChain)
    {
        var iid = SwapChainPanelNative;
        if (Marshal.QueryInterface(((IWinRTObject)panel).NativeObject.ThisPtr, in iid, out var native) < 0)
            return false;
        try
        {
            // ISwapChainPanelNative::SetSwapChain, the first method after IUnknown's three.
            var set = (delegate* unmanaged[Stdcall]<nint, nint, int>)(*(void***)native)[3];
            return set(native, swapChain) >= 0;
        }
        finally { Marshal.Release(native); }
    }
}
