/*
 * Tests the string table and the font manager. String lookups return English text with arguments
 * filled in, and an unknown key comes back as the key itself. The font manager is built over an
 * empty temp folder. It rejects a non-font extension without copying the file. A file already in
 * that folder keeps its place after registration fails, and LastError holds the localized reason
 * in both cases.
 */
using Jaltedex.Services;

namespace Jaltedex.Tests.Services;

public sealed class StringsAndFontsTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "jaltedex-fonts-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void StringsReturnTheEnglishTextWithArgumentsFilled()
    {
        Assert.Equal("Presets", Strings.Get("inspector.presets"));
        Assert.Equal("Applied preset Glow", Strings.Format("status.appliedPreset", "Glow"));
        Assert.Equal("3 / 50 layers", Strings.Format("layers.count", 3, 50));
        Assert.True(Strings.Has("layers.count"));
        Assert.False(Strings.Has("no.such.key"));
        // An unknown key returns the key text itself rather than throwing or returning null.
        Assert.Equal("no.such.key", Strings.Get("no.such.key"));
    }

    [Fact]
    public void FontManagerOverAnEmptyFolderListsNoneAndRejectsAnUnsupportedFile()
    {
        string folder = Path.Combine(_root, "CustomFonts"), woff = Path.Combine(_root, "font.woff");
        Directory.CreateDirectory(folder);
        // Sixteen zero bytes with a .woff extension, which the manager should refuse by type
        // before reading any content.
        File.WriteAllBytes(woff, new byte[16]);
        using var fonts = new FontManager(folder);

        Assert.Empty(fonts.CustomFonts);
        // A failed import returns null, and the reason is left in LastError.
        Assert.Null(fonts.ImportFont(woff));
        Assert.Equal(Strings.Get("error.font.unsupported"), fonts.LastError);
        Assert.StartsWith("Unsupported font file", fonts.LastError);
        // The rejected file must not have been copied into the fonts folder.
        Assert.Empty(Directory.GetFiles(folder));
        // A file already in the folder is read where it lies, never deleted (the stand-in reads no font).
        string inFolder = Path.Combine(folder, "mine.ttf");
        File.WriteAllBytes(inFolder, new byte[16]);
        // A .ttf passes the type check, but its bytes are not a font, so registration fails and
        // the error names the file.
        Assert.Null(fonts.ImportFont(inFolder));
        Assert.Equal(Strings.Format("error.font.registerFailed", "mine.ttf"), fonts.LastError);
        Assert.True(File.Exists(inFolder));
    }
}
