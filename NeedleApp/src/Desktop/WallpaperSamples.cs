using Needle.Desktop;
using Needle.Platform;
using static Needle.Platform.Native;
using Needle.Rendering.WallpaperFx;
using Needle.Wallpapers;

namespace Needle.App.Desktop;

/// <summary>What colour the wallpaper behind a clock is right here, or <c>null</c> where there is none to take (no wallpaper file, or one that cannot be read).</summary>
internal static class WallpaperSamples
{
    /// <summary>
    /// At most this many samples stay cached; the oldest added is dropped first, so eight distinct
    /// wallpaper, frame and monitor combinations fit.
    /// </summary>
    private const int Keep = 8;
    private static readonly object gate = new();
    private static readonly Dictionary<string, WallpaperSample> kept = new();
    private static readonly List<string> order = new();

    /// <summary>The sample for the monitor whose bounds are given, cut from the wallpaper's frame on that monitor; cached on the wallpaper's path, stamp, frame and region so the same picture is not decoded again.</summary>
    public static Task<WallpaperSample?> For(RECT bounds, OwnWallpaperSet? own) => System.Threading.Tasks.Task.Run(async () =>
    {
        // Any failure while reading or decoding is logged and yields null, so the clock keeps its
        // own colour.
        try
        {
            var layout = DesktopWallpaper.Layout();
            if (layout is null || layout.Monitors.Count == 0)
            {
                return null;
            }
            var monitor = Rect(bounds);
            var path = PathFor(layout, bounds);
            if (own is not null)
            {
                // A wallpaper set by this app may be swapped for another path here, so the cache
                // key is built from the path returned.
                path = own.Seen(path, null, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            }
            if (path.Length == 0 || !File.Exists(path))
            {
                return null;
            }
            var frame = Parallax.Frame(layout.Span, monitor, FxRect.Around(layout.Monitors.Select(m => Rect(m.Monitor))));
            // The write time is part of the key, so a file replaced under the same path is decoded
            // again.
            var key = $"{path}|{File.GetLastWriteTimeUtc(path).Ticks}|{frame}|{monitor}";
            // The lock is released during decoding, so two calls can decode the same key; TryAdd
            // keeps only the first result.
            lock (gate)
            {
                if (kept.TryGetValue(key, out var cached))
                {
                    return cached;
                }
            }
            var (width, height) = WallpaperInk.DecodeFor(frame, monitor);
            var picture = await WallpaperPicture.DecodeFillAsync(path, width, height).ConfigureAwait(false);
            var pixels = picture?.Pixels;
            var sampled = pixels is null ? null : WallpaperInk.Slice(pixels, picture!.Width, picture.Height, frame, monitor, 160);
            lock (gate)
            {
                // Null results are cached too, so an unreadable picture is not decoded again until
                // its key changes.
                if (kept.TryAdd(key, sampled))
                {
                    order.Add(key);
                    while (order.Count > Keep)
                    {
                        kept.Remove(order[0]);
                        order.RemoveAt(0);
                    }
                }
            }
            return sampled;
        }
        catch (Exception ex)
        {
            Diagnostics.Log.Warn($"desktop clock: the wallpaper's colour ({ex.Message})");
            return null;
        }
    });

    /// <summary>The wallpaper shown on the monitor with these bounds: the first non-empty path when one wallpaper spans all monitors, otherwise the monitor's own, and a lone monitor's path when none matches.</summary>
    private static string PathFor(WallpaperLayout layout, RECT bounds)
    {
        if (layout.Span)
        {
            return layout.Monitors.Select(m => m.Path).FirstOrDefault(p => p.Length > 0) ?? "";
        }
        foreach (var (rect, path) in layout.Monitors)
        {
            // Only an exact bounds match counts; a monitor that moved or resized falls through.
            if (rect.Left == bounds.Left && rect.Top == bounds.Top && rect.Right == bounds.Right && rect.Bottom == bounds.Bottom)
            {
                return path;
            }
        }
        return layout.Monitors.Count == 1 ? layout.Monitors[0].Path : "";
    }

    private static FxRect Rect(RECT r) => new(r.Left, r.Top, r.Width, r.Height);
}
