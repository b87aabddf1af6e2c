namespace Needle.Mirror;

/// <summary>
/// Values are single bits, so one result can ask for start and redraw together.
/// </summary>
[Flags]
public enum MirrorDo { None = 0, Start = 1, Stop = 2, Redraw = 4 }

/// Which camera is on and whether anyone is allowed to see it — the two are separate, 
/// asked for separately, and stopping one must never stop the other.
public enum MirrorLook { Off, Starting, On, NoAccess }

/// <summary>
/// Reasons a camera is unavailable, apart from MirrorLook.
/// </summary>
public enum MirrorTrouble { Denied, NoCamera, Busy, Lost, Failed }
