namespace Needle.Lock;

/// Department Two. The card's line display shows lyrics before switching. 
/// Swipe left/right; it's a view, not an action, and costs nothing to change its mind again.

public enum LockLyricsStatus { None, Loading, Synced, Plain, Instrumental, NotFound, Unavailable }
