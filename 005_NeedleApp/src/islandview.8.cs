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
    private sealed partial class fm
    {
        /// <summary>
        /// Draws one task row: a filled check mark in the accent colour when done, otherwise an
        /// open circle, then the title. The title dims from 90% to 40% white once done.
        /// </summary>
        internal void Paint(ID2D1DeviceContext ctx)
        {
            bjo.bjl
               .Sk.Glyph(ctx, done
                   ? "checkmark.circle.fill"
                   : "circle", 13.0f, new Vector2(15.0f, NotificationApp), done
                   ? M9Art.Accent
                   : IslandView
                       .W(.50f));
            Sketch sk = bjo
               .bjl.Sk;
            var a = sk.Text(ctx, title, 12.0f,
                    Needle.Rendering.Weight.Regular, new(29.0f,
                        3.7999997f), IslandView
                       .W(done
                           ? .40f
                           : .90f));
            if (done)
            {
                using var rule
                    = ctx
                       .CreateSolidColorBrush(IslandView
                           .W(.40f));
                // The strike line is 1 unit tall and as wide as the measured title, so it always
                // matches the text length. It starts at the same x (29) as the title.
                ctx.FillRectangle(Sketch
                   .R(29.0f,
                        NotificationApp,
                        a.X, 1.0f), rule);
            }
        }
    }

    private sealed class TaskTick
    {
        public string id; public fm row;

        /// <summary>
        /// Sends the request key "task.tick." followed by the id. An empty id still sends the bare
        /// prefix.
        /// </summary>
        internal void Tick()
        {
            row.bjo.bjl.Ask($"task.tick."
                    + id);
        }
    }

    private sealed class HaloDisc
    {
        public float d;

        internal void Paint(ID2D1DeviceContext
               ctx)
        {
            using var
                br = ctx
                   .CreateSolidColorBrush(IslandView
                       .W(.10f));
            // The centre sits at half the diameter, so the disc fills a d by d box from the
            // origin. For d = 20, that is centre (10,10) with radius 10.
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
            // A label with no parent is skipped here, but its brush is still released.
            label.Parent
                ?.Children.Remove(label);
            IslandView.Release(label.Brush);
        }

        internal void ClearPicture()
        {
            // The preview is cleared only while the camera is not running, so live frames are
            // never blanked.
            if (!IslandView
                   .CameraRunning(view.state
                       .Mirror))
                p.Clear();
        }
    }

    private sealed class RingDisc
    {
        public float r;

        internal void Paint(ID2D1DeviceContext
               ctx)
        {
            using var
                br = ctx
                   .CreateSolidColorBrush(IslandView
                       .W(.10f));
            // This takes a radius rather than a diameter, so the box is 2r wide. For r = 10, that
            // is centre (10,10) and a 20 by 20 box.
            ctx.FillEllipse(new(new(r, r), r,
                    r), br);
        }
    }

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

public sealed record Hit(string Name, Needle.Island.Rect Area, System.Action? Tap = null, Windows.UI.Composition.Visual? Pressed = null, Windows.UI.Composition.Visual? Hover = null);
