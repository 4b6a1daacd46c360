/*
 * Tests catalog asset lookup and filtering. A locator renders a demo tone into a WAV file under
 * its own cache folder and hands back the same path on later calls. The shared stock catalog
 * narrows assets by kind, by an optional theme and by a text query. Each test gets its own
 * randomly named temp folder, which Dispose deletes.
 */
using Jaltedex.Services;
using NAudio.Wave;

namespace Jaltedex.Tests.Services;

public sealed class CatalogTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test writes to its own folder and
    /// Dispose removes only that test's files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "jaltedex-catalog-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void LocatorRendersADemoToneAsAWavInItsCache()
    {
        var locator = new CatalogAssetLocator(_root);

        string? path = locator.LocalPath("demo-tone-edm");

        Assert.Equal(Path.Combine(_root, "demo-tone-edm.wav"), path);
        using (var reader = new WaveFileReader(path))
        {
            Assert.Equal((44100, 2), (reader.WaveFormat.SampleRate, reader.WaveFormat.Channels));
            // The duration must be 45 seconds, compared to two decimal places.
            Assert.Equal(45, reader.TotalTime.TotalSeconds, 2);
        }
        // A second lookup of the same id gives the identical cached path.
        Assert.Equal(path, locator.LocalPath("demo-tone-edm"));
        // An id that looks like a demo tone but is not in the catalog yields null, as does a plain
        // unknown id.
        Assert.Null(locator.LocalPath("demo-tone-missing"));
        Assert.Null(locator.LocalPath("no-such-asset"));
    }

    [Theory]
    [InlineData(CatalogAssetKind.Background, null, "", 100)]
    [InlineData(CatalogAssetKind.Background, CatalogTheme.Gradient, "", 16)]
    [InlineData(CatalogAssetKind.Background, null, " NEON ", 12)]
    [InlineData(CatalogAssetKind.Sticker, CatalogTheme.Nature, "cloud", 2)]
    [InlineData(CatalogAssetKind.Sticker, CatalogTheme.Space, "cloud", 0)]
    [InlineData(CatalogAssetKind.SampleMusic, null, "edm", 1)]
    public void AssetsForFiltersByKindThemeAndQuery(CatalogAssetKind kind, CatalogTheme? theme, string query, int count)
    {
        var assets = StockCatalog.Shared.AssetsFor(kind, theme, query);

        Assert.Equal(count, assets.Count);
        Assert.All(assets, a => Assert.Equal(kind, a.Kind));
        // The theme is checked only when the row supplies one.
        if (theme is not null) Assert.All(assets, a => Assert.Equal(theme, a.Theme));
    }
}
