/*
 * Draws one shape layer into the offscreen target. Render turns the layer geometry into normalized
 * device coordinates, scales and fades it from audio, and builds flat float lists of quad or
 * capsule instances with one RGBA color each. Triangles go through their own draw with a
 * three-vertex structured buffer; everything else goes through a single instanced quad draw. GPU
 * objects are created lazily on the first Render and reused by later calls, and each draw rewrites
 * its dynamic buffers before binding them.
 */
using System;
using System.Collections.Generic;
using Jaltedex.Core.Audio;
using Jaltedex.Model;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Jaltedex.Core.Rendering;

/// <summary>
/// Renders a <see cref="ShapeContent"/> layer into the shared
/// <see cref="OffscreenTarget"/> with instanced draw calls, with a
/// separate pipeline path for triangles fed from a structured buffer.
/// Audio reactivity (pulse, glow) comes from <see cref="AudioAnalysis"/>.
/// </summary>
public class ShapeRenderer : ILayerRenderer, IDisposable
{
    private const string ShaderFile = "Shape.hlsl";
    /// <summary>
    /// Capacity of the instance and color buffers; a fill plus four stroke edges needs at most five
    /// slots.
    /// </summary>
    private const int MaxShapeInstances = 8;
    /// <summary>
    /// Floats per instance record; the instance count is derived by dividing the float list by this
    /// value.
    /// </summary>
    private const int ShapeInstanceFloats = 8;

    /// <summary>
    /// Set once EnsureResources has built every shader and buffer, so later frames skip creation.
    /// </summary>
    private bool _resourcesReady;
    private ID3D11VertexShader? _quadVertexShader;
    private ID3D11VertexShader? _triangleVertexShader;
    private ID3D11PixelShader? _pixelShader;
    private ID3D11Buffer? _paramsBuffer;
    private ID3D11Buffer? _instanceBuffer;
    private ID3D11ShaderResourceView? _instanceSrv;
    private ID3D11Buffer? _colorBuffer;
    private ID3D11ShaderResourceView? _colorSrv;
    private ID3D11Buffer? _triangleVertexBuffer;
    private ID3D11ShaderResourceView? _triangleVertexSrv;
    private ID3D11Buffer? _triangleColorBuffer;
    private ID3D11ShaderResourceView? _triangleColorSrv;
    private ID3D11BlendState? _blendState;

    public ShapeRenderer(RenderEngine renderEngine)
    {
    }

    /// <summary>
    /// Four floats make 16 bytes, and constant buffer sizes must be multiples of 16, which the pad
    /// fields provide.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 16)]
    private struct ShapeParamsCBuffer
    {
        public float CanvasAspect;
        public float Pad0, Pad1, Pad2;
    }

    public void Render(
        RenderEngine engine,
        OffscreenTarget target,
        Project project,
        Layer layer,
        LayerGeometry geometry,
        AudioAnalysis? analysis,
        double time,
        double audioTime)
    {
        // Layers with other content return before any resource creation or state change.
        if (layer.Content is not ShapeContent shape) return;

        EnsureResources(engine);

        var (x, y, width, height) = geometry.ToNdc();

        // The centre subtracts half the height from y, so (x, y) is taken as the top-left corner
        // with y growing upward: x = -0.5, y = 0.5, width = height = 1 gives centre (0, 0).
        var centerX = x + width * 0.5f;
        var centerY = y - height * 0.5f;

        // Width over height, e.g. 1920x1080 gives about 1.78; a zero height falls back to 1 and
        // avoids dividing by zero.
        var canvasAspect = target.Height > 0
            ? (float)target.Width / target.Height
            : 1f;

        var scale = 1f;
        var opacity = geometry.Opacity;

        if (shape.Reactivity.IsEnabled && analysis != null)
        {
            // Pulse grows the shape with the band level and glow dims it when quiet: level 0.5,
            // pulse 0.2, glow 1 gives scale 1.1 and opacity times 0.825; at level 1 opacity is
            // unchanged.
            var level = analysis.Level(shape.Reactivity.Band, audioTime);
            scale = 1f + (float)shape.Reactivity.Pulse * level;
            opacity *= 1f - (float)shape.Reactivity.Glow * 0.35f * (1f - level);
        }

        var halfWidth = width * 0.5f * scale;
        var halfHeight = height * 0.5f * scale;

        var rotation = 0f;
        // Only rectangles and ellipses take the layer rotation, converted from degrees and
        // negated, so 90 becomes -π/2.
        if (shape.ShapeKind == ShapeKind.Rectangle || shape.ShapeKind == ShapeKind.Ellipse)
        {
            rotation = -geometry.Rotation * (MathF.PI / 180.0f);
        }

        // One sample at 0.5 becomes the single fill color for every primitive, with its alpha
        // scaled by the computed opacity.
        var baseColor = shape.Fill.ColorAt(0.5f).MultiplyingAlpha(opacity);

        var instanceValues = new List<float>();
        var colors = new List<float>();

        // Appends four floats per call, so colors keeps one RGBA entry per instance in the same
        // order as instanceValues.
        void AddColor(RGBA color)
        {
            colors.Add(color.R);
            colors.Add(color.G);
            colors.Add(color.B);
            colors.Add(color.A);
        }

        switch (shape.ShapeKind)
        {
            case ShapeKind.Rectangle:
                PrimitiveInstanceBuilder.AppendQuadInstance(
                    instanceValues, centerX, centerY, halfWidth, halfHeight,
                    Math.Clamp(shape.CornerRadius, 0f, 1f), rotation, 0f);
                AddColor(baseColor);
                break;
            case ShapeKind.Ellipse:
                // A corner radius of 1 and a final flag of 1 mark the quad as an ellipse, unlike
                // the rectangle's clamped radius and 0.
                PrimitiveInstanceBuilder.AppendQuadInstance(
                    instanceValues, centerX, centerY, halfWidth, halfHeight,
                    1f, rotation, 1f);
                AddColor(baseColor);
                break;
            case ShapeKind.Line:
                // Thickness is the scaled height with a floor of 0.004, so a zero-height line
                // still shows.
                var thickness = MathF.Max(0.004f, halfHeight * 2f);
                var rounded = shape.CornerRadius > 0.001f ? 1f : 0f;
                // The color is added only when a segment was appended, which keeps colors aligned
                // with instances.
                if (PrimitiveInstanceBuilder.AppendCapsuleSegment(
                        instanceValues, centerX - halfWidth, centerY, centerX + halfWidth, centerY,
                        canvasAspect, thickness, rounded))
                    AddColor(baseColor);
                break;
            case ShapeKind.Triangle:
                // Drawn below as a true triangle through the triangle pipeline.
                break;
        }

        // Tiny stroke widths or near-transparent stroke colors skip the outline entirely.
        if (shape.StrokeWidth > 0.0005f && shape.StrokeColor.A > 0.001f)
        {
            var stroke = shape.StrokeColor.MultiplyingAlpha(opacity);
            var strokeThickness = shape.StrokeWidth * 2f;
            // The outline uses the axis-aligned scaled box, so it follows the scale but not the
            // rotation.
            var corners = new[]
            {
                (centerX - halfWidth, centerY - halfHeight),
                (centerX + halfWidth, centerY - halfHeight),
                (centerX + halfWidth, centerY + halfHeight),
                (centerX - halfWidth, centerY + halfHeight),
            };
            for (var i = 0; i < 4; i++)
            {
                // Wraps index 3 back to 0 so the last edge closes the outline.
                var next = (i + 1) % 4;
                if (PrimitiveInstanceBuilder.AppendCapsuleSegment(
                        instanceValues,
                        corners[i].Item1, corners[i].Item2,
                        corners[next].Item1, corners[next].Item2,
                        canvasAspect, strokeThickness, 0f))
                    AddColor(stroke);
            }
        }

        if (shape.ShapeKind == ShapeKind.Triangle)
        {
            // Bottom-left, top-centre apex, bottom-right, as x,y pairs in the same coordinate
            // space as the quads.
            var vertices = new[]
            {
                centerX - halfWidth, centerY - halfHeight,
                centerX, centerY + halfHeight,
                centerX + halfWidth, centerY - halfHeight,
            };
            // The triangle is drawn before the instanced pass, so its stroke edges land on top of
            // its fill.
            DrawTriangleFill(engine, target, canvasAspect, vertices, baseColor);
        }

        // Triangle layers without a stroke leave the list empty and skip the quad draw.
        if (instanceValues.Count > 0)
            DrawQuadInstances(engine, target, canvasAspect, instanceValues.ToArray(), colors.ToArray(), instanceValues.Count / ShapeInstanceFloats);
    }

    /// <summary>
    /// Issues one instanced draw of six vertices per instance with no vertex buffer bound, so the
    /// shader must read slots 0 and 1 for positions and colors.
    /// </summary>
    private void DrawQuadInstances(RenderEngine engine, OffscreenTarget target, float canvasAspect, float[] instances, float[] colors, int instanceCount)
    {
        UpdateInstanceBuffer(engine, _instanceBuffer!, ShapeInstanceFloats, MaxShapeInstances, instances);
        UpdateColorBuffer(engine, _colorBuffer!, MaxShapeInstances, colors);
        UpdateParamsBuffer(engine, canvasAspect);

        var ctx = engine.Context;
        // Target and viewport are rebound here because another pass may have left a different
        // render target bound.
        ctx.OMSetRenderTargets(target.RenderTargetView);
        ctx.RSSetViewport(new Viewport(0, 0, target.Width, target.Height));
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(_quadVertexShader);
        ctx.PSSetShader(_pixelShader);
        ctx.VSSetConstantBuffer(0, _paramsBuffer);
        ctx.PSSetConstantBuffer(0, _paramsBuffer);
        ctx.VSSetShaderResource(0, _instanceSrv);
        ctx.VSSetShaderResource(1, _colorSrv);
        ctx.OMSetBlendState(_blendState);
        ctx.DrawInstanced(6, (uint)instanceCount, 0, 0);

        // Blend state and shader resource slots are reset so the next renderer starts from default
        // state and the buffers are no longer bound.
        ctx.OMSetBlendState(null);
        ctx.VSSetShaderResource(0, null);
        ctx.VSSetShaderResource(1, null);
    }

    /// <summary>
    /// Draws a single filled triangle from the vertex buffer in slot 2 and the color in slot 1, the
    /// slot the quad path uses for its colors.
    /// </summary>
    private void DrawTriangleFill(RenderEngine engine, OffscreenTarget target, float canvasAspect, float[] triangleVerts, RGBA fill)
    {
        UpdateTriangleVertexBuffer(engine, triangleVerts);
        UpdateTriangleColorBuffer(engine, fill);
        UpdateParamsBuffer(engine, canvasAspect);

        var ctx = engine.Context;
        ctx.OMSetRenderTargets(target.RenderTargetView);
        ctx.RSSetViewport(new Viewport(0, 0, target.Width, target.Height));
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(_triangleVertexShader);
        ctx.PSSetShader(_pixelShader);
        ctx.VSSetConstantBuffer(0, _paramsBuffer);
        ctx.PSSetConstantBuffer(0, _paramsBuffer);
        ctx.VSSetShaderResource(2, _triangleVertexSrv);
        ctx.VSSetShaderResource(1, _triangleColorSrv);
        ctx.OMSetBlendState(_blendState);
        ctx.DrawInstanced(3, 1, 0, 0);

        ctx.OMSetBlendState(null);
        ctx.VSSetShaderResource(1, null);
        ctx.VSSetShaderResource(2, null);
    }

    /// <summary>
    /// The array is zero-padded to full capacity so every byte of the discarded buffer is written;
    /// any floats beyond capacity are dropped.
    /// </summary>
    private void UpdateInstanceBuffer(RenderEngine engine, ID3D11Buffer buffer, int strideFloats, int maxInstances, float[] instances)
    {
        var padded = new float[strideFloats * maxInstances];
        Array.Copy(instances, padded, Math.Min(instances.Length, padded.Length));

        // WriteDiscard hands back fresh memory without waiting on earlier draws that still read
        // the old contents.
        var mapped = engine.Context.Map(buffer, 0, MapMode.WriteDiscard);
        try
        {
            System.Runtime.InteropServices.Marshal.Copy(padded, 0, mapped.DataPointer, padded.Length);
        }
        finally
        {
            engine.Context.Unmap(buffer, 0);
        }
    }

    /// <summary>
    /// Same padding as the instance buffer, sized at four floats per slot.
    /// </summary>
    private void UpdateColorBuffer(RenderEngine engine, ID3D11Buffer buffer, int maxInstances, float[] colors)
    {
        var padded = new float[4 * maxInstances];
        Array.Copy(colors, padded, Math.Min(colors.Length, padded.Length));

        var mapped = engine.Context.Map(buffer, 0, MapMode.WriteDiscard);
        try
        {
            System.Runtime.InteropServices.Marshal.Copy(padded, 0, mapped.DataPointer, padded.Length);
        }
        finally
        {
            engine.Context.Unmap(buffer, 0);
        }
    }

    /// <summary>
    /// Writes vertices.Length floats; the buffer holds exactly six, which is what Render passes.
    /// </summary>
    private void UpdateTriangleVertexBuffer(RenderEngine engine, float[] vertices)
    {
        var mapped = engine.Context.Map(_triangleVertexBuffer!, 0, MapMode.WriteDiscard);
        try
        {
            System.Runtime.InteropServices.Marshal.Copy(vertices, 0, mapped.DataPointer, vertices.Length);
        }
        finally
        {
            engine.Context.Unmap(_triangleVertexBuffer!, 0);
        }
    }

    private void UpdateTriangleColorBuffer(RenderEngine engine, RGBA color)
    {
        var mapped = engine.Context.Map(_triangleColorBuffer!, 0, MapMode.WriteDiscard);
        try
        {
            // One RGBA value fills the entire four-float buffer.
            System.Runtime.InteropServices.Marshal.Copy(new[] { color.R, color.G, color.B, color.A }, 0, mapped.DataPointer, 4);
        }
        finally
        {
            engine.Context.Unmap(_triangleColorBuffer!, 0);
        }
    }

    /// <summary>
    /// Both pipelines call this before drawing, since the shaders read the aspect ratio from
    /// constant slot 0.
    /// </summary>
    private void UpdateParamsBuffer(RenderEngine engine, float canvasAspect)
    {
        var cb = new ShapeParamsCBuffer { CanvasAspect = canvasAspect };
        var mapped = engine.Context.Map(_paramsBuffer!, 0, MapMode.WriteDiscard);
        try
        {
            System.Runtime.InteropServices.Marshal.StructureToPtr(cb, mapped.DataPointer, false);
        }
        finally
        {
            engine.Context.Unmap(_paramsBuffer!, 0);
        }
    }

    /// <summary>
    /// Runs once per renderer using the device of the engine passed on the first call;
    /// ShaderCompiler caches the bytecode, so later renderers reuse the same compiled shaders.
    /// </summary>
    private void EnsureResources(RenderEngine engine)
    {
        if (_resourcesReady) return;

        // One HLSL file provides both vertex entry points and the shared pixel shader.
        var quadVs = ShaderCompiler.CompileVertexShader(ShaderFile, "QuadVSMain");
        var triVs = ShaderCompiler.CompileVertexShader(ShaderFile, "TriangleVSMain");
        var ps = ShaderCompiler.CompilePixelShader(ShaderFile, "PSMain");
        _quadVertexShader = engine.Device.CreateVertexShader(quadVs);
        _triangleVertexShader = engine.Device.CreateVertexShader(triVs);
        _pixelShader = engine.Device.CreatePixelShader(ps);

        // Every buffer is Dynamic with CPU write access so it can be mapped with WriteDiscard on
        // each draw.
        var cbDesc = new BufferDescription
        {
            ByteWidth = (uint)System.Runtime.InteropServices.Marshal.SizeOf<ShapeParamsCBuffer>(),
            BindFlags = BindFlags.ConstantBuffer,
            Usage = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write,
            MiscFlags = ResourceOptionFlags.None,
            StructureByteStride = 0,
        };
        _paramsBuffer = engine.Device.CreateBuffer(cbDesc);

        // A structured buffer with a one-float stride, viewed as 64 float elements (8 instances x
        // 8 floats).
        var instanceDesc = new BufferDescription
        {
            ByteWidth = ShapeInstanceFloats * sizeof(float) * MaxShapeInstances,
            BindFlags = BindFlags.ShaderResource,
            Usage = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write,
            MiscFlags = ResourceOptionFlags.BufferStructured,
            StructureByteStride = sizeof(float),
        };
        _instanceBuffer = engine.Device.CreateBuffer(instanceDesc);
        // Structured buffer views need Format.Unknown; the element count comes from ElementWidth.
        _instanceSrv = engine.Device.CreateShaderResourceView(_instanceBuffer, new ShaderResourceViewDescription
        {
            Format = Format.Unknown,
            ViewDimension = ShaderResourceViewDimension.Buffer,
            Buffer = new BufferShaderResourceView { ElementOffset = 0, ElementWidth = ShapeInstanceFloats * MaxShapeInstances },
        });

        // One four-float RGBA element per instance slot, eight elements in all.
        var colorDesc = new BufferDescription
        {
            ByteWidth = 4 * sizeof(float) * MaxShapeInstances,
            BindFlags = BindFlags.ShaderResource,
            Usage = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write,
            MiscFlags = ResourceOptionFlags.BufferStructured,
            StructureByteStride = 4 * sizeof(float),
        };
        _colorBuffer = engine.Device.CreateBuffer(colorDesc);
        _colorSrv = engine.Device.CreateShaderResourceView(_colorBuffer, new ShaderResourceViewDescription
        {
            Format = Format.Unknown,
            ViewDimension = ShaderResourceViewDimension.Buffer,
            Buffer = new BufferShaderResourceView { ElementOffset = 0, ElementWidth = MaxShapeInstances },
        });

        // Six floats of x,y pairs exposed as single-float elements.
        var triangleVertexDesc = new BufferDescription
        {
            ByteWidth = 3 * 2 * sizeof(float),
            BindFlags = BindFlags.ShaderResource,
            Usage = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write,
            MiscFlags = ResourceOptionFlags.BufferStructured,
            StructureByteStride = sizeof(float),
        };
        _triangleVertexBuffer = engine.Device.CreateBuffer(triangleVertexDesc);
        _triangleVertexSrv = engine.Device.CreateShaderResourceView(_triangleVertexBuffer, new ShaderResourceViewDescription
        {
            Format = Format.Unknown,
            ViewDimension = ShaderResourceViewDimension.Buffer,
            Buffer = new BufferShaderResourceView { ElementOffset = 0, ElementWidth = 3 * 2 },
        });

        var triangleColorDesc = new BufferDescription
        {
            ByteWidth = 4 * sizeof(float),
            BindFlags = BindFlags.ShaderResource,
            Usage = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write,
            MiscFlags = ResourceOptionFlags.BufferStructured,
            StructureByteStride = 4 * sizeof(float),
        };
        _triangleColorBuffer = engine.Device.CreateBuffer(triangleColorDesc);
        _triangleColorSrv = engine.Device.CreateShaderResourceView(_triangleColorBuffer, new ShaderResourceViewDescription
        {
            Format = Format.Unknown,
            ViewDimension = ShaderResourceViewDimension.Buffer,
            Buffer = new BufferShaderResourceView { ElementOffset = 0, ElementWidth = 1 },
        });

        // Standard alpha blending: the result is source times its alpha plus destination times one
        // minus that alpha.
        _blendState = engine.Device.CreateBlendState(new BlendDescription(
            Blend.SourceAlpha, Blend.InverseSourceAlpha));

        _resourcesReady = true;
    }

    /// <summary>
    /// Views are released before their buffers; the null checks let a renderer that never drew
    /// dispose without errors.
    /// </summary>
    public void Dispose()
    {
        _blendState?.Dispose();
        _triangleColorSrv?.Dispose();
        _triangleColorBuffer?.Dispose();
        _triangleVertexSrv?.Dispose();
        _triangleVertexBuffer?.Dispose();
        _colorSrv?.Dispose();
        _colorBuffer?.Dispose();
        _instanceSrv?.Dispose();
        _instanceBuffer?.Dispose();
        _paramsBuffer?.Dispose();
        _pixelShader?.Dispose();
        _triangleVertexShader?.Dispose();
        _quadVertexShader?.Dispose();
    }
}
