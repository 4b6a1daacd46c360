/*
 * Brings the compositor's image cache in line with a project's image layers: each uncached key
 * gets either decoded BGRA8 pixels or a missing mark. Layers run one after another, so a key
 * registered by one layer is skipped for later ones.
 */
using System.IO;
using System.Threading.Tasks;
using Jaltedex.Core.Rendering;
using Jaltedex.Model;
using Jaltedex.Services;

namespace Jaltedex.UI;

internal static class ImageLayerReconciler
{
    public static async Task ReconcileAsync(Project project, FrameCompositor compositor,
                                            CatalogAssetLocator? catalog)
    {
        foreach (var layer in project.Layers.ToList())
        {
            if (layer.Content is not ImageContent image) continue;

            string key = ImageRenderer.ResolveKey(image.Media);
            // An empty key is skipped without marking it missing; two layers that share a key are
            // decoded only once.
            if (string.IsNullOrEmpty(key) || compositor.HasCachedImage(key)) continue;   // already cached

            // Resolve bytes path: catalog asset (URL → path) or plain Windows file.
            string? src;
            if (image.Media.CatalogId is { } cid)
                src = catalog is null ? null : await Task.Run(() => catalog.LocalPath(cid));
            else
                src = image.Media.WindowsFilePath;

            if (string.IsNullOrEmpty(src) || !File.Exists(src))
            {
                compositor.MarkImageMissing(key);
                continue;
            }

            try
            {
                var (w, h, bytes) = await ImageDecoder.DecodeBgra8Async(src);
                compositor.RegisterDecodedImage(key, w, h, bytes);
            }
            catch
            {
                // corrupt/unsupported
                compositor.MarkImageMissing(key);
            }
        }
    }
}
