using System.Runtime.InteropServices;

namespace Needle.App.Lock;

/// <summary>Keeps the display on while asked to, through the thread's execution state.</summary>
internal sealed class ScreenKeeper
{
    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_DISPLAY_REQUIRED = 0x00000002;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    private bool on;

    public void Set(bool keep)
    {
        if (keep == on) return;
        on = keep;
        SetThreadExecutionState(keep ? ES_CONTINUOUS | ES_DISPLAY_REQUIRED : ES_CONTINUOUS);
    }
}
