/*
 * Turns per-frame quantized spectrum bytes and band levels into instanced rounded-rectangle draws
 * for five visualizer kinds: bar spectrum, waveform, ray circle, particle sphere and a progress
 * bar. Render picks the kind, resolves the spectrum frame for the audio time and hands it to a
 * per-kind method. That method downsamples and temporally smooths the data, optionally blends in a
 * band level, then builds two parallel float lists: eight floats per instance and four color
 * floats per instance. The lists are copied into dynamic structured buffers, and each draw binds
 * the one shader pair, the aspect constant buffer and the buffer views, then issues six vertices
 * per instance. GPU objects are created lazily by EnsureResources and shared by every layer, while
 * smoothing, level and rotation state persist per layer id across frames.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Jaltedex.Core.Audio;
using Jaltedex.Model;

namespace Jaltedex.Core.Rendering;

/// <summary>
/// Draws the visualizer layers (spectrum, waveform, circle, spherical and
/// progress bar) into the layer's offscreen target. The CPU expands the
/// streamed spectrum magnitudes into per-instance data in clip space, and a
/// vertex+pixel shader pair renders one rounded-rectangle instance each.
/// </summary>
public class SpectrumRenderer : ILayerRenderer, IDisposable
{
    /// <summary>
    /// Upper bound for the spectrum bar count; RenderSpectrum clamps BarCount into 2..256, which
    /// keeps bar and radial spectra well under MaxWaveformInstances.
    /// </summary>
    private const int MaxBars = 256;

    /// <summary>
    /// Set only at the very end of EnsureResources, so if any creation call throws, the next render
    /// runs resource creation again from the top.
    /// </summary>
    private bool _resourcesReady;

    // One shared shader for the entire visualizer family — spectrum, waveform,
    // progress bar, circle, and spherical all draw through the same instanced
    // rounded-rectangle shader (with per-instance color and a blend state that
    // can be swapped for the screen-add look of spherical particles).
    private const string WaveformShaderFile = "Waveform.hlsl";
    /// <summary>
    /// Capacity, in instances, of the shared instance and color buffers used by the bar spectrum,
    /// radial spectrum, waveform, circle and progress bar. Mirrored waveforms reach 2 × 511 = 1022
    /// instances at the 512-point cap, and circles at most 360.
    /// </summary>
    private const int MaxWaveformInstances = 1024;
    /// <summary>
    /// Floats per instance in every instance list and buffer; each instance count in this class is
    /// the list length divided by this value, so every appended instance must contribute exactly
    /// eight floats, as BuildFilledInstances writes by hand.
    /// </summary>
    private const int WaveformInstanceFloats = 8;
    private ID3D11VertexShader? _waveformVertexShader;
    private ID3D11PixelShader? _waveformPixelShader;
    private ID3D11Buffer? _waveformParamsBuffer;
    private ID3D11Buffer? _waveformInstanceBuffer;
    private ID3D11ShaderResourceView? _waveformInstanceSrv;
    private ID3D11Buffer? _waveformColorBuffer;
    private ID3D11ShaderResourceView? _waveformColorSrv;
    private ID3D11BlendState? _waveformBlendState;

    /// <summary>
    /// Matches the vertex shader's constant buffer at slot 0; the three pad floats bring it to 16
    /// bytes, the multiple Direct3D 11 requires for constant buffer sizes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 16)]
    private struct WaveformParamsCBuffer
    {
        /// <summary>
        /// Canvas width divided by height, sent on every draw by UpdateWaveformParamsBuffer.
        /// </summary>
        public float CanvasAspect;
        public float Pad0;
        public float Pad1;
        public float Pad2;
    }

    // Spherical (particle sphere) is denser than any other 2D visualizer, so
    // it gets its own larger structured buffers pair, bound with a screen
    // (additive-toward-opaque) blend state for the glowing look.
    private const int MaxSphericalInstances = 3000;
    /// <summary>
    /// Sized for MaxSphericalInstances; RenderSpherical clamps the particle count to that same
    /// limit, so a full sphere fits.
    /// </summary>
    private ID3D11Buffer? _sphericalInstanceBuffer;
    private ID3D11ShaderResourceView? _sphericalInstanceSrv;
    private ID3D11Buffer? _sphericalColorBuffer;
    private ID3D11ShaderResourceView? _sphericalColorSrv;
    private ID3D11BlendState? _screenBlendState;

    // The dots spectrum style is the densest spectrum path — a full bar column
    // of dot instances — so, like spherical, it gets its own structured buffer
    // pair.
    private const int MaxSpectrumDotInstances = 16384;
    /// <summary>
    /// Sized for MaxSpectrumDotInstances; BuildSpectrumBarInstances caps each column at
    /// MaxSpectrumDotInstances / barCount dots, so all columns together stay within it.
    /// </summary>
    private ID3D11Buffer? _spectrumDotInstanceBuffer;
    private ID3D11ShaderResourceView? _spectrumDotInstanceSrv;
    private ID3D11Buffer? _spectrumDotColorBuffer;
    private ID3D11ShaderResourceView? _spectrumDotColorSrv;

    // Per-layer smoothing state and timing.
    private readonly Dictionary<Guid, float[]> _smoothedBarsByLayer = new();
    /// <summary>
    /// Smoothed band level per layer, advanced by ComputeSmoothedLevel; a layer's first read yields
    /// zero.
    /// </summary>
    private readonly Dictionary<Guid, float> _smoothedLevelByLayer = new();
    /// <summary>
    /// Last render time seen per layer, used by circle and spherical to derive the frame delta for
    /// rotation.
    /// </summary>
    private readonly Dictionary<Guid, double> _lastCircleTimeByLayer = new();
    /// <summary>
    /// Accumulated rotation per layer in degrees, converted to radians only where it is used.
    /// </summary>
    private readonly Dictionary<Guid, float> _rotationPhaseByLayer = new();

    public SpectrumRenderer(RenderEngine renderEngine)
    {
    }

    // -----------------------------------------------------------------------
    // ILayerRenderer implementation
    // -----------------------------------------------------------------------

    public void Render(RenderEngine engine, OffscreenTarget target, Project project, Layer layer,
        LayerGeometry geometry, AudioAnalysis? analysis, double time, double audioTime)
    {
        // Only visualizer content is drawn here; any other layer content returns without touching
        // the GPU.
        if (layer.Content is not VisualizerContent visualizer)
            return;

        // The progress bar depends only on project time and duration, so it is handled before the
        // audio analysis checks that would otherwise skip it.
        if (visualizer.Type == VisualizerType.ProgressBar)
        {
            EnsureResources(engine);
            RenderProgressBar(engine, target, visualizer, geometry, project, time);
            return;
        }

        if (visualizer.Type != VisualizerType.Spectrum &&
            visualizer.Type != VisualizerType.Waveform &&
            visualizer.Type != VisualizerType.Circle &&
            visualizer.Type != VisualizerType.SphericalField)
            return;

        // Audio-driven kinds need at least one quantized spectrum frame; with none, nothing is
        // drawn and no GPU resources are created.
        if (analysis == null || analysis.QuantizedSpectrum.Count == 0)
            return;

        EnsureResources(engine);

        // Resolve the spectrum frame for this render.
        var spectrum = GetSpectrumFrame(analysis, audioTime);
        // Null when both the requested frame and its clamped fallback are missing from the
        // spectrum map.
        if (spectrum == null) return;

        // Spectrum is the fallback branch, since the check above admits only these four types.
        if (visualizer.Type == VisualizerType.Waveform)
            RenderWaveform(engine, target, layer, visualizer, geometry, spectrum, analysis, audioTime);
        else if (visualizer.Type == VisualizerType.SphericalField)
            RenderSpherical(engine, target, layer, visualizer, geometry, spectrum, time, analysis, audioTime);
        else if (visualizer.Type == VisualizerType.Circle)
            RenderCircle(engine, target, layer, visualizer, geometry, spectrum, time, analysis, audioTime);
        else
            RenderSpectrum(engine, target, layer, visualizer, geometry, spectrum, analysis, audioTime);
    }

    // -----------------------------------------------------------------------
    // Spectrum renderer
    // -----------------------------------------------------------------------

    private void RenderSpectrum(
        RenderEngine engine,
        OffscreenTarget target,
        Layer layer,
        VisualizerContent visualizer,
        LayerGeometry geometry,
        byte[] spectrum,
        AudioAnalysis? analysis,
        double audioTime)
    {
        var sp = visualizer.Spectrum;
        // A bar count outside 2..256 is pulled into range, e.g. 400 becomes 256 and 1 becomes 2.
        int barCount = Math.Clamp(sp.BarCount, 2, MaxBars);
        // previous is null on a layer's first frame, and DownsampleToFloats then skips temporal
        // smoothing.
        _smoothedBarsByLayer.TryGetValue(layer.Id, out var previous);

        var magnitudes = DownsampleToFloats(spectrum, barCount,
            visualizer.Reactivity.Sensitivity, visualizer.Reactivity.Smoothing, previous);
        // ApplyBandBlend works in place, so the array stored next already includes the level swell
        // and becomes next frame's smoothing history.
        magnitudes = ApplyBandBlend(magnitudes, layer.Id, visualizer.Reactivity, analysis, audioTime);
        _smoothedBarsByLayer[layer.Id] = magnitudes;

        // ToNdc yields the left edge, top edge, width and height in clip space; y grows upward, so
        // the vertical center lies half a height below the top.
        var (left, top, ndcWidth, layerHeight) = geometry.ToNdc();
        float centerY = top - layerHeight * 0.5f;
        // The canvas aspect rides along so round shapes stay round on any canvas.
        float canvasAspect = target.Height > 0 ? (float)target.Width / target.Height : 1f;

        var instances = new List<float>(barCount * WaveformInstanceFloats);
        var colors = new List<float>(barCount * 4);
        bool isRadial = sp.Direction == SpectrumDirection.Radial;
        // Dots only applies to linear directions; a radial spectrum with the Dots style still
        // draws capsules.
        bool isDots = !isRadial && sp.Style == SpectrumBarStyle.Dots;
        if (isRadial)
            BuildSpectrumRadialInstances(instances, colors, visualizer.Palette, magnitudes, sp,
                centerX: left + ndcWidth * 0.5f, centerY: centerY,
                ndcWidth: ndcWidth, ndcHeight: layerHeight, canvasAspect: canvasAspect, geometry.Opacity);
        else
            BuildSpectrumBarInstances(instances, colors, visualizer.Palette, magnitudes, sp,
                left, ndcWidth, centerY, layerHeight, canvasAspect, geometry.Opacity, isDots);

        // Dots can outgrow the regular instance buffer; everything else fits it.
        if (isDots)
            DrawSpectrumInstances(engine, target, instances, colors, canvasAspect,
                _spectrumDotInstanceBuffer!, _spectrumDotInstanceSrv!, _spectrumDotColorBuffer!, _spectrumDotColorSrv!,
                MaxSpectrumDotInstances);
        else
            DrawSpectrumInstances(engine, target, instances, colors, canvasAspect,
                _waveformInstanceBuffer!, _waveformInstanceSrv!, _waveformColorBuffer!, _waveformColorSrv!,
                MaxWaveformInstances);
    }

    // Uploads the spectrum's instance and color data into the given buffer
    // pair and draws one rounded-rectangle instance per entry.
    private void DrawSpectrumInstances(
        RenderEngine engine,
        OffscreenTarget target,
        List<float> instances,
        List<float> colors,
        float canvasAspect,
        ID3D11Buffer instanceBuffer,
        ID3D11ShaderResourceView instanceSrv,
        ID3D11Buffer colorBuffer,
        ID3D11ShaderResourceView colorSrv,
        int maxInstances)
    {
        // The instance count comes from the float list; the color list is expected to hold four
        // floats for each of those instances.
        int instanceCount = instances.Count / WaveformInstanceFloats;
        if (instanceCount == 0) return;

        // Both uploads rewrite the whole buffer, zero-padding past the last instance.
        UpdateInstanceBuffer(engine, instanceBuffer, maxInstances, instances.ToArray());
        UpdateInstanceColorBuffer(engine, colorBuffer, maxInstances, colors.ToArray());
        UpdateWaveformParamsBuffer(engine, canvasAspect);

        var ctx = engine.Context;
        // The viewport covers the full target because instance positions already arrive in clip
        // space.
        ctx.OMSetRenderTargets(target.RenderTargetView);
        ctx.RSSetViewport(new Viewport(0, 0, target.Width, target.Height));
        // No vertex or index buffer is bound in this method; six vertices per instance form the
        // two triangles of each quad.
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(_waveformVertexShader!);
        ctx.PSSetShader(_waveformPixelShader!);
        ctx.VSSetConstantBuffer(0, _waveformParamsBuffer!);
        // Slot 0 holds the instance floats and slot 1 the per-instance colors, in the same order
        // the builders append them.
        ctx.VSSetShaderResource(0, instanceSrv);
        ctx.VSSetShaderResource(1, colorSrv);
        // One / InverseSourceAlpha is premultiplied-alpha over compositing.
        ctx.OMSetBlendState(_waveformBlendState!);
        ctx.DrawInstanced(6, (uint)instanceCount, 0, 0);
        // Restoring the default blend state keeps this draw's blending from carrying into whatever
        // draws next on the context.
        ctx.OMSetBlendState(null);
    }

    /// <summary>
    /// One rounded-rectangle instance per bar, laid out left to right across
    /// the layer and anchored according to the spectrum direction. The Dots
    /// style replaces each bar with a column of equally sized circles.
    /// </summary>
    private static void BuildSpectrumBarInstances(List<float> instances, List<float> colors,
        Palette palette, float[] magnitudes, SpectrumParams sp,
        float left, float ndcWidth, float centerY, float ndcHeight, float canvasAspect,
        double opacity, bool isDots)
    {
        int barCount = magnitudes.Length;
        if (barCount == 0) return;

        // Each bar owns an equal cell: width 2.0 and 64 bars give cells of 0.03125, and a gap of
        // 0.25 leaves bars 0.0234 wide.
        float cellWidth = ndcWidth / barCount;
        // Gap is capped at 0.9 so bars never shrink to zero width.
        float gapFactor = Math.Clamp(sp.Gap, 0f, 0.9f);
        float availableWidth = cellWidth * (1f - gapFactor);
        float cornerRadius = Math.Clamp(sp.CornerRadius, 0f, 1f);
        // Colors run across the palette from t = 0 on the first bar to t = 1 on the last, since
        // the divisor is barCount - 1.
        float[] barColors = BuildWaveformColors(palette, barCount, Math.Max(1, barCount - 1), opacity);
        // Splits the dot budget evenly among bars, e.g. 64 bars get 256 dots each; zero when dots
        // are off.
        int maxDotsPerBar = isDots ? Math.Max(1, MaxSpectrumDotInstances / barCount) : 0;

        for (int i = 0; i < barCount; i++)
        {
            // Values are capped at 1 and raised to FloorHeight, so a silent bar still shows a
            // minimum stub.
            float constrained = Math.Max(sp.FloorHeight, Math.Min(1f, magnitudes[i]));
            // x is the cell center, half a cell in from the cell's left edge.
            float x = left + cellWidth * (i + 0.5f);
            // With center 0, height 1 and extent 0.4: Down gives y = 0.3, so the bar spans
            // 0.1..0.5 and touches the +0.5 edge, the upper one since clip-space y grows upward;
            // the default gives y = -0.3, spanning -0.5..-0.1; Mirrored spans -0.2..0.2.
            float extent = ndcHeight * constrained;
            // Down anchors the bar to the lower edge of the layer, Mirrored centers it on the layer's
            // middle, and any other direction anchors it to the upper edge.
            float y = sp.Direction switch
            {
                SpectrumDirection.Down => centerY + ndcHeight * 0.5f - extent * 0.5f,
                SpectrumDirection.Mirrored => centerY,
                _ => centerY - ndcHeight * 0.5f + extent * 0.5f,
            };

            // Dots lay out their own positions from the anchored edge instead of using the bar
            // center computed above.
            if (isDots)
                AppendSpectrumDotColumn(instances, colors, sp.Direction, x, centerY, ndcHeight,
                    barHeight: extent, barWidth: availableWidth, canvasAspect, barColors, i, maxDotsPerBar);
            else
            {
                // Half-width and half-height are passed, so the quad is the full available width
                // by extent tall.
                PrimitiveInstanceBuilder.AppendQuadInstance(
                    instances, x, y, availableWidth * 0.5f, extent * 0.5f, cornerRadius, 0f, 0f);
                // Colors are appended in the same order as instances, so index i in both lists
                // belongs to the same bar.
                colors.Add(barColors[i * 4]);
                colors.Add(barColors[i * 4 + 1]);
                colors.Add(barColors[i * 4 + 2]);
                colors.Add(barColors[i * 4 + 3]);
            }
        }
    }

    /// <summary>
    /// Stacks circular dot instances, each as wide as the bar, along the bar's
    /// length; the number of dots follows the bar height, capped per bar.
    /// </summary>
    private static void AppendSpectrumDotColumn(List<float> instances, List<float> colors,
        SpectrumDirection direction, float x, float centerY, float ndcHeight,
        float barHeight, float barWidth, float canvasAspect, float[] barColors, int barColorIndex, int maxDotsForThisBar)
    {
        float dotDiameter = barWidth;
        // Dots sit 1.35 diameters apart, leaving a gap of about a third of a dot between
        // neighbours.
        float dotSpacing = dotDiameter * 1.35f;
        // Dot count follows bar length: barHeight 0.5 with width 0.02 (spacing 0.027) gives 18
        // dots. At least one dot is drawn and the per-bar budget caps the rest; the 1e-5 floor
        // avoids dividing by zero when the width is zero.
        int count = Math.Min(Math.Max(1, (int)(barHeight / Math.Max(dotSpacing, 1e-5f))), maxDotsForThisBar);
        float actualRadius = barWidth * 0.5f;
        // Dividing the horizontal half-size by the canvas aspect keeps the dot round on screen; on
        // a 16:9 canvas it is 1/1.78 of the vertical half-size in clip units.
        float hRadius = actualRadius / canvasAspect;
        for (int k = 0; k < count; k++)
        {
            // Distance from the anchored edge to dot k's center; the first dot sits half a width
            // in, so it does not cross the edge.
            float alongFromTip = k * dotSpacing + barWidth * 0.5f;
            float dotY = direction switch
            {
                SpectrumDirection.Down => centerY + ndcHeight * 0.5f - alongFromTip,
                SpectrumDirection.Mirrored => centerY + barHeight * 0.5f - alongFromTip,
                _ => centerY - ndcHeight * 0.5f + alongFromTip,
            };
            // Corner radius 1 turns the square quad into a circle.
            PrimitiveInstanceBuilder.AppendQuadInstance(instances, x, dotY, hRadius, actualRadius, 1f, 0f, 0f);
            colors.Add(barColors[barColorIndex * 4]);
            colors.Add(barColors[barColorIndex * 4 + 1]);
            colors.Add(barColors[barColorIndex * 4 + 2]);
            colors.Add(barColors[barColorIndex * 4 + 3]);
        }
    }

    /// <summary>
    /// One capsule per bar radiating outward from the layer's center, starting
    /// at a base ring and reaching further with the bar's magnitude.
    /// </summary>
    private static void BuildSpectrumRadialInstances(List<float> instances, List<float> colors,
        Palette palette, float[] magnitudes, SpectrumParams sp,
        float centerX, float centerY, float ndcWidth, float ndcHeight, float canvasAspect, double opacity)
    {
        int barCount = magnitudes.Length;
        if (barCount == 0) return;

        // Converts the layer width into height units with the canvas aspect and takes the smaller
        // side, so the ring fits the layer in both directions.
        float minDimension = Math.Min(ndcWidth * canvasAspect, ndcHeight);
        float baseClampedRadius = minDimension * 0.5f;
        // Bars start 45% of the way out; at magnitude 1 they reach baseRadius + 0.55 × half size,
        // exactly the half size, touching the layer's smaller edge.
        float baseRadius = baseClampedRadius * 0.45f;

        float gapFactor = Math.Clamp(sp.Gap, 0f, 0.9f);
        // Thickness spreads the layer height over the bars: height 1, 64 bars and gap 0.25 give
        // 0.0234, never below 0.004.
        float thickness = Math.Max(0.004f, ndcHeight / barCount * (1f - gapFactor) * 2f);
        // Radial capsules are either square-ended or fully rounded; any CornerRadius above 0.05
        // rounds them fully.
        float cornerRadius = sp.CornerRadius > 0.05f ? 1f : 0f;

        float[] barColors = BuildWaveformColors(palette, barCount, Math.Max(1, barCount - 1), opacity);
        for (int i = 0; i < barCount; i++)
        {
            // Only the floor is applied here, unlike the linear bars, which also cap at 1.
            float constrained = Math.Max(sp.FloorHeight, magnitudes[i]);
            // Bar 0 points right at angle 0; negating the sine makes higher indices step clockwise
            // in y-up clip space.
            float angle = (i / (float)barCount) * 2f * MathF.PI;
            float magnitudeRadius = baseRadius + baseClampedRadius * 0.55f * constrained;

            float cosAngle = MathF.Cos(angle);
            float sinAngle = -MathF.Sin(angle);
            // Horizontal offsets are divided by the aspect so the radial shape stays circular on a
            // non-square canvas.
            float ax = centerX + (cosAngle * baseRadius) / canvasAspect;
            float ay = centerY + (sinAngle * baseRadius);
            float bx = centerX + (cosAngle * magnitudeRadius) / canvasAspect;
            float by = centerY + (sinAngle * magnitudeRadius);

            // When AppendCapsuleSegment reports false no color is added, so the instance and color
            // lists stay index-aligned.
            if (!PrimitiveInstanceBuilder.AppendCapsuleSegment(instances, ax, ay, bx, by, canvasAspect, thickness, cornerRadius))
                continue;
            colors.Add(barColors[i * 4]);
            colors.Add(barColors[i * 4 + 1]);
            colors.Add(barColors[i * 4 + 2]);
            colors.Add(barColors[i * 4 + 3]);
        }
    }

    // -----------------------------------------------------------------------
    // Shared resource management
    // -----------------------------------------------------------------------

    private void EnsureResources(RenderEngine engine)
    {
        // The body runs once per renderer; every Render branch calls this before touching any
        // buffer field.
        if (_resourcesReady) return;

        // Both stage entry points come from the one shader file shared by every kind.
        var vsBytes = ShaderCompiler.CompileVertexShader(WaveformShaderFile, "VSMain");
        var psBytes = ShaderCompiler.CompilePixelShader(WaveformShaderFile, "PSMain");
        _waveformVertexShader = engine.Device.CreateVertexShader(vsBytes);
        _waveformPixelShader = engine.Device.CreatePixelShader(psBytes);

        // Dynamic with CPU write so UpdateWaveformParamsBuffer can remap it with WriteDiscard on
        // each draw.
        var cbDesc = new BufferDescription
        {
            ByteWidth = (uint)Marshal.SizeOf<WaveformParamsCBuffer>(),
            BindFlags = BindFlags.ConstantBuffer,
            Usage = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write,
            MiscFlags = ResourceOptionFlags.None,
            StructureByteStride = 0,
        };
        _waveformParamsBuffer = engine.Device.CreateBuffer(cbDesc);

        // Structured buffer with a one-float stride: the shader sees a flat float array of 1024 ×
        // 8 floats, 32768 bytes, and reads each instance's eight floats by offset.
        var bufferDesc = new BufferDescription
        {
            ByteWidth = MaxWaveformInstances * WaveformInstanceFloats * sizeof(float),
            BindFlags = BindFlags.ShaderResource,
            Usage = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write,
            MiscFlags = ResourceOptionFlags.BufferStructured,
            StructureByteStride = sizeof(float),
        };
        _waveformInstanceBuffer = engine.Device.CreateBuffer(bufferDesc);

        // Format must be Unknown for a structured buffer view; ElementWidth counts elements, here
        // single floats.
        var srvDesc = new ShaderResourceViewDescription
        {
            Format = Format.Unknown,
            ViewDimension = ShaderResourceViewDimension.Buffer,
            Buffer = new BufferShaderResourceView
            {
                ElementOffset = 0,
                ElementWidth = MaxWaveformInstances * WaveformInstanceFloats,
            },
        };
        _waveformInstanceSrv = engine.Device.CreateShaderResourceView(_waveformInstanceBuffer, srvDesc);

        // The color buffer uses a 16-byte stride, one four-float color element per instance, so
        // its view spans MaxWaveformInstances elements.
        var colorBufferDesc = new BufferDescription
        {
            ByteWidth = MaxWaveformInstances * 4 * sizeof(float),
            BindFlags = BindFlags.ShaderResource,
            Usage = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write,
            MiscFlags = ResourceOptionFlags.BufferStructured,
            StructureByteStride = 4 * sizeof(float),
        };
        _waveformColorBuffer = engine.Device.CreateBuffer(colorBufferDesc);

        var colorSrvDesc = new ShaderResourceViewDescription
        {
            Format = Format.Unknown,
            ViewDimension = ShaderResourceViewDimension.Buffer,
            Buffer = new BufferShaderResourceView
            {
                ElementOffset = 0,
                ElementWidth = MaxWaveformInstances,
            },
        };
        _waveformColorSrv = engine.Device.CreateShaderResourceView(_waveformColorBuffer, colorSrvDesc);

        // Premultiplied-alpha over: source times one plus destination times one minus source
        // alpha.
        _waveformBlendState = engine.Device.CreateBlendState(new BlendDescription(Blend.One, Blend.InverseSourceAlpha));

        // Spherical's own larger instance/color buffer pair, and the screen
        // (additive-toward-opaque) blend state used only when drawing it.
        var sphericalBufferDesc = new BufferDescription
        {
            ByteWidth = MaxSphericalInstances * WaveformInstanceFloats * sizeof(float),
            BindFlags = BindFlags.ShaderResource,
            Usage = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write,
            MiscFlags = ResourceOptionFlags.BufferStructured,
            StructureByteStride = sizeof(float),
        };
        _sphericalInstanceBuffer = engine.Device.CreateBuffer(sphericalBufferDesc);
        var sphericalSrvDesc = new ShaderResourceViewDescription
        {
            Format = Format.Unknown,
            ViewDimension = ShaderResourceViewDimension.Buffer,
            Buffer = new BufferShaderResourceView
            {
                ElementOffset = 0,
                ElementWidth = MaxSphericalInstances * WaveformInstanceFloats,
            },
        };
        _sphericalInstanceSrv = engine.Device.CreateShaderResourceView(_sphericalInstanceBuffer, sphericalSrvDesc);

        var sphericalColorBufferDesc = new BufferDescription
        {
            ByteWidth = MaxSphericalInstances * 4 * sizeof(float),
            BindFlags = BindFlags.ShaderResource,
            Usage = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write,
            MiscFlags = ResourceOptionFlags.BufferStructured,
            StructureByteStride = 4 * sizeof(float),
        };
        _sphericalColorBuffer = engine.Device.CreateBuffer(sphericalColorBufferDesc);
        var sphericalColorSrvDesc = new ShaderResourceViewDescription
        {
            Format = Format.Unknown,
            ViewDimension = ShaderResourceViewDimension.Buffer,
            Buffer = new BufferShaderResourceView
            {
                ElementOffset = 0,
                ElementWidth = MaxSphericalInstances,
            },
        };
        _sphericalColorSrv = engine.Device.CreateShaderResourceView(_sphericalColorBuffer, sphericalColorSrvDesc);

        // Screen blend: color is added over the inverse of the source color,
        // alpha composites as premultiplied over.
        _screenBlendState = engine.Device.CreateBlendState(new BlendDescription(
            Blend.One, Blend.InverseSourceColor, Blend.One, Blend.InverseSourceAlpha));

        // Spectrum's own buffer pair for the Dots style — allocated unconditionally.
        var spectrumDotBufferDesc = new BufferDescription
        {
            ByteWidth = MaxSpectrumDotInstances * WaveformInstanceFloats * sizeof(float),
            BindFlags = BindFlags.ShaderResource,
            Usage = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write,
            MiscFlags = ResourceOptionFlags.BufferStructured,
            StructureByteStride = sizeof(float),
        };
        // The Dots pair holds 16384 × 8 floats (512 KiB) for instances plus 16384 × 16 bytes (256
        // KiB) for colors.
        _spectrumDotInstanceBuffer = engine.Device.CreateBuffer(spectrumDotBufferDesc);
        _spectrumDotInstanceSrv = engine.Device.CreateShaderResourceView(_spectrumDotInstanceBuffer, new ShaderResourceViewDescription
        {
            Format = Format.Unknown,
            ViewDimension = ShaderResourceViewDimension.Buffer,
            Buffer = new BufferShaderResourceView
            {
                ElementOffset = 0,
                ElementWidth = MaxSpectrumDotInstances * WaveformInstanceFloats,
            },
        });

        var spectrumDotColorBufferDesc = new BufferDescription
        {
            ByteWidth = MaxSpectrumDotInstances * 4 * sizeof(float),
            BindFlags = BindFlags.ShaderResource,
            Usage = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write,
            MiscFlags = ResourceOptionFlags.BufferStructured,
            StructureByteStride = 4 * sizeof(float),
        };
        _spectrumDotColorBuffer = engine.Device.CreateBuffer(spectrumDotColorBufferDesc);
        _spectrumDotColorSrv = engine.Device.CreateShaderResourceView(_spectrumDotColorBuffer, new ShaderResourceViewDescription
        {
            Format = Format.Unknown,
            ViewDimension = ShaderResourceViewDimension.Buffer,
            Buffer = new BufferShaderResourceView
            {
                ElementOffset = 0,
                ElementWidth = MaxSpectrumDotInstances,
            },
        });

        // Set last so that partly created resources never count as ready.
        _resourcesReady = true;
    }

    // -----------------------------------------------------------------------
    // Spectrum helpers
    // -----------------------------------------------------------------------

    private byte[]? GetSpectrumFrame(AudioAnalysis analysis, double audioTime)
    {
        // Spectrum frames are keyed at 30 per second: audio time 2.5 s maps to frame 75. The cast
        // truncates toward zero, so times just below zero still land on frame 0.
        const int fps = 30;
        int frame = (int)(audioTime * fps);
        if (analysis.QuantizedSpectrum.TryGetValue(frame, out var bytes))
            return bytes;

        // Guards Keys.Max, which throws on an empty sequence.
        if (analysis.QuantizedSpectrum.Count == 0)
            return null;

        // Out-of-range frames fall back to the nearest end: a negative index uses frame 0 and one
        // past the end uses the highest key, while a gap inside the range still returns null.
        int maxKey = analysis.QuantizedSpectrum.Keys.Max();
        int clamped = Math.Clamp(frame, 0, maxKey);
        if (analysis.QuantizedSpectrum.TryGetValue(clamped, out bytes))
            return bytes;

        return null;
    }

    /// <summary>
    /// Reduces the spectrum bytes to targetCount values in 0..1 by taking the peak of each block,
    /// scaling by sensitivity and blending with previous; an empty spectrum yields all zeros and
    /// skips smoothing.
    /// </summary>
    private float[] DownsampleToFloats(byte[] spectrum, int targetCount, float sensitivity, float smoothing, float[]? previous)
    {
        var result = new float[targetCount];
        if (spectrum.Length == 0) return result;

        // Fractional block size: 64 bins into 16 bars gives 4, so bar 3 reads bins 12..15; 64 bins
        // into 256 bars gives 0.25, and each bin is shared by four bars.
        float blockSize = (float)spectrum.Length / targetCount;

        for (int i = 0; i < targetCount; i++)
        {
            int start = (int)(i * blockSize);
            // end is at least start + 1 so every block reads one bin, and it is capped at the
            // array length against float rounding.
            int end = Math.Max(start + 1, (int)((i + 1) * blockSize));
            end = Math.Min(end, spectrum.Length);

            byte maxVal = 0;
            for (int j = start; j < end; j++)
                if (spectrum[j] > maxVal) maxVal = spectrum[j];

            // The byte peak is mapped to 0..1 and scaled, e.g. 204 with sensitivity 1.5 gives 1.2,
            // clamped to 1.
            float value = (maxVal / 255f) * sensitivity;
            value = Math.Clamp(value, 0f, 1f);

            // Smoothing applies only when the history matches the current count, so a layer that
            // changes bar count or kind restarts unsmoothed.
            if (previous != null && previous.Length == targetCount && smoothing > 0f)
            {
                // Capped at 0.95 so each frame keeps at least 5% of the new value; previous 0.8,
                // new 0.2 and smoothing 0.5 give 0.5.
                float s = Math.Clamp(smoothing, 0f, 0.95f);
                value = previous[i] * s + value * (1f - s);
            }

            result[i] = value;
        }

        return result;
    }

    /// <summary>
    /// Exponential smoothing of the band level, scaled and clamped to 0..1 before blending; with no
    /// analysis the raw level is 0 and the stored value decays toward it. The first call starts
    /// from 0, so level 1 with smoothing 0.5 yields 0.5.
    /// </summary>
    private float ComputeSmoothedLevel(Guid layerId, Reactivity reactivity, AudioAnalysis? analysis, double audioTime)
    {
        float raw = (analysis?.Level(reactivity.Band, audioTime) ?? 0f) * reactivity.Sensitivity;
        raw = Math.Clamp(raw, 0f, 1f);

        _smoothedLevelByLayer.TryGetValue(layerId, out float previous);
        float s = Math.Clamp(reactivity.Smoothing, 0f, 0.95f);
        float smoothed = previous * s + raw * (1f - s);
        // Stored per layer so the next call continues the same curve; ApplyBandBlend and
        // RenderSpherical both read and update this entry.
        _smoothedLevelByLayer[layerId] = smoothed;
        return smoothed;
    }

    // Blends the smoothed band-energy level into every bar, as a level swell
    // on top of the spectrum shape.
    private float[] ApplyBandBlend(float[] bars, Guid layerId, Reactivity reactivity, AudioAnalysis? analysis, double audioTime)
    {
        // With the full range selected the spectrum passes through unchanged, and the stored level is not
        // advanced.
        if (reactivity.Band == ReactiveBand.FullRange || analysis == null)
            return bars;

        // Only reached for a specific band with analysis present.
        float level = ComputeSmoothedLevel(layerId, reactivity, analysis, audioTime);
        // The level dominates at 65%: bar 0.4 with level 0.8 becomes 0.14 + 0.52 = 0.66; the array
        // is changed in place and also returned.
        for (int i = 0; i < bars.Length; i++)
            bars[i] = bars[i] * 0.35f + level * 0.65f;
        return bars;
    }

    // -----------------------------------------------------------------------
    // Waveform renderer (instance-based path rectangles)
    // -----------------------------------------------------------------------

    private void RenderWaveform(
        RenderEngine engine,
        OffscreenTarget target,
        Layer layer,
        VisualizerContent visualizer,
        LayerGeometry geometry,
        byte[] spectrum,
        AudioAnalysis? analysis,
        double audioTime)
    {
        var wp = visualizer.Waveform;
        // Point count held in 8..512; at 512 points a mirrored line emits 1022 capsules, within
        // the 1024-instance buffer.
        int pointCount = Math.Clamp(wp.PointCount, 8, 512);

        // Shares the per-layer history with the other kinds; the stored array is the temporally
        // smoothed one, before spatial smoothing.
        _smoothedBarsByLayer.TryGetValue(layer.Id, out var previous);
        var magnitudes = DownsampleToFloats(spectrum, pointCount, visualizer.Reactivity.Sensitivity,
            visualizer.Reactivity.Smoothing, previous);
        magnitudes = ApplyBandBlend(magnitudes, layer.Id, visualizer.Reactivity, analysis, audioTime);
        _smoothedBarsByLayer[layer.Id] = magnitudes;

        // Spatial smoothing returns a new array used only for drawing, so neighbour averaging does
        // not feed back into next frame's history.
        var smoothed = ApplySpatialSmoothing(magnitudes, wp.Smoothness);

        var (left, top, ndcWidth, layerHeight) = geometry.ToNdc();
        float centerY = top - layerHeight * 0.5f;
        // Points are spread edge to edge: n points make n - 1 gaps, so the first sits on the left
        // edge and the last on the right; width 2 and 8 points give a step of about 0.2857.
        float step = pointCount > 1 ? ndcWidth / (pointCount - 1) : ndcWidth;
        float canvasAspect = target.Height > 0 ? (float)target.Width / target.Height : 1f;

        var instances = new List<float>(pointCount * WaveformInstanceFloats);
        var colors = new List<float>(pointCount * 4);

        if (wp.Style == WaveformStyle.Filled)
        {
            BuildFilledInstances(instances, colors, visualizer.Palette, smoothed,
                left, step, centerY, layerHeight, geometry.Opacity);
        }
        else
        {
            bool mirrored = wp.Style == WaveformStyle.Mirrored;
            // Line thickness is a fraction of layer height, never thinner than 0.004 clip units.
            float thickness = Math.Max(0.004f, wp.Thickness * layerHeight);
            BuildSegmentInstances(instances, colors, visualizer.Palette, smoothed,
                left, step, centerY, layerHeight, canvasAspect, thickness, geometry.Opacity, mirrored);
        }

        // Returns before any GPU work when the builders emitted nothing, e.g. when
        // AppendCapsuleSegment rejected every segment.
        int instanceCount = instances.Count / WaveformInstanceFloats;
        if (instanceCount == 0) return;

        // Same upload and bind sequence as DrawSpectrumInstances, on the shared waveform buffer
        // pair.
        UpdateInstanceBuffer(engine, _waveformInstanceBuffer!, MaxWaveformInstances, instances.ToArray());
        UpdateInstanceColorBuffer(engine, _waveformColorBuffer!, MaxWaveformInstances, colors.ToArray());
        UpdateWaveformParamsBuffer(engine, canvasAspect);

        var ctx = engine.Context;
        ctx.OMSetRenderTargets(target.RenderTargetView);
        ctx.RSSetViewport(new Viewport(0, 0, target.Width, target.Height));
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(_waveformVertexShader!);
        ctx.PSSetShader(_waveformPixelShader!);
        ctx.VSSetConstantBuffer(0, _waveformParamsBuffer!);
        ctx.VSSetShaderResource(0, _waveformInstanceSrv!);
        ctx.VSSetShaderResource(1, _waveformColorSrv!);
        ctx.OMSetBlendState(_waveformBlendState!);
        ctx.DrawInstanced(6, (uint)instanceCount, 0, 0);
        ctx.OMSetBlendState(null);
    }

    /// <summary>
    /// Box blur over a window of 2 × radius + 1 points, radius being smoothness × 8 truncated and
    /// at least 1: smoothness 0.5 averages 9 points. Near the ends only in-range points count, so
    /// edges average fewer samples instead of padding with zeros.
    /// </summary>
    private static float[] ApplySpatialSmoothing(float[] values, float smoothness)
    {
        int n = values.Length;
        int radius = Math.Max(1, (int)(smoothness * 8f));
        var result = new float[n];
        for (int i = 0; i < n; i++)
        {
            float sum = 0f;
            int count = 0;
            for (int j = -radius; j <= radius; j++)
            {
                int idx = i + j;
                if (idx < 0 || idx >= n) continue;
                sum += values[idx];
                count++;
            }
            result[i] = count > 0 ? sum / count : 0f;
        }
        return result;
    }

    /// <summary>
    /// Samples the palette at evenly spaced t = i / divisor and applies the layer opacity to alpha,
    /// four floats per entry. Bars pass divisor = count - 1 so the last entry hits t = 1; segments
    /// pass divisor = count, so the last of 4 segments sits at 0.75. A divisor of zero or less
    /// samples t = 0 throughout.
    /// </summary>
    private static float[] BuildWaveformColors(Palette palette, int entryCount, int divisor, double opacity)
    {
        var colors = new float[entryCount * 4];
        for (int i = 0; i < entryCount; i++)
        {
            float t = divisor > 0 ? i / (float)divisor : 0f;
            var c = palette.ColorAt(t).MultiplyingAlpha((float)opacity);
            colors[i * 4] = c.R;
            colors[i * 4 + 1] = c.G;
            colors[i * 4 + 2] = c.B;
            colors[i * 4 + 3] = c.A;
        }
        return colors;
    }

    private void BuildFilledInstances(List<float> instances, List<float> colors, Palette palette,
        float[] smoothed, float left, float step, float centerY, float layerHeight, double opacity)
    {
        int n = smoothed.Length;
        for (int i = 0; i < n; i++)
        {
            // A minimum height of 0.008 keeps a silent column visible as a thin line.
            float height = Math.Max(0.008f, smoothed[i] * layerHeight);
            float x = left + step * i;

            // Center x, center y, half-width and half-height followed by four zeros; each column
            // stays centered on the middle line, growing equally up and down.
            instances.Add(x);
            instances.Add(centerY);
            // A half-width of 0.51 steps makes each column 2% wider than the spacing, so
            // neighbours overlap slightly and leave no seams.
            instances.Add(step * 1.02f * 0.5f);
            instances.Add(height * 0.5f);
            instances.Add(0f);
            instances.Add(0f);
            instances.Add(0f);
            instances.Add(0f);
        }

        // One color per point, running the full palette from the first point to the last.
        colors.AddRange(BuildWaveformColors(palette, n, Math.Max(1, n - 1), opacity));
    }

    private void BuildSegmentInstances(List<float> instances, List<float> colors, Palette palette,
        float[] smoothed, float left, float step, float centerY, float layerHeight,
        float canvasAspect, float thickness, double opacity, bool mirrored)
    {
        // n points form n - 1 segments; fewer than two points draw nothing.
        int segCount = smoothed.Length - 1;
        if (segCount <= 0) return;

        float[] segmentColors = BuildWaveformColors(palette, segCount, segCount, opacity);

        // Emits the capsule from point index to index + 1, displaced from the center line by half
        // the layer height times the value; reflect puts the offset below the center line instead.
        void Emit(int index, bool reflect)
        {
            float offset = smoothed[index] * layerHeight * 0.5f;
            float y0 = reflect ? centerY - offset : centerY + offset;

            float offset1 = smoothed[index + 1] * layerHeight * 0.5f;
            float y1 = reflect ? centerY - offset1 : centerY + offset1;

            float x0 = left + step * index;
            float x1 = left + step * (index + 1);

            // Color is appended only when a capsule was appended, keeping instances and colors
            // aligned.
            if (!PrimitiveInstanceBuilder.AppendCapsuleSegment(instances, x0, y0, x1, y1, canvasAspect, thickness, 1f))
                return;
            colors.Add(segmentColors[index * 4]);
            colors.Add(segmentColors[index * 4 + 1]);
            colors.Add(segmentColors[index * 4 + 2]);
            colors.Add(segmentColors[index * 4 + 3]);
        }

        for (int i = 0; i < segCount; i++)
        {
            Emit(i, reflect: false);
            // Mirrored draws each segment twice, above and below, doubling the instance count.
            if (mirrored)
                Emit(i, reflect: true);
        }
    }

    /// <summary>
    /// Copies at most the buffer capacity into a zeroed full-size array, then writes the whole
    /// array, because WriteDiscard hands back memory whose earlier contents cannot be relied on.
    /// Input beyond capacity is dropped and unused tail entries are zero.
    /// </summary>
    private void UpdateInstanceBuffer(RenderEngine engine, ID3D11Buffer buffer, int maxInstances, float[] instances)
    {
        var data = new float[WaveformInstanceFloats * maxInstances];
        Array.Copy(instances, data, Math.Min(instances.Length, data.Length));

        // Unmap sits in finally so the buffer is released even if the copy throws.
        var mapped = engine.Context.Map(buffer, 0, MapMode.WriteDiscard);
        try
        {
            Marshal.Copy(data, 0, mapped.DataPointer, data.Length);
        }
        finally
        {
            engine.Context.Unmap(buffer, 0);
        }
    }

    /// <summary>
    /// Same zero-padded full rewrite as UpdateInstanceBuffer, with four floats per instance.
    /// </summary>
    private void UpdateInstanceColorBuffer(RenderEngine engine, ID3D11Buffer buffer, int maxInstances, float[] colors)
    {
        var data = new float[4 * maxInstances];
        Array.Copy(colors, data, Math.Min(colors.Length, data.Length));

        var mapped = engine.Context.Map(buffer, 0, MapMode.WriteDiscard);
        try
        {
            Marshal.Copy(data, 0, mapped.DataPointer, data.Length);
        }
        finally
        {
            engine.Context.Unmap(buffer, 0);
        }
    }

    /// <summary>
    /// Rewrites the 16-byte constant buffer on each draw; only the aspect carries a value and the
    /// padding stays zero.
    /// </summary>
    private void UpdateWaveformParamsBuffer(RenderEngine engine, float canvasAspect)
    {
        var cb = new WaveformParamsCBuffer
        {
            CanvasAspect = canvasAspect
        };

        var mapped = engine.Context.Map(_waveformParamsBuffer!, 0, MapMode.WriteDiscard);
        try
        {
            // fDeleteOld is false because the mapped memory holds no earlier managed structure to
            // free.
            Marshal.StructureToPtr(cb, mapped.DataPointer, false);
        }
        finally
        {
            engine.Context.Unmap(_waveformParamsBuffer!, 0);
        }
    }

    // -----------------------------------------------------------------------
    // Circle (audio-reactive ring visualizer), layer bounds / phase helper
    // -----------------------------------------------------------------------

    /// <summary>
    /// Draws a rotating ring of rays around the layer's center, one capsule
    /// instance per ray whose length follows its spectrum magnitude.
    /// </summary>
    private void RenderCircle(
        RenderEngine engine,
        OffscreenTarget target,
        Layer layer,
        VisualizerContent visualizer,
        LayerGeometry geometry,
        byte[] spectrum,
        double time,
        AudioAnalysis? analysis,
        double audioTime)
    {
        var cp = visualizer.Circle;
        // Ray count held in 8..360, within the shared 1024-instance buffer.
        int rayCount = Math.Clamp(cp.RayCount, 8, 360);

        _smoothedBarsByLayer.TryGetValue(layer.Id, out var previous);
        var magnitudes = DownsampleToFloats(spectrum, rayCount, visualizer.Reactivity.Sensitivity,
            visualizer.Reactivity.Smoothing, previous);
        magnitudes = ApplyBandBlend(magnitudes, layer.Id, visualizer.Reactivity, analysis, audioTime);
        _smoothedBarsByLayer[layer.Id] = magnitudes;

        // Frame delta clamped to 0..0.25 s: a backward seek gives 0 instead of reversing, a long
        // pause advances at most a quarter second, and a layer's first frame gives 0.
        double dt = _lastCircleTimeByLayer.TryGetValue(layer.Id, out double lastT)
            ? Math.Clamp(time - lastT, 0.0, 0.25)
            : 0.0;
        _lastCircleTimeByLayer[layer.Id] = time;
        _rotationPhaseByLayer.TryGetValue(layer.Id, out float phase);
        // RotationSpeed is in degrees per second: 90 at a 1/30 s delta adds 3 degrees.
        phase += (float)dt * cp.RotationSpeed;
        _rotationPhaseByLayer[layer.Id] = phase;
        // Phase is kept in degrees and converted here; it accumulates without wrapping.
        float phaseRadians = phase * MathF.PI / 180f;

        var (left, top, ndcWidth, layerHeight) = geometry.ToNdc();
        // The ring is centered on the layer's center in clip space.
        float cx = left + ndcWidth * 0.5f;
        float cy = top - layerHeight * 0.5f;

        float canvasAspect = target.Height > 0 ? (float)target.Width / target.Height : 1f;

        var instances = new List<float>(rayCount * WaveformInstanceFloats);
        var colors = new List<float>(rayCount * 4);
        BuildCircleInstances(instances, colors, visualizer.Palette, magnitudes, cp, cx, cy,
            ndcWidth, layerHeight, canvasAspect, phaseRadians, geometry.Opacity);

        int instanceCount = instances.Count / WaveformInstanceFloats;
        if (instanceCount == 0)
            return;

        // Draws with the shared waveform buffer pair and premultiplied over blending, like the bar
        // spectrum.
        UpdateInstanceBuffer(engine, _waveformInstanceBuffer!, MaxWaveformInstances, instances.ToArray());
        UpdateInstanceColorBuffer(engine, _waveformColorBuffer!, MaxWaveformInstances, colors.ToArray());
        UpdateWaveformParamsBuffer(engine, canvasAspect);

        var ctx = engine.Context;
        ctx.OMSetRenderTargets(target.RenderTargetView);
        ctx.RSSetViewport(new Viewport(0, 0, target.Width, target.Height));
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(_waveformVertexShader!);
        ctx.PSSetShader(_waveformPixelShader!);
        ctx.VSSetConstantBuffer(0, _waveformParamsBuffer!);
        ctx.VSSetShaderResource(0, _waveformInstanceSrv!);
        ctx.VSSetShaderResource(1, _waveformColorSrv!);
        ctx.OMSetBlendState(_waveformBlendState!);
        ctx.DrawInstanced(6, (uint)instanceCount, 0, 0);
        ctx.OMSetBlendState(null);
    }

    /// <summary>
    /// The center and diameter, in clip space, of the disc enclosed by the
    /// circle visualizer's inner ring for the given layer geometry.
    /// </summary>
    public static (float centerX, float centerY, float discDiameter) ComputeArtworkDiscGeometry(
        LayerGeometry geometry, CircleParams cp, float canvasAspect)
    {
        var (left, top, ndcWidth, ndcHeight) = geometry.ToNdc();
        float centerX = left + ndcWidth * 0.5f;
        float centerY = top - ndcHeight * 0.5f;
        // Half the smaller of layer height and aspect-scaled width, computed as in
        // BuildCircleInstances, so the disc tracks the same ring.
        float baseClampedRadius = Math.Min(ndcHeight, ndcWidth * canvasAspect) * 0.5f;
        // Same 0.05..0.95 clamp as the ray builder, keeping the disc in step with where rays
        // start.
        float innerRadius = Math.Clamp(cp.InnerRadius, 0.05f, 0.95f);
        // The disc is 94% of the inner ring's diameter, so it sits just inside the ray bases; half
        // size 0.5 and InnerRadius 0.4 give 0.5 × 0.4 × 2 × 0.94 = 0.376, in clip-space height
        // units.
        float discDiameter = baseClampedRadius * innerRadius * 2.0f * 0.94f;
        return (centerX, centerY, discDiameter);
    }

    /// <summary>
    /// Each ray is a capsule from a point on the inner ring out to a radius
    /// that grows with the ray's magnitude, rotated by the current phase.
    /// </summary>
    private static void BuildCircleInstances(List<float> instances, List<float> colors, Palette palette,
        float[] values, CircleParams cp, float centerX, float centerY, float ndcWidth, float ndcHeight,
        float canvasAspect, float phaseRadians, double opacity)
    {
        int rayCount = values.Length;
        if (rayCount == 0) return;

        // Ring size in height units; comparing against the aspect-scaled width makes the ring fit
        // a wide or tall layer.
        float baseClampedRadius = Math.Min(ndcHeight, ndcWidth * canvasAspect) * 0.5f;
        float innerRadius = baseClampedRadius * Math.Clamp(cp.InnerRadius, 0.05f, 0.95f);
        // Full ray length at magnitude 1, as a fraction of the half size, at least 2%.
        float magnitudeHeadHeight = baseClampedRadius * Math.Max(0.02f, cp.RayLength);
        // Ray width is the inner ring's circumference per ray times RayThickness: inner radius
        // 0.2, 120 rays and thickness 0.5 give about 0.0052, floored at 0.004.
        float thicknessDerivedWidth = Math.Max(0.004f, 2f * MathF.PI * innerRadius / rayCount * cp.RayThickness);

        float[] rayColors = BuildWaveformColors(palette, rayCount, Math.Max(1, rayCount - 1), opacity);

        for (int i = 0; i < rayCount; i++)
        {
            // Evenly spaced angles offset by the accumulated rotation.
            float angle = (i / (float)rayCount) * 2f * MathF.PI + phaseRadians;
            // Magnitudes are floored at 0.02 so every ray keeps a short stub in silence.
            float constrainedMagnitude = Math.Clamp(values[i], 0.02f, 1f);

            float cosAngle = MathF.Cos(angle);
            // The negated sine runs index order clockwise in y-up clip space, matching the radial
            // spectrum.
            float sinAngle = -MathF.Sin(angle);
            // Horizontal offsets are divided by the aspect to keep the ring circular on screen.
            float innerX = centerX + (cosAngle * innerRadius) / canvasAspect;
            float innerY = centerY + sinAngle * innerRadius;

            float outerRadius = innerRadius + magnitudeHeadHeight * constrainedMagnitude;
            float outerX = centerX + (cosAngle * outerRadius) / canvasAspect;
            float outerY = centerY + sinAngle * outerRadius;

            if (!PrimitiveInstanceBuilder.AppendCapsuleSegment(instances, innerX, innerY,
                    outerX, outerY, canvasAspect, thicknessDerivedWidth, 1f))
                continue;
            colors.Add(rayColors[i * 4]);
            colors.Add(rayColors[i * 4 + 1]);
            colors.Add(rayColors[i * 4 + 2]);
            colors.Add(rayColors[i * 4 + 3]);
        }
    }

    // -----------------------------------------------------------------------
    // Spherical (particle sphere, rendered like the rest of the family
    // through the shared rounded-rectangle shader)
    // -----------------------------------------------------------------------

    /// <summary>
    /// Draws a rotating particle sphere: every particle is a small circle
    /// instance pushed outward by its frequency band's magnitude and sized by
    /// the overall level, drawn with the screen blend state.
    /// </summary>
    private void RenderSpherical(
        RenderEngine engine,
        OffscreenTarget target,
        Layer layer,
        VisualizerContent visualizer,
        LayerGeometry geometry,
        byte[] spectrum,
        double time,
        AudioAnalysis? analysis,
        double audioTime)
    {
        var sp = visualizer.Spherical;
        // Particle count held in 60..3000, the spherical buffer capacity.
        int particleCount = Math.Clamp(sp.Density, 60, MaxSphericalInstances);
        // About one band per 24 particles, kept in 12..96: 1200 particles give 50 bands, and 3000
        // give 125, clamped to 96.
        int bandCount = Math.Clamp(particleCount / 24, 12, 96);

        _smoothedBarsByLayer.TryGetValue(layer.Id, out var previous);
        var bandValues = DownsampleToFloats(spectrum, bandCount, visualizer.Reactivity.Sensitivity,
            visualizer.Reactivity.Smoothing, previous);
        bandValues = ApplyBandBlend(bandValues, layer.Id, visualizer.Reactivity, analysis, audioTime);
        _smoothedBarsByLayer[layer.Id] = bandValues;

        // The overall level scales particle size; it reads and updates the same per-layer level
        // that ApplyBandBlend uses.
        float overall = ComputeSmoothedLevel(layer.Id, visualizer.Reactivity, analysis, audioTime);

        // Shares the per-layer time and phase entries with the circle, with the same 0..0.25 s
        // delta clamp.
        double dt = _lastCircleTimeByLayer.TryGetValue(layer.Id, out double lastT)
            ? Math.Clamp(time - lastT, 0.0, 0.25)
            : 0.0;
        _lastCircleTimeByLayer[layer.Id] = time;
        _rotationPhaseByLayer.TryGetValue(layer.Id, out float phase);
        phase += (float)dt * sp.RotationSpeed;
        _rotationPhaseByLayer[layer.Id] = phase;
        float phaseRadians = phase * MathF.PI / 180f;

        var (left, top, ndcWidth, layerHeight) = geometry.ToNdc();
        float cx = left + ndcWidth * 0.5f;
        float cy = top - layerHeight * 0.5f;

        float canvasAspect = target.Height > 0 ? (float)target.Width / target.Height : 1f;
        // Sphere radius in height units, half the smaller of height and aspect-scaled width.
        float baseRadiusY = Math.Min(layerHeight, ndcWidth * canvasAspect) * 0.5f;

        var instances = new List<float>(particleCount * WaveformInstanceFloats);
        var colors = new List<float>(particleCount * 4);
        BuildSphericalInstances(instances, colors, visualizer.Palette, bandValues, sp,
            particleCount, bandCount, cx, cy, baseRadiusY, canvasAspect, phaseRadians, overall,
            geometry.Opacity);

        int instanceCount = instances.Count / WaveformInstanceFloats;
        if (instanceCount == 0)
            return;

        // Uses the larger spherical buffer pair and the screen blend state in place of the shared
        // over blend.
        UpdateInstanceBuffer(engine, _sphericalInstanceBuffer!, MaxSphericalInstances, instances.ToArray());
        UpdateInstanceColorBuffer(engine, _sphericalColorBuffer!, MaxSphericalInstances, colors.ToArray());
        UpdateWaveformParamsBuffer(engine, canvasAspect);

        var ctx = engine.Context;
        ctx.OMSetRenderTargets(target.RenderTargetView);
        ctx.RSSetViewport(new Viewport(0, 0, target.Width, target.Height));
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(_waveformVertexShader!);
        ctx.PSSetShader(_waveformPixelShader!);
        ctx.VSSetConstantBuffer(0, _waveformParamsBuffer!);
        ctx.VSSetShaderResource(0, _sphericalInstanceSrv!);
        ctx.VSSetShaderResource(1, _sphericalColorSrv!);
        ctx.OMSetBlendState(_screenBlendState!);
        ctx.DrawInstanced(6, (uint)instanceCount, 0, 0);
        ctx.OMSetBlendState(null);
    }

    /// <summary>
    /// Places the particles on a Fibonacci sphere rotated by the phase. Each
    /// particle's band is picked from its index, its color from its height on
    /// the sphere, and its opacity and size from its depth.
    /// </summary>
    private static void BuildSphericalInstances(List<float> instances, List<float> colors, Palette palette,
        float[] bandValues, SphericalParams sp, int particleCount, int bandCount,
        float centerX, float centerY, float radiusY, float canvasAspect,
        float phaseRadians, float overall, double opacity)
    {
        // Golden angle, about 2.39996 radians, which spaces successive particles around the axis
        // so they cover the sphere evenly.
        float goldenAngle = MathF.PI * (3f - MathF.Sqrt(5f));
        for (int i = 0; i < particleCount; i++)
        {
            float sampleIndex = i + 0.5f;
            // z runs from just under 1 to just above -1 in equal steps, and the half-sample offset
            // keeps particles off the exact poles; with 60 particles the first z is 1 - 1/60,
            // about 0.983.
            float z = 1f - 2f * sampleIndex / particleCount;
            // Radius of the horizontal circle at height z; Max guards against a tiny negative from
            // rounding.
            float ringRadius = MathF.Sqrt(Math.Max(0f, 1f - z * z));
            // Adding the phase spins the whole sphere about its vertical axis.
            float theta = goldenAngle * sampleIndex + phaseRadians;
            float x = MathF.Cos(theta) * ringRadius;
            float y = MathF.Sin(theta) * ringRadius;

            // Bands follow index order, so consecutive particles, which sit at similar heights,
            // read the same band; Min keeps the last index in range.
            int band = Math.Min(bandCount - 1, (int)(i / (float)particleCount * bandCount));
            float magnitude = bandValues.Length == 0 ? 0f : bandValues[band];
            // Displacement pushes a particle outward by its band: Displacement 0.5 and magnitude 1
            // scale its radius by 1.5.
            float sphericalRadius = 1f + sp.Displacement * magnitude;
            float px = x * radiusY * sphericalRadius;
            // z becomes the vertical axis and y becomes depth. NDC y grows upward, so z = 1 (the
            // first particles, lowest bands) sits at the top of the layer.
            float py = z * radiusY * sphericalRadius;

            // u maps depth y from -1..1 to 0..1; u = 1 gets full opacity and the largest size,
            // while u = 0 keeps 25% opacity.
            float u = (y + 1f) * 0.5f;
            float opacityCue = (float)opacity * (0.25f + u * 0.75f);

            // Color follows height: the top (z = 1) samples the palette at 1 and the bottom at 0.
            var color = palette.ColorAt((z + 1f) * 0.5f).MultiplyingAlpha(opacityCue);
            // The size factor spans 0.6..1.4 with depth and grows up to 1.6 times with the overall
            // level; the product is halved into a half-size that never falls below 0.0015.
            float thickness = Math.Max(0.003f, sp.ParticleSize * 2f * (0.6f + u * 0.8f) *
                                               (1f + overall * 0.6f)) * 0.5f;
            // Horizontal half-size divided by the aspect, like the x offset, so particles and the
            // sphere stay round.
            float hRadius = thickness / canvasAspect;
            PrimitiveInstanceBuilder.AppendQuadInstance(instances, centerX + px / canvasAspect, centerY + py,
                hRadius, thickness, 1f, 0f, 0f);

            colors.Add(color.R);
            colors.Add(color.G);
            colors.Add(color.B);
            colors.Add(color.A);
        }
    }

    // -----------------------------------------------------------------------
    // Progress Bar (audio-unresponsive)
    // -----------------------------------------------------------------------

    private void RenderProgressBar(
        RenderEngine engine,
        OffscreenTarget target,
        VisualizerContent visualizer,
        LayerGeometry geometry,
        Project project,
        double time)
    {
        var pp = visualizer.Progress;

        var (left, top, ndcWidth, ndcHeight) = geometry.ToNdc();
        float centerY = top - ndcHeight * 0.5f;

        float canvasAspect = target.Height > 0 ? (float)target.Width / target.Height : 1f;

        // Duration is floored at 1 ms to avoid dividing by zero; progress is held in 0..1, so
        // times past the end show a full bar.
        double duration = Math.Max(0.001, project.Duration);
        float progress = (float)Math.Clamp(time / duration, 0.0, 1.0);

        // Thickness is a 0.02..1 fraction of the layer height, at least 0.008 clip units, halved
        // into a half-size.
        float halfThickness = Math.Max(0.008f, ndcHeight * Math.Clamp(pp.Thickness, 0.02f, 1f)) * 0.5f;
        // Bar gives square ends; every other style is drawn fully rounded.
        float cornerRadius = pp.Style == ProgressBarStyle.Bar ? 0f : 1f;

        // Capacity for the track plus up to 40 dots.
        var instances = new List<float>(41 * WaveformInstanceFloats);
        var colors = new List<float>(41 * 4);

        // Background track.
        PrimitiveInstanceBuilder.AppendQuadInstance(
            instances, left + ndcWidth * 0.5f, centerY,
            ndcWidth * 0.5f, halfThickness, cornerRadius, 0f, 0f);
        // The track is appended first, so fill and dots composite over it.
        var trackColor = pp.TrackColor.MultiplyingAlpha(geometry.Opacity);
        colors.Add(trackColor.R);
        colors.Add(trackColor.G);
        colors.Add(trackColor.B);
        colors.Add(trackColor.A);

        if (pp.Style == ProgressBarStyle.Dots)
        {
            // 40 round dots spread evenly along the track, lit up to the progress.
            int segments = 40;
            // Dot half-width divided by the aspect keeps each dot round, with its half-height
            // equal to the track's.
            float dotRadiusX = halfThickness / canvasAspect;

            for (int s = 0; s < segments; s++)
            {
                // Positions run from 0 to 1 inclusive as s / 39, so the first dot centers on the
                // left end and the last on the right end.
                float segProgressStep = s / (float)(segments - 1);

                // A dot is lit when its position is at or before progress: progress 0.5 lights
                // dots 0..19, twenty of forty. Unlit dots reuse the track color at 60% of the
                // layer opacity.
                var fillColor = segProgressStep <= progress
                    ? visualizer.Palette.ColorAt(segProgressStep).MultiplyingAlpha(geometry.Opacity)
                    : pp.TrackColor.MultiplyingAlpha(geometry.Opacity * 0.6f);

                PrimitiveInstanceBuilder.AppendQuadInstance(
                    instances, left + ndcWidth * segProgressStep, centerY,
                    dotRadiusX, halfThickness, 1f, 0f, 0f);
                colors.Add(fillColor.R);
                colors.Add(fillColor.G);
                colors.Add(fillColor.B);
                colors.Add(fillColor.A);
            }
        }
        else
        {
            // Tiny progress values skip the fill so no sliver is drawn at the start.
            if (progress > 0.0005f)
            {
                // The fill grows from the left edge, its center half the fill width in from left.
                float fillWidth = ndcWidth * progress;
                PrimitiveInstanceBuilder.AppendQuadInstance(
                    instances, left + fillWidth * 0.5f, centerY,
                    fillWidth * 0.5f, halfThickness, cornerRadius, 0f, 0f);
                // The whole fill takes the palette color at the current progress, so its color
                // shifts as it grows instead of forming a gradient.
                var fillColor = visualizer.Palette.ColorAt(progress).MultiplyingAlpha(geometry.Opacity);
                colors.Add(fillColor.R);
                colors.Add(fillColor.G);
                colors.Add(fillColor.B);
                colors.Add(fillColor.A);
            }
        }

        int instanceCount = instances.Count / WaveformInstanceFloats;
        if (instanceCount == 0)
            return;

        // Shares the waveform buffer pair and over blending with the other flat kinds.
        UpdateInstanceBuffer(engine, _waveformInstanceBuffer!, MaxWaveformInstances, instances.ToArray());
        UpdateInstanceColorBuffer(engine, _waveformColorBuffer!, MaxWaveformInstances, colors.ToArray());
        UpdateWaveformParamsBuffer(engine, canvasAspect);

        var ctx = engine.Context;
        ctx.OMSetRenderTargets(target.RenderTargetView);
        ctx.RSSetViewport(new Viewport(0, 0, target.Width, target.Height));
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(_waveformVertexShader!);
        ctx.PSSetShader(_waveformPixelShader!);
        ctx.VSSetConstantBuffer(0, _waveformParamsBuffer!);
        ctx.VSSetShaderResource(0, _waveformInstanceSrv!);
        ctx.VSSetShaderResource(1, _waveformColorSrv!);
        ctx.OMSetBlendState(_waveformBlendState!);
        ctx.DrawInstanced(6, (uint)instanceCount, 0, 0);
        ctx.OMSetBlendState(null);
    }

    // -----------------------------------------------------------------------
    // Disposal
    // -----------------------------------------------------------------------

    public void Dispose()
    {
        // Each field is null-checked because resources exist only after EnsureResources has run;
        // views are released before the buffers they reference.
        _waveformBlendState?.Dispose();
        _waveformColorSrv?.Dispose();
        _waveformColorBuffer?.Dispose();
        _waveformInstanceSrv?.Dispose();
        _waveformInstanceBuffer?.Dispose();
        _waveformParamsBuffer?.Dispose();
        _waveformPixelShader?.Dispose();
        _waveformVertexShader?.Dispose();
        _screenBlendState?.Dispose();
        _sphericalColorSrv?.Dispose();
        _sphericalColorBuffer?.Dispose();
        _sphericalInstanceSrv?.Dispose();
        _sphericalInstanceBuffer?.Dispose();
        _spectrumDotColorSrv?.Dispose();
        _spectrumDotColorBuffer?.Dispose();
        _spectrumDotInstanceSrv?.Dispose();
        _spectrumDotInstanceBuffer?.Dispose();
    }
}
