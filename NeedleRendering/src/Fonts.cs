/*
 * Loads every .ttf file under the app's Assets/Fonts folder into a private DirectWrite font
 * collection and builds text formats and layouts against it. The constructor queries
 * IDWriteFactory5, builds a font set from the files, creates the collection and records each
 * family's en-us name, or its first name. Format maps a FontDesign to a family, IconFormat picks
 * one of two icon families, and Layout turns on automatic optical sizing where it is available.
 * Dispose releases the collection and the queried factory.
 */
using System.Collections.Generic;
using System.IO;
using Vortice;
using Vortice.DirectWrite;

namespace Needle.Rendering;

public sealed class Fonts : System.IDisposable
{
    private readonly IDWriteFactory5 factory;

    public Fonts(IDWriteFactory dwrite)
    {
        // The queried interface is owned and disposed by this class, while the caller keeps
        // ownership of dwrite.
        factory = dwrite.QueryInterface<IDWriteFactory5>();
        using var builder = factory.CreateFontSetBuilder();
        // Searches subfolders recursively, and Directory.EnumerateFiles throws if the folder does
        // not exist.
        foreach (string file in Directory.EnumerateFiles(Folder, "*.ttf", SearchOption.AllDirectories))
        {
            using var source = factory.CreateFontFileReference(file);
            builder.AddFontFile(source);
        }
        using var set = builder.CreateFontSet();
        Collection = factory.CreateFontCollectionFromFontSet(set);
        var families = new List<string>();
        for (uint i = 0; i < Collection.FontFamilyCount; i++)
        {
            using var family = Collection.GetFontFamily(i);
            using var names = family.FamilyNames;
            // When the family has no en-us name, index comes back as uint.MaxValue and the first
            // stored name is used instead.
            names.FindLocaleName("en-us", out uint index);
            families.Add(names.GetString(index == uint.MaxValue ? 0u : index));
        }
        Families = families;
    }

    public IDWriteFontCollection1 Collection { get; }
    public IReadOnlyList<string> Families { get; }
    public static string Folder => Path.Combine(System.AppContext.BaseDirectory, "Assets", "Fonts");

    public static string Family(FontDesign design) => design switch
    {
        FontDesign.Rounded => "Nunito",
        FontDesign.Serif => "Source Serif 4",
        FontDesign.Monospaced => "JetBrains Mono",
        FontDesign.Compressed => "Inter Tight",
        FontDesign.CompressedAlt => "Barlow",
        _ => "Inter",
    };

    /// <summary>
    /// Weight is cast numerically to FontWeight, so its values are read as DirectWrite weights.
    /// Only CompressedAlt requests a condensed stretch.
    /// </summary>
    public IDWriteTextFormat Format(float size, Weight weight = Weight.Regular, FontDesign design = FontDesign.Default, bool italic = false) =>
        factory.CreateTextFormat(Family(design), Collection, (FontWeight)weight,
            italic ? FontStyle.Italic : FontStyle.Normal,
            design == FontDesign.CompressedAlt ? FontStretch.Condensed : FontStretch.Normal, size, "en-us");

    /// <summary>
    /// Takes any family name in the collection, always upright and at normal stretch.
    /// </summary>
    public IDWriteTextFormat Format(string family, float size, Weight weight) =>
        factory.CreateTextFormat(family, Collection, (FontWeight)weight, FontStyle.Normal, FontStretch.Normal, size, "en-us");

    /// <summary>
    /// The returned layout belongs to the caller. The default 4000×1000 box is large enough that
    /// short labels will not wrap.
    /// </summary>
    public IDWriteTextLayout Layout(string text, IDWriteTextFormat format, float maxWidth = 4000, float maxHeight = 1000)
    {
        var layout = factory.CreateTextLayout(text, format, maxWidth, maxHeight);
        // The IDWriteTextLayout4 reference is released at the end of this scope, but the layout
        // itself is unaffected. When the interface is unavailable, the layout is returned without
        // optical sizing.
        using var axes = layout.QueryInterfaceOrNull<IDWriteTextLayout4>();
        if (axes is not null) axes.AutomaticFontAxes = AutomaticFontAxes.OpticalSize;
        return layout;
    }

    public IDWriteTextFormat IconFormat(float size, bool filled) => factory.CreateTextFormat(
        filled ? IconsFilled : IconsRegular, Collection, FontWeight.Normal, FontStyle.Normal, FontStretch.Normal, size, "en-us");

    public const string IconsFilled = "FluentSystemIcons-Filled";
    public const string IconsRegular = "FluentSystemIcons-Regular";

    /// <summary>
    /// Formats and layouts made earlier refer to this collection, so they should be finished with
    /// before Dispose.
    /// </summary>
    public void Dispose()
    {
        Collection.Dispose();
        factory.Dispose();
    }
}
