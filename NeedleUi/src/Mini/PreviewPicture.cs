using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Needle.Diagnostics;
using Needle.Ipc;
using Windows.Storage.Streams;
using static Needle.Ipc.Previews;
namespace Needle.Ui.Mini;
// one preview picture: a loading placeholder until the helper's rendering arrives, then the image
// faded in over it.
//
// Set Posed for screenshot renders: the picture is then loaded once from Fixtures instead of being
// asked for.
internal sealed class PreviewPicture : Grid
{
    // a directory of posed pictures, used when Posed is set
    public static string?   Fixtures;
    public static bool      Posed;

    // the fixture's file name without extension; when unset, the slot name of this kind and part
    public Func<string?>?   Fixture  { get; set; }
    // re-asks every minute, with the minute stamped into the request
    public bool             Minutely { init; get; }

    readonly Needle.Ipc.PreviewAsker asker;
    readonly Func<string>   signature;   // the state that, when changed, needs a new picture
    readonly Func<bool>     windowShown;
    readonly Image          image    = new() { Stretch = Stretch.UniformToFill, Opacity = 0 };
    readonly Border         frame;
    readonly FrameworkElement sign;
    readonly DispatcherQueueTimer quiet;  // wakes when the next ask is due
    readonly DispatcherQueueTimer minute; // wakes at the next minute for Minutely pictures

    /// <summary>
    /// Incremented at the start of every Show; a read whose number no longer matches has been
    /// overtaken and drops its bitmap.
    /// </summary>
    long        reads; // only the latest read may show its result
    bool        loaded, shown, inView = true;
    double      boxW, boxH;

    public PreviewPicture(Look look, string kind, string part, double width, double height,
        Func<string> signature, Func<bool> windowShown)
    {
        asker = new Needle.Ipc.PreviewAsker(kind, part);
        this.signature  = signature;
        this.windowShown = windowShown;
        boxW = width; boxH = height;
        Width = width; Height = height;

        var placeholder = new Border
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new(0, 0), EndPoint = new(1, 1),
                GradientStops =
                {
                    new() { Color = look.Dark ? Look.White(.07) : Look.Black(.05), Offset = 0 },
                    new() { Color = look.Dark ? Look.White(.02) : Look.Black(.02), Offset = 1 },
                },
            },
        };
        sign = Kit.Icon("photo.fill", 18, look.PrimaryBrush(look.Dark ? .16 : .14));
        sign.HorizontalAlignment = HorizontalAlignment.Center;
        sign.VerticalAlignment   = VerticalAlignment.Center;

        var stack = new Grid();
        stack.Children.Add(placeholder);
        stack.Children.Add(sign);
        stack.Children.Add(image);
        frame = new Border
        {
            CornerRadius = new(10),
            BorderBrush  = look.PrimaryBrush(look.Dark ? .12 : .1), BorderThickness = new(.5),
            Child        = stack,
        };
        Children.Add(frame);

        quiet = DispatcherQueue.GetForCurrentThread().CreateTimer();
        quiet.IsRepeating = false;
        quiet.Tick += (_, _) => Pump();
        minute = DispatcherQueue.GetForCurrentThread().CreateTimer();
        minute.IsRepeating = false;
        minute.Tick += (_, _) => Refresh();
        Loaded += (_, _) =>
        {
            loaded = true;
            App.PreviewArrived += Arrived;
            if (Posed)
                _ = ShowFixture();
            else
                Refresh();
        };
        Unloaded += (_, _) => { loaded = false; App.PreviewArrived -= Arrived; quiet.Stop(); minute.Stop(); asker.Forget(); };
        // tracks whether the picture is on screen, with a margin above and below
        EffectiveViewportChanged += (_, e) =>
        {
            var vp = e.EffectiveViewport;
            // The viewport is in this picture's coordinates; 160 pixels of slack above and below
            // let pictures about to scroll in ask early.
            bool now = vp is { Width: > 0, Height: > 0 }
                && vp.Bottom + 160 >= 0 && vp.Top - 160 <= ActualHeight
                && vp.Right >= 0 && vp.Left <= ActualWidth;
            // Only a change of visibility triggers a refresh, so ordinary scrolling within view
            // sends nothing.
            if (now == inView) return;
            inView = now;
            Refresh();
        };
    }

    // resizes the picture and asks for one at the new size
    public void SetBox(double width, double height)
    {
        // Changes under half a pixel in both directions are ignored so layout jitter does not
        // cause new asks.
        if (Math.Abs(width - boxW) < .5 && Math.Abs(height - boxH) < .5) return;
        boxW = width; boxH = height;
        Width = width; Height = height;
        Refresh();
    }

    // asks for the picture as it should look now, replacing any older ask still waiting
    public void Refresh()
    {
        if (Posed || !loaded) return;
        var (w, h) = Pixels();
        // The stamp changes each minute, which changes the wanted key and so forces a new
        // rendering for Minutely pictures.
        var stamp = Minutely ? DateTime.Now.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture) : "";
        // The key joins state, pixel size and stamp with "|"; any change in one of them counts as
        // a new picture.
        asker.Want($"{signature()}|{w}x{h}|{stamp}", Environment.TickCount64);
        Pump();
    }

    // the box in device pixels
    (int, int) Pixels()
    {
        double scale = XamlRoot?.RasterizationScale ?? 1;
        // Sizes go out in device pixels: a 200 by 120 box at scale 1.5 becomes 300 by 180 before
        // Previews.Size adjusts it.
        return Previews.Size((int)Math.Round(boxW * scale), (int)Math.Round(boxH * scale));
    }

    // sends the ask when it is due, or sets the timers to come back then
    void Pump()
    {
        if (Posed) return;
        // The visibility is passed on before any due time is checked, so hidden or off-screen
        // pictures can be held back by the asker.
        asker.Seen(loaded && inView && windowShown());
        minute.Stop();
        if (Minutely && asker.IsSeen)
        {
            // wake just after the next minute starts
            var now = DateTime.Now;
            // At 12.3 s past the minute this gives 60000 - 12300 + 50 = 47750 ms, landing 50 ms
            // into the next minute so the new stamp differs.
            minute.Interval = TimeSpan.FromMilliseconds(60_000 - (now.Second * 1000 + now.Millisecond) + 50);
            minute.Start();
        }
        quiet.Stop();
        long ticks = Environment.TickCount64;
        // No due time means nothing is to be sent; both timers stay stopped until the next
        // refresh.
        if (asker.DueIn(ticks) is not { } delay) return;
        if (delay > 0) { quiet.Interval = TimeSpan.FromMilliseconds(delay); quiet.Start(); return; }

        var (w, h) = Pixels();
        var message = asker.Ask(ticks, w, h);
        if (message is not null)
            ((App)Application.Current).Send(message);
    }

    void Arrived(Needle.Ipc.PreviewMessage answer)
    {
        // Answers go to every picture through App.PreviewArrived, so each keeps only those its
        // asker accepts.
        if (!asker.Take(answer)) return; // not an answer to the ask this picture holds
        if (answer.Path is { } p) Show(p);
    }

    async Task ShowFixture()
    {
        if (Fixtures is null) return;
        var name = Fixture?.Invoke() ?? Slot(asker.Kind, asker.Part);
        var path = Path.Combine(Fixtures, name + ".png");
        if (File.Exists(path)) await Show(path, fade: false);
    }

    async Task Show(string path, bool fade = true)
    {
        var generation = ++reads;
        try
        {
            var bytes = await File.ReadAllBytesAsync(path);
            var bitmap = new BitmapImage();
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(bytes.AsBuffer());
            stream.Seek(0);
            await bitmap.SetSourceAsync(stream);                  // decodes now, not lazily at paint
            // After both awaits the picture may have been unloaded or a newer read begun; either
            // way the decoded bitmap is dropped.
            if (!(loaded || Posed) || generation != reads) return;
            image.Source = bitmap;
            // Only the first image fades in; later ones replace it at full opacity so the picture
            // never blinks through the placeholder.
            if (!shown && fade) { image.Opacity = 0; Kit.Fade(image, 1, .25); }
            else image.Opacity = 1;
            shown = true;
            sign.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) { Log.Warn($"mini: an example's picture not readable ({ex.GetType().Name})"); }
    }
}
