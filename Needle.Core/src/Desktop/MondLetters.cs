/*
 * Builds a clock-face letter set, with each letter given as a width and a list of centerline
 * strokes in a cell whose height runs from 0 at the top to 1 at the bottom. Make pairs the stroke
 * width and tracking with the letters that Letters yields lazily. Knife pulls a square-cut end
 * half a stroke inward. Edge and V give the horizontal inset of a slanted stroke. Where a shape's
 * inset depends on its own slope, Letters solves it with a fixed-point loop.
 */
namespace Needle.Desktop;

internal static class MondLetters
{
    private static readonly (double X, double Y) Left = (-1, 0), Right = (1, 0), Up = (0, -1), Down = (0, 1);
    public const double Stroke = 0.14;
    public const double Tracking = 0.75;
    /// <summary>
    /// H is half of Stroke, so a centerline at Top or Bottom puts the stroke's outer edge on 0 or
    /// 1.
    /// </summary>
    const double H = 0.07, Top = H, Bottom = 1 - 0.07;
    public static ClockFace Make() => new(Stroke, Tracking, Letters());
    static FacePoint P(double x, double y) => new(x, y);
    static FaceStep L(FacePoint p) => new(p, 0, true);
    static FaceStep L(double x, double y) => new(P(x, y), 0, true);
    static FaceStep Arc(double x, double y, double r, bool cw) => new(P(x, y), r, cw);
    static FaceStroke S(FacePoint from, FaceCut? start, FaceCut? end, params FaceStep[] more)
        => new(from, more, false, start, end);
    /// <summary>
    /// Moves the tip back by H along both the stroke direction t and the outer side. For P(0,0)
    /// with Left and Up the sum is (-1,-1), giving the corner (0.07, 0.07) and that diagonal as the
    /// cut.
    /// </summary>
    static (FacePoint Corner, FaceCut Cut) Knife(FacePoint tip, (double, double) t, (double, double) outer)
        => (P(tip.X - H * (outer.Item1 + t.Item1), tip.Y - H * (outer.Item2 + t.Item2)), new(outer.Item1 + t.Item1, outer.Item2 + t.Item2));
    /// <summary>
    /// A slanted stroke's horizontal half-width is H times its length over its drop, and that
    /// depends on xx itself, so xx is refined until the side chosen by side lies on x at row y.
    /// </summary>
    static FacePoint Edge(FacePoint from, double y, double x, int side)
    {
        var xx = x;
        for (var i = 0; i < 40; i++)
        {
            var (dx, dy) = (xx - from.X, y - from.Y);
            xx = x - side * H * Math.Sqrt(dx * dx + dy * dy) / Math.Abs(dy);
        }
        return P(xx, y);
    }
    static FacePoint On(FacePoint a, FacePoint b, double y)
        => P(a.X + (b.X - a.X) * (y - a.Y) / (b.Y - a.Y), y);
    /// <summary>
    /// Takes spread as the tangent of the angle and returns H over its sine and over its cosine.
    /// </summary>
    static (double Sin, double Cos) V(double spread)
    {
        var angle = Math.Atan(spread);
        return (H / Math.Sin(angle), H / Math.Cos(angle));
    }
    static FaceStroke Bar(double tipY, (double, double) outer, double x0, double x1)
    {
        var (from, cut) = Knife(P(x0, tipY), Left, outer);
        var (end, seam) = Knife(P(x1, tipY), Right, outer);
        return S(from, cut, seam, L(end));
    }
    static FaceStroke Stem(double x, (double, double) outer)
    {
        var (from, cut) = Knife(P(x, 0), Up, outer);
        var (end, seam) = Knife(P(x, 1), Down, outer);
        return S(from, cut, seam, L(end));
    }
    static IEnumerable<(char, double, FaceStroke[])> Letters()
    {
        var level = FaceCut.Level;
        double spread = 0.45, arm = 0, dip = 0;
        // spread is run over drop from foot to apex. arm lifts the apex so the joined tip reaches
        // 0, and dip sets the foot in so its outer edge meets 0.
        for (var i = 0; i < 12; i++)
        {
            var (sin, cos) = V(spread);
            arm = sin;
            dip = cos;
            spread = (0.475 - cos) / (1 - sin);
        }
        var apex = P(0.475, arm);
        var sideTop = P(dip, 1);
        var sideBottom = P(0.95 - dip, 1);
        // The right leg stays open between heights 0.6 and 0.77.
        yield return ('A', 0.95, [
            S(sideTop, level, level, L(apex), L(On(apex, sideBottom, 0.6))),
            S(On(apex, sideBottom, 0.77), level, level, L(sideBottom)),
        ]);
        // spine is 0.72 - 0.07 - 0.43 = 0.22, so the half-circle from Top to Bottom has its outer
        // edge at 0.22 + 0.43 + 0.07 = 0.72, the letter's width.
        const double bowl = 0.43, spine = 0.72 - H - bowl;
        var (dFrom, dCut) = Knife(P(0, 0), Left, Up);
        var (dEnd, dSeam) = Knife(P(0, 1), Left, Down);
        yield return ('D', 0.72, [
            S(dFrom, dCut, dSeam, L(spine, H), Arc(spine, Bottom, bowl, true), L(dEnd)),
        ]);
        yield return ('E', 0.6, [Bar(0, Up, 0, 0.6), Bar(0.43, Up, 0, 0.6), Bar(1, Down, 0, 0.6)]);
        var (fFrom, fCut) = Knife(P(0.5332, 0.51), Right, Up);
        var (fEnd, fSeam) = Knife(P(0, 1), Down, Left);
        yield return ('F', 0.62, [
            Bar(0, Up, 0, 0.62),
            S(fFrom, fCut, fSeam, L(H, 0.58), L(fEnd)),
        ]);
        var (hEnd, hSeam) = Knife(P(0.52, 0.43), Right, Up);
        yield return ('H', 0.78, [
            Stem(0, Left),
            Stem(0.78, Right),
            S(P(H, 0.5), default, hSeam, L(hEnd)),
        ]);
        yield return ('I', Stroke, [Stem(0, Left)]);
        double join = 0.9 - H, diagonal = H;
        // diagonal is the inset that puts the first slant's outer edge on 0, and it depends on
        // that slant's slope towards the middle point at 0.72.
        for (var i = 0; i < 40; i++)
        {
            var slope = ((diagonal + join) / 2 - diagonal) / 0.72;
            diagonal = H * Math.Sqrt(1 + slope * slope);
        }
        var (mEnd, mSeam) = Knife(P(0.9, 1), Down, Right);
        yield return ('M', 0.9, [S(P(diagonal, 0), level, mSeam, L((diagonal + join) / 2, 0.72), L(join, 0), L(mEnd))]);
        const double height = 0.75 - H;
        // nEnd works out to (0.68, 0.07), so the right stem rises straight from the diagonal's
        // foot.
        var (nEnd, nSeam) = Knife(P(0.75, 0), Up, Right);
        yield return ('N', 0.75, [S(Edge(P(height, 1), 0, 0, -1), level, nSeam, L(height, 1),
            L(nEnd))]);
        const double arc = 0.43;
        // Centred at 0.5 with radius 0.43 plus H, the outer edge touches 0 and 1.
        yield return ('O', 1, [new FaceStroke(P(0.5, H), [Arc(0.5, Bottom, arc, true), Arc(0.5, H, arc, true)], true, null, null)]);
        // arch is 0.375, and the arc from H to 0.58 spans 0.51, twice its radius.
        const double stroke = 0.255, arch = 0.7 - H - stroke;
        var (rFrom, rCut) = Knife(P(0, 0), Left, Up);
        yield return ('R', 0.7, [
            S(rFrom, rCut, level, L(arch, H), Arc(arch, 0.58, stroke, true),
                L(0.18, 0.58), L(Edge(P(0.18, 0.58), 1, 0.7, 1))),
        ]);
        const double swept = 0.215, face = H + swept, end = 0.72 - H - swept;
        var (sFrom, sCut) = Knife(P(face + 0.08 + H, 0), Right, Up);
        var (sEnd, sSeam) = Knife(P(end - 0.08 - H, 1), Left, Down);
        yield return ('S', 0.72, [
            S(sFrom, sCut, sSeam, L(face, H), Arc(face, 0.5, swept, false),
                L(end, 0.5), Arc(end, Bottom, swept, true), L(sEnd)),
        ]);
        var (tFrom, tCut) = Knife(P(0.33, 0.26), Up, Left);
        var (tEnd, tSeam) = Knife(P(0.33, 1), Down, Left);
        yield return ('T', 0.8, [
            Bar(0, Up, 0, 0.8),
            S(tFrom, tCut, tSeam, L(tEnd)),
        ]);
        // foot is 0.62, so the arc from H to 0.69 spans twice its radius, a half-circle reaching
        // Bottom.
        const double curve = 0.31, foot = Bottom - curve;
        var (uFrom, uCut) = Knife(P(0, 0), Up, Left);
        var (uEnd, uSeam) = Knife(P(0.76, 0), Up, Right);
        yield return ('U', 0.76, [
            S(uFrom, uCut, uSeam, L(H, foot), Arc(0.69, foot, curve, false), L(uEnd)),
        ]);
        // lead and run are the vertical and horizontal insets at slope 0.42. Both strokes keep
        // that slope, for example 0.3444 over 0.82.
        var (lead, run) = V(0.42);
        const double step = 0.42;
        var baseline = 1 - lead;
        var peak = 1.45 - run;
        var valley = peak - step * baseline;
        yield return ('W', 1.45, [
            S(P(run, 0), level, level, L(run + 0.3444, 0.82)),
            S(P(valley - step * (baseline - 0.36), 0.36), level, level, L(valley, baseline), L(peak, 0)),
        ]);
        var forkEnd = P(0.95 - H, 0);
        var forkBase = P(H, 1);
        // Each end depends on the other, so they alternate until the right edge meets 0.95 at the
        // top and the left edge meets 0 at the bottom.
        for (var i = 0; i < 40; i++)
        {
            forkEnd = Edge(forkBase, 0, 0.95, 1);
            forkBase = Edge(forkEnd, 1, 0, -1);
        }
        var forkCorner = On(forkEnd, forkBase, 0.5);
        yield return ('Y', 0.95, [
            S(forkEnd, level, level, L(forkBase)),
            S(Edge(forkCorner, 0, 0, -1), level, null, L(forkCorner)),
        ]);
    }
}
