using System.Numerics;
using Vortice.Direct2D1;
using Needle.Desktop;

namespace Needle.Rendering.Desktop;

/// <summary>
/// One of the pieces that make up the desktop scene.
/// </summary>
/// <param name="Name">What the piece is.</param>
/// <param name="Width">The piece's own size in the window it was designed for; the scene scales all of it by K.</param>
/// <param name="Height">The piece's own height, above.</param>
/// <param name="Anchor">Which point of the piece a resting position means.</param>
/// <param name="Key">For images: the picture this piece draws. Null otherwise.</param>
/// <param name="Paint">The piece, drawn in its own rectangle (local pixels starting at 0).</param>
public sealed record ScenePiece(string Name, double Width, double Height, Vector2 Anchor, string? Key, System.Action<ID2D1DeviceContext> Paint)
{
    /// <summary>
    /// False unless set.
    /// </summary>
    public bool Spins { get; init; }
    /// <summary>
    /// Minus one unless set otherwise.
    /// </summary>
    public int Drift { get; init; } = -1;
    /// <summary>
    /// Null unless set.
    /// </summary>
    public double? MaxPixels { get; init; }
    /// <summary>
    /// One unless set otherwise.
    /// </summary>
    public double Density { get; init; } = 1;
    /// <summary>
    /// Null unless set.
    /// </summary>
    public SceneRect? Fill { get; init; }
}

/// <summary>
/// A piece's current orientation on the scene: where its anchor point is, how it
/// is turned, how it is scaled and how opaque it is.
/// </summary>
public record struct PiecePose(Vector2 Position, double Rotation, double Scale, double Opacity);
