using System.IO;

namespace Jaltedex.Services;

/// <summary>
/// Resolves a catalog id to a local file: demo tones first, then the cache, rendering backgrounds on
/// demand. The cache lives under <c>%AppData%\Jaltedex\Catalog</c>.
///
/// <para>Backgrounds are rendered and cached as <b>PNG</b>.</para>
/// </summary>
public class CatalogAssetLocator
{
    private readonly object _lock = new();
    private readonly DemoAudioGenerator _demoAudio;

    public CatalogAssetLocator(string? cacheDirectory = null)
    {
        CacheDirectory = cacheDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jaltedex", "Catalog");
        Directory.CreateDirectory(CacheDirectory);
        _demoAudio = new DemoAudioGenerator(CacheDirectory);
    }

    public string CacheDirectory { get; }

    /// <summary>
    /// The local file path for a catalog id, or null if we can't produce one (unknown id, missing
    /// recipe, or encoding failure). Blocking: rendering happens on first request — call off-thread.
    /// </summary>
    public string? LocalPath(string catalogId)
    {
        // One lock serialises cache checks, rendering and writes, so two callers asking for the
        // same id never render it twice or write the file at the same time.
        lock (_lock)
        {
            // Free demo audio (no recipe).
            if (catalogId.StartsWith("demo-tone-", StringComparison.Ordinal))
                return _demoAudio.LocalPath(catalogId);

            // The id is used directly as the file name, so ids must be valid file-name text.
            string cached = Path.Combine(CacheDirectory, catalogId + ".png");
            if (File.Exists(cached)) return cached;

            BackgroundRecipe? recipe = StockCatalog.Shared.Asset(catalogId)?.Recipe;
            if (recipe is null) return null;
            // Rendered at a fixed 1920×1920, so the cached file has that size whatever screen
            // shows it.
            byte[]? png = BackgroundImageGenerator.RenderPng(recipe, 1920, 1920);
            if (png is null) return null;
            try
            {
                // A written file is reused on every later call until ClearCache, even if the
                // recipe in the catalog changes.
                File.WriteAllBytes(cached, png);
                return cached;
            }
            catch (IOException) { return null; }   // disk full / locked file
        }
    }

    public void ClearCache()
    {
        lock (_lock)
        {
            if (!Directory.Exists(CacheDirectory)) return;
            // Demo tones share this directory, so clearing the cache removes them as well.
            foreach (string file in Directory.GetFiles(CacheDirectory))
            {
                try { File.Delete(file); }
                catch (IOException) { /* in use / locked: drop it next time around */ }
            }
        }
    }
}
