using System;
using System.Collections.Generic;
using System.Linq;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Needle.Rendering;

/// <summary>
/// The D2D bitmap behind each artwork.  These are kept, newest first,
/// up to a fixed number: a cover repainted every frame then comes from
/// what is already on the GPU rather than uploading its pixels again.
///
/// A bitmap made from one device cannot be drawn on another, and stays
/// with it until it is released.  The cache therefore remembers which
/// device owns each one, and is told when a device lets go of what it
/// owned.
///
/// The artworks are the owner's, and outlive this.  Each bitmap knows
/// which one it belongs to and is thrown away with it.
/// </summary>
public static class CoverBitmaps
{
	public const int Kept = 4;

	/// <summary>
	/// How much may be kept between the covers.
	/// </summary>
	public const long KeptPixels = 12_000_000L;

	static readonly List<Entry> kept = new();

	public static int Uploads { get; private set; }
	public static int Count { get { lock (kept) return kept.Count; } }

	public static ID2D1Bitmap1 For(ID2D1DeviceContext ctx, Artwork art)
	{
		var device = ctx.Device;
		var key = device.NativePointer;

		lock (kept)
		{
			// Entries whose artwork has been collected are released first, so they neither match
			// nor count against the limits.
			DropGone();

			// Only a bitmap from this same device can be drawn here; a cover cached on another
			// device misses and is uploaded again.
			var hit = kept.FindIndex(e => e.Device == key && e.Holds(art));
			if (hit >= 0)
			{
				var e = kept[hit];
				kept.RemoveAt(hit);
				kept.Add(e);          // newest last
				// On a hit the device reference is released here; on a miss it is kept in the new
				// entry as its Owner, released with the bitmap.
				device.Dispose();     // the reference we were handed is not needed
				return e.Bitmap;
			}
		}

		// The upload runs outside the lock, so two callers missing on the same artwork can each
		// add an entry for it.
		var bitmap = Upload(ctx, art);

		lock (kept)
		{
			Uploads++;

			kept.Add(new Entry(key, device, new WeakReference<Artwork>(art),
				(long)art.Width * art.Height, bitmap));

			var total = kept.Sum(e => e.Pixels);
			// At least one entry always stays, so a single cover larger than KeptPixels is still
			// cached. With 4000x3000 covers, two make 24,000,000 pixels and the older one goes.
			while (kept.Count > 1 && (kept.Count > Kept || total > KeptPixels))
			{
				var e = kept[0];
				kept.RemoveAt(0);
				total -= e.Pixels;
				Release(e);
			}
		}

		return bitmap;
	}

	/// <summary>A device has let go of everything it owned.</summary>
	public static void Forget(ID2D1Device device)
	{
		lock (kept)
			foreach (var e in kept.Where(e => e.Device == device.NativePointer).ToList())
			{
				kept.Remove(e);
				Release(e);
			}
	}

	/// <remarks>
	/// Must be called with the cache locked.
	/// </remarks>
	static void DropGone()
	{
		// Walking backwards keeps the indices still to visit valid after RemoveAt.
		for (var i = kept.Count - 1; i >= 0; i--)
			if (kept[i].Gone)
			{
				Release(kept[i]);
				kept.RemoveAt(i);
			}
	}

	static void Release(Entry e)
	{
		e.Bitmap.Dispose();
		e.Owner.Dispose();
	}

	public static unsafe ID2D1Bitmap1 Upload(ID2D1DeviceContext ctx, Artwork art)
	{
		var format = new Vortice.DCommon.PixelFormat(
			Vortice.DXGI.Format.B8G8R8A8_UNorm,
			Vortice.DCommon.AlphaMode.Premultiplied);

		// The pixels are pinned only while CreateBitmap copies them; the stride assumes four bytes
		// a pixel with no row padding.
		fixed (byte* px = art.Pixels)
			return ctx.CreateBitmap(
				new SizeI(art.Width, art.Height),
				(nint)px,
				(uint)(art.Width * 4),
				new BitmapProperties1(format, 96, 96, BitmapOptions.None));
	}

	sealed record Entry(
		nint Device,
		ID2D1Device Owner,
		WeakReference<Artwork> Art,
		long Pixels,
		ID2D1Bitmap1 Bitmap)
	{
		public bool Holds(Artwork art) => Art.TryGetTarget(out var a) && ReferenceEquals(a, art);
		public bool Gone => !Art.TryGetTarget(out _);
	}
}
