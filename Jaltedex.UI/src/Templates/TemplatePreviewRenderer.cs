using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Jaltedex.Core.Audio;
using Jaltedex.Core.Rendering;
using Jaltedex.Model;
using Jaltedex.Services;
using Vortice.DXGI;

namespace Jaltedex.UI.Templates;

/// <summary>Renders a template's look over the bare editor backdrop for the
/// browser swatches: one cached offscreen target per
/// template aspect, cached `ImageSource`s per template, the project's image
/// layers reconciled through the shared slot cache first so sketch photos show.</summary>
public sealed class TemplatePreviewRenderer : IDisposable
{
    private const int PreviewWidth = 320;
    // A frame a beat in, so the bars show mid-animation instead of at silence.
    private const double PreviewTimeSeconds = 0.4;

    /// <summary>
    /// Every preview uses the same loud analysis, so the frames are comparable and do not depend on
    /// any loaded audio.
    /// </summary>
    private static readonly AudioAnalysis SyntheticAnalysis = PreviewAnalysis.Loud();

    private readonly RenderEngine _engine;
    private readonly FrameCompositor _compositor;
    private readonly CatalogAssetLocator? _catalog;
    private readonly Dictionary<string, ImageSource> _cache = new();
    /// <summary>
    /// Targets are keyed by pixel size, so templates that share an aspect also share one offscreen
    /// target.
    /// </summary>
    private readonly Dictionary<(int Width, int Height), OffscreenTarget> _targets = new();
    private readonly SemaphoreSlim _renderGate = new(1, 1);

    public TemplatePreviewRenderer(RenderEngine engine, CatalogAssetLocator? catalog)
    {
        _engine = engine;
        _compositor = new FrameCompositor(engine);
        _catalog = catalog;
    }

    /// <summary>The preview for one template's look; cached per id, gated so two
    /// swatches never render at once. Null when rendering fails — callers keep
    /// the swatch.</summary>
    public async Task<ImageSource?> PreviewAsync(VideoTemplate template)
    {
        // A cached preview is returned without waiting on the gate.
        if (_cache.TryGetValue(template.Id, out var cached))
            return cached;
        await _renderGate.WaitAsync();
        try
        {
            // The cache is checked again after the gate is acquired, because a render that was
            // waiting may find the same template already done.
            if (_cache.TryGetValue(template.Id, out var again))
                return again;
            var image = await RenderAsync(template);
            if (image is not null)
                _cache[template.Id] = image;
            return image;
        }
        catch
        {
            // Any failure becomes null and is never cached, so a later call tries the render
            // again.
            return null;
        }
        finally
        {
            _renderGate.Release();
        }
    }

    private async Task<ImageSource?> RenderAsync(VideoTemplate template)
    {
        var aspect = template.DesignedFor.Ratio();
        var width = PreviewWidth;
        // Height is derived from the fixed width: a 16:9 aspect gives 320×180. It is clamped to at
        // least 1 pixel.
        var height = Math.Max(1, (int)Math.Round(width / aspect));
        if (!_targets.TryGetValue((width, height), out var target))
        {
            target = _engine.CreateOffscreenTarget(width, height, Format.R8G8B8A8_UNorm);
            _targets[(width, height)] = target;
        }
        // Image layers are reconciled before rendering so that photo layers are loaded into the
        // compositor when the frame is drawn.
        await ImageLayerReconciler.ReconcileAsync(template.Project, _compositor, _catalog);
        byte[] rgba;
        lock (_engine)
        {
            _compositor.Render(template.Project, SyntheticAnalysis, PreviewTimeSeconds, target);
            rgba = _engine.ReadPixelsRgba(target);
        }
        var bitmap = new WriteableBitmap(width, height);
        using (var stream = bitmap.PixelBuffer.AsStream())
        {
            var bgra = new byte[rgba.Length];
            // The readback is RGBA but WriteableBitmap's buffer is BGRA, so red and blue are
            // swapped and green and alpha are kept.
            for (var i = 0; i < rgba.Length; i += 4)
            {
                bgra[i] = rgba[i + 2];
                bgra[i + 1] = rgba[i + 1];
                bgra[i + 2] = rgba[i];
                bgra[i + 3] = rgba[i + 3];
            }
            await stream.WriteAsync(bgra, 0, bgra.Length);
        }
        // Invalidate makes the bitmap pick up the pixels written to its buffer.
        bitmap.Invalidate();
        return bitmap;
    }

    public void Dispose()
    {
        foreach (var target in _targets.Values)
            target.Dispose();
        _targets.Clear();
        _compositor.Dispose();
        _cache.Clear();
        _renderGate.Dispose();
    }
}
