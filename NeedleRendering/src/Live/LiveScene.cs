using System.Numerics;
using Needle.Live;

namespace Needle.Rendering.Live;

/// <summary>
/// One live visual drawn on the GPU, behind one interface.
/// </summary>
public abstract class LiveScene : IDisposable
{
    /// <summary>
    /// The GPU is handed in once and kept for the scene's life; the scene does not own it.
    /// </summary>
    protected LiveScene(LiveGpu gpu) => Gpu = gpu;

    protected LiveGpu Gpu { get; }

    /// <summary>Seconds of motion.</summary>
    public float Time { get; protected set; }

    /// <summary>How much the sound's own volume moves things: 0 none at all, 1 as it was.</summary>
    public float Reaction { get; set; } = 1;

    /// <summary>How fast things happen: speed of motion, of the background turning, and of a change of scene happening.</summary>
    public float Speed { get; set; } = 1;

    /// <summary>
    /// Colour the target is cleared to before Draw, as linear RGB; black unless a scene overrides
    /// it.
    /// </summary>
    public virtual Vector3 Clear => Vector3.Zero;

    /// <summary>True when <see cref="Draw"/> needs a depth test.</summary>
    public virtual bool UsesDepth => false;

    /// <summary>
    /// Scenes without geometry edges can turn this off to skip multisampled drawing.
    /// </summary>
    public virtual bool UsesMultisampling => true;

    /// <summary>
    /// Read by the film pass each frame, so a scene may return a different look as the music
    /// changes.
    /// </summary>
    public abstract FilmLook Look { get; }

    /// <summary>Advance one frame. <paramref name="dt"/> is real seconds; <see cref="Speed"/> scales it.</summary>
    public abstract void Step(LiveLevels levels, float dt);

    /// <summary>
    /// Draw should call Bind on the context first unless it sets the full pipeline state itself.
    /// </summary>
    public abstract void Draw(in LiveDraw d);

    public virtual void SetPalette(LivePalette palette) { }
    public virtual void SetCover(Artwork cover, bool sameSong = false) { }

    /// <summary>
    /// Only suppresses finalisation; overrides release their own GPU objects, then call this.
    /// </summary>
    public virtual void Dispose() => GC.SuppressFinalize(this);

    /// <summary>Math written for 60 fps: <paramref name="dt"/> in 60 fps frames, at least one.</summary>
    protected static float Frames(float dt) => MathF.Max(1f, dt * 60f);
}
