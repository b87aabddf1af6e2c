/*
 * Lists the lock-screen hit-test targets, numbered 0 to 14 without gaps. None is zero, so it is
 * the default value.
 */
namespace Needle.App.Lock;

internal enum LockHit
{
    None = 0,
    Cover = 1,
    Vinyl = 2,
    Previous = 3,
    PlayPause = 4,
    Next = 5,
    Shuffle = 6,
    Output = 7,
    Scrub = 8,
    Device = 9,
    Volume = 10,
    FontButton = 11,
    FontTile = 12,
    ClockGlass = 13,
    Inert = 14,
}
