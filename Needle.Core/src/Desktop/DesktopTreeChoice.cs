namespace Needle.Desktop;

/// The desktop's own windows as the walk found them: Progman, whether the icons are in Progman, and the WorkerW windows.
public sealed record DesktopWindows(long Progman, bool IconsInProgman, long ProgmanWorkerW, long IconsWorkerW, long WallpaperWorkerW);

/// Which layer the card goes on, chosen from what the walk found.
public static class DesktopTreeChoice
{
    /// Which layer, and which parent window it gets.
    public static (DesktopLayer Layer, long Parent) Choose(DesktopWindows w, int build, bool fuseBlown)
    {
        // A blown fuse or a missing Progman always falls back to the bottom layer with no parent.
        if (fuseBlown || w.Progman == 0) return (DesktopLayer.Bottom, 0);
        bool raised = w.IconsInProgman && w.ProgmanWorkerW != 0;
        bool split = w.IconsWorkerW != 0 && w.WallpaperWorkerW != 0;
        // With both shapes present, Progman is chosen only on build 26100 or later.
        if (raised && (!split || build >= 26100))
            return (DesktopLayer.Raised, w.Progman);
        // The split shape parents to the wallpaper WorkerW, not the icons one.
        if (split) return (DesktopLayer.Classic, w.WallpaperWorkerW);
        return (DesktopLayer.Bottom, 0);
    }
}
