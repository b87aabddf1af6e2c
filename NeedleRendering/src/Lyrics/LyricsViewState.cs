using Vortice.Direct2D1;
using Vortice.Direct3D11;

namespace Needle.Rendering.Lyrics;

// The lyrics view's per-window state.
public sealed class LyricsViewState : IDisposable
{
    // The view's output layer: its texture, a render target view onto it, and a shader
    // resource view to sample it, at Width x Height pixels.
    internal ID3D11Texture2D? Layer;
    internal ID3D11RenderTargetView? LayerTarget;
    internal ID3D11ShaderResourceView? LayerView;
    internal int Width, Height;

    // The frame the view draws, and the one a swap fades from while Fade runs 0 → 1.
    internal LyricsEngine.CoverTexture? Cover, Previous;

    // Whether the view has drawn at least one frame.
    internal bool Started;

    internal bool? WasLive;
    internal bool AmbientMoving;

    /// <summary>
    /// A LiveFade below 1 means a live fade is still running.
    /// </summary>
    internal bool LiveFading => LiveFade < 1f;

    public bool SkipSame { get; set; }
    public bool Skipped { get; private set; }

    internal void Skip(bool skipped) => Skipped = skipped;

    // Drops any fade in progress.
    public void Settle()
    {
        // A Fade and LiveFade of 1 count as finished, and a null Previous leaves nothing to fade
        // from.
        Previous = null;
        Fade = 1f;
        WasLive = null;
        LiveFade = 1f;
    }

    public void Dispose()
    {
        Last.Forget();
        // The views are released before the texture they were made on.
        LayerView?.Dispose();
        LayerTarget?.Dispose();
        Layer?.Dispose();
        // Clearing the fields makes a second Dispose skip the views and texture already released.
        Layer = null;
        LayerTarget = null;
        LayerView = null;
    }

    public float Fade { get; set; } = 1f;
    internal float LiveFade = 1f;
    internal readonly LyricsLastFrame Last = new();
}
