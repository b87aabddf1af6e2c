// Stand-in for Vortice.DirectWrite (not served here): only the types, members and values the program calls.
// It lays out nothing: metrics are zero, collections are empty, and nothing throws.
using SharpGen.Runtime;

namespace Vortice.DirectWrite;

public static class DWrite
{
	public static T DWriteCreateFactory<T>() where T : IDWriteFactory => StandIn.Make<T>();
}

public class IDWriteFactory(nint nativePointer) : StandIn(nativePointer)
{
	public IDWriteTextFormat CreateTextFormat(string fontFamilyName, IDWriteFontCollection? fontCollection, FontWeight fontWeight, FontStyle fontStyle, FontStretch fontStretch, float fontSize, string localeName = "") => Make<IDWriteTextFormat>();
	public IDWriteTextLayout CreateTextLayout(string text, IDWriteTextFormat textFormat, float maxWidth, float maxHeight) => Make<IDWriteTextLayout>();
	public IDWriteTypography CreateTypography() => Make<IDWriteTypography>();
	public IDWriteInlineObject CreateEllipsisTrimmingSign(IDWriteTextFormat textFormat) => Make<IDWriteInlineObject>();
	public IDWriteFontFile CreateFontFileReference(string filePath) => Make<IDWriteFontFile>();
}

public class IDWriteFactory3(nint nativePointer) : IDWriteFactory(nativePointer)
{
	public IDWriteFontCollection1 CreateFontCollectionFromFontSet(IDWriteFontSet fontSet) => Make<IDWriteFontCollection1>();
}

public class IDWriteFactory5(nint nativePointer) : IDWriteFactory3(nativePointer)
{
	public IDWriteFontSetBuilder1 CreateFontSetBuilder() => Make<IDWriteFontSetBuilder1>();
}

public class IDWriteFontFile(nint nativePointer) : StandIn(nativePointer);

public class IDWriteFontSet(nint nativePointer) : StandIn(nativePointer);

public class IDWriteFontSetBuilder(nint nativePointer) : StandIn(nativePointer)
{
	public IDWriteFontSet CreateFontSet() => Make<IDWriteFontSet>();
}

public class IDWriteFontSetBuilder1(nint nativePointer) : IDWriteFontSetBuilder(nativePointer)
{
	public void AddFontFile(IDWriteFontFile fontFile) { }
}

public class IDWriteFontCollection(nint nativePointer) : StandIn(nativePointer)
{
	public uint FontFamilyCount => 0;
}

public class IDWriteFontCollection1(nint nativePointer) : IDWriteFontCollection(nativePointer)
{
	public IDWriteFontFamily1 GetFontFamily(uint index) => Make<IDWriteFontFamily1>();
}

public class IDWriteFontFamily(nint nativePointer) : StandIn(nativePointer)
{
	public IDWriteLocalizedStrings FamilyNames => Make<IDWriteLocalizedStrings>();
}

public class IDWriteFontFamily1(nint nativePointer) : IDWriteFontFamily(nativePointer);

public class IDWriteLocalizedStrings(nint nativePointer) : StandIn(nativePointer)
{
	public bool FindLocaleName(string localeName, out uint index)
	{
		index = 0;
		return false;
	}

	public string GetString(uint index) => string.Empty;
}

public class IDWriteInlineObject(nint nativePointer) : StandIn(nativePointer);

public class IDWriteTypography(nint nativePointer) : StandIn(nativePointer)
{
	public void AddFontFeature(FontFeature fontFeature) { }
}

public class IDWriteTextFormat(nint nativePointer) : StandIn(nativePointer)
{
	public TextAlignment TextAlignment { get; set; }
	public ParagraphAlignment ParagraphAlignment { get; set; }
	public WordWrapping WordWrapping { get; set; }
	public void SetTrimming(Trimming trimmingOptions, IDWriteInlineObject? trimmingSign) { }
}

public class IDWriteTextLayout(nint nativePointer) : IDWriteTextFormat(nativePointer)
{
	public float MaxWidth { get; set; }
	public float MaxHeight { get; set; }
	public TextMetrics Metrics => default;
	public OverhangMetrics OverhangMetrics => default;

	public void GetLineMetrics(LineMetrics[] lineMetrics, out uint actualLineCount) => actualLineCount = 0;

	public void HitTestTextPosition(uint textPosition, bool isTrailingHit, out float pointX, out float pointY, out HitTestMetrics hitTestMetrics)
	{
		pointX = 0;
		pointY = 0;
		hitTestMetrics = default;
	}

	public void SetFontWeight(FontWeight fontWeight, TextRange textRange) { }
	public void SetFontFamilyName(string fontFamilyName, TextRange textRange) { }
	public void SetTypography(IDWriteTypography typography, TextRange textRange) { }
	public void SetDrawingEffect(ComObject drawingEffect, TextRange textRange) { }
}

public class IDWriteTextLayout1(nint nativePointer) : IDWriteTextLayout(nativePointer)
{
	public void SetCharacterSpacing(float leadingSpacing, float trailingSpacing, float minimumAdvanceWidth, TextRange textRange) { }
}

public class IDWriteTextLayout4(nint nativePointer) : IDWriteTextLayout1(nativePointer)
{
	public AutomaticFontAxes AutomaticFontAxes { get; set; }
}

public struct TextRange(uint startPosition, uint length)
{
	public uint StartPosition = startPosition;
	public uint Length = length;
}

public struct TextMetrics
{
	public float Width;
	public float WidthIncludingTrailingWhitespace;
	public float Height;
}

public struct OverhangMetrics
{
	public float Left;
	public float Top;
	public float Right;
	public float Bottom;
}

public struct LineMetrics
{
	public float Baseline;
}

public struct HitTestMetrics
{
	public float Height;
}

public struct Trimming
{
	public TrimmingGranularity Granularity;
}

public struct FontFeature
{
	public FontFeatureTag NameTag;
	public uint Parameter;
}

public enum FontWeight { Normal = 400 }
public enum FontStyle { Normal = 0, Italic = 2 }
public enum FontStretch { Condensed = 3, Normal = 5 }
public enum TextAlignment { Leading = 0, Trailing = 1, Center = 2 }
public enum ParagraphAlignment { Center = 2 }
public enum WordWrapping { Wrap = 0, NoWrap = 1 }
public enum TrimmingGranularity { Character = 1 }
public enum FontFeatureTag { TabularFigures = 0x6d756e74 }
public enum AutomaticFontAxes { OpticalSize = 1 }
