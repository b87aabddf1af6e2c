namespace Needle.Lock;

// Clicks on the lock screen: a single click switches once the double-click window has run
// out, unless a second click on the same target arrives first or the click already acted.
// All times are milliseconds on one clock.
public sealed class LockGesture
{
  public LockGesture(long doubleClickTime, int width = 4, int height = 4)
  {
    // Windows shorter than 100 ms are raised to 100 so a double click can still land.
    doubleTime = Math.Max(100, doubleClickTime);
    // A non-positive width or height falls back to 4. Half of it is the tolerance either way, so
    // the default allows 2 units.
    halfWidth = (width > 0 ? width : 4) / 2;
    halfHeight = (height > 0 ? height : 4) / 2;
  }

  private readonly long doubleTime;
  private readonly int halfWidth, halfHeight;
  /// <summary>
  /// Holds at most one unresolved tap. A new tap either completes it as a double click or resolves
  /// it and takes its place.
  /// </summary>
  private (LockTapKind kind, long time, int x, int y, bool acted)? waiting;

  public LockGestureResult Tap(LockTapKind kind, long now, int x = 0, int y = 0, bool acted = false)
  {
    if (waiting is { } pending)
    {
      waiting = null;
      // Space taps count as near wherever they land. Clicks must repeat within the
      // half-width and half-height.
      var near = kind == LockTapKind.Space
        || (Math.Abs(x - pending.x) <= halfWidth && Math.Abs(y - pending.y) <= halfHeight);
      // A double click returns Leave and clears the first tap without ever reporting Switch for
      // it.
      if (pending.kind == kind && now - pending.time <= doubleTime && near) return LockGestureResult.Leave;
      waiting = (kind, now, x, y, acted);
      // A different or late tap settles the earlier one now. It switches only if neither tap has
      // already acted.
      return pending.acted || acted ? LockGestureResult.Wait : LockGestureResult.Switch;
    }
    waiting = (kind, now, x, y, acted);
    return LockGestureResult.Wait;
  }

  // When the pending tap — if any — falls due.
  public long? Due => waiting is { } pending && !pending.acted ? pending.time + doubleTime : null;

  // Resolve a pending tap whose double-click window has run out.
  public LockGestureResult Elapsed(long now)
  {
    // The window is inclusive, so a call exactly at Due resolves the tap.
    if (waiting is { } pending && now - pending.time >= doubleTime) { waiting = null; return pending.acted ? LockGestureResult.Wait : LockGestureResult.Switch; }
    return LockGestureResult.Wait;
  }

  public void Reset() => waiting = null;
}
