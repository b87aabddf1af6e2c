using System.Runtime.InteropServices.WindowsRuntime;
using Needle.Mirror;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace Needle.Platform.Camera;

/// <summary>
/// The mirror's camera: the first colour camera, opened with Windows' MediaCapture in the format that best covers
/// the circle (<see cref="CameraFormats"/>), its frames scaled down to the circle and handed on as BGRA rows.
/// Frames arrive on the capture's thread; only the latest is kept, for the UI to take.
/// </summary>
public sealed class MirrorCamera : IDisposable
{
	readonly object gate = new();
	MediaCapture? capture;
	MediaFrameReader? reader;
	byte[]? latest;
	(int Width, int Height) size;
	bool waiting, disposed;

	/// <summary>A frame waits to be taken; raised off the UI thread, once until it is taken.</summary>
	public Action? Arrived { get; set; }

	/// <summary>The camera failed while streaming, with the trouble that stands for and why; off the UI
	/// thread.</summary>
	public Action<MirrorTrouble, string>? Failed { get; set; }

	/// <summary>Opens the camera for a circle <paramref name="circlePx"/> pixels across and starts its frames;
	/// null once they flow, else the failed opening.</summary>
	public async Task<CameraOpening?> StartAsync(int circlePx)
	{
		try
		{
			var groups = await MediaFrameSourceGroup.FindAllAsync();
			// A colour source, so a webcam rather than an infrared or depth sensor.
			var group = groups.FirstOrDefault(g => g.SourceInfos.Any(i => i.SourceKind == MediaFrameSourceKind.Color));
			if (group is null) return new(this, MirrorTrouble.NoCamera, "no colour camera");
			capture = new MediaCapture();
			await capture.InitializeAsync(new MediaCaptureInitializationSettings
			{
				SourceGroup = group,
				SharingMode = MediaCaptureSharingMode.ExclusiveControl,
				StreamingCaptureMode = StreamingCaptureMode.Video,
				// Frames in memory, so each comes as a bitmap whose pixels can be copied out.
				MemoryPreference = MediaCaptureMemoryPreference.Cpu,
			});
			var source = capture.FrameSources.Values.First(s => s.Info.SourceKind == MediaFrameSourceKind.Color);
			var formats = source.SupportedFormats.ToList();
			var pick = CameraFormats.Pick(formats.Select(f => new CameraFormat((int)f.VideoFormat.Width, (int)f.VideoFormat.Height,
				f.Subtype, f.FrameRate.Denominator == 0 ? 0 : (double)f.FrameRate.Numerator / f.FrameRate.Denominator)).ToList(), circlePx);
			if (pick >= 0) await source.SetFormatAsync(formats[pick]);
			var (width, height) = CameraFormats.OutputSize((int)source.CurrentFormat.VideoFormat.Width,
				(int)source.CurrentFormat.VideoFormat.Height, circlePx);
			// The reader turns each frame to BGRA at the circle's size, which is what the mirror's picture draws.
			reader = await capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8,
				new BitmapSize { Width = (uint)width, Height = (uint)height });
			reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
			reader.FrameArrived += (r, _) => Arrive(r);
			capture.Failed += (_, e) => Failed?.Invoke(CameraErrors.Classify(e.Code, false), e.Message);
			var status = await reader.StartAsync();
			if (status == MediaFrameReaderStartStatus.Success) return null;
			return new(this, status is MediaFrameReaderStartStatus.DeviceNotAvailable or MediaFrameReaderStartStatus.ExclusiveControlNotAvailable
				? MirrorTrouble.Busy : MirrorTrouble.Failed, status.ToString());
		}
		catch (Exception e)
		{
			// Refused access comes as UnauthorizedAccessException, a busy or missing camera as its HRESULT.
			return new(this, CameraErrors.Classify((uint)e.HResult, true), e.Message);
		}
	}

	/// <summary>The latest frame copied out; a frame already waiting is only replaced.</summary>
	void Arrive(MediaFrameReader r)
	{
		using var frame = r.TryAcquireLatestFrame();
		if (frame?.VideoMediaFrame?.SoftwareBitmap is not { } bitmap) return;
		lock (gate)
		{
			if (disposed) return;
			var bytes = bitmap.PixelWidth * bitmap.PixelHeight * 4;
			if (latest?.Length != bytes) latest = new byte[bytes];
			bitmap.CopyToBuffer(latest.AsBuffer());
			size = (bitmap.PixelWidth, bitmap.PixelHeight);
			if (waiting) return;
			waiting = true;
		}
		Arrived?.Invoke();
	}

	/// <summary>Hands the latest frame to <paramref name="draw"/> as pixels, width, height and stride, while it
	/// is held still.</summary>
	public unsafe void Take(Action<nint, int, int, int> draw)
	{
		lock (gate)
		{
			waiting = false;
			if (latest is null) return;
			fixed (byte* pixels = latest) draw((nint)pixels, size.Width, size.Height, size.Width * 4);
		}
	}

	public void Dispose()
	{
		lock (gate) disposed = true;
		Arrived = null;
		Failed = null;
		// The reader stops before the capture goes, which lets the camera go with it.
		reader?.Dispose();
		capture?.Dispose();
	}
}
