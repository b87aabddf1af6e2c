namespace Needle.Desktop;

/// The two small facts SetParent needs besides the parent itself.
public static class DesktopLayerPlace
{
    /// The coordinates the card is given once parented: its screen position relative to the parent's.
    public static (int X, int Y) InParent(int left, int top, int parentLeft, int parentTop) => (left - parentLeft, top - parentTop);

    /// The window's style as the parent's child it becomes: WS_CHILD replaces WS_POPUP, and WS_CLIPSIBLINGS is kept only when asked for.
    public const long WS_POPUP = 0x80000000L;
    /// <summary>
    /// The values are the Win32 window style bits.
    /// </summary>
    public const long WS_CHILD = 0x40000000L;
    public const long WS_CLIPSIBLINGS = 0x04000000L;

    /// <summary>
    /// With clipSiblings false the WS_CLIPSIBLINGS bit is cleared; all other bits pass through
    /// unchanged.
    /// </summary>
    public static long ChildStyle(long style, bool clipSiblings) =>
        (style & ~WS_POPUP & (clipSiblings ? ~0L : ~WS_CLIPSIBLINGS)) | WS_CHILD;
}
