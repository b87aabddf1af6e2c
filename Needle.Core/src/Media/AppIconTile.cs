/*
 * Builds a square tile image for an app icon, four bytes per pixel in blue, green, red, alpha
 * order. Make fills the tile with a top-to-bottom gradient of a color that Background picks from
 * the icon's dominant hue. It then finds the icon's visible region with Region, scales that region
 * to at most half the tile side (and at most twice its own size), and blends it onto the center
 * with Draw, which averages bilinear Sample reads. The icon is read in the same byte order with
 * color premultiplied by alpha, and DrawnSide repeats Make's size arithmetic without drawing.
 */
using System;

namespace Needle.Media;

// Puts an app icon on a square tile with a color taken from the icon.
public static class AppIconTile
{
  public const int Side = 512;
  public const double IconShare = 0.50;
  public const double MostEnlarged = 2;

  public static byte[] Make(int width, int height, byte[]? icon, int side = Side)
  {
    var px = new byte[side * side * 4];
    // A null icon gets the Neutral color but no drawing; the icon bytes are indexed as
    // width*height*4, so their length must match the given size.
    var (r, g, b) = icon is null ? Neutral : Background(icon);
    Paint(px, side, r, g, b);

    if (icon is null || width <= 0 || height <= 0)
    {
      return px;
    }

    var (ox, oy, sw, sh) = Region(width, height, icon);

    // A fully transparent icon (no alpha above 8) leaves just the painted tile.
    if (sw <= 0 || sh <= 0)
    {
      return px;
    }

    // The larger side fills IconShare of the tile unless that means more than MostEnlarged times
    // enlargement. A fully opaque 64x64 icon on 512 gives min(256/64, 2) = 2, so it is drawn at
    // 128x128 with left = top = 192.
    var scale = Math.Min(side * IconShare / Math.Max(sw, sh), MostEnlarged);
    var dw = Math.Max(1, (int)Math.Round(sw * scale));
    var dh = Math.Max(1, (int)Math.Round(sh * scale));
    var left = (side - dw) / 2;
    var top = (side - dh) / 2;

    Draw(px, side, left, top, dw, dh, icon, width, ox, oy, sw, sh);

    return px;
  }

  // How big the icon lands on the tile, so a caller can tell when it is too small to be readable.
  public static int DrawnSide(int width, int height, byte[] icon, int side = Side)
  {
    var (_, _, sw, sh) = Region(width, height, icon);
    var cut = Math.Max(sw, sh);
    // Uses the same scale as Make, giving the drawn length of the larger side; zero when nothing
    // is visible.
    return cut <= 0 ? 0 : (int)Math.Round(cut * Math.Min(side * IconShare / cut, MostEnlarged));
  }

  // The dominant hue among the colored pixels, averaged over its bin and the two beside it,
  // darkened for the white lettering. Without a clear dominant hue the tile stays neutral.
  public static (double R, double G, double B) Background(byte[] icon)
  {
    const int Bins = 36;
    const double PeakShare = 0.4;
    var weight = new double[Bins];
    var sum = new (double r, double g, double b)[Bins];
    double total = 0;
    double colored = 0;

    for (var i = 0; i + 3 < icon.Length; i += 4)
    {
      var a = icon[i + 3];

      // Pixels under half opacity are ignored entirely, and color is divided by alpha to undo
      // premultiplication.
      if (a < 128)
      {
        continue;
      }

      var (h, s, v) = Hsv(icon[i + 2] / (double)a, icon[i + 1] / (double)a, icon[i] / (double)a);
      total++;

      // Opaque but grey or dark pixels still count toward total, so a mostly grey icon can fail
      // the 0.08 colored share below.
      if (s < 0.25 || v < 0.2)
      {
        continue;
      }

      var w = s * v;
      // Hue lies in [0, 1), giving bins of 10 degrees; the modulo keeps a rounding edge inside
      // 0..35.
      var bin = (int)(h * Bins) % Bins;
      weight[bin] += w;
      sum[bin] = (sum[bin].r + (icon[i + 2] / (double)a * w), sum[bin].g + (icon[i + 1] / (double)a * w), sum[bin].b + (icon[i] / (double)a * w));
      colored += w;
    }

    if (total is 0 || colored / total < 0.08)
    {
      return Neutral;
    }

    double peakWeight = -1;
    var peak = 0;

    for (var bin = 0; bin < Bins; bin++)
    {
      // Each window of three neighbouring bins wraps around, so red hues near 0 and near 1 count
      // together.
      var pair = weight[(bin + Bins - 1) % Bins] + weight[bin] + weight[(bin + 1) % Bins];

      if (pair > peakWeight)
      {
        peakWeight = pair;
        peak = bin;
      }
    }

    // The best window must hold at least 40% of the colored weight, otherwise the icon has no
    // clear hue. Reaching this point also guarantees weightSum below is above zero.
    if (peakWeight < colored * PeakShare)
    {
      return Neutral;
    }

    double weightSum = 0, red = 0, green = 0, blue = 0;

    foreach (var bin in new[] { (peak + Bins - 1) % Bins, peak, (peak + 1) % Bins })
    {
      weightSum += weight[bin];
      red += sum[bin].r;
      green += sum[bin].g;
      blue += sum[bin].b;
    }

    var (h0, s0, v0) = Hsv(red / weightSum, green / weightSum, blue / weightSum);
    // Keeps the averaged hue but fixes value at 0.25 and caps saturation at 0.62, so every
    // non-neutral tile is equally dark.
    return Rgb(h0, Math.Min(s0 * 0.8, 0.62), 0.25);
  }

  private static void Paint(byte[] px, int side, double r, double g, double b)
  {
    for (var y = 0; y < side; y++)
    {
      // Scales the color from 1.18 at the top row to 0.82 at the bottom; Byte clamps any overflow
      // at 255.
      var fade = 1.18 - (0.36 * y / Math.Max(1, side - 1));
      var red = Byte(r * fade);
      var green = Byte(g * fade);
      var blue = Byte(b * fade);
      var row = y * side * 4;

      for (var x = 0; x < side; x++)
      {
        var o = row + (x * 4);
        px[o] = blue;
        px[o + 1] = green;
        px[o + 2] = red;
        px[o + 3] = 255;
      }
    }
  }

  // The visible part of the icon, or the whole icon when the visible part already fills most of it.
  private static (int X, int Y, int Width, int Height) Region(int width, int height, byte[] icon)
  {
    var left = width;
    var top = height;
    var right = -1;
    var bottom = -1;

    for (var y = 0; y < height; y++)
    {
      for (var x = 0; x < width; x++)
      {
        // An alpha of 8 or less counts as transparent when bounding the visible part.
        if (icon[((y * width) + x) * 4 + 3] <= 8)
        {
          continue;
        }

        if (x < left)
        {
          left = x;
        }

        if (x > right)
        {
          right = x;
        }

        if (y < top)
        {
          top = y;
        }

        if (y > bottom)
        {
          bottom = y;
        }
      }
    }

    if (right < 0)
    {
      return (0, 0, 0, 0);
    }

    var sw = right - left + 1;
    var sh = bottom - top + 1;

    // The crop is skipped when the visible box's larger side reaches 60% of the icon's larger
    // side. For a 100x100 icon, a 50x40 visible box is cropped (500 < 600), but a 60x30 one is
    // not.
    return Math.Max(sw, sh) * 10 >= Math.Max(width, height) * 6 ? (0, 0, width, height) : (left, top, sw, sh);
  }

  // The cut image is scaled with several bilinear samples per target pixel and laid over the tile
  // as premultiplied color.
  private static void Draw(byte[] px, int side, int ox, int oy, int dw, int dh, byte[] icon, int iw, int sx, int sy, int sw, int sh)
  {
    var stepX = sw / (double)dw;
    var stepY = sh / (double)dh;
    // When shrinking, each target pixel takes about one sample per source pixel in each direction;
    // enlarging uses a single tap.
    var tapsX = Math.Max(1, (int)Math.Ceiling(stepX));
    var tapsY = Math.Max(1, (int)Math.Ceiling(stepY));
    // The icon height is taken from the buffer length, limiting how far Sample may step down.
    var ih = icon.Length / 4 / iw;

    for (var j = 0; j < dh; j++)
    {
      var y = oy + j;

      if (y < 0 || y >= side)
      {
        continue;
      }

      for (var i = 0; i < dw; i++)
      {
        var x = ox + i;

        if (x < 0 || x >= side)
        {
          continue;
        }

        double cb = 0, cg = 0, cr = 0, ca = 0;

        for (var a = 0; a < tapsY; a++)
        {
          for (var b = 0; b < tapsX; b++)
          {
            // Maps the tap's position to source pixel coordinates, with the half-pixel shift
            // aligning pixel centers.
            var u = sx + (i + ((b + 0.5) / tapsX)) * stepX - 0.5;
            var v = sy + (j + ((a + 0.5) / tapsY)) * stepY - 0.5;
            var (bb, bg, br, ba) = Sample(icon, iw, ih, sx, sy, sw, sh, u, v);
            cb += bb;
            cg += bg;
            cr += br;
            ca += ba;
          }
        }

        var taps = tapsX * tapsY;
        cb /= taps;
        cg /= taps;
        cr /= taps;
        ca /= taps;

        var o = ((y * side) + x) * 4;
        // Premultiplied blend: result = source + tile * (1 - source alpha). The sums are in
        // 0..255, so dividing by 255 suits Byte, and the tile keeps full alpha.
        var keep = 1 - (ca / 255);
        px[o] = Byte((cb + (px[o] * keep)) / 255);
        px[o + 1] = Byte((cg + (px[o + 1] * keep)) / 255);
        px[o + 2] = Byte((cr + (px[o + 2] * keep)) / 255);
      }
    }
  }

  private static (double B, double G, double R, double A) Sample(byte[] icon, int iw, int ih, int sx, int sy, int sw, int sh, double u, double v)
  {
    // Clamping to the cut region keeps edge samples from reading pixels outside it.
    u = Math.Clamp(u, sx, sx + sw - 1);
    v = Math.Clamp(v, sy, sy + sh - 1);

    var x0 = (int)Math.Floor(u);
    var y0 = (int)Math.Floor(v);
    var x1 = Math.Min(x0 + 1, Math.Min(sx + sw - 1, iw - 1));
    var y1 = Math.Min(y0 + 1, Math.Min(sy + sh - 1, ih - 1));
    var fx = u - x0;
    var fy = v - y0;

    double b = 0, g = 0, r = 0, a = 0;

    void Add(int x, int y, double w)
    {
      var o = ((y * iw) + x) * 4;
      b += icon[o] * w;
      g += icon[o + 1] * w;
      r += icon[o + 2] * w;
      a += icon[o + 3] * w;
    }

    Add(x0, y0, (1 - fx) * (1 - fy));
    Add(x1, y0, fx * (1 - fy));
    Add(x0, y1, (1 - fx) * fy);
    Add(x1, y1, fx * fy);

    return (b, g, r, a);
  }

  /// <summary>
  /// Takes a 0..1 channel value to a byte, rounding and clamping out-of-range values.
  /// </summary>
  private static byte Byte(double v) => (byte)Math.Clamp(Math.Round(v * 255), 0, 255);

  private static (double H, double S, double V) Hsv(double r, double g, double b)
  {
    var max = Math.Max(r, Math.Max(g, b));
    var min = Math.Min(r, Math.Min(g, b));
    var delta = max - min;
    double h = 0;

    if (delta > 1e-9)
    {
      if (max == r)
      {
        h = (((g - b) / delta) + 6) % 6;
      }
      else if (max == g)
      {
        h = ((b - r) / delta) + 2;
      }
      else
      {
        h = ((r - g) / delta) + 4;
      }

      h /= 6;
    }

    // Hue comes back in [0, 1); grey input has hue 0 and black has saturation 0.
    return (h, max <= 0 ? 0 : delta / max, max);
  }

  private static (double R, double G, double B) Rgb(double h, double s, double v)
  {
    var c = v * s;
    var x = h * 6;
    // With h below 1, x falls in [0, 6) and selects one of the six hue sectors in the switch.
    var y = c * (1 - Math.Abs((x % 2) - 1));
    var m = v - c;
    var (r, g, b) = x switch
    {
      < 1 => (c, y, 0.0),
      < 2 => (y, c, 0.0),
      < 3 => (0.0, c, y),
      < 4 => (0.0, y, c),
      < 5 => (y, 0.0, c),
      _ => (c, 0.0, y),
    };

    return (r + m, g + m, b + m);
  }

  /// <summary>
  /// A dark grey with a slight blue lean, used when the icon gives no clear color.
  /// </summary>
  private static readonly (double R, double G, double B) Neutral = (0.17, 0.17, 0.18);
}
