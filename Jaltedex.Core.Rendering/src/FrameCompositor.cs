using System;
using System.Collections.Generic;
using System.Linq;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Jaltedex.Model;
using Jaltedex.Core.Audio;

namespace Jaltedex.Core.Rendering;

/// <summary>
/// Composites all visible layers (bottom to top) into an offscreen target.
/// </summary>
public class FrameCompositor : IDisposable
{
    private readonly RenderEngine _renderEngine;
    private readonly EffectRenderer _effectRenderer;
    private readonly BackgroundRenderer _backgroundRenderer;

    // Two scene ping-pong targets, lazily (re)allocated to match the output target's size and
    // pixel format.
    private OffscreenTarget? _sceneA;
    private OffscreenTarget? _sceneB;
    private ID3D11ShaderResourceView? _sceneASrv;
    private ID3D11ShaderResourceView? _sceneBSrv;
    private int _sceneWidth;
    private int _sceneHeight;

    private readonly Dictionary<LayerKind, ILayerRenderer> _layerRenderers = new();

    public FrameCompositor(RenderEngine renderEngine)
    {
        _renderEngine = renderEngine ?? throw new ArgumentNullException(nameof(renderEngine));

        _layerRenderers[LayerKind.Visualizer] = new SpectrumRenderer(renderEngine);
        var textRenderer = new TextRenderer(renderEngine);
        _layerRenderers[LayerKind.Text] = textRenderer;
        _layerRenderers[LayerKind.Lyrics] = textRenderer;
        var imageRenderer = new ImageRenderer(renderEngine);
        _layerRenderers[LayerKind.Image] = imageRenderer;
        _layerRenderers[LayerKind.Video] = imageRenderer;
        _layerRenderers[LayerKind.Sticker] = new StickerRenderer(renderEngine);
        _layerRenderers[LayerKind.Shape] = new ShapeRenderer(renderEngine);
        _effectRenderer = new EffectRenderer(renderEngine);
        _backgroundRenderer = new BackgroundRenderer(renderEngine);
    }

    private void EnsureSceneTargets(int width, int height, Format format)
    {
        // Rebuild only on a change of size or format; the views are released before their
        // textures.
        if (_sceneA is not null && _sceneWidth == width && _sceneHeight == height && _sceneA.PixelFormat == format)
        {
            return;
        }

        _sceneASrv?.Dispose();
        _sceneBSrv?.Dispose();
        _sceneA?.Dispose();
        _sceneB?.Dispose();

        _sceneA = _renderEngine.CreateOffscreenTarget(width, height, format);
        _sceneB = _renderEngine.CreateOffscreenTarget(width, height, format);
        _sceneASrv = _renderEngine.Device.CreateShaderResourceView(_sceneA.ColorTexture);
        _sceneBSrv = _renderEngine.Device.CreateShaderResourceView(_sceneB.ColorTexture);
        _sceneWidth = width;
        _sceneHeight = height;
    }

    /// <summary>
    /// Adds a decoded image to the image renderer's cache.
    /// </summary>
    public void RegisterDecodedImage(string key, int width, int height, byte[] bgra8Pixels)
    {
        if (_layerRenderers.TryGetValue(LayerKind.Image, out ILayerRenderer? renderer) &&
            renderer is ImageRenderer imageRenderer)
        {
            imageRenderer.RegisterDecodedImage(_renderEngine, key, width, height, bgra8Pixels);
        }
    }

    /// <summary>
    /// Marks an image that failed to decode.
    /// </summary>
    public void MarkImageMissing(string key)
    {
        if (_layerRenderers.TryGetValue(LayerKind.Image, out ILayerRenderer? renderer) &&
            renderer is ImageRenderer imageRenderer)
        {
            imageRenderer.MarkMissing(key);
        }
    }

    /// <summary>
    /// Whether a decoded image (or animation frame) is already in the image renderer's cache.
    /// </summary>
    public bool HasCachedImage(string key)
    {
        if (_layerRenderers.TryGetValue(LayerKind.Image, out ILayerRenderer? renderer) &&
            renderer is ImageRenderer imageRenderer)
        {
            return imageRenderer.HasEntry(key);
        }

        return false;
    }

    /// <summary>
    /// Applies the project's current custom-font file list to the text renderer's resolver.
    /// </summary>
    public void UpdateCustomFontPaths(IReadOnlyList<string> paths)
    {
        if (_layerRenderers.TryGetValue(LayerKind.Text, out ILayerRenderer? renderer) &&
            renderer is TextRenderer textRenderer)
        {
            textRenderer.UpdateCustomFontPaths(paths);
        }
    }

    public void Render(
        Project project,
        AudioAnalysis? analysis,
        double time,
        OffscreenTarget target)
    {
        EnsureSceneTargets(target.Width, target.Height, target.PixelFormat);

        var scenes = new[] { _sceneA!, _sceneB! };
        var sceneSrvs = new[] { _sceneASrv!, _sceneBSrv! };
        // Flips between 0 and 1 at each effect layer; the final image is always in
        // scenes[current].
        int current = 0; // index into scenes/sceneSrvs of the live source scene

        // Clears to transparent black before the background, which is drawn opaque over it.
        _renderEngine.BeginFrame(scenes[current], new Vortice.Mathematics.Color4(0f, 0f, 0f, 0f));

        // Background gradient first.
        _backgroundRenderer.Render(_renderEngine, scenes[current], project.Background);

        // Audio-reactive values use the audio source's time when there is audio, otherwise the
        // timeline time.
        double audioTime = project.Audio?.SourceTime(time) ?? time;

        foreach (Layer layer in project.VisibleLayers(time))
        {
            // Raster Effect: the one layer kind that consumes the running scene instead of
            // drawing its own content. It swaps which scene is "current" rather than
            // allocating anything per frame.
            if (layer.Kind == LayerKind.Effect && layer.Content is EffectContent raster)
            {
                // The effect output becomes the new source; later layers draw on top of the
                // processed scene.
                int next = 1 - current;
                _effectRenderer.Render(
                    _renderEngine,
                    sceneSrvs[current],
                    scenes[next],
                    layer,
                    raster,
                    analysis,
                    time,
                    audioTime);
                current = next;
                continue;
            }

            // Layer kinds with no renderer here are skipped silently.
            if (_layerRenderers.TryGetValue(layer.Kind, out ILayerRenderer? renderer))
            {
                LayerGeometry geometry = ComputeLayerGeometry(layer, time);
                renderer.Render(_renderEngine, scenes[current], project, layer, geometry, analysis, time, audioTime);

                // Draw the circular visualizer's artwork disc into the same pass, after the
                // radial bars, sharing the layer's geometry.
                if (layer.Kind == LayerKind.Visualizer &&
                    layer.Content is VisualizerContent visualizerContent &&
                    visualizerContent.Type == VisualizerType.Circle)
                {
                    RenderCircleArtworkDisc(scenes[current], project, visualizerContent.Circle, geometry);
                }
            }
        }

        // CopyResource needs matching size and format, which EnsureSceneTargets guaranteed from
        // this same target.
        _renderEngine.Context.CopyResource(target.ColorTexture, scenes[current].ColorTexture);
        _renderEngine.EndFrame();
    }

    /// <summary>
    /// Converts a layer's animated transform into the normalized (0..1, Y-down) rectangle form
    /// every layer renderer consumes.
    /// </summary>
    private LayerGeometry ComputeLayerGeometry(Layer layer, double time)
    {
        LayerTransform transform = layer.ResolvedTransform(time);
        double opacity = layer.ResolvedOpacity(time);
        return new LayerGeometry
        {
            X = (float)(transform.Position.X - transform.Size.Width / 2.0),
            Y = (float)(transform.Position.Y - transform.Size.Height / 2.0),
            Width = (float)transform.Size.Width,
            Height = (float)transform.Size.Height,
            Rotation = (float)transform.Rotation,
            Opacity = (float)opacity,
            BlendMode = layer.BlendMode,
        };
    }

    /// <summary>
    /// Draws the project's artwork inside a circle visualizer, after its radial bars.
    /// Silently skipped until the project's artwork is set and decoded.
    /// </summary>
    private void RenderCircleArtworkDisc(
        OffscreenTarget target,
        Project project,
        CircleParams circleParams,
        LayerGeometry geometry)
    {
        if (!circleParams.ShowsArtwork)
        {
            return;
        }

        ImageContent? artwork = project.ArtworkLayer?.Content as ImageContent;
        if (artwork is null)
        {
            return;
        }

        // The artwork disc needs ImageRenderer's texture cache; without it nothing is drawn.
        if (!_layerRenderers.TryGetValue(LayerKind.Image, out ILayerRenderer? renderer) ||
            renderer is not ImageRenderer imageRenderer)
        {
            return;
        }

        string key = ImageRenderer.ResolveKey(artwork.Media);
        // The aspect lets the disc stay round on a non-square output.
        float aspect = target.Height > 0 ? target.Width / (float)target.Height : 1f;
        var (centerX, centerY, discDiameter) = SpectrumRenderer.ComputeArtworkDiscGeometry(geometry, circleParams, aspect);

        imageRenderer.TryRenderTexturedDisc(_renderEngine, target, key, centerX, centerY, discDiameter, aspect, geometry.Opacity);
    }

    public void Dispose()
    {
        // Text/Lyrics and Image/Video share one instance each; Distinct stops a double
        // dispose.
        foreach (ILayerRenderer renderer in _layerRenderers.Values.Distinct())
        {
            (renderer as IDisposable)?.Dispose();
        }
        _layerRenderers.Clear();

        _effectRenderer.Dispose();
        _backgroundRenderer.Dispose();

        _sceneASrv?.Dispose();
        _sceneBSrv?.Dispose();
        _sceneA?.Dispose();
        _sceneB?.Dispose();
    }
}
