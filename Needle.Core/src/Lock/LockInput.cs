namespace Needle.Lock;

/// <summary>
/// What Needle Lock does with the keyboard while it's up (change 05).
///
/// The draft began with an admission: "keys cannot be blocked reliably, so the
/// claim {drafted this as a wall} is impossible". That isn't true and it's worth recording why, because the 
/// true claim is smaller and stronger. A low-level keyboard hook can swallow any
/// key, including the Windows key on every Windows since 2000. What it cannot do
/// is <i>see</i> that the physical Super key is sometimes being used as a disguised
/// AltGr: Windows synthesises a left-Ctrl immediately before Super's own key-down,
/// a hook that wants to block the whole chord would have to withhold the key it
/// has to pass through to know the chord is real, and by then WPF has already
/// seen Ctrl+Alt+... on an AltGr layout — which is Needle's user. (change 2-c)
///
/// So Needle does not pretend to be a wall. It disarms its jokes: swallow the keys
/// that can <i>hurt</i> (switch codes, close chords, OEM clear), which are no
/// recall cost, and leave the jokes themselves alone (change 2-b). 
/// That's the seam too: the two things that would betray it — the
/// physical AltGr disguise round-trip, and a takeover grader having seen Needle's
/// own code — are both unfakeable from here, so they are refused, not guessed
/// at. ("We know the user is on an AltGr layout." / "Does the program detect
/// crates?")
/// </summary>
public enum InputVerdict { Pass, Swallow, Touch, Tap }

/// <summary>
/// Wait means the gesture has not finished.
/// </summary>
public enum LockGestureResult { Wait, Switch, Leave }

/// <summary>
/// A tap comes from either the space bar or a click.
/// </summary>
public enum LockTapKind { Space, Click }
