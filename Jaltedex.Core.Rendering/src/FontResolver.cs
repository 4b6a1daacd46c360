using System;
using System.Collections.Generic;
using System.Linq;
using Vortice.DirectWrite;

namespace Jaltedex.Core.Rendering;

/// <summary>
/// Resolves a stored font name to a concrete DirectWrite family plus the font collection
/// to build its text format with.
/// </summary>
/// <remarks>
/// Lazily builds an <see cref="IDWriteFontSet"/> from the registered custom font files,
/// matches a name against that set's PostScript-name metadata, and falls back to the
/// system font collection.
/// </remarks>
internal sealed class FontResolver : IDisposable
{
    /// <summary>
    /// The answer for null or empty names and for names found nowhere.
    /// </summary>
    private const string DefaultFamily = "Segoe UI";

    private readonly IDWriteFactory5 _factory;
    private IDWriteFontSet? _customFontSet;
    private IDWriteFontCollection1? _customCollection;
    private IReadOnlyList<string> _customFontPaths = Array.Empty<string>();

    public FontResolver(IDWriteFactory5 factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Updates the set of custom font file paths the resolver consults. Only rebuilds its
    /// internal <see cref="IDWriteFontSet"/> when the list differs from the previous call.
    /// </summary>
    public void UpdateCustomFontPaths(IReadOnlyList<string> paths)
    {
        // Comparing contents (not references) lets callers pass a new list each frame without a
        // rebuild.
        if (paths.SequenceEqual(_customFontPaths))
        {
            return;
        }

        _customCollection?.Dispose();
        _customFontSet?.Dispose();
        _customCollection = null;
        _customFontSet = null;
        // The list is stored before any file loads, so a list with failing files is not retried
        // until it changes.
        _customFontPaths = paths;

        // An empty list leaves both custom fields null, so Resolve goes straight to system fonts.
        if (paths.Count == 0)
        {
            return;
        }

        using IDWriteFontSetBuilder1 builder = _factory.CreateFontSetBuilder();
        foreach (string path in paths)
        {
            try
            {
                using IDWriteFontFile fontFile = _factory.CreateFontFileReference(path);
                builder.AddFontFile(fontFile);
            }
            catch
            {
                // A missing/corrupt file is not a reason to abort text rendering — the
                // system fallback still resolves the font (or a generic default).
            }
        }

        // Still built if every file failed; the set is then empty and no name matches it.
        _customFontSet = builder.CreateFontSet();
        _customCollection = _factory.CreateFontCollectionFromFontSet(_customFontSet);
    }

    /// <summary>
    /// Resolves a stored font name to a DirectWrite family name and the collection that
    /// family must be created against.
    /// </summary>
    /// <returns>
    /// The resolved family name paired with its collection — <c>null</c> collection means use
    /// the system font collection; a non-null collection is the custom one built via
    /// <see cref="UpdateCustomFontPaths"/>.
    /// </returns>
    public (string Family, IDWriteFontCollection? Collection) Resolve(string? storedName)
    {
        // Custom fonts come before system fonts, so a custom file shadows a system font with the
        // same PostScript name.
        if (string.IsNullOrEmpty(storedName))
        {
            return (DefaultFamily, null);
        }

        // 1. Match the name against the custom set's PostScript names.
        if (_customFontSet is not null && _customCollection is not null)
        {
            string? family = FindFamilyByPostScriptName(_customFontSet, storedName);
            if (family is not null)
            {
                return (family, _customCollection);
            }
        }

        // 2. Otherwise, look it up in the system font set by PostScript name, then in the
        //    system font collection as a family name.
        using IDWriteFontSet systemSet = _factory.SystemFontSet;
        string? systemFamily = FindFamilyByPostScriptName(systemSet, storedName);
        if (systemFamily is not null)
        {
            return (systemFamily, null);
        }

        using IDWriteFontCollection systemCollection = _factory.GetSystemFontCollection(false);
        // Last fallback: the stored name used as a family name; the index is not needed.
        if (systemCollection.FindFamilyName(storedName, out uint _))
        {
            return (storedName, null);
        }

        // 3. Nothing found — fall back to the default.
        return (DefaultFamily, null);
    }

    private static string? FindFamilyByPostScriptName(IDWriteFontSet set, string postScriptName)
    {
        var property = new FontProperty
        {
            PropertyId = FontPropertyId.PostscriptName,
            PropertyValue = postScriptName,
            LocaleName = string.Empty,
        };

        using IDWriteFontSet? matches = set.GetMatchingFonts(new[] { property }, 1);
        if (matches is null || matches.FontCount == 0)
        {
            return null;
        }

        return ReadProperty(matches, 0, FontPropertyId.FamilyName);
    }

    private static string? ReadProperty(IDWriteFontSet set, int index, FontPropertyId id)
    {
        set.GetPropertyValues((uint)index, id, out SharpGen.Runtime.RawBool exists, out IDWriteLocalizedStrings? strings);
        // The strings object is disposed even when the property is missing.
        using (strings)
        {
            if (!exists || strings is null || strings.Count == 0)
            {
                return null;
            }

            return strings.GetString(0);
        }
    }

    public void Dispose()
    {
        _customCollection?.Dispose();
        _customFontSet?.Dispose();
    }
}
