namespace Needle.Desktop;

/// The same choice taken from fewer facts: whether the icons are in Progman, and the WorkerW that holds them.
public static class DesktopTreeAbove
{
    /// Which layer, and which parent window it gets.
    public static (DesktopLayer Layer, long Parent) Choose(DesktopWindows w, int build, bool fuseBlown)
    {
        // As in DesktopTreeChoice, a blown fuse or no Progman means the bottom layer.
        if (fuseBlown || w.Progman == 0) return (DesktopLayer.Bottom, 0);
        bool classic = w.IconsInProgman;
        bool raised = w.IconsWorkerW != 0;
        if (classic)
        {
            // With both an icons WorkerW and icons in Progman, Progman wins only on build 26100 or
            // later.
            if (!raised || build >= 26100)
                return (DesktopLayer.Raised, w.Progman);
        }
        // Here the classic layer parents to the icons WorkerW.
        if (raised) return (DesktopLayer.Classic, w.IconsWorkerW);
        return (DesktopLayer.Bottom, 0);
    }
}
