// Replacement for Vortice.WIC (not served here) that hands on to DirectNAot: only the types, members and values the
// program calls, each forwarding to the real WIC object whose pointer it holds. A failed call throws.
using System.Runtime.CompilerServices;
using Vortice.Mathematics;
using DW = DirectN;

namespace Vortice.WIC;

public class IWICImagingFactory : StandIn
{
	// As Vortice does: a new WIC imaging factory, created in-process.
	public IWICImagingFactory() : base(Create()) { }

	static nint Create()
	{
		DW.Functions.CoCreateInstance(DW.Constants.CLSID_WICImagingFactory, 0, DW.CLSCTX.CLSCTX_INPROC_SERVER, typeof(DW.IWICImagingFactory).GUID, out nint factory).ThrowOnError();
		return factory;
	}

	// The stream's bytes (from its position on) go into a memory IStream of their own, which the decoder
	// keeps alive for as long as it reads: the managed stream may be closed once this returns.
	public unsafe IWICBitmapDecoder CreateDecoderFromStream(Stream stream, DecodeOptions metadataOptions)
	{
		using var bytes = new MemoryStream();
		stream.CopyTo(bytes);
		DW.IStream native;
		fixed (byte* p = bytes.GetBuffer()) native = DW.Functions.SHCreateMemStream((nint)p, (uint)bytes.Length);
		// No preferred vendor (a null GUID pointer). The decoder holds the stream with a reference of its own, so
		// DirectNAot's goes now rather than at a later collection.
		var hr = Real<DW.IWICImagingFactory>().CreateDecoderFromStream(native, in Unsafe.NullRef<Guid>(), (DW.WICDecodeOptions)metadataOptions, out var decoder);
		((object)native as System.Runtime.InteropServices.Marshalling.ComObject)?.FinalRelease();
		hr.ThrowOnError();
		return Wrap<IWICBitmapDecoder, DW.IWICBitmapDecoder>(decoder);
	}

	public IWICFormatConverter CreateFormatConverter()
	{
		Real<DW.IWICImagingFactory>().CreateFormatConverter(out var converter).ThrowOnError();
		return Wrap<IWICFormatConverter, DW.IWICFormatConverter>(converter);
	}
}

public class IWICBitmapDecoder(nint nativePointer) : StandIn(nativePointer)
{
	public IWICBitmapFrameDecode GetFrame(uint index)
	{
		Real<DW.IWICBitmapDecoder>().GetFrame(index, out var frame).ThrowOnError();
		return Wrap<IWICBitmapFrameDecode, DW.IWICBitmapFrameDecode>(frame);
	}
}

public class IWICBitmapSource(nint nativePointer) : StandIn(nativePointer)
{
	public SizeI Size
	{
		get
		{
			Real<DW.IWICBitmapSource>().GetSize(out uint width, out uint height).ThrowOnError();
			return new SizeI((int)width, (int)height);
		}
	}

	// The whole picture (no rectangle), rows stride bytes apart.
	public unsafe void CopyPixels(uint stride, byte[] buffer)
	{
		fixed (byte* p = buffer) Real<DW.IWICBitmapSource>().CopyPixels(0, stride, (uint)buffer.Length, (nint)p).ThrowOnError();
	}
}

public class IWICBitmapFrameDecode(nint nativePointer) : IWICBitmapSource(nativePointer);

public class IWICPalette(nint nativePointer) : StandIn(nativePointer);

public class IWICFormatConverter(nint nativePointer) : IWICBitmapSource(nativePointer)
{
	public void Initialize(IWICBitmapSource source, Guid destinationFormat, BitmapDitherType dither, IWICPalette? palette, double alphaThresholdPercent, BitmapPaletteType paletteTranslate) =>
		Real<DW.IWICFormatConverter>().Initialize(source.Real<DW.IWICBitmapSource>(), destinationFormat, (DW.WICBitmapDitherType)dither,
			palette?.Real<DW.IWICPalette>(), alphaThresholdPercent, (DW.WICBitmapPaletteType)paletteTranslate).ThrowOnError();
}

public static class PixelFormat
{
	public static readonly Guid Format32bppRGBA = DW.Constants.GUID_WICPixelFormat32bppRGBA;
}

public enum DecodeOptions { CacheOnDemand = 0 }
public enum BitmapDitherType { None = 0 }
public enum BitmapPaletteType { Custom = 0 }
