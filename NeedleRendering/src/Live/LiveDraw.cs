using System.Numerics;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using Needle.Live;

namespace Needle.Rendering.Live;

/// <summary>
/// What a scene gets for one frame: the GPU, where it's drawing, and the aspect and state that go with it.
///
/// A scene draws in its own clip space and sets its own pipeline — <see cref="Bind"/> does that from
/// <see cref="LiveGpu"/>, so the state is identical for every scene.
/// </summary>
public readonly record struct LiveDraw(
    LiveGpu              Gpu,
    ID3D11DeviceContext  Context,
    float                Aspect,
    int                  Width,
    int                  Height,
    int                  Samples,
    ID3D11RenderTargetView Target,
    ID3D11DepthStencilView? Depth)
{
    /// <summary>Point the device at this frame and set the state every scene expects.</summary>
    public void Bind()
    {
        // Depth may be null; scenes whose UsesDepth is false get no depth buffer and binding none
        // is then expected.
        Context.OMSetRenderTargets(Target, Depth);
        Context.RSSetViewport(new Viewport(0, 0, Width, Height));
        // Every scene gets the same cull, blend and depth state here, so one scene's settings
        // never carry into the next.
        Context.RSSetState(Gpu.CullNone);
        Context.OMSetBlendState(Gpu.Opaque);
        Context.OMSetDepthStencilState(Gpu.DepthOff);
        // Scenes drawing a lone fullscreen triangle rely on this list topology being set before
        // their Draw call.
        Context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
    }
}
