// Stand-in for Vortice.WIC (not served here): only the types, members and values the program calls.
// It decodes nothing: a picture comes out 0 x 0 and nothing throws.
using Vortice.Mathematics;

namespace Vortice.WIC;

public class IWICImagingFactory : StandIn
{
	public IWICImagingFactory() : base(0) { }

	public IWICImagingFactory(nint nativePointer) : base(nativePointer) { }

	public IWICBitmapDecoder CreateDecoderFromStream(Stream stream, DecodeOptions metadataOptions) => Make<IWICBitmapDecoder>();
	public IWICFormatConverter CreateFormatConverter() => Make<IWICFormatConverter>();
}

public class IWICBitmapDecoder(nint nativePointer) : StandIn(nativePointer)
{
	public IWICBitmapFrameDecode GetFrame(uint index) => Make<IWICBitmapFrameDecode>();
}

public class IWICBitmapSource(nint nativePointer) : StandIn(nativePointer)
{
	public SizeI Size => default;
	public void CopyPixels(uint stride, byte[] buffer) { }
}

public class IWICBitmapFrameDecode(nint nativePointer) : IWICBitmapSource(nativePointer);

public class IWICPalette(nint nativePointer) : StandIn(nativePointer);

public class IWICFormatConverter(nint nativePointer) : IWICBitmapSource(nativePointer)
{
	public void Initialize(IWICBitmapSource source, Guid destinationFormat, BitmapDitherType dither, IWICPalette? palette, double alphaThresholdPercent, BitmapPaletteType paletteTranslate) { }
}

public static class PixelFormat
{
	public static readonly Guid Format32bppRGBA = new("f5c7ad2d-6a8d-43dd-a7a8-a29935261ae9");
}

public enum DecodeOptions { CacheOnDemand = 0 }
public enum BitmapDitherType { None = 0 }
public enum BitmapPaletteType { Custom = 0 }
