using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Composition;
using Needle.Diagnostics;
using Needle.Platform;
using Vortice.Direct3D11;
using Vortice.DXGI;
using WinRT;

namespace Needle.Rendering;

/// <summary>
/// Takes the picture a visual paints and writes it to a PNG file. For the length of the capture the
/// visual sits inside a frame of a marker colour on a topmost window that takes no focus; the primary
/// monitor is grabbed, and a frame counts only once the marker colour shows all around the visual,
/// so the picture is cut to the visual's size from a frame where it showed in one piece.
/// </summary>
public static partial class VisualCapture
{
    // Width of the marker-coloured frame around the visual.
    const int Border = 4;
    static readonly (byte B, byte G, byte R) Sentinel = (240, 8, 232);

    // Wraps the D3D device for the capture API.
    [LibraryImport("d3d11.dll")]
    private static partial int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    public static async Task SavePngAsync(Graphics g, Visual visual, int width, int height, string path)
    {
        var monitor = Monitors.Primary();
        // The window sits at the primary monitor's top-left and the capture covers that monitor,
        // so the visual plus its border must fit within its bounds.
        if (width + 2 * Border > monitor.Bounds.Width || height + 2 * Border > monitor.Bounds.Height)
            throw new ArgumentException($"a {width}×{height} picture doesn't fit on the primary monitor");

        // For the length of the capture the visual is staged in a window that takes no focus.
        using var stage = new Stage(width + 2 * Border, height + 2 * Border);

        var frame = g.Compositor.CreateContainerVisual();
        frame.Size = new Vector2(width + 2 * Border, height + 2 * Border);

        // A backdrop in the marker colour: a grabbed frame counts only once it shows all around the visual.
        var backdrop = g.Compositor.CreateSpriteVisual();
        backdrop.Size = frame.Size;
        backdrop.Brush = g.Compositor.CreateColorBrush(Windows.UI.Color.FromArgb(255, Sentinel.R, Sentinel.G, Sentinel.B));
        frame.Children.InsertAtTop(backdrop);

        var cut = g.Compositor.CreateContainerVisual();
        cut.Size = new Vector2(width, height);
        cut.Offset = new Vector3(Border, Border, 0);
        // An inset clip with no insets cuts drawing to the container's size, so nothing the visual
        // paints outside width × height covers the marker frame.
        cut.Clip = g.Compositor.CreateInsetClip();  // kept to the visual's own bounds
        cut.Children.InsertAtTop(visual);
        frame.Children.InsertAtTop(cut);

        var target = CompositionHost.Attach(g.Compositor, stage.Handle, frame);
        Native.ShowWindow(stage.Handle, Native.SW_SHOWNOACTIVATE);
        // Moving to the monitor's origin puts the frame at capture pixel (0,0), which is where
        // Read looks for the border.
        Native.SetWindowPos(stage.Handle, Native.HWND_TOPMOST, monitor.Bounds.Left, monitor.Bounds.Top, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);

        var factory = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem").AsInterface<IGraphicsCaptureItemInterop>();
        var handle = factory.CreateForMonitor(Native.MonitorFromPoint(default, Native.MONITOR_DEFAULTTOPRIMARY),
            new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760"));  // the capture item interface, by its Windows name
        var item = MarshalInspectable<GraphicsCaptureItem>.FromAbi(handle);
        // FromAbi takes its own reference, so the one returned by CreateForMonitor is released
        // here; the same holds for the device pointer below.
        Marshal.Release(handle);

        using var dxgi = g.D3D.QueryInterface<IDXGIDevice>();
        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var pointer));
        var device = MarshalInspectable<Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice>.FromAbi(pointer);
        Marshal.Release(pointer);

        // The pool is free-threaded, so FrameArrived fires off the UI thread; two buffers let one
        // frame be read while the next is captured.
        using var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, item.Size);
        using var session = pool.CreateCaptureSession(item);
        try { session.IsCursorCaptureEnabled = false; } catch { }  // where the API supports it

        // Continuations run asynchronously so the awaiting code never runs inline on the capture
        // pool's thread inside FrameArrived.
        var got = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        pool.FrameArrived += (p, _) =>
        {
            using var f = p.TryGetNextFrame();
            // Frames keep arriving after a result is set; each is still taken and disposed so the
            // two-frame pool never stalls, but only the first whole one is used.
            if (f is null || got.Task.IsCompleted) return;
            // A null from Read leaves the task open, so the next frame is tried; a thrown error
            // ends the wait with that exception.
            try { if (Read(g, f, width, height) is { } bytes) got.TrySetResult(bytes); }
            catch (Exception e) { got.TrySetException(e); }
        };

        session.StartCapture();
        var whole = await Task.WhenAny(got.Task, Task.Delay(4000)) == got.Task;
        // The visual leaves the staged tree either way, so it can be placed elsewhere afterwards.
        cut.Children.Remove(visual);
        // Give up when no whole frame arrives in time.
        if (!whole) throw new TimeoutException(
            "the picture never showed on screen in one piece; nothing was saved");
        // Keeps the composition target reachable until the wait ends, so the staged tree stays on
        // screen while frames are checked.
        GC.KeepAlive(target);

        await WritePngAsync(await got.Task, width, height, path);
    }

    /// <summary>
    /// Copies a captured frame to memory the CPU can read and returns the visual's pixels from inside
    /// the marker frame. Returns null when the frame is too small or the marker colour doesn't show
    /// all around the visual: the next frame is taken then.
    /// </summary>
    static unsafe byte[]? Read(Graphics g, Direct3D11CaptureFrame frame, int width, int height)
    {
        var access = frame.Surface.As<IDirect3DDxgiInterfaceAccess>();
        using var source = new ID3D11Texture2D(access.GetInterface(typeof(ID3D11Texture2D).GUID));
        var description = source.Description;
        // The captured texture cannot be mapped by the CPU, so it is copied into a staging texture
        // with the same size and format that can be read.
        description.Usage = ResourceUsage.Staging;
        description.BindFlags = BindFlags.None;
        description.CPUAccessFlags = CpuAccessFlags.Read;
        description.MiscFlags = ResourceOptionFlags.None;

        using var staging = g.D3D.CreateTexture2D(in description);
        var context = g.D3D.ImmediateContext;
        context.CopyResource(staging, source);

        var map = context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            // The frame has to hold the visual and the marker frame around it.
            if (description.Width < width + (2 * Border) || description.Height < height + (2 * Border)) return null;
            var basePtr = (byte*)map.DataPointer;
            bool IsSentinel(int x, int y)
            {
                // RowPitch can exceed width × 4 because rows may be padded, so each row is
                // addressed by pitch; the long cast keeps y × pitch from overflowing int on tall
                // frames.
                var p = basePtr + (y * (long)map.RowPitch) + (x * 4);
                // A tolerance of under 6 per channel lets a marker pixel still match after small
                // colour shifts in the captured frame.
                return Math.Abs(p[0] - Sentinel.B) < 6 && Math.Abs(p[1] - Sentinel.G) < 6 && Math.Abs(p[2] - Sentinel.R) < 6;
            }
            const int Span = 2 * Border;
            var right = width + Span - 1;
            var bottom = height + Span - 1;
            // Edges are sampled halfway into the 4-pixel border, at offset 2 from the outside, so
            // a pixel at the seam with the visual or the window edge is never tested.
            const int At = Border / 2;
            for (var x = 0; x <= right; x++)                                     // top and bottom edges of the frame
                if (!IsSentinel(x, At) || !IsSentinel(x, bottom - At)) return null;
            for (var y = 0; y <= bottom; y++)                                    // left and right edges of the frame
                if (!IsSentinel(At, y) || !IsSentinel(right - At, y)) return null;

            // Rows are packed tightly at width × 4 bytes, dropping the pitch padding, as
            // SetPixelData expects.
            var bytes = new byte[width * height * 4];
            for (var y = 0; y < height; y++)            // the frame's interior
                Marshal.Copy(map.DataPointer + ((y + Border) * (nint)map.RowPitch) + (Border * 4), bytes, y * width * 4, width * 4);
            return bytes;
        }
        finally { context.Unmap(staging, 0); }
    }

    public static async Task WritePngAsync(byte[] bgraPremultiplied, int width, int height, string path)
    {
        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream).AsTask();
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            (uint)width, (uint)height, 96, 96, bgraPremultiplied);
        await encoder.FlushAsync().AsTask();
        // After FlushAsync the stream position sits at the end, so it is rewound before reading
        // the encoded bytes.
        stream.Seek(0);
        var bytes = new byte[stream.Size];
        var reader = new DataReader(stream);
        try
        {
            await reader.LoadAsync((uint)stream.Size).AsTask();
            reader.ReadBytes(bytes);
        }
        finally { reader.Dispose(); }

        // GetFullPath gives a bare file name a directory, so GetDirectoryName does not return null
        // for it.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await File.WriteAllBytesAsync(path, bytes);
    }

    sealed class Stage : NativeWindow
    {
        public Stage(int w, int h) =>
            Create("Needle.RenderStage", Native.WS_EX_NOACTIVATE | Native.WS_EX_NOREDIRECTIONBITMAP | Native.WS_EX_TOOLWINDOW | Native.WS_EX_TOPMOST,
                Native.WS_POPUP, 0, 0, w, h, "Needle");
        /// <summary>
        /// Returning null leaves every message to default handling.
        /// </summary>
        protected override nint? OnMessage(uint msg, nint wParam, nint lParam) => null;
    }

    /// <summary>
    /// Posts continuations to a dispatcher queue. An exception from a posted step is logged with the
    /// first line of its stack trace, and the queue carries on.
    /// </summary>
    public sealed class QueueContext(Windows.System.DispatcherQueue queue) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => queue.TryEnqueue(() =>
        {
            var mark = UiStalls.Begin();
            try { d(state); }
            catch (Exception e) { Log.Error("ui: an async step failed (carried on): " + e.StackTrace?.Split('\n').FirstOrDefault()?.Trim(), e); }
            finally { UiStalls.End(mark, static s => UiStalls.StepName(s!), state); }
        });
        /// <summary>
        /// The context holds no state of its own besides the queue, so one instance is shared
        /// instead of copied.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;
    }
}
