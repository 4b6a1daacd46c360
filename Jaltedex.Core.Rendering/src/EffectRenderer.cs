/*
 * Runs one full-target post-processing pass. Render turns the effect's intensity, the layer's
 * opacity and an optional audio level into a constant buffer, then samples the source view while
 * drawing two triangles into the destination. FrameCompositor calls it with its two scene targets,
 * reading the scene it has just drawn and writing the other one. The shaders, buffer and sampler
 * are built on first use and kept until Dispose.
 */
using System;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Jaltedex.Model;
using Jaltedex.Core.Audio;

namespace Jaltedex.Core.Rendering;

public class EffectRenderer : IDisposable
{
    private const string ShaderFile = "Effect.hlsl";

    /// <summary>
    /// Twelve floats are 48 bytes, or three 16-byte rows, so the size stays a multiple of 16 as
    /// Direct3D 11 requires for constant buffers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 16)]
    private struct EffectParamsCBuffer
    {
        public float TexelSizeX;
        public float TexelSizeY;
        public float DirectionX;
        public float DirectionY;

        public float Amount;
        public float Time;
        public float Aspect;
        /// <summary>
        /// Carries the effect kind's numeric enum value as a float.
        /// </summary>
        public float Kind;

        public float Extra0;
        public float Extra1;
        public float Extra2;
        public float Extra3;
    }

    private ID3D11VertexShader? _vertexShader;
    private ID3D11PixelShader? _pixelShader;
    private ID3D11Buffer? _constantBuffer;
    private ID3D11SamplerState? _sampler;
    private bool _resourcesReady;

    public EffectRenderer(RenderEngine renderEngine)
    {
        // Resources are created lazily in EnsureResources.
    }

    /// <summary>
    /// Applies one pass of a Raster-Effect layer at <paramref name="time"/>. Reads the
    /// scene-so-far from <paramref name="sourceSrv"/>; renders the processed pass into
    /// <paramref name="destination"/>.
    /// </summary>
    public void Render(
        RenderEngine engine,
        ID3D11ShaderResourceView sourceSrv,
        OffscreenTarget destination,
        Layer layer,
        EffectContent effect,
        AudioAnalysis? analysis,
        double time,
        double audioTime)
    {
        EnsureResources(engine);

        // Without analysis the level is 0. Otherwise the band level at audio time is multiplied by
        // the sensitivity and clamped to 0..1, so a level of 0.4 at sensitivity 3 gives 1.
        float reactiveAmount = analysis is null ? 0f : Math.Clamp(analysis.Level(effect.Reactivity.Band, audioTime) * effect.Reactivity.Sensitivity, 0f, 1f);

        // A 1920x1080 destination gives texel sizes of about 0.00052 and 0.00093 and an aspect of
        // about 1.78; a zero height falls back to an aspect of 1.
        var cb = new EffectParamsCBuffer
        {
            // Source and destination are the two scene targets, which share one size.
            TexelSizeX = 1f / destination.Width,
            TexelSizeY = 1f / destination.Height,
            Aspect = destination.Height > 0 ? destination.Width / (float)destination.Height : 1f,
            Time = (float)time,
            Kind = (float)effect.EffectKind,
        };

        switch (effect.EffectKind)
        {
            case EffectKind.VhsGlitch:
                // With no analysis the glitch amount is 0, whatever the intensity.
                cb.Amount = effect.Intensity * reactiveAmount;
                // Seed advances 30 times per second of audio time.
                int seed = (int)(audioTime * 30);
                // An audio time of 2.5 s gives seed 75; both values lie in -1..1 and hold steady
                // through each 1/30 s step.
                cb.Extra0 = MathF.Sin(seed * 12.9898f);
                cb.Extra1 = MathF.Cos(seed * 78.233f);
                break;

            case EffectKind.Vignette:
                // Vignette keeps its full intensity and passes the audio level on separately.
                cb.Amount = effect.Intensity;
                cb.Extra0 = reactiveAmount;
                break;

            default:
                // In silence bloom runs at 0.45 * Intensity; every other kind uses Intensity
                // unchanged.
                bool audioDependent = effect.EffectKind is EffectKind.Bloom;
                // Bloom keeps 45% of its intensity in silence and reaches 100% at full
                // level; e.g. a level of 0.5 gives 0.725 * Intensity.
                cb.Amount = audioDependent
                    ? effect.Intensity * (0.45f + 0.55f * reactiveAmount)
                    : effect.Intensity;
                break;
        }

        // Layer opacity scales effect strength linearly.
        cb.Amount *= (float)layer.ResolvedOpacity(time);

        ID3D11DeviceContext context = engine.Context;
        MappedSubresource mapped = context.Map(_constantBuffer!, 0, MapMode.WriteDiscard);
        try
        {
            Marshal.StructureToPtr(cb, mapped.DataPointer, false);
        }
        finally
        {
            context.Unmap(_constantBuffer!, 0);
        }

        // The destination is passed to RebindTarget before drawing; FrameCompositor always hands
        // in the scene other than the one behind sourceSrv.
        engine.RebindTarget(destination);
        context.OMSetBlendState(null);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.VSSetShader(_vertexShader);
        context.PSSetShader(_pixelShader);
        context.PSSetConstantBuffer(0, _constantBuffer!);
        context.PSSetShaderResource(0, sourceSrv);
        // The linear clamp sampler repeats the edge texels for coordinates outside 0..1.
        context.PSSetSampler(0, _sampler!);
        context.DrawInstanced(6, 1, 0, 0);

        // Unbind so the source can be re-targeted next pass without a live-on-both-sides
        // hazard.
        context.PSSetShaderResource(0, null);
    }

    private void EnsureResources(RenderEngine engine)
    {
        if (_resourcesReady)
        {
            return;
        }

        byte[] vsBytes = ShaderCompiler.CompileVertexShader(ShaderFile, "VSMain");
        byte[] psBytes = ShaderCompiler.CompilePixelShader(ShaderFile, "PSMain");

        _vertexShader = engine.Device.CreateVertexShader(vsBytes);
        _pixelShader = engine.Device.CreatePixelShader(psBytes);

        var cbDesc = new BufferDescription
        {
            ByteWidth = (uint)Marshal.SizeOf<EffectParamsCBuffer>(),
            BindFlags = BindFlags.ConstantBuffer,
            Usage = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write,
            MiscFlags = ResourceOptionFlags.None,
            StructureByteStride = 0,
        };
        _constantBuffer = engine.Device.CreateBuffer(cbDesc);
        _sampler = engine.Device.CreateSamplerState(SamplerDescription.LinearClamp);
        // The flag is set last, so a failed compile or creation is attempted again on the next
        // Render.
        _resourcesReady = true;
    }

    public void Dispose()
    {
        _sampler?.Dispose();
        _constantBuffer?.Dispose();
        _pixelShader?.Dispose();
        _vertexShader?.Dispose();
    }
}
