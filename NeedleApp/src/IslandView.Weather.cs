namespace Needle.App;

using System;
using System.Numerics;
using Needle.Rendering;
using Needle.Rendering.M9;
using Needle.Weather;
using Vortice.Direct2D1;
using Windows.UI.Composition;

/// <summary>The weather wings: the sky's mark on the left and the temperature on the right.</summary>
public sealed partial class IslandView
{
    float PageU => (float)(1.15 * state.Scale);

    float PageX => (float)(17.25 * state.Scale);

    /// <summary>Draws the current hour's weather mark and temperature at either side of the pill.</summary>
    void WeatherWings(ContainerVisual l, Forecast f, float w, float h, bool grown)
    {
        var now = f.Now(DateTimeOffset.Now);
        // When there is no current hour, the symbol is looked up with an empty key and the
        // temperature shows a dash.
        var mark = WeatherSymbol.Of(now?.Symbol ?? "");
        var margin = grown ? 14f : 12f;
        var glyph = grown ? 15f : 13f;
        var textSize = grown ? 14f : 12.5f;
        var degrees = now is not null ? Temperature.Text(now.Temp) : "–";
        var size = Sk.Measure(degrees, textSize, Weight.Semibold, FontDesign.Rounded);
        // The sprite is two glyphs square and centred on the pill's middle, leaving room for the
        // glyph's extent around its anchor.
        Picture(l, margin, h / 2 - glyph, new Vector2(glyph * 2, glyph * 2), ctx => Sk.Glyph(ctx, mark, glyph, new Vector2(glyph * 0.8f, glyph), M9Art.WeatherColor(mark)));
        Picture(l, w - margin - size.X, h / 2 - size.Y / 2, size, ctx => Sk.Text(ctx, degrees, textSize, Weight.Semibold, Vector2.Zero, W(), FontDesign.Rounded, true));
    }
}
