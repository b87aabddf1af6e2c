/*
 * Provides offline data and file output for the render command line: a record describing one card
 * pose, a wallpaper source built only from paintings already cached on disk, and the step that
 * saves the rendered stage as a PNG. KeptPaintings.In scans the cache once and fixes the id list.
 * CatalogAsync lists those ids under a single Kept category, and file requests go to an inner
 * WallpaperFiles rooted at the same folder. Stage.Save waits for the layout to settle, captures
 * the shot element, copies its pixels into a buffer at twice the stage size, then encodes and
 * writes it.
 */
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Needle.Ipc;
using Needle.Wallpapers;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Needle.Ui;

internal static partial class RenderCli
{
    /// <summary>
    /// One card pose for <c>--render-now</c>: its name and variant, the licence it's in, how much
    /// trial is left, the theme, whether a song and its artwork are there, the sheet's size, the
    /// paused state and a sale.
    /// </summary>
    private sealed record NowPose(
        string Name, bool Dark, LicenceState Licence, TimeSpan? Left = null,
        string Theme = "album", bool Song = true, bool Cover = true, bool Long = false,
        bool Paused = false, TimeSpan? Sale = null);

    /// <summary>
    /// The paintings already on this machine, offline: only what was downloaded for the running
    /// app, <c>Cache\Wallpapers\preview-&lt;id&gt;.jpg</c> with its <c>thumb-&lt;id&gt;.jpg</c>
    /// next to it.
    /// </summary>
    private sealed class KeptPaintings : IWallpaperFiles
    {
        private List<string> ids;

        private readonly WallpaperFiles disk;

        public KeptPaintings(string root, List<string> ids)
        {
            this.ids = ids;
            disk = new WallpaperFiles(new HttpClient(), new Uri("http://127.0.0.1:9/"), root);
        }

        public List<string> Ids => ids;

        public string Library => disk.Library;

        public static KeptPaintings In(string root)
        {
            string cache = Path.Combine(root, "Cache", "Wallpapers");
            // An id is kept only when both its preview and its thumb exist, and the ordinal sort
            // gives the same order on every run. A missing cache folder gives an empty list, so
            // the catalogue has no items. For example, preview-7.jpg yields id 7 only if
            // thumb-7.jpg is also there.
            List<string> ids = Directory.Exists(cache)
                ? Directory.GetFiles(cache, "preview-*.jpg")
                    .Select(f => Path.GetFileNameWithoutExtension(f)[("preview-".Length)..])
                    .Where(id => File.Exists(Path.Combine(cache, "thumb-" + id + ".jpg")))
                    .Order(StringComparer.Ordinal).ToList()
                : new List<string>();
            return new KeptPaintings(root, ids);
        }

        public Task<WallpaperCatalog> CatalogAsync(CancellationToken cancel = default)
        {
            // Each id also serves as its title, and all items share the one Kept category.
            WallpaperCatalog catalogue = new()
            {
                Categories = ["Kept"],
                Items = ids.Select(id => new Wallpaper { Id = id, Title = id, Category = "Kept" }).ToList()
            };
            return Task.FromResult(catalogue);
        }

        public Task<string> FileAsync(string kind, string id, CancellationToken cancel = default)
            => disk.FileAsync(kind, id, cancel);
    }

    private sealed partial class Stage
    {
        internal async Task Save(string file, double settle)
        {
            // The wait of settle seconds comes before sizing; the 50 ms wait after Fit lets the
            // new size apply before the capture.
            await Task.Delay(TimeSpan.FromSeconds(settle));
            Fit(width, height);
            await Task.Delay(50);
            RenderTargetBitmap target = new();
            await target.RenderAsync(shot);
            byte[] shownPixels = (await target.GetPixelsAsync()).ToArray();
            int w = target.PixelWidth, h = target.PixelHeight;
            if (w == 0 || h == 0) throw new InvalidOperationException("nothing captured for " + Path.GetFileName(file));
            // The output is twice the stage size in each direction, whatever size was actually
            // captured.
            int pw = (int)Math.Round(2 * width), ph = (int)Math.Round(2 * height);

            byte[] buf = new byte[pw * ph * 4];
            for (int y = 0; y < ph; y++)
            {
                // A capture smaller than the output has its last row and column repeated, and any
                // extra beyond the output size is cropped. For example, a 400x300 stage gives
                // 800x600, and with a 798x600 capture, x 798 and 799 both read column 797.
                int sy = Math.Min(y, h - 1);
                for (int x = 0; x < pw; x++)
                {
                    int sx = Math.Min(x, w - 1), s = (sy * w + sx) * 4, d = (y * pw + x) * 4;
                    // Bytes are copied in BGRA order with alpha forced to 255, so the image is
                    // opaque, matching the Ignore alpha mode below.
                    buf[d] = shownPixels[s]; buf[d + 1] = shownPixels[s + 1]; buf[d + 2] = shownPixels[s + 2]; buf[d + 3] = 255;
                }
            }

            using InMemoryRandomAccessStream stream = new();
            BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, (uint)pw, (uint)ph, 144, 144, buf);
            await encoder.FlushAsync();

            // Rewinding after the flush lets the reader start at the first encoded byte.
            stream.Seek(0);
            byte[] bytes = new byte[stream.Size];
            using (DataReader reader = new(stream)) { await reader.LoadAsync((uint)stream.Size); reader.ReadBytes(bytes); }

            await File.WriteAllBytesAsync(file, bytes);
            // The captured size is printed only when it differs from the output size.
            Console.WriteLine($"wrote {file} ({pw}x{ph}{(target.PixelWidth != pw || target.PixelHeight != ph ? $", captured {w}x{h}" : "")})");
        }
    }
}
