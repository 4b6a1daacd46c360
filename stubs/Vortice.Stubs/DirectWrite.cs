// Stand-in for the DirectWrite part (namespace Vortice.DirectWrite) of the Vortice.Direct2D1 3.8.3
// package, used on non-Windows builds only; Windows builds reference the real package.
//
// Written from the calls the application makes (FontManager in Jaltedex.Services, TextRenderer,
// StickerRenderer and FontResolver in Jaltedex.Core.Rendering). Only those types and members are
// declared, with the names, parameter types and return types the real 3.8.3 API has (UINT32 counts
// and indices are uint there), so the same caller code compiles against either.
//
// Behaviour: the factory, text formats and layouts construct; every font set and font collection —
// the system ones and those built from font files — is empty, so no font file is ever read and a
// family name is never found. A text layout measures as an empty box.

using SharpGen.Runtime;
using Vortice.Stubs;

namespace Vortice.DirectWrite;

// ---------------------------------------------------------------------------------------------
// Entry point
// ---------------------------------------------------------------------------------------------

public static class DWrite
{
    /// <summary>Creates a (stand-in) DirectWrite factory of the requested interface.</summary>
    public static T DWriteCreateFactory<T>(FactoryType factoryType = FactoryType.Shared)
        where T : IDWriteFactory
        => (T)Activator.CreateInstance(typeof(T), nonPublic: true)!;
}

// ---------------------------------------------------------------------------------------------
// Enumerations and structures
// ---------------------------------------------------------------------------------------------

public enum FactoryType
{
    Shared = 0,
    Isolated = 1,
}

public enum FontWeight
{
    Regular = 400,
    Bold = 700,
}

public enum FontStyle
{
    Normal = 0,
    Oblique = 1,
    Italic = 2,
}

public enum FontStretch
{
    Undefined = 0,
    Normal = 5,
}

/// <summary>
/// DirectWrite's horizontal text alignment (shares its name with the Model's TextAlignment, as the
/// real one does).
/// </summary>
public enum TextAlignment
{
    Leading = 0,
    Trailing = 1,
    Center = 2,
    Justified = 3,
}

public enum ParagraphAlignment
{
    Near = 0,
    Far = 1,
    Center = 2,
}

public enum WordWrapping
{
    Wrap = 0,
    NoWrap = 1,
}

public enum FontPropertyId
{
    None = 0,
    FamilyName = 1,
    FullName = 4,
    PostscriptName = 6,
}

/// <summary>A property/value pair a font set is filtered by (<see cref="IDWriteFontSet.GetMatchingFonts"/>).</summary>
public struct FontProperty
{
    public FontPropertyId PropertyId;
    public string PropertyValue;
    public string LocaleName;
}

/// <summary>Measurements of a text layout, in device-independent pixels.</summary>
public struct TextMetrics
{
    public float Left;
    public float Top;
    public float Width;
    public float Height;
}

// ---------------------------------------------------------------------------------------------
// Factory
// ---------------------------------------------------------------------------------------------

public class IDWriteFactory : StubComObject
{
    internal IDWriteFactory()
    {
    }

    /// <summary>The system font collection; empty in the stand-in.</summary>
    public IDWriteFontCollection GetSystemFontCollection(bool checkForUpdates) => new();

    /// <summary>A reference to a font file; the stand-in never opens the file.</summary>
    public IDWriteFontFile CreateFontFileReference(string filePath) => new();

    public IDWriteTextFormat CreateTextFormat(string fontFamilyName, FontWeight fontWeight, FontStyle fontStyle,
        float fontSize)
        => new();

    public IDWriteTextFormat CreateTextFormat(string fontFamilyName, FontWeight fontWeight, FontStyle fontStyle,
        FontStretch fontStretch, float fontSize)
        => new();

    public IDWriteTextFormat CreateTextFormat(string fontFamilyName, IDWriteFontCollection? fontCollection,
        FontWeight fontWeight, FontStyle fontStyle, FontStretch fontStretch, float fontSize, string localeName = "")
        => new();

    public IDWriteTextLayout CreateTextLayout(string text, IDWriteTextFormat textFormat, float maxWidth,
        float maxHeight)
        => new();
}

public class IDWriteFactory1 : IDWriteFactory
{
    internal IDWriteFactory1()
    {
    }
}

public class IDWriteFactory2 : IDWriteFactory1
{
    internal IDWriteFactory2()
    {
    }
}

public class IDWriteFactory3 : IDWriteFactory2
{
    internal IDWriteFactory3()
    {
    }

    /// <summary>The system font set; empty in the stand-in. Each read gives a new object to dispose.</summary>
    public IDWriteFontSet SystemFontSet => new();

    public IDWriteFontSetBuilder CreateFontSetBuilder() => new();

    public IDWriteFontCollection1 CreateFontCollectionFromFontSet(IDWriteFontSet fontSet) => new();
}

public class IDWriteFactory4 : IDWriteFactory3
{
    internal IDWriteFactory4()
    {
    }
}

public class IDWriteFactory5 : IDWriteFactory4
{
    internal IDWriteFactory5()
    {
    }

    public new IDWriteFontSetBuilder1 CreateFontSetBuilder() => new();
}

// ---------------------------------------------------------------------------------------------
// Font files, sets and collections
// ---------------------------------------------------------------------------------------------

public class IDWriteFontFile : StubComObject
{
    internal IDWriteFontFile()
    {
    }
}

/// <summary>A list of font faces; every stand-in set is empty.</summary>
public class IDWriteFontSet : StubComObject
{
    internal IDWriteFontSet()
    {
    }

    public uint FontCount => 0;

    /// <summary>
    /// Reads one property of the font at <paramref name="listIndex"/>. The stand-in set has no
    /// fonts, so the property never exists.
    /// </summary>
    public void GetPropertyValues(uint listIndex, FontPropertyId propertyId, out RawBool exists,
        out IDWriteLocalizedStrings? values)
    {
        exists = false;
        values = null;
    }

    /// <summary>The fonts matching all the given properties: an empty set.</summary>
    public IDWriteFontSet GetMatchingFonts(FontProperty[] properties, uint propertyCount) => new();
}

public class IDWriteFontSetBuilder : StubComObject
{
    internal IDWriteFontSetBuilder()
    {
    }

    /// <summary>Builds the set from the added files; empty, as the stand-in reads no font file.</summary>
    public IDWriteFontSet CreateFontSet() => new();
}

public class IDWriteFontSetBuilder1 : IDWriteFontSetBuilder
{
    internal IDWriteFontSetBuilder1()
    {
    }

    /// <summary>Accepts the file; it contributes no font to the built set.</summary>
    public void AddFontFile(IDWriteFontFile fontFile)
    {
    }
}

public class IDWriteFontCollection : StubComObject
{
    internal IDWriteFontCollection()
    {
    }

    /// <summary>Looks a family up by name; the stand-in collection has none.</summary>
    public bool FindFamilyName(string familyName, out uint index)
    {
        index = uint.MaxValue;
        return false;
    }
}

public class IDWriteFontCollection1 : IDWriteFontCollection
{
    internal IDWriteFontCollection1()
    {
    }
}

public class IDWriteLocalizedStrings : StubComObject
{
    internal IDWriteLocalizedStrings()
    {
    }

    public uint Count => 0;

    public string GetString(uint index) =>
        throw new SharpGenException(Result.InvalidArg, "The localized string list is empty.", null!);
}

// ---------------------------------------------------------------------------------------------
// Text format and layout
// ---------------------------------------------------------------------------------------------

public class IDWriteTextFormat : StubComObject
{
    internal IDWriteTextFormat()
    {
    }

    public TextAlignment TextAlignment { get; set; } = TextAlignment.Leading;

    public ParagraphAlignment ParagraphAlignment { get; set; } = ParagraphAlignment.Near;

    public WordWrapping WordWrapping { get; set; } = WordWrapping.Wrap;
}

public class IDWriteTextLayout : IDWriteTextFormat
{
    internal IDWriteTextLayout()
    {
    }

    /// <summary>The measured text: an empty box, as the stand-in lays nothing out.</summary>
    public TextMetrics Metrics => default;
}
