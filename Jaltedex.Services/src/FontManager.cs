using SharpGen.Runtime;
using Vortice.DirectWrite;
using static Vortice.DirectWrite.DWrite;

namespace Jaltedex.Services;

/// <summary>
/// Custom fonts the library imports beyond the system font collection, stored in
/// <c>%AppData%\Jaltedex\CustomFonts</c>.
/// </summary>
public sealed class FontManager : IDisposable
{
    /// <summary>A custom font; its Id is the font's PostScript name.</summary>
    public sealed class CustomFont
    {
        public required string Id { get; init; }
        public required string DisplayName { get; init; }
        public required string PostScriptName { get; init; }
        public required string FilePath { get; init; }
    }

    /// <summary>
    /// Compared against the extension lowercased with ToLowerInvariant, so these entries must stay
    /// lowercase.
    /// </summary>
    private static readonly string[] SupportedExtensions = [".ttf", ".otf", ".ttc"];

    private readonly string _directory;
    private readonly IDWriteFactory5 _factory;
    /// <summary>
    /// Replaced with a new list rather than edited in place wherever entries change, so a list
    /// already handed to Changed subscribers keeps the contents it had.
    /// </summary>
    private List<CustomFont> _customFonts = [];

    public FontManager(string? directory = null)
    {
        _directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jaltedex", "CustomFonts");
        _factory = DWriteCreateFactory<IDWriteFactory5>(FactoryType.Shared);
        RegisterAll();
    }

    public IReadOnlyList<CustomFont> CustomFonts => _customFonts;
    public string? LastError { get; private set; }

    /// <summary>Fires whenever the managed set changes, so anything listing fonts can refresh.</summary>
    public event Action<IReadOnlyList<CustomFont>>? Changed;

    /// <summary>
    /// Every font family the picker should offer: the system collection plus the custom ones,
    /// sorted case-insensitively.
    /// </summary>
    public IReadOnlyList<string> AvailableFamilies
    {
        get
        {
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // The system set is a COM object released at the end of this block; the sorted set
            // removes duplicate family names across faces, ignoring case.
            using (var systemSet = _factory.SystemFontSet)
            {
                for (int i = 0; i < systemSet.FontCount; i++)
                {
                    string? name = ReadProperty(systemSet, i, FontPropertyId.FamilyName);
                    if (name is not null) names.Add(name);
                }
            }
            // A custom display name that equals a system family differing only in case collapses
            // into one entry.
            foreach (var custom in _customFonts) names.Add(custom.DisplayName);
            return [.. names];
        }
    }

    /// <summary>
    /// The PostScript names backing a family: the custom font's own name, otherwise those of the
    /// system faces that share the family name.
    /// </summary>
    public IReadOnlyList<string> PostScriptNames(string family)
    {
        // A custom font wins over a system family of the same name, so the system faces behind it
        // are never listed.
        var custom = _customFonts.FirstOrDefault(f => string.Equals(f.DisplayName, family, StringComparison.OrdinalIgnoreCase));
        if (custom is not null) return [custom.PostScriptName];

        // Fallback: ask the system set which faces share the family.
        var property = new FontProperty { PropertyId = FontPropertyId.FamilyName, PropertyValue = family, LocaleName = "" };
        using var systemSet = _factory.SystemFontSet;
        // A family with no matching system face yields an empty list, not null.
        using var matches = systemSet.GetMatchingFonts([property], 1);
        var names = new List<string>();
        for (int i = 0; i < matches.FontCount; i++)
        {
            string? postScript = ReadProperty(matches, i, FontPropertyId.PostscriptName);
            if (postScript is not null) names.Add(postScript);
        }
        return names;
    }

    /// <summary>
    /// Validate every font in the directory and rebuild the managed set. A file that can't be parsed
    /// is skipped.
    /// </summary>
    public void RegisterAll()
    {
        var fonts = new List<CustomFont>();
        if (Directory.Exists(_directory))
        {
            foreach (string path in Directory.EnumerateFiles(_directory))
            {
                // Files with other extensions in the directory are ignored, not reported.
                if (!SupportedExtensions.Contains(Path.GetExtension(path).ToLowerInvariant())) continue;
                CustomFont? font = Register(path);
                if (font is not null) fonts.Add(font);
            }
        }
        // A missing directory leaves the set empty. Two files with the same PostScript name both
        // stay, each with the same Id.
        _customFonts = [.. fonts.OrderBy(f => f.DisplayName, StringComparer.OrdinalIgnoreCase)];
        Changed?.Invoke(_customFonts);
    }

    /// <summary>
    /// Copy <paramref name="sourcePath"/> in (discarding any font already carrying that file name) and
    /// hand back the imported font, or null with <see cref="LastError"/> set.
    /// </summary>
    public CustomFont? ImportFont(string sourcePath)
    {
        string ext = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (!SupportedExtensions.Contains(ext))
        {
            LastError = Strings.Get("error.font.unsupported");
            return null;
        }

        Directory.CreateDirectory(_directory);
        // Only the file name is kept, so importing a file with the same name from another folder
        // overwrites the earlier copy.
        string destination = Path.Combine(_directory, Path.GetFileName(sourcePath));
        CustomFont? existing = _customFonts.FirstOrDefault(
            f => string.Equals(f.FilePath, destination, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            // The old entry is dropped and subscribers told before the file is touched, so nothing
            // lists a font whose file is about to be deleted.
            _customFonts = [.. _customFonts.Where(f => f.Id != existing.Id)];
            Changed?.Invoke(_customFonts);
        }

        // A file that already lies in the folder is registered where it is, not deleted and copied
        // onto itself.
        bool inPlace = string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase);
        try
        {
            if (!inPlace)
            {
                if (File.Exists(destination)) File.Delete(destination);
                File.Copy(sourcePath, destination, overwrite: true);
            }
        }
        catch (Exception e)
        {
            LastError = e.Message;
            return null;
        }

        var font = Register(destination);
        if (font is null)
        {
            // Parsing failed, so the copied file is removed to keep it from being picked up by the
            // next RegisterAll; a file imported in place is left as it was.
            if (!inPlace) try { File.Delete(destination); } catch { /* best effort */ }
            LastError = Strings.Format("error.font.registerFailed", Path.GetFileName(sourcePath));
            return null;
        }

        // The entry is matched by PostScript name: a font whose name is already listed from
        // another file is not added twice, yet this call still reports success.
        if (_customFonts.All(f => f.Id != font.Id))
        {
            _customFonts = [.. _customFonts.Append(font).OrderBy(f => f.DisplayName, StringComparer.OrdinalIgnoreCase)];
        }
        LastError = null;
        Changed?.Invoke(_customFonts);
        return font;
    }

    /// <summary>Drop the managed entry and the file.</summary>
    public void Remove(CustomFont font)
    {
        // The entry goes and listeners are told even if the file delete below fails; that failure
        // lands only in LastError.
        _customFonts = [.. _customFonts.Where(f => f.Id != font.Id)];
        Changed?.Invoke(_customFonts);
        try { File.Delete(font.FilePath); }
        catch (Exception e) { LastError = e.Message; }
    }

    /// <summary>
    /// Build a one-font set around the file — the way to read its PostScript name and full name
    /// without putting it in the shared system set.
    /// </summary>
    private CustomFont? Register(string path)
    {
        try
        {
            using var builder = _factory.CreateFontSetBuilder();
            using var file = _factory.CreateFontFileReference(path);
            builder.AddFontFile(file);
            using var set = builder.CreateFontSet();
            // Only face 0 is read, so a .ttc collection counts as its first face alone.
            if (set.FontCount == 0) return null;

            string? postScript = ReadProperty(set, 0, FontPropertyId.PostscriptName);
            if (postScript is null) return null;
            // A font without a full name is shown under its PostScript name.
            string displayName = ReadProperty(set, 0, FontPropertyId.FullName) ?? postScript;
            return new CustomFont { Id = postScript, DisplayName = displayName, PostScriptName = postScript, FilePath = path };
        }
        catch
        {
            // Any failure from DirectWrite or the file reference is treated as an unreadable font.
            return null;
        }
    }

    private static string? ReadProperty(IDWriteFontSet set, int index, FontPropertyId id)
    {
        // The strings object is disposed even when the property is missing; a missing or empty
        // value gives null.
        set.GetPropertyValues((uint)index, id, out RawBool exists, out IDWriteLocalizedStrings? values);
        using (values)
            return exists && values is not null && values.Count > 0 ? values.GetString(0) : null;
    }

    /// <summary>
    /// Fonts are read through one-font sets, so the factory is the only object left to release.
    /// </summary>
    public void Dispose() => _factory.Dispose();
}
