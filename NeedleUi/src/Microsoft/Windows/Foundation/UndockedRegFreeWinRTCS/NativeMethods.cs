using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    static class NativeMethods
    {
        // Returns S_OK on success or an error code on failure.
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
