using System;
using System.Collections.Generic;

namespace Needle.Mirror;

// The shape of a camera picture: its width and height in pixels, how it is laid out, and its frame rate.
// The subtype is the picture's pixel layout by name, for example MJPG or NV12.
public readonly record struct CameraFormat(int Width, int Height, string Subtype, double Fps);

// Picking which camera format the mirror uses.
public static class CameraFormats
{
  // The frame rate preferred between otherwise equal formats.
  public const double MaxFps = 30;

  // The index of the format to use, or -1 when none has a size. A format whose shorter side covers twice
  // the circle wins, then one with an acceptable frame rate, then the smallest covering area (or the
  // largest when none covers), then the subtype rank, then the rate nearest MaxFps.
  public static int Pick(IReadOnlyList<CameraFormat> formats, int circlePx)
  {
    // The camera picture must cover at least twice the circle; a zero or negative circle counts as
    // one pixel.
    var need = 2 * Math.Max(1, circlePx);
    int best = -1;

    for (var i = 0; i < formats.Count; i++)
    {
      // Formats with no size never win, so an all-sizeless list gives -1.
      if (formats[i].Width <= 0 || formats[i].Height <= 0)
      {
        continue;
      }

      // A later format replaces the best only when strictly better, so among equals the first
      // listed stays.
      if (best < 0 || Better(formats[i], formats[best], need))
      {
        best = i;
      }
    }

    return best;
  }

  private static bool Better(CameraFormat a, CameraFormat b, int need)
  {
    bool aEnough = Math.Min(a.Width, a.Height) >= need;
    bool bEnough = Math.Min(b.Width, b.Height) >= need;

    if (aEnough != bEnough)
    {
      return aEnough;
    }

    bool aFps = FpsOk(a.Fps);
    bool bFps = FpsOk(b.Fps);

    if (aFps != bFps)
    {
      return aFps;
    }

    // Area is computed in long so large sizes cannot overflow int.
    var aArea = (long)a.Width * a.Height;
    var bArea = (long)b.Width * b.Height;

    if (aArea != bArea)
    {
      // Among covering formats the smallest saves work; if none covers, the largest comes nearest.
      return aEnough ? aArea < bArea : aArea > bArea;
    }

    var aRank = Rank(a.Subtype);
    var bRank = Rank(b.Subtype);

    if (aRank != bRank)
    {
      return aRank < bRank;
    }

    return Math.Abs(a.Fps - MaxFps) < Math.Abs(b.Fps - MaxFps);
  }

  // Whether a frame rate lies in the accepted range of about 15 to 30 frames a second.
  private static bool FpsOk(double fps) => fps is >= 14.5 and <= 30.5;

  // The place of a pixel layout in the preference order; unknown layouts come last.
  public static int Rank(string subtype) => subtype.ToUpperInvariant() switch
  {
    "NV12" => 0,
    "BGRA8" or "ARGB32" or "RGB32" => 1,
    "YUY2" => 2,
    "MJPG" => 3,
    _ => 4,
  };

  // The size the camera picture is scaled to so its shorter side matches the circle, never larger
  // than the picture itself, with both sides even. Without a known picture size the circle's own
  // even square is used.
  public static (int Width, int Height) OutputSize(int width, int height, int circlePx)
  {
    if (width <= 0 || height <= 0)
    {
      return (Even(circlePx), Even(circlePx));
    }

    var side = Math.Min(width, height);
    // At least 2 pixels and never more than the shorter side, so the picture is only scaled down.
    var asked = Math.Min(Math.Max(2, circlePx), side);
    var scale = (double)asked / side;

    // Each side is rounded up to even, then capped at the source side rounded down to even, for
    // example 1280 × 720 to a 300 circle gives 534 × 300.
    return (Math.Min(Even((int)Math.Round(width * scale)), width & ~1), Math.Min(Even((int)Math.Round(height * scale)), height & ~1));
  }

  /// <summary>
  /// Rounds odd values up, so 301 gives 302, and never goes below 2.
  /// </summary>
  private static int Even(int v) => Math.Max(2, (v + 1) & ~1);
}
