using Needle.Mirror;

namespace Needle.Platform.Camera;

/// <summary>
/// The failed attempt to open a camera, with the trouble met and why.
/// </summary>
public sealed record CameraOpening(MirrorCamera Camera, MirrorTrouble Trouble, string Why);
