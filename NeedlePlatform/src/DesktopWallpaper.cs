using System.Runtime.InteropServices;
using Microsoft.Win32;
using Needle.Wallpapers;

namespace Needle.Platform;

/// <summary>The desktop's wallpaper through Windows' IDesktopWallpaper: per-monitor pictures, their position, the span.</summary>
public sealed class DesktopWallpaper : IDesktop, IWallpaperPosition
{
	const int DSS_SLIDESHOW = 2;
	static readonly TimeSpan EchoWindow = TimeSpan.FromSeconds(5);
	static DateTime repainted;

	/// <summary>The picture Needle itself set last, so a sample of it can stand for Windows' copy.</summary>
	public static OwnWallpaperSet? OwnSet { get; set; }

	public IReadOnlyList<string> Monitors
	{
		get
		{
			var all = new List<string>();
			Use(d =>
			{
				if (d.GetMonitorDevicePathCount(out var n) < 0) return;
				for (uint i = 0; i < n; i++)
					if (d.GetMonitorDevicePathAt(i, out var id) >= 0 && id is not null) all.Add(id);
			});
			return all;
		}
	}

	public string Wallpaper(string? monitor = null)
	{
		string? path = null;
		Use(d => d.GetWallpaper(monitor, out path));
		return path ?? "";
	}

	public void Set(string file, string? monitor = null)
	{
		int hr = 0;
		if (!Use(d => hr = d.SetWallpaper(monitor, file)) || hr < 0)
			throw new InvalidOperationException($"the wallpaper wasn't set (0x{hr:X8})");
	}

	/// <summary>The picture Windows last recorded for the desktop.</summary>
	public string Recorded
	{
		get
		{
			using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
			return key?.GetValue("WallPaper") as string ?? "";
		}
	}

	public WallpaperPosition Position
	{
		get
		{
			int position = (int)WallpaperPosition.Fill;
			Use(d => { if (d.GetPosition(out var p) >= 0) position = p; });
			return (WallpaperPosition)position;
		}
		set => Use(d => d.SetPosition((int)value));
	}

	/// <summary>A picture Windows places, not a slide show or a plain colour.</summary>
	public bool PlainPicture
	{
		get
		{
			bool slideshow = false;
			Use(d => slideshow = d.GetStatus(out var s) >= 0 && (s & DSS_SLIDESHOW) != 0);
			return !slideshow && Wallpaper().Length > 0;
		}
	}

	/// <summary>The monitors Windows places pictures on, with their bounds.</summary>
	public IEnumerable<WallpaperMonitor> Placed()
	{
		var placed = new List<WallpaperMonitor>();
		Use(d =>
		{
			foreach (var id in Monitors)
				if (d.GetMonitorRECT(id, out var r) >= 0) placed.Add(new WallpaperMonitor(id, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top));
		});
		return placed;
	}

	/// <summary>Each monitor's bounds and picture, and whether one picture spans them; null when Windows doesn't answer.</summary>
	public static WallpaperLayout? Layout()
	{
		WallpaperLayout? layout = null;
		Use(d =>
		{
			if (d.GetMonitorDevicePathCount(out var n) < 0) return;
			var monitors = new List<(Native.RECT Monitor, string Path)>();
			for (uint i = 0; i < n; i++)
				if (d.GetMonitorDevicePathAt(i, out var id) >= 0 && id is not null && d.GetMonitorRECT(id, out var r) >= 0)
					monitors.Add((r, d.GetWallpaper(id, out var path) >= 0 ? path ?? "" : ""));
			layout = new WallpaperLayout(monitors, d.GetPosition(out var p) >= 0 && p == (int)WallpaperPosition.Span);
		});
		return layout;
	}

	public static bool Spanned() => Layout()?.Span ?? false;

	/// <summary>The picture on the monitor with these bounds: the spanned one, the monitor's own, or a lone monitor's.</summary>
	public static string Path(Native.RECT bounds)
	{
		if (Layout() is not { } layout) return "";
		if (layout.Span) return layout.Monitors.Select(m => m.Path).FirstOrDefault(p => p.Length > 0) ?? "";
		foreach (var (monitor, path) in layout.Monitors)
			if (monitor.Left == bounds.Left && monitor.Top == bounds.Top && monitor.Right == bounds.Right && monitor.Bottom == bounds.Bottom)
				return path;
		return layout.Monitors.Count == 1 ? layout.Monitors[0].Path : "";
	}

	/// <summary>Sets each stepped-aside monitor's picture again, so Explorer paints it afresh; the change that comes back is <see cref="RepaintEcho"/>.</summary>
	public static void Repaint(IReadOnlyList<Native.RECT> stepped)
	{
		Use(d =>
		{
			if (d.GetMonitorDevicePathCount(out var n) < 0) return;
			for (uint i = 0; i < n; i++)
			{
				if (d.GetMonitorDevicePathAt(i, out var id) < 0 || id is null || d.GetMonitorRECT(id, out var r) < 0) continue;
				if (!stepped.Any(s => s.Left == r.Left && s.Top == r.Top && s.Right == r.Right && s.Bottom == r.Bottom)) continue;
				if (d.GetWallpaper(id, out var path) >= 0 && path is { Length: > 0 })
				{
					repainted = DateTime.UtcNow;
					d.SetWallpaper(id, path);
				}
			}
		});
	}

	/// <summary>Whether the wallpaper change just heard is the echo of Needle's own repaint; answers yes once.</summary>
	public static bool RepaintEcho()
	{
		bool echo = DateTime.UtcNow - repainted < EchoWindow;
		repainted = default;
		return echo;
	}

	/// <summary>Runs <paramref name="step"/> on a fresh IDesktopWallpaper; false when Windows has none to give.</summary>
	static bool Use(Action<IDesktopWallpaperCom> step)
	{
		IDesktopWallpaperCom? d = null;
		try
		{
			d = (IDesktopWallpaperCom)new DesktopWallpaperClass();
			step(d);
			return true;
		}
		catch (COMException) { return false; }
		finally { if (d is not null) Marshal.ReleaseComObject(d); }
	}

	[ComImport, Guid("C2CF3110-460E-4FC1-B9D0-8A1C0C9CC4BD")]
	class DesktopWallpaperClass;

	[ComImport, Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IDesktopWallpaperCom
	{
		[PreserveSig] int SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string? monitor, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);
		[PreserveSig] int GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string? monitor, [MarshalAs(UnmanagedType.LPWStr)] out string? wallpaper);
		[PreserveSig] int GetMonitorDevicePathAt(uint index, [MarshalAs(UnmanagedType.LPWStr)] out string? monitor);
		[PreserveSig] int GetMonitorDevicePathCount(out uint count);
		[PreserveSig] int GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string monitor, out Native.RECT rect);
		[PreserveSig] int SetBackgroundColor(uint color);
		[PreserveSig] int GetBackgroundColor(out uint color);
		[PreserveSig] int SetPosition(int position);
		[PreserveSig] int GetPosition(out int position);
		[PreserveSig] int SetSlideshow(nint items);
		[PreserveSig] int GetSlideshow(out nint items);
		[PreserveSig] int SetSlideshowOptions(int options, uint tick);
		[PreserveSig] int GetSlideshowOptions(out int options, out uint tick);
		[PreserveSig] int AdvanceSlideshow([MarshalAs(UnmanagedType.LPWStr)] string? monitor, int direction);
		[PreserveSig] int GetStatus(out int state);
		[PreserveSig] int Enable([MarshalAs(UnmanagedType.Bool)] bool enable);
	}
}

/// <summary>Each monitor's bounds with the picture on it, and whether one picture spans them all.</summary>
public sealed record WallpaperLayout(IReadOnlyList<(Native.RECT Monitor, string Path)> Monitors, bool Span);
