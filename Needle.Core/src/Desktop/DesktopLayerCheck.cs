namespace Needle.Desktop;

/// Whether the desktop layer the card was put on still stands where it was put.
public static class DesktopLayerCheck
{
    public static bool Orphaned(DesktopLayer layer, bool windowAlive, long parent, bool parentAlive, long progman, uint parentProcess, uint progmanProcess)
    {
        // A dead window is orphaned whatever its layer.
        if (!windowAlive) return true;
        // The bottom layer has no parent to lose.
        if (layer == DesktopLayer.Bottom) return false;
        // A layered card with no parent, a dead parent or no Progman has lost its place.
        if (parent == 0 || !parentAlive || progman == 0) return true;
        // Classic: the parent must belong to the same process as Progman. Raised: the parent must still be Progman.
        if (layer != DesktopLayer.Raised) return parentProcess == 0 || parentProcess != progmanProcess;
        return parent != progman;
    }
}
