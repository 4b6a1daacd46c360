/*
 * Renders image and video layers into a layer's offscreen target with one textured-quad shader
 * pass. Still images are decoded elsewhere and uploaded with RegisterDecodedImage under the key
 * ResolveKey gives, while video frames come from a VideoFrameProvider opened lazily per key.
 * Render dispatches on the layer content, and both paths end in RenderMedia. RenderMedia turns the
 * layer geometry, fit mode, crop and motion into a quad and a UV rectangle, optionally runs a
 * two-pass blur, then fills the constant buffer and draws. EnsureResources builds the shaders,
 * buffers, sampler and blend state once, and a missing-media set keeps failed keys from being
 * retried or drawn.
 */
using System.Runtime.InteropServices;
using Jaltedex.Core.Audio;
using Jaltedex.Model;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Jaltedex.Core.Rendering;

/// <summary>
/// Draws still and video media clips as oriented, textured quads. Each layer draws in its own pass
/// with alpha blending into the offscreen canvas target.
/// </summary>
public class ImageRenderer : ILayerRenderer, IDisposable
{
    private const string ShaderFile = "Image.hlsl";

    /// <summary>The identity adjustment set, used by the textured-disc pass.</summary>
    private static readonly ImageAdjustments s_identityAdjustments = new();
    private const string BlurShaderFile = "Blur.hlsl";

    /// <summary>
    /// GPU objects created together by EnsureResources and null until then; every draw path calls
    /// it first so none of these is used before it exists.
    /// </summary>
    private ID3D11VertexShader? _vertexShader;
    private ID3D11PixelShader? _pixelShader;
    private ID3D11Buffer? _paramsBuffer;
    private ID3D11SamplerState? _samplerState;
    private ID3D11BlendState? _blendState;
    private ID3D11VertexShader? _blurVertexShader;
    private ID3D11PixelShader? _blurPixelShader;
    private ID3D11Buffer? _blurParamsBuffer;
    /// <summary>
    /// Set only after every shader, buffer and state object above has been created.
    /// </summary>
    private bool _resourcesReady;

    /// <summary>
    /// Still-image textures keyed by ResolveKey, stored with their pixel size for aspect math;
    /// owned here and released on replacement or in Dispose.
    /// </summary>
    private readonly Dictionary<string, (ID3D11Texture2D Texture, ID3D11ShaderResourceView Srv, int Width, int Height)> _texturesByKey = new();
    /// <summary>
    /// Keys known to have no usable media: image and video drawing skip them, and a successful
    /// image registration removes the key again.
    /// </summary>
    private readonly HashSet<string> _missingMedia = new();
    /// <summary>
    /// One open frame provider per video key, created on the first draw of that key and kept until
    /// Dispose.
    /// </summary>
    private readonly Dictionary<string, VideoFrameProvider> _videoProvidersByKey = new();

    /// <summary>
    /// Mirrors the shader constant buffer field for field: 36 floats give 144 bytes, a multiple of
    /// 16 as Direct3D 11 constant buffers require, and the three trailing pad floats keep that
    /// size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 16)]
    private struct ImageParamsCBuffer
    {
        public float RectLeft;
        public float RectTop;
        public float RectWidth;
        public float RectHeight;
        public float UvOriginU;
        public float UvOriginV;
        public float UvSizeU;
        public float UvSizeV;
        public float Opacity;
        public float RotationRadians;
        public float CanvasAspect;
        public float CornerRadius;
        // Color adjustments: rows of the 3x4 matrix, then brightness/contrast/saturation/dim.
        public float MatrixRx, MatrixRy, MatrixRz, MatrixRw;
        public float MatrixGx, MatrixGy, MatrixGz, MatrixGw;
        public float MatrixBx, MatrixBy, MatrixBz, MatrixBw;
        public float Brightness, Contrast, Saturation, Dim;
        // Border color and width.
        public float BorderColorR, BorderColorG, BorderColorB, BorderColorA;
        public float BorderWidth;
        public float BorderPad1, BorderPad2, BorderPad3;
    }

    /// <summary>Constant buffer for the separable Gaussian blur pass of a media clip.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 16)]
    private struct BlurParamsCBuffer
    {
        public float UvOriginU;
        public float UvOriginV;
        public float UvSizeU;
        public float UvSizeV;
        public float DirectionX;
        public float DirectionY;
        public float TexelSizeX;
        public float TexelSizeY;
        public float Amount;
        /// <summary>
        /// Padding brings the struct to 12 floats, 48 bytes, a multiple of 16.
        /// </summary>
        public float Pad1, Pad2, Pad3;
    }

    public ImageRenderer(RenderEngine renderEngine) { }

    /// <summary>The registry key for a clip — the catalog entry's id, or its resolved path/name for file drops.</summary>
    public static string ResolveKey(MediaReference media) => media.CatalogId ?? media.WindowsFilePath ?? media.FileName;

    /// <summary>Whether a decoded texture — or a known-missing marker — is already registered under this key.</summary>
    public bool HasEntry(string key) => _texturesByKey.ContainsKey(key) || _missingMedia.Contains(key);

    /// <summary>
    /// Uploads decoded BGRA pixel data as a GPU texture, keyed the same way layers resolve their media.
    /// </summary>
    public void RegisterDecodedImage(RenderEngine engine, string key, int width, int height, byte[] bgra8Pixels)
    {
        // Rejects an empty key, a non-positive size or a buffer shorter than width*height*4 bytes
        // (20000 bytes for 100x50); nothing is registered and any missing marker for the key
        // stays.
        if (string.IsNullOrEmpty(key) || width <= 0 || height <= 0 || bgra8Pixels.Length < width * height * 4)
        {
            return;
        }
        EnsureResources(engine);

        // Re-registering a key replaces its texture, and the old view and texture are released
        // first so they are not leaked.
        if (_texturesByKey.TryGetValue(key, out var existing))
        {
            existing.Srv.Dispose();
            existing.Texture.Dispose();
            _texturesByKey.Remove(key);
        }

        // Immutable single-mip texture: its pixels are fixed at creation from the initial data, so
        // new pixels for a key always need a new texture.
        var desc = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Immutable,
            BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None
        };

        // Pinning keeps the managed array from moving while the device reads from its address; the
        // handle is freed even if creation throws.
        var handle = GCHandle.Alloc(bgra8Pixels, GCHandleType.Pinned);
        try
        {
            // Row pitch of width*4 bytes for tightly packed BGRA rows, e.g. 400 bytes for a
            // 100-pixel-wide image.
            var initial = new SubresourceData(handle.AddrOfPinnedObject(), (uint)(width * 4), 0);
            var texture = engine.Device.CreateTexture2D(desc, new[] { initial });
            var srv = engine.Device.CreateShaderResourceView(texture, null);
            _texturesByKey[key] = (texture, srv, width, height);
        }
        finally
        {
            handle.Free();
        }
        // A successful upload clears any earlier missing marker so the key draws again.
        _missingMedia.Remove(key);
    }

    /// <summary>Marks a clip's media as missing so the renderer skips drawing it.</summary>
    public void MarkMissing(string key)
    {
        // Empty keys are ignored; adding a key twice has no further effect.
        if (!string.IsNullOrEmpty(key))
        {
            _missingMedia.Add(key);
        }
    }

    public void Render(RenderEngine engine, OffscreenTarget target, Project project, Layer layer,
        LayerGeometry geometry, AudioAnalysis? analysis, double time, double audioTime)
    {
        // Content that is neither image nor video draws nothing here.
        switch (layer.Content)
        {
            case ImageContent image:
                RenderImage(engine, target, project, layer, geometry, analysis, time, audioTime, image);
                break;
            case VideoContent video:
                RenderVideo(engine, target, project, layer, geometry, analysis, time, audioTime, video);
                break;
        }
    }

    private void RenderImage(RenderEngine engine, OffscreenTarget target, Project project,
        Layer layer, LayerGeometry geometry, AudioAnalysis? analysis, double time, double audioTime, ImageContent image)
    {
        string key = ResolveKey(image.Media);
        // Images draw only if already registered; nothing is loaded here, so an unregistered key
        // just skips the frame.
        if (string.IsNullOrEmpty(key) || _missingMedia.Contains(key) || !_texturesByKey.TryGetValue(key, out var texture))
        {
            return;
        }
        RenderMedia(engine, target, project, layer, geometry, analysis, time, audioTime,
            texture.Srv, texture.Width, texture.Height, image.FitMode, image.Adjustments,
            image.CornerRadius, image.Motion, image.MotionIntensity, image.CropOrigin, image.CropSize,
            image.BorderWidth, image.BorderColor);
    }

    private void RenderVideo(RenderEngine engine, OffscreenTarget target, Project project,
        Layer layer, LayerGeometry geometry, AudioAnalysis? analysis, double time, double audioTime, VideoContent video)
    {
        string key = ResolveKey(video.Media);
        if (string.IsNullOrEmpty(key) || _missingMedia.Contains(key))
        {
            return;
        }
        // The first draw of a video key opens its provider; if that fails the key is marked
        // missing so later frames don't retry the open.
        if (!_videoProvidersByKey.TryGetValue(key, out var provider))
        {
            var created = VideoFrameProvider.TryCreate(engine, video.Media.WindowsFilePath ?? "");
            if (created == null)
            {
                _missingMedia.Add(key);
                return;
            }
            _videoProvidersByKey[key] = created;
            provider = created;
        }

        // Maps timeline time to source time with the playback rate floored at 0.1: SourceStart 2,
        // time 3 and rate 0.05 give 2 + 3*0.1 = 2.3.
        double sourceTime = video.SourceStart + time * Math.Max(0.1, video.PlaybackRate);
        // Looping wraps by the provider duration, e.g. 12.5 in a clip of duration 10 becomes 2.5;
        // a zero duration skips the wrap.
        if (video.Loops && provider.Duration > 0)
        {
            sourceTime %= provider.Duration;
        }
        var srv = provider.GetTexture(sourceTime);
        // No frame for this time means the layer draws nothing this frame.
        if (srv == null)
        {
            return;
        }
        // Video always uses the whole frame, with no crop, motion or border.
        RenderMedia(engine, target, project, layer, geometry, analysis, time, audioTime,
            srv, provider.Width, provider.Height, video.FitMode, video.Adjustments, video.CornerRadius,
            StillMotion.None, 0f, NormalizedPoint.Zero, NormalizedSize.Full, 0f, RGBA.Clear);
    }

    /// <summary>
    /// Draws a texture as an oriented quad into a layer's offscreen target, applying the shared geometry
    /// (position/rotation/opacity), the motion effect, and the image-fitting mode. Video passes the full
    /// source rectangle with no motion and no border.
    /// </summary>
    private void RenderMedia(RenderEngine engine, OffscreenTarget target, Project project,
        Layer layer, LayerGeometry geometry, AudioAnalysis? analysis, double time, double audioTime,
        ID3D11ShaderResourceView srv, int textureWidth, int textureHeight,
        MediaFitMode fitMode, ImageAdjustments adjustments, float cornerRadius,
        StillMotion motion, float motionIntensity, NormalizedPoint cropOrigin, NormalizedSize cropSize,
        float borderWidth, RGBA borderColor)
    {
        // Needed before the shader objects and constant buffers below are used.
        EnsureResources(engine);

        // Start from the layer's resolved geometry quad.
        var ndc = geometry.ToNdc();
        // The fit and motion steps below rewrite these four values; top is the upper edge and
        // height extends downward, as the FillCanvas values (-1, 1, 2, 2) covering the whole NDC
        // square show.
        float left = ndc.Left, top = ndc.Top, width = ndc.Width, height = ndc.Height;

        // Zero-height targets or textures fall back to aspect 1 so nothing divides by zero.
        float canvasAspect = target.Height > 0 ? (float)target.Width / target.Height : 1f;
        float textureAspect = textureHeight > 0 ? (float)textureWidth / textureHeight : 1f;

        // Source crop (normalized UV sub-rectangle), then the image-fitting mode may narrow it or reshape the quad.
        float uvOriginU = (float)cropOrigin.X;
        float uvOriginV = (float)cropOrigin.Y;
        float uvSizeU = (float)cropSize.Width;
        float uvSizeV = (float)cropSize.Height;
        // Fit and Fill shape the quad from the crop's own aspect, not the whole texture's.
        if (uvSizeV > 0) textureAspect *= uvSizeU / uvSizeV;

        // Only FillCanvas overrides the layer rotation; SlowRotate later adds to it.
        float rotationDegrees = geometry.Rotation;

        switch (fitMode)
        {
            case MediaFitMode.FillCanvas:
                // Cover the whole canvas, trimming the crop to the canvas aspect.
                left = -1f;
                top = 1f;
                width = 2f;
                height = 2f;
                rotationDegrees = 0f;
                // Trims the crop's longer axis symmetrically; a 4:3 crop on a 16:9 canvas takes
                // the else branch with keep = 1.333/1.778 = 0.75, cutting 12.5% of the crop from
                // top and bottom.
                if (textureAspect > canvasAspect)
                {
                    // Wider than the canvas: keep the central canvasAspect/textureAspect share of
                    // the crop width.
                    float keep = canvasAspect / textureAspect;
                    uvOriginU += (1f - keep) * 0.5f * uvSizeU;
                    uvSizeU *= keep;
                }
                else
                {
                    float keep = textureAspect / canvasAspect;
                    uvOriginV += (1f - keep) * 0.5f * uvSizeV;
                    uvSizeV *= keep;
                }
                break;
            case MediaFitMode.Fit:
                // The whole (cropped) texture, letterboxed/pillarboxed inside the layer's rectangle.
                float rectAspect = height > 1e-5f ? width * canvasAspect / height : 1f;
                // A wider texture keeps the full width and centres a shorter height, otherwise the
                // height is kept; a square texture in a 1x1 NDC rect on a 16:9 canvas gets width
                // 1/1.778 = 0.5625 and moves right by about 0.219.
                if (textureAspect > rectAspect)
                {
                    float fitHeight = width * canvasAspect / textureAspect;
                    top -= (height - fitHeight) * 0.5f;
                    height = fitHeight;
                }
                else
                {
                    float fitWidth = height * textureAspect / canvasAspect;
                    left += (width - fitWidth) * 0.5f;
                    width = fitWidth;
                }
                break;
            // Stretch keeps both the layer quad and the crop, so the texture is scaled
            // independently on each axis to fill the quad.
            case MediaFitMode.Stretch:
                break;
        }
        // Motion progress p runs 0..1 over the project, so time 5 of duration 20 gives 0.25; time
        // is clamped to the project, and a zero duration freezes all motion at its start.
        double clampedTime = project.Duration > 0 ? Math.Clamp(time, 0, project.Duration) : 0;
        float p = project.Duration > 0 ? (float)(clampedTime / project.Duration) : 0f;
        // Intensity is clamped to 0..1 and scales every motion effect; 0 turns motion off.
        float strength = Math.Clamp(motionIntensity, 0f, 1f);

        switch (motion)
        {
            case StillMotion.KenBurnsIn:
            case StillMotion.KenBurnsOut:
                // Slow zoom toward (in) or away from (out) the crop's center.
                float zoomT = motion == StillMotion.KenBurnsIn ? p : 1f - p;
                // Zoom narrows the UV window around the crop centre; strength 1 at p 0.5 gives
                // zoom 1.09, so each UV side shrinks to about 92% of the crop.
                float zoom = 1f + 0.18f * strength * zoomT;
                float zoomedW = uvSizeU / zoom, zoomedH = uvSizeV / zoom;
                uvOriginU += (uvSizeU - zoomedW) * 0.5f;
                uvOriginV += (uvSizeV - zoomedH) * 0.5f;
                uvSizeU = zoomedW;
                uvSizeV = zoomedH;
                break;
            case StillMotion.Sway:
                // Two sine waves of different speed move the quad; at full strength it shifts at
                // most 0.024 horizontally and 0.02 vertically in NDC.
                float phase = (float)clampedTime * 0.6f;
                left += 2f * MathF.Sin(phase) * 0.012f * strength;
                top -= 2f * MathF.Cos(phase * 0.8f) * 0.01f * strength;
                break;
            case StillMotion.SlowRotate:
                // Adds 3 degrees per time unit at full strength, on top of the layer rotation.
                rotationDegrees += (float)clampedTime * 3f * strength;
                break;
            case StillMotion.PulseToBeat:
                // Bass level at the audio time, or 0 without analysis; a level of 1 at full
                // strength gives scale 1.08.
                float energy = analysis?.Level(ReactiveBand.Bass, audioTime) ?? 0f;
                float scale = 1f + 0.08f * strength * energy;
                float newWidth = width * scale, newHeight = height * scale;
                // Shifting left and top by half the growth keeps the quad centred while it scales.
                left -= (newWidth - width) * 0.5f;
                top += (newHeight - height) * 0.5f;
                width = newWidth;
                height = newHeight;
                break;
            case StillMotion.None:
                break;
        }

        // Before the main pass, optionally blur the (cropped, fitted) image into a canvas-sized texture
        // with a separable Gaussian: a horizontal then a vertical 1-D blur.
        var context = engine.Context;
        // Without blur the main pass reads the source texture through the crop, fit and zoom UV
        // window computed above.
        var sourceSrv = srv;
        float drawUvOriginU = uvOriginU, drawUvOriginV = uvOriginV, drawUvSizeU = uvSizeU, drawUvSizeV = uvSizeV;
        OffscreenTarget? blurred = null;
        OffscreenTarget? intermediate = null;
        ID3D11ShaderResourceView? intermediateSrv = null;
        ID3D11ShaderResourceView? blurredSrv = null;
        // Blur values of 0.002 or less skip both blur passes.
        if (adjustments.Blur > 0.002f)
        {
            float minDim = MathF.Min(target.Width, target.Height);
            // Blur radius in pixels, scaled by the target's shorter side relative to 720: Blur 0.5
            // on a 1920x1080 target gives 0.5*40*1.5 = 30.
            float pixelAmount = adjustments.Blur * 40f * (minDim / 720f);
            // Two temporary targets the size of the layer target, created on every blurred draw
            // and released at the end of this method.
            intermediate = engine.CreateOffscreenTarget(target.Width, target.Height, target.PixelFormat);
            blurred = engine.CreateOffscreenTarget(target.Width, target.Height, target.PixelFormat);
            intermediateSrv = engine.Device.CreateShaderResourceView(intermediate.ColorTexture, null);
            blurredSrv = engine.Device.CreateShaderResourceView(blurred.ColorTexture, null);

            context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            context.VSSetShader(_blurVertexShader);
            context.PSSetShader(_blurPixelShader);
            context.VSSetConstantBuffer(0, _blurParamsBuffer);
            context.PSSetConstantBuffer(0, _blurParamsBuffer);
            context.PSSetSampler(0, _samplerState);
            context.RSSetViewport(new Vortice.Mathematics.Viewport(0, 0, target.Width, target.Height));
            // No blend state, so each blur pass overwrites its target instead of compositing.
            context.OMSetBlendState(null);

            // 1) Horizontal blur: the fitted image → intermediate.
            UpdateBlurParamsBuffer(engine, uvOriginU, uvOriginV, uvSizeU, uvSizeV, 1f, 0f, uvSizeU / target.Width, uvSizeV / target.Height, pixelAmount);
            // The first pass samples the source through the crop and motion UV window, so its
            // result already contains them.
            context.OMSetRenderTargets(intermediate.RenderTargetView, null);
            context.PSSetShaderResource(0, srv);
            // Six vertices drawn as a triangle list, with no vertex buffer set by this method.
            context.DrawInstanced(6, 1, 0, 0);

            // 2) Vertical blur: intermediate → blurred (whole texture).
            UpdateBlurParamsBuffer(engine, 0f, 0f, 1f, 1f, 0f, 1f, 1f / target.Width, 1f / target.Height, pixelAmount);
            // The second pass reads the whole intermediate, stepping one pixel per texel.
            context.OMSetRenderTargets(blurred.RenderTargetView, null);
            context.PSSetShaderResource(0, intermediateSrv);
            context.DrawInstanced(6, 1, 0, 0);

            // Unbinds the intermediate so it is no longer bound as shader input.
            context.PSSetShaderResource(0, null);
            // The main pass now draws the canvas-sized blurred texture over its full 0..1 UV
            // range, since crop and zoom were applied in the first blur pass.
            sourceSrv = blurredSrv;
            drawUvOriginU = 0f;
            drawUvOriginV = 0f;
            drawUvSizeU = 1f;
            drawUvSizeV = 1f;
        }

        // Uploads the final quad, UV window and adjustments; this must happen before the draw that
        // reads the buffer.
        UpdateParamsBuffer(engine, left, top, width, height, drawUvOriginU, drawUvOriginV, drawUvSizeU, drawUvSizeV,
            geometry.Opacity, rotationDegrees, canvasAspect, adjustments, cornerRadius,
            borderWidth, borderColor);

        context.OMSetRenderTargets(target.RenderTargetView, null);
        context.RSSetViewport(new Vortice.Mathematics.Viewport(0, 0, target.Width, target.Height));
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.VSSetShader(_vertexShader);
        context.PSSetShader(_pixelShader);
        context.VSSetConstantBuffer(0, _paramsBuffer);
        context.PSSetConstantBuffer(0, _paramsBuffer);
        context.PSSetShaderResource(0, sourceSrv);
        context.PSSetSampler(0, _samplerState);
        // Blend factors One and InverseSourceAlpha compute src + dst*(1 - srcAlpha) into the layer
        // target.
        context.OMSetBlendState(_blendState);
        context.DrawInstanced(6, 1, 0, 0);
        // Resetting the blend state and unbinding the texture leave the context neutral for the
        // next renderer and unbind the blurred view before it is disposed below.
        context.OMSetBlendState(null);
        context.PSSetShaderResource(0, null);

        // Views are disposed before the targets they were created from.
        intermediateSrv?.Dispose();
        blurredSrv?.Dispose();
        intermediate?.Dispose();
        blurred?.Dispose();
    }

    /// <summary>
    /// Draws a still media texture as an alpha-blended disc into the target, with its own center/size in
    /// normalized canvas space. Returns false if no texture is registered under the key.
    /// </summary>
    public bool TryRenderTexturedDisc(RenderEngine engine, OffscreenTarget target, string key,
        float centerX, float centerY, float diameter, float canvasAspect, float opacity)
    {
        // Only the texture map is checked, so a registered texture draws here even if its key is
        // also marked missing.
        if (string.IsNullOrEmpty(key) || !_texturesByKey.TryGetValue(key, out var tex))
        {
            return false;
        }
        EnsureResources(engine);

        // Width is divided by the canvas aspect so the disc is round in pixels: diameter 0.5 on a
        // 2:1 canvas gives width 0.25, left = centerX - 0.125 and top = centerY + 0.25.
        float height = diameter;
        float width = diameter / canvasAspect;
        float left = centerX - width * 0.5f;
        float top = centerY + height * 0.5f;

        // Full UV range, no rotation, identity adjustments, corner radius 1 and no border.
        UpdateParamsBuffer(engine, left, top, width, height, 0f, 0f, 1f, 1f,
            opacity, 0f, canvasAspect, s_identityAdjustments, 1f, 0f, RGBA.Clear);

        var context = engine.Context;
        context.OMSetRenderTargets(target.RenderTargetView, null);
        context.RSSetViewport(new Vortice.Mathematics.Viewport(0, 0, target.Width, target.Height));
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.VSSetShader(_vertexShader);
        context.PSSetShader(_pixelShader);
        context.VSSetConstantBuffer(0, _paramsBuffer);
        context.PSSetConstantBuffer(0, _paramsBuffer);
        context.PSSetShaderResource(0, tex.Srv);
        context.PSSetSampler(0, _samplerState);
        context.OMSetBlendState(_blendState);
        context.DrawInstanced(6, 1, 0, 0);
        context.OMSetBlendState(null);
        context.PSSetShaderResource(0, null);
        return true;
    }

    private void EnsureResources(RenderEngine engine)
    {
        // The body runs once per instance; every later call returns here.
        if (_resourcesReady)
        {
            return;
        }

        // Both shaders come from one source file, with VSMain and PSMain as entry points.
        byte[] vsBytecode = ShaderCompiler.CompileVertexShader(ShaderFile, "VSMain");
        byte[] psBytecode = ShaderCompiler.CompilePixelShader(ShaderFile, "PSMain");
        _vertexShader = engine.Device.CreateVertexShader(vsBytecode);
        _pixelShader = engine.Device.CreatePixelShader(psBytecode);

        // Dynamic and CPU-writable so UpdateParamsBuffer can rewrite it with WriteDiscard before
        // each draw.
        var bufferDesc = new BufferDescription
        {
            ByteWidth = (uint)Marshal.SizeOf<ImageParamsCBuffer>(),
            BindFlags = BindFlags.ConstantBuffer,
            Usage = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write,
            MiscFlags = ResourceOptionFlags.None,
            StructureByteStride = 0
        };
        _paramsBuffer = engine.Device.CreateBuffer(bufferDesc);

        _samplerState = engine.Device.CreateSamplerState(SamplerDescription.LinearClamp);
        // The shader color is added unscaled over existing content weighted by one minus its
        // alpha.
        _blendState = engine.Device.CreateBlendState(new BlendDescription(Blend.One, Blend.InverseSourceAlpha));

        // Blur pass (separable Gaussian) — its own shaders and constant buffer.
        byte[] blurVsBytecode = ShaderCompiler.CompileVertexShader(BlurShaderFile, "VSMain");
        byte[] blurPsBytecode = ShaderCompiler.CompilePixelShader(BlurShaderFile, "PSMain");
        _blurVertexShader = engine.Device.CreateVertexShader(blurVsBytecode);
        _blurPixelShader = engine.Device.CreatePixelShader(blurPsBytecode);

        var blurBufferDesc = new BufferDescription
        {
            ByteWidth = (uint)Marshal.SizeOf<BlurParamsCBuffer>(),
            BindFlags = BindFlags.ConstantBuffer,
            Usage = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write,
            MiscFlags = ResourceOptionFlags.None,
            StructureByteStride = 0
        };
        _blurParamsBuffer = engine.Device.CreateBuffer(blurBufferDesc);
        // Set last, once every object above exists.
        _resourcesReady = true;
    }

    private void UpdateParamsBuffer(RenderEngine engine, float left, float top, float width, float height,
        float uvOriginU, float uvOriginV, float uvSizeU, float uvSizeV, float opacity, float rotationDegrees,
        float canvasAspect, ImageAdjustments adjustments, float cornerRadius, float borderWidth, RGBA borderColor)
    {
        // Degrees become radians with the sign flipped, so 90 degrees is stored as -pi/2.
        float rotationRadians = -rotationDegrees * (MathF.PI / 180f);

        // The filter yields the R, G and B rows of a 3x4 color matrix, copied component by
        // component into the buffer.
        var color = ColorGrading.Matrix(adjustments.Filter);

        var cbuffer = new ImageParamsCBuffer
        {
            RectLeft = left, RectTop = top, RectWidth = width, RectHeight = height,
            UvOriginU = uvOriginU, UvOriginV = uvOriginV, UvSizeU = uvSizeU, UvSizeV = uvSizeV,
            Opacity = opacity, RotationRadians = rotationRadians, CanvasAspect = canvasAspect,
            CornerRadius = cornerRadius,
            MatrixRx = color.R.X, MatrixRy = color.R.Y, MatrixRz = color.R.Z, MatrixRw = color.R.W,
            MatrixGx = color.G.X, MatrixGy = color.G.Y, MatrixGz = color.G.Z, MatrixGw = color.G.W,
            MatrixBx = color.B.X, MatrixBy = color.B.Y, MatrixBz = color.B.Z, MatrixBw = color.B.W,
            Brightness = adjustments.Brightness, Contrast = adjustments.Contrast,
            Saturation = adjustments.Saturation, Dim = adjustments.Dim,
            BorderColorR = borderColor.R, BorderColorG = borderColor.G, BorderColorB = borderColor.B, BorderColorA = borderColor.A,
            BorderWidth = borderWidth
        };

        // WriteDiscard gives a fresh region on each map, so the whole struct is rewritten; Unmap
        // runs even if the copy throws.
        var mapped = engine.Context.Map(_paramsBuffer!, 0, MapMode.WriteDiscard);
        try
        {
            Marshal.StructureToPtr(cbuffer, mapped.DataPointer, false);
        }
        finally
        {
            engine.Context.Unmap(_paramsBuffer!, 0);
        }
    }

    private void UpdateBlurParamsBuffer(RenderEngine engine, float uvOriginU, float uvOriginV, float uvSizeU, float uvSizeV,
        float directionX, float directionY, float texelSizeX, float texelSizeY, float amount)
    {
        var cbuffer = new BlurParamsCBuffer
        {
            UvOriginU = uvOriginU, UvOriginV = uvOriginV, UvSizeU = uvSizeU, UvSizeV = uvSizeV,
            DirectionX = directionX, DirectionY = directionY,
            TexelSizeX = texelSizeX, TexelSizeY = texelSizeY,
            Amount = amount
        };

        // Same map, copy and unmap pattern as UpdateParamsBuffer, for the blur buffer.
        var mapped = engine.Context.Map(_blurParamsBuffer!, 0, MapMode.WriteDiscard);
        try
        {
            Marshal.StructureToPtr(cbuffer, mapped.DataPointer, false);
        }
        finally
        {
            engine.Context.Unmap(_blurParamsBuffer!, 0);
        }
    }

    /// <summary>
    /// Releases every cached texture and video provider, then the shared GPU objects, with each
    /// view released before its texture.
    /// </summary>
    public void Dispose()
    {
        foreach (var entry in _texturesByKey.Values)
        {
            entry.Srv.Dispose();
            entry.Texture.Dispose();
        }
        _texturesByKey.Clear();
        foreach (var provider in _videoProvidersByKey.Values)
        {
            provider.Dispose();
        }
        _videoProvidersByKey.Clear();
        _blendState?.Dispose();
        _samplerState?.Dispose();
        _blurParamsBuffer?.Dispose();
        _blurPixelShader?.Dispose();
        _blurVertexShader?.Dispose();
        _paramsBuffer?.Dispose();
        _pixelShader?.Dispose();
        _vertexShader?.Dispose();
    }
}
