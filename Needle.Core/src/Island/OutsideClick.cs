namespace Needle.Island;

// Decides what a press outside the island does.
public static class OutsideClick
{
	// Whether to watch for a press that would close the island: it is open and the pointer is elsewhere.
	public static bool Watch(bool open, bool pointerAway, bool untouchable) =>
		open && pointerAway && !untouchable;

    /// <summary>
    /// Dragging, pressing the island itself or being untouchable never closes it; while typing,
    /// typing ends first.
    /// </summary>
    public static OutsidePress Judge(bool open, bool onIsland, bool dragging, bool typing, bool untouchable) =>
        !open || onIsland || dragging || untouchable
            ? OutsidePress.Ignore
            : typing ? OutsidePress.EndTypingAndClose : OutsidePress.Close;
}
