/*
 * Poses the mini-app through a fixed list of states and saves a PNG of each. RunAsync builds the
 * poses, optionally keeps only the sale ones, and handles them one at a time. For each pose it
 * fills a state message, hands it to App.Pose, sets the static MiniShell.PosedDark, builds a
 * MiniShell, shows it on the stage, sets the deadlines, shows the Home page, saves, and unhooks
 * the shell. PosedCover supplies the cover image as JPEG bytes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Needle.Ipc;
using Needle.Media;
using Needle.Ui.Mini;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Needle.Ui;

/// <summary>
/// Renders every distinct mini-app frame to PNG, for visual review.
/// </summary>
internal static partial class RenderCli
{
    /// <summary>
    /// saleOnly keeps only poses whose names start with "np-sale"; each pose is written to folder
    /// as miniapp-{name}.png, so two poses with the same name would overwrite each other.
    /// </summary>
    private static async Task RunAsync(Stage stage, string folder, bool saleOnly)
    {
        // a cover the mini-app can paint — a diagonal gradient stands in for real artwork
        var cover = await PosedCover(640);

        // These four licence states are shared by all the poses; only the redeemed one carries
        // ACode.
        var free = new LicenceState("free", 0, null, null, false);
        var trial = new LicenceState("trial", 2, null, null, false);
        var over = new LicenceState("trialOver", 0, null, null, false);
        var redeemed = new LicenceState("activated", 0, ACode, null, false);

        // In each NowPose the second argument is Dark (false on every "-light" name), the fourth
        // is the trial time left, and the fifth is the mini theme.
        var all = new[]
        {
            new NowPose("np-song", true, free, null, "album"),
            new NowPose("np-song-light", false, free, null, "album"),
            new NowPose("np-song-nocover", true, free, null, "album", Cover: false),
            new NowPose("np-song-nocover-light", false, free, null, "album", Cover: false),
            new NowPose("np-song-long", true, free, null, "album", Long: true),
            new NowPose("np-song-long-paused-light", false, free, null, "album", Long: true, Paused: true),
            new NowPose("np-song-paused", true, free, null, "album", Paused: true),
            new NowPose("np-trial-2d", true, trial, TimeSpan.FromDays(2), "album"),
            new NowPose("np-trial-1d", true, trial, new TimeSpan(1, 23, 59, 12), "album"),
            new NowPose("np-trial-1d-light", false, trial, new TimeSpan(1, 5, 42, 7), "album"),
            new NowPose("np-trial-hours", true, trial, new TimeSpan(23, 59, 12), "album"),
            new NowPose("np-trial-minutes-light", false, trial, new TimeSpan(0, 4, 9), "album"),
            new NowPose("np-trial-idle", true, trial, new TimeSpan(1, 23, 59, 12), "album", Song: false),
            new NowPose("np-trial-white", false, trial, new TimeSpan(9, 3, 1), "white"),
            new NowPose("np-trial-black", true, trial, new TimeSpan(9, 3, 1), "black"),
            new NowPose("np-trial-glass", true, trial, new TimeSpan(9, 3, 1), "glass"),
            // the trial has run out, but the song is still playing
            new NowPose("np-trial-ranout", true, trial, TimeSpan.FromSeconds(-1), "album"),
            new NowPose("np-over", true, over, null, "album"),
            new NowPose("np-over-light", false, over, null, "album"),
            new NowPose("np-yours", true, redeemed, null, "album"),
            new NowPose("np-yours-light", false, redeemed, null, "album"),

            // the sales tip
            new NowPose("np-sale", true, free, null, "album", Sale: SaleLeft),
            new NowPose("np-sale-light", false, free, null, "album", Sale: SaleLeft),
            new NowPose("np-sale-trial", true, trial, TimeSpan.FromDays(1), "album", Sale: SaleLeft),
            new NowPose("np-sale-idle", true, free, null, "album", Song: false, Sale: SaleLeft),
            new NowPose("np-sale-white", false, free, null, "white", Sale: SaleLeft),
            new NowPose("np-sale-glass", true, free, null, "glass", Sale: SaleLeft),
            // and nearly closed (under a second)
            new NowPose("np-sale-last-second", true, free, null, "album", Sale: TimeSpan.FromMilliseconds(900)),
        }.Where(pose => !saleOnly || pose.Name.StartsWith("np-sale"));

        // The Where is lazy, so the filter runs as this loop walks the list.
        foreach (var pose in all)
        {
            // A fresh message from State is made for each pose and then changed in place.
            var message = State(pose.Licence);
            message.Settings.MiniTheme = pose.Theme;
            // Idle poses (Song: false) leave the track, artwork and tint as State set them.
            if (pose.Song)
            {
                // The with-expression copies Track.Demo, so the demo itself is never changed; an
                // empty ArtworkKey marks a pose with no cover.
                var track = Media.Track.Demo with
                {
                    Playing = !pose.Paused,
                    ArtworkKey = pose.Cover ? "demo:golden-hour" : "",
                    Title = pose.Long ? "Golden Hour (Extended Night Drive Version) [with The Paper Moons]" : Media.Track.Demo.Title,
                    Artist = pose.Long ? "Nova Lane, The Paper Moons and the Night Signals Orchestra" : Media.Track.Demo.Artist,
                };
                // The track's position is stamped with the current Unix time in milliseconds.
                message.Track = new TrackState(track, track.Position, DateTimeOffset.Now.ToUnixTimeMilliseconds(), track.ArtworkKey);
                message.Artwork = pose.Cover ? cover : null;
                message.Tint = 0xFFE0C090u;
            }
            // The message and the dark flag are both set before the shell is built.
            App.Pose(message);
            MiniShell.PosedDark = pose.Dark;

            var shell = new MiniShell();
            // Taking is awaited before the shell is placed in the grid and shown.
            await shell.Taking;

            // The grid is fixed at 620 by 540 and clipped to that size, so anything that overflows
            // the shell is cut from the capture.
            var prop = new Grid
            {
                Width = 620, Height = 540,
                Clip = new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, 620, 540) },
                Children = { shell },
            };

            // lay the window's own base underneath so a dark one's edges don't flash white
            await stage.Show(prop, 620, 540, Look.Brush(Look.Gray(pose.Dark ? 0.16 : 0.95)));

            // Deadlines are taken from UtcNow after Show, just before saving. For example, (0, 4,
            // 9) sets the trial end 249 s ahead, and -1 s puts it one second in the past.
            if (pose.Left is { } left)
            {
                message.Licence = message.Licence with { TrialEndsMs = DateTimeOffset.UtcNow.Add(left).ToUnixTimeMilliseconds() };
            }
            // A pose without Sale clears SaleEndsMs; 900 ms puts the sale end less than a second
            // away.
            message.SaleEndsMs = pose.Sale is { } ahead ? DateTimeOffset.UtcNow.Add(ahead).ToUnixTimeMilliseconds() : null;
            shell.Pose(MiniShell.Page.Home);
            await stage.Save(Path.Combine(folder, $"miniapp-{pose.Name}.png"), 0.8);

            // Each shell is unhooked once its PNG is saved, before the next shell is built.
            shell.Unhook();
        }

        // reset the static pin so nothing later is posed as though it were this run's
        MiniShell.PosedDark = null;
    }

    /// <summary>
    /// A square stand-in for cover artwork — a diagonal gradient between two hues, which is
    /// all posing the mini-app needs; clearly not a real cover, but it stands in for one.
    /// </summary>
    static async Task<byte[]> PosedCover(int side, int variant = 0)
    {
        // Bgra8 uses four bytes per pixel, so side 640 needs 1,638,400 bytes.
        var pixels = new byte[side * side * 4];
        for (var y = 0; y < side; y++)
        {
            for (var x = 0; x < side; x++)
            {
                var i = (y * side + x) * 4;
                // Byte 0 is blue. With variant 0 and integer division, blue runs 60 to 179 across
                // x (60 + 639*120/640), green runs 90 to 189 down y, and red falls from 200 to 81
                // at the far corner.
                pixels[i] = (byte)(variant == 0 ? 60 + x * 120 / side : 200 - y * 100 / side);
                pixels[i + 1] = (byte)(variant == 0 ? 90 + y * 100 / side : 80 + x * 60 / side);
                pixels[i + 2] = (byte)(variant == 0 ? 200 - (x + y) * 60 / side : 160);
                pixels[i + 3] = 255;
            }
        }

        using var stream = new InMemoryRandomAccessStream();
        // The pixels are encoded as JPEG at 72 dpi, with the alpha byte ignored.
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, stream);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, (uint)side, (uint)side, 72, 72, pixels);
        await encoder.FlushAsync();

        var data = new byte[stream.Size];
        // After FlushAsync the stream is rewound so the reader copies the whole JPEG from its
        // first byte.
        stream.Seek(0);
        using var reader = new DataReader(stream);
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(data);
        return data;
    }
}
