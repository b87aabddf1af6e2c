/*
 * Nested helpers for IslandView: two circle painters, a holder for tearing down a label visual,
 * two small state bundles, and a Hit record pairing a named area with an optional tap action and
 * pressed and hover visuals. The painters fill a circle with a brush from IslandView.W(.10f).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using Needle.Island;
using Needle.Rendering.M9;
using Windows.Graphics;
using Windows.Graphics.DirectX;
using Windows.Graphics.Imaging;
using Windows.UI;
using Windows.UI.Composition;
using Windows.UI.Composition.Interactions;
using Windows.UI.Input;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.Direct3D;
using Vortice.Mathematics;
using Color4 = Vortice.Mathematics.Color4;
using Needle.Rendering;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation.Metadata;
using Windows.System;
using D2D = Vortice.Direct2D1;

namespace Needle.App;

public sealed partial class IslandView
{
    /// <summary>
    /// Here d is the diameter: the circle sits in a d by d square at the origin, so d = 40 gives
    /// centre (20, 20) and radius 20.
    /// </summary>
    private sealed class HaloDisc
    {
        public float d;

        internal void Paint(ID2D1DeviceContext
               ctx)
        {
            // The brush is created on every call and disposed when Paint returns.
            using var
                br = ctx
                   .CreateSolidColorBrush(IslandView
                       .W(.10f));
            ctx.FillEllipse(new(new(d / 2.0f,
                        d / 2.0f),
                    d / 2.0f, d / 2.0f), br);
        }
    }

    private sealed class LabelTeardown
    {
        public Windows.UI.Composition.SpriteVisual label;
        public IslandView view;
        public Needle.Rendering.M9.MirrorPicture p;

        internal void Detach()
        {
            // If the label has no parent, removal is skipped, but its brush is still released.
            label.Parent
                ?.Children.Remove(label);
            IslandView.Release(label.Brush);
        }

        internal void ClearPicture()
        {
            // The picture is cleared only when CameraRunning reports false for view.state.Mirror.
            if (!IslandView
                   .CameraRunning(view.state
                       .Mirror))
                p.Clear();
        }
    }

    private sealed class RingDisc
    {
        /// <summary>
        /// Here r is the radius, so the circle fills a 2r square, and r = 20 matches a HaloDisc
        /// with d = 40.
        /// </summary>
        public float r;

        internal void Paint(ID2D1DeviceContext
               ctx)
        {
            using var
                br = ctx
                   .CreateSolidColorBrush(IslandView
                       .W(.10f));
            ctx.FillEllipse(new(new(r, r), r,
                    r), br);
        }
    }

    /// <summary>
    /// LayoutKind.Auto lets the runtime reorder fields, so this struct has no fixed memory layout.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct EaseScope
    {
        public IslandView view;
        public Windows.UI.Composition.CubicBezierEasingFunction ease;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct DrawScope
    {
        public ID2D1DeviceContext ctx;
    }
}

/// <summary>
/// Tap, Pressed and Hover default to null, so a Hit needs only a name and an area.
/// </summary>
public sealed record Hit(string Name, Needle.Island.Rect Area, System.Action? Tap = null, Windows.UI.Composition.Visual? Pressed = null, Windows.UI.Composition.Visual? Hover = null);
