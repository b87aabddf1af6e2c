namespace Needle.Platform;

using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

// Spotify's thumbnails can arrive as a square canvas whose artwork
// does not fill it: the art sits at the top, with dark padding on the
// left, on the right and along the bottom. When the dark padding is
// found, the artwork square is cut out and re-encoded. Any other image
// is kept whole.
public static class SpotifyThumbnail {
  public static bool From (string appId) =>
    appId.Contains ("Spotify", StringComparison.OrdinalIgnoreCase);

  // The artwork square, or null when the image should be kept as it is.
  public static async Task<byte[]?> CoverAsync (byte[] bytes) {
    try {
      using var data = new InMemoryRandomAccessStream ();
      await data.WriteAsync (bytes.AsBuffer ());
      // The decoder reads from the current position, so the stream is rewound after writing.
      data.Seek (0);
      var decoder = await BitmapDecoder.CreateAsync (data);
      int width = (int)decoder.PixelWidth, height = (int)decoder.PixelHeight;
      if (width != height || width < 100)
        return null; // not a padded square canvas: keep the image whole

      var pixels = await decoder.GetPixelDataAsync (BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, new BitmapTransform (), ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
      var px = pixels.DetachPixelData ();
      bool Dark (uint x, uint y) {
        // Four bytes per pixel in Bgra8; the index is computed in long so y * width cannot
        // overflow int on large canvases.
        long i = ((long)y * width + x) * 4;
        return px[i] + px[i + 1] + px[i + 2] < 40; // BGRA, near black
      }

      // Padded art has dark bottom corners and a dark left edge
      if (!Dark (2, (uint)height - 3) || !Dark ((uint)width - 3, (uint)height - 3) || !Dark (4, (uint)height / 2))
        return null;

      // The content square has to fit the canvas and be reasonably large
      var (left, side) = Cut ((uint)width, Dark);
      // Guards against a fallback or trimmed square that would run past the canvas or is too small
      // to be the artwork.
      if (left + side > width || side > height || side < width / 2)
        return null;

      // Re-encode only the square, taken from the top of the canvas
      using var stream = new InMemoryRandomAccessStream ();
      // Transcoding from the decoder keeps its format and applies only the crop bounds.
      var encoder = await BitmapEncoder.CreateForTranscodingAsync (stream, decoder);
      encoder.BitmapTransform.Bounds = new BitmapBounds { X = left, Y = 0, Width = side, Height = side };
      await encoder.FlushAsync ();
      var square = new byte[stream.Size];
      stream.Seek (0);
      await stream.ReadAsync (square.AsBuffer (), (uint)square.Length, InputStreamOptions.None);
      return square;
    } catch (Exception ex) { Needle.Diagnostics.Log.Warn($"spotify cover: kept whole ({ex.Message})"); }
    return null;
  }

  // The horizontal extent of the artwork on a row near the top: dark
  // columns are trimmed from both sides. A centered extent of 70–86% of
  // the width is taken as found; otherwise the fixed 234/300 square at
  // 33/300 from the left is used.
  public static (uint Left, uint Side) Cut (uint w, Func<uint, uint, bool> dark) {
    uint row = 5; // below the top edge
    uint L = 0, r = w - 1;
    while (L < w / 2 && dark (L, row)) L++;
    while (r > w / 2 && dark (r, row)) r--;
    // When every scanned column is dark, r can drop below L, so side becomes 0 and the fallback is
    // used.
    uint side = r >= L ? r - L + 1 : 0;
    // Both dark margins must match within two pixels, so off-center content falls back to the
    // fixed square.
    return side >= w * 0.7 && side <= w * 0.86 && Math.Abs ((int)L - (w - 1 - r)) <= 2
      ? (L, side)
      : ((uint)Math.Round (w * 33.0 / 300), (uint)Math.Round (w * 234.0 / 300));
  }
}
