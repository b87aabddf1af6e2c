namespace Needle.Lock;

/// What a tap on the music card asks for (change 06) — the same routing the
/// space bar opened from, taken from the cursor instead. Regions nest the way
/// Fitts said they would: play/pause is a disc, previous and next are wider 
/// targets out at the edges, shuffle and repeat are fixed boxes down the chin,
/// and anything else beneath the cover is simply lyrics.
public enum CardHit { None, Previous, PlayPause, Next, Shuffle, Output, Scrub, Device, Volume }
