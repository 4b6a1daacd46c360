/*
 * Fills the render target already bound on the context with a solid color or a two- or three-stop
 * gradient. Render packs the background's angle and palette colors into a constant buffer, uploads
 * it, and draws two triangles whose pixel shader reads that buffer. The shaders and the buffer are
 * built on the first Render call and kept until Dispose.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using Jaltedex.Model;

namespace Jaltedex.Core.Rendering;

public class BackgroundRenderer : IDisposable
{
    private const string ShaderFile = "BackgroundGradient.hlsl";

    /// <summary>
    /// Sixteen floats make 64 bytes, or four 16-byte rows, and that is the ByteWidth
    /// EnsureResources computes; Direct3D 11 requires constant-buffer sizes to be multiples of 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 16)]
    private struct GradientParamsCBuffer
    {
        public float Angle;
        public float StopCount;
        public float Pad0;
        public float Pad1;

        public float Stop0R;
        public float Stop0G;
        public float Stop0B;
        public float Stop0A;

        public float Stop1R;
        public float Stop1G;
        public float Stop1B;
        public float Stop1A;

        public float Stop2R;
        public float Stop2G;
        public float Stop2B;
        public float Stop2A;
    }

    private ID3D11VertexShader? _vertexShader;
    private ID3D11PixelShader? _pixelShader;
    private ID3D11Buffer? _constantBuffer;
    private bool _resourcesReady;

    public BackgroundRenderer(RenderEngine renderEngine)
    {
    }

    public void Render(
        RenderEngine engine,
        OffscreenTarget target,
        BackgroundContent background)
    {
        EnsureResources(engine);
        ID3D11DeviceContext context = engine.Context;

        // Solid uses one stop, Gradient3 uses three, and every other mode uses two; all three stop
        // colors are written below whatever the count.
        int stopCount = background.Palette.Mode switch
        {
            Palette.PaletteMode.Solid => 1,
            Palette.PaletteMode.Gradient3 => 3,
            _ => 2
        };

        // The angle is stored in degrees and sent in radians, so 90 becomes about 1.5708.
        var cb = new GradientParamsCBuffer
        {
            Angle = (float)(background.Angle * Math.PI / 180.0),
            StopCount = stopCount,
            Stop0R = background.Palette.Primary.R,
            Stop0G = background.Palette.Primary.G,
            Stop0B = background.Palette.Primary.B,
            Stop0A = background.Palette.Primary.A,
            Stop1R = background.Palette.Secondary.R,
            Stop1G = background.Palette.Secondary.G,
            Stop1B = background.Palette.Secondary.B,
            Stop1A = background.Palette.Secondary.A,
            Stop2R = background.Palette.Tertiary.R,
            Stop2G = background.Palette.Tertiary.G,
            Stop2B = background.Palette.Tertiary.B,
            Stop2A = background.Palette.Tertiary.A,
        };

        // Map-with-discard upload of the per-frame parameters.
        MappedSubresource mapped = context.Map(_constantBuffer!, 0, MapMode.WriteDiscard);
        try
        {
            Marshal.StructureToPtr(cb, mapped.DataPointer, false);
        }
        finally
        {
            // Unmap sits in finally so the buffer is released back to the GPU even if marshalling
            // throws.
            context.Unmap(_constantBuffer!, 0);
        }

        // Nothing here binds a render target, so the caller must bind the destination first; a
        // null blend state writes the gradient without blending.
        context.OMSetBlendState(null);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.VSSetShader(_vertexShader);
        context.PSSetShader(_pixelShader);
        context.PSSetConstantBuffer(0, _constantBuffer!);
        // Six vertices as a triangle list make two triangles; no vertex buffer or input layout is
        // bound, so the vertex shader supplies their positions.
        context.DrawInstanced(6, 1, 0, 0);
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
            ByteWidth = (uint)Marshal.SizeOf<GradientParamsCBuffer>(),
            BindFlags = BindFlags.ConstantBuffer,
            Usage = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write,
            MiscFlags = ResourceOptionFlags.None,
            StructureByteStride = 0,
        };
        _constantBuffer = engine.Device.CreateBuffer(cbDesc);
        // The flag is set only after every resource exists, so a failed compile or creation is
        // attempted again on the next Render.
        _resourcesReady = true;
    }

    public void Dispose()
    {
        _constantBuffer?.Dispose();
        _pixelShader?.Dispose();
        _vertexShader?.Dispose();
    }
}
