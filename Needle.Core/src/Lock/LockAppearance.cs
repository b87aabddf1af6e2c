namespace Needle.Lock;

// (change 06, settled)

public enum LockBackdropKind { Cover, Picture, Live }

/// <summary>
/// Clock fonts for the lock screen.
/// </summary>
public enum LockClockFont { Rounded, Classic, Light, Serif, Mono, Tall, Mond }

// Left out (README): Lock/LockMode.cs's LockMode, the fuller one with Stage, is built.
#if false
/// The two things the card's content can be (what the heart asks of the lock — Examined life).
public enum LockMode { Normal, Enlarged, Lyrics }
#endif
