using System.Runtime.InteropServices;

namespace Needle.Platform.Shell;

/// <summary>Pictures of files as Explorer draws them (IShellItemImageFactory): a thumbnail, or the file's icon.</summary>
public static class ShellFiles
{
	const int SIIGBF_BIGGERSIZEOK = 0x1, SIIGBF_ICONONLY = 0x4, SIIGBF_THUMBNAILONLY = 0x8;

	/// <summary>The file's picture fitting in <paramref name="size"/> pixels, as BGRA rows; the icon when there's no thumbnail and <paramref name="iconIfNone"/>. Null when neither can be had.</summary>
	public static (int Width, int Height, byte[] Pixels)? Picture(string path, int size, bool iconIfNone = true) =>
		Image(path, size, iconIfNone ? 0 : SIIGBF_THUMBNAILONLY);

	/// <summary>The icon of a file or shell item (such as shell:AppsFolder\aumid), <paramref name="size"/> square.</summary>
	internal static (int Width, int Height, byte[] Pixels)? Icon(string path, int size) => Image(path, size, SIIGBF_ICONONLY | SIIGBF_BIGGERSIZEOK);

	static (int Width, int Height, byte[] Pixels)? Image(string path, int size, int flags)
	{
		var iid = typeof(IShellItemImageFactory).GUID;
		if (Native.SHCreateItemFromParsingName(path, 0, in iid, out var made) < 0 || made is not IShellItemImageFactory factory) return null;
		try
		{
			if (factory.GetImage(new Native.SIZE { cx = size, cy = size }, flags, out var bitmap) < 0 || bitmap == 0) return null;
			try { return Native.BitmapPixels(bitmap); }
			finally { Native.DeleteObject(bitmap); }
		}
		finally { Marshal.ReleaseComObject(factory); }
	}

	[ComImport, Guid("BCC18B79-BA16-442F-80C4-8A59C30C463B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IShellItemImageFactory
	{
		[PreserveSig] int GetImage(Native.SIZE size, int flags, out nint bitmap);
	}
}
