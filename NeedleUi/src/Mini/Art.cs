/*
 * Builds album-art visuals: a rounded cover card with its own blurred shadow canvas, and a vinyl
 * record stacked from a fixed shadow layer, a rotating disc and a fixed sheen layer. The raster
 * layers are computed pixel by pixel into BGRA byte arrays and cached in concurrent dictionaries,
 * so equal settings reuse the bytes. Each call still makes its own WriteableBitmap and copies the
 * bytes in. The record's rasters go through Layer, which calls Paint on a cache miss; Paint
 * combines Edge, Turn, Ramp and Phi into a per-pixel coverage.
 */
namespace Needle.Ui.Mini;

using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;

/// Album art: the cover card with its soft shadow, and a vinyl record with the art on its label.
/// The record's shadow, wedges and sheen are painted to rasters as pre-multiplied BGRA, shared
/// process-wide by layer kind and pixel size.
public static class Art
{
    /// <summary>
    /// With 0.2 the shadow raster is 1.4 times the diameter, e.g. d = 100 gives a 140-point image
    /// with a -20 margin on every side.
    /// </summary>
    const double ShadowReach = 0.2; // each side, as a fraction of the record's diameter
    const int PxPerPt = 2;          // render resolution for the stencils
    /// <summary>
    /// dy is left out of the key because it only moves the image and does not change its pixels.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<(double Side, double Corner, double Radius, double Opacity), byte[]>
        coverShadows = new();

    /// The soft shadow under the cover: the cover's own rounded silhouette, blurred by SoftImage
    /// into a bitmap that reaches one and a half radii past every edge and is shifted down by dy.
    /// The bytes are a pure function of the card and the settings, and shared.
    public static Canvas CoverShadow(double side, double corner, double radius = 7, double opacity = 0.3, double dy = 4)
    {
        // Example: radius 7 gives reach ceil(10.5) = 11, so side 60 gives box 82 and px 164.
        var reach = Math.Ceiling(radius * 1.5);
        var box = side + 2 * reach;
        var px = Math.Max(1, (int)Math.Ceiling(box * 2));
        var bytes = coverShadows.GetOrAdd((side, corner, radius, opacity), _ =>
        {
            // Pixels per point, normally 2, or slightly more when the ceiling rounds px up.
            var scale = px / box;
            var shape = new byte[px * px * 4];
            for (var y = 0; y < px; y++)
                for (var x = 0; x < px; x++)
                {
                    // Pixel centres are mapped back to card coordinates with the card's top-left
                    // at 0, so the margin reads as negative.
                    var cx = (x + .5) / scale - reach;
                    var cy = (y + .5) / scale - reach;
                    // Clamping to the rect inset by corner gives the nearest core point; a
                    // distance of at most corner to it rounds the corners, and in the flat middle
                    // the distance is 0.
                    var ox = Math.Clamp(cx, corner, side - corner);
                    var oy = Math.Clamp(cy, corner, side - corner);
                    // The card's silhouette: a rounded rect at the cover's corner.
                    var inside = cx >= 0 && cy >= 0 && cx <= side && cy <= side &&
                        (cx - ox) * (cx - ox) + (cy - oy) * (cy - oy) <= corner * corner;
                    // Only alpha is written, so the shadow is black and BGR stays consistent with
                    // pre-multiplication.
                    if (inside) shape[(y * px + x) * 4 + 3] = (byte)Math.Round(255 * opacity);
                }
            // Blurred, and handed on as BGRA for the surface.
            return Needle.Imaging.SoftImage.Blur(new Needle.Imaging.Pixels(px, px, shape), radius / 2 * scale).Bgra;
        });
        // Every call gets a new bitmap; the cached bytes are only copied into it, so cached arrays
        // are not changed.
        var bitmap = new Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap(px, px);
        using (var stream = bitmap.PixelBuffer.AsStream()) stream.Write(bytes, 0, bytes.Length);
        // Invalidate makes the bitmap show the pixels just written.
        bitmap.Invalidate();
        var image = new Image { Source = bitmap, Width = box, Height = box, Stretch = Stretch.Fill, IsHitTestVisible = false };
        // Shifting by -reach lines the blurred silhouette up with the card at the canvas origin;
        // dy then moves it down.
        Canvas.SetLeft(image, -reach);
        Canvas.SetTop(image, -reach + dy);
        // The canvas is card-sized and the image overflows it on every side.
        return new Canvas { Width = side, Height = side, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false, Children = { image } };
    }

    public static Border Cover(Look look, ImageSource? art, double side, double radius)
    {
        var card = new Border { Width = side, Height = side, CornerRadius = new CornerRadius(radius) };
        card.Background = art == null ? Look.Brush(Look.Gray(.3)) :
            new ImageBrush { ImageSource = art, Stretch = Stretch.UniformToFill };
        return card;
    }

    /// <summary>
    /// Children stack bottom to top: the shadow, the rotor, then the sheen. Only the rotor turns,
    /// so the shadow and the sheen stay still while the record spins.
    /// </summary>
    public static Grid Vinyl(ImageSource? art, double d, bool spinning)
    {
        var host = new Grid { Width = d, Height = d };
        var oBleed = d * ShadowReach;
        host.Children.Add(Layer('s', d, d + 2 * oBleed, new Thickness(-oBleed)));

        var rotor = new Grid { Width = d, Height = d, RenderTransformOrigin = new Point(.5, .5) };
        host.Children.Add(rotor);
        rotor.Children.Add(new Ellipse { Fill = Look.Brush(Look.Gray(.06)) });
        const int RidgeCount = 17;
        var width = Math.Max(.4, d * .005);
        for (var n = 0; n < RidgeCount; n++)
        {
            // Insets run from 4/120 to 36/120 of d, so ridge radii fall from about 0.467d to 0.2d.
            // This stops them just outside the 0.18d label. Every fourth ridge (n = 0, 4, 8, 12,
            // 16) is brighter.
            var inset = d * (4 + n * 2) / 120;
            rotor.Children.Add(new Ellipse { Width = d - 2 * inset + width, Height = d - 2 * inset + width,
                Stroke = Look.Brush(Look.White(n % 4 == 0 ? .06 : .025)), StrokeThickness = width });
        }
        rotor.Children.Add(Layer('w', d, d, new Thickness(0)));

        var ho = d * .36;
        rotor.Children.Add(new Ellipse { Width = ho, Height = ho, Fill = art != null
            ? new ImageBrush { ImageSource = art, Stretch = Stretch.UniformToFill }
            : Look.Brush(Look.Gray(.35)) });
        // The top margin puts the bar's centre 0.135d above the record's centre, inside the label.
        var mark = d * .075;
        var ch = Math.Max(1.2, d * .02);
        rotor.Children.Add(new Rectangle { Width = mark, Height = ch, RadiusX = ch / 2, RadiusY = ch / 2,
            Fill = Look.Brush(Look.White(.85)), VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, d / 2 - d * .135 - ch / 2, 0, 0) });
        var dot = d * .035;
        rotor.Children.Add(new Ellipse { Width = dot, Height = dot, Fill = Look.Brush(Look.Gray(.85)) });

        var angle = new RotateTransform();
        rotor.RenderTransform = angle;
        if (spinning)
        {
            // One turn every 1.8 seconds, repeated without end.
            var spin = new DoubleAnimation { From = 0, To = 360, Duration = TimeSpan.FromSeconds(1.8), RepeatBehavior = RepeatBehavior.Forever };
            Storyboard.SetTarget(spin, angle);
            Storyboard.SetTargetProperty(spin, "Angle");
            var storyboard = new Storyboard();
            storyboard.Children.Add(spin);
            // The animation runs only while the rotor is in the tree. Loading it again starts the
            // turn from 0.
            rotor.Loaded += (_, _) => storyboard.Begin();
            rotor.Unloaded += (_, _) => storyboard.Stop();
        }
        host.Children.Add(Layer('h', d, d, new Thickness(0)));
        return host;
    }

    static Image Layer(char kind, double d, double side, Thickness margin)
    {
        // Example: side 140 gives px 280; Math.Max keeps a zero size at one pixel.
        var px = Math.Max(1, (int)Math.Ceiling(side * PxPerPt));
        var scale = px / side;
        // The key is kind and pixel size, not d, so the first d to reach a given px fills the
        // entry.
        var bytes = painted.GetOrAdd((kind, px), _ => Paint(kind, d, side, px, scale));
        var bitmap = new Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap(px, px);
        using (var stream = bitmap.PixelBuffer.AsStream()) stream.Write(bytes, 0, bytes.Length);
        bitmap.Invalidate();
        return new Image { Source = bitmap, Width = side, Height = side, Stretch = Stretch.Fill, Margin = margin, IsHitTestVisible = false };
    }

    static byte[] Paint(char kind, double d, double side, int px, double scale)
    {
        // R is the record's radius, Side is the offset to the raster's centre and R2 = 0.04d is
        // the shadow's softness.
        double R = d / 2, Side = side / 2, R2 = d * 0.08 / 2;

        var bgra = new byte[px * px * 4];
        for (var j = 0; j < px; j++)
            for (var i = 0; i < px; i++)
            {
                var qx = (i + .5) / scale - Side;
                var qy = (j + .5) / scale - Side;
                double coverage;
                if (kind == 's') // the record's soft shadow, a little below it
                {
                    // The shadow disc is moved down by 0.065d. At its rim coverage is 0.45 ×
                    // Phi(0) = 0.225, and it fades over a few R2.
                    var r = Math.Sqrt(qx * qx + (qy - d * 0.065) * (qy - d * 0.065));
                    const double Strength = 0.45;
                    coverage = Strength * Phi((R - r) / R2);
                }
                else
                {
                    var r = Math.Sqrt(qx * qx + qy * qy);
                    // Edge anti-aliases the record's rim over about one pixel.
                    coverage = Edge(R - r, scale);
                    // Wedges are read by angle from the +x axis. Any other kind gets the sheen
                    // turned by 35 degrees and masked to radii past R - 0.33d = 0.17d.
                    coverage *= kind switch
                    {
                        'w' => Ramp(Wedges, Turn(qx, qy, 0)),
                        _ => Ramp(Sheen, Turn(qx, qy, 35)) * Edge(r - (R - d * 0.33), scale),
                    };
                }
                var alpha = (byte)Math.Round(Math.Clamp(coverage, 0, 1) * 255);
                var k = (j * px + i) * 4;
                // Shadow pixels stay black. The other layers are white pre-multiplied, with BGR
                // equal to alpha.
                if (kind != 's') bgra[k] = bgra[k + 1] = bgra[k + 2] = alpha;
                bgra[k + 3] = alpha;
            }
        return bgra;
    }

    /// <summary>
    /// Turns a signed distance in points into pixel coverage: 0.5 on the boundary, 1 from half a
    /// pixel inside, 0 from half a pixel outside.
    /// </summary>
    static double Edge(double inside, double scale) => Math.Clamp(inside * scale + 0.5, 0, 1);

    static double Turn(double dx, double dy, double start)
    {
        // With y pointing down the angle grows clockwise; the remainder is wrapped into 0 to 360
        // and returned as a fraction of a turn.
        var t = (Math.Atan2(dy, dx) * 180 / Math.PI - start) % 360;
        return (t < 0 ? t + 360 : t) / 360;
    }

    /// <summary>
    /// Piecewise-linear lookup between the first stop at or past t and the one before it. For
    /// Wedges, t = 0.13 lies between (.11, .08) and (.15, 0), giving 0.04. A t past every stop
    /// returns the last value.
    /// </summary>
    static double Ramp((double t, double v)[] stops, double t)
    {
        for (var k = 1; k < stops.Length; k++)
        {
            if (t > stops[k].t) continue;
            var (a, av) = stops[k - 1];
            var (b, bv) = stops[k];
            return b > a ? av + (bv - av) * (t - a) / (b - a) : bv;
        }
        return stops[^1].v;
    }

    /// <summary>
    /// Three narrow wedge highlights around the disc, peaking at 0.08, 0.05 and 0.065.
    /// </summary>
    static readonly (double, double)[] Wedges = [(0, 0), (.11, .08), (.15, 0), (.44, 0), (.50, .05), (.55, 0), (.76, 0), (.81, .065), (.86, 0), (1, 0)];
    static readonly (double, double)[] Sheen = [(0, 0), (.11, .14), (.17, 0), (.50, 0), (.59, .09), (.66, 0), (1, 0)];
    static readonly System.Collections.Concurrent.ConcurrentDictionary<(char Kind, int Px), byte[]> painted = new();

    /// The standard normal distribution function, by Abramowitz & Stegun 7.1.26, |e| < 1.5e-7.
    static double Phi(double z)
    {
        // Computes erf(|z|/√2) and restores the sign, since Phi(z) = (1 + erf(z/√2)) / 2.
        var x = Math.Abs(z) / Math.Sqrt(2);
        var s = 1 / (1 + 0.3275911 * x);
        var y = 1 - (((((1.061405429 * s - 1.453152027) * s) + 1.421413741) * s - .284496736) * s + .254829592) * s * Math.Exp(-x * x);
        return 0.5 * (1 + (z < 0 ? -y : y));
    }
}
