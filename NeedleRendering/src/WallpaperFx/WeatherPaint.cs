/*
 * Paints weather overlays with Direct2D: FlakeDot fills a single soft white disk in a size-by-size
 * square at the origin, while Draw gets a particle list and frame value from WeatherParticles,
 * places each particle at time t, and draws it as a radial-gradient disk (flake) or a tilted
 * gradient streak (rain).
 */
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using Needle.Weather;
using Color = Vortice.Mathematics.Color4;

namespace Needle.Rendering.WallpaperFx;

public static class WeatherPaint
{
    // Soft white snowflake dot.
    public static void FlakeDot(ID2D1DeviceContext ctx, float size)
    {
        using var stops = ctx.CreateGradientStopCollection([
            new GradientStop(0f, new Color(1, 1, 1, 1)),
            new GradientStop(0.6f, new Color(1, 1, 1, 0.9f)),
            new GradientStop(1f, new Color(1, 1, 1, 0))]);
        // The disk's centre and radii are size/2, so it touches all four edges of the square at
        // (0,0).
        var c = new Vector2(size/2, size/2);
        using var br = ctx.CreateRadialGradientBrush(
            new RadialGradientBrushProperties(c, Vector2.Zero, size/2, size/2), stops);
        ctx.FillEllipse(new Ellipse(c, size/2, size/2), br);
    }

    // Drift particles (rain lines / snow flakes) over the frame.
    public static void Draw(ID2D1DeviceContext ctx, Precip p, float w, float h,
        double t, int seed = 1)
    {
        // The particle list is rebuilt on every call from p, w, h and seed.
        var list = WeatherParticles.Make(p, w, h, seed);
        double f = WeatherParticles.Frame(t);

        // Vertical gradient for rain streaks: transparent → opaque white-blue.
        var tail = new Color(225f / 255f, 235f / 255f, 250f / 255f, 1f);
        using var stops = ctx.CreateGradientStopCollection([
            new GradientStop(0f, new Color(tail.R, tail.G, tail.B, 0f)),
            new GradientStop(1f, tail)]);

        // Soft white radial gradient for snow flakes.
        using var flakeStops = ctx.CreateGradientStopCollection([
            new GradientStop(0f, new Color(1, 1, 1, 1)),
            new GradientStop(0.6f, new Color(1, 1, 1, 0.9f)),
            new GradientStop(1f, new Color(1, 1, 1, 0))]);

        var fallDir = Vector2.Normalize(new Vector2(0.2f, 1f)); // slight wind tilt

        foreach (var par in list)
        {
            // For a flake, (x, y) is the top-left corner of its bounding square, so the centre is
            // offset by r.
            var (x, y) = WeatherParticles.At(par, f, h);
            if (par.Flake)
            {
                float r = (float)par.Length / 2;
                var c = new Vector2((float)x + r, (float)y + r);
                using var fb = ctx.CreateRadialGradientBrush(
                    new RadialGradientBrushProperties(c, Vector2.Zero, r, r), flakeStops);
                fb.Opacity = (float)par.Opacity;
                ctx.FillEllipse(new Ellipse(c, r, r), fb);
            }
            else
            {
                float len = (float)par.Length, wid = (float)par.Width;
                // p0 is the streak's midpoint, and the streak reaches len/2 along fallDir each
                // way; for example, len 20, wid 2 at (100, 50) gives p0 (101, 60), p1 ≈ (99.04,
                // 50.19) and p2 ≈ (102.96, 69.81).
                var p0 = new Vector2((float)x + wid/2, (float)y + len/2);
                var p1 = p0 - fallDir * (len/2);
                var p2 = p0 + fallDir * (len/2);
                // The gradient runs from transparent at the upper end p1 to opaque at the lower
                // end p2.
                using var lb = ctx.CreateLinearGradientBrush(
                    new LinearGradientBrushProperties(p1, p2), stops);
                lb.Opacity = (float)par.Opacity;
                ctx.DrawLine(p1, p2, lb, wid);
            }
        }
    }
}
