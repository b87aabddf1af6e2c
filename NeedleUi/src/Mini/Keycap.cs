/*
 * Builds a square keycap-shaped head as a WinUI Grid, with a cartoon face whose features are
 * chosen by a BuddyMood. Make stacks a rounded side block, a smaller raised front face with a
 * vertical Shine-to-Top gradient, and a zero-size canvas holding the face art. Face draws cheeks,
 * eyes and mouth into that canvas in a 50-unit space, which Make scales to the key size and shifts
 * by the gaze offset. Put, Line and Filled place shapes around the canvas origin, and the geometry
 * helpers build the paths they need.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;

namespace Needle.Ui.Mini;

/// <summary>Needle's keycap head.</summary>
public static class Keycap
{
    /// <param name="look">soft gaze offset; (0,0) = centered</param>
    public static Grid Make(Colors c, double size, BuddyMood mood, Point look = default)
    {
        // The corner radius is 24% of the size, so size 40 gives 9.6; the front face uses three
        // quarters of it.
        double r = size * 0.24;
        // The first child is the side block and fills the whole square; the front face is added
        // later so it draws on top.
        var border = new Grid { Width = size, Height = size };
        border.Children.Add(new Microsoft.UI.Xaml.Controls.Border { CornerRadius = new CornerRadius(r), Background = new SolidColorBrush(c.Side), BorderBrush = Look.Brush(Look.Black(0.20)), BorderThickness = new Thickness(0.5) });

        // Front face: wide, shallow, top edge set back — an actual keycap silhouette.
        const double fw = 0.78, fh = 0.74;
        // The face is 78% by 74% of the key, centred, then raised by 6.8% of the size. At size 100
        // it is 78×74 and moved up 6.8 px, so more of the side shows below it than above.
        var front = new Grid { Width = size * fw, Height = size * fh, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new TranslateTransform { Y = -size * 0.068 } };
        front.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            CornerRadius = new CornerRadius(r * 0.75),
            Background = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
                GradientStops = { new GradientStop { Color = c.Shine, Offset = 0 }, new GradientStop { Color = c.Top, Offset = 1 } } },
        });

        // Legend art, anchored mid-face.
        const double analog = 50;
        // A 0×0 canvas centred in the face puts its origin at the face centre, so all coordinates
        // in Face are relative to that centre.
        var artLayer = new Canvas { Width = 0, Height = 0, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Face art is drawn in a 50-unit space and enlarged 15% to fit the key: size 100 gives s =
        // 2.3.
        double s = 1.15 * size / analog;
        // The gaze offset is multiplied by s, so look is measured in face units: look (2,0) at
        // size 100 moves the art 4.6 px right.
        artLayer.RenderTransform = new CompositeTransform { ScaleX = s, ScaleY = s, TranslateX = look.X * s, TranslateY = look.Y * s };
        Face(artLayer, mood, new SolidColorBrush(c.Legend));
        front.Children.Add(artLayer);

        border.Children.Add(front);
        return border;
    }

    /// <summary>
    /// Cheeks, eyes and mouth are added in that order. Y grows downward, so negative y lies above
    /// the face centre.
    /// </summary>
    static void Face(Canvas f, BuddyMood mood, Brush ink)
    {
        // cheeks
        switch (mood)
        {
            case BuddyMood.Typing: case BuddyMood.Celebrating:
                // Only Typing and Celebrating get cheeks, mirrored at ±9.5 and just below centre
                // at y 2.8.
                foreach (double cx in new[] { -9.5, 9.5 })
                {
                    var e = new Ellipse { Width = 4.4, Height = 2.4, Fill = Look.Brush(Look.Rgba(1, 0.42, 0.5, 0.38)) };
                    Put(f, e, cx, 2.8);
                }
                break;
        }
        // eyes
        foreach (double cx in new[] { -6.5, 6.5 })
        {
            // Eyes are mirrored at ±6.5 on y −2.6. A mood with no case here gets no eyes.
            switch (mood)
            {
                case BuddyMood.Resting:
                    // Resting eyes are taller than Typing eyes (5.4 against 4.4). A corner radius
                    // of half the 3.6 width makes the ends fully round.
                    Put(f, new Microsoft.UI.Xaml.Shapes.Rectangle { Width = 3.6, Height = 5.4, RadiusX = 1.8, RadiusY = 1.8, Fill = ink }, cx, -2.6); break;
                case BuddyMood.Typing:
                    Put(f, new Microsoft.UI.Xaml.Shapes.Rectangle { Width = 3.6, Height = 4.4, RadiusX = 1.8, RadiusY = 1.8, Fill = ink }, cx, -2.6); break;
                // Star sets its own 6.8 box, which lets Put centre it.
                case BuddyMood.Record: Put(f, Star(ink), cx, -2.6); break;
                case BuddyMood.Celebrating: f.Children.Add(Line(Chevron(), ink, 1.5, cx, -2.6)); break;
                // Sleepy eyes are curves that bow downward, from (−2.4,−0.4) to (2.4,−0.4) with
                // control point (0,1.8).
                case BuddyMood.Sleepy: f.Children.Add(Line(Quad(new Point(-2.4, -0.4), new Point(0, 1.8), new Point(2.4, -0.4)), ink, 1.3, cx, -2.6)); break;
            }
        }
        // mouth
        switch (mood)
        {
            case BuddyMood.Resting: f.Children.Add(Line(Smile(), ink, 1.3, 0, 5)); break;
            case BuddyMood.Typing: f.Children.Add(Filled(OpenSmile(2.8, 4.8), ink, 0, 5)); break;
            case BuddyMood.Sleepy: { var rm = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 3.7, Height = 3.7, Stroke = ink, StrokeThickness = 1.1 }; Put(f, rm, 0, 5); } break;
            // The default covers every mood not listed above, including Record and Celebrating,
            // and uses a wider, deeper open smile than Typing.
            default: f.Children.Add(Filled(OpenSmile(3.8, 6.6), ink, 0, 5)); break;
        }
    }

    /// <summary>
    /// Centres the element on (cx,cy) using half its Width and Height, so those must be set. A
    /// 3.6×5.4 eye at (−6.5,−2.6) gets Left −8.3 and Top −5.3.
    /// </summary>
    static void Put(Canvas f, FrameworkElement e, double cx, double cy)
    {
        Canvas.SetLeft(e, cx - e.Width / 2); Canvas.SetTop(e, cy - e.Height / 2); f.Children.Add(e);
    }

    /// <summary>
    /// Paths are moved with a translate rather than canvas offsets, because their geometry is
    /// already drawn around its own origin.
    /// </summary>
    static Microsoft.UI.Xaml.Shapes.Path Line(PathGeometry g, Brush ink, double width, double x, double y)
    {
        var p = new Microsoft.UI.Xaml.Shapes.Path { Data = g, Stroke = ink, StrokeThickness = width,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
        p.RenderTransform = new TranslateTransform { X = x, Y = y };
        return p;
    }

    /// <summary>
    /// Places the path the same way as Line but fills it instead of stroking it.
    /// </summary>
    static Microsoft.UI.Xaml.Shapes.Path Filled(PathGeometry g, Brush ink, double x, double y)
    {
        var p = new Microsoft.UI.Xaml.Shapes.Path { Data = g, Fill = ink };
        p.RenderTransform = new TranslateTransform { X = x, Y = y };
        return p;
    }

    static PathGeometry Smile() => Quad(new Point(-2.8, -0.6), new Point(0, 2.0), new Point(2.8, -0.6));

    /// <summary>
    /// A caret with its apex up at (0,−1.3) and its ends at (±2.4,1.1).
    /// </summary>
    static PathGeometry Chevron() => new()
    {
        Figures = { new PathFigure { StartPoint = new Point(-2.4, 1.1), Segments =
            { new LineSegment { Point = new Point(0, -1.3) }, new LineSegment { Point = new Point(2.4, 1.1) } } }
        }
    };

    /// <summary>
    /// A closed shape with a flat top at y −1 from −w to w. Its bottom is one quadratic curve whose
    /// control point sits at y −1+d, so Typing's (2.8,4.8) puts it at 3.8.
    /// </summary>
    static PathGeometry OpenSmile(double w, double d) => new()
    {
        Figures = { new PathFigure { StartPoint = new Point(-w, -1), IsClosed = true, IsFilled = true, Segments =
            { new LineSegment { Point = new Point(w, -1) }, new QuadraticBezierSegment { Point1 = new Point(0, -1 + d), Point2 = new Point(-w, -1) } } }
        }
    };

    /// <summary>
    /// The parameter order is start, control, end.
    /// </summary>
    static PathGeometry Quad(Point a, Point c, Point b) => new()
    {
        Figures = { new PathFigure { StartPoint = a, Segments = { new QuadraticBezierSegment { Point1 = c, Point2 = b } } } }
    };

    /// <summary>
    /// Ten vertices, 36° apart starting straight up, alternate between radius 3.4 and 1.4, centred
    /// at (3.4,3.4) so the star fills the 6.8 box. Vertex k=0 is (3.4,0).
    /// </summary>
    static Microsoft.UI.Xaml.Shapes.Path Star(Brush ink)
    {
        var pts = new Point[10];
        for (int k = 0; k < 10; k++)
        {
            double rr = k % 2 == 0 ? 3.4 : 1.4;
            double a = -Math.PI / 2 + k * Math.PI / 5;
            pts[k] = new Point(3.4 + rr * Math.Cos(a), 3.4 + rr * Math.Sin(a));
        }
        var fig = new PathFigure { StartPoint = pts[0], IsClosed = true, IsFilled = true };
        for (int k = 1; k < 10; k++) fig.Segments.Add(new LineSegment { Point = pts[k] });
        return new Microsoft.UI.Xaml.Shapes.Path { Data = new PathGeometry { Figures = { fig } }, Fill = ink, Width = 6.8, Height = 6.8 };
    }

    /// <summary>
    /// The arguments are in record order: Shine, Top, Side, Legend.
    /// </summary>
    public static readonly Colors Graphite = new(Hex(0x4A4B51), Hex(0x3B3C41), Hex(0x25262A), Hex(0xEDEDED));

    public sealed record Colors(Color Shine, Color Top, Color Side, Color Legend);

    /// <summary>
    /// Expects 0xRRGGBB and always makes an opaque colour: 0x4A4B51 gives R 0x4A, G 0x4B, B 0x51.
    /// </summary>
    static Color Hex(uint v) => Windows.UI.Color.FromArgb(255, (byte)((v >> 16) & 0xFF), (byte)((v >> 8) & 0xFF), (byte)(v & 0xFF));
}
