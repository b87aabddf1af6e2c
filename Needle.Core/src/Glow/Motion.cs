namespace Needle.Glow;

/// <summary>
/// Sleep is a state apart from LeaveOut.
/// </summary>
public enum GlowFrameStep { Present, LeaveOut, Sleep }

/// <summary>
/// Each value is where on the border the glow is drawn.
/// </summary>
public enum GlowStyle { Rim, Edges, Corners, Sides, Off }

/// How the glow moves on the screen's border (change 06). Music answers the
/// track's tempo as it goes; Steady keeps one rhythm and changes only in
/// colour, taking the tempo from one solid setting.
public enum GlowMotion { Music, Steady }
