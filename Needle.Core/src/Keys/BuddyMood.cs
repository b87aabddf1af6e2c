namespace Needle.Keys;

/// The dance from change 10. Catching and releasing the sheet are lifts; the
/// transition mood is only a ride back to where the keyboard is heading — a single
/// settle phase over open, without the holding wave that turned every focus change
/// inside the hold window into a wiggle.
public enum BuddyMood { Lifted, Celebrating, Record, Fast, Typing, Sleepy, Resting }
