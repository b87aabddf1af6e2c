namespace Needle.Launch;

/// <summary>
/// Opening the mini minimised (change 09-part-III-C).
///
/// Three things can be true of a mini window and they are independent: minimised —
/// on the taskbar, or not; which window Windows counts as in front (the mini windows
/// live in our own process, so a taskbar click raises THEM AND the UI window — two
/// z-groups at once, which is the `WmSemiMinimized` shape change 09's crash made us
/// learn existed); and whether it has been moved by hand, because `RestoreWindow`
/// restores to the RESTORED rect — the glass carried afterwards, not the spot from
/// the original restore.
///
/// These are the two steps that hung in the change 09 session's logs — `WindowState =
/// Normal` blocked long enough for the 15-second guard to fire on both sets. We never
/// learned why; every version of them since that began with minimised looks back at it.
/// </summary>
public enum MiniWindowState { Closed, Minimised, Behind, InFront }

/// <summary>
/// The steps for opening a mini window, handled in order.
/// </summary>
public enum MiniOpenStep { Show, Restore, Front, Close, Code }
