namespace Needle.Mirror;

/// <summary>
/// A camera the mirror can open, as its opening names it when the attempt fails.
/// </summary>
public sealed class MirrorCamera
{
}
