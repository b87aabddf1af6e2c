// Replacement for Vortice.DirectWrite (not served here) that hands on to DirectNAot: only the types, members and
// values the program calls, each forwarding to the real DirectWrite object whose pointer it holds. A failed call throws.
using System.Runtime.InteropServices;
using DirectN.Extensions.Utilities;
using SharpGen.Runtime;
using DW = DirectN;

namespace Vortice.DirectWrite;

public static class DWrite
{
	// A shared factory, asked for under T's own interface.
	public static T DWriteCreateFactory<T>() where T : IDWriteFactory
	{
		DW.Functions.DWriteCreateFactory(DW.DWRITE_FACTORY_TYPE.DWRITE_FACTORY_TYPE_SHARED, typeof(T).GUID, out nint factory).ThrowOnError();
		return StandIn.Wrap<T>(factory);
	}
}

[Guid("b859ee5a-d838-4b5b-a2e8-1adc7d93db48")]
public class IDWriteFactory(nint nativePointer) : StandIn(nativePointer)
{
	public IDWriteTextFormat CreateTextFormat(string fontFamilyName, IDWriteFontCollection? fontCollection, FontWeight fontWeight, FontStyle fontStyle, FontStretch fontStretch, float fontSize, string localeName = "")
	{
		using Pwstr family = fontFamilyName, locale = localeName;
		Real<DW.IDWriteFactory>().CreateTextFormat(family, fontCollection?.Real<DW.IDWriteFontCollection>(), (DW.DWRITE_FONT_WEIGHT)fontWeight,
			(DW.DWRITE_FONT_STYLE)fontStyle, (DW.DWRITE_FONT_STRETCH)fontStretch, fontSize, locale, out var format).ThrowOnError();
		return Wrap<IDWriteTextFormat, DW.IDWriteTextFormat>(format);
	}

	public IDWriteTextLayout CreateTextLayout(string text, IDWriteTextFormat textFormat, float maxWidth, float maxHeight)
	{
		using Pwstr chars = text;
		Real<DW.IDWriteFactory>().CreateTextLayout(chars, (uint)text.Length, textFormat.Real<DW.IDWriteTextFormat>(), maxWidth, maxHeight, out var layout).ThrowOnError();
		return Wrap<IDWriteTextLayout, DW.IDWriteTextLayout>(layout);
	}

	public IDWriteTypography CreateTypography()
	{
		Real<DW.IDWriteFactory>().CreateTypography(out var typography).ThrowOnError();
		return Wrap<IDWriteTypography, DW.IDWriteTypography>(typography);
	}

	public IDWriteInlineObject CreateEllipsisTrimmingSign(IDWriteTextFormat textFormat)
	{
		Real<DW.IDWriteFactory>().CreateEllipsisTrimmingSign(textFormat.Real<DW.IDWriteTextFormat>(), out var sign).ThrowOnError();
		return Wrap<IDWriteInlineObject, DW.IDWriteInlineObject>(sign);
	}

	// No last-write time (0): DirectWrite reads it from the file.
	public IDWriteFontFile CreateFontFileReference(string filePath)
	{
		using Pwstr path = filePath;
		Real<DW.IDWriteFactory>().CreateFontFileReference(path, 0, out var file).ThrowOnError();
		return Wrap<IDWriteFontFile, DW.IDWriteFontFile>(file);
	}
}

public class IDWriteFactory3(nint nativePointer) : IDWriteFactory(nativePointer)
{
	public IDWriteFontCollection1 CreateFontCollectionFromFontSet(IDWriteFontSet fontSet)
	{
		Real<DW.IDWriteFactory3>().CreateFontCollectionFromFontSet(fontSet.Real<DW.IDWriteFontSet>(), out var collection).ThrowOnError();
		return Wrap<IDWriteFontCollection1, DW.IDWriteFontCollection1>(collection);
	}
}

[Guid("958db99a-be2a-4f09-af7d-65189803d1d3")]
public class IDWriteFactory5(nint nativePointer) : IDWriteFactory3(nativePointer)
{
	public IDWriteFontSetBuilder1 CreateFontSetBuilder()
	{
		Real<DW.IDWriteFactory5>().CreateFontSetBuilder(out DW.IDWriteFontSetBuilder1 builder).ThrowOnError();
		return Wrap<IDWriteFontSetBuilder1, DW.IDWriteFontSetBuilder1>(builder);
	}
}

public class IDWriteFontFile(nint nativePointer) : StandIn(nativePointer);

public class IDWriteFontSet(nint nativePointer) : StandIn(nativePointer);

public class IDWriteFontSetBuilder(nint nativePointer) : StandIn(nativePointer)
{
	public IDWriteFontSet CreateFontSet()
	{
		Real<DW.IDWriteFontSetBuilder>().CreateFontSet(out var set).ThrowOnError();
		return Wrap<IDWriteFontSet, DW.IDWriteFontSet>(set);
	}
}

public class IDWriteFontSetBuilder1(nint nativePointer) : IDWriteFontSetBuilder(nativePointer)
{
	public void AddFontFile(IDWriteFontFile fontFile) => Real<DW.IDWriteFontSetBuilder1>().AddFontFile(fontFile.Real<DW.IDWriteFontFile>()).ThrowOnError();
}

public class IDWriteFontCollection(nint nativePointer) : StandIn(nativePointer)
{
	public uint FontFamilyCount => Real<DW.IDWriteFontCollection>().GetFontFamilyCount();
}

public class IDWriteFontCollection1(nint nativePointer) : IDWriteFontCollection(nativePointer)
{
	public IDWriteFontFamily1 GetFontFamily(uint index)
	{
		Real<DW.IDWriteFontCollection1>().GetFontFamily(index, out DW.IDWriteFontFamily1 family).ThrowOnError();
		return Wrap<IDWriteFontFamily1, DW.IDWriteFontFamily1>(family);
	}
}

public class IDWriteFontFamily(nint nativePointer) : StandIn(nativePointer)
{
	public IDWriteLocalizedStrings FamilyNames
	{
		get
		{
			Real<DW.IDWriteFontFamily>().GetFamilyNames(out var names).ThrowOnError();
			return Wrap<IDWriteLocalizedStrings, DW.IDWriteLocalizedStrings>(names);
		}
	}
}

public class IDWriteFontFamily1(nint nativePointer) : IDWriteFontFamily(nativePointer);

public class IDWriteLocalizedStrings(nint nativePointer) : StandIn(nativePointer)
{
	// DirectWrite sets index to uint.MaxValue when the locale is not there.
	public bool FindLocaleName(string localeName, out uint index)
	{
		using Pwstr locale = localeName;
		Real<DW.IDWriteLocalizedStrings>().FindLocaleName(locale, out index, out var exists).ThrowOnError();
		return exists;
	}

	public unsafe string GetString(uint index)
	{
		var strings = Real<DW.IDWriteLocalizedStrings>();
		strings.GetStringLength(index, out uint length).ThrowOnError();
		// The length leaves out the terminating null, which the copy writes too.
		var chars = new char[length + 1];
		fixed (char* p = chars) strings.GetString(index, new DW.PWSTR(p), length + 1).ThrowOnError();
		return new string(chars, 0, (int)length);
	}
}

public class IDWriteInlineObject(nint nativePointer) : StandIn(nativePointer);

public class IDWriteTypography(nint nativePointer) : StandIn(nativePointer)
{
	public void AddFontFeature(FontFeature fontFeature) => Real<DW.IDWriteTypography>().AddFontFeature(
		new DW.DWRITE_FONT_FEATURE { nameTag = (DW.DWRITE_FONT_FEATURE_TAG)fontFeature.NameTag, parameter = fontFeature.Parameter }).ThrowOnError();
}

public class IDWriteTextFormat(nint nativePointer) : StandIn(nativePointer)
{
	public TextAlignment TextAlignment
	{
		set => Real<DW.IDWriteTextFormat>().SetTextAlignment((DW.DWRITE_TEXT_ALIGNMENT)value).ThrowOnError();
	}

	public ParagraphAlignment ParagraphAlignment
	{
		set => Real<DW.IDWriteTextFormat>().SetParagraphAlignment((DW.DWRITE_PARAGRAPH_ALIGNMENT)value).ThrowOnError();
	}

	public WordWrapping WordWrapping
	{
		set => Real<DW.IDWriteTextFormat>().SetWordWrapping((DW.DWRITE_WORD_WRAPPING)value).ThrowOnError();
	}

	/// <summary>
	/// Only the granularity goes across; the delimiter and its count stay 0, where Vortice's
	/// Trimming lets the caller set them.
	/// </summary>
	public void SetTrimming(Trimming trimmingOptions, IDWriteInlineObject? trimmingSign) => Real<DW.IDWriteTextFormat>().SetTrimming(
		new DW.DWRITE_TRIMMING { granularity = (DW.DWRITE_TRIMMING_GRANULARITY)trimmingOptions.Granularity }, trimmingSign?.Real<DW.IDWriteInlineObject>()).ThrowOnError();
}

public class IDWriteTextLayout(nint nativePointer) : IDWriteTextFormat(nativePointer)
{
	public float MaxWidth
	{
		get => Real<DW.IDWriteTextLayout>().GetMaxWidth();
		set => Real<DW.IDWriteTextLayout>().SetMaxWidth(value).ThrowOnError();
	}

	public float MaxHeight
	{
		get => Real<DW.IDWriteTextLayout>().GetMaxHeight();
		set => Real<DW.IDWriteTextLayout>().SetMaxHeight(value).ThrowOnError();
	}

	public TextMetrics Metrics
	{
		get
		{
			Real<DW.IDWriteTextLayout>().GetMetrics(out var m).ThrowOnError();
			// Vortice's TextMetrics also gives the left and top edges, the layout size and the
			// line count; this stub keeps only the two widths and the height.
			return new TextMetrics { Width = m.width, WidthIncludingTrailingWhitespace = m.widthIncludingTrailingWhitespace, Height = m.height };
		}
	}

	public OverhangMetrics OverhangMetrics
	{
		get
		{
			Real<DW.IDWriteTextLayout>().GetOverhangMetrics(out var m).ThrowOnError();
			return new OverhangMetrics { Left = m.left, Top = m.top, Right = m.right, Bottom = m.bottom };
		}
	}

	// Fills as many of lineMetrics as there are lines; with fewer slots than lines DirectWrite answers
	// "not sufficient buffer" and tells the count, which the callers (who read the first line) take as it is.
	public unsafe void GetLineMetrics(LineMetrics[] lineMetrics, out uint actualLineCount)
	{
		var lines = new DW.DWRITE_LINE_METRICS[lineMetrics.Length];
		fixed (DW.DWRITE_LINE_METRICS* p = lines)
		{
			var hr = Real<DW.IDWriteTextLayout>().GetLineMetrics((nint)p, (uint)lines.Length, out actualLineCount);
			if (hr != unchecked((int)0x8007007A)) hr.ThrowOnError();
		}
		// Only Baseline is copied out; Vortice's LineMetrics also carries lengths, height and a
		// trimmed flag, which this stub has no fields for.
		for (int i = 0; i < Math.Min(lines.Length, (int)actualLineCount); i++) lineMetrics[i].Baseline = lines[i].baseline;
	}

	public void HitTestTextPosition(uint textPosition, bool isTrailingHit, out float pointX, out float pointY, out HitTestMetrics hitTestMetrics)
	{
		Real<DW.IDWriteTextLayout>().HitTestTextPosition(textPosition, isTrailingHit, out pointX, out pointY, out var m).ThrowOnError();
		// Of the hit-test metrics only Height comes back here, where Vortice also fills in
		// position, length, box and flags.
		hitTestMetrics = new HitTestMetrics { Height = m.height };
	}

	public void SetFontWeight(FontWeight fontWeight, TextRange textRange) =>
		Real<DW.IDWriteTextLayout>().SetFontWeight((DW.DWRITE_FONT_WEIGHT)fontWeight, textRange.Real).ThrowOnError();

	public void SetFontFamilyName(string fontFamilyName, TextRange textRange)
	{
		using Pwstr family = fontFamilyName;
		Real<DW.IDWriteTextLayout>().SetFontFamilyName(family, textRange.Real).ThrowOnError();
	}

	public void SetTypography(IDWriteTypography typography, TextRange textRange) =>
		Real<DW.IDWriteTextLayout>().SetTypography(typography.Real<DW.IDWriteTypography>(), textRange.Real).ThrowOnError();

	// The effect (a Direct2D brush) goes across as its pointer; DirectWrite keeps its own reference.
	public void SetDrawingEffect(ComObject drawingEffect, TextRange textRange) =>
		Real<DW.IDWriteTextLayout>().SetDrawingEffect(Ptr(drawingEffect), textRange.Real).ThrowOnError();
}

[Guid("9064d822-80a7-465c-a986-df65f78b8feb")]
public class IDWriteTextLayout1(nint nativePointer) : IDWriteTextLayout(nativePointer)
{
	public void SetCharacterSpacing(float leadingSpacing, float trailingSpacing, float minimumAdvanceWidth, TextRange textRange) =>
		Real<DW.IDWriteTextLayout1>().SetCharacterSpacing(leadingSpacing, trailingSpacing, minimumAdvanceWidth, textRange.Real).ThrowOnError();
}

[Guid("05a9bf42-223f-4441-b5fb-8263685f55e9")]
public class IDWriteTextLayout4(nint nativePointer) : IDWriteTextLayout1(nativePointer)
{
	public AutomaticFontAxes AutomaticFontAxes
	{
		set => Real<DW.IDWriteTextLayout4>().SetAutomaticFontAxes((DW.DWRITE_AUTOMATIC_FONT_AXES)value).ThrowOnError();
	}
}

public struct TextRange(uint startPosition, uint length)
{
	public uint StartPosition = startPosition;
	public uint Length = length;

	internal readonly DW.DWRITE_TEXT_RANGE Real => new(StartPosition, Length);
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

/// <summary>
/// These enums hold only the members the program names, far fewer than Vortice's; any other value
/// still casts through to DirectWrite unchanged.
/// </summary>
public enum FontWeight { Normal = 400 }
public enum FontStyle { Normal = 0, Italic = 2 }
public enum FontStretch { Condensed = 3, Normal = 5 }
public enum TextAlignment { Leading = 0, Trailing = 1, Center = 2 }
public enum ParagraphAlignment { Center = 2 }
public enum WordWrapping { Wrap = 0, NoWrap = 1 }
public enum TrimmingGranularity { Character = 1 }
public enum FontFeatureTag { TabularFigures = 0x6d756e74 }
public enum AutomaticFontAxes { OpticalSize = 1 }
