namespace Needle.Lock;

// The states of the lock screen.
public enum LockMode { Normal, Enlarged, Lyrics, Stage }
