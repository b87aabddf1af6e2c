using System;
using System.IO;
using System.Numerics;
using System.Threading.Tasks;
using Windows.UI.Composition;
using Needle.Diagnostics;
using Vortice.Direct2D1;

namespace Needle.Rendering.M9;

/// <summary>
/// The headphone case's spin: <c>Assets/M9/airpods-spin.png</c> is a contact sheet, 12 cells
/// across, of 84 by 64 pixel frames. A turning picture runs through the frames once eased over
/// 1.3 seconds, then repeats them at 30 frames a second.
/// </summary>
public static class AirPodsSheet
{
    static CompositionSurfaceBrush? sheet;
    static Compositor? sheetFor;

    /// <summary>The decoded sheet, or null if the asset is missing.</summary>
    public static Artwork? Art { get; private set; }

    /// <summary>The installed asset, for anything that wants to reload it.</summary>
    public static string Path => System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "M9", "airpods-spin.png");

    public static async Task LoadAsync()
    {
        // Loads once; a missing file is logged and leaves Art null, so Picture keeps returning
        // null.
        if (Art is not null) return;
        try { Art = await Artwork.DecodeAsync(await File.ReadAllBytesAsync(Path), "airpods-spin", 0); }
        catch (IOException x) { Log.Info($"headphones: no airpods-spin.png ({x.Message})"); }
    }

    /// <summary>
    /// A picture showing one cell of the sheet, scaled to fit <paramref name="box"/>. Returns null
    /// until the artwork is available. When <paramref name="turning"/>, the brush steps through the
    /// frames, first eased once and then repeating forever.
    /// </summary>
    public static SpriteVisual? Picture(Graphics g, Vector2 box, bool turning)
    {
        var art = Art;
        if (art is null) return null;
        var compositor = g.Compositor;
        // The sheet surface belongs to one compositor, so it is rebuilt whenever a different
        // compositor asks.
        if (sheet is null || sheetFor != compositor)
        {
            var surface = g.Surface(new(art.Width, art.Height), ctx =>
            {
                using var bitmap = M9Art.Bitmap(ctx, art);
                if (bitmap is not null) ctx.DrawBitmap(bitmap, 1f, BitmapInterpolationMode.Linear);
            }, "AirPodsSheet");
            sheet = compositor.CreateSurfaceBrush(surface);
            sheetFor = compositor;
        }
        // Each picture gets its own brush over the shared surface so offsets and animations stay
        // independent.
        var brush = compositor.CreateSurfaceBrush(sheet.Surface);
        brush.Stretch = CompositionStretch.None;
        brush.HorizontalAlignmentRatio = 0;
        brush.VerticalAlignmentRatio = 0;
        brush.BitmapInterpolationMode = CompositionBitmapInterpolationMode.Linear;
        // Uniform scale to fit the box: a 168 by 64 box gives k = min(2, 1) = 1.
        float k = MathF.Min(box.X / 84, box.Y / 64);
        brush.Scale = new(k, k);
        // Frame count is capped at 180 and limited to the whole cells the sheet holds.
        int turnFrames = Math.Min(180, (art.Width / 84) * (art.Height / 64));
        // A still picture shows frame 36.
        brush.Offset = Frame(turning ? 0 : 36);
        var visual = compositor.CreateSpriteVisual();
        visual.Size = new(84 * k, 64 * k);
        visual.Brush = brush;
        // The offset alone leaves neighbouring cells showing at the visual's edges; clip to its bounds.
        visual.Clip = compositor.CreateInsetClip();
        if (turning && turnFrames > 1)
        {
            var states = compositor.CreateVector2KeyFrameAnimation();
            var step = compositor.CreateStepEasingFunction();
            for (int i = 0; i < turnFrames; i++)
            {
                double t = (double)i / turnFrames;
                // Maps step index t to key time e, slow at both ends and fastest mid-turn: t =
                // 0.125 gives e = 0.25.
                double e = t < 0.5 ? Math.Sqrt(t / 2) : 1 - Math.Sqrt((1 - t) / 2);
                // Step easing jumps between cells instead of sliding the offset across them.
                states.InsertKeyFrame((float)e, Frame(i), step);
            }
            states.Duration = TimeSpan.FromSeconds(1.3);
            var repeat = compositor.CreateVector2KeyFrameAnimation();
            for (int i = 0; i < turnFrames; i++) repeat.InsertKeyFrame((float)i / turnFrames, Frame(i), step);
            // A closing key at time 1 returns to frame 0 so the loop wraps without lingering on
            // the last cell.
            repeat.InsertKeyFrame(1, Frame(0), step);
            // One pass lasts turnFrames/30 s: 180 frames take 6 seconds.
            repeat.Duration = TimeSpan.FromSeconds(turnFrames / 30.0);
            repeat.IterationBehavior = AnimationIterationBehavior.Forever;
            // The batch signals when the eased pass ends, and the repeating loop then takes over.
            var batch = compositor.CreateScopedBatch(CompositionBatchTypes.Animation);
            brush.StartAnimation("Offset", states);
            batch.End();
            batch.Completed += (_, _) => brush.StartAnimation("Offset", repeat);
        }
        return visual;

        // The brush offset showing frame number frame (row-major over the 12-wide sheet), at the brush's scale.
        Vector2 Frame(int frame) => -new Vector2(frame % 12 * 84, frame / 12 * 64) * k;
    }
}
