namespace Needle.Lock;

/// <summary>Change 02-part-II. Told the exact set of Needle Lock's windows, so the
/// desktop can present the first frame the even-slower way (no blur queued, track 
/// at half speed) until they are all showing, and SendBlurred before any of the
/// before presentation begins. Two windows: one per focusable screen. (change 2-f).</summary>
public interface ILockBeatGlow
{
/// <summary>
/// Called with every Needle Lock window, one per focusable screen.
/// </summary>
public void NeedleLock(IReadOnlyList<nint> windows);
}
