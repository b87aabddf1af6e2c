namespace Needle.Platform;

using System.Runtime.InteropServices;

public sealed partial class AppleMusicScrubber
{
    /// <summary>put_ConnectionTimeout and put_TransactionTimeout: IUIAutomation2's second and fourth methods after
    /// IUIAutomation's 55 (and IUnknown's 3).</summary>
    private const int SlotConnectionTimeout = 61;
    private const int SlotTransactionTimeout = 63;

    /// <summary>
    /// Bounds how long a call into a hung Apple Music can block the thread. A class without IUIAutomation2
    /// throws (InvalidCastException for E_NOINTERFACE), which the caller takes as "try the next class".
    /// </summary>
    private static unsafe void Timeouts(nint unknown)
    {
        var iid = IUIAutomation2;
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unknown, in iid, out var automation));
        try
        {
            var vtable = *(nint**)automation;
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, uint, int>)vtable[SlotConnectionTimeout])(automation, ConnectionTimeout));
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, uint, int>)vtable[SlotTransactionTimeout])(automation, TransactionTimeout));
        }
        finally
        {
            Marshal.Release(automation);
        }
    }
}
