/*
 * Builds Island outlines as line and cubic Bézier commands sent to an ISink, so anything
 * implementing it draws or clips the same shape. Classic and Rounded walk the corners in order,
 * handing each to ArcTangent, which emits the rounded corner and returns the point the next corner
 * starts from. Each shape begins with Begin and finishes with End.
 */
using System.Numerics;

namespace Needle.Island;

/// <summary>Pure outline math shared by WebView rendering and native GPU clipping.</summary>
public static class IslandOutline
{
    public interface ISink
    {
        void Begin(Vector2 p);
        void Line(Vector2 p);
        void Cubic(Vector2 c1, Vector2 c2, Vector2 end);
        void End();
    }

    public static void Classic(ISink s, double w, double h, double flare, double corner)
    {
        // Flare is clamped to between 0 and min(w/4, h/2); e.g. w=200, h=40, flare=30 gives x=20,
        // then corner=15 gives r=min(15, min(80, 20))=15.
        var x = Math.Min(Math.Max(flare, 0), Math.Min(w / 4, h / 2));
        var r = Math.Min(corner, Math.Min((w - 2 * x) / 2, h - x));
        float fw = (float)w;
        float fh = (float)h;
        float fx = (float)x;

        var p = Vector2.Zero;
        s.Begin(p);
        p = ArcTangent(s, p, new Vector2(fx, 0), new Vector2(fx, fh), x);
        p = ArcTangent(s, p, new Vector2(fx, fh), new Vector2(fw - fx, fh), r);
        p = ArcTangent(s, p, new Vector2(fw - fx, fh), new Vector2(fw - fx, 0), r);
        ArcTangent(s, p, new Vector2(fw - fx, 0), new Vector2(fw, 0), x);
        s.Line(new Vector2(fw, 0));
        s.End();
    }

    /// <summary>Standard rounded rectangle: square top, rounded bottom corners, no flare.</summary>
    public static void Rounded(ISink s, double w, double h, double corner)
    {
        var r = Math.Min(corner, Math.Min(h / 2, w / 2));
        float fw = (float)w, fh = (float)h;
        var p = new Vector2((float)r, 0);
        s.Begin(p);
        p = ArcTangent(s, p, new Vector2(fw, 0), new Vector2(fw, fh), r);
        p = ArcTangent(s, p, new Vector2(fw, fh), new Vector2(0, fh), r);
        p = ArcTangent(s, p, new Vector2(0, fh), Vector2.Zero, r);
        ArcTangent(s, p, Vector2.Zero, new Vector2(fw, 0), r);
        s.End();
    }

    /// <summary>
    /// Rounds the corner at t1 between the edges toward p0 and toward t2: the tangent points sit
    /// radius/tan(angle/2) from t1, with the 4/3·tan(turn/4)·radius cubic arc handle; a right angle
    /// gives distance r and handle about 0.552r.
    /// </summary>
    public static Vector2 ArcTangent(ISink s, Vector2 p0, Vector2 t1, Vector2 t2, double radius)
    {
        var a = p0 - t1;
        var b = t2 - t1;
        float la = a.Length();
        float lb = b.Length();
        if (radius > 0.001 && la > 0.0001f && lb > 0.0001f)
        {
            var ua = a / la;
            var ub = b / lb;
            double angle = Math.Acos(Math.Clamp(Vector2.Dot(ua, ub), -1, 1));
            if (angle > 0.0001 && Math.PI - angle > 0.0001)
            {
                float distance = (float)(radius / Math.Tan(angle / 2));
                var start = t1 + ua * distance;
                var end = t1 + ub * distance;
                float handle = (float)(4.0 / 3.0 * Math.Tan((Math.PI - angle) / 4) * radius);
                s.Line(start);
                s.Cubic(start - ua * handle, end - ub * handle, end);
                return end;
            }
        }
        // A tiny radius, a zero-length edge or a straight or reversed edge gives a sharp corner,
        // still as one Line plus one Cubic, like the rounded case.
        s.Line(t1);
        s.Cubic(t1, t1, t1);
        return t1;
    }
}
